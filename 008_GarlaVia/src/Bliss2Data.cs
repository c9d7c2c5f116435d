using System;

namespace GarlaVia
{
    /// <summary>
    /// A Bliss2 thermostat as its gateway reports it: settings, measures, the nonce of the last
    /// accepted command and the device clock in UTC.
    /// </summary>
    public class Bliss2Data
    {
        public Bliss2Settings Settings { get; set; }
        public Bliss2Values Measures { get; set; }
        public int Nonce { get; set; }
        public DateTime Timestamp { get; set; }

        public override string ToString()
        {
            return string.Format("[Bliss2Data: Nonce={0}, Timestamp={1}, Measures={2}, Settings={3}]", Nonce, Timestamp, Measures, Settings);
        }
    }
}
