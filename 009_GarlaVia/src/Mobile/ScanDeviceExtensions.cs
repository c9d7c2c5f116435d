namespace GarlaVia.Mobile
{
    public static class ScanDeviceExtensions
    {
        /// <summary>
        /// Converts a <see cref="ScanDevice"/> instance to a <see cref="Model.Device"/>.
        /// </summary>
        public static Model.Device ToDevice(this ScanDevice scanDevice)
        {
            // The result carries only scan data. Its Id, Handle and keys are unset, so it is a
            // temporary object for encoders and not a stored device.
            return new Model.Device
            {
                Address = scanDevice.Address,
                Data = scanDevice.Data,
                FirmwareVersion = scanDevice.FirmwareVersion,
                Name = scanDevice.Name,
                Tag = scanDevice.Tag
            };
        }
    }
}
