/*
 * Runs the bliss1-setup steps through AppHost against the shared server fixture. Start optionally
 * signs in and waits for the sync. Wifi writes a scan list file for the runner. State pulls the
 * JSON argument of a setPlatformState push out of the runner's output. Bliss1Device runs the
 * thermostat's web form as a separate dotnet process on a temporary file, which also records the
 * last form it was sent. Where a test needs a thermostat that answers, the device is started
 * before the app.
 */
using System;
using System.Diagnostics;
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
    /// The `bliss1-setup` job of the Bliss2 app (a Bliss1 thermostat set up over Wi-Fi) through the
    /// runner, against the server stand-in and the thermostat's web form (stubs/Bliss1Device) where the
    /// head's settings point. The tests of this class run one after another: one thermostat at a time
    /// has the form's address.
    /// </summary>
    public class Bliss1SetupTests : IClassFixture<ServerStandIn>
    {
        const string Setup = "http://localhost/_command/v1/bliss1-setup";

        static AppHost Start(bool signedIn = true)
        {
            var app = new AppHost("Bliss2");
            app.WaitFor("= 200 text/html http://localhost/?platform=android");
            if (signedIn)
            {
                // Signed in once the sign-in's sync has come down.
                app.Call("http://localhost/_command/v1/auth/signin" + D(new { method = "user-credentials", username = "marco@example.com", password = "marco-pass" }));
                // Waits for the platformUpdate action with status SYNCHED, so graph queries
                // afterwards see the records from the sign-in's sync.
                app.WaitFor("js: window.storeAction('platformUpdate', {\"status\":\"SYNCHED\"");
            }
            return app;
        }

        /// <summary>The count-th platform state of that name pushed to the page.</summary>
        static JsonNode State(AppHost app, string state, int count = 1)
        {
            // The prefix ends with the closing quote of the state name, so asking for "network"
            // cannot match a "networks" push.
            var push = "js: window.storeCommit('setPlatformState', {\"state\":\"" + state + "\"";
            // WaitFor returns output once the prefix has been seen count times. Of the lines
            // starting with it, the count-th one is taken.
            var line = app.WaitFor(push, count).Split('\n').Where(x => x.StartsWith(push)).ElementAt(count - 1);
            // Keeps the text from the "{" after the state's name to the end, minus trailing
            // parentheses. For example, window.storeCommit('setPlatformState',
            // {"state":"found","data":"700511"}) gives {"state":"found","data":"700511"}.
            return JsonNode.Parse(line.Substring(line.IndexOf(", {") + 2).TrimEnd(')'));
        }

        /// <summary>Networks in range: a wifi file of this test's own, given to the runner.</summary>
        static void Wifi(AppHost app, params string[] ssids)
        {
            var file = Path.Combine(app.DataDir, "wifi.json");
            // The network at index i gets frequency 2412 + 5·i and level −40 − 10·i. Index 1
            // therefore gives 2417 and −50, the values NetworksListsTheWifiInRange checks.
            File.WriteAllText(file, JsonSerializer.Serialize(ssids.Select((ssid, i) => new { ssid, capabilities = "[WPA2-PSK-CCMP][ESS]", frequency = 2412 + 5 * i, level = -40 - 10 * i })));
            app.Send("wifi " + file);
        }

        [Fact]
        public void ParamsGiveTheServersMqttHostAndPort()
        {
            using var app = Start();

            var reply = app.Call(Setup + D(new { step = "params" }));
            Assert.Equal(("OK", "127.0.0.1", 1883), ((string)reply["result"], (string)reply["data"]["mqttHostAddress"], (int)reply["data"]["mqttHostPort"]));
        }

        [Fact]
        public void SearchJoinsTheThermostatsNetworkAndFindsItsSerial()
        {
            // Started before the app, so the form is already listening when the search step looks
            // for it.
            using var device = new Bliss1Device("700511");
            using var app = Start(signedIn: false);

            Wifi(app, "Home", "Bliss-Finder");
            app.Call(Setup + D(new { step = "search" }));
            Assert.Equal("700511", (string)State(app, "found")["data"]);
            Assert.Equal("Bliss-Finder", (string)State(app, "networks")["connection"]["ssid"]);
        }

        [Fact]
        public void NetworksListsTheWifiInRange()
        {
            using var app = Start(signedIn: false);

            // "Home" is given twice, and the expected list holds each ssid once in first-seen
            // order.
            Wifi(app, "Home", "Home-5G", "Home");
            app.Call(Setup + D(new { step = "networks" }));
            var networks = State(app, "networks")["networks"].AsArray();
            Assert.Equal(new[] { "Home", "Home-5G" }, networks.Select(x => (string)x["ssid"]));
            Assert.Equal(("[WPA2-PSK-CCMP][ESS]", 2417, -50), ((string)networks[1]["capabilities"], (int)networks[1]["frequency"], (int)networks[1]["rssi"]));
        }

        [Fact]
        public void CreateHouseKeepsTheHouseOnTheServer()
        {
            using var app = Start();
            // A fresh handle each run, so the assertion cannot match a house left on the shared
            // server by another test.
            var handle = Guid.NewGuid().ToString();

            Assert.Equal("OK", (string)app.Call(Setup + D(new { step = "create-house", houseHandle = handle, houseName = "Baita", timezone = "Europe/Rome" }))["result"]);
            // houses comes back as JSON text, so the check is a substring match.
            var houses = (string)app.Call("http://localhost/_graph" + D(new { query = "{ houses }" }))["data"]["houses"];
            Assert.Contains(handle, houses);
        }

        [Fact]
        public void RegisterConfiguresTheThermostatAndTheServerHoldsIt()
        {
            // Connected to the broker, as the server's bliss1.json says.
            using var device = new Bliss1Device("100234");
            var house = Guid.NewGuid().ToString();
            using (var app = Start())
            {
                // A password with "&" and a space checks that the form receives it unchanged.
                var reply = app.Call(Setup + D(new { step = "register", name = "Studio", houseHandle = house, serialNumber = "100234", timezone = "Europe/Rome", ssid = "Home", password = "p&ss word", mqttHostAddress = "127.0.0.1", mqttHostPort = 1883 }));
                Assert.True((bool)reply["data"]["isConnected"]);
                var form = device.Form;
                Assert.Equal(("Home", "p&ss word", "127.0.0.1", "1883"), ((string)form["SSI"], (string)form["PWD"], (string)form["HOST"], (string)form["PORT"]));
            }

            // Another phone of the user gets it with the sync.
            using var other = Start();
            // SingleOrDefault gives null when the other phone has no device in the house, so the
            // comparison below fails with a readable value.
            var thermostat = other.Call("http://localhost/_graph" + D(new { query = "{ devices { name serialNumber tag houseHandle } }" }))["data"]["devices"].AsArray().SingleOrDefault(x => (string)x["houseHandle"] == house);
            // Field order follows the order the query asks for.
            Assert.Equal("{\"name\":\"Studio\",\"serialNumber\":\"100234\",\"tag\":\"BLISS1\",\"houseHandle\":\"" + house + "\"}", thermostat?.ToJsonString());
        }

        [Fact]
        public void SearchWithNoDeviceKeepsLookingUntilAnotherStep()
        {
            using var app = Start(signedIn: false);

            Wifi(app, "Bliss-Finder");
            app.Call(Setup + D(new { step = "search" }));
            // Three "not found" lines show the search keeps retrying rather than giving up.
            app.WaitFor("D/BLISS2: Looking for Bliss: not found", 3);
            app.Call(Setup + D(new { step = "close" }));
            Thread.Sleep(1000);
            // Split yields one more piece than there are "Looking for Bliss at" lines, so this
            // counts the attempts so far.
            var looked = app.Output.Split("D/BLISS2: Looking for Bliss at").Length;

            // A thermostat that answers now is no longer looked for.
            using var device = new Bliss1Device("700512");
            Thread.Sleep(2000);
            // An unchanged count means no attempt was made after close, even with a thermostat now
            // answering.
            Assert.Equal(looked, app.Output.Split("D/BLISS2: Looking for Bliss at").Length);
            Assert.DoesNotContain("\"state\":\"found\"", app.Output);
        }
    }

    /// <summary>
    /// The Bliss1 thermostat's web form (stubs/Bliss1Device), started from its build as the README
    /// starts it, on a file of its own holding the serial number.
    /// </summary>
    sealed class Bliss1Device : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// A file name unique to each device instance, so parallel instances never share one.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "bliss1-device-" + Guid.NewGuid().ToString("N") + ".json");

        public Bliss1Device(string serialNumber)
        {
            File.WriteAllText(file, JsonSerializer.Serialize(new { serialNumber }));
            // Trimming the trailing separator makes GetFileName and GetDirectoryName yield the
            // last two folder names. For …/bin/X/Y they give X and Y, which are reused to find the
            // form's build under its own bin folder.
            var output = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var root = new DirectoryInfo(output);
            while (!File.Exists(Path.Combine(root.FullName, "Velravo.slnx")))
                root = root.Parent;
            var dll = Path.Combine(root.FullName, "stubs", "Bliss1Device", "bin", Path.GetFileName(Path.GetDirectoryName(output)), Path.GetFileName(output), "Bliss1Device.dll");
            // Output is redirected so the "Now listening on" line can be seen.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(dll) };
            foreach (var argument in new[] { "exec", dll, "--File", file })
                start.ArgumentList.Add(argument);
            // Set either when the form reports it is listening or when the process exits. The
            // constructor waits at most 60 seconds for either.
            var listening = new ManualResetEventSlim();
            process = new Process { StartInfo = start, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on") == true) listening.Set(); };
            // Redirected error output is read and dropped, so a full pipe cannot block the child
            // process.
            process.ErrorDataReceived += (_, e) => { };
            process.Exited += (_, _) => listening.Set();
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            listening.Wait(TimeSpan.FromSeconds(60));
        }

        /// <summary>What the form was last sent.</summary>
        public JsonNode Form => JsonNode.Parse(File.ReadAllText(file))["form"];

        public void Dispose()
        {
            // Kill(true) also ends any processes the form started.
            if (!process.HasExited)
                process.Kill(true);
            process.Dispose();
            File.Delete(file);
        }
    }
}
