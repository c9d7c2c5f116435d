namespace GarlaVia
{
    /// <summary>
    /// Actuator commands. They share the Bliss2 cmd() layout; remove, name, acquisition and state
    /// commands are the Bliss2 ones sent to the actuator's address.
    /// </summary>
    public class ActuatorCommandSerializer : Bliss2CommandSerializer
    {
        public ActuatorCommandSerializer(int gwFirmwareVersion) : base(gwFirmwareVersion)
        {
        }

        /// <summary>
        /// Pairs the actuator: its mode and the thermostat it follows.
        /// </summary>
        public byte[] CreateAddDeviceCommand(Bliss2Address actuator, ActuatorMode mode, Bliss2Address blissSerial)
        {
            var serial = blissSerial.ToByteArray(false);
            return Create(actuator, Bliss2CommandType.AddActuator, (byte)mode, serial[0], serial[1], serial[2]);
        }

        public byte[] CreateChangeHumidity(Bliss2Address actuator, int infThreshold, int supThreshold)
        {
            return Create(actuator, Bliss2CommandType.SetActuatorHumidity, (byte)supThreshold, (byte)infThreshold);
        }
    }
}
