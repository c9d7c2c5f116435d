using System;
using System.IO;
using Xunit;
using Velravo.Tests;
using static Velravo.Tests.AppHost;

namespace Bliss2.Tests
{
    /// <summary>
    /// The start jobs of the Bliss2 app (with sysinfo and the graph on a new database), each through
    /// the runner as a user starts it.
    /// </summary>
    public class Bliss2AppTests
    {
        const string Command = "http://localhost/_command/v1/";

        /// <summary>The app is up once the activity's home URL has been served.</summary>
        static AppHost Start(string dataDir = null, string home = "http://localhost/?platform=android")
        {
            var app = new AppHost("Bliss2", dataDir);
            app.WaitFor("= 200 text/html " + home);
            return app;
        }

        [Fact]
        public void ServesPageAndLastHouseAsHome()
        {
            var data = AppHost.NewDataDir("Bliss2");
            try
            {
                using (var app = Start(data))
                {
                    Assert.Contains("= 200 text/html http://localhost/\n<!DOCTYPE html>", app.Expect("http://localhost/", "= 200 text/html http://localhost/\n"));
                    app.Expect(Command + "record-last-house" + D("{\"houseHandle\":\"9d6c1a2e\"}"), "= 200 application/octet-stream " + Command + "record-last-house");
                }
                using (var app = Start(data, "http://localhost/houses/9d6c1a2e?platform=android"))
                    // The page comes on the lines after the reply's own: wait for it, not for the reply.
                    Assert.Matches(@"= 200 text/html http://localhost/houses/9d6c1a2e\?\S*\n<!DOCTYPE html>", app.WaitFor("<!DOCTYPE html>"));
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void SetNavigationMarksLoadedAndBackFollowsRoot()
        {
            using var app = Start();

            var output = app.Expect(Command + "set-navigation" + D("{\"isRoot\":false}"), "window.storeCommit('setStatusBarHeight', ");
            Assert.Matches(@"setStatusBarHeight', [1-9]\d*\)", output);
            app.WaitFor("= 200 application/json " + Command + "set-navigation");
            app.Expect("back", "js: window.navigateBack()");
            app.Expect(Command + "set-navigation" + D("{\"isRoot\":true}"), "= 200 application/json " + Command + "set-navigation", 2);
            // At the root the activity finishes, without asking the page to go back; the page is loaded once.
            output = app.Expect("back", "(the app has no activity left)");
            Assert.Equal(1, output.Split("js: window.navigateBack()").Length - 1);
            Assert.Equal(1, output.Split("setStatusBarHeight").Length - 1);
        }

        [Fact]
        public void SysInfoGivesAppPlatformAndClient()
        {
            using var app = Start();

            var output = app.Expect(Command + "sysinfo" + D("{}"), "\"appName\":");
            Assert.Matches(@"""appName"":""Bliss2"",""appVersion"":""1.0"",""appBuild"":""1"",""appLang"":""[a-zA-Z-]+"",""appTz"":""[^""]+"",""clientId"":""[0-9a-f]{8}-[0-9a-f-]{27}""", output);
        }

        [Fact]
        public void GraphOnNewDatabaseGivesEmptyLists()
        {
            using var app = Start();

            var output = app.Expect("http://localhost/_graph" + D("{\"query\":\"{ devices { handle name } houses shares }\"}"), "{\"data\":");
            // Houses and shares are JSON text (Bliss2Query).
            Assert.Contains("{\"data\":{\"devices\":[],\"houses\":\"[]\",\"shares\":\"[]\"}}", output);
        }
    }
}
