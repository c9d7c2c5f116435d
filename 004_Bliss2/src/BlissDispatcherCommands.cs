using Velravo.WebApp;
using IPlatformService = Velravo.WebApp.IPlatformService;
using GarlaVia;
using GarlaVia.Mobile;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

using Models = Bliss2.Model;

namespace Bliss2
{
    /// <summary>
    /// Contains all sending-to-device commands used.
    /// UI orders processing, interact with apiService
    /// and Bliss device (directly or thru gateway).
    /// </summary>
    public class BlissDispatcherCommands : BaseBlissDispatcher
    {
        #region Properties

        private Models.Device gatewayData;

        private string serialNumber;

        /// <summary>
        /// Reparsed from serialNumber on every access; throws or misparses if serialNumber is null,
        /// so command steps need a serial in the request.
        /// </summary>
        private Bliss2Address bliss2Address => Bliss2Address.Parse(serialNumber, Bliss2DeviceType.Thermostat);

        /// <summary>
        /// Measures are deserialized on each read; a null gatewayData throws here, which Handle
        /// turns into an EXCEPTION response.
        /// </summary>
        private int gwFwVersion => gatewayData.Measures.Deserialize().FirmwareVersion;

        /// <summary>
        /// The gateway secret is stored as Base64 and decoded anew for each BLE send.
        /// </summary>
        private byte[] secret => Convert.FromBase64String(gatewayData.Secret);

        #endregion

        /// <summary>
        /// Ctor
        /// </summary>
        public BlissDispatcherCommands(
            IServiceProvider serviceProvider,
            ApiService apiService,
            IBluetoothServiceAccessor bleServiceAccessor,
            IPlatformService platformService,
            Bliss2BleService bliss2BleService,
            ILogger<BlissDispatcherCommands> logger
            ) : base(serviceProvider, apiService, bleServiceAccessor, platformService, bliss2BleService, logger)
        {

        }

