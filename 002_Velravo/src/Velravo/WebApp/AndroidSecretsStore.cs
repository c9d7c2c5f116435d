/*
 * Reads and writes secrets through Xamarin.Essentials SecureStorage, retrying each operation up to
 * five times with a 200 ms pause after every failure.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Velravo.WebApp
{
    public class AndroidSecretsStore : ISecretsStore
    {
        public async Task<string> GetSecret(string key)
        {
#pragma warning disable CS0168
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    return await SecureStorage.GetAsync(key);
                }
                catch
                {
                    await Task.Delay(200);
                }
            }

            // Reached only after five failed reads, so a lasting storage error looks the same to
            // callers as a missing key.
            return null;
#pragma warning restore CS0168
        }

        public async Task PutSecret(string key, string secret)
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // A null secret deletes the key instead of storing a value; after five failed
                    // attempts the write is dropped without an error.
                    if (secret == null)
                    {
                        SecureStorage.Remove(key);
                    }
                    else
                    {
                        await SecureStorage.SetAsync(key, secret);
                    }

                    break;
                }
                catch
                {
                    await Task.Delay(200);
                }
            }
        }
    }
}
