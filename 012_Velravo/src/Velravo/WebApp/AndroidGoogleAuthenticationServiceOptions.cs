namespace Velravo.WebApp
{
    /// <summary>
    /// <see cref="AndroidGoogleAuthenticationService"/> options class.
    /// </summary>
    public class AndroidGoogleAuthenticationServiceOptions : OAuth2AuthenticationServiceOptions
    {
        /// <summary>
        /// Gets or sets the Google OAuth2 client ID.
        /// </summary>
        public string GoogleOAuth2ClientId { get; set; }

        /// <summary>
        /// Gets or sets the Google OAuth2 scope.
        /// </summary>
        public string GoogleOAuth2Scope { get; set; }


        /// <summary>
        /// Validates the component options.
        /// </summary>
        public override void Validate()
        {
            if (GoogleOAuth2ClientId == null)
            {
                throw new System.NotSupportedException($"{nameof(GoogleOAuth2ClientId)} should not be null");
            }

            // This checks the base Scope, not GoogleOAuth2Scope, because the Google flow falls
            // back to options.Scope.
            if (Scope == null)
            {
                throw new System.NotSupportedException($"{nameof(Scope)} should not be null");
            }
        }
    }
}
