using System;
using System.IO;

namespace Velravo.WebApp
{
    /// <summary>
    /// Per-request data handed to handlers. RequestServices is the scope that actions are resolved
    /// from.
    /// </summary>
    public class DispatchRequest
    {
        public IServiceProvider RequestServices { get; set; } = default!;

        public string Method { get; set; } = default!;

        public string Path { get; set; } = default!;

        /// <summary>
        /// Get or set the raw request body content.
        /// </summary>
        public Stream Body { get; set; } = default!;
    }
}
