/*
 * Bridges requests from the app's dispatch layer to three back ends: HTTP endpoints of the server
 * API, a streaming hub connection held by ISyncClient, and the local Bliss2Store and platform
 * services. Each nested DispatchAction handler resolves ApiService from the request's services,
 * deserializes its arguments, calls one method and writes the returned ApiResponse with Ok. The
 * HTTP methods share CreateHttpClient, which refreshes authentication on every call and attaches a
 * bearer token when one exists; they log failures and return ApiResponse.Error results rather than
 * throwing, apart from their null-argument checks. Registration methods touch the store only after
 * the server reports success, bracketing writes with Lock and Release. Streaming methods use
 * ISyncClient.Connection, which Signin, CheckAuthentication and RequestSyncForecast open through
 * Connect(true).
 */
using Bliss2.Model;
using Velravo.Sync.Client;
using Velravo.WebApp;
using IPlatformService = Velravo.WebApp.IPlatformService;
using GarlaVia;
using GarlaVia.Mobile;
using GraphQL;
using Gluon;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IServiceProvider = System.IServiceProvider;

namespace Bliss2 {

	public class ApiService {
		private readonly IHttpClientFactory httpClientFactory;
		private readonly IServiceProvider serviceProvider;
		private readonly AuthenticationService authenticationService;
		/// <summary>
		/// Settings read here: EndPoint as the default base address, AccountsEndPoint for account
		/// registration, and MapsApiKey, which SysInfo hands back to the caller.
		/// </summary>
		private readonly ApiServiceOptions options;
		private readonly ILogger<ApiService> logger;

		/// <summary>
		/// Preference key under which RecordLastHouseHandler saves the most recently chosen house
		/// handle.
		/// </summary>
		public const string LastHousePreferenceKey = "last-house";

		/// <summary>
		/// Every dependency except the logger is required; a null one fails construction with
		/// ArgumentNullException.
		/// </summary>
		public ApiService(IServiceProvider serviceProvider, AuthenticationService authenticationService, IHttpClientFactory httpClientFactory, IOptions<ApiServiceOptions> options, ILogger<ApiService> logger) {
			this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
			this.authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
			this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
			this.options = options.Value ?? throw new ArgumentNullException(nameof(options));
			this.logger = logger;
		}

		/// <summary>
		/// Runs one full synchronization through the sync client and reports Ok once it completes;
		/// a failure propagates as an exception rather than as an error response. RegisterBliss1
		/// and RegisterBliss2Device call this after the server accepts a device.
		/// </summary>
		public async Task<ApiResponse> Sync() {
			var client = serviceProvider.GetRequiredService<ISyncClient>();
			await client.Sync();
			return ApiResponse.Ok();
		}

		/// <summary>
		/// Fetches device history over two server streams and returns them together. Any exception,
		/// including a missing connection or cancellation, discards whatever was already collected
		/// and yields an error response whose code and data are both null.
		/// </summary>
		public async Task<ApiResponse<ApiServiceSyncHistoryResponse>> SyncDeviceHistory(ApiServiceSyncHistoryRequest args, CancellationToken cancellationToken) {
			var dailies = new List<SyncDailyHistoryV2>();
			var monthlies = new List<SyncMonthlyHistoryV2>();

			try {
				var client = serviceProvider.GetRequiredService<ISyncClient>();
				if (client.Connection == null) {
					throw new InvalidOperationException("Sync connection is not opened.");
				}

				var store = serviceProvider.GetRequiredService<Bliss2Store>();

				// Both streams are requested before either is read, centred on SelectedDate: with
				// Delta 3 the daily window runs from three days before to three days after, and
				// the monthly one from three months before to three months after. With Delta 0
				// both bounds equal SelectedDate.
				var result = await client.Connection.StreamAsChannelCoreAsync("GetDailyHistoryV2", typeof(SyncDailyHistoryV2), new object[] { args.AppDeviceHandle, args.SelectedDate.AddDays(-args.Delta), args.SelectedDate.AddDays(args.Delta) }, cancellationToken);
				var result2 = await client.Connection.StreamAsChannelCoreAsync("GetMonthlyHistoryV2", typeof(SyncMonthlyHistoryV2), new object[] { args.AppDeviceHandle, args.SelectedDate.AddMonths(-args.Delta), args.SelectedDate.AddMonths(args.Delta) }, cancellationToken);

				// The daily channel is drained to completion before the monthly one is touched, so
				// monthly items are only read after the daily stream ends. An item that is not a
				// SyncDailyHistoryV2 becomes a null entry through the as cast.
				while (await result.WaitToReadAsync()) {
					while (result.TryRead(out var item)) {
						var history = item as SyncDailyHistoryV2;
						dailies.Add(history);
					}
				}

				while (await result2.WaitToReadAsync()) {
					while (result2.TryRead(out var item)) {
						var history = item as SyncMonthlyHistoryV2;
						monthlies.Add(history);
					}
				}
			} catch (Exception ex) {
				// Written to standard error rather than through the injected logger.
				Console.Error.WriteLine($"Error while retrieving history: {ex.ToString()}");
				return ApiResponse.Error<ApiServiceSyncHistoryResponse>(null, null);
			}

			return ApiResponse.Ok(new ApiServiceSyncHistoryResponse() {
				Dailies = dailies,
				Monthlies = monthlies,
			});
		}

		/// <summary>
		/// Gathers application and platform details plus the client id, the configured maps API key
		/// and the current tracking authorization status into one anonymous object, whose property
		/// names come from the local variable names (appName, appVersion and so on).
		/// </summary>
		public async Task<ApiResponse> SysInfo() {
			var platform = serviceProvider.GetRequiredService<IPlatformService>();
			var appName = platform.ApplicationName;
			var appVersion = platform.ApplicationVersion;
			var appBuild = platform.ApplicationBuild;
			var appLang = platform.PlatformLanguage;
			var appTz = platform.PlatformTimezone;
			var clientId = await authenticationService.GetClientIdAsync();
			var mapsApiKey = options.MapsApiKey;
			var ofaStatus = await platform.CheckTrackingAuthorizationStatus();

			var data = new { appName, appVersion, appBuild, appLang, appTz, clientId, mapsApiKey, ofaStatus };
			return ApiResponse.Ok(data);
		}

