/*
 * Holds the 1281 device's astronomical timing parameters: location, dawn and dusk offsets, and
 * optional forced night-off and night-on times. IsValid accepts a location either as latitude,
 * longitude and timezone, or as a country-based choice. A USA choice needs a state and a city,
 * Mexico and Canada need a city, and any other country needs a postal code of at least two
 * characters, which Device1281Serializer turns into a numeric prefix or a UK index.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;

namespace GarlaVia
{
    public class Device1281Data : DeviceNfcData
    {
        public CoordinateType LocationType { get; set; }

        [JsonConverter(typeof(TimespanConverter))]
        public TimeSpan? NightForcedOff { get; set; }

        [JsonConverter(typeof(TimespanConverter))]
        public TimeSpan? NightForcedOn { get; set; }

        public int OffsetDawn { get; set; }
        public int OffsetDusk { get; set; }

        public int? Latitude { get; set; }

        public int? Longitude { get; set; }

        public float? TimezoneOffset { get; set; }
        public CountryType? Country { get; set; }

        public string ZipCode { get; set; }
        public string CityState { get; set; }
        public string City { get; set; }

        public override bool IsValid(ILogger logger = null)
        {
            if (!base.IsValid())
            {
                return false;
            }

            // These are lifted nullable comparisons, so a null TimezoneOffset passes here. The
            // LatLng case below rejects a null value separately. The bounds are inclusive.
            if (TimezoneOffset < -11 || TimezoneOffset > 11)
            {
                return false;
            }

            switch (LocationType)
            {
                case CoordinateType.LatLng:
                    if (Latitude == null || Longitude == null || TimezoneOffset == null)
                    {
                        return false;
                    }
                    break;
                case CoordinateType.ZipCode:
                    if (Country == null)
                    {
                        return false;
                    }

                    if (Country == CountryType.Usa)
                    {
                        if (string.IsNullOrEmpty(CityState) || string.IsNullOrEmpty(City))
                        {
                            return false;
                        }
                    }
                    else if (Country == CountryType.Mexico || Country == CountryType.Canada)
                    {
                        if (string.IsNullOrEmpty(City))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Two characters are required because the serializer parses the first two
                        // as a number, or matches the whole code for the UK.
                        if (ZipCode == null || ZipCode.Length < 2)
                        {
                            return false;
                        }
                    }
                    break;
                // Any LocationType other than LatLng or ZipCode fails validation.
                default:
                    return false;
            }

            return true;
        }
    }
}
