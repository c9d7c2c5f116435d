/*
 * Abstract base for per-model device data. It holds fixed Guid identifiers and command codes, and
 * leaves channel encoding, button counts and JSON serialization to subclasses. Create builds fresh
 * data from an IDevice's tag, while Deserialize rebuilds it from stored JSON. Both switch on the
 * same tag set, so a new model needs a case in each.
 */
using System;

namespace GarlaVia
{
    public abstract class DorririaDeviceData : IDeviceData
    {
        #region Constants

        public static readonly Guid UuidDevice     = new Guid("d973f2e0-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidCommands   = new Guid("d973f2e2-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidChannel1   = new Guid("d973f2e3-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidChannel2   = new Guid("d973f2e4-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidFirmwareWrite   = new Guid("d973f2e5-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidFirmwareCheck   = new Guid("d973f2e6-b19e-11e2-9e96-0800200c9a66");
        
        /// <summary>
        /// Single-byte command codes declared as const, so code in other assemblies embeds each
        /// value at build time and must be rebuilt after a change.
        /// </summary>
        public const byte CommandButtonMode = 0x10;
        public const byte CommandName = 0x40;
        public const byte CommandAssociateMasterKey = 0x50;
        public const byte CommandAssociateSlaveKey = 0x51;
        public const byte CommandClearMasterKey = 0x52;
        public const byte CommandClearSlaveKey = 0x53;
        public const byte CommandAssociateEnocean = 0x60;
        public const byte CommandClearEnocean = 0x61;
        public const byte CommandClearAllEnoceans = 0x62;
        public const byte CommandAssociateScenario = 0x63;
        public const byte CommandClearScenario = 0x64;
        public const byte CommandCheckKeyMaster = 0x70;
        public const byte CommandCheckKeySlave = 0x71;
        public const byte CommandCheckKeyEnocean = 0x72;
        
        #endregion
        /// <summary>
        /// Byte lengths that each subclass allows for names; the two name helpers below pass them
        /// to DeviceSupport.GetNameBytes.
        /// </summary>
        public abstract int DeviceNameLength { get; }

        public abstract int ChannelNameLength { get; }

        #region Abstract and Virtual Members

        public abstract void UpdateChannel(string deviceTag, int channel, byte[] data);
        public abstract byte[] GetChannelBytes(string deviceTag, int channel);
        public abstract int GetSupportedButtonsCount(int channel);
        public abstract string Serialize();

        #endregion

        #region Public Methods
        /// <summary>
        /// Passes the concrete model's DeviceNameLength, so the limit comes from the subclass
        /// rather than the caller.
        /// </summary>
        public byte[] GetValidDeviceNameBytes(string name)
        {
            return DeviceSupport.GetNameBytes(name, DeviceNameLength);
        }

        public byte[] GetValidChannelNameBytes(string name)
        {
            return DeviceSupport.GetNameBytes(name, ChannelNameLength);
        }

        /// <summary>
        /// Maps device.Tag to a new data object: 1321 to Device13xx1ChData, 1372, 1322 and 13S2 to
        /// Device13xx2ChData, and 1571, 1521 and 1521LED to Device15xxData. 1YP2 yields null, so
        /// callers must handle a null result, and any other tag throws NotSupportedException.
        /// </summary>
        public static DorririaDeviceData Create(IDevice device)
        {
            switch (device.Tag)
            {
                case "1321":
                    return new Device13xx1ChData();
                case "1372":
                case "1322":
                case "13S2":
                    return new Device13xx2ChData(device.Tag);
                case "1571":
                case "1521":
                case "1521LED":
                    return new Device15xxData(device.Tag);
                case "1YP2":
                    return null;
                default:
                    throw new NotSupportedException($"Device {device.Tag} doesn't support common BLE device data");
            }
        }
        
        /// <summary>
        /// Mirrors Create for stored JSON, delegating to each subclass's static Deserialize with
        /// the same tag. Keep both tag lists identical so data created for a model can be read
        /// back.
        /// </summary>
        public static DorririaDeviceData Deserialize(string json, string tag)
        {
            switch (tag)
            {
                case "1321":
                    return Device13xx1ChData.Deserialize(json, tag);
                case "1372":
                case "1322":
                case "13S2":
                    return Device13xx2ChData.Deserialize(json, tag);
                case "1571":
                case "1521":
                case "1521LED":
                    return Device15xxData.Deserialize(json, tag);
                case "1YP2":
                    return null;
                default:
                    throw new NotSupportedException($"Device {tag} doesn't support common BLE device data");
            }
        }

        #endregion
    }
}
