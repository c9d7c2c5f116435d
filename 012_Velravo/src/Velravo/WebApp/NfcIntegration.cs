/*
 * Manages NFC foreground dispatch for one activity. While Enabled is true, OnResume makes the
 * adapter send discovered tags of the listed technologies back to this activity, and OnPause turns
 * that off again. The host activity must call both from its own lifecycle methods. The two
 * properties report whether NFC hardware exists and whether it is switched on.
 */
using Android.App;
using Android.Content;
using Android.Nfc;
using Android.Nfc.Tech;
using Java.Lang;

namespace Velravo.WebApp
{
    public class NfcIntegration
    {
        readonly Activity activity;
        readonly PendingIntent pendingIntent;
        readonly IntentFilter[] intentFilters;
        readonly string[][] techLists;

        public NfcIntegration(Activity activity)
        {
            this.activity = activity ?? throw new System.ArgumentNullException(nameof(activity));
            // SingleTop makes a tag discovered while the activity is on top go to the running
            // instance instead of starting a new one.
            pendingIntent = PendingIntent.GetActivity(activity, 0, (new Intent(activity, activity.GetType())).AddFlags(ActivityFlags.SingleTop), 0);
            intentFilters = new[] { new IntentFilter(NfcAdapter.ActionTechDiscovered) };
            // Each inner array is one alternative, and a tag matches when it supports every
            // technology in any one array, so any single one of these four is enough.
            techLists = new[] {
                new[] { Class.FromType(typeof(Ndef)).CanonicalName },
                new[] { Class.FromType(typeof(NdefFormatable)).CanonicalName },
                new[] { Class.FromType(typeof(NfcV)).CanonicalName },
                new[] { Class.FromType(typeof(MifareUltralight)).CanonicalName },
            };
        }

        public bool Enabled { get; set; }

        public bool IsNfcAvailable
        {
            get
            {
                // True when the hardware and an adapter exist, even if NFC is switched off.
                return activity.PackageManager.HasSystemFeature("android.hardware.nfc") &&
                    NfcAdapter.GetDefaultAdapter(activity) != null;
            }
        }

        public bool IsNfcEnabled
        {
            get
            {
                if (activity.PackageManager.HasSystemFeature("android.hardware.nfc"))
                {
                    NfcAdapter adapter = NfcAdapter.GetDefaultAdapter(activity);
                    return adapter != null && adapter.IsEnabled;
                }
                return false;
            }
        }

        public void OnPause()
        {
            if (!Enabled)
            {
                return;
            }

            Android.Util.Log.Debug(GetType().Name, "OnPause(): switch off NFC foreground dispatch");

            NfcAdapter adapter = NfcAdapter.GetDefaultAdapter(activity);

            if (adapter != null && adapter.IsEnabled)
            {
                // Skipped when there is no adapter or NFC is off, matching the check in OnResume.
                adapter.DisableForegroundDispatch(activity);
            }
        }

        public void OnResume()
        {
            if (!Enabled)
            {
                return;
            }

            Android.Util.Log.Debug(GetType().Name, "OnResume(): switch on NFC foreground dispatch");

            NfcAdapter adapter = NfcAdapter.GetDefaultAdapter(activity);

            if (adapter != null && adapter.IsEnabled)
            {
                // Foreground dispatch can only be enabled while the activity is in the foreground,
                // which is why this is done in OnResume.
                adapter.EnableForegroundDispatch(activity, pendingIntent, intentFilters, techLists);
            }
        }

    }
}
