/*
 * Tests the named-pipe side of the service two ways. A full service is started with ServiceProcess
 * and reached through AppClient. A CommandPipeServer is also built in this process and reached
 * with a raw NamedPipeClientStream. The first two tests read the service log and its events file
 * for what the app cannot see. The last writes and reads CommandMessage lines by hand to check the
 * wire format.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using DataMigration.Utilities.Helper;
using MigrationPipe;
using Xunit;

namespace dmService.Tests
{
    public class PipeTests
    {
        [Fact]
        public void AppGetsUserAndPcInfoAndOtherProgramsAreRefused()
        {
            using (ServiceProcess.Start())
            {
                using (var app = new AppClient())
                {
                    app.Send("REQUEST_ONLINE_USERNAME");
                    Assert.Equal(Environment.UserName, app.WaitFor("REQUEST_ONLINE_USERNAME"));
                    app.Send("REQUEST_PC_INFO");
                    Assert.Equal(Environment.UserName + "|" + ComputerSystemHelper.GetModel() + "|" + ComputerSystemHelper.GetOS_Version(),
                        app.WaitFor("RESPONSE_PC_INFO"));
                }

                // The app going away runs the disconnect handlers cleanly and the next app is served.
                ServiceProcess.WaitUntil(() => ServiceProcess.Log().Contains("OnClientDisconnect entered"), 10000, "no disconnect");
                using (var app = new AppClient())
                {
                    app.Send("REQUEST_ONLINE_USERNAME");
                    Assert.Equal(Environment.UserName, app.WaitFor("REQUEST_ONLINE_USERNAME"));
                }
                Assert.DoesNotContain("handler failed", ServiceProcess.Log());

                // This test program is not signed by Evritra: the service closes its connection.
                using (var pipe = new NamedPipeClientStream(".", "evritra.dmigration", PipeDirection.InOut))
                {
                    pipe.Connect(5000);
                    // ReadByte runs on a task so the wait can be bounded. A result of -1 means the
                    // service closed the pipe instead of answering.
                    var read = System.Threading.Tasks.Task.Run(() => pipe.ReadByte());
                    Assert.True(read.Wait(10000));
                    Assert.Equal(-1, read.Result);
                }
                Assert.Contains("Pipe client refused", ServiceProcess.Log());
            }
        }

        [Fact]
        public void ActionReportsAreStoredWithTheErrorTypeDecoded()
        {
            using (ServiceProcess.Start())
            using (var app = new AppClient())
            {
                // The first ErrorType is base64 and must be stored decoded. The second is not
                // base64 and stays as sent, and its Dropped:a:b pair does not appear. The third
                // has no parameters, so the file is expected to hold two lines.
                app.Send("ACTION_REPORT Install|Step:2|ErrorType:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("disk: full")));
                app.Send("ACTION_REPORT Scan|ErrorType:not*base64|Dropped:a:b");
                app.Send("ACTION_REPORT NoParameters");
                string events = Path.Combine(ServiceProcess.DataDir, "QualityStats", "events.log");
                ServiceProcess.WaitUntil(() => File.Exists(events) && File.ReadAllLines(events).Length == 2, 10000, "no events");
                var lines = File.ReadAllLines(events);
                Assert.Contains("\"Event\":\"Install\",\"Parameters\":{\"Step\":\"2\",\"ErrorType\":\"disk: full\"}", lines[0]);
                Assert.Contains("\"Event\":\"Scan\",\"Parameters\":{\"ErrorType\":\"not*base64\"}", lines[1]);
            }
        }

        [Fact]
        public void ServerSendsStringsObjectsAndTheThreeArgumentFormAndDropsWithoutClient()
        {
            var server = new CommandPipeServer("dmService.tests");
            var received = new BlockingCollection<string>();
            // Only clients with a nonzero process id are let in. A message sent before Start, with
            // no client, is dropped: the first line read below is the 401 message.
            server.OnClientPreConnect += connection => connection.IsConnectionAllowed = connection.ClientProcessId != 0;
            server.OnReceiveMessage += (type, args) => received.Add(type + " " + args);
            server.SendMessage(1, "nobody listens");
            server.Start();
            try
            {
                using (var pipe = new NamedPipeClientStream(".", "dmService.tests", PipeDirection.InOut))
                {
                    pipe.Connect(5000);
                    // UTF8Encoding(false) writes no byte-order mark ahead of the first encoded
                    // line.
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false));
                    // A message is one encoded CommandMessage followed by a newline. Null args
                    // reach the handler as empty, so it records "7 ".
                    writer.Write(new CommandMessage(7, null).Encode() + "\n");
                    writer.Flush();
                    string message;
                    Assert.True(received.TryTake(out message, 5000));
                    Assert.Equal("7 ", message);

                    // With null as the third argument the string goes out as is. An object goes
                    // out as its JSON, here {"updateState":2}.
                    server.SendMessage(401, "C:\\", null);
                    server.SendMessage(303, new { updateState = 2 });
                    var reader = new StreamReader(pipe, new UTF8Encoding(false));
                    Assert.Equal("C:\\", CommandMessage.Decode(reader.ReadLine()).Args);
                    var status = CommandMessage.Decode(reader.ReadLine());
                    Assert.Equal(303, status.Type);
                    Assert.Equal("{\"updateState\":2}", status.Args);
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
