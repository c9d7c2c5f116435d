/*
 * Drives the Bliss2 setup flow: each request carries a "step" that Handle dispatches to a gateway
 * or thermostat operation carried out over Bluetooth LE or through the API. Steps that take time
 * call res.Delay, run on the UI thread and end with SetHandled plus SetComplete, while
 * intermediate results such as scan hits, Wi-Fi lists and device addresses are pushed through
 * SendPlatformState. The steps share state: "setup" creates cts, and "setup" or "exit" cancels it;
 * mqttAddCts bounds an MQTT add; and setupBliss2Data is filled by "gateway-scan-bliss" and read by
 * "complete", so those two steps must run in that order. Configuring a gateway registers it
 * through the API, writes Wi-Fi and gateway settings over BLE signed with the returned secret, and
 * then confirms the registration.
 */
using GarlaVia;
using GarlaVia.Mobile;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velravo.WebApp;
using IPlatformService = Velravo.WebApp.IPlatformService;

namespace Bliss2
{
    /// <summary>
    /// Init - Start sequence to check the state of the application.
    /// Setup - Configure step to setup a Bag applying all environment configurations.
    /// Exit - Back to its previous state before setup step.
    /// </summary>
    public class BlissDispatcherSetup : BaseBlissDispatcher
    {
        /// <summary>
        /// Thermostat state and settings gathered by ScanBliss, either from the MQTT add result or
        /// by BLE. CompleteBliss2Setup sends it to RegisterBliss2Device, so it holds whatever the
        /// last scan left, or null if no scan has succeeded.
        /// </summary>
        private Bliss2Data setupBliss2Data;
        /// <summary>
        /// Bounds a single MQTT add in ScanBliss. ScanBliss creates it with a two-minute timeout,
        /// and "gateway-verify-mqtt" cancels it so that a pending add stops waiting.
        /// </summary>
        private CancellationTokenSource mqttAddCts;

        public BlissDispatcherSetup(
            IServiceProvider serviceProvider,
            ApiService apiService,
            IBluetoothServiceAccessor bleServiceAccessor,
            IPlatformService platformService,
            Bliss2BleService bliss2BleService,
            ILogger<BlissDispatcherSetup> logger
        ) : base(serviceProvider, apiService, bleServiceAccessor, platformService, bliss2BleService, logger)
        {
        }

