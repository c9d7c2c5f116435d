using System.Collections.Generic;
using System.Linq;

namespace GarlaVia
{
    /// <summary>
    /// A city that the astronomical timers know by name. Coordinates are whole degrees, the unit
    /// the devices store, and TimezoneOffset is the standard offset from UTC in hours.
    /// </summary>
    public class CityInfo
    {
        public CountryType Country { get; set; }
        public string State { get; set; }
        public string City { get; set; }
        public int Latitude { get; set; }
        public int Longitude { get; set; }
        public float TimezoneOffset { get; set; }
    }

    /// <summary>
    /// Location tables of the astronomical timers. In the USA, Mexico and Canada a place is chosen
    /// by city and sent to the device as coordinates; in the United Kingdom a postcode area is
    /// sent as its index in UkPostalCodeMapping.
    /// </summary>
    public static class DeviceGeoUtilities
    {
        /// <summary>
        /// UK postcode areas, a[0] being the area code; the index in this table is the byte
        /// written to the device.
        /// </summary>
        public static readonly string[][] UkPostalCodeMapping = new[]
        {
            new[] { "AB" }, new[] { "AL" }, new[] { "B" }, new[] { "BA" }, new[] { "BB" }, new[] { "BD" }, new[] { "BH" }, new[] { "BL" }, new[] { "BN" }, new[] { "BR" }, new[] { "BS" }, new[] { "BT" },
            new[] { "CA" }, new[] { "CB" }, new[] { "CF" }, new[] { "CH" }, new[] { "CM" }, new[] { "CO" }, new[] { "CR" }, new[] { "CT" }, new[] { "CV" }, new[] { "CW" }, new[] { "DA" }, new[] { "DD" },
            new[] { "DE" }, new[] { "DG" }, new[] { "DH" }, new[] { "DL" }, new[] { "DN" }, new[] { "DT" }, new[] { "DY" }, new[] { "E" }, new[] { "EC" }, new[] { "EH" }, new[] { "EN" }, new[] { "EX" },
            new[] { "FK" }, new[] { "FY" }, new[] { "G" }, new[] { "GL" }, new[] { "GU" }, new[] { "HA" }, new[] { "HD" }, new[] { "HG" }, new[] { "HP" }, new[] { "HR" }, new[] { "HS" }, new[] { "HU" },
            new[] { "HX" }, new[] { "IG" }, new[] { "IP" }, new[] { "IV" }, new[] { "KA" }, new[] { "KT" }, new[] { "KW" }, new[] { "KY" }, new[] { "L" }, new[] { "LA" }, new[] { "LD" }, new[] { "LE" },
            new[] { "LL" }, new[] { "LN" }, new[] { "LS" }, new[] { "LU" }, new[] { "M" }, new[] { "ME" }, new[] { "MK" }, new[] { "ML" }, new[] { "N" }, new[] { "NE" }, new[] { "NG" }, new[] { "NN" },
            new[] { "NP" }, new[] { "NR" }, new[] { "NW" }, new[] { "OL" }, new[] { "OX" }, new[] { "PA" }, new[] { "PE" }, new[] { "PH" }, new[] { "PL" }, new[] { "PO" }, new[] { "PR" }, new[] { "RG" },
            new[] { "RH" }, new[] { "RM" }, new[] { "S" }, new[] { "SA" }, new[] { "SE" }, new[] { "SG" }, new[] { "SK" }, new[] { "SL" }, new[] { "SM" }, new[] { "SN" }, new[] { "SO" }, new[] { "SP" },
            new[] { "SR" }, new[] { "SS" }, new[] { "ST" }, new[] { "SW" }, new[] { "SY" }, new[] { "TA" }, new[] { "TD" }, new[] { "TF" }, new[] { "TN" }, new[] { "TQ" }, new[] { "TR" }, new[] { "TS" },
            new[] { "TW" }, new[] { "UB" }, new[] { "W" }, new[] { "WA" }, new[] { "WC" }, new[] { "WD" }, new[] { "WF" }, new[] { "WN" }, new[] { "WR" }, new[] { "WS" }, new[] { "WV" }, new[] { "YO" },
            new[] { "ZE" },
        };

