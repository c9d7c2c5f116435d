/*
 * Scan and Find each build a linked token source over the caller's token, send an awake and enable
 * LE scanning. Scan hands advertisements to a callback until its handle is disposed. Find
 * completes with the first advertisement whose address equals the given one exactly. A tag of
 * exactly "GATEWAY" selects awake id 4; any other tag, null included, selects 0.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarlaVia.Mobile
{
    /// <summary>
    /// Wakes devices over BLE, then scans for them. Each Scan or Find call adds its own handler to
    /// ScanResultReceived, and removes it when the scan is disposed or the find ends.
    /// </summary>
    public class DeviceScanService
    {
        private readonly IBluetoothService bt;
        private readonly ILogger logger;

        public DeviceScanService(IBluetoothService btService, ILogger logger)
        {
            this.bt = btService ?? throw new ArgumentNullException(nameof(btService));
            // The logger may be null here, so every log call below checks it first.
            this.logger = logger;
        }

        public IDisposable Scan(Action<ScanDevice> callback, string tag = null, bool dontAwake = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            var awakeCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            byte s = 0;
            if (tag == "GATEWAY")
            {
                s = 4;
            }

            // dontAwake skips only the awake; scanning and callbacks run as usual.
            if (!dontAwake) {
                bt.SendAwake(null, s, 2, 10000, cancellationToken: awakeCancellationTokenSource.Token);
            }

            bt.EnableLeScan(BluetoothServiceLeScanMode.Default);

            EventHandler<ScanResultEventArgs> handler = (sender, args) =>
            {
                if (this.logger != null) this.logger.LogTrace("Received adv for {ScanDevice}", args.Device);

                // An advertisement already being delivered when the scan is disposed stops here.
                if (!awakeCancellationTokenSource.IsCancellationRequested)
                {
                    callback(args.Device);
                }
            };
            bt.ScanResultReceived += handler;
            // Cancelling the caller's token unsubscribes the handler but does not disable
            // scanning; only ScanHandle.Dispose calls DisableLeScan.
            awakeCancellationTokenSource.Token.Register(() => bt.ScanResultReceived -= handler);

            return new ScanHandle(this, awakeCancellationTokenSource);
        }

        /// <summary>
        /// Addresses are compared with ==, which is ordinal and case-sensitive, unlike the
        /// channel's case-insensitive match.
        /// </summary>
        public Task<ScanDevice> Find(string address, string tag = null, CancellationToken cancellationToken = default(CancellationToken))
        {            
            var awakeCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            byte s = 0;
            if (tag == "GATEWAY")
            {
                s = 4;
            }

            var tcs = new TaskCompletionSource<ScanDevice>();

            // If the token is already cancelled, this runs at once and the task starts out
            // cancelled.
            awakeCancellationTokenSource.Token.Register(() => tcs.TrySetCanceled());

            bt.SendAwake(address, s, 2, 10000, cancellationToken: awakeCancellationTokenSource.Token);
            bt.EnableLeScan(BluetoothServiceLeScanMode.Default);

            EventHandler<ScanResultEventArgs> handler = (sender, args) =>
            {
                if (this.logger != null) this.logger.LogTrace("Received adv for {ScanDevice} while looking for {desiredDevice}", args.Device, address);

                // TrySetResult keeps only the first match; later advertisements and late
                // deliveries after cancellation change nothing.
                if (!awakeCancellationTokenSource.IsCancellationRequested && args.Device.Address == address)
                {
                    tcs.TrySetResult(args.Device);
                }
            };
            bt.ScanResultReceived += handler;
            // Found or cancelled, the find stops listening and scanning when its task ends.
            tcs.Task.ContinueWith(_ =>
            {
                bt.ScanResultReceived -= handler;
                bt.DisableLeScan(200);
            }, TaskContinuationOptions.ExecuteSynchronously);

            return tcs.Task;
        }

        private class ScanHandle : IDisposable
        {
            private readonly DeviceScanService service;
            private readonly CancellationTokenSource awakeCancellationTokenSource;
            /// <summary>
            /// An int so that Interlocked.Exchange can flip it atomically.
            /// </summary>
            private int disposed;

            public ScanHandle(DeviceScanService service, CancellationTokenSource awakeCancellationTokenSource)
            {
                this.service = service;
                this.awakeCancellationTokenSource = awakeCancellationTokenSource;
            }

            public void Dispose()
            {
                // Guards against a second Dispose, so DisableLeScan runs at most once for each handle.
                if (Interlocked.Exchange(ref this.disposed, 1) == 0)
                {
                    // Cancelling fires the registration that unsubscribes the callback and also
                    // cancels the pending awake.
                    this.awakeCancellationTokenSource.Cancel();
                    this.service.bt.DisableLeScan(200);
                }
            }
        }
    }
}
