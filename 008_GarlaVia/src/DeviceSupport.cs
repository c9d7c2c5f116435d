/*
 * Shared device helpers: a common set of JSON settings, a function that trims a name to fit a byte
 * budget, and lookups keyed on device tag strings. The lookups map related tags to a shared family
 * tag for text keys and image names, or return scenario and channel counts. Each tag switch is
 * independent, so a new tag must be added to every switch that should know it.
 */
using System;
using System.Text;
using GarlaVia;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GarlaVia
{

    public static class DeviceSupport
    {
        /// <summary>
        /// GatewaySettingsExtensions uses these settings in both directions: camelCase property
        /// names, ISO dates, null members left out of the output, default values kept, and no
        /// indentation.
        /// </summary>
        internal static JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DefaultValueHandling = DefaultValueHandling.Include,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None,
        };

        /// <summary>
        /// Drops one character at a time from the end until the UTF-8 bytes fit maxLength. Example:
        /// "Café" is 5 bytes, so with maxLength 4 it becomes "Caf" at 3 bytes. A maxLength of 0
        /// yields an empty array.
        /// </summary>
        public static byte[] GetNameBytes(string name, int maxLength)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            while (nameBytes.Length > maxLength)
            {
                name = name.Substring(0, name.Length - 1);
                nameBytes = Encoding.UTF8.GetBytes(name);
            }
            return nameBytes;
        }

        public static string GetLocalizableFunctionName(IDevice device, string tag)
        {
            var ftag = (string)null;
            // 1321, 1322 and 13S2 use the 1372 text keys, and 1521 uses those of 1571. Any other
            // tag leaves ftag null, which interpolates as empty and gives keys such as
            // "device__function_name_X".
            switch (device.Tag)
            {
                case "1372":
                case "1321":
                case "1322":
                case "13S2":
                    ftag = "1372";
                    break;
                case "1571":
                case "1521":
                    ftag = "1571";
                    break;
                default:
                    break;
            }
            return $"device_{ftag}_function_name_{tag}";
        }

        public static string GetFunctionImageName(IDevice device, string functionTag)
        {
            var ftag = (string)null;
            // Here only one function keeps its own image: 1321 or 1322 with "RIa", or 13S2 with
            // "TP", use their own tag. Every other function of those devices falls back to the
            // 1372 image.
            switch (device.Tag)
            {
                case "1321":
                    ftag = functionTag != "RIa" ? "1372" : "1321";
                    break;
                case "1322":
                    ftag = functionTag != "RIa" ? "1372" : "1322";
                    break;
                case "1372":
                    ftag = "1372";
                    break;
                case "13S2":
                    ftag = functionTag != "TP" ? "1372" : "13S2";
                    break;
                case "1521":
                case "1571":
                    ftag = "1571";
                    break;
                default:
                    break;
            }
            return $"device_{ftag}_function_{functionTag}";
        }

        public static byte[] GetDeviceButtonSecret(IDeviceButton button)
            => GetDeviceButtonSecret(button.Data);

        /// <summary>
        /// Takes 32 characters of hex text and decodes them with ":" as separator. They start at
        /// offset 5 when the data begins with 'F', and at offset 17 otherwise. A string too short
        /// for that makes Substring throw.
        /// </summary>
        public static byte[] GetDeviceButtonSecret(string buttonData)
        {
            if (buttonData[0] == 'F')
            {
                return BitUtils.DecodeHexString(buttonData.Substring(5, 32), ":");
            }
            else
            {
                return BitUtils.DecodeHexString(buttonData.Substring(17, 32), ":");
            }
        }

        /// <summary>
        /// Returns the maximum number of scenario supported by the specified device
        /// </summary>
        public static int GetScenarioCount(IDevice device)
        {
            // Both families report eight, and an unlisted tag gives 0 instead of throwing.
            switch (device.Tag)
            {
                case "1372":
                case "1321":
                case "1322":
                case "13S2":
                    return 8;
                case "1571":
                case "1521":
                    return 8;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns the number of channels of the specified device
        /// </summary>
        public static int GetChannelCount(IDevice device)
        {
            // Unlike GetScenarioCount, an unlisted tag throws here; that includes the NFC tags of
            // the Devices catalogue, such as 1251.
            switch(device.Tag)
            {
                case "1372":
                case "1322":
                case "13S2":
                    return 2;
                case "1321":
                case "1571":
                case "1521":
                case "1521LED":
                    return 1;
                case "1YP2":
                    return 2;

                case "GATEWAY":
                    return 0;

                default:
                    throw new ApplicationException($"Device with tag [{device.Tag}] not handled.");
            }
        }
    }

}
