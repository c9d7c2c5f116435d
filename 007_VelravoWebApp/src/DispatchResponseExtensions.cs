/*
 * Helpers that fill in a DispatchResponse and read it back. The object overload of SetHandled
 * serializes to camel-case JSON and passes the text to the string overload, which encodes it,
 * writes it to Body and sets the handled flag, MIME type and encoding. SetComplete releases a
 * delayed response, and the two GetReasponse methods read the finished body.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Text;

namespace Velravo.WebApp
{
    public static class DispatchResponseExtensions
    {
        public static void SetHandled(this DispatchResponse res, object jsonContent)
        {
            if (res == null)
                throw new ArgumentNullException(nameof(res));

            if (jsonContent != null)
            {
                // A string typed as object takes this path and comes out as a quoted JSON string:
                // (object)"hi" yields "hi" with its quotes, whereas the string overload writes hi
                // raw.
                var json = JsonConvert.SerializeObject(jsonContent, new JsonSerializerSettings
                {
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                });
                res.SetHandled(json);
            }
            else
            {
                // With no content the response is only marked handled, and its body, MIME type and
                // encoding stay as they were.
                res.SetHandled();
            }
        }

        public static void SetHandled(this DispatchResponse res, string content = null, string mimeType = "application/json", string encoding = "utf-8")
        {
            if (res == null)
                throw new ArgumentNullException(nameof(res));

            res.IsHandled = true;

            if (content != null)
            {
                // A null encoding name writes UTF-8 bytes and stores Encoding as null. An unknown
                // name makes Encoding.GetEncoding throw after IsHandled is already true but before
                // anything is written.
                var bytes = (encoding == null ? Encoding.UTF8 : Encoding.GetEncoding(encoding)).GetBytes(content);
                // Disposing Body closes it, so a further write to this response throws.
                // MemoryStream.ToArray still works after closing, which lets the GetReasponse
                // methods read the content.
                using (var body = res.Body)
                {
                    body.Write(bytes, 0, bytes.Length);
                }
                res.MimeType = mimeType;
                res.Encoding = encoding;
            }
        }

        public static void SetComplete(this DispatchResponse res)
        {
            if (res == null)
                throw new ArgumentNullException(nameof(res));

            // Checking IsDelayed first avoids creating a completion source for a response that was
            // never delayed. TrySetResult makes a second call do nothing.
            if (res.IsDelayed)
            {
                res.taskCompletionSource.Value.TrySetResult(null);
            }
        }

        public static void SetBody(this DispatchResponse res, string content)
        {
            if (res == null)
                throw new ArgumentNullException(nameof(res));

            // Writes the text as UTF-8 and closes Body, but sets neither IsHandled nor the MIME
            // type.
            using (var i = new StreamWriter(res.Body))
            {
                i.Write(content);
            }
        }

        /// <summary>
        /// Returns a copy of the response body.
        /// </summary>
        public static Stream GetReasponseStreamForReading(this DispatchResponse res)
        {
            if (res == null)
                throw new ArgumentNullException(nameof(res));
            if (res.Body == null)
                return null;

            if (res.Body is MemoryStream ms)
            {
                // ToArray copies the whole buffer whatever the current position is, and the new
                // stream starts at position 0.
                return new MemoryStream(ms.ToArray());
            }
            else
            {
                var b = new MemoryStream();
                res.Body.CopyTo(b);
                return b;
            }
        }

        public static string GetReasponseStreamAsString(this DispatchResponse res)
        {
            if (res == null)
                throw new ArgumentNullException(nameof(res));
            if (res.Body == null)
                return null;

            if (res.Body is MemoryStream ms)
            {
                // MemoryStream bodies are decoded as UTF-8 whatever res.Encoding says.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            else
            {
                res.Body.Seek(0, SeekOrigin.Begin);
                using (var i = new StreamReader(res.Body))
                {
                    return i.ReadToEnd();
                }
            }
        }
    }
}
