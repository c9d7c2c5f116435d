/*
 * Defines the settings model for a Bliss2 device and the nested parameter groups it holds, read
 * from JSON through Newtonsoft attributes and custom converters. Each group has an IsValid method
 * that logs its own problems to an optional ILogger and returns a bool. Bliss2Settings.IsValid
 * calls the nested checks and adds its own range checks, so one call validates the whole tree. The
 * Equals methods compare groups field by field and treat two null references as equal. For
 * schedule days and set points, Equals ignores array order. The ToString overrides supply the text
 * that the validation log messages print.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    /// <summary>
    /// Root of the settings tree: most properties map to JSON keys, while Name stays outside the
    /// JSON and must be set by the caller.
    /// </summary>
    public class Bliss2Settings
    {
        /// <summary>
        /// Season, UnitOfMeasure and PowerSupplySet go through their own converter classes, so
        /// their JSON form is decided there and not by Newtonsoft's default enum handling.
        /// </summary>
        [JsonConverter(typeof(Bliss2SeasonConverter))]
        public Bliss2Season Season { get; set; }

        [JsonConverter(typeof(Bliss2TemperatureUnitOfMeasureConverter))]
        public Bliss2TemperatureUnitOfMeasure UnitOfMeasure { get; set; }

        public Bliss2Temperature ThermalDifferential { get; set; }

        public Bliss2Temperature AntiFreezeTemperature { get; set; }

        public Bliss2PrimaryModeParameters Primary { get; set; }

        public Bliss2ManualTimerParameters ManualTimer { get; set; }

        /// <summary>
        /// Read from and written to the JSON key futureProg instead of a key taken from the
        /// property name.
        /// </summary>
        [JsonProperty("futureProg")]
        public Bliss2FutureProgramParameters FutureProgram { get; set; }

        public Bliss2AwayParameters Away { get; set; }

        public Bliss2AutomaticSchedule AutomaticSchedule { get; set; }

        public Bliss2BlockParameters Block { get; set; }

        /// <summary>
        /// Nullable, so a value absent from the JSON stays null; IsValid skips null and rejects
        /// only a present Unavailable.
        /// </summary>
        [JsonConverter(typeof(Bliss2PowerSupplyConverter))]
        public Bliss2PowerSupply? PowerSupplySet { get; set; }

        public int TemperatureOffset { get; set; }

        /// <summary>
        /// Nullable; IsValid checks the range only when a value is present.
        /// </summary>
        public ushort? ThermalInertia { get; set; }

        public Bliss2Brightness Brightness { get; set; }

        /// <summary>
        /// JsonIgnore keeps Name out of both serialization and deserialization, so it is null after
        /// Deserialize until a caller assigns it; it shows up only in ToString.
        /// </summary>
        [JsonIgnore]
        public string Name { get; set; }

        /// <summary>
        /// Hands parsing to Bliss2SettingsExtensions.Deserialize and does not validate the result,
        /// so callers still need IsValid.
        /// </summary>
        public static Bliss2Settings Deserialize(string json)
        {
            return Bliss2SettingsExtensions.Deserialize(json);
        }

        /// <summary>
        /// Runs every check without stopping at the first failure, so each problem gets its own
        /// warning. Primary, Away and AutomaticSchedule must be present and valid. ManualTimer,
        /// FutureProgram, Block, Brightness, ThermalInertia and PowerSupplySet are checked only
        /// when set. The logger is passed to the nested checks except those of Block and
        /// Brightness.
        /// </summary>
        public bool IsValid(ILogger logger = null)
        {
            // Collects failures across all checks; the final return inverts it, so true means
            // valid.
            var isInvalid = false;

            // check ThermalDifferential
            if (ThermalDifferential == Bliss2Temperature.None)
            {
                logger?.LogWarning("Validation error on thermal differential: {0}", ThermalDifferential.ToString());
                isInvalid = true;
            }

            // check AntiFreezeTemperature
            if (AntiFreezeTemperature == Bliss2Temperature.None)
            {
                logger?.LogWarning("Validation error on anti-freeze temperature: {0}", AntiFreezeTemperature.ToString());
                isInvalid = true;
            }

            // check Primary
            if (Primary == null || !Primary.IsValid(logger))
            {
                // Primary is mandatory: a null reference fails here just like an invalid one, and
                // an invalid Primary has already logged its own detail inside its IsValid.
                logger?.LogWarning("Validation error on primary: {0}", Primary?.ToString());
                isInvalid = true;
            }

            // check ManualTimer
            if ((ManualTimer != null) && (!ManualTimer.IsValid(logger)))
            {
                // ManualTimer is optional: null passes, and only a present timer whose IsValid
                // returns false fails.
                logger?.LogWarning("Validation error on manual timer: {0}", ManualTimer?.ToString());
                isInvalid = true;
            }

            // check FutureProgram
            if ((FutureProgram != null) && (!FutureProgram.IsValid(logger)))
            {
                logger?.LogWarning("Validation error on future program: {0}", FutureProgram?.ToString());
                isInvalid = true;
            }

            // check Away
            if (Away == null || !Away.IsValid(logger))
            {
                logger?.LogWarning("Validation error on away: {0}", Away?.ToString());
                isInvalid = true;
            }

            // check AutomaticSchedule
            if (AutomaticSchedule == null || !AutomaticSchedule.IsValid(logger))
            {
                logger?.LogWarning("Validation error on automatic schedule: {0}", AutomaticSchedule?.ToString());
                isInvalid = true;
            }

            // check block
            if (Block != null && !Block.IsValid())
            {
                logger?.LogWarning("Validation error on block: {0}", Block.ToString());
                isInvalid = true;
            }

            // check Brightness
            if (Brightness != null && !Brightness.IsValid())
            {
                logger?.LogWarning("Validation error on brigthness: {0}", Brightness.ToString());
                isInvalid = true;
            }

            // check thermal inertia
            if (ThermalInertia != null && (ThermalInertia < 10 || ThermalInertia > 60))
            {
                // The range is inclusive: 10 and 60 pass, while 9 or 61 fail; a null value skips
                // the check because of the null test first.
                logger?.LogWarning("Validation error on thermal inertia: {0}", ThermalInertia.ToString());
                isInvalid = true;
            }

            // check power supply set
            if (PowerSupplySet != null && PowerSupplySet.Value == Bliss2PowerSupply.Unavailable)
            {
                // Unavailable is rejected as a setting, while Bliss2Values.IsValid rejects Auto as
                // a detected value.
                logger?.LogWarning("Validation error on power supply set: {0}", PowerSupplySet);
                isInvalid = true;
            }

            if(isInvalid)
            {
                // One summary warning with the whole object follows the individual warnings,
                // giving them context.
                logger?.LogWarning("Validation error on bliss2 settings: {0}", ToString());
            }

            return !isInvalid;
        }

        /// <summary>
        /// A nested group matches when both sides are null or when its own Equals returns true. A
        /// null on one side only yields false, because every nested Equals used here returns false
        /// for a null argument. The comparison covers Season, UnitOfMeasure, the two temperatures
        /// and the five nested groups.
        /// </summary>
        public bool Equals(Bliss2Settings other, int blissFirmwareVersion, int gwFirmwareVersion)
        {
            return this != null && other != null &&
                Season == other.Season &&
                UnitOfMeasure == other.UnitOfMeasure &&
                ThermalDifferential == other.ThermalDifferential &&
                AntiFreezeTemperature == other.AntiFreezeTemperature &&
                (Primary?.Equals(other.Primary) ?? other.Primary == null) &&
                (ManualTimer?.Equals(other.ManualTimer) ?? other.ManualTimer == null) &&
                (FutureProgram?.Equals(other.FutureProgram) ?? other.FutureProgram == null) &&
                (Away?.Equals(other.Away) ?? other.Away == null) &&
                (AutomaticSchedule?.Equals(other.AutomaticSchedule) ?? other.AutomaticSchedule == null);
        }

        /// <summary>
        /// Supplies the payload of the summary warning in IsValid; nested groups print through
        /// their own ToString.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[Bliss2Settings: Name={0}, Season={1}, [UnitOfMeasure={2}], [ThermalDifferential={3}], [AntiFreeze={4}], Primary={5}, ManualTimer={6}, FutureProgram={7}, Away={8}, AutomaticSchedule={9}, Block={10}, PowerSupplySet={11}, Brightness={12}, TemperatureOffset={13}, ThermalInertia={14}]",
                    Name, Season, UnitOfMeasure, ThermalDifferential, AntiFreezeTemperature, Primary, ManualTimer, FutureProgram, Away, AutomaticSchedule, Block, PowerSupplySet?.ToString(), Brightness, TemperatureOffset, ThermalInertia);
        }
    }

    #region Bliss2Brightness
    /// <summary>
    /// Automatic brightness needs no level, while manual brightness requires ManualLevel. For
    /// example, IsAuto false with ManualLevel null is invalid, and IsAuto true with ManualLevel
    /// null is valid.
    /// </summary>
    public class Bliss2Brightness : IEquatable<Bliss2Brightness>
    {
        public bool IsAuto { get; set; }
        public ushort? ManualLevel { get; set; }

        public bool IsValid(ILogger logger = null)
        {
            var isInvalid = false;

            if (!IsAuto && ManualLevel == null)
            {
                logger?.LogError("Validation error on brightness: manual level is undefined");
                isInvalid = true;
            }

            if(isInvalid)
            {
                logger?.LogError("Validation error on bliss2 brightness parameters: {0}", ToString());
            }

            return !isInvalid;
        }

        /// <summary>
        /// Both the flag and the nullable level must agree, and a null ManualLevel equals only
        /// another null.
        /// </summary>
        public bool Equals(Bliss2Brightness other)
        {
            return this != null && other != null &&
                    IsAuto == other.IsAuto && ManualLevel == other.ManualLevel;
        }

        public override string ToString()
        {
            return string.Format("[Bliss2Brightness: IsAuto={0}, ManualLevel={1}]", IsAuto, ManualLevel);
        }
    }
    #endregion

    #region Bliss2PrimaryModeParameters
    /// <summary>
    /// In Manual mode the set point must differ from None; other modes pass whatever ManualSetPoint
    /// holds. This group is reused as the Fallback of the timer, future-program and away groups.
    /// </summary>
    public class Bliss2PrimaryModeParameters : IEquatable<Bliss2PrimaryModeParameters>
    {
        [JsonConverter(typeof(Bliss2ModeConverter))]
        public Bliss2Mode Mode { get; set; }
        public Bliss2Temperature ManualSetPoint { get; set; }

        public bool IsValid(ILogger logger = null)
        {
            var isInvalid = false;

            if (Mode == Bliss2Mode.Manual && ManualSetPoint == Bliss2Temperature.None)
            {
                logger?.LogWarning("Validation error on manual set point");
                isInvalid = true;
            }

            if(isInvalid)
            {
                logger?.LogWarning("Validation error on bliss2 primary mode parameters: {0}", ToString());
            }

            return !isInvalid;
        }

        public bool Equals(Bliss2PrimaryModeParameters other)
        {
            return this != null && other != null &&
                    Mode == other.Mode && ManualSetPoint == other.ManualSetPoint;
        }

        public override string ToString()
        {
            return "[Bliss2PrimaryModeParameters: Mode="
                + Mode.ToString() + ", ManualSetPoint="
                + ManualSetPoint.ToString() + "]";
        }
    }
    #endregion

    #region Bliss2ManualTimerParameters
    /// <summary>
    /// Valid only with a set point other than None and a present, valid Fallback; Stop is read in a
    /// timezone the caller supplies to IsExpired.
    /// </summary>
    public class Bliss2ManualTimerParameters : IEquatable<Bliss2ManualTimerParameters>
    {
        public Bliss2Temperature SetPoint { get; set; }
        public DateTime Stop { get; set; }
        public Bliss2PrimaryModeParameters Fallback { get; set; }

        public bool IsValid(ILogger logger = null)
        {
            var isInvalid = false;

            if (SetPoint == Bliss2Temperature.None)
            {
                logger?.LogError("Validation error on manual-timer temperature: {0}", ToString());
                isInvalid = true;
            }

            // A null or invalid Fallback fails; for the invalid case, Fallback's own IsValid has
            // already logged the detail.
            if (Fallback == null || !Fallback.IsValid(logger))
            {
                isInvalid = true;
            }

            return !isInvalid;
        }

        /// <summary>
        /// Stop is converted with GetUtcDateTime for the given timezone and compared with the
        /// current UTC time; a Stop equal to the current instant already counts as expired.
        /// </summary>
        public bool IsExpired(string timezone)
        {
            return this.Stop.GetUtcDateTime(timezone) <= DateTime.UtcNow;
        }

        public bool Equals(Bliss2ManualTimerParameters other)
        {
            // Stop times go through the DateTimeExtensions Equals overload with Precision.Minutes,
            // and Fallback follows the rule that two nulls are equal.
            return this != null && other != null &&
                    this.SetPoint == other.SetPoint && this.Stop.Equals(other.Stop, DateTimeExtensions.Precision.Minutes) &&
                    (Fallback?.Equals(other.Fallback) ?? other.Fallback == null);
        }

        public override string ToString()
        {
            return string.Format("[Bliss2ManualTimerParameters: SetPoint={0}, Stop={1}, Fallback={2}]", SetPoint, Stop, Fallback);
        }
    }
    #endregion

    #region Bliss2FutureProgramParameters
    /// <summary>
    /// Both Mode and Fallback must be present and valid; Start and Stop are interpreted in a
    /// caller-supplied timezone by the time helpers below.
    /// </summary>
    public class Bliss2FutureProgramParameters : IEquatable<Bliss2FutureProgramParameters>
    {
        public Bliss2PrimaryModeParameters Mode { get; set; }
        public DateTime Start { get; set; }
        public DateTime Stop { get; set; }
        public Bliss2PrimaryModeParameters Fallback { get; set; }

        public bool IsValid(ILogger logger = null)
        {
            var isInvalid = false;

            if ((Mode == null) || !Mode.IsValid(logger))
            {
                isInvalid = true;
            }

            if ((Fallback == null) || !Fallback.IsValid(logger))
            {
                isInvalid = true;
            }

            if(isInvalid)
            {
                logger?.LogError("Validation error on future-program parameters: {0}", ToString());
            }

            return !isInvalid;
        }

        /// <summary>
        /// Same rule as the manual timer: Stop at or before the current UTC time means expired.
        /// </summary>
        public bool IsExpired(string timezone)
        {
            return this.Stop.GetUtcDateTime(timezone) <= DateTime.UtcNow;
        }

        public bool IsNotExpired(string timezone)
        {
            return !(this.IsExpired(timezone));
        }

        /// <summary>
        /// The comparison is strict, so at the exact Start instant this returns false and
        /// BeginsInThePast returns true.
        /// </summary>
        public bool BeginsInTheFuture(string timezone)
        {
            return Start.GetUtcDateTime(timezone) > DateTime.UtcNow;
        }

        public bool BeginsInThePast(string timezone)
        {
            return !BeginsInTheFuture(timezone);
        }

        /// <summary>
        /// Start and Stop use the same minute-precision comparison as the manual timer, and Mode
        /// and Fallback match when both are null or their Equals agrees.
        /// </summary>
        public bool Equals(Bliss2FutureProgramParameters other)
        {
            return this != null && other != null &&
                    this.Start.Equals(other.Start, DateTimeExtensions.Precision.Minutes) &&
                    this.Stop.Equals(other.Stop, DateTimeExtensions.Precision.Minutes) &&
                    (this.Mode?.Equals(other.Mode) ?? other.Mode == null) &&
                    (this.Fallback?.Equals(other.Fallback) ?? other.Fallback == null);
        }

        public override string ToString()
        {
            return "[FutureProgram: Mode="
                + Mode?.ToString() + ", Start="
                + Start.ToString() + ", Stop="
                + Stop.ToString() + ", Fallback="
                + Fallback?.ToString() + "]";
        }
    }
    #endregion

    #region Bliss2AwayParameters
    /// <summary>
    /// When Enabled is true, SetPoint must differ from None; a disabled group may hold None.
    /// Fallback is required in both cases.
    /// </summary>
    public class Bliss2AwayParameters : IEquatable<Bliss2AwayParameters>
    {
        public bool Enabled { get; set; }
        public Bliss2Temperature SetPoint { get; set; }
        public Bliss2PrimaryModeParameters Fallback { get; set; }

        public bool IsValid(ILogger logger = null)
        {
            var isInvalid = false;

            if (Enabled && SetPoint == Bliss2Temperature.None)
            {
                logger?.LogError("Validation error on away set-point.");
                isInvalid = true;
            }

            if (Fallback == null || !Fallback.IsValid())
            {
                isInvalid = true;
            }

            if(isInvalid)
            {
                logger?.LogError("Validation error on away parameters: {0}", ToString());
            }

            return !isInvalid;
        }

        public bool Equals(Bliss2AwayParameters other)
        {
            return this != null && other != null &&
                    Enabled == other.Enabled && SetPoint == other.SetPoint &&
                    (this.Fallback?.Equals(other.Fallback) ?? other.Fallback == null);
        }

        public override string ToString()
        {
            return string.Format("[Bliss2AwayParameters: Enabled={0}, SetPoint={1}, Fallback={2}]", Enabled, SetPoint, Fallback);
        }
    }
    #endregion

    #region Bliss2Schedule
    /// <summary>
    /// Weekly schedule whose days carry the numbers 1 to 7, each with its own list of set points.
    /// </summary>
    public class Bliss2AutomaticSchedule : IEquatable<Bliss2AutomaticSchedule>
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Starts as a shared empty array, so a new schedule has non-null Days; it still fails
        /// IsValid because it lacks seven entries.
        /// </summary>
        public Bliss2AutomaticScheduleDay[] Days { get; set; } = daysEmpty;
        /// <summary>
        /// Static, so it is initialised before any instance initializer reads it; it has no
        /// elements, so instances share it without affecting each other.
        /// </summary>
        private static Bliss2AutomaticScheduleDay[] daysEmpty = new Bliss2AutomaticScheduleDay[0];

        public bool IsValid(ILogger logger = null)
        {
            var isInvalid = false;
            // Exactly seven entries are required, and the loop below still runs so that missing
            // day numbers also fail.
            if (this.Days == null || this.Days.Length != 7)
            {
                isInvalid = true;
            }

            var setPointCount = 0;
            // Looks up each day number from 1 to 7, and a missing number fails. If two entries
            // share a number, SingleOrDefault throws InvalidOperationException instead of the
            // check returning false.
            for (var d = 1; d <= 7; d++)
            {
                var day = this.Days?.SingleOrDefault(x => x.Day == d);
                if (day == null || !day.IsValid(logger))
                {
                    isInvalid = true;
                }

                if (day != null && day.SetPoints != null)
                {
                    // Set points are counted on every present day, whether or not that day was
                    // valid.
                    setPointCount += day.SetPoints.Count();
                }
            }

            // The whole week needs at least one set point. Seven days with empty arrays each pass
            // their day check but fail here with a count of 0.
            if(setPointCount == 0)
            {
                logger?.LogError("Validation error on automatic schedule (there should exists at least one set point): {0}", ToString());
                isInvalid = true;
            }

            if(isInvalid)
            {
                logger?.LogError("Validation error on automatic schedule: {0}", ToString());
            }

            return !isInvalid;
        }

        /// <summary>
        /// Order of days does not matter: each day is matched to the other schedule's entry with
        /// the same number. For example, days 1 to 7 stored in reverse order on the other side
        /// still compare equal, as long as the lengths match.
        /// </summary>
        public bool Equals(Bliss2AutomaticSchedule other)
        {
            if (other == null)
            {
                return false;
            }

            // Two null Days arrays count as equal, while null on one side only does not.
            if (this.Days == null)
            {
                return other.Days == null;
            }

            if (other.Days == null || other.Days.Length != this.Days.Length)
            {
                return false;
            }

            foreach (var day in this.Days)
            {
                var otherDay = other.Days.SingleOrDefault(x => x.Day == day.Day);
                if (otherDay == null || !day.Equals(otherDay))
                {
                    return false;
                }
            }

            return true;
        }

        public override string ToString()
        {
            // The cast selects the IEnumerable overload of string.Join, and ?? lets a null Days
            // print as an empty list.
            return "[Bliss2AutomaticSchedule: Id=" + this.Id + ", Name=" + this.Name + ", Days=" + string.Join(",", (System.Collections.Generic.IEnumerable<Bliss2AutomaticScheduleDay>)this.Days ?? daysEmpty) + "]";
        }
    }

    /// <summary>
    /// Valid when Day lies in 1 to 7 and SetPoints is non-null with every entry valid; an empty
    /// array is allowed.
    /// </summary>
    public class Bliss2AutomaticScheduleDay : IEquatable<Bliss2AutomaticScheduleDay>
    {
        public int Day { get; set; }
        public Bliss2AutomaticScheduleSetPoint[] SetPoints { get; set; }

        public bool Equals(Bliss2AutomaticScheduleDay other)
        {
            if (other == null || this.Day != other.Day)
            {
                return false;
            }

            if (this.SetPoints == null)
            {
                return other.SetPoints == null;
            }

            if (other.SetPoints == null || other.SetPoints.Length != this.SetPoints.Length)
            {
                return false;
            }

            // Sorting by minutes since midnight makes the comparison independent of array order;
            // for example, 07:30 sorts as 450 and 22:00 as 1320. Lengths were checked equal above,
            // so indexing the other array stays in range.
            var setPoints = this.SetPoints.OrderBy(x => x.Hour * 60 + x.Minute).ToArray();
            var otherSetPoints = other.SetPoints.OrderBy(x => x.Hour * 60 + x.Minute).ToArray();
            for (var i = 0; i < setPoints.Length; i++)
            {
                if (!setPoints[i].Equals(otherSetPoints[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsValid(ILogger logger = null)
        {
            var isInvalid = false;

            if (this.Day < 1 || this.Day > 7)
            {
                logger?.LogError("Validation error on automatic schedule day (day must be between 1 and 7): {0}", ToString());
                isInvalid = true;
            }

            // A null array fails but an empty one passes; Any stops at the first invalid set
            // point, so only that one logs its own error.
            if (this.SetPoints == null || this.SetPoints.Any(x => !x.IsValid(logger)))
            {
                logger?.LogError("Validation error on automatic schedule day (invalid setpoints): {0}", ToString());
                isInvalid = true;
            }

            return !isInvalid;
        }

        public override string ToString()
        {
            // A null SetPoints prints as an empty list instead of failing.
            return string.Format("[Bliss2AutomaticScheduleDay: Day={0}, SetPoints={1}]", Day, string.Join(",", SetPoints ?? new Bliss2AutomaticScheduleSetPoint[0]));
        }
    }

    /// <summary>
    /// Pairs a temperature with a time of day given as Hour and Minute.
    /// </summary>
    public class Bliss2AutomaticScheduleSetPoint : IEquatable<Bliss2AutomaticScheduleSetPoint>
    {
        /// <summary>
        /// Newtonsoft.Json uses a public parameterless constructor when one exists and then sets
        /// the properties.
        /// </summary>
        public Bliss2AutomaticScheduleSetPoint()
        {
        }

        public Bliss2AutomaticScheduleSetPoint(Bliss2Temperature setPoint, int hour, int minute)
        {
            this.SetPoint = setPoint;
            this.Hour = hour;
            this.Minute = minute;
        }

        public Bliss2Temperature SetPoint { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }

        public bool IsValid(ILogger logger = null)
        {
            // ret is true when the time is outside 00:00 to 23:59 and is not exactly 24:00, or
            // when the temperature is negative. For example, 24:00 passes, 24:30 and 23:60 fail,
            // and 00:00 with temperature -1 fails.
            var ret =
                !((this.Hour >= 0 && this.Hour < 24 && this.Minute >= 0 && this.Minute < 60) ||
                (this.Hour == 24 && this.Minute == 0)) ||
                this.SetPoint.Temperature < 0;

            if(ret)
            {
                logger?.LogError("Validation error on automatic schedule set point: {0}", ToString());
            }

            return !ret;
        }

        public bool Equals(Bliss2AutomaticScheduleSetPoint other)
        {
            return other != null && this.SetPoint == other.SetPoint && this.Hour == other.Hour && this.Minute == other.Minute;
        }

        public override string ToString()
        {
            // D2 pads both parts to two digits, so hour 7 and minute 5 print as 07:05.
            return string.Format("[Bliss2AutomaticScheduleSetPoint: {0}:{1} -> {2} P:{3}]", this.Hour.ToString("D2"), this.Minute.ToString("D2"), this.SetPoint, SetPoint.Preset);
        }
    }
    #endregion

    #region Bliss2BlockParameters
    /// <summary>
    /// Valid while Min's temperature does not exceed Max's; equal bounds pass.
    /// </summary>
    public class Bliss2BlockParameters : IEquatable<Bliss2BlockParameters>
    {
        public Bliss2Temperature Min { get; set; }
        public Bliss2Temperature Max { get; set; }

        public bool IsValid(ILogger logger = null)
        {
            var isInvalid = false;

            if (Min.Temperature > Max.Temperature)
            {
                isInvalid = true;
            }

            if(isInvalid)
            {
                logger?.LogError("Validation error on block parameters: {0}", ToString());
            }

            return !isInvalid;
        }

        /// <summary>
        /// Both bounds are compared with Bliss2Temperature's own Equals.
        /// </summary>
        public bool Equals(Bliss2BlockParameters other)
        {
            if (other == null)
            {
                return false;
            }

            if (!this.Min.Equals(other.Min))
            {
                return false;
            }

            if (!this.Max.Equals(other.Max))
            {
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            return "[Block: Min=" + this.Min.ToString() + ", Max=" + this.Max.ToString() + "]";
        }
    }
    #endregion
}
