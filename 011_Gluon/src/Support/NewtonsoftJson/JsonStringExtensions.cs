/*
 * Helpers that turn a JsonString's text into Newtonsoft LINQ objects or typed values, and build a
 * JsonString from any object. Typed reads and Create share camel-case settings that keep null
 * members. The readers treat null text as absent and return null or the given default, while
 * Create maps a null instance to JsonString.Empty.
 */
using Gluon.Model;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Gluon.Support.NewtonsoftJson
{
    public static class JsonStringExtensions
    {
        public static readonly JsonSerializerSettings DefaultJsonSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        [CanBeNull]
        public static JObject AsJsonObject(this JsonString jsonString)
        {
            if (jsonString.Text != null)
            {
                // Parsing throws, rather than returning null, if the text holds an array or
                // invalid JSON.
                return JObject.Parse(jsonString.Text);
            }

            return null;
        }

        [CanBeNull]
        public static JArray AsJsonArray(this JsonString jsonString)
        {
            if (jsonString.Text != null)
            {
                return JArray.Parse(jsonString.Text);
            }

            return null;
        }

        [CanBeNull]
        [ContractAnnotation("defaultValue: null => canbenull; defaultValue: notnull => notnull")]
        public static T GetValue<T>(this JsonString jsonString, [CanBeNull] T defaultValue = null, [CanBeNull] JsonSerializerSettings jsonSerializerSettings = null) where T : class
        {
            if (jsonString.Text == null)
            {
                return defaultValue;
            }

            // Caller settings replace the camel-case defaults entirely rather than merging with
            // them.
            return JsonConvert.DeserializeObject<T>(jsonString.Text, jsonSerializerSettings ?? DefaultJsonSerializerSettings);
        }

        public static JsonString Create(object instance)
        {
            if (instance == null)
            {
                return JsonString.Empty;
            }

            // Serializes with camel-case names, so the result matches what GetValue reads back by
            // default.
            return new JsonString(JsonConvert.SerializeObject(instance, DefaultJsonSerializerSettings));
        }
    }
}
