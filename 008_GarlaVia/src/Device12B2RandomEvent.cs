/*
 * A random-type 12B2 event bounded by a start and stop time of day. GetParams takes the base
 * parameter block and sets function code 11 plus the hour and minute of each bound, so seconds and
 * whole days are dropped. It is valid whenever Start is not later than Stop.
 */
namespace GarlaVia
{
    using System;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;

    public class Device12B2RandomEvent : Device12B2EventBase
    {
        public override Device12B2EventType EventType
        {
            get
            {
                return Device12B2EventType.Random;
            }
        }

        [JsonConverter(typeof(TimespanConverter))]
        public TimeSpan Start { get; set; }
        [JsonConverter(typeof(TimespanConverter))]
        public TimeSpan Stop { get; set; }

        public override Device12B2EventParams GetParams()
        {
            var ret = base.GetParams();
            ret.Function = 11;
            ret.HourStart = (byte)Start.Hours;
            ret.MinuteStart = (byte)Start.Minutes;

            ret.HourStop = (byte)Stop.Hours;
            ret.MinuteStop = (byte)Stop.Minutes;

            return ret;
        }

        /// <summary>
        /// Replaces the base check entirely; equal start and stop pass.
        /// </summary>
        public override bool IsValid(ILogger logger = null)
        {
            if (Start > Stop)
            {
                logger?.LogWarning("12B2 invalid cyclic event: start ({Start}) > stop ({Stop})", Start, Stop);
                return false;
            }

            return true;
        }
    }
}
