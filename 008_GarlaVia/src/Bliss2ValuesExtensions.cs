/*
 * Round-trips Bliss2Values through JSON with the shared DeviceSupport serializer settings, mapping
 * null to null. Deserialize is a plain static method, not a string extension.
 */
using Newtonsoft.Json;


namespace GarlaVia
{
	public static class Bliss2ValuesExtensions
	{
		public static string Serialize(this Bliss2Values blissvalues)
		{
			if (blissvalues == null) return null;

			var settings = JsonConvert.SerializeObject(blissvalues, DeviceSupport.JsonSerializerSettings);
			return settings;
		}
		
		public static Bliss2Values Deserialize(string json)
		{
			if (json == null) return null;

			var blissvalues = JsonConvert.DeserializeObject<Bliss2Values>(json, DeviceSupport.JsonSerializerSettings);
			return blissvalues;
		}		
	}
}
