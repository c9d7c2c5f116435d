/*
 * Handles the actuator steps of a request-dispatch interface, choosing the action from a "step"
 * string in the request body. Actuators are set up, paired, renamed, given humidity thresholds and
 * updated through a gateway, either over Bluetooth with the gateway's stored secret or as commands
 * sent through the API over MQTT. Device and gateway records come from the local store on each
 * call, and server-side registration and pairing go through the API service. The "setup" step
 * creates the cancellation source that every later step reads, so it must run before them. Long
 * steps delay the response and complete it when they finish, whether they succeed or fail.
 */
using Bliss2.Model;
using GarlaVia;
using GarlaVia.Mobile;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velravo.WebApp;
using IPlatformService = Velravo.WebApp.IPlatformService;
using Newtonsoft.Json.Linq;
using Device = Bliss2.Model.Device;

namespace Bliss2
{
	public class ActuatorDispatcher : DispatchAction
	{
		/// <summary>
		/// Seconds allowed for a gateway Bluetooth connect and for each MQTT command send before
		/// their linked token cancels.
		/// </summary>
		private const int ConnectTimeoutSeconds = 30;
		/// <summary>
		/// Number of firmware-version polls after a firmware transfer; with attemptDelay this gives
		/// up to 6 × 30 s = 180 s of waiting.
		/// </summary>
		private const int maxAttempts = 6;
		/// <summary>
		/// Milliseconds used both as the wait between firmware-version polls and as the
		/// cancel-after time for an MQTT actuator add.
		/// </summary>
		private const int attemptDelay = 30 * 1000; // 30 s


		private readonly IServiceProvider serviceProvider;
		private readonly ApiService apiService;
		private readonly Bliss2BleService bliss2BleService;
		private readonly IBluetoothServiceAccessor bluetoothServiceAccessor;
		private readonly IPlatformService platformService;
		private readonly Bliss2Store store;
		private readonly FinderApiService finderApiService;
		private readonly ILogger<ActuatorDispatcher> logger;

		/// <summary>
		/// Cancellation source shared by every step. "setup" replaces it after cancelling the
		/// previous one. If "setup" has not run, reading cts.Token throws, and the surrounding
		/// catch turns that into an error response.
		/// </summary>
		private CancellationTokenSource cts;
		/// <summary>
		/// Cancels an MQTT add still waiting for its 30 s window; set by PairActuator and cancelled
		/// at the start of each "connect".
		/// </summary>
		private CancellationTokenSource mqttAddCts;

