/*
 * Does the phone side of the BLE work for bound clients. Initialize takes the adapter and
 * registers StateReceiver. After that, EnableLeScan and DisableLeScan share one scan callback
 * counted by scanRequests, and SendAdvertise and SendAwake put manufacturer data on air one advert
 * at a time. Connect opens GATT connections keyed by upper-case hardware address. GATT callbacks
 * arrive through GattCallback, update the gatts, connected and readOffsets maps under lock(gatts),
 * and are re-sent as intents whose actions MakeIntentFilter lists. Scan adverts are parsed by
 * ParseScanResult, filtered by the current scan mode and raised as ScanResultReceived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Android.Util;
using GarlaVia.Mobile;

namespace GarlaVia.Android
{
    /// <summary>
    /// The bound Android service that does the BLE work behind BluetoothServiceBinder: LE scan, LE
    /// advertising (awake) and GATT connections. GATT events go out as broadcasts, with the extras of
    /// BluetoothParameters, to BluetoothServiceReceiver; scan results go out as ScanResultReceived.
    /// </summary>
    /// <remarks>
    /// Devices advertise manufacturer data of company 0x0561 (the "0c ff 61 05" header of the adverts
    /// BleDeviceEncoder builds): 6 bytes of address, a kind byte (0x01 repeater, 0x02 command,
    /// 0x04 awake), the firmware version, the device flags, the length of the tag and the tag in ASCII,
    /// then the device data. Manufacturer data of that company that is shorter is noise.
    /// The awake is the 9-byte payload that BleDeviceEncoder.IsValidAwake accepts: the last four bytes of
    /// the address (or FF FF FF and the broadcast id), the duration in seconds, an empty signature.
    /// </remarks>
    [Service]
    public class BluetoothService : Service
    {
        /// <summary>
        /// Intent actions of the broadcasts. MakeIntentFilter adds each of the seven, so a receiver
        /// registered with that filter gets all of them.
        /// </summary>
        public const string ActionGattConnected = "com.zentavik.ble.ACTION_GATT_CONNECTED";
        public const string ActionGattDisconnected = "com.zentavik.ble.ACTION_GATT_DISCONNECTED";
        public const string ActionGattServicesDiscovered = "com.zentavik.ble.ACTION_GATT_SERVICES_DISCOVERED";
        public const string ActionGattDataAvailable = "com.zentavik.ble.ACTION_DATA_AVAILABLE";
        public const string ActionGattDataWritten = "com.zentavik.ble.ACTION_DATA_WRITTEN";
        /// <summary>
        /// These two are sent by StateReceiver rather than by Broadcast, so their intents carry no
        /// status, address or other extras.
        /// </summary>
        public const string ActionGattBluetoothEnabled = "com.zentavik.ble.ACTION_BLUETOOTH_ENABLED";
        public const string ActionGattBluetoothDisabled = "com.zentavik.ble.ACTION_BLUETOOTH_DISABLED";

        private const string Tag = "GarlaVia";
        /// <summary>
        /// Company id under which SendAdvertise adds its payload and ParseScanResult looks up
        /// manufacturer data.
        /// </summary>
        private const int ManufacturerId = 0x0561;
        /// <summary>
        /// Bit masks tested separately against the kind byte, so one advert can set more than one
        /// of them.
        /// </summary>
        private const byte KindRepeater = 0x01;
        private const byte KindCommand = 0x02;
        private const byte KindAwake = 0x04;

        /// <summary>
        /// Open GATT handles by upper-case hardware address. Connect adds an entry before the link
        /// is up, and a Disconnected event removes it. This map, connected and readOffsets are all
        /// guarded by lock(gatts).
        /// </summary>
        private readonly Dictionary<string, BluetoothGatt> gatts = new Dictionary<string, BluetoothGatt>();
        /// <summary>
        /// Addresses whose link reported Connected with Success. Reads, writes and Disconnect
        /// require an entry here, not just a handle in gatts.
        /// </summary>
        private readonly HashSet<string> connected = new HashSet<string>();
        /// <summary>The offset of the pending read of each device: the read answers the value from there.</summary>
        private readonly Dictionary<string, ushort> readOffsets = new Dictionary<string, ushort>();
        /// <summary>
        /// Binary semaphore (count 1, max 1) that makes a second SendAdvertise wait until the
        /// previous advert has stopped or failed.
        /// </summary>
        private readonly SemaphoreSlim advertising = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Created in the constructor and registered by a successful Initialize. OnDestroy
        /// unregisters it only while adapter is set, which mirrors that registration.
        /// </summary>
        private readonly StateReceiver stateReceiver;
        /// <summary>
        /// Non-null only after a successful Initialize. Scan, advertise and GATT calls return false
        /// while it is null.
        /// </summary>
        private BluetoothAdapter adapter;
        private LeScanCallback scanCallback;
        /// <summary>
        /// Read without the lock by OnScanResult on the scan thread. Disabled drops every result.
        /// </summary>
        private BluetoothServiceLeScanMode scanMode = BluetoothServiceLeScanMode.Disabled;
        /// <summary>
        /// Counts EnableLeScan calls. DisableLeScan compares it before and after its delay to
        /// notice a newer enable.
        /// </summary>
        private int scanRequests;
        private readonly object scanLock = new object();

        public BluetoothService()
        {
            stateReceiver = new StateReceiver(this);
        }

        public static IntentFilter MakeIntentFilter()
        {
            var filter = new IntentFilter();
            filter.AddAction(ActionGattConnected);
            filter.AddAction(ActionGattDisconnected);
            filter.AddAction(ActionGattServicesDiscovered);
            filter.AddAction(ActionGattDataAvailable);
            filter.AddAction(ActionGattDataWritten);
            filter.AddAction(ActionGattBluetoothEnabled);
            filter.AddAction(ActionGattBluetoothDisabled);
            return filter;
        }

        public event EventHandler<ScanResultEventArgs> ScanResultReceived;

        public bool IsInitialized => adapter != null;

        /// <summary>
        /// Falls back to the system adapter, so the answer is available even before Initialize.
        /// </summary>
        public bool IsBluetoothEnabled => (adapter ?? Manager?.Adapter)?.IsEnabled == true;

        /// <summary>
        /// Inside this class the name BluetoothService resolves to the inherited Context constant
        /// for the system service, so this asks Android for its BluetoothManager. Callers
        /// null-propagate in case it is absent.
        /// </summary>
        private BluetoothManager Manager => (BluetoothManager)GetSystemService(BluetoothService);

        public override IBinder OnBind(Intent intent)
        {
            // Each bind gets a new binder that wraps this same service instance.
            return new BluetoothServiceBinder(this);
        }

        public override void OnDestroy()
        {
            // Stops a running scan, then closes every GATT handle and forgets all connection and
            // read state under the lock.
            if (scanCallback != null)
                adapter?.BluetoothLeScanner?.StopScan(scanCallback);
            lock (gatts)
            {
                foreach (var gatt in gatts.Values)
                    gatt.Close();
                gatts.Clear();
                connected.Clear();
            }
            if (adapter != null)
                UnregisterReceiver(stateReceiver);
            adapter = null;
            base.OnDestroy();
        }

        public bool Initialize()
        {
            // Idempotent: a second call keeps the first adapter and does not register the receiver
            // twice.
            if (adapter != null)
                return true;
            adapter = Manager?.Adapter;
            if (adapter == null)
            {
                Log.Error(Tag, "Initialize(): no Bluetooth adapter");
                return false;
            }
            // Adapter on/off changes reach StateReceiver, which re-sends them as the enabled or
            // disabled actions.
            RegisterReceiver(stateReceiver, new IntentFilter(BluetoothAdapter.ActionStateChanged));
            return true;
        }

        public bool EnableBluetooth()
        {
            var current = adapter ?? Manager?.Adapter;
            // Enable() is asked only when the adapter is off. Its result reports that the request
            // started; the adapter may turn on later.
            return current != null && (current.IsEnabled || current.Enable());
        }

        public bool EnableLeScan(BluetoothServiceLeScanMode mode)
        {
            // Disabled is refused here; stopping goes through DisableLeScan.
            if (adapter == null || mode == BluetoothServiceLeScanMode.Disabled)
                return false;
            lock (scanLock)
            {
                // Every accepted call counts, even while the scan already runs, so a pending
                // DisableLeScan sees the change and leaves the scan on.
                Interlocked.Increment(ref scanRequests);
                // A later call changes the filter of a running scan without restarting it.
                scanMode = mode;
                // One callback serves every request; only the first enable starts the platform
                // scan.
                if (scanCallback != null)
                    return true;
                var scanner = adapter.BluetoothLeScanner;
                if (scanner == null)
                    return false;
                scanCallback = new LeScanCallback(this);
                // No scan filters: every advert is delivered, and ParseScanResult together with
                // scanMode does the filtering.
                scanner.StartScan(null, new ScanSettings.Builder().SetScanMode(ScanMode.LowLatency).Build(), scanCallback);
            }
            Log.Debug(Tag, "{0}: EnableLeScan({1})", this, mode);
            return true;
        }

        /// <summary>The scan stops after the delay, unless it was enabled again meanwhile.</summary>
        public async Task<bool> DisableLeScan(int delayMs)
        {
            // Snapshot before the delay. For example, with requests = 3, an EnableLeScan during
            // the delay makes scanRequests 4, so this call returns false and the scan stays on.
            var requests = scanRequests;
            await Task.Delay(delayMs);
            // Under the lock an EnableLeScan either came before (and keeps the scan) or comes after (and starts it again).
            lock (scanLock)
            {
                var callback = scanCallback;
                if (callback == null || requests != scanRequests)
                    return false;
                scanCallback = null;
                scanMode = BluetoothServiceLeScanMode.Disabled;
                // scanCallback is cleared so the next EnableLeScan starts a fresh scan with a new
                // callback.
                adapter?.BluetoothLeScanner?.StopScan(callback);
            }
            Log.Debug(Tag, "{0}: DisableLeScan()", this);
            return true;
        }

        /// <summary>Advertises the payload as manufacturer data for ms milliseconds; one advert at a time.</summary>
        public async Task<bool> SendAdvertise(byte[] payload, int ms)
        {
            // Without an adapter or advertiser it returns false at once, without queueing on the
            // semaphore.
            var advertiser = adapter?.BluetoothLeAdvertiser;
            if (advertiser == null)
                return false;
            await advertising.WaitAsync();
            try
            {
                // A new callback per advert, because StopAdvertising identifies the advert to stop
                // by its callback.
                var callback = new AdvertiseResultCallback();
                var settings = new AdvertiseSettings.Builder()
                    .SetAdvertiseMode(AdvertiseMode.LowLatency)
                    .SetTxPowerLevel(AdvertiseTx.PowerHigh)
                    .SetConnectable(false)
                    .Build();
                var data = new AdvertiseData.Builder()
                    .SetIncludeDeviceName(false)
                    .AddManufacturerData(ManufacturerId, payload)
                    .Build();
                advertiser.StartAdvertising(settings, data, callback);
                // Waits for OnStartSuccess or OnStartFailure. On failure it returns false without
                // calling StopAdvertising, and finally still releases the semaphore.
                if (!await callback.Started.Task)
                    return false;
                // The advert stays on air for ms milliseconds while the semaphore is held, so
                // queued adverts wait this long too.
                await Task.Delay(ms);
                advertiser.StopAdvertising(callback);
                return true;
            }
            finally
            {
                // Released on every path, including exceptions and a failed start.
                advertising.Release();
            }
        }

        public Task SendAwake(string deviceAddress, byte? broadcastId, byte duration, int intervalMs, int timeoutMs, CancellationToken cancellationToken)
        {
            // Zero-filled: bytes 0 to 3 hold the target, byte 4 the duration, and bytes 5 to 8
            // stay zero.
            var payload = new byte[9];
            if (deviceAddress != null)
            {
                var address = BitUtils.DecodeHexString(deviceAddress, ":");
                // Keeps the last four address bytes; for example, "AA:BB:CC:DD:EE:FF" gives CC DD
                // EE FF.
                Array.Copy(address, address.Length - 4, payload, 0, 4);
            }
            else
            {
                payload[0] = payload[1] = payload[2] = 0xFF;
                // A broadcast with no id puts 0 in the id byte.
                payload[3] = broadcastId ?? 0;
            }
            payload[4] = duration;
            // The duration in seconds is passed to Start in milliseconds; duration 30 gives 30000.
            return new BluetoothAdvertiser(this, payload, intervalMs, timeoutMs).Start(duration * 1000, cancellationToken);
        }

        public bool Connect(ScanDevice scanDevice)
        {
            if (adapter == null)
                return false;
            // Upper case matches the form the GATT callbacks use as key, so later events find this
            // entry.
            var hwAddress = scanDevice.HwAddress.ToUpperInvariant();
            // autoConnect false over LE. The outcome arrives later in OnConnectionStateChange, so
            // true here only means the attempt started.
            var gatt = adapter.GetRemoteDevice(hwAddress).ConnectGatt(this, false, new GattCallback(this), BluetoothTransports.Le);
            if (gatt == null)
                return false;
            lock (gatts)
                gatts[hwAddress] = gatt;
            return true;
        }

        /// <summary>
        /// hwAddress must already be in the upper-case form the maps use; it is not normalised
        /// here.
        /// </summary>
        public bool Disconnect(string hwAddress)
        {
            BluetoothGatt gatt;
            lock (gatts)
            {
                // Only links that are up can be disconnected; a pending attempt is not cancelled
                // here.
                if (!gatts.TryGetValue(hwAddress, out gatt) || !connected.Contains(hwAddress))
                    return false;
            }
            // Asynchronous: removal from the maps, Close and the disconnected broadcast happen in
            // OnConnectionStateChange.
            gatt.Disconnect();
            return true;
        }

        public bool IsConnected(string hwAddress)
        {
            lock (gatts)
                return connected.Contains(hwAddress);
        }

        public bool ReadCharacteristic(string hwAddress, Guid serviceGuid, Guid characteristicGuid, ushort offset = 0)
        {
            var characteristic = GetCharacteristic(hwAddress, serviceGuid, characteristicGuid, out var gatt);
            if (characteristic == null)
                return false;
            // Stored before the read so OnCharacteristicRead can trim the value. A second read on
            // the same device before the answer overwrites the offset.
            lock (gatts)
                readOffsets[hwAddress] = offset;
            return gatt.ReadCharacteristic(characteristic);
        }

        /// <summary>A streamed write goes without response, as the packets of a stream do.</summary>
        public bool WriteCharacteristic(string hwAddress, Guid serviceGuid, Guid characteristicGuid, byte[] data, bool isStreamWrite = false)
        {
            var characteristic = GetCharacteristic(hwAddress, serviceGuid, characteristicGuid, out var gatt);
            if (characteristic == null)
                return false;
            // Set on every write, so a stream write does not leave NoResponse behind for the next
            // normal write on the same characteristic.
            characteristic.WriteType = isStreamWrite ? GattWriteType.NoResponse : GattWriteType.Default;
            characteristic.SetValue(data);
            // True only means the write was queued; its result comes back as
            // ActionGattDataWritten.
            return gatt.WriteCharacteristic(characteristic);
        }

        /// <summary>
        /// Returns null, after logging why, when the device is not connected or lacks the service
        /// or characteristic.
        /// </summary>
        private BluetoothGattCharacteristic GetCharacteristic(string hwAddress, Guid serviceGuid, Guid characteristicGuid, out BluetoothGatt gatt)
        {
            lock (gatts)
            {
                if (!gatts.TryGetValue(hwAddress, out gatt) || !connected.Contains(hwAddress))
                {
                    Log.Warn(Tag, "{0}: {1} is not connected", this, hwAddress);
                    return null;
                }
            }
            // The Guids are converted to Java UUIDs for the platform lookup, done outside the
            // lock.
            var characteristic = gatt.GetService(serviceGuid.ToUUID())?.GetCharacteristic(characteristicGuid.ToUUID());
            if (characteristic == null)
                Log.Warn(Tag, "{0}: {1} has no characteristic {2}/{3}", this, hwAddress, serviceGuid, characteristicGuid);
            return characteristic;
        }

        private void Broadcast(string action, GattStatus status, BluetoothDevice device, BluetoothGattCharacteristic characteristic = null, byte[] data = null)
        {
            // Every broadcast carries the status, the upper-case address and the name; the UUID
            // and data are added only when given.
            var intent = new Intent(action)
                .PutExtra(BluetoothParameters.Status, (int)status)
                .PutExtra(BluetoothParameters.DeviceAddress, device.Address.ToUpperInvariant())
                .PutExtra(BluetoothParameters.DeviceName, device.Name);
            if (characteristic != null)
                intent.PutExtra(BluetoothParameters.Uuid, characteristic.Uuid);
            if (data != null)
                intent.PutExtra(BluetoothParameters.Data, data);
            SendBroadcast(intent);
        }

        private void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            var hwAddress = gatt.Device.Address.ToUpperInvariant();
            Log.Debug(Tag, "{0}: OnConnectionStateChange({1}, {2}, {3})", this, hwAddress, status, newState);
            // Connected with a non-success status matches neither branch and is only logged.
            if (newState == ProfileState.Connected && status == GattStatus.Success)
            {
                lock (gatts)
                    connected.Add(hwAddress);
                Broadcast(ActionGattConnected, status, gatt.Device);
                // Discovery starts right after the connected broadcast; its result arrives as
                // ActionGattServicesDiscovered.
                gatt.DiscoverServices();
            }
            else if (newState == ProfileState.Disconnected)
            {
                bool wasConnected;
                lock (gatts)
                {
                    // The result of Remove tells whether the link had been up.
                    wasConnected = connected.Remove(hwAddress);
                    gatts.Remove(hwAddress);
                    readOffsets.Remove(hwAddress);
                }
                // The handle is closed and dropped, so a later Connect to this address opens a new
                // one.
                gatt.Close();
                // A connection that never came up fails the connect; one that was up is lost.
                if (wasConnected)
                    Broadcast(ActionGattDisconnected, status, gatt.Device);
                else
                    Broadcast(ActionGattConnected, status == GattStatus.Success ? GattStatus.Failure : status, gatt.Device);
            }
        }

        private void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            Broadcast(ActionGattServicesDiscovered, status, gatt.Device);
        }

        private void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            var hwAddress = gatt.Device.Address.ToUpperInvariant();
            ushort offset;
            lock (gatts)
            {
                // With no entry, for example a read not started by ReadCharacteristic, offset
                // stays 0 and the whole value is sent.
                readOffsets.TryGetValue(hwAddress, out offset);
                readOffsets.Remove(hwAddress);
            }
            // A null value becomes empty. Skip then yields an empty array for any offset, as it
            // does for an offset past the end.
            var value = characteristic.GetValue() ?? new byte[0];
            // For example, offset 4 on a 10-byte value broadcasts bytes 4 to 9.
            Broadcast(ActionGattDataAvailable, status, gatt.Device, characteristic, value.Skip(offset).ToArray());
        }

        private void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            Broadcast(ActionGattDataWritten, status, gatt.Device, characteristic);
        }

        private void OnScanResult(ScanResult result)
        {
            var device = ParseScanResult(result);
            if (device == null)
                return;
            // Read once so every test below uses the same mode, even if EnableLeScan changes it
            // meanwhile.
            var mode = scanMode;
            // A device that is none of repeater, command or noise, such as an awake-only advert,
            // passes whenever the mode is not Disabled.
            if (mode == BluetoothServiceLeScanMode.Disabled
                || (device.IsRepeater && !mode.HasFlag(BluetoothServiceLeScanMode.IncludeRepeater))
                || (device.IsCommand && !mode.HasFlag(BluetoothServiceLeScanMode.IncludeCommands))
                || (device.IsNoise && !mode.HasFlag(BluetoothServiceLeScanMode.IncludeNoise)))
                return;
            ScanResultReceived?.Invoke(this, new ScanResultEventArgs(result, device));
        }

        /// <summary>The device an advert tells of (see the remarks of the class); null when not one of ours.</summary>
        internal static ScanDevice ParseScanResult(ScanResult result)
        {
            // Adverts with no data for this company are not ours and give null.
            var data = result.ScanRecord?.GetManufacturerSpecificData(ManufacturerId);
            if (data == null)
                return null;
            var device = new ScanDevice
            {
                HwAddress = result.Device.Address.ToUpperInvariant(),
                Name = result.ScanRecord.DeviceName ?? result.Device.Name,
                ScanResult = result,
            };
            // Too short for the 10-byte header or for the tag length in byte 9. For example, 12
            // bytes with data[9] = 5 need 15, so the advert is noise and keeps its raw data.
            if (data.Length < 10 || data.Length < 10 + data[9])
            {
                device.IsNoise = true;
                device.Data = data;
                return device;
            }
            // The first six bytes become upper-case hex pairs joined by colons.
            device.Address = string.Join(":", data.Take(6).Select(x => x.ToString("X2")));
            device.IsRepeater = (data[6] & KindRepeater) != 0;
            device.IsCommand = (data[6] & KindCommand) != 0;
            device.IsAwake = (data[6] & KindAwake) != 0;
            device.FirmwareVersion = data[7];
            device.Flags = data[8];
            device.Tag = Encoding.ASCII.GetString(data, 10, data[9]);
            // Whatever follows the header and tag; this may be empty.
            device.Data = data.Skip(10 + data[9]).ToArray();
            return device;
        }

        public override string ToString()
        {
            // Used in the log lines to tell service instances apart.
            return "BluetoothService@" + GetHashCode().ToString("x");
        }

        private class LeScanCallback : ScanCallback
        {
            private readonly BluetoothService service;

            public LeScanCallback(BluetoothService service)
            {
                this.service = service;
            }

            public override void OnScanResult(ScanCallbackType callbackType, ScanResult result) => service.OnScanResult(result);

            /// <summary>
            /// A scan failure is only logged; the scan state fields are left as they are.
            /// </summary>
            public override void OnScanFailed(ScanFailure errorCode) => Log.Error(Tag, $"{service}: scan failed: {errorCode}");
        }

        /// <summary>
        /// One instance per Connect; it forwards each GATT event to the service.
        /// </summary>
        private class GattCallback : BluetoothGattCallback
        {
            private readonly BluetoothService service;

            public GattCallback(BluetoothService service)
            {
                this.service = service;
            }

            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) => service.OnConnectionStateChange(gatt, status, newState);

            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) => service.OnServicesDiscovered(gatt, status);

            public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) => service.OnCharacteristicRead(gatt, characteristic, status);

            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) => service.OnCharacteristicWrite(gatt, characteristic, status);
        }

        private class AdvertiseResultCallback : AdvertiseCallback
        {
            /// <summary>
            /// RunContinuationsAsynchronously keeps the continuation of SendAdvertise off the
            /// platform callback thread that sets the result.
            /// </summary>
            public readonly TaskCompletionSource<bool> Started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public override void OnStartSuccess(AdvertiseSettings settingsInEffect) => Started.TrySetResult(true);

            public override void OnStartFailure(AdvertiseFailure errorCode)
            {
                Log.Warn(Tag, $"advertising failed: {errorCode}");
                // TrySetResult, so only the first outcome counts if the platform reports more than
                // one.
                Started.TrySetResult(false);
            }
        }

        /// <summary>Tells the binder when Bluetooth is turned on or off.</summary>
        private class StateReceiver : BroadcastReceiver
        {
            private readonly BluetoothService service;

            public StateReceiver(BluetoothService service)
            {
                this.service = service;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                // -1 when the extra is missing, which matches neither state.
                var state = (State)intent.GetIntExtra(BluetoothAdapter.ExtraState, -1);
                // Transitional states (turning on or off) are ignored; only the final On and Off
                // are re-sent.
                if (state == State.On)
                    service.SendBroadcast(new Intent(ActionGattBluetoothEnabled));
                else if (state == State.Off)
                    service.SendBroadcast(new Intent(ActionGattBluetoothDisabled));
            }
        }
    }
}
