/*
 * Starts the ToolboxNfc app head through AppHost, a fresh process for each test, and checks the
 * lines the runner prints: pages served with their status and type, storeCommit and js calls
 * pushed into the page, intents opened, and the replies to command URLs. Each test sends a line
 * and then waits for text in the collected output, never for a fixed time. The order of the Expect
 * and WaitFor calls is therefore the order in which the output must show things, and a count above
 * one skips matches made earlier in the same run.
 */
using System;
using Xunit;
using Velravo.Tests;
using static Velravo.Tests.AppHost;

namespace ToolboxNfc.Tests
{
    /// <summary>
    /// The start jobs of the ToolboxNfc app, each through the runner as a user starts it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Base of the page's command URLs; a test appends the command name and, where it takes
        /// one, the "?d=" argument from D.
        /// </summary>
        const string Command = "http://localhost/_command/v1/";

        /// <summary>The app is up once MainActivity.OnResume has told the page to check its state.</summary>
        static AppHost Start()
        {
            var app = new AppHost("ToolboxNfc");
            app.WaitFor("window.storeCommit('setDoResumeCheck', true)");
            return app;
        }

        [Fact]
        public void ServesPageAndAssets()
        {
            using var app = Start();

            Assert.Contains("= 200 text/html http://localhost/\n<!DOCTYPE html>", app.Expect("http://localhost/", "= 200 text/html http://localhost/\n"));
            Assert.Contains("window.storeCommit = function", app.Expect("http://localhost/webapp/index.html", "= 200 text/html http://localhost/webapp/index.html"));
            app.Expect("http://localhost/webapp/missing.js", "= 404 text/plain http://localhost/webapp/missing.js");
        }

        [Fact]
        public void AppLoadedPushesSafeAreaNfcAndResumeCheck()
        {
            using var app = Start();

            var output = app.Expect(Command + "app-loaded" + D("{}"), "window.storeCommit('setSafeArea', {\"safeAreaTop\":");
            // Count 2 because Start already waited for the first setDoResumeCheck; the second one
            // follows app-loaded, so the safe area and NFC lines pushed before it are in the
            // output by then.
            output = app.WaitFor("window.storeCommit('setDoResumeCheck', true)", 2);
            // safeAreaTop must be positive (its first digit is 1-9), while safeAreaBottom may be
            // zero.
            Assert.Matches(@"setSafeArea', \{""safeAreaTop"":[1-9]\d*,""safeAreaBottom"":\d+\}\)", output);
            // Searching only after setSafeArea ties setNfcEnabled to the app-loaded push rather
            // than to anything printed earlier.
            Assert.Contains("window.storeCommit('setNfcEnabled', true)", output.Substring(output.IndexOf("setSafeArea")));
        }

        [Fact]
        public void AskNfcEnableOpensNfcSettings()
        {
            using var app = Start();

            var output = app.Expect(Command + "ask-nfc-enable", "intent: Intent { act=android.settings.NFC_SETTINGS }");
            // The status line and the JSON body are consecutive output lines, hence the "\n"
            // between them in the expected text.
            Assert.Contains("= 200 application/json " + Command + "ask-nfc-enable\n{\"result\":\"OK\"}", app.WaitFor("= 200 application/json " + Command + "ask-nfc-enable\n"));
        }

        [Fact]
        public void SysInfoGivesAppAndPlatform()
        {
            using var app = Start();

            var output = app.Expect(Command + "sysinfo" + D("{}"), "\"application\":");
            // Language and timezone depend on the machine, so only their shape is matched.
            Assert.Matches(@"""application"":""ToolboxNfc"",""version"":""1.0"",""build"":""1"",""language"":""[a-zA-Z-]+"",""timezone"":""[^""]+""", output);
        }

        [Fact]
        public void GraphGivesWellKnownCities()
        {
            using var app = Start();

            var output = app.Expect("http://localhost/_graph" + D("{\"query\":\"{ wellKnownCities { country state city latitude longitude } }\"}"), "{\"data\":{\"wellKnownCities\":[");
            Assert.Matches(@"\{""data"":\{""wellKnownCities"":\[\{""country"":""\w+"",""state"":""\w*"",""city"":""[^""]+"",""latitude"":-?\d+", output);
            Assert.DoesNotContain("\"errors\"", output);
        }

        [Fact]
        public void BackNavigatesThePageAndLeavesAtRoot()
        {
            using var app = Start();

            app.Expect(Command + "set-navigation" + D("{\"isRoot\":false}"), "= 200 application/json " + Command + "set-navigation");
            app.Expect("back", "js: window.navigateBack()");
            // Count 2 because the reply to the first set-navigation, earlier in this test, already
            // holds the same text.
            app.Expect(Command + "set-navigation" + D("{\"isRoot\":true}"), "= 200 application/json " + Command + "set-navigation", 2);
            // At the root the activity finishes, without asking the page to go back.
            app.Expect("back", "(the app has no activity left)");
            // Split gives n+1 parts for n matches, so 2 means navigateBack appeared once: after
            // the first back, and not after the second.
            Assert.Equal(2, app.Output.Split("js: window.navigateBack()").Length);
        }
    }
}
