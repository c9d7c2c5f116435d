// Stand-in for the Bliss2 backend's REST API of Bliss1 (Wi-Fi) thermostat setup, which 004's
// ApiService calls, on what Bliss2Data holds for the signed-in user:
// - GET /_api/bliss1/parameters: what a thermostat is given at setup, the "parameters" of bliss1.json
//   (setting Server:Bliss1File): the MQTT host and port.
// - POST /_api/bliss1/register (form SerialNumber, Name, HouseHandle, Timezone): the thermostat joins
//   what the user holds (a BLISS1 device; one the user holds already is kept under its handle), so it
//   comes down with the next sync; answers {handle, isConnected}.
// - GET /_api/bliss/{serialNumber}/check-connection: {handle, isConnected} of a thermostat the user holds.
// Whether a thermostat is connected to the MQTT broker is what bliss1.json says: its serial number is in
// "connected". The user comes from the Bearer token; a request without a valid one gets 401.

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

static class Bliss1
{
    public static void Map(WebApplication app)
    {
        var file = Path.Combine(app.Environment.ContentRootPath, app.Configuration["Server:Bliss1File"] ?? "bliss1.json");
        JsonNode Read() => JsonNode.Parse(File.ReadAllText(file), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        bool IsConnected(string serialNumber) => Read()["connected"]?.AsArray().Any(x => (string)x == serialNumber) ?? false;

        app.MapGet("/_api/bliss1/parameters", (HttpContext http) =>
            Bliss2Data.UserOf(http) == null ? Results.Unauthorized() : Results.Json(new { result = "OK", data = Read()["parameters"] }));

        app.MapPost("/_api/bliss1/register", (HttpContext http) => Bliss2Data.FormOf(http, (form, account) =>
        {
            var device = account.Devices.FirstOrDefault(x => x.Tag == "BLISS1" && x.SerialNumber == form["SerialNumber"]);
            if (device == null)
            {
                account.Devices.Add(device = new HeldDevice { Tag = "BLISS1", Role = "OWNER", Handle = Guid.NewGuid().ToString(), Settings = "{}" });
            }
            device.SerialNumber = form["SerialNumber"];
            device.Name = form["Name"];
            device.HouseHandle = form["HouseHandle"];
            device.Tz = form["Timezone"];
            device.LastUpdate = DateTime.UtcNow.ToString("o");
            device.IsDeleted = false;
            device.SyncVersion = account.Changed();
            return Results.Json(new { result = "OK", data = new { handle = device.Handle, isConnected = IsConnected(device.SerialNumber) } });
        }));

        app.MapGet("/_api/bliss/{serialNumber}/check-connection", (HttpContext http, string serialNumber) =>
        {
            var user = Bliss2Data.UserOf(http);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            var account = Bliss2Data.Of(user);
            HeldDevice device;
            lock (account)
            {
                device = account.Devices.FirstOrDefault(x => x.SerialNumber == serialNumber && !x.IsDeleted);
            }
            return device == null
                ? Results.NotFound("the user holds no thermostat with that serial number")
                : Results.Json(new { result = "OK", data = new { handle = device.Handle, isConnected = IsConnected(serialNumber) } });
        });
    }
}
