/*
 * Input to a sign-in: the method name plus an optional username, password and scope.
 */
namespace Velravo.WebApp
{
    public class SigninArguments
    {
        public string Method { get; set; } = default!;
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? Scope { get; set; }
    }
}
