namespace GarlaVia
{
    public static class BleDeviceSupport
    {
        /// <summary>
        /// BLE timing of a device family: retries, sync delay, delay after a write (ms) and delay
        /// between streamed packets or commands (ms). Every family shares the same timing.
        /// </summary>
        public static (int retries, int syncDelay, int writeDelay, int streamDelay) GetDeviceDelays(string tag)
        {
            return (3, 1000, 100, 20);
        }
    }
}
