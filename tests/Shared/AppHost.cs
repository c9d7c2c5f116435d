using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Velravo.Tests
{
    /// <summary>
    /// An app head started on the Android stand-in by the runner (AndroidHost ToolboxNfc|Bliss2), in
    /// its own process and data folder; lines go to its standard input, its output is collected. A data
    /// folder handed in outlives the run, so a second run finds what the first stored.
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        private readonly Process process;
        private readonly List<string> output = new List<string>();
        private readonly string dataDir;
        private readonly bool ownsData;

        public AppHost(string app, string dataDir = null)
        {
            ownsData = dataDir == null;
            this.dataDir = dataDir ?? NewDataDir(app);
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AndroidHost.dll"));
            start.ArgumentList.Add(app);
            start.Environment["ANDROIDHOST_DATA"] = this.dataDir;
            // The runner's launch settings, as `dotnet run` applies them (the hosts its WebView maps).
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Velravo.slnx")))
                dir = dir.Parent;
            using (var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir.FullName, "stubs", "AndroidHost", "Properties", "launchSettings.json"))))
                foreach (var variable in settings.RootElement.GetProperty("profiles").GetProperty("AndroidHost").GetProperty("environmentVariables").EnumerateObject())
                    start.Environment[variable.Name] = variable.Value.GetString();
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) { output.Add(e.Data); Monitor.PulseAll(output); } };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) { output.Add(e.Data); Monitor.PulseAll(output); } };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public static string NewDataDir(string app) => Path.Combine(Path.GetTempPath(), app.ToLowerInvariant() + "-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>The app's data folder, where a run gives the sign-in SDKs' accounts.</summary>
        public string DataDir => dataDir;

        public string Output
        {
            get { lock (output) return string.Join("\n", output); }
        }

        /// <summary>The page's request argument: "?d=" and the request as JSON (a string is JSON already).</summary>
        public static string D(object request) => "?d=" + Uri.EscapeDataString(request as string ?? JsonSerializer.Serialize(request));

        /// <summary>Sends the page's request and gives its JSON reply, the next one to that URL.</summary>
        public JsonNode Call(string url)
        {
            var replies = Output.Split("= 200 application/json " + url + "\n").Length - 1;
            Send(url);
            var output = WaitFor("= 200 application/json " + url + "\n", replies + 1);
            return JsonNode.Parse(output.Split("= 200 application/json " + url + "\n").Last().Split('\n')[0]);
        }

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Sends the line and waits until the output holds the text (as many times as given).</summary>
        public string Expect(string line, string text, int count = 1)
        {
            Send(line);
            return WaitFor(text, count);
        }

        public string WaitFor(string text, int count = 1)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            lock (output)
            {
                while (Occurrences(string.Join("\n", output), text) < count)
                {
                    if (DateTime.UtcNow > until || process.HasExited && !Monitor.Wait(output, 500))
                        throw new TimeoutException($"No \"{text}\" in the output:\n{string.Join("\n", output)}");
                    Monitor.Wait(output, 500);
                }
                return string.Join("\n", output);
            }
        }

        private static int Occurrences(string s, string text) => (s.Length - s.Replace(text, "").Length) / text.Length;

        public void Dispose()
        {
            if (!process.HasExited)
            {
                try { Send("quit"); } catch (IOException) { }
                if (!process.WaitForExit(10000))
                    process.Kill(true);
            }
            process.Dispose();
            if (ownsData)
                try { Directory.Delete(dataDir, true); } catch (IOException) { }
        }
    }
}
