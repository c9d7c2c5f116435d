/*
 * Abstracts host-platform services behind one interface: app and locale details, UI-thread
 * dispatch and refresh, page-store messages, preferences, screen and tracking permissions,
 * database setup, and opening a browser.
 */
using System;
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

        void RequestUIRefresh(object token = null);

        void PushSyncClientState(object state);

        void SendSyncForecast(object forecast);

        /// <summary>
        /// Commits a mutation to the page's store.
        /// </summary>
        void StoreCommit(string mutation, object data);

        /// <summary>
        /// Dispatches an action to the page's store.
        /// </summary>
        void StoreAction(string action, object data);

        Task RunOnUiThread(Action action);

        /// <summary>
        /// Returns the function's result once it has run on the UI thread.
        /// </summary>
        Task<T> RunOnUiThread<T>(Func<T> function);

        void SetKeepScreenOn(bool keepOn);

        void SetPreference(string key, string value);

        string GetPreference(string key);

        Task<string> CheckTrackingAuthorizationStatus();

        /// <summary>
        /// Synchronous and parameterless, unlike the static Database methods of the same names,
        /// which are async and take a logger, path and scripts.
        /// </summary>
        void EnsureDatabaseExists();

        void ClearDatabase();

        Task OpenUrlInBrowser(string url);
    }
}
