using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Velravo.Tests;
using static Velravo.Tests.AppHost;

namespace ToolboxNfc.Tests
{
    /// <summary>
    /// The graph, sign-in and server-backed jobs of the ToolboxNfc app through the runner, against the
    /// server stand-in (stubs/Server) where the head's settings point.
    /// </summary>
    public class ServerJobTests : IClassFixture<ServerStandIn>
    {
        const string Command = "http://localhost/_command/v1/";

        static AppHost Start()
        {
            var app = new AppHost("ToolboxNfc");
            app.WaitFor("window.storeCommit('setDoResumeCheck', true)");
            return app;
        }

        static JsonNode Signin(AppHost app, object arguments) => app.Call(Command + "auth/signin" + D(arguments))["data"];

        static JsonNode Graph(AppHost app, string query) => app.Call("http://localhost/_graph" + D(new { query }))["data"];

        /// <summary>
        /// A sign-in (or sign-up) in a page: the app opens the server's page, and each line is what the
        /// user does there: the fields filled in when the button is pressed (one URL line: the page's URL
        /// with the fields), or "back".
        /// </summary>
        static JsonNode SigninInPage(AppHost app, string path, string method, params string[] lines)
        {
            var url = Command + path + D(new { method });
            var replies = app.Output.Split("= 200 application/json " + url + "\n").Length - 1;
            var pages = Regex.Matches(app.Output, @"= 200 text/html (https?://(?!localhost)\S+)");
            app.Send(url);
            string page = null;
            foreach (var line in lines)
            {
                MatchCollection shown;
                for (var until = DateTime.UtcNow.AddSeconds(60); (shown = Regex.Matches(app.Output, @"= 200 text/html (https?://(?!localhost)\S+)")).Count == pages.Count; Thread.Sleep(200))
                    Assert.True(DateTime.UtcNow < until, "No page in the output:\n" + app.Output);
                pages = shown;
                page ??= shown.Last().Groups[1].Value;
                app.Send(line == "back" ? line : page + line);
            }
            var output = app.WaitFor("= 200 application/json " + url + "\n", replies + 1);
            return JsonNode.Parse(output.Split("= 200 application/json " + url + "\n").Last().Split('\n')[0])["data"];
        }

        [Fact]
        public void SigninWithCredentialsMockAndSdks()
        {
            using var app = Start();

            Assert.False((bool)app.Call(Command + "auth/check" + D("{}"))["data"]["valid"]);
            var wrong = Signin(app, new { method = "user-credentials", username = "anna@example.com", password = "wrong" });
            Assert.Equal("{\"valid\":false}", wrong.ToJsonString());
            var anna = Signin(app, new { method = "user-credentials", username = "anna@example.com", password = "anna-pass" });
            Assert.Equal(("anna@example.com", "Anna Rossi", "ANNA01"), ((string)anna["email"], (string)anna["name"], (string)anna["sharingCode"]));
            Assert.Equal("ANNA01", (string)app.Call(Command + "auth/check" + D("{}"))["data"]["sharingCode"]);

            // The delete-account page opens in the browser, signed in by a one-time token.
            var intent = app.Expect(Command + "open-delete-user-external-page" + D("{}"), "intent: Intent { act=android.intent.action.VIEW dat=");
            var page = Regex.Match(intent, @"act=android.intent.action.VIEW dat=(\S+sign-in-with-token\S+) ").Groups[1].Value;
            using (var http = new HttpClient())
                Assert.Contains("Signed in as Anna Rossi", http.GetStringAsync(page).Result);
            Assert.Equal("OK", (string)app.Call(Command + "auth/send-password-recovery-email" + D(new { email = "anna@example.com" }))["result"]);

            // The mock needs no server.
            Assert.Equal("test@example.com", (string)Signin(app, new { method = "mock" })["email"]);
            Assert.False((bool)app.Call(Command + "auth/signout" + D("{}"))["data"]["valid"]);
            Assert.False((bool)app.Call(Command + "auth/check" + D("{}"))["data"]["valid"]);

            // Google and Facebook: backed out of with no account, then with the account the run gives.
            Assert.True((bool)Signin(app, new { method = "oauth2-google" })["abortedByUser"]);
            File.WriteAllText(Path.Combine(app.DataDir, "google-id-token"), "google:marco@example.com");
            Assert.Equal("MARCO2", (string)Signin(app, new { method = "oauth2-google" })["sharingCode"]);
            File.WriteAllText(Path.Combine(app.DataDir, "facebook-access-token"), "facebook:anna@example.com");
            Assert.Equal("ANNA01", (string)Signin(app, new { method = "oauth2-facebook" })["sharingCode"]);
            Assert.Equal("anna@example.com", (string)app.Call(Command + "auth/check" + D("{}"))["data"]["email"]);
        }

