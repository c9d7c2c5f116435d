/*
 * Defines the shared contract for 13xx device configurations. Subclasses supply per-channel name,
 * function, timer and R accessors, and this class turns them into a 27-byte channel block. Its
 * static helpers pick the one- or two-channel subclass from the device tag, both when applying a
 * frame to a device's stored JSON and when validating an advertisement. FormatT turns a raw timer
 * value into text built from localized format strings.
 */
using System;
using Newtonsoft.Json;

namespace GarlaVia
{
    /// <summary>
    /// Base class for the configuration of 13xx devices.
    /// </summary>
    public abstract class Device13xxData : DorririaDeviceData
    {
        public override int DeviceNameLength => 12;
        public override int ChannelNameLength => 16;
        public override int GetSupportedButtonsCount(int channel) => 4;
        public const string DefaultName = "13.xx device";

        /// <summary>
        /// Byte 0 holds the function code, byte 1 T1, byte 2 T2, the name is copied from byte 3,
        /// byte 19 holds R, and other bytes stay 0. Byte 0 is 0 for a channel-1-only function on
        /// channel 2. Timers are written only when the function uses them, except T2 which is
        /// always written for 13S2, and R is written only for 13S2. For example, "LE" (0xa3, both
        /// timers) on channel 1 with T1 10 and T2 20 starts 0xa3, 10, 20.
        /// </summary>
        public override byte[] GetChannelBytes(string tag, int channel)
        {
            var function = GetFunction(channel);

            var nameBytes = GetValidChannelNameBytes(GetName(channel));

            var bytes = new byte[27];
            bytes[0] = (byte)((function.IsChannel1Only && channel == 2) ? 0 : function.Code);
            bytes[1] = (byte)(function.HasParameterT1 ? GetT(channel, 1) : 0);
            bytes[2] = (byte)((function.HasParameterT2 || tag == "13S2") ? GetT(channel, 2) : 0);
            Array.Copy(nameBytes, 0, bytes, 3, nameBytes.Length);
            bytes[19] = (byte)((tag == "13S2") ? GetR(channel) : 0);
            return bytes;
        }

        public abstract string GetName(int channel);
        public abstract void SetName(int channel, string name);

        public abstract Device13xxFunction GetFunction(int channel);
        public abstract void SetFunction(string tag, int channel, Device13xxFunction function);

        public const int ScenarioCount = 8;

        public abstract int GetT(int channel, int timer);
        public abstract void SetT(int channel, int timer, int value);

        /// <summary>
        /// Timer values run from 1 to 223, the range FormatT splits into three display scales.
        /// </summary>
        public const int T1Min = 1;
        public const int T1Max = 223;
        public const int T2Min = 1;
        public const int T2Max = 223;

        public abstract int GetR(int channel);
        public abstract void SetR(int channel, int value);

        public const int RMax = 30;
        public const int RMin = 0;

        public abstract bool Normalize();

        public static readonly byte[] AdvChangeMask = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x11, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Unknown tags throw NotSupportedException before the device is touched. The configuration
        /// is re-serialized and written back even when UpdateChannel ignores the frame, so a device
        /// without configuration ends up storing the tag defaults.
        /// </summary>
        public static void UpdateDeviceConfiguration(IDevice device, int channel, byte[] data)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (data == null) throw new ArgumentNullException("data");

            Device13xxData configuration;
            switch (device.Tag)
            {
                case "1321":
                    configuration = Device13xx1ChData.Deserialize(device);
                    break;
                case "1322":
                case "1372":
                case "13S2":
                    configuration = Device13xx2ChData.Deserialize(device);
                    break;
                default:
                    throw new NotSupportedException("Device " + device.Tag + " not handled by Device13xxData");
            }

            configuration.UpdateChannel(device.Tag, channel, data);

            device.Configuration = configuration.Serialize();
        }

        /// <summary>
        /// Values up to 59 are shown as they are, and 60 to 179 as value minus 59 (60 gives 1, 179
        /// gives 120). Values from 180 to 223 are shown as a min and sec pair, and anything above
        /// 223 gives an empty string.
        /// </summary>
        public static string FormatT(IPlatform platform, int value)
        {
            if (value <= 59)
            {
                return string.Format(platform.GetLocalizedString("device_1372_cfg_t_scale1_fmt"), value);
            }
            else if (value <= 179)
            {
                return string.Format(platform.GetLocalizedString("device_1372_cfg_t_scale2_fmt"), value - 59);
            }
            else if (value <= 223)
            {
                // Each step above 179 alternates sec between 30 and 0: 180 gives min 2 and sec 30,
                // 181 gives 3 and 0, and 223 gives 24 and 0.
                var min = ((value - 179) / 2) + 2;
                var sec = ((value - 1) % 2) * 30;
                return string.Format(platform.GetLocalizedString("device_1372_cfg_t_scale3_fmt"), min, sec);
            }
            return "";
        }

        /// <summary>
        /// SerializeObject is given this, so Json.NET writes the runtime subclass together with all
        /// its channel properties.
        /// </summary>
        public override string Serialize()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        /// <summary>
        /// Tag 1321 goes to the one-channel check and the other three tags go to Device13xx2ChData;
        /// an unknown tag throws NotSupportedException.
        /// </summary>
        public static bool IsValidAdv(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVersion, byte[] data)
        {
            switch (deviceTag)
            {
                case "1321":
                    return Device13xx1ChData.IsValidAdv(deviceTag, deviceFirmwareVersion, gatewayFirmwareVersion, data);
                case "1372":
                case "1322":
                case "13S2":
                    return Device13xx2ChData.IsValidAdv(deviceTag, deviceFirmwareVersion, gatewayFirmwareVersion, data);
                default:
                    throw new NotSupportedException("Device " + deviceTag + " not handled.");
            }
        }
    }
}
