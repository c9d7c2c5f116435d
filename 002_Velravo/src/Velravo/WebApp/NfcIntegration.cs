using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Nfc;
using Android.Util;

namespace Velravo.WebApp
{
    // Integration with NFC tag readers on Android is managed using an Activity Delegate.
    // That Activity Delegate (also in the Android project) maps the Activity events to the
    // relevant operations to enable NFC tag integration.
    //
    // This doesn't replace the thin native code required for intercepting the stream of
    // tag events, but provides a simple way for test-harness integration code for NFC.

    // https://programmer.help/blogs/nfc-development-making-tools-nfcasse-nfc-programming-model-object.html
    // https://www.programcreek.com/java-api-examples/?api=android.nfc.NdefRecord

    public class NfcIntegration
    {
        private readonly Activity activity;

        // These members are used for intercepting NFC tag events.
        private readonly PendingIntent pendingIntent;
        private readonly IntentFilter[] intentFilters;
        private readonly string[][] techLists;

        /// <summary>
        /// Wraps NFC foreground dispatch for one activity; it does nothing until Enabled is set,
        /// and the activity must forward its OnPause and OnResume calls.
        /// </summary>
        public NfcIntegration(Activity activity)
        {
            this.activity = activity ?? throw new ArgumentNullException(nameof(activity));

            // SingleTop makes a scanned tag come back to the running activity instance instead of
            // starting a new one on top of it.
            this.pendingIntent = PendingIntent.GetActivity(
                                    activity, 0,
                                    new Intent(activity, activity.GetType()).AddFlags(ActivityFlags.SingleTop),
                                    PendingIntentFlags.Mutable);

            // Register at least one IntentFilter for each code type supported by the device.
            // https://developer.android.com/reference/android/nfc/NfcAdapter#enableForegroundDispatch(android.app.Activity,%20android.app.PendingIntent,%20android.content.IntentFilter[],%20java.lang.String[][])
            // "TECH_DISCOVERED is the default action and will catch all supported technologies."
            this.intentFilters = new IntentFilter[]
            {
                new IntentFilter(NfcAdapter.ActionTechDiscovered)
            };

            // Each inner array is matched on its own, so a tag with either Ndef or NdefFormatable
            // technology gets dispatched.
            this.techLists = new string[][]
            {
                new string[] { Java.Lang.Class.FromType(typeof(Android.Nfc.Tech.Ndef)).CanonicalName },
                new string[] { Java.Lang.Class.FromType(typeof(Android.Nfc.Tech.NdefFormatable)).CanonicalName }
            };
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// True even when the user has switched NFC off; use IsNfcEnabled to check that the radio
        /// is on.
        /// </summary>
        public bool IsNfcAvailable
            => activity.PackageManager.HasSystemFeature(PackageManager.FeatureNfc)
            && NfcAdapter.GetDefaultAdapter(activity) is NfcAdapter nfcAdapter;

        public bool IsNfcEnabled
            => activity.PackageManager.HasSystemFeature(PackageManager.FeatureNfc)
            && NfcAdapter.GetDefaultAdapter(activity) is NfcAdapter nfcAdapter
            && nfcAdapter.IsEnabled;

        /// <summary>
        /// Dispatch must be switched off before the activity leaves the foreground, since the
        /// platform only allows it while the activity is resumed.
        /// </summary>
        public void OnPause()
        {
            if (!Enabled) return;

            Log.Debug(GetType().Name, "OnPause(): switch off NFC foreground dispatch");
            if (NfcAdapter.GetDefaultAdapter(activity) is NfcAdapter nfcAdapter
                && nfcAdapter.IsEnabled)
            {
                nfcAdapter.DisableForegroundDispatch(activity);
            }
        }

        public void OnResume()
        {
            if (!Enabled) return;

            Log.Debug(GetType().Name, "OnResume(): switch on NFC foreground dispatch");
            // If NFC is off at resume, nothing is registered, and tags go unseen until the next
            // resume with NFC on.
            if (NfcAdapter.GetDefaultAdapter(activity) is NfcAdapter nfcAdapter
                && nfcAdapter.IsEnabled)
            {
                nfcAdapter.EnableForegroundDispatch(activity, pendingIntent, intentFilters, techLists);
            }
        }
    }
}
