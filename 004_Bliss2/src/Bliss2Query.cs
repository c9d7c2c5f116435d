/*
 * Exposes GraphQL read queries over the Bliss2Store resolved from each request's services. Each
 * resolver delegates directly to one store method. Unlike the mutations, none of these resolvers
 * takes the store lock.
 */
using GraphQL;
using GraphQL.Types;
using System.Collections.Generic;
using Bliss2.Model;
using Microsoft.Extensions.DependencyInjection;
using Velravo.WebApp;

namespace Bliss2
{
    public class Bliss2Query : ObjectGraphType
    {
        public Bliss2Query()
        {
            Field<ListGraphType<DeviceType>, IList<Device>>("devices")
                .ResolveAsync(context =>
            {
                var store = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2Store>();
                // The store's task is returned as-is, without awaiting it here, and the field
                // resolves when that task completes.
                return store.GetDevices(context.CancellationToken);
            });

            Field<DeviceType, Device>("device")
                .Argument<NonNullGraphType<IdGraphType>>("handle", null)
                .ResolveAsync(context =>
                {
                    // The handle arrives as an ID argument and is read as a string.
                    var handle = context.GetArgument<string>("handle", null);
                    var store = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2Store>();
                    return store.FindDeviceByHandle(handle, context.CancellationToken);
                });

            Field<StringGraphType, string>("houses")
                .ResolveAsync(context =>
            {
                var store = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2Store>();
                // Houses and shares are returned as plain strings, matching the string payloads
                // that the mutations accept.
                return store.GetHouses(context.CancellationToken);
            });

            Field<StringGraphType, string>("shares")
                .ResolveAsync(context =>
            {
                var store = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2Store>();
                return store.GetShares(context.CancellationToken);
            });
            
            Field<BooleanGraphType, bool>("isBackgroundLocationUserInformationNeeded")
                .Resolve(context =>
            {
                var store = (context.UserContext as GraphQLRequestContext).RequestServices.GetRequiredService<Bliss2Store>();
                // This is the only synchronous resolver here. It uses Resolve rather than
                // ResolveAsync.
                return store.IsBackgroundLocationUserInformationNeeded();
            });
        }
    }
}
