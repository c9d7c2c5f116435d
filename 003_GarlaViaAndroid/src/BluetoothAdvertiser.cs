/*
 * Repeats a BLE advertisement of one fixed payload through a BluetoothService. Each round sends
 * the payload for the given duration, then waits the interval, until the overall timeout passes,
 * cancellation is requested, or an exception ends the loop. A timeout of -1 means no time limit.
 * Exceptions are logged and end the loop, and none reach the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Util;

namespace GarlaVia.Android
{
    internal class BluetoothAdvertiser
    {
        private const string Tag = "GarlaVia";
        private readonly BluetoothService service;
        private readonly int intervalMs;
        private readonly int timeoutMs;
        private readonly byte[] payload;

        public BluetoothAdvertiser(BluetoothService service, byte[] payload, int intervalMs, int timeoutMs)
        {
            this.service = service;
            this.intervalMs = intervalMs;
            this.timeoutMs = timeoutMs;
            this.payload = payload;
        }

        public async Task Start(int advDurationMs, CancellationToken cancellationToken)
        {
            var start = DateTime.Now;
            Log.Debug(Tag, $"{this}: starting adv at {start} for {(timeoutMs == -1 ? "ever" : timeoutMs.ToString() + " ms")}");
            // Example: with timeoutMs 1000 and intervalMs 300, rounds begin near 0, 300, 600 and
            // 900 ms, each later by the time SendAdvertise took. The test runs only before a
            // round, so the last round can end past the timeout.
            while (timeoutMs == -1 || (DateTime.Now - start).TotalMilliseconds < timeoutMs)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Debug(Tag, $"{this}: exiting on cancellation requested");
                    break;
                }

                try
                {
                    await service.SendAdvertise(payload, advDurationMs);
                    // The delay observes the token, so a cancellation during the wait throws
                    // TaskCanceledException, which is caught below rather than waiting out the
                    // interval.
                    await Task.Delay(intervalMs, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    Log.Debug(Tag, $"{this}: exiting on task canceled exception");
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error(Tag, $"{this}: exiting on unexpected exception: {ex}");
                    return;
                }
            }
        }

        public override string ToString()
        {
            return "BluetoothAdvertiser@" + GetHashCode().ToString("X");
        }
    }
}
