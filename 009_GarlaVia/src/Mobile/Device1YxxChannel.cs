/*
 * Configures the channel functions of 1Yxx devices, extending DorririaChannelBase directly rather
 * than DeviceChannelBase. Reading fills a fresh Device1YxxData by taking byte 5 of each channel
 * result as a Device1YxxFunction. Unlike the tag-dependent 13xx case, channel 2 is always read and
 * written. Writing a channel packs the channel number and its function code into a 24-byte payload
 * and encodes it as command 16 with the caller's key and key store. The command is then validated,
 * written to the shared commands characteristic, and followed by a read-back of an error code. The
 * IDorririaChannelBase members adapt the typed read and write to IDeviceData.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarlaVia.Mobile
{
    public class Device1YxxChannel : DorririaChannelBase<Device1YxxData, Device1YxxEncoder>, IDorririaChannelBase
    {
        public Device1YxxChannel(IBluetoothService btService, ILogger logger)
            : base(btService, logger)
        {
        }

        protected override Device1YxxData CreateConfigurationData(IBluetoothDevice device)
        {
            // The device is not consulted, so every read starts from an empty Device1YxxData.
            return new Device1YxxData();
        }

        protected override Task<Device1YxxData> ReadChannel2Configuration(IBluetoothDevice device, Device1YxxData deviceData)
        {
            return ReadChannelConfiguration(device, deviceData, 2);
        }

        protected override void UpdateDataFromResult(IBluetoothDevice device, Device1YxxData deviceData, int channel, byte[] data)
        {
            // Byte 5 of the channel result becomes the function for that channel. An enum cast
            // does no range check, so any byte value is accepted.
            deviceData.SetFunction((Device1YxxFunction)data[5], channel);
        }

        protected override Task<bool> WriteChannel2Configuration(IBluetoothDevice device, Device1YxxData deviceData, IKey key, IKeyStore keyStore)
        {
            return WriteChannelConfiguration(device, deviceData, 2, key, keyStore);
        }

        protected async override Task<bool> WriteChannelConfiguration(IBluetoothDevice device, Device1YxxData deviceData, int channel, IKey key, IKeyStore keyStore)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (deviceData == null)
            {
                throw new ArgumentNullException("deviceData");
            }
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (keyStore == null)
            {
                throw new ArgumentNullException("keyStore");
            }
            device.SetDefaultService(DorririaDeviceData.UuidDevice);
            BleDeviceEncoder encoder = BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), key, keyStore);
            byte[] data = new byte[24];
            // Bytes 0 to 15 stay zero; the channel goes to byte 16 and the function code to byte
            // 19, and every other byte stays zero.
            data[16] = (byte)channel;
            data[19] = (byte)deviceData.GetFunction(channel).Code;
            byte[] command = await encoder.EncodeCommand(16, data, 32);
            // A command that fails the channel check is logged and not written, and the method
            // returns false.
            if (!BleDeviceEncoder.IsValidChannel(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, command, channel))
            {
                Logger.LogError("Data not valid: {Data}", string.Join(" ", data.Select((byte s) => s.ToString("X2"))));
                return false;
            }
            Logger.LogTrace("Writing data: {Data} on channel {Channel}", string.Join(" ", command.Select((byte s) => s.ToString("X2"))), channel);
            (int _, int _, int writeDelay, int _) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);
            // Only the third of the four delays from GetDeviceDelays is used, as the pause for
            // this write.
            if (!await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, command, writeDelay))
            {
                Logger.LogError("Error writing characteristic on channel {Channel}", channel);
                return false;
            }
            // A nonzero code read back after the write counts as failure even though
            // WriteCharacteristic itself succeeded.
            int errorCode = await CheckWriteCharacteristic(device, DorririaDeviceData.UuidCommands);
            if (errorCode != 0)
            {
                Logger.LogError("Error writing configuration on channel {Channel}. Error code: {Code}.", channel, errorCode);
                return false;
            }
            return true;
        }

        async Task<IDeviceData> IDorririaChannelBase.ReadConfiguration(IBluetoothDevice device)
        {
            // Awaits the typed read and returns it as IDeviceData for callers that only hold the
            // interface.
            return await ReadConfiguration(device);
        }

        public Task<bool> WriteConfiguration(IBluetoothDevice device, IDeviceData deviceData, IKey key, IKeyStore keyStore)
        {
            // The as cast turns a data object of any other type into null before it reaches the
            // base WriteConfiguration.
            return base.WriteConfiguration(device, deviceData as Device1YxxData, key, keyStore);
        }
    }
}
