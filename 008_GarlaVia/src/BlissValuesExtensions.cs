/*
 * Converts BlissValues to and from JSON with Newtonsoft.Json, using the shared DeviceSupport
 * serializer settings; a null object or a null string passes through as null.
 */
using Newtonsoft.Json;

namespace GarlaVia
{
    public static class BlissValuesExtensions
    {
        public static string Serialize(this BlissValues blissvalues)
        {
            if (blissvalues == null)
                return null;
            return JsonConvert.SerializeObject(blissvalues, DeviceSupport.JsonSerializerSettings);
        }

        public static BlissValues Deserialize(string json)
        {
            if (json == null)
                return null;
            return JsonConvert.DeserializeObject<BlissValues>(json, DeviceSupport.JsonSerializerSettings);
        }
    }
}
