/*
 * Settings for Google sign-in on Android, adding the Google OAuth2 client id and scope to the base
 * OAuth2 options; Validate rejects a missing client id or a missing Scope.
 */
namespace Velravo.WebApp
{
    public class AndroidGoogleAuthenticationServiceOptions : OAuth2AuthenticationServiceOptions
    {
        public string GoogleOAuth2ClientId { get; set; }

        public string GoogleOAuth2Scope { get; set; }

        public override void Validate()
        {
            if (GoogleOAuth2ClientId == null)
            {
                throw new System.NotSupportedException($"{nameof(GoogleOAuth2ClientId)} should not be null");
            }

            if (Scope == null)
            {
                throw new System.NotSupportedException($"{nameof(Scope)} should not be null");
            }
        }
    }
}
