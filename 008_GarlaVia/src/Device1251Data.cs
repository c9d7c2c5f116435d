using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    /// <summary>
    /// Describes the data inside a 1251-tagged device
    /// </summary>
    public class Device1251Data : DeviceNfcData
    {
        /// <summary>
        /// The programming type : daily or weekly
        /// </summary>
        public ChronoProgramType ProgramType { get; set; }

        /// <summary>
        /// The programm used every day
        /// </summary>
        public ChronoProgram DailyProgram { get; set; }

        /// <summary>
        /// The programm used every week
        /// </summary>
        public ChronoProgram[] WeeklyProgram { get; set; }

        /// <summary>
        /// Only Daily and Weekly are valid. Base validation is run without the logger.
        /// </summary>
        public override bool IsValid(ILogger logger = null)
        {
            if (!base.IsValid()) return false;
            switch (ProgramType)
            {
                case ChronoProgramType.Daily:
                    return DailyProgram != null && CheckIntervals(new[] { DailyProgram });
                case ChronoProgramType.Weekly:
                    return WeeklyProgram != null && CheckIntervals(WeeklyProgram);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keeps the other base flags and sets or clears only ProgWeekly.
        /// </summary>
        public override NfcCommonFlags ComputeNfcFlags()
        {
            var flags = base.ComputeNfcFlags();

            // weekly programming
            if (ProgramType == ChronoProgramType.Weekly)
                flags |= NfcCommonFlags.ProgWeekly;
            else
                flags &= ~NfcCommonFlags.ProgWeekly;

            return flags;
        }

        /// <summary>
        /// A missing ProgWeekly bit always means Daily.
        /// </summary>
        public override void FromNfcFlags(NfcCommonFlags flags)
        {
            base.FromNfcFlags(flags);

            // weekly programming
            if ((flags & NfcCommonFlags.ProgWeekly) != 0)
                ProgramType = ChronoProgramType.Weekly;
            else
                ProgramType = ChronoProgramType.Daily;
        }

        /// <summary>
        /// Rejects duplicate days; a null Day is kept apart from Sunday, so the two do not collide. A
        /// null program throws and is caught, giving false. Interval contents are not checked.
        /// </summary>
        private bool CheckIntervals(ChronoProgram[] programs)
        {
            var count = new List<DayOfWeek?>();
            try
            {
                foreach (var prog in programs)
                {
                    count.Add(prog.Day);
                }
            }
            catch (Exception)
            {
                // no need to log this exception
                return false;
            }

            if (count.Count() != count.Distinct().Count())
                return false;
            
            return true;
       }

    }

    /// <summary>
    /// One program per day, or with a null Day, the one every-day program.
    /// </summary>
    public class ChronoProgram
    {
        /// <summary>
        /// The day the program is for.
        /// If a daily program, day must be null.
        /// If a weekly program, it must be null only for the daily information
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DayOfWeek? Day { get; set; }

        /// <summary>
        /// Define the information intervals of the program
        /// </summary>
        public TimeInterval[] Intervals { get; set; }
    }

    public class TimeInterval
    {
        [JsonConverter(typeof(TimespanConverter))]
        public TimeSpan From { get; set; }

        [JsonConverter(typeof(TimespanConverter))]
        public TimeSpan To { get; set; }
    }
}
