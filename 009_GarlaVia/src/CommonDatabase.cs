/*
 * Keeps a mobile app's local records of plants and everything that hangs off them: device buttons,
 * virtual buttons, devices, keys, settings, shares, remotes, rooms and scenarios, plus one
 * configuration row. Every method works through the single DatabaseContext passed to the
 * constructor, using typed insert, update and delete calls or SQL strings whose {0}, {1}
 * placeholders carry the arguments. Records are linked by string handles rather than ids, and a
 * null handle at creation is replaced by a new GUID string. Bulk deletes build quoted handle lists
 * in the SQL text. DeletePlant removes child rows in a fixed order, because several deletes find
 * their rows through subqueries on devices, rooms or other tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Gluon;
using GarlaVia.Mobile.Model;
using Newtonsoft.Json;

namespace GarlaVia
{
    /// <summary>
    /// Holds no state beyond the context, so each call is a separate round of database work and
    /// callers decide the order of calls.
    /// </summary>
    public class CommonDatabase
    {
        /// <summary>
        /// The one context every method uses; the constructor rejects null, so later methods never
        /// check it.
        /// </summary>
        private readonly DatabaseContext db;

        public CommonDatabase(DatabaseContext db)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));

            this.db = db;
        }

        /// <summary>
        /// Loads the current device configuration.
        /// </summary>
        /// <returns>The configuration.</returns>
        public async Task<Configuration> LoadConfiguration()
        {
            // The table is expected to hold at most one row: SingleOrDefault returns null on an
            // empty table and throws if there are two or more rows.
            var conf = (await db.ExecuteQueryAsync<Configuration>("SELECT * FROM configuration")).SingleOrDefault();
            // On first run the table is empty, so a default Configuration is inserted and
            // returned; later calls then find that row.
            if (conf == null)
            {
                conf = new Configuration();
                await db.InsertAsync(conf);
            }
            return conf;
        }

        /// <summary>
        /// Updates the configuration.
        /// </summary>
        public Task UpdateConfiguration(Configuration configuration)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            // Unlike most Update methods here, no LastSave stamp is set; the context's task is
            // returned directly instead of awaited.
            return db.UpdateAsync<Configuration>(configuration);
        }

        #region DeviceButton

        public async Task<DeviceButton> CreateDeviceButton(string plantHandle, string deviceButtonHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            // A null handle gets a fresh GUID string, so callers can either supply a handle they
            // already know or let one be generated.
            DeviceButton deviceButton = new DeviceButton
            {
                PlantHandle = plantHandle,
                Handle = deviceButtonHandle ?? Guid.NewGuid().ToString()
            };
            await db.InsertAsync(deviceButton);
            return deviceButton;
        }

        public async Task<List<DeviceButton>> ListDeviceButtonsByPlant(string plantHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            // Rows come back without a device count, so each one is filled in below.
            var buttons = (await db.ExecuteQueryAsync<DeviceButton>(@"
                    SELECT * FROM device_buttons WHERE plant_handle = {0}", plantHandle)).ToList();
            // Runs one count query per button, so a plant with 10 buttons costs 11 queries in
            // total.
            foreach (var x in buttons)
            {
                // The count is the number of keys whose device_button_handle points at this
                // button; Convert.ToInt32 turns the scalar result into an int.
                x.DeviceCount = Convert.ToInt32(await db.ExecuteScalarAsync(@"
                            SELECT count(*) FROM keys WHERE device_button_handle = {0}", x.Handle));
            }
            return buttons;
        }

        public async Task UpdateDeviceButton(DeviceButton deviceButton)
        {
            if (deviceButton == null) throw new ArgumentNullException(nameof(deviceButton));

            // The UTC timestamp is set on the passed object before saving, so the caller's
            // instance holds the same LastSave as the stored row.
            deviceButton.LastSave = DateTime.UtcNow;
            await db.UpdateAsync(deviceButton);
        }

        public async Task DeleteDeviceButtonsNotIn(string plantHandle, string[] handles)
        {
            if (handles == null) throw new ArgumentNullException(nameof(handles));

            // Each handle is wrapped in single quotes with inner quotes doubled, so a handle of
            // ab'c becomes 'ab''c'; a null handle becomes an empty quoted string. The list is
            // joined with commas, giving for example 'h1','h2'.
            var handleList = String.Join(",", handles.Select(x => "'" + x?.Replace("'", "''") + "'"));
            // In the interpolated string {{0}} comes out as a literal {0}, so the handle list is
            // written into the SQL text while plantHandle still goes through the context's
            // placeholder. Only rows of that plant whose handle is absent from the list are
            // deleted.
            await db.ExecuteNonQueryAsync($"DELETE FROM device_buttons WHERE handle NOT IN ({handleList}) AND plant_handle = {{0}}", plantHandle);
        }

        #endregion

        #region VirtualButton

        public async Task<VirtualButton> CreateVirtualButton(string plantHandle, string virtualButtonHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            VirtualButton virtualButton = new VirtualButton
            {
                PlantHandle = plantHandle,
                Handle = virtualButtonHandle ?? Guid.NewGuid().ToString()
            };
            // The handle is generated before insert, so the returned object already carries the
            // handle other rows use to point at it.
            await db.InsertAsync(virtualButton);
            return virtualButton;
        }

        public async Task<VirtualButton> LoadVirtualButton(string handle)
        {
            if (handle == null) throw new ArgumentNullException(nameof(handle));

            // Returns null when no row has that handle; if several match, the first one returned
            // by the query is used.
            return (await db.ExecuteQueryAsync<VirtualButton>(@"
                    SELECT * FROM virtual_buttons WHERE handle = {0}", handle)).FirstOrDefault();
        }

        public async Task UpdateVirtualButton(VirtualButton virtualButton)
        {
            if (virtualButton == null) throw new ArgumentNullException(nameof(virtualButton));

            virtualButton.LastSave = DateTime.UtcNow;
            await db.UpdateAsync(virtualButton);
        }

        public async Task<List<VirtualButton>> ListVirtualButtonsByPlant(string plantHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            // Unlike the device-button list, rows come back sorted by name.
            var buttons = (await db.ExecuteQueryAsync<VirtualButton>(@"
                    SELECT * FROM virtual_buttons WHERE plant_handle = {0} ORDER BY name",
                plantHandle)).ToList();
            foreach (var x in buttons)
            {
                // The count is of keys linked through virtual_button_handle, one query per virtual
                // button.
                x.DeviceCount = Convert.ToInt32(await db.ExecuteScalarAsync(@"
                            SELECT count(*) FROM keys WHERE virtual_button_handle = {0}", x.Handle));
            }
            return buttons;
        }

        public async Task DeleteVirtualButtonsNotIn(string plantHandle, string[] handles)
        {
            if (handles == null) throw new ArgumentNullException(nameof(handles));

            // Same quoting as for device buttons: quotes doubled, each handle wrapped, joined with
            // commas.
            var handleList = String.Join(",", handles.Select(x => "'" + x?.Replace("'", "''") + "'"));
            // Only virtual buttons of this plant are removed; those whose handle appears in
            // handles stay.
            await db.ExecuteNonQueryAsync($"DELETE FROM virtual_buttons WHERE handle NOT IN ({handleList}) AND plant_handle = {{0}}", plantHandle);
        }

        #endregion

        #region Device

        public async Task<Device> CreateDevice(string plantHandle, string deviceHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            Device device = new Device
            {
                PlantHandle = plantHandle,
                Handle = deviceHandle ?? Guid.NewGuid().ToString()
            };
            await db.InsertAsync(device);
            return device;
        }

        public async Task<Device> LoadDevice(string handle)
        {
            if (handle == null) throw new ArgumentNullException(nameof(handle));

            // SingleOrDefault returns null when nothing matches and throws if two devices share
            // the handle.
            var device = (await db.ExecuteQueryAsync<Device>(@"
                    SELECT * FROM devices WHERE handle = {0}", handle)).SingleOrDefault();

            return device;
        }


        public async Task<Device> LoadDeviceByAddress(string plantHandle, string address)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));
            if (address == null) throw new ArgumentNullException(nameof(address));

            // A device is found by address only inside one plant; SingleOrDefault throws if two
            // devices in the plant share the address.
            var device = (await db.ExecuteQueryAsync<Device>(@"
                    SELECT * FROM devices WHERE plant_handle = {0} AND address = {1}", plantHandle, address)).SingleOrDefault();

            return device;
        }


        public async Task UpdateDevice(Device device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));

            // Stamps LastSave in UTC before writing, as the other Update methods in this class do
            // for records that carry it.
            device.LastSave = DateTime.UtcNow;
            await db.UpdateAsync(device);
        }

        public async Task<List<Device>> ListDevicesByPlant(string plantHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            var devices = await db.ExecuteQueryAsync<Device>(@"
                    SELECT * FROM devices WHERE plant_handle = {0}", plantHandle);

            // Only devices whose Tag passes DeviceInfo.IsFinderButtonTag get a count; for others
            // DeviceCount is left as loaded. The count is of keys whose device_button_handle
            // equals the device handle, one query per matching device.
            foreach (var x in devices.Where(x => DeviceInfo.IsFinderButtonTag(x.Tag)))
            {
                x.DeviceCount = Convert.ToInt32(await db.ExecuteScalarAsync(@"
                            SELECT count(*) FROM keys WHERE device_button_handle = {0}", x.Handle));
            }
            return devices.ToList();
        }

        public async Task DeleteDevicesNotIn(string plantHandle, string[] handles)
        {
            if (handles == null) throw new ArgumentNullException(nameof(handles));

            // Same quoting and placeholder scheme as the other NotIn deletes: handles go into the
            // SQL text, plantHandle through {0}.
            var handleList = String.Join(",", handles.Select(x => "'" + x?.Replace("'", "''") + "'"));
            await db.ExecuteNonQueryAsync($"DELETE FROM devices WHERE handle NOT IN ({handleList}) AND plant_handle = {{0}}", plantHandle);
        }

        #endregion

        #region Key

        public async Task<bool> HasMasterKey(string deviceHandle)
        {
            // True when the device has a master key at index 0.
            return await LoadKeyByDevice(deviceHandle, KeyType.Master) != null;
        }

        /// <summary>
        /// Creates a bare key with only a handle and a zero counter; device, type and secret are
        /// left for the caller to set and save.
        /// </summary>
        public async Task<Key> CreateKey(string keyHandle)
        {
            if (keyHandle == null) throw new ArgumentNullException(nameof(keyHandle));

            var key = new Key
            {
                Handle = keyHandle,
                Counter = 0
            };

            await db.InsertAsync(key);

            return key;
        }

        /// <summary>
        /// The fuller overload: type, device and secret are required, and the handle is always a
        /// new GUID.
        /// </summary>
        public async Task<Key> CreateKey(string deviceHandle, string type, byte[] secret, Action<Key> configure)
        {
            if (deviceHandle == null) throw new ArgumentNullException(nameof(deviceHandle));
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (secret == null) throw new ArgumentNullException(nameof(secret));

            var key = new Key
            {
                Type = type,
                Handle = Guid.NewGuid().ToString(),
                DeviceHandle = deviceHandle,
                Counter = 0,
                Secret = secret,
                LastSave = DateTime.UtcNow
            };

            // The callback runs before the insert, so anything it sets on the key is part of the
            // first saved row and needs no second update.
            configure?.Invoke(key);

            // The key is written only after configure returns; an exception in the callback means
            // nothing is inserted.
            await db.InsertAsync(key);

            return key;
        }

        public Task<Key> CreateRandomKey(string deviceHandle, string type, Action<Key> configure)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException(nameof(deviceHandle));

            if (type == null)
                throw new ArgumentNullException(nameof(type));

            // The secret is 16 bytes filled by the cryptographic random generator, then passed to
            // the overload above.
            byte[] secret = new byte[16];
            using (var cryptoRandom = new RNGCryptoServiceProvider())
                cryptoRandom.GetBytes(secret);

            // Returns that overload's task as is, so argument checks for secret are met by the
            // generated array.
            return CreateKey(deviceHandle, type, secret, configure);
        }

        public async Task<Key> LoadKey(string handle)
        {
            if (handle == null)
                throw new ArgumentNullException(nameof(handle));

            var Key = (await db.ExecuteQueryAsync<Key>(@"SELECT * FROM keys WHERE device_handle = {0}", handle)).FirstOrDefault();

            return Key;
        }
        public async Task<Key> LoadKey(int id)
        {
            // Looks the key up by its integer row id; returns null when no row has that id.
            return (await db.ExecuteQueryAsync<Key>(@"SELECT * FROM keys WHERE _id = {0}", id)).FirstOrDefault();
        }

        public async Task<Key> LoadKeyByDevice(string deviceHandle, string type, int index = 0)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException(nameof(deviceHandle));

            if (type == null)
                throw new ArgumentNullException(nameof(type));

            // Filters by type and index in memory after loading every key of the device.
            var device = (await db.ExecuteQueryAsync<Key>(@"SELECT * FROM keys WHERE device_handle = {0}", deviceHandle)).Where(w => w.Type == type && w.Index == index).FirstOrDefault();

            return device;
        }

        public async Task<IEnumerable<Key>> ListKeysByPlant(string plantHandle)
        {
            // A key belongs to a plant through any of three links: its device, its virtual button
            // or its device button. UNION merges the three sets and drops duplicate rows, so a key
            // reached by more than one link appears once; the single argument fills every {0}.
            return await db.ExecuteQueryAsync<Key>(@"
                    SELECT K.*
                      FROM keys K
                           INNER JOIN devices D ON (K.device_handle = D.handle)
                     WHERE D.plant_handle = {0}
                    UNION
                    SELECT K.*
                      FROM keys K
                           INNER JOIN virtual_buttons V ON (K.virtual_button_handle = V.handle)
                     WHERE V.plant_handle = {0}
                    UNION
                    SELECT K.*
                      FROM keys K
                           INNER JOIN device_buttons B ON (K.device_button_handle = B.handle)
                     WHERE B.plant_handle = {0}
                ", plantHandle);
        }

        public async Task UpdateKey(Key key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            // LastSave is refreshed on each update so the stored row records when it was last
            // written.
            key.LastSave = DateTime.UtcNow;

            await db.UpdateAsync(key);
        }

        public async Task DeleteKey(Key key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            await db.DeleteAsync(key);
        }

        /// <summary>
        /// Advances a rolling counter and returns the value before the increment; what is read and
        /// written depends on whether the key is a scenario key.
        /// </summary>
        public async Task<int> UpdateKeyCounter(Key key, int clientSerial = 0)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            VirtualButton virtualButton = null;

            var oldCounter = key.Counter;
            // For scenario keys the counter lives on the virtual button named by the key, not on
            // the key itself.
            if (key.Type == KeyType.Scenario)
            {
                virtualButton = await LoadVirtualButton(key.VirtualButtonHandle);
                oldCounter = virtualButton.Counter;
            }
            else
            {
                // For other keys the counter is re-read from the stored row by id, so a stale
                // Counter on the passed object does not decide the next value.
                var savedKey = await LoadKey(key.Id);
                oldCounter = (savedKey?.Counter).Value;
            }

            // A missing counter counts as 0, so the first call yields 1 before the adjustment
            // below.
            int newCounter = (oldCounter ?? 0) + 1;

            // Keeps the low byte in 0x80..0xFF. From 0 the new value is 1, low byte 0x01, so 0x80
            // is added giving 0x81; from 0xFF the new value is 0x100, low byte 0x00, giving 0x180;
            // from 0x17F the new value is 0x180, low byte 0x80, which is left as is.
            if (newCounter % 0x100 < 0x80)
            {
                newCounter += 0x80;
            }

            // The scenario branch saves the virtual button but not the key; only the key object in
            // memory gets the combined value.
            if (key.Type == KeyType.Scenario)
            {
                virtualButton.Counter = newCounter;
                await db.UpdateAsync(virtualButton);
                // clientSerial goes into the top byte: with newCounter 0x81 and clientSerial 2 the
                // key's Counter becomes 0x02000081.
                key.Counter = newCounter | (clientSerial << 24);
            }
            else
            {
                key.Counter = newCounter;
                await db.UpdateAsync(key);
            }

            // Returns the counter as it was before this call, or 0 when none had been stored.
            return oldCounter ?? 0;
        }

        public async Task DeleteDeviceKeys(string deviceHandle)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException(nameof(deviceHandle));

            // Removes every key linked to the device by device_handle; keys linked only through
            // buttons are untouched.
            await db.ExecuteNonQueryAsync("DELETE FROM keys WHERE device_handle = {0}", deviceHandle);
        }

        public async Task DeleteKeysNotIn(string plantHandle, string[] handles)
        {
            if (handles == null)
                throw new ArgumentNullException(nameof(handles));

            // Works from the plant's keys as gathered by ListKeysByPlant, so keys reached through
            // devices, virtual buttons or device buttons are all candidates.
            var plantKeys = await ListKeysByPlant(plantHandle);

            // Keeps only plant keys whose handle is not in handles; the match is exact and case
            // sensitive.
            var deletedKeys = plantKeys.Where(x => Array.IndexOf(handles, x.Handle) == -1);

            // Builds the quoted, comma-joined list of handles to delete; when every key is kept
            // the list is empty.
            var handleList = String.Join(",", deletedKeys.Select(x => "'" + x.Handle?.Replace("'", "''") + "'")).Trim();

            // An empty list means nothing to delete, so no statement is sent.
            if (handleList.Length > 0)
            {
                await db.ExecuteNonQueryAsync("DELETE FROM keys WHERE handle IN (" + handleList + ")");
            }
        }

        public async Task DeleteKeysIn(string plantHandle, string[] handles)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));
            if (handles == null) throw new ArgumentNullException(nameof(handles));

            // The plantHandle argument is checked for null, but the delete matches on key handle
            // alone.
            var handleList = String.Join(",", handles.Select(x => "'" + x?.Replace("'", "''") + "'")).Trim();

            // An empty handles array gives an empty list and the delete is skipped.
            if (handleList.Length > 0)
            {
                await db.ExecuteNonQueryAsync("DELETE FROM keys WHERE handle IN (" + handleList + ")");
            }
        }

        #endregion

        #region Plant

        public async Task<Plant> CreatePlant(string handle = null, string name = null)
        {
            // New plants start with status ACTIVE; ListPlants hides only those marked DELETED.
            var plant = new Plant
            {
                Handle = handle ?? Guid.NewGuid().ToString(),
                Name = name,
                Status = "ACTIVE"
            };

            await db.InsertAsync(plant);

            return plant;
        }

        public async Task<Plant> LoadPlant(string handle)
        {
            if (handle == null)
                throw new ArgumentNullException(nameof(handle));

            // Returns null when no plant has the handle.
            var plant = (await db.ExecuteQueryAsync<Plant>(@"
                    SELECT * FROM plants WHERE handle = {0}", handle)).FirstOrDefault();

            return plant;
        }

        public async Task UpdatePlant(Plant plant)
        {
            if (plant == null) throw new ArgumentNullException(nameof(plant));

            plant.LastSave = DateTime.UtcNow;

            await db.UpdateAsync(plant);
        }


        public async Task<List<Plant>> ListPlants(int userId)
        {
            // Every plant row is loaded and the filtering happens in memory below.
            var items = await db.ExecuteQueryAsync<Plant>($"SELECT * FROM plants");

            // A user sees plants they own; user 0 also sees plants with no owner. DELETED plants
            // are dropped and the rest are sorted by row id, so ListPlants(0) returns unowned and
            // user-0 plants in insertion order.
            return items.Where(x => (x.UserId == userId || (x.UserId == null && userId == 0)) && x.Status != "DELETED").OrderBy(x => x.Id).ToList();
        }


        public async Task SetPlantActive(string handle)
        {
            // The expression handle = {0} is evaluated for every row, so the matching plant gets
            // is_active true and all others get false, leaving one active plant at a time.
            await db.ExecuteNonQueryAsync("UPDATE plants SET is_active = handle = {0}", handle);
        }

        public async Task SetPlantOwner(string handle, int userId)
        {
            // Assigns the owner by handle; ListPlants then shows the plant to that user.
            await db.ExecuteNonQueryAsync("UPDATE plants SET user_id = {0} WHERE handle = {1}", userId, handle);
        }

        #endregion

        #region PlantSettings

        public async Task<PlantSettings> CreatePlantSettings(string plantHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            var plantSettings = new PlantSettings
            {
                PlantHandle = plantHandle
            };

            // Settings rows are tied to a plant only through plant_handle.
            await db.InsertAsync(plantSettings);
            return plantSettings;
        }

        public async Task<PlantSettings> LoadPlantSettings(string plantHandle)
        {
            if (plantHandle == null)
                throw new ArgumentNullException(nameof(plantHandle));

            // Returns the first settings row for the plant, or null if none was created.
            var plant = (await db.ExecuteQueryAsync<PlantSettings>(@"
                    SELECT * FROM plant_settings WHERE plant_handle = {0}", plantHandle)).FirstOrDefault();

            return plant;
        }

        public async Task UpdatePlantSettings(PlantSettings plantSettings)
        {
            if (plantSettings == null) throw new ArgumentNullException(nameof(plantSettings));

            // No LastSave stamp is set here, unlike for plants and devices.
            await db.UpdateAsync(plantSettings);
        }

        #endregion

        #region PlantShared

        public async Task<PlantShared> CreatePlantShared(string handle, string plantHandle)
        {
            // Only plantHandle is required; handle may be null and is stored as given, with no
            // GUID fallback.
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            var instance = new PlantShared
            {
                Handle = handle,
                PlantHandle = plantHandle,
            };

            await db.InsertAsync(instance);

            return instance;
        }

        public async Task<PlantShared> LoadPlantShared(int id)
        {
            var instance = (await db.ExecuteQueryAsync<PlantShared>(@"
                    SELECT * FROM plants_shared WHERE _id = {0}", id)).FirstOrDefault();

            return instance;
        }

        public async Task<PlantShared> LoadPlantShared(string handle)
        {
            // A null handle is passed straight to the query rather than rejected.
            var instance = (await db.ExecuteQueryAsync<PlantShared>(@"
                    SELECT * FROM plants_shared WHERE handle = {0}", handle)).FirstOrDefault();

            return instance;
        }


        public async Task UpdatePlantShared(PlantShared plantShared, string status = null)
        {
            if (plantShared == null) throw new ArgumentNullException(nameof(plantShared));

            // A null status leaves the current Status as it is, so the method can save other field
            // changes without touching it.
            if (status != null)
            {
                plantShared.Status = status;
            }

            await db.UpdateAsync(plantShared);
        }


        public async Task DeletePlantShared(PlantShared plantShared)
        {
            if (plantShared == null) throw new ArgumentNullException(nameof(plantShared));

            // Deletes the share row itself; nothing linked to it is touched.
            await db.DeleteAsync(plantShared);
        }

        public async Task<IList<PlantShared>> ListPlantsShared(int userId, string plantHandle = null)
        {
            // Rows with no plant handle always match, alongside those of the given plant; results
            // come back ordered by shared_on.
            var items = await db.ExecuteQueryAsync<PlantShared>(@"
                    SELECT * FROM plants_shared
                     WHERE user_id = {0}
                       AND (plant_handle IS NULL OR plant_handle = {1})
                     ORDER BY shared_on", userId, plantHandle);
            return items.ToList();
        }

        #endregion PlantShared

        /// <summary>
        /// Clears a plant's dependent rows, then either marks the plant with status or, when status
        /// is null, deletes its row. With the defaults the plant row stays, marked DELETED, so
        /// ListPlants hides it.
        /// </summary>
        public async Task DeletePlant(string plantHandle, bool isDorriria = false, string status = "DELETED")
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            // The plant is loaded before anything is deleted; a missing plant still lets the child
            // deletes run.
            var plant = await LoadPlant(plantHandle);

            // The isDorriria branch also clears remotes, room links, rooms and plant settings.
            if (isDorriria)
            {
                // Remotes are found through the plant's devices, so this must run before devices
                // are deleted below.
                await db.ExecuteNonQueryAsync("DELETE FROM remotes WHERE device_handle IN (SELECT handle FROM devices WHERE plant_handle = {0})", plantHandle);
                // Room-remote links are found through rooms, so they go before the rooms
                // themselves.
                await db.ExecuteNonQueryAsync("DELETE FROM rooms_remotes WHERE room_handle IN (SELECT handle FROM rooms WHERE plant_handle = {0})", plantHandle);
                await db.ExecuteNonQueryAsync("DELETE FROM rooms WHERE plant_handle = {0}", plantHandle);
                await db.ExecuteNonQueryAsync("DELETE FROM plant_settings WHERE plant_handle = {0}", plantHandle);
            }

            // Scenarios and keys are found through devices by subquery, so both deletes must come
            // before the devices delete; reversing the order would leave them behind.
            await db.ExecuteNonQueryAsync("DELETE FROM scenarios WHERE device_handle IN (SELECT handle FROM devices WHERE plant_handle = {0})", plantHandle);
            await db.ExecuteNonQueryAsync("DELETE FROM keys WHERE device_handle IN (SELECT handle FROM devices WHERE plant_handle = {0})", plantHandle);
            // Device buttons and virtual buttons are matched directly on plant_handle, so their
            // place in the order does not matter.
            await db.ExecuteNonQueryAsync("DELETE FROM device_buttons WHERE plant_handle = {0}", plantHandle);
            await db.ExecuteNonQueryAsync("DELETE FROM devices WHERE plant_handle = {0}", plantHandle);
            await db.ExecuteNonQueryAsync("DELETE FROM virtual_buttons WHERE plant_handle = {0}", plantHandle);

            // If the plant row did not exist there is nothing left to mark or delete.
            if (plant != null)
            {
                if (status != null)
                {
                    plant.Status = status;
                    // Goes through UpdatePlant so LastSave is stamped along with the new status.
                    await UpdatePlant(plant);
                }
                else
                {
                    await db.DeleteAsync(plant);
                }
            }
        }

        #region Remote

        public async Task<Remote> CreateRemoteForDevice(string deviceHandle, int deviceChannel, string remoteHandle = null)
        {
            if (deviceHandle == null) throw new ArgumentNullException(nameof(deviceHandle));

            // A remote for a device records which channel of the device it controls; the handle
            // falls back to a new GUID.
            var Remote = new Remote
            {
                Handle = remoteHandle ?? Guid.NewGuid().ToString(),
                DeviceHandle = deviceHandle,
                DeviceChannel = deviceChannel
            };

            await db.InsertAsync(Remote);

            return Remote;
        }

        public async Task<Remote> CreateRemoteForVirtualButton(string virtualButtonHandle, string remoteHandle = null)
        {
            if (virtualButtonHandle == null) throw new ArgumentNullException(nameof(virtualButtonHandle));

            // A remote for a virtual button carries only the button handle, with no device or
            // channel.
            var remote = new Remote
            {
                Handle = remoteHandle ?? Guid.NewGuid().ToString(),
                VirtualButtonHandle = virtualButtonHandle
            };

            await db.InsertAsync(remote);

            return remote;
        }

        public async Task<IList<Remote>> ListRemotesByPlant(string plantHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            // Remotes are reached through either devices or virtual buttons of the plant; UNION
            // merges both sets and removes rows found twice.
            var items = await db.QueryAsync<Remote>(@"
                            SELECT R.*
                              FROM remotes R
                                   INNER JOIN devices D ON (R.device_handle = D.handle)
                             WHERE D.plant_handle = {0}

                            UNION

                            SELECT R.*
                              FROM remotes R
                                   INNER JOIN virtual_buttons B ON (R.virtual_button_handle = B.handle)
                             WHERE B.plant_handle = {0}", plantHandle);
            return items;
        }

        public async Task UpdateRemote(Remote remote)
        {
            if (remote == null) throw new ArgumentNullException(nameof(remote));

            // Writes the remote as given, with no timestamp.
            await db.UpdateAsync(remote);
        }

        public async Task DeleteRemote(Remote remote)
        {
            if (remote == null) throw new ArgumentNullException(nameof(remote));

            // Deletes the remote row alone; room links that point to it are not removed here.
            await db.DeleteAsync(remote);
        }

        public async Task DeleteRemotes(string plantHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            // A remote is the plant's through its device or through its virtual button.
            await db.ExecuteNonQueryAsync(@"
                        DELETE FROM remotes WHERE device_handle IN (
                            SELECT handle FROM devices WHERE plant_handle = {0})
                           OR virtual_button_handle IN (
                            SELECT handle FROM virtual_buttons WHERE plant_handle = {0})", plantHandle);
        }

        #endregion Remote

        #region Room

        public async Task<Room> CreateRoom(string plantHandle, string roomHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            var Room = new Room
            {
                Handle = roomHandle ?? Guid.NewGuid().ToString(),
                PlantHandle = plantHandle
            };

            await db.InsertAsync(Room);

            return Room;
        }

        /// <summary>
        /// Returns the number of link rows removed for the room, which may be zero.
        /// </summary>
        public async Task<int> DeleteRoomRemotes(string roomHandle)
        {
            if (roomHandle == null) throw new ArgumentNullException(nameof(roomHandle));

            return await db.ExecuteNonQueryAsync("DELETE FROM rooms_remotes WHERE room_handle = {0}", roomHandle);
        }

        public async Task CreateRoomRemote(string roomHandle, string remoteHandle)
        {
            if (roomHandle == null) throw new ArgumentNullException(nameof(roomHandle));
            if (remoteHandle == null) throw new ArgumentNullException(nameof(remoteHandle));

            // A link row joining one room to one remote; several calls with the same pair each
            // insert a row.
            var roomRemote = new RoomRemote
            {
                RoomHandle = roomHandle,
                RemoteHandle = remoteHandle
            };

            await db.InsertAsync(roomRemote);
        }

        public async Task UpdateRoom(Room room)
        {
            if (room == null) throw new ArgumentNullException(nameof(room));

            await db.UpdateAsync(room);
        }

        public async Task DeleteRoomsIn(string plantHandle, string[] handles)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));
            if (handles == null) throw new ArgumentNullException(nameof(handles));

            // Quoted and joined the same way as the other bulk deletes; plantHandle is only
            // checked for null.
            var handleList = String.Join(",", handles.Select(x => "'" + x?.Replace("'", "''") + "'")).Trim();

            if (handleList.Length > 0)
            {
                // Room links are deleted first so no link row is left pointing at a removed room.
                await db.ExecuteNonQueryAsync("DELETE FROM rooms_remotes WHERE room_handle IN (" + handleList + ")");
                await db.ExecuteNonQueryAsync("DELETE FROM rooms WHERE handle IN (" + handleList + ")");
            }
        }

        public async Task<List<Room>> ListRoomsByPlant(string plantHandle)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));

            // Rooms come back in whatever order the query returns them.
            var rooms = await db.ExecuteQueryAsync<Room>(@"
                    SELECT * FROM rooms WHERE plant_handle = {0}", plantHandle);

            return rooms.ToList();
        }

        #endregion Room

        #region Scenario

        public async Task<Scenario> CreateScenario(string handle)
        {
            if (handle == null) throw new ArgumentNullException(nameof(handle));

            // A scenario is created with only its handle; the device link is set later through
            // UpdateScenario.
            var scenario = new Scenario
            {
                Handle = handle,
            };

            await db.InsertAsync(scenario);

            return scenario;
        }

        public async Task DeleteScenariosIn(string plantHandle, string[] handles)
        {
            if (plantHandle == null) throw new ArgumentNullException(nameof(plantHandle));
            if (handles == null) throw new ArgumentNullException(nameof(handles));

            var handleList = String.Join(",", handles.Select(x => "'" + x?.Replace("'", "''") + "'")).Trim();

            if (handleList.Length > 0)
            {
                // Keys tied to the scenarios are removed before the scenarios themselves.
                await db.ExecuteNonQueryAsync("DELETE FROM keys WHERE scenario_handle IN (" + handleList + ")");
                await db.ExecuteNonQueryAsync("DELETE FROM scenarios WHERE handle IN (" + handleList + ")");
            }
        }


        public async Task<IList<Scenario>> ListScenariosByPlant(string plantHandle)
        {
            // Only scenarios linked to one of the plant's devices are found; scenarios without a
            // device_handle are not returned.
            var rooms = await db.QueryAsync<Scenario>(@"
                            SELECT S.*
                              FROM scenarios S
                                   INNER JOIN devices D ON (S.device_handle = D.handle)
                             WHERE D.plant_handle = {0}", plantHandle);
            return rooms;
        }

        public async Task UpdateScenario(Scenario scenario)
        {
            if (scenario == null) throw new ArgumentNullException(nameof(scenario));
            // LastSave is stamped in UTC before the row is written.
            scenario.LastSave = DateTime.UtcNow;
            await db.UpdateAsync(scenario);
        }

        #endregion Scenario

    }
}
