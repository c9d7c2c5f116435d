/*
 * A single schedule entry: from Hour:Minute onward the target is SetPoint. Equality compares all
 * three fields. IsValid accepts hours 0 to 23, minutes 0 to 59 and any non-negative set point.
 * ToString pads the time to two digits, so hour 7, minute 5 and set point 210 print as "07:05 ->
 * 210".
 */
namespace GarlaVia
{
    public class BlissAutomaticScheduleSetPoint : System.IEquatable<BlissAutomaticScheduleSetPoint>
    {
        public BlissAutomaticScheduleSetPoint()
        {
        }

        public BlissAutomaticScheduleSetPoint(int setPoint, int hour, int minute)
        {
            this.SetPoint = setPoint;
            this.Hour = hour;
            this.Minute = minute;
        }

        public int SetPoint { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }

        public bool Equals(BlissAutomaticScheduleSetPoint other)
        {
            return other != null && this.SetPoint == other.SetPoint && this.Hour == other.Hour && this.Minute == other.Minute;
        }

        public bool IsValid()
        {
            return this.Hour >= 0 && this.Hour < 24 && this.Minute >= 0 && this.Minute < 60 && this.SetPoint >= 0;
        }

        public override string ToString()
        {
            return string.Format("{0}:{1} -> {2}", this.Hour.ToString("D2"), this.Minute.ToString("D2"), this.SetPoint);
        }

    }
}
