/*
 * Client-side shape of a GraphQL reply: data of the requested type plus one optional error.
 * ReadFrom parses camel-case JSON, so the keys data and error map onto the properties.
 * ErrorResponse builds a local failure without contacting any server.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;

namespace Velravo.WebApp
{
    public class GraphQLResponse<TGraphQLResponseData>
    {
        public TGraphQLResponseData Data { get; set; } = default!;
        public GraphQLError Error { get; set; } = default!;

        /// <summary>
        /// The error object is always set, even with a null type, so HasErrors is true for every
        /// ErrorResponse. ErrorResponse("UNAUTHORIZED") gives ErrorType "UNAUTHORIZED" and default
        /// data.
        /// </summary>
        public static GraphQLResponse<TGraphQLResponseData> ErrorResponse(string errorType = null)
        {
            var error = new GraphQLError
            {
                ErrorType = errorType,
            };
            return new GraphQLResponse<TGraphQLResponseData>()
            {
                Data = default!,
                Error = error,
            };
        }

        public static GraphQLResponse<TGraphQLResponseData> ReadFrom(Stream stream)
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
                return s.Deserialize<GraphQLResponse<TGraphQLResponseData>>(jsonReader);
            }
        }

        public class GraphQLError
        {
            public string? ErrorType { get; set; }
            public string? Message { get; set; }
            public string? ValidationErrorType { get; set; }
            public GraphQLErrorLocations[]? Locations { get; set; }

            public class GraphQLErrorLocations
            {
                public int Line { get; set; }
                public int Column { get; set; }
            }
        }

        /// <summary>
        /// Only the Error object decides: a parsed reply without an error key keeps Error null and
        /// reports no errors.
        /// </summary>
        public bool HasErrors()
        {
            return Error != null;
        }
    }
}
