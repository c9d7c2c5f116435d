/*
 * Describes a media item by identifier, MIME type, location and content stream.
 */
using System;
using System.IO;

namespace Velravo.WebApp
{
    public interface IMediaInfo
    {
        string Id { get; }

        string MimeType { get; }

        Uri Uri { get; }

        Stream Data { get; }
    }
}
