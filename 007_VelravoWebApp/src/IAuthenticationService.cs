using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public interface IAuthenticationService
    {
        string AuthenticationMethod { get; }

        /// <summary>
        /// Whether this sign-in method needs the platform's tracking authorization.
        /// </summary>
        bool TrackingPermissionNeeded => false;

        Task<SigninResult> SigninAsync(SigninArguments args);
        Task<SigninResult> SignupAsync(SigninArguments args);

        /// <summary>
        /// Takes the previous result and returns a new one to use from then on.
        /// </summary>
        Task<SigninResult> RefreshAuthenitcationAsync(SigninResult lastSigninResult);

        /// <summary>
        /// Needs the last sign-in result to end that session.
        /// </summary>
        Task SignoutAsync(SigninResult lastSigninResult);
    }
}
