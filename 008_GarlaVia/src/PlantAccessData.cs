/*
 * Data objects for a plant as exchanged in JSON (keys, devices, device and virtual buttons,
 * scenarios), plus lookup helpers over them. Secrets and device data travel as base64 strings and
 * are decoded on each read through the IDevice, IKey or IVirtualButton view. PlantAccessData lists
 * device and virtual button handles that the Contains checks test, and a missing object counts as
 * no restriction. The single-item finders use SingleOrDefault, so a duplicate match throws
 * InvalidOperationException instead of picking one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace GarlaVia
{
	public static class PlantAccessDataExtensions
	{
		/// <summary>
		/// A null accessData means no list applies and returns true; an object with a null Devices
		/// array returns false.
		/// </summary>
		public static bool ContainsDevice(this PlantAccessData accessData, string deviceHandle, int channel)
		{
			if (deviceHandle == null)
				throw new ArgumentNullException(nameof(deviceHandle));

			if (accessData == null)
				return true;

			return accessData.Devices != null && accessData.Devices.Contains(deviceHandle);
		}

		public static bool ContainsVirtualButton(this PlantAccessData accessData, string virtualButtonHandle)
		{
			if (virtualButtonHandle == null)
				throw new ArgumentNullException(nameof(virtualButtonHandle));

			if (accessData == null)
				return true;

			return accessData.VirtualButtons != null && accessData.VirtualButtons.Contains(virtualButtonHandle);
		}
	}

    public class PlantData
    {
        /// <summary>
        /// Explicit names keep these JSON keys fixed, whatever naming the serializer settings would
        /// otherwise apply.
        /// </summary>
        [JsonProperty("keys")]
        public PlantKey[] Keys { get; set; }
        [JsonProperty("devices")]
        public PlantDevice[] Devices { get; set; }
        [JsonProperty("deviceButtons")]
        public PlantDeviceButton[] DeviceButtons { get; set; }
        [JsonProperty("virtualButtons")]
		public PlantVirtualButton[] VirtualButtons { get; set; }
        [JsonProperty("scenarios")]
        public PlantScenario[] Scenarios { get; set; }
    }

	public class PlantAccessData
	{
		[JsonProperty("devices")]
		public string[] Devices { get; set; }
		[JsonProperty("virtualButtons")]
		public string[] VirtualButtons { get; set; }
	}

	public class PlantDeviceButton
	{
		public const string TypeEnocean4 = "ENOCEAN4";

		public string Type { get; set; }
		public string Handle { get; set; }
		public string PlantHandle { get; set; }
		public string Name { get; set; }
		public string Data { get; set; }
		public DateTime? LastSave { get; set; }
	}

	public class PlantDevice : IDevice
	{
        public string Handle { get; set; } //Uuid
        public string PlantHandle { get; set; } //Uuid
        public string GatewayHandle { get; set; } //Uuid
        public string Tag { get; set; }
		public string DeviceId { get; set; } //Uuid
		public string Address { get; set; } //00:11:22:33:44:55
		public string Name { get; set; }
		public object Pin { get; set; }
		public string Data { get; set; } //base64
        public string Configuration { get; set; }
		public DateTime? LastSave { get; set; }
		public string Flags { get; set; }
		public int FirmwareVersion { get; set; }

        /// <summary>
        /// Explicit IDevice view that decodes the base64 Data on each read; invalid base64 throws
        /// FormatException.
        /// </summary>
        byte[] IDevice.Data => Data != null ? Convert.FromBase64String(Data) : null;

		public byte[] GetHandleBytes()
		{
			// Guid.ToByteArray stores the first three groups little-endian, so the byte order
			// differs from the text form.
			return Handle != null ? Guid.Parse(Handle).ToByteArray() : null;
		}

		public byte[] GetAddressBytes()
		{
			// Parses each colon-separated hex pair, so "00:11:22:33:44:55" gives six bytes 0x00 to
			// 0x55 in text order. A non-hex part throws FormatException.
			return Address != null ? Address.Split(':').Select(x => Convert.ToByte(x, 16)).ToArray() : null;
		}
	}

    public class PlantDataGatewayConfiguration
    {
        public string PlantHandle { get; set; }
        public string GatewayId { get; set; }
        public string GatewayHandle { get; set; }

        public string GatewayCrt { get; set; }
        public string GatewayKey { get; set; }
        public string ServerCertificate { get; set; }
        public string CACertificate { get; set; }

        public int ClientKeyIndex { get; set; }
    }

	public class PlantKey : IKey
	{
		public const string TypeMaster = "AES128/MASTER";
		public const string TypeSlave = "AES128/SLAVE";
		public const string TypeScenario = "AES128/SCENARIO";
		public const string TypeEnocean = "AES128/ENOCEAN";
		public const string TypeFinderButton = "AES128/FINDERBUTTON";

		public string Type { get; set; }
		public string Handle { get; set; }
        public string DeviceHandle { get; set; }
		public string DeviceButtonHandle { get; set; }
		public string VirtualButtonHandle { get; set; }
		public string ScenarioHandle { get; set; }
		public string Pin { get; set; }
		public string Secret { get; set; } //base64
		public int Counter { get; set; }
		public int Channel { get; set; }
		public int Button { get; set; }
		public int Index { get; set; }
		public DateTime? LastSave { get; set; }

		/// <summary>
		/// Secret is decoded from base64 each time it is read through IKey.
		/// </summary>
		byte[] IKey.Secret => Secret != null ? Convert.FromBase64String(Secret) : null;
		/// <summary>
		/// Any key built before a Handle is assigned reports itself as volatile.
		/// </summary>
		bool IKey.IsVolatile => Handle == null;
	}

	public class PlantScenario : IScenario
	{
		public string Handle { get; set; }
		public string DeviceHandle { get; set; }
		public string Type { get; set; }
		public string Name { get; set; }
		public string Configuration { get; set; }

		public int Index { get; set; }
		public DateTime? LastSave { get; set; }

        /// <summary>
        /// Static helper taking any IScenario: a null Configuration gives null. Otherwise the JSON
        /// is parsed with Json.NET defaults, which match property names case-insensitively.
        /// </summary>
        public static PlantScenarioConfiguration GetConfiguration(IScenario scenario)
        {
            if(scenario == null)
                throw new ArgumentNullException(nameof(scenario));
            if (scenario.Configuration == null)
                return null;
            return JsonConvert.DeserializeObject<PlantScenarioConfiguration>(scenario.Configuration);
        }
	}

    public class PlantScenarioConfiguration
    {
        //Sequential channel id (index that enocean4 was original defined at)
        public int Channel1 { get; set; }
        //Sequential channel id (index that enocean4 was original defined at)
        public int Channel2 { get; set; }
    }

    public class PlantVirtualButton : IVirtualButton
	{
		public string Type { get; set; }
		public string Handle { get; set; }
		public string PlantHandle { get; set; }
		public string Name { get; set; }
		public string Secret { get; set; } //base64
		public int Counter { get; set; }

		public DateTime? LastSave { get; set; }

		byte[] IVirtualButton.Secret => Secret != null ? Convert.FromBase64String(Secret) : null;
	}

    public static class PlantDataExtensions
    {
        /// <summary>
        /// Returns null when Devices is null or no address matches. The comparison is ordinal and
        /// case-sensitive, so "AA:BB" and "aa:bb" differ.
        /// </summary>
        public static PlantDevice FindDeviceByAddress(this PlantData plant, string deviceAddress)
        {
            if(plant == null)
                throw new ArgumentNullException(nameof(plant));
            if (deviceAddress == null) 
                throw new ArgumentNullException(nameof(deviceAddress));
            return plant.Devices?.SingleOrDefault(x => x.Address == deviceAddress);
        }

        /// <summary>
        /// Index 0 matches the device's master key and also any slave key whose Index is 0; other
        /// values match only slave keys with that Index. More than one match throws
        /// InvalidOperationException.
        /// </summary>
        public static PlantKey FindDeviceKey(this PlantData plant, IDevice device, int index = 0)
        {
            if(plant == null)
                throw new ArgumentNullException(nameof(plant));
            if(device == null)
                throw new ArgumentNullException(nameof(device));
            return plant.Keys?.SingleOrDefault(x => x.DeviceHandle == device.Handle && (
                                                        (x.Type == PlantKey.TypeMaster && index == 0) ||
                                                        (x.Type == PlantKey.TypeSlave && x.Index == index)
                                                    ));
        }

        public static PlantKey FindVirtualButtonKey(this PlantData plant, IVirtualButton virtualButton)
        {
            if (plant == null)
                throw new ArgumentNullException(nameof(plant));
            if (virtualButton == null)
                throw new ArgumentNullException(nameof(virtualButton));
            // Only scenario-type keys tied to the virtual button's handle match.
            return plant.Keys?.SingleOrDefault(x => x.VirtualButtonHandle == virtualButton.Handle && x.Type == PlantKey.TypeScenario);
        }

        public static PlantKey FindFinderButtonKey(this PlantData plant, IDevice finderButton)
        {
            if (plant == null)
                throw new ArgumentNullException(nameof(plant));
            if (finderButton == null)
                throw new ArgumentNullException(nameof(finderButton));
            // A finder button is looked up like a device, by its master key; at most one may
            // exist.
            return plant.Keys?.SingleOrDefault(x => x.DeviceHandle == finderButton.Handle && x.Type == PlantKey.TypeMaster);
        }
        
        /// <summary>
        /// Compares DeviceButtonHandle with the device's Handle. None of the three methods here has
        /// null checks: a null Keys array makes Where throw ArgumentNullException, and the filter
        /// runs lazily each time the result is enumerated.
        /// </summary>
        public static IEnumerable<PlantKey> FindKeysOfTypeForDeviceButton(this PlantData plant, string type, IDevice device)
        {
            return plant.Keys.Where(w => w.Type == type && w.DeviceButtonHandle == device.Handle);
        }
        
        public static IEnumerable<PlantKey> FindKeysOfTypeForDevice(this PlantData plant, string type, IDevice device)
        {
            return plant.Keys.Where(w => w.Type == type && w.DeviceHandle == device.Handle);
        }
        
        public static IEnumerable<PlantKey> FindKeysOfType(this PlantData plant, string type)
        {
            return plant.Keys.Where(w => w.Type == type);
        }

        /// <summary>
        /// A null handle gives null; Scenarios must be non-null, or SingleOrDefault throws
        /// ArgumentNullException.
        /// </summary>
        public static PlantScenario FindScenario(this PlantData plant, string scenarioHandle)
        {
            if (scenarioHandle == null)
                return null;
            return plant.Scenarios.SingleOrDefault(w => w.Handle == scenarioHandle);
        }

		public static PlantVirtualButton FindVirtualButton(this PlantData plant, string virtualButtonHandle)
		{
			if (virtualButtonHandle == null)
				return null;
			// A null VirtualButtons array gives null through the ?. operator.
			return plant.VirtualButtons?.SingleOrDefault(s => s.Handle == virtualButtonHandle);
		}
    }
}
