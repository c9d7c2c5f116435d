/*
 * Checks history sync, gateway and thermostat firmware updates, and geofence-driven auto-away
 * against the shared server fixture. The class keeps that fixture so the geofence test can read
 * its output. Each test starts an app through SignedIn, which returns only after the app reports
 * its first SYNCHED platform update. The devices and houses used below are therefore already known
 * locally. Asserts read the data, result or resultCode fields of the replies, while progress and
 * geofence effects are matched by waiting on the app's or the server's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using Velravo.Tests;
using static Velravo.Tests.AppHost;

namespace Bliss2.Tests
{
    /// <summary>
    /// History and gateway firmware (through the hub and the firmware API) and auto-away, through
    /// the runner signed in as giulia@example.com against the server stand-in (stubs/Server/devices.json).
    /// </summary>
    public class HistoryFirmwareAutoAwayTests : IClassFixture<ServerStandIn>
    {
        const string Command = "http://localhost/_command/v1/";
        /// <summary>
        /// Handles of devices that the server's records give to the signed-in user.
        /// </summary>
        const string Thermostat = "d5e7f9a1-4b6c-4d8e-a0f2-5f7b9c1d2e61";
        const string Gateway = "8c4f6d21-3a5b-4e7c-9d2f-4e6a8b0c1d51";
        /// <summary>
        /// A gateway handle for which the update must return ERROR.
        /// </summary>
        const string GatewayNotConnected = "8c4f6d21-3a5b-4e7c-9d2f-4e6a8b0c1d52";

        /// <summary>
        /// The fixture shared by the class; its Output is searched for geofence events.
        /// </summary>
        private readonly ServerStandIn server;

        public HistoryFirmwareAutoAwayTests(ServerStandIn server)
        {
            this.server = server;
        }

        /// <summary>Signed in, once the first sync with the hub is done (the records it brings are applied).</summary>
        static AppHost SignedIn()
        {
            var app = new AppHost("Bliss2");
            app.WaitFor("= 200 text/html http://localhost/?platform=android");
            app.Call(Command + "auth/signin" + D(new { method = "user-credentials", username = "giulia@example.com", password = "giulia-pass" }));
            // History and firmware calls need the thermostat and gateways, which are only present
            // locally after this first sync.
            app.WaitFor("js: window.storeAction('platformUpdate', {\"status\":\"SYNCHED\"");
            return app;
        }

        [Fact]
        public void HistoryAndGatewayFirmwareThroughTheHub()
        {
            using var app = SignedIn();

            // Requests history around selectedDate with delta 1; the expected reply holds two
            // days, the selected one and the day before, plus two months.
            var history = app.Call(Command + "sync-history" + D(new { appDeviceHandle = Thermostat, selectedDate = "2026-12-02T00:00:00", delta = 1 }))["data"];
            Assert.Equal(new[] { "2026-12-01T00:00:00", "2026-12-02T00:00:00" }, history["dailies"].AsArray().Select(x => (string)x["day"]));
            Assert.Equal(new[] { 11, 12 }, history["monthlies"].AsArray().Select(x => (int)x["month"]));
            Assert.Equal(395m, (decimal)history["dailies"][0]["relayOnMinutes"]);
            // A date with no records yields empty dailies and monthlies, not an error.
            var none = app.Call(Command + "sync-history" + D(new { appDeviceHandle = Thermostat, selectedDate = "2026-08-15T00:00:00", delta = 1 }));
            Assert.Equal("{\"dailies\":[],\"monthlies\":[]}", none["data"].ToJsonString());

            var firmware = app.Call(Command + "download-gateway-firmware" + D(new { gatewayHandle = Gateway }))["data"];
            Assert.Equal(12, (int)firmware["firmwareVersion"]);
            Assert.EndsWith("/_api/firmware/files/gateway-12.bin", (string)firmware["downloadUrl"]);
            // An unknown gateway handle yields result code 404.
            Assert.Equal("404", (string)app.Call(Command + "download-gateway-firmware" + D(new { gatewayHandle = Guid.NewGuid() }))["resultCode"]);

            var updated = app.Call(Command + "update-gateway-firmware" + D(new { gatewayHandle = Gateway, downloadUrl = (string)firmware["downloadUrl"] }));
            Assert.Equal("OK", (string)updated["result"]);
            // Progress reaches the page on the main thread, after the reply at times.
            var output = app.WaitFor("{\"key\":\"GW-FIRMWARE-UPDATE\",\"percentage\":100,\"state\":\"Connected\"}");
            // The Rebooting report at 100% must come before the first Connected state. InRange
            // also fails if Rebooting is missing, because IndexOf then returns -1.
            Assert.InRange(output.IndexOf("{\"key\":\"GW-FIRMWARE-UPDATE\",\"percentage\":100,\"state\":\"Rebooting\"}"), 0, output.IndexOf("\"state\":\"Connected\""));
            // The same download URL on the other gateway returns ERROR.
            Assert.Equal("ERROR", (string)app.Call(Command + "update-gateway-firmware" + D(new { gatewayHandle = GatewayNotConnected, downloadUrl = (string)firmware["downloadUrl"] }))["result"]);
        }

        [Fact]
        public void GeofenceExitAndEnterReachTheServer()
        {
            var house = Guid.NewGuid().ToString();
            var other = Guid.NewGuid().ToString();
            using var app = SignedIn();

            // Builds two houses with auto-away enabled and a range of 200; latitudes come out as
            // 45.4 and 46.4. The test then waits for the second house's exit geofence before
            // sending any events.
            var houses = JsonSerializer.Serialize(new[] { house, other }.Select((handle, i) => new { handle, name = "House " + i, lat = 45.4 + i, lng = 9.1, autoAwayRange = 200.0, autoAwayEnabled = true }));
            app.Call("http://localhost/_graph" + D(new { query = "mutation ($h: String!) { updateHouses(userHouses: $h) }", variables = new { h = houses } }));
            app.WaitFor($"added geofence {other}_exit");

            // Geofence IDs are the house handle plus _exit or _enter. An exit must reach the
            // server as away, and an enter as home.
            app.Send($"geofence {house}_exit exit");
            WaitForServer(app, $"geofencingEvent giulia@example.com house {house} away");
            app.Send($"geofence {house}_enter enter");
            WaitForServer(app, $"geofencingEvent giulia@example.com house {house} home");
            // The away event must be logged on the server before the home event.
            Assert.True(server.Output.IndexOf($"{house} away") < server.Output.IndexOf($"{house} home"));

            // An ID that was never registered is reported by the app and must not reach the
            // server.
            app.Expect("geofence not-registered_exit exit", "geofence: no geofence not-registered_exit");
            Assert.DoesNotContain("not-registered", server.Output);
        }

        [Fact]
        public void FirmwareUpdatesOverBleForThermostatAndActuator()
        {
            const string BleGateway = "8c4f6d21-3a5b-4e7c-9d2f-4e6a8b0c1d53";
            using var app = SignedIn();
            // Same search for the solution root and the same sample copy as in the gateway tests;
            // the copy throws if the file already exists.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Velravo.slnx")))
                dir = dir.Parent;
            var peripheral = Path.Combine(app.DataDir, "gateway-firmware.json");
            File.Copy(Path.Combine(dir.FullName, "stubs", "AndroidHost", "samples", "gateway-firmware.json"), peripheral);

            // The server offers 13 to 05:0B:0A, 12 (what it runs) to 06:0B:0A.
            var newer = app.Call(Command + "bliss2-firmware-update" + D(new { step = "params", gatewayHandle = BleGateway, bliss2SerialNumber = "05:0B:0A" }))["data"];
            Assert.Equal(13, (int)newer["firmwareVersion"]);
            Assert.Equal(12, (int)app.Call(Command + "bliss2-firmware-update" + D(new { step = "params", gatewayHandle = BleGateway, bliss2SerialNumber = "06:0B:0A" }))["data"]["firmwareVersion"]);

            // Appending .missing breaks the download URL, so this update fails with a firmware
            // error, and it is sent before any peripheral is given to the app.
            var refused = new { step = "update", gatewayHandle = BleGateway, bliss2SerialNumber = "05:0B:0A", timezone = "Europe/Rome", downloadUrl = (string)newer["downloadUrl"] + ".missing", firmwareVersion = 13 };
            Assert.Equal("GATEWAY-ERROR:FIRMWARE", (string)app.Call(Command + "bliss2-firmware-update" + D(refused))["resultCode"]);
            app.Send("ble " + peripheral);
            var update = new { step = "update", gatewayHandle = BleGateway, bliss2SerialNumber = "05:0B:0A", timezone = "Europe/Rome", downloadUrl = (string)newer["downloadUrl"], firmwareVersion = 13 };
            Assert.Equal("OK", (string)app.Call(Command + "bliss2-firmware-update" + D(update))["result"]);
            // Waits for progress to reach 75% only; completion is not awaited.
            app.WaitFor("setProgressState', {\"key\":\"FIRMWARE-UPDATE\",\"percentage\":75,");

            // The actuator's firmware goes through the same gateway.
            app.Call(Command + "actuator" + D(new { step = "setup" }));
            var actuator = app.Call(Command + "actuator" + D(new { step = "firmware-params", serialNumber = "07:0B:0A", gatewayHandle = BleGateway }))["data"];
            Assert.Equal(10, (int)actuator["firmwareVersion"]);
            var actuatorUpdate = new { step = "firmware-update", serialNumber = "07:0B:0A", gatewayHandle = BleGateway, downloadUrl = (string)actuator["downloadUrl"] + ".missing", firmwareVersion = 10 };
            Assert.Equal("GATEWAY-ERROR:FIRMWARE", (string)app.Call(Command + "actuator" + D(actuatorUpdate))["resultCode"]);
            // The with expression copies the anonymous object and changes only the URL, so the
            // retry is the same request with a working download.
            Assert.Equal("OK", (string)app.Call(Command + "actuator" + D(actuatorUpdate with { downloadUrl = (string)actuator["downloadUrl"] }))["result"]);
        }

        void WaitForServer(AppHost app, string text)
        {
            // Polls the server output every 200 ms for up to 30 seconds. On timeout the failure
            // message shows both the server's and the app's output.
            for (var until = DateTime.UtcNow.AddSeconds(30); !server.Output.Contains(text); Thread.Sleep(200))
                Assert.True(DateTime.UtcNow < until, $"No \"{text}\" in the server's output:\n{server.Output}\nThe app's:\n{app.Output}");
        }
    }
}
