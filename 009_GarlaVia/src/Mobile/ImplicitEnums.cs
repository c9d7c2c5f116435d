/*
 * Defines the LE scan mode flags, the numeric status codes a device reports, and a success or
 * failure result for Bluetooth operations.
 */
using System;

namespace GarlaVia.Mobile
{
    [Flags]
    public enum BluetoothServiceLeScanMode
    {
        /// <summary>
        /// Under [Flags], -1 has every bit set, so Disabled.HasFlag(IncludeNoise) is true; test for
        /// Disabled by equality instead.
        /// </summary>
        Disabled = -1,
        Default = 0,
        IncludeRepeater = 1,
        IncludeCommands = 2,
        IncludeNoise = 4,
    }

    public enum Device12B2Code
    {
        Pending = 1,
        WriteSucceded = 2,
        FlashError = 3,
        PayloadTooLong = 4,
        Timeout = 5,
        InvalidTotalLength = 6,
        StateMachineError = 7,
        CommunicationSucceded = 8,
        CommunicationFailed = 9,
        WrongChecksum = 10,
        MissingChecksum = 11,
        WrongSignature = 12,
        KeyAlreadyPresent = 16,
        ConfigurationRequestCommand = 250,
        ReadCompleted = 255,
    }

    public enum BluetoothDeviceOperationStatus
    {

        Success = 0,

        Failure = 1
    }
}
