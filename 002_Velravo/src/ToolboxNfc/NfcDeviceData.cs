/*
 * Carries raw configuration bytes and the serial number read from a device.
 */
namespace ToolboxNfc
{
    public class NfcDeviceData
    {
        public byte[] Config { get; set; }
        public string SerialNumber { get; set; }
    }
}