        [Fact]
        public void SigninAndSignupInPages()
        {
            using var app = Start();

            // Finder's page: a wrong password shows it again, the right one signs in; twice, then backed out of.
            Assert.Equal("MARCO2", (string)SigninInPage(app, "auth/signin", "oauth2-finder", "&username=marco@example.com&password=wrong", "&username=marco@example.com&password=marco-pass")["sharingCode"]);
            Assert.Contains("Wrong email or password.", app.Output);
            Assert.Equal("ANNA01", (string)SigninInPage(app, "auth/signin", "oauth2-finder", "&username=anna@example.com&password=anna-pass")["sharingCode"]);
            Assert.True((bool)SigninInPage(app, "auth/signin", "oauth2-finder", "back")["abortedByUser"]);

            // Apple's page, at the address the app names (the runner's WebView maps its host).
            Assert.Equal("MARCO2", (string)SigninInPage(app, "auth/signin", "oauth2-apple", "&username=marco@example.com&password=marco-pass")["sharingCode"]);

            // A new account on Finder's register page, then signed in with.
            var email = $"new-{Guid.NewGuid():N}@example.com";
            SigninInPage(app, "auth/signup", "oauth2-finder", $"&email={email}&password=new-pass&given_name=Nuova&family_name=Utente");
            // Google has no sign-up of its own: the page is told so.
            Assert.Equal("ERROR", (string)app.Call(Command + "auth/signup" + D(new { method = "oauth2-google" }))["result"]);
            var user = Signin(app, new { method = "user-credentials", username = email, password = "new-pass" });
            Assert.Equal((true, "Nuova Utente"), ((bool)user["valid"], (string)user["name"]));
            Assert.Matches("^[0-9A-F]{6}$", (string)user["sharingCode"]);
        }

        /// <summary>The configurations that are not deleted, by name, as the page gets them over /_graph.</summary>
        static (JsonNode saved, JsonNode shared) Configurations(AppHost app, string name)
        {
            var all = Graph(app, "{ configurations { saved { id name deviceTag status } shared { id name sharedByToken sharedByEmail sharedToEmail isReceived status } } }")["configurations"];
            return (all["saved"].AsArray().SingleOrDefault(x => (string)x["name"] == name), all["shared"].AsArray().SingleOrDefault(x => (string)x["name"] == name));
        }

