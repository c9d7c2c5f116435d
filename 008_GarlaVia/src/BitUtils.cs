/*
 * Static helpers for byte-level protocol work: reading and writing 16-, 32-, 48- and 64-bit
 * integers at an offset in either byte order, nibble and bit extraction, BCD conversion, hex
 * strings, and 8-bit, 32-bit and CRC-16 checks. The integer readers and writers pick the copy
 * order by XOR-ing the host's BitConverter.IsLittleEndian with the requested bigEndian flag. Bytes
 * are copied straight when host and wire order agree and reversed otherwise. None of the integer
 * helpers checks bounds, so an offset too close to the end throws IndexOutOfRangeException from
 * the array access.
 */
using System;
using System.Linq;

namespace GarlaVia
{
    public static class BitUtils
    {
        /// <summary>
        /// Returns the 16-bit value sign-extended to int. With bigEndian false, bytes 0x34, 0x12
        /// read as 0x1234 = 4660, and 0xFF, 0xFF read as -1.
        /// </summary>
        public static int GetInt16(byte[] array, int offset, bool bigEndian = false)
        {
            byte[] tmp = new byte[2];

            // True when host and requested order agree, so the bytes go to tmp as they appear;
            // otherwise they are swapped before BitConverter reads them in host order.
            if (BitConverter.IsLittleEndian ^ bigEndian)
            {
                tmp[0] = array[offset + 0];
                tmp[1] = array[offset + 1];
            }
            else
            {
                tmp[1] = array[offset + 0];
                tmp[0] = array[offset + 1];
            }

            return BitConverter.ToInt16(tmp, 0);
        }

        /// <summary>
        /// Same scheme as GetInt16 over four bytes; the result is signed, so a top byte of 0x80 or
        /// more yields a negative int.
        /// </summary>
        public static int GetInt32(byte[] array, int offset, bool bigEndian = false)
        {
            byte[] tmp = new byte[4];

            if (BitConverter.IsLittleEndian ^ bigEndian)
            {
                tmp[0] = array[offset + 0];
                tmp[1] = array[offset + 1];
                tmp[2] = array[offset + 2];
                tmp[3] = array[offset + 3];
            }
            else
            {
                tmp[3] = array[offset + 0];
                tmp[2] = array[offset + 1];
                tmp[1] = array[offset + 2];
                tmp[0] = array[offset + 3];
            }

            return BitConverter.ToInt32(tmp, 0);
        }

        /// <summary>
        /// Unsigned twin of GetInt32: bytes 0xFF, 0xFF, 0xFF, 0xFF give 4294967295 instead of -1.
        /// </summary>
        public static uint GetUInt32(byte[] array, int offset, bool bigEndian = false)
        {
            byte[] tmp = new byte[4];

            if (BitConverter.IsLittleEndian ^ bigEndian)
            {
                tmp[0] = array[offset + 0];
                tmp[1] = array[offset + 1];
                tmp[2] = array[offset + 2];
                tmp[3] = array[offset + 3];
            }
            else
            {
                tmp[3] = array[offset + 0];
                tmp[2] = array[offset + 1];
                tmp[1] = array[offset + 2];
                tmp[0] = array[offset + 3];
            }

            return BitConverter.ToUInt32(tmp, 0);
        }

        /// <summary>
        /// Reads a 6-byte unsigned value into a long by zero-filling the two missing bytes. On a
        /// little-endian host, little-endian input 0x01 0x00 0x00 0x00 0x00 0x00 gives 1.
        /// Big-endian input has byte 0 copied to tmp[5], where it becomes the most significant of
        /// the six bytes.
        /// </summary>
        public static long GetUInt48(byte[] array, int offset, bool bigEndian = false)
        {
            byte[] tmp = new byte[8];

            if (BitConverter.IsLittleEndian ^ bigEndian)
            {
                tmp[0] = array[offset + 0];
                tmp[1] = array[offset + 1];
                tmp[2] = array[offset + 2];
                tmp[3] = array[offset + 3];
                tmp[4] = array[offset + 4];
                tmp[5] = array[offset + 5];
                tmp[6] = 0;
                tmp[7] = 0;
            }
            else if (BitConverter.IsLittleEndian)
            {
                tmp[5] = array[offset + 0];
                tmp[4] = array[offset + 1];
                tmp[3] = array[offset + 2];
                tmp[2] = array[offset + 3];
                tmp[1] = array[offset + 4];
                tmp[0] = array[offset + 5];
                tmp[6] = 0;
                tmp[7] = 0;
            }
            else
            {
                // The host keeps the most significant byte first, so the six data bytes go to
                // tmp[2] through tmp[7] and the two high bytes tmp[0] and tmp[1] are zeroed.
                tmp[7] = array[offset + 0];
                tmp[6] = array[offset + 1];
                tmp[5] = array[offset + 2];
                tmp[4] = array[offset + 3];
                tmp[3] = array[offset + 4];
                tmp[2] = array[offset + 5];
                tmp[1] = 0;
                tmp[0] = 0;
            }

            return BitConverter.ToInt64(tmp, 0);
        }

