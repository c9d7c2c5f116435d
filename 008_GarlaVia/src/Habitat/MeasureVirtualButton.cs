/*
 * Handle and name of a virtual button on a measured device.
 */
namespace GarlaVia.Habitat
{
    public class MeasureVirtualButton
    {
        public string Handle { get; set; }

        public string Name { get; set; }
    }
}
