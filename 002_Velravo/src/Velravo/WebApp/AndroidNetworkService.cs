/*
 * Reports whether the device has internet access and forwards connectivity changes into the
 * platform store. Reachability comes from Xamarin.Essentials Connectivity. Changes are only
 * forwarded after RegisterListener runs, and stop after UnregisterListener. Each change commits
 * "setNetworkReachability" with the current boolean through the injected platform service.
 */
using Microsoft.Extensions.Logging;
using Xamarin.Essentials;

namespace Velravo.WebApp
{
    public class AndroidNetworkService : INetworkService
    {
        private IPlatformService platformService;
        private ILogger<AndroidNetworkService> logger;
        private NetworkServiceOptions options;

        public AndroidNetworkService(IPlatformService platformService, ILogger<AndroidNetworkService> logger, NetworkServiceOptions options = null)
        {
            this.platformService = platformService ?? throw new System.ArgumentNullException(nameof(platformService));
            this.logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
            this.options = options ?? new NetworkServiceOptions();
        }

        public bool IsNetworkReachable()
        {
            // Only full internet access counts as reachable, so local or constrained access
            // returns false.
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }

        public void RegisterListener()
        {
            logger.LogTrace("Registering network state change listener");
            // Each call adds another subscription, so calling it twice commits every change twice
            // until it is unregistered as many times.
            Connectivity.ConnectivityChanged += OnNetworkStateChange;
        }

        public void UnregisterListener()
        {
            logger.LogTrace("Uregistering network state change listener");
            Connectivity.ConnectivityChanged -= OnNetworkStateChange;
        }

        private void OnNetworkStateChange(object sender, System.EventArgs e)
        {
            var reachable = IsNetworkReachable();
            logger.LogDebug("Network state changed: {Reachable}", reachable);
            platformService.StoreCommit("setNetworkReachability", reachable);
        }
    }
}
