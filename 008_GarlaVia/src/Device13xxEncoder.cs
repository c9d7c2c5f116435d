/*
 * Builds button advertisement payloads for 13xx devices. EncodeButton updates the key counter in
 * KeyStore and passes the buffer through EncodeInputBufferForAdv with an IV from CreateIV.
 * CreateButtonAdv returns the same kind of buffer built without an IV and without that step.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GarlaVia
{
    public class Device13xxEncoder : BleDeviceWithPercentageEncoder
    {
        /// <summary>
        /// Encode button state with timestamp.
        /// </summary>
        public async Task<byte[]> EncodeButton(int buttonIndex, bool isPressed)
        {
            // update device key
            await KeyStore.UpdateKeyCounter(Key, 0);

            var iv = CreateIV();

            // Bit 0 carries the pressed state and bit buttonIndex marks the button, since << binds
            // tighter than |. Index 2 pressed gives 1 | 4 = 5, and a negative index sends 0.
            var bytes = buttonIndex >= 0
                ? (byte)((isPressed ? 1 : 0) | 1 << buttonIndex)
                : (byte)0;

            var inputBuffer = CreateInputBufferForAdv(iv, bytes, null, 0);
            return EncodeInputBufferForAdv(iv, inputBuffer);
        }

        public static byte[] CreateButtonAdv(int buttonIndex, bool isPressed)
        {
            var bytes = buttonIndex >= 0
                ? (byte)((isPressed ? 1 : 0) | 1 << buttonIndex)
                : (byte)0;

            return CreateInputBufferForAdv(null, bytes, null, 4);
        }
    }
}
