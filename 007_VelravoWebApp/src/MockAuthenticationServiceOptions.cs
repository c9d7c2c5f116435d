/*
 * Settings for the mock provider: the identity and token values it returns in place of built-in
 * defaults, plus the inherited endpoint and client credentials used when refreshing.
 */
using System.Net.Http;
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using IdentityModel.Client;

namespace Velravo.WebApp
{
    public class MockAuthenticationServiceOptions : OAuth2AuthenticationServiceOptions
    {
        public string UserId { get; set; }
        public string Email { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string Name { get; set; }
        public string AccessToken { get; set; }
        public string IdentityToken { get; set; }
        public string RefreshToken { get; set; }
        public long? ExpiresAtTicks { get; set; }
    }
}
