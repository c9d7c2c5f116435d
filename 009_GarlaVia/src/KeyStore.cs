/*
 * Gives key access backed by CommonDatabase. It makes random 16-byte keys in memory, checks for
 * and loads master and per-client keys, and updates key counters. Six members throw
 * NotSupportedException: adding, creating, updating and deleting keys, and the handle-based
 * LoadKeyByDevice. Callers must therefore use the database-backed methods instead.
 */
using System;
using System.Security.Cryptography;
using GarlaVia.Mobile.Model;
using System.Threading.Tasks;

namespace GarlaVia
{
    public class KeyStore : IKeyStore
    {
        private readonly CommonDatabase db;

        public KeyStore(CommonDatabase db)
        {
            this.db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// The key is only built in memory and is not stored here. Its secret is 16 bytes from a
        /// cryptographic random generator. Type and index pass through as given, and index is null
        /// when omitted.
        /// </summary>
        public IKey GenerateRandomKey(string type, int? index = null)
        {
            var secret = new byte[16];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the buffer with the generated data
                rngCsp.GetBytes(secret);
            }

            var k = new Key
            {
                Type = type,
                Index = index,
                Secret = secret
            };
            return k;
        }

        public Task<bool> HasMasterKey(string deviceHandle)
        {
            return db.HasMasterKey(deviceHandle);
        }

        public Task<IKey> AddDeviceKey(string deviceHandle, IKey key)
        {
            throw new NotSupportedException("This should not be called in DORRIRIA");
        }

        public Task<IKey> CreateDeviceKey(string deviceHandle, byte[] secret, int? index)
        {
            throw new NotSupportedException("This should not be called in DORRIRIA");
        }

        public async Task<IKey> LoadDeviceMasterKey(string devicehandle)
        {
            // Master keys are loaded with index 0 and client keys with the client serial, both
            // through the same database call.
            return await db.LoadKeyByDevice(devicehandle, KeyType.Master, 0);
        }

        public async Task<IKey> LoadDeviceKey(string devicehandle, int clientSerial)
        {
            return await db.LoadKeyByDevice(devicehandle, KeyType.Slave, clientSerial);
        }

        public Task DeleteDeviceKeys(string deviceHandle)
        {
            throw new NotSupportedException("This should not be called in DORRIRIA");
        }

        public Task<IKey> UpdateKey(IKey key)
        {
            throw new NotSupportedException("This should not be called in DORRIRIA");
        }

        public Task DeleteKey(IKey key)
        {
            throw new NotSupportedException("This should not be called in DORRIRIA");
        }

        public Task<int> UpdateKeyCounter(IKey key, int clientSerial)
        {
            // The cast needs key to be a Key, and any other IKey implementation throws
            // InvalidCastException here.
            return db.UpdateKeyCounter((Key)key, clientSerial);
        }

        public Task<IKey> LoadKeyByDevice(string deviceHandle, string type, string keyHandle)
        {
            throw new NotSupportedException("This should not be called in DORRIRIA");
        }
    }
}
