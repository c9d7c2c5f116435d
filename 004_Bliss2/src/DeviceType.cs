/*
 * Defines the GraphQL types that expose the Device, DailyHistory and MonthlyHistory models, and a
 * service-collection extension that registers them. Each type lists exactly which model properties
 * become schema fields, so any property not listed stays hidden from clients. Expression fields
 * without nullable: true are declared non-null, and those marked nullable may come back empty. The
 * Device model feeds both DeviceType for reads and DeviceInputType for writes.
 * AddGraphQLPartsQuery has to run at startup before the schema is resolved.
 */
using GraphQL;
using GraphQL.DataLoader;
using GraphQL.Types;
using GarlaVia;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Bliss2.Model;
using Microsoft.Extensions.Logging;
using System.Transactions;
using System.Xml.Serialization;

namespace Bliss2
{
    /// <summary>
    /// Of the Device model, GatewayAddress, GatewaySecret, GatewaySettings, Role, UserId, IsDeleted
    /// and Secret are left out, so queries cannot select them.
    /// </summary>
    public class DeviceType : ObjectGraphType<Device>
    {
        public DeviceType()
        {
            this.Name = "device";
            // Handle is declared by name rather than by expression so it can be typed as a
            // non-null ID instead of a plain string.
            this.Field<NonNullGraphType<IdGraphType>>("Handle");
            // SerialNumber, Name, Settings, SyncVersion, Tz and Tag are non-null in the schema, so
            // a device with a null in one of them cannot be returned cleanly.
            this.Field(x => x.SerialNumber);
            this.Field(x => x.Name);
            this.Field(x => x.Channel, nullable: true);
            this.Field(x => x.Settings);
            this.Field(x => x.SyncVersion);
            this.Field(x => x.Pin, nullable: true);
            this.Field(x => x.Measures, nullable: true);
            this.Field(x => x.History, nullable: true);
            this.Field(x => x.Schedules, nullable: true);
            this.Field(x => x.HouseHandle, nullable: true);
            this.Field(x => x.LastUpdate, nullable: true);
            this.Field(x => x.LastServerUpdate, nullable: true);
            this.Field(x => x.HardwareMode, nullable: true);
            this.Field(x => x.GatewayHandle, nullable: true);
            this.Field(x => x.Tz);
            this.Field(x => x.Tag);
            this.Field(x => x.Status, nullable: true);
        }
    }
    /// <summary>
    /// A write accepts only the eight fields listed here. Handle, Name and Tz are required in every
    /// input, and the remaining fields may be omitted.
    /// </summary>
    public class DeviceInputType : InputObjectGraphType<Device>
    {
        public DeviceInputType()
        {
            this.Name = "DeviceInput";
            this.Field<NonNullGraphType<IdGraphType>>("Handle");
            this.Field(x => x.Name);
            this.Field(x => x.Channel, nullable: true);
            this.Field(x => x.Settings, nullable: true);
            this.Field(x => x.Pin, nullable: true);
            this.Field(x => x.Schedules, nullable: true);
            this.Field(x => x.HouseHandle, nullable: true);
            this.Field(x => x.Tz);
        }
    }

    /// <summary>
    /// Hours and PrevailingMode are non-null strings, while the counters and readings are optional
    /// integers.
    /// </summary>
    public class DailyHistoryType : ObjectGraphType<DailyHistory>
    {
        public DailyHistoryType()
        {
            this.Name = "dailyHistory";
            // The device handle is exposed as a non-null ID, the same way Handle is on DeviceType.
            this.Field<NonNullGraphType<IdGraphType>>("AppDeviceHandle");
            this.Field(x => x.Year);
            this.Field(x => x.Month);
            this.Field(x => x.Day);
            this.Field(x => x.Hours);
            this.Field(x => x.PrevailingMode);
            this.Field(x => x.Temperature, nullable: true);
            this.Field(x => x.SetPoint, nullable: true);
            this.Field(x => x.BatteryLevel, nullable: true);
            this.Field(x => x.ReadingsOn, nullable: true);
            this.Field(x => x.ReadingsOff, nullable: true);
            this.Field(x => x.HeatingOn, nullable: true);
            this.Field(x => x.HeatingOff, nullable: true);
            this.Field(x => x.CoolingOn, nullable: true);
            this.Field(x => x.CoolingOff, nullable: true);
        }
    }

    /// <summary>
    /// Days is a single string field, whereas the daily type splits its data by hour instead.
    /// </summary>
    public class MonthlyHistoryType : ObjectGraphType<MonthlyHistory>
    {
        public MonthlyHistoryType()
        {
            this.Name = "monthlyHistory";
            this.Field<NonNullGraphType<IdGraphType>>("AppDeviceHandle");
            this.Field(x => x.Year);
            this.Field(x => x.Month);
            this.Field(x => x.Days);
            this.Field(x => x.Temperature, nullable: true);
            this.Field(x => x.SetPoint, nullable: true);
            this.Field(x => x.BatteryLevel, nullable: true);
            this.Field(x => x.PrevailingMode);
            this.Field(x => x.ReadingsOn, nullable: true);
            this.Field(x => x.ReadingsOff, nullable: true);
            this.Field(x => x.HeatingOn, nullable: true);
            this.Field(x => x.HeatingOff, nullable: true);
            this.Field(x => x.CoolingOn, nullable: true);
            this.Field(x => x.CoolingOff, nullable: true);
        }
    }

    public static class GraphQLServiceCollectionExtensions
    {
        /// <summary>
        /// Bliss2Store is registered as scoped, so each scope gets its own instance. Every other
        /// entry is a singleton shared across all requests.
        /// </summary>
        public static IServiceCollection AddGraphQLPartsQuery(this IServiceCollection services)
        {
            // The schema looks up graph types from the service provider, so every type used by
            // the schema must be registered here or resolution fails.
            services.AddSingleton<IDocumentExecuter, GraphQL.DocumentExecuter>();
            // The data-loader accessor and document listener let resolvers batch their lookups
            // within one query execution.
            services.AddSingleton<IDataLoaderContextAccessor, DataLoaderContextAccessor>();
            services.AddSingleton<DataLoaderDocumentListener>();
            services.AddSingleton<Bliss2Schema>();
            services.AddSingleton<Bliss2Query>();
            services.AddSingleton<Bliss2Mutation>();
            services.AddSingleton<DeviceType>();
            services.AddSingleton<DeviceInputType>();
            services.AddSingleton<HouseCreateType>();
            services.AddSingleton<DailyHistoryType>();
            services.AddSingleton<MonthlyHistoryType>();
            services.AddScoped<Bliss2Store>();

            return services;
        }


    }


}