		/// <summary>
		/// Signs in with the given arguments, then on success starts from an empty local database
		/// and asks the server for a sync forecast. The response reports validity, whether the
		/// server was unreachable, and the user's email and full name. The scope the caller asked
		/// for is logged before being replaced.
		/// </summary>
		public async Task<ApiResponse> Signin(SigninArguments args) {
			logger.LogInformation("Signin: method = {Method}, username = {Username}, scope = {Scope}", args.Method, args.Username, args.Scope);

			var method = args.Method;

			// The requested OpenID scopes are not authorized, lets replace 
			// all of them forcibly
			//
			args.Scope = "openid offline_access profile email";

			var result = await authenticationService.SigninAsync(args);

			if (result.IsValid()) {
				logger.LogInformation("Signin: SUCCESS; user id = {UserId})", result.UserId);

				var platform = serviceProvider.GetRequiredService<IPlatformService>();
				// Order matters: the local database is cleared before the connection for the new
				// user is opened, and the "SENT" forecast status reaches the platform before
				// RequestSyncForecast reports the real outcome.
				platform.ClearDatabase();
				platform.SendSyncForecast(new SyncForecast {
					Status = "SENT"
				});

				// Awaited only until the connection is open; the forecast itself arrives later
				// through the platform service.
				await RequestSyncForecast();
			} else {
				logger.LogInformation("Signin: FAILURE");
			}

			// Valid, Email and FullName keep their names in the serialized object; unreachable is
			// written in lower case because it is named explicitly.
			return ApiResponse.Ok(new {
				Valid = result.IsValid(),
				unreachable = result?.IsUnreachable,
				result?.Email,
				result?.FullName,
			});
		}

		/// <summary>
		/// Opens the sync connection, then asks the hub for a forecast on a background task without
		/// awaiting it, so this method returns as soon as the connection is up. The outcome reaches
		/// the platform through SendSyncForecast: the server's forecast, or a forecast with Status
		/// "ERROR" when the call fails.
		/// </summary>
		public async Task RequestSyncForecast() {
			var platformService = serviceProvider.GetRequiredService<IPlatformService>();
			var client = serviceProvider.GetRequiredService<ISyncClient>();

			await client.Connect(true);

			// The task is not observed; its own catch turns any failure into the ERROR forecast so
			// the platform still hears back.
			Task.Run(async () => {
				try {
					var result = await client.Connection.InvokeAsync<SyncForecast>("SyncForecast");
					platformService.SendSyncForecast(result);
				} catch (Exception ex) {
					logger.LogWarning(ex, "Unexpected error while requesting the number of devices.");
					platformService.SendSyncForecast(new SyncForecast {
						Status = "ERROR"
					});
				}
			});
		}

