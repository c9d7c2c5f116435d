using Android.App;
using Android.OS;
using Bliss2;
using Velravo.WebApp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using Xamarin.Essentials;

namespace Velravo.WebApp
{
    public abstract class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership transer)
          : base(handle, transer)
        {
        }

        public abstract void ConfigureServices(IServiceCollection services);

        public override void OnCreate()
        {
            base.OnCreate();

            RegisterActivityLifecycleCallbacks(this);

            var services = new ServiceCollection();

            services.AddSingleton(new AndroidActivityAccessor());
            services.AddSingleton<IPlatformService, AndroidPlatformService>();
            services.AddSingleton<ISecretsStore, AndroidSecretsStore>();

            ConfigureServices(services);
            ServiceProvider = services.BuildServiceProvider();
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }

        public static MainApplicationContext Current { get; private set; }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            Current = new MainApplicationContext(this, activity);
        }

        public void OnActivityDestroyed(Activity activity) { }

        public void OnActivityPaused(Activity activity) { }

        public void OnActivityResumed(Activity activity)
        {
            Current = new MainApplicationContext(this, activity);
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState) { }

        public void OnActivityStarted(Activity activity)
        {
            Current = new MainApplicationContext(this, activity);
        }

        public void OnActivityStopped(Activity activity) { }

        public IServiceProvider ServiceProvider { get; private set; }

        protected IConfiguration LoadConfiguration()
        {
#if DEBUG
            var configFileName = "appsettings.Development.json";
#else
            var configFileName = "appsettings.Production.json";
#endif

            var configBuilder = new ConfigurationBuilder()
                .SetFileProvider(new AndroidAssetsFileProvider())
                .AddJsonFile(configFileName, optional: false, reloadOnChange: false);

            return configBuilder.Build();
        }
    }

    public class MainApplicationContext
    {
        public MainApplicationContext(MainApplication instance, Activity activity)
        {
            Instance = instance;
            Activity = activity;

            if (activity is MainActivity mainActivity)
            {
                MainActivity = mainActivity;
            }
        }

        public MainApplication Instance { get; }

        public MainActivity MainActivity { get; }

        public Activity Activity { get; }
    }
}
