using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    /// <summary>
    /// Describes the data inside a 126x-tagged device
    /// </summary>
    public class Device126xData : DeviceNfcData
    {
        /// <summary>
        /// Limit on clock plus pulse events together.
        /// </summary>
        public const int MAX_STEPS = 50;
        /// <summary>
        /// All the clock events
        /// </summary>
        public ClockEvent[] ClockEvents { get; set; }

        /// <summary>
        /// All the pulse events
        /// </summary>
        public PulseEvent[] PulseEvents { get; set; }

        /// <summary>
        /// Holiday program
        /// </summary>
        public HolidayProgram Holiday { get; set; }



        public override bool IsValid(ILogger logger = null)
        {
            if (!base.IsValid()) return false;
            // A null array counts as zero steps toward the limit.
            if (((ClockEvents?.Length ?? 0) + (PulseEvents?.Length ?? 0)) > MAX_STEPS)
            {
                return false;
            }
            return true;
        }

    }

}