        /// <summary>
        /// Reads "step" from the JSON body and runs the matching branch. A missing body or step
        /// falls to the default branch. Steps that answer at once set the response here, and
        /// delayed steps leave it open for their UI-thread task to complete.
        /// </summary>
        public override async Task Handle(DispatchRequest req, DispatchResponse res)
        {
            // Bluetooth is initialised on every request, so any step can be the first one called.
            await InitBluetooth();
            JObject body = req.ParseBody();
            string? step = (string?)body?["step"];
            try
            {
                switch (step)
                {
                    case "setup":
                        // Cancelling the old source first stops any MQTT add or verification still
                        // tied to an earlier setup session before the new token replaces it.
                        cts?.Cancel();
                        cts = new CancellationTokenSource();
                        // true applies the setup environment configuration, and "exit" passes
                        // false to restore the previous state.
                        await SetupEnvironmentConfiguration(true);
                        res.SetHandled(ApiResponse.Ok());
                        break;
                    case "params":
                        res.SetHandled(await apiService.GetBliss2ConfigurationParameters());
                        break;
                    case "gateway-scan":
                        // Answers immediately with an empty JSON body. Gateways found later are
                        // pushed to the UI by HandleScanResult rather than returned in this
                        // response.
                        res.SetHandled(null, "application/json", "utf-8");
                        platformService.RunOnUiThread(async () =>
                        {
                            // Dropping all BLE connections and clearing the result list gives each
                            // scan a fresh list, so addresses from an earlier scan are not
                            // re-sent.
                            await bluetoothService.DisconnectAll();
                            deviceScanResults = new List<ScanDevice>();
                            // Disposing the previous handle stops an earlier scan before a new one
                            // starts under the "GATEWAY" tag that HandleScanResult checks.
                            deviceScanServiceStopHandle?.Dispose();
                            deviceScanServiceStopHandle = deviceScanService.Scan(HandleScanResult, "GATEWAY", true);
                        });
                        break;
                    // No scan call is made here: the disposal after the switch stops the scan,
                    // because it runs for every step other than "gateway-scan".
                    case "gateway-scan-end":
                        res.SetHandled(null, "application/json", "utf-8");
                        break;
                    case "gateway-networks":
                        // Delay keeps the response open until ScanWifiNetworks calls SetComplete
                        // from the UI thread.
                        res.Delay();
                        platformService.RunOnUiThread(async () =>
                        {
                            await ScanWifiNetworks(res, body);
                        });
                        break;
                    case "gateway-configure":
                        res.Delay();
                        platformService.RunOnUiThread(async () =>
                        {
                            await ConfigureGateway(apiService, res, body);
                        });
                        break;
                    case "gateway-connect":
                        res.Delay();
                        string gatewayHwAddress = (string?)body?["gatewayAddress"];
                        platformService.RunOnUiThread(async () =>
                        {
                            // ConnectToGateway returns null when the BLE connection cannot be
                            // made, and that case maps to the BLE error code.
                            if (await ConnectToGateway(gatewayHwAddress) != null)
                            {
                                res.SetHandled(ApiResponse.Ok());
                            }
                            else
                            {
                                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                            }
                            res.SetComplete();
                        });
                        break;
                    case "gateway-verify-mqtt":
                        res.Delay();
                        // Guid.Parse throws on a missing or malformed handle, and the catch below
                        // turns that into the "EXCEPTION" error response.
                        Guid gatewayHandle = Guid.Parse((string?)body?["gatewayHandle"]);
                        // Stops a pending MQTT add from ScanBliss so that the verification does
                        // not run alongside it.
                        mqttAddCts?.Cancel();
                        // Awaited inline rather than on the UI thread, so the result is set and
                        // completed before Handle returns.
                        res.SetHandled(ApiResponse.Ok(await apiService.VerifyMqttConnection(gatewayHandle, cts.Token)));
                        res.SetComplete();
                        break;
                    case "gateway-scan-bliss":
                        res.Delay();
                        platformService.RunOnUiThread(async () =>
                        {
                            await ScanBliss(res, body);
                        });
                        break;
                    case "complete":
                        res.Delay();
                        platformService.RunOnUiThread(async () =>
                        {
                            await CompleteBliss2Setup(res, body);
                        });
                        break;
                    case "disconnect":
                        res.SetHandled(null, "application/json", "utf-8");
                        platformService.RunOnUiThread(async () =>
                        {
                            await bluetoothService.DisconnectAll();
                        });
                        break;
                    case "exit":
                        cts?.Cancel();
                        await SetupEnvironmentConfiguration(false);
                        res.SetHandled(ApiResponse.Ok());
                        break;
                    default:
                        logger.LogWarning("Unknown bliss2-setup step: {Step}", step);
                        res.SetHandled(null, "application/json", "utf-8");
                        break;
                }
                // Any step other than "gateway-scan" stops a running gateway scan, so the scan
                // lasts only until the next request arrives.
                if (step != "gateway-scan")
                {
                    deviceScanServiceStopHandle?.Dispose();
                    deviceScanServiceStopHandle = null;
                }
            }
            catch (Exception ex)
            {
                // Handles exceptions raised in the switch itself, such as a bad Guid or a failing
                // API call. It answers with "EXCEPTION" and completes the response, so delayed
                // steps are not left open.
                logger.LogWarning(ex, "Unexpected exception in bliss2-setup dispatcher");
                res.SetHandled(ApiResponse.Error("EXCEPTION"));
                res.SetComplete();
            }
        }

