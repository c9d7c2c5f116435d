/*
 * Holds one weekday's automatic schedule as a day number and an array of set points, with value
 * equality and a validity check. Equals compares Day, then the set points pairwise in order, so
 * the same points in another order compare unequal. IsValid accepts one to 24 points, each valid
 * by its own rules.
 */
using System.Linq;

namespace GarlaVia
{
    public class BlissAutomaticScheduleDay : System.IEquatable<BlissAutomaticScheduleDay>
    {
        public int Day { get; set; }
        public BlissAutomaticScheduleSetPoint[] SetPoints { get; set; }

        public bool Equals(BlissAutomaticScheduleDay other)
        {
            if (other == null || this.Day != other.Day)
            {
                return false;
            }

            // Two null arrays are equal, but a null array never equals an empty one.
            if (this.SetPoints == null)
            {
                return other.SetPoints == null;
            }

            if (other.SetPoints == null || other.SetPoints.Length != this.SetPoints.Length)
            {
                return false;
            }

            for (int i = 0; i < this.SetPoints.Length; i++)
            {
                if (!this.SetPoints[i].Equals(other.SetPoints[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsValid()
        {
            if (this.SetPoints == null || this.SetPoints.Length == 0 || this.SetPoints.Length > 24)
            {
                return false;
            }

            return this.SetPoints.All(x => x.IsValid());
        }
    }
}
