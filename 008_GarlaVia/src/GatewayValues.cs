/*
 * Holds the gateway's firmware version number and round-trips it through JSON with the shared
 * DeviceSupport settings. Deserialize extends string, so it is called as json.Deserialize(), and a
 * null input gives null.
 */
using Newtonsoft.Json;


namespace GarlaVia
{
    public class GatewayValues
    {
        public int FirmwareVersion { get; set; }
    }

	public static class GatewayValuesExtensions
	{
		public static string Serialize(this GatewayValues blissvalues)
		{
			if (blissvalues == null) return null;

			var settings = JsonConvert.SerializeObject(blissvalues, DeviceSupport.JsonSerializerSettings);
			return settings;
		}
		
		public static GatewayValues Deserialize(this string json)
		{
			if (json == null) return null;

			var blissvalues = JsonConvert.DeserializeObject<GatewayValues>(json, DeviceSupport.JsonSerializerSettings);
			return blissvalues;
		}		
	}    
}
