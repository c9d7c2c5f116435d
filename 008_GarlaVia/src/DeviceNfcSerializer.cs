/*
 * Base contract for per-device NFC serializers: the factory picks one through CheckTag. The
 * Configuration helpers call Serialize with the Configuration command and no PIN, and call
 * Deserialize without a logger.
 */
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
public abstract class DeviceNfcSerializer
{
    public abstract bool CheckTag(string tag);
    public abstract byte[] Serialize(DeviceNfc data, NfcCommand? command, string pin, byte[] startingBuffer = null, bool toInnerRepresentation = false, ILogger logger = null);
    public abstract DeviceNfc Deserialize(byte[] config, string tag = null, ILogger logger = null);
    public abstract DeviceNfc JsonToData(string config);

    public virtual byte[] SerializeConfiguration(DeviceNfc data, bool toInnerRepresentation = false, ILogger logger = null)
    {
        return Serialize(data, NfcCommand.Configuration, null, null, toInnerRepresentation, logger);
    }

    public virtual DeviceNfc DeserializeConfiguration(byte[] config, string tag)
    {
        return Deserialize(config, tag);
    }
}
}