        /// <summary>
        /// Identify the "step" embedded into the request to lauch the appropriate action.
        /// </summary>
        /// <param name="req">Request containing data to interract with device</param>
        /// <param name="res">Response to send back to the client</param>
        /// <returns>Return the Task awaited by the Dispatcher and returning nothing specific</returns>
        public override async Task Handle(DispatchRequest req, DispatchResponse res)
        {
            JObject body = req.ParseBody();

            var step = (string)body?["step"];

            // serialNumber and gatewayData are instance state overwritten per request, so two
            // requests handled at once on the same instance would share them.
            this.serialNumber = (string)body?["serialNumber"];

            if (this.serialNumber != null)
            {
                // Only looked up when a serial is present; otherwise gatewayData keeps the value
                // from a previous request.
                this.gatewayData = await this.GetGatewayFromBlissSerial(this.serialNumber);
            }

            // Marks the response as delayed before any awaited work; every branch below must call
            // SetComplete, except the unknown-step path, which only sets it handled.
            res.Delay();
            try
            {
                switch (step)
                {
                    case "setup":
                        // Cancel any previous request
                        cts?.Cancel();
                        // The new source is shared by later commands until the next setup or exit.
                        // Until the first setup, cts is null, and SendCommand's cts.Token throws.
                        cts = new CancellationTokenSource();

                        await this.SetupEnvironmentConfiguration(true);

                        res.SetHandled(ApiResponse.Ok());
                        res.SetComplete();
                        break;
                    case "exit":
                        // Cancel any previous request
                        cts?.Cancel();


                        await this.SetupEnvironmentConfiguration(false);

                        res.SetHandled(ApiResponse.Ok());
                        res.SetComplete();
                        break;
                    case "calibrate":
                        await Calibrate(res, body);
                        break;
                    case "identification":
                        await IdentifyBliss2(res, body);
                        break;
                    case "block":
                        await SendBlock(res, body);
                        break;
                    case "brightness":
                        await SetLuminosity(res, body);
                        break;
                    case "temperature-offset":
                        await SetTemperatureOffset(res, body);
                        break;
                    case "thermal-inertia":
                        await SetThermalInertia(res, body);
                        break;
                    case "power-supply":
                        await SetPowerSupply(res, body);
                        break;
                    default:
                        logger.LogWarning("Unknown bliss2-device step: {Step}", step);
                        // Not handled
                        res.SetHandled();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any parse or send failure, including bad numbers or booleans in the body, ends
                // here as a generic EXCEPTION error.
                logger.LogWarning(ex, "Unexpected exception in bliss2-device dispatcher");
                res.SetHandled(ApiResponse.Error("EXCEPTION"));
                res.SetComplete();
            }
        }

        /// <summary>
        /// Calibrate a bliss sensors
        /// </summary>
        /// <param name="res">Dispatch response</param>
        /// <param name="body">Parsed body request</param>
        /// <returns>Async task</returns>
        private async Task Calibrate(DispatchResponse res, JObject body)
        {
            logger.LogTrace("Sending calibration command");

            byte[] cmd = new Bliss2CommandSerializer(this.gwFwVersion)
                                .CreateCalibrateCommand(this.bliss2Address);

            await this.SendCommand(res, body, cmd);
        }

        /// <summary>
        /// Send block command with parameters setup from body request.
        /// </summary>
        /// <param name="res">Dispatch response</param>
        /// <param name="body">Parsed body request</param>
        /// <returns>Async task</returns>
        private async Task SendBlock(DispatchResponse res, JObject body)
        {
            Bliss2BlockParameters blockParameters = null;

            // bool.Parse throws on a missing key, so "enabled" is required; false sends the block
            // command with null parameters.
            bool enabled = bool.Parse((string)body?["enabled"]);
            if (enabled)
            {
                //Minimum and maximum temperatures
                bool isCelsius = bool.Parse((string)body?["isCelsius"]);
                Bliss2TemperatureUnitOfMeasure unit = isCelsius ? Bliss2TemperatureUnitOfMeasure.Celsius : Bliss2TemperatureUnitOfMeasure.Fahrenheit;

                blockParameters = new Bliss2BlockParameters()
                {
                    Max = new Bliss2Temperature(short.Parse((string)body?["max"]), unit, 0),
                    Min = new Bliss2Temperature(short.Parse((string)body?["min"]), unit, 0),
                };
            }

            logger.LogTrace("Sending block command: {Params}", blockParameters);

            byte[] cmd = new Bliss2CommandSerializer(this.gwFwVersion)
                                .CreateBlockCommand(this.bliss2Address, blockParameters);

            await this.SendCommand(res, body, cmd);
        }

        /// <summary>
        /// Set luminosity, from paramaters in the body request
        /// </summary>
        /// <param name="res">Dispatch response</param>
        /// <param name="body">Parsed body request</param>
        /// <returns>Async task</returns>
        private async Task SetLuminosity(DispatchResponse res, JObject body)
        {
            //Manual or auto intensity
            bool isAuto = bool.Parse((string)body?["isAuto"]);
            ushort? intensity = null;

            if (!isAuto)
                intensity = ushort.Parse((string)body?["manualLevel"]);

            var luminosity = new Bliss2Brightness()
            {
                IsAuto = isAuto,
                ManualLevel = intensity,
            };

            logger.LogTrace("Sending luminosity command: {Intensity}", luminosity);

            byte[] cmd = new Bliss2CommandSerializer(this.gwFwVersion)
                                .CreateBrightnessCommand(this.bliss2Address, luminosity);

            await this.SendCommand(res, body, cmd);
        }

        /// <summary>
        /// Launches identification 
        /// </summary>
        /// <param name="res">Dispatch response</param>
        /// <param name="body">Parsed body request</param>
        /// <returns>Async task</returns>
        private async Task IdentifyBliss2(DispatchResponse res, JObject body)
        {
            logger.LogTrace("Sending identification command");

            byte[] cmd = new Bliss2CommandSerializer(this.gwFwVersion)
                                .CreateIdentificationCommand(this.bliss2Address);

            await this.SendCommand(res, body, cmd);
        }

        /// <summary>
        /// Set temperature offset in the bliss, from the body request
        /// </summary>
        /// <param name="res">Dispatch response</param>
        /// <param name="body">Parsed body request</param>
        /// <returns>Async task</returns>
        private async Task SetTemperatureOffset(DispatchResponse res, JObject body)
        {
            int offset = int.Parse((string)body?["temperatureOffset"]);

            logger.LogTrace("Sending temperature offset command: {Offset}", offset);

            byte[] cmd = new Bliss2CommandSerializer(this.gwFwVersion)
                                .CreateTemperatureOffsetCommand(this.bliss2Address, offset);

            await this.SendCommand(res, body, cmd);
        }

        /// <summary>
        /// Set thermal inertia in the bliss, from the body request
        /// </summary>
        /// <param name="res">Dispatch response</param>
        /// <param name="body">Parsed body request</param>
        /// <returns>Async task</returns>
        private async Task SetThermalInertia(DispatchResponse res, JObject body)
        {
            int inertia = int.Parse((string)body?["thermalInertia"]);

            logger.LogTrace("Sending thermal inertia command: {Inertia}", inertia);

            byte[] cmd = new Bliss2CommandSerializer(this.gwFwVersion)
                                .CreateThermalInertiaCommand(this.bliss2Address, inertia);

            await this.SendCommand(res, body, cmd);
        }

        private async Task SetPowerSupply(DispatchResponse res, JObject body)
        {
            // The raw string is wrapped in quotes so the converter reads it as a JSON string
            // token; a quote inside the value breaks the JSON and throws.
            var powerSupply = JsonConvert.DeserializeObject<Bliss2PowerSupply>($"\"{(string)body?["powerSupply"]}\"", new Bliss2PowerSupplyConverter());

            logger.LogTrace("Sending power supply command: {PowerSupply}", powerSupply);

            byte[] cmd = new Bliss2CommandSerializer(this.gwFwVersion)
                                .CreatePowerSupplyCommand(this.bliss2Address, powerSupply);

            await this.SendCommand(res, body, cmd);
        }

        /// <summary>
        /// Send command
        /// </summary>
        /// <param name="res">Dispatch response</param>
        /// <param name="body">Parsed body request</param>
        /// <param name="cmd">Serialized command</param>
        /// <returns>Async task</returns>
        private async Task SendCommand(DispatchResponse res, JObject body, byte[] cmd)
        {
            // A null gatewayData throws here; any channel other than Mqtt goes straight to BLE.
            if (this.gatewayData.Channel == Bliss2Channel.Mqtt)
            {
                logger.LogDebug("Trying sending command via MQTT to gateway {Handle}/{SerialNumber}", gatewayData?.Handle, gatewayData?.SerialNumber);

                // Try MQTT
                CancellationTokenSource linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds)).Token, cts.Token);

