/*
 * Holds the settings of a single-channel 15xx dimmer: a name, a rate F1, three dimming parameters,
 * and a function code with memory and blackout flags. The constructor takes defaults from the tag.
 * UpdateChannel unpacks a data frame into the properties, and GetChannelBytes packs them back
 * using the same bit positions. The per-channel accessors act only on channel 1. The static part
 * validates advertisement frames, restores or creates an instance from a device's stored JSON, and
 * converts levels between a min-to-90 range and 0-to-100 percentages.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace GarlaVia
{
    /// <summary>
    /// Configuration for a 15xx dimmer device.
    /// </summary>
    public class Device15xxData : DorririaDeviceData
    {
        public override int DeviceNameLength => 12;
        public override int ChannelNameLength => 16;
        public override int GetSupportedButtonsCount(int channel) => 16;
        public const string DefaultName = "15.71";
        public const string DefaultChannel1Name = "Channel 1";
        public const int ScenarioCount = 8;

        public Device15xxData(string tag)
        {
            // F1 starts at 5, the lowest rate GetMinDimmingRate allows for tags other than
            // 1521LED. The function code starts at 1 for 1521LED and at 7 otherwise.
            Ch1Name = DefaultChannel1Name;
            // initialize with default values
            Ch1F1 = 5;
            Ch1T1DimOnOff = 0;
            Ch1T1DimRegulation = 0;
            Ch1T1DimScene = 0;
            if (tag == "1521LED")
            {
                Ch1T2Function = 1;
            }
            else
            {
                Ch1T2Function = 7;
            }
            Ch1T2Memory = 0;
            Ch1T2Blackout = 0;
        }

        public string Ch1Name { get; set; }
        public int Ch1F1 { get; set; }

        /// <summary>
        /// Lowest possible rate for the dimmer.
        /// </summary>
        public static int GetMinDimmingRate(string tag)
        {
            // 1521LED allows a rate of 1 and other tags 5. IsValidMinRate in IsValidAdv uses the
            // same lower bounds, with 60 (F1Max) as the upper one.
            return (tag == "1521LED") ? 1 : 5;
        }

        public int Ch1T1DimOnOff { get; set; }
        public int Ch1T1DimRegulation { get; set; }
        public int Ch1T1DimScene { get; set; }
        public int Ch1T2Function { get; set; }
        public int Ch1T2Memory { get; set; }
        public int Ch1T2Blackout { get; set; }


        public const int F1Max = 60;

        /// <summary>
        /// Reads the function code from the upper nibble of data[7] and looks it up for this tag;
        /// an unknown code leaves every property as it was. Only channel 1 is stored, so other
        /// channel numbers change nothing.
        /// </summary>
        public override void UpdateChannel(string tag, int channel, byte[] data)
        {
            var functionCode = BitUtils.MostSignificantNibble(data[7]);

            var function = Device15xxFunction.GetByCode(tag, functionCode);
            if (function == null) return;

            // Finds the first zero byte at or after index 8 and turns its position into a count
            // capped at ChannelNameLength. A zero at index 13 gives 5, and no zero at all gives
            // 16.
            var nameCountOrEOL = Array.IndexOf(data, (byte)0x00, 8);
            if (nameCountOrEOL != -1)
            {
                nameCountOrEOL -= 8;
                nameCountOrEOL = Math.Min(nameCountOrEOL, ChannelNameLength);
            }
            else
            {
                nameCountOrEOL = ChannelNameLength;
            }
            // The upper nibble of data[6] holds DimOnOff in its low two bits and DimScene in its
            // high two bits, and the lower nibble holds DimRegulation. For example, 0x9A gives
            // DimOnOff 1, DimScene 2 and DimRegulation 10. Bits 0 and 1 of data[7] become Memory
            // and Blackout.
            var onOffByte = BitUtils.MostSignificantNibble(data[6]);

            if (channel == 1)
            {
                Ch1F1 = data[5];
                Ch1T1DimOnOff = onOffByte & 0x03;
                Ch1T1DimScene = (onOffByte & 0x0c) >> 2;
                Ch1T1DimRegulation = BitUtils.LeastSignificantNibble(data[6]);
                Ch1T2Function = function.Code;
                Ch1T2Memory = BitUtils.Bit(data[7], 0);
                Ch1T2Blackout = BitUtils.Bit(data[7], 1);
            }
        }

        /// <summary>
        /// Always packs channel 1, whatever channel or tag is passed. Byte 1 rebuilds the data[6]
        /// layout, so scene 2, on/off 1 and regulation 10 give 0x9A again. Byte 2 puts the function
        /// in the upper nibble, blackout in bit 1 and memory in bit 0. Fields outside their Min/Max
        /// constants spill into neighbouring bits; DimOnOff 4, for example, sets a DimScene bit.
        /// </summary>
        public override byte[] GetChannelBytes(string deviceTag, int channel)
        {
            var nameBytes = GetValidChannelNameBytes(Ch1Name);

            // create channel data
            var bytes = new byte[27];
            bytes[0] = (byte)Ch1F1;
            bytes[1] = (byte)((Ch1T1DimScene << 6) | (Ch1T1DimOnOff << 4) | Ch1T1DimRegulation);
            bytes[2] = (byte)((Ch1T2Function << 4) | (Ch1T2Blackout << 1) | Ch1T2Memory);
            Array.Copy(nameBytes, 0, bytes, 3, nameBytes.Length);
            return bytes;
        }

        /// <summary>
        /// Like the accessors below, this serves channel 1 only. Other channels read as null, 0 or
        /// false, and writes to them are dropped.
        /// </summary>
        public string GetName(int channel)
        {
            return (channel == 1) ? Ch1Name : null;
        }

        public void SetName(int channel, string name)
        {
            // name must not be null, because it is trimmed before it is stored.
            if (channel == 1) { Ch1Name = name.Trim(); }
        }

        public Device15xxFunction GetFunction(string tag, int channel)
        {
            return (channel == 1) ? Device15xxFunction.GetByCode(tag, Ch1T2Function) : null;
        }

        public void SetFunction(int channel, Device15xxFunction function)
        {
            if (function == null) throw new ArgumentNullException("function");
            if (channel == 1) { Ch1T2Function = function.Code; }
        }

        public int GetF1(int channel)
        {
            return (channel == 1) ? Ch1F1 : 0;
        }

        public void SetF1(int channel, int value)
        {
            if (channel == 1) { Ch1F1 = value; }
        }

        public int GetDimOnoff(int channel)
        {
            return (channel == 1) ? Ch1T1DimOnOff : 0;
        }

        public void SetDimOnoff(int channel, int value)
        {
            if (channel == 1) { Ch1T1DimOnOff = value; }
        }

        public int GetDimScene(int channel)
        {
            return (channel == 1) ? Ch1T1DimScene : 0;
        }

        public void SetDimScene(int channel, int value)
        {
            if (channel == 1) { Ch1T1DimScene = value; }
        }

        public int GetDimRegulation(int channel)
        {
            return (channel == 1) ? Ch1T1DimRegulation : 0;
        }

        public void SetDimRegulation(int channel, int value)
        {
            if (channel == 1) { Ch1T1DimRegulation = value; }
        }

        public const int DimOnOffMin = 0;
        public const int DimOnOffMax = 3;
        public const int DimSceneMin = 0;
        public const int DimSceneMax = 3;
        public const int DimRegulationMin = 0;
        public const int DimRegulationMax = 15;

        public bool GetMemory(int channel)
        {
            return (channel == 1) && Ch1T2Memory == 1;
        }

        public void SetMemory(int channel, bool value)
        {
            if (channel == 1) { Ch1T2Memory = value ? 1 : 0; }
        }

        public bool GetBlackout(int channel)
        {
            return (channel == 1) && Ch1T2Blackout == 1;
        }

        public void SetBlackout(int channel, bool value)
        {
            if (channel == 1) { Ch1T2Blackout = value ? 1 : 0; }
        }

        /// <summary>
        /// Index 4 is the dimmer-rate byte that IsValidAdv range-checks, and index 6 has only bit 0
        /// set.
        /// </summary>
        public static readonly byte[] AdvChangeMask = new byte[] { 0x00, 0x00, 0x00, 0x00, 0xff, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00 };

        public override string Serialize()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        public bool Normalize()
        {
            Ch1Name = Ch1Name?.Trim() ?? "";
            return true;
        }

        /// <summary>
        /// As in the 13xx check, four local checks joined with &amp;&amp; stop at the first
        /// failure. An unknown tag throws ApplicationException from the first check, and bytes 4 to
        /// 7 are read before the length is tested.
        /// </summary>
        public static bool IsValidAdv(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVersion, byte[] data)
        {
            bool IsValidDimmerRate()
            {
                switch (deviceTag)
                {
                    case "1571":
                    case "1521":
                    case "1521LED":
                        var rate = data[4];
                        return rate >= 0 && rate <= 100;
                }
                throw new ApplicationException("Device with tag " + deviceTag + " not handled.");
            }

            bool IsValidMinRate()
            {
                var minRate = data[5];
                switch (deviceTag)
                {
                    case "1571":
                    case "1521":
                        return minRate >= 5 && minRate <= 60;
                    case "1521LED":
                        return minRate >= 1 && minRate <= 60;
                    default:
                        throw new ApplicationException("Device with tag " + deviceTag + " not handled.");
                }
            }

            bool IsValidButtonStatus()
            {
                switch (deviceTag)
                {
                    case "1571":
                    case "1521":
                    case "1521LED":
                        // data[7] may only be 0x00 or 0x01.
                        return (data[7] | 0x01) == 0x01;
                }
                throw new ApplicationException("Device with tag " + deviceTag + " not handled.");
            }

            bool IsValidAck()
            {
                switch (deviceTag)
                {
                    case "1571":
                    case "1521":
                        // 1571 and 1521 switch to 15-byte frames at firmware 0x13, while 1521LED
                        // switches at 0x05; older firmware expects 11 bytes.
                        return deviceFirmwareVersion >= 0x13
                            ? data.Length == 15 // for FW >= 1.9
                            : data.Length == 11;
                    case "1521LED":
                        return deviceFirmwareVersion >= 0x05
                            ? data.Length == 15 // for FW >= 1.5
                            : data.Length == 11;
                    default:
                        throw new ApplicationException("Device with tag " + deviceTag + " not handled.");
                }
            }

            return IsValidDimmerRate()
                && IsValidMinRate()
                && IsValidButtonStatus()
                && IsValidAck();
        }

        public static Device15xxData Deserialize(string json, string deviceTag)
        {
            return json == null
                ? new Device15xxData(deviceTag)
                : JsonConvert.DeserializeObject<Device15xxData>(json);
        }

        public static Device15xxData Deserialize(IDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");

            return device.Configuration == null
                ? new Device15xxData(device.Tag)
                : Device15xxData.Deserialize(device.Configuration, device.Tag);
        }

        /// <summary>
        /// With no stored configuration, the defaults take their name from device.Name. That test
        /// must run before the last line replaces device.Configuration. The frame is then applied,
        /// and the result is written back even if UpdateChannel ignored it.
        /// </summary>
        public static void UpdateDeviceConfiguration(IDevice device, int channel, byte[] data)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (data == null) throw new ArgumentNullException("data");

            var configuration = Device15xxData.Deserialize(device);
            if (device.Configuration == null) configuration.Ch1Name = device.Name; // a device created before configuring it with BLE
            configuration.UpdateChannel(device.Tag, channel, data);
            device.Configuration = configuration.Serialize();
        }

        /// <summary>
        /// Rescale value returned by a dimming module to a percentage.
        ///
        /// With a step of 5%, max 90%.
        /// </summary>
        public static int RescaleValuePercentage(int value, int min = 0, int step = 5)
        {
            // Values at or below min report 0. Otherwise [min, 90] maps linearly onto [0, 100],
            // and the result is rounded to a step using Math.Round's default to-even midpoint
            // rule. With min 5 and value 50: 100 × 45 / 85 = 52.94, which is 10.59 steps, rounded
            // to 11, giving 55. Inputs above 90 map above 100.
            if (value <= min) { return 0; }

            var value2 = Math.Round(RescaleRange(min, 90, 0, 100, value) / step) * step;
            return (int)value2;
        }

        /// <summary>
        /// Rescale a percentage to a value that can be sent to an actuator.
        ///
        /// With a step of 5%, max 90%.
        /// </summary>
        public static int RescaleCommandPercentage(int value, int min = 0, int step = 5)
        {
            // The percentage is first rounded to a multiple of step (52 becomes 50), then mapped
            // from [0, 100] onto [min, 90] and rounded. With min 5, 50 gives 85 × 50 / 100 + 5 =
            // 47.5, which rounds to the even 48. A result at or below min becomes 0, so 0% sends 0
            // rather than min.
            value = (int)Math.Round(((double)value) / step) * step;
            var value2 = Math.Round(RescaleRange(0, 100, min, 90, value));
            if (value2 <= min) { return 0; }

            return (int)value2;
        }

        private static double RescaleRange(int min, int max, int a, int b, int x)
        {
            // Maps x linearly from [min, max] to [a, b]. The product (b - a) × (x - min) is taken
            // in int arithmetic before the division in double.
            return ((b - a) * (x - min) / ((double)(max - min))) + a;
        }

    }
}
