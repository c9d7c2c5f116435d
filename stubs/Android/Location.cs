// Stands in for Google Play Services location (Android.Gms.Location, Android.Gms.Tasks) and
// Android.Locations: geofences are kept as the app registers them; one triggers only when a run says
// the device crossed it (the runner's `geofence <request id> enter|exit`), and the device is then
// taken to be at the geofence's centre.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;

namespace Android.Locations
{
    public class Location : Java.Lang.Object, Android.OS.IParcelable
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnSuccessListener
    {
        void OnSuccess(Java.Lang.Object result);
    }

    public interface IOnFailureListener
    {
        void OnFailure(Java.Lang.Exception e);
    }

    /// <summary>A task that has already succeeded: its listeners are called on the main thread.</summary>
    public class Task : Java.Lang.Object
    {
        internal Task() { }

        public Task AddOnSuccessListener(IOnSuccessListener listener)
        {
            ActivityThread.PostToMain(() => listener.OnSuccess(null));
            return this;
        }

        public Task AddOnFailureListener(IOnFailureListener listener) => this;
    }
}

namespace Android.Gms.Location
{
    public interface IGeofence
    {
        string RequestId { get; }
    }

    public static class Geofence
    {
        public const int GeofenceTransitionEnter = 1;
        public const int GeofenceTransitionExit = 2;
        public const long NeverExpire = -1;
    }

    internal sealed class CircularGeofence : Java.Lang.Object, IGeofence
    {
        public string RequestId { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public float Radius { get; set; }
        public int TransitionTypes { get; set; }
    }

    public class GeofenceBuilder : Java.Lang.Object
    {
        private readonly CircularGeofence geofence = new CircularGeofence();

        public GeofenceBuilder SetRequestId(string requestId) { geofence.RequestId = requestId; return this; }

        public GeofenceBuilder SetCircularRegion(double latitude, double longitude, float radius)
        {
            geofence.Latitude = latitude;
            geofence.Longitude = longitude;
            geofence.Radius = radius;
            return this;
        }

        public GeofenceBuilder SetTransitionTypes(int transitionTypes) { geofence.TransitionTypes = transitionTypes; return this; }
        public GeofenceBuilder SetExpirationDuration(long durationMillis) => this;
        public IGeofence Build() => geofence;
    }

    public class GeofencingRequest : Java.Lang.Object
    {
        public const int InitialTriggerEnter = 1;
        public const int InitialTriggerExit = 2;

        private GeofencingRequest(IList<IGeofence> geofences, int initialTrigger)
        {
            Geofences = geofences;
            InitialTrigger = initialTrigger;
        }

        public IList<IGeofence> Geofences { get; }
        public int InitialTrigger { get; }

        public class Builder : Java.Lang.Object
        {
            private readonly List<IGeofence> geofences = new List<IGeofence>();
            private int initialTrigger;

            public Builder SetInitialTrigger(int initialTrigger) { this.initialTrigger = initialTrigger; return this; }
            public Builder AddGeofences(IList<IGeofence> geofences) { this.geofences.AddRange(geofences); return this; }
            public GeofencingRequest Build() => new GeofencingRequest(geofences.ToList(), initialTrigger);
        }
    }

    /// <summary>The geofences registered, each with the pending intent to send when it triggers.</summary>
    public class GeofencingClient : Java.Lang.Object
    {
        internal static readonly List<(IGeofence geofence, PendingIntent intent)> Registered = new List<(IGeofence, PendingIntent)>();

        internal GeofencingClient() { }

        public Android.Gms.Tasks.Task AddGeofences(GeofencingRequest request, PendingIntent pendingIntent)
        {
            lock (Registered)
                foreach (var geofence in request.Geofences)
                {
                    Registered.RemoveAll(x => x.geofence.RequestId == geofence.RequestId);
                    Registered.Add((geofence, pendingIntent));
                }
            return new Android.Gms.Tasks.Task();
        }

        public Android.Gms.Tasks.Task RemoveGeofences(PendingIntent pendingIntent)
        {
            lock (Registered)
                Registered.RemoveAll(x => x.intent == pendingIntent);
            return new Android.Gms.Tasks.Task();
        }

        /// <summary>
        /// The device crosses the geofence registered under the id (Geofence.GeofenceTransitionEnter or
        /// Exit): when the geofence watches that transition its pending intent is sent with the event, as
        /// Android sends it. False when no geofence has the id.
        /// </summary>
        internal static bool Trigger(string requestId, int transition)
        {
            (IGeofence geofence, PendingIntent intent) registered;
            lock (Registered)
                registered = Registered.FirstOrDefault(x => x.geofence.RequestId == requestId);
            if (registered.geofence is not CircularGeofence geofence)
                return false;
            if ((geofence.TransitionTypes & transition) != 0)
            {
                var geofencingEvent = new GeofencingEvent
                {
                    TriggeringGeofences = new List<IGeofence> { geofence },
                    TriggeringLocation = new Android.Locations.Location { Latitude = geofence.Latitude, Longitude = geofence.Longitude },
                };
                registered.intent.Send(new Intent().PutExtra(GeofencingEvent.Extra, geofencingEvent));
            }
            return true;
        }
    }

    public static class LocationServices
    {
        public static GeofencingClient GetGeofencingClient(Context context) => new GeofencingClient();
    }

    public class GeofencingEvent : Java.Lang.Object, Android.OS.IParcelable
    {
        internal const string Extra = "com.google.android.location.intent.extra.geofencing_event";

        public IList<IGeofence> TriggeringGeofences { get; internal set; } = new List<IGeofence>();
        public Android.Locations.Location TriggeringLocation { get; internal set; }
        public bool HasError => ErrorCode != 0;
        public int ErrorCode { get; internal set; }

        /// <summary>The event a geofence's pending intent carries; an intent with none carries no geofence.</summary>
        public static GeofencingEvent FromIntent(Intent intent) => intent.GetParcelableExtra(Extra) as GeofencingEvent ?? new GeofencingEvent();
    }
}
