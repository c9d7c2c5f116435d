/*
 * Converts GatewaySettings to and from JSON with the shared DeviceSupport settings, and returns
 * null for null input in both directions.
 */
using Newtonsoft.Json;

namespace GarlaVia
{
    public static class GatewaySettingsExtensions
    {
        public static string Serialize(this GatewaySettings gatewaySettings)
        {
            if (gatewaySettings == null) return null;
            return JsonConvert.SerializeObject(gatewaySettings, DeviceSupport.JsonSerializerSettings);
        }

        /// <summary>
        /// This is not an extension method, so it is called as
        /// GatewaySettingsExtensions.Deserialize(json).
        /// </summary>
        public static GatewaySettings Deserialize(string json)
        {
            if (json == null) return null;
            return JsonConvert.DeserializeObject<GatewaySettings>(json, DeviceSupport.JsonSerializerSettings);
        }
    }
}
