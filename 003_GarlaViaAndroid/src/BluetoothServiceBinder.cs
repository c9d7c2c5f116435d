/*
 * Binder object wrapping a BluetoothService and exposing it as IBluetoothService. It keeps a list
 * of connecting or connected BluetoothServiceDevice objects keyed by hardware address. Connect
 * adds one and returns its connection task; GATT broadcasts, routed in by the receiver through
 * ProcessAction, then complete that task, finish pending reads and writes, or drop the device on
 * disconnect. Scan results from the service are re-raised as its own event, and Bluetooth on/off
 * broadcasts become StateChanged. Initialize must run on the main looper and requests missing
 * runtime permissions first; OnRequestPermissionsResult then finishes service initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.Util;
using GarlaVia.Mobile;
using Java.Util;

namespace GarlaVia.Android
{
    public class BluetoothServiceBinder : Binder, IBluetoothService
    {
        private const string Tag = "GarlaVia";
        /// <summary>
        /// Permissions needed before Android 12 (API 31, S); from S on, the second set of Bluetooth
        /// runtime permissions is checked instead, chosen in Initialize.
        /// </summary>
        private static readonly string[] requiredPermissionsLegacy = new[] { Manifest.Permission.AccessFineLocation, Manifest.Permission.BluetoothAdmin };
        private static readonly string[] requiredPermissionsNew = new[] { Manifest.Permission.BluetoothScan, Manifest.Permission.BluetoothAdvertise, Manifest.Permission.BluetoothConnect };
        private readonly BluetoothService service;
        private readonly List<BluetoothServiceDevice> devices = new List<BluetoothServiceDevice>();
        /// <summary>
        /// Starts at -1 so the first Initialize always checks; afterwards it holds how many
        /// permissions were missing at the last check, and 0 makes later calls skip the check.
        /// </summary>
        private int missingPermissionsCount = -1;

        public BluetoothServiceBinder(BluetoothService service)
        {
            this.service = service ?? throw new ArgumentNullException(nameof(service));
            // The service's event keeps a reference to this binder until Dispose removes the
            // handler.
            this.service.ScanResultReceived += OnScanResultReceived;
            Log.Debug(Tag, "{0}: service = {1}", this, service);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (service != null)
                this.service.ScanResultReceived -= OnScanResultReceived;
        }

        private bool TryGetDeviceByHwAddress(string hwAddress, out BluetoothServiceDevice device)
        {
            // SingleOrDefault throws InvalidOperationException if more than one device matches;
            // Connect adds a device only when none matches the upper-cased hardware address, which
            // keeps matches unique along that path.
            device = devices.SingleOrDefault(x => x.ScanDevice.HwAddress == hwAddress);
            return device != null;
        }

        private bool TryGetDeviceByAddress(string deviceAddress, out BluetoothServiceDevice device)
        {
            // Matches on ScanDevice.Address, which is a separate field from HwAddress; IsConnected
            // tries this lookup before the hardware-address one.
            device = devices.SingleOrDefault(x => x.ScanDevice.Address == deviceAddress);
            return device != null;
        }

        private bool RemoveDeviceByHwAddress(string hwAddress)
        {
            // Removes only the first match and reports whether one was found.
            int i = devices.FindIndex(x => x.ScanDevice.HwAddress == hwAddress);
            if (i >= 0) { devices.RemoveAt(i); return true; }
            return false;
        }

        private void OnScanResultReceived(object a, ScanResultEventArgs args)
        {
            // Re-raised with the binder as sender, so subscribers see the IBluetoothService object
            // rather than the underlying service.
            ScanResultReceived?.Invoke(this, args);
        }

        internal void SetBluetoothEnabled(bool isEnabled)
        {
            StateChanged?.Invoke(this, new BluetoothServiceStateChangedEventArgs(isEnabled));
        }

        /// <summary>
        /// Handles connection-state broadcasts; a hardware address not in the list is logged and
        /// ignored. A failed connect drops the device and completes its connect task with null. A
        /// successful connect only clears DisconnectRequested. The device counts as connected, and
        /// Connect's task completes, only when services are discovered successfully. A disconnect
        /// goes through the shared teardown.
        /// </summary>
        internal void ProcessAction(string action, global::Android.Bluetooth.GattStatus status, string hwAddress, string deviceName)
        {
            Log.Debug(Tag, "{0}: ProcessAction({1}, {2}, {3})", this, action, status, hwAddress);

            if (!TryGetDeviceByHwAddress(hwAddress, out var device))
            {
                Log.Warn(Tag, "{0}: ProcessAction({1}, {2}, {3}): device not found", this, action, status, hwAddress);
                return;
            }

            if (action == BluetoothService.ActionGattConnected)
            {
                if (status != global::Android.Bluetooth.GattStatus.Success)
                {
                    RemoveDeviceByHwAddress(hwAddress);
                    device.IsConnected = false;

                    // Completing with null lets a caller awaiting Connect receive null instead of
                    // waiting forever.
                    device.ConnectCompletionSource.SetResult(null);
                }
                else
                {
                    // Clearing the flag lets IsConnected report this device once services are
                    // discovered, since IsConnected rejects devices with a pending disconnect
                    // request.
                    device.DisconnectRequested = false;
                }
            }

            if (action == BluetoothService.ActionGattDisconnected)
            {
                DisconnectDevice(device);
            }

            if (action == BluetoothService.ActionGattServicesDiscovered && status == global::Android.Bluetooth.GattStatus.Success)
            {
                device.IsConnected = true;
                // TrySetResult keeps a second discovery broadcast for the same device from
                // throwing on an already completed task.
                device.ConnectCompletionSource.TrySetResult(device);
            }
        }

        /// <summary>
        /// Completes the device's single pending read or write from a data broadcast. Any GATT
        /// status other than Success becomes Failure, and the data passes through as given, null
        /// for writes.
        /// </summary>
        internal void ProcessAction(string action, global::Android.Bluetooth.GattStatus status, string hwAddress, Guid uuid, byte[] data)
        {
            Log.Debug(Tag, "{0}: ProcessAction({1}, {2}, {3})", this, action, status, hwAddress);

            if (!TryGetDeviceByHwAddress(hwAddress, out var device)) { return; }

            if (action == BluetoothService.ActionGattDataWritten || action == BluetoothService.ActionGattDataAvailable)
            {
                var completion = device.OperationCompletionSource;
                if (completion == null)
                {
                    Log.Warn(Tag, "ProcessAction({0}) {1}: device not found: {2}", this, action, hwAddress);
                    return;
                }
                // Cleared before completing: TrySetResult can run the caller's continuation
                // synchronously, and that continuation may start the next operation, which would
                // throw if the field still held this source.
                device.OperationCompletionSource = null;

                completion.TrySetResult(new BluetoothDeviceOperationResult(uuid,
                    status == global::Android.Bluetooth.GattStatus.Success ? BluetoothDeviceOperationStatus.Success : BluetoothDeviceOperationStatus.Failure,
                    data));
            }
        }

        /// <summary>
        /// The bool only says whether the request was issued; a false lets the device fail the
        /// operation at once, otherwise the result arrives later as a broadcast handled by
        /// ProcessAction.
        /// </summary>
        internal bool ReadCharacteristic(BluetoothServiceDevice device, Guid serviceGuid, Guid characteristicGuid, ushort offset)
        {
            return service.ReadCharacteristic(device.ScanDevice.HwAddress, serviceGuid, characteristicGuid, offset);
        }

        /// <summary>
        /// Same contract as ReadCharacteristic; isStreamWrite is passed on to the service
        /// unchanged.
        /// </summary>
        internal bool WriteCharacteristic(BluetoothServiceDevice device, Guid serviceGuid, Guid characteristicGuid, byte[] data, bool isStreamWrite)
        {
            return service.WriteCharacteristic(device.ScanDevice.HwAddress, serviceGuid, characteristicGuid, data, isStreamWrite);
        }

        internal void Disconnect(BluetoothServiceDevice device)
        {
            Log.Debug(Tag, "{0}: Disconnect({1})", this, device.ScanDevice.HwAddress);

            // When the service does not start a disconnect, the device is torn down locally right
            // away, so its Disconnect task completes without waiting for a broadcast.
            if (!service.Disconnect(device.ScanDevice.HwAddress))
            {
                DisconnectDevice(device);
                return;
            }
        }

        /// <summary>
        /// Shared teardown for a disconnected broadcast and for a refused disconnect request. It
        /// drops the device from the list, clears IsConnected, fails any pending read or write with
        /// OperationCanceledException, and completes a waiting Disconnect task. Last, it raises
        /// Disconnected, which carries whether the disconnect was requested. It locks the device,
        /// the same lock Disconnect takes, so the two do not interleave.
        /// </summary>
        private void DisconnectDevice(BluetoothServiceDevice device)
        {
            Log.Debug(Tag, "{0}: DisconnectDevice({1})", this, device.ScanDevice.HwAddress);
            lock (device)
            {
                Log.Debug(Tag, "{0}: DisconnectDevice({1}): request = {2}", this, device.ScanDevice.HwAddress, device.DisconnectRequested);
                RemoveDeviceByHwAddress(device.ScanDevice.HwAddress);
                device.IsConnected = false;

                device.OperationCompletionSource?.TrySetException(new OperationCanceledException("Device disconnected"));
                device.OperationCompletionSource = null;

                device.DisconnectCompletionSource?.TrySetResult(null);
                device.DisconnectCompletionSource = null;
                device.OnDisconnect();
            }
        }


        public bool Initialize(Activity startActivity)
        {
            if (Looper.MyLooper() != Looper.MainLooper)
                throw new InvalidOperationException("Initialize should be called from main loop");

            // Once the service is initialized, later calls return true without checking
            // permissions again.
            if (service.IsInitialized) return true;

            string[] missingPermissions = null;
            // Permissions are checked until none are missing; once the count is zero later calls
            // reuse it.
            if (missingPermissionsCount != 0)
            {
                missingPermissions = Build.VERSION.SdkInt >= BuildVersionCodes.S ? requiredPermissionsNew : requiredPermissionsLegacy;
                // Keeps only the permissions not yet granted to the activity.
                missingPermissions = missingPermissions.Where(p => ContextCompat.CheckSelfPermission(startActivity, p) != Permission.Granted).ToArray();
                missingPermissionsCount = missingPermissions.Count();
            }

            // Example: on API 31 with only BluetoothConnect granted, BluetoothScan and
            // BluetoothAdvertise are requested with request code 0 and false is returned; the
            // answer is expected through OnRequestPermissionsResult.
            if (missingPermissionsCount > 0)
            {
                ActivityCompat.RequestPermissions(startActivity, missingPermissions, 0);
                return false;
            }

            return service.Initialize();
        }

        public bool? OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (Looper.MyLooper() != Looper.MainLooper)
                throw new InvalidOperationException("Initialize should be called from main loop");

            // Android delivers empty results when the permission request is interrupted; null lets
            // the caller tell that case apart from a denial, which returns false.
            if (permissions is null || grantResults.Length == 0) return null;
            // Initialization happens only when every requested permission was granted; a single
            // denial returns false.
            if (grantResults.All(a => a == Permission.Granted))
                return service.Initialize();
            else
                return false;
        }


        public event EventHandler<ScanResultEventArgs> ScanResultReceived;

        public event EventHandler<BluetoothServiceStateChangedEventArgs> StateChanged;

        public bool IsEnabled() => service.IsBluetoothEnabled;

        /// <summary>
        /// The service enables Bluetooth synchronously; its bool is wrapped in an already completed
        /// task.
        /// </summary>
        public Task<bool> EnableBluetooth() => Task.FromResult(service.EnableBluetooth());

        public bool EnableLeScan(BluetoothServiceLeScanMode mode) => service.EnableLeScan(mode);

        public Task<bool> DisableLeScan(int timeoutMs) => service.DisableLeScan(timeoutMs);

        public Task<bool> SendAdvertise(byte[] payload, int ms) => service.SendAdvertise(payload, ms);

        public Task SendAwake(string deviceAddress, byte? broadcastId, byte duration, int intervalMs, int timeoutMs, System.Threading.CancellationToken cancellationToken)
            => service.SendAwake(deviceAddress, broadcastId, duration, intervalMs, timeoutMs, cancellationToken);


        /// <summary>
        /// Returns a task that completes with the device after services are discovered, or with
        /// null when the connection fails. A second call for the same address gets the same pending
        /// task. If the service refuses to start the connection, the device is removed again and
        /// null is returned at once. The caller's ScanDevice has its HwAddress rewritten in upper
        /// case.
        /// </summary>
        public Task<IBluetoothDevice> Connect(ScanDevice scanDevice)
        {
            if (scanDevice.HwAddress == null)
                throw new InvalidOperationException("Cannot connect to a ScanDevice with null HwAddress");

            // Upper-casing makes lookups match the addresses that come back in broadcasts, for
            // example "aa:bb" and "AA:BB"; the device is stored with it too.
            var hwAddress = scanDevice.HwAddress.ToUpperInvariant();
            scanDevice.HwAddress = hwAddress;

            if (TryGetDeviceByHwAddress(hwAddress, out var device))
            {
                Log.Debug(Tag, "{0}: Connect({1}/{2}): device exists, disconnect request = {3}", this, scanDevice.Address, scanDevice.HwAddress, device.DisconnectRequested);
                return device.ConnectCompletionSource.Task;
            }
            else
            {
                Log.Debug(Tag, "{0}: Connect({1}/{2}): new device", this, scanDevice.Address, scanDevice.HwAddress);
                // Tracked before the connection starts: its broadcasts can come before Connect returns.
                device = new BluetoothServiceDevice(this, scanDevice);
                devices.Add(device);
                if (service.Connect(scanDevice))
                {
                    return device.ConnectCompletionSource.Task;
                }
                devices.Remove(device);
            }

            return Task.FromResult<IBluetoothDevice>(null);
        }

        /// <summary>
        /// Tries the argument as an Address first, then as a hardware address. A device is reported
        /// only when three things hold: the service reports it connected, its own flag was set by
        /// services discovery, and no disconnect was requested.
        /// </summary>
        public bool IsConnected(string deviceAddressOrHwAddress, out IBluetoothDevice connectedDevice)
        {
            connectedDevice = null;
            if (!TryGetDeviceByAddress(deviceAddressOrHwAddress, out var device) && !TryGetDeviceByHwAddress(deviceAddressOrHwAddress, out device))
                return false;

            if (service.IsConnected(device.ScanDevice.HwAddress) && device.IsConnected && !device.DisconnectRequested)
                connectedDevice = device;
            return connectedDevice != null;
        }

        public Task DisconnectAll()
        {
            // Devices already asked to disconnect are skipped. The returned task completes when
            // every remaining device's Disconnect task completes, and those not connected complete
            // at once.
            var devicesToClose = devices.Where(x => !x.DisconnectRequested).ToArray();

            Log.Debug(Tag, "{0}: DisconnectAll(): devicesToClose = {1}", this, string.Join(" ", devicesToClose.Select(x => x.ScanDevice.HwAddress)));

            return Task.WhenAll(devicesToClose.Select(x => x.Disconnect()));
        }

        public override string ToString()
        {
            return "BluetoothServiceBinder@" + GetHashCode().ToString("x");
        }
    }
}
