// Stands in for Android.Content, Android.Content.PM, Android.Content.Res and Android.Database of
// Mono.Android: contexts and intents in this process, the package read from the head (assets from its
// Assets/ folder, strings and layouts from its Resources/ folder), every permission granted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string WifiService = "wifi";
        public const string BluetoothService = "bluetooth";
        public const string NfcService = "nfc";

        private static readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        private static readonly Dictionary<string, Java.Lang.Object> systemServices = new Dictionary<string, Java.Lang.Object>();

        public Context ApplicationContext => ActivityThread.Application;
        public AssetManager Assets => AssetManager.Instance;
        public Resources Resources => Resources.Instance;
        public PackageManager PackageManager => PackageManager.Instance;
        public string PackageName => ActivityThread.PackageName;
        public ContentResolver ContentResolver => ContentResolver.Instance;
        public Java.IO.File FilesDir => Folder("files");

        private static Java.IO.File Folder(string name)
        {
            var file = new Java.IO.File(Path.Combine(ActivityThread.DataDir, name));
            file.Mkdirs();
            return file;
        }

        public string GetString(int resId) => Resources.GetString(resId);

        [return: GeneratedEnum]
        public Permission CheckSelfPermission(string permission) => Permission.Granted;

        public Java.Lang.Object GetSystemService(string name)
        {
            lock (systemServices)
            {
                if (!systemServices.TryGetValue(name, out var service))
                {
                    service = name switch
                    {
                        WifiService => new Android.Net.Wifi.WifiManager(),
                        BluetoothService => new Android.Bluetooth.BluetoothManager(),
                        NfcService => new Android.Nfc.NfcManager(),
                        _ => null,
                    };
                    systemServices[name] = service;
                }
                return service;
            }
        }

        public virtual void StartActivity(Intent intent)
        {
            if (ActivityThread.Host != null)
                ActivityThread.Host.StartActivity(this, intent, -1);
            else
                ActivityThread.Print($"intent: {intent}");
        }

        public void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public bool BindService(Intent service, IServiceConnection conn, [GeneratedEnum] Bind flags) =>
            ActivityThread.Host?.BindService(this, service, conn) ?? false;

        public void UnbindService(IServiceConnection conn) => ActivityThread.Host?.UnbindService(this, conn);

        /// <summary>
        /// The filter is kept and null is returned every time, since this stub keeps no sticky
        /// broadcasts; Android returns the last matching sticky intent when there is one.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
                receivers.Add((receiver, filter));
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
            {
                // This stub throws IllegalStateException for a receiver that is not registered,
                // where Android throws IllegalArgumentException with the same message.
                if (receivers.RemoveAll(x => x.receiver == receiver) == 0)
                    throw new Java.Lang.IllegalStateException("Receiver not registered: " + receiver);
            }
        }

        /// <summary>
        /// Delivers on the main thread once the call has returned (as Android does), to the receivers
        /// registered here and to the app's own receivers; an intent that none takes is printed.
        /// </summary>
        public virtual void SendBroadcast(Intent intent)
        {
            Looper.MainLooper.Post(() =>
            {
                BroadcastReceiver[] registered;
                lock (receivers)
                    registered = receivers.Where(x => x.filter.Matches(intent)).Select(x => x.receiver).ToArray();
                foreach (var receiver in registered)
                    receiver.OnReceive(this, intent);
                var taken = ActivityThread.Host?.SendBroadcast(this, intent) ?? false;
                if (registered.Length == 0 && !taken)
                    ActivityThread.Print($"broadcast: {intent}");
            });
        }
    }

    public class ContextWrapper : Context { }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        protected BroadcastReceiver() { }
        protected BroadcastReceiver(IntPtr javaReference, JniHandleOwnership transfer) { }
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public string Name { get; set; }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public ComponentName(Context context, Type type) : this(ActivityThread.PackageName, type.FullName) { }

        public string PackageName { get; }
        public string ClassName { get; }
        public override string ToString() => $"{PackageName}/{ClassName}";
    }

    [Flags]
    public enum Bind
    {
        AutoCreate = 1,
    }

    [Flags]
    public enum ActivityFlags
    {
        SingleTop = 0x20000000,
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionPick = "android.intent.action.PICK";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";
        public const string ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        private readonly List<string> categories = new List<string>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
            Component = new ComponentName(packageContext, type);
        }
        public Intent(Intent o)
        {
            Action = o.Action;
            Data = o.Data;
            Type = o.Type;
            Flags = o.Flags;
            Component = o.Component;
            ComponentType = o.ComponentType;
            categories.AddRange(o.categories);
            PutExtras(o);
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public ActivityFlags Flags { get; set; }
        public ComponentName Component { get; set; }
        /// <summary>The component class an explicit intent names.</summary>
        public Type ComponentType { get; }
        public ICollection<string> Categories => categories;
        internal IReadOnlyDictionary<string, object> Extras => extras;
        /// <summary>
        /// For an intent that a stand-in SDK makes for a screen of its own (an account picker, a scanner):
        /// the result that screen gives.
        /// </summary>
        internal Func<(Android.App.Result resultCode, Intent data)> Answer { get; set; }

        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent AddCategory(string category) { categories.Add(category); return this; }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, string[] value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, byte[] value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable[] value) => Put(name, value);
        public Intent PutExtra(string name, Java.IO.ISerializable value) => Put(name, value);

        public Intent PutExtras(Intent src)
        {
            if (src != null)
                foreach (var extra in src.extras)
                    extras[extra.Key] = extra.Value;
            return this;
        }

        private Intent Put(string name, object value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;
        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public byte[] GetByteArrayExtra(string name) => extras.TryGetValue(name, out var v) ? v as byte[] : null;
        public IParcelable GetParcelableExtra(string name) => extras.TryGetValue(name, out var v) ? v as IParcelable : null;
        public Java.IO.ISerializable GetSerializableExtra(string name) => extras.TryGetValue(name, out var v) ? v as Java.IO.ISerializable : null;

        public static Intent CreateChooser(Intent target, string title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        public override string ToString()
        {
            var text = new StringBuilder("Intent {");
            if (Action != null) text.Append(" act=").Append(Action);
            if (categories.Count > 0) text.Append(" cat=[").Append(string.Join(",", categories)).Append(']');
            if (Data != null) text.Append(" dat=").Append(Data);
            if (Type != null) text.Append(" typ=").Append(Type);
            if (Flags != 0) text.Append(" flg=0x").Append(((int)Flags).ToString("x"));
            if (Component != null) text.Append(" cmp=").Append(Component);
            if (extras.Count > 0) text.Append(" (has extras: ").Append(string.Join(", ", extras.Keys)).Append(')');
            return text.Append(" }").ToString();
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        private readonly List<string> actions = new List<string>();

        public IntentFilter() { }
        public IntentFilter(string action) { actions.Add(action); }

        public void AddAction(string action) => actions.Add(action);
        /// <summary>
        /// Only the action is compared here, so categories, data and type on the intent never stop
        /// a match, unlike Android's IntentFilter, which checks them too.
        /// </summary>
        internal bool Matches(Intent intent) => intent.Action != null && actions.Contains(intent.Action);
    }

    /// <summary>Content URIs are file URIs here: a query for the data column answers the file's path.</summary>
    public sealed class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();

        /// <summary>
        /// The projection, selection, arguments and sort order are ignored, and no content provider
        /// is asked. A non-file URI gives a cursor whose MoveToFirst is false, rather than a
        /// provider's rows.
        /// </summary>
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) =>
            new Android.Database.FileCursor(uri.Scheme == "file" ? uri.Path : null);
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
    }

    internal sealed class FileCursor : Java.Lang.Object, ICursor
    {
        private readonly string path;
        public FileCursor(string path) { this.path = path; }
        public bool MoveToFirst() => path != null;
        /// <summary>
        /// Any column name maps to index 0 in this stub, where a real cursor gives -1 for a column
        /// it does not have.
        /// </summary>
        public int GetColumnIndex(string columnName) => 0;
        public string GetString(int columnIndex) => path;
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        SensorPortrait = 7,
    }

    public enum LaunchMode
    {
        SingleTop = 1,
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }
        public long LongVersionCode { get; set; }
    }

    /// <summary>The package is the head: its name and version come from the runner; this device has every feature.</summary>
    public class PackageManager : Java.Lang.Object
    {
        public const string FeatureNfc = "android.hardware.nfc";

        internal static readonly PackageManager Instance = new PackageManager();

        /// <summary>
        /// The package name and flags are ignored, so any name gets the head's version. Android
        /// throws NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo
        {
            VersionName = ActivityThread.VersionName,
            LongVersionCode = ActivityThread.VersionCode,
        };

        /// <summary>
        /// Every feature is reported as present, unlike Android, which answers from the device's
        /// hardware.
        /// </summary>
        public bool HasSystemFeature(string name) => true;
    }
}

