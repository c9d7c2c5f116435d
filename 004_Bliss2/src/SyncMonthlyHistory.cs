/*
 * Transfer shape for one device's history over one month. It mirrors the daily sync record, except
 * that per-day detail travels as the single Days string and there is no Hours field.
 */
namespace Bliss2
{
    public class SyncMonthlyHistory
    {
        public string AppDeviceHandle { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        /// <summary>
        /// Days holds the month's per-day detail as one string rather than as an array.
        /// </summary>
        public string Days { get; set; }
        public string PrevailingMode { get; set; }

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
