/*
 * Contract for a Bluetooth LE advertiser that sends byte payloads and reports its sending state.
 */
namespace Velravo.WebApp
{
    using System.Threading.Tasks;

    public interface IBleAdvertiser
    {
        bool IsSending { get; }

        Task Send(byte[] data, int ms = 500);

        Task DelayUntilReady();

        Task SendAwake();
    }
}
