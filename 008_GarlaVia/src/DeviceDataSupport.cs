/*
 * Static helpers that read and write 16-bit numbers and fixed-width, null-padded UTF-8 strings at
 * an offset in a byte array.
 */
using System.Text;

namespace GarlaVia
{
    public static class DeviceDataSupport
    {
        #region GET and PUT

        /// <summary>
        /// Reads offset as the high byte and offset+1 as the low byte, so 0x01, 0x02 gives 0x0102;
        /// PutInt16Le writes the same order.
        /// </summary>
        public static int GetInt16Le(byte[] dst, int offset)
        {
            return dst[offset] << 8 | dst[offset + 1];
        }

        public static string GetPaddedString(byte[] src, int offset, int length)
        {
            // Remove nulls from the right

            int actualLen = length;
            // Trailing zero bytes are trimmed, so an all-zero field gives "".
            while (actualLen > 0 && src[offset + actualLen - 1] == 0) 
                actualLen--;

            return actualLen > 0 ? Encoding.UTF8.GetString(src, offset, actualLen) : "";
        }

        public static void PutInt16Le(byte[] dst, int offset, int n)
        {
            dst[offset] = (byte)((n >> 8) & 0xff);
            dst[offset + 1] = (byte)(n & 0xff);
        }

        public static void PutPaddedString(byte[] dst, int offset, string s, int length)
        {
            int actualLen = s.Length;
            // Chars are dropped from the end until the encoded bytes fit the field, and the bytes
            // after them are zeroed.
            if (Encoding.UTF8.GetByteCount(s) > length)
            {
                // Try to reduce the input segment to fit it into the requested size
                actualLen--;
                char[] chars = s.ToCharArray();
                while (Encoding.UTF8.GetByteCount(chars, 0, actualLen) > length)
                    actualLen--;
            }
            int copiedCount = Encoding.UTF8.GetBytes(s, 0, actualLen, dst, offset);
            // Pad the rest with nulls
            for (int i = copiedCount; i < length; i++)
                dst[offset + i] = 0;
        }

        #endregion
    }
}
