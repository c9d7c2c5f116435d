/*
 * Holds one scanned device's identifiers, payload bytes, firmware version, role flags and raw scan
 * result as plain settable properties.
 */
using System;


namespace GarlaVia.Mobile
{
	/// <summary>
	/// Scanned device data model.
	/// </summary>
	public class ScanDevice
	{
		public string HwAddress { get; set; }
		public string Tag { get; set; }
		public string Address { get; set; }
		public string Name { get; set; }

		public byte[] Data { get; set; }
		public int FirmwareVersion { get; set; }

		public bool IsRepeater { get; set; }
		public bool IsCommand { get; set; }
		public bool IsNoise { get; set; }
		public int Flags { get; set; }

		public object ScanResult { get; set; }

		public override string ToString()
		{
			// Tag "T", address "A" and version 3 give "T@A/v=3"; a null Tag or Address becomes
			// empty text.
			return $"{Tag}@{Address}/v={FirmwareVersion}";
		}
	}
}
