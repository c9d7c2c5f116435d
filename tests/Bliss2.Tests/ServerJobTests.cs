using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Velravo.Tests;
using static Velravo.Tests.AppHost;

namespace Bliss2.Tests
{
    /// <summary>
    /// The graph, sign-in and sync jobs of the Bliss2 app through the runner, against the server stand-in
    /// (stubs/Server), where anna@example.com holds a gateway and two thermostats (devices.json).
    /// </summary>
    public class ServerJobTests : IClassFixture<ServerStandIn>
    {
        const string Command = "http://localhost/_command/v1/";
        const string Gateway = "9b2d6e40-1f7a-4c3b-8e5d-2a4c6e8f0a21";
        /// <summary>Anna's second thermostat, which the graph test renames and deletes.</summary>
        const string Camera = "e5f6a7b8-9c0d-4e1f-a2b3-c4d5e6f7a841";
        const string Synched = "window.storeCommit('setSyncState', {\"isSynched\":true,\"isConnected\":true";

        static readonly object Anna = new { method = "user-credentials", username = "anna@example.com", password = "anna-pass" };

        static AppHost Start()
        {
            var app = new AppHost("Bliss2");
            app.WaitFor("= 200 text/html http://localhost/?platform=android");
            return app;
        }

        static JsonNode Graph(AppHost app, string query) => app.Call("http://localhost/_graph" + D(new { query }))["data"];

        /// <summary>Signs in and waits until the server's records have been applied.</summary>
        static JsonNode SigninAndSync(AppHost app, object arguments)
        {
            var synched = Occurrences(app.Output, "platformUpdate', {\"status\":\"SYNCHED\"");
            var data = app.Call(Command + "auth/signin" + D(arguments))["data"];
            app.WaitFor("platformUpdate', {\"status\":\"SYNCHED\"", synched + 1);
            return data;
        }

        static int Occurrences(string s, string text) => s.Split(text).Length - 1;

        /// <summary>Asks the graph again until the device's change has come back from the server.</summary>
        static JsonNode Synced(AppHost app, string handle)
        {
            JsonNode device;
            for (var until = DateTime.UtcNow.AddSeconds(30); (int)(device = Graph(app, $"{{ device(handle: \"{handle}\") {{ name settings syncVersion }} }}")["device"])["syncVersion"] == 0; Thread.Sleep(500))
                Assert.True(DateTime.UtcNow < until, "The change never came back from the server:\n" + app.Output);
            return device;
        }

        [Fact]
        public void RegisterSigninAndPasswordMail()
        {
            using var app = Start();
            var email = $"new-{Guid.NewGuid():N}@example.com";
            var account = new { email, givenName = "Nuova", lastName = "Utente", password = "new-pass", lang = "it" };

            Assert.Matches("^[0-9]+$", (string)app.Call(Command + "auth/register" + D(account))["data"]["handle"]);
            var user = app.Call(Command + "auth/signin" + D(new { method = "user-credentials", username = email, password = "new-pass" }))["data"];
            Assert.Equal((true, "Nuova Utente"), ((bool)user["valid"], (string)user["fullName"]));
            Assert.Equal("ERROR", (string)app.Call(Command + "auth/register" + D(account))["result"]);
            Assert.Equal("OK", (string)app.Call(Command + "auth/send-password-update-email" + D(new { email }))["result"]);
            Assert.False((bool)app.Call(Command + "auth/signout" + D("{}"))["data"]["valid"]);

            File.WriteAllText(Path.Combine(app.DataDir, "google-id-token"), "google:marco@example.com");
            Assert.Equal("marco@example.com", (string)app.Call(Command + "auth/signin" + D(new { method = "oauth2-google" }))["data"]["email"]);
            app.Call(Command + "auth/signout" + D("{}"));
            File.WriteAllText(Path.Combine(app.DataDir, "facebook-access-token"), "facebook:anna@example.com");
            Assert.Equal("anna@example.com", (string)app.Call(Command + "auth/signin" + D(new { method = "oauth2-facebook" }))["data"]["email"]);
            Assert.Equal("anna@example.com", (string)app.Call(Command + "auth/check" + D("{}"))["data"]["email"]);
            app.Call(Command + "auth/signout" + D("{}"));
            Assert.False((bool)app.Call(Command + "auth/check" + D("{}"))["data"]["valid"]);
        }

