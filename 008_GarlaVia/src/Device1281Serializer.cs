/*
 * Converts Device1281Data to and from a 32-byte parameter block. Serialize first resolves a USA,
 * Mexico or Canada city through DeviceGeoUtilities into coordinates and a timezone, so those
 * cities are written in lat/lng mode. Unless the command is UpdateCalendar, it then fills bytes
 * 10–31 with the location selector, timezone, coordinates, dawn and dusk offsets and forced night
 * times, and finishes with a CRC16 at offset 2. Deserialize reverses this layout, and when the
 * stored coordinates match a known city it reports a city selection again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    public class Device1281Serializer : DeviceNfcFinderSerializer
    {
        /// <summary>
        /// Check if tag is compatible with this device.
        /// </summary>
        public override bool CheckTag(string tag) => DeviceInfo.Is1281FamilyTag(tag);

        /// <summary>
        /// Offset in tag where device program info can be found.
        /// </summary>
        public override int InfoOffset { get => 0x00; }

        /// <summary>
        /// Offset in tag where device program can be read from.
        /// </summary>
        public override int ReadOffset { get => 0x20; }

        /// <summary>
        /// Offset in tag where device program can be written to.
        /// </summary>
        public override int WriteOffset { get => 0x100; }

        /// <summary>
        /// Size in bytes of device configuration.
        /// </summary>
        public override int ConfigSize { get => 32; }

        public override byte[] Serialize(DeviceNfc data, NfcCommand? command, string pin, byte[] startingBuffer = null, bool toInnerRepresentation = false, ILogger logger = null)
        {
            if (!(data is Device1281Data))
            {
                throw new ArgumentNullException("Data to serialize is not an instance of Device1281Data.");
            }
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            var castedData = (data as Device1281Data);
            if (!castedData.IsValid())
            {
                throw new InvalidOperationException("Device1281Data is not valid.");
            }

            var config = base.Serialize(data, command, pin);

            // LOCATION
            var locationType = castedData.LocationType;
            var lat = castedData.Latitude;
            var lng = castedData.Longitude;
            var country = castedData.Country;
            var offset = castedData.TimezoneOffset;
            // The city lookup depends only on Country, not on LocationType being ZipCode. Setting
            // country to null afterwards makes byte 10 take the lat/lng marker.
            if (locationType != CoordinateType.LatLng &&
                (castedData.Country == CountryType.Usa || castedData.Country == CountryType.Mexico || castedData.Country == CountryType.Canada))
            {
                var cityObj = DeviceGeoUtilities.GetCityByName((CountryType)castedData.Country, castedData.CityState, castedData.City);
                locationType = CoordinateType.LatLng;
                lat = cityObj.Latitude;
                lng = cityObj.Longitude;
                offset = cityObj.TimezoneOffset;
                country = null;
            }

            if (command != NfcCommand.UpdateCalendar)
            {
                // A value of 16 marks lat/lng mode, and Deserialize checks for exactly that value.
                // Otherwise the byte holds the CountryType value.
                config[10] = (byte)(locationType != CoordinateType.LatLng && country != null ? (byte)country : 16); // country selection
                if(locationType == CoordinateType.LatLng)
                {
                    config[11] = 100; // custom LAT/LNG
                } 
                else if(country == CountryType.UnitedKingdom)
                {
                    // A UK postal code is stored as the index of the row in UkPostalCodeMapping
                    // whose first column matches it. If no row matches, byte 11 keeps its base
                    // value.
                    var index = Array.FindIndex(DeviceGeoUtilities.UkPostalCodeMapping, a => a[0] == castedData.ZipCode);
                    if (index != -1)
                    {
                        config[11] = (byte)index;
                    }
                } 
                else
                {
                    // For other countries the first two characters are parsed as a number, so
                    // "75001" gives 75. A non-numeric prefix leaves byte 11 unchanged.
                    if (castedData.ZipCode != null && castedData.ZipCode.Length >= 2 && 
                        int.TryParse(castedData.ZipCode.Substring(0, 2), out var zipCodePrefix))
                    {
                        config[11] = (byte)zipCodePrefix;
                    }
                }

                // The timezone is stored in tenths of an hour as a signed byte. For example, -5.5
                // becomes -55 and is stored as 0xC9, which Deserialize divides back to -5.5.
                config[12] = (byte)(sbyte)(offset.GetValueOrDefault(0) * 10); // timeZoneOffset
                config[13] = 0;
                config[14] = 0;
                config[15] = 0;

                // Latitude and longitude are stored as 16-bit values at 16 and 18, with null
                // written as 0.
                BitUtils.PutInt16(lat ?? 0, config, 16);
                BitUtils.PutInt16(lng ?? 0, config, 18);

                // Offsets are stored in floored 10-minute units, so -25 becomes -3 and reads back
                // as -30, and 25 becomes 2 and reads back as 20.
                config[20] = (byte)(sbyte)Math.Floor(castedData.OffsetDawn / 10.0); // offsetADawn
                config[21] = (byte)(sbyte)Math.Floor(castedData.OffsetDusk / 10.0); // offsetADusk
                config[22] = 0;
                config[23] = 0;

                // Times are stored as whole minutes after midnight, so 22:30 becomes 1350. A value
                // of -5 marks an unset time, and Deserialize turns it back into null.
                int forNoff = castedData.NightForcedOff != null ? (int)((TimeSpan)castedData.NightForcedOff).TotalMinutes : -5; // forNoffTiming
                int forNon = castedData.NightForcedOn != null ? (int)((TimeSpan)castedData.NightForcedOn).TotalMinutes : -5; // forNonTiming
                BitUtils.PutInt16(forNoff, config, 24);
                BitUtils.PutInt16(forNon, config, 26);

                config[28] = 0;
                config[29] = 0;
                config[30] = 0;
                config[31] = 0;
            }

            // The checksum is computed after all parameter bytes are written, including when the
            // command skips the parameter section.
            BitUtils.PutInt16(BitUtils.CRC16(config, 0), config, 2);

            return config;
        }

        public override DeviceNfc Deserialize(byte[] config, string tag = null, ILogger logger = null)
        {
            // Unlike the program-style devices, this layout has a fixed size, so all 32 bytes must
            // be present.
            if (config.Length < ConfigSize)
            {
                throw new ArgumentNullException("config");
            }

            var data = new Device1281Data();

            var flags = (NfcCommonFlags)config[1];
            data.FromNfcFlags(flags);

            // LOCATION
            var country = config[10];
            // The marker written by Serialize for coordinates. Any other value is read as a
            // country code.
            if (country == 16)
            {
                data.LocationType = CoordinateType.LatLng;
                data.Country = null;
                data.ZipCode = null;
                data.Latitude = BitUtils.GetInt16(config, 16);
                data.Longitude = BitUtils.GetInt16(config, 18);
                data.TimezoneOffset = ((sbyte)config[12]) / 10.0f;
            } 
            else
            {
                data.LocationType = CoordinateType.ZipCode;
                data.Latitude = null;
                data.Longitude = null;
                data.TimezoneOffset = null;
                data.Country = (CountryType)country;
                if (data.Country == CountryType.UnitedKingdom)
                {
                    // Byte 11 is an index into UkPostalCodeMapping, and the first column of that
                    // row is the postal code.
                    data.ZipCode = DeviceGeoUtilities.UkPostalCodeMapping[config[11]][0];
                }
                else
                {
                    // Restores the two-digit prefix with a leading zero, so 7 becomes "07".
                    data.ZipCode = config[11].ToString("D2");
                }
            }

            // The byte is a signed count of 10 minutes: 0xFD gives -30 and 13 gives 130.
            data.OffsetDawn = ((sbyte)config[20]) * 10;
            data.OffsetDusk = ((sbyte)config[21]) * 10;

            var forNoff = BitUtils.GetInt16(config, 24);
            if (forNoff == -5) { data.NightForcedOff = null; }
            else { data.NightForcedOff = TimeSpan.FromMinutes(forNoff); }

            var forNon = BitUtils.GetInt16(config, 26);
            if (forNon == -5) { data.NightForcedOn = null; }
            else { data.NightForcedOn = TimeSpan.FromMinutes(forNon); }

            if(data.LocationType == CoordinateType.LatLng)
            {
                // Is it a city?
                var cityObj = DeviceGeoUtilities.GetCityByLocation((int)data.Latitude, (int)data.Longitude);
                // If the coordinates belong to a known city, the result becomes a city selection.
                // A city resolved by GetCityByName in Serialize therefore reads back as a city,
                // and the timezone is cleared because the city supplies it.
                if (cityObj != null)
                {
                    data.LocationType = CoordinateType.ZipCode;
                    data.Country = cityObj.Country;
                    data.CityState = cityObj.State;
                    data.City = cityObj.City;
                    data.TimezoneOffset = null;
                }
            }

            return data;
        }

        public override DeviceNfc JsonToData(string config)
        {
            return JsonSupport.Deserialize<Device1281Data>(config);
        }

        public override NfcCommand GetNfcCommand(DeviceNfc data)
        {
            return NfcCommand.UpdateParameters;
        }
    }
}
