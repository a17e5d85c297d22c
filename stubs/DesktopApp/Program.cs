// Stands in for the desktop app, which is not in this repository. It connects to the service's pipe,
// sends each stdin line "<TransDataType name or number> <args>" and prints every message the service
// sends as one line "<id> <enum member name> <payload>". Usage: mono DesktopApp.exe [--linger N]
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using DataMigration.NamedPipeProtocol;
using DMigration.NamedPipeProtocol;
using MigrationPipe;

namespace DesktopApp
{
    internal static class Program
    {
        private static readonly Type[] MessageEnums =
        {
            typeof(TransDataType), typeof(FromServiceMessageType), typeof(CmdID), typeof(dmStatus)
        };

        private static int Main(string[] args)
        {
            int linger = 1;
            int at = Array.IndexOf(args, "--linger");
            if (at >= 0 && at + 1 < args.Length)
                linger = int.Parse(args[at + 1]);

            var pipe = new NamedPipeClientStream(".", "evritra.dmigration", PipeDirection.InOut);
            try
            {
                pipe.Connect(5000);
            }
            catch (Exception)
            {
                return Disconnected();
            }
            new Thread(() => Receive(pipe)) { IsBackground = true }.Start();

            var writer = new StreamWriter(pipe, new UTF8Encoding(false));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.TrimEnd('\r');
                if (line.Trim().Length == 0)
                    continue;
                int space = line.IndexOf(' ');
                string name = space < 0 ? line : line.Substring(0, space);
                string arg = space < 0 ? "" : line.Substring(space + 1);
                TransDataType type;
                if (!Enum.TryParse(name, true, out type))
                {
                    Console.Error.WriteLine("unknown message type: " + name);
                    continue;
                }
                try
                {
                    writer.Write(new CommandMessage((int)type, arg).Encode() + "\n");
                    writer.Flush();
                }
                catch (Exception)
                {
                    return Disconnected();
                }
            }
            Thread.Sleep(linger * 1000);
            return 0;
        }

        private static void Receive(Stream pipe)
        {
            try
            {
                var reader = new StreamReader(pipe, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0)
                        continue;
                    var message = CommandMessage.Decode(line);
                    string payload = message.Args.Replace("\r", "\\r").Replace("\n", "\\n");
                    Console.WriteLine(message.Type + " " + NameOf(message.Type) + (payload.Length > 0 ? " " + payload : ""));
                    Console.Out.Flush();
                }
            }
            catch (Exception)
            {
            }
            Environment.Exit(Disconnected());
        }

        private static string NameOf(int id)
        {
            foreach (var type in MessageEnums)
            {
                if (Enum.IsDefined(type, id))
                    return Enum.GetName(type, id);
            }
            return "?";
        }

        private static int Disconnected()
        {
            Console.WriteLine("disconnected");
            Console.Out.Flush();
            return 3;
        }
    }
}
