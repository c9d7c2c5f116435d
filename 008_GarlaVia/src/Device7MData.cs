/*
 * Holds decoded device settings as plain mutable objects: tariff flags, display options, limit
 * groups and their limits, logic functions, passwords and the IR relay setup. The deserializer
 * fills them from fixed byte offsets, so each field's range follows its source byte. For example,
 * bool flags come from single bits, and Device7MLimit.Function is either "LT" or "GT".
 */
using System;

namespace GarlaVia
{
    /// <summary>
    /// Each flag is one of bits 0x01 to 0x20 of a single byte, decoded by CreateTariffSelector.
    /// Higher bits of that byte are dropped.
    /// </summary>
    public class Device7MCounterTariffSelector
    {
        public bool Tariff1 { get; set; }
        public bool Tariff2 { get; set; }
        public bool Tariff3 { get; set; }
        public bool Tariff4 { get; set; }
        public bool Tariff5 { get; set; }
        public bool Tariff6 { get; set; }
    }

    public class Device7MDisplay
    {
        /// <summary>
        /// LcdReturnMode sets this to "AUTO", "KWH" or "HOLD" and throws on any other code.
        /// </summary>
        public string ScrollMode;
        /// <summary>
        /// This is a raw byte value from 0 to 255, stored without scaling.
        /// </summary>
        public double ScrollInterval;
        /// <summary>
        /// Both backlight values are raw bytes from 0 to 255, copied unchanged.
        /// </summary>
        public double BacklightIntensity;
        public double BacklightTimeOff;
        /// <summary>
        /// After a successful decode, Counter1 to Counter4 are always true, because
        /// LcdScrollParameters throws when any of their bits is clear.
        /// </summary>
        public bool Counter1;
        public bool Counter2;
        public bool Counter3;
        public bool Counter4;
        public bool Counter5;
        public bool Counter6;
        public bool Counter7;
        public bool Counter8;
        public bool Counter9;
        public bool Counter10;
        public bool Counter11;
        public bool Counter12;
        public bool ActivePower;
        public bool ReactivePower;
        public bool ApparentPower;
        public bool InstantaneousVoltage;
        public bool InstantaneousCurrent;
        public bool Frequency;
        public bool PowerAngle;
        public bool PowerFactor;
        public bool ActiveTarif;
        public bool ThdVoltage;
        public bool ThdCurrent;
        public double Contrast;
        public bool TouchKeyControl;
        public bool Counter13;
        public bool Counter14;
        public bool Counter15;
        public bool Counter16;
        public bool Counter17;
        public bool Counter18;
        public bool Counter19;
        public bool Counter20;
        public bool ActivePowerP1P3;
        public bool ReactivePowerQ1Q3;
        public bool ApparentPowerS1S3;
        public bool VoltageU1U3;
        public bool Uavg;
        public bool VoltageU12U31;
        public bool CurrentI1I3;
        public bool PowerFactorPF1PF3;
        public bool PowerAnglePA1PA3;
    }

    /// <summary>
    /// DeserializeSettings gives each group exactly four limits, and sets DelayTime and Histeresys
    /// only for groups 1 and 2.
    /// </summary>
    public class Device7MLimitGroup
    {
        public string Group;
        public Device7MLimit[] Limits;
        public double DelayTime;
        public double Histeresys;
    }

    public class Device7MLimit
    {
        /// <summary>
        /// Group E limits are always enabled. For groups 1 and 2 this starts false and is
        /// overwritten from separate flag bytes.
        /// </summary>
        public bool IsEnabled;
        public int Index;
        public int Parameter;
        public string Function;
        /// <summary>
        /// For group E this is a signed 32-bit value; for groups 1 and 2 it is an unsigned 16-bit
        /// value from 0 to 65535.
        /// </summary>
        public double CompareValue;
        public bool SwitchOnRelay;
    }

    public class Device7MLogicFunction
    {
        public string Type;
        public double Parameter1;
        public double Parameter2;
        public double Parameter3;
        public double Parameter4;
        /// <summary>
        /// Each function holds "AND" or "OR"; other codes throw while decoding.
        /// </summary>
        public string Function1;
        public string Function2;
        public string Function3;
        public double Length;
    }

    /// <summary>
    /// Each password is four characters, one per byte, with no trimming.
    /// </summary>
    public class Device7MUser
    {
        public string LevelOnePassword { get; set; }
        public string LevelTwoPassword { get; set; }
    }

    public class Device7MIrRelay
    {
        /// <summary>
        /// This is filled in a second step from its own byte, after the rest of the relay settings.
        /// </summary>
        public double OperatingMode { get; set; }
        public double OutputSignal { get; set; }
        public bool EnableGroup1 { get; set; }
        public bool EnableGroup2 { get; set; }
        public bool EnableGroupE { get; set; }
        public bool EnableLogicFunction1 { get; set; }
        public bool EnableLogicFunction2 { get; set; }
        public double PulseLength { get; set; }
    }
}
