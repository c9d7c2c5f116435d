// Stands in for the Java bindings of Mono.Android (Java.Lang, Java.IO, Java.Util): Java objects are plain
// .NET objects, files are local files, the locale and time zone are this machine's.
using System;
using System.Globalization;
using Android.Runtime;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object() { }
        public Object(IntPtr handle, JniHandleOwnership transfer) { Handle = handle; }
        public IntPtr Handle { get; }
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class Throwable : global::System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, global::System.Exception inner) : base(message, inner) { }
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
    }

    public sealed class Class : Object
    {
        private Class(Type type) { CanonicalName = type.FullName; Name = type.FullName; }
        public string CanonicalName { get; }
        public string Name { get; }
        public static Class FromType(Type type) => new Class(type);
    }

    public interface IRunnable
    {
        void Run();
    }
}

namespace Java.IO
{
    public interface ISerializable { }

    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
    }

    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = global::System.IO.Path.GetFullPath(path); }
        public File(string parent, string child) : this(global::System.IO.Path.Combine(parent, child)) { }
        public File(File parent, string child) : this(parent.AbsolutePath, child) { }

        public string AbsolutePath { get; }
        public string Path => AbsolutePath;
        public string Name => global::System.IO.Path.GetFileName(AbsolutePath);
        public bool IsDirectory => global::System.IO.Directory.Exists(AbsolutePath);
        public bool Exists() => global::System.IO.File.Exists(AbsolutePath) || global::System.IO.Directory.Exists(AbsolutePath);
        /// <summary>
        /// This answers true even when the directory already exists, where Java answers false.
        /// </summary>
        public bool Mkdirs() { global::System.IO.Directory.CreateDirectory(AbsolutePath); return true; }
        public long Length() => global::System.IO.File.Exists(AbsolutePath) ? new global::System.IO.FileInfo(AbsolutePath).Length : 0;
        public bool Delete()
        {
            // Only files are deleted, so an empty directory gives false, where Java deletes it and
            // answers true.
            if (!global::System.IO.File.Exists(AbsolutePath)) return false;
            global::System.IO.File.Delete(AbsolutePath);
            return true;
        }

        public static File CreateTempFile(string prefix, string suffix, File directory)
        {
            // Java rejects a prefix shorter than three characters and uses the default temporary
            // folder for a null directory; this stub does neither.
            var file = new File(directory.AbsolutePath, prefix + global::System.Guid.NewGuid().ToString("N").Substring(0, 8) + (suffix ?? ".tmp"));
            global::System.IO.File.WriteAllBytes(file.AbsolutePath, new byte[0]);
            return file;
        }

        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        private readonly CultureInfo culture;
        private Locale(CultureInfo culture) { this.culture = culture; }
        public static Locale Default => new Locale(CultureInfo.CurrentCulture);
        public string Language => culture.TwoLetterISOLanguageName;
        /// <summary>
        /// For the invariant culture this answers en-US, where Java answers und for the root
        /// locale.
        /// </summary>
        public string ToLanguageTag() => string.IsNullOrEmpty(culture.Name) ? "en-US" : culture.Name;
    }

    public class TimeZone : Java.Lang.Object
    {
        private TimeZone(string id) { ID = id; }
        public static TimeZone Default => new TimeZone(TimeZoneInfo.Local.Id);
        public string ID { get; }
    }

    public sealed class UUID : Java.Lang.Object, Java.IO.ISerializable
    {
        private readonly Guid guid;
        private UUID(Guid guid) { this.guid = guid; }
        public static UUID FromString(string uuid) => new UUID(Guid.Parse(uuid));
        public override bool Equals(object obj) => obj is UUID other && other.guid == guid;
        public override int GetHashCode() => guid.GetHashCode();
        public override string ToString() => guid.ToString();
    }
}

namespace Org.Json
{
    /// <summary>Imported by the heads, not called.</summary>
    public class JSONObject : Java.Lang.Object { }
}
