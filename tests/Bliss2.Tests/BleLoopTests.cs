using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;
using Velravo.Tests;

namespace Bliss2.Tests
{
    /// <summary>
    /// The BLE loop of the Bliss2 app through the runner, signed in to the server stand-in as a
    /// user whose gateway and thermostat are on BLE, with the gateway's peripheral in range.
    /// </summary>
    public class BleLoopTests : IClassFixture<ServerStandIn>
    {
        /// <summary>The devices, once they meet the condition (or after a minute).</summary>
        static JsonArray Devices(AppHost app, Func<JsonArray, bool> condition)
        {
            for (var until = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(1000))
            {
                var devices = app.Call("http://localhost/_graph?d=" + Uri.EscapeDataString("{\"query\":\"{ devices { serialNumber measures settings } }\"}"))["data"]["devices"].AsArray();
                if (condition(devices) || DateTime.UtcNow > until)
                    return devices;
            }
        }

        [Fact]
        public void RoundReadsThermostatAndAlignsGatewayOnResume()
        {
            using var app = new AppHost("Bliss2");
            app.WaitFor("= 200 text/html http://localhost/?platform=android");
            app.Call("http://localhost/_command/v1/auth/signin?d=" + Uri.EscapeDataString(JsonSerializer.Serialize(new { method = "user-credentials", username = "luca@example.com", password = "luca-pass" })));
            // The devices come with the first sync.
            Devices(app, x => x.Any(d => (string)d["serialNumber"] == "0F:0B:0A"));
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Velravo.slnx")))
                dir = dir.Parent;
            var peripheral = Path.Combine(app.DataDir, "gateway-loop.json");
            File.Copy(Path.Combine(dir.FullName, "stubs", "AndroidHost", "samples", "gateway-loop.json"), peripheral);
            app.Send("ble " + peripheral);

            // Coming back to the front starts a round.
            app.Send("pause");
            app.Send("resume");
            var devices = Devices(app, x => ((string)x.Single(d => (string)d["serialNumber"] == "0F:0B:0A")["measures"]).Contains("temperature"));
            var measures = JsonNode.Parse((string)devices.Single(x => (string)x["serialNumber"] == "0F:0B:0A")["measures"]);
            Assert.Equal((195, 45), ((int)measures["temperature"]["value"], (int)measures["humidity"]));
            // The gateway's list of paired devices, aligned with the server's, is kept in its settings.
            Assert.Equal("[\"0F:0B:0A\"]", JsonNode.Parse((string)devices.Single(x => (string)x["serialNumber"] == "C0:4B:00:00:00:03")["settings"])["gatewayDevices"].ToJsonString());
            app.WaitFor("GetGatewayServerDevices: SUCCESS");

            app.Send("pause");
            app.Send("resume");
            app.WaitFor("GetGatewayServerDevices: SUCCESS", 2);
        }
    }
}
