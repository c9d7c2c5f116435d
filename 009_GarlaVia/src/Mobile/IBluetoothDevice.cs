/*
 * Abstracts one Bluetooth device: its scan record, its connection state and disconnect event, and
 * reads and writes of characteristics that return an operation result. Reads and writes name a
 * characteristic Guid with an optional service Guid, alongside SetDefaultService.
 */
using System;
using System.Threading.Tasks;

namespace GarlaVia.Mobile
{
    public interface IBluetoothDevice
    {
        ScanDevice ScanDevice { get; }

        bool IsConnected { get; }

        event EventHandler<DisconnectEventArgs> Disconnected;

        void SetDefaultService(Guid service);

        Task<BluetoothDeviceOperationResult> ReadCharacteristic(Guid characteristic, Guid? service = null, ushort offset = 0);

        Task<BluetoothDeviceOperationResult> WriteCharacteristic(Guid characteristic, byte[] data, bool isStreamWrite, Guid? service = null);

        Task Disconnect();
    }
}
