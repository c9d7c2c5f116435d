/*
 * Describes one command sent to a device: target handle, payload, command type and time.
 */
namespace GarlaVia.Habitat
{
    public class SentCommand
    {
        public string DeviceHandle { get; set; }

        public string Payload { get; set; }

        public string CommandType { get; set; }

        public int Time { get; set; }
    }
}
