/*
 * Broadcast receiver that turns GATT and adapter-state intents into calls on
 * BluetoothServiceBinder. It reads status, UUID, device name and address from the extras under the
 * BluetoothParameters keys, then dispatches by action. Connection actions go to the address-based
 * ProcessAction, while data-read and data-written actions go to the overload carrying the
 * characteristic UUID and bytes. Bluetooth on/off actions go to SetBluetoothEnabled; any other
 * action is ignored.
 */
using System;
using Android.Bluetooth;
using Android.Content;

namespace GarlaVia.Android
{
    internal class BluetoothServiceReceiver : BroadcastReceiver
    {
        private readonly BluetoothServiceBinder binder;

        public BluetoothServiceReceiver(BluetoothServiceBinder binder)
        {
            this.binder = binder;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            var action = intent.Action;
            // A missing status extra reads as Failure, so an intent without one never counts as
            // success.
            var status = (GattStatus)intent.GetIntExtra(BluetoothParameters.Status, (int)GattStatus.Failure);
            var uuid = (Java.Util.UUID)intent.GetSerializableExtra(BluetoothParameters.Uuid);
            var deviceName = intent.GetStringExtra(BluetoothParameters.DeviceName);
            var deviceAddress = intent.GetStringExtra(BluetoothParameters.DeviceAddress);
            Console.WriteLine($"BluetoothServiceReceiver(): {action} status = {status} device = {deviceAddress}");


            if (action == BluetoothService.ActionGattConnected)
            {
                binder.ProcessAction(BluetoothService.ActionGattConnected, status, deviceAddress, deviceName);
            }
            else if (action == BluetoothService.ActionGattDisconnected)
            {
                binder.ProcessAction(BluetoothService.ActionGattDisconnected, status, deviceAddress, deviceName);
            }
            else if (action == BluetoothService.ActionGattServicesDiscovered)
            {
                binder.ProcessAction(BluetoothService.ActionGattServicesDiscovered, status, deviceAddress, deviceName);
            }
            else if (action == BluetoothService.ActionGattDataAvailable)
            {
                byte[] data = null;
                // Bytes are read only on success; a failed read passes null data with its Failure
                // status.
                if (status == GattStatus.Success)
                    data = intent.GetByteArrayExtra(BluetoothParameters.Data);
                binder.ProcessAction(BluetoothService.ActionGattDataAvailable, status, deviceAddress, uuid.ToGuid(), data);
            }
            else if (action == BluetoothService.ActionGattDataWritten)
            {
                // A write result carries only the characteristic UUID and status, so data is null.
                binder.ProcessAction(BluetoothService.ActionGattDataWritten, status, deviceAddress, uuid.ToGuid(), null);
            }
            else if (action == BluetoothService.ActionGattBluetoothEnabled)
            {
                binder.SetBluetoothEnabled(true);
            }
            else if (action == BluetoothService.ActionGattBluetoothDisabled)
            {
                binder.SetBluetoothEnabled(false);
            }
        }
    }
}
