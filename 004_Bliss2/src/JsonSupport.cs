/*
 * Provides shared Newtonsoft settings and null-passing JSON helpers. Property names are written in
 * camelCase, dates in ISO format, null properties are dropped and output is not indented.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Bliss2
{
    public static class JsonSupport
    {
        /// <summary>
        /// This is a static mutable field read by both helpers, so changing it changes the output
        /// for every caller.
        /// </summary>
        public static JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DefaultValueHandling = DefaultValueHandling.Include,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        public static string Serialize(object obj)
        {
            // A null object gives null rather than the JSON text "null".
            if (obj == null) { return null; }
            return JsonConvert.SerializeObject(obj, JsonSerializerSettings);
        }

        public static TInstance Deserialize<TInstance>(string json) where TInstance : class
        {
            // A null string gives null without reaching the deserializer.
            if (json == null) { return null; }
            return JsonConvert.DeserializeObject<TInstance>(json, JsonSerializerSettings);
        }
    }
}