        [Fact]
        public void ConfigurationsFollowMutationsLocallyAndOnTheServer()
        {
            using var app = Start();
            var configuration = JsonSerializer.Serialize("{\"timezone\":\"Europe\",\"locationType\":\"ZipCode\",\"country\":\"Italy\",\"zipCode\":\"20\",\"offsetDawn\":-20,\"offsetDusk\":150}");
            var name = "Casa " + Guid.NewGuid().ToString("N");
            var anna = new { method = "user-credentials", username = "anna@example.com", password = "anna-pass" };
            Signin(app, anna);

            Assert.Null(Graph(app, "{ command(id: 999999) { id status } }")["command"]);
            Assert.NotNull(Graph(app, $"mutation {{ saveConfiguration(configuration: {{deviceTag: \"1281\", name: \"{name}\", configuration: {configuration}}}) {{ id }} }}")["saveConfiguration"]["id"]);
            Assert.NotNull(Graph(app, $"mutation {{ shareConfiguration(configuration: {{deviceTag: \"1281\", name: \"{name}\", configuration: {configuration}, sharedToToken: \"MARCO2\"}}) {{ id }} }}")["shareConfiguration"]["id"]);
            var (saved, shared) = Configurations(app, name);
            Assert.Equal(("1281", "DONE"), ((string)saved["deviceTag"], (string)saved["status"]));
            Assert.Equal(("marco@example.com", false, "DONE"), ((string)shared["sharedToEmail"], (bool)shared["isReceived"], (string)shared["status"]));

            // On the server: a sign-in clears the local data, and what comes back is the server's.
            Signin(app, new { method = "user-credentials", username = "marco@example.com", password = "marco-pass" });
            (saved, shared) = Configurations(app, name);
            Assert.Null(saved);
            Assert.Equal(("anna@example.com", true), ((string)shared["sharedByEmail"], (bool)shared["isReceived"]));
            Signin(app, anna);
            (saved, shared) = Configurations(app, name);
            Assert.NotNull(saved);
            Assert.False((bool)shared["isReceived"]);

            Assert.True((bool)Graph(app, $"mutation {{ deleteSavedConfiguration(configuration: {{id: {saved["id"]}}}) }}")["deleteSavedConfiguration"]);
            Assert.True((bool)Graph(app, $"mutation {{ deleteSharedConfiguration(configuration: {{id: {shared["id"]}, sharedByToken: \"ANNA01\"}}) }}")["deleteSharedConfiguration"]);
            Assert.Equal((null, null), Configurations(app, name));
            Signin(app, anna);
            Assert.Equal((null, null), Configurations(app, name));
        }

        [Fact]
        public void ShareDeletedBeforeARefreshStaysDeleted()
        {
            using var app = Start();
            var configuration = JsonSerializer.Serialize("{\"timezone\":\"Europe\",\"locationType\":\"ZipCode\",\"country\":\"Italy\",\"zipCode\":\"20\",\"offsetDawn\":-20,\"offsetDusk\":150}");
            var name = "Condivisa " + Guid.NewGuid().ToString("N");
            Signin(app, new { method = "user-credentials", username = "anna@example.com", password = "anna-pass" });

            var id = Graph(app, $"mutation {{ shareConfiguration(configuration: {{deviceTag: \"1281\", name: \"{name}\", configuration: {configuration}, sharedToToken: \"MARCO2\"}}) {{ id }} }}")["shareConfiguration"]["id"];
            Assert.True((bool)Graph(app, $"mutation {{ deleteSharedConfiguration(configuration: {{id: {id}, sharedByToken: \"ANNA01\"}}) }}")["deleteSharedConfiguration"]);
            Assert.Null(Configurations(app, name).shared);
            Signin(app, new { method = "user-credentials", username = "marco@example.com", password = "marco-pass" });
            Assert.Null(Configurations(app, name).shared);
        }

        [Fact]
        public void SyncUrlsResourcesAndSharing()
        {
            using var app = Start();

            Assert.Equal("OK", (string)app.Call(Command + "sync" + D("{}"))["result"]);
            var url = Command + "open-external-url" + D(new { url = "https://example.com/manual" });
            app.Expect(url, "= 200 application/octet-stream " + url);
            app.WaitFor("intent: Intent { act=android.intent.action.VIEW dat=https://example.com/manual }");
            Assert.True((bool)app.Call(Command + "check-resource" + D(new { url = "webapp/index.html" }))["data"]);
            Assert.False((bool)app.Call(Command + "check-resource" + D(new { url = "webapp/missing.js" }))["data"]);
            url = Command + "configuration/share" + D(new { id = 1 });
            app.Expect(url, "= 200 application/octet-stream " + url);
        }
    }
}