        /// <summary>
        /// In the default unchecked context only the low 16 bits survive the cast to short, so
        /// 0x12345 is written as 0x2345.
        /// </summary>
        public static void PutInt16(int value, byte[] array, int offset, bool bigEndian = false)
        {
            byte[] bytes = BitConverter.GetBytes((short)value);
            // GetBytes yields host order; the copy keeps it when it matches the requested order
            // and reverses it otherwise, the same rule the readers use.
            if (BitConverter.IsLittleEndian ^ bigEndian)
            {
                array[offset + 0] = bytes[0];
                array[offset + 1] = bytes[1];
            }
            else
            {
                array[offset + 0] = bytes[1];
                array[offset + 1] = bytes[0];
            }
        }

        public static void PutInt32(int value, byte[] array, int offset, bool bigEndian = false)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian ^ bigEndian)
                for (int i = 0; i < 4; i++)
                    array[offset + i] = bytes[i];
            else
                for (int i = 0; i < 4; i++)
                    array[offset + i] = bytes[3 - i];
        }

        public static void PutUInt32(uint value, byte[] array, int offset, bool bigEndian = false)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian ^ bigEndian)
                for (int i = 0; i < 4; i++)
                    array[offset + i] = bytes[i];
            else
                for (int i = 0; i < 4; i++)
                    array[offset + i] = bytes[3 - i];
        }

        /// <summary>
        /// Forwards to PutUInt32 with bigEndian true; the Obsolete attribute makes the compiler
        /// warn at each call site.
        /// </summary>
        [Obsolete("Use PutUInt32 with bigEndian flag set instead.")]
        public static void PutUInt32Big(uint value, byte[] array, int offset)
        {
            PutUInt32(value, array, offset, true);
        }

        public static void PutInt64(long value, byte[] array, int offset, bool bigEndian = false)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian ^ bigEndian)
                for (int i = 0; i < 8; i++)
                    array[offset + i] = bytes[i];
            else
                for (int i = 0; i < 8; i++)
                    array[offset + i] = bytes[7 - i];
        }

        /// <summary>
        /// Writes the low six bytes of value and drops the top two, so only values below 2^48
        /// round-trip through GetUInt48. On a little-endian host, 0x010203040506 with bigEndian
        /// true writes 01 02 03 04 05 06.
        /// </summary>
        public static void PutUInt48(long value, byte[] array, int offset, bool bigEndian = false)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian ^ bigEndian)
                for (int i = 0; i < 6; i++)
                    array[offset + i] = bytes[i];
            else
                for (int i = 0; i < 6; i++)
                    array[offset + i] = bytes[5 - i];
        }

        /// <summary>
        /// Limits value to the range min to max, so Clamp(120, 0, 99) returns 99 and Clamp(-5, 0,
        /// 99) returns 0.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            if (value > max)
                return max;
            else if (value < min)
                return min;
            else
                return value;
        }

        /// <summary>
        /// Upper four bits shifted down: 0xA7 gives 10, while LeastSignificantNibble gives 7.
        /// </summary>
        public static int MostSignificantNibble(byte value)
        {
            return (value & 0xF0) >> 4;
        }

        public static int LeastSignificantNibble(byte value)
        {
            return (value & 0x0F);
        }

        /// <summary>
        /// Returns 0 or 1 for a bit index counted from the least significant bit; Bit(0x04, 2) is
        /// 1.
        /// </summary>
        public static int Bit(byte value, int index)
        {
            return (value & (1 << index)) >> index;
        }

        /// <summary>
        /// Formats each byte as two uppercase hex digits joined by separator, so {0x0A, 0xFF} gives
        /// "0A FF". An empty array gives an empty string.
        /// </summary>
        public static string EncodeHexString(byte[] bytes, string separator = " ")
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");

            return string.Join(separator, bytes.Select(x => x.ToString("X2")));
        }

        /// <summary>
        /// Removes every occurrence of separator, then parses two characters per byte, so "0A:FF"
        /// gives {0x0A, 0xFF}. The default separator differs from EncodeHexString's, so decoding
        /// that method's default output needs " " passed in. With an odd character count the last
        /// character is ignored, and a non-hex pair makes Convert.ToByte throw FormatException.
        /// </summary>
        public static byte[] DecodeHexString(string hex, string separator = ":")
        {
            if (hex == null)
                throw new ArgumentNullException("hex");

            if (!string.IsNullOrEmpty(separator))
            {
                hex = hex.Replace(separator, "");
            }

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            
            return bytes;
        }

        /// <summary>
        /// Packs the tens digit into the high nibble and the units into the low nibble, so 42
        /// becomes 0x42.
        /// </summary>
        public static byte ToBcdByte(int number)
        {
            if (number < 0 || number > 99)
            {
                throw new ArgumentException("Out of range [0,99]: " + number, "number");
            }

            return (byte) ((number/10 << 4) | (number%10));
        }

        /// <summary>
        /// Inverse of ToBcdByte: 0x42 gives 42. Nibbles above 9 are not rejected, so 0x1F gives
        /// 1*10 + 15 = 25.
        /// </summary>
        public static int FromBcdByte(byte value)
        {
            return ((value & 0xF0) >> 4) * 10 + (value & 0x0F);
        }

        /// <summary>
        /// Checksum8 is a summation of all bytes with truncation to the least significant byte.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">data</exception>
        public static byte Checksum8(byte[] data, int offset = 0, int? length = null)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            int checksum = 0;
            // With no length the sum runs from offset to the end of the array; with a length it
            // covers offset to offset + length - 1. A range past the end throws
            // IndexOutOfRangeException.
            int end = length == null ? data.Length : offset + length.Value;
            for (int i = offset; i < end; i++)
            {
                checksum += data[i];
                // Masking after each addition keeps checksum within one byte: 0xFF + 0x02 leaves
                // 0x01.
                checksum &= 0xff;
            }

            return (byte) checksum;
        }

        public static uint Checksum32(byte[] data, int offset = 0, int? length = null)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            long checksum = 0;
            int end = length == null ? data.Length : offset + length.Value;
            for (int i = offset; i < end; i++)
            {
                checksum += data[i];
                // Keeps the running sum modulo 2^32; the long accumulator lets the addition exceed
                // 32 bits before the mask trims it back.
                checksum &= 0xffffffff;
            }

            return (uint) checksum;
        }

        /// <summary>
        /// Computes a CRC-16 bit by bit, least significant bit first, with the reflected polynomial
        /// 0x8408, an initial value of 0xFFFF and a final complement. A size of 0 means the whole
        /// array, and a size beyond data.Length throws IndexOutOfRangeException.
        /// </summary>
        public static ushort CRC16(byte[] data, int size = 0)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            int currentByte;
            int crc = 0xFFFF;

            // An empty array returns the complement of the initial value, which truncates to 0.
            if (data.Length == 0)
                return (unchecked((ushort) (~crc)));

            if (size == 0)
                size = data.Length;

            for (int j = 0; j < size; j++)
            {
                currentByte = 0xFF & data[j];
                for (int i = 0; i < 8; i++)
                {
                    // When the low bit of crc differs from the next data bit, shift and XOR in the
                    // polynomial; otherwise only shift.
                    if (((crc & 0x0001) ^ (currentByte & 0x0001)) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0x8408;
                    }
                    else
                    {
                        crc >>= 1;
                    }

                    currentByte >>= 1;
                }
            }

            // Complements the register, then swaps the two bytes of the result. The low byte moves
            // up by the shift, and the old high byte, taken from the saved copy, fills the low
            // eight bits before the cast discards the rest. A complemented value of 0x1234 comes
            // out as 0x3412.
            currentByte = crc = ~crc;
            crc = (crc << 8) | ((currentByte >> 8) & 0xFF);
            return (unchecked((ushort) crc));
        }
    }
}
