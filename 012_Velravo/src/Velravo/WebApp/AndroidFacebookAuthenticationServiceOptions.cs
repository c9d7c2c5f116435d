namespace Velravo.WebApp
{
    /// <summary>
    /// <see cref="AndroidFacebookAuthenticationService"/> options class.
    /// </summary>
    public class AndroidFacebookAuthenticationServiceOptions : OAuth2AuthenticationServiceOptions
    {
        /// <summary>
        /// Gets or sets the Facebook OAuth2 scope.
        /// </summary>
        public string FacebookOAuth2Scope { get; set; }


        /// <summary>
        /// Validates the component options.
        /// </summary>
        public override void Validate()
        {
            // Only null is rejected; an empty scope passes validation.
            if (FacebookOAuth2Scope == null)
            {
                throw new System.NotSupportedException($"{nameof(FacebookOAuth2Scope)} should not be null");
            }
        }
    }
}
