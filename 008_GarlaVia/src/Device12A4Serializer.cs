/*
 * Converts Device12A4Data to and from a variable-length byte layout. Location is packed at bytes
 * 10–16, the holiday at 17–20 and the step count at 21, with 4-byte timer steps from 22 and a
 * CRC16 at offset 2. Serialize resolves a USA, Mexico or Canada city to coordinates first, and
 * assigns channel A to astro steps and channel B to PWM steps. Deserialize reverses the layout and
 * maps coordinates back to a city when one matches. SerializeConfiguration and
 * DeserializeConfiguration wrap the base configuration bytes with a leading PWM-speed byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    public class Device12A4Serializer : DeviceNfcFinderSerializer
    {
        public static int PwmSpeedOffset => 12;

        /// <summary>
        /// Check if tag is compatible with this device.
        /// </summary>
        public override bool CheckTag(string tag) => tag == "12A4";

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
        public override int ConfigSize { get => 222; }

        /// <summary>
        /// 22 bytes covers everything up to and including the step-count byte at index 21.
        /// </summary>
        private int MinConfigSize = 22;

        public override byte[] SerializeConfiguration(DeviceNfc data, bool toInnerRepresentation = false, ILogger logger = null)
        {
            if (!(data is Device12A4Data))
            {
                throw new ArgumentNullException("Data to serialize is not an instance of Device12A4Data.");
            }

            // The speed byte is placed first and the base bytes follow, so a 10-byte base
            // configuration becomes 11 bytes with PwmSpeed at index 0.
            var config = base.SerializeConfiguration(data);
            var result = new byte[config.Length + 1];
            result[0] = (byte)(data as Device12A4Data).PwmSpeed;
            Array.Copy(config, 0, result, 1, config.Length);
            return result;
        }

        public override DeviceNfc DeserializeConfiguration(byte[] config, string tag)
        {
            // Mirrors SerializeConfiguration: the base receives everything after byte 0, and
            // PwmSpeed is restored from byte 0 afterwards.
            var result = base.DeserializeConfiguration(config.Skip(1).ToArray(), tag);
            (result as Device12A4Data).PwmSpeed = config[0];
            return result;
        }

        public override byte[] Serialize(DeviceNfc data, NfcCommand? command, string pin, byte[] startingBuffer = null, bool toInnerRepresentation = false, ILogger logger = null)
        {
            if (!(data is Device12A4Data))
            {
                throw new ArgumentNullException("Data to serialize is not an instance of Device12A4Data.");
            }

            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            var castedData = (data as Device12A4Data);
            if (!castedData.IsValid())
            {
                throw new InvalidOperationException("Device12A4Data is not valid.");
            }

            var config = base.Serialize(data, command, pin);

            // LOCATION
            var locationType = castedData.LocationType;
            var lat = castedData.Latitude;
            var lng = castedData.Longitude;
            var country = castedData.Country;
            var offset = castedData.TimezoneOffset;
            // Same city resolution as the 1281 layout. Country is set to null so byte 10 takes the
            // lat/lng marker.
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
                var steps = ComputeSteps(castedData);
                // For example, 4 astro and 3 PWM events give 22 + 7·4 = 50 bytes. Array.Resize
                // zero-fills any new bytes.
                int resize = 17 + 5 + steps.Count * 4;
                Array.Resize(ref config, resize);

                // A value of 16 marks lat/lng mode, and Deserialize tests for exactly that value.
                config[10] = (byte)(locationType != CoordinateType.LatLng && country != null ? (byte)country : 16); // country selection
                if (locationType == CoordinateType.LatLng)
                {
                    config[11] = 100; // custom LAT/LNG
                }
                else if (country == CountryType.UnitedKingdom)
                {
                    // A UK code is stored as its row index in UkPostalCodeMapping. If no row
                    // matches, byte 11 keeps its base value.
                    var index = Array.FindIndex(DeviceGeoUtilities.UkPostalCodeMapping, a => a[0] == castedData.ZipCode);
                    if (index != -1)
                    {
                        config[11] = (byte)index;
                    }
                }
                else
                {
                    // The first two characters are parsed as a number, so "75001" gives 75. A
                    // non-numeric prefix leaves byte 11 unchanged.
                    if (castedData.ZipCode != null && castedData.ZipCode.Length >= 2 &&
                        int.TryParse(castedData.ZipCode.Substring(0, 2), out var zipCodePrefix))
                    {
                        config[11] = (byte)zipCodePrefix;
                    }
                }

                // The timezone is stored in tenths of an hour, so -5.5 becomes -55 and is stored
                // as 0xC9, the same as the sbyte cast used by the 1281 layout.
                config[12] = (byte)(int)(offset.GetValueOrDefault(0) * 10); // timeZoneOffset
                // Coordinates sit at 13–14 and 15–16, directly before the holiday bytes at 17,
                // which differs from the 1281 layout's offsets of 16 and 18.
                BitUtils.PutInt16(lat ?? 0, config, 13);
                BitUtils.PutInt16(lng ?? 0, config, 15);

                if (castedData.Holiday != null)
                {
                    config[17] = (byte)castedData.Holiday.MonthOff;
                    config[18] = (byte)castedData.Holiday.DayOff;
                    config[19] = (byte)castedData.Holiday.MonthOn;
                    config[20] = (byte)castedData.Holiday.DayOn;
                }
                else
                {
                    // Default pattern when there is no holiday. Its zero day-off byte makes
                    // Deserialize return a null Holiday.
                    config[17] = 0x01;
                    config[18] = 0x00;
                    config[19] = 0x01;
                    config[20] = 0x01;
                }

                config[21] = (byte)steps.Count;
                for (int i = 0; i < steps.Count; ++i)
                {
                    // The channel is taken from the step type. Deserialize passes ignoreChannel:
                    // true, so these channels play no part when events are rebuilt.
                    if (steps[i].Type == TimerStepType.Pwm)
                    {
                        steps[i].Channel = Channel.B;
                    }
                    else
                    {
                        steps[i].Channel = Channel.A;
                    }
                    var data2 = steps[i].GetData();
                    // Step i occupies bytes 22 + 4·i through 25 + 4·i.
                    Array.Copy(data2, 0, config, 22 + i * 4, data2.Length);
                }
            }

            // The checksum is computed last, over the fully built buffer.
            BitUtils.PutInt16(BitUtils.CRC16(config, 0), config, 2);

            return config;
        }

        public override DeviceNfc Deserialize(byte[] config, string tag = null, ILogger logger = null)
        {
            if (config.Length < MinConfigSize)
            {
                throw new ArgumentNullException("config");
            }

            var data = new Device12A4Data();

            var flags = (NfcCommonFlags)config[1];
            data.FromNfcFlags(flags);

            // LOCATION
            var country = config[10];
            // A value of 16 is the coordinate marker written by Serialize. Any other value is read
            // as a country code.
            if (country == 16)
            {
                data.LocationType = CoordinateType.LatLng;
                data.Country = null;
                data.ZipCode = null;
                data.Latitude = BitUtils.GetInt16(config, 13);
                data.Longitude = BitUtils.GetInt16(config, 15);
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
                    // Byte 11 indexes UkPostalCodeMapping, and the first column of that row is the
                    // postal code.
                    data.ZipCode = DeviceGeoUtilities.UkPostalCodeMapping[config[11]][0];
                }
                else
                {
                    // Restores the two-digit prefix with a leading zero, so 7 becomes "07".
                    data.ZipCode = config[11].ToString("D2");
                }
            }

            var holiday = new HolidayProgram();
            holiday.MonthOff = config[17];
            holiday.DayOff = config[18];
            holiday.MonthOn = config[19];
            holiday.DayOn = config[20];
            // Any zero in the four date bytes means no holiday, which matches the default pattern
            // Serialize writes.
            if (holiday.DayOn == 0 || holiday.DayOff == 0 || holiday.MonthOn == 0 || holiday.MonthOff == 0)
            {
                data.Holiday = null;
            }
            else
            {
                data.Holiday = holiday;
            }

            // The count is capped at 50, so a full program needs 22 + 200 = 222 bytes, equal to
            // ConfigSize.
            int numSteps = Math.Min(config[21], (byte)50);
            if (config.Length < MinConfigSize + numSteps * 4)
            {
                throw new ArgumentNullException("config");
            }

            var steps = new List<TimerStep>();
            for (int i = 0; i < numSteps; ++i)
            {
                steps.Add(TimerStep.FromConfig(config, 22 + i * 4));
            }

            // Both event lists are filtered from the same step list, and channels are ignored
            // because Serialize sets them from the step type.
            data.AstroEvents = TimerStep.GetAstroPwmEvents(steps, ignoreChannel: true).ToArray();
            data.PwmEvents = TimerStep.GetPwmEvents(steps, ignoreChannel: true).ToArray();

            if(data.LocationType == CoordinateType.LatLng)
            {
                // A known city at these coordinates turns the result back into a city selection,
                // and the timezone is cleared because the city supplies it.
                var cityObj = DeviceGeoUtilities.GetCityByLocation((int)data.Latitude, (int)data.Longitude);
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

        /// <summary>
        /// Astro events come first, then PWM events, and this order fixes each step's byte
        /// position.
        /// </summary>
        private static List<TimerStep> ComputeSteps(Device12A4Data data)
        {
            var result = new List<TimerStep>();

            foreach (var e in data.AstroEvents)
            {
                result.Add(new TimerStep(e));
            }

            foreach (var e in data.PwmEvents)
            {
                result.Add(new TimerStep(e));
            }

            return result;
        }

        public override DeviceNfc JsonToData(string config)
        {
            return JsonSupport.Deserialize<Device12A4Data>(config);
        }

        public override NfcCommand GetNfcCommand(DeviceNfc data)
        {
            return NfcCommand.UpdateProgram;
        }
    }
}
