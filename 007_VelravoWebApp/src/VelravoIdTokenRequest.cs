/*
 * Request types for the custom velravo:token:* grants. Each subtype fixes its grant type in its
 * constructor and carries the token and name fields that the matching RequestTokenAsync overload
 * sends, while Scope is shared through the base class.
 */
using IdentityModel.Client;

namespace Velravo.WebApp
{
    public class VelravoIdTokenRequest : TokenRequest
    {
        public string Scope { get; set; }
    }

    public class VelravoIdGoogleTokenRequest : VelravoIdTokenRequest
    {
        public VelravoIdGoogleTokenRequest()
        {
            GrantType = "velravo:token:google";
        }
        public string IdentityToken { get; set; }
    }

    public class VelravoIdFacebookTokenRequest : VelravoIdTokenRequest
    {
        public VelravoIdFacebookTokenRequest()
        {
            GrantType = "velravo:token:facebook";
        }
        public string AccessToken { get; set; }
    }

    public class VelravoIdAppleTokenRequest : VelravoIdTokenRequest
    {
        public VelravoIdAppleTokenRequest()
        {
            GrantType = "velravo:token:apple";
        }
        public string IdentityToken { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
    }
}
