/*
 * Holds the 12A4 device's settings: PWM speed, astro PWM and PWM events, an optional holiday, and
 * a location given either as coordinates or as a country-based choice. IsValid applies the shared
 * timezone range and per-country location rules, then limits the combined event count to
 * MAX_STEPS. That limit matches the serializer's 50-step cap and its 222-byte configuration.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace GarlaVia
{
    public class Device12A4Data : DeviceNfcData
    {
        /// <summary>
        /// 50 steps of 4 bytes after the 22-byte header gives the serializer's 222-byte ConfigSize.
        /// </summary>
        public const int MAX_STEPS = 50;

        /// <summary>
        /// SerializeConfiguration writes this as a single byte, so only its low 8 bits are kept.
        /// </summary>
        public int PwmSpeed { get; set; }

        public CoordinateType LocationType { get; set; }
        public AstroPwmEvent[] AstroEvents { get; set; }
        public PwmEvent[] PwmEvents { get; set; }
        public HolidayProgram Holiday { get; set; }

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

            // A null TimezoneOffset passes this range check, and the LatLng case rejects null on
            // its own.
            if (TimezoneOffset < -11 || TimezoneOffset > 11)
            {
                return false;
            }

            // In the LatLng case, break continues on to the step-count limit check.
            switch (LocationType)
            {
                case CoordinateType.LatLng:
                    if (Latitude == null || Longitude == null || TimezoneOffset == null)
                    {
                        return false;
                    }
                    break;
                case CoordinateType.ZipCode:
                    if(Country == null)
                    {
                        return false;
                    }

                    if (Country == CountryType.Usa)
                    {
                        if(string.IsNullOrEmpty(CityState) || string.IsNullOrEmpty(City))
                        {
                            return false;
                        }
                    } 
                    else if(Country == CountryType.Mexico || Country == CountryType.Canada)
                    {
                        if(string.IsNullOrEmpty(City))
                        {
                            return false;
                        }
                    } 
                    else
                    {
                        // The serializer reads the first two characters as a numeric prefix, or
                        // matches the whole code for the UK.
                        if(ZipCode == null || ZipCode.Length < 2)
                        {
                            return false;
                        }
                    }
                    // There is no default case, so any other LocationType skips the location
                    // checks and goes straight to the step limit.
                    break;
            }

            // A null array counts as zero steps toward the limit.
            int? numSteps = (AstroEvents?.Length ?? 0) + (PwmEvents?.Length ?? 0);
            // Exactly 50 combined events is still valid, and 51 fails.
            if (numSteps > MAX_STEPS)
            {
                return false;
            }

            return true;
        }
    }
}
