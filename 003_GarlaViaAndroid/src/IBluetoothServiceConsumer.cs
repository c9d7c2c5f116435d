/*
 * Callbacks a host implements: BluetoothServiceConnection registers its receiver on Activity and
 * reports the binder's arrival and loss.
 */
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using GarlaVia.Mobile;

namespace GarlaVia.Android
{
    public interface IBluetoothServiceConsumer
    {
        Activity Activity { get; }
        void OnServiceConnected(IBluetoothService service);
        void OnServiceDisconnected();
    }
}
