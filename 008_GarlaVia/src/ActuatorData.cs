using System;

namespace GarlaVia
{
    /// <summary>
    /// A Bliss2 actuator as its gateway reports it. Timestamp is the device clock as it reads.
    /// </summary>
    public class ActuatorData
    {
        public string Name { get; set; }
        public ActuatorSettings Settings { get; set; }
        public ActuatorValues Measures { get; set; }
        public int Nonce { get; set; }
        public DateTime Timestamp { get; set; }

        public override string ToString()
        {
            return string.Format("[ActuatorData: Name={0}, Nonce={1}, Timestamp={2}, Measures={3}, Settings={4}]", Name, Nonce, Timestamp, Measures, Settings);
        }
    }

    /// <summary>
    /// The device type of the 1321 actuator on the Bliss2 sub-GHz network.
    /// </summary>
    public static class Actuator1321Helper
    {
        public const Bliss2DeviceType Type = Bliss2DeviceType.Actuator;
    }
}
