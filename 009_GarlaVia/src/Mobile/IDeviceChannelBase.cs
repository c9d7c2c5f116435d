/*
 * Adds device operations to the Dorririia channel: sending slave keys, pairing and clearing
 * Enocean buttons per channel and key index, and associating or clearing scenarios by index. Each
 * operation takes the device and a master key and reports its outcome as a bool.
 */
using System.Threading.Tasks;

namespace GarlaVia.Mobile
{
    public interface IDeviceChannelBase : IDorririaChannelBase
    {
        /// <summary>
        /// Send a SlaveKey
        /// </summary>
        /// <param name="slaveKeyIndex">Starts from 0</param>
        Task<bool> SendSlaveKey(IBluetoothDevice device, IKey masterKey, IKey slaveKey, int slaveKeyIndex);

        Task<bool> AssociateEnoceanButton(IBluetoothDevice device, IKey masterKey, byte[] secret, int channel, int buttonNumber, int buttonIndex, bool isAutoPair, bool isScenario, int scenarioIndex);

        Task<bool> ClearEnocean(IBluetoothDevice device, IKey masterKey, int channel, int keyIndex);

        Task<bool> AssociateScenario(IBluetoothDevice device, IKey masterKey, byte[] virtualButtonSecret, int scenarioIndex, int ch1Value, int ch2Value);

        Task<bool> ClearScenario(IBluetoothDevice device, IKey masterKey, int scenarioIndex);
    }
}
