/*
 * Turns platform events into named store commits and actions. The abstract BlissPlatformService
 * leaves storage, UI-thread, preference and browser calls to each platform, and builds its
 * progress, sync-state and forecast reports on top of its own abstract StoreCommit.
 * PlatformServiceExtensions add the same pattern for any IPlatformService: platform updates go to
 * a store action, while platform state, Bluetooth-enabled and per-device Bluetooth states go to
 * commits.
 */
using System;
using System.Threading.Tasks;
using Bliss2;
using Velravo.WebApp;
using Velravo.Sync.Client;
using Microsoft.Extensions.Logging;

namespace Bliss2
{
	public abstract class BlissPlatformService : IPlatformService
	{		
        public abstract ILogger<BlissPlatformService> Logger { get; }

		public abstract string ApplicationName { get; }
        public abstract string ApplicationVersion { get; }
        public abstract string ApplicationBuild { get; }
		public abstract string PlatformLanguage { get; }
        public abstract string PlatformTimezone { get; }

        public abstract Task RunOnUiThread(Action action);
        public abstract Task<T> RunOnUiThread<T>(Func<T> function);
        public abstract void ClearDatabase();
        public abstract void EnsureDatabaseExists();
        public abstract void RequestUIRefresh(object token);
		public abstract void SetKeepScreenOn(bool keepOn);
		public abstract void SetPreference(string key, string value);
		public abstract string GetPreference(string key);
		public abstract void StoreCommit(string mutation, object data);
        public abstract void StoreAction(string action, object data);
		public abstract Task OpenUrlInBrowser(string url);

		/// <summary>
		/// Forwards the progress object unchanged as the progressUpdate commit payload.
		/// </summary>
		public void SendProgressUpdate(object progress)
		{
			StoreCommit("progressUpdate", progress);
		}

		/// <summary>
		/// A null state commits null to clear the sync state. A SyncClientState in its Default
		/// state commits only its synched, connected and error flags, and any other SyncState value
		/// commits nothing.
		/// </summary>
		public void PushSyncClientState(object state)
		{
            var syncClientState = state as SyncClientState;

            if (state == null)
            {
                StoreCommit("setSyncState", null);
            }
            else if (syncClientState.SyncState == SyncClientState.State.Default)
            {
                StoreCommit("setSyncState", new { isSynched = syncClientState.IsSynched, isConnected = syncClientState.IsConnected, isError = syncClientState.IsError });
            }
		}

		public void SendSyncForecast(object forecast)
		{
			StoreCommit("setSyncForecast", forecast);
		}

		/// <summary>
		/// Platforms that keep this default get a task that completes at once with an empty string.
		/// </summary>
		public virtual Task<String> CheckTrackingAuthorizationStatus()
		{
			return Task.FromResult(String.Empty);
		}
	}

    public static class PlatformServiceExtensions
    {
        /// <summary>
        /// Unlike the other helpers here, this goes through StoreAction rather than StoreCommit.
        /// </summary>
        public static void SendPlatformUpdate(this IPlatformService platformService, object data)
        {
            platformService.StoreAction("platformUpdate", data);
        }

        public static void SendPlatformState(this IPlatformService platformService, object data)
        {
            platformService.StoreCommit("setPlatformState", data);
        }

        public static void SendBluetoothEnabled(this IPlatformService platformService, bool enabled)
        {
            platformService.StoreCommit("setBluetoothEnabled", enabled);
        }

        /// <summary>
        /// Packs the handle and both flags into one anonymous object, so the store receives them as
        /// a single commit payload.
        /// </summary>
        public static void SendBluetoothDeviceState(this IPlatformService platformService, string deviceHandle, bool pending, bool success)
        {
            platformService.StoreCommit("setBluetoothDeviceState", new { deviceHandle = deviceHandle, pending = pending, success = success });
        }

        public static void ResetBluetoothDeviceState(this IPlatformService platformService, string deviceHandle)
        {
            platformService.StoreCommit("resetBluetoothDeviceState", deviceHandle);
        }
    }
}
