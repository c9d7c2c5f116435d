/*
 * Records one reception of an event: its timestamp and Rssi value.
 */
namespace GarlaVia.Habitat
{
    public class MeasureResultEventCopy
    {
        public long Timestamp { get; set; }

        public int Rssi { get; set; }
    }
}
