using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using Velravo.Sync.Client;
using Velravo.WebApp;
using Velravo.WebApp.Model;
using ToolboxNfc.Model;
using Gluon;

namespace ToolboxNfc
{
    /// <summary>
    /// A sync client for the mobile app.
    /// </summary>
    public class BlissSyncClient : SyncClient<ClientSyncLogic>
    {
        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        /// <param name="serviceProvider">Service provider.</param>
        /// <param name="options">Application options.</param>
        /// <param name="logger">Logger.</param>
        public BlissSyncClient(
            IServiceProvider serviceProvider,
            IOptions<SyncClientOptions> options,
            ILogger<Velravo.Sync.Client.ISyncClient> logger)
            : base(serviceProvider, options, logger)
        {            
        }
    }
}
