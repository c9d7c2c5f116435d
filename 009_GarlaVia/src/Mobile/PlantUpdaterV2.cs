/*
 * Copies a plant fetched from the server into the local CommonDatabase, along with its keys,
 * devices, device buttons, virtual buttons and scenarios, and in the Dorriria application also its
 * settings, rooms and remotes. Update handles one plant: it loads or creates the local row, marks
 * it IMPORT, syncs each child collection against the same plant handle, then writes the client
 * fields and marks it ACTIVE. Each keyed collection is synced the same way: stored rows whose
 * handles the server no longer lists are deleted, and each incoming item is created or updated by
 * handle through a static field copier. UpdatePlantsStatus works on its own and removes local
 * ACTIVE plants that the server no longer reports as ACTIVE. Remotes are built from device tags
 * and virtual buttons, and take their names and icons from the settings remotes when a match
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GarlaVia.Mobile
{
    /// <summary>
    /// Keeps no per-call state: both fields are set once in the constructor, and all child syncs
    /// are static methods that receive the database explicitly.
    /// </summary>
    public class PlantUpdaterV2
    {
        /// <summary>
        /// Supplies the application name, which turns on the Dorriria-only steps, and the error
        /// logging used when an import fails.
        /// </summary>
        private readonly IPlatformService platform;
        private readonly CommonDatabase database;

        /// <summary>
        /// Both dependencies are required; a null argument throws before any field is assigned.
        /// </summary>
        public PlantUpdaterV2(IPlatformService platform, CommonDatabase database)
        {
            if (platform == null)
                throw new ArgumentNullException(nameof(platform));
            if (database == null)
                throw new ArgumentNullException(nameof(database));
            this.platform = platform;
            this.database = database;
        }

        /// <summary>
        /// Returns the stored plant once it is ACTIVE. For a deleted plant it returns whatever
        /// LoadPlant yields after the deletion, and it returns null when an unavailable or deleted
        /// plant needed no local change or only had its status updated.
        /// </summary>
        public async Task<Model.Plant> Update(Model.ApiPlant plant, int userId, string clientId, Model.ApiPlantData plantData,
            string settingsData)
        {
            if (plant == null)
                throw new ArgumentNullException(nameof(plant));

            // The lookup runs first because both the removal branch and the import branch need to
            // know whether a local row exists.
            var existing = await database.LoadPlant(plant.Handle);
            // If the server reports both DELETED and UNAVAILABLE, the DELETED branch below takes
            // precedence. A local plant that is missing or not ACTIVE is left as it is, and null
            // is returned.
            if (plant.Status == "DELETED" || plant.ClientStatus == "UNAVAILABLE")
            {
                if (existing != null && existing.Status == "ACTIVE")
                {
                    if (plant.Status == "DELETED")
                    {
                        // The second argument is true here, while UpdatePlantsStatus passes it
                        // only for Dorriria. The status string is stored as the reason for removal.
                        await database.DeletePlant(existing.Handle, true, "DELETED");
                        return await database.LoadPlant(existing.Handle);
                    }
                    if (plant.ClientStatus == "UNAVAILABLE")
                    {
                        // Unavailable plants are only marked, not deleted, so their children stay
                        // in the database.
                        existing.Status = "UNAVAILABLE";
                        await database.UpdatePlant(existing);
                    }
                }
                return null;
            }
            

            // A plant seen for the first time gets a fresh row keyed by the server handle before
            // any fields are copied onto it.
            if (existing == null)
                existing = await database.CreatePlant(plant.Handle, null);
            UpdatePlant(existing, plant);
            // UserId is set here rather than in UpdatePlant because it comes from the caller, not
            // from the server plant.
            existing.UserId = userId;
            // IMPORT is written before any child is touched, so a plant that stops partway through
            // stays flagged as incomplete rather than ACTIVE.
            existing.Status = "IMPORT";
            await database.UpdatePlant(existing);

            // A failure while importing children is logged and rethrown. The plant stays in
            // IMPORT with whatever was written before the exception.
            if (plantData != null)
            {
                try
                {
                    // The settings JSON is parsed before any child write, so malformed settings
                    // throw after the IMPORT write but before keys or devices change.
                    var settings = settingsData != null ? JsonConvert.DeserializeObject<Model.ApiPlantSettings>(settingsData) : null;

                    // Keys come first and scenarios last. The Dorriria remote sync later in this
                    // block reads the device and virtual button arrays again, so those arrays must
                    // be the same ones synced here.
                    await UpdateKeys(existing.Handle, database, plantData.Keys);
                    await UpdateDevices(existing.Handle, database, plantData.Devices);
                    await UpdateDeviceButtons(existing.Handle, database, plantData.DeviceButtons);
                    await UpdateVirtualButtons(existing.Handle, database, plantData.VirtualButtons);
                    await UpdateScenarios(existing.Handle, database, plantData.Scenarios);
                    if (ApplicationNames.IsDorriria(platform.ApplicationName))
                    {
                        if (settings != null)
                        {
                            await UpdatePlantSettings(database, settings.Settings);
                            await UpdateRooms(existing.Handle, database, settings.Rooms);
                            await UpdateRoomRemotes(database, settings.Rooms, settings.RoomRemotes);
                        }
                        // With SyncHomeSettings set, every stored remote is dropped first, so
                        // UpdateRemotes finds none and recreates them all, with names taken from
                        // settings or from defaults.
                        if (plant.SyncHomeSettings)
                            await database.DeleteRemotes(plant.Handle);
                        // This call also runs when no settings were sent; settings?.Remotes is
                        // then null, and remotes get default names only when they are newly
                        // created.
                        await UpdateRemotes(existing.Handle, database, settings?.Remotes, plantData.Devices,
                            plantData.VirtualButtons);
                    }
                }
                catch (Exception ex)
                {
                    platform.Error(ex, "Exception while importing plant {0}", plant.Handle);
                    throw;
                }
            }

            existing.ClientId = clientId;
            // A missing ClientKeyIndex is stored as 0.
            existing.ClientSerial = plant.ClientKeyIndex.GetValueOrDefault();
            // ACTIVE is written only after every child sync has succeeded, which is what separates
            // a finished import from one that stopped partway.
            existing.Status = "ACTIVE";
            await database.UpdatePlant(existing);

            return existing;
        }

        public async Task UpdatePlantsStatus(int userId, IEnumerable<Model.ApiPlant> plants)
        {
            if (plants == null)
                throw new ArgumentNullException(nameof(plants));

            // This is a lazy query, so it is evaluated by Except below against the plants sequence
            // as it is at that moment.
            var activePlantsHandles = plants.Where(x => x.Status == "ACTIVE").Select(x => x.Handle);

            // Except is a set difference that also drops duplicates. For example, if the local
            // ACTIVE plants are A, B and C and the server lists only A as ACTIVE, then B and C are
            // removed.
            var handlesToRemove = (await database.ListPlants(userId))
                .Where(x => x.Status == "ACTIVE").Select(x => x.Handle).Except(activePlantsHandles);
            foreach (var handle in handlesToRemove)
            {
                // Continuing the example: if the server lists B with status DISABLED, B is removed
                // with reason DISABLED, and C, which is absent, gets DELETED. SingleOrDefault
                // throws if the server lists the same handle twice.
                var status = plants.SingleOrDefault(x => x.Handle == handle)?.Status ?? "DELETED";
                await database.DeletePlant(handle, platform.ApplicationName == ApplicationNames.Dorriria, status);
            }
        }

        /// <summary>
        /// Deletion runs before listing, so existingKeys holds only keys that survive. A null keys
        /// array throws in Select, because every Update*-style child sync except rooms, settings
        /// and room remotes expects non-null arrays.
        /// </summary>
        private static async Task UpdateKeys(string plantHandle, CommonDatabase database, Model.Key[] keys)
        {
            await database.DeleteKeysNotIn(plantHandle, keys.Select(x => x.Handle).ToArray());
            
            var existingKeys = await database.ListKeysByPlant(plantHandle);
            foreach (var key in keys)
            {
                // SingleOrDefault throws if two stored keys share a handle.
                var existing = existingKeys.SingleOrDefault(x => x.Handle == key.Handle);
                if (existing == null)
                    existing = await database.CreateKey(key.Handle);
                UpdateKey(existing, key);
                await database.UpdateKey(existing);
            }
        }

        private static async Task UpdateDevices(string plantHandle, CommonDatabase database, Model.Device[] devices)
        {
            // Devices use the same delete-then-upsert order as keys. New rows are created under
            // the plantHandle argument, although UpdateDevice later copies PlantHandle from the
            // incoming device.
            await database.DeleteDevicesNotIn(plantHandle, devices.Select(x => x.Handle).ToArray());

            var existingDevices = await database.ListDevicesByPlant(plantHandle);
            foreach (var device in devices)
            {
                var existing = existingDevices.SingleOrDefault(x => x.Handle == device.Handle);
                if (existing == null)
                    existing = await database.CreateDevice(plantHandle, device.Handle);
                UpdateDevice(existing, device);
                await database.UpdateDevice(existing);
            }
        }

        /// <summary>
        /// oldRemotes acts as a worklist. Each remote matched by a device handler or a virtual
        /// button is removed from it, and whatever remains at the end is deleted. It must therefore
        /// be a mutable list, and the matching must happen before the final loop.
        /// </summary>
        private static async Task UpdateRemotes(string plantHandle, CommonDatabase database, Model.Remote[] settingsRemotes,
            Model.Device[] devices, Model.VirtualButton[] virtualButtons)
        {
            var oldRemotes = await database.ListRemotesByPlant(plantHandle);

            foreach (var bt in devices)
            {
                // Tags not listed here get no device remote, so any stored remote for such a
                // device stays in oldRemotes and is deleted at the end.
                switch (bt.Tag)
                {
                    case "1321":
                    case "1322":
                    case "13S2":
                    case "1372":
                        await UpdateRemotesFor1372(database, oldRemotes, settingsRemotes, bt);
                        break;
                    case "1521":
                    case "1571":
                        await UpdateRemotesFor1571(database, oldRemotes, settingsRemotes, bt);
                        break;
                }
            }

            foreach (var virtualButton in virtualButtons)
            {
                // The settings lookup uses null propagation, so a missing settings array simply
                // means there are no preset names. A duplicate VirtualButtonHandle in either list
                // throws in SingleOrDefault.
                var fromSettings = settingsRemotes?.SingleOrDefault(x => x.VirtualButtonHandle == virtualButton.Handle);

                var existing = oldRemotes.SingleOrDefault(x => x.VirtualButtonHandle == virtualButton.Handle);
                var isNew = false;
                if (existing == null)
                {
                    existing = await database.CreateRemoteForVirtualButton(virtualButton.Handle, fromSettings?.Handle);
                    isNew = true;

                }
                else
                {
                    oldRemotes.Remove(existing);
                }

                UpdateRemote(existing, virtualButton);
                // Names from settings are reapplied on every sync. Without settings, defaults are
                // written only when the remote is new, so names already on an existing remote are
                // kept.
                if (fromSettings != null)
                {
                    existing.Name1 = fromSettings.Name1;
                    existing.Icon1 = fromSettings.Icon1;
                }
                else if (isNew)
                {
                    existing.Name1 = virtualButton.Name;
                    existing.Icon1 = "device_scenario";
                }
                await database.UpdateRemote(existing);

            }

            foreach (var oldRemote in oldRemotes)
            {
                await database.DeleteRemote(oldRemote);
            }

        }

        /// <summary>
        /// Handles the 13xx tags that the caller dispatches here. The lookup for the channel 1
        /// remote includes the computed channel and button counts, so when a device's configuration
        /// changes those counts, the old remote does not match, stays in oldRemotes and is deleted
        /// by the caller, and a new remote is created.
        /// </summary>
        private static async Task UpdateRemotesFor1372(CommonDatabase database, IList<Model.Remote> oldRemotes,
            Model.Remote[] settingsRemotes, Model.Device device)
        {
            // Create or update the channel 1 remote from settings
            
            var isChannel1New = false;
            Device13xxData deviceData = null;
            // 1321 is decoded with the single-channel data type, and the other three tags with the
            // two-channel type. Only the tags the caller sends here are covered.
            switch (device.Tag)
            {
                case "1321": deviceData = Device13xx1ChData.Deserialize(device); break;
                case "1322":
                case "1372": case "13S2":
                    deviceData = Device13xx2ChData.Deserialize(device); break;
            }
            var ch1function = deviceData.GetFunction(1);
            var ch2function = deviceData.GetFunction(2);
            // Worked case: if channel 1 reports IsChannel1Only and IsChannel1DoubleButton, both
            // counts are 2, and only remotes stored with ChannelsCount 2 and ButtonsCount 2 match
            // below.
            var channelsCount = ch1function.IsChannel1Only ? 2:1;
            var buttonsCount = ch1function.IsChannel1DoubleButton ? 2 : 1;
            var fromSettings = settingsRemotes?.SingleOrDefault(x =>
                x.DeviceHandle == device.Handle && x.ChannelsCount == channelsCount &&
                x.ButtonsCount == buttonsCount && x.DeviceChannel == 1);

            var existing = oldRemotes.SingleOrDefault(x =>
                x.DeviceHandle == device.Handle && x.ChannelsCount == channelsCount &&
                x.ButtonsCount == buttonsCount && x.DeviceChannel == 1);
            if (existing == null)
            {
                // A channel whose function is off gets no new remote.
                if (!ch1function.IsOff)
                {
                    existing =
                        await database.CreateRemoteForDevice(device.Handle, 1, fromSettings?.Handle);
                    isChannel1New = true;
                }
            }
            else
            {
                oldRemotes.Remove(existing);
            }

            if (existing != null)
            {
                // A matched remote for a channel that is now off has already been taken out of
                // oldRemotes above, so it is deleted here and not by the caller.
                if (ch1function.IsOff)
                {
                    await database.DeleteRemote(existing);
                }
                else
                {
                    UpdateRemote(existing, device, 1, channelsCount, buttonsCount);
                    if (fromSettings != null)
                    {
                        existing.Name1 = fromSettings.Name1;
                        existing.Name2 = fromSettings.Name2;
                        existing.Icon1 = fromSettings.Icon1;
                        existing.Icon2 = fromSettings.Icon2;
                    }
                    else if (isChannel1New)
                    {
                        // Default names are read from the device data. The second name and icon
                        // are filled only for the two-channel layout.
                        existing.Name1 = deviceData.GetName(1);
                        existing.Icon1 = "device_light_bulb";
                        if (channelsCount == 2)
                        {
                            existing.Name2 = deviceData.GetName(2);
                            existing.Icon2 = "device_light_bulb";
                        }
                    }

                    await database.UpdateRemote(existing);
                }
            }
            // Create or update channel 2

            if (ch2function.IsOff ||
                ch1function.IsChannel1Only || DeviceInfo.Is13xxSingleChannelTag(device.Tag))
                return;

            // This lookup ignores the counts, unlike channel 1, and UpdateRemote below always
            // stores 1 and 1 for channel 2.
            fromSettings = settingsRemotes?.SingleOrDefault(x =>
                x.DeviceHandle == device.Handle && x.DeviceChannel == 2);

            existing = oldRemotes.SingleOrDefault(x => x.DeviceHandle == device.Handle && x.DeviceChannel == 2);
            if (existing == null)
            {
                existing = await database.CreateRemoteForDevice(device.Handle, 2, fromSettings?.Handle);
                // The channel 1 flag is reused here to mean that the channel 2 remote was just
                // created.
                isChannel1New = true;
            }
            else
            {
                oldRemotes.Remove(existing);
                isChannel1New = false;
            }

            UpdateRemote(existing, device, 2, 1, 1);
            if (fromSettings != null)
            {
                existing.Name1 = fromSettings.Name1;
                existing.Icon1 = fromSettings.Icon1;
            }
            else if (isChannel1New)
            {
                existing.Name1 = deviceData.GetName(2);
                existing.Icon1 = "device_light_bulb";
            }
            await database.UpdateRemote(existing);
        }

        /// <summary>
        /// Handles only channel 1 of the 15xx tags. A remote is always created or kept, whatever
        /// the channel function, and it is stored with one channel and one button.
        /// </summary>
        private static async Task UpdateRemotesFor1571(CommonDatabase database, IList<Model.Remote> remotes,
            Model.Remote[] settingsRemotes, Model.Device device)
        {
            // Create or update the channel 1 remote from settings
            var channel1New = false;
	        var deviceData = Device15xxData.Deserialize(device);
	        
	        deviceData.GetFunction(device.Tag, 1);

            var fromSettings = settingsRemotes?.SingleOrDefault(x =>
                x.DeviceHandle == device.Handle && x.DeviceChannel == 1);

            // The match ignores the counts, so a remote stored with other counts is still reused
            // and then reset to 1 and 1.
            var existing = remotes.SingleOrDefault(x =>
                x.DeviceHandle == device.Handle && x.DeviceChannel == 1);
            if (existing == null)
            {
                existing = await database.CreateRemoteForDevice(device.Handle, 1, fromSettings?.Handle);
                channel1New = true;
            }
            else
            {
                remotes.Remove(existing);
            }

            {
                UpdateRemote(existing, device, 1, 1, 1);
                if (fromSettings != null)
                {
                    existing.Name1 = fromSettings.Name1;
                    existing.Icon1 = fromSettings.Icon1;
                }
                else if (channel1New)
                {
                    // When the decoded channel name is null or empty, the device's own name is
                    // used instead.
                    existing.Name1 = string.IsNullOrEmpty(deviceData.GetName(1)) ? device.Name : deviceData.GetName(1);
                    existing.Icon1 = "device_light_bulb";
                }

                await database.UpdateRemote(existing);
            }
        }

        private static async Task UpdateDeviceButtons(string plantHandle, CommonDatabase database, Model.DeviceButton[] deviceButtons)
        {
            // New buttons are created under the PlantHandle carried by each incoming button, not
            // under the plantHandle argument, which is used only for the deletion and the listing.
            await database.DeleteDeviceButtonsNotIn(plantHandle, deviceButtons.Select(x => x.Handle).ToArray());
            
            var existingDeviceButtons = await database.ListDeviceButtonsByPlant(plantHandle);
            foreach (var deviceButton in deviceButtons)
            {
                var existing = existingDeviceButtons.SingleOrDefault(x => x.Handle == deviceButton.Handle);
                if (existing == null)
                    existing = await database.CreateDeviceButton(deviceButton.PlantHandle, deviceButton.Handle);
                UpdateDeviceButton(existing, deviceButton);
                await database.UpdateDeviceButton(existing);
            }
        }

        private static async Task UpdateVirtualButtons(string plantHandle, CommonDatabase database, Model.VirtualButton[] virtualButtons)
        {
            // Like device buttons, new virtual buttons take the PlantHandle from the incoming
            // item.
            await database.DeleteVirtualButtonsNotIn(plantHandle, virtualButtons.Select(x => x.Handle).ToArray());

            var existingVirtualButtons = await database.ListVirtualButtonsByPlant(plantHandle);
            foreach (var virtualButton in virtualButtons)
            {
                var existing = existingVirtualButtons.SingleOrDefault(x => x.Handle == virtualButton.Handle);
                if (existing == null)
                    existing = await database.CreateVirtualButton(virtualButton.PlantHandle, virtualButton.Handle);
                UpdateVirtualButton(existing, virtualButton);
                await database.UpdateVirtualButton(existing);
            }
        }

        /// <summary>
        /// Scenarios are reconciled in the opposite order: matched rows are removed from the stored
        /// list during the loop, and only the leftovers are deleted afterwards. This requires
        /// ListScenariosByPlant to return a mutable list.
        /// </summary>
        private static async Task UpdateScenarios(string plantHandle, CommonDatabase database, Model.Scenario[] scenarios)
        {
            var existingScenarios = await database.ListScenariosByPlant(plantHandle);
            foreach (var scenario in scenarios)
            {
                var existing = existingScenarios.SingleOrDefault(x => x.Handle == scenario.Handle);
                if (existing == null)
                    existing = await database.CreateScenario(scenario.Handle);
                else
                    existingScenarios.Remove(existing);
                UpdateScenario(existing, scenario);
                await database.UpdateScenario(existing);
            }

            await database.DeleteScenariosIn(plantHandle, existingScenarios.Select(x => x.Handle).ToArray());
        }

        /// <summary>
        /// Null settings leave the stored settings unchanged. The row is keyed by the PlantHandle
        /// inside the settings, not by the plant being imported.
        /// </summary>
        private static async Task UpdatePlantSettings(CommonDatabase database, Model.PlantSettings settings)
        {
            if (settings == null)
                return;
            var existing = await database.LoadPlantSettings(settings.PlantHandle);
            if (existing == null)
                existing = await database.CreatePlantSettings(settings.PlantHandle);
            UpdatePlantSettings(existing, settings);
            await database.UpdatePlantSettings(existing);

        }

        /// <summary>
        /// A null rooms array is treated as empty, so every stored room for the plant is deleted by
        /// the final call.
        /// </summary>
        private static async Task UpdateRooms(string plantHandle, CommonDatabase database, Model.Room[] rooms)
        {
            var existingRooms = await database.ListRoomsByPlant(plantHandle);
            if (rooms != null)
            {
                foreach (var room in rooms)
                {
                    var existing = existingRooms.SingleOrDefault(x => x.Handle == room.Handle);
                    if (existing == null)
                        existing = await database.CreateRoom(room.PlantHandle, room.Handle);
                    else
                        existingRooms.Remove(existing);

                    UpdateRoom(existing, room);
                    await database.UpdateRoom(existing);
                }
            }

            await database.DeleteRoomsIn(plantHandle, existingRooms.Select(x => x.Handle).ToArray());
        }

        /// <summary>
        /// Links are cleared only for rooms listed in the settings, then recreated from
        /// roomRemotes. If rooms is null but roomRemotes is not, new links are added without
        /// clearing any.
        /// </summary>
        private static async Task UpdateRoomRemotes(CommonDatabase database, Model.Room[] rooms, Model.RoomRemote[] roomRemotes)
        {
            if (rooms != null)
            {
                foreach (var roomHandle in rooms.Select(x => x.Handle))
                    await database.DeleteRoomRemotes(roomHandle);
            }
            if (roomRemotes != null)
            {
                foreach (var roomRemote in roomRemotes)
                    await database.CreateRoomRemote(roomRemote.RoomHandle, roomRemote.RemoteHandle);
            }
        }
        
        /// <summary>
        /// Salt is cleared on every sync. LastSave records the local time of the import, while the
        /// server's own save time goes to ServerLastSave.
        /// </summary>
        private static void UpdatePlant(Model.Plant existing, Model.ApiPlant update)
        {
            existing.ShowInHome = update.ShowInHome;
            existing.Salt = null;
            existing.Name = update.Name;
            existing.ShowInHome = update.ShowInHome;
            existing.SyncHomeSettings = update.SyncHomeSettings;
            existing.Role = update.Role;
            existing.AccessPolicy = update.AccessPolicy;
            existing.AccessFrom = update.AccessFrom;
            existing.AccessTo = update.AccessTo;
            existing.HasOwner = update.HasOwner;
            existing.ServerLastSave = update.LastSave;
            existing.Version = update.Version;
            existing.LastSave = DateTime.Now;
            // Every plant written through this path is flagged as coming from the cloud, whatever
            // the incoming data says.
            existing.IsCloud = true;
            existing.UserCanEdit = update.UserCanEdit;
            existing.UserCanShare = update.UserCanShare;
            existing.UserCanPlayBle = update.UserCanPlayBle;
            existing.UserCanManageTechs = update.UserCanManageTechs;
            existing.UserCanManageGateways = update.UserCanManageGateways;
        }

        private static void UpdateKey(Model.Key existing, Model.Key update)
        {
            existing.Button = update.Button;
            existing.Channel = update.Channel;
            existing.DeviceButtonHandle = update.DeviceButtonHandle;
            existing.DeviceHandle = update.DeviceHandle;
            existing.Index = update.Index;
            existing.Pin = update.Pin;
            existing.ScenarioHandle = update.ScenarioHandle;
            existing.Secret = update.Secret;
            existing.Type = update.Type;
            existing.VirtualButtonHandle = update.VirtualButtonHandle;
            existing.UserId = update.UserId;
            existing.IsCloud = update.IsCloud;
            existing.LastSave = update.LastSave;
            // Counter only moves forward: a stored 12 with an incoming 9 stays 12, and an incoming
            // 15 makes it 15.
            if (existing.Counter < update.Counter)
                existing.Counter = update.Counter;
        }

        private static void UpdateDevice(Model.Device existing, Model.Device update)
        {
            existing.Address = update.Address;
            existing.Configuration = update.Configuration;
            existing.Data = update.Data;
            existing.DeviceId = update.DeviceId;
            existing.Name = update.Name;
            existing.Pin = update.Pin;
            existing.PlantHandle = update.PlantHandle;
            existing.Tag = update.Tag;
            existing.UserId = update.UserId;
            existing.IsCloud = update.IsCloud;
            existing.LastSave = update.LastSave;
            existing.GatewayHandle = update.GatewayHandle;
        }

        /// <summary>
        /// Sets only the device binding and the layout counts. Names and icons are handled by the
        /// callers.
        /// </summary>
        private static void UpdateRemote(Model.Remote existing, Model.Device device, int channel, int channelCount, int buttonCount)
        {
            existing.DeviceHandle = device.Handle;
            existing.DeviceChannel = channel;
            existing.ChannelsCount = channelCount;
            existing.ButtonsCount = buttonCount;
        }

        /// <summary>
        /// Virtual button remotes are marked by zero channel, channel count and button count, which
        /// sets them apart from device remotes, whose channel is 1 or 2.
        /// </summary>
        private static void UpdateRemote(Model.Remote existing, Model.VirtualButton virtualButton)
        {
            existing.VirtualButtonHandle = virtualButton.Handle;
            existing.DeviceChannel = 0;
            existing.ChannelsCount = 0;
            existing.ButtonsCount = 0;
        }

        private static void UpdateDeviceButton(Model.DeviceButton existing, Model.DeviceButton update)
        {
            existing.Data = update.Data;
            existing.Name = update.Name;
            existing.PlantHandle = update.PlantHandle;
            existing.Type = update.Type;
            existing.UserId = update.UserId;
            existing.IsCloud = update.IsCloud;
            existing.LastSave = update.LastSave;
        }

        private static void UpdateVirtualButton(Model.VirtualButton existing, Model.VirtualButton update)
        {
            existing.Name = update.Name;
            existing.PlantHandle = update.PlantHandle;
            existing.Secret = update.Secret;
            existing.Type = update.Type;
            existing.UserId = update.UserId;
            existing.IsCloud = update.IsCloud;
            existing.LastSave = update.LastSave;
            // As with keys, the stored counter is never lowered by a sync.
            if (existing.Counter < update.Counter)
                existing.Counter = update.Counter;
        }

        private static void UpdateScenario(Model.Scenario existing, Model.Scenario update)
        {
            existing.Configuration = update.Configuration;
            existing.DeviceHandle = update.DeviceHandle;
            existing.Index = update.Index;
            existing.Name = update.Name;
            existing.Type = update.Type;
            existing.UserId = update.UserId;
            existing.IsCloud = update.IsCloud;
            existing.LastSave = update.LastSave;
        }

        /// <summary>
        /// Copies the display fields plus PlantHandle, so the row follows whatever handle the
        /// incoming settings carry.
        /// </summary>
        private static void UpdatePlantSettings(Model.PlantSettings existing, Model.PlantSettings update)
        {
            existing.Name = update.Name;
            existing.PlantHandle = update.PlantHandle;
            existing.Icon = update.Icon;
        }

        /// <summary>
        /// Copies every field the room sync stores. The row's own handle is set only when it is
        /// created.
        /// </summary>
        private static void UpdateRoom(Model.Room existing, Model.Room update)
        {
            existing.Name = update.Name;
            existing.PlantHandle = update.PlantHandle;
            existing.Color = update.Color;
            existing.Icon = update.Icon;
        }

    }
}
