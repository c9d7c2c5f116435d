/*
 * Drives the app's gateway setup, gateway settings and thermostat command jobs by posting step
 * bodies to command routes, then checking the JSON replies, the app's printed output and the
 * device list read back through the graph endpoint. Each test starts its own app through SignedIn,
 * then gives the app a copied sample peripheral with a "ble" message before running any steps.
 * Results are read from the isOk, resultCode and data fields of each reply. Scan results and other
 * reports that arrive later are matched in the app's output text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using Velravo.Tests;
using static Velravo.Tests.AppHost;

namespace Bliss2.Tests
{
    /// <summary>
    /// The gateway jobs of the Bliss2 app through the runner, signed in to the server stand-in, with
    /// a gateway peripheral of stubs/AndroidHost/samples in range: bliss2-setup, bliss2-device
    /// and bliss2-gateway.
    /// </summary>
    public class GatewaySetupTests : IClassFixture<ServerStandIn>
    {
        /// <summary>
        /// Base of every command route; Step and SignedIn add the route name to it.
        /// </summary>
        const string Command = "http://localhost/_command/v1/";

        /// <summary>The app started and signed in as the user who sets up gateways, once her devices came.</summary>
        static AppHost SignedIn()
        {
            var app = new AppHost("Bliss2");
            app.WaitFor("= 200 text/html http://localhost/?platform=android");
            app.Call(Command + "auth/signin" + D(new { method = "user-credentials", username = "sara@example.com", password = "sara-pass" }));
            // Polls the device list every half second until the device with serial 0E:0B:0A
            // appears or 60 seconds pass. On timeout it returns without failing, so a missing
            // device only shows up in a later assertion. The command test needs this device.
            for (var until = DateTime.UtcNow.AddSeconds(60); !Devices(app).Any(x => (string)x["serialNumber"] == "0E:0B:0A") && DateTime.UtcNow < until; )
                System.Threading.Thread.Sleep(500);
            return app;
        }

        /// <summary>
        /// Posts a step body to a command route and returns the parsed reply; callers pick out
        /// isOk, resultCode or data themselves.
        /// </summary>
        static JsonNode Step(AppHost app, string route, object body) => app.Call(Command + route + D(body));

        /// <summary>
        /// Reads each device's handle, serial number, tag and gateway handle through the graph
        /// endpoint; indexing data and devices assumes the query succeeded.
        /// </summary>
        static JsonArray Devices(AppHost app) =>
            app.Call("http://localhost/_graph" + D(new { query = "{ devices { handle serialNumber tag gatewayHandle } }" }))["data"]["devices"].AsArray();

        /// <summary>A copy of a sample peripheral in the app's data folder: the run keeps what is written to it.</summary>
        static string Peripheral(AppHost app, string sample)
        {
            // Walks up from the test binary folder to the one holding the solution file, where the
            // samples live. If no such folder exists, dir becomes null and the loop test throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Velravo.slnx")))
                dir = dir.Parent;
            var file = Path.Combine(app.DataDir, sample);
            // File.Copy without overwrite throws if the data folder already has a file of this
            // name, so each sample can be copied only once per app. The app is pointed at the
            // copy, so anything written lands there and not in the shared sample.
            File.Copy(Path.Combine(dir.FullName, "stubs", "AndroidHost", "samples", sample), file);
            return file;
        }

        [Fact]
        public void SetupRegistersGatewayThenThermostat()
        {
            const string gw = "C0:4B:00:00:00:01";
            using var app = SignedIn();
            app.Send("ble " + Peripheral(app, "gateway-wifi-refused.json"));

            Assert.True((bool)Step(app, "bliss2-setup", new { step = "setup" })["isOk"]);
            // The params step reports the MQTT host that the later configure step passes on; here
            // it is the loopback address.
            Assert.Equal("127.0.0.1", (string)Step(app, "bliss2-setup", new { step = "params" })["data"]["mqttHostAddress"]);
            Step(app, "bliss2-setup", new { step = "gateway-scan" });
            // Scanning reports asynchronously, so the scan is ended only after the gateway's
            // address shows up in the output.
            app.WaitFor("{\"item1\":\"gateway-scan\",\"item2\":[{\"item1\":\"" + gw + "\"");
            Step(app, "bliss2-setup", new { step = "gateway-scan-end" });
            Assert.True((bool)Step(app, "bliss2-setup", new { step = "gateway-connect", gatewayAddress = gw })["isOk"]);
            Assert.True((bool)Step(app, "bliss2-setup", new { step = "gateway-networks", gatewayAddress = gw })["isOk"]);
            // Contains matches the exact serialized list, so the three networks must appear in
            // this order with empty capability lists.
            Assert.Contains("{\"item1\":\"gateway-networks\",\"item2\":[{\"item1\":\"Home-WiFi\",\"item2\":[]},{\"item1\":\"Office\",\"item2\":[]},{\"item1\":\"Guest-Net\",\"item2\":[]}]}", app.Output);

            // The gateway refuses the Wi-Fi password; then, connected again, it takes it.
            var configure = new { step = "gateway-configure", gatewayAddress = gw, gatewayName = "Gateway Test", ssid = "Office", password = "office-pass", mqttHostAddress = "127.0.0.1", houseHandle = "7a3e5c10-2b4d-4f6a-8c9e-1b3d5f7a9c21", timezone = "Europe/Rome", bliss2Channel = "MQTT" };
            // The same configure body is sent again after reconnecting, so only the peripheral
            // file differs between the refused attempt and the accepted one.
            Assert.Equal("GATEWAY-ERROR:NO-WIFI", (string)Step(app, "bliss2-setup", configure)["resultCode"]);
            Step(app, "bliss2-setup", new { step = "disconnect" });
            // The second peripheral is sent only after the app reports the GATT disconnect.
            app.WaitFor("ACTION_GATT_DISCONNECTED");
            app.Send("ble " + Peripheral(app, "gateway-setup.json"));
            Assert.True((bool)Step(app, "bliss2-setup", configure)["isOk"]);
            // The new gateway's handle is the text after the last gateway-configure result prefix
            // in the output, up to the next quote; taking Last skips any earlier match.
            var handle = app.Output.Split("{\"item1\":\"gateway-configure\",\"item2\":{\"item1\":\"").Last().Split('"')[0];
            Assert.Contains(Devices(app), x => (string)x["handle"] == handle && (string)x["serialNumber"] == gw && (string)x["tag"] == "GATEWAY");

            // A new gateway is not on MQTT yet: the thermostat is added through it over BLE.
            Assert.False((bool)Step(app, "bliss2-setup", new { step = "gateway-verify-mqtt", gatewayHandle = handle })["data"]);
            Assert.True((bool)Step(app, "bliss2-setup", new { step = "gateway-scan-bliss", addViaMqtt = "false", gatewayAddress = gw, timezone = "Europe/Rome" })["isOk"]);
            Assert.Contains("{\"item1\":\"bliss-scan\",\"item2\":\"0C:0B:0A\"}", app.Output);
            Assert.True((bool)Step(app, "bliss2-setup", new { step = "complete", gatewayAddress = gw, bliss2SerialNumber = "0C:0B:0A", bliss2Name = "Studio", bliss2Channel = "MQTT", addViaMqtt = "false" })["isOk"]);
            // The thermostat must be listed under the new gateway's handle, which ties the
            // complete step to the configured gateway.
            Assert.Contains(Devices(app), x => (string)x["serialNumber"] == "0C:0B:0A" && (string)x["tag"] == "BLISS2" && (string)x["gatewayHandle"] == handle);
            Step(app, "bliss2-setup", new { step = "disconnect" });
            Assert.True((bool)Step(app, "bliss2-setup", new { step = "exit" })["isOk"]);
        }

        [Fact]
        public void GatewaySettingsListNetworksAndSendWifi()
        {
            const string gw = "C0:4B:00:00:00:02";
            using var app = SignedIn();
            // The path is kept because the file is read back after the steps to see what the app
            // wrote to it.
            var peripheral = Peripheral(app, "gateway-configured.json");
            app.Send("ble " + peripheral);

            Assert.True((bool)Step(app, "bliss2-gateway", new { step = "setup", gatewayAddress = gw })["isOk"]);
            Assert.True((bool)Step(app, "bliss2-gateway", new { step = "gateway-networks", gatewayAddress = gw })["isOk"]);
            // The settings job reports networks as ssid/capabilities objects, unlike the
            // item1/item2 pairs of the setup job.
            Assert.Contains("\"networks\":[{\"ssid\":\"Home-WiFi\",\"capabilities\":[]},{\"ssid\":\"Office\",\"capabilities\":[]},{\"ssid\":\"Guest-Net\",\"capabilities\":[]}]", app.Output);
            Assert.True((bool)Step(app, "bliss2-gateway", new { step = "gateway-network-configuration", gatewayAddress = gw, ssid = "Home-WiFi", password = "home-pass" })["isOk"]);
            Assert.True((bool)Step(app, "bliss2-gateway", new { step = "exit" })["isOk"]);

            // The gateway holds the network it was sent (a short value goes as the last packet).
            var values = JsonNode.Parse(File.ReadAllText(peripheral))["services"]["d973f2e0-b19e-11e2-9e96-0800200c9a66"];
            Assert.Equal("Home-WiFi", Encoding.UTF8.GetString(Convert.FromHexString((string)values["d973f2e2-b19e-11e2-9e96-0800200c9a66"])));
            Assert.Equal("home-pass", Encoding.UTF8.GetString(Convert.FromHexString((string)values["d973f2e3-b19e-11e2-9e96-0800200c9a66"])));
        }

        [Fact]
        public void ThermostatCommandsGoThroughHubThenBle()
        {
            const string bliss = "0E:0B:0A";
            using var app = SignedIn();
            app.Send("ble " + Peripheral(app, "gateway-commands.json"));
            // This local function shadows the Command field. A reply with no resultCode counts as
            // "OK", so only failures carry a code.
            string Command(object body) => (string)Step(app, "bliss2-device", body)["resultCode"] ?? "OK";

            Assert.Equal("OK", Command(new { step = "setup", serialNumber = bliss }));
            // The gateway is on MQTT: the hub's gateway does the first command and reports a sub-GHz
            // error on the second; then it answers no more, and the commands go over BLE.
            Assert.Equal("OK", Command(new { step = "calibrate", serialNumber = bliss }));
            Assert.Equal("GATEWAY-ERROR:MQTT", Command(new { step = "identification", serialNumber = bliss }));
            Assert.Equal("OK", Command(new { step = "block", serialNumber = bliss, enabled = "true", isCelsius = "true", min = "150", max = "250" }));
            Assert.Equal("OK", Command(new { step = "brightness", serialNumber = bliss, isAuto = "false", manualLevel = "5" }));
            Assert.Equal("GATEWAY-ERROR:BLE", Command(new { step = "temperature-offset", serialNumber = bliss, temperatureOffset = "10" }));
            Assert.Equal("OK", Command(new { step = "thermal-inertia", serialNumber = bliss, thermalInertia = "30" }));
            Assert.Equal("OK", Command(new { step = "power-supply", serialNumber = bliss, powerSupply = "CABLE" }));
            Assert.Equal("OK", Command(new { step = "exit", serialNumber = bliss }));
        }
    }
}
