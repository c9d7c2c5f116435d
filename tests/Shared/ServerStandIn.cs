using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Velravo.Tests
{
    /// <summary>
    /// The server stand-in, started from its build as the README starts it; when one already listens
    /// where its settings say (started by hand), this one stops at once and that one serves. Test
    /// projects run side by side and the stand-in has one address, so one fixture at a time holds it:
    /// the others wait on a lock file until it is disposed.
    /// </summary>
    public sealed class ServerStandIn : IDisposable
    {
        private readonly Process process;
        private readonly FileStream turn;
        private readonly StringBuilder log = new StringBuilder();

        public ServerStandIn()
        {
            var lockPath = Path.Combine(Path.GetTempPath(), "velravo-server-stand-in.lock");
            for (var until = DateTime.UtcNow.AddMinutes(30); turn == null; )
            {
                try { turn = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (DateTime.UtcNow < until) { Thread.Sleep(500); }
            }
            var output = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var root = new DirectoryInfo(output);
            while (!File.Exists(Path.Combine(root.FullName, "Velravo.slnx")))
                root = root.Parent;
            var dll = Path.Combine(root.FullName, "stubs", "Server", "bin", Path.GetFileName(Path.GetDirectoryName(output)), Path.GetFileName(output), "Server.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(dll) };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(dll);
            var listening = new ManualResetEventSlim();
            process = new Process { StartInfo = start, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) =>
            {
                lock (log) log.AppendLine(e.Data);
                if (e.Data?.Contains("Now listening on") == true) listening.Set();
            };
            process.ErrorDataReceived += (_, e) => { };
            process.Exited += (_, _) => listening.Set();
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            listening.Wait(TimeSpan.FromSeconds(60));
        }

        /// <summary>What the server has logged (nothing when one started by hand serves).</summary>
        public string Output
        {
            get { lock (log) return log.ToString(); }
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.Dispose();
            turn.Dispose();
        }
    }
}
