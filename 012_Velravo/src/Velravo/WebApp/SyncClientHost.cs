/*
 * Android bound service that hands out a binder exposing itself as ISyncClientHost and counts
 * bound clients. OnCreate makes a cancellation source and starts Execute on a long-running task
 * with its token. The source is cancelled and cleared either when the count reaches zero in
 * OnUnbind or in OnDestroy, whichever comes first; the later one only logs. SyncClient has a
 * private setter and is read by clients through the binder.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Velravo.Sync.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Velravo.WebApp
{
    /// <summary>
    /// Name fixes the Java class name Android uses for this service.
    /// </summary>
    [Service(Name = "it.velravo.webapp.SyncClientHost")]
    public class SyncClientHost : Service, ISyncClientHost
    {
        private System.Threading.CancellationTokenSource stoppingTokenSource;
        private SyncClientHostBinder binder;
        /// <summary>
        /// Goes up on each OnBind and down on each OnUnbind; reaching zero stops the background
        /// work.
        /// </summary>
        private int boundClientsCount;

        public IBinder Binder => binder;
        public ISyncClient SyncClient { get; private set; }

        public override void OnCreate()
        {
            base.OnCreate();

            Android.Util.Log.Debug("WEBAPP", "SyncClientHost.OnCreate()");

            stoppingTokenSource = new System.Threading.CancellationTokenSource();

            // LongRunning asks the scheduler for a dedicated thread instead of a pool thread.
            System.Threading.Tasks.Task.Factory.StartNew(
                () => Execute(stoppingTokenSource.Token),
                System.Threading.Tasks.TaskCreationOptions.LongRunning);
        }

        public override IBinder OnBind(Intent intent)
        {
            boundClientsCount++;
            Log.Debug("WEBAPP",
                $"SyncClientHost.OnBind(): bound clients = {boundClientsCount}");

            // Created once and returned to every client, so all of them reach the same service.
            if (binder == null)
            {
                binder = new SyncClientHostBinder(this);
            }
            return binder;
        }

        public override bool OnUnbind(Intent intent)
        {
            boundClientsCount--;
            Log.Debug("WEBAPP",
                $"SyncClientHost.OnUnbind(): bound clients = {boundClientsCount}");

            // Two binds then two unbinds go 2 to 1, which keeps running, then 1 to 0, which
            // cancels.
            if (boundClientsCount == 0)
            {
                // No more clients?
                // Stop the server
                if (stoppingTokenSource != null)
                {
                    stoppingTokenSource.Cancel();
                    // Cleared so a later OnUnbind or OnDestroy logs instead of cancelling again.
                    stoppingTokenSource = null;
                }
                else
                {
                    Android.Util.Log.Warn("WEBAPP",
                        $"SyncClientHost.OnUnbind() called while stoppingTokenSource == null");

                }
            }

            return base.OnUnbind(intent);
        }

        public override void OnDestroy()
        {
            Android.Util.Log.Debug("WEBAPP", $"SyncClientHost.OnDestroy()");

            if (stoppingTokenSource != null)
            {
                stoppingTokenSource.Cancel();
                stoppingTokenSource = null;
            }
            else
            {

                Android.Util.Log.Debug("WEBAPP",
                    $"SyncClientHost.OnDestroy() called while stoppingTokenSource == null");
            }
        }

        /// <summary>
        /// Logs a warning when a sync client is already set; both branches return an already
        /// completed task.
        /// </summary>
        private System.Threading.Tasks.Task Execute(System.Threading.CancellationToken stoppingToken)
        {
            if (SyncClient != null)
            {
                Android.Util.Log.Warn("WEBAPP",
                    $"SyncClientHost.Execute() called while SyncClient != null");


                return System.Threading.Tasks.Task.CompletedTask;
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
