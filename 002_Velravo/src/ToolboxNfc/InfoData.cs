/*
 * Holds the identity fields that Execute copies onto a command after reading a device's info
 * block.
 */
using GarlaVia;

namespace ToolboxNfc
{
    public class InfoData
    {
        public string DeviceTag { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
    }
}
