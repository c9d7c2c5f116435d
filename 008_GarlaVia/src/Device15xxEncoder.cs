/*
 * Builds 15xx advertisement payloads. EncodeButton updates the key counter in KeyStore and passes
 * a button buffer through EncodeInputBufferForAdv with an IV from CreateIV. EncodeBrightness hands
 * the level to the inherited EncodePercentage. The two static methods return button and brightness
 * buffers built without an IV.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GarlaVia
{
    public class Device15xxEncoder : BleDeviceWithPercentageEncoder
    {
        /// <summary>
        /// Encode button state with timestamp.
        /// </summary>
        public async Task<byte[]> EncodeButton(int channel, bool isPressed)
        {
            // update device key
            await KeyStore.UpdateKeyCounter(Key, 0);

            var iv = CreateIV();

            // The pressed state goes in bit 0 and the channel selects another bit: channel 3
            // pressed gives 1 | 8 = 9, and a negative channel sends 0.
            var bytes = channel >= 0
                ? (byte)((isPressed ? 1 : 0) | 1 << channel)
                : (byte)0;

            var inputBufferForAdv = CreateInputBufferForAdv(iv, bytes, null, 0);
            return EncodeInputBufferForAdv(iv, inputBufferForAdv);
        }

        /// <summary>
        /// Encode brightness.
        /// </summary>
        public async Task<byte[]> EncodeBrightness(int channel, int value)
        {
            return await EncodePercentage(channel, value);
        }

        public static byte[] CreateButtonAdv(int buttonIndex, bool isPressed)
        {
            var bytes = buttonIndex >= 0
                ? (byte)((isPressed ? 1 : 0) | 1 << buttonIndex)
                : (byte)0;

            return CreateInputBufferForAdv(null, bytes, null, 4);
        }

        public static byte[] CreateSetBrightnessAdv(int buttonIndex, int value)
        {
            // Bit 7 marks the brightness payload and the lower bits carry the value, so 50 becomes
            // 0x80 | 0x32 = 0xB2. The value must stay below 128 so that it leaves bit 7 to the
            // marker.
            var bytes = (byte)(0x80 | value);
            return CreateInputBufferForAdv(null, bytes, null, 4);
        }
    }
}
