using System.Threading.Tasks;
using ToolboxNfc.Model;

namespace ToolboxNfc
{
    /// <summary>
    /// Outcome of an NFC operation. It is also passed to Disconnect as the reason for ending the
    /// session.
    /// </summary>
    public enum NfcResult
    {
        Done,
        InvalidCommand,
        ErrorRead,
        UnknownDevice,
        InvalidPayload,
        PinRequired,
        ErrorWrite,
        ErrorWrongDevice,
        NoCommandFound,
        ErrorHardware,
        OperationNotSupported,
        DeviceAlreadyInstalled,
        DeviceInstallationFailed
    }

    /// <summary>
    /// What an NFC session is set to do next. Stop ends the session.
    /// </summary>
    public enum NfcSessionAction
    {
        Stop,
        Read,
        Write
    }

    public interface INfcService
    {
        /// <summary>
        /// Method to connect to a device.
        /// </summary>
        /// <param name="deviceTag">the tag of the device to connect to</param>
        /// <param name="operationType">the type of operation the connection is requested for</param>
        /// <returns>True if connection is possible; false otherwise</returns>
        Task<bool> Connect(string deviceTag, Command.CommandType operationType);

        /// <summary>
        /// Disconnect from the device
        /// </summary>
        /// <param name="errorMessage">describes why the disconnection has been requested</param>
        Task<bool> Disconnect(NfcResult errorMessage);

        /// <summary>
        /// Read data from the device
        /// </summary>
        /// <param name="offset">the offset to read from</param>
        /// <param name="size">the number of bytes to read</param>
        /// <returns>The data read from the device</returns>
        Task<NfcDeviceData> ReadData(int offset, int size);

        /// <summary>
        /// Write data to the device.
        /// </summary>
        /// <param name="conf">the data to write to the device</param>
        /// <param name="writeOffset">the offset to write to</param>
        /// <returns>The data from the device once written</returns>
        Task<NfcDeviceData> WriteData(byte[] conf, int writeOffset);
    }
}
