/*
 * Computes CRCs through the .NET HashAlgorithm interface, one bit at a time and without a lookup
 * table. CrcParameters holds a catalogue description, CrcStdParams names the ready-made ones, and
 * Crc runs the calculation. The constructor derives the width mask and loads Init, HashCore shifts
 * each byte into the register, and HashFinal applies output reflection and XorOut and writes the
 * bytes. The register is instance state, so one Crc hashes one stream at a time.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace GarlaVia.CRC
{
    public enum CrcAlgorithms
    {
        Crc16Modbus,
    }

    /// <summary>
    /// Parameters of a CRC in the usual catalogue form: width, polynomial, initial value, input
    /// and output reflection, final XOR.
    /// </summary>
    public class CrcParameters
    {
        public CrcParameters(int width, ulong poly, ulong init, bool refIn, bool refOut, ulong xorOut)
        {
            Width = width;
            Poly = poly;
            Init = init;
            RefIn = refIn;
            RefOut = refOut;
            XorOut = xorOut;
        }

        public int Width { get; }
        public ulong Poly { get; }
        public ulong Init { get; }
        public bool RefIn { get; }
        public bool RefOut { get; }
        public ulong XorOut { get; }
    }

    public static class CrcStdParams
    {
        public static readonly IDictionary<CrcAlgorithms, CrcParameters> StandardParameters = new Dictionary<CrcAlgorithms, CrcParameters>
        {
            // "123456789" gives 0x4B37.
            { CrcAlgorithms.Crc16Modbus, new CrcParameters(16, 0x8005, 0xFFFF, true, true, 0x0000) },
        };
    }

    /// <summary>
    /// Bitwise CRC as a HashAlgorithm. The hash is the CRC value high byte first, so a CRC-16 of
    /// 0x4B37 gives { 0x4B, 0x37 }.
    /// </summary>
    public class Crc : HashAlgorithm
    {
        private readonly CrcParameters parameters;
        private readonly ulong mask;
        private ulong value;

        public Crc(CrcParameters parameters)
        {
            this.parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
            // In C#, 1UL << 64 shifts by 0 and would give a mask of 0, so width 64 gets all ones
            // directly. Width 16 gives 0xFFFF.
            mask = parameters.Width == 64 ? ulong.MaxValue : (1UL << parameters.Width) - 1;
            HashSizeValue = parameters.Width;
            Initialize();
        }

        public override void Initialize()
        {
            value = parameters.Init;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            var top = 1UL << (parameters.Width - 1);
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                ulong b = parameters.RefIn ? Reflect(array[i], 8) : array[i];
                // With RefIn, the byte is bit-reversed and then processed most significant bit
                // first against the unreflected Poly, which gives the reflected CRC. The byte is
                // aligned under the register's top 8 bits.
                value ^= b << (parameters.Width - 8);
                for (int j = 0; j < 8; j++)
                {
                    value = (value & top) != 0 ? (value << 1) ^ parameters.Poly : value << 1;
                }
                // This drops the bits shifted above Width, including the top bit that was tested
                // before each shift.
                value &= mask;
            }
        }

        protected override byte[] HashFinal()
        {
            var crc = ((parameters.RefOut ? Reflect(value, parameters.Width) : value) ^ parameters.XorOut) & mask;
            var result = new byte[(parameters.Width + 7) / 8];
            for (int i = 0; i < result.Length; i++)
            {
                // The bytes come out big-endian: for a crc of 0x1234, i = 0 writes 0x34 to
                // result[1] and i = 1 writes 0x12 to result[0].
                result[result.Length - 1 - i] = (byte)(crc >> (8 * i));
            }
            return result;
        }

        private static ulong Reflect(ulong v, int bits)
        {
            ulong r = 0;
            for (int i = 0; i < bits; i++)
            {
                // This reverses the low bits of v, so Reflect(0x8005, 16) gives 0xA001.
                r = (r << 1) | ((v >> i) & 1);
            }
            return r;
        }
    }
}
