/*
 * Declares constants for the gateway and a holder for its settings. GatewayData carries a default
 * name and a set of fixed Guid values. GatewaySettings is a plain property bag that
 * GatewaySettingsExtensions converts to and from JSON.
 */
using System;
using System.Collections.Generic;

namespace GarlaVia
{
    /// <summary>
    /// Holds data for the gateway
    /// </summary>
    public class GatewayData
    {
        /// <summary>
        /// Being a const, this value is copied into the assemblies that use it at compile time, so
        /// changing it means rebuilding those assemblies.
        /// </summary>
        public const string DefaultName = "DORRIRIA Gateway";

        /// <summary>
        /// These identifiers match in every group except the last two hex digits of the first,
        /// which run from e0 to f1 in declaration order. They are static readonly values, so they
        /// are created once per process.
        /// </summary>
        public static readonly Guid UuidDevice = new Guid("d973f2e0-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidTx = new Guid("d973f2e1-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidWifiSsid = new Guid("d973f2e2-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidWifiPassword = new Guid("d973f2e3-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidCACertificate = new Guid("d973f2e4-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidClientCrt = new Guid("d973f2e5-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidClientKey = new Guid("d973f2e6-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidPlantHandle = new Guid("d973f2e7-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidGatewayHandle = new Guid("d973f2e8-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidServerAddress = new Guid("d973f2e9-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidClientName = new Guid("d973f2ea-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidClientKeyIndex = new Guid("d973f2eb-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidDeviceKey = new Guid("d973f2ec-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidWiFiScan = new Guid("d973f2ed-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidCommands = new Guid("d973f2ee-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidFirmwareUpgrade = new Guid("d973f2ef-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidCommandResult = new Guid("d973f2f0-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidCounter = new Guid("d973f2f1-b19e-11e2-9e96-0800200c9a66");
    }


    /// <summary>
    /// Goes through DeviceSupport.JsonSerializerSettings: property names come out camelCased, null
    /// strings and collections are left out, and ClientKeyIndex is always written because default
    /// values are included.
    /// </summary>
    public class GatewaySettings
    {
        public IEnumerable<string> GatewayDevices { get; set; }
        public IEnumerable<string> ServerDevices { get; set; }
        public string PlantHandle { get; set; }
        public string GatewayId { get; set; }
        public string GatewayHandle { get; set; }
        public string GatewayCrt { get; set; }
        public string GatewayKey { get; set; }
        public string CACertificate { get; set; }
        public int ClientKeyIndex { get; set; }
    }
}
