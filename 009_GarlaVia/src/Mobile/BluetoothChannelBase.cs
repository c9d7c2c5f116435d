/*
 * Wakes a device over BLE, by its address or by a broadcast id, turns on LE scanning and returns a
 * task that ends when an advertisement from that device arrives. AwakeAndGetDevice completes with
 * the scanned device, and AwakeAndConnect connects to it first. Each call makes a linked
 * cancellation source and a handler object subscribed to ScanResultReceived. Cancelling that
 * source, by the caller or by the handler once it has a result, unsubscribes the handler, disables
 * scanning and cancels the task if it is still pending.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarlaVia.Mobile {
    public abstract class BluetoothChannelBase {

        private readonly IBluetoothService bt;
        private readonly ILogger logger;

        /// <summary>
        /// Target id for the broadcast awake sent by AwakeAndGetDevice; AwakeAndConnect sends 0xFF
        /// instead.
        /// </summary>
        protected abstract byte AwakeBroadcastId { get; }

        public BluetoothChannelBase(IBluetoothService btService, ILogger logger) {
            this.bt = btService ?? throw new ArgumentNullException(nameof(btService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        protected IBluetoothService BluetoothService => this.bt;

        protected ILogger Logger => this.logger;        

        /// <summary>
        /// Throws on a null address before any awake or scan starts. The task completes with the
        /// first advertisement whose address matches case-insensitively, or is cancelled through
        /// the caller's token. timeoutMs is passed only to SendAwake.
        /// </summary>
        public Task<ScanDevice> AwakeAndGetDevice(string address, bool useBroadcast, CancellationToken cancellationToken, int timeoutMs = -1) {
            if (address == null) {
                throw new ArgumentNullException(nameof(address));
            }

            var tcs = new TaskCompletionSource<ScanDevice>();
            // One source ends the awake, the subscription and the scan. The caller's token cancels
            // it, and so does the handler after a match.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Send awake
            if (!useBroadcast) {
                this.bt.SendAwake(address, null, 2, 10000, timeoutMs, cts.Token);
            } else {
                this.bt.SendAwake(null, this.AwakeBroadcastId, 2, 10000, timeoutMs, cts.Token);
            }

            this.bt.EnableLeScan(BluetoothServiceLeScanMode.Default);

            // The handler's constructor registers the cleanup on cts. After that the handler is
            // reachable only through this event delegate.
            this.bt.ScanResultReceived += new AwakeAndGetDeviceHandler(this.bt, address, tcs, cts, this.logger).HandleScanResultReceived;           

            return tcs.Task;
        }

        public Task<IBluetoothDevice> AwakeAndConnect(string address, bool useBroadcast, CancellationToken cancellationToken, int timeoutMs = -1, string deviceTag = null) {
            // An address that is already connected returns at once, with no awake or scan. A null
            // address skips this check, so a broadcast can then match by deviceTag alone.
            if (address != null && this.bt.IsConnected(address, out var device)) {
                return Task.FromResult(device);
            }

            var tcs = new TaskCompletionSource<IBluetoothDevice>();
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Send awake
            if (!useBroadcast) {
                this.bt.SendAwake(address, null, 2, 10000, timeoutMs: timeoutMs, cancellationToken: cts.Token);
            } else {
                // The broadcast target here is the fixed 0xFF, not AwakeBroadcastId.
                this.bt.SendAwake(null, 0xFF, 2, 10000, timeoutMs: timeoutMs, cancellationToken: cts.Token);
            }

            this.bt.EnableLeScan(BluetoothServiceLeScanMode.Default);

            this.bt.ScanResultReceived += new AwakeAndConnectHandler(this.bt, deviceTag, address, tcs, cts, this.logger).HandleScanResultReceived;            

            return tcs.Task;
        }


        /// <summary>
        /// Connects to the first advertising device that matches and hands the connected device,
        /// null or the exception to the caller's task.
        /// </summary>
        private class AwakeAndConnectHandler {
            private readonly IBluetoothService bt;
            private readonly string deviceTag;
            private readonly string address;

            private readonly CancellationTokenSource cts;
            private readonly ILogger logger;

            private TaskCompletionSource<IBluetoothDevice> tcs;

            public AwakeAndConnectHandler(IBluetoothService bt, string deviceTag, string address, TaskCompletionSource<IBluetoothDevice> tcs, CancellationTokenSource cts, ILogger logger) {
                this.bt = bt;
                this.deviceTag = deviceTag;
                this.address = address;
                this.tcs = tcs;
                this.logger = logger;
                this.cts = cts;

                // Runs once, when cts is cancelled. It captures the constructor's tcs, not the
                // field, so it still runs after the field is cleared. TrySetCanceled does nothing
                // if the task has already completed or faulted.
                cts.Token.Register(
                    () => {
                        this.bt.ScanResultReceived -= this.HandleScanResultReceived;
                        this.bt.DisableLeScan(200);

                        tcs?.TrySetCanceled();
                    });
            }

            /// <summary>
            /// async void, because it is an event handler. An exception from Connect is passed to
            /// the awaiting caller.
            /// </summary>
            public async void HandleScanResultReceived(object sender, ScanResultEventArgs args) {
                // With a null deviceTag, only the address is matched.
                if (string.Equals(args.Device.Address, this.address, StringComparison.OrdinalIgnoreCase) ||
                    (deviceTag != null && args.Device.Tag == deviceTag)) {
                    if (this.logger != null) this.logger.LogTrace("Received adv from device for {ScanDevice}", args.Device);


                    // The field is cleared before the await. An advertisement that arrives while
                    // Connect is pending therefore finds it null, and only the first match
                    // connects.
                    if (this.tcs != null) {
                        if (this.logger != null) logger.LogTrace("Returning scanned device {ScanDevice}.", args.Device);
                        var localTcs = this.tcs;
                        this.tcs = null;

                        IBluetoothDevice device;
                        try {
                            device = await this.bt.Connect(args.Device);
                        } catch (Exception ex) {
                            // The exception faults the caller's task first. The Cancel that
                            // follows unsubscribes and stops the scan, and its TrySetCanceled then
                            // does nothing.
                            localTcs.TrySetException(ex);
                            this.cts.Cancel();
                            return;
                        }
                        if (device != null && device.IsConnected) {
                            localTcs.TrySetResult(device);
                            this.cts.Cancel();
                        } else {
                            // A failed connect completes with null, and the scan ends as after a
                            // success.
                            localTcs.TrySetResult(null);
                            this.cts.Cancel();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Completes the caller's task with the first advertisement whose address matches, without
        /// connecting.
        /// </summary>
        private class AwakeAndGetDeviceHandler {
            private readonly IBluetoothService bt;
            private readonly string address;
            private TaskCompletionSource<ScanDevice> tcs;

            private readonly CancellationTokenSource cts;
            private readonly ILogger logger;

            public AwakeAndGetDeviceHandler(IBluetoothService bt, string address, TaskCompletionSource<ScanDevice> tcs, CancellationTokenSource cts, ILogger logger ) {
                this.bt = bt;
                this.address = address;
                this.tcs = tcs;
                this.cts = cts;
                this.logger = logger;

                cts.Token.Register(
                    () => {
                        this.bt.ScanResultReceived -= this.HandleScanResultReceived;
                        this.bt.DisableLeScan(200);

                        tcs?.TrySetCanceled();
                    });                
            }

            public void HandleScanResultReceived(object sender, ScanResultEventArgs args) {
                // The outer check is case-insensitive too, so the inner check is always true once
                // it is reached.
                if (string.Equals(args.Device.Address, this.address, StringComparison.OrdinalIgnoreCase)) {
                    if (this.logger != null) this.logger.LogTrace("Received adv from device for {ScanDevice}", args.Device);

                    if (string.Equals(args.Device.Address, this.address, StringComparison.OrdinalIgnoreCase))
                    {
                        if (this.tcs != null) {
                            if (this.logger != null) logger.LogTrace("Connecting to scanned device {ScanDevice}.", args.Device);
                            var localTcs = this.tcs;
                            this.tcs = null;
                            // The result is set before Cancel, so the cancellation callback's
                            // TrySetCanceled finds the task completed and the result stands.
                            localTcs.TrySetResult(args.Device);
                            this.cts.Cancel();                 
                        }
                    }
                }
            }
        }
    }
}
