/*
 * Tests the service's update path with a local HTTP server and installers compiled at run time.
 * BuildInstaller makes a setup.exe stamped with a chosen company name that writes its arguments to
 * a marker file, so a launch can be seen. ServeUpdate answers manifest.json with a fixed version
 * 9.0.0 manifest and any other path with the package bytes. The tests check that an update is
 * found, downloaded and launched with the expected argument. They also check that a package with
 * another company is not launched, and that a package address with no file name leaves the service
 * answering.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace dmService.Tests
{
    public class UpdateTests
    {
        private const string RegistryKey = @"SOFTWARE\Evritra\MigrationAssistant";

        /// <summary>
        /// A package that records the arguments it was started with.
        /// </summary>
        private static string BuildInstaller(string directory, string company, string marker)
        {
            Directory.CreateDirectory(directory);
            // The package is written as setup.exe inside the given directory, and its path is
            // returned at the end of the method.
            var parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(directory, "setup.exe") };
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "[assembly: System.Reflection.AssemblyCompany(\"" + company + "\")]" +
                "[assembly: System.Reflection.AssemblyFileVersion(\"9.0.0.0\")]" +
                "class Setup { static void Main(string[] a) { System.IO.File.WriteAllText(@\"" + marker + "\", string.Join(\" \", a)); } }");
            // A compile error fails the test here, before any service call depends on the package.
            Assert.False(result.Errors.HasErrors);
            return parameters.OutputAssembly;
        }

        /// <summary>
        /// A static HTTP server on 127.0.0.1 with the manifest and the package (the UpdateServerUrl setting).
        /// </summary>
        private static HttpListener ServeUpdate(string package, string packageAddr = "http://127.0.0.1:48621/update/setup.exe")
        {
            var listener = new HttpListener();
            // Only port 48621 is bound, so the 48622 address used later has no listener and that
            // download fails.
            listener.Prefixes.Add("http://127.0.0.1:48621/update/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is closed, which ends the thread;
                    // IsBackground stops the thread from keeping the test process alive.
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    // Requests ending in manifest.json get the manifest; every other path gets the
                    // package file's bytes.
                    var body = context.Request.Url.AbsolutePath.EndsWith("manifest.json")
                        ? System.Text.Encoding.UTF8.GetBytes("{\"Version\":\"9.0.0\",\"UpdatePackageAddr\":\"" + packageAddr + "\"}")
                        : File.ReadAllBytes(package);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void CheckDownloadAndLaunchAnUpdateFromTheServer()
        {
            // A GUID in the folder name gives each run its own work directory.
            string work = Path.Combine(Path.GetTempPath(), "dmService-update-" + Guid.NewGuid().ToString("N"));
            string marker = Path.Combine(work, "launched.txt");
            string package = BuildInstaller(Path.Combine(work, "signed"), "Evritra", marker);
            using (ServiceProcess.Start())
            using (var app = new AppClient())
            {
                // No server: no update, and the service goes on.
                app.Send("SERVICECOMMUNICATION_CHECKUPDATE_CMD");
                // Before the server starts, the check is expected to reply with an empty string.
                Assert.Equal("", app.WaitFor("NewVersionChecked"));

                var server = ServeUpdate(package);
                using (var key = Registry.LocalMachine.CreateSubKey(RegistryKey))
                {
                    // The InstalledByIMC value of "1" is paired with the later check that the
                    // installer got "/IMC=True".
                    key.SetValue("InstalledByIMC", "1");
                    key.Flush();
                }
                try
                {
                    app.Send("SERVICECOMMUNICATION_CHECKUPDATE_CMD");
                    Assert.Contains("\"IsUpdationRequired\":true", app.WaitFor("NewVersionChecked"));

                    // A download that fails leaves nothing behind that a later one would launch.
                    app.Send("UPDATE_FROM_SERVER http://127.0.0.1:48622/update/setup.exe");
                    // The test expects updateState 3 after a download from the port with no
                    // listener.
                    Assert.Contains("\"updateState\":3", app.WaitFor("UpdateDownloadStatus"));
                    app.Send("UPDATE_FROM_SERVER http://127.0.0.1:48621/update/setup.exe");
                    app.WaitFor("SoftwareUpdate");
                    // Only a timeout passes here: a second SoftwareUpdate within 2000 ms would
                    // mean more than one launch was triggered.
                    Assert.Throws<TimeoutException>(() => app.WaitFor("SoftwareUpdate", 2000));
                    ServiceProcess.WaitUntil(() => File.Exists(marker), 20000, "the installer was not launched");
                    Assert.Equal("/IMC=True", File.ReadAllText(marker));
                    // The downloaded package is expected to stay under the data folder's Update
                    // directory.
                    Assert.True(File.Exists(Path.Combine(ServiceProcess.DataDir, "Update", "setup.exe")));

                    app.Send("SERVICECOMMUNICATION_CHECK_LATEST_APP_VER");
                    Assert.EndsWith("setup.exe", app.WaitFor("LocalVersionChecked"));
                    app.Send("REQUEST_UPDATE_STATE");
                    // After the successful download the test expects updateState 2.
                    Assert.Contains("\"updateState\":2", app.WaitFor("UpdateDownloadStatus"));
                }
                finally
                {
                    server.Close();
                    // DeleteValue with false does not throw when the value is missing, so this
                    // cleanup works even if setup failed early.
                    using (var key = Registry.LocalMachine.CreateSubKey(RegistryKey))
                        key.DeleteValue("InstalledByIMC", false);
                }

                // A package without the Evritra signature is not launched.
                string unsignedMarker = Path.Combine(work, "unsigned.txt");
                string unsigned = BuildInstaller(Path.Combine(work, "unsigned"), "Other", unsignedMarker);
                // The installer path is sent with backslash separators.
                app.Send("SERVICECOMMUNICATION_LAUNCHINSTALLER_CMD " + unsigned.Replace('/', '\\'));
                ServiceProcess.WaitUntil(() => ServiceProcess.Log().Contains("without evritra sigature"), 20000, "no signature check");
                // The pause gives a wrongly started installer time to write its marker before the
                // test checks that the marker is absent.
                Thread.Sleep(1000);
                Assert.False(File.Exists(unsignedMarker));
            }
        }

        [Fact]
        public void APackageAddressWithoutAFileNameLeavesTheServiceRunning()
        {
            // The package is null and the address ends in a slash, so the served manifest points
            // at no file name.
            var server = ServeUpdate(null, "http://127.0.0.1:48621/update/");
            try
            {
                using (ServiceProcess.Start())
                using (var app = new AppClient())
                {
                    // Once the ArgumentNullException is logged and a second has passed, the
                    // service must still answer a pipe request.
                    ServiceProcess.WaitUntil(() => ServiceProcess.Log().Contains("ArgumentNullException"), 20000, "no update check");
                    Thread.Sleep(1000);
                    app.Send("REQUEST_ONLINE_USERNAME");
                    Assert.Equal(System.Environment.UserName, app.WaitFor("REQUEST_ONLINE_USERNAME"));
                }
            }
            finally
            {
                server.Close();
            }
        }
    }
}
