/*
 * Extends the base channel with a firmware update that takes a device, a master key and the image
 * bytes, and reports progress through an event.
 */
using System;
using System.Threading.Tasks;

namespace GarlaVia.Mobile
{
    public interface IBluetoothChannelBaseFirmware : IBluetoothChannelBase
    {
        event EventHandler<FirmwareUpdateProgressEventArgs> FirmwareUpdateProgress;

        Task<bool> UpdateFirmware(IBluetoothDevice device, IKey masterKey, byte[] firmwareData);
    }
}
