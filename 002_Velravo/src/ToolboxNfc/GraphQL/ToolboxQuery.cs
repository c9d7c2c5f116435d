/*
 * Exposes the read side of the toolbox GraphQL API: a command by id, all saved and shared
 * configurations after a best-effort sync with the remote configuration service, and a fixed list
 * of well-known cities. Services are resolved from the request's service provider through the
 * GraphQLRequestContext user context.
 */
using GarlaVia;
using GraphQL;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using ToolboxNfc.Model;
using Velravo.WebApp;

namespace ToolboxNfc.GraphQL
{
    public class ToolboxQuery : ObjectGraphType
    {
        public ToolboxQuery()
        {
            Field<CommandType, Command>("command")
                .Argument<NonNullGraphType<IdGraphType>>("id", "Id of the requested command.")
                .ResolveAsync(context =>
                {
                    var store = ((GraphQLRequestContext)context.UserContext).RequestServices.GetRequiredService<GraphQLToolboxStore>();
                    // The -1 default applies only when the argument is absent, which the non-null
                    // id type rules out. An id with no matching row yields a null command.
                    var id = context.GetArgument<int>("id", -1);
                    return store.GetCommand(id, context.CancellationToken);
                });

            Field<AllDeviceConfigurationsType, AllDeviceConfigurations>("configurations")
                .ResolveAsync(async context =>
                {
                    var store = ((GraphQLRequestContext)context.UserContext).RequestServices.GetRequiredService<GraphQLToolboxStore>();
                    var compService = ((GraphQLRequestContext)context.UserContext).RequestServices.GetRequiredService<CompConfigurationService>();

                    // Local changes are pushed before remote ones are retrieved. Any failure is
                    // only logged, so the query still answers from the local database, whose
                    // contents may then be out of date.
                    try
                    {
                        await compService.PushLocalConfigurations();
                        await compService.RetrieveConfigurations();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Error while retrieving configurations from legacy server: {0}", ex.ToString());
                    }

                    var result = new AllDeviceConfigurations();
                    // Saved and shared lists are read one after the other, using the same store
                    // and database connection.
                    result.Saved = await store.GetSavedConfigurations(context.CancellationToken);
                    result.Shared = await store.GetSharedConfigurations(context.CancellationToken);

                    return result;
                });

            Field<NonNullGraphType<ListGraphType<NonNullGraphType<CityInfoType>>>, IEnumerable<CityInfo>>("wellKnownCities")
                .Resolve(context =>
                {
                    return DeviceGeoUtilities.WellKnownCities;
                });
        }
    }

    /// <summary>
    /// Holds the result of the configurations field: the saved configurations that are not deleted,
    /// and the shared ones visible to the current user.
    /// </summary>
    public class AllDeviceConfigurations
    {
        public IList<DeviceConfiguration> Saved { get; set; }
        public IList<DeviceConfigurationShared> Shared { get; set; }
    }
}
