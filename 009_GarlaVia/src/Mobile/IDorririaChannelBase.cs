/*
 * Layers master key handling and configuration over the firmware channel: writing, clearing and
 * checking a master key, and reading or writing device configuration data. It also exposes a
 * MasterKeyWritten event.
 */
using System;
using System.Threading.Tasks;

namespace GarlaVia.Mobile
{
    public interface IDorririaChannelBase : IBluetoothChannelBaseFirmware
    {
        event EventHandler<MasterKeyWrittenEventArgs> MasterKeyWritten;

        /// <summary>
        /// Takes an optional TaskCompletionSource alongside the write, defaulting to null.
        /// </summary>
        Task<bool> SendMasterKey(IBluetoothDevice device, IKey masterKey,
                                TaskCompletionSource<bool> postWriteCompletionSource = null);


        Task<bool> ClearMasterKey(IBluetoothDevice device, IKey masterKey);

        Task<bool> CheckMasterKey(IBluetoothDevice device, IKey masterKey, IKeyStore keyStore);

        Task<IDeviceData> ReadConfiguration(IBluetoothDevice device);

        Task<bool> WriteConfiguration(IBluetoothDevice device, IDeviceData deviceData, IKey key, IKeyStore keyStore);
    }
}
