using System.Threading.Tasks;

namespace GarlaVia
{
    /// <summary>
    /// Encoder of devices that take a level as well as button presses (dimmers, blinds).
    /// </summary>
    public class BleDeviceWithPercentageEncoder : BleDeviceEncoder
    {
        protected BleDeviceWithPercentageEncoder()
        {
        }

        /// <summary>
        /// Encode a level with timestamp. Bit 0x80 marks a level and the value sits in the low 7
        /// bits, the form IsValidPercentage accepts (0 to 100). The advert carries no channel.
        /// </summary>
        public async Task<byte[]> EncodePercentage(int channel, int value)
        {
            // update device key
            await KeyStore.UpdateKeyCounter(Key, 0);

            var iv = CreateIV();
            var inputBuffer = CreateInputBufferForAdv(iv, (byte)(0x80 | value), null, 0);
            return EncodeInputBufferForAdv(iv, inputBuffer);
        }
    }
}
