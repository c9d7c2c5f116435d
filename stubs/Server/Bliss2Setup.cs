// Stand-in for the Bliss2 backend's setup API (004's ApiService), on what Bliss2Data holds for the
// signed-in user (Bearer token; without one, 401):
// - GET /_api/bliss2/parameters: the setup parameters in bliss2-parameters.json, as they are.
// - POST /_api/bliss2/register/gateway (form SerialNumber, FirmwareVersion, Secret, Name, HouseHandle,
//   TimeZone, Channel): holds the gateway, as REGISTER until confirmed (a gateway the user already
//   holds by that serial number is registered again under its handle, keeping what the file gives
//   it), and answers its handle, the secret it was sent, and its settings: the handles and its MQTT
//   client certificate and key, issued by this server's CA (made at start).
// - POST /_api/bliss2/register/confirm-gateway-registration (form GatewayHandle): the gateway turns OWNER.
// - POST /_api/bliss2/register/bliss2 (form SerialNumber, Name, Channel, GatewayHandle, Settings,
//   Measures): holds the thermostat under the gateway, in its house; the app gets it at its next sync.
// - POST /_api/bliss2/register/actuator (form SerialNumber, Name, HouseHandle, Settings): holds the
//   actuator (tag 1321-8-230-S000) in the house, not yet under a gateway; answers its handle and settings.
// - POST /_api/bliss2/pair/actuator (form Handle, GatewayHandle, Settings, Measures): the actuator goes
//   under the gateway, on its channel, with the settings and measures sent; answers them.
// - POST /_api/gateway/server-devices (form GatewayHandle): the devices held under the gateway; one
//   deleted on the server is no longer paired.
// Answers are 004's ApiResponse: {"result":"OK","data":...} or {"result":"ERROR","resultCode":...}.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