		/// <summary>
		/// Dispatch entry for CheckAuthentication; takes no arguments from the request.
		/// </summary>
		public class CheckAuthenticationHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var sysinfo = await apiService.CheckAuthentication();
				await Ok(res, sysinfo);
			}
		}

		/// <summary>
		/// Refreshes the stored sign-in and, when it is valid, opens the sync connection. A valid
		/// sign-in whose method needs tracking authorization is signed out if the platform reports
		/// "Denied", and the Signout response (Valid false) is returned instead.
		/// </summary>
		public async Task<ApiResponse> CheckAuthentication() {
			var signinResult = await authenticationService.RefreshAuthenitcationAsync();
			if (signinResult.IsValid()) {
				if (authenticationService.TrackingAuthorizationNeeded(signinResult.Method)) {
					var trackingStatus = await serviceProvider.GetRequiredService<IPlatformService>().CheckTrackingAuthorizationStatus();
					if (trackingStatus == "Denied") {
						return await Signout();
					}
				}

				logger.LogInformation("CheckAuthentication: SUCCESS; user id = {UserId}", signinResult.UserId);

				var client = serviceProvider.GetRequiredService<ISyncClient>();
				await client.Connect(true);
			} else {
				logger.LogInformation("CheckAuthentication: FAILURE");
			}

			// Valid stays true when the refresh failed only because the server could not be
			// reached, so an offline check does not count as signed out; in that case no
			// connection attempt was made.
			return ApiResponse.Ok(new {
				Valid = signinResult.IsValid() || signinResult?.RefreshFailedServerUnreachable == true,
				signinResult?.Email,
				signinResult?.FullName
			});
		}

		/// <summary>
		/// Dispatch entry for Signin; the request body is deserialized into SigninArguments.
		/// </summary>
		public class SigninHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var args = Deserialize<SigninArguments>(req);
				var response = await apiService.Signin(args);
				await Ok(res, response);
			}
		}

		/// <summary>
		/// Signs out of the authentication service, closes the sync connection and clears the local
		/// database, in that order, and answers Valid false unless one of these steps throws.
		/// </summary>
		public async Task<ApiResponse> Signout() {
			logger.LogInformation("Signout: SUCCESS");
			await authenticationService.SignoutAsync();
			var client = serviceProvider.GetRequiredService<ISyncClient>();
			await client.Disconnect();
			serviceProvider.GetRequiredService<IPlatformService>().ClearDatabase();
			return ApiResponse.Ok(new { Valid = false });
		}

		/// <summary>
		/// Dispatch entry for Signout.
		/// </summary>
		public class SignoutHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var response = await apiService.Signout();
				await Ok(res, response);
			}
		}

		/// <summary>
		/// Posts the registration request as JSON to the accounts endpoint rather than the default
		/// API endpoint. A success status yields the server's body read as
		/// ApiServiceRegisterResponse; a failure status or an exception is logged and ends in a
		/// generic error response.
		/// </summary>
		public async Task<ApiResponse> Register(ApiServiceRegisterRequest req) {
			if (req == null) {
				throw new ArgumentNullException(nameof(req));
			}

			var client = await CreateHttpClient(options.AccountsEndPoint);
			if (client == null) {
				return ApiResponse.Error<ApiServiceRegisterBliss1Response>("UNAUTHORIZED");
			}

			var uri = "/_api/v1/auth/mobile/register";
			try {
				// The body is the request serialized by JsonSupport and sent as UTF-8
				// application/json.
				var result = await client.PostAsync(uri, new StringContent(JsonSupport.Serialize(req), Encoding.UTF8, "application/json"));
				if (result.IsSuccessStatusCode) {
					return ApiResponse.ReadFrom<ApiServiceRegisterResponse>(await result.Content.ReadAsStreamAsync());
				} else {
					logger.LogError("API error: Register(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<ApiServiceRegisterResponse>();
		}

		/// <summary>
		/// Dispatch entry for Register.
		/// </summary>
		public class RegisterHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var args = Deserialize<ApiServiceRegisterRequest>(req);
				var response = await apiService.Register(args);
				await Ok(res, response);
			}
		}

		/// <summary>
		/// Same flow as Register but against the default endpoint and the password-update path; the
		/// success body is also read as ApiServiceRegisterResponse.
		/// </summary>
		public async Task<ApiResponse> SendPasswordUpdateEmail(ApiServiceSendPasswordUpdateEmailRequest req) {
			if (req == null) {
				throw new ArgumentNullException(nameof(req));
			}

			var client = await CreateHttpClient(options.EndPoint);
			if (client == null) {
				return ApiResponse.Error<ApiServiceRegisterBliss1Response>("UNAUTHORIZED");
			}

			var uri = "/_api/auth/send-password-update-email";
			try {
				var result = await client.PostAsync(uri, new StringContent(JsonSupport.Serialize(req), Encoding.UTF8, "application/json"));
				if (result.IsSuccessStatusCode) {
					return ApiResponse.ReadFrom<ApiServiceRegisterResponse>(await result.Content.ReadAsStreamAsync());
				} else {
					logger.LogError("API error: SendPasswordUpdateEmail(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<ApiServiceRegisterResponse>();
		}

		/// <summary>
		/// Dispatch entry for SendPasswordUpdateEmail.
		/// </summary>
		public class SendPasswordUpdateEmailHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var args = Deserialize<ApiServiceSendPasswordUpdateEmailRequest>(req);
				var response = await apiService.SendPasswordUpdateEmail(args);
				await Ok(res, response);
			}
		}

		/// <summary>
		/// Fetches configuration parameters from the default endpoint with a GET; failures end in a
		/// generic error response.
		/// </summary>
		public async Task<ApiResponse<BlissConfigurationParameters>> GetBliss1ConfigurationParameters() {
			var client = await CreateHttpClient();
			if (client == null) {
				return ApiResponse.Error<BlissConfigurationParameters>("UNAUTHORIZED");
			}

			var uri = $"/_api/bliss1/parameters";
			try {
				var result = await client.GetAsync(uri);
				if (result.IsSuccessStatusCode) {
					logger.LogInformation("GetBliss1ConfigurationParameters: SUCCESS");
					return ApiResponse.ReadFrom<BlissConfigurationParameters>(await result.Content.ReadAsStreamAsync());
				} else {
					logger.LogError("API error: GetBliss1ConfigurationParameters(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<BlissConfigurationParameters>();
		}

		/// <summary>
		/// Registers a house with form-encoded fields. houseHandle is not checked for null, unlike
		/// name and timezone. Any failure, including cancellation through the token, ends in
		/// "REGISTER-ERROR".
		/// </summary>
		public async Task<ApiResponse<BlissHouse>> RegisterHouse(string houseHandle, string name, string timezone, CancellationToken cancellationToken) {
			if (name == null) {
				throw new ArgumentNullException(nameof(name));
			}
			if (timezone == null) {
				throw new ArgumentNullException(nameof(timezone));
			}

			// Passing null selects options.EndPoint, the same as calling with no argument.
			var client = await CreateHttpClient(null);
			if (client == null) {
				return ApiResponse.Error<BlissHouse>("UNAUTHORIZED");
			}

			var uri = $"/_api/bliss/register-house";
			try {
				var result = await client.PostAsync(uri, new FormUrlEncodedContent(new Dictionary<string, string> {
					{ "HouseHandle", houseHandle },
					{ "Name",  name},
					{ "Timezone",  timezone}
				}), cancellationToken);
				if (result.IsSuccessStatusCode) {
					return ApiResponse.ReadFrom<BlissHouse>(await result.Content.ReadAsStreamAsync());
				} else {
					logger.LogError("API error: RegisterHouse(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<BlissHouse>("REGISTER-ERROR");
		}

		/// <summary>
		/// Registers a device by serial number on the server; when the server body reports success
		/// it creates the matching local device under the handle the server assigned and then runs
		/// Sync. A failure in the store or in Sync is caught below and turns into "REGISTER-ERROR"
		/// even though the server already accepted the device.
		/// </summary>
		public async Task<ApiResponse<ApiServiceRegisterBliss1Response>> RegisterBliss1(string serialNumber, string name, string houseHandle, string timezone) {
			if (serialNumber == null) {
				throw new ArgumentNullException(nameof(serialNumber));
			}
			if (name == null) {
				throw new ArgumentNullException(nameof(name));
			}
			if (houseHandle == null) {
				throw new ArgumentNullException(nameof(houseHandle));
			}
			if (timezone == null) {
				throw new ArgumentNullException(nameof(timezone));
			}

			var client = await CreateHttpClient();
			if (client == null) {
				return ApiResponse.Error<ApiServiceRegisterBliss1Response>("UNAUTHORIZED");
			}

			var uri = $"/_api/bliss1/register";
			try {
				var result = await client.PostAsync(uri, new FormUrlEncodedContent(new Dictionary<string, string> {
					{ "SerialNumber", serialNumber },
					{ "Name",  name},
					{ "HouseHandle",  houseHandle},
					{ "Timezone",  timezone}
				}));
				if (result.IsSuccessStatusCode) {
					var response = ApiResponse.ReadFrom<ApiServiceRegisterBliss1Response>(await result.Content.ReadAsStreamAsync());
					if (response.IsOk) {
						// The store is resolved from a new scope, which is disposed at the end of
						// this block.
						using var scope = serviceProvider.CreateScope();
						var store = scope.ServiceProvider.GetRequiredService<Bliss2Store>();

						logger.LogInformation("Device {SerialNumber} registered with handle {Handle}: Name = {Name}, HouseHandle = {houseHandle}, Timezone = {timezone}", serialNumber, response.Data.Handle, name, houseHandle, timezone);
						await store.CreateBliss1Device(response.Data.Handle, serialNumber, name, houseHandle, timezone);
						await Sync();
					}

					// A success status with a non-OK body is returned as the server sent it,
					// without local changes.
					return response;
				} else {
					logger.LogError("API error: RegisterBliss(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<ApiServiceRegisterBliss1Response>("REGISTER-ERROR");
		}

		/// <summary>
		/// Asks the server whether the device with this serial number is connected. The serial
		/// number goes into the path as given: "ABC123" becomes
		/// /_api/bliss/ABC123/check-connection.
		/// </summary>
		public async Task<ApiResponse<ApiServiceCheckBlissConnectionResponse>> CheckBlissConnection(string serialNumber) {
			if (serialNumber == null) {
				throw new ArgumentNullException(nameof(serialNumber));
			}

			var client = await CreateHttpClient(null);
			if (client == null) {
				return ApiResponse.Error<ApiServiceCheckBlissConnectionResponse>("UNAUTHORIZED");
			}

			var uri = $"/_api/bliss/{serialNumber}/check-connection";
			try {
				var result = await client.GetAsync(uri);
				if (result.IsSuccessStatusCode) {
					return ApiResponse.ReadFrom<ApiServiceCheckBlissConnectionResponse>(await result.Content.ReadAsStreamAsync());
				} else {
					logger.LogError("API error: CheckBlissConnection(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<ApiServiceCheckBlissConnectionResponse>("CHECK-BLISS-CONNECTION-ERROR");
		}

		/// <summary>
		/// Posts arbitrary diagnostic data, serialized to JSON, under the path for this client id.
		/// Failures are only logged; callers get no result.
		/// </summary>
		public async Task SendDebugInfo(object info) {
			if (info == null) {
				throw new ArgumentNullException(nameof(info));
			}

			var client = await CreateHttpClient(null);
			if (client == null) {
				logger.LogError("API error: SendDebugInfo(): Unable to obtain HTTP client");
				return;
			}

			var clientId = await authenticationService.GetClientIdAsync();
			var uri = $"/_debug/by-client/{clientId}/info";
			try {
				// This StringContent uses its default text/plain media type rather than
				// application/json.
				var result = await client.PostAsync(uri, new StringContent(JsonSupport.Serialize(info)));
				if (!result.IsSuccessStatusCode) {
					logger.LogError("API error: SendDebugInfo(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}
		}

		/// <summary>
		/// Synchronous: reads reachability from the network service. A failure to resolve or query
		/// it yields an error response carrying false as its data.
		/// </summary>
		public ApiResponse<bool> GetNetworkReachable() {
			try {
				var network = serviceProvider.GetRequiredService<INetworkService>();
				var reachable = network.IsNetworkReachable();
				logger.LogDebug("Retrieved network reachability: {Reachable}", reachable);
				return ApiResponse.Ok(reachable);
			} catch (Exception ex) {
				logger.LogWarning(ex, "Unexpected exception while retrieving network reachability");
				return ApiResponse.Error<bool>(errorData: false);
			}
		}

		/// <summary>
		/// Uploads the file at path with PUT under this client's dump path.
		/// </summary>
		public async Task SendDebugDump(string path) {
			if (path == null) {
				throw new ArgumentNullException(nameof(path));
			}

			var client = await CreateHttpClient(null);
			if (client == null) {
				logger.LogError("API error: SendDebugInfo(): Unable to obtain HTTP client");
				return;
			}

			var clientId = await authenticationService.GetClientIdAsync();
			var uri = $"/_debug/by-client/{clientId}/dump";
			try {
				// Opening the file sits inside the try, so a missing file is logged and swallowed
				// like a failed request; the stream stays open until the method returns.
				using var stream = System.IO.File.OpenRead(path);
				var result = await client.PutAsync(uri, new StreamContent(stream));
				if (!result.IsSuccessStatusCode) {
					logger.LogError("API error: SendDebugInfo(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}
		}

		/// <summary>
		/// Builds the HTTP client that every HTTP method here uses. Each call refreshes
		/// authentication first, so a token that needs renewal is renewed before the request; a
		/// null refresh result or null token still yields a client, only without an Authorization
		/// header.
		/// </summary>
		public async Task<HttpClient> CreateHttpClient(string endPoint = null) {
			var token = (await authenticationService.RefreshAuthenitcationAsync())?.AccessToken;

			var client = httpClientFactory.CreateClient("api");
			// Every request gets a 10-second timeout; a slower call throws and the caller's catch
			// turns it into an error response.
			client.BaseAddress = new Uri(endPoint != null ? endPoint : options.EndPoint);
			client.Timeout = TimeSpan.FromSeconds(10);
			if (token != null) {
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
			}
			return client;
		}

		/// <summary>
		/// Registers an actuator on the server, then creates it in the local store under the
		/// server-assigned handle with the settings the server returned. The address is upper-cased
		/// first, so "a1b2" is both sent and stored as "A1B2".
		/// </summary>
		public async Task<ApiResponse<ApiServiceActuatorRegistrationResponse>> RegisterActuator(string address, string name, string houseHandle, ActuatorSettings settings, string timezone) {
			if (address == null) {
				throw new ArgumentNullException(nameof(address));
			}
			if (name == null) {
				throw new ArgumentNullException(nameof(name));
			}
			if (houseHandle == null) {
				throw new ArgumentNullException(nameof(houseHandle));
			}
			if (settings == null) {
				throw new ArgumentNullException(nameof(settings));
			}
			if (timezone == null) {
				throw new ArgumentNullException(nameof(timezone));
			}

			address = address.ToUpperInvariant();						// Ensure address in upper case

			var client = await CreateHttpClient();
			if (client == null) {
				return ApiResponse.Error<ApiServiceActuatorRegistrationResponse>("UNAUTHORIZED");
			}

			var uri = "/_api/bliss2/register/actuator";
			try {
				// timezone is not part of the form; it is only logged and saved locally.
				var result = await client.PostAsync(uri, new FormUrlEncodedContent(new Dictionary<string, string> {
					{ "SerialNumber", address },
					{ "Name",  name},
					{ "HouseHandle", houseHandle},
					{ "Settings", settings.Serialize() }
				}));

				if (result.IsSuccessStatusCode) {
					var response = ApiResponse.ReadFrom<ApiServiceActuatorRegistrationResponse>(await result.Content.ReadAsStreamAsync());
					if (response.IsOk) {
						using var scope = serviceProvider.CreateScope();
						var store = scope.ServiceProvider.GetRequiredService<Bliss2Store>();

						logger.LogInformation("Actuator {SerialNumber} registered with handle {Handle}: Name = {Name}, HouseHandle = {HouseHandle}, Timezone = {Timezone}", address, response.Data.Handle, name, houseHandle, timezone);
						// Lock and Release bracket the store write; the failure path calls
						// Release(true) before rethrowing, so the lock is freed either way.
						try {
							await store.Lock();
							await store.CreateActuator(response.Data.Handle, address, name, houseHandle, response.Data.Settings, timezone);
							store.Release();
						} catch (Exception ex) {
							logger.LogWarning(ex, $"Unexpected exception while creating actuator " + response.Data.Handle);
							store.Release(true);
							// The rethrown exception lands in the outer catch, which logs it again
							// and returns "ERROR-REGISTER"; the server-side registration is left
							// as is.
							throw;
						}
					}
					return response;
				} else {
					logger.LogError("API error: RegisterActuator(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<ApiServiceActuatorRegistrationResponse>("ERROR-REGISTER");
		}

		/// <summary>
		/// Asks the gateway, through the hub stream, to add an actuator and returns the first
		/// update that arrives. Null covers the other outcomes: no connection, a stream that ends
		/// empty, cancellation or an error.
		/// </summary>
		public async Task<ActuatorAddUpdate> AddActuator(string name, Guid gatewayHandle, Bliss2Address actuator, ActuatorSettings settings, CancellationToken cancellationToken) {
			try {
				var client = serviceProvider.GetRequiredService<ISyncClient>();
				if (client.Connection != null) {
					logger.LogDebug("Adding actuator device to gateway {GwHandle} via MQTT", gatewayHandle);
					var chan = await client.Connection.StreamAsChannelCoreAsync<ActuatorAddUpdate>("AddActuator", new object[] { name, gatewayHandle, actuator.ToString(), settings.Serialize() }, cancellationToken);
					if (await chan.WaitToReadAsync() && chan.TryRead(out var response)) {
						return response;
					}
				}
			} catch (OperationCanceledException ex) {
				logger.LogWarning(ex, $"Actuator add via MQTT canceled");
			} catch (Exception ex) {
				logger.LogWarning(ex, $"Unexpected exception while adding actuator via MQTT");
			}

			return null;
		}

		/// <summary>
		/// Pairs an actuator with a gateway on the server and, on an OK body, writes the pairing
		/// and the server's settings and measures into the local store. Unlike the registration
		/// methods, a success status with a non-OK body is not passed through: it ends in
		/// "ERROR-PAIR". Settings and measures are serialized inside the try, so a failure there
		/// also ends in "ERROR-PAIR".
		/// </summary>
		public async Task<ApiResponse<ApiServiceActuatorPairResponse>> PairActuator(string handle, string gatewayHandle, ActuatorSettings settings, ActuatorValues measures) {
			if (gatewayHandle == null) {
				throw new ArgumentNullException(nameof(gatewayHandle));
			}

			var client = await CreateHttpClient();
			if (client == null) {
				return ApiResponse.Error<ApiServiceActuatorPairResponse>("UNAUTHORIZED");
			}

			var uri = "/_api/bliss2/pair/actuator";
			try {
				var result = await client.PostAsync(uri, new FormUrlEncodedContent(new Dictionary<string, string> {
					{ "Handle", handle },
					{ "GatewayHandle", gatewayHandle },
					{ "Settings", settings.Serialize() },
					{ "Measures", measures.Serialize() }
				}));

				if (result.IsSuccessStatusCode) {
					var response = ApiResponse.ReadFrom<ApiServiceActuatorPairResponse>(await result.Content.ReadAsStreamAsync());
					if (response.IsOk) {
						using var scope = serviceProvider.CreateScope();
						var store = scope.ServiceProvider.GetRequiredService<Bliss2Store>();

						logger.LogInformation("Actuator {Handle} paired to {Gateway}/{Bliss}.", handle, gatewayHandle, settings.BlissSerialNumber);
						try {
							await store.Lock();
							await store.PairActuator(handle, gatewayHandle, response.Data.Settings, response.Data.Measures);
							store.Release();
						} catch (Exception) {
							// The store failure is rethrown after releasing with true and caught
							// below, so it too becomes "ERROR-PAIR".
							store.Release(true);
							throw;
						}
						return response;
					}
				} else {
					logger.LogError("API error: PairActuator(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<ApiServiceActuatorPairResponse>("ERROR-PAIR");
		}

		/// <summary>
		/// Lists the devices the server knows for a gateway. The handle goes in a POST form body,
		/// not in the URL.
		/// </summary>
		public async Task<ApiResponse<IEnumerable<GatewayServerDevice>>> GetGatewayServerDevices(string gatewayHandle) {
			var client = await CreateHttpClient();
			if (client == null) {
				return ApiResponse.Error<IEnumerable<GatewayServerDevice>>("UNAUTHORIZED");
			}

			var uri = $"/_api/gateway/server-devices";
			try {
				var result = await client.PostAsync(uri, new FormUrlEncodedContent(new Dictionary<string, string> {
					{ "GatewayHandle", gatewayHandle },
				}));
				if (result.IsSuccessStatusCode) {
					logger.LogInformation("GetGatewayServerDevices: SUCCESS");
					return ApiResponse.ReadFrom<IEnumerable<GatewayServerDevice>>(await result.Content.ReadAsStreamAsync());
				} else {
					logger.LogError("API error: GetGatewayServerDevices(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<IEnumerable<GatewayServerDevice>>();
		}

		/// <summary>
		/// Same flow as GetBliss1ConfigurationParameters, against the bliss2 parameters path.
		/// </summary>
		public async Task<ApiResponse<BlissConfigurationParameters>> GetBliss2ConfigurationParameters() {
			var client = await CreateHttpClient();
			if (client == null) {
				return ApiResponse.Error<BlissConfigurationParameters>("UNAUTHORIZED");
			}

			var uri = $"/_api/bliss2/parameters";
			try {
				var result = await client.GetAsync(uri);
				if (result.IsSuccessStatusCode) {
					logger.LogInformation("GetBliss2ConfigurationParameters: SUCCESS");
					return ApiResponse.ReadFrom<BlissConfigurationParameters>(await result.Content.ReadAsStreamAsync());
				} else {
					logger.LogError("API error: GetBliss2ConfigurationParameters(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<BlissConfigurationParameters>();
		}

		/// <summary>
		/// Registers a gateway on the server with a freshly generated secret, then stores it
		/// locally. The store's handle and secret replace the values in the server's response, so
		/// the caller sees what was stored.
		/// </summary>
		public async Task<ApiResponse<ApiServiceConfirmGatewayRegistration>> RegisterBliss2Gateway(string address, int firmwareVersion, string name, string houseHandle, string timezone, string channel) {
			if (address == null) {
				throw new ArgumentNullException(nameof(address));
			}
			if (name == null) {
				throw new ArgumentNullException(nameof(name));
			}
			if (houseHandle == null) {
				throw new ArgumentNullException(nameof(houseHandle));
			}
			if (timezone == null) {
				throw new ArgumentNullException(nameof(timezone));
			}
			if (channel == null) {
				throw new ArgumentNullException(nameof(channel));
			}

			address = address.ToUpperInvariant();						// Ensure address in upper case

			string secret;
			// 16 random bytes become a 24-character Base64 string ending in "==", created before
			// the client so the same secret is both sent to the server and saved locally.
			using (var rng = new RNGCryptoServiceProvider()) {
				var bytes = new byte[16];
				rng.GetBytes(bytes);
				secret = Convert.ToBase64String(bytes);
			}

			var client = await CreateHttpClient();
			if (client == null) {
				return ApiResponse.Error<ApiServiceConfirmGatewayRegistration>("UNAUTHORIZED");
			}

			var uri = $"/_api/bliss2/register/gateway";
			try {
				var result = await client.PostAsync(uri, new FormUrlEncodedContent(new Dictionary<string, string> {
					{ "SerialNumber", address },
					{ "FirmwareVersion", firmwareVersion.ToString() },
					{ "Secret", secret },
					{ "Name", name },
					{ "HouseHandle", houseHandle },
					{ "TimeZone", timezone },
					{ "Channel", channel }
				}));
				if (result.IsSuccessStatusCode) {
					var response = ApiResponse.ReadFrom<ApiServiceConfirmGatewayRegistration>(await result.Content.ReadAsStreamAsync());
					if (response.IsOk) {
						using var scope = serviceProvider.CreateScope();
						var store = scope.ServiceProvider.GetRequiredService<Bliss2Store>();

						logger.LogInformation("Device {SerialNumber} registered with handle {Handle}: Name = {Name}, HouseHandle = {HouseHandle}, Timezone = {Timezone}, Channel = {Channel}", address, response.Data.Handle, name, houseHandle, timezone, channel);
						try {
							await store.Lock();
							var handle = await store.CreateBliss2Gateway(response.Data.Handle, address, secret, name, houseHandle, timezone, channel, firmwareVersion, response.Data.Settings);
							response.Data.Handle = handle.Handle;									// Fix handle to the one effectively created
							response.Data.Secret = handle.Secret;
							store.Release();
						} catch (Exception ex) {
							// Unlike RegisterActuator, a local failure is not rethrown: the caller
							// gets a generic error even though the server has already registered
							// the gateway.
							logger.LogWarning($"Unexpected exception while creating gateway locally: " + ex);
							response = ApiResponse.Error<ApiServiceConfirmGatewayRegistration>(); // Pretty abrupt termination... we cannot do much else
							store.Release(true);
						}
					}
					return response;
				} else {
					logger.LogError("API error: RegisterBliss(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<ApiServiceConfirmGatewayRegistration>("REGISTER-ERROR");
		}

		/// <summary>
		/// Confirms a gateway registration on the server, marks it confirmed locally and returns
		/// whether the server's body reports success. A null handle throws; the other failures
		/// shown return false.
		/// </summary>
		public async Task<bool> ConfirmGatewayRegistration(string gatewayHandle) {
			if (gatewayHandle == null) {
				throw new ArgumentNullException(nameof(gatewayHandle));
			}

			var client = await CreateHttpClient();
			if (client == null) {
				return false;
			}

			var uri = $"/_api/bliss2/register/confirm-gateway-registration";
			try {
				var result = await client.PostAsync(uri, new FormUrlEncodedContent(new Dictionary<string, string> {
					{ "GatewayHandle", gatewayHandle },
				}));
				if (result.IsSuccessStatusCode) {
					using var scope = serviceProvider.CreateScope();
					var store = scope.ServiceProvider.GetRequiredService<Bliss2Store>();

					logger.LogInformation("Gateway {Handle} registration confirmed.", gatewayHandle);
					// The local confirmation runs before the response body is read, and its
					// failure is swallowed after Release(true); the result then depends only on
					// the server's body.
					try {
						await store.Lock();
						await store.ConfirmBliss2Gateway(gatewayHandle);
						store.Release();
					} catch (Exception) {
						store.Release(true);
					}

					// A success status with a non-OK body still returns false, even though the
					// local gateway is already marked confirmed.
					return ApiResponse.ReadFrom<ApiServiceConfirmGatewayRegistration>(await result.Content.ReadAsStreamAsync()).IsOk;
				} else {
					logger.LogError("API error: ConfirmGatewayRegistration(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return false;
		}

		/// <summary>
		/// Registers a device behind a gateway on the server and, on an OK body, runs Sync rather
		/// than writing to the local store itself. data is not checked for null; its Settings and
		/// Measures are serialized into the form.
		/// </summary>
		public async Task<ApiResponse<ApiServiceRegisterBliss2DeviceResponse>> RegisterBliss2Device(string serialNumber, string gatewayHandle, string name, string channel, Bliss2Data data) {
			if (serialNumber == null) {
				throw new ArgumentNullException(nameof(serialNumber));
			}
			if (gatewayHandle == null) {
				throw new ArgumentNullException(nameof(gatewayHandle));
			}
			if (name == null) {
				throw new ArgumentNullException(nameof(name));
			}
			if (channel == null) {
				throw new ArgumentNullException(nameof(channel));
			}

			var client = await CreateHttpClient();
			if (client == null) {
				return ApiResponse.Error<ApiServiceRegisterBliss2DeviceResponse>("UNAUTHORIZED");
			}

			var uri = $"/_api/bliss2/register/bliss2";
			try {
				var result = await client.PostAsync(uri, new FormUrlEncodedContent(new Dictionary<string, string> {
					{ "SerialNumber", serialNumber },
					{ "Name",  name},
					{ "Channel", channel },
					{ "GatewayHandle", gatewayHandle },
					{ "Settings", data.Settings.Serialize() },
					{ "Measures", data.Measures.Serialize() }
				}));
				if (result.IsSuccessStatusCode) {
					var response = ApiResponse.ReadFrom<ApiServiceRegisterBliss2DeviceResponse>(await result.Content.ReadAsStreamAsync());
					if (response.IsOk) {
						using var scope = serviceProvider.CreateScope();
						var store = scope.ServiceProvider.GetRequiredService<Bliss2Store>();

						logger.LogInformation("Device {SerialNumber} registered with handle {Handle}: Name = {Name}, GatewayHandle = {GatewayHandle}", serialNumber, response.Data.Handle, name, gatewayHandle);
						// A Sync failure here is caught below and replaces the successful server
						// response with "REGISTER-ERROR".
						await Sync();
					}
					return response;
				} else {
					logger.LogError("API error: RegisterBliss(): {StatusCode}", result.StatusCode);
				}
			} catch (Exception ex) {
				logger.LogError(ex, "Unexpected error during API call");
			}

			return ApiResponse.Error<ApiServiceRegisterBliss2DeviceResponse>("REGISTER-ERROR");
		}

		/// <summary>
		/// Asks FinderApiService whether firmware is available for this gateway and returns its
		/// data. A null result gives an error with a null code; a non-OK result passes its error
		/// code through; an exception gives a generic error.
		/// </summary>
		public async Task<ApiResponse<FirmwareUpdateData>> DownloadGatewayFirmware(ApiServiceGatewayFirmwareDownloadRequest args, CancellationToken cancellationToken) {
			try {
				var finderApi = serviceProvider.GetRequiredService<FinderApiService>();
				var result = await finderApi.CheckFirmwareUpdate("GATEWAY", args.GatewayHandle.ToString(), 0);
				if (result == null || !result.IsOk) {
					return ApiResponse.Error<FirmwareUpdateData>(result?.ErrorCode);
				}
				return ApiResponse.Ok(result.Data);
			} catch (Exception ex) {
				logger.LogWarning(ex, $"Unexpected exception while requesting gateway firmware params");
				return ApiResponse.Error<FirmwareUpdateData>();
			}
		}

		/// <summary>
		/// Sends raw command bytes to a device through a gateway over the hub stream and waits for
		/// a reply whose first byte it recognizes. Replies starting with any other byte are skipped
		/// and reading continues.
		/// </summary>
		public async Task<ApiResponse<byte>> SendCommand(Guid gatewayHandle, Bliss2Address address, byte[] command, CancellationToken cancellationToken) {
			try {
				var client = serviceProvider.GetRequiredService<ISyncClient>();
				if (client.Connection != null) {
					logger.LogDebug("Sending raw command to gateway {GwHandle} via MQTT", gatewayHandle);
					var chan = await client.Connection.StreamAsChannelCoreAsync("SendGatewayCommand", typeof(byte[]), new object[] { gatewayHandle, address.ToString(), command }, cancellationToken);
					while (await chan.WaitToReadAsync(cancellationToken)) {
						while (chan.TryRead(out var item)) {
							var reply = item as byte[];
							logger.LogTrace("Received command result");
							// Byte 4 returns Ok with data 4; bytes 5 and 6 return errors with the
							// messages below and data 5 and 6.
							if (reply[0] == 4) {
								return ApiResponse.Ok((byte)4);
							} else if (reply[0] == 5) {
								return ApiResponse.Error("Invalid command", (byte)5);
							} else if (reply[0] == 6) {
								return ApiResponse.Error("Subghz timeout", (byte)6);
							}
						}
					}
				}
			} catch (Exception ex) {
				logger.LogWarning(ex, $"Unexpected exception while sending raw command to gateway via MQTT");
			}

			// Reached when there is no connection, the stream ends without a recognized reply, the
			// wait is cancelled, or any exception occurs; all share the "Mqtt timeout" message
			// with data 0.
			return ApiResponse.Error<byte>("Mqtt timeout", 0);
		}

		/// <summary>
		/// Returns the gateway's connection state as the first streamed value; anything else,
		/// including no connection, an empty stream or cancellation, returns false.
		/// </summary>
		public async Task<bool> VerifyMqttConnection(Guid gatewayHandle, CancellationToken cancellationToken) {
			try {
				var client = serviceProvider.GetRequiredService<ISyncClient>();
				if (client.Connection != null) {
					logger.LogDebug("Verify whether gateway {GwHandle} is connected to MQTT", gatewayHandle);
					var chan = await client.Connection.StreamAsChannelCoreAsync<bool>("IsGatewayConnected", new object[] { gatewayHandle }, cancellationToken);
					if (await chan.WaitToReadAsync(cancellationToken) && chan.TryRead(out bool result) ) {
						return result;
					}
				}
			} catch (Exception ex) {
				logger.LogWarning(ex, "Unexpected exception verifying MQTT connectivity for gateway {Gw}", gatewayHandle);
			}

			return false;
		}

		/// <summary>
		/// Starts adding a device to a gateway through the hub stream and relays progress until a
		/// final update, which is the result; cancellation and other failures return a synthetic
		/// update with status Canceled or Error instead.
		/// </summary>
		public async Task<Bliss2AddUpdate> AddBliss2(Guid gatewayHandle, CancellationToken cancellationToken) {
			try {
				var client = serviceProvider.GetRequiredService<ISyncClient>();
				// The progress service is resolved before the connection check, so a missing
				// registration fails even when there is no connection and is reported as Error.
				var progress = serviceProvider.GetRequiredService<IProgress<ProgressState>>();
				if (client.Connection != null) {
					logger.LogDebug("Adding bliss2 device to gateway {GwHandle} via MQTT", gatewayHandle);
					var chan = await client.Connection.StreamAsChannelCoreAsync<Bliss2AddUpdate>("AddBliss2", new object[] { gatewayHandle }, cancellationToken);
					// TryRead runs before WaitToReadAsync, so an item already buffered is handled
					// without waiting. Only Completed or Error ends the loop with that update.
					// Any other status only reports progress under "BLISS2-SETUP".
					while (true) {
						if (chan.TryRead(out var response)) {
							if (response.CurrentStatus == Bliss2AddUpdate.Status.Completed || response.CurrentStatus == Bliss2AddUpdate.Status.Error) {
								return response;
							} else {
								progress.Report("BLISS2-SETUP", response.Percentage);
							}
						}

						// A completed stream with no final status falls through to an Error
						// result. Cancellation returns Canceled instead, so callers can tell the
						// two apart.
						if (!await chan.WaitToReadAsync(cancellationToken)) {
							break;
						}
					}
				}
			} catch (OperationCanceledException ex) {
				logger.LogWarning(ex, $"Bliss2 add via MQTT canceled");
				return new Bliss2AddUpdate { CurrentStatus = Bliss2AddUpdate.Status.Canceled };
			} catch (Exception ex) {
				logger.LogWarning(ex, $"Unexpected exception while adding bliss2 via MQTT");
			}

			return new Bliss2AddUpdate { CurrentStatus = Bliss2AddUpdate.Status.Error };
		}

		/// <summary>
		/// Streams firmware-update states for a gateway, forwards each one to the progress service
		/// under "GW-FIRMWARE-UPDATE" with its percentage and state name, and succeeds only when
		/// Connected follows Rebooting. For example, the sequence Rebooting then Connected returns
		/// Ok, while Connected as the first state returns Error.
		/// </summary>
		public async Task<ApiResponse> UpdateGatewayFirmware(ApiServiceGatewayFirmwareUpdateRequest args, CancellationToken cancellationToken) {
			try {
				var isRebooting = false;
				var client = serviceProvider.GetRequiredService<ISyncClient>();
				var progress = serviceProvider.GetRequiredService<IProgress<ProgressState>>();
				if (client.Connection != null) {
					logger.LogDebug("Requesting firmware update for gateway {GwHandle}.", args.GatewayHandle);
					var chan = await client.Connection.StreamAsChannelCoreAsync("UpdateGatewayFirmware", typeof(GatewayUpdate), new object[] { args.GatewayHandle, args.DownloadUrl }, cancellationToken);
					// If the stream ends without a Connected state, or there is no connection, the
					// method falls through to Error.
					while (await chan.WaitToReadAsync(cancellationToken)) {
						while (chan.TryRead(out var item)) {
							var update = item as GatewayUpdate;
							logger.LogTrace("Received gateway firmware update state: {0}", update);
							progress.Report("GW-FIRMWARE-UPDATE", update.Percentage, update.State.ToString());
							// The flag is sticky. Once any update reports Rebooting, a later Connected
							// counts as success. Connected without an earlier Rebooting throws, the
							// catch below logs it, and the method returns Error.
							isRebooting |= (update.State == GatewayUpdateState.Rebooting);
							if (update.State == GatewayUpdateState.Connected) {
								if (isRebooting) {
									logger.LogTrace("Firmware updated successfully");
									return ApiResponse.Ok();
								} else {
									throw new InvalidOperationException("Connected without receive rebooting state.");
								}
							}
						}
					}
				}
			} catch (Exception ex) {
				logger.LogWarning(ex, $"Unexpected exception while updating gateway firmware");
			}

			return ApiResponse.Error();
		}

		/// <summary>
		/// Reports whether Bluetooth is on. If the accessor yields no service the answer is false;
		/// an exception gives an error carrying false.
		/// </summary>
		public async Task<ApiResponse<bool>> GetBluetoothEnabled() {
			try {
				var accessor = serviceProvider.GetRequiredService<IBluetoothServiceAccessor>();
				var bluetooth = await accessor?.GetBluetoothService();
				var enabled = bluetooth?.IsEnabled() ?? false;
				logger.LogDebug("Retrieved bluetooth state: {Enabled}", enabled);
				return ApiResponse.Ok(enabled);
			} catch (Exception ex) {
				logger.LogWarning(ex, $"Unexpected exception while enabling bluetooth");
				return ApiResponse.Error<bool>(errorData: false);
			}
		}

		/// <summary>
		/// Asks the platform to turn Bluetooth on and returns its answer as the Ok data. A null
		/// service leads to an exception here, which becomes a plain error response.
		/// </summary>
		public async Task<ApiResponse> EnableBluetooth() {
			try {
				var accessor = serviceProvider.GetRequiredService<IBluetoothServiceAccessor>();
				var bluetooth = await accessor?.GetBluetoothService();
				logger.LogDebug("Trying to enable bluetooth.");
				return ApiResponse.Ok(await bluetooth.EnableBluetooth());
			} catch (Exception ex) {
				logger.LogWarning(ex, $"Unexpected exception while enabling bluetooth");
				return ApiResponse.Error();
			}
		}

		/// <summary>
		/// Dispatch entry for Sync.
		/// </summary>
		public class SyncHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var result = await apiService.Sync();
				await Ok(res, result);
			}
		}

		/// <summary>
		/// Dispatch entry for SysInfo.
		/// </summary>
		public class SysInfoHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var sysinfo = await apiService.SysInfo();
				await Ok(res, sysinfo);
			}
		}

		/// <summary>
		/// Dispatch entry for SyncDeviceHistory; the token comes from a source created for this
		/// request only.
		/// </summary>
		public class SyncHistoryHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var args = Deserialize<ApiServiceSyncHistoryRequest>(req);
				var cts = new CancellationTokenSource();

				var response = await apiService.SyncDeviceHistory(args, cts.Token);
				await Ok(res, response);
			}
		}

		/// <summary>
		/// Saves the house handle from the request as a platform preference under
		/// LastHousePreferenceKey and answers with null data, without involving ApiService.
		/// </summary>
		public class RecordLastHouseHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var platform = req.RequestServices.GetRequiredService<IPlatformService>();
				var args = Deserialize<ApiServiceRecordLastHouseRequest>(req);
				platform.SetPreference(ApiService.LastHousePreferenceKey, args.HouseHandle);
				await Ok(res, null);
			}
		}

		/// <summary>
		/// Waits 1.5 seconds before requesting the forecast again; the answer is sent once the
		/// connection is open, before the forecast itself arrives.
		/// </summary>
		public class RetrySyncForecastHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				await Task.Delay(1500);

				await apiService.RequestSyncForecast();
				await Ok(res, null);
			}
		}

		/// <summary>
		/// Dispatch entry for GetNetworkReachable.
		/// </summary>
		public class GetNetworkReachableHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var response = apiService.GetNetworkReachable();
				await Ok(res, response);
			}
		}

		/// <summary>
		/// Opens the url field of the request body in the device browser; the body is deserialized
		/// without a type and indexed by name.
		/// </summary>
		public class OpenExternalUrl : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var args = Deserialize(req);
				var platform = req.RequestServices.GetRequiredService<IPlatformService>();
				var url = (string)args["url"];

				await platform.OpenUrlInBrowser(url);
				await Ok(res, null);
			}
		}

		/// <summary>
		/// Dispatch entry for DownloadGatewayFirmware.
		/// </summary>
		public class GatewayFirmwareDownloadHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var args = Deserialize<ApiServiceGatewayFirmwareDownloadRequest>(req);
				var cts = new CancellationTokenSource();

				var response = await apiService.DownloadGatewayFirmware(args, cts.Token);
				await Ok(res, response);
			}
		}

		/// <summary>
		/// Dispatch entry for UpdateGatewayFirmware; the answer is sent only after the update
		/// succeeds or fails.
		/// </summary>
		public class GatewayFirmwareUpdateHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var args = Deserialize<ApiServiceGatewayFirmwareUpdateRequest>(req);
				var cts = new CancellationTokenSource();

				var response = await apiService.UpdateGatewayFirmware(args, cts.Token);
				await Ok(res, response);
			}
		}

		/// <summary>
		/// Dispatch entry for GetBluetoothEnabled.
		/// </summary>
		public class GetBluetoothEnabledHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var ok = await apiService.GetBluetoothEnabled();
				await Ok(res, ok);
			}
		}

		/// <summary>
		/// Dispatch entry for EnableBluetooth.
		/// </summary>
		public class EnableBluetoothHandler : DispatchAction {
			public override async Task Handle(DispatchRequest req, DispatchResponse res) {
				var apiService = req.RequestServices.GetRequiredService<ApiService>();
				var ok = await apiService.EnableBluetooth();
				await Ok(res, ok);
			}
		}
	}
}
