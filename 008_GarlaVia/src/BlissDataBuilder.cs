/*
 * Builds a BlissData snapshot of settings and live values, either from an existing BlissSettings
 * or field by field from raw device bytes. Its chainable With and Add methods each set fields and
 * return the same builder. Multi-byte numbers are little-endian words, and timestamps are
 * seven-byte records. The automatic schedule is kept as seven per-day lists indexed by day minus
 * one. WithScheduleMask or the first AddAutomaticScheduleDay creates these lists, a day must be
 * added before its set points, and AutomaticScheduleSent records which days were filled. Build
 * copies the state into new objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarlaVia
{
    public class BlissDataBuilder
    {
        /// <summary>
        /// The dictionary is created only on the first read of ExtensionItems; the false argument
        /// makes the Lazy do no locking.
        /// </summary>
        private readonly Lazy<IDictionary<string, string>> extensionItems =
            new Lazy<IDictionary<string, string>>(() => new Dictionary<string, string>(), false);

        public BlissDataBuilder()
        {
        }

        /// <summary>
        /// The tz argument is stored as given; only settings is checked for null.
        /// </summary>
        public BlissDataBuilder(BlissSettings settings, string tz) : this()
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            this.InitializeFromSettings(settings, tz);
        }

        public IDictionary<string, string> ExtensionItems => this.extensionItems.Value;

        public BlissSettings InitialSettings { get; set; }

        public string Name { get; set; }

        public string Tz { get; set; }

        public DateTimeOffset? LastDeviceUpdate { get; set; }

        public string Status { get; set; }

        public int Temperature { get; set; }

        public int BatteryLevel { get; set; }

        public int WifiLevel { get; set; }

        public int LoggerTemperature { get; set; }

        public int LoggerMin { get; set; }

        public int LoggerMax { get; set; }

        public int LoggerSetPoint { get; set; }

        public string Mode { get; set; }

        public string Season { get; set; }

        public int ManualSetPoint { get; set; }

        public int ThermalDifferential { get; set; }

        public int AntiFreezeTemperature { get; set; }

        public string UpdateStep { get; set; }

        public bool AutoAwayEnabled { get; set; }

        public int AutoAwaySetPoint { get; set; }

        public bool ManualScheduleIsOn { get; set; }

        public int ManualScheduleSetPoint { get; set; }

        public DateTime ManualScheduleStart { get; set; }

        public DateTime ManualScheduleStop { get; set; }

        public List<List<BlissAutomaticScheduleSetPoint>> AutomaticScheduleDays { get; set; }

        /// <summary>
        /// Bit n stands for day n + 1; set by WithScheduleMask, or to a single day's bit by the
        /// first AddAutomaticScheduleDay.
        /// </summary>
        public int AutomaticScheduleMask { get; private set; }

        /// <summary>
        /// Bit n is set once day n + 1 has gone through AddAutomaticScheduleDay; WithScheduleMask
        /// clears it.
        /// </summary>
        public int AutomaticScheduleSent { get; private set; }

        private BlissDataBuilder InitializeFromSettings(BlissSettings settings, string tz)
        {
            this.InitialSettings = settings;
            
            this.Tz = tz;
            this.Mode = settings.Mode;
            this.Season = settings.Season;
            this.ManualSetPoint = settings.ManualSetPoint;
            this.ThermalDifferential = settings.ThermalDifferential;
            this.AntiFreezeTemperature = settings.AntiFreezeTemperature;
            this.UpdateStep = settings.UpdateStep;
            this.AutoAwayEnabled = settings.AutoAwayEnabled;
            this.AutoAwaySetPoint = settings.AutoAwaySetPoint;
            
            if (settings.ManualSchedule != null)
            {
                this.ManualScheduleIsOn = settings.ManualSchedule.IsOn;
                // A missing manual set point becomes 0.
                this.ManualScheduleSetPoint = settings.ManualSchedule.SetPoint.GetValueOrDefault();
                if (settings.ManualSchedule.Start != null)
                {
                    // Start and Stop keep DateTime.MinValue when absent, which Build turns back
                    // into null.
                    this.ManualScheduleStart = TzSupport.ExtractUnspecifiedDateTime(settings.ManualSchedule.Start);
                }
                if (settings.ManualSchedule.Stop != null)
                {
                    this.ManualScheduleStop = TzSupport.ExtractUnspecifiedDateTime(settings.ManualSchedule.Stop);
                }
            }

            if (settings.AutomaticSchedule != null)
            {
                // Each day passes through AddAutomaticScheduleDay, so the first one creates the
                // seven slots, day numbers must lie in 1 to 7, and a repeated day number clears
                // the points loaded for it before.
                foreach (var day in settings.AutomaticSchedule.Days)
                {
                    this.AddAutomaticScheduleDay(day.Day);
                    if (day.SetPoints != null)
                    {
                        foreach (var setPoint in day.SetPoints)
                        {
                            this.AddAutomaticScheduleSetPoint(day.Day, setPoint);
                        }
                    }
                }
            }

            // Both bitmaps are cleared after loading, so days taken from settings count as neither
            // masked nor sent, even though AddAutomaticScheduleDay set bits.
            this.AutomaticScheduleMask = 0;
            this.AutomaticScheduleSent = 0;
            
            return this;
        }

        /// <summary>
        /// AutomaticScheduleDays must exist before this call. Days are numbered by list position
        /// (slot 0 becomes Day 1), and an empty slot becomes a day with null SetPoints. Start and
        /// Stop keep the first 19 characters of the round-trip format, the date and time to whole
        /// seconds without fraction or offset. LastDeviceUpdate, Tz and ExtensionItems are not
        /// carried into the result.
        /// </summary>
        public BlissData Build()
        {
            return new BlissData
            {
                Name = Name,
                Settings = new BlissSettings
                {
                    Mode = Mode,
                    Season = Season,
                    ManualSetPoint = ManualSetPoint,
                    ManualSchedule = new BlissManualSchedule
                    {
                        IsOn = ManualScheduleIsOn,
                        SetPoint = ManualScheduleSetPoint,
                        Start = ManualScheduleStart > DateTime.MinValue ? ManualScheduleStart.ToString("o").Substring(0, 19) : null,
                        Stop = ManualScheduleStop > DateTime.MinValue ? ManualScheduleStop.ToString("o").Substring(0, 19) : null,
                    },
                    AutomaticSchedule = new BlissAutomaticSchedule
                    {
                        Days = AutomaticScheduleDays
                            .Select((x, i) => new BlissAutomaticScheduleDay { Day = i + 1, SetPoints = x?.ToArray() })
                            .ToArray()
                    },
                    ThermalDifferential = ThermalDifferential,
                    AntiFreezeTemperature = AntiFreezeTemperature,
                    UpdateStep = UpdateStep,
                    AutoAwayEnabled = AutoAwayEnabled,
                    AutoAwaySetPoint = AutoAwaySetPoint,
                },
                Values = new BlissValues
                {
                    Status = Status,
                    Temperature = Temperature,
                    BatteryLevel = BatteryLevel,
                    WifiLevel = WifiLevel,
                    LoggerTemperature = LoggerTemperature,
                    LoggerTOn = LoggerMin,
                    LoggerTOff = LoggerMax,
                    LoggerSetPoint = LoggerSetPoint,
                },
            };
        }

        public BlissDataBuilder WithName(string name)
        {
            this.Name = name;
            return this;
        }

        /// <summary>
        /// The raw little-endian word is stored unscaled.
        /// </summary>
        public BlissDataBuilder WithTemperature(Span<byte> data)
        {
            this.Temperature = ParseWord16(data);
            return this;
        }

        public BlissDataBuilder WithStatus(byte data)
        {
            // Any nonzero byte counts as ON.
            this.Status = data == 0 ? "OFF" : "ON";
            return this;
        }

        /// <summary>
        /// Codes other than 0, 1 and 4 leave Mode unchanged.
        /// </summary>
        public BlissDataBuilder WithMode(byte data)
        {
            switch (data)
            {
                case 0x00:
                    this.Mode = "AUTO";
                    break;
                case 0x01:
                    this.Mode = "MANUAL";
                    break;
                case 0x04:
                    this.Mode = "OFF";
                    break;
            }
            return this;
        }

        public BlissDataBuilder WithSeason(byte data)
        {
            // Only 0x00 means SUMMER; every other byte means WINTER.
            this.Season = data == 0x00 ? "SUMMER" : "WINTER";
            return this;
        }

        public BlissDataBuilder WithThermalDifferential(byte data)
        {
            this.ThermalDifferential = data;
            return this;
        }

        public BlissDataBuilder WithAntiFreezeTemperature(Span<byte> data)
        {
            this.AntiFreezeTemperature = ParseWord16(data);
            return this;
        }

        public BlissDataBuilder WithUpdateStep(byte data)
        {
            // Clamped to 0 to 4 and stored as text, so byte 9 gives "4" and byte 3 gives "3".
            this.UpdateStep = Math.Max(Math.Min((int)data, 4), 0).ToString();
            return this;
        }

        public BlissDataBuilder WithUpdateTimestamp(Span<byte> data)
        {
            this.LastDeviceUpdate = ParseTimestamp(data);
            return this;
        }

        public BlissDataBuilder WithManualSetPoint(Span<byte> data)
        {
            this.ManualSetPoint = ParseWord16(data);
            return this;
        }

        /// <summary>
        /// Layout: byte 0 is the on flag (only 0x01 means on), bytes 1 and 2 the set point, bytes 3
        /// to 9 the start timestamp and bytes 10 to 16 the stop timestamp.
        /// </summary>
        public BlissDataBuilder WithManualSchedule(Span<byte> data)
        {
            if (data.Length != 17)
            {
                throw new InvalidOperationException("data.Length should be equal to 17");
            }

            this.ManualScheduleIsOn = data[0] == 0x01;
            this.ManualScheduleSetPoint = ParseWord16(data.Slice(1, 2));
            this.ManualScheduleStart = ParseTimestamp(data.Slice(3, 7));
            this.ManualScheduleStop = ParseTimestamp(data.Slice(10, 7));

            return this;
        }

        public BlissDataBuilder WithBatteryLevel(byte data)
        {
            this.BatteryLevel = data;
            return this;
        }
        
        public BlissDataBuilder WithWiFiLevel(Span<byte> data)
        {
            // Four little-endian bytes; a top byte of 0x80 or more gives a negative value.
            this.WifiLevel = ParseWord32(data);
            return this;
        }

        /// <summary>
        /// Expects four consecutive words: current temperature, minimum, maximum and set point.
        /// Fewer than eight bytes make Slice throw, and extra bytes are ignored.
        /// </summary>
        public BlissDataBuilder WithTemperatureLogger(Span<byte> data)
        {
            this.LoggerTemperature = ParseWord16(data.Slice(0, 2));
            this.LoggerMin = ParseWord16(data.Slice(2, 2));
            this.LoggerMax = ParseWord16(data.Slice(4, 2));
            this.LoggerSetPoint = ParseWord16(data.Slice(6, 2));
            return this;
        }

        public BlissDataBuilder WithScheduleMask(byte data)
        {
            // The seven empty slots are created only the first time; later calls keep existing
            // lists and only reset the mask and sent bits.
            if (this.AutomaticScheduleDays == null)
            {
                this.AutomaticScheduleDays = Enumerable.Range(0, 7).Select(x => (List<BlissAutomaticScheduleSetPoint>)null).ToList();
            }
            this.AutomaticScheduleMask = data;
            this.AutomaticScheduleSent = 0;
            return this;
        }

        /// <summary>
        /// Day is 1-based and must be 1 to 7. Without lists yet, the mask is set to this day's bit
        /// alone: day 3 gives mask 4. An existing list is cleared, so adding a day again replaces
        /// its points.
        /// </summary>
        public BlissDataBuilder AddAutomaticScheduleDay(int day)
        {
            var slot = day - 1;
            if (this.AutomaticScheduleDays == null)
            {
                // Assume flat schedule
                this.WithScheduleMask((byte)(1 << slot));
            }
            if (this.AutomaticScheduleDays[slot] == null)
            {
                this.AutomaticScheduleDays[slot] = new List<BlissAutomaticScheduleSetPoint>();
            }
            else
            {
                this.AutomaticScheduleDays[slot].Clear();
            }

            this.AutomaticScheduleSent |= (1 << slot);
            return this;
        }

        /// <summary>
        /// Appends in call order with no sorting, de-duplication or validation; throws if the day
        /// has not been added.
        /// </summary>
        public BlissDataBuilder AddAutomaticScheduleSetPoint(int day, BlissAutomaticScheduleSetPoint setPoint)
        {
            var slot = day - 1;
            if (this.AutomaticScheduleDays == null || this.AutomaticScheduleDays[slot] == null)
            {
                throw new InvalidOperationException($"Day {day} has not yet been added");
            }

            this.AutomaticScheduleDays[slot].Add(setPoint);
            return this;
        }

        public BlissDataBuilder AddAutomaticScheduleSetPoint(int day, int setPoint, TimeSpan time)
        {
            // Only the Hours and Minutes components are used, so a span of one day, 6 hours and 30
            // minutes gives 06:30.
            return this.AddAutomaticScheduleSetPoint(day, new BlissAutomaticScheduleSetPoint(setPoint, time.Hours, time.Minutes));
        }
        
        // https://stackoverflow.com/questions/8631988/bit-masking-an-enum-in-c-sharp
        // https://superuser.com/a/703218
        public static bool HasBit(byte data, int position) =>
            (data & (1 << position)) != 0;

        public static int ParseWord16(Span<byte> data)
        {
            if (data.Length != 2)
            {
                throw new InvalidOperationException("data.Length should be equal to 2");
            }

            // Little-endian: bytes 0x2C, 0x01 give 0x012C = 300.
            return (data[1] << 8) + data[0];
        }

        public static int ParseWord32(Span<byte> data)
        {
            if (data.Length != 4)
            {
                throw new InvalidOperationException("data.Length should be equal to 4");
            }

            // Bytes 0x10, 0x27, 0x00, 0x00 give 0x2710 = 10000.
            return (data[3] << 24) + (data[2] << 16) + (data[1] << 8) + data[0];
        }

        /// <summary>
        /// Layout: byte 0 is years after 2000, then month, day, a byte not read here, hour, minute
        /// and second. Both paths return a DateTime of Unspecified kind.
        /// </summary>
        public static DateTime ParseTimestamp(Span<byte> data)
        {
            if (data.Length != 7)
            {
                throw new InvalidOperationException("data.Length should be equal to 7");
            }

            try
            {
                return new DateTime(
                    2000 + data[0],
                    data[1],
                    data[2],
                    data[4],
                    data[5],
                    data[6]);
            }
            catch
            {
                // Any out-of-range field, such as month 0 or hour 24, falls back to the current
                // local time truncated to whole seconds.
                var now = DateTime.Now;
                return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, 0, DateTimeKind.Unspecified);
            }
        }

        /// <summary>
        /// The little-endian word holds the set point in bits 0 to 8 (0 to 511) and the second
        /// value in bits 10 to 15 (0 to 63); bit 9 is ignored. Bytes 0xD2, 0x28 form 0x28D2, giving
        /// set point 210 and 10.
        /// </summary>
        public static (int SetPoint, int Hour) ParseAutomaticScheduleSlot(Span<byte> data)
        {
            if (data.Length != 2)
            {
                throw new InvalidOperationException("data.Length should be equal to 2");
            }

            var bitmask = (data[1] << 8) + data[0];

            return (bitmask & 0x01FF, bitmask >> 10);
        }

        /// <summary>
        /// The 48 bytes are 24 hourly two-byte slots. An entry is emitted for hour 0 and at each
        /// hour whose set point differs from the hour before, with the slot's second value passed
        /// as the minute. Hours 0 to 6 at 150, 7 to 21 at 200 and 22 to 23 at 150 yield entries at
        /// hours 0, 7 and 22.
        /// </summary>
        public static IReadOnlyList<BlissAutomaticScheduleSetPoint> ParseAutomaticSchedule(Span<byte> data)
        {
            if (data.Length != 48)
            {
                throw new InvalidOperationException("data.Length should be equal to 48");
            }

            var slots = new List<BlissAutomaticScheduleSetPoint>();

            var setPoint = ParseAutomaticScheduleSlot(data.Slice(0, 2)).SetPoint;

            for (int i = 0; i < 48; i += 2)
            {
                var hour = i / 2;
                var slot = ParseAutomaticScheduleSlot(data.Slice(i, 2));

                // Hour 0 always gives an entry, even though setPoint already holds slot 0's value.
                if (hour == 0 || setPoint != slot.SetPoint)
                {
                    setPoint = slot.SetPoint;
                    slots.Add(new BlissAutomaticScheduleSetPoint(setPoint, hour, slot.Hour));
                }
            }

            return slots;
        }
    }
}
