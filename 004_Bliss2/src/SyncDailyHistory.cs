/*
 * Transfer shape for one device's history over one day. It carries the same fields as the
 * DailyHistory model, including SyncVersion and IsDeleted, so rows can be versioned and
 * tombstoned.
 */
namespace Bliss2
{
    public class SyncDailyHistory
    {
        public string AppDeviceHandle { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
        public string Hours { get; set; }
        public string PrevailingMode { get; set; }

        /// <summary>
        /// The readings and counters are nullable so that a missing value stays distinct from a
        /// real zero.
        /// </summary>
        public int? Temperature { get; set; }
        public int? SetPoint { get; set; }
        public int? BatteryLevel { get; set; }

        public int? ReadingsOn { get; set; }
        public int? ReadingsOff { get; set; }
        public int? HeatingOn { get; set; }
        public int? HeatingOff { get; set; }
        public int? CoolingOn { get; set; }
        public int? CoolingOff { get; set; }

        public long SyncVersion { get; set; }
        public bool IsDeleted { get; set; }
    }
}
