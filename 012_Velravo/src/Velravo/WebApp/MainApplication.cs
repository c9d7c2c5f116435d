/*
 * Abstract Android Application that builds the app's dependency-injection container at startup and
 * tracks the latest active activity. OnCreate registers itself for activity lifecycle callbacks,
 * adds the activity accessor, NFC platform service and secrets store, lets the subclass add more
 * through ConfigureServices, then builds ServiceProvider. Current is replaced with a new
 * MainApplicationContext whenever an activity is created, started or resumed; other lifecycle
 * events leave it unchanged.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media.Midi;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Velravo.WebApp
{
    public abstract class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        public MainApplication(IntPtr handle, JniHandleOwnership transer)
            : base(handle, transer)
        {
           
        }

        public override void OnCreate()
        {
            base.OnCreate();

            // Registered in OnCreate, which runs before any activity is created, so the first
            // activity's events arrive.
            RegisterActivityLifecycleCallbacks(this);

            var svcs = new ServiceCollection();

            svcs.AddSingleton(new AndroidActivityAccessor());

            svcs.AddSingleton<IToolboxNfcPlatformService, AndroidPlatformService>();

            svcs.AddSingleton<ISecretsStore, AndroidSecretsStore>();

            // Subclass registrations come after the built-in ones; with Microsoft DI a repeated
            // ISecretsStore registration there would be the one resolved.
            ConfigureServices(svcs);

            // ServiceProvider stays null until this point.
            ServiceProvider = svcs.BuildServiceProvider();
        }

        public override void OnTerminate()
        {
            base.OnTerminate();

            UnregisterActivityLifecycleCallbacks(this);
        }

        /// <summary>
        /// Static, so one value is shared across the process; null until the first tracked activity
        /// event.
        /// </summary>
        public static MainApplicationContext Current { get; private set; }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            Current = new MainApplicationContext(this, activity);
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
        {
            Current = new MainApplicationContext(this, activity);
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            Current = new MainApplicationContext(this, activity);
        }

        public void OnActivityStopped(Activity activity)
        {
        }

        /// <summary>
        /// Called once from OnCreate, before the container is built.
        /// </summary>
        public abstract void ConfigureServices(IServiceCollection services);

        public IServiceProvider ServiceProvider { get; private set; }

        /// <summary>
        /// AddJsonFile without the optional flag makes Build throw if the file cannot be found
        /// through the given file provider.
        /// </summary>
        protected IConfiguration LoadConfiguration()
        {
            var filename = "appsettings.Production.json";

            return new ConfigurationBuilder()
                .SetFileProvider(new AndroidAssetsFileProvider())
                .AddJsonFile(filename)
                .Build();
        }



    }
}
