/*
 * Holds the editable settings of a two-channel 13xx device: a name, a function code, two timer
 * values and an R value for each channel, added on top of the channel 1 members inherited from
 * Device13xx1ChData. The constructor seeds defaults from the device tag, and UpdateChannel
 * overwrites one channel from a data frame. The Get/Set methods give Device13xxData a
 * channel-indexed view, which its GetChannelBytes packs back into bytes. Function codes from
 * frames are looked up in Device13xxFunction.ByCode before use. IsValidAdv is a separate static
 * check of an advertisement frame, and the Deserialize overloads rebuild an instance from stored
 * JSON or fall back to the tag defaults.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace GarlaVia
{
    /// <summary>
    /// Configuration for a dual-channel 13xx device.
    /// </summary>
    public class Device13xx2ChData : Device13xx1ChData
    {
        public Device13xx2ChData(string tag)
        {
            Ch1Name = DefaultChannel1Name;

            // Tags 1372, 1321 and 1322 start both channels on 0xa2, the code listed as "RI" in the
            // function table. Tag 13S2 starts them on 0xb1, listed as "TP", the only function
            // IsBlind accepts. Any other tag does not assign the function properties here.
            switch (tag)
            {
                case "1372":
                case "1321":
                case "1322":
                    Ch1Function = 0xa2;
                    Ch2Function = 0xa2;
                    break;
                case "13S2":
                    Ch1Function = 0xb1;
                    Ch2Function = 0xb1;
                    break;
            }

            // Timers start at 1, the T1Min/T2Min floor declared in Device13xxData, and R starts at
            // RMin, 0.
            Ch1T1 = 1;
            Ch1T2 = 1;
            Ch2Name = DefaultChannel2Name;
            Ch2T1 = 1;
            Ch2T2 = 1;
            Ch1R = 0;
            Ch2R = 0;
        }

        public const string DefaultChannel2Name = "Channel 2";

        public string Ch2Name { get; set; }
        public int Ch2Function { get; set; }
        public int Ch2T1 { get; set; }
        public int Ch2T2 { get; set; }
        public int Ch2R { get; set; }

        /// <summary>
        /// Reads the function code from data[5]. For channel 1 or 2 it also takes the timers from
        /// data[6] and data[7] and R from data[24], so data must hold at least 25 bytes. A channel
        /// number other than 1 or 2 changes nothing.
        /// </summary>
        public override void UpdateChannel(string deviceTag, int channel, byte[] data)
        {
            Device13xxFunction function;
            // An unknown code makes the whole frame be ignored, so neither channel's timers or R
            // are touched either.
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

            if (channel == 2)
            {
                Ch2Function = function.Code;
                Ch2T1 = data[6];
                Ch2T2 = data[7];
                Ch2R = data[24];
            }
        }

        public override string GetName(int channel)
        {
            if (channel == 1)
            {
                return Ch1Name;
            }
            if (channel == 2)
            {
                return Ch2Name;
            }
            return null;
        }

        public override void SetName(int channel, string name)
        {
            if (channel == 1)
            {
                Ch1Name = name;
            }

            if (channel == 2)
            {
                Ch2Name = name;
            }
        }

        /// <summary>
        /// Returns null both for a channel other than 1 or 2 and for a stored code that ByCode does
        /// not contain, so a null result does not tell the two cases apart.
        /// </summary>
        public override Device13xxFunction GetFunction(int channel)
        {
            Device13xxFunction function;
            if (channel == 1 && Device13xxFunction.ByCode.TryGetValue(Ch1Function, out function))
            {
                return function;
            }
            if (channel == 2 && Device13xxFunction.ByCode.TryGetValue(Ch2Function, out function))
            {
                return function;
            }
            return null;
        }

        /// <summary>
        /// Throws before any change when function is null. Otherwise it stores the code and then
        /// brings the channel's timers in line with it: a timer the function uses is raised to at
        /// least 1 (0 becomes 1, 12 stays 12), and a timer it does not use is set to 0. For
        /// example, choosing "DE" (T1 only) with T1 = 0 and T2 = 7 leaves T1 = 1 and T2 = 0.
        /// </summary>
        public override void SetFunction(string tag, int channel, Device13xxFunction function)
        {
            if (function == null) throw new ArgumentNullException("function");

            if (channel == 1)
            {
                Ch1Function = function.Code;

                // ensure that T1 and T2 have proper values
                if (function.HasParameterT1)
                {
                    Ch1T1 = Math.Max(Ch1T1, 1); // restore value from zero
                }
                else
                {
                    Ch1T1 = 0; // reset to default
                }
                // For tag 13S2, channel 1 keeps a nonzero T2 even when the function has no T2
                // parameter. This matches Device13xxData.GetChannelBytes, which writes T2 for 13S2
                // whatever the function.
                if (function.HasParameterT2 || tag == "13S2")
                {
                    Ch1T2 = Math.Max(Ch1T2, 1); // restore value from zero
                }
                else
                {
                    Ch1T2 = 0; // reset to default
                }
            }

            if (channel == 2)
            {
                Ch2Function = function.Code;
                // ensure that T1 and T2 have proper values
                if (function.HasParameterT1)
                {
                    Ch2T1 = Math.Max(Ch2T1, 1); // restore value from zero
                }
                else
                {
                    Ch2T1 = 0; // reset to default
                }
                // Channel 2 decides T2 from the function flag alone; the tag argument plays no
                // part in this branch.
                if (function.HasParameterT2)
                {
                    Ch2T2 = Math.Max(Ch2T2, 1); // restore value from zero
                }
                else
                {
                    Ch2T2 = 0; // reset to default
                }
            }
        }

        /// <summary>
        /// Any timer number other than 1 selects T2, so timer 0 or 3 reads T2; unknown channels
        /// read 0.
        /// </summary>
        public override int GetT(int channel, int timer)
        {
            if (channel == 1)
            {
                return (timer == 1) ? Ch1T1 : Ch1T2;
            }
            if (channel == 2)
            {
                return (timer == 1) ? Ch2T1 : Ch2T2;
            }
            return 0;
        }

        /// <summary>
        /// Values are stored as given, with no clamping to T1Min..T2Max. As in GetT, every timer
        /// number except 1 writes T2, and channels other than 1 and 2 are ignored.
        /// </summary>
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

            if (channel == 2)
            {
                if (timer == 1)
                {
                    Ch2T1 = value;
                }
                else
                {
                    Ch2T2 = value;
                }
            }
        }

        public override int GetR(int channel)
        {
            if (channel == 1)
            {
                return Ch1R;
            }
            if (channel == 2)
            {
                return Ch2R;
            }
            return 0;
        }

        public override void SetR(int channel, int value)
        {
            if (channel == 1)
            {
                Ch1R = value;
            }

            if (channel == 2)
            {
                Ch2R = value;
            }
        }

        /// <summary>
        /// Trims both names and turns a null name into an empty string; there is no failing case,
        /// so it returns true.
        /// </summary>
        public override bool Normalize()
        {
            Ch1Name = Ch1Name?.Trim() ?? "";
            Ch2Name = Ch2Name?.Trim() ?? "";
            return true;
        }

        /// <summary>
        /// Runs four local checks joined with &amp;&amp;, so a later check runs only when the
        /// earlier ones pass. Bytes 4 to 7 are indexed before the length test in IsValidAck, so
        /// data needs at least 8 bytes. Tag 1321 is not handled here and throws
        /// ApplicationException; Device13xxData.IsValidAdv sends that tag to Device13xx1ChData
        /// instead.
        /// </summary>
        public static bool IsValidAdv(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVersion, byte[] data)
        {
            bool IsValidFunctionOrValue()
            {
                switch (deviceTag)
                {
                    case "1322":
                    case "1372":
                        {
                            Device13xxFunction ch1FunctionOnly;
                            // An unknown channel 1 code in data[4] skips both returns and reaches
                            // the break, so the frame is invalid. A known channel-1-only code
                            // makes data[5] irrelevant; otherwise data[5] must also be a known
                            // code.
                            if (Device13xxFunction.ByCode.TryGetValue(data[4], out ch1FunctionOnly))
                            {
                                if (ch1FunctionOnly.IsChannel1Only)
                                {
                                    return true;
                                }

                                Device13xxFunction ch2Function;
                                return Device13xxFunction.ByCode.TryGetValue(data[5], out ch2Function);
                            }
                        }
                        break;
                    case "13S2":
                        {
                            Device13xxFunction ch1Function;
                            var isCh1FunctionDefined = Device13xxFunction.ByCode.TryGetValue(data[4], out ch1Function);
                            // Before device firmware 0x10, only the channel 1 function is checked.
                            // From 0x10 on, data[5] must also be between 0 and 100 or exactly
                            // 0x70, so 50 and 0x70 pass while 101 fails.
                            if (deviceFirmwareVersion < 0x10)
                            {
                                return isCh1FunctionDefined && ch1Function.IsBlind;
                            }

                            // ch.1: blind-only function; ch.2: none or any valid value for a Windowsill
                            var isCh2ValueValid = data[5] >= 0 && data[5] <= 100 || data[5] == 0x70;
                            return isCh1FunctionDefined && ch1Function.IsBlind && isCh2ValueValid;
                        }
                    default:
                        throw new ApplicationException("Device with tag " + deviceTag + " not handled.");
                }
                return false;
            }

            bool IsValidChannelStatus()
            {
                switch (deviceTag)
                {
                    case "1322":
                    case "1372":
                    case "13S2":
                        // Only bits 0 and 4 may be set, because OR-ing with 0x11 gives 0x11 only
                        // when no other bit is on. So 0x00, 0x01, 0x10 and 0x11 pass and 0x02
                        // fails. These are the same bits as the nonzero entry of
                        // Device13xxData.AdvChangeMask.
                        return (data[6] | 0x11) == 0x11;
                }
                throw new ApplicationException("Device with tag " + deviceTag + " not handled.");
            }

            bool IsValidButtonStatus()
            {
                switch (deviceTag)
                {
                    case "1322":
                    case "1372":
                    case "13S2":
                        // Applies the same bit rule as the channel status check to data[7].
                        return (data[7] | 0x11) == 0x11;
                }
                throw new ApplicationException("Device with tag " + deviceTag + " not handled.");
            }

            bool IsValidAck()
            {
                switch (deviceTag)
                {
                    // For 1322 and 1372, firmware 0x0d and later expects a 15-byte frame and older
                    // firmware expects 11 bytes.
                    case "1322":
                    case "1372":
                        // in release 1.3+ the last ack byte has been used to hold the error state
                        return deviceFirmwareVersion >= 0x0d
                            ? data.Length == 15
                            : data.Length == 11;
                    // For 13S2 the 15-byte length applies only to firmware 0x0d through 0x0f;
                    // firmware 0x0e needs 15 bytes, while 0x10 needs 11 again.
                    case "13S2":
                        return deviceFirmwareVersion >= 0x0d && deviceFirmwareVersion < 0x10
                            ? data.Length == 15
                            : data.Length == 11;
                    default:
                        throw new ApplicationException("Device with tag " + deviceTag + " not handled.");
                }
            }

            return IsValidFunctionOrValue()
                && IsValidChannelStatus()
                && IsValidButtonStatus()
                && IsValidAck();
        }

        /// <summary>
        /// The new modifier hides the static Deserialize inherited through Device13xx1ChData, so
        /// this type returns the two-channel class. The tag is used only to build defaults when
        /// json is null.
        /// </summary>
        public static new Device13xx2ChData Deserialize(string json, string deviceTag)
        {
            return json == null
                ? new Device13xx2ChData(deviceTag)
                : JsonConvert.DeserializeObject<Device13xx2ChData>(json);
        }

        /// <summary>
        /// Throws on a null device. A device with no stored configuration gets fresh defaults for
        /// its tag; otherwise its JSON is parsed.
        /// </summary>
        public static new Device13xx2ChData Deserialize(IDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");

            return device.Configuration == null
                ? new Device13xx2ChData(device.Tag)
                : Device13xx2ChData.Deserialize(device.Configuration, device.Tag);
        }
    }
}
