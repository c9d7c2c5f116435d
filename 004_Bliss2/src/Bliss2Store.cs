/*
 * Stores the current user's devices, houses and shares in the database context, and scopes most
 * lookups to the user id from the authentication service. Callers put work between Lock and
 * Release. Lock takes a one-slot semaphore and can begin a transaction with a savepoint. Release
 * commits, or first rolls back to that savepoint, and then frees the semaphore. Local edits reset
 * a row's SyncVersion to 0, while CreateBliss1Device and CreateBliss2Gateway use -1, and the
 * SyncDevice overload of UpdateDevice overwrites rows from sync data. House changes are passed to
 * the geofence service, and Dispose can wake the BLE service once AwakeBleLoopAtDispose has been
 * called.
 */
using GarlaVia;
using Gluon;
using Gluon.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bliss2.Model;
using Newtonsoft.Json;

namespace Bliss2
{
    /// <summary>
    /// Dispose disposes the database context taken from the accessor, so the context cannot be used
    /// once the store is disposed.
    /// </summary>
    public class Bliss2Store : IDisposable
    {
        /// <summary>
        /// An initial and maximum count of 1 makes Lock and Release a mutual exclusion: only one
        /// caller at a time is between them. Calling Release while the slot is free throws
        /// SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private readonly DatabaseContext db;
        private readonly AutoAwayService geofence;
        private readonly Bliss2BleService bleService;
        private readonly Velravo.WebApp.AuthenticationService authenticationService;
        private readonly ILogger<Bliss2Store> logger;

        /// <summary>
        /// Only Lock assigns this field, and only when it begins a transaction. Release checks it
        /// for null to decide whether to commit.
        /// </summary>
        private IDbTransaction transaction;
        /// <summary>
        /// AwakeBleLoopAtDispose sets this and Dispose reads it. Nothing in the class resets it.
        /// </summary>
        private bool awakeBleLoop;

