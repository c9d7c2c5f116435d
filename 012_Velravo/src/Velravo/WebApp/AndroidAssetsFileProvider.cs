/*
 * Serves the app's packaged Android assets through IFileProvider. A single path is probed by
 * opening it as an asset. If that throws, the path counts as an existing directory when listing it
 * returns entries, and as missing otherwise. Directory listings come from AssetManager.List, and
 * each child is probed the same way as enumeration reaches it. Opened files are copied whole into
 * memory, and that buffer goes to the first reader. Change watching returns null.
 */
using Android.App;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Velravo.WebApp;

public class AndroidAssetsFileProvider : IFileProvider {
  public IDirectoryContents GetDirectoryContents(string subpath) {
    subpath ??= "";
    var files = Application.Context.Assets!.List(subpath);
    // An empty listing counts as missing, so an empty asset directory reports Exists false.
    var exists = files != null && files.Length > 0;
    // Child paths are built as "subpath/name"; with the root ("") this yields just "name".
    var subpaths = exists ? files!.Select(x => subpath.Length == 0 ? x : $"{subpath}/{x}").ToArray() : null;
    return new DirectoryContents(exists, subpaths);
  }

  public IFileInfo GetFileInfo(string subpath) => CreateFileInfo(subpath);

  private static IFileInfo CreateFileInfo(string subpath) {
    var isDirectory = false;
    Stream? stream;
    try {
      Application.Context.Assets!.List("");
      stream = Application.Context.Assets!.Open(subpath);
    }
    catch {
      stream = null;
      var files = Application.Context.Assets!.List(subpath);
      isDirectory = files != null && files.Length > 0;
    }
    if (stream == null)
      return new FileInfo(isDirectory, isDirectory, subpath, 0);
    using (stream) {
      // Copying into memory gives the file info its Length before anyone reads.
      var cachedStream = new MemoryStream();
      stream.CopyTo(cachedStream);
      cachedStream.Seek(0, SeekOrigin.Begin);
      return new FileInfo(true, false, subpath, cachedStream.Length, cachedStream);
    }
  }

  public IChangeToken Watch(string filter) {
    return null;
  }

  public class DirectoryContents : IDirectoryContents {
    private readonly string[] subpaths;

    public DirectoryContents(bool exists, string[] subpaths) {
      // A null list, as passed for a missing directory, enumerates nothing.
      this.subpaths = subpaths ?? Array.Empty<string>();
      Exists = exists;
    }

    public bool Exists { get; }

    public IEnumerator<IFileInfo> GetEnumerator() => CreateEnumerable().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Children are probed lazily, with one asset open per item as enumeration reaches it.
    /// </summary>
    private IEnumerable<IFileInfo> CreateEnumerable() {
      foreach (var subpath in subpaths)
        yield return CreateFileInfo(subpath);
    }
  }

  public class FileInfo : IFileInfo {
    private readonly string subpath;
    private MemoryStream? cachedStream;

    public FileInfo(bool exists, bool isDirectory, string subpath, long length, MemoryStream? cachedStream = null) {
      this.subpath = subpath;
      this.cachedStream = cachedStream;
      Exists = exists;
      Length = length;
      IsDirectory = isDirectory;
    }

    public bool Exists { get; }
    public long Length { get; }
    // Assets have no path on disk; a non-null path would be opened as a file instead of the asset.
    public string PhysicalPath => null;
    public string Name => Path.GetFileName(subpath);
    public DateTimeOffset LastModified => DateTimeOffset.MinValue;
    public bool IsDirectory { get; }

    public Stream? CreateReadStream() {
      Stream? stream = null;
      // The buffer goes to the first caller only, who then owns it; the field is cleared so later
      // calls open the asset again.
      if (cachedStream != null) {
        stream =  cachedStream;
        cachedStream = null;
      }
      else {
        stream = Application.Context.Assets!.Open(subpath);
      }
      return stream;
    }
  }
}
