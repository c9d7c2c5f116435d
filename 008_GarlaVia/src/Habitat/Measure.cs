/*
 * Records a test run as JSON data: a measure with an id, start and end times in UTC ticks, a
 * description and a plant handle, plus a list of captured radio events with signal strength,
 * addresses and flags.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarlaVia.Habitat
{
    public class Measure
    {
        [JsonProperty("testId")]
        public Guid TestId { get; set; }

        [JsonProperty("events")]
        public List<MeasureEvent> Events { get; set; }

        [JsonProperty("start")]
        public long Start { get; set; }

        [JsonProperty("end")]
        public long End { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("plantHandle")]
        public string PlantHandle { get; set; }

        /// <summary>
        /// Leaves Events null and TestId empty; Newtonsoft.Json can use it when deserializing, then
        /// fills the properties from the JSON.
        /// </summary>
        public Measure()
        {

        }

        public Measure(string description, string plantHandle)
        {
            TestId = Guid.NewGuid();
            // Start and End are DateTime ticks, 100-nanosecond units since year 1, not Unix time;
            // End stays zero here.
            Start = DateTime.UtcNow.Ticks;
            Events = new List<MeasureEvent>();
            Description = description ?? throw new ArgumentNullException(nameof(description));
            PlantHandle = plantHandle ?? throw new ArgumentNullException(nameof(plantHandle));
        }
    }

    public class MeasureEvent
    {
        [JsonProperty("timestamp")]
        public long Timestamp { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("rssi")]
        public int Rssi { get; set; }

        [JsonProperty("deviceAddress")]
        public string DeviceAddress { get; set; }

        [JsonProperty("hwAddress")]
        public string HwAddress { get; set; }

        [JsonProperty("isRepeater")]
        public bool IsRepeater { get; set; }

        [JsonProperty("isCommand")]
        public bool IsCommand { get; set; }

        [JsonProperty("deviceTag")]
        public string DeviceTag { get; set; }

        [JsonProperty("isNoise")]
        public bool IsNoise { get; set; }

        [JsonProperty("address")]
        public string Address {
            // Alias of DeviceAddress, so serialized output carries the address under both keys,
            // and reading either key sets it.
            get { return DeviceAddress; }
            set { DeviceAddress = value; }
        }

        public MeasureEvent()
        {
            Timestamp = DateTime.UtcNow.Ticks;
        }
    }
}
