/*
 * Holds a set of readings from a Bliss2 device: mode, set point, temperature, humidity, battery
 * and Wi-Fi levels, status, firmware and detected power supply. The values are parsed from JSON by
 * Bliss2ValuesExtensions.Deserialize and checked by IsValid against fixed ranges, with ToString
 * used in the error logs.
 */
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    public class Bliss2Values
    {
        public Bliss2Mode Mode { get; set; }
        public Bliss2Temperature SetPoint { get; set; }
        public Bliss2Temperature Temperature { get; set; }
        public int Humidity { get; set; }
        public int BatteryLevel { get; set; }
        public int WifiLevel { get; set; }
        public string Status { get; set; }
        public int FirmwareVersion { get; set; }
        public Bliss2DeviceType DeviceType { get; set; }
        [JsonConverter(typeof(Bliss2PowerSupplyConverter))]
        public Bliss2PowerSupply? PowerSupplyDetected { get; set; }

        /// <summary>
        /// Delegates parsing and does not validate; callers still need IsValid.
        /// </summary>
        public static Bliss2Values Deserialize(string json)
        {
            return Bliss2ValuesExtensions.Deserialize(json);
        }

        /// <summary>
        /// Every check runs, so each problem logs separately. Ranges are inclusive: humidity 0 to
        /// 100, battery 25 to 150 and Wi-Fi 0 to 255. For example, battery 24 or humidity 101
        /// fails, while battery 25 passes.
        /// </summary>
        public bool IsValid(ILogger logger = null)
        {
            var isInvalid = false;

            if (SetPoint == Bliss2Temperature.None)
            {
                logger?.LogError("Validation error on bliss2 measures (setPoint is invalid): {0}", ToString());
                isInvalid = true;
            }

            if (Humidity < 0 || Humidity > 100)
            {
                logger?.LogError("Validation error on bliss2 measures (humidity is invalid): {0}", ToString());
                isInvalid = true;
            }

            if (BatteryLevel < 25 || BatteryLevel > 150)
            {
                logger?.LogError("Validation error on bliss2 measures (battery level is invalid): {0}", ToString());
                isInvalid = true;
            }

            if (WifiLevel < 0 || WifiLevel > 255)
            {
                logger?.LogError("Validation error on bliss2 measures (wifi level is invalid): {0}", ToString());
                isInvalid = true;
            }

            // Auto is rejected as a detected supply, while a null value passes.
            if(PowerSupplyDetected != null && PowerSupplyDetected == Bliss2PowerSupply.Auto)
            {
                logger?.LogError("Validation error on bliss2 measures (power supply detected is invalid): {0}", ToString());
                isInvalid = true;
            }

            return !isInvalid;
        }

        public override string ToString()
        {
            return string.Format("[Bliss2Values: Temperature={0}, Status={1}, SetPoint={2}, Humidity={3}, Battery={4}, WiFi={5}, FwVer={6}, DeviceType={7}, Mode={8}, PowerSupplyDetected={9}]",
                Temperature, Status, SetPoint, Humidity, BatteryLevel, WifiLevel, FirmwareVersion, DeviceType, Mode, PowerSupplyDetected?.ToString());
        }
    }
}
