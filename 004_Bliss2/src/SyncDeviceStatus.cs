/*
 * String values for a device's sync state: pending, synched, or an error for BLE, Sub-GHz or MQTT.
 */
namespace Bliss2
{
    public static class SyncDeviceStatus
    {
        public const string Pending = "PENDING";
        public const string Synched = "SYNCHED";
        public const string ErrorBle = "ERROR-BLE";
        public const string ErrorSubghz = "ERROR-SUBGHZ";
        public const string ErrorMqtt = "ERROR-MQTT";
    }
   }