        [Fact]
        public void SigninSyncsTheServersRecordsAndPauseStopsTheSync()
        {
            using var app = Start();

            SigninAndSync(app, Anna);
            var forecast = Regex.Match(app.WaitFor("setSyncForecast', {\"status\":\"RECEIVED\""), @"setSyncForecast', \{""status"":""RECEIVED"",""devicesCount"":(\d+)\}");
            app.WaitFor(Synched);
            var data = Graph(app, "{ devices { handle tag } houses shares }");
            var devices = data["devices"].AsArray();
            Assert.True(devices.Count >= 2);
            Assert.Equal(devices.Count, int.Parse(forecast.Groups[1].Value));
            Assert.Equal("GATEWAY", (string)devices.Single(x => (string)x["handle"] == Gateway)["tag"]);
            Assert.Equal("Casa Anna", (string)JsonNode.Parse((string)data["houses"])[0]["name"]);
            Assert.Equal("[]", (string)data["shares"]);

            Assert.Equal("OK", (string)app.Call(Command + "sync" + D("{}"))["result"]);
            var forecasts = Occurrences(app.Output, "setSyncForecast', {\"status\":\"RECEIVED\"");
            app.Expect(Command + "retry-sync-forecast" + D("{}"), "setSyncForecast', {\"status\":\"RECEIVED\"", forecasts + 1);

            app.Expect("pause", "SyncLoop: stop requested");
            var synched = Occurrences(app.Output, Synched);
            app.Expect("resume", Synched, synched + 1);
        }

        [Fact]
        public void ChangesReachTheServerAndAnotherStartSeesThem()
        {
            var house = Guid.NewGuid().ToString();
            var name = "Studio " + house.Substring(0, 8);
            using (var app = Start())
            {
                SigninAndSync(app, Anna);
                var houses = JsonNode.Parse(Graph(app, $"mutation {{ createHouse(house: {{name: \"Mare\", handle: \"{house}\", timezone: \"Europe/Rome\"}}) }}")["createHouse"].ToString()).AsArray();
                Assert.Contains(house, Graph(app, "{ houses }")["houses"].ToString());
                Assert.Equal("Camera", (string)Graph(app, $"{{ device(handle: \"{Camera}\") {{ name }} }}")["device"]["name"]);

                var settings = JsonSerializer.Serialize("{\"season\":\"SUMMER\"}");
                var updated = Graph(app, $"mutation {{ updateDevice(device: {{handle: \"{Camera}\", name: \"{name}\", tz: \"Europe/Rome\", settings: {settings}}}) {{ name syncVersion }} }}")["updateDevice"];
                Assert.Equal((name, 0), ((string)updated["name"], (int)updated["syncVersion"]));
                var device = Synced(app, Camera);
                Assert.Equal((name, "{\"season\":\"SUMMER\"}"), ((string)device["name"], (string)device["settings"]));
                // A gateway renamed with no channel keeps its own and its thermostats'.
                Assert.Equal("MQTT", (string)Graph(app, $"mutation {{ updateDevice(device: {{handle: \"{Gateway}\", name: \"Gateway\", tz: \"Europe/Rome\"}}) {{ channel }} }}")["updateDevice"]["channel"]);
                Assert.Equal("MQTT", (string)Graph(app, $"{{ device(handle: \"{Camera}\") {{ channel }} }}")["device"]["channel"]);

                houses.Single(x => (string)x["handle"] == house)["name"] = "Mare d'inverno";
                Graph(app, $"mutation {{ updateHouses(userHouses: {JsonSerializer.Serialize(houses.ToJsonString())}) }}");
                var shares = JsonSerializer.Serialize($"[{{\"recipientEmail\":\"marco@example.com\",\"status\":\"PENDING\",\"recipientGivenName\":\"{house}\",\"devices\":[{{\"role\":\"OWNER\",\"deviceHandle\":\"{Gateway}\"}}]}}]");
                Graph(app, $"mutation {{ updateShares(userShares: {shares}) }}");
                Assert.Equal(Camera, (string)Graph(app, $"mutation {{ deleteDevice(deviceHandle: \"{Camera}\") }}")["deleteDevice"]);
                Synced(app, Camera);
            }

            using (var app = Start())
            {
                SigninAndSync(app, Anna);
                var data = Graph(app, "{ devices { handle } houses shares }");
                Assert.DoesNotContain(data["devices"].AsArray(), x => (string)x["handle"] == Camera);
                Assert.Contains(data["devices"].AsArray(), x => (string)x["handle"] == Gateway);
                Assert.Equal("Mare d'inverno", (string)JsonNode.Parse((string)data["houses"]).AsArray().Single(x => (string)x["handle"] == house)["name"]);
                Assert.Contains(house, (string)data["shares"]);
            }
        }
    }
}