                var apiRes = await this.apiService.SendCommand(Guid.Parse(this.gatewayData.Handle), bliss2Address, cmd, linkedCTS.Token);

                // Negative result with success means the gateway came in but had an error
                // We avoid trying BLE in that case
                if (apiRes.IsOk)
                {
                    res.SetHandled(ApiResponse.Ok());
                    res.SetComplete();
                    return;
                }
                else if (apiRes.Data != 0)
                {
                    logger.LogWarning("Gateway {Handle} reached via MQTT, but got an error while communicating with bliss {Serial}: {Error}", gatewayData?.Handle, gatewayData?.SerialNumber, apiRes.Result);

                    res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:MQTT"));
                    res.SetComplete();
                    return;
                }
            }

            logger.LogDebug("Falling back to BLE to send command to gateway {Handle}/{SerialNumber}", gatewayData?.Handle, gatewayData?.SerialNumber);

            // Rebuilds the Bluetooth service, channel and scan service on every fallback,
            // discarding the previous channel.
            await this.InitBluetooth();

            // Connect to gateway to be able to send command
            var bleDevice = await this.ConnectForCommand(body);

            // Connection failed
            if (bleDevice == null)
            {
                logger.LogWarning("Error while connecting to gateway {Handle}/{SerialNumber}", gatewayData?.Handle, gatewayData?.SerialNumber);

                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                res.SetComplete();
                return;
            }

            // Send command
            if (!await this.deviceGatewayChannel.SendGenericCommand(bleDevice, this.secret, this.bliss2Address, cmd))
            {
                logger.LogError("Error while sending command to the gateway {Handle}/{SerialNumber}", gatewayData?.Handle, gatewayData?.SerialNumber);
                res.SetHandled(ApiResponse.Error("GATEWAY-ERROR:BLE"));
                res.SetComplete();
                return;
            }

            res.SetHandled(ApiResponse.Ok());
            res.SetComplete();
        }

        /// <summary>
        /// Connect to the gateway to send commands
        /// </summary>
        /// <param name="body">Parsed body request</param>
        /// <returns>Async task with an IBluetoothDevice param containing the connection result</returns>
        private async Task<IBluetoothDevice> ConnectForCommand(JObject body)
        {
            // Re-reads the serial from the body; it duplicates the check already implied by the
            // stored field and only gates the connect.
            var serialNumber = (string)body?["serialNumber"];

            if (serialNumber == null)
            {
                logger.LogError("Command request does not contain bliss serial number.");
                return null;
            }

            // Connects by the gateway's stored serial number as its address. Uses the session
            // token only, with no timeout, unlike ConnectToGateway, so it can wait until setup or
            // exit cancels it; that cancellation surfaces as an exception in Handle rather than
            // null.
            var bluetoothDevice = await this.deviceGatewayChannel.AwakeAndConnect(gatewayData.SerialNumber, false, this.cts.Token);
            if (bluetoothDevice == null)
            {
                logger.LogError("Error while trying to connect to the gateway to send command.");
                return null;
            }

            return bluetoothDevice;
        }
    }
}
