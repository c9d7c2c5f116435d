/*
 * Scanner contract that is started and stopped asynchronously and raises an event for each scan
 * result.
 */
namespace Velravo.WebApp
{
    using System;
    using System.Threading.Tasks;

    public interface IBleScanner
    {
        event EventHandler<ScanResultEventArgs> ScanResultReceived;

        Task<bool> Start();

        Task<bool> Stop();
    }

    /// <summary>
    /// Payload pairing the found device with its Timestamp and Rssi.
    /// </summary>
    public class ScanResultEventArgs : EventArgs
    {
        public IBleDevice Device { get; set; }

        public long Timestamp { get; set; }

        public int Rssi { get; set; }
    }
}
