/*
 * Holds the 12Ax family's settings: clock, astro and pulse events, an optional holiday, and a
 * location given either as coordinates or as a country-based choice. IsValid checks the timezone
 * range and the location fields required for the chosen country, then limits the combined number
 * of events across all three arrays to MAX_STEPS.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace GarlaVia
{
    public class Device12AxData : DeviceNfcData
    {
        /// <summary>
        /// The limit applies to clock, astro and pulse events together, not to each array on its
        /// own.
        /// </summary>
        public const int MAX_STEPS = 50;

        public CoordinateType LocationType { get; set; }
        public ClockEvent[] ClockEvents { get; set; }
        public AstroEvent[] AstroEvents { get; set; }
        public PulseEvent[] PulseEvents { get; set; }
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

            // A null TimezoneOffset passes this range check, and the LatLng case rejects null
            // separately. The bounds are inclusive.
            if (TimezoneOffset < -11 || TimezoneOffset > 11)
            {
                return false;
            }

            // The switch has no default case, so a LocationType other than LatLng or ZipCode skips
            // the location checks.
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

                    // USA needs both a state and a city, while Mexico and Canada need only a city,
                    // and any other country needs a postal code.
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
                        // At least two characters are required, since a two-character prefix is
                        // what gets encoded elsewhere.
                        if (ZipCode == null || ZipCode.Length < 2)
                        {
                            return false;
                        }
                    }
                    break;
            }

            // A null array counts as zero steps toward the shared limit.
            int? numSteps = (ClockEvents?.Length ?? 0) + (AstroEvents?.Length ?? 0) + (PulseEvents?.Length ?? 0);
            // Exactly 50 combined events is still valid, and 51 fails.
            if (numSteps > MAX_STEPS)
            {
                return false;
            }

            return true;
        }
    }
}
