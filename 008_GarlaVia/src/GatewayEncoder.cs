/*
 * Builds the bytes for a gateway write: the payload, four bytes of the IV and a four-byte AES-CCM
 * tag made with the key held by the base encoder.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace GarlaVia
{
    public class GatewayEncoder : BleDeviceEncoder
    {
        /// <summary>
        /// Encodes command for gateway write
        /// </summary>
        public byte[] EncodeGatewayWrite(byte[] payload, byte[] counter = null)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            byte[] iv;
            // When the caller passes a counter, the IV is built from it and Key.Counter is left
            // unchanged. Otherwise a random counter, masked to a non-negative 31-bit value, is
            // stored in Key.Counter first, so that CreateIV() uses it.
            if (counter != null)
            {
                iv = CreateIV(counter);
            }
            else
            {
                var randomBytes = new byte[4];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(randomBytes);
                }
                Key.Counter = BitConverter.ToInt32(randomBytes, 0) & int.MaxValue;
                iv = CreateIV();
            }

            // Create encrypted portion of the message
            var len = Math.Min(payload.Length, 10);
            // The tag covers at most the last ten payload bytes plus IV bytes 6 to 9. The four
            // spare bytes at the end of encs hold the tag and are left out of the associated data.
            var encs = new byte[len + 8];
            Array.Copy(payload, Math.Max(0, payload.Length - 10), encs, 0, len);
            Array.Copy(iv, 6, encs, len, 4);  // add clear text part of IV

            // Encrypt
            var mac = new byte[4];
            // No bytes go through ProcessBytes, so DoFinal emits only the 32-bit tag, which fills
            // mac exactly.
            var cipher = new CcmBlockCipher(new AesEngine());
            var parameters = new AeadParameters(new KeyParameter(Key.Secret), 32, iv);
            cipher.Init(true, parameters);
            cipher.ProcessAadBytes(encs, 0, encs.Length - 4);
            cipher.DoFinal(mac, 0);

            // For payloads longer than ten bytes, the frame is rebuilt with the whole payload in
            // front of the same IV bytes and tag, so a 12-byte payload gives 20 bytes.
            if (payload.Length > 10) // recreate the buffer by appending the whole payload
            {
                encs = new byte[payload.Length + 8];
                Array.Copy(payload, 0, encs, 0, payload.Length);
                Array.Copy(iv, 6, encs, payload.Length, 4);  // add clear text part of IV
            }

            // Add PAC
            Array.Copy(mac, 0, encs, encs.Length - 4, 4);

            return encs;
        }

    }
}