		public ActuatorDispatcher(IServiceProvider serviceProvider, ApiService apiService, Bliss2BleService bliss2BleService, IBluetoothServiceAccessor bluetoothServiceAccessor, IPlatformService platformService, FinderApiService finderApiService, ILogger<ActuatorDispatcher> logger)
		{
			this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
			this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
			this.bliss2BleService = bliss2BleService ?? throw new ArgumentNullException(nameof(bliss2BleService));
			this.bluetoothServiceAccessor = bluetoothServiceAccessor ?? throw new ArgumentNullException(nameof(bluetoothServiceAccessor));
			this.platformService = platformService ?? throw new ArgumentNullException(nameof(platformService));
			this.finderApiService = finderApiService ?? throw new ArgumentNullException(nameof(finderApiService));
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		/// <summary>
		/// Reads every parameter as an optional string, so a missing key or a missing body gives
		/// null rather than an exception. A step that needs an absent value fails later inside its
		/// own handling.
		/// </summary>
		public override async Task Handle(DispatchRequest req, DispatchResponse res)
		{
			JObject parameters = req.ParseBody();
			string step = (string)parameters?["step"];
			string serialNumber = (string)parameters?["serialNumber"];
			string actuatorHandle = (string)parameters?["actuatorHandle"];
			string homeHandle = (string)parameters?["homeHandle"];
			string gatewayHwAddress = (string)parameters?["gatewayHwAddress"];
			string gatewayHandle = (string)parameters?["gatewayHandle"];
			string timezone = (string)parameters?["timezone"]; // IANA ID
			string name = (string)parameters?["name"];
			string settingsJson = (string)parameters?["settings"];
			// TryParse on a missing or non-boolean value leaves addViaMqtt false, which selects
			// the Bluetooth path.
			bool.TryParse((string)parameters?["addViaMqtt"], out var addViaMqtt);

			// Settings are deserialized for every step, even steps that ignore them.
			ActuatorSettings settings = ActuatorSettingsExtensions.Deserialize(settingsJson);
			try
			{
				switch (step)
				{
					case "setup":
						// Delay keeps the response open across the awaits below until SetComplete
						// is called.
						res.Delay();
						// esto se llama al volver a foreground
						cts?.Cancel();
						// Cancelling first stops work still running on the old token, for example
						// a connect or pair started before the app left the foreground.
						cts = new CancellationTokenSource();
						await SetupEnvironmentConfiguration(isEntering: true);
						res.SetHandled(ApiResponse.Ok());
						res.SetComplete();
						return;
					// Reverses "setup": lets the screen turn off and hands Bluetooth back to the
					// background BLE service.
					case "exit":
						res.Delay();
						await SetupEnvironmentConfiguration(isEntering: false);
						res.SetHandled(ApiResponse.Ok());
						res.SetComplete();
						return;
					case "register":
						res.Delay();
						// Registers the serial number with the server and returns the new handle
						// that later "pair", "rename" and "humidity-edit" calls pass as
						// actuatorHandle.
						var apiRegisterResponse = await apiService.RegisterActuator(serialNumber, name, homeHandle, settings, timezone);
						if (apiRegisterResponse.IsError)
						{
							res.SetHandled(ApiResponse.Error("ERROR-REGISTER"));
						}
						else
						{
							res.SetHandled(ApiResponse.Ok(new { actuatorHandle = apiRegisterResponse.Data.Handle }));
						}
						res.SetComplete();
						break;
					case "connect":
						// conecta a la pasarela
						res.Delay();
						// Each UI-thread step has its own try/catch/finally, because an exception
						// inside the lambda is not caught by the outer catch in the same way, and
						// SetComplete must run whatever happens.
						await platformService.RunOnUiThread(async () =>
						{
							try
							{
								mqttAddCts?.Cancel();
								// With MQTT only the server-side link to the gateway is checked;
								// gatewayHandle must parse as a Guid or the exception becomes a
								// generic error.
								if (addViaMqtt)
								{
									// Over Bluetooth, ConnectToGateway returns null instead of
									// throwing on timeout or failure, so null maps to ERROR-BLE.
									if (await apiService.VerifyMqttConnection(Guid.Parse(gatewayHandle), cts.Token))
									{
										res.SetHandled(ApiResponse.Ok());
									}
									else
									{
										res.SetHandled(ApiResponse.Error("ERROR-MQTT"));
									}
								}
								else
								{
									// ConnectToGateway maneja el TimeoutException
									if (await ConnectToGateway(gatewayHwAddress, cts.Token) != null)
									{
										res.SetHandled(ApiResponse.Ok());
									}
									else
									{
										res.SetHandled(ApiResponse.Error("ERROR-BLE"));
									}
								}
							}
							catch (Exception ex)
							{
								logger.LogWarning(ex, "Unexpected exception on UI thread while connecting to gateway");
								res.SetHandled(ApiResponse.Error());
							}
							finally
							{
								res.SetComplete();
							}
						});
						break;
					case "pair":
						// pareja la pasarela con ese actuador (aunque el actuador se haya añadido por mqtt, el handshake es por BLE)
						res.Delay();
						await platformService.RunOnUiThread(async () =>
						{
							try
							{
								// PairActuator returns the full response, including specific error
								// codes such as ERROR-ACT-MQTT or the signature errors.
								res.SetHandled(await PairActuator(actuatorHandle, serialNumber, name, settings, gatewayHwAddress, gatewayHandle, addViaMqtt, cts.Token));
							}
							catch (Exception ex)
							{
								logger.LogWarning(ex, "Unexpected exception on UI thread while pairing actuator to gateway");
								res.SetHandled(ApiResponse.Error());
							}
							finally
							{
								res.SetComplete();
							}
						});						
						break;
					case "rename":
						res.Delay();
						await platformService.RunOnUiThread(async () =>
						{
							try
							{
								res.SetHandled(await RenameActuator(actuatorHandle, name, cts.Token));
							}
							catch (Exception ex)
							{
								logger.LogWarning(ex, "Unexpected exception on UI thread while renaming actuator");
								res.SetHandled(ApiResponse.Error());
							}
							finally
							{
								res.SetComplete();
							}
						});
						break;
					case "humidity-edit":
						res.Delay();
						await platformService.RunOnUiThread(async () =>
						{
							try
							{
								res.SetHandled(await SendHumidityParameters(actuatorHandle, settings, cts.Token));
							}
							catch (Exception ex)
							{
								logger.LogWarning(ex, "Unexpected exception on UI thread while sending humidity parameters");
								res.SetHandled(ApiResponse.Error());
							}
							finally
							{
								res.SetComplete();
							}
						});
						break;
					case "firmware-params":
						// Passes the firmware check result straight to the response, without the
						// Delay/Complete pairing used by the other async steps.
						res.SetHandled(await DownloadFirmware(serialNumber));
						break;
					case "firmware-update":
						var downloadUrl = (string)parameters?["downloadUrl"];
						// These two keys are read only for this step; a missing firmwareVersion
						// fails the cast, and the outer catch reports EXCEPTION.
						var firmwareVersion = (int)parameters?["firmwareVersion"];
						// Uses the request's own service provider so that progress reports go to
						// this request's progress sink.
						res.SetHandled(await UpdateFirmware(serialNumber, gatewayHandle, downloadUrl, firmwareVersion, req.RequestServices, cts.Token));
						break;
					default:
						logger.LogWarning("Unknown actuator step: {Step}", step);
						// An unknown or missing step is answered with a null JSON body rather than
						// an ApiResponse error.
						res.SetHandled(null, "application/json", "utf-8");
						break;
				}
			}
			catch (Exception ex)
			{
				// Catches failures of the steps that are awaited directly here, such as register,
				// firmware or parameter errors, and always completes the response.
				logger.LogWarning(ex, "Unexpected exception in actuator dispatcher");
				res.SetHandled(ApiResponse.Error("EXCEPTION"));
				res.SetComplete();
			}
		}

		/// <summary>
		/// Returns the connected gateway device, or null on any failure. Callers treat null as
		/// "gateway not reachable" and never see the exception.
		/// </summary>
		private async Task<IBluetoothDevice> ConnectToGateway(string address, CancellationToken cancellationToken)
		{
			// A fresh channel is built on each call around the current Bluetooth service.
			var gatewayChannel = new DeviceGatewayChannel(await bluetoothServiceAccessor.GetBluetoothService(), logger);

			// El timeout es para detectar que no encontramos la pasarela; se hace en este nivel para poder
			// informar: si se hace en un nivel superior se cancela todo
			// Si nos hemos equivocado y ese no es el dispositivo finaly connect -> desconnect genera una excepción
			// que estamos capturando y no nos interesa informarla
			var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds)).Token, cancellationToken);
			// The linked token above fires when either 30 s pass or the caller's token is
			// cancelled, so a lost gateway ends this call without cancelling the caller's wider
			// operation.
			IBluetoothDevice device;
			try
			{
				device = await gatewayChannel.AwakeAndConnect(address, false, linkedToken.Token);
			}
			catch (Exception ex)
			{
				// Cancellation, including the 30 s timeout, is expected and not logged; every
				// other exception is logged as a warning. Both give null.
				device = null;

				// No tratamos el caso del TimeoutException porque se avisa en otro sitio
				if (!(ex is TaskCanceledException)) // Timeout
				{
					logger.LogWarning(ex, "Unexpected exception");
				}
			}

