/*
 * Adds no members. The user-credentials service reads its settings through this type.
 */
namespace Velravo.WebApp
{
    public class OAuth2UserCredentialsAuthenticationServiceOptions : OAuth2AuthenticationServiceOptions
    {
    }
}
