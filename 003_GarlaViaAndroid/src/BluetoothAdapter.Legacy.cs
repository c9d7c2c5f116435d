/*
 * Holds the string keys under which GATT results (UUID, data, status, device name and address)
 * travel as intent extras; BluetoothServiceReceiver reads them back by these same keys.
 */
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Java.Util;

namespace GarlaVia.Android
{
    public static class BluetoothParameters
    {
        public const string Uuid = "com.zentavik.ble.Uuid";
        public const string Data = "com.zentavik.ble.Data";
        public const string Status = "com.zentavik.ble.Status";
        public const string DeviceName = "com.zentavik.ble.DeviceName";
        public const string DeviceAddress = "com.zentavik.ble.DeviceAddress";
    }
}
