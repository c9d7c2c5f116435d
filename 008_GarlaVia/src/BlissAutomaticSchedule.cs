namespace GarlaVia
{
    /// <summary>
    /// The weekly schedule, one entry per programmed day.
    /// </summary>
    public class BlissAutomaticSchedule
    {
        public BlissAutomaticScheduleDay[] Days { get; set; }
    }
}
