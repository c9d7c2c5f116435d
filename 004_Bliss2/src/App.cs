/*
 * Defines the request and response shapes the app exchanges through its command handlers, and
 * wires the app together. ConfigureAppServices registers ApiService, its nested handler types, the
 * dispatcher handlers, supporting services and the GraphQL service in the dependency injection
 * container. CreateAppDispatcherBuilder then maps each command path to a handler type. Every type
 * it routes also appears in ConfigureAppServices, so the two lists are kept in step. The
 * ApiService handlers are scoped, while most of the services around them are singletons.
 */
using Velravo.WebApp;
using GarlaVia;
using Gluon;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Bliss2
{
    /// <summary>
    /// Settings for reaching the API: the main endpoint, the accounts endpoint and the maps key.
    /// All are plain strings with no defaults, so unset values stay null.
    /// </summary>
    public class ApiServiceOptions
    {
        public string EndPoint { get; set; }
        public string MapsApiKey { get; set; }
        public string AccountsEndPoint { get; set; }
    }
    
    // Api service registration response
    public class ApiServiceRegisterBliss1Response
    {
        /// <summary>
        /// A handle plus a flag telling whether the device is connected. The check-connection
        /// response below has the same two properties.
        /// </summary>
        public string   Handle      { get; set; }
        public bool     IsConnected { get; set; }
    }

    // Api service check connection response
    public class ApiServiceCheckBlissConnectionResponse
    {
        public string   Handle      { get; set; }
        public bool     IsConnected { get; set; }
    }

    // Api service register request
    public class ApiServiceRegisterRequest
    {
        /// <summary>
        /// Email doubles as the login name through Username below.
        /// </summary>
        public string Email         { get; set; }
        public string GivenName     { get; set; }
        public string LastName      { get; set; }
        public string Password      { get; set; }
        public string ClientId      { get; set; }
        /// <summary>
        /// Defaults to "it" when the caller leaves it unset.
        /// </summary>
        public string Lang          { get; set; } = "it";

        /// <summary>
        /// Computed, not stored: it always returns Email, so setting Email also changes Username,
        /// and a null Email gives a null Username.
        /// </summary>
        public string Username => Email;
    }

    // Api service register response
    public class ApiServiceRegisterResponse
    {
        public string Handle { get; set; }
    }

    // Api service send password update email request
    public class ApiServiceSendPasswordUpdateEmailRequest
    {
        public string Email         { get; set; }
        /// <summary>
        /// Has the same "it" default as the register request.
        /// </summary>
        public string Lang          { get; set; } = "it";
    }

    // Api service a sync history request
    public class ApiServiceSyncHistoryRequest
    {
        // The app specific sync identifier.
        public Guid AppDeviceHandle { get; set; }

        // The date selected
        public DateTime SelectedDate { get; set; }

        // The number of days sent by the mobile app
        public int Delta { get; set; } = 3;
    }

    // Api service a sync history response
    public class ApiServiceSyncHistoryResponse
    {
        // The daily history
        public System.Collections.Generic.IEnumerable<SyncDailyHistoryV2> Dailies { get; set; }

        // The monthly history
        public System.Collections.Generic.IEnumerable<SyncMonthlyHistoryV2> Monthlies { get; set; }
    }

    // Api service a record last house request
    public class ApiServiceRecordLastHouseRequest
    {
        /// <summary>
        /// The house handle travels as a string here, while the gateway requests use Guid handles.
        /// </summary>
        public string HouseHandle { get; set; }
    }

    // Api service an actuator registration response
    public class ApiServiceActuatorRegistrationResponse
    {
        /// <summary>
        /// Settings come back as a raw string that this type does not parse.
        /// </summary>
        public string   Handle      { get; set; }
        public string   Settings    { get; set; }
    }

    // Api service an actuator pairing response
    public class ApiServiceActuatorPairResponse
    {
        /// <summary>
        /// Like the registration response, but adds Measures, which is also kept as an unparsed
        /// string.
        /// </summary>
        public string Handle { get; set; }
        public string Settings { get; set; }
        public string Measures { get; set; }
    }

    // Api service a gateway registration confirmation request
    public class ApiServiceConfirmGatewayRegistration
    {
        /// <summary>
        /// Unlike the actuator responses, Settings here is a typed GatewaySettings object.
        /// </summary>
        public string       Handle      { get; set; }
        public string       Secret      { get; set; }
        public GatewaySettings Settings { get; set; }
    }

    // Api service register bliss 2 device response
    public class ApiServiceRegisterBliss2DeviceResponse
    {
        public string Handle { get; set; }
    }

    // Gateway firmware download api request
    public class ApiServiceGatewayFirmwareDownloadRequest
    {
        /// <summary>
        /// Identifies the gateway whose firmware is fetched. Because it is a Guid, a missing value
        /// is Guid.Empty rather than null.
        /// </summary>
        public Guid   GatewayHandle { get; set; }
    }
    
    // Gateway firmware update api request
    public class ApiServiceGatewayFirmwareUpdateRequest
    {
        /// <summary>
        /// The update carries the URL to download from alongside the gateway handle.
        /// </summary>
        public Guid    GatewayHandle  { get; set; }
        public string  DownloadUrl    { get; set; }
    }

    /// <summary>
    /// Static entry points that set up services and command routing.
    /// </summary>
    public static class App
    {
        // Configures dependency injection
        public static void ConfigureAppServices(IServiceCollection services)
        {
            // register api service
            services.AddSingleton<ApiService>();

            // register all handlers
            services.AddScoped<ApiService.SyncHandler>();
            // Scoped, so each scope created by the container gets its own handler instance, while
            // the ApiService registered above is shared.
            services.AddScoped<ApiService.SyncHistoryHandler>();
            services.AddScoped<ApiService.GatewayFirmwareDownloadHandler>();
            services.AddScoped<ApiService.GatewayFirmwareUpdateHandler>();
            services.AddScoped<ApiService.SysInfoHandler>();
            services.AddScoped<ApiService.SigninHandler>();
            services.AddScoped<ApiService.SignoutHandler>();
            services.AddScoped<ApiService.RegisterHandler>();
            services.AddScoped<ApiService.CheckAuthenticationHandler>();
            services.AddScoped<ApiService.SendPasswordUpdateEmailHandler>();
            services.AddScoped<ApiService.GetBluetoothEnabledHandler>();
            services.AddScoped<ApiService.GetNetworkReachableHandler>();
            services.AddScoped<ApiService.EnableBluetoothHandler>();
            services.AddScoped<ApiService.RecordLastHouseHandler>();
            services.AddScoped<ApiService.RetrySyncForecastHandler>();
            services.AddScoped<ApiService.OpenExternalUrl>();
            
            // register handlers for Dispatcher
            services.AddSingleton<BlissDispatcherSetup>();
            // The three dispatcher handlers are singletons, unlike the ApiService handlers, so one
            // instance serves every request.
            services.AddSingleton<ActuatorDispatcher>();
            services.AddSingleton<BlissDispatcherCommands>();

            // register services
            services.AddSingleton<GraphQLClient>();
            // AuthenticationService is registered as itself, and IAuthenticationService separately
            // maps to OAuth2UserCredentialsAuthenticationService. These are two distinct singleton
            // registrations.
            services.AddSingleton<AuthenticationService>();
            services.AddSingleton<IAuthenticationService, OAuth2UserCredentialsAuthenticationService>();
            services.AddSingleton<AutoAwayService>();
            services.AddSingleton<Bliss2BleService>();

            // register graphql services
            services.AddSingleton<GraphQLService<Bliss2Schema>>();
            // The GraphQL handler is scoped while the service that declares it is a singleton, the
            // same pattern as ApiService and its handlers.
            services.AddScoped<GraphQLService<Bliss2Schema>.GraphQLHandler>();
            services.AddGraphQLPartsQuery();
        }

        // Creates the dispatcher builder
        public static DispatcherBuilder CreateAppDispatcherBuilder()
        {
            // Each AddHandler call binds a path to a handler type and returns the builder so the
            // calls chain. All command paths sit under /_command/v1, except the GraphQL endpoint
            // at /_graph.
            return new DispatcherBuilder()
                .AddHandler<ApiService.SyncHistoryHandler>("/_command/v1/sync-history")
                .AddHandler<ApiService.GatewayFirmwareDownloadHandler>("/_command/v1/download-gateway-firmware")
                .AddHandler<ApiService.GatewayFirmwareUpdateHandler>("/_command/v1/update-gateway-firmware")
                .AddHandler<ApiService.SysInfoHandler>("/_command/v1/sysinfo")
                .AddHandler<ApiService.SyncHandler>("/_command/v1/sync")
                
                // auth
                .AddHandler<ApiService.CheckAuthenticationHandler>("/_command/v1/auth/check")
                .AddHandler<ApiService.SigninHandler>("/_command/v1/auth/signin")
                .AddHandler<ApiService.SignoutHandler>("/_command/v1/auth/signout")
                .AddHandler<ApiService.RegisterHandler>("/_command/v1/auth/register")
                .AddHandler<ApiService.SendPasswordUpdateEmailHandler>("/_command/v1/auth/send-password-update-email")
                .AddHandler<ApiService.GetBluetoothEnabledHandler>("/_command/v1/get-bluetooth-enabled")
                .AddHandler<ApiService.GetNetworkReachableHandler>("/_command/v1/get-network-reachable")
                .AddHandler<ApiService.EnableBluetoothHandler>("/_command/v1/enable-bluetooth")
                .AddHandler<ApiService.RecordLastHouseHandler>("/_command/v1/record-last-house")
                
                // GraphQL handler
                .AddHandler<GraphQLService<Bliss2Schema>.GraphQLHandler>("/_graph")
                
                // the retry sync forecast handler
                .AddHandler<ApiService.RetrySyncForecastHandler>("/_command/v1/retry-sync-forecast")

                // handles the external url opening
                .AddHandler<ApiService.OpenExternalUrl>("/_command/v1/open-external-url")

               // actuator handler
               .AddHandler<ActuatorDispatcher>("/_command/v1/actuator")

              // bliss2 setup handler
              .AddHandler<BlissDispatcherSetup>("/_command/v1/bliss2-setup")

             // bliss2 device commands handler
             .AddHandler<BlissDispatcherCommands>("/_command/v1/bliss2-device")
                ;
        }
    }
}
