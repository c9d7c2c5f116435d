using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarlaVia.Mobile
{
    /// <summary>
    /// Platform Bluetooth service: LE scanning, advertising, wake-up signals and connections.
    /// </summary>
    public interface IBluetoothService
    {
        /// <summary>
        /// Fires when ScanRecord is received
        /// If On is delayed and scan is already active
        /// it won't fire until the service is on
        /// Caller must handle disposing of event args
        /// </summary>
        event EventHandler<ScanResultEventArgs> ScanResultReceived;

        event EventHandler<BluetoothServiceStateChangedEventArgs> StateChanged;

        bool IsEnabled();

        Task<bool> EnableBluetooth();

        /// <summary>
        /// Turns the service on with a selected mode
        /// </summary>
        bool EnableLeScan(BluetoothServiceLeScanMode mode);

        /// <summary>
        /// Turns off the Service
        /// Delay multiple calls to avoid unusual behavior
        /// </summary>
        Task<bool> DisableLeScan(int delayMs = 200);

        /// <summary>
        /// Advertises payload for ms milliseconds; the result reports whether advertising
        /// succeeded.
        /// </summary>
        Task<bool> SendAdvertise(byte[] payload, int ms);

        /// <summary>
        /// timeoutMs of -1 is the default; broadcastId is optional.
        /// </summary>
        Task SendAwake(string deviceAddress, byte? broadcastId, byte duration, int intervalMs, int timeoutMs=-1, CancellationToken cancellationToken = default);

        Task<IBluetoothDevice> Connect(ScanDevice scanDevice);

        /// <summary>
        /// Accepts either kind of address; device is set when the result is true.
        /// </summary>
        bool IsConnected(string deviceAddressOrHwAddress,out IBluetoothDevice device);

        Task DisconnectAll();
    }
}
