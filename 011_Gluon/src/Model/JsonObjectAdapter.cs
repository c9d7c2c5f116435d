/*
 * Maps a typed property to a string database column by storing the value as JSON text through
 * Newtonsoft.Json. The builder extension picks one of two shared adapters for each type argument,
 * with default or camel-case naming, and registers it on the property builder. On write, the
 * adapter serializes values into string parameters. On read, it deserializes the column text into
 * TProperty and turns database nulls into the type's default value.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Gluon.Model;
using Gluon.Support.NewtonsoftJson;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Gluon.Model
{
    public static class NewtonsoftJsonBuilderExtensions
    {
        [SuppressMessage("ReSharper", "PossibleNullReferenceException", Justification = "System.ArgumentNullException ensures this is never null.")]
        public static MetaPropertyBuilder HasNewtonsoftJsonObjectAdapter<T>(this MetaPropertyBuilder builder, bool useCamelCaseSerializer = false)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // Reuses the static instance for T, so every property of the same type shares one
            // adapter and its settings object.
            JsonObjectAdapter<T> jsonObjectAdapter = useCamelCaseSerializer ? JsonObjectAdapter<T>.InstanceCamelCase : JsonObjectAdapter<T>.Instance;
            return builder.HasAdapter(jsonObjectAdapter);
        }
    }
}

namespace Gluon.Support.NewtonsoftJson
{
    public sealed class JsonObjectAdapter<TProperty> : IPropertyAdapter<TProperty>
    {
        private static JsonSerializerSettings defaultSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include
        };
        private static JsonSerializerSettings camelCaseSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
        public static JsonObjectAdapter<TProperty> Instance = new JsonObjectAdapter<TProperty>(defaultSettings);
        public static JsonObjectAdapter<TProperty> InstanceCamelCase = new JsonObjectAdapter<TProperty>(camelCaseSettings);

        private readonly JsonSerializerSettings jsonSerializerSettings;

        /// <summary>
        /// Null settings here make WriteToParameter fall back to defaultSettings, so this behaves
        /// like Instance when writing.
        /// </summary>
        public JsonObjectAdapter() : this(null)
        {
        }

        public JsonObjectAdapter(JsonSerializerSettings jsonSerializerSettings)
        {
            this.jsonSerializerSettings = jsonSerializerSettings;
        }

        public Type PropertyType => typeof(TProperty);

        public TProperty ReadFromBackend(IDataReader record, int index)
        {
            if (record.IsDBNull(index))
            {
                return default(TProperty);
            }

            // The column value is turned into text with ToString and parsed with JsonConvert's own
            // defaults; the instance's settings are not passed here.
            return JsonConvert.DeserializeObject<TProperty>(record.GetValue(index).ToString());
        }

        public void WriteToParameter(object value, IDataParameter parameter)
        {
            // The type is set to string before either branch, so a null write still declares a
            // string parameter.
            parameter.DbType = DbType.String;
            if (value != null)
            {
                parameter.Value = JsonConvert.SerializeObject(value, jsonSerializerSettings ?? defaultSettings);
            }
            else
            {
                parameter.Value = DBNull.Value;
            }
        }
    }
}
