/*
 * Closes the generic sync client over ClientSyncLogic and passes its dependencies unchanged to the
 * base, so it can be registered as the single ISyncClient.
 */
using System;
using Velravo.Sync.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Bliss2
{
    public class BlissSyncClient : SyncClient<Sync.ClientSyncLogic>
    {
        public BlissSyncClient(IServiceProvider serviceProvider, IOptions<SyncClientOptions> options, ILogger<ISyncClient> logger)
            : base(serviceProvider, options, logger)
        {
        }
    }
}
