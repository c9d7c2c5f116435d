/*
 * Supplies the callbacks a sync client calls through the SyncClientDelegate base: an access token
 * and client id from the authentication service, and a UI refresh through the platform service
 * when operations are propagated. The constructor throws ArgumentNullException for any null
 * dependency, so every field is set once the object exists. The message-related overrides return
 * completed tasks and do not touch the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Velravo.Sync;
using Velravo.Sync.Client;
using Velravo.WebApp;
using Gluon;
using Microsoft.Extensions.Logging;

namespace ToolboxNfc
{
    public class ClientSyncLogic : SyncClientDelegate
    {
        private readonly DatabaseContext db;
        private readonly SyncToolboxStore store;
        private readonly IToolboxNfcPlatformService platformService;
        private readonly AuthenticationService authenticationService;
        private readonly ILogger<ClientSyncLogic> logger;
        private readonly IMapper mapper;

        public ClientSyncLogic(
            DatabaseContext db,
            SyncToolboxStore store,
            IToolboxNfcPlatformService platformService,
            AuthenticationService authenticationService,
            ILogger<ClientSyncLogic> logger,
            IMapper mapper)
        {
            this.db = db ?? throw new ArgumentNullException(nameof(db));
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.platformService = platformService
                ?? throw new ArgumentNullException(nameof(platformService));
            this.authenticationService = authenticationService
                ?? throw new ArgumentNullException(nameof(authenticationService));
            this.logger = logger
                ?? throw new ArgumentNullException(nameof(logger));
            this.mapper = mapper
                ?? throw new ArgumentNullException(nameof(mapper));
        }

        public override async Task<string> GetAccessToken()
        {
            // Each call asks for a refresh rather than reading a cached token; if the refresh
            // yields null, the null-conditional gives a null token instead of throwing.
            return (await authenticationService.RefreshAuthenitcationAsync())
                ?.AccessToken;
        }

        public override Task PropagateSyncOperations(
            IReadOnlyList<SyncMessage> messages)
        {
            logger.LogInformation(
                "SyncClient requested sync operations propagation");

            // The method then returns an already completed task, so the sync client's await
            // finishes as soon as RequestUIRefresh returns.
            platformService.RequestUIRefresh(null);
            return Task.CompletedTask;
        }

        public override Task ApplySyncOperation(SyncMessage message)
        {
            return Task.CompletedTask;
        }

        public override async Task<IEnumerable<SyncMessage>> GetSyncMessagesAsync(
            long syncVersion)
        {
            await Task.Delay(10);
            return Enumerable.Empty<SyncMessage>();
        }

        public override Task<SyncMessageProcessing> UpdateSyncMessageAsync(
            SyncMessage message)
        {
            // Every message gets SyncMessageProcessing.Process, wrapped in a completed task.
            return Task.FromResult(SyncMessageProcessing.Process);
        }

        public override Task<Guid> GetClientId()
        {
            return authenticationService.GetClientIdAsync();
        }
    }
}
