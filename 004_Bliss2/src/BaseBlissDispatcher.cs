using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarlaVia.Mobile;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Velravo.WebApp;

using Models = Bliss2.Model;
using ScanDevice = GarlaVia.ScanDevice;

namespace Bliss2
{
    /// <summary>
    /// Provides re-usable functions in Bliss2 backend dispatcher.
    /// </summary>
    public abstract class BaseBlissDispatcher : DispatchAction
    {
        /// <summary>
        /// Bounds both the gateway rescan and the connect attempt in ConnectToGateway, each with
        /// its own token source, so a failed lookup can take up to twice this long.
        /// </summary>
        protected const int ConnectTimeoutSeconds = 30;

        protected IServiceProvider serviceProvider;
        protected ApiService apiService;
        protected IBluetoothServiceAccessor bleServiceAccessor;
        protected IPlatformService platformService;
        protected Bliss2BleService bliss2BleService;
        protected ILogger<BaseBlissDispatcher> logger;

        /// <summary>
        /// Bluetooth service
        /// </summary>
        protected IBluetoothService bluetoothService = null;

        /// <summary>
        /// DeviceScanService to find and connect to gateways
        /// </summary>
        protected DeviceScanService deviceScanService = null;

        /// <summary>
        /// DeviceScanService StartScanning stop handle
        /// </summary>
        protected IDisposable deviceScanServiceStopHandle = null;

        /// <summary>
        /// DeviceScanService scan results.
        /// </summary>
        protected List<ScanDevice> deviceScanResults = null;

        /// <summary>
        /// Device Gateway Channel
        /// </summary>
        protected DeviceGatewayChannel deviceGatewayChannel = null;

        /// <summary>
        /// Cancellation Token Source shared by the commands of the current session.
        /// It is cancelled when a new setup or exit step is received.
        /// </summary>
        protected CancellationTokenSource cts = null;

        /// <summary>
        /// ctor
        /// </summary>
        public BaseBlissDispatcher(
            IServiceProvider serviceProvider,
            ApiService apiService,
            IBluetoothServiceAccessor bleServiceAccessor,
            IPlatformService platformService,
            Bliss2BleService bliss2BleService,
            ILogger<BaseBlissDispatcher> logger)
        {
            this.serviceProvider = serviceProvider
                ?? throw new ArgumentNullException(nameof(serviceProvider));

            this.apiService = apiService
                ?? throw new ArgumentNullException(nameof(apiService));

            this.bleServiceAccessor = bleServiceAccessor
                ?? throw new ArgumentNullException(nameof(bleServiceAccessor));

            this.platformService = platformService
                ?? throw new ArgumentNullException(nameof(platformService));

            this.bliss2BleService = bliss2BleService
                ?? throw new ArgumentNullException(nameof(bliss2BleService));

            this.logger = logger
                ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Initializes the bluetooth. This should be called before attempting to find or connect.
        /// </summary>
        protected async Task InitBluetooth()
        {
            // Must run before ConnectToGateway or any gateway command, since the channel and scan
            // service below are built on this Bluetooth service instance.
            bluetoothService = await bleServiceAccessor.GetBluetoothService();
            deviceGatewayChannel = new DeviceGatewayChannel(bluetoothService, logger);
            deviceScanService = new DeviceScanService(bluetoothService, logger);
        }

        /// <summary>
        /// Connects to the gateway with the specified address, if not already connected.
        /// </summary>
        /// <param name="address">The address of the gateway.</param>
        /// <returns>The BluetoothDevice if connected, otherwise null.</returns>
        protected async Task<IBluetoothDevice> ConnectToGateway(string address)
        {
            // If we have scan data, use it to connect because we know the gateway has enough battery.
            var gw = deviceScanResults?.SingleOrDefault(x => x.Address == address);
            // A missing entry, or no cached scan at all, forces a full rescan; SingleOrDefault
            // throws if the cached list holds the same address twice.
            if (gw == null)
            {
                // Disconnect all bluetooth connections
                await bluetoothService.DisconnectAll();

                // Rescan. The timeout source is left undisposed: when it fires it also ends the
                // awake advertising that Find started, which has no other end.
                var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds));
                {
                    try
                    {
                        // Cancellation after the timeout is the normal "not found" path and is
                        // folded into a null result below.
                        gw = await deviceScanService.Find(address, "GATEWAY", tokenSource.Token);
                    }
                    catch (Exception ex)
                    {
                        gw = null;

                        // Only unexpected failures are logged, so a scan timeout stays quiet while
                        // other errors still surface.
                        if (!(ex is TaskCanceledException)) //Token passed as cancel is expected behaviour
                            logger.LogWarning(ex, "Unexpected exception");
                    }
                }

                if (gw == null)
                    return null;

                // Update scan results
                deviceScanResults = new List<ScanDevice>() { gw };
            }

