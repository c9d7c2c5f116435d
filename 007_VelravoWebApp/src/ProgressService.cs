/*
 * Adapts IProgress<T> so that each reported value is committed through the platform service's
 * StoreCommit under setProgressState.
 */
namespace Velravo.WebApp
{
    using System;

    public class ProgressService<T> : IProgress<T>
    {
        private IPlatformService platformService;

        public ProgressService(IPlatformService platformService)
        {
            // A null service fails here rather than at the first Report.
            this.platformService = platformService ?? throw new ArgumentNullException(nameof(platformService));
        }

        public void Report(T value)
        {
            this.platformService.StoreCommit("setProgressState", value);
        }
    }
}
