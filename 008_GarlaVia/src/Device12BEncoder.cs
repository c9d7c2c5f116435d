/*
 * Builds and reads the 18-byte header that comes before a 12B2 payload. Encode12B2Header packs the
 * source, the PIN flag and value, the payload length, a 4-byte counter and a CRC-32 of the
 * payload. It then signs header bytes 1–13 with a 4-byte AES-CCM tag, keyed by Key.Secret, with an
 * IV built from the counter. Decode12B2Header returns only the source, flags, length and CRC, and
 * does not read the PIN, counter or signature.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Globalization;
using System.Linq;

namespace GarlaVia
{
    public class Device12B2HeaderInfo
    {
        public Device12B2Source Source { get; set; }

        public Device12B2Flags Flags { get; set; }

        public int PayloadLength { get; set; }

        public uint Crc32 { get; set; }

        public bool IsPinEnabled => (Flags & Device12B2Flags.PinEnabled) != 0;
    }

    public class Device12B2Encoder : BleDeviceEncoder
    {
        /// <summary>
        /// The layout is: 0 source, 1 flags, 2–3 PIN, 4–5 length, 6–9 counter, 10–13 CRC-32, 14–17
        /// signature.
        /// </summary>
        public const int HeaderLength = 18;

        public byte[] Encode12B2Header(byte[] payload, byte[] counter, Device12B2Source source, string pin = null, bool skipSignature = false)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }

            if (counter == null)
            {
                throw new ArgumentNullException("counter");
            }

            if (counter.Length != 4)
            {
                throw new ArgumentException("Counter must be 4 bytes long");
            }

            // NumberStyles.None accepts only digits, so signs, spaces and separators are rejected.
            if (pin != null && !int.TryParse(pin, NumberStyles.None, null, out var pin_))
            {
                throw new ArgumentException("Pin must be a valid 4 digit number (got " + pin + ")");
            }

            var header = new byte[HeaderLength];

            header[0] = (byte)source;
            header[1] = (byte)(pin == null ? 0 : 1);
            // The PIN takes the two bytes at offset 2, before the 2-byte length at offset 4.
            BitUtils.PutInt16(pin == null ? 0 : int.Parse(pin), header, 2, true);
            BitUtils.PutInt16(payload.Length, header, 4, true);
            counter.CopyTo(header, 6);
            BitUtils.PutUInt32(Device12B2Encoder.Crc32(payload), header, 10, true);
            // The signed block is bytes 1–13, so the source byte and the signature itself are
            // excluded. With skipSignature, bytes 14–17 are left as zeros.
            var signature = skipSignature ? new byte[4] : GetSignature(header.Skip(1).Take(13).ToArray(), counter);
            signature.CopyTo(header, 14);

            return header;
        }

        public Device12B2HeaderInfo Decode12B2Header(byte[] header)
        {
            if (header == null)
            {
                throw new ArgumentNullException("header");
            }

            // Longer buffers are accepted, and only the first 18 bytes are read.
            if (header.Length < HeaderLength)
            {
                throw new ArgumentException(string.Format("Header must be {0} byte long (got {1})", HeaderLength, header.Length));
            }

            return new Device12B2HeaderInfo
            {
                Source = (Device12B2Source)header[0],
                Flags = (Device12B2Flags)header[1],
                PayloadLength = BitUtils.GetInt16(header, 4, true),
                Crc32 = BitUtils.GetUInt32(header, 10, true)
            };
        }

        /// <summary>
        /// With a 32-bit MAC and only associated data, CCM encrypts nothing, and DoFinal writes
        /// just the 4-byte tag.
        /// </summary>
        private byte[] GetSignature(byte[] blob, byte[] counter)
        {
            var signature = new byte[4];
            var iv = CreateIV(counter);
            var cipher = new CcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(Key.Secret), 32, iv));
            cipher.ProcessAadBytes(blob, 0, blob.Length);
            cipher.DoFinal(signature, 0);
            return signature;
        }

        /// <summary>
        /// This is the reflected CRC-32. It starts at all ones, shifts each byte in least
        /// significant bit first, XORs with 0xEDB88320 when the dropped bit is set, and inverts at
        /// the end, so an empty array gives 0.
        /// </summary>
        public static uint Crc32(byte[] data)
        {
            var crc32 = uint.MaxValue;

            for (int i = 0; i < data.Length; i++)
            {
                var ch = data[i];
                for (var j = 0; j < 8; j++)
                {
                    var b = (ch ^ crc32) & 1;
                    crc32 >>= 1;

                    if (b != 0)
                    {
                        crc32 = crc32 ^ 0xEDB88320;
                    }
                    ch >>= 1;
                }
            }

            return ~crc32;
        }
    }
}
