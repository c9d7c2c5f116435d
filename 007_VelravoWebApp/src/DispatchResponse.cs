/*
 * Holds what a handler produces: a body stream that starts as an empty MemoryStream, plus the MIME
 * type, encoding and handled flag.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public class DispatchResponse
    {
        /// <summary>
        /// Get or set the raw response body content.
        /// </summary>
        public Stream Body { get; set; } = new MemoryStream();

        public bool IsHandled { get; set; }

        public string MimeType { get; set; }

        public string Encoding { get; set; }

        /// <summary>
        /// IsDelayed becomes true once Delay or DelayTask first creates the completion source.
        /// Dispatcher then waits on DelayTask until SetComplete resolves it.
        /// </summary>
        public bool IsDelayed => taskCompletionSource.IsValueCreated;

        public Task DelayTask => taskCompletionSource.Value.Task;

        internal readonly Lazy<TaskCompletionSource<object>> taskCompletionSource = new Lazy<TaskCompletionSource<object>>(() => new TaskCompletionSource<object>(), true);

        public TaskCompletionSource<object> Delay() => taskCompletionSource.Value;
    }
}
