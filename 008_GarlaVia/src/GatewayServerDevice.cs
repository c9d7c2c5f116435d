/*
 * Holds a device's serial number, tag and whether it is paired.
 */
namespace GarlaVia
{
    public class GatewayServerDevice
    {
        public string SerialNumber { get; set; }
        
        public string Tag { get; set; }

        public bool IsPaired { get; set; }
    }
}
