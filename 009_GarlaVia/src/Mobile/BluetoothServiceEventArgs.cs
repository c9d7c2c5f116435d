using System;

namespace GarlaVia.Mobile
{
    /// <summary>
    /// Data for a change of the Bluetooth state.
    /// </summary>
    public class BluetoothServiceStateChangedEventArgs : EventArgs
    {
        public BluetoothServiceStateChangedEventArgs(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        public bool IsEnabled { get; }
    }

    /// <summary>
    /// Data for a device found while scanning.
    /// </summary>
    public class ScanResultEventArgs : EventArgs
    {
        /// <summary>
        /// Result keeps the platform's raw scan object alongside the parsed device.
        /// </summary>
        public ScanResultEventArgs(object result, ScanDevice device)
        {
            Result = result;
            Device = device;
        }

        public object Result { get; }

        public ScanDevice Device { get; }
    }
}
