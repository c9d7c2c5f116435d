/*
 * Service connection that records whether the sync host is bound and exposes its sync client.
 * OnServiceConnected keeps the binder only when it is a SyncClientHostBinder, and
 * OnServiceDisconnected clears it. SyncClient returns null when not connected, when the binder
 * holds no service, or when the host has no client yet.
 */
using Android.Content;
using Android.Hardware;
using Android.OS;
using Android.Util;
using Velravo.Sync.Client;
using System;

namespace Velravo.WebApp
{
    public class SyncClientHostConnection : Java.Lang.Object, IServiceConnection
    {
        private readonly MainActivity mainActivity;

        public SyncClientHostConnection(MainActivity activity)
        {
            this.mainActivity = activity;
        }

        public bool IsConnected { get; private set; }
        public SyncClientHostBinder Binder { get; private set; }

        public ISyncClient SyncClient
        {
            get
            {
                if (!IsConnected) return null;

                return this.Binder.Service?.SyncClient;
            }
        }

        public void OnServiceConnected(ComponentName name, IBinder binder)
        {
            Android.Util.Log.Debug("WEBAPP", $"SyncClientHostConnection.OnServiceConnected()");

            // The as cast yields null for any other binder type, which leaves IsConnected false.
            this.Binder = binder as SyncClientHostBinder;
            this.IsConnected = this.Binder != null;
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            Android.Util.Log.Debug("WEBAPP", $"SyncClientHostConnection.OnServiceDisconnected()");

            this.IsConnected = false;
            this.Binder = null;
        }
    }
}
