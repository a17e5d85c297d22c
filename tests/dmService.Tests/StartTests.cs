/*
 * Runs one start-up scenario against a real service process. It waits for the first background
 * update check to be logged, then checks the folders and task file made at start. It then launches
 * a second instance with the same arguments, which must exit while the first still answers over
 * its pipe. Finally it stops the service and requires the process to have exited and logged its
 * pipe shutdown.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace dmService.Tests
{
    public class StartTests
    {
        [Fact]
        public void ServiceStartsOnceMakesItsFoldersAndStopsOnSigterm()
        {
            using (var service = ServiceProcess.Start())
            {
                // The failed update check marks start-up as far enough along that the folders and
                // task file below should already exist; 20000 ms is the time allowed.
                ServiceProcess.WaitUntil(() => ServiceProcess.Log().Contains("Update check failed"), 20000, "no background update check");
                Assert.True(Directory.Exists(Path.Combine(ServiceProcess.DataDir, "Migration")), "Migration");
                Assert.True(Directory.Exists(Path.Combine(ServiceProcess.DataDir, "QualityStats")), "QualityStats");
                Assert.True(File.Exists(Path.Combine(ServiceProcess.DataDir, "Tasks", "dmService.task")), "task");

                // A second instance started the same way exits (under Mono the start's lock file guards
                // what the mutex guards on Windows) and the first keeps its pipe.
                var second = ServiceProcess.StartMono("mono-service", ServiceProcess.StartArguments + ServiceProcess.ServiceExe);
                try
                {
                    using (var app = new AppClient())
                    {
                        app.Send("REQUEST_ONLINE_USERNAME");
                        Assert.Equal(System.Environment.UserName, app.WaitFor("REQUEST_ONLINE_USERNAME"));
                        // Asking for the pipe again neither ends nor breaks the service.
                        app.Send("SERVICECOMMUNICATION_PIPE_START");
                        app.Send("REQUEST_ONLINE_USERNAME");
                        Assert.Equal(System.Environment.UserName, app.WaitFor("REQUEST_ONLINE_USERNAME"));
                    }
                    Assert.True(second.WaitForExit(20000), "second instance");
                    // A count of 1 means this log holds only one logger start line, even though a
                    // second instance was launched.
                    Assert.Equal(1, Regex.Matches(ServiceProcess.Log(), "MaService logger started").Count);
                }
                finally
                {
                    // Kills the second instance only when it is still running, so a failed
                    // assertion leaves no stray process behind.
                    if (!second.HasExited)
                        second.Kill();
                }

                service.Stop();
                Assert.True(service.Process.HasExited, "SIGTERM");
                Assert.Contains("Pipe evritra.dmigration stopped", ServiceProcess.Log());
            }
        }
    }
}
