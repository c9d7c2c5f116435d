using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Gluon.Model
{
    /// <summary>
    /// Um adaptador genérico que reproduz um valor de qualquer tipo em um campo JSON, e
    /// recupera um valor de tipo qualquer a partir de um campo JSON.
    /// </summary>
    /// <typeparam name="TProperty">O tipo do valor a ser replicado.</typeparam>
    public sealed class JsonObjectAdapter<TProperty> : IPropertyAdapter<TProperty>
    {
        /// <summary>
        /// Null when built with the parameterless constructor, in which case writes fall back to
        /// defaultSettings.
        /// </summary>
        private readonly JsonSerializerSettings jsonSerializerSettings;

        private static JsonSerializerSettings defaultSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        private static JsonSerializerSettings camelCaseSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Public mutable statics shared per closed generic type; replacing one affects every
        /// property mapped with it.
        /// </summary>
        public static JsonObjectAdapter<TProperty> Instance = new JsonObjectAdapter<TProperty>(defaultSettings);

        public static JsonObjectAdapter<TProperty> InstanceCamelCase = new JsonObjectAdapter<TProperty>(camelCaseSettings);

        public JsonObjectAdapter()
        {

        }

        public JsonObjectAdapter(JsonSerializerSettings jsonSerializerSettings)
        {
            this.jsonSerializerSettings = jsonSerializerSettings;
        }

        /// <summary>
        /// Obtém o tipo associado a este adaptador.
        /// </summary>
        public System.Type PropertyType => typeof(TProperty);

        /// <summary>
        /// Reproduz um valor para um parâmetro de um comando.
        /// </summary>
        /// <param name="value">O valor a ser replicado.</param>
        /// <param name="parameter">A instância do parâmetro que receberá o valor.</param>
        public void WriteToParameter(object value, IDataParameter parameter)
        {
            // The parameter type is set before the value so a null still goes out as a
            // string-typed DBNull.
            parameter.DbType = DbType.String;

            if (value != null)
            {
                // Null members are dropped from the stored text, so {"a":null} is written as {}.
                var json = JsonConvert.SerializeObject(value, this.jsonSerializerSettings ?? defaultSettings);

                parameter.Value = json;
            }
            else
            {
                parameter.Value = System.DBNull.Value;
            }
        }

        /// <summary>
        /// Recupera um valor proveniente de uma entidade da fonte de dados.
        /// </summary>
        /// <param name="record">A instância do registro sendo recuperado.</param>
        /// <param name="index">O índice do campo no registro.</param>
        /// <returns>Um objeto de tipo <typeparamref name="TProperty" />.</returns>
        public TProperty ReadFromBackend(IDataReader record, int index)
        {
            // A database null maps to default(TProperty), which is 0 or false for value types
            // rather than null.
            if (record.IsDBNull(index))
            {
                return default(TProperty);
            }

            // Deserializes without this adapter's settings, relying on case-insensitive name
            // matching to read camel-cased text.
            return JsonConvert.DeserializeObject<TProperty>(record.GetValue(index).ToString());
        }


    }
}
