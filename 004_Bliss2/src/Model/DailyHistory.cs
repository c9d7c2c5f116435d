using Gluon.Model;
using System.CodeDom.Compiler;
using System.Linq.Expressions;

namespace Bliss2.Model
{
    /// <summary>
    /// The history of a device for a day
    /// </summary>
    [GeneratedCode("Gluon", "2.0")]
    public class DailyHistory
    {
        /// <summary>
        /// Unique Id of Device (handle)
        /// </summary>
        public string AppDeviceHandle { get; set; }

        public int Year { get; set; }

        public int Month { get; set; }

        public int Day { get; set; }

        public string Hours { get; set; }

        /// <summary>
        /// Value of the mode that prevailed that day: heating, cooling, off
        /// </summary>
        public string PrevailingMode { get; set; }

        public int? ReadingsOn { get; set; }

        /// <summary>
        /// in minutes
        /// </summary>
        public int? HeatingOn { get; set; }

        /// <summary>
        /// in minutes
        /// </summary>
        public int? CoolingOn { get; set; }

        public int? ReadingsOff { get; set; }

        public int? HeatingOff { get; set; }

        public int? CoolingOff { get; set; }

        public int? Temperature { get; set; }

        public int? SetPoint { get; set; }

        public int? BatteryLevel { get; set; }

        public bool IsDeleted { get; set; }

        public long SyncVersion { get; set; }
        
    }
}
