/*
 * Base class for dispatch actions that read a JSON request body and write a JSON reply. Subclasses
 * implement Handle. They call Deserialize to get the body as a JObject or a typed object, and Ok
 * to write the reply and mark the response handled. Both directions use one camel-case serializer
 * per instance, created on first use.
 */
using Microsoft.Extensions.DependencyInjection;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using System;
using System.IO;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public abstract class DispatchAction : IDispatchAction
    {
        protected Lazy<JsonSerializer> JsonSerializer = new Lazy<JsonSerializer>(() => CreateCamelCaseJsonSerializer(), false);

        private static JsonSerializer CreateCamelCaseJsonSerializer()
        {
            var s = new JsonSerializer();
            s.MissingMemberHandling = MissingMemberHandling.Ignore;
            s.NullValueHandling = NullValueHandling.Ignore;
            s.Formatting = Formatting.None;
            s.ContractResolver = new CamelCasePropertyNamesContractResolver();
            return s;
        }

        public abstract Task Handle(DispatchRequest req, DispatchResponse res);

        protected JObject Deserialize(DispatchRequest req)
        {
            if (req == null)
                throw new ArgumentNullException(nameof(req));
            if (req.Body == null)
                throw new ArgumentNullException("Request Body is null");

            string body = null;
            try
            {
                // The whole body is read into a string first so the catch block can print it when
                // parsing fails. If reading itself throws, body is still null. Disposing the
                // reader closes req.Body.
                using (var i = new StreamReader(req.Body))
                {
                    body = i.ReadToEnd();

                    // JObject.Parse throws if the top-level JSON value is not an object, for
                    // example an array.
                    return JObject.Parse(body);
                }
            }
            catch
            {
                Console.WriteLine(body);
                throw;
            }
        }

        protected T Deserialize<T>(DispatchRequest req)
            where T : class
        {
            if (req == null)
                throw new ArgumentNullException(nameof(req));
            if (req.Body == null)
                throw new ArgumentNullException("Request Body is null");

            using (var i = new JsonTextReader(new StreamReader(req.Body)))
            {
                return JsonSerializer.Value.Deserialize<T>(i);
            }
        }

        protected Task Ok(DispatchResponse res, object body = null)
        {
            if (body != null)
            {
                res.MimeType = "application/json";
                res.Encoding = "utf-8";
                // The writer encodes as UTF-8, and disposing it closes res.Body after the JSON is
                // flushed.
                using (var o = new StreamWriter(res.Body))
                {
                    JsonSerializer.Value.Serialize(o, body);
                }
            }
            else
            {
                // With no body nothing is written, so the response stays empty but still counts as
                // handled.
                res.MimeType = "application/octet-stream";
                res.Encoding = null;
            }

            res.IsHandled = true;
            return Task.CompletedTask;
        }
    }


}
