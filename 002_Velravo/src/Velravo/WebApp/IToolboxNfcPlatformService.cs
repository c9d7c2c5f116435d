using System.Threading.Tasks;

namespace Velravo.WebApp
{
    /// <summary>
    /// Platform-specific checks on top of IPlatformService. Each host platform provides its own
    /// implementation.
    /// </summary>
    public interface IToolboxNfcPlatformService : IPlatformService
    {
        /// <summary>
        /// Request permissions to track the device's usage for advertising purposes.
        /// Applies to devices running on iOS 14.5 and above.
        /// </summary>
        /// <returns>Returns AUTHORIZED, DENIED, NOT_DETERMINED, RESTRICTED, NOT_APPLICABLE</returns>
        Task<string> CheckTrackingAuthorizationStatus();

        /// <summary>
        /// Checks if the URL exists
        /// </summary>
        /// <returns>Returns true if the URL exists</returns>
        Task<bool> CheckResourceExists(string url);
    }
}
