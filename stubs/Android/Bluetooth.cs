// Stands in for Android.Bluetooth and Android.Bluetooth.LE of Mono.Android: the types the Bluetooth
// service's callers name. No peripheral is in range until a run gives one.
namespace Android.Bluetooth
{
    public class BluetoothManager : Java.Lang.Object { }

    public enum GattStatus
    {
        Success = 0,
        ReadNotPermitted = 2,
        WriteNotPermitted = 3,
        Failure = 257,
    }

    public class BluetoothDevice : Java.Lang.Object, Android.OS.IParcelable
    {
        public string Address { get; internal set; }
        public string Name { get; internal set; }
    }
}

namespace Android.Bluetooth.LE
{
    public class ScanRecord : Java.Lang.Object
    {
        private readonly byte[] bytes;
        internal ScanRecord(byte[] bytes) { this.bytes = bytes; }
        public byte[] GetBytes() => bytes;
    }

    public class ScanResult : Java.Lang.Object, Android.OS.IParcelable
    {
        public BluetoothDevice Device { get; internal set; }
        public int Rssi { get; internal set; }
        public ScanRecord ScanRecord { get; internal set; }
    }
}
