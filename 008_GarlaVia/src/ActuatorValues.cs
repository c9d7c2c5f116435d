/*
 * Holds an actuator's measured on/off status, temperature, humidity and firmware version, checks
 * that humidity is a percentage, and serializes itself with the shared JSON settings.
 */
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    public class ActuatorValues
    {
        public string Status { get; set; }
        public Bliss2Temperature Temperature { get; set; }
        public int Humidity { get; set; }
        public int FirmwareVersion { get; set; }

        public bool IsValid(ILogger logger = null)
        {
            // 0 and 100 are valid; 101 fails, and the whole object is logged.
            if (Humidity < 0 || Humidity > 100)
            {
                logger?.LogError("Validation error on actuator measures (humidity is invalid): {0}", ToString());
                return false;
            }

            return true;
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, DeviceSupport.JsonSerializerSettings);
        }

        public override string ToString()
        {
            return string.Format("[ActuatorValues: Status={0}, Temperature={1}, Humidity={2}, FwVer={3}]", Status, Temperature, Humidity, FirmwareVersion);
        }
    }
}
