/*
 * Builds the camel-case JSON envelope that API calls return and read back: a result of "OK" or
 * "ERROR", an optional result code and, in the generic subclass, a data payload. The static
 * factories fill these fields, WriteTo serializes an instance to a stream and ReadFrom parses one
 * back as ApiResponse<TData>. JsonLiteral and JsonTextConverter let a payload that is already JSON
 * text be embedded as it is, instead of being written as a quoted string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;

namespace Velravo.WebApp
{
    public class ApiResponse
    {
        public const string ResultOk = "OK";

        public string Result { get; set; } = default!;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? ResultCode { get; set; }

        /// <summary>
        /// Only the exact string "OK" counts as success, so "ERROR", null or any other value makes
        /// IsError true. Both flags have getters only, so Json.NET writes them as isOk and isError
        /// and skips them when reading.
        /// </summary>
        public bool IsOk => Result == ResultOk;
        public bool IsError => !IsOk;

        public static ApiResponse Ok()
        {
            return new ApiResponse
            {
                Result = ResultOk,
            };
        }

        public static ApiResponse<TData> Ok<TData>(TData data)
        {
            return new ApiResponse<TData>
            {
                Result = ResultOk,
                Data = data,
            };

        }
        /// <summary>
        /// A string holding {"a":1} ends up as the object {"a":1} under data, not as a quoted and
        /// escaped string.
        /// </summary>
        public static ApiResponse<JsonLiteral> Json(string data)
        {
            return new ApiResponse<JsonLiteral>
            {
                Result = ResultOk,
                Data = new JsonLiteral(data),
            };

        }


        /// <summary>
        /// Error("NOT_FOUND") serializes with result "ERROR" and resultCode "NOT_FOUND". With no
        /// code, resultCode is left out of the JSON.
        /// </summary>
        public static ApiResponse Error(string? errorCode = null)
        {
            return new ApiResponse
            {
                Result = "ERROR",
                ResultCode = errorCode,
            };
        }

        public static ApiResponse<TData> Error<TData>(string? errorCode = null, TData errorData = default!)
        {
            return new ApiResponse<TData>
            {
                Result = "ERROR",
                ResultCode = errorCode,
                Data = errorData,
            };
        }

        public void WriteTo(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            var s = new JsonSerializer();
            s.MissingMemberHandling = MissingMemberHandling.Ignore;
            s.NullValueHandling = NullValueHandling.Ignore;
            s.Formatting = Formatting.None;
            s.ContractResolver = new CamelCasePropertyNamesContractResolver();

            // Disposing the writer flushes the JSON and also closes the caller's stream.
            // Serializing this uses the runtime type, so an ApiResponse<TData> includes its data.
            using (var stringWriter = new StreamWriter(stream))
            {
                s.Serialize(stringWriter, this);
            }
        }

        public static ApiResponse<TData> ReadFrom<TData>(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            var s = new JsonSerializer();
            s.MissingMemberHandling = MissingMemberHandling.Ignore;
            s.NullValueHandling = NullValueHandling.Ignore;
            s.Formatting = Formatting.None;
            s.ContractResolver = new CamelCasePropertyNamesContractResolver();

            // Disposing the readers closes the stream that was passed in.
            using (var stringReader = new StreamReader(stream))
            using (var jsonReader = new JsonTextReader(stringReader))
            {
                return s.Deserialize<ApiResponse<TData>>(jsonReader);
            }
        }
    }

    public class ApiResponse<TData> : ApiResponse
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public TData? Data { get; set; } = default;
    }

    [JsonConverter(typeof(JsonTextConverter))]
    public class JsonLiteral
    {
        private readonly string json;

        public JsonLiteral(string json)
        {
            this.json = json;
        }

        public override string ToString()
        {
            return json;
        }
    }

    public class JsonTextConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(JsonLiteral);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value != null)
            {
                // WriteRawValue copies the JsonLiteral text into the output without quoting or
                // escaping it.
                writer.WriteRawValue(value.ToString());
            }
            else
            {
                writer.WriteNull();
            }
        }

        /// <summary>
        /// Because CanRead is false, Json.NET does not use this converter when reading, so the
        /// serializer never calls ReadJson.
        /// </summary>
        public override bool CanRead
        {
            get { return false; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException("CanRead is false");
        }
    }
}
