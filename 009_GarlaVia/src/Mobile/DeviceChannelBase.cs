/*
 * Shared base for the 13xx and 15xx channel classes shown here. It adds keyed device commands to
 * the read and write path of DorririaChannelBase: slave keys, EnOcean button association and
 * clearing, and scenario association and clearing. Each of the five command methods checks its
 * arguments and sets the default service to DorririaDeviceData.UuidDevice. It then builds a
 * fixed-size payload, encodes it through BleDeviceEncoder.CreateWithKey under the master key with
 * a null key store, and checks it with IsValidCommand. Finally it writes the command to
 * UuidCommands with the tag's write delay and reads back an error code, where 0 means success.
 * Channel configuration instead goes through WriteChannelConfiguration, which uses a per-channel
 * characteristic and the caller's key store. Subclasses supply PopulateScenarioData and the
 * channel-2 hooks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarlaVia.Mobile
{
    public abstract class DeviceChannelBase<TDeviceEncoder, TDeviceData> : DorririaChannelBase<TDeviceData, TDeviceEncoder>, IDeviceChannelBase, IDorririaChannelBase
        where TDeviceEncoder : BleDeviceEncoder, new()
        where TDeviceData : DorririaDeviceData
    {
        /// <summary>
        /// Fills byte 21 and possibly byte 22 of the 24-byte AssociateScenario payload from the two
        /// channel values. Subclasses choose the layout by tag, treat -1 specially, and throw
        /// ApplicationException for tags they do not handle.
        /// </summary>
        protected abstract void PopulateScenarioData(IBluetoothDevice device, int ch1Value, int ch2Value, byte[] data);

        public DeviceChannelBase(IBluetoothService btService, ILogger logger)
            : base(btService, logger)
        {
        }

        /// <summary>
        /// Sends command 81 carrying a slave key and its index. It returns false when the write
        /// fails or the device reports a nonzero code, and throws for null arguments.
        /// </summary>
        public async Task<bool> SendSlaveKey(IBluetoothDevice device, IKey masterKey, IKey slaveKey, int slaveKeyIndex)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (masterKey == null)
            {
                throw new ArgumentNullException("masterKey");
            }
            if (slaveKey == null)
            {
                throw new ArgumentNullException("slaveKey");
            }
            device.SetDefaultService(DorririaDeviceData.UuidDevice);
            // The master key is paired with a null key store here, whereas channel writes take the
            // caller's IKeyStore.
            BleDeviceEncoder bleDeviceEncoder = BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), masterKey, null);
            byte[] payload = new byte[19];
            // The secret fills the start of the 19-byte payload, and a secret longer than 19 bytes
            // makes Array.Copy throw. Bytes 16 to 18 are written after the copy, so they replace
            // any secret bytes in those positions.
            Array.Copy(slaveKey.Secret, payload, slaveKey.Secret.Length);
            payload[16] = 0;
            payload[17] = 0;
            payload[18] = (byte)slaveKeyIndex;
            byte[] command = await bleDeviceEncoder.EncodeCommand(81, payload, 32);
            if (!BleDeviceEncoder.IsValidCommand(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, command))
            {
                Logger.LogError("Data not valid: {Data}", string.Join(" ", command.Select((byte s) => s.ToString("X2"))));
            }
            (int _, int _, int writeDelay, int _) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);
            // Only the third of the four delays from GetDeviceDelays is used, as the pause for
            // this write.
            if (!await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, command, writeDelay))
            {
                Logger.LogError("Error writing slave key on device {Device}", device.ScanDevice.Tag);
                return false;
            }
            // Success requires both a completed write and a zero code read back from the same
            // characteristic.
            int errorCode = await CheckWriteCharacteristic(device, DorririaDeviceData.UuidCommands);
            if (errorCode != 0)
            {
                Logger.LogError("Error writing slave key on device {Device}. Error code: {Code}.", device.ScanDevice.Tag, errorCode);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends command 96 to bind a button either to a channel or, with isScenario, to a scenario
        /// index. With isAutoPair a second command follows. The method returns false at the first
        /// failed write or nonzero code.
        /// </summary>
        public async Task<bool> AssociateEnoceanButton(IBluetoothDevice device, IKey masterKey, byte[] secret, int channel, int buttonNumber, int buttonIndex, bool isAutoPair, bool isScenario, int scenarioIndex)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (masterKey == null)
            {
                throw new ArgumentNullException("masterKey");
            }
            if (secret == null)
            {
                throw new ArgumentNullException("secret");
            }
            device.SetDefaultService(DorririaDeviceData.UuidDevice);
            BleDeviceEncoder encoder = BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), masterKey, null);
            // The scenario form writes byte 20, so it needs 24 bytes; the button form stops at
            // byte 19, so 20 bytes suffice.
            byte[] data = new byte[isScenario ? 24 : 20];
            Array.Copy(secret, data, secret.Length);
            // Byte 17 is one plus a power of two chosen by buttonNumber: buttonNumber 0 gives 2,
            // and buttonNumber 2 gives 5.
            data[17] = (byte)((1 << buttonNumber) + 1);
            if (isScenario)
            {
                // The scenario form leaves the channel and button-index bytes at zero and puts 2
                // at byte 19 ahead of the scenario index.
                data[19] = 2;
                data[20] = (byte)scenarioIndex;
            }
            else
            {
                data[16] = (byte)channel;
                data[18] = (byte)buttonIndex;
                data[19] = (byte)(isAutoPair ? 1 : 0);
            }
            byte[] command = await encoder.EncodeCommand(96, data, 32);
            if (!BleDeviceEncoder.IsValidCommand(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, command))
            {
                Logger.LogError("Data not valid: {Data}", string.Join(" ", command.Select((byte s) => s.ToString("X2"))));
            }
            (int _, int _, int writeDelay, int _) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);
            if (!await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, command, writeDelay))
            {
                Logger.LogError("Error associating button on device {Device}.", device.ScanDevice.Tag);
                return false;
            }
            int errorCode = await CheckWriteCharacteristic(device, DorririaDeviceData.UuidCommands);
            if (errorCode != 0)
            {
                Logger.LogError("Error associating button on device {Device}. Error code: {Code}.", device.ScanDevice.Tag, errorCode);
                return false;
            }
            // Auto-pair sends a second command built on the same encoder and buffer. With
            // buttonNumber 0 and buttonIndex 3, the first write has byte 17 = 2 and byte 18 = 3,
            // and the second has byte 17 = 3 and byte 18 = 4.
            if (isAutoPair)
            {
                data[16] = (byte)channel;
                // Addition binds tighter than the shift, so this evaluates as 1 << (buttonNumber +
                // 1), then + 1.
                data[17] = (byte)((1 << buttonNumber + 1) + 1);
                data[18] = (byte)(buttonIndex + 1);
                command = await encoder.EncodeCommand(96, data, 32);
                if (!await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, command, writeDelay))
                {
                    Logger.LogError("Error associating button on device {Device}.", device.ScanDevice.Tag);
                    return false;
                }
                errorCode = await CheckWriteCharacteristic(device, DorririaDeviceData.UuidCommands);
                if (errorCode != 0)
                {
                    Logger.LogError("Error associating button on device {Device}. Error code: {Code}.", device.ScanDevice.Tag, errorCode);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends command 97, and like the other command methods it returns false on a failed write
        /// or a nonzero error code.
        /// </summary>
        public async Task<bool> ClearEnocean(IBluetoothDevice device, IKey masterKey, int channel, int keyIndex)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (masterKey == null)
            {
                throw new ArgumentNullException("masterKey");
            }
            device.SetDefaultService(DorririaDeviceData.UuidDevice);
            BleDeviceEncoder bleDeviceEncoder = BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), masterKey, null);
            byte[] payload = new byte[19];
            // Bytes 0 to 15 stay zero here; only the channel, a zero, and the key index follow
            // them.
            payload[16] = (byte)channel;
            payload[17] = 0;
            payload[18] = (byte)keyIndex;
            byte[] command = await bleDeviceEncoder.EncodeCommand(97, payload, 32);
            if (!BleDeviceEncoder.IsValidCommand(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, command))
            {
                Logger.LogError("Data not valid: {Data}", string.Join(" ", command.Select((byte s) => s.ToString("X2"))));
            }
            (int _, int _, int writeDelay, int _) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);
            if (!await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, command, writeDelay))
            {
                Logger.LogError("Error clearing button from device {Device}", device.ScanDevice.Tag);
                return false;
            }
            int errorCode = await CheckWriteCharacteristic(device, DorririaDeviceData.UuidCommands);
            if (errorCode != 0)
            {
                Logger.LogError("Error clearing button from device {Device}. Error code: {Code}.", device.ScanDevice.Tag, errorCode);
                return false;
            }
            return true;
        }

        public async Task<bool> AssociateScenario(IBluetoothDevice device, IKey masterKey, byte[] virtualButtonSecret, int scenarioIndex, int ch1Value, int ch2Value)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (masterKey == null)
            {
                throw new ArgumentNullException("masterKey");
            }
            if (virtualButtonSecret == null)
            {
                throw new ArgumentNullException("virtualButtonSecret");
            }
            device.SetDefaultService(DorririaDeviceData.UuidDevice);
            byte[] payload = new byte[24];
            // The order is copy, then index, then PopulateScenarioData, so bytes 20 to 22 end up
            // with the index and channel values even if the secret reached them. A secret longer
            // than 24 bytes makes Array.Copy throw.
            Array.Copy(virtualButtonSecret, payload, virtualButtonSecret.Length);
            payload[20] = (byte)scenarioIndex;
            // A subclass may throw ApplicationException here for an unhandled tag, before anything
            // is encoded or sent.
            PopulateScenarioData(device, ch1Value, ch2Value, payload);
            byte[] command = await BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), masterKey, null).EncodeCommand(99, payload, 32);
            if (!BleDeviceEncoder.IsValidCommand(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, command))
            {
                Logger.LogError("Data not valid: {Data}", string.Join(" ", command.Select((byte s) => s.ToString("X2"))));
            }
            (int _, int _, int writeDelay, int _) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);
            if (!await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, command, writeDelay))
            {
                Logger.LogError("Error associating scenario on device {Device}", device.ScanDevice.Tag);
                return false;
            }
            int errorCode = await CheckWriteCharacteristic(device, DorririaDeviceData.UuidCommands);
            if (errorCode != 0)
            {
                Logger.LogError("Error associating scenario on device {Device}. Error code: {Code}.", device.ScanDevice.Tag, errorCode);
                return false;
            }
            return true;
        }

        public async Task<bool> ClearScenario(IBluetoothDevice device, IKey masterKey, int scenarioIndex)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (masterKey == null)
            {
                throw new ArgumentNullException("masterKey");
            }
            device.SetDefaultService(DorririaDeviceData.UuidDevice);
            // Only the scenario index at byte 20 is set; every other byte of the 21-byte payload
            // is zero.
            byte[] payload = new byte[21];
            payload[20] = (byte)scenarioIndex;
            byte[] command = await BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), masterKey, null).EncodeCommand(100, payload, 32);
            if (!BleDeviceEncoder.IsValidCommand(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, command))
            {
                Logger.LogError("Data not valid: {Data}", string.Join(" ", command.Select((byte s) => s.ToString("X2"))));
            }
            (int _, int _, int writeDelay, int _) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);
            if (!await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, command, writeDelay))
            {
                Logger.LogError("Error clearing scenario with index {Index} from device {Device}", scenarioIndex, device.ScanDevice.Tag);
                return false;
            }
            int errorCode = await CheckWriteCharacteristic(device, DorririaDeviceData.UuidCommands);
            if (errorCode != 0)
            {
                Logger.LogError("Error clearing scenario with index {Index} from device {Device}. Error code: {Code}.", scenarioIndex, device.ScanDevice.Tag, errorCode);
                return false;
            }
            return true;
        }

        protected override void UpdateDataFromResult(IBluetoothDevice device, TDeviceData deviceData, int channel, byte[] data)
        {
            // Parsing of the raw channel result is left to the data object, which receives the
            // scanned tag along with the channel and bytes.
            deviceData.UpdateChannel(device.ScanDevice.Tag, channel, data);
        }

        protected async override Task<bool> WriteChannelConfiguration(IBluetoothDevice device, TDeviceData deviceData, int channel, IKey key, IKeyStore keyStore)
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
            // Each channel has its own characteristic, and both the write and the error-code check
            // below use it instead of UuidCommands.
            Guid channelUuid = DorririaChannelBase<TDeviceData, TDeviceEncoder>.GetChannelUuid(channel);
            // The payload comes from deviceData.GetChannelBytes for this tag and channel and is
            // encoded as command 1 with the caller's key and key store.
            byte[] command = await BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), key, keyStore).EncodeCommand(1, deviceData.GetChannelBytes(device.ScanDevice.Tag, channel), 32);
            // Unlike the command methods, a failed channel check here returns false and nothing is
            // written.
            if (!BleDeviceEncoder.IsValidChannel(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, command, channel))
            {
                Logger.LogError("Data not valid: {Data}", string.Join(" ", command.Select((byte s) => s.ToString("X2"))));
                return false;
            }
            Logger.LogTrace("Writing data: {Data} on channel {Channel}", string.Join(" ", command.Select((byte s) => s.ToString("X2"))), channel);
            (int _, int _, int writeDelay, int _) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);
            if (!await WriteCharacteristic(device, channelUuid, command, writeDelay))
            {
                Logger.LogError("Error writing characteristic on channel {Channel}", channel);
                return false;
            }
            int errorCode = await CheckWriteCharacteristic(device, channelUuid);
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

        /// <summary>
        /// The data class follows the scanned tag (see DorririaDeviceData.Create).
        /// </summary>
        protected override TDeviceData CreateConfigurationData(IBluetoothDevice device)
        {
            // The cast throws InvalidCastException if Create returns a data class other than
            // TDeviceData.
            return (TDeviceData)DorririaDeviceData.Create(device.ScanDevice.ToDevice());
        }

        public Task<bool> WriteConfiguration(IBluetoothDevice device, IDeviceData deviceData, IKey key, IKeyStore keyStore)
        {
            // The as cast turns data of another type into null before the base WriteConfiguration
            // sees it.
            return base.WriteConfiguration(device, deviceData as TDeviceData, key, keyStore);
        }
    }
}
