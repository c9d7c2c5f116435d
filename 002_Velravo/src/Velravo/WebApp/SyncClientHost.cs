/*
 * Runs the sync client inside an Android bound service. OnCreate resolves ISyncClient from the
 * application's service provider and starts Execute on a long-running task. Execute refreshes
 * authentication, connects with an initial sync only when a user id comes back, then runs the
 * client until the stopping token is cancelled. Bound clients share one binder that exposes this
 * host. The token is cancelled when the bound-client count drops to zero or when the service is
 * destroyed, whichever comes first.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Bliss2;
using Velravo.Sync.Client;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    [Service(Name = "it.velravo.webapp.SyncClientHost")]
    public class SyncClientHost : Service, ISyncClientHost
    {
        private const string Tag = "WEBAPP";

        /// <summary>
        /// Set to null once cancelled, so OnUnbind and OnDestroy cancel it at most once between
        /// them.
        /// </summary>
        private CancellationTokenSource stoppingTokenSource;

        private SyncClientHostBinder binder;

        /// <summary>
        /// Incremented by OnBind and decremented by OnUnbind; reaching zero stops the sync loop.
        /// </summary>
        private int boundClientsCount;

        public IBinder Binder => binder;

        public ISyncClient SyncClient { get; private set; }

        public override void OnCreate()
        {
            base.OnCreate();

            Log.Debug(Tag, "SyncClientHost.OnCreate()");

            stoppingTokenSource = new CancellationTokenSource();

            // Application must be a MainApplication; otherwise the next line throws a
            // NullReferenceException.
            var mainApplication = (Application as MainApplication);

            SyncClient = mainApplication.ServiceProvider.GetRequiredService<ISyncClient>();

            Task.Factory.StartNew(
                () => Execute(stoppingTokenSource.Token),
                TaskCreationOptions.LongRunning);
        }

        public override IBinder OnBind(Intent intent)
        {
            boundClientsCount += 1;

            Log.Debug(Tag, $"SyncClientHost.OnBind(): bound clients = {boundClientsCount}");

            // Created on the first bind and returned to every later one.
            if (binder == null)
            {
                binder = new SyncClientHostBinder(this);
            }

            return binder;
        }

        public override bool OnUnbind(Intent intent)
        {
            boundClientsCount -= 1;

            Log.Debug(Tag, $"SyncClientHost.OnUnbind(): bound clients = {boundClientsCount}");

            if (boundClientsCount == 0)
            {
                if (stoppingTokenSource != null)
                {
                    stoppingTokenSource.Cancel();
                    stoppingTokenSource = null;
                }
                else
                {
                    Log.Warn(Tag, $"SyncClientHost.OnUnbind() called while {nameof(stoppingTokenSource)} == null");
                }
            }

            return base.OnUnbind(intent);
        }

        public override void OnDestroy()
        {
            Log.Debug(Tag, "SyncClientHost.OnDestroy()");

            if (stoppingTokenSource == null)
            {
                Log.Debug(Tag, $"SyncClientHost.OnDestroy() called while {nameof(stoppingTokenSource)} == null");
                return;
            }

            stoppingTokenSource.Cancel();
            stoppingTokenSource = null;
        }

        private async Task Execute(CancellationToken stoppingToken)
        {
            try
            {
                var authenticationService = (Application as MainApplication)
                    .ServiceProvider
                    .GetRequiredService<AuthenticationService>();

                // Sign-in state is refreshed before syncing; a null result or one without a UserId
                // skips Connect, but Start still runs.
                var signinResult = await authenticationService.RefreshAuthenitcationAsync();

                if (signinResult?.UserId != null)
                {
                    await SyncClient.Connect(syncOnConnect: true);
                }

                await SyncClient.Start(stoppingToken);
            }
            catch (TaskCanceledException)
            {
                Log.Debug(Tag, "SyncClientHost.Execute() exited");
            }
            catch (Exception exc)
            {
                Log.Warn(Tag, "SyncClientHost.Execute() failed with unexpected exception");
                Log.Warn(Tag, exc.ToString());

                // Other failures are logged and, when an ApiService is registered, reported with a
                // UTC timestamp.
                var apiService = ((MainApplication)Application).ServiceProvider.GetService<ApiService>();

                if (apiService != null)
                {
                    await apiService.SendDebugInfo(new
                    {
                        TimeStampUtc = DateTime.UtcNow.ToString("o"),
                        Message = exc.ToString()
                    });
                }
            }
        }
    }

    public class SyncClientHostBinder : Binder
    {
        public SyncClientHostBinder(ISyncClientHost service)
        {
            Service = service;
        }

        public ISyncClientHost Service { get; }
    }
}
