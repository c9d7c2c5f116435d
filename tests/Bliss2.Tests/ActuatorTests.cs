/*
 * Drives the app's actuator command through AppHost against the shared ServerStandIn fixture. It
 * signs in, waits for the first sync to bring the gateway down, and hands the runner a BLE
 * peripheral file. It then calls setup, register, connect, pair, rename, humidity-edit and exit in
 * that order, each after register sending back the handle register returned. Last, it reads the
 * graph to see which name, gateway and settings the record ends with.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using Velravo.Tests;
using static Velravo.Tests.AppHost;

namespace Bliss2.Tests
{
    /// <summary>
    /// The actuator job of the Bliss2 app through the runner, signed in to the server stand-in,
    /// on the gateway set up before, whose peripheral has the replies of a pairing.
    /// </summary>
    public class ActuatorTests : IClassFixture<ServerStandIn>
    {
        const string Command = "http://localhost/_command/v1/";

        [Fact]
        public void PairsActuatorOverBleThenRenamesAndEditsHumidity()
        {
            using var app = new AppHost("Bliss2");
            app.WaitFor("= 200 text/html http://localhost/?platform=android");
            app.Call(Command + "auth/signin" + D(new { method = "user-credentials", username = "sara@example.com", password = "sara-pass" }));
            // Polls the graph every 500 ms, for at most 60 seconds, until the gateway's hardware
            // address appears as a device serial. On timeout the loop just ends, and the steps
            // below fail instead.
            for (var until = DateTime.UtcNow.AddSeconds(60); !app.Call("http://localhost/_graph" + D(new { query = "{ devices { serialNumber } }" })).ToJsonString().Contains("C0:4B:00:00:00:02") && DateTime.UtcNow < until; )
                System.Threading.Thread.Sleep(500);
            // Climbs from the test output folder to the one holding Velravo.slnx, where the sample
            // peripheral lives under stubs.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Velravo.slnx")))
                dir = dir.Parent;
            var peripheral = Path.Combine(app.DataDir, "gateway-actuator.json");
            File.Copy(Path.Combine(dir.FullName, "stubs", "AndroidHost", "samples", "gateway-actuator.json"), peripheral);
            app.Send("ble " + peripheral);

            var settings = "{\"mode\":6,\"blissSerialNumber\":\"0E:0B:0A\",\"humidity\":{\"supThreshold\":70,\"infThreshold\":50}}";
            JsonNode Step(string step, object more = null)
            {
                // Fields shared by every step. Keys in more are copied over them afterwards, so a
                // step can add or replace any field. DeepClone is needed because each value
                // already has the more object as its parent, and a JsonNode can have only one.
                var body = JsonSerializer.SerializeToNode(new { step, serialNumber = "81:11:22:33", homeHandle = "7a3e5c10-2b4d-4f6a-8c9e-1b3d5f7a9c21", gatewayHwAddress = "C0:4B:00:00:00:02", gatewayHandle = "5d8f2a64-3c1e-4b7d-9a2f-6e4c8b0d1f32", timezone = "Europe/Rome", addViaMqtt = "false" }).AsObject();
                foreach (var (key, value) in JsonSerializer.SerializeToNode(more ?? new { }).AsObject().ToList())
                    body[key] = value?.DeepClone();
                return app.Call(Command + "actuator" + D(body));
            }

            Assert.True((bool)Step("setup")["isOk"]);
            // The handle returned here is what pair, rename and humidity-edit must send back.
            var handle = (string)Step("register", new { name = "Bagno", settings })["data"]["actuatorHandle"];
            Assert.True((bool)Step("connect")["isOk"]);
            Assert.Equal(handle, (string)Step("pair", new { name = "Bagno", actuatorHandle = handle, settings })["data"]["actuatorHandle"]);
            // The hub's gateway takes the new name; its next command is refused, and goes over BLE.
            Assert.True((bool)Step("rename", new { name = "Bagno grande", actuatorHandle = handle })["isOk"]);
            Assert.True((bool)Step("humidity-edit", new { actuatorHandle = handle, settings = settings.Replace("70", "75") })["isOk"]);
            Assert.True((bool)Step("exit")["isOk"]);

            // Single fails the test if no device, or more than one, carries the registered handle.
            var actuator = app.Call("http://localhost/_graph" + D(new { query = "{ devices { handle name gatewayHandle settings measures } }" }))["data"]["devices"].AsArray()
                .Single(x => (string)x["handle"] == handle);
            // The name and settings expected are those sent at pairing, not the rename or the
            // raised threshold.
            Assert.Equal(("Bagno", "5d8f2a64-3c1e-4b7d-9a2f-6e4c8b0d1f32", settings), ((string)actuator["name"], (string)actuator["gatewayHandle"], (string)actuator["settings"]));
            Assert.Equal(55, (int)JsonNode.Parse((string)actuator["measures"])["humidity"]);
        }
    }
}
