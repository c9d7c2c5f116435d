/*
 * Period events pair one 12B2 event's parameter block with a period tail written right after it.
 * Weekly events add a model byte and a weekday bit mask. Yearly events add a model byte, start and
 * end day and month, and five zero bytes. Serialize writes the event's parameters first, then lets
 * each subclass write its tail at offset plus Device12B2EventParams.Size, and each FromBuffer
 * reads the same layout back. Validity needs both the event's own check and the period check;
 * weekly and yearly events reject a nonzero model paired with a nonzero event type.
 */
namespace GarlaVia
{
    using System;
    using System.Linq;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;

    public abstract class Device12B2PeriodEventBase : IDevice12B2PeriodEvent
    {
        [JsonConverter(typeof(IDevice12B2EventJsonSerializer))]
        public IDevice12B2Event Event { get; set; }

        /// <summary>
        /// The buffer must have room for Device12B2EventParams.Size bytes plus the subclass tail
        /// from offset, and Event must be set because it is dereferenced here.
        /// </summary>
        public void Serialize(byte[] buffer, int offset)
        {
            Event.GetParams().Serialize(buffer, offset);
            SerializePeriod(buffer, offset + Device12B2EventParams.Size);
        }

        protected abstract void SerializePeriod(byte[] buffer, int offset);

        public virtual bool IsValid(ILogger logger = null)
        {
            // && short-circuits, so the period check and its warning run only when the event
            // itself is valid.
            return Event.IsValid(logger) && IsPeriodValid(Event, logger);
        }

        protected abstract bool IsPeriodValid(IDevice12B2Event ev, ILogger logger = null);
    }

    public class Device12B2WeeklyEvent : Device12B2PeriodEventBase
    {
        /// <summary>
        /// Each weekday owns one bit, from Monday 0x01 up to Sunday 0x40; bit 0x80 maps to no day.
        /// </summary>
        private static readonly Tuple<WeekDay, byte>[] weekdays =
        {
            new Tuple<WeekDay, byte>(WeekDay.Monday, 0x01),
            new Tuple<WeekDay, byte>(WeekDay.Tuesday, 0x02),
            new Tuple<WeekDay, byte>(WeekDay.Wednesday, 0x04),
            new Tuple<WeekDay, byte>(WeekDay.Thursday, 0x08),
            new Tuple<WeekDay, byte>(WeekDay.Friday, 0x10),
            new Tuple<WeekDay, byte>(WeekDay.Saturday, 0x20),
            new Tuple<WeekDay, byte>(WeekDay.Sunday, 0x40),
        };

        [JsonIgnore]
        public static int Size { get { return Device12B2EventParams.Size + 2; } }
        public System.Collections.Generic.IEnumerable<WeekDay> WeekDays { get; set; }

        public Device12B2ModelType Model { get; set; }

        /// <summary>
        /// Tail layout: the first byte after the parameters is the model, the second is the weekday
        /// mask.
        /// </summary>
        public static Device12B2WeeklyEvent FromBuffer(byte[] config, int offset)
        {
            return new Device12B2WeeklyEvent
            {
                Event = Device12B2EventParams.FromBuffer(config, offset).ToDevice12B2Event(),
                Model = (Device12B2ModelType)config[offset + Device12B2EventParams.Size],
                WeekDays = DeserializeWeekDays(config[offset + Device12B2EventParams.Size + 1])
            };
        }

        protected override void SerializePeriod(byte[] buffer, int offset)
        {
            // The model byte at offset, then the flags byte at offset + 1.
            buffer[offset] = (byte)Model;
            buffer[offset + 1] = SerializeWeekDays(WeekDays);
        }

        protected override bool IsPeriodValid(IDevice12B2Event ev, ILogger logger = null)
        {
            // A nonzero model is accepted only with event type 0; with model 0, any event type
            // passes.
            if (Model != 0 && ev.EventType != 0)
            {
                logger?.LogWarning("12B2 invalid weekly event: got model {Model} with event type {EventType}", Model, ev.EventType);
                return false;
            }

            return true;
        }

        private static byte SerializeWeekDays(System.Collections.Generic.IEnumerable<WeekDay> days)
        {
            byte val = 0;
            foreach (var day in days)
            {
                // Single throws if a day is missing from the table; a repeated day ORs the same
                // bit again and leaves the mask unchanged.
                val |= weekdays.Single((x) => x.Item1 == day).Item2;
            }
            return val;
        }

        private static WeekDay[] DeserializeWeekDays(byte flags)
        {
            // FindAll keeps table order, so the result always runs Monday first: 0x41 decodes to
            // Monday, Sunday, and 0x80 alone decodes to an empty array.
            return Array.ConvertAll(Array.FindAll(weekdays, (x) => (x.Item2 & flags) != 0), (x) => x.Item1);
        }
    }

    public class Device12B2YearlyEvent : Device12B2PeriodEventBase
    {
        [JsonIgnore]
        public static int Size { get { return Device12B2EventParams.Size + 10; } }
        [JsonConverter(typeof(IsoDateConverter))]
        public DateTime StartDate { get; set; }
        [JsonConverter(typeof(IsoDateConverter))]
        public DateTime EndDate { get; set; }

        public Device12B2ModelType Model { get; set; }

        /// <summary>
        /// Only day and month are stored, so the year is 1970, or the leap year 1972 when a date is
        /// February 29 so the constructor accepts it; a zero or out-of-range day or month byte
        /// makes the DateTime constructor throw.
        /// </summary>
        public static Device12B2YearlyEvent FromBuffer(byte[] config, int offset)
        {
            return new Device12B2YearlyEvent
            {
                Event = Device12B2EventParams.FromBuffer(config, offset).ToDevice12B2Event(),
                Model = (Device12B2ModelType)config[offset + Device12B2EventParams.Size],
                StartDate = new DateTime(
                    config[offset + Device12B2EventParams.Size + 2] == 2 && config[offset + Device12B2EventParams.Size + 1] == 29 ? 1972 : 1970,
                    config[offset + Device12B2EventParams.Size + 2], config[offset + Device12B2EventParams.Size + 1]),
                EndDate = new DateTime(
                    config[offset + Device12B2EventParams.Size + 4] == 2 && config[offset + Device12B2EventParams.Size + 3] == 29 ? 1972 : 1970,
                    config[offset + Device12B2EventParams.Size + 4], config[offset + Device12B2EventParams.Size + 3]),
            };
        }

        protected override void SerializePeriod(byte[] buffer, int offset)
        {
            buffer[offset] = (byte)Model;
            buffer[offset + 1] = (byte)StartDate.Day;
            buffer[offset + 2] = (byte)StartDate.Month;
            buffer[offset + 3] = (byte)EndDate.Day;
            buffer[offset + 4] = (byte)EndDate.Month;
            // Bytes 5 to 9 are cleared so that every one of the Size bytes is written and no
            // earlier buffer content stays there.
            buffer[offset + 5] = 0;
            buffer[offset + 6] = 0;
            buffer[offset + 7] = 0;
            buffer[offset + 8] = 0;
            buffer[offset + 9] = 0;
        }

        protected override bool IsPeriodValid(IDevice12B2Event ev, ILogger logger = null)
        {
            // Same rule as the weekly event: a nonzero model is allowed only with event type 0.
            if (Model != 0 && ev.EventType != 0)
            {
                logger?.LogWarning("12B2 invalid yearly event: got model {Model} with event type {EventType}", Model, ev.EventType);
                return false;
            }

            return true;
        }
    }
}
