/*
 * Picks the address that identifies an event's hardware: DeviceAddress for repeaters, otherwise
 * HwAddress.
 */
namespace GarlaVia.Habitat
{

    public static class MeasureExtensions
    {
        public static string GetHwAddress(this MeasureEvent ev)
        {
            if (ev.IsRepeater)
            {
                return ev.DeviceAddress;
            }
            else
            {
                return ev.HwAddress;
            }
        }
    }
}
