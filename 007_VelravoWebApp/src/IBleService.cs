/*
 * Bluetooth gateway contract: it exposes availability, enabled and permission state, lets callers
 * switch Bluetooth on or request permission, and creates scanners and advertisers.
 */
namespace Velravo.WebApp
{
    using System.Threading.Tasks;

    public interface IBleService
    {
        bool IsBluetoothAvailable { get; }

        bool IsBluetoothEnabled { get; }

        bool IsBluetoothPermissionGranted { get; }

        bool IsAccessLocationPermissionGranted { get; }

        Task<bool> SwitchBluetoothOn();

        Task<bool> RequireBluetoothPermission();

        Task<IBleScanner> CreateBleScanner();

        Task<IBleAdvertiser> CreateBleAdvertiser();
    }
}
