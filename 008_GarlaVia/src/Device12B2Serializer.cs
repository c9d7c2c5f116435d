/*
 * Converts a 12B2 device configuration to and from a flat byte stream of records. Each record is a
 * one-byte field code followed by a payload, whose length is either fixed by the field or set by a
 * count byte for event lists. Serialize validates the data, then concatenates the clock, astro
 * location, timezone, PIN and the weekly, yearly and daily event lists, and appends the master key
 * and hardware address only for the inner representation. Deserialize walks the stream by field
 * code; each parser fills a Device12B2Data and returns how many payload bytes it consumed. Each
 * typed event maps itself onto the shared 13-byte Device12B2EventParams layout through GetParams,
 * and ToDevice12B2Event rebuilds the typed event from that layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarlaVia;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace GarlaVia
{
    /// <summary>
    /// Serializer for the 12B2 family, chosen through CheckTag; the overrides adapt the generic
    /// DeviceNfc entry points to the typed Serialize and Deserialize defined further down.
    /// </summary>
    public class Device12B2Serializer : DeviceNfcSerializer
    {
        public override bool CheckTag(string tag)
        {
            return DeviceInfo.Is12B2FamilyTag(tag);
        }

        /// <summary>
        /// With UpdateCalendar only the six-byte clock record is produced, so the PIN and the rest
        /// of the configuration are not written. Any other command, null included, yields the full
        /// configuration. The cast uses as, so data that is not Device12B2Data arrives at the typed
        /// path as null, which that path rejects with ArgumentNullException.
        /// </summary>
        public override byte[] Serialize(DeviceNfc data, NfcCommand? command, string pin, byte[] startingBuffer = null, bool toInnerRepresentation = false, ILogger logger = null)
        {
            var dataCasted = data as Device12B2Data;
            if (command == NfcCommand.UpdateCalendar)
            {
                return SerializeSyncTime(dataCasted.SyncOffset);
            }
            else
            {
                return Serialize(dataCasted, pin, toInnerRepresentation, logger);
            }
        }

        public override DeviceNfc Deserialize(byte[] config, string tag = null, ILogger logger = null)
        {
            // A tag outside the 12B2 family stops here before any byte is read.
            if (!CheckTag(tag))
            {
                throw new InvalidOperationException("Cannot deserialize data to 12B2: tag is " + tag);
            }

            return Deserialize(config, logger);
        }

        public override DeviceNfc JsonToData(string config)
        {
            // The JSON text is mapped onto Device12B2Data through the shared JsonSupport helper;
            // IsValid is not called here.
            return JsonSupport.Deserialize<Device12B2Data>(config);
        }

        public byte[] Serialize(Device12B2Data data, string pin, bool toInnerRepresentation = false, ILogger logger = null)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Invalid data is refused before any record is built.
            if (!data.IsValid(logger))
            {
                throw new ArgumentException("Cannot serialize 12B2 configuration: invalid");
            }

            // The record order is clock, astro settings, timezone, PIN, then the weekly, yearly
            // and daily lists, each list written as field code, count byte and fixed-size events.
            // The parser dispatches on each field code, so reading back does not depend on this
            // order.
            IEnumerable<byte> rawData = SerializeSyncTime(data.SyncOffset)
                .Concat(SerializeAstroSettings(data))
                .Concat(SerializeLegalTime(data))
                .Concat(SerializePin(data, pin))
                .Concat(SerializeEvents(Device12B2Field.WeeklyProg, data.WeeklyEvents, Device12B2WeeklyEvent.Size))
                .Concat(SerializeEvents(Device12B2Field.YearlyProg, data.YearlyEvents, Device12B2YearlyEvent.Size))
                .Concat(SerializeEvents(Device12B2Field.DailyProg, data.DailyEvents, Device12B2DailyEvent.Size));

            // Each of these two helpers returns an empty array when its source is missing, so
            // either record can be absent even in the inner representation.
            if (toInnerRepresentation)
            {
                rawData = rawData
                    .Concat(SerializeInternalMasterKey(data.Keys))
                    .Concat(SerializeInternalHwAddress(data));
            }

            return rawData.ToArray();
        }

        public Device12B2Data Deserialize(byte[] config, ILogger logger = null)
        {
            // A null or empty buffer is rejected, since the loop needs at least one field code.
            if (config == null || config.Length == 0)
            {
                throw new ArgumentNullException(nameof(config));
            }

            var res = new Device12B2Data();

            // i is the read cursor. The switch consumes the field code with i++, and each case
            // then advances i by its payload length, so i points at the next field code when the
            // case ends.
            int i = 0;
            while (i < config.Length)
            {
                switch ((Device12B2Field) config[i++])
                {
                    // The five BCD clock bytes are skipped, so the device time is not kept in the
                    // result.
                    case Device12B2Field.DateAndTime:
                        i += 5;
                        break;
                    case Device12B2Field.AstroSettings:
                        i += ParseAstroSettings(res, config, i);
                        break;
                    case Device12B2Field.LegalTime:
                        // One payload byte holds the timezone code; a code missing from the
                        // timezones table throws from Single.
                        res.Timezone = DeserializeTimezone(config[i]);
                        i += 1;
                        break;
                    case Device12B2Field.Pin:
                        // Three payload bytes. Only a first byte of 2 counts as enabled, matching
                        // the 0x02 that SerializePin writes; the two PIN bytes are skipped, so the
                        // digits are never recovered.
                        res.IsPinEnabled = config[i] == 2;
                        i += 3;
                        break;
                    case Device12B2Field.WeeklyProg:
                        // Event-list parsers return the count byte plus count times the event
                        // size; for example, a count of 3 moves i by 1 + 3 * Size.
                        i += ParseWeeklyProg(res, config, i);
                        break;
                    case Device12B2Field.YearlyProg:
                        i += ParseYearlyProg(res, config, i);
                        break;
                    case Device12B2Field.DailyProg:
                        i += ParseDailyProg(res, config, i);
                        break;
                    case Device12B2Field.InternalMasterKey:
                        // The key is added to any keys already on the result instead of replacing
                        // them.
                        i += ParseInternalMasterKey(res, config, i);
                        break;
                    case Device12B2Field.InternalHwAddress:
                        i += ParseInternalHwAddress(res, config, i);
                        break;
                    default:
                        // The reported code is config[i - 1] because i was already advanced past
                        // it.
                        throw new ArgumentException("12B2 field type not recognized: 0x" + config[i - 1].ToString("X2"));
                }
            }

            // A result that fails validation is still returned. When a logger is given, the
            // warning carries the whole input as space-separated hex.
            if (logger != null && !res.IsValid(logger) && logger != null)
            {
                logger.LogWarning("12B2 deserialized data is invalid: {Config}", string.Join(" ", config.Select((x) => x.ToString("X2"))));
            }

            return res;
        }

        /// <summary>
        /// The record is the field code plus five BCD bytes: year minus 2000, month, day, hour and
        /// minute, taken from DeviceUtilities.Now for the given offset. For example, 14:05 ends the
        /// record with 0x14 0x05.
        /// </summary>
        public static byte[] SerializeSyncTime(double? syncOffset)
        {
            var now = DeviceUtilities.Now(syncOffset);
            return new[]
            {
                (byte) Device12B2Field.DateAndTime,
                BitUtils.ToBcdByte(now.Year - 2000),
                BitUtils.ToBcdByte(now.Month),
                BitUtils.ToBcdByte(now.Day),
                BitUtils.ToBcdByte(now.Hour),
                BitUtils.ToBcdByte(now.Minute),
            };
        }

        /// <summary>
        /// This value in the country slot of the astro payload marks a coordinates record instead
        /// of a country and zip code.
        /// </summary>
        private const byte COORDINATES_VALUE = 0x11;

        /// <summary>
        /// s is the first payload byte after the field code. The payload holds [0] the country code
        /// or marker, [1] the zip byte, [2] a signed longitude, [3..4] a 16-bit latitude and [5]
        /// the timezone offset times ten; the returned 6 is this payload length.
        /// </summary>
        private int ParseAstroSettings(Device12B2Data data, byte[] config, int s)
        {
            byte country = config[s];
            if (country == COORDINATES_VALUE)
            {
                data.LocationType = CoordinateType.LatLng;
                data.Longitude = (sbyte) config[s + 2];
                data.Latitude = BitUtils.GetInt16(config, s + 3, true);
            }
            else
            {
                data.LocationType = CoordinateType.ZipCode;
                data.Country = DeserializeCountry(country);
                // A zero zip byte means no zip code; any other value becomes its decimal text, so
                // 0x2A gives "42".
                data.ZipCode = config[s + 1] > 0 ? config[s + 1].ToString() : null;
            }


            // The stored byte is the offset times ten, so 55 reads back as 5.5; zero means no
            // offset and becomes null.
            data.TimezoneOffset = config[s + 5] > 0 ? (float?) config[s + 5] / 10 : null;

            // Coordinates that match a known city are turned into the named-city form, undoing
            // SerializeAstroSettings, which writes such cities as coordinates. The timezone offset
            // is then cleared.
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

            return 1 + 5;
        }

        private int ParseWeeklyProg(Device12B2Data data, byte[] config, int offset)
        {
            var events = new List<Device12B2WeeklyEvent>();
            // config[offset] is the event count. Event x starts right after the count byte at
            // offset + 1 + x * Size, and FromBuffer decodes each one.
            for (int x = 0; x < config[offset]; ++x)
            {
                events.Add(Device12B2WeeklyEvent.FromBuffer(config, 1 + offset + x * Device12B2WeeklyEvent.Size));
            }

            data.WeeklyEvents = events;

            // The consumed length is the count byte plus all events; for example, a count of 2
            // gives 1 + 2 * Size.
            return 1 + (config[offset] * Device12B2WeeklyEvent.Size);
        }

        /// <summary>
        /// Same layout as the weekly list: a count byte followed by that many fixed-size daily
        /// events.
        /// </summary>
        private int ParseDailyProg(Device12B2Data data, byte[] config, int offset)
        {
            var events = new List<Device12B2DailyEvent>();
            for (int x = 0; x < config[offset]; ++x)
            {
                events.Add(Device12B2DailyEvent.FromBuffer(config, 1 + offset + x * Device12B2DailyEvent.Size));
            }

            data.DailyEvents = events;

            return 1 + (config[offset] * Device12B2DailyEvent.Size);
        }

        /// <summary>
        /// Same layout as the weekly list: a count byte followed by that many fixed-size yearly
        /// events.
        /// </summary>
        private int ParseYearlyProg(Device12B2Data data, byte[] config, int offset)
        {
            var events = new List<Device12B2YearlyEvent>();
            for (int x = 0; x < config[offset]; ++x)
            {
                events.Add(Device12B2YearlyEvent.FromBuffer(config, 1 + offset + x * Device12B2YearlyEvent.Size));
            }

            data.YearlyEvents = events;

            return 1 + (config[offset] * Device12B2YearlyEvent.Size);
        }

        /// <summary>
        /// The next 16 bytes become an AES128/MASTER entry with a base64 secret, added to the
        /// existing list; 16 bytes are reported as consumed.
        /// </summary>
        private int ParseInternalMasterKey(Device12B2Data data, byte[] config, int offset)
        {
            var keys = (data.Keys?.ToList() ?? new List<PlantKey>());
            keys.Add(new PlantKey { Type = "AES128/MASTER", Secret = Convert.ToBase64String(config.Skip(offset).Take(16).ToArray()) });
            data.Keys = keys;

            return 16;
        }

        private int ParseInternalHwAddress(Device12B2Data data, byte[] config, int offset)
        {
            // Six bytes become colon-separated uppercase hex, so 0A 1B 2C 3D 4E 5F gives
            // "0A:1B:2C:3D:4E:5F".
            data.HardwareAddress = string.Join(":", config.Skip(offset).Take(6).Select((x) => x.ToString("X2")));

            return 6;
        }

        /// <summary>
        /// Builds the field code plus the six-byte payload, laid out as ParseAstroSettings reads
        /// it.
        /// </summary>
        private byte[] SerializeAstroSettings(Device12B2Data data)
        {
            var res = new byte[1 + 6];
            res[0] = (byte) Device12B2Field.AstroSettings;
            // A city in the USA, Mexico or Canada goes as its coordinates, which the parser turns
            // back into the city; the USA's own code is the coordinates marker.
            var city = data.LocationType != CoordinateType.LatLng && (data.Country == CountryType.Usa || data.Country == CountryType.Mexico || data.Country == CountryType.Canada)
                ? DeviceGeoUtilities.GetCityByName(data.Country.Value, data.CityState, data.City)
                : null;

            // Coordinate form: the marker, a zero zip byte, the longitude in one byte and the
            // latitude as a 16-bit value, using the same flag that GetInt16 uses when reading.
            if (data.LocationType == CoordinateType.LatLng || city != null)
            {
                res[1] = 0x11;
                res[2] = 0x00;
                res[3] = (byte) (city?.Longitude ?? data.Longitude.Value);
                BitUtils.PutInt16(city?.Latitude ?? data.Latitude.Value, res, 4, true);
            }
            else
            {
                // Country form: the country code, the zip code parsed as a number that must fit in
                // one byte (0 to 255), and zero coordinates. A null Country or ZipCode, or a zip
                // outside that range, throws here.
                res[1] = SerializeCountry(data.Country.Value);
                res[2] = byte.Parse(data.ZipCode);
                res[3] = 0;
                res[4] = 0;
                res[5] = 0;
            }

            // The offset is multiplied by ten and cast to a byte, so 5.5 gives 55. A null offset
            // gives 0, which the parser reads back as null.
            res[6] = (byte) ((data.TimezoneOffset ?? 0) * 10);

            return res;
        }

        private byte[] SerializeLegalTime(Device12B2Data data)
        {
            // Two bytes: the field code and the timezone's code; a timezone missing from the table
            // throws.
            return new[] {(byte) Device12B2Field.LegalTime, SerializeTimezone(data.Timezone)};
        }

        private byte[] SerializePin(Device12B2Data data, string pin)
        {
            var res = new byte[1 + 3];
            res[0] = (byte) Device12B2Field.Pin;

            // No PIN is written as 0x01 followed by two zero bytes, keeping the payload at three
            // bytes either way.
            if (string.IsNullOrEmpty(pin))
            {
                res[1] = 0x01;
            }
            else
            {
                res[1] = 0x02;
                // The four digits are packed two per byte in BCD, so "1234" gives 0x12 0x34. Only
                // the first four characters are used, and a PIN shorter than four characters
                // throws.
                res[2] = BitUtils.ToBcdByte(int.Parse(pin.Substring(0, 2)));
                res[3] = BitUtils.ToBcdByte(int.Parse(pin.Substring(2, 2)));
            }

            return res;
        }

        private byte[] SerializeEvents(Device12B2Field fieldType, IEnumerable<IDevice12B2PeriodEvent> events, int eventSize)
        {
            // A null list counts as empty, giving only the field code and a zero count.
            int evCount = events?.Count() ?? 0;
            byte[] res = new byte[1 + 1 + evCount * eventSize];
            res[0] = (byte) fieldType;
            res[1] = (byte) evCount;
            for (int x = 0; x < evCount; ++x)
            {
                // Each event writes itself into its slot after the two header bytes; the third
                // event, for example, starts at 2 + 2 * eventSize.
                events.ElementAt(x).Serialize(res, 2 + x * eventSize);
            }

            return res;
        }

        private byte[] SerializeInternalMasterKey(IEnumerable<PlantKey> keys)
        {
            // SingleOrDefault throws if more than one AES128/MASTER key is present. With no such
            // key, or a null secret, the record is left out.
            IKey key = keys?.SingleOrDefault((k) => k.Type == "AES128/MASTER");
            if (key != null && key.Secret != null)
            {
                return new byte[] {(byte) Device12B2Field.InternalMasterKey}
                    .Concat(key.Secret).ToArray();
            }
            else
            {
                return new byte[0];
            }
        }

        private byte[] SerializeInternalHwAddress(Device12B2Data data)
        {
            if (string.IsNullOrEmpty(data.HardwareAddress))
            {
                return new byte[0];
            }

            // After the colons are removed, each pair of hex digits becomes one byte, so
            // "0A:1B:2C:3D:4E:5F" gives the six bytes that ParseInternalHwAddress reads.
            string hwAddress = data.HardwareAddress.Replace(":", "");

            return new byte[] {(byte) Device12B2Field.InternalHwAddress}
                .Concat(Enumerable.Range(0, hwAddress.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hwAddress.Substring(x, 2), 16))).ToArray();
        }

        /// <summary>
        /// Two-way map between a timezone and its wire code. Both lookups below use Single, so a
        /// value absent from the table throws InvalidOperationException.
        /// </summary>
        private static readonly Tuple<TimezoneType, byte>[] timezones = new[]
        {
            Tuple.Create(TimezoneType.None, (byte) 0x01),
            Tuple.Create(TimezoneType.Europe, (byte) 0x02),
            Tuple.Create(TimezoneType.Brazil, (byte) 0x03),
            Tuple.Create(TimezoneType.Australia, (byte) 0x04),
            Tuple.Create(TimezoneType.US, (byte) 0x05),
        };

        private static byte SerializeTimezone(TimezoneType timezone)
        {
            return timezones.Single((x) => x.Item1 == timezone).Item2;
        }

        private static TimezoneType DeserializeTimezone(byte tz)
        {
            return timezones.Single((x) => x.Item2 == tz).Item1;
        }

        /// <summary>
        /// Two-way map for the country byte of the astro payload. Because ParseAstroSettings tests
        /// for the marker first, the USA byte never reaches DeserializeCountry.
        /// </summary>
        private static readonly Tuple<CountryType, byte>[] countries = new[]
        {
            Tuple.Create(CountryType.Italy, (byte) 0x01),
            Tuple.Create(CountryType.Netherlands, (byte) 0x02),
            Tuple.Create(CountryType.Poland, (byte) 0x03),
            Tuple.Create(CountryType.Portugal, (byte) 0x04),
            Tuple.Create(CountryType.Romania, (byte) 0x05),
            Tuple.Create(CountryType.Sweden, (byte) 0x06),
            Tuple.Create(CountryType.UnitedKingdom, (byte) 0x07),
            Tuple.Create(CountryType.Austria, (byte) 0x08),
            Tuple.Create(CountryType.Belgium, (byte) 0x09),
            Tuple.Create(CountryType.Switzerland, (byte) 0x0A),
            Tuple.Create(CountryType.CzechRepublic, (byte) 0x0B),
            Tuple.Create(CountryType.Germany, (byte) 0x0C),
            Tuple.Create(CountryType.Denmark, (byte) 0x0D),
            Tuple.Create(CountryType.Spain, (byte) 0x0E),
            Tuple.Create(CountryType.France, (byte) 0x0F),
            Tuple.Create(CountryType.Hungary, (byte) 0x10),
            Tuple.Create(CountryType.Usa, (byte) 0x11),
        };

        private static byte SerializeCountry(CountryType country)
        {
            return countries.Single((x) => x.Item1 == country).Item2;
        }

        private static CountryType DeserializeCountry(byte country)
        {
            return countries.Single((x) => x.Item2 == country).Item1;
        }
    }

    /// <summary>
    /// A flat record shared by every event kind: GetParams fills it from a typed event, and
    /// ToDevice12B2Event builds the typed event back from it.
    /// </summary>
    public class Device12B2EventParams
    {
        /// <summary>
        /// Byte layout: 0 channel, 1 function, 2 pulse seconds, 3 pulse minutes, 4 astro offset, 5
        /// astro correction, 6 unused, 7 and 8 start hour and minute, 9 and 10 stop hour and
        /// minute, 11 pause seconds, 12 pause minutes.
        /// </summary>
        public static readonly int Size = 13;

        public byte Channel { get; set; }
        public byte Function { get; set; }
        public byte HourStart { get; set; }
        public byte MinuteStart { get; set; }
        public byte PulseDurationMin { get; set; }
        public byte PulseDurationSec { get; set; }
        public sbyte MinAstro { get; set; }
        public sbyte MinAstroCorrection { get; set; }
        public byte HourStop { get; set; }
        public byte MinuteStop { get; set; }
        public byte PauseDurationMin { get; set; }
        public byte PauseDurationSec { get; set; }

        public static Device12B2EventParams FromBuffer(byte[] config, int offset)
        {
            // All 13 bytes must be present from offset onward.
            if (config.Length - offset < Size)
            {
                throw new ArgumentException("12B2 event parameters required 14 bytes");
            }

            // A seconds byte is kept only when its minute byte is zero, so seconds 59 with minutes
            // 0 read as 0:59, while seconds 59 with minutes 2 read as 2:00. Astro bytes are read
            // as signed values, so 0xF6 gives -10.
            return new Device12B2EventParams
            {
                Channel = config[offset],
                Function = config[offset + 1],
                PulseDurationSec = config[offset + 3] == 0 ? config[offset + 2] : (byte) 0,
                PulseDurationMin = config[offset + 3],
                MinAstro = (sbyte) config[offset + 4],
                MinAstroCorrection = (sbyte) config[offset + 5],
                HourStart = config[offset + 7],
                MinuteStart = config[offset + 8],
                HourStop = config[offset + 9],
                MinuteStop = config[offset + 10],
                PauseDurationSec = config[offset + 12] == 0 ? config[offset + 11] : (byte) 0,
                PauseDurationMin = config[offset + 12]
            };
        }

        /// <summary>
        /// Writes the layout that FromBuffer reads; byte 6 keeps whatever the buffer already holds.
        /// </summary>
        public void Serialize(byte[] buffer, int offset)
        {
            buffer[offset] = Channel;
            buffer[offset + 1] = Function;
            buffer[offset + 2] = PulseDurationSec;
            buffer[offset + 3] = PulseDurationMin;
            buffer[offset + 4] = (byte) MinAstro;
            buffer[offset + 5] = (byte) MinAstroCorrection;
            buffer[offset + 7] = HourStart;
            buffer[offset + 8] = MinuteStart;
            buffer[offset + 9] = HourStop;
            buffer[offset + 10] = MinuteStop;
            buffer[offset + 11] = PauseDurationSec;
            buffer[offset + 12] = PauseDurationMin;
        }

        /// <summary>
        /// The function byte picks the event kind, and every code not matched by the first four
        /// branches is built as an astro event.
        /// </summary>
        public IDevice12B2Event ToDevice12B2Event()
        {
            var funcType = (Device12B2Function) Function;
            IDevice12B2Event res;
            var hourStart = new TimeSpan(HourStart, MinuteStart, 0);
            var hourStop = new TimeSpan(HourStop, MinuteStop, 0);
            // Both pulse bytes at zero mean no pulse, which is represented as null.
            TimeSpan? pulseDuration = PulseDurationMin + PulseDurationSec != 0 ? new TimeSpan(0, PulseDurationMin, PulseDurationSec) : null;


            if (funcType == Device12B2Function.Off || funcType == Device12B2Function.On)
            {
                res = new Device12B2ClockEvent {Type = funcType == Device12B2Function.Off ? EventType.Off : EventType.On, Time = hourStart};
            }
            else if (funcType == Device12B2Function.Random)
            {
                res = new Device12B2RandomEvent {Start = hourStart, Stop = hourStop};
            }
            else if (funcType == Device12B2Function.Pulse)
            {
                res = new Device12B2PulseEvent {Time = hourStart, PulseDuration = pulseDuration.Value};
            }
            else if (funcType == Device12B2Function.Cyclic)
            {
                res = new Device12B2CyclicEvent {Start = hourStart, Stop = hourStop, PulseDuration = pulseDuration.Value, PauseDuration = new TimeSpan(0, PauseDurationMin, PauseDurationSec)};
            }
            else
            {
                // The two astro-pulse functions need a non-zero pulse duration; the other astro
                // functions accept none.
                if (funcType == Device12B2Function.AstroOffPulse || funcType == Device12B2Function.AstroOnPulse)
                {
                    if (!pulseDuration.HasValue)
                    {
                        throw new ArgumentException("Cannot parse an ASTRO-PULSE event with invalid pulse duration");
                    }
                }

                // Off, AstroOff, AstroOffPulse and SunsetCorrection give Off, and every other
                // astro code gives On. Zero offset or correction bytes become null, matching
                // GetParams, which writes null as 0.
                res = new Device12B2AstroEvent
                {
                    Type = funcType == Device12B2Function.AstroOff || funcType == Device12B2Function.Off ||
                           funcType == Device12B2Function.AstroOffPulse || funcType == Device12B2Function.SunsetCorrection
                        ? EventType.Off
                        : EventType.On,
                    Offset = MinAstro == 0 ? null : MinAstro,
                    AstroCorrection = MinAstroCorrection == 0 ? null : MinAstroCorrection,
                    PulseDuration = pulseDuration,
                };
            }

            // The channel is set on whichever event was built.
            res.Channel = (Channel12B2) Channel;

            return res;
        }
    }

    /// <summary>
    /// Sun-relative event; Type, AstroCorrection and PulseDuration together decide the function
    /// code written by GetParams.
    /// </summary>
    public class Device12B2AstroEvent : Device12B2EventBase
    {
        public override Device12B2EventType EventType => Device12B2EventType.Astro;

        public EventType Type { get; set; }
        public int? Offset { get; set; }
        public int? AstroCorrection { get; set; }

        [JsonConverter(typeof(MinSecTimespanConverter))]
        public TimeSpan? PulseDuration { get; set; }

        public override Device12B2EventParams GetParams()
        {
            var res = base.GetParams();

            // A correction takes precedence, then a pulse, then the plain astro code; for example,
            // Type Off with a pulse and no correction gives AstroOffPulse.
            if (Type == GarlaVia.EventType.Off)
            {
                res.Function = (byte) (AstroCorrection.HasValue ? Device12B2Function.SunsetCorrection : (PulseDuration.HasValue ? Device12B2Function.AstroOffPulse : Device12B2Function.AstroOff));
            }
            else
            {
                res.Function = (byte) (AstroCorrection.HasValue ? Device12B2Function.SunriseCorrection : (PulseDuration.HasValue ? Device12B2Function.AstroOnPulse : Device12B2Function.AstroOn));
            }

            res.MinAstro = (sbyte) (Offset ?? 0);
            res.MinAstroCorrection = (sbyte) (AstroCorrection ?? 0);

            // Minutes come from TotalMinutes truncated and seconds from the seconds component, so
            // 0:59 gives 0 and 59, and 5:00 gives 5 and 0.
            if (PulseDuration.HasValue)
            {
                res.PulseDurationMin = (byte) PulseDuration.Value.TotalMinutes;
                res.PulseDurationSec = (byte) PulseDuration.Value.Seconds;
            }

            return res;
        }

        /// <summary>
        /// Checks run in order, and the first failure logs a warning when a logger is given and
        /// returns false. Correction excludes both offset and pulse, correction must be 0 to 30,
        /// pulse must pass CheckDuration with 90, and offset must be -90 to 90.
        /// </summary>
        public override bool IsValid(ILogger logger = null)
        {
            if (AstroCorrection.HasValue && Offset.HasValue)
            {
                if (logger != null)
                {
                    logger.LogWarning("12B2 invalid astro event: cannot be correction and normal astro simultaneously");
                }

                return false;
            }

            if (AstroCorrection.HasValue && PulseDuration.HasValue)
            {
                if (logger != null)
                {
                    logger.LogWarning("12B2 invalid astro event: cannot be correction and pulse simultaneously");
                }

                return false;
            }

            if (AstroCorrection.HasValue && (AstroCorrection < 0 || AstroCorrection > 30))
            {
                if (logger != null)
                {
                    logger.LogWarning("12B2 invalid astro event: invalid correction {Corr}", AstroCorrection);
                }

                return false;
            }

            if (PulseDuration.HasValue && !CheckDuration(PulseDuration.Value, 90))
            {
                if (logger != null)
                {
                    logger.LogWarning("12B2 invalid astro event: invalid pulse duration {Pulse}", PulseDuration);
                }

                return false;
            }

            if (Offset.HasValue && (Offset < -90 || Offset > 90))
            {
                if (logger != null)
                {
                    logger.LogWarning("12B2 invalid astro event: invalid offset {Offset}", Offset);
                }

                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Switches on or off at a fixed time; only the start hour and minute are encoded.
    /// </summary>
    public class Device12B2ClockEvent : Device12B2EventBase
    {
        public override Device12B2EventType EventType => Device12B2EventType.Clock;

        public EventType Type { get; set; }

        [JsonConverter(typeof(TimespanConverter))]
        public TimeSpan Time { get; set; }

        public override Device12B2EventParams GetParams()
        {
            var res = base.GetParams();

            res.Function = (byte) (Type == GarlaVia.EventType.Off ? Device12B2Function.Off : Device12B2Function.On);
            // Hours and Minutes are the TimeSpan components, so any days part of Time is dropped.
            res.HourStart = (byte) Time.Hours;
            res.MinuteStart = (byte) Time.Minutes;

            return res;
        }

        /// <summary>
        /// Clock events have no limits to check.
        /// </summary>
        public override bool IsValid(ILogger logger = null)
        {
            return true;
        }
    }

    /// <summary>
    /// A single pulse at a fixed time, with the duration limited by CheckDuration to 90 minutes.
    /// </summary>
    public class Device12B2PulseEvent : Device12B2EventBase
    {
        public override Device12B2EventType EventType => Device12B2EventType.Pulse;

        [JsonConverter(typeof(MinSecTimespanConverter))]
        public TimeSpan PulseDuration { get; set; }

        [JsonConverter(typeof(TimespanConverter))]
        public TimeSpan Time { get; set; }

        /// <summary>
        /// Pulse minutes and seconds are split as in the astro event, so 0:59 gives 0 and 59.
        /// </summary>
        public override Device12B2EventParams GetParams()
        {
            var res = base.GetParams();
            res.Function = (byte) Device12B2Function.Pulse;
            res.HourStart = (byte) Time.Hours;
            res.MinuteStart = (byte) Time.Minutes;
            res.PulseDurationMin = (byte) PulseDuration.TotalMinutes;
            res.PulseDurationSec = (byte) PulseDuration.Seconds;

            return res;
        }

        public override bool IsValid(ILogger logger = null)
        {
            if (!CheckDuration(PulseDuration, 90))
            {
                if (logger != null)
                {
                    logger.LogWarning("12B2 invalid pulse event: invalid pulse duration {Duration}", PulseDuration);
                }

                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Repeats pulse and pause between Start and Stop, with both durations encoded in minutes and
    /// seconds.
    /// </summary>
    public class Device12B2CyclicEvent : Device12B2EventBase
    {
        public override Device12B2EventType EventType => Device12B2EventType.Cyclic;

        [JsonConverter(typeof(MinSecTimespanConverter))]
        public TimeSpan PulseDuration { get; set; }

        [JsonConverter(typeof(MinSecTimespanConverter))]
        public TimeSpan PauseDuration { get; set; }

        [JsonConverter(typeof(TimespanConverter))]
        public TimeSpan Start { get; set; }

        [JsonConverter(typeof(TimespanConverter))]
        public TimeSpan Stop { get; set; }

        public override Device12B2EventParams GetParams()
        {
            var res = base.GetParams();
            res.Function = (byte) Device12B2Function.Cyclic;
            res.PulseDurationMin = (byte) PulseDuration.TotalMinutes;
            res.PulseDurationSec = (byte) PulseDuration.Seconds;
            res.PauseDurationMin = (byte) PauseDuration.TotalMinutes;
            res.PauseDurationSec = (byte) PauseDuration.Seconds;
            res.HourStart = (byte) Start.Hours;
            res.MinuteStart = (byte) Start.Minutes;
            res.HourStop = (byte) Stop.Hours;
            res.MinuteStop = (byte) Stop.Minutes;

            return res;
        }

        /// <summary>
        /// Start may equal Stop; the pulse and the pause are each limited to 120 minutes through
        /// CheckDuration.
        /// </summary>
        public override bool IsValid(ILogger logger = null)
        {
            if (Start > Stop)
            {
                if (logger != null)
                {
                    logger.LogWarning("12B2 invalid cyclic event: start ({Start}) > stop ({Stop})", Start, Stop);
                }

                return false;
            }

            if (!CheckDuration(PulseDuration, 120))
            {
                if (logger != null)
                {
                    logger.LogWarning("12B2 invalid cyclic event: invalid pulse duration {Duration}", PulseDuration);
                }

                return false;
            }

            if (!CheckDuration(PauseDuration, 120))
            {
                if (logger != null)
                {
                    logger.LogWarning("12B2 invalid cyclic event: invalid pause duration {Duration}", PauseDuration);
                }

                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Holds the channel and the duration rule shared by every event kind; subclasses extend
    /// GetParams with their own fields.
    /// </summary>
    public abstract class Device12B2EventBase : IDevice12B2Event
    {
        public abstract Device12B2EventType EventType { get; }
        public Channel12B2 Channel { get; set; }

        /// <summary>
        /// Only the channel is set. Fields a subclass leaves alone stay zero, which
        /// ToDevice12B2Event reads as no pulse, no offset and no correction.
        /// </summary>
        public virtual Device12B2EventParams GetParams()
        {
            return new Device12B2EventParams
            {
                Channel = (byte) Channel,
            };
        }

        /// <summary>
        /// Zero or negative durations always pass. A positive duration must not exceed maxMinutes
        /// in total, and its seconds part must be 0 or 59. With a limit of 90, 90:00 and 0:59 pass,
        /// while 1:30 and 90:59 fail.
        /// </summary>
        public bool CheckDuration(TimeSpan duration, int maxMinutes)
        {
            if (duration.TotalMinutes > 0)
            {
                if (duration.TotalMinutes > maxMinutes || (duration.Seconds != 0 && duration.Seconds != 59))
                {
                    return false;
                }
            }

            return true;
        }
        
        public abstract bool IsValid(ILogger logger = null);
    }
}
