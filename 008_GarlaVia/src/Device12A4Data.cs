using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace GarlaVia
{
    /// <summary>
    /// Program data for the 12A4 dimming astronomical switch. Together, the astro and PWM events
    /// may not exceed MAX_STEPS.
    /// </summary>
    public class Device12A4Data : DeviceNfcData
    {
        public const int MAX_STEPS = 50;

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

            if (TimezoneOffset < -11 || TimezoneOffset > 11)
            {
                return false;
            }

            // In the LatLng case, return true exits before the step-count limit is checked.
            switch (LocationType)
            {
                case CoordinateType.LatLng:
                    if (Latitude == null || Longitude == null || TimezoneOffset == null)
                    {
                        return false;
                    }
                    return true;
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
                        if(ZipCode == null || ZipCode.Length < 2)
                        {
                            return false;
                        }
                    }
                    break;
            }

            // If either array is null the sum is null and the comparison is false, so the limit is
            // not applied.
            int? numSteps = AstroEvents?.Length + PwmEvents?.Length;
            if (numSteps > MAX_STEPS)
            {
                return false;
            }

            return true;
        }
    }
}
