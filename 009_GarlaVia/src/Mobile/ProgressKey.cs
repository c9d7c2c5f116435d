/*
 * Setup and firmware-update operation names as string keys; gateway firmware has a key distinct
 * from device firmware.
 */
namespace GarlaVia.Mobile
{
    public static class ProgressKey
    {
        public const string GatewaySetup = "GATEWAY-SETUP";
        public const string Bliss2Setup = "BLISS2-SETUP";
        public const string FirmwareUpdate = "FIRMWARE-UPDATE";
        public const string GatewayFirmwareUpdate = "GW-FIRMWARE-UPDATE";
    }
}
