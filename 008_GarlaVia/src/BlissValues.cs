/*
 * Live readings of a thermostat: on/off status, temperature, battery and Wi-Fi level, and the
 * logger's temperature, thresholds and set point. The builder fills LoggerTOn and LoggerTOff from
 * its LoggerMin and LoggerMax.
 */
namespace GarlaVia
{
    public class BlissValues
    {
        public string Status { get; set; }
        public int Temperature { get; set; }
        public int BatteryLevel { get; set; }
        public int WifiLevel { get; set; }
        public int LoggerTemperature { get; set; }
        public int LoggerTOn { get; set; }
        public int LoggerTOff { get; set; }
        public int LoggerSetPoint { get; set; }

        public static BlissValues Deserialize(string json)
        {
            return BlissValuesExtensions.Deserialize(json);
        }
    }
}
