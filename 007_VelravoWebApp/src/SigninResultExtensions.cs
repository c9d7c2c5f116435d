/*
 * A sign-in is valid when present and not expired, and IsExpired allows 60 seconds past
 * ExpiresAtUtc.
 */
namespace Velravo.WebApp
{
    public static class SigninResultExtensions
    {
        public static bool IsValid(this SigninResult signinResult)
        {
            return signinResult != null && !signinResult.IsExpired;
        }
    }
}
