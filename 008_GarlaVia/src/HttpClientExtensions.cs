/*
 * Helpers for JSON over HttpClient: one serializes an object with Json.NET and posts it as UTF-8
 * application/json, the other reads a response body and deserializes it into the requested type.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GarlaVia
{
    public static class HttpClientExtensions
    {
        public static async Task<HttpResponseMessage> PostJsonAsync(this HttpClient client, Uri requestUri, object payload, JsonSerializerSettings settings = null)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            // A null payload is sent as the empty object "{}" instead of the literal null.
            string json = payload != null
                ? JsonConvert.SerializeObject(payload, Formatting.None, settings)
                : "{}";

            return await client.PostAsync(requestUri, new StringContent(json, Encoding.UTF8, "application/json"));
        }

        public static async Task<T> ReceiveJsonAsync<T>(this HttpResponseMessage response)
        {
            if (response == null)
                throw new ArgumentNullException(nameof(response));
            
            // Reads the body whatever the status code, so callers must check IsSuccessStatusCode
            // first if an error body should not be parsed as T.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }

}
