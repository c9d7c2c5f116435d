using System;

namespace GarlaVia
{
/// <summary>
/// A device found by a Bluetooth LE scan, together with its parsed advertisement fields.
/// </summary>
public class ScanDevice
{
	public string HwAddress { get; set; }

    /// <summary>
    /// The device tag. Usually 4 characters.
    /// </summary>
    public string Tag { get; set; }

    /// <summary>
    /// The "global" address. 6 bytes.
    /// </summary>
    public string Address { get; set; }
	public string Name { get; set; }

	/// <summary>
	/// The BLE advertisement data, without header neither address.
	/// </summary>
	public byte[] Data { get; set; }

    /// <summary>
    /// The current firmware version of remote device.
    /// </summary>
    public int FirmwareVersion { get; set; }

    /// <summary>
    /// Tell whether the device is a repeater.
    /// </summary>
    public bool IsRepeater { get; set; }

    /// <summary>
    /// Tell whether the device is sending a command.
    /// </summary>
    public bool IsCommand { get; set; }

    /// <summary>
    /// Tell whether the detected signal is some noise.
    /// </summary>
    public bool IsNoise { get; set; }

    /// <summary>
    /// Tell whether the device is awake i.e. in BLE mode.
    /// </summary>
    public bool IsAwake { get; set; }

    /// <summary>
    /// The device chicken head flags.
    /// </summary>
    public int Flags { get; set; }

    /// <summary>
    /// Tell the "native" scan result (e.g. Xamarin type)
    /// </summary>
    public object ScanResult { get; set; }

    public override string ToString()
    {
        return string.Format("{0}@{1}/v={2}", Tag, Address, FirmwareVersion);
    }

    /// <summary>
    /// Tell whether the advertisement is valid.
    /// </summary>
    /// <param name="tag">the wanted tag</param>
    /// <returns>true iif valid</returns>
    public bool IsValidAdv(string tag = null)
    {
        return IsValidAdv(0, tag);
    }

    /// <summary>
    /// Tell whether the advertisement is valid.
    /// </summary>
    /// <param name="gatewayFirmwareVersion">the gateway firmware version (0 to ignore)</param>
    /// <param name="tag">the wanted tag</param>
    /// <returns>true iif valid</returns>
    public bool IsValidAdv(int gatewayFirmwareVersion, string tag = null)
    {
        // Noise, awake devices and command packets are rejected. Command packets are allowed when
        // the requested tag is 1YP2 or ENOCEAN.
        if (IsNoise || ((tag != "1YP2" && tag != "ENOCEAN") && IsCommand) || IsAwake)
            return false;
        if (tag != null && tag != Tag)
            return false;
        // Each model family applies its own rules to the advertisement data, and GATEWAY is always
        // accepted.
        switch (Tag)
        {
            case "1321":
            case "1372":
            case "1322":
            case "13S2":
                return Device13xxData.IsValidAdv(Tag, FirmwareVersion, gatewayFirmwareVersion, Data);
            case "1521":
            case "1571":
            case "1521LED":
                return Device15xxData.IsValidAdv(Tag, FirmwareVersion, gatewayFirmwareVersion, Data);
            case "1YP2":
                return Device1YxxData.IsValidAdv(Tag, FirmwareVersion, gatewayFirmwareVersion, Data);
            case "12B2":
                return Device12B2Data.IsValidAdv(Tag, FirmwareVersion, gatewayFirmwareVersion, Data);
            case "ENOCEAN":
                return ButtonEnoceanData.IsValidAdv(Tag, FirmwareVersion, gatewayFirmwareVersion, Data);
            case "GATEWAY":
                return true;
            default:
                // An unknown tag throws instead of returning false, so callers must expect an
                // exception.
                throw new NotSupportedException("Device " + Tag + " not handled.");
        }
    }
}

public static class ScanDeviceExtensions {
    public static byte[] GetAddressBytes(this ScanDevice scanDevice)
    {
        // Address is written as colon-separated hex, for example "AA:BB:CC:DD:EE:FF".
        return BitUtils.DecodeHexString(scanDevice.Address, ":");
    }

    public static byte[] GetHwAddressBytes(this ScanDevice scanDevice)
    {
        return BitUtils.DecodeHexString(scanDevice.HwAddress, ":");
    }
}

}
