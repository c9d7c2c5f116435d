/*
 * Serves the app's command endpoints. Each nested DispatchAction handler resolves the singleton
 * ApiService from the request's services, reads its arguments from the request body, calls one
 * ApiService method and sends the resulting ApiResponse back. Sign-in, refresh and sign-out go
 * through AuthenticationService, and after a valid sign-in or refresh the user's sharing code is
 * fetched in a short-lived scope. NFC read and write build an Active Command, insert it through
 * ToolboxNfcStore, and then pass execution to the device service chosen by the tag's family.
 * CreateHttpClient and CreateAuthHttpClient refresh the token on every call and attach it as a
 * bearer header; GetAccountsLoginToken uses the auth client, and the delete-account page is opened
 * with the token it returns.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Velravo.WebApp;
using GarlaVia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ToolboxNfc.Model;

namespace ToolboxNfc
{
    /// <summary>
    /// Registered as a singleton, so it holds the root IServiceProvider and opens its own scopes
    /// whenever it needs scoped services such as ToolboxNfcStore or CompConfigurationService.
    /// </summary>
    public class ApiService
    {
        readonly IHttpClientFactory httpClientFactory;
        readonly IServiceProvider serviceProvider;
        readonly AuthenticationService authenticationService;
        readonly OAuth2UserCredentialsAuthenticationServiceOptions authOptions;
        readonly ApiServiceOptions options;
        readonly ILogger<ApiService> logger;

        /// <summary>
        /// Both option wrappers are unwrapped once here, and because the instance lives as a
        /// singleton these values stay fixed for its lifetime. The logger is stored without a null
        /// check.
        /// </summary>
        public ApiService(
            IServiceProvider serviceProvider,
            AuthenticationService authenticationService,
            IOptions<OAuth2UserCredentialsAuthenticationServiceOptions> authOptions,
            IHttpClientFactory httpClientFactory,
            IOptions<ApiServiceOptions> options,
            ILogger<ApiService> logger)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            this.authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
            if (authOptions == null) throw new ArgumentNullException(nameof(authOptions));
            this.authOptions = authOptions.Value;
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger;
        }

        public ApiResponse Sync()
        {
            return ApiResponse.Ok();
        }

        /// <summary>
        /// Only the tracking authorization check is awaited; the other platform values are plain
        /// property reads. The six values go out together as one anonymous object.
        /// </summary>
        public async Task<ApiResponse> SysInfo()
        {
            var platformService = serviceProvider.GetRequiredService<IToolboxNfcPlatformService>();
            var application = platformService.ApplicationName;
            var version = platformService.ApplicationVersion;
            var build = platformService.ApplicationBuild;
            var language = platformService.PlatformLanguage;
            var timezone = platformService.PlatformTimezone;
            var tracking = await platformService.CheckTrackingAuthorizationStatus();
            return ApiResponse.Ok(new { application, version, build, language, timezone, tracking });
        }

        /// <summary>
        /// The local database is cleared only when the result is valid, so a failed or aborted
        /// attempt leaves it as it was. If the later sharing-code lookup throws, the error is
        /// logged and the sign-in is still reported valid with sharingCode null.
        /// </summary>
        public async Task<ApiResponse> Signin(SigninArguments args)
        {
            var method = args.Method;
            var signinResult = await authenticationService.SigninAsync(args);
            string? sharingCode = null;
            if (signinResult.IsValid())
            {
                serviceProvider.GetRequiredService<IToolboxNfcPlatformService>().ClearDatabase();
                Console.Error.WriteLine("WARNING: SyncClient commented code to be de-commented!");
                try
                {
                    // CompConfigurationService is registered scoped, so it is resolved from a
                    // scope created here rather than from the root provider this singleton holds.
                    // The scope disposes it when the lookup ends.
                    using (var scope = serviceProvider.CreateScope())
                    {
                        var service = scope.ServiceProvider.GetRequiredService<Velravo.WebApp.CompConfigurationService>();
                        var userInfo = await service.GetUserInfo();
                        if(userInfo is not null)
                            sharingCode = userInfo.SharingCode;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Unexpected error while retrieving user info after signin.");
                }
            }

            // Signin reports abortedByUser; CheckAuthentication returns the same shape without it.
            return ApiResponse.Ok(new
            {
                valid = signinResult.IsValid(),
                email = signinResult?.Email,
                name = signinResult?.FullName,
                sharingCode = sharingCode,
                abortedByUser = signinResult?.AbortedByUser,
            });
        }

        public async Task<ApiResponse> Signup(SigninArguments args)
        {
            var signupResult = await authenticationService.SignupAsync(args);
            // A method with no sign-up of its own, or none registered, gives no result.
            return signupResult == null ? ApiResponse.Error() : ApiResponse.Ok();
        }

        /// <summary>
        /// Reports valid false once the sign-out completes. An exception from SignoutAsync
        /// propagates to the handler.
        /// </summary>
        public async Task<ApiResponse> Signout()
        {
            await authenticationService.SignoutAsync();
            return ApiResponse.Ok(new { valid = false });
        }

        /// <summary>
        /// Refreshes the session instead of signing in and leaves the local database untouched. The
        /// sharing-code lookup and its error handling match Signin.
        /// </summary>
        public async  Task<ApiResponse> CheckAuthentication()
        {
            var signinResult = await authenticationService.RefreshAuthenitcationAsync();
            string? sharingCode = null;
            if (signinResult.IsValid())
            {
                try
                {
                    using (var scope = serviceProvider.CreateScope())
                    {
                        var service = scope.ServiceProvider.GetRequiredService<Velravo.WebApp.CompConfigurationService>();
                        var userInfo = await service.GetUserInfo();
                        if (userInfo is not null)
                            sharingCode = userInfo.SharingCode;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Unexpected error while retrieving user info after authentication check.");
                }
            }
            return ApiResponse.Ok(new
            {
                valid = signinResult.IsValid(),
                email = signinResult?.Email,
                name = signinResult?.FullName,
                sharingCode = sharingCode
            });
        }

        public Task<ApiResponse> SendPasswordRecoveryEmail(string email)
        {
            return Task.FromResult(ApiResponse.Ok());
        }

        /// <summary>
        /// Id is 0 when the store leaves command.Id null, because GetValueOrDefault on an empty
        /// int? yields 0. The response is Ok even when Result reports failure or UnknownDevice, so
        /// callers have to inspect Result.
        /// </summary>
        public async Task<ApiResponse> NfcRead(string deviceTag, string configuration)
        {
            var command = new ToolboxNfc.Model.Command
            {
                Status = nameof(Command.CommandStatus.Active),
                Type = nameof(Command.CommandType.Read),
                DeviceTag = deviceTag,
                Payload = configuration
            };

            var result = await ExecuteNfcCommand(command);

            return ApiResponse.Ok(new ApiServiceNfcResponse
            {
                Id = command.Id.GetValueOrDefault(),
                Result = result
            });
        }


        /// <summary>
        /// Type is the caller's string exactly as given, whereas NfcRead uses the Read enum name.
        /// The pin is stored on the command alongside the payload.
        /// </summary>
        public async Task<ApiResponse> NfcWrite(string deviceTag, string configuration, string commandType, string pin)
        {
            var command = new ToolboxNfc.Model.Command
            {
                Status = nameof(Command.CommandStatus.Active),
                Type = commandType,
                DeviceTag = deviceTag,
                Payload = configuration,
                Pin = pin
            };

            var result = await ExecuteNfcCommand(command);

            return ApiResponse.Ok(new ApiServiceNfcResponse
            {
                Id = command.Id.GetValueOrDefault(),
                Result = result
            });
        }


        /// <summary>
        /// The command is inserted in its own scope, and that scope is disposed before the device
        /// service runs. Execute is called without the command as an argument. The device services
        /// are singletons taken from the root provider. A tag of no known family is logged and
        /// yields UnknownDevice, but by then the command has already been inserted.
        /// </summary>
        async Task<NfcResult> ExecuteNfcCommand(ToolboxNfc.Model.Command command)
        {
            using (var scope = serviceProvider.CreateScope())
            {
                var store = scope.ServiceProvider.GetRequiredService<ToolboxNfcStore>();
                await store.InsertCommand(command);
            }

            ToolboxNfcService service;
            // Families are tested in this order and the first match wins; a tag matching both
            // groups goes to DevicePrisaToService.
            if (DeviceInfo.Is1251FamilyTag(command.DeviceTag) ||
                DeviceInfo.Is126xFamilyTag(command.DeviceTag) ||
                DeviceInfo.Is1281FamilyTag(command.DeviceTag) ||
                DeviceInfo.Is12AxFamilyTag(command.DeviceTag) ||
                DeviceInfo.Is8402FamilyTag(command.DeviceTag) ||
                DeviceInfo.Is7051FamilyTag(command.DeviceTag))
            {
                service = serviceProvider.GetRequiredService<DevicePrisaToService>();
            }
            else if (DeviceInfo.Is7MFamilyTag(command.DeviceTag))
            {
                service = serviceProvider.GetRequiredService<Device7MNfcService>();
            }
            else
            {
                logger.LogError("Device with tag {DeviceTag} not handled", command.DeviceTag);
                return NfcResult.UnknownDevice;
            }

            return await service.Execute();
        }


        /// <summary>
        /// Every call refreshes authentication before building the client. A null result or a null
        /// token leaves the Authorization header off, so requests go out without credentials. new
        /// Uri throws if EndPoint is null or not absolute. The 10-second timeout covers each whole
        /// request.
        /// </summary>
        public async Task<HttpClient> CreateHttpClient()
        {
            var authResult = await authenticationService.RefreshAuthenitcationAsync();
            var accessToken = authResult?.AccessToken;

            var client = httpClientFactory.CreateClient("api");
            client.BaseAddress = new Uri(options.EndPoint);
            client.Timeout = TimeSpan.FromSeconds(10);
            if (accessToken != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
            return client;
        }

        /// <summary>
        /// Identical to CreateHttpClient except for the named client and the base address, which is
        /// the OAuth authority.
        /// </summary>
        public async Task<HttpClient> CreateAuthHttpClient()
        {
            var authResult = await authenticationService.RefreshAuthenitcationAsync();
            var accessToken = authResult?.AccessToken;

            var client = httpClientFactory.CreateClient("auth");
            client.BaseAddress = new Uri(authOptions.Authority);
            client.Timeout = TimeSpan.FromSeconds(10);
            if (accessToken != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
            return client;
        }


        /// <summary>
        /// Returns null both when the server answers with a failure status and when anything
        /// throws, client creation included. Both cases are logged only as warnings.
        /// </summary>
        public async Task<string?> GetAccountsLoginToken()
        {
            try
            {
                var client = await CreateAuthHttpClient();
                // The path starts with a slash, so it replaces any path already present in
                // Authority and keeps only the scheme, host and port.
                var url = new Uri(client.BaseAddress!, "/_api/v1/auth/generate-login-token");
                var request = new { scope = new string[] { "api.auth.v1" } };
                var response = await client.PostJsonAsync(url, request);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // The body is read as an ApiResponse wrapper whose Data holds the token
                    // string.
                    var payload = JsonSupport.Deserialize<ApiResponse<string>>(json);
                    return payload.Data;
                }
                else
                {
                    logger.LogWarning("Error while retrieving accounts login token.");
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Unexpected error while retrieving login token.");
            }
            return null;
        }


        /// <summary>
        /// Each handler below resolves ApiService from the request's services. Because it is a
        /// singleton, all requests share one instance and its unwrapped options.
        /// </summary>
        public class CheckAuthenticationHandler : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var apiService = req.RequestServices.GetRequiredService<ApiService>();
                var response = await apiService.CheckAuthentication();
                await Ok(res, response);
            }
        }

        public class SigninHandler : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var apiService = req.RequestServices.GetRequiredService<ApiService>();
                var arguments = Deserialize<SigninArguments>(req);

                var response = await apiService.Signin(arguments);

                await Ok(res, response);
            }
        }

        public class SignupHandler : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var apiService = req.RequestServices.GetRequiredService<ApiService>();
                var arguments = Deserialize<SigninArguments>(req);

                var response = await apiService.Signup(arguments);

                await Ok(res, response);
            }
        }

        public class SignoutHandler : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var apiService = req.RequestServices.GetRequiredService<ApiService>();

                var response = await apiService.Signout();

                await Ok(res, response);
            }
        }


        public class SendPasswordRecoveryEmailHandler : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var apiService = req.RequestServices.GetRequiredService<ApiService>();
                var data = Deserialize(req);
                var email = (string)data["email"];
                var response = await apiService.SendPasswordRecoveryEmail(email);
                await Ok(res, response);
            }
        }

        public class SyncHandler : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var apiService = req.RequestServices.GetRequiredService<ApiService>();
                var response = apiService.Sync();
                await Ok(res, response);
            }
        }

        public class SysInfoHandler : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var apiService = req.RequestServices.GetRequiredService<ApiService>();
                var response = await apiService.SysInfo();
                await Ok(res, response);
            }
        }


        public class NfcReadHandler : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var apiService = req.RequestServices.GetRequiredService<ApiService>();
                var request = Deserialize(req);
                string deviceTag = (string)request["deviceTag"];
                string configuration = (string)request["configuration"];
                var response = await apiService.NfcRead(deviceTag, configuration);
                await Ok(res, response);
            }
        }

        public class NfcWriteHandler : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var apiService = req.RequestServices.GetRequiredService<ApiService>();
                var request = Deserialize(req);
                string deviceTag = (string)request["deviceTag"];
                string configuration = (string)request["configuration"];
                string commandType = (string)request["commandType"];
                string pin = (string)request["pin"];
                var response = await apiService.NfcWrite(deviceTag, configuration, commandType, pin);
                await Ok(res, response);
            }
        }


        public class ShareConfigurationHandler : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var compConfigurationService = req.RequestServices.GetRequiredService<Velravo.WebApp.CompConfigurationService>();

                var request = Deserialize(req);

                await Ok(res, null);
            }
        }

        public class OpenExternalUrl : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                // Answers Ok with no data once the platform call returns.
                string url = (string)Deserialize(req)["url"];
                var platformService = req.RequestServices.GetRequiredService<IToolboxNfcPlatformService>();
                await platformService.OpenUrlInBrowser(url);
                await Ok(res, null);
            }
        }

        public class CheckResourceExists : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                string url = (string)Deserialize(req)["url"];
                var platformService = req.RequestServices.GetRequiredService<IToolboxNfcPlatformService>();
                var exists = await platformService.CheckResourceExists(url);
                // The boolean is wrapped in ApiResponse, so the caller reads it from the same
                // envelope as the other commands.
                await Ok(res, ApiResponse.Ok(exists));
            }
        }

        public class OpenDeleteUserExternalPage : DispatchAction
        {
            public override async Task Handle(DispatchRequest req, DispatchResponse res)
            {
                var apiService = req.RequestServices.GetRequiredService<ApiService>();
                // When no token comes back, no page opens and the response is still Ok with no
                // data.
                var loginToken = await apiService.GetAccountsLoginToken();
                if (loginToken is not null)
                {
                    var platformService = req.RequestServices.GetRequiredService<IToolboxNfcPlatformService>();
                    // As a nested class it can read ApiService's private authOptions. The leading
                    // slash again drops any path in Authority, and the token is placed into the
                    // query exactly as returned.
                    var url = new Uri(new Uri(apiService.authOptions.Authority), $"/_api/v1/auth/sign-in-with-token?token={loginToken}");
                    await platformService.OpenUrlInBrowser(url.AbsoluteUri);
                }
                await Ok(res, null);
            }
        }
    }
}
