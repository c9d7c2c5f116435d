/*
 * Keeps a fixed catalogue of known devices and hands out copies of its entries. The copies have
 * name, description and series resolved through the platform's localisation, plus an availability
 * flag worked out from the platform name. GetDevices filters and localises the list,
 * GetDeviceFamilies groups that output, and GetDevice looks up a single tag. The static array is
 * never changed, and every caller receives new DeviceInfo objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarlaVia
{
    public static class Devices
    {
        /// <summary>
        /// Name, Description and Series hold localisation keys, not display text. Each Tag must
        /// stay unique, because GetDevice uses SingleOrDefault, which throws on a repeated tag.
        /// </summary>
        private static readonly DeviceInfo[] devices = new[]
        {
            new DeviceInfo { Tag = "1372", Name = "device_1372_name", Description = "device_1372_description", Series = "device_serie_dorriria", Hardware = "BLE" },
            new DeviceInfo { Tag = "1571", Name = "device_1571_name", Description = "device_1571_description", Series = "device_serie_dorriria", Hardware="BLE" },
            new DeviceInfo { Tag = "1321", Name = "device_1321_name", Description = "device_1321_description", Series = "device_serie_dorriria", Hardware="BLE" },
            new DeviceInfo { Tag = "1322", Name = "device_1322_name", Description = "device_1322_description", Series = "device_serie_dorriria", Hardware="BLE" },
            new DeviceInfo { Tag = "13S2", Name = "device_13S2_name", Description = "device_13S2_description", Series = "device_serie_dorriria", Hardware="BLE" },
            new DeviceInfo { Tag = "1521", Name = "device_1521_name", Description = "device_1521_description", Series = "device_serie_dorriria", Hardware="BLE" },
            new DeviceInfo { Tag = "1YP2", Name = "device_1YP2_name", Description = "device_1YP2_description", Series = "device_serie_dorriria", Hardware="BLE" },
            new DeviceInfo { Tag = "1521LED", Name = "device_1521led_name", Description = "device_1521led_description", Series = "device_serie_dorriria", Hardware="BLE" },
            new DeviceInfo { Tag = "1251", Name = "device_1251_name", Description = "device_1251_description", Series = "device_serie_12", Hardware="NFC" },
            new DeviceInfo { Tag = "1281", Name = "device_1281_name", Description = "device_1281_description" , Series = "device_serie_12", Hardware="NFC" },
            new DeviceInfo { Tag = "1261", Name = "device_1261_name", Description = "device_1261_description", Series = "device_serie_12", Hardware="NFC" },
            new DeviceInfo { Tag = "1262", Name = "device_1262_name", Description = "device_1262_description", Series = "device_serie_12", Hardware="NFC" },
            new DeviceInfo { Tag = "12A1", Name = "device_12A1_name", Description = "device_12A1_description", Series = "device_serie_12", Hardware="NFC" },
            new DeviceInfo { Tag = "12A2", Name = "device_12A2_name", Description = "device_12A2_description", Series = "device_serie_12", Hardware="NFC" },
            new DeviceInfo { Tag = "8402", Name = "device_8402_name", Description = "device_8402_description", Series = "device_serie_84", Hardware="NFC" },
            new DeviceInfo { Tag = "1851", Name = "device_1851_name", Description = "device_1851_description", Series = "device_serie_18", Hardware="BLE" },
            new DeviceInfo { Tag = "12B2", Name = "device_12B2_name", Description = "device_12B2_description", Series = "device_serie_12", Hardware = "NFC-BLE" },
            new DeviceInfo { Tag = "1851_demo", Name = "device_1851_demo_name", Description = "device_1851_demo_description", Series = "device_serie_18", Hardware="BLE", IsDemo = true }
        };

        /// <summary>
        /// Groups on the already localised Series together with Hardware and availability.
        /// Availability depends only on Hardware and the platform, so it splits nothing beyond
        /// Hardware; 12B2 (NFC-BLE) therefore forms its own family apart from the other series 12
        /// entries. The query is lazy, so localisation and grouping run again on every enumeration.
        /// </summary>
        public static IEnumerable<DeviceFamilyInfo> GetDeviceFamilies(IPlatform platform, bool includeUnsupported = false)
        {
            if (platform == null) throw new ArgumentNullException(nameof(platform));
            return GetDevices(platform, includeUnsupported)
                .GroupBy(x => new { x.Series, x.Hardware, x.IsHardwareAvailable })
                .Select(x => new DeviceFamilyInfo
                {
                    Series = x.Key.Series,
                    Hardware = x.Key.Hardware,
                    IsHardwareAvailable = x.Key.IsHardwareAvailable,
                    Devices = x.ToArray()
                });
        }

        /// <summary>
        /// Without includeUnsupported, only entries whose hardware the platform can use are
        /// returned. The flag is still computed for each entry, so callers that include unsupported
        /// devices can tell which ones are usable.
        /// </summary>
        public static IEnumerable<DeviceInfo> GetDevices(IPlatform platform, bool includeUnsupported = false)
        {
            if (platform == null) throw new ArgumentNullException(nameof(platform));
            return devices.Where(x => IsHardwareAvailable(platform, x) || includeUnsupported)
                .Select(x => new DeviceInfo
                {
                    Tag = x.Tag,
                    Name = platform.GetLocalizedStringName(x.Name),
                    Description = platform.GetLocalizedStringName(x.Description),
                    Series = platform.GetLocalizedStringName(x.Series),
                    Hardware = x.Hardware,
                    IsHardwareAvailable = IsHardwareAvailable(platform, x),
                    IsDemo = x.IsDemo
                });
        }

        /// <summary>
        /// A null or unknown tag returns null. Without a platform, the copy keeps the raw
        /// localisation keys and IsHardwareAvailable is not set.
        /// </summary>
        public static DeviceInfo GetDevice(string tag, IPlatform platform = null)
        {
            if (tag == null) return null;
            var device = (from x in devices
                where x.Tag == tag
                select new DeviceInfo
                {
                    Tag = x.Tag,
                    Name = x.Name,
                    Description = x.Description,
                    Series = x.Series,
                    Hardware = x.Hardware,
                    IsDemo = x.IsDemo
                }).SingleOrDefault();
            if (platform != null && device != null)
            {
                device.Name = platform.GetLocalizedStringName(device.Name);
                device.Description = platform.GetLocalizedStringName(device.Description);
                device.Series = platform.GetLocalizedStringName(device.Series);
                // The availability check reads Hardware, which is never localised, so the result
                // matches what GetDevices computes for the same entry.
                device.IsHardwareAvailable = IsHardwareAvailable(platform, device);
            }
            return device;
        }

        /// <summary>
        /// NFC counts as available only on Android, and BLE only on Android or iOS, with exact,
        /// case-sensitive name matches. Any other Hardware value, "NFC-BLE" included, is never
        /// available.
        /// </summary>
        private static bool IsHardwareAvailable(IPlatform platform, DeviceInfo info)
            => (info.Hardware == "NFC" && platform.Name == "Android")
            || (info.Hardware == "BLE" && (platform.Name == "Android" || platform.Name == "iOS"));
    }
}
