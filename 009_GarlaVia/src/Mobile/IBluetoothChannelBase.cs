/*
 * Declares how a channel wakes the device at an address and returns either its scan record or a
 * connected device, within a timeout and cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GarlaVia.Mobile
{
    public interface IBluetoothChannelBase
    {
        Task<ScanDevice> AwakeAndGetDevice(string address, bool useBroadcast, CancellationToken cancellationToken, int timeoutMs);

        Task<IBluetoothDevice> AwakeAndConnect(string address, bool useBroadcast, CancellationToken cancellationToken, int timeoutMs, string deviceTag=null);
    }
}
