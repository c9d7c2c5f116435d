/*
 * Connects an Android main activity to the web app's command routes for setting up Bliss-1 units,
 * configuring Bliss-2 gateways and updating Bliss-2 firmware. Initialize stores the activity and
 * registers three routes; each handler reads a "step" field from the request body and dispatches
 * on it, usually moving the work onto the UI thread. Long steps call res.Delay() and finish later
 * with SetHandled plus SetComplete, while quick steps answer at once. Bliss-2 work shares the
 * deviceScanService, deviceGatewayChannel and deviceScanResults fields, so a gateway found once is
 * reused by later steps. Activity lifecycle callbacks toggle the BLE service's foreground flag and
 * the Bluetooth state subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velravo.WebApp;
using GarlaVia.Mobile;
using ScanDevice = GarlaVia.ScanDevice;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Bliss2
{
    public class BlissActivityDelegate : MainActivityDelegate
    {
        /// <summary>
        /// Preference key that HomepageUrl reads to reopen the last house.
        /// </summary>
        private const string housePreferenceKey = "last-house";

        private readonly AndroidPlatformService platformService;
        private readonly AndroidBluetoothServiceAccessor bluetoothServiceAccessor;
        private readonly Bliss2BleService blissBleService;
        private readonly INetworkService networkService;
        private readonly ILogger logger;

        /// <summary>
        /// Set by Initialize; every handler dereferences it with !, so Initialize must run before
        /// any command arrives.
        /// </summary>
        private MainActivity? mainActivity;
        /// <summary>
        /// Used separately for the gateway scan and for the connect, so finding and connecting can
        /// take up to 30 seconds each.
        /// </summary>
        private const int ConnectTimeoutSeconds = 30;

        // Bliss 1 setup
        private Bliss1SetupSearch? blissSetupSearch;
        /// <summary>
        /// Created together with blissSetupSearch and cleared with it by the default Bliss-1 step,
        /// so the next search gets a fresh token.
        /// </summary>
        private CancellationTokenSource? blissSetupSearchCancellationTokenSource;

        // BLISS-2 setup
        private List<ScanDevice>? deviceScanResults;
        private DeviceScanService? deviceScanService;
        /// <summary>
        /// Both are rebuilt on every HandleBliss2Setup_Init call, so they always wrap the Bluetooth
        /// service from the latest call.
        /// </summary>
        private DeviceGatewayChannel? deviceGatewayChannel;

        /// <summary>
        /// Together with attemptDelay this bounds firmware verification to six state reads spaced
        /// 30 seconds apart, about three minutes.
        /// </summary>
        private const int maxAttempts = 6;
        /// <summary>
        /// 0.5 × 60 × 1000 gives 30000 milliseconds, the pause between firmware verification reads.
        /// </summary>
        private const int attemptDelay = (int)(0.5 * 60 * 1000);

        public BlissActivityDelegate(IPlatformService platformService,
            IBluetoothServiceAccessor bluetoothServiceAccessor,
            Bliss2BleService blissBleService,
            INetworkService networkService,
            ILogger<BlissActivityDelegate> logger)
        {
            if (platformService == null)
                throw new ArgumentNullException(nameof(platformService));
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            // These casts need the Android implementations; any other IPlatformService
            // implementation makes the constructor throw InvalidCastException.
            this.platformService = (AndroidPlatformService)platformService;
            this.bluetoothServiceAccessor = (AndroidBluetoothServiceAccessor)bluetoothServiceAccessor;

            this.blissBleService = blissBleService ?? throw new ArgumentNullException(nameof(blissBleService));
            this.networkService = networkService ?? throw new ArgumentNullException(nameof(networkService));
            this.logger = logger;
        }

        public override Uri HomepageUrl()
        {
            // When no house is stored, the base URL is returned unchanged; with a stored handle
            // "abc", only the path becomes "/houses/abc".
            var builder = new UriBuilder(base.HomepageUrl());

            // Load last opened house
            string? lastHouseHandle = platformService.GetPreference(housePreferenceKey);
            if (lastHouseHandle != null)
                builder.Path = $"/houses/{lastHouseHandle}";
            return builder.Uri;
        }

        public override DispatcherBuilder Initialize(MainActivity activity)
        {
            // Keeps the activity for the handlers, which use its UI thread, Wi-Fi service and
            // service provider.
            mainActivity = activity;

            platformService.EnsureDatabaseExists();

            // Each path below maps to a handler that switches on the body's "step" value.
            var builder = App.CreateAppDispatcherBuilder();
            builder.AddHandler("/_command/v1/bliss1-setup", HandleBliss1Setup);
            builder.AddHandler("/_command/v1/bliss2-gateway", HandleGatewayConfiguration);
            builder.AddHandler("/_command/v1/bliss2-firmware-update", HandleBliss2FirmwareUpdate);

            return builder;
        }

        public override void OnCreate()
        {
            // Declared services
            blissBleService.Initialize();
        }

        public override async void OnStart()
        {
            // Paired with OnStop, which sets the foreground flag back to false.
            await blissBleService.SetForeground(true);
        }

        public override async void OnResume()
        {
            // The accessor may return null, and in that case Bluetooth is reported as disabled.
            var bluetoothService = await bluetoothServiceAccessor.GetBluetoothService();
            if (bluetoothService != null)
                bluetoothService.StateChanged += PublishBluetoothStateChange;

            platformService.SendBluetoothEnabled(bluetoothService != null ? bluetoothService.IsEnabled() : false);

            // Pushes the current reachability into the app state each time the activity resumes.
            platformService.StoreCommit("setNetworkReachability", networkService.IsNetworkReachable());
        }

        public override async void OnPause()
        {
            var bluetoothService = await bluetoothServiceAccessor.GetBluetoothService();
            if (bluetoothService != null)
                bluetoothService.StateChanged -= PublishBluetoothStateChange;
        }

        public override async void OnStop()
        {
            await blissBleService.SetForeground(false);
        }

        /// <summary>
        /// Forwards every Bluetooth on/off change to the web app while the activity is resumed.
        /// </summary>
        void PublishBluetoothStateChange(object sender, BluetoothServiceStateChangedEventArgs args) =>
            platformService.SendBluetoothEnabled(args.IsEnabled);

        private async Task HandleBliss1Setup(DispatchRequest req, DispatchResponse res)
        {
            var body = req.ParseBody();
            // A missing body or missing step falls through to the default branch, which acts as
            // the cancel and cleanup step.
            string? step = (string?)body?["step"];
            var apiService = req.RequestServices.GetRequiredService<ApiService>();
            var store = req.RequestServices.GetRequiredService<Bliss2Store>();

            switch (step)
            {
                case "params":
                    // Answers right away with the parameters from the server.
                    res.SetHandled(await apiService.GetBliss1ConfigurationParameters());
                    break;

                case "search":
                    // The response is sent before the search finishes; a found unit is reported
                    // later through SendPlatformState with state "found".
                    mainActivity!.RunOnUiThread(() => HandleBliss1Setup_Search());
                    res.SetHandled();
                    break;

                case "networks":
                    // Network lists are pushed to the web app from
                    // HandleBliss1Setup_SendNetworkList whenever a Wi-Fi scan updates.
                    mainActivity!.RunOnUiThread(() =>
                    {
                        mainActivity.Wifi.WifiScanUpdate += HandleBliss1Setup_SendNetworkList;
                        mainActivity.Wifi.StartScan();
                    });
                    res.SetHandled();
                    break;

                case "create-house":
                    // Delay keeps the response open; CreateHouse finishes it with SetHandled and
                    // SetComplete.
                    res.Delay();
                    mainActivity!.RunOnUiThread(() => CreateHouse(apiService, store, res, body));
                    break;

                case "register":
                    res.Delay();
                    mainActivity!.RunOnUiThread(() => HandleBliss1Setup_Register(apiService, res, body));
                    break;

                default:
                    // Undoes what search and networks set up: stops the scan, cancels any connect,
                    // unsubscribes the network list handler and cancels the running search, so a
                    // later search begins from scratch.
                    mainActivity!.RunOnUiThread(() =>
                    {
                        mainActivity.Wifi.StopScan();
                        mainActivity.Wifi.CancelConnect();
                        mainActivity.Wifi.WifiScanUpdate -= HandleBliss1Setup_SendNetworkList;

                        blissSetupSearchCancellationTokenSource?.Cancel();
                        blissSetupSearchCancellationTokenSource = null;
                        blissSetupSearch = null;
                    });
                    res.SetHandled();
                    break;
            }
        }

        private async Task HandleBliss1Setup_Search()
        {
            // Also pushes network lists during the search, in addition to connecting to the
            // "Bliss-Finder" network.
            mainActivity!.Wifi.WifiScanUpdate += HandleBliss1Setup_SendNetworkList;
            mainActivity.Wifi.StartScan();
            mainActivity.Wifi.Connect("Bliss-Finder", null);

            // A search object that already exists is reused with its existing token, so a repeated
            // search step doesn't replace the one the default step would cancel.
            if (blissSetupSearch == null)
            {
                blissSetupSearch = mainActivity.ServiceProvider.GetRequiredService<Bliss1SetupSearch>();
                blissSetupSearchCancellationTokenSource = new CancellationTokenSource();
            }

            // A null result means nothing was found, and then no message is sent.
            var result = await blissSetupSearch.Start(blissSetupSearchCancellationTokenSource!.Token);

            var platformService = mainActivity.ServiceProvider.GetRequiredService<IPlatformService>();

            // If discovered, start configuration process
            if (result != null)
                platformService.SendPlatformState(new { state = "found", data = result });
        }

        private async Task CreateHouse(ApiService apiService, Bliss2Store store, DispatchResponse res, JObject body)
        {
            string? houseHandle = (string?)body?["houseHandle"];
            string? timezone = (string?)body?["timezone"];
            string? houseName = (string?)body?["houseName"];

            ApiResponse<GarlaVia.BlissHouse>? apiResponse = null;


            // Up to 20 registration calls with a 3-second pause after each failure, which is about
            // a minute before giving up.
            int attemtps = 20;
            while(attemtps > 0)
            {
                apiResponse = await apiService.RegisterHouse(houseHandle, houseName, timezone, CancellationToken.None);
                if (apiResponse.IsOk) {
                        // The house is saved locally only after the server accepts it.
                        await store.CreateHouse(apiResponse.Data, CancellationToken.None);
                        break;
                }
                else
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                }
                
                attemtps--;
            }

            // After the loop apiResponse holds the last server reply, so when every attempt fails
            // that error is returned to the web app.
            if (apiResponse!.IsError)
            {
                res.SetHandled( apiResponse);
                res.SetComplete();
                return;
            }

            res.SetHandled(ApiResponse.Ok());
            res.SetComplete();
        }

        private async Task HandleBliss1Setup_Register(ApiService apiService, DispatchResponse res, JObject body)
        {
            var name = (string?)body?["name"];
            var houseHandle = (string?)body?["houseHandle"];
            var serialNumber = (string?)body?["serialNumber"];
            var timezone = (string?)body?["timezone"];

            
            // Connect to bliss via bluetooth and send configuration
            var bliss1SetupConfigure = mainActivity!.ServiceProvider.GetRequiredService<Bliss1SetupConfigure>();

            // Receives the whole request body and returns false when no unit was reached, which
            // ends the request with BLISS-NOT-FOUND.
            var foundBliss = await bliss1SetupConfigure.Execute(body!);

            if (!foundBliss)
            {
                res.SetHandled(ApiResponse.Error("BLISS-NOT-FOUND"));
                res.SetComplete();
                return;
            }

            // Send registration to server
            ApiResponse<ApiServiceRegisterBliss1Response>? apiResponse = null;

            // Same retry pattern as CreateHouse: at most 20 tries with 3 seconds between failures.
            for (int attempts = 20; attempts > 0; attempts--)
            {
                apiResponse = await apiService.RegisterBliss1(serialNumber!, name!, houseHandle!, timezone!);

                if (apiResponse.IsOk)
                    break;

                await Task.Delay(TimeSpan.FromSeconds(3));
            }

            // Either outcome is final: a server error, or a registration that reports the unit
            // already connected.
            if (apiResponse!.IsError || apiResponse.Data.IsConnected)
            {
                // Registration complete
                res.SetHandled(apiResponse);
                res.SetComplete();
                return;
            }

            // Now wait for Bliss-1 gateway to connect to our bluetooth in order to continue
            // the pairing process - Do a timeout of 90 seconds

            ApiResponse<ApiServiceCheckBlissConnectionResponse>? checkApiResponse = null;
            var start = DateTime.Now;
            // Polls every 5 seconds while fewer than 90 seconds have passed, so there are roughly
            // 18 to 19 checks before the timeout.
            while ((DateTime.Now-start).TotalSeconds <= 90)
            {
                checkApiResponse = await apiService.CheckBlissConnection(serialNumber!);

                if (checkApiResponse.IsError || !checkApiResponse.Data.IsConnected)
                {
                    // Retry
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
                else
                {
                    res.SetHandled(checkApiResponse);
                    res.SetComplete();
                    return;
                }

            }

            // After a timeout the last check decides the reply: its error is forwarded when there
            // was one, and otherwise the unit simply never reported connected, giving
            // NOT-CONNECTED.
            if (checkApiResponse == null || checkApiResponse.IsError)
                res.SetHandled(checkApiResponse);
            else
                res.SetHandled(ApiResponse.Error("NOT-CONNECTED"));

            res.SetComplete();
        }

        private void HandleBliss1Setup_SendNetworkList(object? sender, AndroidWifiService.WifiScanEventArgs args)
        {
            // Scan results can repeat a network; the comparer collapses those before the list is
            // sent.
            var results = args.ScanResults.Distinct(new AndroidWifiService.WifiScanResultEqualityComparer());

            var platformService = mainActivity!.ServiceProvider.GetRequiredService<IPlatformService>();
            platformService.SendPlatformState(new
            {
                state = "networks",
                connection = (sender as AndroidWifiService)!.WifiConnection,
                networks = results
            });
        }

        #region  ------ BLISS 2 ------

        /// <summary>
        /// Builds new scan and channel objects on each call, replacing the fields, and returns the
        /// Bluetooth service they share.
        /// </summary>
        private async Task<IBluetoothService> HandleBliss2Setup_Init()
        {
            var bluetoothService = await mainActivity!.GetBluetoothService();
            deviceScanService = new DeviceScanService(bluetoothService, logger);
            deviceGatewayChannel = new DeviceGatewayChannel(bluetoothService, logger);
            return bluetoothService;
        }

        private async Task<IBluetoothDevice?> HandleBliss2Setup_ConnectToGateway(string address, DispatchResponse res)
        {
            // Reuses a gateway found by an earlier scan when its address matches; otherwise it
            // scans again.
            ScanDevice? device = deviceScanResults?.SingleOrDefault(x => x.Address == address);
            if (device == null)
            {
                // Disconnect from other devices before continuing, if there are connected
                // devices the scan will not find any
                var bluetoothService = await HandleBliss2Setup_Init();
                // Existing connections are dropped first because, as the code's own comment notes,
                // connected devices keep the scan from finding anything.
                await bluetoothService.DisconnectAll();

                // Get device
                var scanCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds));
                try
                {
                    // A timeout after ConnectTimeoutSeconds arrives as TaskCanceledException and
                    // is treated as "not found" without logging; other exceptions are logged and
                    // treated the same way.
                    device = await deviceScanService!.Find(address, "GATEWAY", scanCancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    device = null;

                    if (ex is not TaskCanceledException)
                        logger.LogWarning(ex, "Unexpected exception");
                }

                if (device == null)
                    return null;

                // Replaces the cache with only the device just found.
                deviceScanResults = new List<ScanDevice> { device };
            }

            // Connect
            var connectTimeoutCancellationTokenSource =
                new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds));
            try
            {
                // Returns the connected device, or null on timeout or any failure, so callers only
                // need a null check.
                return await deviceGatewayChannel!.AwakeAndConnect(device.Address, false, connectTimeoutCancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                if (ex is not TaskCanceledException)
                    logger.LogWarning(ex, "Unexpected exception");
                return null;
            }
        }

        private async Task<(Bliss2.Model.Device? gatewayData, Bliss2.Model.Device? blissData)> HandleBliss2Setup_LoadGatewayAndBliss2(string hwAddress, string serialNumber)
        {
            // Uses a scope created from the application's service provider so the store is
            // disposed with the scope when the method returns.
            using var scope = (mainActivity!.Application as MainApplication)!.ServiceProvider.CreateScope();
            var bliss2Store = scope.ServiceProvider.GetRequiredService<Bliss2Store>();

            var devices = await bliss2Store.GetDevices(CancellationToken.None, "OWNER", false);

            // Find Gateway using the BT HW Address or the BLISS HW Address
            var gatewayData = devices.SingleOrDefault(x => x.SerialNumber == hwAddress.ToUpperInvariant());
            // The gateway configuration callers pass null here and discard this result.
            var blissData = devices.SingleOrDefault(x => x.SerialNumber == serialNumber);

            return (gatewayData, blissData);
        }

        private Task<Bliss2.Model.Device?> GetGatewayFromBlissSerial(string serialNumber)
        {
            using var scope = mainActivity!.ServiceProvider.CreateScope();
            var bliss2Store = scope.ServiceProvider.GetRequiredService<Bliss2Store>();
            // Returns the store's task directly without awaiting it.
            return bliss2Store.FindGatewayByBlissSerialNumber(serialNumber, CancellationToken.None);
        }

        /// <summary>
        /// Called with true before gateway work and with false afterwards: while the flag is true
        /// the screen stays on and Bliss2BleService is disabled with its devices disconnected, and
        /// false reverses both.
        /// </summary>
        private async Task SetupEnvironmentConfiguration(bool isEntering)
        {
            mainActivity!.ServiceProvider.GetRequiredService<IPlatformService>()
                     .SetKeepScreenOn(isEntering);

            await mainActivity!.ServiceProvider.GetRequiredService<Bliss2BleService>()
                .SetEnabled(enabled: !isEntering, disconnectDevices: true);
        }

        #endregion  ------ BLISS 2 ------

        #region  ------ BLISS 2 Firmware Update

        private async Task HandleBliss2FirmwareUpdate(DispatchRequest req, DispatchResponse res)
        {
            var body = req.ParseBody();
            string? step = (string?)body?["step"];

            var finderApiService = req.RequestServices.GetRequiredService<FinderApiService>();
            var bliss2BleService = req.RequestServices.GetRequiredService<Bliss2BleService>();
            var apiService = req.RequestServices.GetRequiredService<ApiService>();
            var store = req.RequestServices.GetRequiredService<Bliss2Store>();

            switch (step)
            {
                case "params":
                    // Answers right away with the server's firmware check result.
                    res.SetHandled(await HandleBliss2FirmwareUpdate_Params(finderApiService, res, body));
                    break;

                case "update":
                    // Delay keeps the response open; HandleBliss2FirmwareUpdate_Update always
                    // completes it, either directly or in its finally block.
                    res.Delay();
                    mainActivity!.RunOnUiThread(() =>
                        HandleBliss2FirmwareUpdate_Update(finderApiService, bliss2BleService, apiService, store, res, body));
                    break;

                default:
                    logger.LogWarning("Unknown bliss2-firmware-update step: {Step}", step);
                    res.SetHandled();
                    break;
            }
        }

        private async Task<GarlaVia.ApiResult<GarlaVia.FirmwareUpdateData>> HandleBliss2FirmwareUpdate_Params(FinderApiService finderApiService, DispatchResponse res, JObject body)
        {
            string? gatewayHandle = (string?)body?["gatewayHandle"];
            string? serialNumber = (string?)body?["bliss2SerialNumber"];

            // Looks up an update for the unit type "BLISS2" and the given serial number.
            var apiResponse = await finderApiService.CheckFirmwareUpdate("BLISS2", serialNumber!, 0);

            return apiResponse;
        }

        private async Task HandleBliss2FirmwareUpdate_Update(FinderApiService finderApiService, Bliss2BleService bliss2BleService,
            ApiService apiService, Bliss2Store store, DispatchResponse res, JObject body)
        {
            string? serialNumber = (string?)body?["bliss2SerialNumber"];
            string? timezone = (string?)body?["timezone"];
            string? url = (string?)body?["downloadUrl"];
            // The target version read here is later compared with the version the device reports.
            int firmwareVersion = (int)body?["firmwareVersion"]!;

            // Builds the device address from the serial number as a thermostat, for the firmware
            // and state commands.
            var address = GarlaVia.Bliss2Address.Parse(serialNumber!, GarlaVia.Bliss2DeviceType.Thermostat);

            var progress = mainActivity!.ServiceProvider.GetRequiredService<IProgress<ProgressState>>();

            progress.Report("FIRMWARE-UPDATE", 0, null);

            // First download the firmware
            var apiResponse = await finderApiService.DownloadFirmwareUpdate(url!);

            if (apiResponse.IsError)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:FIRMWARE"));
                res.SetComplete();
                return;
            }

            // Send firmware update
            var gatewayData = await GetGatewayFromBlissSerial(serialNumber!);

            var gatewaySecret = Convert.FromBase64String(gatewayData!.Secret!);

            // Sets up keep-awake and BLE isolation before connecting; the finally block undoes
            // this even when a step returns early or throws.
            await SetupEnvironmentConfiguration(true);
            try
            {
                // The gateway's serial number serves as its Bluetooth address for the scan and
                // connect.
                var gatewayBluetoothDevice = await HandleBliss2Setup_ConnectToGateway(gatewayData.SerialNumber!, res);
                if (gatewayBluetoothDevice == null)
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                    // A return inside try still runs finally, which restores the environment and
                    // completes the response.
                    return;
                }

                var bluetoothService = await HandleBliss2Setup_Init();
                // A separate channel is built for the transfer from the Bluetooth service returned
                // by Init.
                var deviceGatewayChannel = new DeviceGatewayChannel(bluetoothService, logger);
                bool success = await deviceGatewayChannel.SendBliss2Firmware(gatewayBluetoothDevice,
                    gatewaySecret, address, apiResponse.Data, progress);

                if (!success)
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:FIRMWARE"));
                    return;
                }

                progress.Report("FIRMWARE-UPDATE", 100, null);

                int attemptsCount = 0;
                // Reads the device state up to maxAttempts times, waiting 30 seconds after each
                // mismatch; a match on any read, even the sixth, breaks out early, so only a count
                // equal to maxAttempts means verification failed.
                while (attemptsCount < maxAttempts)
                {
                    var currentDeviceState = await deviceGatewayChannel.SendGetDeviceState(
                            gatewayBluetoothDevice, gatewaySecret, address, timezone!);

                    // Use firmware version to verify success
                    if (currentDeviceState.Measures!.FirmwareVersion == firmwareVersion)
                        break;

                    await Task.Delay(attemptDelay);
                    ++attemptsCount;
                }

                if (attemptsCount == maxAttempts)
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:VERIFY"));
                    return;
                }

                // The local store records the new version only after the device has confirmed it.
                await store.UpdateBlissFirmwareVersion(serialNumber!, firmwareVersion, CancellationToken.None);

                // Cleanup duplicate sensors
                await apiService.Sync();

                res.SetHandled(ApiResponse.Ok());
            }
            catch (Exception)
            {
                // Any exception from the steps in this block becomes a generic error reply.
                res.SetHandled(ApiResponse.Error(null));
            }
            finally
            {
                await SetupEnvironmentConfiguration(false);
                res.SetComplete();
            }
        }

        #endregion  ------ BLISS 2 Firmware Update ------

        #region ------ Gateway configuration ------

        private async Task HandleGatewayConfiguration(DispatchRequest req, DispatchResponse res)
        {
            var body = req.ParseBody();
            string? step = (string?)body?["step"];

            switch (step)
            {
                case "setup":
                    // Delay keeps the response open until the UI-thread callback completes it.
                    res.Delay();

                    // Enter setup mode - In another thread just in case
                    // Execute the environment setup (kepp awake, etc)
                    await SetupEnvironmentConfiguration(true);
                    string? gatewayHwAddress = (string?)body?["gatewayAddress"];
                    mainActivity!.RunOnUiThread(async () =>
                    {
                        // Caches the found gateway in deviceScanResults, so the later network
                        // steps can reconnect without a new scan.
                        var bluetoothDevice = await HandleBliss2Setup_ConnectToGateway(gatewayHwAddress!, res);
                        if (bluetoothDevice != null)
                            res.SetHandled(ApiResponse.Ok());
                        else
                            res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                        res.SetComplete();
                    });

                    break;

                case "gateway-networks":
                    res.Delay();
                    mainActivity!.RunOnUiThread(() => HandleGatewayConfiguration_Networks(res, body!));
                    break;

                case "gateway-network-configuration":
                    res.Delay();
                    mainActivity!.RunOnUiThread(() => HandleGatewayConfiguration_Configure(res, body!));
                    break;

                case "exit":
                    // Execute the environment setup (kepp awake, etc)
                    await SetupEnvironmentConfiguration(false);
                    res.SetHandled(ApiResponse.Ok());
                    break;

                default:
                    logger.LogWarning("Unknown bliss2-gateway step: {Step}", step);
                    res.SetHandled();
                    break;
            }
        }

        private async Task HandleGatewayConfiguration_Configure(DispatchResponse res, JObject body)
        {
            string? gatewayAddress = (string?)body?["gatewayAddress"];
            string? ssid = (string?)body?["ssid"];
            string? password = (string?)body?["password"];

            logger.LogTrace("Sending network configuration to gateway {GatewayAddress}.", gatewayAddress);

            (var gatewayData, _) = await HandleBliss2Setup_LoadGatewayAndBliss2(gatewayAddress!, null!);

            var gatewaySecret = Convert.FromBase64String(gatewayData!.Secret!);

            // Prepares the channel fields, which HandleBliss2Setup_ConnectToGateway then uses or
            // rebuilds.
            await HandleBliss2Setup_Init();

            var bluetoothDevice = await HandleBliss2Setup_ConnectToGateway(gatewayAddress!, res);
            if (bluetoothDevice != null)
            {
                // Send configurastion
                var success = await deviceGatewayChannel!.SendWifiConfiguration(bluetoothDevice,
                     gatewaySecret, ssid!, password!, false);
                if (!success)
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:NO-WIFI"));
                    res.SetComplete();
                    return;
                }

                // The mode flag passed here depends only on whether ssid is empty.
                success = await deviceGatewayChannel!.SendGatewayFunctioningMode(bluetoothDevice, gatewaySecret, ssid == "");
                if (!success)
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:CONFIGURATION"));
                    res.SetComplete();
                    return;
                }

                res.SetHandled(ApiResponse.Ok());
            }
            else
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
            res.SetComplete();
        }

        private async Task HandleGatewayConfiguration_Networks(DispatchResponse res, JObject body)
        {
            string? gatewayAddress = (string?)body?["gatewayAddress"];

            // Creates the channel before the store lookup and connect, which use it.
            await HandleBliss2Setup_Init();

            (var gatewayData, _) = await HandleBliss2Setup_LoadGatewayAndBliss2(gatewayAddress!, null!);
            var gatewaySecret = Convert.FromBase64String(gatewayData!.Secret!);

            var bluetoothDevice = await HandleBliss2Setup_ConnectToGateway(gatewayAddress!, res);
            if (bluetoothDevice == null)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                res.SetComplete();
                return;
            }

            // Sends the functioning mode with false before reading networks; a failure here is
            // reported like a Bluetooth failure.
            var modeSuccess = await deviceGatewayChannel!.SendGatewayFunctioningMode(bluetoothDevice, gatewaySecret, false);
            if (!modeSuccess)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                res.SetComplete();
                return;
            }

            // A null list means the gateway gave no networks, which is reported as NO-NETWORKS.
            string[]? networks = await deviceGatewayChannel!.ReadWifiNetworks(bluetoothDevice);

            if (networks == null)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:NO-NETWORKS"));
                res.SetComplete();
                return;
            }

            mainActivity!.ServiceProvider.GetRequiredService<IPlatformService>()
                .SendPlatformState(new
                {
                    state = "gateway-networks",
                    connection = new { ssid = mainActivity!.Wifi.WifiConnection?.Ssid, capabilities = new object[0] },
                    networks = networks.Select(x => new { ssid = x.Trim('"'), capabilities = new object[0] }).ToArray()
                });
            // The network list itself reaches the web app through the platform state message
            // above, so the reply only confirms success.
            res.SetHandled(ApiResponse.Ok());
            res.SetComplete();
        }

        #endregion
    }
}