        /// <summary>
        /// Every dependency is required. A null accessor, or an accessor whose Db is null, throws
        /// ArgumentNullException.
        /// </summary>
        public Bliss2Store(Velravo.Sync.Client.DatabaseContextAccessor dbAccessor, AutoAwayService geofence, Bliss2BleService bleService, Velravo.WebApp.AuthenticationService authenticationService, ILogger<Bliss2Store> logger)
        {
            this.db = dbAccessor?.Db ?? throw new ArgumentNullException(nameof(db));
            this.geofence = geofence ?? throw new ArgumentNullException(nameof(geofence));
            this.bleService = bleService ?? throw new ArgumentNullException(nameof(bleService));
            this.authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Waits for the single semaphore slot and honours the token while it waits. With
        /// dontBeginTransaction true, only the slot is taken. If the wait is cancelled, the slot is
        /// not taken, so Release must not follow.
        /// </summary>
        public async Task Lock(bool dontBeginTransaction = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            await semaphore.WaitAsync(cancellationToken);
            if (!dontBeginTransaction)
            {
                // The transaction begins only after the slot is held, so two callers never begin
                // transactions on the shared context at the same time.
                transaction = db.BeginTransaction();
                // The store's own work starts here, maybe inside a transaction its caller holds.
                ((DbTransaction)transaction).Save("bliss2_store");
            }
        }

        /// <summary>
        /// Must be paired with an earlier Lock on the same store. In both branches the semaphore is
        /// released last, after the commit, so the next waiter starts after the data is committed.
        /// </summary>
        public void Release(bool isRollback = false)
        {
            if (isRollback)
            {
                // Undoes the store's own work only: a caller's transaction goes on.
                if (transaction != null) { ((DbTransaction)transaction).Rollback("bliss2_store"); db.Commit(); }
            }
            else
            {
                if (transaction != null) db.Commit();
            }

            semaphore.Release();
        }

        /// <summary>
        /// Returns the current user's devices. A null role matches every role through the IS NULL
        /// clause. Rows flagged is_deleted or tagged DELETED are left out unless includeDeleted is
        /// true. The method can also write, because it corrects the channel of BLISS2 rows in the
        /// result.
        /// </summary>
        public async Task<IList<Model.Device>> GetDevices(CancellationToken cancellationToken = default, string role = null, bool includeDeleted = false)
        {
            var fetchUserId = await authenticationService.GetUserIdAsync();
            // The numbered placeholders are filled, in order, from the user id, role and
            // includeDeleted arguments that follow the token. The role argument is used twice.
            var devices = (await db.ExecuteQueryAsync<Model.Device>(@"
                    SELECT * FROM devices
                    WHERE user_id = {0}
                        AND (role = {1} OR {1} IS NULL)
                        AND ({2} OR (NOT is_deleted AND tag != 'DELETED'))
                  ", cancellationToken, fetchUserId, role, includeDeleted)).ToList();

            // Update the gateway channel in its actuators
            foreach (var device in devices.Where(x => x.Tag == "BLISS2"))
            {
                // The gateway is only looked for inside the fetched list. If the role filter or
                // the deleted filter leaves the gateway out, the BLISS2 row keeps its channel.
                // SingleOrDefault throws if two fetched rows share that handle.
                var gateway = devices.SingleOrDefault(x => x.Handle == device.GatewayHandle);
                if (gateway != null && gateway.Channel != device.Channel)
                {
                    device.Channel = gateway.Channel;
                    // Example: the gateway is on channel A and the BLISS2 row is on B. The row
                    // gets A and SyncVersion 0, which marks it as changed locally like the other
                    // edit methods do.
                    device.SyncVersion = 0;
                    await db.UpdateAsync(device);
                }
            }

            return devices;
        }

        /// <summary>
        /// Scoped to the current user, so a handle owned by another user returns null, the same as
        /// an unknown handle. Deleted rows are not filtered out.
        /// </summary>
        public async Task<Model.Device> FindDeviceByHandle(string handle, CancellationToken cancellationToken)
        {
            if (handle == null)
            {
                throw new ArgumentNullException(nameof(handle));
            }

            var fetchUserId = await authenticationService.GetUserIdAsync();

            return (await db.ExecuteQueryAsync<Model.Device>(@"
                    SELECT *
                        FROM devices
                        WHERE user_id = {0} AND handle = {1}", cancellationToken, fetchUserId, handle)).SingleOrDefault();
        }

        /// <summary>
        /// Deleted rows are included. SingleOrDefault throws if the user has more than one row with
        /// this serial.
        /// </summary>
        public async Task<Model.Device> FindDeviceBySerialNumber(string serialNumber, CancellationToken cancellationToken)
        {
            if (serialNumber == null)
            {
                throw new ArgumentNullException(nameof(serialNumber));
            }

            var fetchUserId = await authenticationService.GetUserIdAsync();

            return (await db.ExecuteQueryAsync<Model.Device>(@"
                    SELECT *
                        FROM devices
                        WHERE user_id = {0} AND serial_number = {1}", cancellationToken, fetchUserId, serialNumber)).SingleOrDefault();
        }

        /// <summary>
        /// Uses a self-join: D is the user's device with the given serial, and G is the user's row
        /// whose handle equals D's gateway_handle. G is returned.
        /// </summary>
        public async Task<Model.Device> FindGatewayByBlissSerialNumber(string serialNumber, CancellationToken cancellationToken)
        {
            if (serialNumber == null)
            {
                throw new ArgumentNullException(nameof(serialNumber));
            }

            var fetchUserId = await authenticationService.GetUserIdAsync();

            try
            {
                var query = (from g in await db.ExecuteQueryAsync<Model.Device>(@"
                        SELECT G.*
                          FROM devices G
                            INNER JOIN devices D ON (D.gateway_handle = G.handle)
                         WHERE G.user_id = {0}
                           AND D.user_id = {0}
                           AND D.serial_number = {1}", cancellationToken, fetchUserId, serialNumber) select g).ToArray();
                // ToArray materializes the rows inside the try, so SingleOrDefault throwing on
                // several matches is caught below.
                var result = query.SingleOrDefault();
                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including several matching gateways, is logged and returns null.
                // Callers therefore see the same result for "not found" and for an error.
                logger.LogError(ex, "Unexpected exception");
                return null;
            }
        }

        /// <summary>
        /// Reads the Measures JSON, changes only FirmwareVersion and writes it back. Unlike the
        /// other edit methods, it changes neither SyncVersion nor LastUpdate.
        /// </summary>
        public async Task<Model.Device> UpdateBlissFirmwareVersion(string serialNumber, int firmwareVersion, CancellationToken cancellationToken = default(CancellationToken))
        {
            var device = await FindDeviceBySerialNumber(serialNumber, cancellationToken);

            var measures = Bliss2Values.Deserialize(device.Measures);
            measures.FirmwareVersion = firmwareVersion;
            device.Measures = measures.Serialize();

            await db.UpdateAsync(device);

            return device;
        }

        /// <summary>
        /// Partial update. Name, pin, settings, schedules, house handle and time zone are copied
        /// only when the input value is non-null, so null means keep the stored value. The row is
        /// loaded by handle with no user check.
        /// </summary>
        public async Task<Model.Device> UpdateDevice(Model.Device deviceInput, bool alreadySynched, CancellationToken cancellationToken)
        {
            if (deviceInput == null)
            {
                throw new ArgumentNullException(nameof(deviceInput));
            }

            // The stored row is loaded fresh, so any field the input leaves null keeps its stored
            // value.
            var device = await db.LoadAsync<Model.Device>(deviceInput.Handle);

            if (deviceInput.Name != null)
            {
                device.Name = deviceInput.Name;
            }

            if (deviceInput.Pin != null)
            {
                device.Pin = deviceInput.Pin;
            }

            if (deviceInput.Settings != null)
            {
                device.Settings = deviceInput.Settings;
            }

            if (deviceInput.Schedules != null)
            {
                device.Schedules = deviceInput.Schedules;
            }

            if (deviceInput.HouseHandle != null)
            {
                device.HouseHandle = deviceInput.HouseHandle;
            }

            if (deviceInput.Tz != null)
            {
                device.Tz = deviceInput.Tz;
            }

            // A gateway channel change is pushed to every device that references this gateway, and
            // each of them is marked for resync. An input with no channel changes none.
            if (device.Tag == "GATEWAY" && deviceInput.Channel != null && device.Channel != deviceInput.Channel)
            {
                device.Channel = deviceInput.Channel;

                // This bulk statement writes the child rows directly, while the gateway row itself
                // is written by the UpdateAsync at the end. Example: gateway G moves from channel
                // A to B, so every row with gateway_handle G gets channel B and sync_version 0.
                await db.ExecuteNonQueryAsync(@"
                    UPDATE devices
                        SET channel = {0}, sync_version = 0
                      WHERE gateway_handle = {1}
                ", device.Channel, device.Handle);
            }

            if (device.Tag == "BLISS2")
            {
                // A BLISS2 device takes its channel from its gateway row. Only when that lookup
                // returns null is the input's channel used, and that value may itself be null.
                var actuator = await FindDeviceByHandle(device.GatewayHandle, cancellationToken);
                device.Channel = actuator?.Channel ?? deviceInput.Channel;

                // Only BLISS2 devices can be set to PENDING here. When alreadySynched is true, the
                // stored Status is kept.
                if (!alreadySynched)
                {
                    device.Status = "PENDING";
                }
            }

            // Round-trip "o" format gives an ISO 8601 UTC string. Every place in this class that
            // sets LastUpdate uses the same format.
            device.LastUpdate = DateTime.UtcNow.ToString("o");
            device.SyncVersion = 0;

            await db.UpdateAsync(device);

            return device;
        }

        /// <summary>
        /// Soft delete: the row is flagged IsDeleted with SyncVersion 0 instead of being removed,
        /// and dependent rows are flagged the same way. Returns null for an unknown handle and
        /// otherwise the handle passed in. The load is not limited to the current user.
        /// </summary>
        public async Task<string> DeleteDevice(string deviceHandle, CancellationToken cancellationToken)
        {
            if (deviceHandle == null)
            {
                throw new ArgumentNullException(nameof(deviceHandle));
            }


            var device = await db.LoadAsync<Model.Device>(deviceHandle);
            if (device == null)
            {
                return null;
            }

            // The device and all cascaded rows share this one timestamp string, so their
            // LastUpdate values are identical.
            var nowString = DateTime.UtcNow.ToString("o");
            device.LastUpdate = nowString;
            device.SyncVersion = 0;
            device.IsDeleted = true;

            await db.UpdateAsync(device);

            // For a BLISS2 device, the cascade covers rows with the actuator model tag under the
            // same gateway. Only rows whose settings hold a BLISS2 serial matching this device are
            // deleted.
            if (device.Tag == "BLISS2")
            {
                var actuators = await db.ExecuteQueryAsync<Model.Device>(@"
                    SELECT D.*
                      FROM devices D
                     WHERE D.tag = {0} AND D.gateway_handle = {1}
                ", cancellationToken, "1321-8-230-S000", device.GatewayHandle);
                foreach (var d in actuators)
                {
                    // Both sides are parsed as actuator addresses, so the comparison is between
                    // Bliss2Address values rather than raw strings.
                    var deviceSN = Bliss2Address.Parse(ActuatorSettingsExtensions.Deserialize(d.Settings).BlissSerialNumber, Bliss2DeviceType.Actuator);
                    if (deviceSN == Bliss2Address.Parse(device.SerialNumber, Bliss2DeviceType.Actuator))
                    {
                        d.LastUpdate = nowString;
                        d.SyncVersion = 0;
                        d.IsDeleted = true;

                        await db.UpdateAsync(d);
                    }
                }
            }

            // Deleting a gateway flags every row whose gateway_handle points at it, whatever its
            // tag and even if it is already deleted, because the query has no tag or deletion
            // filter.
            if (device.Tag == "GATEWAY")
            {
                var actuators = await db.ExecuteQueryAsync<Model.Device>(@"
                    SELECT D.*
                      FROM devices D
                     WHERE D.gateway_handle = {0}
                ", cancellationToken, device.Handle);

                foreach (var d in actuators)
                {
                    d.LastUpdate = nowString;
                    d.SyncVersion = 0;
                    d.IsDeleted = true;

                    await db.UpdateAsync(d);
                }
            }

            return deviceHandle;
        }

        /// <summary>
        /// Returns the stored JSON text unchanged. A user with no row gets the literal "[]".
        /// SingleOrDefault throws if the user has several rows.
        /// </summary>
        public async Task<string> GetHouses(CancellationToken cancellationToken)
        {
            var fetchUserId = await authenticationService.GetUserIdAsync();

            var houses = await db.ExecuteQueryAsync<Model.UserHouses>(@"
                    SELECT data FROM users_houses WHERE user_id = {0}", cancellationToken, fetchUserId);
            var result = houses.SingleOrDefault();

            return result?.Data ?? "[]";
        }

        /// <summary>
        /// Upserts into the user's single houses document. The first house creates the row. Later
        /// calls replace any house with the same Handle and add the new one at the end. Example:
        /// stored [A, B] plus input B2 with B's handle gives [A, B2]. The IsDorririaGenerated reset
        /// applies only on the update path.
        /// </summary>
        public async Task<string> CreateHouse(BlissHouse house, CancellationToken cancellationToken)
        {
            if (house == null)
            {
                throw new ArgumentNullException(nameof(house));
            }

            var userId = await authenticationService.GetUserIdAsync();

            var houses = await db.ExecuteQueryAsync<Model.UserHouses>(@"
                    SELECT * FROM users_houses WHERE user_id = {0}", cancellationToken, userId);
            var userHouses = houses.SingleOrDefault();
            if (userHouses == null)
            {
                userHouses = new UserHouses
                {
                    UserId = userId,
                    Data = new BlissHouse[] { house }.Serialize()
                };
                await db.InsertAsync(userHouses, cancellationToken);
            }
            else
            {
                // Removing the existing entry before adding means that creating a house again
                // replaces it instead of adding a second copy. Data must hold a JSON array of
                // houses.
                var housesDistinct = JsonConvert.DeserializeObject<BlissHouse[]>(userHouses.Data)
                    .Where(h => h.Handle != house.Handle)
                    .AsList();

                house.IsDorririaGenerated = false;
                housesDistinct.Add(house);

                userHouses.Data = housesDistinct.Serialize();
                await db.UpdateAsync(userHouses, cancellationToken);
            }

            // Called on both the insert and the update path, and receives the record just written.
            geofence.CheckHousesAutoaway(userHouses);

            return userHouses.Data;
        }

        /// <summary>
        /// Replaces the whole houses document with the caller's JSON text without parsing it, and
        /// stores the given sync version, which defaults to 0. On insert and update no cancellation
        /// token is passed, unlike in CreateHouse.
        /// </summary>
        public async Task<string> UpdateHouses(string housesInput, CancellationToken cancellationToken, long syncVersion = 0L)
        {
            if (housesInput == null)
            {
                throw new ArgumentNullException(nameof(housesInput));
            }
            
            var userId = await authenticationService.GetUserIdAsync();

            var houses = await db.ExecuteQueryAsync<Model.UserHouses>(@"
                    SELECT * FROM users_houses WHERE user_id = {0}", cancellationToken, userId);
            var userHouses = houses.SingleOrDefault();
            if (userHouses == null)
            {
                userHouses= new UserHouses {
                    UserId = userId,
                    Data = housesInput,
                    SyncVersion = syncVersion
                };
                await db.InsertAsync(userHouses);
            }
            else
            {
                userHouses.Data = housesInput;
                userHouses.SyncVersion = syncVersion;
                await db.UpdateAsync(userHouses);
            }

            // The geofence check runs on the replaced document whether the row was inserted or
            // updated.
            geofence.CheckHousesAutoaway(userHouses);
            
            return userHouses.Data;
        }

        /// <summary>
        /// Returns share details limited to devices the user owns. Each area keeps only devices
        /// whose handle belongs to one of the user's OWNER rows, and areas left with no devices are
        /// dropped. Example: an area with owned X and foreign Y keeps only X, and an area with only
        /// Y is removed.
        /// </summary>
        public async Task<string> GetShares(CancellationToken cancellationToken)
        {
            var userId = await authenticationService.GetUserIdAsync();

            var shares = await db.ExecuteQueryAsync<Model.UserShares>(@"
                    SELECT data FROM users_shares WHERE user_id = {0}", cancellationToken, userId);
            var rowShare = shares.SingleOrDefault();

            var result = rowShare?.Data ?? "[]";

            //Filter marked device share relations
            var ownedDevicesBuilder = await db.ExecuteQueryAsync<Model.Device>(@"
                    SELECT handle FROM devices WHERE user_id = {0} AND role = {1}", cancellationToken, userId, "OWNER");
            // A deferred projection: each Contains call below evaluates it again over the query
            // result.
            var ownedDevices = ownedDevicesBuilder.Select(device => device.Handle);
            var rawShareDetails = JsonSupport.Deserialize<ShareDetail[]>(result);

            var shareDetails = new List<ShareDetail>();

            foreach (var area in rawShareDetails) {
                // Each area object is filtered in place before it is kept.
                area.Devices = area.Devices.Where(device => ownedDevices.Contains(device.DeviceHandle)).ToArray();

                if (area.Devices.Count() > 0)
                {
                    shareDetails.Add(area);
                }
            }

            // Filtering affects only the returned JSON. The stored users_shares row is not
            // changed.
            return JsonSupport.Serialize(shareDetails);
        }

        /// <summary>
        /// Delegates to the geofence service and does not touch the database.
        /// </summary>
        public bool IsBackgroundLocationUserInformationNeeded() {
            return geofence.IsBackgroundLocationUserInformationNeeded();
        }

        /// <summary>
        /// Follows the same replace-or-insert pattern as UpdateHouses, but for the users_shares row
        /// and without the geofence call. The JSON is stored as given, without parsing.
        /// </summary>
        public async Task<string> UpdateShares(string sharesInput, CancellationToken cancellationToken, long syncVersion = 0L)
        {
            if (sharesInput == null)
            {
                throw new ArgumentNullException(nameof(sharesInput));
            }

            var userId = await authenticationService.GetUserIdAsync();

            var shares = await db.ExecuteQueryAsync<Model.UserShares>(@"
                    SELECT * FROM users_shares WHERE user_id = {0}", cancellationToken, userId);
            var userShares = shares.SingleOrDefault();
            if (userShares == null)
            {
                userShares = new UserShares
                {
                    UserId = userId,
                    Data = sharesInput,
                    SyncVersion = syncVersion
                };
                await db.InsertAsync(userShares);
            }
            else
            {
                userShares.Data = sharesInput;
                userShares.SyncVersion = syncVersion;
                await db.UpdateAsync(userShares);
            }

            return userShares.Data;
        }

        /// <summary>
        /// Applies a device record received through sync, with userId used for newly inserted rows.
        /// Returns true only on the transition into ERROR-MQTT, meaning the incoming status is
        /// ERROR-MQTT and the local row is missing or has another status.
        /// </summary>
        public async Task<bool> UpdateDevice(SyncDevice syncDevice, string userId)
        {
            // Local OWNER gateways with the same serial are soft-deleted first. The owner lookup
            // goes through GetDevices, so it uses the authenticated user, not the userId argument.
            // If the incoming row is itself among them, the load and update below overwrite that
            // flag with the sync data.
            if (syncDevice.Tag == "GATEWAY" && syncDevice.Role == "OWNER")
            {
                var existingGateways = (from g in await GetDevices(CancellationToken.None, "OWNER")
                                        where g.SerialNumber == syncDevice.SerialNumber
                                        select g);

                foreach (var existingGateway in existingGateways)
                {
                    existingGateway.LastUpdate = DateTime.UtcNow.ToString("o");
                    existingGateway.SyncVersion = 0;
                    existingGateway.IsDeleted = true;

                    await db.UpdateAsync(existingGateway);
                }
            }

            var device = await db.LoadAsync<Model.Device>(syncDevice.Handle);
            
            // Computed before any write, because the update below replaces the local Status being
            // compared. Example: local status other than ERROR-MQTT and incoming ERROR-MQTT gives
            // true, and both ERROR-MQTT gives false.
            var awakeBle = syncDevice.Status == "ERROR-MQTT" && (device == null || device.Status != "ERROR-MQTT");

            if (device == null)
            {
                // A deleted record that does not exist locally is skipped rather than inserted.
                if (!syncDevice.IsDeleted)
                {
                        device = new Model.Device
                    {
                        Pin = syncDevice.Pin,
                        Role = syncDevice.Role,
                        Handle = syncDevice.Handle,
                        UserId = userId,
                        SerialNumber = syncDevice.SerialNumber,
                        Name = syncDevice.Name,
                        Settings = syncDevice.Settings,
                        Measures = syncDevice.Measures,
                        Secret = syncDevice.Secret,
                        Schedules = syncDevice.Schedules,
                        HouseHandle = syncDevice.HouseHandle,
                        Tz = syncDevice.Tz,
                        Tag = syncDevice.Tag,
                        GatewayHandle = syncDevice.GatewayHandle,
                        Channel = syncDevice.Channel,
                        Status = syncDevice.Status,
                        IsDeleted = syncDevice.IsDeleted,
                        LastServerUpdate = syncDevice.LastUpdate,
                        HardwareMode = syncDevice.HardwareMode,
                        SyncVersion = syncDevice.SyncVersion
                    };

                    // A new row copies the server's LastUpdate into LastServerUpdate, leaves
                    // LastUpdate unset and takes the incoming SyncVersion.
                    await db.InsertAsync(device);
                }
            }
            else
            {
                // A negative local SyncVersion, which CreateBliss1Device and CreateBliss2Gateway
                // set to -1, keeps the local name. Every other field is overwritten.
                if (device.SyncVersion >= 0)
                {
                    device.Name = syncDevice.Name;
                }

                device.Pin = syncDevice.Pin;
                device.Role = syncDevice.Role;
                device.Settings = syncDevice.Settings;
                device.Measures = syncDevice.Measures;
                device.Secret = syncDevice.Secret;
                device.Schedules = syncDevice.Schedules;
                device.HouseHandle = syncDevice.HouseHandle;
                device.Tz = syncDevice.Tz;
                // A null incoming Tag is stored as DELETED, and GetDevices then hides the row
                // unless includeDeleted is true.
                device.Tag = syncDevice.Tag ?? "DELETED";
                device.GatewayHandle = syncDevice.GatewayHandle;
                device.Channel = syncDevice.Channel;
                device.Status = syncDevice.Status;
                device.IsDeleted = syncDevice.IsDeleted;
                device.LastServerUpdate = syncDevice.LastUpdate;
                device.HardwareMode = syncDevice.HardwareMode;
                device.SyncVersion = syncDevice.SyncVersion;

                await db.UpdateAsync(device);
            }

            return awakeBle;
        }
    
        /// <summary>
        /// Registers or re-registers a BLISS1 device for the current user by matching existing rows
        /// by handle and by serial. A reused row keeps its Tag and Settings. Only a new row gets
        /// the BLISS1 tag and default BlissSettings.
        /// </summary>
        public async Task<Model.Device> CreateBliss1Device(string handle, string serialNumber, string name, string houseHandle, string timezone)
        {
            var fetchUserId = await authenticationService.GetUserIdAsync();

            // includeDeleted true lets a soft-deleted row be revived instead of duplicated.
            // SingleOrDefault throws if the user has two rows with the same handle or the same
            // serial.
            var devices = await GetDevices(CancellationToken.None, null, true);
            var device = devices.SingleOrDefault(x => x.Handle == handle);
            var deviceBySn = devices.SingleOrDefault(x => x.SerialNumber == serialNumber);

            // Trace output only: it lists the user's rows and both lookup results, with their hash
            // codes in hex.
            if (logger.IsEnabled(LogLevel.Trace))
            {
                foreach (var x in devices)
                    logger.LogTrace("Device in database: {SerialNumber}/{Handle}", x.SerialNumber, x.Handle);
                logger.LogTrace("Device by handle: {SerialNumber}/{Handle} {Hash:}",
                    device?.SerialNumber, device?.Handle, (device?.GetHashCode() ?? 0).ToString("x2"));
                logger.LogTrace("Device by serial: {SerialNumber}/{Handle} {Hash}",
                    deviceBySn?.SerialNumber, deviceBySn?.Handle, (deviceBySn?.GetHashCode() ?? 0).ToString("x2"));
            }            

            // When handle and serial lead to two different rows, the serial match is hard-deleted.
            // Example: row H1 has serial S2 and row H2 has serial S1, and the call passes H1 and
            // S1. H2 is deleted and H1 takes serial S1.
            if (device != null && deviceBySn != null && device != deviceBySn)
            {
                await db.DeleteAsync(deviceBySn);
            }

            // With no handle match, the serial match is reused and gets the requested handle
            // below.
            if (device == null && deviceBySn != null)
            {
                device = deviceBySn;
            }

            if (device != null)
            {
                device.Role = "OWNER";
                device.Handle = handle;
                device.UserId = fetchUserId;
                device.SerialNumber = serialNumber;
                device.Name = name;
                device.HouseHandle = houseHandle;
                device.LastUpdate = DateTime.UtcNow.ToString("o");
                device.Tz = timezone;
                device.IsDeleted = false;
                // -1 marks a row registered locally. The SyncDevice overload of UpdateDevice keeps
                // such a row's local name until sync stores a non-negative version.
                device.SyncVersion = -1;

                await db.UpdateAsync(device);
            }
            else
            {
                device = new Model.Device
                {
                    Tag = "BLISS1",
                    Role = "OWNER",
                    Handle = handle,
                    UserId = fetchUserId,
                    SerialNumber = serialNumber,
                    Name = name,
                    HouseHandle = houseHandle,
                    Tz = timezone,
                    Settings = new GarlaVia.BlissSettings().Serialize(),
                    LastUpdate = DateTime.UtcNow.ToString("o"),
                    SyncVersion = -1
                };

                await db.InsertAsync(device);
            }

            return device;
        }

        /// <summary>
        /// Follows the same handle-and-serial matching as CreateBliss1Device, for a gateway in
        /// REGISTER role that ConfirmBliss2Gateway later makes OWNER. Measures start from the
        /// firmware version alone and replace any stored measures. A reused row keeps its Tag until
        /// confirmation sets GATEWAY.
        /// </summary>
        public async Task<Model.Device> CreateBliss2Gateway(string handle, string serialNumber, string secret, string name, string houseHandle, string timezone, string channel, int firmwareVersion, GarlaVia.GatewaySettings settings)
        {
            var fetchUserId = await authenticationService.GetUserIdAsync();

            var measures = new GatewayValues
            {
                FirmwareVersion = firmwareVersion
            };
            var gatewayMeasures = measures.Serialize();

            var devices = await GetDevices(CancellationToken.None, null, true);
            var device = devices.SingleOrDefault(x => x.Handle == handle);
            var deviceBySn = devices.SingleOrDefault(x => x.SerialNumber == serialNumber);

            if (logger.IsEnabled(LogLevel.Trace))
            {
                foreach (var x in devices)
                    logger.LogTrace("Device in database: {SerialNumber}/{Handle}", x.SerialNumber, x.Handle);
                logger.LogTrace("Device by handle: {SerialNumber}/{Handle} {Hash}",
                    device?.SerialNumber, device?.Handle, (device?.GetHashCode() ?? 0).ToString("x2"));
                logger.LogTrace("Device by serial: {SerialNumber}/{Handle} {Hash}",
                    deviceBySn?.SerialNumber, deviceBySn?.Handle, (deviceBySn?.GetHashCode() ?? 0).ToString("x2"));
            }

            if (device != null && deviceBySn != null && device != deviceBySn)
            {
                await db.DeleteAsync(deviceBySn);
            }

            if (device == null && deviceBySn != null)
            {
                device = deviceBySn;
            }

            if (device != null)
            {
                device.Role = "REGISTER";
                device.Handle = handle;
                device.UserId = fetchUserId;
                device.SerialNumber = serialNumber;
                device.Name = name;
                device.HouseHandle = houseHandle;
                device.Settings = settings.Serialize();
                device.Measures = gatewayMeasures;
                device.LastUpdate = DateTime.UtcNow.ToString("o");
                device.Secret = secret;
                device.Tz = timezone;
                device.Channel = channel;
                device.IsDeleted = false;
                device.SyncVersion = -1;

                await db.UpdateAsync(device);
            }
            else
            {
                device = new Model.Device
                {
                    Tag = "GATEWAY",
                    Role = "REGISTER",
                    Handle = handle,
                    UserId = fetchUserId,
                    SerialNumber = serialNumber,
                    Name = name,
                    HouseHandle = houseHandle,
                    Tz = timezone,
                    Settings = settings.Serialize(),
                    Measures = gatewayMeasures,
                    LastUpdate = DateTime.UtcNow.ToString("o"),
                    Secret = secret,
                    Channel = channel,
                    SyncVersion = -1
                };

                await db.InsertAsync(device);
            }

            return device;
        }

        /// <summary>
        /// Switches the gateway to OWNER and forces the GATEWAY tag. There is no user check, and
        /// SyncVersion and LastUpdate are not changed. An unknown handle throws.
        /// </summary>
        public async Task ConfirmBliss2Gateway(string handle)
        {
            var gateway = await db.LoadAsync<Model.Device>(handle);

            if (gateway == null)
            {
                throw new ArgumentNullException("Gateway " + handle + " does not exist");
            }

            gateway.Role = "OWNER";
            gateway.Tag = "GATEWAY";

            await db.UpdateAsync(gateway);
        }

        /// <summary>
        /// Follows the same matching flow for an actuator with the model tag 1321-8-230-S000.
        /// GatewayHandle is set to Guid.Empty's text until PairActuator assigns a gateway. Unlike
        /// Bliss1 and gateway registration, SyncVersion is 0 here.
        /// </summary>
        public async Task<Model.Device> CreateActuator(string handle, string serialNumber, string name, string houseHandle, string settings, string timezone)
        {
            var fetchUserId = await authenticationService.GetUserIdAsync();

            var devices = await GetDevices(CancellationToken.None, null, true);
            var device = devices.SingleOrDefault(x => x.Handle == handle);
            var deviceBySn = devices.SingleOrDefault(x => x.SerialNumber == serialNumber);

            if (logger.IsEnabled(LogLevel.Trace))
            {
                foreach (var x in devices)
                    logger.LogTrace("Device in database: {SerialNumber}/{Handle}", x.SerialNumber, x.Handle);
                logger.LogTrace("Device by handle: {SerialNumber}/{Handle} {Hash}",
                    device?.SerialNumber, device?.Handle, (device?.GetHashCode() ?? 0).ToString("x2"));
                logger.LogTrace("Device by serial: {SerialNumber}/{Handle} {Hash}",
                    deviceBySn?.SerialNumber, deviceBySn?.Handle, (deviceBySn?.GetHashCode() ?? 0).ToString("x2"));
            }

            if (device != null && deviceBySn != null && device != deviceBySn)
            {
                await db.DeleteAsync(deviceBySn);
            }

            if (device == null && deviceBySn != null)
            {
                device = deviceBySn;
            }

            if (device != null)
            {
                device.Role = "OWNER";
                device.Handle = handle;
                device.GatewayHandle = Guid.Empty.ToString();
                device.UserId = fetchUserId;
                device.SerialNumber = serialNumber;
                device.Tag = "1321-8-230-S000";
                device.Name = name;
                device.HouseHandle = houseHandle;
                device.Settings = settings;
                // A reused row has its measures, secret and channel cleared and its tag forced, so
                // nothing from its earlier identity is carried over.
                device.Measures = null;
                device.LastUpdate = DateTime.UtcNow.ToString("o");
                device.Secret = null;
                device.Tz = timezone;
                device.Channel = null;
                device.IsDeleted = false;
                device.SyncVersion = 0;

                await db.UpdateAsync(device);
            }
            else
            {
                device = new Model.Device
                {
                    Tag = "1321-8-230-S000",
                    Role = "OWNER",
                    Handle = handle,
                    GatewayHandle = Guid.Empty.ToString(),
                    UserId = fetchUserId,
                    SerialNumber = serialNumber,
                    Name = name,
                    HouseHandle = houseHandle,
                    Settings = settings,
                    Measures = null,
                    LastUpdate = DateTime.UtcNow.ToString("o"),
                    Tz = timezone,
                    SyncVersion = 0
                };

                await db.InsertAsync(device);
            }

            return device;
        }

        /// <summary>
        /// Links an actuator to a gateway, copies the gateway's channel and replaces settings and
        /// measures with the caller's strings. Both must be non-deleted OWNER rows of the current
        /// user, or InvalidOperationException is thrown. SyncVersion and LastUpdate are left
        /// unchanged.
        /// </summary>
        public async Task<Model.Device> PairActuator(string handle, string gatewayHandle, string settings, string measures)
        {
            var userId = await authenticationService.GetUserIdAsync();

            var devices = await GetDevices(CancellationToken.None, "OWNER");

            var actuator = devices.SingleOrDefault(x => x.Handle == handle);
            if (actuator == null)
            {
                throw new InvalidOperationException("Actuator " + handle + " not found for pairing");
            }

            // GetDevices runs a second time here, so its BLISS2 channel corrections can be applied
            // twice.
            var gateway = (from g in await GetDevices(CancellationToken.None, "OWNER") 
                            where g.Handle == gatewayHandle select g).SingleOrDefault();

            if (gateway == null)
            {
                throw new InvalidOperationException("Gateway " + gatewayHandle + " not found for pairing");
            }

            actuator.GatewayHandle = gatewayHandle;
            actuator.Channel = gateway.Channel;
            actuator.Settings = settings;
            actuator.Measures = measures;

            await db.UpdateAsync(actuator);

            return actuator;
        }

        /// <summary>
        /// Stores state read over BLE. With checkUpdates, the stored settings are compared with the
        /// device's using an Equals that takes both firmware versions. If they differ, the stored
        /// settings replace the device's, status becomes PENDING and the method returns true.
        /// </summary>
        public async Task<bool> UpdateBleDevice(Model.Device device, string deviceGatewayChannel, bool checkUpdates, int blissFwVer, int gwFwVer, CancellationToken cancellationToken)
        {
            var repeat = false;

            if (checkUpdates)
            {
                var serverDevice = await db.LoadAsync<Model.Device>(device);

                if (!Bliss2SettingsExtensions.Deserialize(serverDevice.Settings).Equals(Bliss2SettingsExtensions.Deserialize(device.Settings), blissFwVer, gwFwVer))
                {
                    device.Settings = serverDevice.Settings;
                    device.Status = "PENDING";
                    repeat = true;
                }
            }

            // A BLISS2 device whose gateway is on the BLE channel is also stored with the BLE
            // channel. Any other combination keeps the channel already on the object.
            if (device.Tag == "BLISS2" && deviceGatewayChannel == GarlaVia.Bliss2Channel.Ble)
            {
                device.Channel = GarlaVia.Bliss2Channel.Ble;
            }

            device.LastUpdate = DateTime.UtcNow.ToString("o");
            device.SyncVersion = 0;

            // Only the listed columns are written, so name, pin, schedules, house and the other
            // fields on the object do not overwrite the stored row.
            await db.UpdateAsync(device, cancellationToken, new[] {
                "settings",
                "measures",
                "status",
                "last_update",
                "sync_version",
                "channel" });

            return repeat;
        }

        /// <summary>
        /// Joins the values as single-quoted SQL literals separated by commas, doubling any
        /// embedded quote. Example: [a, it's] becomes 'a', 'it''s'.
        /// </summary>
        private string CreateInExpression(IEnumerable<string> elements)
        {
            return string.Join(", ", elements.Select(x => "'" + x.Replace("'", "''") + "'"));
        }

        /// <summary>
        /// Defers the BLE wake-up to Dispose, where it runs after the database context is disposed.
        /// </summary>
        public void AwakeBleLoopAtDispose()
        {
            awakeBleLoop = true;
        }

        /// <summary>
        /// Disposes the context first, then wakes the BLE service only if AwakeBleLoopAtDispose was
        /// called.
        /// </summary>
        public void Dispose()
        {
            this.db.Dispose();

            if (awakeBleLoop)
            {
                this.bleService.AwakeService();
            }
        }

        /// <summary>
        /// JSON shape of one entry in the users_shares document, with property names set by
        /// JsonProperty. GetShares rewrites only Devices and passes the other fields through.
        /// </summary>
        public class ShareDetail
        {
            [JsonProperty("recipientEmail")]
            public string RecipientEmail { get; set; }
            [JsonProperty("status")]
            public string Status { get; set; }
            [JsonProperty("recipientGivenName")]
            public string RecipientGivenName { get; set; }
            [JsonProperty("recipientLastName")]
            public string RecipientLastName { get; set; }
            [JsonProperty("devices")]
            public ShareDetailDevice[] Devices { get; set; }
        }

        /// <summary>
        /// One device reference in a share entry. GetShares checks DeviceHandle against the user's
        /// OWNER handles, and Role is passed through unchanged.
        /// </summary>
        public class ShareDetailDevice
        {
            [JsonProperty("role")]
            public string Role { get; set; }
            [JsonProperty("deviceHandle")]
            public string DeviceHandle { get; set; }
        }
    }
}
