/*
 * Defines the JSON shapes of the plant sync API: a request that lists plant handles with version
 * numbers, and a response holding full plant records. Each ApiPlant carries its handle and
 * version, the user's role and access window, permission flags, home settings with their own
 * version, and an ApiPlantData bundle of keys, devices, buttons and scenarios. Newtonsoft.Json
 * maps each member to the camelCase name in its JsonProperty attribute. ApiPlantSettings
 * separately groups settings, rooms, remotes and room remotes.
 */
using Newtonsoft.Json;
using System;

namespace GarlaVia.Mobile.Model
{
    public class PlantsCheckResponse
    {
        [JsonProperty("plants")]
        public ApiPlant[] Plants { get; set; }
    }

    public class ApiPlant
    {
        [JsonProperty("handle")]
        public string Handle     { get; set; }
        [JsonProperty("version")]
        public int Version          { get; set; }
        [JsonProperty("name")]
        public string Name       { get; set; }
        [JsonProperty("data")]
        public ApiPlantData  Data       { get; set; }

        [JsonProperty("homeSettings")]
        public string HomeSettings      { get; set; }
        [JsonProperty("homeSettingsVersion")]
        public int HomeSettingsVersion  { get; set; }
        [JsonProperty("syncHomeSettings")]
        public bool SyncHomeSettings    { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("showInHome")]
        public bool ShowInHome { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }
        [JsonProperty("accessPolicy")]
        public string AccessPolicy { get; set; }
        /// <summary>
        /// Nullable, so an accessFrom or accessTo that is missing or null deserializes to null.
        /// </summary>
        [JsonProperty("accessFrom")]
        public DateTime? AccessFrom { get; set; }
        [JsonProperty("accessTo")]
        public DateTime? AccessTo { get; set; }
        [JsonProperty("hasOwner")]
        public bool HasOwner { get; set; }
        /// <summary>
        /// Not nullable, so a missing lastSave leaves default(DateTime) rather than null.
        /// </summary>
        [JsonProperty("lastSave")]
        public DateTime LastSave { get; set; }

        [JsonProperty("userCanEdit")]
        public bool UserCanEdit { get; set; }
        [JsonProperty("userCanManageGateways")]
        public bool UserCanManageGateways { get; set; }
        [JsonProperty("userCanManageTechs")]
        public bool UserCanManageTechs { get; set; }
        [JsonProperty("userCanShare")]
        public bool UserCanShare { get; set; }
        [JsonProperty("userCanPlayBle")]
        public bool UserCanPlayBle { get; set; }

        /// <summary>
        /// Null when the JSON omits clientKeyIndex or sends null for it.
        /// </summary>
        [JsonProperty("clientKeyIndex")]
        public int? ClientKeyIndex { get; set; }
        [JsonProperty("clientStatus")]
        public string ClientStatus { get; set; }

        /// <summary>
        /// Returns Name, which is null when the JSON had no name.
        /// </summary>
        public override string ToString()
        => Name;
    }

    public class ApiPlantData
    {
        /// <summary>
        /// Starts every array empty, so JSON that omits a key leaves an empty array; with
        /// NullValueHandling.Ignore an explicit "keys": null is skipped too and the empty array
        /// stays, while on serialization a null array is left out of the output.
        /// </summary>
        public ApiPlantData()
        {
            Keys = new Key[0];
            Devices = new Device[0];
            DeviceButtons = new DeviceButton[0];
            VirtualButtons = new VirtualButton[0];
            Scenarios = new Scenario[0];
        }
        [JsonProperty("keys", NullValueHandling = NullValueHandling.Ignore)]
        public Key[] Keys { get; set; }

        [JsonProperty("devices", NullValueHandling = NullValueHandling.Ignore)]
        public Device[] Devices { get; set; }

        [JsonProperty("deviceButtons", NullValueHandling = NullValueHandling.Ignore)]
        public DeviceButton[] DeviceButtons { get; set; }

        [JsonProperty("virtualButtons", NullValueHandling = NullValueHandling.Ignore)]
        public VirtualButton[] VirtualButtons { get; set; }

        [JsonProperty("scenarios", NullValueHandling = NullValueHandling.Ignore)]
        public Scenario[] Scenarios { get; set; }
    }

    /// <summary>
    /// Has no constructor, so unlike ApiPlantData any array the JSON omits or sets null stays null.
    /// </summary>
    public class ApiPlantSettings
    {
        [JsonProperty("settings", NullValueHandling = NullValueHandling.Ignore)]
        public PlantSettings Settings { get; set; }

        [JsonProperty("rooms", NullValueHandling = NullValueHandling.Ignore)]
        public Room[] Rooms { get; set; }

        [JsonProperty("remotes", NullValueHandling = NullValueHandling.Ignore)]
        public Remote[] Remotes { get; set; }

        [JsonProperty("roomRemotes", NullValueHandling = NullValueHandling.Ignore)]
        public RoomRemote[] RoomRemotes { get; set; }
    }

    /// <summary>
    /// ClientApplication and ClientBuild satisfy IApiRequest; Plants lists handle and version
    /// pairs, each with its own home settings version.
    /// </summary>
    public class PlantsCheckRequest : IApiRequest
    {
        [JsonProperty("clientApplication")]
        public string ClientApplication { get; set; }
        [JsonProperty("clientBuild")]
        public int ClientBuild { get; set; }
        [JsonProperty("clientId")]
        public string ClientId { get; set; }
        [JsonProperty("clientModel")]
        public string ClientModel { get; set; }

        [JsonProperty("plants")]
        public ApiPlantVersion[] Plants { get; set; }
    }

    public class ApiPlantVersion
    {
        [JsonProperty("handle")]
        public string Handle { get; set; }
        [JsonProperty("version")]
        public int Version { get; set; }

        /// <summary>
        /// A public field rather than a property; Newtonsoft.Json serializes public fields like
        /// properties, so it is written under syncHomeSettings.
        /// </summary>
        [JsonProperty("syncHomeSettings")]
        public bool SyncHomeSettings;
        [JsonProperty("homeSettingsVersion")]
        public int HomeSettingsVersion { get; set; }
    }
}
