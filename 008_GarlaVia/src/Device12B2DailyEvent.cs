namespace GarlaVia
{
    using System;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;

    // Example sizes 
    // Struct size: 10 + 2
    // real size 12 = 2 struct + 10
    //
    // F4 21 00 00 03 01 FC 65 17 0B 03 FF 
    //  ^^^^^ ^^^^^ ^^ ~~~~~~~~~~ ^^ ^^ ^^
    //  HEADER      | struct     | DA MA ~

    public class Device12B2DailyEvent : Device12B2PeriodEventBase
    {
        [JsonIgnore]
        public static int Size { get { return Device12B2EventParams.Size + 2; } }
        [JsonConverter(typeof(IsoDateConverter))]
        public DateTime Date { get; set; }

        /// <summary>
        /// The year is fixed at 1970 (1972 for February 29) since only day and month are stored; a zero or out-of-range
        /// byte makes the DateTime constructor throw.
        /// </summary>
        public static Device12B2DailyEvent FromBuffer(byte[] config, int offset)
        {
            return new Device12B2DailyEvent
            {
                Event = Device12B2EventParams.FromBuffer(config, offset).ToDevice12B2Event(),
                Date = new DateTime(
                    config[offset + Device12B2EventParams.Size + 1] == 2 && config[offset + Device12B2EventParams.Size] == 29 ? 1972 : 1970,
                    config[offset + Device12B2EventParams.Size + 1], config[offset + Device12B2EventParams.Size])
            };
        }

        protected override void SerializePeriod(byte[] buffer, int offset)
        {
            buffer[offset] = (byte)Date.Day;
            buffer[offset + 1] = (byte)Date.Month;
        }

        protected override bool IsPeriodValid(IDevice12B2Event ev, ILogger logger = null)
        {
            return true;
        }
    }
}
