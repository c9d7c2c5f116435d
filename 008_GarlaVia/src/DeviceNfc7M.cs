/*
 * A data model for 7M meters: Device7M wraps a Device7MData, which groups info, readings and
 * settings. Settings use public fields; LimitGroup3, LimitGroup4, LogicFunction3 and
 * InstallationValue are filled only by the 7M38 codec, and Readings.UtcTime only by the 7M38
 * deserializer.
 */
using System;

namespace GarlaVia
{
    public class Device7M : DeviceNfc
    {
        public string Name { get; set; }
        public Device7MData Data { get; set; }
        public string LastRead { get; set; }
        public string LastWrite { get; set; }

        /// <summary>
        /// No checks are done; every instance counts as valid.
        /// </summary>
        public override bool IsValid(Microsoft.Extensions.Logging.ILogger logger = null)
        {
            return true;
        }
    }
    public class Device7MData
    {
        public Device7MInfoBlock Info { get; set; }
        public Device7MReadings Readings { get; set; }
        public Device7MSettings Settings { get; set; }
    }
    public class Device7MInfoBlock
    {
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public int SoftwareReference { get; set; }
        public string HardwareReference { get; set; }
        public string IpAddress { get; set; }
    }
    public class Device7MReadings
    {
        public int UpdateCounter { get; set; }
        public int RunTime { get; set; }
        public Device7MCounterTariffSelector ActiveTariffs { get; set; }
        public double[] Counters { get; set; }
        /// <summary>
        /// Read from bytes 24 to 27 by the 7M38 deserializer.
        /// </summary>
        public int UtcTime { get; set; }
    }
    public class Device7MSettings
    {
        // Counter 01 - 16
        public Device7MCounter[] Counters;
        // Display Management
        public Device7MDisplay Display;
        // Counter description mode
        public string CounterDescriptionMode;
        // Limits
        public Device7MLimitGroup LimitGroup1;
        public Device7MLimitGroup LimitGroup2;
        // Calculated / Electronic Counter
        public Device7MLimitGroup LimitGroupE;
        // Logic function for Limits
        public Device7MLogicFunction LogicFunction1;
        public Device7MLogicFunction LogicFunction2;
        // IR Relay Combination
        public Device7MIrRelay IrRelay;
        // Communication
        public Device7MCommunication Communication;
        // User Configurable Text
        public Device7MUser User;
        // NFC
        public int DeviceNfcCommand;
        public string InsertedPassword;
        // Only MID 38 properties
        // Limits
        public Device7MLimitGroup LimitGroup3;
        /// <summary>
        /// Both groups hold four limits each, at buffer offsets 352 and 368 in the 7M38 layout.
        /// </summary>
        public Device7MLimitGroup LimitGroup4;
        // Logic function for Limits
        public Device7MLogicFunction LogicFunction3;
        // Other settings
        public double InstallationValue;
        /// <summary>
        /// Distinct from Readings.UtcTime; the 7M38 deserializer does not set this field.
        /// </summary>
        public int UtcTime;
    }
    public class Device7MCommunication
    {
        public double ModbusAddress { get; set; }
        public double ModbusSpeed { get; set; }
        public double ModbusStopBit { get; set; }
        public string ModbusParity { get; set; }
        public double MbusAddress { get; set; }
        public double MbusSpeed { get; set; }
        public double MbusSecondaryAddress { get; set; }
        public bool MbusOverwriteSecondaryAddress { get; set; }
    }
    public class Device7MCounter
    {
        public bool IsEnabled;
        public bool IsReset;
        public int Index;
        public int Parameter;
        public Device7MCounterTariffSelector TariffSelector;
        public double Exponent;

        public Device7MCounterConfiguration Configuration;
    }
    public class Device7MCounterConfiguration
    {
        public bool QuadrantI { get; set; }
        public bool QuadrantII { get; set; }
        public bool QuadrantIII { get; set; }
        public bool QuadrantIV { get; set; }
        public bool AbsoluteValue { get; set; }
        public bool InvertValue { get; set; }
    }
}
