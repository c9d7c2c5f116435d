namespace GarlaVia
{
    /// <summary>
    /// Settings of a Bliss2 actuator: what it does, and the serial number of the thermostat it
    /// follows.
    /// </summary>
    public class ActuatorSettings
    {
        public ActuatorMode Mode { get; set; }
        public string BlissSerialNumber { get; set; }
    }

    /// <summary>
    /// Humidity thresholds of an actuator, in percent.
    /// </summary>
    public struct ActuatorHumiditySettings
    {
        public int SupThreshold { get; set; }
        public int InfThreshold { get; set; }
    }
}
