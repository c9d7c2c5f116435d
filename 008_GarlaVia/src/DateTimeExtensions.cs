using System;

namespace GarlaVia
{
    public static class DateTimeExtensions
    {
        public enum Precision
        {
            Minutes,
        }

        /// <summary>
        /// Reads a local time of the IANA zone tz as UTC; a UTC value comes back unchanged.
        /// </summary>
        public static DateTime GetUtcDateTime(this DateTime dateTime, string tz)
        {
            return TzSupport.GetUtcDateTime(dateTime, tz);
        }

        /// <summary>
        /// Compares the two values cut to the given precision, so 10:00:05 and 10:00:50 are equal to
        /// the minute. The Kind is not compared.
        /// </summary>
        public static bool Equals(this DateTime dateTime, DateTime other, Precision precision)
        {
            switch (precision)
            {
                case Precision.Minutes:
                    return dateTime.Ticks / TimeSpan.TicksPerMinute == other.Ticks / TimeSpan.TicksPerMinute;
                default:
                    throw new NotSupportedException("Unknown precision: " + precision);
            }
        }
    }
}
