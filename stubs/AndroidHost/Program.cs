// The runner: does the Android host's part for one app head and no more. It loads the head, creates its
// [Application] class and starts its MainLauncher activity, then reads lines from standard input:
//   http://localhost/...   a request of the page, sent through the WebView's client (requests run concurrently)
//   http(s)://<other>/...  the user loads that page in the top WebView (e.g. presses "sign in": the page's
//                          URL with the form's fields appended); redirects are followed as a browser does
//   nfc <file>             a tag comes near the phone: the tag file (see stubs/Android/Nfc.cs) is its memory
//   ble <file>             a BLE peripheral comes in range: the peripheral file (see stubs/Android/Bluetooth.cs)
//   wifi <file>            Wi-Fi networks come in range: the networks file (see stubs/Android/Net.cs)
//   back | pause | resume  the back key; the app going to the background and coming back
//   boot                   the phone has started (the BOOT_COMPLETED broadcast)
//   geofence <id> enter|exit  the phone enters or leaves the geofence the app registered under that
//                          request id (see stubs/Android/Location.cs); an id not registered does nothing
//   quit                   ends the run (so does the end of the input, once the requests have completed)
// Intents to the app's own activities, services and receivers run in process; other intents are printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Environment = System.Environment;
using Android.Webkit;

namespace AndroidHost
{
    public static class Program
    {
        /// <summary>The heads: their folder (with Assets/ and Resources/) and assembly.</summary>
        private static readonly Dictionary<string, (string folder, string assembly)> heads = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["ToolboxNfc"] = ("012_Velravo", "ToolboxNfc.App"),
            ["Bliss2"] = ("002_Velravo", "Bliss2.App"),
        };

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !heads.TryGetValue(args[0], out var head))
            {
                Console.Error.WriteLine("usage: AndroidHost ToolboxNfc|Bliss2");
                return 2;
            }
            var root = RepositoryRoot();
            var projectDir = Path.Combine(root, head.folder);
            ActivityThread.AppAssembly = LoadHead(projectDir, head.assembly);
            var outputDir = Path.GetDirectoryName(ActivityThread.AppAssembly.Location);
            ActivityThread.PackageDir = Directory.Exists(Path.Combine(outputDir, "Assets")) || Directory.Exists(Path.Combine(outputDir, "Resources")) ? outputDir : projectDir;
            ActivityThread.DataDir = Path.GetFullPath(Environment.GetEnvironmentVariable("ANDROIDHOST_DATA") ?? Path.Combine(".androiddata", args[0]));
            ReadManifest(projectDir, args[0]);
            Directory.CreateDirectory(ActivityThread.DataDir);

            var system = new SystemHost(ActivityThread.AppAssembly);
            ActivityThread.Host = system;
            Thread.CurrentThread.Name = "main";
            Looper.PrepareMainLooper();
            var input = new Thread(() => ReadLines(system)) { IsBackground = true, Name = "input" };
            // The input is read once the launch's own work is queued, so the first line finds the activity.
            Looper.MainLooper.Post(() =>
            {
                system.Launch();
                Looper.MainLooper.Post(input.Start);
            });
            Looper.Loop();
            return 0;
        }

        private static void ReadLines(SystemHost system)
        {
            var requests = new List<Task>();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit")
                    break;
                if (line.Contains("://"))
                {
                    var url = line;
                    var request = new TaskCompletionSource<Task>();
                    Run(() => request.SetResult(system.Request(url)));
                    lock (requests) requests.Add(request.Task.Unwrap());
                }
                else if (line.StartsWith("nfc "))
                {
                    try
                    {
                        var tag = Android.Nfc.Tag.Load(line.Substring(4).Trim());
                        Run(() => Android.Nfc.NfcAdapter.Instance.Discover(tag));
                    }
                    catch (Exception e)
                    {
                        ActivityThread.Print($"nfc: {e.Message}");
                    }
                }
                else if (line.StartsWith("ble "))
                {
                    try
                    {
                        var peripheral = Android.Bluetooth.Peripheral.Load(line.Substring(4).Trim());
                        Run(() => Android.Bluetooth.BluetoothAdapter.DefaultAdapter.Discover(peripheral));
                    }
                    catch (Exception e) when (e is IOException || e is JsonException || e is FormatException || e is InvalidOperationException)
                    {
                        ActivityThread.Print($"ble: {e.Message}");
                    }
                }
                else if (line.StartsWith("wifi "))
                {
                    var file = line.Substring(5).Trim();
                    Run(() =>
                    {
                        try
                        {
                            ((Android.Net.Wifi.WifiManager)ActivityThread.Application.GetSystemService(Context.WifiService)).InRange(file);
                        }
                        catch (Exception e) when (e is IOException || e is JsonException)
                        {
                            ActivityThread.Print($"wifi: {e.Message}");
                        }
                    });
                }
                else if (line.StartsWith("geofence "))
                {
                    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 3 && (words[2] == "enter" || words[2] == "exit"))
                        Run(() =>
                        {
                            if (!Android.Gms.Location.GeofencingClient.Trigger(words[1], words[2] == "enter" ? Android.Gms.Location.Geofence.GeofenceTransitionEnter : Android.Gms.Location.Geofence.GeofenceTransitionExit))
                                ActivityThread.Print($"geofence: no geofence {words[1]}");
                        });
                    else
                        ActivityThread.Print("geofence: geofence <request id> enter|exit");
                }
                else if (line == "back")
                    Run(() => system.Top?.OnBackPressed());
                else if (line == "boot")
                    Run(() => ActivityThread.Application.SendBroadcast(new Intent(Intent.ActionBootCompleted)));
                else if (line == "pause")
                    Run(system.Background);
                else if (line == "resume")
                    Run(system.Foreground);
                else if (line.Length > 0)
                    ActivityThread.Print($"unknown line: {line}");
            }
            if (line == null)
                Task.WhenAll(requests.ToArray()).ContinueWith(_ => { }).Wait();
            Looper.MainLooper.Quit();
        }

        private static void Run(Action action) => Looper.MainLooper.Post(action);

        private static string RepositoryRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Velravo.slnx")))
                    return dir.FullName;
            return Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Loads the head from its output folder (the runner's configuration first). Its dependencies come
        /// from beside it, or from the NuGet packages folder as its .deps.json names them.
        /// </summary>
        private static Assembly LoadHead(string projectDir, string name)
        {
            var bin = Path.Combine(projectDir, "bin");
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent?.Parent?.Name;
            var path = Directory.Exists(bin)
                ? Directory.EnumerateFiles(bin, name + ".dll", SearchOption.AllDirectories)
                    .OrderByDescending(x => Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(x))) == configuration)
                    .ThenByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                : null;
            if (path == null)
                throw new FileNotFoundException($"{name} is not built: build {projectDir} first (dotnet build).");
            var dir = Path.GetDirectoryName(path);
            var packages = PackageAssemblies(Path.ChangeExtension(path, ".deps.json"));
            AssemblyLoadContext.Default.Resolving += (context, assemblyName) =>
            {
                var candidate = Path.Combine(dir, assemblyName.Name + ".dll");
                if (!File.Exists(candidate) && !packages.TryGetValue(assemblyName.Name, out candidate))
                    return null;
                return context.LoadFromAssemblyPath(candidate);
            };
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, library) =>
                packages.TryGetValue(library, out var native) || packages.TryGetValue("lib" + library, out native) ? NativeLibrary.Load(native) : IntPtr.Zero;
            return AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
        }

        /// <summary>
        /// The package assemblies and native libraries (of this platform) a .deps.json names, by name, as
        /// paths in the NuGet packages folder.
        /// </summary>
        private static Dictionary<string, string> PackageAssemblies(string depsFile)
        {
            var rid = (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(depsFile))
                return result;
            var packagesDir = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            using var deps = JsonDocument.Parse(File.ReadAllText(depsFile));
            var libraries = deps.RootElement.GetProperty("libraries");
            foreach (var target in deps.RootElement.GetProperty("targets").EnumerateObject())
                foreach (var library in target.Value.EnumerateObject())
                {
                    if (!libraries.TryGetProperty(library.Name, out var info) || info.GetProperty("type").GetString() != "package")
                        continue;
                    var assets = library.Value.TryGetProperty("runtime", out var runtime) ? runtime.EnumerateObject().Select(x => x.Name) : Enumerable.Empty<string>();
                    if (library.Value.TryGetProperty("runtimeTargets", out var targets))
                        assets = assets.Concat(targets.EnumerateObject().Where(x => x.Value.GetProperty("rid").GetString() == rid).Select(x => x.Name));
                    foreach (var asset in assets)
                        result.TryAdd(Path.GetFileNameWithoutExtension(asset), Path.Combine(packagesDir, info.GetProperty("path").GetString(), asset));
                }
            return result;
        }

        /// <summary>The package name and version from the head's AndroidManifest.xml, when it has one.</summary>
        private static void ReadManifest(string packageDir, string app)
        {
            ActivityThread.PackageName = app;
            var file = new[] { Path.Combine(packageDir, "Properties", "AndroidManifest.xml"), Path.Combine(packageDir, "AndroidManifest.xml") }.FirstOrDefault(File.Exists);
            if (file == null)
                return;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var manifest = XDocument.Load(file).Root;
            ActivityThread.PackageName = (string)manifest.Attribute("package") ?? app;
            ActivityThread.VersionName = (string)manifest.Attribute(android + "versionName") ?? ActivityThread.VersionName;
            if (long.TryParse((string)manifest.Attribute(android + "versionCode"), out var code))
                ActivityThread.VersionCode = code;
        }
    }

    /// <summary>
    /// What the system does for the app, all on the main thread: the activity stack with its lifecycle,
    /// bound services, broadcasts to the app's receivers.
    /// </summary>
    internal sealed class SystemHost : ActivityThread.IHost
    {
        private readonly Type[] types;
        private readonly List<Activity> stack = new List<Activity>();
        private readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        private readonly Dictionary<IServiceConnection, (Service service, Intent intent)> connections = new Dictionary<IServiceConnection, (Service, Intent)>();
        private readonly Dictionary<Service, IBinder> binders = new Dictionary<Service, IBinder>();

        public SystemHost(Assembly app)
        {
            types = app.GetTypes().Where(t => !t.IsAbstract).ToArray();
        }

        public Activity Top => stack.LastOrDefault();

        public void Launch()
        {
            var appType = types.SingleOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null)
                ?? throw new InvalidOperationException("The head has no [Application] class.");
            var application = (Application)(appType.GetConstructor(new[] { typeof(IntPtr), typeof(Android.Runtime.JniHandleOwnership) }) != null
                ? Activator.CreateInstance(appType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer)
                : Activator.CreateInstance(appType));
            ActivityThread.Application = application;
            application.OnCreate();
            var launcher = types.SingleOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("The head has no MainLauncher activity.");
            StartActivity(application, new Intent(application, launcher).SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher), -1);
        }

        /// <summary>A request of the page in the top activity's WebView.</summary>
        public Task Request(string url)
        {
            var webView = Top?.ContentView?.Descendants().OfType<WebView>().FirstOrDefault();
            if (webView == null)
            {
                ActivityThread.Print($"= no WebView for {url}");
                return Task.CompletedTask;
            }
            // A URL off localhost is the user in the page (a link followed, a form sent): a page load.
            return webView.Request(url, Android.Net.Uri.Parse(url).Host != "localhost");
        }

        public void Background()
        {
            Top?.PerformPause();
            Top?.PerformStop();
        }

        public void Foreground()
        {
            Top?.PerformStart();
            Top?.PerformResume();
        }

        public void StartActivity(Context from, Intent intent, int requestCode)
        {
            // Filters are matched on action, data scheme and data host only, and the first type
            // that matches wins; Android also requires every category of the intent in the filter
            // (and CATEGORY_DEFAULT for an implicit activity start), checks MIME types, and
            // matches a filter with no data only to an intent with no data.
            var type = intent.ComponentType ?? types.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && Matches(t, intent));
            var caller = from as Activity;
            Looper.MainLooper.Post(() =>
            {
                // An intent that no activity of the app takes is printed, and a caller waiting for
                // a result gets Canceled; Android's StartActivity throws ActivityNotFoundException
                // when no installed activity takes the intent.
                if (type == null || !typeof(Activity).IsAssignableFrom(type))
                {
                    // Another app's screen: a stand-in SDK's screen gives its own result; any other is
                    // only printed, and the user comes back from it without a result.
                    var answer = intent.Answer?.Invoke();
                    if (answer == null)
                        ActivityThread.Print($"intent: {intent}");
                    if (requestCode >= 0)
                        caller?.PerformActivityResult(requestCode, answer?.resultCode ?? Result.Canceled, answer?.data);
                    return;
                }
                var attribute = type.GetCustomAttribute<ActivityAttribute>();
                var previous = Top;
                if (previous != null && previous.GetType() == type && (attribute?.LaunchMode == Android.Content.PM.LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop)))
                {
                    previous.PerformPause();
                    previous.PerformNewIntent(intent);
                    previous.PerformResume();
                    return;
                }
                previous?.PerformPause();
                var activity = (Activity)Activator.CreateInstance(type);
                activity.Caller = caller;
                activity.RequestCode = requestCode;
                stack.Add(activity);
                activity.PerformCreate(intent);
                activity.PerformStart();
                activity.PerformResume();
                if (previous != null)
                {
                    previous.PerformStop();
                    if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    {
                        stack.Remove(previous);
                        previous.PerformDestroy();
                    }
                }
            });
        }

        public void FinishActivity(Activity activity) => Looper.MainLooper.Post(() =>
        {
            if (!stack.Contains(activity))
                return;
            var wasTop = activity == Top;
            if (wasTop)
                activity.PerformPause();
            stack.Remove(activity);
            if (wasTop && Top != null)
            {
                if (activity.RequestCode >= 0 && activity.Caller == Top)
                    Top.PerformActivityResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
                Top.PerformStart();
                Top.PerformResume();
            }
            if (wasTop)
                activity.PerformStop();
            activity.PerformDestroy();
            if (stack.Count == 0)
                ActivityThread.Print("(the app has no activity left)");
        });

        public bool BindService(Context from, Intent service, IServiceConnection connection)
        {
            var type = ServiceType(service);
            if (type == null)
            {
                ActivityThread.Print($"intent: {service}");
                return false;
            }
            Looper.MainLooper.Post(() =>
            {
                var instance = CreateService(type);
                if (!binders.TryGetValue(instance, out var binder))
                    binders[instance] = binder = instance.OnBind(service);
                connections[connection] = (instance, service);
                connection.OnServiceConnected(new ComponentName(from, type), binder);
            });
            return true;
        }

        public void UnbindService(Context from, IServiceConnection connection) => Looper.MainLooper.Post(() =>
        {
            if (!connections.Remove(connection, out var bound))
                return;
            if (connections.Values.Any(x => x.service == bound.service))
                return;
            bound.service.OnUnbind(bound.intent);
            binders.Remove(bound.service);
            services.Remove(bound.service.GetType());
            bound.service.OnDestroy();
        });

        /// <summary>
        /// Each matching receiver is created and run at once on the calling thread, before
        /// SendBroadcast returns, whereas Android's SendBroadcast is asynchronous and runs
        /// receivers later on the main thread.
        /// </summary>
        public bool SendBroadcast(Context from, Intent intent)
        {
            var receivers = types.Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && t.GetCustomAttribute<BroadcastReceiverAttribute>() != null
                && (intent.ComponentType == t || (intent.ComponentType == null && Matches(t, intent)))).ToArray();
            foreach (var type in receivers)
                ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(ActivityThread.Application, intent);
            return receivers.Length > 0;
        }

        private Type ServiceType(Intent intent) => intent.ComponentType != null && typeof(Service).IsAssignableFrom(intent.ComponentType)
            ? intent.ComponentType
            : types.FirstOrDefault(t => typeof(Service).IsAssignableFrom(t) && (Matches(t, intent) || (intent.Component != null && t.GetCustomAttribute<ServiceAttribute>()?.Name == intent.Component.ClassName)));

        private Service CreateService(Type type)
        {
            if (!services.TryGetValue(type, out var service))
            {
                services[type] = service = (Service)Activator.CreateInstance(type);
                service.OnCreate();
            }
            return service;
        }

        /// <summary>Whether one of the component's intent filters takes the implicit intent.</summary>
        private static bool Matches(Type component, Intent intent) => intent.Action != null && component.GetCustomAttributes<IntentFilterAttribute>().Any(f =>
            f.Actions.Contains(intent.Action)
            && (f.DataScheme == null || f.DataScheme == intent.Data?.Scheme)
            && (f.DataHost == null || f.DataHost == intent.Data?.Host));
    }
}
