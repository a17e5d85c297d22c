using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
    internal class AppClient : IDisposable
    {
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private readonly List<string> backlog = new List<string>();

        public AppClient()
            : this(ServiceProcess.StartMono("mono", ServiceProcess.AppExe + " --linger 3600"))
        {
        }

        protected AppClient(Process process)
        {
            this.process = process;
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
        /// The payload of the next message with this name (e.g. "RESPONSE_PC_INFO") that the app
        /// printed; messages of other names stay for later calls.
        /// </summary>
        public string WaitFor(string messageName, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                foreach (var line in backlog)
                {
                    var parts = line.Split(new[] { ' ' }, 3);
                    if (parts.Length > 1 && parts[1] == messageName)
                    {
                        backlog.Remove(line);
                        return parts.Length > 2 ? parts[2] : "";
                    }
                }
                string next;
                if (!lines.TryTake(out next, Math.Max(0, milliseconds - (int)watch.ElapsedMilliseconds)))
                    throw new TimeoutException("no " + messageName + " from the service");
                backlog.Add(next);
            }
        }

        public virtual void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
        }
    }

    /// <summary>
    /// One PC of two on this machine (README, "Two PCs on one machine"): a service and its app stand-in in a mount namespace
    /// of their own, with their own HOME and /tmp; the service's data folder is Data.
    /// </summary>
    internal sealed class PeerPc : AppClient
    {
        private bool keep;

        private PeerPc(Process process, string root)
            : base(process)
        {
            Root = root;
        }

        public string Root { get; private set; }

        public string Home
        {
            get { return Path.Combine(Root, "home"); }
        }

        public string DataDir
        {
            get { return Path.Combine(Root, "data", "MigrationAssistant"); }
        }

        public string Log()
        {
            string log = Path.Combine(DataDir, "Logs", "MaService.log");
            if (!File.Exists(log))
                return "";
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// Starts the PC; prepare lets the test fill its HOME first, homeSize makes HOME a file system
        /// of that size. When its app ends (stdin
        /// closed), the service is stopped.
        /// </summary>
        public static PeerPc Start(string name, Action<string> prepare = null, string homeSize = null, string root = null)
        {
            root = root ?? Path.Combine("/var/tmp/dmService-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "home"));
            Directory.CreateDirectory(Path.Combine(root, "data"));
            if (prepare != null)
                prepare(Path.Combine(root, "home"));
            // The checkout is seen read-only at <root>/repo, so that the PC's own /tmp does not hide it.
            string repo = root + "/repo";
            Directory.CreateDirectory(repo);
            string script = "mount --bind " + ServiceProcess.RepoRoot + " " + repo + " && mount -o remount,bind,ro " + repo
                + " && mount -t tmpfs tmpfs /tmp && mkdir -p /usr/share/Evritra && mount --bind " + root + "/data /usr/share/Evritra"
                + (homeSize == null ? "" : " && mount -t tmpfs -o size=" + homeSize + " tmpfs " + root + "/home")
                + " && export HOME=" + root + "/home MONO_IOMAP=all && mono-service " + ServiceProcess.StartArguments + repo + "/src/dmService/bin/Debug/net48/dmService.exe"
                + " >/dev/null 2>&1 & svc=$!; echo $svc > " + root + "/service.pid; for i in $(seq 100); do [ -S /tmp/CoreFxPipe_evritra.dmigration ] && break; sleep 0.1; done;"
                + " mono " + repo + "/stubs/DesktopApp/bin/Debug/net48/DesktopApp.exe --linger 1; sleep 2; kill -TERM $svc; wait";
            var process = Process.Start(new ProcessStartInfo("unshare", "-m --propagation private sh -c \"" + script + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            return new PeerPc(process, root);
        }

        /// <summary>
        /// Sends the signal (e.g. "STOP", "CONT") to the service.
        /// </summary>
        public void Signal(string signal)
        {
            Process.Start("kill", "-" + signal + " " + File.ReadAllText(Path.Combine(Root, "service.pid")).Trim()).WaitForExit();
        }

        /// <summary>
        /// Stops the service (SIGTERM) and leaves the app; the PC's folders stay for a restart.
        /// </summary>
        public void StopService()
        {
            Signal("TERM");
            Process.WaitForExit(20000);
            keep = true;
        }

        /// <summary>
        /// The app goes away: its stdin ends, it closes the pipe, then the service is stopped.
        /// </summary>
        public void Quit()
        {
            Process.StandardInput.Close();
            Process.WaitForExit(20000);
        }

        public override void Dispose()
        {
            if (!Process.HasExited)
                Quit();
            base.Dispose();
            if (!keep)
            {
                Directory.Delete(Path.Combine(Root, "home"), true);
                Directory.Delete(Path.Combine(Root, "data"), true);
                File.Delete(Path.Combine(Root, "service.pid"));
                // Not recursive: the checkout's mount point is empty once the PC has ended.
                Directory.Delete(Path.Combine(Root, "repo"));
                Directory.Delete(Root);
            }
        }
    }
}
