/*
 * Reads and writes per-channel names, and reads channel function codes, for devices whose
 * configuration is stored as serialized data. Each method uses the device tag to pick one of three
 * data types: single-channel 13xx, two-channel 13xx, or the 15xx group. It deserializes that data
 * from the device and reads from it. For names, it can instead modify the data and assign it back
 * to device.Configuration. Any other tag throws NotSupportedException.
 */
using System;


namespace GarlaVia
{
	public static class DeviceExtensions
	{
		public static string GetDeviceChannelName(this IDevice device, int channel)
		{
			if (device == null) throw new ArgumentNullException(nameof(device));

			switch (device.Tag)
			{
				case DeviceInfo.Finder1321:
					var data1321 = Device13xx1ChData.Deserialize(device);
					// The result is "device name - channel name". If the data deserializes to
					// null, the channel part is empty, as in "Kitchen - ".
					return string.Format("{0} - {1}", device.Name, data1321?.GetName(channel));

				case DeviceInfo.Finder1322:
				case DeviceInfo.Finder13S2:
				case DeviceInfo.Finder1372:
					var data1372 = Device13xx2ChData.Deserialize(device);
					return string.Format("{0} - {1}", device.Name, data1372?.GetName(channel));

				case DeviceInfo.Finder1571:
				case DeviceInfo.Finder1521:
				case DeviceInfo.Finder1521Led:
					var data1571 = Device15xxData.Deserialize(device);
					return string.Format("{0} - {1}", device.Name, data1571?.GetName(channel));
					
				default: 
					throw new NotSupportedException("device not supported: " + device.Tag);
			}		
		}
		
		public static void SetDeviceChannelName(this IDevice device, int channel, string name)
		{
			if (device == null) throw new ArgumentNullException(nameof(device));
			if (name == null) throw new ArgumentNullException(nameof(name));

			switch (device.Tag)
			{
				case DeviceInfo.Finder1321:
					var data1321 = Device13xx1ChData.Deserialize(device);
					data1321.SetName(channel, name);
					// The edited data is serialized back into Configuration, so the channel name
					// is kept inside that value.
					device.Configuration = data1321.Serialize();
					break;

				case DeviceInfo.Finder1322:
				case DeviceInfo.Finder13S2:
				case DeviceInfo.Finder1372:
					var data1372 = Device13xx2ChData.Deserialize(device);
					data1372.SetName(channel, name);
					device.Configuration = data1372.Serialize();
					break;

				case DeviceInfo.Finder1571:
				case DeviceInfo.Finder1521:
				case DeviceInfo.Finder1521Led:
					var data1571 = Device15xxData.Deserialize(device);
					data1571.SetName(channel, name);
					device.Configuration = data1571.Serialize();
					break;
					
				default: 
					throw new NotSupportedException("device not supported: " + device.Tag);
			}		
		}
		
		public static int? GetDeviceChannelFunction(this IDevice device, int channel)
		{
			if (device == null) throw new ArgumentNullException(nameof(device));

			switch (device.Tag)
			{
				case DeviceInfo.Finder1321:
					return Device13xx1ChData.Deserialize(device).GetFunction(channel)?.Code;

				case DeviceInfo.Finder1322:
				case DeviceInfo.Finder13S2:
				case DeviceInfo.Finder1372:
					return Device13xx2ChData.Deserialize(device).GetFunction(channel)?.Code;

				case DeviceInfo.Finder1571:
				case DeviceInfo.Finder1521:
				case DeviceInfo.Finder1521Led:
					// The 15xx GetFunction takes the tag as well as the channel, unlike the 13xx
					// data types. A null function yields a null code.
					return Device15xxData.Deserialize(device).GetFunction(device.Tag, channel)?.Code;

				default: 
					throw new NotSupportedException("device not supported: " + device.Tag);
			}		
		}
	}
}
