/*
 * Serves the app's Android assets through the IFileProvider interface. A path that the asset
 * manager can open counts as a file and is read fully into memory, so its length is known. A path
 * that fails to open but lists children counts as a directory. Anything else is reported as
 * missing. A directory listing joins each child name to its parent path, and builds the file info
 * for each child lazily during enumeration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Velravo.WebApp
{
    public class AndroidAssetsFileProvider : IFileProvider
    {
        public IDirectoryContents GetDirectoryContents(string subpath)
        {
            subpath = subpath ?? string.Empty;

            // Assets.List gives the entry names under subpath; a null or empty result is read as
            // "not a directory".
            var directories = Application.Context.Assets.List(subpath);

            // An empty directory and a missing path both end up here as Exists = false.
            var exists = directories != null && directories.Length != 0;

            // Example: subpath "www" with entry "index.html" gives "www/index.html"; at the root
            // (empty subpath) the entry stays "index.html".
            var subpaths = exists
                           ? directories.Select(x => subpath.Length == 0 ? x : $"{subpath}/{x}").ToArray()
                           : null;

            return new DirectoryContents(exists, subpaths);
        }

        public IFileInfo GetFileInfo(string subpath)
        {
            return CreateFileInfo(subpath);
        }

        static IFileInfo CreateFileInfo(string subpath)
        {
            var isDirectory = false;

            Stream stream;

            try
            {
                Application.Context.Assets.List(string.Empty);

                // Open throws for a directory or a missing path, which sends control to the catch,
                // where the two cases are told apart.
                stream = Application.Context.Assets.Open(subpath);
            }
            catch
            {
                stream = null;

                var isAssetDirectory = Application.Context.Assets.List(subpath);

                // Only a path with at least one listed child is a directory; otherwise it stays a
                // missing path.
                isDirectory = isAssetDirectory != null && isAssetDirectory.Length != 0;
            }

            // With no stream, exists equals isDirectory: a directory reports Exists and
            // IsDirectory with length 0, and a missing path reports neither.
            if (stream == null)
                return new FileInfo(isDirectory, isDirectory, subpath, 0);

            // reads the stream into memory, including content-length
            using (stream)
            {
                // The whole asset is buffered so that Length is exact; memory use grows with the
                // asset size.
                var memory = new MemoryStream();

                stream.CopyTo(memory);

                // Rewinds so the first reader starts at byte 0 rather than at the end left by
                // CopyTo.
                memory.Seek(0, SeekOrigin.Begin);

                // The using block disposes only the asset stream; the buffer passes to the
                // FileInfo and then to whoever first calls CreateReadStream.
                return new FileInfo(true, false, subpath, memory.Length, memory);
            }
        }

        /// <summary>
        /// Returning a null token means callers get no change notifications from this provider.
        /// </summary>
        public IChangeToken Watch(string filter)
            => null;

        public class DirectoryContents : IDirectoryContents
        {
            private readonly string[] subpaths;

            public DirectoryContents(bool exists, string[] subpaths)
            {
                // A missing directory is given null subpaths, which become an empty array so that
                // enumeration yields nothing.
                this.subpaths = subpaths ?? new string[] { };

                Exists = exists;
            }

            public bool Exists { get; }

            public IEnumerator<IFileInfo> GetEnumerator()
                => CreateEnumerable().GetEnumerator();

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
                => GetEnumerator();

            /// <summary>
            /// Runs on each enumeration, so every pass opens and buffers each child asset again.
            /// </summary>
            private System.Collections.Generic.IEnumerable<IFileInfo> CreateEnumerable()
            {
                foreach (var subpath in subpaths)
                    yield return CreateFileInfo(subpath);
            }
        }

        public class FileInfo : IFileInfo
        {
            private readonly string subpath;

            /// <summary>
            /// Holds the buffered content until it has been handed out once.
            /// </summary>
            private MemoryStream cachedStream;

            public FileInfo(

                bool exists,

                bool isDirectory,

                string subpath,

                long length,

                MemoryStream cachedStream = null)
            {
                this.subpath = subpath;

                this.cachedStream = cachedStream;

                Exists = exists;

                Length = length;

                IsDirectory = isDirectory;
            }

            public bool Exists { get; }

            public bool IsDirectory { get; }

            /// <summary>
            /// An asset has no file system path (readers open it through CreateReadStream).
            /// </summary>
            public string PhysicalPath => null;

            public string Name => Path.GetFileName(subpath);

            /// <summary>
            /// No timestamp is tracked for assets, so the minimum value is reported.
            /// </summary>
            public DateTimeOffset LastModified => DateTimeOffset.MinValue;

            public long Length { get; }

            public Stream CreateReadStream()
            {
                Stream stream = null;

                // The first call hands out the buffered stream and clears the field, so that
                // stream is never given to two readers.
                if (cachedStream != null)
                {
                    stream = cachedStream;

                    cachedStream = null;
                }
                else
                {
                    // Later calls, and infos built without a buffer, open a new asset stream each
                    // time; the caller disposes it.
                    stream = Application.Context.Assets.Open(subpath);
                }

                return stream;
            }
        }
    }
}
