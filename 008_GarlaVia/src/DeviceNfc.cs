using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    /// <summary>
    /// Base of every device model that an NFC serializer reads and writes. Each model says itself
    /// whether its values can be written to the device.
    /// </summary>
    public abstract class DeviceNfc
    {
        public abstract bool IsValid(ILogger logger = null);
    }
}