static class Bliss2Setup
{
    static readonly Lazy<X509Certificate2> ca = new Lazy<X509Certificate2>(() =>
    {
        var request = new CertificateRequest("CN=Bliss2 stand-in CA", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    });

    const string ActuatorTag = "1321-8-230-S000";

    public static void Map(WebApplication app)
    {
        var parametersFile = Path.Combine(app.Environment.ContentRootPath, "bliss2-parameters.json");

        app.MapGet("/_api/bliss2/parameters", (HttpContext http) =>
            Bliss2Data.UserOf(http) == null ? Results.Unauthorized() : Ok(JsonDocument.Parse(File.ReadAllText(parametersFile)).RootElement));

        app.MapPost("/_api/bliss2/register/gateway", (HttpContext http) => Bliss2Data.FormOf(http, (form, account) =>
        {
            var serialNumber = ((string)form["SerialNumber"]).ToUpperInvariant();
            var gateway = account.Devices.FirstOrDefault(x => x.SerialNumber == serialNumber && x.Tag == "GATEWAY" && !x.IsDeleted);
            if (gateway == null)
            {
                account.Devices.Add(gateway = new HeldDevice { Handle = Guid.NewGuid().ToString(), SerialNumber = serialNumber, Tag = "GATEWAY" });
            }
            gateway.Role = gateway.Role == "OWNER" ? "OWNER" : "REGISTER";
            gateway.Name = form["Name"];
            gateway.HouseHandle = form["HouseHandle"];
            gateway.Tz = form["TimeZone"];
            gateway.Channel = form["Channel"];
            gateway.Secret = form["Secret"];
            gateway.Measures = JsonSerializer.Serialize(new { firmwareVersion = int.Parse(form["FirmwareVersion"]) });
            gateway.LastUpdate = DateTime.UtcNow.ToString("o");
            gateway.Settings = JsonSerializer.Serialize(GatewaySettings(gateway), Bliss2Data.Json);
            gateway.SyncVersion = account.Changed();
            return Ok(new { handle = gateway.Handle, secret = gateway.Secret, settings = JsonDocument.Parse(gateway.Settings).RootElement });
        }));

        app.MapPost("/_api/bliss2/register/confirm-gateway-registration", (HttpContext http) => Bliss2Data.FormOf(http, (form, account) =>
        {
            var gateway = account.Devices.FirstOrDefault(x => x.Handle == form["GatewayHandle"] && x.Tag == "GATEWAY" && !x.IsDeleted);
            if (gateway == null)
            {
                return Error("NOT-FOUND");
            }
            gateway.Role = "OWNER";
            gateway.SyncVersion = account.Changed();
            return Results.Json(new { result = "OK" });
        }));

        app.MapPost("/_api/bliss2/register/bliss2", (HttpContext http) => Bliss2Data.FormOf(http, (form, account) =>
        {
            var gateway = account.Devices.FirstOrDefault(x => x.Handle == form["GatewayHandle"] && x.Tag == "GATEWAY" && !x.IsDeleted);
            if (gateway == null)
            {
                return Error("GATEWAY-NOT-FOUND");
            }
            var device = account.Devices.FirstOrDefault(x => x.SerialNumber == form["SerialNumber"] && x.Tag == "BLISS2");
            if (device == null)
            {
                account.Devices.Add(device = new HeldDevice { Handle = Guid.NewGuid().ToString(), SerialNumber = form["SerialNumber"], Tag = "BLISS2", Role = "OWNER" });
            }
            device.Name = form["Name"];
            device.Channel = form["Channel"];
            device.GatewayHandle = gateway.Handle;
            device.HouseHandle = gateway.HouseHandle;
            device.Tz = gateway.Tz;
            device.Settings = form["Settings"];
            device.Measures = form["Measures"];
            device.Status = "SYNCHED";
            device.HardwareMode = "ON";
            device.LastUpdate = DateTime.UtcNow.ToString("o");
            device.IsDeleted = false;
            device.SyncVersion = account.Changed();
            return Ok(new { handle = device.Handle });
        }));

        app.MapPost("/_api/bliss2/register/actuator", (HttpContext http) => Bliss2Data.FormOf(http, (form, account) =>
        {
            var actuator = account.Devices.FirstOrDefault(x => x.SerialNumber == form["SerialNumber"] && x.Tag == ActuatorTag);
            if (actuator == null)
            {
                account.Devices.Add(actuator = new HeldDevice { Handle = Guid.NewGuid().ToString(), SerialNumber = form["SerialNumber"], Tag = ActuatorTag, Role = "OWNER" });
            }
            actuator.Name = form["Name"];
            actuator.HouseHandle = form["HouseHandle"];
            actuator.Settings = form["Settings"];
            actuator.GatewayHandle = null;
            actuator.IsDeleted = false;
            actuator.LastUpdate = DateTime.UtcNow.ToString("o");
            actuator.SyncVersion = account.Changed();
            return Ok(new { handle = actuator.Handle, settings = actuator.Settings });
        }));

        app.MapPost("/_api/bliss2/pair/actuator", (HttpContext http) => Bliss2Data.FormOf(http, (form, account) =>
        {
            var actuator = account.Devices.FirstOrDefault(x => x.Handle == form["Handle"] && x.Tag == ActuatorTag && !x.IsDeleted);
            var gateway = account.Devices.FirstOrDefault(x => x.Handle == form["GatewayHandle"] && x.Tag == "GATEWAY" && !x.IsDeleted);
            if (actuator == null || gateway == null)
            {
                return Error("NOT-FOUND");
            }
            actuator.GatewayHandle = gateway.Handle;
            actuator.Channel = gateway.Channel;
            actuator.Tz = gateway.Tz;
            actuator.Settings = form["Settings"];
            actuator.Measures = form["Measures"];
            actuator.Status = "SYNCHED";
            actuator.LastUpdate = DateTime.UtcNow.ToString("o");
            actuator.SyncVersion = account.Changed();
            return Ok(new { handle = actuator.Handle, settings = actuator.Settings, measures = actuator.Measures });
        }));

        app.MapPost("/_api/gateway/server-devices", (HttpContext http) => Bliss2Data.FormOf(http, (form, account) =>
        {
            return Ok(account.Devices.Where(x => x.GatewayHandle != null && x.GatewayHandle == form["GatewayHandle"])
                .Select(x => new { serialNumber = x.SerialNumber, tag = x.Tag, isPaired = !x.IsDeleted }).ToList());
        }));
    }

    // 008's GatewaySettings for the gateway: its handles, and an MQTT client certificate of its own.
    static object GatewaySettings(HeldDevice gateway)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + gateway.Handle, key, HashAlgorithmName.SHA256);
        var serial = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
        using var certificate = request.Create(ca.Value, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5), serial);
        return new
        {
            plantHandle = gateway.HouseHandle,
            gatewayId = gateway.SerialNumber.Replace(":", "") + ":" + gateway.Handle,
            gatewayHandle = gateway.Handle,
            gatewayCrt = certificate.ExportCertificatePem(),
            gatewayKey = key.ExportPkcs8PrivateKeyPem(),
            caCertificate = ca.Value.ExportCertificatePem(),
            clientKeyIndex = 0,
        };
    }

    static IResult Ok(object data) => Results.Json(new { result = "OK", data }, Bliss2Data.Json);

    static IResult Error(string code) => Results.Json(new { result = "ERROR", resultCode = code });
}
