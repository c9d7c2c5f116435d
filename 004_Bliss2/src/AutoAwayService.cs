/*
 * Keeps the device's geofence alerts in line with the user's houses and reports geofence crossings
 * to the server. The constructor subscribes OnGeofence to the geofencing service, and Dispose
 * removes it again. CheckHousesAutoaway turns house JSON, either passed in or loaded from the
 * database for the current user, into alerts for houses that have full location and auto-away
 * data. OnGeofence sends each crossing as a GraphQL mutation and logs, rather than rethrows, any
 * failure.
 */
using Bliss2.Model;
using Velravo.WebApp;
using GarlaVia;
using Gluon;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Bliss2
{
    public class AutoAwayService : IDisposable
    {
        /// <summary>
        /// Used only to open a scope for resolving DatabaseContext, which this class does not hold
        /// directly.
        /// </summary>
        private readonly IServiceProvider serviceProvider;
        private readonly IGeofencingService geofencingService;
        private readonly AuthenticationService authenticationService;
        private readonly GraphQLClient graphQLClient;
        private readonly ILogger<AutoAwayService> logger;

        public AutoAwayService(
            IServiceProvider serviceProvider,
            IGeofencingService geofencingService,
            AuthenticationService authenticationService,
            GraphQLClient graphQLClient,
            ILogger<AutoAwayService> logger)
        {
            this.serviceProvider        = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            this.geofencingService      = geofencingService ?? throw new ArgumentNullException(nameof(geofencingService));
            this.authenticationService  = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
            this.graphQLClient          = graphQLClient ?? throw new ArgumentNullException(nameof(graphQLClient));
            this.logger                 = logger ?? throw new ArgumentNullException(nameof(logger));

            // From here on, every triggered alert reaches OnGeofence until Dispose unsubscribes.
            this.geofencingService.AlertTriggered += OnGeofence;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it or observe when the alerts have been
        /// set.
        /// </summary>
        public async void CheckHousesAutoaway(UserHouses userHouses = null)
        {
            if (userHouses == null)
            {
                // The scope and its DatabaseContext are disposed as soon as the query returns.
                using (var scope = serviceProvider.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
                    var userId = await authenticationService.GetUserIdAsync();
                    // SingleOrDefault gives null when the user has no row, which below becomes an
                    // empty array and so no alerts. Two rows for one user make it throw.
                    userHouses = (await db.ExecuteQueryAsync<UserHouses>(@"
                            SELECT data FROM users_houses WHERE user_id = {0}", CancellationToken.None, userId))
                            .SingleOrDefault();
                }
            }

            // Houses missing any of Lat, Lng, AutoAwayRange or AutoAwayEnabled are skipped. For
            // example, a house with coordinates and a range but a null AutoAwayEnabled yields no
            // alert. Disabled houses are still passed on, with IsEnabled false.
            var alerts = JsonConvert.DeserializeObject<BlissHouse[]>(userHouses?.Data ?? "[]").
                Where(x => x.Lat.HasValue && x.Lng.HasValue && x.AutoAwayRange.HasValue && x.AutoAwayEnabled.HasValue).
                Select(x => new GeofenceData
                {
                    Handle      = x.Handle,
                    Name        = x.Name,
                    Lat         = x.Lat.Value,
                    Lng         = x.Lng.Value,
                    Range       = x.AutoAwayRange.Value,
                    IsEnabled   = x.AutoAwayEnabled == true
                }).ToArray();
            geofencingService.SetAlerts(alerts);
        }

        public async void OnGeofence(object sender, AlertTriggeredEventArgs args)
        {
            // The placeholders are matched by position to the four arguments that follow.
            logger.LogDebug(@"Geofencing event: sending graphQL mutation to the server:
                House={args.Handle}, EventType={args.Type}, Latitude={args.Lat}, Longitude={args.Lng}",
                args.Handle, args.Type, args.Lat, args.Lng);

            var query = @"
                mutation ($event: AppGeofencingCreateEvents!) {
                  geofencingEvent (event: $event)
                  {
                    handle
                    userId
                    houseHandle
                    houseData
                    clientId
                    clientModel
                    clientPlatform
                    clientSyncVersion
                    latitude
                    longitude
                    away
                    stamp
                  }
                }
            ";
            try
            {
                // Away is true only for an Exit event, and any other type reports arrival. The
                // client id is fetched again for each event.
                var variables = new Dictionary<string, object>
                {
                    { "event", new { handle = args.Handle, clientId = await authenticationService.GetClientIdAsync(), latitude = args.Lat, longitude = args.Lng,
                          away = args.Type == AlertTriggeredEventType.Exit } }
                };
                // The parsed response is not used; only success or failure matters here.
                await graphQLClient.ExecuteGraphQL<GraphQLResponseData>(query, variables);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Geofencing event: sending graphQL mutation failed for House={Handle}", args.Handle);
            }
        }

        /// <summary>
        /// An explicit implementation, so Dispose is reached only through an IDisposable reference,
        /// such as when the container disposes it.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.geofencingService.AlertTriggered -= OnGeofence;
        }

        // Returns whether the user must be informed about background location use
        public bool IsBackgroundLocationUserInformationNeeded()
        {
            return geofencingService.IsBackgroundLocationUserInformationNeeded();
        }
    }
}
