/*
 * Runs the channel-and-command protocol against a Bluetooth device for one family of firmware,
 * leaving the device-specific parsing and channel-2 handling to subclasses. Every public operation
 * checks its arguments, then sets the device's default service before touching any characteristic.
 * Master-key commands are built by an encoder and written to the commands characteristic.
 * SendMasterKey and CheckMasterKey then poll that same characteristic through
 * CheckWriteCharacteristic for a status byte. Configuration is read and written channel 1 first,
 * then channel 2, and the first failure stops the sequence.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GarlaVia.Mobile
{
    public abstract class DorririaChannelBase<TDeviceData, TDeviceEncoder> : BluetoothChannelBaseDorririaFirmware
        where TDeviceData : IDeviceData
        where TDeviceEncoder : BleDeviceEncoder, new()
    {
        /// <summary>
        /// Called by ReadConfiguration only after channel 1 was read successfully; its return value
        /// becomes ReadConfiguration's result unchanged.
        /// </summary>
        protected abstract Task<TDeviceData> ReadChannel2Configuration(IBluetoothDevice device, TDeviceData deviceData);
        /// <summary>
        /// Returning null here makes ReadConfiguration log an error and return default before any
        /// characteristic is read.
        /// </summary>
        protected abstract TDeviceData CreateConfigurationData(IBluetoothDevice device);
        /// <summary>
        /// Invoked by ReadChannelConfiguration only after the raw bytes passed the channel validity
        /// check; it is expected to fill deviceData in place.
        /// </summary>
        protected abstract void UpdateDataFromResult(IBluetoothDevice device, TDeviceData deviceData, int channel, byte[] data);
        protected abstract Task<bool> WriteChannel2Configuration(IBluetoothDevice device, TDeviceData deviceData, IKey key, IKeyStore keyStore);
        protected abstract Task<bool> WriteChannelConfiguration(IBluetoothDevice device, TDeviceData deviceData, int channel, IKey key, IKeyStore keyStore);

        protected override byte AwakeBroadcastId => 0xFF;

        /// <summary>
        /// Raised by SendMasterKey as soon as the write succeeds, before the status byte is polled,
        /// so listeners can be notified even when the later check fails.
        /// </summary>
        public event EventHandler<MasterKeyWrittenEventArgs> MasterKeyWritten;

        public DorririaChannelBase(IBluetoothService btService, ILogger logger)
            : base(btService, logger)
        {
        }


        /// <summary>
        /// Sends the master key
        /// </summary>
        /// <param name="device">the device</param>
        /// <returns>a value indicating if the operation was correctly completed.</returns>
        public async Task<bool> SendMasterKey(IBluetoothDevice device, IKey masterKey, TaskCompletionSource<bool> writeTcs = null)
        {
            // The try block exists so that any exception, including the argument checks, is also
            // handed to writeTcs before being rethrown.
            try
            {
                if (device == null)
                    throw new ArgumentNullException(nameof(device));

                if (masterKey == null)
                    throw new ArgumentNullException(nameof(masterKey));

                // Set the default service
                device.SetDefaultService(DorririaDeviceData.UuidDevice);

                // The encoder is built around the new master key, and that key's secret becomes
                // the payload of command 0x50 on the next line.
                TDeviceEncoder encoder = BleDeviceEncoder.CreateWithNewMasterKey<TDeviceEncoder>(device.ScanDevice.ToDevice(), masterKey);

                byte[] data = await encoder.EncodeCommand(0x50, encoder.Key.Secret, 32);
                // The validity result only decides whether the hex dump is logged; the command is
                // written either way.
                if (!BleDeviceEncoder.IsValidCommand(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, data))
                {
                    Logger.LogError("Data not valid: {Data}", String.Join(" ", data.Select(s => s.ToString("X2"))));
                }

                (int writeDelay, _, int checkDelay, _) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);
                bool written = await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, data, checkDelay);
                // writeTcs learns the outcome of the raw write only, so a waiter can continue
                // while the status polling below is still running.
                writeTcs?.TrySetResult(written);
                if (!written)
                {
                    Logger.LogError("Error writing master key on device {Device}", device.ScanDevice.Tag);
                    return false;
                }
                else
                {
                    MasterKeyWritten?.Invoke(this, new MasterKeyWrittenEventArgs());
                }

                // The command was written, but success requires the device to report status 0; a
                // status of 255 or the -1 polling timeout makes this return false.
                int check = await CheckWriteCharacteristic(device, DorririaDeviceData.UuidCommands);
                if (check != 0)
                {
                    Logger.LogError("Error writing master key on device {Device}. Error code: {Code}.", device.ScanDevice.Tag, check);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The caller sees the same exception twice: once through writeTcs and once from
                // the rethrow.
                writeTcs?.TrySetException(ex);
                throw;
            }
        }

        /// <summary>
        /// Clears the master key
        /// </summary>
        /// <param name="device">the device</param>
        /// <returns>a value indicating if the operation was correctly completed.</returns>
        public async Task<bool> ClearMasterKey(IBluetoothDevice device, IKey masterKey)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            if (masterKey == null)
                throw new ArgumentNullException(nameof(masterKey));

            // Set the default service
            device.SetDefaultService(DorririaDeviceData.UuidDevice);

            // Clearing uses the existing key with no key store and sends command 0x52 with an
            // empty payload.
            BleDeviceEncoder encoder = BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), masterKey, null);
            byte[] data = await encoder.EncodeCommand(0x52, new byte[0], 32);
            if (!BleDeviceEncoder.IsValidCommand(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, data))
            {
                Logger.LogError("Data not valid: {Data}", String.Join(" ", data.Select(s => s.ToString("X2"))));
            }

            (int writeDelay, _, int checkDelay, _) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);
            // No status polling follows, so true here only means the characteristic write
            // succeeded.
            if (!await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, data, checkDelay))
            {
                Logger.LogError("Error clearing master key on device {Device}.", device.ScanDevice.Tag);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the master key consistency between device and mobile application.
        /// </summary>
        /// <param name="device">the device</param>
        /// <returns>a value indicating if the operation was correctly completed.</returns>
        public async Task<bool> CheckMasterKey(IBluetoothDevice device, IKey masterKey, IKeyStore keyStore)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            if (masterKey == null)
                throw new ArgumentNullException(nameof(masterKey));

            // Set default service
            device.SetDefaultService(DorririaDeviceData.UuidDevice);

            // Create encoder
            BleDeviceEncoder encoder = BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), masterKey, keyStore);

            // Create command
            byte[] data = await encoder.EncodeCommand(0x70, encoder.Key.Secret, 32);
            // Command 0x70 carries the secret of the key under test; as in the other commands, an
            // invalid encoding is only logged.
            if (!BleDeviceEncoder.IsValidCommand(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 0, data))
            {
                Logger.LogError("Data not valid: {Data}", String.Join(" ", data.Select(s => s.ToString("X2"))));
            }

            // Write command
            (_, _, int checkDelay, _) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);
            if (!await WriteCharacteristic(device, DorririaDeviceData.UuidCommands, data, checkDelay))
            {
                Logger.LogError("Error checking master key on device {Device}", device.ScanDevice.Tag);
                return false;
            }

            // Wait for key to be checked.
            int check = await CheckWriteCharacteristic(device, DorririaDeviceData.UuidCommands);
            // A 0 status means the device accepted the key; 255 or -1 (no answer within the
            // polling window) counts as a mismatch or failure.
            if (check != 0)
            {
                Logger.LogError("Error checking master key on device {Device}. Error code: {Code}.", device.ScanDevice.Tag, check);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the basic device configuration.
        /// </summary>
        /// <param name="device">the device</param>
        /// <returns>the device data found, or null if any error occurred.</returns>
        public async Task<TDeviceData> ReadConfiguration(IBluetoothDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            // We'll use only this service
            device.SetDefaultService(DorririaDeviceData.UuidDevice);

            TDeviceData deviceData = CreateConfigurationData(device);
            if (deviceData == null)
            {
                Logger.LogError("DorririaDeviceData does not exists for type TDeviceData");
                return default(TDeviceData);
            }

            // A null result from channel 1 ends the read without trying channel 2.
            deviceData = await ReadChannel1Configuration(device, deviceData);
            if (deviceData == null)
                return default(TDeviceData);

            deviceData = await ReadChannel2Configuration(device, deviceData);
            return deviceData;
        }

        /// <summary>
        /// Virtual so a subclass can replace how channel 1 is read; by default it uses the generic
        /// reader.
        /// </summary>
        protected virtual async Task<TDeviceData> ReadChannel1Configuration(IBluetoothDevice device, TDeviceData deviceData)
        {
            return await ReadChannelConfiguration(device, deviceData, 1);
        }

        protected async Task<TDeviceData> ReadChannelConfiguration(IBluetoothDevice device, TDeviceData deviceData, int channel)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            if (deviceData == null)
                throw new ArgumentNullException(nameof(deviceData));

            // Throws for any channel other than 1 or 2, so callers must pass only those two
            // values.
            Guid characteristic = GetChannelUuid(channel);

            // Read
            byte[] data = await ReadCharacteristicBytes(device, characteristic);
            if (data == null)
            {
                Logger.LogError("Channel {Channel} read failed failed.", channel);
                return default(TDeviceData);
            }

            // When the check fails, deviceData is left untouched and the caller receives default
            // instead.
            if (!BleDeviceEncoder.IsValidChannel(device.ScanDevice.Tag, device.ScanDevice.FirmwareVersion, 26, data, channel))
            {
                Logger.LogError("Data read not valid: {Data}", String.Join(" ", data.Select(s => s.ToString("X2"))));
                return default(TDeviceData);
            }

            // The same instance is both updated and returned, so ReadConfiguration keeps passing
            // one object through both channels.
            UpdateDataFromResult(device, deviceData, channel, data);
            return deviceData;
        }

        public async Task<bool> WriteConfiguration(IBluetoothDevice device, TDeviceData deviceData, IKey key, IKeyStore keyStore)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            if (deviceData == null)
                throw new ArgumentNullException(nameof(deviceData));

            if (key == null)
                throw new ArgumentNullException(nameof(key));

            if (keyStore == null)
                throw new ArgumentNullException(nameof(keyStore));


            // We'll use only this service
            device.SetDefaultService(DorririaDeviceData.UuidDevice);


            // Channel 1 is written first; if it fails, channel 2 is never written, which can leave
            // the device partly configured.
            if (!await WriteChannel1Configuration(device, deviceData, key, keyStore))
                return false;

            if (!await WriteChannel2Configuration(device, deviceData, key, keyStore))
                return false;


            return true;
        }

        /// <summary>
        /// Virtual for the same reason as ReadChannel1Configuration; by default it writes channel 1
        /// through the subclass hook.
        /// </summary>
        protected virtual async Task<bool> WriteChannel1Configuration(IBluetoothDevice device, TDeviceData deviceData, IKey key, IKeyStore keyStore)
        {
            return await WriteChannelConfiguration(device, deviceData, 1, key, keyStore);
        }

        protected static Guid GetChannelUuid(int channel)
        {
            switch (channel)
            {
                case 1:
                    return DorririaDeviceData.UuidChannel1;

                case 2:
                    return DorririaDeviceData.UuidChannel2;

                default:
                    // Reached for any channel value other than 1 or 2, for example 0 or 3.
                    throw new ApplicationException(string.Format("Channel {0} not handled.", channel));
            }
        }

        /// <summary>
        /// Checks the write value status.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="characteristic">The characteristic.</param>
        protected async Task<int> CheckWriteCharacteristic(IBluetoothDevice device, Guid characteristic)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            // The value -1 marks that no final status has been seen yet; it is also what the
            // caller receives on timeout.
            int checkValue = -1;
            // Because of the post-increment, the loop can read up to 101 times, one read after
            // each 100 ms wait, which comes to at least 10.1 s before giving up.
            int maxRetries = 100;
            int ntry = 0;
            do
            {
                // Waiting before every read means even the first read happens about 100 ms after
                // the write.
                await Task.Delay(100);

                byte[] data = await ReadCharacteristicBytes(device, characteristic);

                if ((data != null) && (data.Length > 0))
                {
                    // Only 0 and 255 end the polling; any other first byte, an empty array or null
                    // is treated as still pending.
                    if ((data[0] == 0) || (data[0] == 255))
                    {
                        checkValue = data[0];
                    }
                }

                // Each polled value is logged at trace level as hex bytes, or as NULL when the
                // read returned nothing.
                Logger.LogTrace("{MethodName} read: {bytes}.", nameof(CheckWriteCharacteristic), data != null ? String.Join(" ", data.Select(s => s.ToString("X2"))) : "NULL");
            }
            while ((checkValue == -1) && (ntry++ < maxRetries));

            return checkValue;
        }
    }

    /// <summary>
    /// Carries no data; the event itself tells listeners that the master key was written.
    /// </summary>
    public class MasterKeyWrittenEventArgs : EventArgs
    {
    }

    public class DisconnectEventArgs : EventArgs
    {
        /// <summary>
        /// The flag is set once in the constructor and exposed read-only.
        /// </summary>
        public DisconnectEventArgs(bool isCleanDisconnect)
        {
            IsCleanDisconnect = isCleanDisconnect;
        }

        public bool IsCleanDisconnect { get; }
    }
}
