/*
 * Wraps Xamarin.Essentials SecureStorage with up to five tries per call and a 200 ms pause after
 * each failed try. Reads give null once every try fails, the same value a missing key gives;
 * writing a null secret removes the key instead.
 */
using System;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Essentials;

namespace Velravo.WebApp
{
    /// <summary>
    /// Android shared secret store.
    /// </summary>
    public class AndroidSecretsStore : ISecretsStore
    {
        public async Task<string> GetSecret(string key)
        {
            // attempts-- > 0 runs the body with 5, 4, 3, 2, 1: five tries, and after five failures
            // 1000 ms of pauses before null is returned.
            var attempts = 5;
            while (attempts-- > 0)
            {
                try
                {
                    return await SecureStorage.GetAsync(key);
                }
                catch
                {
                    // Key storage is not immediately ready on Android.
                    await Task.Delay(200);
                }
            }

            return null;
        }

        /// <summary>
        /// After five failed tries the write or removal is dropped without error.
        /// </summary>
        public async Task PutSecret(string key, string secret)
        {
            var attempts = 5;
            while (attempts-- > 0)
            {
                try
                {
                    // A null secret means removal rather than storing a null value.
                    if (secret == null)
                    {
                        // Erase secret
                        SecureStorage.Remove(key);
                        break;
                    }
                    else
                    {
                        await SecureStorage.SetAsync(key, secret);
                        break;
                    }
                }
                catch
                {
                    // Key storage is not immediately ready on Android.
                    await Task.Delay(200);
                }
            }
        }
    }
}
