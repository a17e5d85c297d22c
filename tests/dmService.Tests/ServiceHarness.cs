using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace dmService.Tests
{
    /// <summary>
    /// One dmService started by its real start (mono-service), as README says.
    /// </summary>
    internal sealed class ServiceProcess : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string DataDir = "/usr/share/Evritra/MigrationAssistant";
        public static readonly string LogFile = Path.Combine(DataDir, "Logs", "MaService.log");
        public static readonly string ServiceExe = Path.Combine(RepoRoot, "src/dmService/bin/Debug/net48/dmService.exe");
        public static readonly string AppExe = Path.Combine(RepoRoot, "stubs/DesktopApp/bin/Debug/net48/DesktopApp.exe");

        public const string StartArguments = "--debug -l:/tmp/dmService.lock ";

        public Process Process { get; private set; }

        /// <summary>
        /// Starts the service on a clean data folder and waits until its pipe takes a client.
        /// </summary>
        public static ServiceProcess Start(bool clean = true)
        {
            if (clean && Directory.Exists(DataDir))
                Directory.Delete(DataDir, true);
            var service = new ServiceProcess();
            service.Process = StartMono("mono-service", StartArguments + ServiceExe);
            try
            {
                WaitUntil(() => service.Process.HasExited || File.Exists(LogFile) && Log().Contains("listens"), 20000, "the service did not start");
                if (service.Process.HasExited)
                    throw new InvalidOperationException("the service exited: " + service.Process.StandardOutput.ReadToEnd());
            }
            catch
            {
                service.Dispose();
                throw;
            }
            return service;
        }

        public static Process StartMono(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        public static string Log()
        {
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(stream).ReadToEnd();
        }

        public static void WaitUntil(Func<bool> condition, int milliseconds, string message)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    throw new TimeoutException(message);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// SIGTERM, as a service manager stops the service.
        /// </summary>
        public void Stop()
        {
            if (Process.HasExited)
                return;
            Process.Start("kill", "-TERM " + Process.Id).WaitForExit();
            Process.WaitForExit(15000);
        }

        public void Dispose()
        {
            Stop();
            if (!Process.HasExited)
                Process.Kill();
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "src", "dmService")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>
    /// The desktop-app stand-in: sends lines to the service and collects what the service sends.
    /// </summary>
    internal sealed class AppClient : IDisposable
    {
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public AppClient(string exe = null)
        {
            process = ServiceProcess.StartMono("mono", (exe ?? ServiceProcess.AppExe) + " --linger 3600");
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public Process Process
        {
            get { return process; }
        }

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// The next line the app prints that starts with the given message name, e.g. "RESPONSE_PC_INFO".
        /// Returns its payload.
        /// </summary>
        public string WaitFor(string messageName, int milliseconds = 15000)
        {
            string line;
            var watch = Stopwatch.StartNew();
            while (lines.TryTake(out line, Math.Max(0, milliseconds - (int)watch.ElapsedMilliseconds)))
            {
                var parts = line.Split(new[] { ' ' }, 3);
                if (parts.Length > 1 && parts[1] == messageName || parts[0] == messageName)
                    return parts.Length > 2 ? parts[2] : "";
            }
            throw new TimeoutException("no " + messageName + " from the service");
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
        }
    }
}
