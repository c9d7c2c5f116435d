/*
 * Defines the GraphQL schema types for commands, city information and saved or shared device
 * configurations, and registers them with dependency injection. Object types describe what queries
 * return, and input types describe what mutations accept. The delete inputs carry only key fields.
 * AddToolboxGraphQL registers the executer, the data loader services, the schema with its query
 * and mutation roots, and every graph type as singletons. GraphQLToolboxStore is registered as
 * scoped.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using GraphQL;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using ToolboxNfc.Model;
using GarlaVia;

namespace ToolboxNfc.GraphQL
{
    /// <summary>
    /// Has no backing CLR type and declares no resolvers, so the values for "saved" and "shared"
    /// must come from the parent field's result, matched by field name.
    /// </summary>
    public class AllDeviceConfigurationsType : ObjectGraphType
    {
        public AllDeviceConfigurationsType()
        {
            Name = "AllDeviceConfigurations";
            Field<ListGraphType<DeviceConfigurationType>, IList<DeviceConfiguration>>("saved");
            Field<ListGraphType<DeviceConfigurationSharedType>, IList<DeviceConfigurationShared>>("shared");
        }
    }

    public class CityInfoType : ObjectGraphType<CityInfo>
    {
        public CityInfoType()
        {
            Name = "CityInfo";
            // Country is exposed through ToString, so the schema always sees a string whatever
            // Country's own type is. The field is named explicitly because the expression is a
            // method call, not a plain member access.
            Field("Country", x => x.Country.ToString());
            // The second argument marks the field nullable, so a missing State resolves to null
            // instead of an error.
            Field(x => x.State, true);
            Field(x => x.City);
            Field(x => x.Latitude);
            Field(x => x.Longitude);
        }
    }

    public class CommandType : ObjectGraphType<Command>
    {
        public CommandType()
        {
            Name = "Command";
            // Id is declared by name, not by expression, and is forced to a non-null ID type
            // however Command.Id is typed.
            Field<NonNullGraphType<IdGraphType>>("Id");
            Field(x => x.SerialNumber, true);
            Field(x => x.DeviceHandle, true);
            Field(x => x.DeviceTag, true);
            Field(x => x.Status);
            Field(x => x.Type);
            Field(x => x.Stamp, true);
            Field(x => x.HardwareVersion, true);
            Field(x => x.FirmwareVersion, true);
            Field(x => x.Latitude, true);
            Field(x => x.Longitude, true);
            Field(x => x.Payload, true);
            Field(x => x.Pin, true);
        }
    }

    public class DeviceConfigurationSharedType : ObjectGraphType<DeviceConfigurationShared>
    {
        public DeviceConfigurationSharedType()
        {
            Name = "DeviceConfigurationShared";
            Field<NonNullGraphType<IdGraphType>>("Id");
            Field(x => x.UserId, true);
            Field(x => x.RecipientId, true);
            Field(x => x.DeviceTag, true);
            Field(x => x.Name, true);
            Field(x => x.Configuration, true);
            Field(x => x.Notes, true);
            Field(x => x.Stamp);
            Field(x => x.SharedByEmail, true);
            Field(x => x.SharedByFullname, true);
            Field(x => x.SharedByToken, true);
            Field(x => x.SharedToEmail, true);
            Field(x => x.SharedToFullname, true);
            Field(x => x.SharedToToken);
            Field(x => x.Status);
            // Declared by type and name only. Its IsReceived counterpart is mapped in the model
            // configuration as backend-generated only, so it is read from storage but never
            // written by clients.
            Field(typeof(BooleanGraphType), "isReceived");
        }
    }

    /// <summary>
    /// Only these four fields are accepted. None is flagged nullable, so string fields become
    /// non-null arguments that clients must supply.
    /// </summary>
    public class DeviceConfigurationSharedInputType : InputObjectGraphType<DeviceConfigurationShared>
    {
        public DeviceConfigurationSharedInputType()
        {
            Name = "DeviceConfigurationSharedInput";
            Field(x => x.DeviceTag);
            Field(x => x.Name);
            Field(x => x.Configuration);
            Field(x => x.SharedToToken);
        }
    }

    /// <summary>
    /// Id and SharedByToken together form the composite primary key of the shared-configuration
    /// entity, which is why both are needed to identify a row.
    /// </summary>
    public class DeviceConfigurationSharedDeleteType : InputObjectGraphType<DeviceConfigurationShared>
    {
        public DeviceConfigurationSharedDeleteType()
        {
            Name = "DeviceConfigurationSharedDelete";
            Field<NonNullGraphType<IdGraphType>>("Id");
            Field(x => x.SharedByToken);
        }
    }

    public class DeviceConfigurationType : ObjectGraphType<DeviceConfiguration>
    {
        public DeviceConfigurationType()
        {
            Name = "DeviceConfiguration";
            Field<NonNullGraphType<IdGraphType>>("Id");
            Field(x => x.DeviceTag, true);
            Field(x => x.Name, true);
            Field(x => x.Configuration, true);
            Field(x => x.Stamp, true);
            Field(x => x.Status);
        }
    }

    public class DeviceConfigurationInputType : InputObjectGraphType<DeviceConfiguration>
    {
        public DeviceConfigurationInputType()
        {
            Name = "DeviceConfigurationInput";
            // Id is the only optional field here, while DeviceTag and Configuration must be
            // supplied.
            Field(x => x.Id, true);
            Field(x => x.DeviceTag);
            Field(x => x.Name, true);
            Field(x => x.Configuration);
        }
    }

    public class DeviceConfigurationDeleteType : InputObjectGraphType<DeviceConfiguration>
    {
        public DeviceConfigurationDeleteType()
        {
            Name = "DeviceConfigurationDelete";
            Field<NonNullGraphType<IdGraphType>>("Id");
        }
    }

    public static class GraphQLServiceCollectionExtensions
    {
        public static IServiceCollection AddToolboxGraphQL(this IServiceCollection services)
        {
            // Every graph type the schema reaches must be registered below: the schema resolves
            // them from the service provider.
            services.AddSingleton<IDocumentExecuter, DocumentExecuter>();

            // The data loader accessor and document listener are singletons so batched loads can
            // share one context across a request's execution.
            services.AddSingleton<global::GraphQL.DataLoader.IDataLoaderContextAccessor, global::GraphQL.DataLoader.DataLoaderContextAccessor>();
            services.AddSingleton<global::GraphQL.DataLoader.DataLoaderDocumentListener>();

            services.AddSingleton<ToolboxSchema>();
            services.AddSingleton<ToolboxQuery>();
            services.AddSingleton<ToolboxMutation>();
            services.AddSingleton<CommandType>();
            services.AddSingleton<CityInfoType>();
            services.AddSingleton<DeviceConfigurationType>();
            services.AddSingleton<DeviceConfigurationInputType>();
            services.AddSingleton<DeviceConfigurationDeleteType>();
            services.AddSingleton<DeviceConfigurationSharedType>();
            services.AddSingleton<DeviceConfigurationSharedInputType>();
            services.AddSingleton<DeviceConfigurationSharedDeleteType>();
            services.AddSingleton<AllDeviceConfigurationsType>();

            // Scoped, unlike everything above, so each scope gets its own store while the schema
            // and graph types are shared for the provider's lifetime.
            services.AddScoped<GraphQLToolboxStore>();

            return services;
        }
    }
}
