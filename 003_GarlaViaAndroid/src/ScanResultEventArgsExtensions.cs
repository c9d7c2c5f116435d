/*
 * Casts the platform-neutral scan result back to Android's ScanResult; a result of any other type
 * makes the cast throw.
 */
using Android.Bluetooth.LE;
using GarlaVia.Mobile;

namespace GarlaVia.Android
{
    public static class ScanResultEventArgsExtensions
    {
        public static ScanResult GetScanResult(this ScanResultEventArgs scanResultEventArgs) => (ScanResult)scanResultEventArgs.Result;
    }
}
