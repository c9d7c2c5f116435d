/*
 * Links the sync client to local storage. Outgoing, GetSyncMessagesAsync reads the signed-in
 * user's rows whose sync_version is 0 from devices, users_houses and users_shares, and packs them
 * into one serialized SyncPayload. Incoming, ApplySyncOperation deserializes the server payload
 * and passes its devices, houses and shares to Bliss2Store between Lock and Release, then may wake
 * the BLE loop. AuthenticationService supplies the token, the client id and the user id used by
 * both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velravo.Sync;
using Velravo.Sync.Client;
using Velravo.WebApp;
using Gluon;
using Gluon.Query;
using Microsoft.Extensions.Logging;
using Bliss2.Model;

namespace Bliss2.Sync
{
    public class ClientSyncLogic : SyncClientDelegate
    {
        readonly DatabaseContext db;
        readonly Bliss2Store store;
        readonly IPlatformService platformService;
        readonly AuthenticationService authenticationService;
        readonly AutoAwayService geofence;
        readonly Bliss2BleService bleService;
        readonly ILogger<ClientSyncLogic> logger;

        /// <summary>
        /// Every dependency must be non-null; the database context is taken from the accessor's Db.
        /// </summary>
        public ClientSyncLogic(DatabaseContextAccessor dbAccessor, Bliss2Store store,
            IPlatformService platformService, AuthenticationService authenticationService,
            AutoAwayService geofence, Bliss2BleService bleService, ILogger<ClientSyncLogic> logger)
        {
            this.db = dbAccessor?.Db ?? throw new ArgumentNullException(nameof(db));
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.platformService = platformService ?? throw new ArgumentNullException(nameof(platformService));
            this.authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
            this.geofence = geofence ?? throw new ArgumentNullException(nameof(geofence));
            this.bleService = bleService ?? throw new ArgumentNullException(nameof(bleService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public override async Task<string> GetAccessToken()
        {
            // Authentication is refreshed on each token request; a null result gives a null token.
            var auth = await authenticationService.RefreshAuthenitcationAsync();
            return auth?.AccessToken;
        }

        public override Task<Guid> GetClientId()
        {
            return authenticationService.GetClientIdAsync();
        }

        public override Task PropagateSyncOperations(IReadOnlyList<SyncMessage> messages)
        {
            // Only reports a SYNCHED status to the UI; the messages themselves are not read.
            logger.LogInformation($"SyncClient requested sync operations propagation");
            platformService.RequestUIRefresh(new SyncForecast() { Status = "SYNCHED" });
            return Task.CompletedTask;
        }

        public override async Task ApplySyncOperation(SyncMessage message)
        {
            // Set when any device update returns true; it is acted on only after the store has
            // been released.
            var awakeBle = false;
            // A null payload skips the store, but the message is still marked DONE below.
            var syncPayload = Deserialize<SyncPayload>(message.ServerPayload);

            if (syncPayload != null)
            {
                try
                {
                    // Every store update below sits between Lock and Release; if any step throws,
                    // Release runs with isRollback set instead of the plain call.
                    await store.Lock();

                    var userId = await authenticationService.GetUserIdAsync();
                    if (userId == null)
                        logger.LogError($"Internal error: received sync payload but user is not authenticated");

                    if (syncPayload.Devices != null)
                    {
                        // Gateways come first, and within each group devices with status NONE come
                        // first. Keys: gateway/NONE 0, gateway/other 1, other/NONE 10, other/other
                        // 11. OrderBy keeps the server order among equal keys.
                        var orderedSyncDevices = syncPayload.Devices
                            .OrderBy(d => (d.Tag == "GATEWAY" ? 0 : 1) * 10
                                + (d.Status == "NONE" ? 0 : 1));

                        foreach (var syncDevice in orderedSyncDevices)
                        {
                            if (await store.UpdateDevice(syncDevice, userId))
                                awakeBle = true;
                        }
                    }

                    // Houses and shares are stored with the message's ServerSyncVersion; device
                    // updates are not given it.
                    if (syncPayload.Houses != null)
                        await store.UpdateHouses(syncPayload.Houses, CancellationToken.None, message.ServerSyncVersion);

                    if (syncPayload.Shares != null)
                        await store.UpdateShares(syncPayload.Shares, CancellationToken.None, message.ServerSyncVersion);

                    store.Release();
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, $"Error while applying sync payload from server.");
                    store.Release(isRollback: true);
                }
            }

            // DONE is set whether the payload was applied, was null or failed.
            message.Status = "DONE";

            // The BLE request is made after Release, so it happens outside the store lock.
            if (awakeBle)
            {
                logger.LogInformation("At least one device is not reachable through MQTT. Try with BLE.");
                store.AwakeBleLoopAtDispose();
            }
        }

        public override async Task<IEnumerable<SyncMessage>> GetSyncMessagesAsync(long syncVersion)
        {
            // With no user, nothing is loaded and an empty sequence is returned; the syncVersion
            // argument is not used.
            var userId = await authenticationService.GetUserIdAsync();

            if (userId != null)
            {
                var devices = await LoadDeviceUpdates(userId);
                var houses = await LoadHousesUpdates(userId);
                var shares = await LoadSharesUpdates(userId);

                // One message goes out when any of the three has content. For example, if only a
                // houses row is pending, Devices is an empty array and Houses carries its data.
                if (devices.Count > 0 || !string.IsNullOrEmpty(houses) || !string.IsNullOrEmpty(shares))
                    return new[]
                    {
                        new SyncMessage
                        {
                            // All pending changes travel under the single operation key ALL.
                            ClientOperationKey = "ALL",
                            ClientPayload = Serialize(new SyncPayload
                            {
                                Devices = devices.Select(x => x.CreateSyncDevice()).ToArray(),
                                Houses = houses,
                                Shares = shares
                            })
                        }
                    };
            }

            return Enumerable.Empty<SyncMessage>();
        }

        async Task<IList<Device>> LoadDeviceUpdates(string userId)
        {
            // Rows whose tag is null or DELETED are never sent; {0} is bound to userId.
            var devices = await db.ExecuteQueryAsync<Device>(@"
                    SELECT * FROM devices WHERE sync_version = 0 AND user_id = {0}
                        AND (tag IS NOT NULL AND tag != 'DELETED')", userId);

            return devices.ToArray();
        }

        async Task<string> LoadHousesUpdates(string userId)
        {
            var devices = await db.ExecuteQueryAsync<UserHouses>(@"
                    SELECT * FROM users_houses WHERE sync_version = 0 AND user_id = {0}", userId);

            // user_id is the users_houses key, so there is at most one row; no row gives null,
            // which the caller reads as no change.
            return devices.SingleOrDefault()?.Data;
        }

        async Task<string> LoadSharesUpdates(string userId)
        {
            var devices = await db.ExecuteQueryAsync<UserShares>(@"
                    SELECT * FROM users_shares WHERE sync_version = 0 AND user_id = {0}", userId);

            return devices.SingleOrDefault()?.Data;
        }
    }
}
