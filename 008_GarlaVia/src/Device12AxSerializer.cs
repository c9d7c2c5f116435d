/*
 * Converts Device12AxData to and from the fixed byte layout of 12A1 and 12A2 NFC configurations.
 * Serialize starts from the common buffer built by the base class. For every command except
 * UpdateCalendar it then writes location, timezone, holiday and a list of 4-byte timer steps from
 * offset 22, and finally stamps a CRC16 at bytes 2–3. Deserialize reads the same offsets back and
 * splits the steps into astro, clock and pulse events. Serialize writes North American city
 * locations as coordinates, and Deserialize turns them back into a city by a reverse lookup, so
 * the two methods round-trip through that conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    public class Device12AxSerializer : DeviceNfcFinderSerializer
    {
        public override bool CheckTag(string tag)
        {
            // Only these two exact tags are accepted, and the comparison is case-sensitive.
            return tag == "12A1" || tag == "12A2";
        }

        public override int InfoOffset
        {
            get { return 0; }
        }

        public override int ReadOffset
        {
            get { return 32; }
        }

        public override int WriteOffset
        {
            get { return 256; }
        }

        public override int ConfigSize
        {
            // 222 equals the 22-byte fixed part plus 50 steps of 4 bytes, which is the most steps
            // Deserialize will read.
            get { return 222; }
        }

        /// <summary>
        /// This is the size of the fixed part, bytes 0–21: byte 21 holds the step count and the
        /// steps start right after it.
        /// </summary>
        private readonly int MinConfigSize = 22;

        public override byte[] Serialize(DeviceNfc data, NfcCommand? command, string pin, byte[] startingBuffer = null, bool toInnerRepresentation = false, ILogger logger = null)
        {
            if (!(data is Device12AxData))
            {
                throw new ArgumentNullException("Data to serialize is not an instance of Device12AxData.");
            }
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            var castedData = data as Device12AxData;
            // check mandatory values needed to create a valid config
            if (!castedData.IsValid())
            {
                throw new InvalidOperationException("Device12AxData is not valid.");
            }

            // The base buffer is built without the starting buffer or logger given to this method,
            // and the fields below are written over it at fixed offsets.
            var buffer = base.Serialize(data, command, pin, null, false);

            var locationType = castedData.LocationType;
            var latitude = castedData.Latitude;
            var longitude = castedData.Longitude;
            var country = castedData.Country;
            var timeZone = castedData.TimezoneOffset;

            // For the USA, Mexico and Canada, a location that is not coordinates is replaced by
            // the city's coordinates and timezone, and the country is cleared. Byte 10 therefore
            // becomes 0x10 below, and the device receives plain lat/lng.
            if (locationType != CoordinateType.LatLng &&
                (castedData.Country == CountryType.Usa || castedData.Country == CountryType.Mexico || castedData.Country == CountryType.Canada))
            {
                var city = DeviceGeoUtilities.GetCityByName(castedData.Country.Value, castedData.CityState, castedData.City);
                locationType = CoordinateType.LatLng;
                latitude = city.Latitude;
                longitude = city.Longitude;
                timeZone = city.TimezoneOffset;
                country = null;
            }
            
            // For UpdateCalendar no config field is written and only the CRC is recomputed over
            // the base buffer. Otherwise the buffer is resized to 22 + 4 bytes per step, so three
            // steps give 34 bytes. Array.Resize pads with zeros or truncates as needed.
            if (command != NfcCommand.UpdateCalendar)
            {
                // generate timer steps 
                var steps = ComputeSteps(castedData);

                // available space in payload
                int required = MinConfigSize + (steps.Count * 4);

                // resize payload
                Array.Resize(ref buffer, required);

                // fill with values
                buffer[10] = (byte)(locationType != CoordinateType.LatLng && country.HasValue ? (int)country.Value : 0x10);
                // Byte 10 holds the country code, or 0x10 for coordinates. Byte 11 is 0x64 for
                // coordinates; otherwise it holds a two-digit region code or, for the UK, an index
                // into UkPostalCodeMapping.
                if (locationType == CoordinateType.LatLng)
                {
                    buffer[11] = 0x64;
                }
                else
                {
                    // Find cityState code
                    if (castedData.Country != CountryType.UnitedKingdom && castedData.ZipCode != null && castedData.ZipCode.Length >= 2)
                    {
                        // simple, get first 2 digit of ZIP code
                        int code;
                        // The first two characters must parse as an integer, so "75001" gives 75.
                        // If they don't parse, byte 11 is left as it was.
                        if (int.TryParse(castedData.ZipCode.Substring(0, 2), out code))
                        {
                            buffer[11] = (byte)code;
                        }
                    }
                    else
                    {
                        // complicated UK case, find inside mapping
                        var index = Array.FindIndex(DeviceGeoUtilities.UkPostalCodeMapping, a => a[0] == castedData.ZipCode);
                        // This branch is reached for the UK and also when a zip is null or shorter
                        // than two characters. With no matching entry FindIndex returns -1, and
                        // byte 11 is left as it was.
                        if (index != -1)
                        {
                            buffer[11] = (byte)index;
                        }
                    }
                }

                // The timezone is stored in tenths of an hour in one byte. For example, -5.5
                // becomes -55, the byte cast stores it as 201, and Deserialize reads it back as
                // sbyte -55 and then -5.5.
                buffer[12] = (byte)(int)((timeZone ?? 0) * 10);

                // Latitude and longitude take two bytes each, at offsets 13 and 15. After the
                // North American conversion they hold the city's coordinates, and they are written
                // as 0 when missing.
                BitUtils.PutInt16(latitude ?? 0, buffer, 13, false);
                BitUtils.PutInt16(longitude ?? 0, buffer, 15, false);

                if (castedData.Holiday != null)
                {
                    buffer[17] = (byte)castedData.Holiday.MonthOff;
                    buffer[18] = (byte)castedData.Holiday.DayOff;
                    buffer[19] = (byte)castedData.Holiday.MonthOn;
                    buffer[20] = (byte)castedData.Holiday.DayOn;
                }
                else
                {
                    // With no holiday, DayOff is written as 0. Deserialize treats any zero holiday
                    // field as no holiday, so this default reads back as null.
                    buffer[17] = 0x01;
                    buffer[18] = 0x00;
                    buffer[19] = 0x01;
                    buffer[20] = 0x01;
                }

                // The count is cast to a single byte. Steps are copied in the order ComputeSteps
                // returns them, each at offset 22 + 4·i.
                buffer[21] = (byte)steps.Count;
                // fill steps
                for (int i = 0; i < steps.Count; i++)
                {
                    var stepData = steps[i].GetData();
                    Array.Copy(stepData, 0, buffer, MinConfigSize + i * 4, stepData.Length);
                }
            }

            // calculate config CRC16
            BitUtils.PutInt16(BitUtils.CRC16(buffer, 0), buffer, 2, false);
            // Any write to the buffer has to come before the CRC16 stamped at bytes 2–3 on the
            // line above, because that CRC is computed over the finished buffer from offset 0.
            return buffer;
        }

        public override DeviceNfc Deserialize(byte[] config, string tag = null, ILogger logger = null)
        {
            // Anything shorter than the 22-byte fixed part is rejected before any offset is read.
            if (config.Length < MinConfigSize)
                throw new ArgumentNullException("config");

            var data = new Device12AxData();
            // write common data
            var flags = (NfcCommonFlags)config[1];
            data.FromNfcFlags(flags);

            byte countryCode = config[10];

            // A value of 0x10 in byte 10 marks coordinates, matching what Serialize writes; any
            // other value is taken as a CountryType code.
            if (countryCode == 0x10)
            {
                // custom lat/lng
                data.LocationType = CoordinateType.LatLng;

                data.Country = null;
                data.ZipCode = null;

                data.Latitude = BitUtils.GetInt16(config, 13, false);
                data.Longitude = BitUtils.GetInt16(config, 15, false);
                // Byte 12 is read as signed and divided by 10, which undoes the tenths encoding
                // used by Serialize.
                data.TimezoneOffset = (sbyte)config[12] / 10.0f;
            }
            else
            {
                data.LocationType = CoordinateType.ZipCode;

                data.Latitude = data.Longitude = null;
                data.TimezoneOffset = null;

                data.Country = (CountryType)countryCode;
                if (data.Country == CountryType.UnitedKingdom) // british case
                {
                    // For the UK, byte 11 is an index into UkPostalCodeMapping, and the zip is the
                    // first element of that entry.
                    data.ZipCode = DeviceGeoUtilities.UkPostalCodeMapping[config[11]][0];
                } else
                {
                    // For other countries the byte becomes a two-digit string, so 5 becomes "05".
                    data.ZipCode = config[11].ToString("D2");
                }
            }

            var holiday = new HolidayProgram();
            holiday.MonthOff = config[17];
            holiday.DayOff = config[18];
            holiday.MonthOn = config[19];
            holiday.DayOn = config[20];
            // A zero in any of the four fields means no holiday, which also covers the 1/0/1/1
            // default that Serialize writes.
            if (holiday.DayOn == 0 || holiday.DayOff == 0 || holiday.MonthOn == 0 || holiday.MonthOff == 0) {
                data.Holiday = null;
            } else {
                data.Holiday = holiday;
            }

            // deserialize timer steps
            int count = Math.Min((int)config[21], 50);
            // The count from byte 21 is capped at 50, and the buffer must hold every counted step.
            // For example, 10 steps need at least 22 + 40 = 62 bytes.
            if (config.Length < MinConfigSize + (count * 4))
                throw new ArgumentNullException("config");

            // parse events
            var timers = new List<TimerStep>();
            for (int i = 0; i < count; i++)
            {
                timers.Add(TimerStep.FromConfig(config, MinConfigSize + i * 4));
            }
            // The flag passed to each splitter is true only for tag "12A1", so a null tag counts
            // as not 12A1.
            data.AstroEvents = TimerStep.GetAstroEvents(timers, tag == "12A1").ToArray();
            data.ClockEvents = TimerStep.GetClockEvents(timers, tag == "12A1").ToArray();
            data.PulseEvents = TimerStep.GetPulseEvents(timers, tag == "12A1").ToArray();

            // Coordinates that match a known city are turned back into a city location, reversing
            // the conversion in Serialize. Latitude and Longitude keep the values read, and with
            // no match the location stays as coordinates.
            if (data.LocationType == CoordinateType.LatLng)
            {
                var city = DeviceGeoUtilities.GetCityByLocation(data.Latitude.Value, data.Longitude.Value);
                if (city != null)
                {
                    data.LocationType = CoordinateType.ZipCode;
                    data.Country = city.Country;
                    data.CityState = city.State;
                    data.City = city.City;
                    data.TimezoneOffset = null;
                }
            }

            return data;
        }

        /// <summary>
        /// Steps are ordered astro, then clock, then pulse, and this order sets their positions in
        /// the payload.
        /// </summary>
        private static List<TimerStep> ComputeSteps(Device12AxData data)
        {
            var timers = new List<TimerStep>();

            foreach (var evt in data.AstroEvents)
            {
                timers.Add(new TimerStep(evt));
            }

            foreach (var evt in data.ClockEvents)
            {
                timers.Add(new TimerStep(evt));
            }

            foreach (var evt in data.PulseEvents)
            {
                timers.Add(new TimerStep(evt));
            }

            return timers;
        }

        public override DeviceNfc JsonToData(string config)
        {
            return JsonSupport.Deserialize<Device12AxData>(config);
        }

        public override NfcCommand GetNfcCommand(DeviceNfc data)
        {
            // Every data object is sent with UpdateProgram, whatever it contains.
            return NfcCommand.UpdateProgram;
        }
    }
}
