/*
 * Defines decimal-based daily and monthly history records. Each record holds scalar totals for its
 * period and parallel arrays that break those totals down by hour or by day, where a null entry
 * marks a slot with no value.
 */
using System;
using Newtonsoft.Json;

namespace Bliss2
{
    public class SyncDailyHistoryV2
    {
        // Measures
        public string AppDeviceHandle { get; set; }
        public DateTime Day { get; set; }
        public decimal TotalMinutes { get; set; }
        public decimal HeatingMinutes { get; set; }
        public decimal RelayOnMinutes { get; set; }
        public decimal? Humidity { get; set; }
        public decimal Temperature { get; set; }
        public decimal SetPoint { get; set; }

        /// <summary>
        /// These six arrays are parallel and indexed by hour of the day. Empty allocates 24 null
        /// slots in each one.
        /// </summary>
        public decimal?[] HourlyTotalMinutes { get; set; }
        public decimal?[] HourlyHeatingMinutes { get; set; }
        public decimal?[] HourlyRelayOnMinutes { get; set; }
        public decimal?[] HourlyHumidity { get; set; }
        public decimal?[] HourlyTemperature { get; set; }
        public decimal?[] HourlySetPoint { get; set; }

        /// <summary>
        /// True when RelayOnMinutes, Temperature and SetPoint are all zero. TotalMinutes,
        /// HeatingMinutes and Humidity are not checked. For example, a record from Empty keeps all
        /// three at their default of 0, so it counts as empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return RelayOnMinutes == decimal.Zero &&  // not making heat right now
                    Temperature == decimal.Zero &&  // no reported temp
                    SetPoint == decimal.Zero; // no set point
            }
        }

        /// <summary>
        /// Builds a placeholder day for the given device and date. All six hourly arrays get 24
        /// null entries and every decimal total stays 0, so the result reports IsEmpty as true.
        /// </summary>
        public static SyncDailyHistoryV2 Empty(string appDeviceHandle, DateTime day)
        {
            var res = new SyncDailyHistoryV2
            {
                AppDeviceHandle = appDeviceHandle,
                Day = day,
                HourlyTotalMinutes = new decimal?[24],
                HourlyHeatingMinutes = new decimal?[24],
                HourlyRelayOnMinutes = new decimal?[24],
                HourlyHumidity = new decimal?[24],
                HourlyTemperature = new decimal?[24],
                HourlySetPoint = new decimal?[24]
            };
            return res;
        }
    }

    /// <summary>
    /// Monthly counterpart of the daily record, keyed by Year and Month instead of a date.
    /// </summary>
    public class SyncMonthlyHistoryV2
    {
        // Measures
        public string AppDeviceHandle { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public decimal TotalMinutes { get; set; }
        public decimal HeatingMinutes { get; set; }
        public decimal RelayOnMinutes { get; set; }
        public decimal? Humidity { get; set; }
        public decimal Temperature { get; set; }
        public decimal SetPoint { get; set; }

        /// <summary>
        /// These arrays are indexed by day of the month. Nothing in this class creates them or sets
        /// their length.
        /// </summary>
        public decimal?[] DailyTotalMinutes { get; set; }
        public decimal?[] DailyHeatingMinutes { get; set; }
        public decimal?[] DailyRelayOnMinutes { get; set; }
        public decimal?[] DailyHumidity { get; set; }
        public decimal?[] DailyTemperature { get; set; }
        public decimal?[] DailySetPoint { get; set; }

    }


}
