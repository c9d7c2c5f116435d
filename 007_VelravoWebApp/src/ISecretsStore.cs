using System.Threading.Tasks;

namespace Velravo.WebApp
{
    /// <summary>
    /// Generic secure storage interface for string secrets
    /// </summary>
    public interface ISecretsStore
    {
        /// <summary>
        /// Returns the secret stored under key.
        /// </summary>
        Task<string> GetSecret(string key);

        /// <summary>
        /// Stores secret under key, for later reads by GetSecret.
        /// </summary>
        Task PutSecret(string key, string secret);
    }
}
