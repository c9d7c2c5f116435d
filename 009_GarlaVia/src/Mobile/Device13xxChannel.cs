/*
 * Handles the model-specific parts of channel and scenario traffic for devices whose scan tag is
 * 1321, 13S2, 1372 or 1322, on top of DeviceChannelBase. In each of the three overrides, the tag
 * read from device.ScanDevice picks the branch. Tags 1321 and 13S2 skip channel-2 I/O entirely,
 * while 1372 and 1322 send it through the inherited read and write path with channel number 2.
 * PopulateScenarioData fills the channel bytes that the base AssociateScenario then encodes and
 * sends, and 13S2 switches from a two-byte to a one-byte layout at firmware 16. Any other tag
 * throws ApplicationException, after the null checks have passed.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarlaVia.Mobile
{
    public class Device13xxChannel : DeviceChannelBase<Device13xxEncoder, Device13xxData>
    {
        public Device13xxChannel(IBluetoothService btService, ILogger logger)
            : base(btService, logger)
        {
        }

        protected override Task<Device13xxData> ReadChannel2Configuration(IBluetoothDevice device, Device13xxData deviceData)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (deviceData == null)
            {
                throw new ArgumentNullException("deviceData");
            }
            switch (device.ScanDevice.Tag)
            {
                case "1321":
                case "13S2":
                    // No channel-2 read is made for these tags; the same deviceData object comes
                    // back unchanged in an already completed task.
                    return Task.FromResult(deviceData);
                case "1372":
                case "1322":
                    // Tags with a second channel read it through the inherited
                    // ReadChannelConfiguration with channel number 2.
                    return ReadChannelConfiguration(device, deviceData, 2);
                default:
                    throw new ApplicationException("Device " + device.ScanDevice.Tag + " not handled.");
            }
        }

        protected override Task<bool> WriteChannel2Configuration(IBluetoothDevice device, Device13xxData deviceData, IKey key, IKeyStore keyStore)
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
            switch (device.ScanDevice.Tag)
            {
                case "1321":
                case "13S2":
                    // Reports success without writing anything, matching the read side that skips
                    // channel 2 for these tags.
                    return Task.FromResult(true);
                case "1372":
                case "1322":
                    // Goes to the base WriteChannelConfiguration, which writes channel 2 to its
                    // own characteristic using the caller's key and key store.
                    return WriteChannelConfiguration(device, deviceData, 2, key, keyStore);
                default:
                    throw new ApplicationException("Device " + device.ScanDevice.Tag + " not handled.");
            }
        }

        protected override void PopulateScenarioData(IBluetoothDevice device, int ch1Value, int ch2Value, byte[] data)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            switch (device.ScanDevice.Tag)
            {
                case "1372":
                case "1321":
                case "1322":
                    // Two-byte layout, with -1 stored as 255 in its own byte: ch1Value 3 and
                    // ch2Value -1 give data[21] = 3 and data[22] = 255.
                    data[21] = (byte)(ch1Value == -1 ? 255 : ch1Value);
                    data[22] = (byte)(ch2Value == -1 ? 255 : ch2Value);
                    break;
                case "13S2":
                    // From firmware 16 on, both channels share byte 21 and data[22] is left as it
                    // is.
                    if (device.ScanDevice.FirmwareVersion >= 16)
                    {
                        if (ch1Value == -1)
                        {
                            // The top bit 128 is set over ch2Value: ch2Value 5 gives 128 | 5 =
                            // 133.
                            data[21] = (byte)(128 | ch2Value);
                        }
                        else
                        {
                            // When ch1Value is given, ch2Value is not written at all.
                            data[21] = (byte)ch1Value;
                        }
                    }
                    else
                    {
                        // Older 13S2 firmware keeps the same two-byte layout as the other tags.
                        data[21] = (byte)(ch1Value == -1 ? 255 : ch1Value);
                        data[22] = (byte)(ch2Value == -1 ? 255 : ch2Value);
                    }
                    break;
                default:
                    throw new ApplicationException("Device " + device.ScanDevice.Tag + " not handled.");
            }
        }
    }
}
