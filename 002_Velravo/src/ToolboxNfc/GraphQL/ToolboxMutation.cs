/*
 * Defines four GraphQL mutation fields: save, share, delete saved and delete shared. Each resolver
 * reads its non-null input argument into a model object, resolves GraphQLToolboxStore from the
 * request's service provider and returns the store's result unchanged.
 */
using GraphQL;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ToolboxNfc.Model;
using Velravo.WebApp;

namespace ToolboxNfc.GraphQL
{
    public class ToolboxMutation : ObjectGraphType
    {
        public ToolboxMutation()
        {
            Field<DeviceConfigurationType, DeviceConfiguration>("saveConfiguration")
                .Argument<NonNullGraphType<DeviceConfigurationInputType>>("configuration", null)
                .ResolveAsync(async context =>
                {
                    var configuration = context.GetArgument<DeviceConfiguration>("configuration");
                    // The user context must be a GraphQLRequestContext, or this cast throws
                    // InvalidCastException. GetRequiredService throws if the store is not
                    // registered.
                    var store = ((GraphQLRequestContext)context.UserContext).RequestServices.GetRequiredService<GraphQLToolboxStore>();
                    // An input without an id is inserted with the next free id; an input with an
                    // id updates that row, or inserts it if no row has it.
                    var result = await store.SaveConfiguration(configuration, context.CancellationToken);
                    return result;
                });

            Field<DeviceConfigurationSharedType, DeviceConfigurationShared>("shareConfiguration")
                .Argument<NonNullGraphType<DeviceConfigurationSharedInputType>>("configuration", null)
                .ResolveAsync(async context =>
                {
                    var configuration = context.GetArgument<DeviceConfigurationShared>("configuration");
                    var store = ((GraphQLRequestContext)context.UserContext).RequestServices.GetRequiredService<GraphQLToolboxStore>();
                    // CompConfigurationService is resolved here and passed to the store, which
                    // reads the sharing user's info from this instance.
                    var compService = ((GraphQLRequestContext)context.UserContext).RequestServices.GetRequiredService<CompConfigurationService>();
                    var result = await store.ShareConfiguration(configuration, compService, context.CancellationToken);
                    return result;
                });

            Field<BooleanGraphType, bool>("deleteSavedConfiguration")
                .Argument<NonNullGraphType<DeviceConfigurationDeleteType>>("configuration", null)
                .ResolveAsync(async context =>
                {
                    // The delete input type is mapped onto the full DeviceConfiguration model. The
                    // store loads the row from it and answers false when no row matches.
                    var deleteConfiguration = context.GetArgument<DeviceConfiguration>("configuration");
                    var store = ((GraphQLRequestContext)context.UserContext).RequestServices.GetRequiredService<GraphQLToolboxStore>();
                    var result = await store.DeleteSavedConfiguration(deleteConfiguration, context.CancellationToken);
                    return result;
                });

            Field<BooleanGraphType, bool>("deleteSharedConfiguration")
                .Argument<NonNullGraphType<DeviceConfigurationSharedDeleteType>>("configuration", null)
                .ResolveAsync(async context =>
                {
                    // Whether the recipient's or the sender's deletion flag is set is decided in
                    // the store from the caller's email, not from anything in this input.
                    var deleteConfiguration = context.GetArgument<DeviceConfigurationShared>("configuration");
                    var store = ((GraphQLRequestContext)context.UserContext).RequestServices.GetRequiredService<GraphQLToolboxStore>();
                    var result = await store.DeleteSharedConfiguration(deleteConfiguration, context.CancellationToken);
                    return result;
                });
        }
    }
}
