/*
 * Handles boot-completed broadcasts by rebuilding the geofencing client and running the auto-away
 * check, using services from the application's service provider. Any exception is logged as a
 * warning and swallowed, so the receiver always returns normally.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Microsoft.Extensions.DependencyInjection;

namespace Velravo.WebApp
{
    [BroadcastReceiver(Enabled = true, Exported = true, Name = "com.findernet.Bliss2.AndroidStartupBroadcastReceiver")]
    [IntentFilter(new[] { Intent.ActionBootCompleted, "android.intent.action.QUICKBOOT_POWERON", "com.htc.intent.action.QUICKBOOT_POWERON" })]
    public class AndroidStartupBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            try {
                Log.Debug("WEBAPP", "Boot completed: setting geofences...");

                // If the application context is not a MainApplication, this is null, and the next
                // line throws into the catch block.
                var mApplication = context.ApplicationContext as MainApplication;
                var geofencingService = (mApplication.ServiceProvider.GetRequiredService<IGeofencingService>() as AndroidGeofencingService);
                geofencingService.InstantiateGeofencingClient(context);

                var autoAwayService = mApplication.ServiceProvider.GetRequiredService<Bliss2.AutoAwayService>();
                autoAwayService.CheckHousesAutoaway(null);
            }
            catch (Exception e) {
                Log.Warn("WEBAPP", "Exception AndroidStartupBroadcastReceiver: " + e.ToString());
            }
        }
    }
}
