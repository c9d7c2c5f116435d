/*
 * Service connection used when binding to BluetoothService. Once bound, it keeps the
 * BluetoothServiceBinder and registers a BluetoothServiceReceiver on the consumer's activity with
 * the service's intent filter, so GATT broadcasts reach the binder; only then does it tell the
 * consumer. On disconnect it unregisters the receiver before clearing the binder and notifying the
 * consumer. IsConnected and Service reflect the binder held between those two callbacks.
 */
using System;
using Android.App;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using GarlaVia.Mobile;
using Android.Util;

namespace GarlaVia.Android
{
    public class BluetoothServiceConnection : Java.Lang.Object, IServiceConnection
    {
        private const string Tag = "GarlaVia";
        private readonly IBluetoothServiceConsumer serviceConsumer;
        private BluetoothServiceBinder bluetoothServiceBinder;
        private BluetoothServiceReceiver broadcastReceiver;
        private Intent broadcastReceiverIntent;


        public BluetoothServiceConnection(IBluetoothServiceConsumer serviceConsumer)
        {
            this.serviceConsumer = serviceConsumer ?? throw new ArgumentNullException(nameof(serviceConsumer));
            Log.Debug(Tag, "BLE CONNECTION({0:X}): created new connection with consumer {1}", this, serviceConsumer);
        }

        public bool IsConnected => bluetoothServiceBinder != null;
        public IBluetoothService Service => bluetoothServiceBinder;

        public void OnServiceConnected(ComponentName name, IBinder binder)
        {
            Log.Debug(Tag, "BLE CONNECTION({0:X}): OnServiceConnected({1},{2})", this, name, binder);

            // Only a binder of this exact type is accepted; any other binder is logged and
            // ignored, leaving IsConnected false and the consumer uninformed.
            if (binder is BluetoothServiceBinder serviceBinder)
            {
                bluetoothServiceBinder = serviceBinder;
                broadcastReceiver = new BluetoothServiceReceiver(bluetoothServiceBinder);
                // Registered before the consumer is notified, so broadcasts caused by the
                // consumer's first calls, such as Connect, already have a receiver.
                broadcastReceiverIntent = serviceConsumer.Activity.RegisterReceiver(broadcastReceiver, BluetoothService.MakeIntentFilter());
                serviceConsumer.OnServiceConnected(bluetoothServiceBinder);
            }
            else
                Log.Debug(Tag, "BLE CONNECTION({0:X}): wrong binder or service already connected", this);
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            Log.Debug(Tag, "BLE CONNECTION({0:X}): OnServiceDisconnected({1})", this, name);

            // Android throws when unregistering a receiver that is not registered; the null check
            // keeps a disconnect without a prior connect from doing so.
            if (broadcastReceiver != null)
            {
                serviceConsumer.Activity.UnregisterReceiver(broadcastReceiver);
                broadcastReceiver = null;
                broadcastReceiverIntent = null;
            }

            bluetoothServiceBinder = null;
            serviceConsumer.OnServiceDisconnected();
        }
    }
}
