// Stands in for Android.Bluetooth and Android.Bluetooth.LE of Mono.Android: a Bluetooth radio that is on,
// with LE scan, LE advertising and GATT client connections. No peripheral is in range until a run gives
// one (the runner's line `ble <file>`). A peripheral is plain: its advert and its GATT values, kept in
// its file and saved back to it at each write:
//   { "address": "C0:00:00:00:00:01", "advert": "<scan record hex>",
//     "services": { "<service uuid>": { "<characteristic uuid>": "<value hex>" } },
//     "reads": { "<characteristic uuid>": ["<value hex>", ...] } }
// A read of a characteristic takes the next value of its "reads" list (the replies the run needs from the
// device, in order); once the list is used up, reads give the value held in "services", which a write
// replaces. A peripheral in range advertises every second while a scan runs; what the phone advertises
// goes nowhere.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Runtime;
using Java.Util;

namespace Android.Bluetooth
{
    public class BluetoothManager : Java.Lang.Object
    {
        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
    }

    public enum GattStatus
    {
        Success = 0,
        Failure = 257,
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3,
    }

    public enum BluetoothTransports
    {
        Auto = 0,
        Le = 2,
    }

    public enum GattWriteType
    {
        NoResponse = 1,
        Default = 2,
        Signed = 4,
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";
        public const string ExtraPreviousState = "android.bluetooth.adapter.extra.PREVIOUS_STATE";

        private readonly Dictionary<string, Peripheral> peripherals = new Dictionary<string, Peripheral>(StringComparer.OrdinalIgnoreCase);

        private BluetoothAdapter() { }

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        public bool IsEnabled { get; private set; } = true;
        public BluetoothLeScanner BluetoothLeScanner { get; } = new BluetoothLeScanner();
        public BluetoothLeAdvertiser BluetoothLeAdvertiser { get; } = new BluetoothLeAdvertiser();

        public bool Enable()
        {
            if (!IsEnabled)
            {
                IsEnabled = true;
                Android.App.Application.Context?.SendBroadcast(new Intent(ActionStateChanged).PutExtra(ExtraState, (int)State.On).PutExtra(ExtraPreviousState, (int)State.Off));
            }
            return true;
        }

        /// <summary>
        /// Any string is accepted and upper-cased here, and a device is returned even when no
        /// peripheral has that address. Android throws for anything that is not an upper-case MAC
        /// address.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(address.ToUpperInvariant(), Peripheral(address)?.Name);

        internal Peripheral Peripheral(string address)
        {
            lock (peripherals)
                return peripherals.TryGetValue(address, out var peripheral) ? peripheral : null;
        }

        internal Peripheral[] Peripherals
        {
            get { lock (peripherals) return peripherals.Values.ToArray(); }
        }

        /// <summary>A peripheral comes in range: a running scan reports its advert.</summary>
        internal void Discover(Peripheral peripheral)
        {
            lock (peripherals)
                peripherals[peripheral.Address] = peripheral;
            BluetoothLeScanner.Report(peripheral);
        }
    }

    public enum State
    {
        Off = 10,
        On = 12,
    }

    public class BluetoothDevice : Java.Lang.Object, Android.OS.IParcelable
    {
        internal BluetoothDevice(string address, string name)
        {
            Address = address;
            Name = name;
        }

        public string Address { get; internal set; }
        public string Name { get; internal set; }

