/*
 * Converts between .NET Guid and Java UUID through their string forms, and implements a GATT
 * device on top of BluetoothServiceBinder. Each device allows one read or write at a time. The
 * operation's TaskCompletionSource is kept in a field, which the binder's ProcessAction completes
 * and clears when the result broadcast arrives, and which teardown fails on disconnect. Disconnect
 * marks the request, asks the binder once, and returns a task that the binder's teardown completes
 * while also raising Disconnected.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.Util;
using GarlaVia;
using GarlaVia.Mobile;

namespace GarlaVia.Android
{
    public static class GuidExtensions
    {
        public static Java.Util.UUID ToUUID(this Guid guid)
        {
            // Both types use the 8-4-4-4-12 hex form, so the round trip keeps the value;
            // Guid.Parse accepts the lowercase text Java produces.
            return Java.Util.UUID.FromString(guid.ToString());
        }

        public static bool MatchesUUID(this Guid uuid, Java.Util.UUID other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            return uuid == Guid.Parse(other.ToString());
        }

        public static Guid ToGuid(this Java.Util.UUID uuid)
        {
            return Guid.Parse(uuid.ToString());
        }
    }

    internal class BluetoothServiceDevice : IBluetoothDevice
    {
        private const string Tag = "GarlaVia";
        private readonly BluetoothServiceBinder binder;
        private Guid? defaultService;
        /// <summary>
        /// Non-null while a read or write is waiting for its broadcast; set by the read and write
        /// methods, cleared by the binder.
        /// </summary>
        internal TaskCompletionSource<BluetoothDeviceOperationResult> OperationCompletionSource;
        /// <summary>
        /// Created with the device, so repeated Connect calls for the same address can all return
        /// this one task.
        /// </summary>
        internal TaskCompletionSource<GarlaVia.Mobile.IBluetoothDevice> ConnectCompletionSource = new TaskCompletionSource<GarlaVia.Mobile.IBluetoothDevice>();
        internal TaskCompletionSource<object> DisconnectCompletionSource;
        /// <summary>
        /// Set by Disconnect and cleared by a successful connected broadcast; Disconnected passes
        /// it on so handlers can tell a requested disconnect from an unexpected one.
        /// </summary>
        internal bool DisconnectRequested;

        public BluetoothServiceDevice(BluetoothServiceBinder binder, ScanDevice scanDevice)
        {
            this.binder = binder;
            this.ScanDevice = scanDevice;
            Log.Debug(Tag, "{0}: BluetoothServiceDevice({1}, {2})", this, binder, scanDevice.HwAddress);
        }

        public ScanDevice ScanDevice { get; }

        public bool IsConnected { get; internal set; }

        public event EventHandler<DisconnectEventArgs> Disconnected;

        public void SetDefaultService(Guid service)
        {
            this.defaultService = service;
        }

        public Task<BluetoothDeviceOperationResult> ReadCharacteristic(Guid characteristic, Guid? service = null, ushort offset = 0)
        {
            // A second read or write started before the first result arrives throws here.
            if (OperationCompletionSource != null)
                throw new InvalidOperationException("An operation is already in progress");

            // An explicit service wins, then the one from SetDefaultService; with neither,
            // ArgumentNullException is thrown.
            service = service ?? defaultService ?? throw new ArgumentNullException(nameof(service));

            // Held here too: the result may come on another thread, which clears the field, before
            // this returns.
            var completion = OperationCompletionSource = new TaskCompletionSource<BluetoothDeviceOperationResult>();

            // If the binder cannot issue the request, the returned task completes at once with
            // Failure and no data.
            if (!binder.ReadCharacteristic(this, service.Value, characteristic, offset))
                completion.SetResult(new BluetoothDeviceOperationResult(characteristic, BluetoothDeviceOperationStatus.Failure, null));
            return completion.Task;
        }

        public Task<BluetoothDeviceOperationResult> WriteCharacteristic(Guid characteristic, byte[] data, bool isStreamWrite, Guid? service = null)
        {
            if (OperationCompletionSource != null)
                throw new InvalidOperationException("An operation is already in progress");

            service = service ?? defaultService ?? throw new ArgumentNullException(nameof(service));

            // Held here too: the result may come on another thread, which clears the field, before
            // this returns.
            var completion = OperationCompletionSource = new TaskCompletionSource<BluetoothDeviceOperationResult>();

            if (!binder.WriteCharacteristic(this, service.Value, characteristic, data, isStreamWrite))
                completion.SetResult(new BluetoothDeviceOperationResult(characteristic, BluetoothDeviceOperationStatus.Failure, null));
            return completion.Task;
        }

        internal void OnDisconnect()
        {
            Disconnected?.Invoke(this, new DisconnectEventArgs(DisconnectRequested));
        }

        /// <summary>
        /// Marks DisconnectRequested even when not connected, and in that case returns a completed
        /// task. While a disconnect is pending, repeated calls share the first completion source,
        /// so binder.Disconnect runs once. It locks the device, the same lock the binder's teardown
        /// takes.
        /// </summary>
        public Task Disconnect()
        {
            Log.Debug(Tag, $"{this}: Disconnect(): address = {ScanDevice.HwAddress}");
            
            lock (this)
            {
                var discoCompletion = DisconnectCompletionSource;
                DisconnectRequested = true;

                if (!IsConnected)
                {
                    Log.Debug(Tag, $"{this}: Disconnect(): address = {ScanDevice.HwAddress}, not connected");
                    return Task.CompletedTask;
                }

                if (discoCompletion == null)
                {
                    Log.Debug(Tag, $"{this}: Disconnect(): address = {ScanDevice.HwAddress}, creating completion source");
                    discoCompletion = DisconnectCompletionSource = new TaskCompletionSource<object>();
                    Log.Debug(Tag, $"{this}: Disconnect(): address = {ScanDevice.HwAddress}, calling Disconnect() on binder");
                    binder.Disconnect(this);
                }

                return discoCompletion.Task;
            }
        }
    }
}
