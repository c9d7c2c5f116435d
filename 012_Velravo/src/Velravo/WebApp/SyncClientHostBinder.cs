/*
 * Binder holding a direct reference to the host service, so clients in the same process reach it
 * by casting the IBinder they get.
 */
using Android.OS;
using Android.Content;

namespace Velravo.WebApp
{
    public class SyncClientHostBinder : Android.OS.Binder
    {
        public SyncClientHostBinder(ISyncClientHost service)
        {
            Service = service;
        }

        public ISyncClientHost Service { get; }
    }
}
