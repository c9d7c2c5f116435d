/*
 * Builds the app's dependency container and its command routing. Initialize registers the app's
 * own services first and then runs the caller's hook. That order lets the caller add services or,
 * for single-service lookups, override earlier registrations before the provider is built and
 * stored in ServiceProvider. CreateAppDispatcherBuilder maps each /_command/v1 path, and /_graph,
 * to a handler type that ConfigureAppServices registers as scoped.
 */
using System;
using System.Net.Http;
using Velravo.WebApp;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ToolboxNfc.GraphQL;

namespace ToolboxNfc
{
    public static class App
    {
        public static void Initialize(Action<IServiceCollection> configureServices)
        {
            var services = new ServiceCollection();
            ConfigureAppServices(services);

            configureServices?.Invoke(services);

            // ServiceProvider stays null until Initialize has run. A second call replaces it
            // without disposing the previous provider.
            ServiceProvider = services.BuildServiceProvider();
        }

        public static ServiceProvider ServiceProvider { get; private set; }

        public static void ConfigureAppServices(IServiceCollection services)
        {
            // ApiService is a singleton while its handlers are scoped, which is why it creates
            // scopes itself whenever it needs scoped services.
            services.AddSingleton<ApiService>();
            services.AddScoped<ApiService.SyncHandler>();
            services.AddScoped<ApiService.SysInfoHandler>();
            services.AddScoped<ApiService.SigninHandler>();
            services.AddScoped<ApiService.SignupHandler>();
            services.AddScoped<ApiService.SignoutHandler>();
            services.AddScoped<ApiService.CheckAuthenticationHandler>();
            services.AddScoped<ApiService.SendPasswordRecoveryEmailHandler>();
            services.AddScoped<ApiService.NfcReadHandler>();
            services.AddScoped<ApiService.NfcWriteHandler>();
            services.AddScoped<ApiService.ShareConfigurationHandler>();
            services.AddScoped<ApiService.OpenExternalUrl>();
            services.AddScoped<ApiService.CheckResourceExists>();
            services.AddScoped<ApiService.OpenDeleteUserExternalPage>();

            services.AddSingleton<AuthenticationService>();
            // IAuthenticationService has two registrations. A single-instance lookup returns
            // MockAuthenticationService, the last one registered, while resolving
            // IEnumerable<IAuthenticationService> yields both in this order.
            services.AddSingleton<IAuthenticationService, OAuth2UserCredentialsAuthenticationService>();
            services.AddSingleton<IAuthenticationService, MockAuthenticationService>();
            services.AddScoped<ToolboxNfcStore>();
            services.AddSingleton<DevicePrisaToService>();
            services.AddSingleton<Device7MNfcService>();
            services.AddScoped<Velravo.WebApp.CompConfigurationService>();

            services.AddScoped<GarlaVia.DeviceNfcSerializerFactory>();
            // Nine serializers share the DeviceNfcSerializer service type, so they can be resolved
            // together as an IEnumerable in registration order. A plain single lookup gets
            // Device7051Serializer, the last one registered.
            services.AddScoped<GarlaVia.DeviceNfcSerializer, GarlaVia.Device12AxSerializer>();
            services.AddScoped<GarlaVia.DeviceNfcSerializer, GarlaVia.Device12A4Serializer>();
            services.AddScoped<GarlaVia.DeviceNfcSerializer, GarlaVia.Device1251Serializer>();
            services.AddScoped<GarlaVia.DeviceNfcSerializer, GarlaVia.Device126xSerializer>();
            services.AddScoped<GarlaVia.DeviceNfcSerializer, GarlaVia.Device1281Serializer>();
            services.AddScoped<GarlaVia.DeviceNfcSerializer, GarlaVia.Device8402Serializer>();
            services.AddScoped<GarlaVia.DeviceNfcSerializer, GarlaVia.Device7M24Serializer>();
            services.AddScoped<GarlaVia.DeviceNfcSerializer, GarlaVia.Device7M38Serializer>();
            services.AddScoped<GarlaVia.DeviceNfcSerializer, GarlaVia.Device7051Serializer>();
            // The GraphQL service is a singleton and its handler is scoped, the same split used
            // for ApiService and its handlers.
            services.AddSingleton<GraphQLService<ToolboxSchema>>();
            services.AddScoped<GraphQLService<ToolboxSchema>.GraphQLHandler>();
            services.AddToolboxGraphQL();
        }

        /// <summary>
        /// Thirteen routes go to ApiService's nested handlers and one, /_graph, to the GraphQL
        /// handler. Each handler type used here is registered in ConfigureAppServices.
        /// </summary>
        public static DispatcherBuilder CreateAppDispatcherBuilder()
        {
            var builder = new DispatcherBuilder();
            builder.AddHandler<ApiService.SysInfoHandler>("/_command/v1/sysinfo");
            builder.AddHandler<ApiService.SyncHandler>("/_command/v1/sync");
            builder.AddHandler<ApiService.CheckAuthenticationHandler>("/_command/v1/auth/check");
            builder.AddHandler<ApiService.SigninHandler>("/_command/v1/auth/signin");
            builder.AddHandler<ApiService.SignupHandler>("/_command/v1/auth/signup");
            builder.AddHandler<ApiService.SignoutHandler>("/_command/v1/auth/signout");
            builder.AddHandler<ApiService.SendPasswordRecoveryEmailHandler>("/_command/v1/auth/send-password-recovery-email");
            builder.AddHandler<ApiService.NfcReadHandler>("/_command/v1/nfc/read");
            builder.AddHandler<ApiService.NfcWriteHandler>("/_command/v1/nfc/write");
            builder.AddHandler<ApiService.ShareConfigurationHandler>("/_command/v1/configuration/share");
            builder.AddHandler<ApiService.OpenExternalUrl>("/_command/v1/open-external-url");
            builder.AddHandler<ApiService.CheckResourceExists>("/_command/v1/check-resource");
            builder.AddHandler<ApiService.OpenDeleteUserExternalPage>("/_command/v1/open-delete-user-external-page");
            builder.AddHandler<GraphQLService<ToolboxSchema>.GraphQLHandler>("/_graph");

            return builder;
        }
    }
}