            // Connect
            using (var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds)))
            {
                try
                {
                    // Awaiting inside the using block keeps the timeout source alive until the
                    // connect finishes or is cancelled.
                    return await deviceGatewayChannel.AwakeAndConnect(gw.Address, false, tokenSource.Token);
                }
                catch (Exception ex)
                {
                    // A timeout and any other connect failure both end as null, so callers cannot
                    // tell them apart.
                    if (!(ex is TaskCanceledException)) //Token passed as cancel is expected behaviour
                        logger.LogWarning(ex, "Unexpected exception");

                    return null;
                }
            }
        }

        /// <summary>
        /// Get the device entry associated to serial number
        /// </summary>
        /// <param name="serialNumber">Device serial number</param>
        /// <returns>The device</returns>
        protected async Task<(Models.Device, Models.Device)> LoadGatewayAndBliss2(string hwAddress, string serialNumber = null)
        {
            // Each lookup uses its own DI scope so the store is resolved and released per call
            // rather than held by this long-lived dispatcher.
            using (var scope = this.serviceProvider.CreateScope())
            {
                var storage = scope.ServiceProvider.GetRequiredService<Bliss2Store>();
                var list = await storage.GetDevices(CancellationToken.None, "OWNER", false);

                // Gateway serials are compared in upper case, while the bliss serial must match
                // exactly; a null hwAddress throws here.
                var gatewayDevice = list.SingleOrDefault(x => x.SerialNumber == hwAddress.ToUpperInvariant());
                var blissDevice = list.SingleOrDefault(x => x.SerialNumber == serialNumber);
                return (gatewayDevice, blissDevice);
            }
        }

        /// <summary>
        /// Get the gateway device entry associated to the bliss serial number
        /// </summary>
        /// <param name="serialNumber">Device serial number</param>
        /// <returns>The device</returns>
        protected Task<Models.Device> GetGatewayFromBlissSerial(string serialNumber)
        {
            using (var scope = this.serviceProvider.CreateScope())
            {
                var storage = scope.ServiceProvider.GetRequiredService<Bliss2Store>();

                // The task is returned without awaiting while the scope is disposed on return, so
                // the store must not depend on scoped services still being alive when the query
                // finishes.
                return storage.FindGatewayByBlissSerialNumber(serialNumber, CancellationToken.None);
            }
        }


        /// <summary>
        /// Get the bliss device entry associated to the bliss serial number
        /// </summary>
        /// <param name="serialNumber">Device serial number</param>
        /// <returns>The device</returns>
        protected Task<Models.Device> GetBlissFromBlissSerial(string serialNumber)
        {
            using (var scope = this.serviceProvider.CreateScope())
            {
                var storage = scope.ServiceProvider.GetRequiredService<Bliss2Store>();

                return storage.FindDeviceBySerialNumber(serialNumber, CancellationToken.None);
            }
        }

        /// <summary>
        /// Sets up the environment for device communication - setup or exit.
        /// </summary>
        /// <param name="isEntering">True if entering, otherwise false.</param>
        protected async Task SetupEnvironmentConfiguration(bool isEntering)
        {
            // Always reset the kept screen preference
            platformService.SetKeepScreenOn(isEntering);

            // BLE
            await bliss2BleService.SetEnabled(!isEntering, true);
        }
    }

}
