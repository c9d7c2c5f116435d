using System;
using System.Linq;
using NodaTime;

namespace GarlaVia
{
    /// <summary>
    /// This is heavily based off the existing code for noda time and aims
    /// to only provide minimal support for backwards compatibility for
    /// library components attempting to use noda time.
    /// </summary>
    public static class TzSupport
    {
        /// <summary>
        /// Retrieves the current time in the specified tz.
        /// </summary>
        /// <param name="tz">the tz to fetched time for e.g. America/Los_Angeles..</param>
        public static DateTime GetTzNow(string tz)
        {
            // Wall-clock time in the zone, returned with Kind Unspecified.
            TimeZoneInfo timeZoneInfo = GetTimeZoneInfo(tz);
            DateTime now = DateTime.UtcNow;
            return TimeZoneInfo.ConvertTimeFromUtc(now, timeZoneInfo);
        }

        public static DateTime GetTzDateTime(DateTime dateTimeUtc, string tz)
        {
            // Only UTC input is accepted, so a local or unspecified value is never silently read
            // as UTC.
            if (dateTimeUtc.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException($"Expected UTC DateTime (received {dateTimeUtc.Kind})", nameof(dateTimeUtc));
            }

            TimeZoneInfo timeZoneInfo = GetTimeZoneInfo(tz);
            return TimeZoneInfo.ConvertTimeFromUtc(dateTimeUtc, timeZoneInfo);
        }

        public static DateTime GetUtcDateTime(DateTime dateTime, string tz)
        {
            // A UTC value comes back unchanged, and tz is then neither looked up nor checked.
            if (dateTime.Kind == DateTimeKind.Utc)
            {
                return dateTime;
            }

            // takes care of mixing local time with utc.
            if (dateTime.Kind == DateTimeKind.Local)
            {
                // The ticks are kept and only the Kind changes. The wall-clock value is then read
                // as a time in tz, not in the machine's local zone.
                dateTime = new DateTime(dateTime.Ticks, DateTimeKind.Unspecified);
            }

            TimeZoneInfo timeZoneInfo = GetTimeZoneInfo(tz);
            return TimeZoneInfo.ConvertTimeToUtc(dateTime, timeZoneInfo);
        }