namespace Android.Content.Res
{
    /// <summary>The head's Assets/ folder.</summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();

        private static string Root => Path.Combine(ActivityThread.PackageDir, "Assets");

        private static string FullPath(string path) => Path.Combine(Root, (path ?? "").TrimStart('/'));

        /// <summary>Throws Java.IO.FileNotFoundException for a folder or a missing file, as Android does.</summary>
        public Stream Open(string fileName)
        {
            var path = FullPath(fileName);
            if (!File.Exists(path))
                throw new Java.IO.FileNotFoundException(fileName);
            return File.OpenRead(path);
        }

        /// <summary>The names in a folder; empty for a file or a missing path.</summary>
        public string[] List(string path)
        {
            var dir = FullPath(path);
            if (!Directory.Exists(dir))
                return new string[0];
            return Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }
    }

    public sealed class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        /// <summary>The string of the head's Resources/values files that the id names.</summary>
        public string GetString(int id)
        {
            var name = ResourceTable.NameOf("string", id) ?? throw new NotFoundException($"String resource ID #0x{id:x}");
            var values = Path.Combine(ActivityThread.PackageDir, "Resources", "values");
            // Strings are read from the XML files at call time, and the first file with a matching
            // name attribute wins. Android resolves the id from compiled resources and picks
            // values by device configuration.
            if (Directory.Exists(values))
                foreach (var file in Directory.EnumerateFiles(values, "*.xml"))
                {
                    var element = XDocument.Load(file).Root?.Elements("string").FirstOrDefault(x => (string)x.Attribute("name") == name);
                    if (element != null)
                        return element.Value;
                }
            throw new NotFoundException($"String resource ID #0x{id:x} ({name})");
        }

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message) { }
        }
    }

    /// <summary>
    /// The ids of the head's generated Resource classes (their nested Layout, Id, String... classes), by
    /// kind and name, both ways.
    /// </summary>
    internal static class ResourceTable
    {
        private static Dictionary<(string kind, int id), string> names;
        private static Dictionary<(string kind, string name), int> ids;

        private static void Load()
        {
            if (names != null) return;
            var n = new Dictionary<(string, int), string>();
            var i = new Dictionary<(string, string), int>();
            var types = ActivityThread.AppAssembly == null ? new Type[0] : ActivityThread.AppAssembly.GetTypes();
            foreach (var type in types.Where(t => t.DeclaringType?.Name == "Resource"))
            {
                var kind = type.Name.ToLowerInvariant();
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                {
                    var id = (int)field.GetValue(null);
                    n.TryAdd((kind, id), field.Name);
                    i.TryAdd((kind, field.Name), id);
                }
            }
            ids = i;
            names = n;
        }

        public static string NameOf(string kind, int id)
        {
            Load();
            return names.TryGetValue((kind, id), out var name) ? name : null;
        }

        public static int IdOf(string kind, string name)
        {
            Load();
            return ids.TryGetValue((kind, name), out var id) ? id : 0;
        }
    }
}

namespace Java.IO
{
    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }
}
