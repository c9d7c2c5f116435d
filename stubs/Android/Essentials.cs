// Stands in for Xamarin.Essentials, whose served package throws on this platform: secure storage and
// preferences are JSON files under the data folder, the network is always reachable, the device is this
// stand-in's, and the main thread is the main Looper's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.OS;

namespace Xamarin.Essentials
{
    /// <summary>A string map kept in one JSON file under the data folder.</summary>
    internal sealed class JsonFileStore
    {
        private readonly string fileName;
        private readonly object gate = new object();

        public JsonFileStore(string fileName) { this.fileName = fileName; }

        private string FilePath => Path.Combine(ActivityThread.DataDir, fileName);

        private Dictionary<string, string> Read() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();

        private void Write(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(ActivityThread.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }

        public string Get(string key) { lock (gate) return Read().TryGetValue(key, out var value) ? value : null; }
        public bool Contains(string key) { lock (gate) return Read().ContainsKey(key); }

        public void Set(string key, string value)
        {
            lock (gate)
            {
                var values = Read();
                values[key] = value;
                Write(values);
            }
        }

        public bool Remove(string key)
        {
            lock (gate)
            {
                var values = Read();
                var removed = values.Remove(key);
                if (removed) Write(values);
                return removed;
            }
        }

        public void Clear() { lock (gate) Write(new Dictionary<string, string>()); }
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values are stored as plain text in a JSON file, where Xamarin.Essentials encrypts them
        /// with a key held in the Android Keystore.
        /// </summary>
        private static readonly JsonFileStore store = new JsonFileStore("secure_storage.json");

        public static Task<string> GetAsync(string key) => Task.FromResult(store.Get(key));
        public static Task SetAsync(string key, string value)
        {
            store.Set(key, value ?? throw new ArgumentNullException(nameof(value)));
            return Task.CompletedTask;
        }
        public static bool Remove(string key) => store.Remove(key);
        public static void RemoveAll() => store.Clear();
    }

    public static class Preferences
    {
        private static readonly JsonFileStore store = new JsonFileStore("preferences.json");

        private static T Get<T>(string key, T defaultValue, Func<string, T> parse) { var v = store.Get(key); return v == null ? defaultValue : parse(v); }
        private static void Set(string key, IFormattable value) => store.Set(key, value.ToString(null, CultureInfo.InvariantCulture));

        public static bool ContainsKey(string key) => store.Contains(key);
        public static void Remove(string key) => store.Remove(key);
        public static void Clear() => store.Clear();

        public static string Get(string key, string defaultValue) => store.Get(key) ?? defaultValue;
        public static bool Get(string key, bool defaultValue) => Get(key, defaultValue, bool.Parse);
        public static int Get(string key, int defaultValue) => Get(key, defaultValue, v => int.Parse(v, CultureInfo.InvariantCulture));
        public static long Get(string key, long defaultValue) => Get(key, defaultValue, v => long.Parse(v, CultureInfo.InvariantCulture));
        public static double Get(string key, double defaultValue) => Get(key, defaultValue, v => double.Parse(v, CultureInfo.InvariantCulture));
        public static float Get(string key, float defaultValue) => Get(key, defaultValue, v => float.Parse(v, CultureInfo.InvariantCulture));
        public static DateTime Get(string key, DateTime defaultValue) => Get(key, defaultValue, v => DateTime.FromBinary(long.Parse(v, CultureInfo.InvariantCulture)));

        public static void Set(string key, string value)
        {
            if (value == null) store.Remove(key);
            else store.Set(key, value);
        }
        public static void Set(string key, bool value) => store.Set(key, value.ToString());
        public static void Set(string key, int value) => Set(key, (IFormattable)value);
        public static void Set(string key, long value) => Set(key, (IFormattable)value);
        public static void Set(string key, double value) => Set(key, (IFormattable)value);
        public static void Set(string key, float value) => Set(key, (IFormattable)value);
        public static void Set(string key, DateTime value) => Set(key, (IFormattable)value.ToBinary());
    }

    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        Internet = 4,
    }

    public enum ConnectionProfile
    {
        Unknown = 0,
        Bluetooth = 1,
        WiFi = 4,
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            NetworkAccess = access;
            ConnectionProfiles = connectionProfiles;
        }

        public NetworkAccess NetworkAccess { get; }
        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }

    /// <summary>This machine is on the network; no change is reported.</summary>
    public static class Connectivity
    {
        /// <summary>
        /// This is a fixed answer of Internet access over Wi-Fi, whatever this machine's real link
        /// is, where Xamarin.Essentials asks Android's ConnectivityManager.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
        public static IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.WiFi };
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged { add { } remove { } }
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        private readonly string name;
        private DevicePlatform(string name) { this.name = name; }
        /// <summary>
        /// Only Android and iOS are defined here; Xamarin.Essentials defines further platforms such
        /// as UWP.
        /// </summary>
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public bool Equals(DevicePlatform other) => name == other.name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name ?? "Unknown";
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
        public static string VersionString => Build.VERSION.Release;
        public static Version Version => new Version(VersionString + ".0");
        public static string Manufacturer => Build.Manufacturer;
        public static string Model => Build.Model;
        public static string Name => Build.Device;
    }

    public static class MainThread
    {
        public static bool IsMainThread => Looper.MainLooper?.IsCurrentThread ?? true;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else
                Looper.MainLooper.Post(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            var done = new TaskCompletionSource<object>();
            BeginInvokeOnMainThread(() =>
            {
                try { action(); done.SetResult(null); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task;
        }
    }
}
