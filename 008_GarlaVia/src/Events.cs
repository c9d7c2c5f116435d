/*
 * Plain settable records describe scheduled events, each with optional WeekDays and a nullable
 * Channel. The astro variants carry an Offset instead of a clock time. Clock, pulse and PWM events
 * hold a Time and read and write it through TimespanConverter under Newtonsoft.Json. Pulse events
 * add a Duration, and PWM and astro PWM events add a Pwm value.
 */
using System;

namespace GarlaVia
{
    public class AstroEvent
    {
        public EventType Type { get; set; }
        public int Offset { get; set; }
        public WeekDay[] WeekDays { get; set; }
        public Channel? Channel { get; set; }
    }

    public class ClockEvent
    {
        public EventType Type { get; set; }
        /// <summary>
        /// Time goes through TimespanConverter rather than Newtonsoft.Json's default TimeSpan
        /// format.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(TimespanConverter))]
        public TimeSpan Time { get; set; }
        public WeekDay[] WeekDays { get; set; }
        public Channel? Channel { get; set; }
    }

    public class PulseEvent
    {
        public int Duration { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(TimespanConverter))]
        public TimeSpan Time { get; set; }
        public WeekDay[] WeekDays { get; set; }
        public Channel? Channel { get; set; }
    }

    public class PwmEvent
    {
        public int Pwm { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(TimespanConverter))]
        public TimeSpan Time { get; set; }
        public WeekDay[] WeekDays { get; set; }
        public Channel? Channel { get; set; }
    }

    public class AstroPwmEvent
    {
        public EventType Type { get; set; }
        public int Offset { get; set; }
        public int Pwm { get; set; }
        public WeekDay[] WeekDays { get; set; }
        public Channel? Channel { get; set; }
    }

}
