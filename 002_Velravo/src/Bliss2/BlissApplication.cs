/*
 * Builds the Android app's service container. It first reads or creates a persistent client id in
 * secure storage, blocking until that finishes. It then adds the shared app services and registers
 * platform, HTTP, Bliss setup, sync, Bluetooth, network, logging, authentication and database
 * services. Options are bound from the loaded configuration sections, and the database is SQLite
 * in the app's private files directory.
 */
using GarlaVia;
using GarlaVia.Mobile;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using System;
using Velravo.WebApp;
using Xamarin.Essentials;
using Android.App;
using Velravo.Sync.Client;
using Android.Util;
using System.Threading.Tasks;
using Velravo.WebApp.Model;
using AndroidX.Core.Content.PM;
using Microsoft.Extensions.Logging;
using Bliss2.Model;
using Gluon;
using Gluon.Model;

namespace Bliss2
{
    [Application(Debuggable = false)]
    public class BlissApplication: MainApplication
    {
        /// <summary>
        /// Lets the Android runtime create the managed application instance from its native handle.
        /// </summary>
        public BlissApplication(IntPtr handle, Android.Runtime.JniHandleOwnership transer) : base(handle, transer) {}

        public override void ConfigureServices(IServiceCollection services)
        {
            // Runs on the thread pool and is waited on synchronously, because ConfigureServices is
            // not async. Storage errors are logged, not thrown. A failed read falls through to a
            // new GUID. A failed write leaves the id unsaved, so the next launch generates
            // another.
            var clientId = Task.Run<string>(async () => {
                string cid = null;

                try { 
                    cid = await SecureStorage.GetAsync("ClientId");
                } catch (Exception ex) { 
                    Log.Warn("Bliss2", ex.ToString());
                }

                if (cid == null) {
                    cid = Guid.NewGuid().ToString();

                    try { 
                        await SecureStorage.SetAsync("ClientId", cid);
                    } catch (Exception ex) { 
                        Log.Warn("Bliss2", ex.ToString());
                    }
                }

                return cid;
            });            

            clientId.Wait();

            if (clientId.IsCompletedSuccessfully) {
                _ = clientId.Result;
            }

            App.ConfigureAppServices(services);

            services.AddSingleton<IGeofencingService, AndroidGeofencingService>();

            services.AddHttpClient();
            // Transient registration gives every consumer a fresh searcher with its own pause
            // flag, so pausing one does not affect another.
            services.AddTransient<Bliss1SetupSearch>();
            services.AddTransient<Bliss1SetupConfigure>();

            // Registers the generic sync machinery for ClientSyncLogic. The next line then makes
            // BlissSyncClient the single ISyncClient.
            services.AddSyncClient<Sync.ClientSyncLogic>();
            services.AddSingleton<ISyncClient, BlissSyncClient>();

            services.AddSingleton<IMainActivityDelegate, BlissActivityDelegate>();
            services.AddSingleton<IBluetoothServiceAccessor, AndroidBluetoothServiceAccessor>();
            services.AddSingleton<INetworkService, AndroidNetworkService>();

            services.AddSingleton<Bliss2BleService>();
            services.AddSingleton<FinderApiService>();
            services.AddTransient<IProgress<ProgressState>, ProgressService<ProgressState>>();
            services.AddSingleton<CommonDatabase>();

            // Configuration is loaded here, after the registrations above, which need no settings.
            // Everything below binds from it.
            var configuration = LoadConfiguration();

            // Logs go to the debug output and the Android log under the package tag, and levels
            // are filtered by the "Logging" section.
            services.AddLogging(options => {
                options.AddDebug();
                options.AddAndroid("com.zentavik.Bliss2");
                options.AddConfiguration(configuration.GetSection("Logging"));
            });

            // Both calls register an IAuthenticationService from the same section. A single
            // resolution yields the last one added (Facebook), while resolving an enumerable
            // yields both.
            services.UseGoogleAuthentication(configuration.GetSection("AuthenticationService"));
            services.UseFacebookAuthentication(configuration.GetSection("AuthenticationService"));
            
            services.Configure<SyncClientOptions>(options => {
                options.EndPoint = configuration["SyncClient:EndPoint"];
                // For example, "Android/11" for the platform and "Google/Pixel 5" for the model.
                options.ClientPlatform = $"{Xamarin.Essentials.DeviceInfo.Platform}/{Xamarin.Essentials.DeviceInfo.VersionString}";
                options.ClientModel = Xamarin.Essentials.DeviceInfo.Manufacturer + "/" + Xamarin.Essentials.DeviceInfo.Model;
                // Reports the installed package's long version code as text.
                options.ClientBuild = PackageInfoCompat.GetLongVersionCode(Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0)).ToString();
            });

            services.Configure<ApiServiceOptions>(configuration.GetSection("ApiService"));
            services.Configure<GraphQLClientOptions>(configuration.GetSection("GraphQLClient"));
            services.Configure<OAuth2UserCredentialsAuthenticationServiceOptions>(configuration.GetSection("AuthenticationService"));
            services.Configure<FinderApiServiceOptions>(configuration.GetSection("FinderApiService"));
            // Supplies the EndPoint that both Bliss setup classes read.
            services.Configure<Bliss1SetupOptions>(configuration.GetSection("Bliss1Setup"));

            services.AddDatabaseContext(options => {
                options.AddModel<Bliss2Model>(model => {
                    model.ConfigureEntities();
                });

                options.AddModel<WebAppModel>(model => {
                    model.ConfigureEntities();
                });
                
                options.AddModel<SyncClientModel>(model => {
                    model.ConfigureEntities();
                });

                options.AddModel<GarlaVia.Mobile.Model.GarlaViaModel>(model => {
                    model.ConfigureEntities();
                });

                // The database file "bliss-2.db" lives in the app's private files directory and
                // holds the tables of all four models.
                options.UseSqlite("Filename=" + Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, "bliss-2.db"));
            });
        }
    }
}
