/*
 * Catalogues each function a 13xx channel can run as a read-only entry with a code, a short tag
 * and flags for its timers and rearming. One table feeds the lookups by code and by tag and the
 * per-device, per-channel lists that ByPosition returns. The classification predicates look only
 * at the code or the tag, never at the flags, so a new entry is classified by where its code and
 * tag fall.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarlaVia
{
    public class Device13xxFunction
    {
        public Device13xxFunction(int code, bool hasT1, bool hasT2, bool canBeRearmed, string tag)
        {
            Code = code;
            HasParameterT1 = hasT1;
            HasParameterT2 = hasT2;
            CanBeRearmed = canBeRearmed;
            Tag = tag;
        }

        public readonly int Code;
        public readonly string Tag;
        public readonly bool HasParameterT1;
        public readonly bool HasParameterT2;
        public readonly bool CanBeRearmed;

        public bool IsChannel1Only => IsChannel1OnlyFunction(this);
        public bool IsChannel1SingleButton => IsChannel1SingleButtonFunction(this);
        public bool IsChannel1DoubleButton => IsChannel1DoubleButtonFunction(this);
        public bool IsForceChannel1Button => IsForceChannel1ButtonFunction(this);

        public bool IsOff => (Code == 0xab);
        public bool IsLight => IsLightFunction(this);
        public bool IsBlind => IsBlindFunction(this);

        /// <summary>
        /// Channel 1 starts from all 23 entries, and any other channel number starts from the 13
        /// entries that are not channel-1-only; table order is kept. 1372 drops "RIa", 1321 keeps
        /// only entries that are not channel-1-only, 1322 drops "TP", and 13S2 keeps only "TP", so
        /// 13S2 channel 2 yields an empty list. Each call returns a new array, and an unknown tag
        /// throws NotSupportedException.
        /// </summary>
        public static IList<Device13xxFunction> ByPosition(string tag, int channel)
        {
            var functions = channel == 1 ? byPosition1 : byPosition2;
            switch (tag)
            {
                case "1372":
                    return functions.Where(x => x.Tag != "RIa").ToArray(); // all functions with RIa removed
                case "1321":
                    return functions.Where(x => x.IsChannel1Only == false).ToArray(); // one-channel functions only
                case "1322":
                    return functions.Where(x => x.Tag != "TP").ToArray(); // non-blind functions only
                case "13S2":
                    return functions.Where(x => x.Tag == "TP").ToArray(); // blind functions only
            }
            throw new NotSupportedException("unknown tag: " + tag);
        }

        /// <summary>
        /// Row order is the order ByPosition returns. This field must stay above byPosition1,
        /// byPosition2, ByCode and ByTag, because static initializers run in text order and those
        /// fields read it. Codes and tags must be unique, since ToDictionary throws on a duplicate
        /// key and the type would then fail to initialize.
        /// </summary>
        private static Device13xxFunction[] functions =
        {
            new Device13xxFunction(0xab, false, false, false, "OFF"),
            new Device13xxFunction(0x02, false, false, false, "S02"),
            new Device13xxFunction(0x03, false, false, false, "S03"),
            new Device13xxFunction(0x04, false, false, false, "S04"),
            new Device13xxFunction(0x05, false, false, false, "S05"),
            new Device13xxFunction(0x06, false, false, false, "S06"),
            new Device13xxFunction(0x07, false, false, false, "S07"),
            new Device13xxFunction(0x08, false, false, false, "S08"),
            new Device13xxFunction(0xa1, false, false, false, "RM"),
            new Device13xxFunction(0xa2, false, false, false, "RI"),
            new Device13xxFunction(0xac, false, false, false, "RIa"),
            new Device13xxFunction(0xa3, true, true, false, "LE"),
            new Device13xxFunction(0xa4, true, false, false, "DE"),
            new Device13xxFunction(0xa5, true, false, true, "BE"),
            new Device13xxFunction(0xa6, true, false, true, "ME"),
            new Device13xxFunction(0xa7, true, false, true, "BP"),
            new Device13xxFunction(0xa8, true, false, true, "MP"),
            new Device13xxFunction(0xa9, true, false, false, "IT"),
            new Device13xxFunction(0xa0, true, false, false, "IP"),
            new Device13xxFunction(0xaa, true, false, false, "FZ"),
            new Device13xxFunction(0xb1, true, false, false, "TP"),
            new Device13xxFunction(0xb2, true, true, false, "VB"),
            new Device13xxFunction(0xb3, true, true, true, "CP"),
        };

        /// <summary>
        /// Functions available for channel 1 (id, display name and type), in protocol order.
        /// </summary>
        private static readonly IList<Device13xxFunction> byPosition1 = functions;

        /// <summary>
        /// Functions available for channel 2 (id, display name and type), in protocol order.
        /// </summary>
        private static readonly IList<Device13xxFunction> byPosition2 = functions.Where(x => x.IsChannel1Only == false).ToArray();

        /// <summary>
        /// Both configuration classes use this map to reject unknown codes from frames and from
        /// stored settings.
        /// </summary>
        public static readonly IDictionary<int, Device13xxFunction> ByCode = functions.ToDictionary(x => x.Code);
        public static readonly IDictionary<string, Device13xxFunction> ByTag = functions.ToDictionary(x => x.Tag);

        /// <summary>
        /// True for codes up to 0x08 and from 0xb1 up, which in the table are S02 to S08, TP, VB
        /// and CP. OFF at 0xab falls between these ranges and is allowed on both channels.
        /// </summary>
        public static bool IsChannel1OnlyFunction(int code)
        {
            return code <= 0x08 || code >= 0xb1;
        }

        /// <summary>
        /// Covers S02 to S08, codes 0x02 through 0x08, which are a subset of the channel-1-only
        /// codes.
        /// </summary>
        public static bool IsForceChannel1ButtonFunction(int code)
        {
            return code >= 0x02 && code <= 0x08;
        }

        public static bool IsChannel1OnlyFunction(Device13xxFunction function)
        {
            return IsChannel1OnlyFunction(function.Code);
        }

        /// <summary>
        /// VB and CP count as single-button and TP as double-button; all three are channel-1-only.
        /// </summary>
        public static bool IsChannel1SingleButtonFunction(Device13xxFunction function)
        {
            return function.Code == 0xb2 || function.Code == 0xb3;
        }

        public static bool IsChannel1DoubleButtonFunction(Device13xxFunction function)
        {
            return function.Code == 0xb1;
        }

        public static bool IsForceChannel1ButtonFunction(Device13xxFunction function)
        {
            return IsForceChannel1ButtonFunction(function.Code);
        }

        /// <summary>
        /// The answer depends on the tag: OFF, S02 to S08, RM, LE, FZ and TP are not light
        /// functions, and every other tag in the table is.
        /// </summary>
        public static bool IsLightFunction(Device13xxFunction function)
        {
            switch (function.Tag)
            {
                case "RI":
                case "RIa":
                case "DE":
                case "BE":
                case "ME":
                case "BP":
                case "MP":
                case "IT":
                case "IP":
                case "VB":
                case "CP":
                    return true;
            }
            return false;
        }

        public static bool IsBlindFunction(Device13xxFunction function)
        {
            return function.Tag == "TP";
        }
    }
}