        /// <summary>
        /// Only gateways with the Clicked flag (configuration mode) are listed. A repeat advertisement from a
        /// known address updates its flags instead of adding a duplicate, and the whole list is
        /// re-sent on each hit.
        /// </summary>
        private void HandleScanResult(ScanDevice device)
        {
            // Flags is stored as an int on ScanDevice and is cast to the gateway flag enum so that
            // the Clicked and MqttConnected bits can be tested.
            FinderGatewayFlags deviceFlags = (FinderGatewayFlags)device.Flags;
            if (device.Tag == "GATEWAY" && deviceFlags.HasFlag(FinderGatewayFlags.Clicked))
            {
                ScanDevice? existing = deviceScanResults.Find(x => x.Address == device.Address);
                if (existing != null)
                {
                    existing.Flags = (int)deviceFlags;
                }
                else
                {
                    deviceScanResults.Add(device);
                }
                // Each entry is (address, empty array, MQTT connected), with the last value taken
                // from the MqttConnected bit of the stored flags. For example, flags that contain
                // Clicked but not MqttConnected are sent as false.
                platformService.SendPlatformState((
                    "gateway-scan",
                    deviceScanResults.Select(x => (x.Address, new object[] { }, (x.Flags & (int)FinderGatewayFlags.MqttConnected) != 0)).ToArray()
                ));
            }
        }

        /**
         * The order is:
         * 1. Create record in db.
         * 2. Set wifi.
         * 3. Set mqtt.
         **/
        private async Task ConfigureGateway(ApiService apiService, DispatchResponse res, JObject body)
        {
            // All fields are optional strings. A missing body or key yields null, and the value is
            // passed on to the API or BLE calls as it is.
            string? gatewayAddress = (string?)body?["gatewayAddress"];
            string? name = (string?)body?["gatewayName"];
            string? wifiSsid = (string?)body?["ssid"];
            string? wifiPassword = (string?)body?["password"];
            string? mqttHostAddress = (string?)body?["mqttHostAddress"];
            string? houseHandle = (string?)body?["houseHandle"];
            string? timezone = (string?)body?["timezone"];
            string? bliss2Channel = (string?)body?["bliss2Channel"];

            // The BLE connection is made before registration, and the registration uses the
            // scanned address and firmware version of the connected device.
            IBluetoothDevice? device = await ConnectToGateway(gatewayAddress);
            if (device == null)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                res.SetComplete();
                return;
            }
            // The registration response supplies the gateway handle, the base64 secret used to
            // sign BLE commands, and the settings sent to the gateway later.
            ApiResponse<ApiServiceConfirmGatewayRegistration>? registerResponse = await apiService.RegisterBliss2Gateway(device.ScanDevice.Address, device.ScanDevice.FirmwareVersion, name, houseHandle, timezone, bliss2Channel);
            if (registerResponse.IsError)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:API-ERROR"));
                res.SetComplete();
                return;
            }

