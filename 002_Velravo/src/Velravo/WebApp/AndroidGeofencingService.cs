/*
 * Registers circular geofences with the Google Play Services location API and turns their
 * broadcasts into AlertTriggered events. SetAlerts moves the work onto the main looper. There,
 * SetAlertsImpl removes the fences tied to the shared PendingIntent, obtains location permissions
 * through the main activity when they are missing, and adds one enter fence and one exit fence per
 * enabled entry. When a fence fires, Android delivers the broadcast to
 * AndroidGeofencingBroadcastReceiver. The receiver resolves the service from MainApplication's
 * service provider, decodes the handle and the transition from each request id, and calls
 * OnAlertTriggered. The request id, "<handle>_enter" or "<handle>_exit", is the only link between
 * the two sides.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android;
using Android.Gms.Location;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Microsoft.Extensions.Logging;
using Android.Gms.Tasks;
using static Android.Content.PM.PackageManager;
using Android.Content.PM;
using Android.Content.Res;
using Bliss2;
using Microsoft.Extensions.DependencyInjection;
using Task = System.Threading.Tasks.Task;

namespace Velravo.WebApp
{
    [BroadcastReceiver]
    public class AndroidGeofencingService : IGeofencingService
    {
        private AndroidActivityAccessor activityAccessor;
        /// <summary>
        /// Null when the constructor could not reach a context; InstantiateGeofencingClient can
        /// supply it later.
        /// </summary>
        private Android.Gms.Location.GeofencingClient geofencingClient;
        private ILogger<AndroidGeofencingService> logger;
        private PendingIntent pendingIntent;
        /// <summary>
        /// Completed by the permission callback; once completed it is replaced before the next request
        /// because a completed source cannot be reused.
        /// </summary>
        private TaskCompletionSource<bool> accessLocationPermissionGranted = new TaskCompletionSource<bool>();
        /// <summary>
        /// In meters; this is the full gap between the exit radius and the enter radius, split
        /// evenly on each side of Range.
        /// </summary>
        const int DELTA_RADIUS = 10;
        public event EventHandler<AlertTriggeredEventArgs> AlertTriggered;

        public AndroidGeofencingService(AndroidActivityAccessor activityAccessor,
                                        ILogger<AndroidGeofencingService> logger)
        {
            this.activityAccessor = activityAccessor ?? throw new ArgumentNullException(nameof(activityAccessor));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // The intent names the receiver class explicitly, so geofence broadcasts go to
            // AndroidGeofencingBroadcastReceiver.
            Intent intent = new Intent(Application.Context, typeof(AndroidGeofencingBroadcastReceiver));
            // Request code 0 with UpdateCurrent gives one shared PendingIntent, so RemoveGeofences
            // on it clears every fence this service added. Mutable lets the location service add
            // the event data to the intent.
            pendingIntent = PendingIntent.GetBroadcast(Application.Context, 0, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable);

            try
            {
                // Failure here is tolerated and only logged; the client stays null until
                // InstantiateGeofencingClient is called with a usable context.
                geofencingClient = LocationServices.GetGeofencingClient(activityAccessor.ApplicationContext);
            }
            catch (Exception)
            {
                geofencingClient = null;
                Log.Warn("WEBAPP", "Expected exception: cannot access context to instantiate GeofenceClient.");
            }
        }

        /// <summary>
        /// Sets the client only if it is still null, so an existing client is kept.
        /// </summary>
        public void InstantiateGeofencingClient(Context context)
        {
            if (geofencingClient == null)
            {
                geofencingClient = LocationServices.GetGeofencingClient(context);
            }
        }
        
        /// <summary>
        /// Posts the work to the main thread and returns at once, without waiting for the fences to
        /// be added.
        /// </summary>
        public void SetAlerts(GeofenceData[] housesData)
        {
            using (Handler mainLooper = new Handler(Looper.MainLooper))
            {
                mainLooper.Post(async () =>
                {
                    Log.Debug("WEBAPP", "Setting alerts in main Looper thread.");
                    await SetAlertsImpl(housesData);
                });
            }
        }

        public async Task SetAlertsImpl(IEnumerable<GeofenceData> housesData)
        {
            try
            {

                // This throw is caught by the handler below, so a null input is only logged.
                if (housesData == null)
                {
                    throw new ArgumentNullException(nameof(housesData));
                }

                // Clearing first makes the new set replace the old one; entries now disabled or
                // absent stop alerting. The removal is not awaited.
                geofencingClient.RemoveGeofences(pendingIntent);

                foreach (GeofenceData house in housesData)
                {
                    // Disabled entries get no fence at all.
                    if (house.IsEnabled)
                    {
                        // Checked for each enabled entry, but after the first grant the later
                        // checks pass without asking again.
                        if (!CheckPermissionGranted(Manifest.Permission.AccessCoarseLocation) ||
                            !CheckPermissionGranted(Manifest.Permission.AccessFineLocation) ||
                            !CheckPermissionGranted(Manifest.Permission.AccessBackgroundLocation))
                        {
                            // On a denial the method returns early, so the removal above still
                            // stands and no new fences are added.
                            if (!await RequestLocationPermission())
                            {
                                Log.Warn("WEBAPP", "Cannot set geofences because location permissions are not granted.");
                                return;
                            }
                        }

                        int[] alertOnTransition = { Android.Gms.Location.Geofence.GeofenceTransitionEnter, Android.Gms.Location.Geofence.GeofenceTransitionExit };
                        int[] alertOnInitialTrigger = { GeofencingRequest.InitialTriggerEnter, GeofencingRequest.InitialTriggerExit };
                        string[] alertTypePostFix = { "enter", "exit" };
                        // Create a slighly (10 meters = DELTA_RADIUS) smaller circle for the ENTER, and a slighly larger
                        // one for the EXIT, to avoid multitriggering at the border.
                        float[] radiusOnTransition = { (float)( house.Range - DELTA_RADIUS / 2.0), 
                                                       (float)( house.Range + DELTA_RADIUS / 2.0) };
                        // Index 0 builds the enter fence and index 1 the exit fence; the four
                        // arrays are read in parallel. The receiver splits the id on '_' and takes
                        // parts 0 and 1, so handles are expected to contain no '_'.
                        for (int i = 0; i <= 1; i++)
                        {  
                            // Define transition event for ENTER then for EXIT
                            IGeofence geofence = new GeofenceBuilder()
                                    .SetRequestId($"{house.Handle}_{alertTypePostFix[i]}")
                                    .SetCircularRegion(house.Lat, house.Lng, radiusOnTransition[i])
                                    .SetTransitionTypes(alertOnTransition[i])
                                    .SetExpirationDuration(Android.Gms.Location.Geofence.NeverExpire)
                                    .Build();

                            // Each fence gets its own request, so each can use the initial trigger
                            // that matches its transition.
                            GeofencingRequest.Builder builder = new GeofencingRequest.Builder();

                            // Initial trigger matches the transition type of the geofence
                            builder.SetInitialTrigger(alertOnInitialTrigger[i]);
                            builder.AddGeofences(new IGeofence[] { geofence });
                            GeofencingRequest geoFenceRequest = builder.Build();

                            // Registration is asynchronous; the listeners only log the outcome,
                            // and this loop does not wait for them.
                            geofencingClient.AddGeofences(geoFenceRequest, pendingIntent)
                                            .AddOnSuccessListener(new OnSuccessListener(logger, geofence))
                                            .AddOnFailureListener(new OnFailureListener(logger, geofence));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Every failure here, including a null input, a missing client and permission
                // exceptions, is logged at debug level and swallowed.
                Log.Debug("WEBAPP", $"Expected exception in SetAlertsImpl: {e}");
            }
        }
        
        /// <summary>
        /// With no subscribers, the event is logged and nothing else happens.
        /// </summary>
        public void OnAlertTriggered(AlertTriggeredEventArgs alertTriggeredEventArgs)
        {
            Log.Warn("WEBAPP", $"OnAlertTriggered: {AlertTriggered?.ToString() ?? "null"}");
            AlertTriggered?.Invoke(this, alertTriggeredEventArgs);
        }

        #region Permissions

        public bool CheckPermissionGranted(string Permissions)
        {
            try
            {
                // Any state other than Granted counts as not granted.
                if (Application.Context.CheckSelfPermission(Permissions) != Android.Content.PM.Permission.Granted)
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // A failure while checking is rethrown as a new exception, with the original as
                // the inner exception.
                throw new ArgumentNullException("Exception while checking location permissions", e);
            }
        }

        /// <summary>
        /// True while background location has not been granted.
        /// </summary>
        public bool IsBackgroundLocationUserInformationNeeded()
        {
            return !CheckPermissionGranted(Manifest.Permission.AccessBackgroundLocation);
        }

        /// <summary>
        /// Asks in two stages, fine location first and then background location; a denial at either
        /// stage returns false.
        /// </summary>
        private async Task<bool> RequestLocationPermission()
        {
            try
            {
                // A current activity that is not MainActivity becomes null here; the resulting
                // exception is rethrown below and ends up logged in SetAlertsImpl.
                MainActivity mainActivity = this.activityAccessor.CurrentActivity as MainActivity;
                 
  
                // A source completed by an earlier request (a denial) is replaced, so the user is asked again.
                if (accessLocationPermissionGranted.Task.IsCompleted)
                {
                    accessLocationPermissionGranted = new TaskCompletionSource<bool>();
                }
                // AccessLocationPermissionGrantedCallback completes the field's task with the
                // user's answer.
                mainActivity.CheckPermission(Manifest.Permission.AccessFineLocation, AccessLocationPermissionGrantedCallback);
                if( ! await accessLocationPermissionGranted.Task)
                {
                    return false;
                }

                // The first source has already completed with true, so a fresh one is needed
                // before the background request.
                accessLocationPermissionGranted = new TaskCompletionSource<bool>();
                mainActivity.CheckPermission(Manifest.Permission.AccessBackgroundLocation, AccessLocationPermissionGrantedCallback);
                if ( ! await accessLocationPermissionGranted.Task)
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                throw new ArgumentNullException("Exception while requiring location permissions", e);
            }
        }
        
        /// <summary>
        /// Returns false for permissions it does not handle; for a denied location permission it
        /// completes the awaiting task with false.
        /// </summary>
        private bool AccessLocationPermissionGrantedCallback(string permission, Android.Content.PM.Permission grantResult)
        {
            if ((permission != Android.Manifest.Permission.AccessFineLocation) && 
                (permission != Android.Manifest.Permission.AccessCoarseLocation) && 
                (permission != Android.Manifest.Permission.AccessBackgroundLocation))
            {
                return false;
            }

            if (grantResult == Android.Content.PM.Permission.Granted)
            {
                // TrySetResult keeps a second callback for an already completed source from
                // throwing.
                accessLocationPermissionGranted.TrySetResult(true);
            }
            else
            {
                accessLocationPermissionGranted.TrySetResult(false);
            }
            return true;
        }

        #endregion
    }

    public class OnSuccessListener : Java.Lang.Object, IOnSuccessListener
    {
        private ILogger<AndroidGeofencingService> logger;
        private IGeofence geofence;

        public OnSuccessListener(ILogger<AndroidGeofencingService> logger, IGeofence geofence)
        {
            this.logger = logger;
            this.geofence = geofence;
        }

        /// <summary>
        /// Only a debug log is written; the stored logger is not used.
        /// </summary>
        public void OnSuccess(Java.Lang.Object result)
        {
            Log.Debug("WEBAPP", $@"Geofencing: added geofence {geofence.RequestId}.");
        }
    }

    public class OnFailureListener : Java.Lang.Object, IOnFailureListener
    {
        private ILogger<AndroidGeofencingService> logger;
        private IGeofence geofence;

        public OnFailureListener(ILogger<AndroidGeofencingService> logger, IGeofence geofence)
        {
            this.logger = logger;
            this.geofence = geofence;
        }

        public void OnFailure(Java.Lang.Exception e)
        {
            Log.Debug("WEBAPP", $"Geofencing: failed to add geofence {geofence.RequestId} with exception: \n{e}");
        }
    }

    /// <summary>
    /// The attribute lets Android create this receiver when the shared PendingIntent fires.
    /// </summary>
    [BroadcastReceiver]
    public class AndroidGeofencingBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            Log.Warn("WEBAPP", "Receiver activated");

            (context.ApplicationContext as MainApplication).ServiceProvider.GetRequiredService<AutoAwayService>();
            // AutoAwayService is resolved first and the instance is discarded, so only the effects
            // of resolving it matter. The service is then resolved from the app's container,
            // because Android creates the receiver itself.
            IGeofencingService geofencingService = (context.ApplicationContext as MainApplication).ServiceProvider.GetRequiredService<IGeofencingService>();

            GeofencingEvent geofencingEvent = GeofencingEvent.FromIntent(intent);
            // An error event raises no alerts.
            if (geofencingEvent.HasError)
            {
                Log.Warn("WEBAPP", $"Geofencing event error code: {geofencingEvent.ErrorCode}");
                return;
            }
            // Raises one alert per triggering fence; all of them share the same triggering
            // location.
            foreach (IGeofence geofence in geofencingEvent.TriggeringGeofences)
            {
                // Example: the id "h1_enter" gives handle "h1" and event "enter".
                string handle = geofence.RequestId.ToString().Split("_")[0];
                string geofenceEvent = geofence.RequestId.ToString().Split("_")[1];

                AlertTriggeredEventArgs alertTriggeredEventArgs = new AlertTriggeredEventArgs();
                alertTriggeredEventArgs.Handle = handle;
                // Any suffix other than "enter" is treated as an exit.
                alertTriggeredEventArgs.Type = geofenceEvent == "enter" ? AlertTriggeredEventType.Enter : AlertTriggeredEventType.Exit;
                alertTriggeredEventArgs.Lat = geofencingEvent.TriggeringLocation.Latitude;
                alertTriggeredEventArgs.Lng = geofencingEvent.TriggeringLocation.Longitude;
                
                geofencingService.OnAlertTriggered(alertTriggeredEventArgs);
            }
        }
    }
}
