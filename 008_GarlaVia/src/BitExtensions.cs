/*
 * Extension methods that write an unsigned integer into a caller-supplied byte array at an offset.
 * Each one checks that the array is non-null and long enough, then writes the most significant
 * byte first.
 */
using System;

namespace GarlaVia
{
    public static class BitExtensions
    {
        /// <summary>
        /// Writes the high byte at offset and the low byte at offset + 1, so 0x1234 gives 0x12,
        /// 0x34.
        /// </summary>
        public static void CopyToLe(this ushort value, byte[] array, int offset = 0)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (array.Length < offset + 2)
                throw new ArgumentException("Array is too short (length < offset + 2)");

            array[offset + 0] = (byte)((value & 0xFF00) >> 8);
            array[offset + 1] = (byte)((value & 0x00FF) >> 0);
        }

        public static void CopyToLe(this uint value, byte[] array, int offset = 0)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (array.Length < offset + 4)
                throw new ArgumentException("Array is too short (length < offset + 4)");

            array[offset + 0] = (byte)((value & 0xFF000000) >> 24);
            array[offset + 1] = (byte)((value & 0x00FF0000) >> 16);
            array[offset + 2] = (byte)((value & 0x0000FF00) >> 8);
            array[offset + 3] = (byte)((value & 0x000000FF) >> 0);
        }

        /// <summary>
        /// Writes only the low 24 bits, high byte first. For example 0x12345678 becomes 0x34, 0x56,
        /// 0x78, and the top byte is dropped without error.
        /// </summary>
        public static void CopyToLe3(this uint value, byte[] array, int offset = 0)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (array.Length < offset + 3)
                throw new ArgumentException("Array is too short (length < offset + 3)");

            array[offset + 0] = (byte)((value & 0x00FF0000) >> 16);
            array[offset + 1] = (byte)((value & 0x0000FF00) >> 8);
            array[offset + 2] = (byte)((value & 0x000000FF) >> 0);
        }
    }
}
