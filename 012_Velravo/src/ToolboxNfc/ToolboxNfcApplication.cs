/*
 * Builds the application's service container at startup. It first reads a persistent client ID
 * from SecureStorage, creating and saving a new GUID when none is stored. It then registers the
 * shared app services, HTTP clients, the NFC delegate and service, logging, four authentication
 * providers, option sections and a SQLite database context holding two models.
 */
using Android.App;
using Android.Runtime;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Velravo.WebApp;
using Velravo.WebApp.Model;
using ToolboxNfc.Model;
using Gluon;
using Gluon.Sqlite;
using System.IO;

namespace ToolboxNfc
{
    /// <summary>
    /// Represents the NFC-Mid application.
    /// </summary>
    [Application(Debuggable = false)]
    public class ToolboxNfcApplication : MainApplication
    {
        /// <inheritdoc/>
        public ToolboxNfcApplication(
            IntPtr handle, 
            JniHandleOwnership transer)
          : base(handle, transer)
        {
        }

        /// <inheritdoc/>
        public override void ConfigureServices(IServiceCollection services)
        {
            // Task.Run lets the asynchronous storage calls finish on a pool thread while Wait
            // blocks ConfigureServices until they do. A failed read is logged and treated as a
            // missing ID, so a new GUID is made. If saving fails, that GUID holds only for this
            // run.
            var task = Task.Run(async () =>
            {
                string cid = null;

                try
                {
                    cid = await Xamarin.Essentials.SecureStorage.GetAsync("ClientId");
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Warn("ToolboxNFC", ex.ToString());
                }

                if (cid == null)
                {
                    cid = Guid.NewGuid().ToString();
                    try
                    {
                        await Xamarin.Essentials.SecureStorage.SetAsync("ClientId", cid);
                    }
                    catch (Exception ex)
                    {
                        Android.Util.Log.Warn("ToolboxNFC", ex.ToString());
                    }
                }
                return cid;
            });
            task.Wait();
            string clientId = null;
            if (task.IsCompletedSuccessfully)
            {
                clientId = task.Result;
            }

            // Registers model and non-platform specific services
            App.ConfigureAppServices(services);

            // Add HTTP client factory for GraphQL client components
            services.AddHttpClient();
            // Both are singletons, so the delegate and the web app reach the same NfcService and
            // the session it holds.
            services.AddSingleton<IMainActivityDelegate, ToolboxNfcActivityDelegate>();
            services.AddSingleton<INfcService, NfcService>();

            IConfiguration configuration = LoadConfiguration();

            services.AddLogging(options =>
            {
                options.AddDebug();

                options.AddConfiguration(configuration.GetSection("Logging"));
            });

            // All four providers bind the same "AuthenticationService" section and add separate
            // IAuthenticationService registrations. GetServices returns all four, while a single
            // GetService resolves the last one added, the Apple provider.
            services
                .UseGoogleAuthentication(configuration.GetSection("AuthenticationService"))
                .UseFacebookAuthentication(configuration.GetSection("AuthenticationService"))
                .UseFinderAuthentication(configuration.GetSection("AuthenticationService"))
                .UseAppleAuthentication(configuration.GetSection("AuthenticationService"));
            services
                .Configure<ApiServiceOptions>(configuration.GetSection("ApiService"));
            // Configures HTTP client options for dependency injection
            services.Configure<GraphQLClientOptions>(configuration.GetSection("GraphQLClient"));
            // The same "AuthenticationService" section also configures these options.
            services.Configure<OAuth2UserCredentialsAuthenticationServiceOptions>(configuration.GetSection("AuthenticationService"));
            services.Configure<CompConfigurationServiceOptions>(configuration.GetSection("CompConfigurationService"));

            // The database file toolbox-1.db lives in the app's private files directory and holds
            // both models.
            services.AddDatabaseContext(options =>
            {
                options
                    .AddModel<ToolboxNfcModel>(model => model.ConfigureEntities())
                    .AddModel<WebAppModel>(model => model.ConfigureEntities())
                    .UseSqlite("Filename=" + Path.Combine(
                        Application.Context.FilesDir.AbsolutePath,
                        "toolbox-1.db"));
            });
        }
    }
}
