/*
 * Immutable pairing of the application with one activity; MainActivity is set only when that
 * activity is a MainActivity and is null otherwise.
 */
using Android.App;
using Android.Content.PM;
using Android.Media.Midi;
using Android.OS;
using Android.Widget;
using Microsoft.Extensions.Options;

namespace Velravo.WebApp
{
    public class MainApplicationContext
    {
        public MainApplicationContext(MainApplication instance, Activity activity)
        {
            Instance = instance;
            Activity = activity;

            if (activity is MainActivity mainActivity)
            {
                this.MainActivity = mainActivity;
            }
        }

        public MainApplication Instance { get; }

        public MainActivity MainActivity { get; }

        public Activity Activity { get; }
    }
}
