/*
 * Converts BlissHouse objects to and from JSON with Newtonsoft.Json. Serializing one house or a
 * sequence uses shared settings: camelCase names, ISO dates, no indentation, null members dropped
 * and default values such as false kept. Deserialize ignores these settings and uses the library
 * defaults, which match property names case-insensitively, so camelCase output still reads back.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GarlaVia
{
    public static class BlissHouseExtensions
    {
        private static JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DefaultValueHandling = DefaultValueHandling.Include,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None,
        };

        public static string Serialize(this BlissHouse house)
        {
            return JsonConvert.SerializeObject(house, jsonSerializerSettings);
        }

        public static string Serialize(this IEnumerable<BlissHouse> houses)
        {
            return JsonConvert.SerializeObject(houses, jsonSerializerSettings);
        }

        public static BlissHouse Deserialize(string data)
        {
            return JsonConvert.DeserializeObject<BlissHouse>(data);
        }
    }
}
