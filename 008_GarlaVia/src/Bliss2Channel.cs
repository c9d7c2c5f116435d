namespace GarlaVia
{
    /// <summary>
    /// Known values for the channel entry; the fields are static and not readonly, so they can be
    /// reassigned.
    /// </summary>
    public class Bliss2Channel
    {
        /// <summary>
        /// Value of type <see cref="Bliss2DictKey.CHANNEL"/> for "Ble" channel
        /// </summary>
        public static string Ble = "BLE";

        /// <summary>
        /// Value of type <see cref="Bliss2DictKey.CHANNEL"/> for "Mqtt" channel
        /// </summary>
        public static string Mqtt = "MQTT";
    }
}
