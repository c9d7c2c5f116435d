/*
 * Builds the byte form of each Bliss2 command that the gateway relays to a device. Every public
 * method only picks a command type and lays out its payload, then hands both to Create, which puts
 * the target address in front and, when the gateway firmware asks for it, the device model.
 * EncodeTemperature, EncodePrimaryMode and EncodeBcd are the shared building blocks, so the manual
 * timer, future program, away and schedule payloads all use the same layouts. The firmware version
 * is fixed at construction and is the only state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GarlaVia
{
    /// <summary>
    /// Bliss2 command (cmd()) writer, the inverse of Bliss2CommandDeserializer.
    ///
    /// Each command is <address 3bytes> [0x20 <model>] <cmd-key 1byte> <payload>; the gateway
    /// channel puts length and nonce in front and the signature after it. The model prefix is
    /// written for gateway firmware 24 and later.
    /// </summary>
    public class Bliss2CommandSerializer
    {
        /// <summary>
        /// Decides in Create whether the model prefix is written, so one serializer suits only
        /// gateways of one firmware level.
        /// </summary>
        protected readonly int gwFirmwareVersion;

        /// <summary>
        /// Constructs the serializer
        /// </summary>
        /// <param name="gwFirmwareVersion">Firmware version of the gateway that relays the commands</param>
        public Bliss2CommandSerializer(int gwFirmwareVersion)
        {
            this.gwFirmwareVersion = gwFirmwareVersion;
        }

        /// <summary>
        /// Gateway-wide commands are addressed to thermostat number 0, so from firmware 24 they
        /// carry the thermostat model.
        /// </summary>
        public byte[] CreateAddDeviceCommand() => Create(new Bliss2Address(Bliss2DeviceType.Thermostat, 0), Bliss2CommandType.AddBliss2);

        public byte[] CreateRemoveDeviceCommand(Bliss2Address address) => Create(address, Bliss2CommandType.DeleteDevice);

        public byte[] CreateListDevicesCommand() => Create(new Bliss2Address(Bliss2DeviceType.Thermostat, 0), Bliss2CommandType.GetDeviceList);

        public byte[] CreateGetCurrentMeasures(Bliss2Address address) => Create(address, Bliss2CommandType.GetActualState);

        public byte[] CreateGetDeviceStateCommand(Bliss2Address address) => Create(address, Bliss2CommandType.GetConfiguration);

        public byte[] CreateCalibrateCommand(Bliss2Address address) => Create(address, Bliss2CommandType.Calibrate);

        public byte[] CreateIdentificationCommand(Bliss2Address address) => Create(address, Bliss2CommandType.Identificate);

        public byte[] CreateSetDateTimeCommand(Bliss2Address address, DateTime dateTime)
        {
            // A 5-byte big-endian Unix time in seconds; an unspecified kind is taken as UTC.
            var epoch = new DateTimeOffset(DateTime.SpecifyKind(dateTime, dateTime.Kind == DateTimeKind.Local ? DateTimeKind.Local : DateTimeKind.Utc)).ToUnixTimeSeconds();
            // The five shifts write the low 40 bits most significant first, so an epoch of
            // 0x12345678 gives 00 12 34 56 78.
            return Create(address, Bliss2CommandType.SetDateTime, (byte)(epoch >> 32), (byte)(epoch >> 24), (byte)(epoch >> 16), (byte)(epoch >> 8), (byte)epoch);
        }

        /// <summary>
        /// A null zone is sent as an empty payload; the text has no terminator or length byte of
        /// its own.
        /// </summary>
        public byte[] CreateSetTimeZoneCommand(Bliss2Address address, string timezone) => Create(address, Bliss2CommandType.SetTimezone, Encoding.UTF8.GetBytes(timezone ?? ""));

        public byte[] CreateSetNameCommand(Bliss2Address address, string name) => Create(address, Bliss2CommandType.SetName, Encoding.UTF8.GetBytes(name ?? ""));

        public byte[] CreateSeasonCommand(Bliss2Address address, Bliss2Season season) => Create(address, Bliss2CommandType.SetSeason, (byte)season);

        public byte[] CreateUnitOfMeasureCommand(Bliss2Address address, Bliss2TemperatureUnitOfMeasure unit) => Create(address, Bliss2CommandType.SetUnitOfMeasure, (byte)unit);

        /// <summary>
        /// The magnitude is kept to its low 7 bits and the unit goes in bit 7, so 5 with a unit
        /// whose value is 1 gives 0x85.
        /// </summary>
        public byte[] CreateThermalDifferentialCommand(Bliss2Address address, Bliss2Temperature differential) => Create(address, Bliss2CommandType.SetThermalDifference, (byte)((differential.Temperature & 0x7F) | ((int)differential.UnitOfMeasure << 7)));

        /// <summary>
        /// Only the two value bytes are sent here, without the preset byte that EncodeTemperature
        /// adds.
        /// </summary>
        public byte[] CreateAntiFreezeCommand(Bliss2Address address, Bliss2Temperature temperature) => Create(address, Bliss2CommandType.SetOffTemperature, temperature.Byte1, temperature.Byte2);

        public byte[] CreatePrimaryModeCommand(Bliss2Address address, Bliss2PrimaryModeParameters primary) => Create(address, Bliss2CommandType.SetPrimaryMode, EncodePrimaryMode(primary));

        public byte[] CreateManualTimerCommand(Bliss2Address address, Bliss2ManualTimerParameters timer)
        {
            // A null timer is sent zeroed with its enable byte cleared.
            var payload = timer == null
                ? new byte[13]
                : EncodeTemperature(timer.SetPoint).Concat(EncodeBcd(timer.Stop)).Concat(EncodePrimaryMode(timer.Fallback)).Concat(new byte[] { 1 }).ToArray();
            // A filled timer is temperature (3), stop time (5), fallback mode (4) and enable byte,
            // 13 bytes, the same length as the zeroed null form.
            return Create(address, Bliss2CommandType.SetManualTimer, payload);
        }

        public byte[] CreateFutureProgramCommand(Bliss2Address address, Bliss2FutureProgramParameters program)
        {
            // Mode (4), start (5), stop (5), fallback (4) and enable byte make 19 bytes, matching
            // the zeroed form sent for a null program.
            var payload = program == null
                ? new byte[19]
                : EncodePrimaryMode(program.Mode).Concat(EncodeBcd(program.Start)).Concat(EncodeBcd(program.Stop)).Concat(EncodePrimaryMode(program.Fallback)).Concat(new byte[] { 1 }).ToArray();
            return Create(address, Bliss2CommandType.SetFutureProgram, payload);
        }

        public byte[] CreateAwayCommand(Bliss2Address address, Bliss2AwayParameters away)
        {
            // Enable flag, set point (3), fallback mode (4) and a trailing zero byte, 9 bytes in
            // all.
            var payload = new byte[] { (byte)(away.Enabled ? 1 : 0) }.Concat(EncodeTemperature(away.SetPoint)).Concat(EncodePrimaryMode(away.Fallback)).Concat(new byte[1]).ToArray();
            return Create(address, Bliss2CommandType.SetAway, payload);
        }

        public byte[] CreateScheduleCommand(Bliss2Address address, Bliss2AutomaticSchedule schedule)
        {
            // Six bytes a set point: temperature (3), day (1..7), hour, minute.
            var payload = new List<byte>();
            // A null Days or SetPoints list adds nothing, so an empty schedule is sent as the
            // command with no payload; two days of three set points give 36 bytes.
            foreach (var day in schedule.Days ?? new Bliss2AutomaticScheduleDay[0])
            {
                foreach (var setPoint in day.SetPoints ?? new Bliss2AutomaticScheduleSetPoint[0])
                {
                    payload.AddRange(EncodeTemperature(setPoint.SetPoint));
                    payload.Add((byte)day.Day);
                    payload.Add((byte)setPoint.Hour);
                    payload.Add((byte)setPoint.Minute);
                }
            }
            return Create(address, Bliss2CommandType.SetSchedule, payload.ToArray());
        }

        public byte[] CreateBlockCommand(Bliss2Address address, Bliss2BlockParameters block)
        {
            // Enable byte, then minimum and maximum; a null block disables it.
            var payload = new byte[5];
            if (block != null)
            {
                payload[0] = 1;
                // Min is copied from byte 1 and Max from byte 3, after the enable byte.
                block.Min.CopyTo(payload, 1);
                block.Max.CopyTo(payload, 3);
            }
            return Create(address, Bliss2CommandType.SetBlock, payload);
        }

        public byte[] CreateBrightnessCommand(Bliss2Address address, Bliss2Brightness brightness)
        {
            // 0 is automatic, otherwise the manual level.
            return Create(address, Bliss2CommandType.SetBrightness, (byte)(brightness.IsAuto ? 0 : brightness.ManualLevel.GetValueOrDefault()));
        }

        public byte[] CreateThermalInertiaCommand(Bliss2Address address, int inertia) => Create(address, Bliss2CommandType.SetThermalInertia, (byte)inertia);

        public byte[] CreateTemperatureOffsetCommand(Bliss2Address address, int offset)
        {
            // The offset is always encoded as a Celsius temperature and sent as its two value
            // bytes.
            var temperature = new Bliss2Temperature(offset, Bliss2TemperatureUnitOfMeasure.Celsius);
            return Create(address, Bliss2CommandType.SetTemperatureOffset, temperature.Byte1, temperature.Byte2);
        }

        public byte[] CreatePowerSupplyCommand(Bliss2Address address, Bliss2PowerSupply powerSupply) => Create(address, Bliss2CommandType.SetPowerSupply, (byte)powerSupply);

        /// <summary>
        /// Chooses whether the gateway runs on BLE alone or on BLE and Wi-Fi.
        /// </summary>
        public byte[] CreateSendGatewayFunctioningMode(bool onlyBle)
        {
            var mode = onlyBle ? GatewayFunctioningMode.BleOnly : GatewayFunctioningMode.BleWifi;
            return Create(new Bliss2Address(Bliss2DeviceType.Thermostat, 0), Bliss2CommandType.SetGatewayMode, (byte)mode);
        }

        /// <summary>
        /// 1 opens the configuration transaction and 0 closes it; the acquisition command below
        /// uses the same values.
        /// </summary>
        public byte[] CreateConfigurationCommand(Bliss2Address address, bool isBeginning) => Create(address, Bliss2CommandType.ConfigurationTransaction, (byte)(isBeginning ? 1 : 0));

        public byte[] CreateAcquisitionCommand(Bliss2Address address, bool isBeginning) => Create(address, Bliss2CommandType.AcquisitionTransaction, (byte)(isBeginning ? 1 : 0));

        protected byte[] Create(Bliss2Address address, Bliss2CommandType command, params byte[] payload)
        {
            // Firmware 24 and later expects the SpecifyModel key followed by the target's device
            // type before the command key.
            var model = gwFirmwareVersion >= 24
                ? new byte[] { (byte)Bliss2CommandType.SpecifyModel, (byte)address.DeviceType }
                : new byte[0];

            // The order is address, optional model prefix, command key, then payload.
            return address.ToByteArray(false).Concat(model).Concat(new[] { (byte)command }).Concat(payload).ToArray();
        }

        /// <summary>
        /// Three bytes, the two value bytes then the preset, used wherever a payload holds a full
        /// temperature.
        /// </summary>
        internal static byte[] EncodeTemperature(Bliss2Temperature temperature) => new[] { temperature.Byte1, temperature.Byte2, temperature.Preset };

        internal static byte[] EncodePrimaryMode(Bliss2PrimaryModeParameters primary)
        {
            // Always four bytes; a null primary mode is written as Off with
            // Bliss2Temperature.None, so the payload lengths above do not change.
            return new[] { (byte)(primary?.Mode ?? Bliss2Mode.Off) }.Concat(EncodeTemperature(primary?.ManualSetPoint ?? Bliss2Temperature.None)).ToArray();
        }

        /// <summary>
        /// Each of the five fields goes through BitUtils.ToBcdByte, and the year keeps only its
        /// last two digits, so 2031 is sent as 31.
        /// </summary>
        internal static byte[] EncodeBcd(DateTime dateTime)
        {
            // Day, month, two-digit year, hour, minute.
            return new[] { dateTime.Day, dateTime.Month, dateTime.Year % 100, dateTime.Hour, dateTime.Minute }.Select(BitUtils.ToBcdByte).ToArray();
        }
    }
}
