namespace GarlaVia
{
    /// <summary>
    /// Advert of an EnOcean BLE push button.
    /// </summary>
    public static class ButtonEnoceanData
    {
        /// <summary>
        /// The data telegram is 9 bytes: sequence counter (4), switch status (1) and signature (4).
        /// The status holds the press action in bit 0 and the four buttons in bits 1 to 4, so it
        /// must be 0 to 0x1F.
        /// </summary>
        public static bool IsValidAdv(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVersion, byte[] data)
        {
            return data.Length == 9 && (data[4] | 0x1F) == 0x1F;
        }
    }
}
