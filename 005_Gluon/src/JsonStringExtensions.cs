/*
 * Converts between JsonString wrappers and Json.NET: the wrapped text is parsed into a JObject or
 * JArray or deserialized into a class type, and Create serializes an object into a new wrapper.
 */
using Gluon.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Gluon
{
    public static class JsonStringExtensions
    {
        /// <summary>
        /// Shared by GetValue and Create: null members are omitted and names are camel-cased, so a
        /// FirstName property is written as "firstName".
        /// </summary>
        private static JsonSerializerSettings defaultJsonSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver  = new CamelCasePropertyNamesContractResolver()
        };

        public static JObject AsJsonObject(this JsonString jsonString)
        {
            // A null Text yields null rather than a parse error; text holding an array makes
            // JObject.Parse throw.
            if (jsonString.Text != null)
            {
                return JObject.Parse(jsonString.Text);
            }
            return null;
        }

        public static JArray AsJsonArray(this JsonString jsonString)
        {
            if (jsonString.Text != null)
            {
                return JArray.Parse(jsonString.Text);
            }
            return null;
        }

        public static T GetValue<T>(this JsonString jsonString, T defaultValue = null, JsonSerializerSettings jsonSerializerSettings = null)
            where T : class
        {
            if (jsonString.Text == null)
            {
                return defaultValue;
            }

            return JsonConvert.DeserializeObject<T>(jsonString.Text, jsonSerializerSettings ?? defaultJsonSerializerSettings);
        }

        public static JsonString Create(object instance)
        {
            // A null instance becomes JsonString.Empty rather than the serialized text "null".
            if (instance == null)
            {
                return JsonString.Empty;
            }

            return new JsonString(JsonConvert.SerializeObject(instance, defaultJsonSerializerSettings));
        }
    }
}