        /// <summary>
        /// Removes any sense of timezone from the a DateTime string, so long as
        /// the date time starts with a format compatible with ISO8601 DateTimeFull: yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        /// <returns>a date time object representing the same values but explicitly set as Kind.Unspecified.</returns>
        public static DateTime ExtractUnspecifiedDateTime(string dateTime)
        {
            if (dateTime == null)
            {
                throw new ArgumentNullException(nameof(dateTime));
            }

            // Only the first 19 characters are parsed, so an offset, a "Z" or fractional seconds
            // after "yyyy-MM-ddTHH:mm:ss" are dropped. A shorter string throws. Parsing uses the
            // current culture.
            DateTime dt = DateTime.Parse(dateTime.Substring(0, 19));

            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Converts a .NET TimeZoneInfo into POSIX TZ format by applying
        /// similar logic to NodaTime's NodaTime.Time.Zones.PosixTimeZone.Parse.
        /// </summary>
        public static string ConvertToPosixFormat(string tz, DateTime? date = null)
        {
            return ConvertToPosixFormat(GetTimeZoneInfo(tz), date);
        }

        /// <summary>
        /// Converts a .NET TimeZoneInfo into POSIX TZ format by applying
        /// similar logic to NodaTime's NodaTime.Time.Zones.PosixTimeZone.Parse.
        /// </summary>
        public static string ConvertToPosixFormat(TimeZoneInfo tz, DateTime? date = null)
        {
            // With no date given, the rule is chosen for the machine's local now.
            date = date ?? DateTime.Now;

            // compute POSIX tz
            TimeZoneInfo.AdjustmentRule activeAdjustmentRule = tz
                .GetAdjustmentRules()
                .OrderBy(x => x.DateStart)
                .FirstOrDefault(x =>
                {
                    if (x.DaylightDelta.TotalSeconds > 0) // negative delta not currently supported
                    {
                        if (x.DateStart <= date && x.DateEnd >= date)
                        {
                            return true;
                        }

                        // the end date of an adjustment rule is often an end of year artifact,
                        // but the start of an adjustment rule can be
                        // be used to derive potential worse case start daylight start times.
                        if (x.DateStart >= date)
                        {
                            return true;
                        }
                    }

                    return false;
                });

            // Abbreviations come from the tzdb data (NodaTime), not from the platform: over the
            // year from date, the interval without savings names standard time, the one with
            // savings daylight time.
            Instant from = Instant.FromDateTimeUtc(DateTime.SpecifyKind(date.Value, DateTimeKind.Utc));
            var intervals = DateTimeZoneProviders.Tzdb[tz.Id].GetZoneIntervals(from, from + Duration.FromDays(366)).ToList();
            string standardName = intervals.FirstOrDefault(x => x.Savings == Offset.Zero)?.Name;
            string daylightName = intervals.FirstOrDefault(x => x.Savings != Offset.Zero)?.Name;

            // A zone with no qualifying rule gets only the standard part, e.g. base offset +09:00
            // gives the abbreviation followed by "-9".
            if (activeAdjustmentRule == null)
            {
                return standardName + ComputePosixOffset(tz.BaseUtcOffset.Negate());
            }

            // e.g. US/Eastern
            string start = ComputePosixTransitionDate(activeAdjustmentRule.DaylightTransitionStart);
            string end = ComputePosixTransitionDate(activeAdjustmentRule.DaylightTransitionEnd);

            // Example: base -05:00 with a 1h delta gives standard "5" and daylight "4", written
            // out explicitly even when it is the default.
            TimeSpan standardOffset = tz.BaseUtcOffset.Negate(); // POSIX is backward from UTC
            TimeSpan daylightOffset = tz.BaseUtcOffset.Add(activeAdjustmentRule.DaylightDelta).Negate(); // POSIX is backward from UTC

            // 1. Standard time zone name and offset.
            // 2. Daylight time zone name and offset.
            // 3. Start date, start time, and end time.
            // 4. End date and time.
            return standardName + ComputePosixOffset(standardOffset) +
                    daylightName + ComputePosixOffset(daylightOffset) +
                    "," + start +
                    "," + end;
        }

        /// <summary>
        /// Only the hour and minute components are written, so seconds are dropped. The sign
        /// travels on the hour, e.g. -05:30 gives "-5:30".
        /// </summary>
        private static string ComputePosixOffset(TimeSpan offset)
        {
            // e.g. PST8PDT, FYI - the POSIX offset is backwards.
            string formatted = offset.Hours.ToString();

            // drop the minute zero'ing when they are zero.
            if (offset.Minutes != 0)
            {
                formatted += ":" + Math.Abs(offset.Minutes).ToString();
            }

            return formatted;
        }

        /// <summary>
        /// Output has the form Mmonth.week.weekday/time. Weekday uses .NET numbering with Sunday as
        /// 0, and week 5 means the last occurrence, the same as POSIX.
        /// </summary>
        private static string ComputePosixTransitionDate(TimeZoneInfo.TransitionTime transitionTime)
        {
            // this is how the current version of tzdb usually expresses this.
            if (!transitionTime.IsFixedDateRule)
            {
                return string.Format(
                    "M{0}.{1}.{2}/{3}",
                    transitionTime.Month,
                    transitionTime.Week,
                    (int)transitionTime.DayOfWeek,
                    transitionTime.TimeOfDay.ToString("HH:mm:ss"));
            }

            // A fixed-date rule is turned into a weekday rule using the current year. The weekday
            // and week can therefore differ depending on the year this runs.
            DateTime startDateTime = DateTime.Now; // An arbitrary year setting a baseline to calculate week numbers supporting fixed dates

            // this is used to help derive the week number needed to create a string similar to M4.5.0, etc...
            DateTime date = new DateTime(startDateTime.Year, transitionTime.Month, transitionTime.Day);
            return string.Format(
                "M{0}.{1}.{2}/{3}",
                transitionTime.Month,
                ComputePosixWeekNumber(date),
                (int)date.DayOfWeek,
                transitionTime.TimeOfDay.ToString("HH:mm:ss"));
        }

        /// <summary>
        /// tzdb defines the week number as the Nth occurrence of that day in that particular month,
        /// where 5 indicates the last occurrence of that day in the month (which is quite common).
        /// </summary>
        private static int ComputePosixWeekNumber(DateTime date)
        {
            // Same day a week after we're out of the same month, it's the fifth instance
            if (date.AddDays(7).Month != date.Month)
            {
                return 5;
            }

            DateTime firstDayOfTheMonth = new DateTime(date.Year, date.Month, 1);
            return ((date - firstDayOfTheMonth).Days / 7) + 1;
        }

        /// <summary>
        /// Ids are resolved against the host's time-zone database, so the accepted ids depend on
        /// the platform.
        /// </summary>
        private static TimeZoneInfo GetTimeZoneInfo(string tz)
        {
            if (tz == null)
            {
                throw new ArgumentNullException(nameof(tz));
            }

            TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(tz);
            if (timeZoneInfo == null)
            {
                throw new NotSupportedException("Unknown time zone: " + tz);
            }

            return timeZoneInfo;
        }
    }
}
