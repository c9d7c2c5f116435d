/*
 * Receives the bind callbacks for SyncClientHost and relays the hosted sync client's state changes
 * through its own SyncClientStateChanged event.
 */
using Android.Content;
using Android.Util;
using Velravo.Sync.Client;
using Java.Lang;
using System;

namespace Velravo.WebApp
{
    public class SyncClientHostConnection : Java.Lang.Object, IServiceConnection
    {
        private readonly MainActivity mainActivity;

        public SyncClientHostConnection(MainActivity activity)
        {
            mainActivity = activity;

        }

        public bool IsConnected { get; private set; }

        public SyncClientHostBinder Binder { get; private set; }

        public ISyncClient SyncClient
        {
            get
            {
                if (!IsConnected)
                {
                    return null;
                }
                // Null while unbound or when the host exposes no client.
                return Binder.Service?.SyncClient;
            }
        }

        public event EventHandler<SyncClientState> SyncClientStateChanged;

        public void OnServiceConnected(ComponentName name, Android.OS.IBinder binder)
        {
            Log.Debug("WEBAPP", "SyncClientHostConnection.OnServiceConnected()");

            // A binder of any other type leaves IsConnected false and SyncClient null, so no
            // handler is attached.
            Binder = binder as SyncClientHostBinder;
            IsConnected = this.Binder != null;

            if (SyncClient != null)
            {
                SyncClient.StateChanged += OnSyncClientStateChanged;
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            Log.Debug("WEBAPP", "SyncClientHostConnection.OnServiceDisconnected()");

            // Detaches before Binder is cleared, because SyncClient reads through Binder and would
            // return null afterwards.
            if (SyncClient != null)
            {
                SyncClient.StateChanged -= OnSyncClientStateChanged;
            }

            IsConnected = false;
            Binder = null;
        }

        private void OnSyncClientStateChanged(object sender, SyncClientState state)
        {
            // Forwards the original sender rather than this connection.
            SyncClientStateChanged?.Invoke(sender, state);
        }
    }
}
