/*
 * Collects events for one plant into a single Measure; GetMeasure stamps End with the current UTC
 * ticks on every call and returns the same instance, so later AddEvent calls still change it.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarlaVia.Habitat
{
    public class MeasurePlantTest
    {
        private readonly Measure measure;

        public MeasurePlantTest(string description, string plantHandle)
        {
            measure = new Measure(description, plantHandle);
        }

        public void AddEvent(MeasureEvent eventData)
        {
            measure.Events.Add(eventData);
        }

        public Measure GetMeasure()
        {
            measure.End = DateTime.UtcNow.Ticks;
            return measure;
        }
    }
}