        /// <summary>
        /// The context, autoConnect and transport are ignored. The peripheral is looked up once,
        /// and with none the callback gets Failure and Disconnected at once, where Android's
        /// autoConnect would wait for the device to come in range.
        /// </summary>
        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, [GeneratedEnum] BluetoothTransports transport)
        {
            var gatt = new BluetoothGatt(this, callback);
            gatt.Connect();
            return gatt;
        }
    }

    /// <summary>A GATT client connection; its callbacks come on another thread, as Android's binder threads do.</summary>
    public class BluetoothGatt : Java.Lang.Object
    {
        private readonly BluetoothGattCallback callback;
        private Peripheral peripheral;
        private bool discovered;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            this.callback = callback;
        }

        public BluetoothDevice Device { get; }

        public bool Connect()
        {
            peripheral = BluetoothAdapter.DefaultAdapter.Peripheral(Device.Address);
            var found = peripheral != null;
            Later(() => callback.OnConnectionStateChange(this, found ? GattStatus.Success : GattStatus.Failure, found ? ProfileState.Connected : ProfileState.Disconnected));
            return true;
        }

        public void Disconnect()
        {
            if (peripheral == null)
                return;
            peripheral = null;
            discovered = false;
            Later(() => callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected));
        }

        public void Close() { peripheral = null; }

        public bool DiscoverServices()
        {
            if (peripheral == null)
                return false;
            discovered = true;
            Later(() => callback.OnServicesDiscovered(this, GattStatus.Success));
            return true;
        }

        public BluetoothGattService GetService(UUID uuid)
        {
            var current = peripheral;
            // Each call returns a new object, as GetCharacteristic does. Android hands back the
            // same service and characteristic objects, so here a value set on one characteristic
            // object is not seen through another.
            return discovered && current != null && current.HasService(uuid.ToString()) ? new BluetoothGattService(uuid, current) : null;
        }

        /// <summary>
        /// No request is refused because another is still pending, unlike Android, which runs one
        /// GATT operation at a time and returns false meanwhile. Each callback runs on its own
        /// task, so callbacks can come in any order.
        /// </summary>
        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (peripheral == null)
                return false;
            Later(() =>
            {
                characteristic.SetValue(characteristic.Peripheral.Read(characteristic.Service.ToString(), characteristic.Uuid.ToString()));
                callback.OnCharacteristicRead(this, characteristic, GattStatus.Success);
            });
            return true;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (peripheral == null)
                return false;
            var value = characteristic.GetValue();
            Later(() =>
            {
                characteristic.Peripheral.Write(characteristic.Service.ToString(), characteristic.Uuid.ToString(), value);
                callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success);
            });
            return true;
        }

        private static void Later(Action action) => Task.Run(action);
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status) { }
    }

    public class BluetoothGattService : Java.Lang.Object
    {
        private readonly Peripheral peripheral;

        internal BluetoothGattService(UUID uuid, Peripheral peripheral)
        {
            Uuid = uuid;
            this.peripheral = peripheral;
        }

        public UUID Uuid { get; }

        public BluetoothGattCharacteristic GetCharacteristic(UUID uuid) =>
            peripheral.HasCharacteristic(Uuid.ToString(), uuid.ToString()) ? new BluetoothGattCharacteristic(uuid, Uuid, peripheral) : null;
    }

    public class BluetoothGattCharacteristic : Java.Lang.Object
    {
        private byte[] value;

        internal BluetoothGattCharacteristic(UUID uuid, UUID service, Peripheral peripheral)
        {
            Uuid = uuid;
            Service = service;
            Peripheral = peripheral;
        }

        public UUID Uuid { get; }
        public GattWriteType WriteType { get; set; } = GattWriteType.Default;
        internal UUID Service { get; }
        internal Peripheral Peripheral { get; }

        public byte[] GetValue() => value;
        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }
    }

    /// <summary>A peripheral of the run: its advert and its GATT values, in its file.</summary>
    internal sealed class Peripheral
    {
        private readonly string file;
        private readonly JsonObject json;

        private Peripheral(string file, JsonObject json)
        {
            this.file = file;
            this.json = json;
            Address = ((string)json["address"] ?? throw new FormatException("The peripheral has no address.")).ToUpperInvariant();
            Advert = Convert.FromHexString((string)json["advert"] ?? "");
            Name = new ScanRecord(Advert).DeviceName;
        }

        public string Address { get; }
        public string Name { get; }
        public byte[] Advert { get; }

        public static Peripheral Load(string file) => new Peripheral(Path.GetFullPath(file), JsonNode.Parse(File.ReadAllText(file)).AsObject());

        private JsonObject Services => json["services"] as JsonObject ?? new JsonObject();

        private JsonObject Service(string uuid) => Services.FirstOrDefault(x => string.Equals(x.Key, uuid, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;

        private string Key(JsonObject service, string uuid) => service.Select(x => x.Key).FirstOrDefault(x => string.Equals(x, uuid, StringComparison.OrdinalIgnoreCase));

        public bool HasService(string uuid)
        {
            lock (json) return Service(uuid) != null;
        }

        public bool HasCharacteristic(string service, string uuid)
        {
            lock (json) return Service(service) is JsonObject s && Key(s, uuid) != null;
        }

        public byte[] Read(string service, string uuid)
        {
            lock (json)
            {
                var reads = (json["reads"] as JsonObject)?.FirstOrDefault(x => string.Equals(x.Key, uuid, StringComparison.OrdinalIgnoreCase)).Value as JsonArray;
                if (reads != null && reads.Count > 0)
                {
                    var next = (string)reads[0];
                    reads.RemoveAt(0);
                    return Convert.FromHexString(next ?? "");
                }
                return Convert.FromHexString((string)Service(service)[Key(Service(service), uuid)] ?? "");
            }
        }

        public void Write(string service, string uuid, byte[] value)
        {
            lock (json)
            {
                var s = Service(service);
                s[Key(s, uuid)] = Convert.ToHexString(value ?? new byte[0]);
                File.WriteAllText(file, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }
}

namespace Android.Bluetooth.LE
{
    /// <summary>The advertising data of a scan result, as the AD structures Android parses it into.</summary>
    public class ScanRecord : Java.Lang.Object
    {
        private readonly byte[] bytes;
        internal ScanRecord(byte[] bytes) { this.bytes = bytes; }
        public byte[] GetBytes() => bytes;

        public string DeviceName => Structures().Where(x => x.type == 0x09 || x.type == 0x08).Select(x => Encoding.UTF8.GetString(x.data)).FirstOrDefault();

        public byte[] GetManufacturerSpecificData(int manufacturerId) =>
            Structures().Where(x => x.type == 0xFF && x.data.Length >= 2 && (x.data[0] | x.data[1] << 8) == manufacturerId).Select(x => x.data[2..]).FirstOrDefault();

        private IEnumerable<(int type, byte[] data)> Structures()
        {
            for (var i = 0; i + 1 < bytes.Length && bytes[i] > 0 && i + 1 + bytes[i] <= bytes.Length; i += 1 + bytes[i])
                yield return (bytes[i + 1], bytes[(i + 2)..(i + 1 + bytes[i])]);
        }
    }

    public class ScanResult : Java.Lang.Object, Android.OS.IParcelable
    {
        public BluetoothDevice Device { get; internal set; }
        /// <summary>
        /// Every result has a fixed RSSI of -60, where Android reports the measured signal
        /// strength.
        /// </summary>
        public int Rssi { get; internal set; }
        public ScanRecord ScanRecord { get; internal set; }
    }

    public enum ScanMode
    {
        LowPower = 0,
        Balanced = 1,
        LowLatency = 2,
    }

    public enum ScanCallbackType
    {
        AllMatches = 1,
    }

    public enum ScanFailure
    {
        AlreadyStarted = 1,
        InternalError = 3,
        FeatureUnsupported = 4,
    }

    public class ScanFilter : Java.Lang.Object { }

    public class ScanSettings : Java.Lang.Object
    {
        public ScanMode ScanMode { get; private set; }

        public class Builder : Java.Lang.Object
        {
            private readonly ScanSettings settings = new ScanSettings();
            public Builder SetScanMode([GeneratedEnum] ScanMode scanMode) { settings.ScanMode = scanMode; return this; }
            public ScanSettings Build() => settings;
        }
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result) { }
        public virtual void OnScanFailed([GeneratedEnum] ScanFailure errorCode) { }
    }

    /// <summary>Reports adverts to the running scans: at once, then every second while a scan runs.</summary>
    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        private const int AdvertisingIntervalMs = 1000;
        private readonly List<ScanCallback> callbacks = new List<ScanCallback>();
        private readonly System.Threading.Timer timer;

        internal BluetoothLeScanner()
        {
            timer = new System.Threading.Timer(_ =>
            {
                foreach (var peripheral in BluetoothAdapter.DefaultAdapter.Peripherals)
                    Report(peripheral);
            });
        }

        /// <summary>
        /// Filters and settings are ignored here: every peripheral is reported to every scan at the
        /// same one-second interval. A callback that is already scanning is added again instead of
        /// getting OnScanFailed with AlreadyStarted, as on Android.
        /// </summary>
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            lock (callbacks)
            {
                callbacks.Add(callback);
                if (callbacks.Count == 1)
                    timer.Change(AdvertisingIntervalMs, AdvertisingIntervalMs);
            }
            foreach (var peripheral in BluetoothAdapter.DefaultAdapter.Peripherals)
                Report(peripheral, callback);
        }

        public void StopScan(ScanCallback callback)
        {
            lock (callbacks)
                if (callbacks.Remove(callback) && callbacks.Count == 0)
                    timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        internal void Report(Peripheral peripheral)
        {
            ScanCallback[] current;
            lock (callbacks)
                current = callbacks.ToArray();
            foreach (var callback in current)
                Report(peripheral, callback);
        }

        private static void Report(Peripheral peripheral, ScanCallback callback) => Task.Run(() => callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult
        {
            Device = BluetoothAdapter.DefaultAdapter.GetRemoteDevice(peripheral.Address),
            Rssi = -60,
            ScanRecord = new ScanRecord(peripheral.Advert),
        }));
    }

    public enum AdvertiseMode
    {
        LowPower = 0,
        Balanced = 1,
        LowLatency = 2,
    }

    public enum AdvertiseTx
    {
        PowerHigh = 3,
    }

    public enum AdvertiseFailure
    {
        DataTooLarge = 1,
        AlreadyStarted = 3,
        InternalError = 4,
        FeatureUnsupported = 5,
    }

    public class AdvertiseSettings : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly AdvertiseSettings settings = new AdvertiseSettings();
            /// <summary>
            /// The mode, the power and connectable are not kept, so Build gives the same empty
            /// settings whatever was set.
            /// </summary>
            public Builder SetAdvertiseMode([GeneratedEnum] AdvertiseMode advertiseMode) => this;
            public Builder SetTxPowerLevel([GeneratedEnum] AdvertiseTx txPowerLevel) => this;
            public Builder SetConnectable(bool connectable) => this;
            public AdvertiseSettings Build() => settings;
        }
    }

    public class AdvertiseData : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private int size = 3;
            public Builder AddManufacturerData(int manufacturerId, byte[] manufacturerSpecificData) { size += 4 + (manufacturerSpecificData?.Length ?? 0); return this; }
            /// <summary>
            /// The device name adds nothing to the size here. Android counts its bytes plus two
            /// toward the 31-byte limit, so an advert can pass here that Android refuses as too
            /// large.
            /// </summary>
            public Builder SetIncludeDeviceName(bool includeDeviceName) => this;
            public AdvertiseData Build() => new AdvertiseData { Size = size };
        }

        internal int Size { get; private set; }
    }

    public abstract class AdvertiseCallback : Java.Lang.Object
    {
        public virtual void OnStartSuccess(AdvertiseSettings settingsInEffect) { }
        public virtual void OnStartFailure([GeneratedEnum] AdvertiseFailure errorCode) { }
    }

    /// <summary>Advertises into the air: nothing in range listens. Legacy adverts hold 31 bytes.</summary>
    public sealed class BluetoothLeAdvertiser : Java.Lang.Object
    {
        internal BluetoothLeAdvertiser() { }

        public void StartAdvertising(AdvertiseSettings settings, AdvertiseData advertiseData, AdvertiseCallback callback) => Task.Run(() =>
        {
            if (advertiseData.Size > 31)
                callback.OnStartFailure(AdvertiseFailure.DataTooLarge);
            else
                callback.OnStartSuccess(settings);
        });

        /// <summary>
        /// Does nothing here; no callback is tracked or released.
        /// </summary>
        public void StopAdvertising(AdvertiseCallback callback) { }
    }
}
