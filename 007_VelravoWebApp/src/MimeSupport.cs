using System;
using System.Collections.Generic;
using System.Linq;

namespace Velravo.WebApp
{
    /// <summary>
    /// Maps file extensions (with the leading dot, as Path.GetExtension gives them) to MIME types
    /// and back, for the web app's assets and the stored images.
    /// </summary>
    public static class MimeSupport
    {
        private static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" },
            { ".htm", "text/html" },
            { ".js", "text/javascript" },
            { ".mjs", "text/javascript" },
            { ".css", "text/css" },
            { ".json", "application/json" },
            { ".map", "application/json" },
            { ".txt", "text/plain" },
            { ".xml", "text/xml" },
            { ".svg", "image/svg+xml" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".webp", "image/webp" },
            { ".ico", "image/x-icon" },
            { ".woff", "font/woff" },
            { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" },
            { ".otf", "font/otf" },
            { ".wasm", "application/wasm" },
            { ".mp3", "audio/mpeg" },
            { ".mp4", "video/mp4" },
        };

        /// <summary>
        /// Returns null for an unknown or missing extension.
        /// </summary>
        public static string GetMimeTypeFromExtension(string extension)
        {
            return extension != null && mimeTypes.TryGetValue(extension, out var mimeType) ? mimeType : null;
        }

        /// <summary>
        /// Returns the first extension listed for the MIME type, or an empty string for an unknown
        /// or null one.
        /// </summary>
        public static string GetExtensionFromMimeType(string mimeType)
        {
            return mimeTypes.FirstOrDefault(x => string.Equals(x.Value, mimeType, StringComparison.OrdinalIgnoreCase)).Key ?? "";
        }
    }
}
