/*
 * Holds the configuration of a 12B2 device: its address, keys, PIN flag, daily, weekly and yearly
 * event lists, and a location. The location is given either as coordinates or as a country with a
 * zip code or city. IsValid checks the timezone, the location according to its type, each event
 * list against its maximum, and each event's own check. When a logger is given, it logs the reason
 * for the first failure found. Static helpers build an instance from JSON or from a device's
 * stored configuration, and return an empty default when there is nothing to read.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    public class Device12B2Data : DeviceNfc, IDeviceData
    {
        /// <summary>
        /// These are the upper bounds IsValid accepts for each kind of event; a list of exactly the
        /// maximum passes.
        /// </summary>
        public const int MAX_WEEKLY_EVENTS = 60;
        public const int MAX_YEARLY_EVENTS = 20;
        public const int MAX_DAILY_EVENTS = 20;

        public string HardwareAddress { get; set; }

        public IEnumerable<PlantKey> Keys { get; set; }

        public bool IsPinEnabled { get; set; }

        /// <summary>
        /// The event lists start empty rather than null, so the counts in IsValid work on a fresh
        /// instance.
        /// </summary>
        public IEnumerable<Device12B2DailyEvent> DailyEvents { get; set; } = Enumerable.Empty<Device12B2DailyEvent>();

        public IEnumerable<Device12B2WeeklyEvent> WeeklyEvents { get; set; } = Enumerable.Empty<Device12B2WeeklyEvent>();

        public IEnumerable<Device12B2YearlyEvent> YearlyEvents { get; set; } = Enumerable.Empty<Device12B2YearlyEvent>();

        public double? SyncOffset { get; set; }

        public TimezoneType Timezone { get; set; }

        public CoordinateType LocationType { get; set; }

        public int? Latitude { get; set; }

        public int? Longitude { get; set; }

        public float? TimezoneOffset { get; set; }

        public CountryType? Country { get; set; }

        public string ZipCode { get; set; }

        public string CityState { get; set; }

        public string City { get; set; }

        public override bool IsValid(ILogger logger = null)
        {
            // The offset is optional, but when set it must lie in -11..12 inclusive, so 5.5 passes
            // and 12.5 fails.
            if (TimezoneOffset != null && (TimezoneOffset < -11 || TimezoneOffset > 12))
            {
                logger?.LogWarning("12B2 invalid timezone offset: {TimezoneOffset}", TimezoneOffset);
                return false;
            }

            // Only LatLng and ZipCode are checked here; any other location type passes this step.
            switch (LocationType)
            {
                case CoordinateType.LatLng:
                    // A missing latitude or longitude is rejected. The ranges apply to Latitude
                    // in -179..179 and Longitude in -55..75 as written.
                    if (Latitude == null || Longitude == null ||
                        Latitude.Value < -179 || Latitude.Value > 179 ||
                        Longitude.Value < -55 || Longitude.Value > 75)
                    {
                        logger?.LogWarning("12B2 invalid lat/lng: {Lat} {Lon}", Latitude, Longitude);
                        return false;
                    }
                    break;

                case CoordinateType.ZipCode:
                    // A country is required. The USA needs both a state and a city, Mexico needs
                    // only a city, and every other country needs a zip that parses to 0..120.
                    if (Country == null)
                    {
                        logger?.LogWarning("12B2 country is missing");
                        return false;
                    }

                    if (Country == CountryType.Usa)
                    {
                        if (string.IsNullOrEmpty(CityState) || string.IsNullOrEmpty(City))
                        {
                            logger?.LogWarning("12B2 USA country is missing city and State");
                            return false;
                        }
                    }
                    else if (Country == CountryType.Mexico)
                    {
                        if (string.IsNullOrEmpty(City))
                        {
                            logger?.LogWarning("12B2 MEX country is missing city");
                            return false;
                        }
                    }
                    else if (ZipCode == null || !int.TryParse(ZipCode, out var zip) || zip < 0 || zip > 120)
                    {
                        // For example, "75" passes, while "121", "-1" or "7A" fail.
                        logger?.LogWarning("12B2 invalid zip code: {ZipCode}", ZipCode);
                        return false;
                    }
                    break;
            }

            // Each list must be within its maximum, and every event must pass its own IsValid. Any
            // stops at the first failing event.
            if (WeeklyEvents.Count() > MAX_WEEKLY_EVENTS || WeeklyEvents.Any(e => !e.IsValid(logger)))
            {
                logger?.LogWarning("12B2 invalid weekly events");
                return false;
            }

            if (YearlyEvents.Count() > MAX_YEARLY_EVENTS || YearlyEvents.Any(e => !e.IsValid(logger)))
            {
                logger?.LogWarning("12B2 invalid yearly events");
                return false;
            }

            if (DailyEvents.Count() > MAX_DAILY_EVENTS || DailyEvents.Any(e => !e.IsValid(logger)))
            {
                logger?.LogWarning("12B2 invalid daily events");
                return false;
            }

            return true;
        }

        public string Serialize()
        {
            return JsonSupport.Serialize(this, false);
        }

        #region Static
        public static bool IsValidAdv(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVersion, byte[] data)
        {
            return true;
        }

        /// <summary>
        /// The new modifier hides the base Deserialize, and a null string gives a default instance
        /// instead of an error.
        /// </summary>
        public static new Device12B2Data Deserialize(string json)
        {
            if (json == null)
            {
                return new Device12B2Data();
            }
            return JsonConvert.DeserializeObject<Device12B2Data>(json);
        }

        /// <summary>
        /// A null device is an error, but a device with no configuration gives a default instance.
        /// </summary>
        public static Device12B2Data Deserialize(IDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (device.Configuration == null)
            {
                return new Device12B2Data();
            }

            return Deserialize(device.Configuration);
        }
        #endregion
    }
}
