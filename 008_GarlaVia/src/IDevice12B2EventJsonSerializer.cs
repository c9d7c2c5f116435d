/*
 * A JSON converter for IDevice12B2Event properties. On read it loads the object, picks a concrete
 * event class from its "eventType" value and materialises that class. On write it serializes the
 * value as the class matching its EventType. Only the clock, pulse, astro, random and cyclic types
 * are handled; any other type throws ArgumentException.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarlaVia
{
    public class IDevice12B2EventJsonSerializer : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // True only for the interface itself or its supertypes such as object; concrete event
            // classes return false.
            return objectType.IsAssignableFrom(typeof(IDevice12B2Event));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jo = JObject.Load(reader);
            // The key must be "eventType" exactly; if it is missing, the indexer gives null and
            // ToObject throws.
            var v = jo["eventType"].ToObject<Device12B2EventType>();
            switch (v)
            {
                case Device12B2EventType.Clock: return jo.ToObject<Device12B2ClockEvent>();
                case Device12B2EventType.Pulse: return jo.ToObject<Device12B2PulseEvent>();
                case Device12B2EventType.Astro: return jo.ToObject<Device12B2AstroEvent>();
                case Device12B2EventType.Random: return jo.ToObject<Device12B2RandomEvent>();
                case Device12B2EventType.Cyclic: return jo.ToObject<Device12B2CyclicEvent>();
            }

            throw new ArgumentException("Invalid event type: " + v.ToString());
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var t = (value as IDevice12B2Event).EventType;
            Type objectType;
            switch (t)
            {
                case Device12B2EventType.Clock: objectType = typeof(Device12B2ClockEvent); break;
                case Device12B2EventType.Cyclic: objectType = typeof(Device12B2CyclicEvent); break;
                case Device12B2EventType.Astro: objectType = typeof(Device12B2AstroEvent); break;
                case Device12B2EventType.Random: objectType = typeof(Device12B2RandomEvent); break;
                case Device12B2EventType.Pulse: objectType = typeof(Device12B2PulseEvent); break;
                default: throw new ArgumentException("Invalid event type: " + t.ToString());
            }
            // Passing the concrete type makes the serializer write that class's members.
            serializer.Serialize(writer, value, objectType);
        }
    }
}
