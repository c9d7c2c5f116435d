using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public interface IPlatformService
    {
        string ApplicationName { get; }

        string ApplicationVersion { get; }

        string ApplicationBuild { get; }

        string PlatformLanguage { get; }

        string PlatformTimezone { get; }

        /// <summary>
        /// Asks the platform to redraw its UI for the given token.
        /// </summary>
        void RequestUIRefresh(object token);

        void PushSyncClientState(object state);

        /// <summary>
        /// Brings the local database up to date, running pending upgrade scripts.
        /// </summary>
        void EnsureDatabaseExists();

        /// <summary>
        /// Wipes the local data through the clear script.
        /// </summary>
        void ClearDatabase();

        Task OpenUrlInBrowser(string url);
    }
}