        /// <summary>
        /// Each city has its own coordinates, so GetCityByLocation finds back the city that
        /// GetCityByName gave. States are given for the USA only.
        /// </summary>
        public static readonly IEnumerable<CityInfo> WellKnownCities = new[]
        {
            new CityInfo { Country = CountryType.Usa, State = "NY", City = "New York", Latitude = 41, Longitude = -74, TimezoneOffset = -5 },
            new CityInfo { Country = CountryType.Usa, State = "CA", City = "Los Angeles", Latitude = 34, Longitude = -118, TimezoneOffset = -8 },
            new CityInfo { Country = CountryType.Usa, State = "IL", City = "Chicago", Latitude = 42, Longitude = -88, TimezoneOffset = -6 },
            new CityInfo { Country = CountryType.Usa, State = "TX", City = "Houston", Latitude = 30, Longitude = -95, TimezoneOffset = -6 },
            new CityInfo { Country = CountryType.Usa, State = "AZ", City = "Phoenix", Latitude = 33, Longitude = -112, TimezoneOffset = -7 },
            new CityInfo { Country = CountryType.Usa, State = "CO", City = "Denver", Latitude = 40, Longitude = -105, TimezoneOffset = -7 },
            new CityInfo { Country = CountryType.Usa, State = "FL", City = "Miami", Latitude = 26, Longitude = -80, TimezoneOffset = -5 },
            new CityInfo { Country = CountryType.Usa, State = "WA", City = "Seattle", Latitude = 48, Longitude = -122, TimezoneOffset = -8 },
            new CityInfo { Country = CountryType.Usa, State = "AK", City = "Anchorage", Latitude = 61, Longitude = -150, TimezoneOffset = -9 },
            new CityInfo { Country = CountryType.Usa, State = "HI", City = "Honolulu", Latitude = 21, Longitude = -158, TimezoneOffset = -10 },
            new CityInfo { Country = CountryType.Mexico, State = null, City = "Mexico City", Latitude = 19, Longitude = -99, TimezoneOffset = -6 },
            new CityInfo { Country = CountryType.Mexico, State = null, City = "Guadalajara", Latitude = 21, Longitude = -103, TimezoneOffset = -6 },
            new CityInfo { Country = CountryType.Mexico, State = null, City = "Monterrey", Latitude = 26, Longitude = -100, TimezoneOffset = -6 },
            new CityInfo { Country = CountryType.Mexico, State = null, City = "Tijuana", Latitude = 33, Longitude = -117, TimezoneOffset = -8 },
            new CityInfo { Country = CountryType.Mexico, State = null, City = "Cancun", Latitude = 21, Longitude = -87, TimezoneOffset = -5 },
            new CityInfo { Country = CountryType.Canada, State = null, City = "Toronto", Latitude = 44, Longitude = -79, TimezoneOffset = -5 },
            new CityInfo { Country = CountryType.Canada, State = null, City = "Montreal", Latitude = 46, Longitude = -74, TimezoneOffset = -5 },
            new CityInfo { Country = CountryType.Canada, State = null, City = "Vancouver", Latitude = 49, Longitude = -123, TimezoneOffset = -8 },
            new CityInfo { Country = CountryType.Canada, State = null, City = "Calgary", Latitude = 51, Longitude = -114, TimezoneOffset = -7 },
            new CityInfo { Country = CountryType.Canada, State = null, City = "Winnipeg", Latitude = 50, Longitude = -97, TimezoneOffset = -6 },
            new CityInfo { Country = CountryType.Canada, State = null, City = "Halifax", Latitude = 45, Longitude = -64, TimezoneOffset = -4 },
        };

        /// <summary>
        /// Returns null when the city is not known. A state is only compared where the city has
        /// one.
        /// </summary>
        public static CityInfo GetCityByName(CountryType country, string state, string city)
        {
            return WellKnownCities.FirstOrDefault(x => x.Country == country && x.City == city && (x.State == null || x.State == state));
        }

        /// <summary>
        /// Returns null when the coordinates are not those of a known city.
        /// </summary>
        public static CityInfo GetCityByLocation(int latitude, int longitude)
        {
            return WellKnownCities.FirstOrDefault(x => x.Latitude == latitude && x.Longitude == longitude);
        }
    }
}
