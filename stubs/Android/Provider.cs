// Stands in for Android.Provider, Android.Manifest and the imported-but-unused namespaces of Mono.Android
// (Android.Media.Midi, Android.Hardware, Android.Preferences): settings screens are intents, which the
// runner prints; writing settings is allowed.
using Android.Content;

namespace Android.Provider
{
    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";

        public static class MediaColumns
        {
            public static class InterfaceConsts
            {
                public const string Data = "_data";
            }
        }
    }

    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
        public const string ActionManageWriteSettings = "android.settings.action.MANAGE_WRITE_SETTINGS";

        public static class System
        {
            public static bool CanWrite(Context context) => true;
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessBackgroundLocation = "android.permission.ACCESS_BACKGROUND_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string BluetoothAdvertise = "android.permission.BLUETOOTH_ADVERTISE";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string Camera = "android.permission.CAMERA";
            public const string Nfc = "android.permission.NFC";
        }
    }
}

namespace Android.Media.Midi
{
    /// <summary>Imported by the heads, not called.</summary>
    public class MidiManager : Java.Lang.Object { }
}

namespace Android.Hardware
{
    /// <summary>Imported by the heads, not called.</summary>
    public class SensorManager : Java.Lang.Object { }
}

namespace Android.Preferences
{
    /// <summary>Imported (as a static import) by the heads, not called.</summary>
    public class PreferenceActivity : Android.App.Activity { }
}
