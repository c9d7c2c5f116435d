/*
 * Groups a series' device models with that series' hardware type and availability flag.
 */
using System.Collections.Generic;


namespace GarlaVia
{
    public class DeviceFamilyInfo
    {
        public string Series { get; set; }

        public string Hardware { get; set; }

        public bool IsHardwareAvailable { get; set; }

        public IList<DeviceInfo> Devices { get; set; }
    }
}
