/*
 * A Device7M deserializer variant that reads 12 counters and inherits all other parsing.
 */
namespace GarlaVia
{
    public class Device7M24Deserializer : Device7MDeserializer
    {
        protected override int NumberOfCounters
        {
            get { return 12; }
        }
    }
}
