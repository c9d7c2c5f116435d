/*
 * Helpers over BlissSettings: JSON round-tripping with the shared DeviceSupport settings, lookups
 * into the automatic schedule by day, and the target temperature for a mode at a thermostat-local
 * time. Days run from 1 for Monday to 7 for Sunday. In AUTO mode the active point is the latest
 * one at or before the given time, and before today's first point yesterday's last one still
 * applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarlaVia
{
    public static class BlissSettingsExtensions
    {
        /// <summary>
        /// A null object gives null rather than the JSON text "null".
        /// </summary>
        public static string Serialize(this BlissSettings blissSettings)
        {
            if (blissSettings == null)
            {
                return null;
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(blissSettings, DeviceSupport.JsonSerializerSettings);
        }

        public static BlissSettings Deserialize(string json)
        {
            if (json == null)
            {
                return null;
            }

            return Newtonsoft.Json.JsonConvert.DeserializeObject<BlissSettings>(json, DeviceSupport.JsonSerializerSettings);
        }

        public static IReadOnlyList<int> GetAutomaticScheduleEnabledDays(this BlissSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (settings.AutomaticSchedule == null)
            {
                return Enumerable.Empty<int>().ToArray();
            }

            // Day numbers come back in stored order, including days whose SetPoints are null.
            return settings.AutomaticSchedule.Days.Select(x => x.Day).ToArray();
        }

        public static BlissAutomaticScheduleDay GetAutomaticScheduleDay(this BlissSettings settings, int dayIndex)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (settings.AutomaticSchedule == null)
            {
                return null;
            }

            // The index is zero-based, so 0 finds Day 1. The result is null when no day matches,
            // and SingleOrDefault throws if two entries share a number.
            return settings.AutomaticSchedule.Days.SingleOrDefault(x => x.Day == dayIndex + 1);
        }

        public static int GetSetPoint(this BlissSettings settings, string mode, DateTime thermostatNow)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            switch (mode)
            {
                case "AUTO":
                    return GetAutoSetPoint(settings, thermostatNow);
                case "MANUAL":
                    return settings.ManualSetPoint;
                case "MANUAL-SCHEDULE":
                    // This mode expects ManualSchedule to be set; a missing set point inside it
                    // gives 0.
                    return settings.ManualSchedule.SetPoint.GetValueOrDefault();
                case "AUTOAWAY":
                    return settings.AutoAwaySetPoint;
                case "OFF":
                    return settings.AntiFreezeTemperature;
                default:
                    throw new NotSupportedException("Unknown mode: " + mode);
            }
        }

        public static int GetAutoSetPoint(this BlissSettings settings, DateTime thermostatNow)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            var hour = thermostatNow.Hour;
            var minute = thermostatNow.Minute;
            // DayOfWeek has Sunday as 0, so it is moved to 7 to match the schedule's Monday-based
            // days 1 to 7.
            var dow = (int)thermostatNow.DayOfWeek;
            if (dow == 0)
            {
                dow = 7;
            }

            var previousDow = dow - 1;
            if (previousDow == 0)
            {
                previousDow = 7;
            }

            var today = settings.AutomaticSchedule?.Days?.SingleOrDefault(x => x.Day == dow);
            var yesterday = settings.AutomaticSchedule?.Days?.SingleOrDefault(x => x.Day == previousDow);            

            // Both today and yesterday must have set points; otherwise the result is 0.
            if (today?.SetPoints == null || yesterday?.SetPoints == null)
            {
                // Set to temperature 0 if schedule is not defined
                return 0;
            }

            // Yesterday's latest point by hour alone; among points in the same hour, the stable
            // sort keeps the first one stored.
            var setPoint = yesterday.SetPoints.OrderByDescending(x => x.Hour).FirstOrDefault();
            
            // Today's points are walked in hour order, and the first whose hour is at or after the
            // current hour decides. With today at 06:30 to 200 and 22:00 to 160, and yesterday
            // ending at 22:00 to 160, 06:15 gives 160, 06:45 gives 200, and 12:00 gives 200
            // because the 22:00 point is still ahead.
            foreach (var s in today.SetPoints.OrderBy(x => x.Hour))
            {
                if (s.Hour >= hour)
                {
                    // setPoint is null here only when yesterday's array is empty and this is
                    // today's first point, which then applies even before its time.
                    if (setPoint == null)
                    {
                        return s.SetPoint;
                    }
                    
                    if (minute < s.Minute || hour < s.Hour)
                    {
                        return setPoint.SetPoint;
                    }

                    return s.SetPoint;
                }

                setPoint = s;
            }

            // Reached only with null when both days' arrays are empty.
            if (setPoint == null)
            {
                // Set to temperature 0 if schedule is not defined
                return 0;
            }

            return setPoint.SetPoint;
        }
    }
}