            // This decoded secret is passed to every later gateway channel call in this method.
            byte[] secret = Convert.FromBase64String(registerResponse.Data.Secret);
            IProgress<ProgressState> progress = serviceProvider.GetRequiredService<IProgress<ProgressState>>();
            // Progress runs 0 → 28 after Wi-Fi → 100 after confirmation. SendGatewayConfiguration
            // receives the same progress object, which it can use to report the span between 28
            // and 100.
            progress.Report("GATEWAY-SETUP", 0);
            if (!await deviceGatewayChannel.SendWifiConfiguration(device, secret, wifiSsid, wifiPassword, true))
            {
                // An empty SSID means no Wi-Fi was requested, so a failure is reported as a
                // configuration error instead of "NO-WIFI".
                if (wifiSsid == "")
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:CONFIGURATION"));
                    res.SetComplete();
                    return;
                }
                else
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:NO-WIFI"));
                    res.SetComplete();
                    return;
                }
            }
            progress.Report("GATEWAY-SETUP", 28);
            // The new gateway handle is pushed to the UI once Wi-Fi is set, before the remaining
            // configuration steps run.
            platformService.SendPlatformState(("gateway-configure", ValueTuple.Create(registerResponse.Data.Handle)));
            if (!await deviceGatewayChannel.SendGatewayConfiguration(device, secret, mqttHostAddress, timezone, registerResponse.Data.Settings, progress))
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:CONFIGURATION"));
                res.SetComplete();
                return;
            }
            // The third argument is true exactly when the SSID is empty, which ties the
            // functioning mode to whether Wi-Fi was configured.
            if (!await deviceGatewayChannel.SendGatewayFunctioningMode(device, secret, wifiSsid == ""))
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:CONFIGURATION"));
                res.SetComplete();
                return;
            }

            // The BLE link is closed before the API confirmation, so an API failure after this
            // point leaves no open connection.
            await device.Disconnect();
            
            // Registration is confirmed only after every BLE step has succeeded, and an earlier
            // failure returns before reaching this point.
            if (!await apiService.ConfirmGatewayRegistration(registerResponse.Data.Handle))
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:API-ERROR"));
                res.SetComplete();
                return;
            }
            progress.Report("GATEWAY-SETUP", 100);
            res.SetHandled(ApiResponse.Ok());
            res.SetComplete();
        }

        /// <summary>
        /// Adds a new thermostat through the gateway. When requested and supported, it first tries
        /// MQTT, and otherwise it pairs over BLE, reads the device state, applies default settings,
        /// sets the date, time and time zone, and reports the device address to the UI.
        /// </summary>
        private async Task ScanBliss(DispatchResponse res, JObject? body)
        {
            // bool.Parse accepts only "True" or "False" in any letter case, so the body must send
            // this flag as text.
            bool addViaMqtt = bool.Parse((string?)body?["addViaMqtt"])!;
            string? gatewayAddress = (string?)body?["gatewayAddress"];
            string? timezone = (string?)body?["timezone"];

            (var gateway, _) = await LoadGatewayAndBliss2(gatewayAddress);
            // Stays 1 if the stored measures cannot be read, which keeps the MQTT path off because
            // 1 is not above 23.
            int gwFirmwareVersion = 1;
            try
            {
                GatewayValues gwValues = gateway.Measures.Deserialize();
                gwFirmwareVersion = gwValues.FirmwareVersion;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Unexpected exception while retrieving gateway firmware version for {SerialNumber}", gateway.SerialNumber);
            }

            // registra dispositivo y programa un trigger que al conectarse comunique por mqtt el nuevo dispositivo.
            try
            {
                // MQTT add is tried only when requested and when the stored gateway firmware is
                // above 23. For example, version 24 with addViaMqtt true takes this path, and
                // version 23 goes straight to BLE.
                if (addViaMqtt && gwFirmwareVersion > 23)
                {
                    mqttAddCts = new CancellationTokenSource();
                    //A new bliss can take a long time to appear -> avoid gw to be tied in mqtt connection
                    mqttAddCts.CancelAfter(2 * 60 * 1000);  // 2 minutes
                    // The linked token ends the wait when either the session cts is cancelled by
                    // "setup" or "exit", or mqttAddCts is cancelled by its timeout or by
                    // "gateway-verify-mqtt".
                    var update = await apiService.AddBliss2(Guid.Parse(gateway.Handle), cancellationToken: CancellationTokenSource.CreateLinkedTokenSource(cts.Token, mqttAddCts.Token).Token);
                    // Only a Completed update ends the step here. Its address goes to the UI and
                    // its Data JSON becomes the setup data, so no BLE pairing runs.
                    if (update != null && update.CurrentStatus == Bliss2AddUpdate.Status.Completed)
                    {
                        platformService.SendPlatformState(("bliss-scan", update.Address.ToString()));
                        setupBliss2Data = JsonConvert.DeserializeObject<Bliss2Data>(update.Data)!;
                        res.SetHandled(ApiResponse.Ok());
                        res.SetComplete();
                        return;
                    }
                    else if (cts.Token.IsCancellationRequested)
                    {
                        res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:MQTT"));
                        res.SetComplete();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the MQTT attempt is only logged, and the method continues
                // with the BLE path below.
                logger.LogWarning("Unexpected exception while adding via MQTT. Trying via BLE: " + ex?.ToString());
            }

            IBluetoothDevice? device = await ConnectToGateway(gatewayAddress);
            if (device == null)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                res.SetComplete();
                return;
            }
            // The stored secret is needed to sign commands, so a gateway record without one ends
            // the step with a database error.
            if (gateway?.Secret == null)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:DB"));
                res.SetComplete();
                return;
            }
            byte[] secret = Convert.FromBase64String(gateway.Secret);

            var sendAddDeviceResult = await deviceGatewayChannel.SendAddDevice(device, secret);
            // A wrong signature gets its own error code, and every other non-success result is
            // reported as a Bliss error.
            if (sendAddDeviceResult != DeviceGatewayChannel.CommandResult.Success)
            {
                if (sendAddDeviceResult == DeviceGatewayChannel.CommandResult.WrongSignature)
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:SIGNATURE"));
                    res.SetComplete();
                    return;
                }
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLISS"));
                res.SetComplete();
                return;
            }
            var addresses = await deviceGatewayChannel.SendListDevices(device, secret);
            if (addresses == null)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                res.SetComplete();
                return;
            }
            IProgress<ProgressState> progress = serviceProvider.GetRequiredService<IProgress<ProgressState>>();
            progress.Report("BLISS2-SETUP", 0);
            // The last address in the gateway's device list is treated as the thermostat being set
            // up.
            Bliss2Address blissDeviceAddress = addresses.Last();
            this.setupBliss2Data = await deviceGatewayChannel.SendGetDeviceState(device, secret, blissDeviceAddress, timezone!);
            if (this.setupBliss2Data == null)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                res.SetComplete();
                return;
            }
            // When the measures are invalid, the current measures are requested from the device
            // and the nonce and measures are replaced. If that request fails, setup carries on
            // with the original data after logging the error.
            if (!this.setupBliss2Data.Measures.IsValid(logger))
            {
                logger.LogError("Error during bliss setup. Received measures are not valid, awake bliss to fill gateway cache.");
                var getMeasuresResult = await deviceGatewayChannel.SendGetCurrentMeasures(device, secret, blissDeviceAddress);
                if (getMeasuresResult == null)
                {
                    logger.LogError("Error while trying to retrieve current measures.");
                } 
                else
                {
                    this.setupBliss2Data.Nonce = getMeasuresResult.Nonce;
                    this.setupBliss2Data.Measures = getMeasuresResult.Measures;
                }
            }
            //notify done 8%
            progress.Report("BLISS2-SETUP", 8);

            // Confirm SETUP state and update default settings.
            var defaultSettings = Bliss2SettingsExtensions.DefaultSettings();
            // The generator takes the gateway firmware from the BLE scan and the thermostat
            // firmware from the received measures, so commands match both versions.
            var gen = new Bliss2CommandGenerator(blissDeviceAddress, defaultSettings, null,
                device.ScanDevice.FirmwareVersion, this.setupBliss2Data.Measures.FirmwareVersion, timezone!, null);
            // From here on, the firmware version comes from the connected device rather than the
            // stored measures. It gates the acquisition commands and configures the command
            // serializer.
            gwFirmwareVersion = device.ScanDevice.FirmwareVersion;
            IEnumerable<byte[]> commands = gen.GenerateCommands(new DateTime?(this.setupBliss2Data.Timestamp), false, true);
            // On gateway firmware above 21, acquisition mode is switched on before the commands
            // are sent and switched off after them.
            if (gwFirmwareVersion > 21)
            {
                if (!await deviceGatewayChannel.SendAcquisitionCommand(device, secret, blissDeviceAddress, true))
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                    res.SetComplete();
                    return;
                }
            }
            //adding commands + setting date/configurations (if needed) + going back to normal
            int progressValue = 8;
            // Spreads 78 points (100 − 8 − 14) over the commands using integer division. For
            // example, with 6 commands each step adds 13, so progress goes 21, 34 … 86, and the
            // final report jumps to 100.
            int progressDelta = (100 - 8 - 14) / commands.Count();
            foreach (byte[] command in commands)
            {
                // Each command must succeed. The first failure ends the step with a BLE error,
                // leaving the progress where it was.
                if (await this.deviceGatewayChannel.SendCommand(device, secret, command, CancellationToken.None) != DeviceGatewayChannel.CommandResult.Success)
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                    res.SetComplete();
                    return;
                }
                progressValue += progressDelta;
                progress.Report("BLISS2-SETUP", progressValue);
            }

            // Stores the default settings sent above so that CompleteBliss2Setup registers the
            // device with them.
            this.setupBliss2Data.Settings = defaultSettings;

            // Because || short-circuits, the time zone command is sent only if the date and time
            // command succeeded. The clock is set to the current UTC time.
            bool sendFailed = await this.deviceGatewayChannel.SendCommand(device, secret,
                new Bliss2CommandSerializer(gwFirmwareVersion).CreateSetDateTimeCommand(blissDeviceAddress, DateTime.UtcNow), CancellationToken.None) != DeviceGatewayChannel.CommandResult.Success
            || await this.deviceGatewayChannel.SendCommand(device, secret,
                new Bliss2CommandSerializer(gwFirmwareVersion).CreateSetTimeZoneCommand(blissDeviceAddress, timezone!), CancellationToken.None) != DeviceGatewayChannel.CommandResult.Success;

            if (sendFailed)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                res.SetComplete();
                return;
            }

            if (gwFirmwareVersion > 21)
            {
                if (!await (this.deviceGatewayChannel.SendAcquisitionCommand(device, secret, blissDeviceAddress, false)))
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                    res.SetComplete();
                    return;
                }
            }
            //notify done 100%
            progress.Report("BLISS2-SETUP", 100);
            // The address pushed to the UI is the one taken from the gateway's device list.
            platformService.SendPlatformState(("bliss-scan", blissDeviceAddress.ToString()));
            res.SetHandled(ApiResponse.Ok());
            res.SetComplete();
        }

        /// <summary>
        /// Registers the thermostat through the API using setupBliss2Data from the last scan, then,
        /// when not added via MQTT, connects to the gateway over BLE to write the thermostat's
        /// name.
        /// </summary>
        private async Task CompleteBliss2Setup(DispatchResponse res, JObject? body)
        {
            string? gatewayAddress = (string?)body?["gatewayAddress"];
            string? bliss2SerialNumber = (string?)body?["bliss2SerialNumber"];
            string? bliss2Name = (string?)body?["bliss2Name"];
            string? bliss2Channel = (string?)body?["bliss2Channel"];
            // Must match the flag used for the scan step. When it is true, the BLE connection and
            // naming are skipped.
            bool addViaMqtt = bool.Parse((string?)body?["addViaMqtt"])!;
            (Bliss2.Model.Device gateway, _) = await LoadGatewayAndBliss2(gatewayAddress);
            var responseCreateDevice = await apiService.RegisterBliss2Device(
                bliss2SerialNumber,
                gateway.Handle,
                bliss2Name,
                bliss2Channel,
                setupBliss2Data
            );
            // Any API failure returns "API-ERROR" without the GATEWAY prefix that the other steps
            // use.
            if (responseCreateDevice.IsError)
            {
                res.SetHandled(ApiResponse.Error("API-ERROR"));
                res.SetComplete();
                return;
            }

            //Do not need bluetooth setup/connect if belongs to a valid configured gw (is disconnected and using mqtt)
            if (!addViaMqtt)
            {
                var setupDevice = await ConnectToGateway(gatewayAddress);
                if (setupDevice == null)
                {
                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                    res.SetComplete();
                    return;
                }
                // The gateway secret comes from the loaded record and signs the naming command.
                byte[] secretGw = Convert.FromBase64String(gateway.Secret);
                //Connect to gw via GATT and set bliss name.
                var deviceName = Bliss2Address.Parse(bliss2SerialNumber, Bliss2DeviceType.Thermostat);
                await deviceGatewayChannel.SendName(setupDevice, secretGw, deviceName, bliss2Name);
            }

            //It is also valid in the case of gateway via mqtt
            res.SetHandled(ApiResponse.Ok());
            res.SetComplete();
        }

        /// <summary>
        /// Connects to the gateway over BLE, reads the Wi-Fi networks it can see, and pushes them
        /// to the UI.
        /// </summary>
        private async Task ScanWifiNetworks(DispatchResponse res, JObject? body)
        {
            string? gatewayAddress = (string?)body?["gatewayAddress"];
            IBluetoothDevice? device = await ConnectToGateway(gatewayAddress);
            if (device == null)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                res.SetComplete();
                return;
            }
            string[]? networks = await deviceGatewayChannel.ReadWifiNetworks(device);
            // A null list from the gateway is reported as "NO-NETWORKS". An empty list is still
            // sent to the UI.
            if (networks == null)
            {
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:NO-NETWORKS"));
                res.SetComplete();
                return;
            }
            // Surrounding quotes are trimmed from each network name, so "\"Home\"" is sent as
            // "Home", paired with an empty array.
            platformService.SendPlatformState(("gateway-networks", networks.Select(x => (x.Trim('\"'), new object[] { })).ToArray()));
            res.SetHandled(ApiResponse.Ok());
            res.SetComplete();
        }
    }
}
