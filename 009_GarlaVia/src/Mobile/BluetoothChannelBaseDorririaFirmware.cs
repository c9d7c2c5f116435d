/*
 * Adds a firmware update over GATT characteristics to the channel. UpdateFirmware writes an
 * encoded length header carrying a checksum and polls the check characteristic for 0xFE. It then
 * streams the image in numbered 20-byte packets and polls again for 0xFF. A failed write or any
 * other check value logs an error and returns false. Progress is raised during streaming through
 * FirmwareUpdateProgress.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GarlaVia.Mobile {
    public abstract class BluetoothChannelBaseDorririaFirmware : BluetoothChannelBase {
        public BluetoothChannelBaseDorririaFirmware(IBluetoothService btService, ILogger logger) : base(btService, logger) { }

        /// <summary>
        /// Raised from the stream loop at packets 0, 23, 46 and so on, with bytes sent before that
        /// packet. The first event reports 0, and no event reports completion.
        /// </summary>
        public event EventHandler<FirmwareUpdateProgressEventArgs> FirmwareUpdateProgress;

        public async Task<bool> UpdateFirmware(IBluetoothDevice device, IKey masterKey, byte[] firmwareData) {
            if (device == null) {
                throw new ArgumentNullException(nameof(device));
            }

            if (masterKey == null) {
                throw new ArgumentNullException(nameof(masterKey));
            }

            if (firmwareData == null) {
                throw new ArgumentNullException(nameof(firmwareData));
            }

            // Selects the device service before any characteristic read or write below.
            device.SetDefaultService(DorririaDeviceData.UuidDevice);

            // Calculate padded firmware length
            var paddedFirmwareLength = firmwareData.Length;
            // Rounds up to a multiple of 16. For example, 1000 bytes: 1000/16 = 62, plus 1 is 63,
            // times 16 is 1008. A length of 1024 stays unchanged.
            if (paddedFirmwareLength % 16 != 0) {
                paddedFirmwareLength = ((paddedFirmwareLength / 16) + 1) * 16;
            }

            // Write firmware length            
            var encoder = BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), masterKey);
            // The header is 0x01, 0x00, 0x00, then the padded length as three big-endian bytes.
            // For example, 1008 = 0x0003F0 gives 0x00, 0x03, 0xF0. Three bytes hold lengths below
            // 16,777,216.
            var message = await encoder.EncodeFirmwareUpdate(
                new byte[] { 0x01, 0x00, 0x00, (byte)(paddedFirmwareLength / 256 / 256), (byte)(paddedFirmwareLength / 256), (byte)(paddedFirmwareLength % 256) },
                4);

            // Add checksum
            BitUtils.PutUInt32(BitUtils.Checksum32(firmwareData), message, 14, true);

            // Only the last two of the four delays are used here, for the header write and for
            // each stream packet.
            var (_, _, firmwareLengthWriteStreamDelay, firmwareDataWriteStreamDelay) = BleDeviceSupport.GetDeviceDelays(device.ScanDevice.Tag);

            // Write firmware length          
            this.Logger.LogTrace($"Writing firmware length.");
            if (!await WriteCharacteristic(device, DorririaDeviceData.UuidFirmwareWrite, message, firmwareLengthWriteStreamDelay)) {
                this.Logger.LogError("Error writing firmware length on device {Device}", device.ScanDevice.Tag);
                return false;
            }

            // Check firmware length
            this.Logger.LogTrace($"Checking firmware length write.");
            var checkValue = await CheckWriteFirmwareLength(device, DorririaDeviceData.UuidFirmwareCheck);
            // CheckWriteFirmware returns -1 when no reply is accepted, which formats with X2 as
            // "FFFFFFFF". Values 1 to 7 come back as device codes.
            if (checkValue != 0xfe) {
                this.Logger.LogError("Error checking firmware length on device {Device}. Error code: {Code}.", device.ScanDevice.Tag, checkValue.ToString("X2"));
                return false;
            }

            // Write firmware            
            this.Logger.LogTrace($"Writing firmware stream.");
            // The unpadded data is streamed, and the last packet is zero-filled to 16 bytes, so
            // the bytes sent total the padded length.
            if (!await WriteStreamCharacteristic(device, DorririaDeviceData.UuidFirmwareWrite, firmwareData, firmwareDataWriteStreamDelay)) {
                this.Logger.LogError("Error writing firmware data on device {Device}", device.ScanDevice.Tag);
                return false;
            }

            // Check firmware data
            checkValue = await CheckWriteFirmwareData(device, DorririaDeviceData.UuidFirmwareCheck);
            if (checkValue != 0xff) {
                this.Logger.LogError("Error checking firmware data on device {Device}. Error code: {Code}.", device.ScanDevice.Tag, checkValue.ToString("X2"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each packet is 0x02, a two-byte big-endian sequence number, 16 data bytes and a checksum
        /// byte. For example, 40 bytes go as three packets with ids 2, 3 and 4, and the last
        /// carries 8 data bytes and 8 zeros.
        /// </summary>
        private async Task<bool> WriteStreamCharacteristic(IBluetoothDevice device, Guid characteristic, byte[] data, int delay) {
            if (device == null) {
                throw new ArgumentNullException(nameof(device));
            }

            if (data == null) {
                throw new ArgumentNullException(nameof(data));
            }

            var d = data.ToList();
            var totalLength = d.Count;
            var streamWriteId = 1;
            int iterationCounter = 0;

            while (d.Count > 0) {
                // Incremented before use, so the first packet id is 2. Ids above 65535 wrap in the
                // two bytes.
                streamWriteId++;

                if (iterationCounter % 23 == 0) {
                    this.FirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(totalLength, totalLength - d.Count));
                }

                // The delay comes before every packet, including the first.
                await Task.Delay(delay);

                var buf = new byte[20];

                // In this iteration we copy min(length, 16) bytes from sourceData (that has length = length)
                var length = Math.Min(d.Count, 16);

                // Write prefix
                buf[0] = 0x02;
                buf[1] = (byte)(streamWriteId / 256);
                buf[2] = (byte)(streamWriteId % 256);

                // Copy data bytes
                for (int i = 0; i < length; i++) {
                    buf[i + 3] = d[i];
                }

                // If length != 16, we pad to 16
                if (length < 16) {
                    for (int i = length; i < 16; i++) {
                        buf[i + 3] = 0x00;
                    }
                }

                // Compute checksum
                buf[19] = 0x00;
                // The checksum is computed over the whole 20-byte buffer with byte 19 held at
                // zero.
                buf[19] = BitUtils.Checksum8(buf);

                Logger.LogTrace("Stream write: Length = {Legnth}, Count = {Count}, Data = {Data}", data.Length, data.Length - d.Count, string.Join(" ", buf.Select(s => s.ToString("X2"))));

                // Update queue
                d.RemoveRange(0, length);

                // Send data
                var resultado = await device.WriteCharacteristic(characteristic, buf.ToArray(), true);
                if (resultado.IsFailure) {
                    this.Logger.LogError("Error writing characteristic on {Characteristic}", characteristic);
                    return false;
                }

                iterationCounter++;
            }

            return true;
        }

        private Task<int> CheckWriteFirmwareLength(IBluetoothDevice device, Guid characteristic) {
            return CheckWriteFirmware(device, characteristic, 0x01);
        }

        private Task<int> CheckWriteFirmwareData(IBluetoothDevice device, Guid characteristic) {
            return CheckWriteFirmware(device, characteristic, 0x02);
        }

        /// <summary>
        /// Waits 100 ms, then reads the check characteristic. A reply is accepted only if it is 4
        /// bytes, its first byte equals checkType and its fourth is 1 to 7, 0xFE or 0xFF. The
        /// post-increment test allows 101 reads, at least about 10 seconds, before returning -1.
        /// </summary>
        private async Task<int> CheckWriteFirmware(IBluetoothDevice device, Guid characteristic, byte checkType) {
            if (device == null) {
                throw new ArgumentNullException(nameof(device));
            }

            int checkValue = -1;

            var maxRetries = 100;
            var ntry = 0;
            do {
                await Task.Delay(100);

                var data = await this.ReadCharacteristicBytes(device, characteristic);
                if (data != null && data.Length == 4 && data[0] == checkType) {
                    if ((data[3] >= 1 && data[3] <= 7) || data[3] == 0xfe || data[3] == 0xff) {
                        checkValue = data[3];
                    }
                }
                if (data != null) {

                    // Logs -1 until a reply has been accepted.
                    Logger.LogTrace(checkValue.ToString());
                    Logger.LogTrace(string.Join(" ", data.Select(s => s.ToString("X2"))));
                } else {
                    Logger.LogTrace("NULL READ");
                }

                if (checkValue != -1) {
                    break;
                }
            } while (ntry++ < maxRetries);

            return checkValue;
        }

        /// <summary>
        /// Reads at increasing offsets until a chunk shorter than 20 bytes arrives. For example, a
        /// 45-byte value is read as 20, 20 and 5. A value that is an exact multiple of 20 needs one
        /// more read, which returns empty. Any failed read returns null and drops the bytes
        /// gathered so far.
        /// </summary>
        protected async Task<byte[]> ReadCharacteristicBytes(IBluetoothDevice device, Guid characteristic) {
            if (device == null) {
                throw new ArgumentNullException(nameof(device));
            }

            List<Byte> resultData = new List<Byte>();

            byte[] data;
            do {
                var result = await device.ReadCharacteristic(characteristic, offset: (ushort)resultData.Count);
                data = result.Data;

                if (result.Status != BluetoothDeviceOperationStatus.Success) {
                    this.Logger.LogError("Characteristic read failed. Read status: {Status}", result.Status);
                    return null;
                }

                resultData.AddRange(result.Data);
            } while (data.Length >= 20);

            Logger.LogTrace("Data read: {Data}", string.Join(" ", resultData.Select(s => s.ToString("X2"))));

            return resultData.ToArray();
        }

        /// <summary>
        /// Sends the data in raw 20-byte chunks with no prefix or checksum, waiting delay before
        /// each chunk. Empty data writes nothing and returns true.
        /// </summary>
        protected async Task<bool> WriteCharacteristic(IBluetoothDevice device, Guid characteristic, byte[] data, int delay) {
            if (device == null) {
                throw new ArgumentNullException(nameof(device));
            }

            if (data == null) {
                throw new ArgumentNullException(nameof(data));
            }

            var d = data.ToList();

            while (d.Count > 0) {
                await Task.Delay(delay);

                var length = d.Count < 20 ? d.Count : 20;
                var toSend = d.Take(length);

                var resultado = await device.WriteCharacteristic(characteristic, toSend.ToArray(), false);
                if (resultado.IsFailure) {
                    this.Logger.LogError("Error writing characteristic on {Characteristic}", characteristic);
                    return false;
                }

                d.RemoveRange(0, length);
            }

            return true;
        }
    }
}
