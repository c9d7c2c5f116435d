/*
 * Reads an actuator's state() answer at fixed offsets into an ActuatorData. Set the address, then
 * call WithDeviceState, then Build; Build returns null if WithDeviceState was never called.
 */
using System;
using System.Text;

namespace GarlaVia
{
    /// <summary>
    /// Reads the gateway's answer to an actuator's state command:
    ///
    ///  state() = <nonce 2bytes> <device clock 5bytes BCD> <mode> <thermostat serial 3bytes>
    ///            <humidity sup> <humidity inf> <on/off> <temperature 2> <humidity> <firmware> <name>
    /// </summary>
    public class ActuatorDataBuilder
    {
        private Bliss2Address address;
        private ActuatorData data;

        public ActuatorDataBuilder WithDeviceAddress(Bliss2Address address)
        {
            this.address = address;
            return this;
        }

        public ActuatorDataBuilder WithDeviceState(Span<byte> state)
        {
            // Byte 7 is the mode; it also decides whether bytes 11 and 12 are read as thresholds.
            var mode = (ActuatorMode)state[7];
            data = new ActuatorData
            {
                Nonce = state[0] * 256 + state[1],
                Timestamp = Bliss2CommandDeserializer.DecodeBcd(state.Slice(2, 5)),
                Settings = new ActuatorSettings
                {
                    Mode = mode,
                    BlissSerialNumber = new Bliss2Address(Bliss2DeviceType.Thermostat, state.Slice(8, 3)).ToString(),
                    Humidity = mode == ActuatorMode.Dehumidifier || mode == ActuatorMode.Humidifier
                        ? new ActuatorHumiditySettings { SupThreshold = state[11], InfThreshold = state[12] }
                        : null,
                },
                Measures = new ActuatorValues
                {
                    Status = state[13] == 1 ? Bliss2Status.On : Bliss2Status.Off,
                    Temperature = Bliss2Temperature.Parse(state.Slice(14, 2)),
                    Humidity = state[16],
                    FirmwareVersion = state[17],
                },
                Name = Encoding.UTF8.GetString(state.Slice(18).ToArray()),
            };
            return this;
        }

        public ActuatorData Build()
        {
            return data;
        }
    }
}
