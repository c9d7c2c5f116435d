/*
 * Contract for a Bluetooth LE device with a settable name, hardware address and platform object,
 * plus async connect and disconnect.
 */
namespace Velravo.WebApp
{
    using System.Threading.Tasks;

    public interface IBleDevice
    {
        string Name { get; set; }

        string HardwareAddress { get; set; }

        object Device { get; set; }

        bool IsConnected { get; }

        Task<bool> Connect();

        Task<bool> Disconnect();
    }
}
