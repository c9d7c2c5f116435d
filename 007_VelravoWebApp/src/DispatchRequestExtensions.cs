/*
 * Parses the request body as a JSON object and returns null when there is no body. JObject.Load
 * throws if the body does not hold an object, and disposing the reader closes the body.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace Velravo.WebApp
{
    public static class DispatchRequestExtensions
    {
        public static JObject ParseBody(this DispatchRequest req)
        {
            if (req == null)
                throw new ArgumentNullException(nameof(req));

            if (req.Body == null)
                return null;

            using (var jw = new JsonTextReader(new StreamReader(req.Body)))
            {
                return JObject.Load(jw);
            }
        }
    }
}
