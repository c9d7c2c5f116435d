/*
 * Encodes a virtual button's advertisement frame through the BleDeviceEncoder base, using a
 * scenario key and a key store.
 */
using System;
using System.Threading.Tasks;

namespace GarlaVia
{
    public class VirtualButtonEncoder : BleDeviceEncoder
    {
        public static Task<VirtualButtonEncoder> Create(IKey scenarioKey, IKeyStore keyStore)
        {  
            // Init runs with a null first argument and its result is cast back; the Task is
            // already complete when returned.
            return Task.FromResult((VirtualButtonEncoder) new VirtualButtonEncoder().Init(null, scenarioKey, keyStore));
        }

        public async Task<byte[]> EncodeButton(int clientSerial)
        {
            // The key counter is stored before the frame is built, so every frame follows a
            // recorded counter update.
            await KeyStore.UpdateKeyCounter(Key, clientSerial);
            byte[] iv = CreateIV();
            byte command = 0;
            byte[] plaintext = CreateInputBufferForAdv(iv, command, null, 0);
            return EncodeInputBufferForAdv(iv, plaintext);
        }

        public static byte[] CreateButtonAdv(int clientIndex)
        {
            byte[] buffer = CreateInputBufferForAdv(null, 0, null, 4);
            // Writes the low byte of clientIndex at position 7, so 300 is stored as 44.
            buffer[7] = (byte) clientIndex;
            return buffer;
        }
    }
}
