/*
 * Supplies the 15xx specifics for DeviceChannelBase. Channel-2 read and write are no-ops that
 * return the given data or true without touching the device, and scenario data uses a single byte.
 * Only tags 1571, 1521 and 1521LED are accepted for scenarios.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarlaVia.Mobile
{
    public class Device15xxChannel : DeviceChannelBase<Device15xxEncoder, Device15xxData>
    {
        public Device15xxChannel(IBluetoothService btService, ILogger logger)
            : base(btService, logger)
        {
        }

        protected override Task<Device15xxData> ReadChannel2Configuration(IBluetoothDevice device, Device15xxData deviceData)
        {
            // There are no null checks here; deviceData is returned as given, even when it is
            // null.
            return Task.FromResult(deviceData);
        }

        protected override Task<bool> WriteChannel2Configuration(IBluetoothDevice device, Device15xxData deviceData, IKey key, IKeyStore keyStore)
        {
            return Task.FromResult(true);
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
            string tag = device.ScanDevice.Tag;
            // Any other tag throws ApplicationException before data is touched.
            if (!(tag == "1571") && !(tag == "1521") && !(tag == "1521LED"))
            {
                throw new ApplicationException("Device " + device.ScanDevice.Tag + " not handled.");
            }
            // A ch1Value of -1 sets the top bit over ch2Value, so ch2Value 4 gives 132. Otherwise
            // ch1Value alone goes to byte 21 and ch2Value is ignored.
            if (ch1Value == -1)
            {
                data[21] = (byte)(128 | ch2Value);
            }
            else
            {
                data[21] = (byte)ch1Value;
            }
        }
    }
}
