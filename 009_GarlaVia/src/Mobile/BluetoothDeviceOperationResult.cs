using System;

namespace GarlaVia.Mobile
{
    /// <summary>
    /// A Bluetooth device operation.
    /// </summary>
    public struct BluetoothDeviceOperationResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothDeviceOperationResult"/> struct.
        /// </summary>
        /// <param name="characteristicId">The characteristic id.</param>
        /// <param name="status">The operation status.</param>
        public BluetoothDeviceOperationResult(Guid characteristicId, BluetoothDeviceOperationStatus status, byte[] data = null)
        {
            // Data is optional and defaults to null for operations that return no payload.
            CharacteristicId = characteristicId;
            Status = status;
            Data = data;
        }

        /// <summary>
        /// Gets the identifier of the characteristic corresponding to the operation.
        /// </summary>
        public Guid CharacteristicId { get; }

        /// <summary>
        /// Gets the operation status.
        /// </summary>
        public BluetoothDeviceOperationStatus Status { get; }


        /// <summary>
        /// Raw bytes returned by the operation. The reference is stored as given, not copied.
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// Gets a value indicating if this operation was correctly completed.
        /// </summary>
        public bool IsSuccess => Status == BluetoothDeviceOperationStatus.Success;

        /// <summary>
        /// Gets a value indicating if there was an error while executing the operation.
        /// </summary>
        public bool IsFailure => Status != BluetoothDeviceOperationStatus.Success;
    }
}
