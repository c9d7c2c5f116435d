using System;
using Newtonsoft.Json;

namespace GarlaVia
{
    /// <summary>
    /// Configuration for a single-channel 13xx device (1321), and the channel 1 part of the
    /// dual-channel one.
    /// </summary>
    public class Device13xx1ChData : Device13xxData
    {
        /// <summary>
        /// Defaults of a 1321: the same factory function as the dual-channel models, and timers at
        /// 1, the minimum a timed function accepts.
        /// </summary>
        public Device13xx1ChData()
        {
            Ch1Name = DefaultChannel1Name;
            Ch1Function = 0xa2;
            Ch1T1 = 1;
            Ch1T2 = 1;
            Ch1R = 0;
        }

        public const string DefaultChannel1Name = "Channel 1";

        public string Ch1Name { get; set; }
        public int Ch1Function { get; set; }
        public int Ch1T1 { get; set; }
        public int Ch1T2 { get; set; }
        public int Ch1R { get; set; }

        /// <summary>
        /// Same record as the dual-channel model: byte 5 holds the function code, bytes 6 and 7 T1
        /// and T2, byte 24 R. An unknown code drops the whole update, and any channel but 1 is
        /// ignored.
        /// </summary>
        public override void UpdateChannel(string deviceTag, int channel, byte[] data)
        {
            Device13xxFunction function;
            if (!Device13xxFunction.ByCode.TryGetValue(data[5], out function))
            {
                return;
            }

            if (channel == 1)
            {
                Ch1Function = function.Code;
                Ch1T1 = data[6];
                Ch1T2 = data[7];
                Ch1R = data[24];
            }
        }

        public override string GetName(int channel)
        {
            return channel == 1 ? Ch1Name : null;
        }

        public override void SetName(int channel, string name)
        {
            if (channel == 1)
            {
                Ch1Name = name;
            }
        }

        public override Device13xxFunction GetFunction(int channel)
        {
            Device13xxFunction function;
            if (channel == 1 && Device13xxFunction.ByCode.TryGetValue(Ch1Function, out function))
            {
                return function;
            }
            return null;
        }

        /// <summary>
        /// A timer the function does not use is zeroed, and one it uses is raised back to at least
        /// 1.
        /// </summary>
        public override void SetFunction(string tag, int channel, Device13xxFunction function)
        {
            if (function == null) throw new ArgumentNullException("function");

            if (channel == 1)
            {
                Ch1Function = function.Code;
                Ch1T1 = function.HasParameterT1 ? Math.Max(Ch1T1, 1) : 0;
                Ch1T2 = function.HasParameterT2 ? Math.Max(Ch1T2, 1) : 0;
            }
        }

        public override int GetT(int channel, int timer)
        {
            if (channel == 1)
            {
                return (timer == 1) ? Ch1T1 : Ch1T2;
            }
            return 0;
        }

        public override void SetT(int channel, int timer, int value)
        {
            if (channel == 1)
            {
                if (timer == 1)
                {
                    Ch1T1 = value;
                }
                else
                {
                    Ch1T2 = value;
                }
            }
        }

        public override int GetR(int channel)
        {
            return channel == 1 ? Ch1R : 0;
        }

        public override void SetR(int channel, int value)
        {
            if (channel == 1)
            {
                Ch1R = value;
            }
        }

        public override bool Normalize()
        {
            Ch1Name = Ch1Name?.Trim() ?? "";
            return true;
        }

        /// <summary>
        /// The 1321 advert has the dual-channel layout with one channel: a known function code in
        /// byte 4, channel and button status bits in bytes 6 and 7, and 11 bytes, or 15 from
        /// firmware 0x0d on.
        /// </summary>
        public static bool IsValidAdv(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVersion, byte[] data)
        {
            if (deviceTag != "1321")
            {
                throw new ApplicationException("Device with tag " + deviceTag + " not handled.");
            }

            var isValidLength = deviceFirmwareVersion >= 0x0d ? data.Length == 15 : data.Length == 11;
            return isValidLength
                && Device13xxFunction.ByCode.ContainsKey(data[4])
                && (data[6] | 0x11) == 0x11
                && (data[7] | 0x11) == 0x11;
        }

        /// <summary>
        /// A null json gives the defaults.
        /// </summary>
        public static Device13xx1ChData Deserialize(string json, string deviceTag)
        {
            return json == null
                ? new Device13xx1ChData()
                : JsonConvert.DeserializeObject<Device13xx1ChData>(json);
        }

        public static Device13xx1ChData Deserialize(IDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");

            return Deserialize(device.Configuration, device.Tag);
        }
    }
}
