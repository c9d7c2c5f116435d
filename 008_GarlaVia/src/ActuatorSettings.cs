/*
 * Holds an actuator's mode, the thermostat it follows and optional humidity thresholds. It
 * validates them, logging each problem, and converts them to and from JSON with the shared
 * DeviceSupport serializer settings.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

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
        public ActuatorHumiditySettings? Humidity { get; set; }

        public bool IsValid(ILogger logger = null)
        {
            // Every check runs before the result is returned, so each problem is logged.
            var isInvalid = false;

            // Only modes from Mirror to Humidifier in enum order are valid; any other number cast
            // to the enum fails.
            if (Mode < ActuatorMode.Mirror || Mode > ActuatorMode.Humidifier)
            {
                logger?.LogWarning("Validation error on actuator mode: {0}", Mode);
                isInvalid = true;
            }

            // Null thresholds are accepted; they appear only for the humidity modes.
            if (Humidity != null && !Humidity.Value.IsValid(logger))
            {
                isInvalid = true;
            }

            return !isInvalid;
        }

        public override string ToString()
        {
            return string.Format("[ActuatorSettings: Mode={0}, BlissSerialNumber={1}, Humidity={2}]", Mode, BlissSerialNumber, Humidity);
        }
    }

    /// <summary>
    /// Humidity thresholds of an actuator, in percent.
    /// </summary>
    public struct ActuatorHumiditySettings
    {
        public int SupThreshold { get; set; }
        public int InfThreshold { get; set; }

        public bool IsValid(ILogger logger = null)
        {
            // Together these keep 0 ≤ Inf ≤ Sup ≤ 100. For example, Inf 40 and Sup 60 pass, equal
            // values pass, and Inf 70 with Sup 60 fails.
            if (InfThreshold < 0 || SupThreshold > 100 || InfThreshold > SupThreshold)
            {
                logger?.LogWarning("Validation error on actuator humidity thresholds: {0}", ToString());
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            return string.Format("[ActuatorHumiditySettings: Inf={0}, Sup={1}]", InfThreshold, SupThreshold);
        }
    }

    public static class ActuatorSettingsExtensions
    {
        public static string Serialize(this ActuatorSettings settings)
        {
            // Null passes through as null instead of the JSON text "null".
            if (settings == null) return null;

            return JsonConvert.SerializeObject(settings, DeviceSupport.JsonSerializerSettings);
        }

        public static ActuatorSettings Deserialize(string json)
        {
            if (json == null) return null;

            return JsonConvert.DeserializeObject<ActuatorSettings>(json, DeviceSupport.JsonSerializerSettings);
        }
    }
}