			return device;
		}

		/// <summary>
		/// Gets ActuatorData either from an MQTT add reply or from a Bluetooth pairing sequence,
		/// then registers the pairing and its measures with the server. The Bluetooth exchange is
		/// needed even when the actuator was added over MQTT.
		/// </summary>
		private async Task<ApiResponse> PairActuator(string actuatorHandle, string serialNumber, string name, ActuatorSettings settings, string gatewayHwAddress, string gatewayHandle, bool addViaMqtt, CancellationToken cancellationToken)
		{
			ActuatorData actuatorData;

			// añade el actuador vía mqtt, requiere una firma JWT
			if (addViaMqtt)
			{
				// A new 30 s window for the add; "connect" can cancel it via mqttAddCts, and
				// "setup" via cts, since both tokens are linked.
				mqttAddCts = new CancellationTokenSource();
				mqttAddCts.CancelAfter(attemptDelay);

				// The serial number is parsed as an actuator address; a string that does not parse
				// throws and is reported as a generic error by the caller's catch.
				var actuatorAddUpdate = await apiService.AddActuator(name, Guid.Parse(gatewayHandle), Bliss2Address.Parse(serialNumber, Bliss2DeviceType.Actuator), settings, CancellationTokenSource.CreateLinkedTokenSource(cts.Token, mqttAddCts.Token).Token);
				if (actuatorAddUpdate == null)
				{
					return ApiResponse.Error("ERROR-ACT-MQTT");
				}
				// A signature rejection gets its own code so the caller can tell it apart from a
				// timeout or a missing reply.
				if (actuatorAddUpdate.CurrentStatus == ActuatorAddUpdate.Status.InvalidSignature)
				{
					return ApiResponse.Error("ERROR-ACT-WRONG-SIGNATURE");
				}

				// The reply payload is JSON; a null result from deserializing is treated the same
				// as no reply.
				actuatorData = JsonConvert.DeserializeObject<ActuatorData>(actuatorAddUpdate.Data);
				if (actuatorData == null)
				{
					return ApiResponse.Error("ERROR-ACT-MQTT");
				}
			}
			else  // añade el actuador vía BLE
			{
				// Leemos los datos de la pasarela de la base de datos local
				var gateway = await LoadDevice(gatewayHandle);
				// The gateway must already be in the local store, because its secret signs every
				// Bluetooth command below.
				if (gateway == null)
				{
					logger.LogWarning("Cannot find gateway {Handle} in local database", gatewayHandle);
					return ApiResponse.Error();
				}
				// Guards against pairing through a different gateway than the handle names. The
				// comparison ignores case, so addresses differing only in letter case match.
				if (!gateway.SerialNumber.Equals(gatewayHwAddress, StringComparison.InvariantCultureIgnoreCase))
				{
					logger.LogWarning("Gateway {Handle} has address {HwAddress}, not {WrongHwAddress}", gatewayHandle, gateway.SerialNumber, gatewayHwAddress);
					return ApiResponse.Error();
				}
				// The stored secret is Base64; the decoded bytes are passed with each command to
				// the gateway.
				byte[] secret = Convert.FromBase64String(gateway.Secret);

				// Connecting happens only after the local checks pass, so bad input fails fast
				// without a Bluetooth scan.
				var gwDevice = await ConnectToGateway(gatewayHwAddress, cancellationToken);
				if (gwDevice == null)
				{
					logger.LogWarning("Cannot connect to gateway {GatewayAddress} to pair actuator {ActuatorAddress}", gatewayHwAddress, serialNumber);
					return ApiResponse.Error("ERROR-BLE");
				}
				var gatewayChannel = new DeviceGatewayChannel(await bluetoothServiceAccessor.GetBluetoothService(), logger);
				var actuatorAddress = Bliss2Address.Parse(serialNumber, Bliss2DeviceType.Actuator);
				// The commands run in a fixed order: open acquisition, pair, name, humidity when
				// it applies, close acquisition, read state. Each failure stops the sequence and
				// returns that command's mapped error.
				var result = await gatewayChannel.SendActuatorAcquisition(gwDevice, secret, actuatorAddress, true);
				if (result != DeviceGatewayChannel.CommandResult.Success)
				{
					logger.LogWarning("Error while sending acquisition start command to gateway {GwHandle} for actuator {SerialNumber}: {Result}", gatewayHandle, serialNumber, result);
					return GetGatewayErrorResponse(result, false);
				}
				// Pair and humidity commands pass true to GetGatewayErrorResponse, because a
				// signature failure there is reported against the actuator, while the acquisition
				// and name commands report it against the gateway.
				result = await gatewayChannel.SendPairActuator(gwDevice, secret, actuatorAddress, settings);
				if (result != DeviceGatewayChannel.CommandResult.Success)
				{
					logger.LogWarning("Error while sending pairing command to gateway {GwHandle} for actuator {SerialNumber}: {Result}", gatewayHandle, serialNumber, result);
					return GetGatewayErrorResponse(result, true);
				}
				result = await gatewayChannel.SendActuatorName(gwDevice, secret, actuatorAddress, name);
				if (result != DeviceGatewayChannel.CommandResult.Success)
				{
					logger.LogWarning("Error while sending name command to gateway {GwHandle} for actuator {SerialNumber}: {Name}: {Result}", gatewayHandle, serialNumber, name, result);
					return GetGatewayErrorResponse(result, false);
				}
				// Humidity thresholds are sent only in humidifier or dehumidifier mode; other
				// modes skip this step.
				if (settings.Mode == ActuatorMode.Humidifier || settings.Mode == ActuatorMode.Dehumidifier)
				{
					result = await gatewayChannel.SendActuatorHumidityChange(gwDevice, secret, actuatorAddress, settings);
					if (result != DeviceGatewayChannel.CommandResult.Success)
					{
						logger.LogWarning("Error while sending humidity parameters to gateway {GwHandle} for actuator {SerialNumber}: {Result}", gatewayHandle, serialNumber, result);
						return GetGatewayErrorResponse(result, true);
					}
				}
				result = await gatewayChannel.SendActuatorAcquisition(gwDevice, secret, actuatorAddress, false);
				if (result != DeviceGatewayChannel.CommandResult.Success)
				{
					logger.LogWarning("Error while sending acquisition end command to gateway {GwHandle} for actuator {SerialNumber}: {Result}", gatewayHandle, serialNumber, result);
					return GetGatewayErrorResponse(result, false);
				}
				// The state read supplies the Measures that the server pairing below needs; null
				// here means no usable state came back.
				actuatorData = await gatewayChannel.SendGetActuatorState(gwDevice, secret, actuatorAddress);
				if (actuatorData == null)
				{
					logger.LogWarning("Error while sending humidity parameters to gateway {GwHandle} for actuator {SerialNumber}: {Result}", gatewayHandle, serialNumber, result);
					return GetGatewayErrorResponse(result, false);
				}
			}

			// Both paths meet here with actuatorData set, so the server always receives the
			// measures that came from the device.
			var apiResponse = await apiService.PairActuator(actuatorHandle, gatewayHandle, settings, actuatorData.Measures);
			if (apiResponse.IsError)
			{
				logger.LogWarning("Error while pairing actuator {Actuator} on server", actuatorHandle);
				return ApiResponse.Error("ERROR-API");
			}

			// The handle returned by the server is passed back to the caller.
			return ApiResponse.Ok(new { actuatorHandle = apiResponse.Data.Handle });
		}

		/// <summary>
		/// Sends a new name to a stored actuator. It tries MQTT first when the actuator uses that
		/// channel, and falls back to Bluetooth through its gateway if the MQTT send is not Ok.
		/// </summary>
		private async Task<ApiResponse> RenameActuator(string actuatorHandle, string name, CancellationToken cancellationToken)
		{
			if (name == null)
			{
				logger.LogWarning("Actuator name is null");
				return ApiResponse.Error("INVALID-PARAMS");
			}

			// Leemos los datos del actuador de la base de datos local
			Device actuator = await LoadDevice(actuatorHandle);
			if (actuator == null)
			{
				logger.LogWarning("Actuator {Handle} not found to send new name", actuatorHandle);
				return ApiResponse.Error("INVALID-ACTUATOR");
			}
			// The address comes from the stored serial number, not from request input.
			var actuatorAddress = Bliss2Address.Parse(actuator.SerialNumber, Bliss2DeviceType.Actuator);

			// Leemos los datos de la pasarela de la base de datos local
			var gateway = await LoadDevice(actuator.GatewayHandle);
			if (gateway == null)
			{
				logger.LogWarning("Cannot find gateway {Handle} in local database", actuator.GatewayHandle);
				return ApiResponse.Error();
			}

			// A failed MQTT send only logs and falls through to the Bluetooth path below, so an
			// MQTT actuator can still be renamed when the gateway is in range.
			if (actuator.Channel == Bliss2Channel.Mqtt)
			{
				// The command bytes are built for the gateway's firmware version, read from the
				// gateway's stored measures.
				byte[] command = new ActuatorCommandSerializer(gateway.Measures.Deserialize().FirmwareVersion).CreateSetNameCommand(actuatorAddress, name);
				// Limits the MQTT send to 30 s, while still ending early if the shared token is
				// cancelled.
				var cancellationTokenSend = CancellationTokenSource.CreateLinkedTokenSource(new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds)).Token, cancellationToken);
				var apiCommandResponse = await apiService.SendCommand(Guid.Parse(gateway.Handle), actuatorAddress, command, cancellationTokenSend.Token);
				if (apiCommandResponse.IsOk)
				{
					return ApiResponse.Ok();
				}
				logger.LogWarning("Error while sending actuator rename to gateway {GwHandle} for actuator {SerialNumber} through MQTT", gateway.Handle, actuator.SerialNumber);
			}

			// Bluetooth path: used directly for non-MQTT actuators and as a fallback for MQTT
			// ones.
			byte[] secret = Convert.FromBase64String(gateway.Secret);
			var gwDevice = await ConnectToGateway(gateway.SerialNumber, cancellationToken);
			if (gwDevice == null)
			{
				logger.LogWarning("Cannot connect to gateway {GatewayAddress} to send new name to actuator {ActuatorAddress}", gateway.SerialNumber, actuator.SerialNumber);
				return ApiResponse.Error("ERROR-BLE");
			}
			var gatewayChannel = new DeviceGatewayChannel(await bluetoothServiceAccessor.GetBluetoothService(), logger);
			var result = await gatewayChannel.SendActuatorName(gwDevice, secret, actuatorAddress, name);
			if (result != DeviceGatewayChannel.CommandResult.Success)
			{
				logger.LogWarning("Error while sending name to gateway {GwHandle} for actuator {SerialNumber}: {Result}", gateway.Handle, actuator.SerialNumber, result);
				return GetGatewayErrorResponse(result, true);
			}
			return ApiResponse.Ok();
		}

		/// <summary>
		/// Same lookup, MQTT-then-Bluetooth fallback and error mapping as RenameActuator, but it
		/// sends the humidity thresholds taken from settings.
		/// </summary>
		private async Task<ApiResponse> SendHumidityParameters(string actuatorHandle, ActuatorSettings settings, CancellationToken cancellationToken)
		{
			// A missing humidity block and a block that fails its own check both give
			// INVALID-PARAMS before any store or device access.
			if (settings.Humidity == null || !settings.Humidity.Value.IsValid(logger))
			{
				logger.LogWarning("Humidity parameters are invalid: {Params}", settings.Humidity);
				return ApiResponse.Error("INVALID-PARAMS");
			}

			// Leemos los datos del actuador de la base de datos local
			Device actuator = await LoadDevice(actuatorHandle);
			if (actuator == null)
			{
				logger.LogWarning("Actuator {Handle} not found to send humidity parameters", actuatorHandle);
				return ApiResponse.Error("INVALID-ACTUATOR");
			}
			var actuatorAddress = Bliss2Address.Parse(actuator.SerialNumber, Bliss2DeviceType.Actuator);

			// Leemos los datos de la pasarela de la base de datos local
			var gateway = await LoadDevice(actuator.GatewayHandle);
			if (gateway == null)
			{
				logger.LogWarning("Cannot find gateway {Handle} in local database", actuator.GatewayHandle);
				return ApiResponse.Error();
			}

			// Only the lower and upper thresholds go into the MQTT command, whereas the Bluetooth
			// command below receives the whole settings object.
			if (actuator.Channel == Bliss2Channel.Mqtt)
			{
				byte[] command = new ActuatorCommandSerializer(gateway.Measures.Deserialize().FirmwareVersion).CreateChangeHumidity(actuatorAddress, settings.Humidity.Value.InfThreshold, settings.Humidity.Value.SupThreshold);
				var cancellationTokenSend = CancellationTokenSource.CreateLinkedTokenSource(new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds)).Token, cancellationToken);
				var apiCommandResponse = await apiService.SendCommand(Guid.Parse(gateway.Handle), actuatorAddress, command, cancellationTokenSend.Token);
				if (apiCommandResponse.IsOk)
				{
					return ApiResponse.Ok();
				}
				logger.LogWarning("Error while sending humidity parameters to gateway {GwHandle} for actuator {SerialNumber} through MQTT", gateway.Handle, actuator.SerialNumber);
			}

			// Reached for non-MQTT actuators or when the MQTT command is not Ok.
			byte[] secret = Convert.FromBase64String(gateway.Secret);
			var gwDevice = await ConnectToGateway(gateway.SerialNumber, cancellationToken);
			if (gwDevice == null)
			{
				logger.LogWarning("Cannot connect to gateway {GatewayAddress} to send humidity parameters to actuator {ActuatorAddress}", gateway.SerialNumber, actuator.SerialNumber);
				return ApiResponse.Error("ERROR-BLE");
			}
			var gatewayChannel = new DeviceGatewayChannel(await bluetoothServiceAccessor.GetBluetoothService(), logger);
			var result = await gatewayChannel.SendActuatorHumidityChange(gwDevice, secret, actuatorAddress, settings);
			if (result != DeviceGatewayChannel.CommandResult.Success)
			{
				logger.LogWarning("Error while sending humidity parameters to gateway {GwHandle} for actuator {SerialNumber}: {Result}", gateway.Handle, actuator.SerialNumber, result);
				return GetGatewayErrorResponse(result, true);
			}
			return ApiResponse.Ok();
		}

		/// <summary>
		/// Maps a failed gateway command result to an API error code; the flag picks between the
		/// actuator and gateway wording for signature failures.
		/// </summary>
		private ApiResponse GetGatewayErrorResponse(DeviceGatewayChannel.CommandResult result, bool isActuatorRecipient)
		{
			var error = "";
			// Only WrongSignature, ErrorBle and ErrorSubghz have codes; any other result leaves
			// error at its initial value.
			switch (result)
			{
				case DeviceGatewayChannel.CommandResult.WrongSignature:
					error = isActuatorRecipient ? "ERROR-ACT-WRONG-SIGNATURE" : "ERROR-GW-WRONG-SIGNATURE";
					break;
				case DeviceGatewayChannel.CommandResult.ErrorBle:
					error = "ERROR-BLE";
					break;
				case DeviceGatewayChannel.CommandResult.ErrorSubghz:
					error = "ERROR-SUBGHZ";
					break;
			}
			return ApiResponse.Error(error);
		}

		/// <summary>
		/// Resolves the store inside a new DI scope on each call, so the store's lifetime is
		/// bounded by this lookup.
		/// </summary>
		private async Task<Device> LoadDevice(string handle)
		{
			using var scope = serviceProvider.CreateScope();
			var store = scope.ServiceProvider.GetRequiredService<Bliss2Store>();
			// Returns null when no device has the handle; SingleOrDefault throws if two devices
			// share it.
			return (await store.GetDevices()).SingleOrDefault(g => g.Handle == handle);
		}


		/// <summary>
		/// Entering keeps the screen on and disables the background BLE service so it does not
		/// compete for the Bluetooth connection; leaving does the reverse.
		/// </summary>
		private async Task SetupEnvironmentConfiguration(bool isEntering)
		{
			platformService.SetKeepScreenOn(isEntering);
			await bliss2BleService.SetEnabled(!isEntering, true);
		}

		/// <summary>
		/// Asks the firmware API about an update for this serial number, passing a fixed identifier
		/// string and 0 as the other arguments.
		/// </summary>
		private Task<ApiResult<FirmwareUpdateData>> DownloadFirmware(string serialNumber)
		{
			return finderApiService.CheckFirmwareUpdate("1321-8-230-S000", serialNumber, 0);
		}

		/// <summary>
		/// Downloads the firmware image and sends it to the actuator through the gateway over
		/// Bluetooth, then polls the actuator state until it reports the expected version. Progress
		/// goes to the request's progress sink, and environment setup is always undone at the end.
		/// </summary>
		private async Task<ApiResponse> UpdateFirmware(string serialNumber, string gatewayHandle, string downloadUrl, int firmwareVersion, IServiceProvider serviceProvider, CancellationToken cancellationToken)
		{
			var actuatorAddress = Bliss2Address.Parse(serialNumber, Bliss2DeviceType.Actuator);
			// GetRequiredService throws if no progress sink is registered for this request, and
			// the outer Handle catch reports that.
			var progress = serviceProvider.GetRequiredService<IProgress<ProgressState>>();

			// Progress starts at 0 before the download, so the UI shows the step even while the
			// image is being fetched.
			progress.Report("FIRMWARE-UPDATE", 0);
			// The download comes before any gateway lookup or Bluetooth work, so a bad URL fails
			// without waking the environment.
			var apiResponse = await finderApiService.DownloadFirmwareUpdate(downloadUrl);
			if (apiResponse.IsError)
			{
				return ApiResponse.Error("GATEWAY-ERROR:FIRMWARE");
			}

			//Leemos los datos de la pasarela de la base de datos local
			Device gateway = await LoadDevice(gatewayHandle);
			// The gateway lookup and secret decode also run before the environment is set up,
			// keeping the try/finally below limited to the Bluetooth part.
			if (gateway == null)
			{
				logger.LogWarning("Cannot find gateway {Handle} in local database", gatewayHandle);
				return ApiResponse.Error();
			}
			byte[] secret = Convert.FromBase64String(gateway.Secret);

			// Wake up environment
			await SetupEnvironmentConfiguration(isEntering: true);
			// Everything after setup is inside try/finally, so the screen and background BLE
			// settings are restored on success, on failure and on exceptions.
			try
			{
				// A null device means the connect timed out or failed; the finally block still
				// restores the environment.
				var device = await ConnectToGateway(gateway.SerialNumber, cancellationToken);
				if (device == null)
				{
					return ApiResponse.Error("GATEWAY-ERROR:BLE");
				}
				var gatewayChannel = new DeviceGatewayChannel(await bluetoothServiceAccessor.GetBluetoothService(), logger);

				//Actualización de firmware
				if(!await gatewayChannel.SendBliss2Firmware(device, secret, actuatorAddress, apiResponse.Data, progress))
				{
					return ApiResponse.Error("GATEWAY-ERROR:FIRMWARE");
				}
				// 100 is reported once the transfer is done, before the version check that
				// follows.
				progress.Report("FIRMWARE-UPDATE", 100);

				// Example: if the new version appears on the third poll, the loop breaks with
				// attemptsCount 2 and returns Ok. If it never appears, each of the 6 polls is
				// followed by a 30 s wait, attemptsCount reaches 6, and VERIFY is returned.
				int attemptsCount = 0;
				while (attemptsCount < maxAttempts)
				{
					// Comprobación de la versión de firmware que reporta el gateway cuando esta en modo BLE
					// Si no coincide, se espera un rato y se vuelve a intentar hasta que coincida
					var actuatorData = await gatewayChannel.SendGetActuatorState(device, secret, actuatorAddress);
					// A null state counts as a mismatch and is retried rather than failing at
					// once.
					if (actuatorData?.Measures.FirmwareVersion == firmwareVersion)
					{
						break; // Si coincide, dejamos de esperar
					}

					// The wait also runs after the last failed poll, before the count reaches
					// maxAttempts.
					await Task.Delay(attemptDelay);
					attemptsCount++;
				}
				if (attemptsCount == maxAttempts)
				{
					return ApiResponse.Error("GATEWAY-ERROR:VERIFY");
				}
				return ApiResponse.Ok();
			}
			catch (Exception)
			{
				// Any exception, including cancellation of the shared token, becomes a generic
				// error instead of reaching Handle's catch.
				return ApiResponse.Error();
			}
			finally
			{
				// Always undoes the setup from above, whatever result is returned.
				await SetupEnvironmentConfiguration(isEntering: false);
			}
		}


	}
}
