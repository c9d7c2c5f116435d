/*
 * Turns raw gateway answers into Bliss2Data. WithMeasures or WithDeviceState fills the builder's
 * fields from a byte span, and Build copies them into a new Bliss2Data. Both readers decode the
 * two-byte nonce big-endian and share ParseValues for the 12-byte values block. WithDeviceState
 * also converts the BCD clock to UTC and decodes the settings block. WithDeviceAddress sets the
 * device type stamped on values and also patches values already parsed, so it may come before or
 * after the readers. A field that no reader set keeps its default; for example, settings stay null
 * after WithMeasures alone.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GarlaVia
{
    /// <summary>
    /// Reads the gateway's answers to the Bliss2 system commands. Settings fields are encoded as
    /// in the matching Set commands (see Bliss2CommandSerializer).
    ///
    ///  measures()  = <nonce 2bytes> <values 12bytes>
    ///  state()     = <nonce 2bytes> <device clock 5bytes BCD, local> <values 12bytes> <settings>
    ///  values      = <mode> <set point 3> <temperature 2> <humidity> <battery> <wifi> <on/off> <firmware> <power supply detected>
    ///  settings    = <season> <unit> <differential> <anti-freeze 2> <primary 4> <manual timer 13> <future program 19>
    ///                <away 9> <offset 2> <inertia> <brightness> <power supply> <block 5> <schedule 6 each>
    ///  device list = <type> <address 3> for each paired device
    /// </summary>
    public class Bliss2DataBuilder
    {
        /// <summary>
        /// This type is used until WithDeviceAddress is called.
        /// </summary>
        private Bliss2DeviceType deviceType = Bliss2DeviceType.Thermostat;
        private Bliss2Values measures;
        private Bliss2Settings settings;
        private int nonce;
        private DateTime timestamp;

        public Bliss2DataBuilder WithDeviceAddress(Bliss2Address address)
        {
            deviceType = address.DeviceType;
            if (measures != null) measures.DeviceType = deviceType;
            return this;
        }

        public Bliss2DataBuilder WithMeasures(Span<byte> data)
        {
            // The nonce is big-endian: bytes 0x01 0x2C give 1 * 256 + 44 = 300. A span shorter
            // than 14 bytes throws at the slice below.
            nonce = data[0] * 256 + data[1];
            measures = ParseValues(data.Slice(2, 12));
            return this;
        }

        public Bliss2DataBuilder WithDeviceState(Span<byte> data, string tz)
        {
            nonce = data[0] * 256 + data[1];
            // Bytes 2 to 6 hold the clock in the local time of tz, and GetUtcDateTime turns it
            // into UTC.
            timestamp = Bliss2CommandDeserializer.DecodeBcd(data.Slice(2, 5)).GetUtcDateTime(tz);
            measures = ParseValues(data.Slice(7, 12));
            // The settings block runs from byte 19 to the end. ParseSettings reads the schedule
            // from its own byte 60, so this span needs at least 79 bytes in all.
            settings = ParseSettings(data.Slice(19));
            return this;
        }

        public List<Bliss2Address> ParseDevices(Span<byte> data)
        {
            var result = new List<Bliss2Address>();
            // Only whole 4-byte records are read. A 10-byte span yields two addresses and ignores
            // the last 2 bytes, and an empty span gives an empty list.
            for (int i = 0; i + 4 <= data.Length; i += 4)
            {
                result.Add(new Bliss2Address((Bliss2DeviceType)data[i], data.Slice(i + 1, 3)));
            }
            return result;
        }

        public Bliss2Data Build()
        {
            // This hands over the builder's own values and settings objects, so a second Build
            // shares them with the first.
            return new Bliss2Data
            {
                Settings = settings,
                Measures = measures,
                Nonce = nonce,
                Timestamp = timestamp,
            };
        }

        /// <summary>
        /// Status is On only when the byte equals 1, and every other value reads as Off. The mode
        /// and power supply bytes are cast to their enums without a range check.
        /// </summary>
        private Bliss2Values ParseValues(Span<byte> data)
        {
            return new Bliss2Values
            {
                Mode = (Bliss2Mode)data[0],
                SetPoint = Bliss2Temperature.Parse(data.Slice(1, 3)),
                Temperature = Bliss2Temperature.Parse(data.Slice(4, 2)),
                Humidity = data[6],
                BatteryLevel = data[7],
                WifiLevel = data[8],
                Status = data[9] == 1 ? Bliss2Status.On : Bliss2Status.Off,
                FirmwareVersion = data[10],
                PowerSupplyDetected = (Bliss2PowerSupply)data[11],
                DeviceType = deviceType,
            };
        }

        /// <summary>
        /// Offsets are relative to the settings block. Manual timer fields sit at 9 to 20 with
        /// their flag at 21, and future program fields at 22 to 39 with their flag at 40. A flag
        /// other than 1 leaves that group null, and the block group (flag 55, min 56, max 58) works
        /// the same way. Away is always built, with its enabled flag at 41. For brightness, a byte
        /// 53 of 0 means automatic with no level, while 40 gives IsAuto false and ManualLevel 40.
        /// </summary>
        private static Bliss2Settings ParseSettings(Span<byte> data)
        {
            return new Bliss2Settings
            {
                Season = (Bliss2Season)data[0],
                UnitOfMeasure = (Bliss2TemperatureUnitOfMeasure)data[1],
                ThermalDifferential = Bliss2Temperature.ParseDifferential(data[2]),
                AntiFreezeTemperature = Bliss2Temperature.Parse(data.Slice(3, 2)),
                Primary = Bliss2CommandDeserializer.DecodePrimaryMode(data.Slice(5, 4)),
                ManualTimer = data[21] == 1 ? new Bliss2ManualTimerParameters
                {
                    SetPoint = Bliss2Temperature.Parse(data.Slice(9, 3)),
                    Stop = Bliss2CommandDeserializer.DecodeBcd(data.Slice(12, 5)),
                    Fallback = Bliss2CommandDeserializer.DecodePrimaryMode(data.Slice(17, 4)),
                } : null,
                FutureProgram = data[40] == 1 ? new Bliss2FutureProgramParameters
                {
                    Mode = Bliss2CommandDeserializer.DecodePrimaryMode(data.Slice(22, 4)),
                    Start = Bliss2CommandDeserializer.DecodeBcd(data.Slice(26, 5)),
                    Stop = Bliss2CommandDeserializer.DecodeBcd(data.Slice(31, 5)),
                    Fallback = Bliss2CommandDeserializer.DecodePrimaryMode(data.Slice(36, 4)),
                } : null,
                Away = new Bliss2AwayParameters
                {
                    Enabled = data[41] == 1,
                    SetPoint = Bliss2Temperature.Parse(data.Slice(42, 3)),
                    Fallback = Bliss2CommandDeserializer.DecodePrimaryMode(data.Slice(45, 4)),
                },
                TemperatureOffset = Bliss2Temperature.Parse(data.Slice(50, 2)).Temperature,
                ThermalInertia = data[52],
                Brightness = new Bliss2Brightness { IsAuto = data[53] == 0, ManualLevel = data[53] == 0 ? null : data[53] },
                PowerSupplySet = (Bliss2PowerSupply)data[54],
                Block = data[55] == 1 ? new Bliss2BlockParameters
                {
                    Min = Bliss2Temperature.Parse(data.Slice(56, 2)),
                    Max = Bliss2Temperature.Parse(data.Slice(58, 2)),
                } : null,
                AutomaticSchedule = new Bliss2AutomaticSchedule { Days = Bliss2CommandDeserializer.DecodeScheduleDays(data.Slice(60)) },
            };
        }
    }
}
