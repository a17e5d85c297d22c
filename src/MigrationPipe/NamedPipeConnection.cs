using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using NLog;

namespace MigrationPipe
{
    /// <summary>
    /// A client connected to the pipe: one message per line, read with ReadMessages and written with
    /// PushMessage. It does not own the stream; the server disconnects it.
    /// </summary>
    public class NamedPipeConnection<TRead, TWrite>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly PipeStream stream;
        private readonly Func<string, TRead> decode;
        private readonly Func<TWrite, string> encode;
        private readonly StreamWriter writer;
        private readonly object writeLock = new object();
        private volatile bool closed;

        public NamedPipeConnection(PipeStream stream, Func<string, TRead> decode, Func<TWrite, string> encode)
        {
            this.stream = stream;
            this.decode = decode;
            this.encode = encode;
            writer = new StreamWriter(stream, new UTF8Encoding(false));
            ClientProcessId = PeerCredentials.GetProcessId(stream);
        }

        /// <summary>The client's process id, 0 when it cannot be read.</summary>
        public uint ClientProcessId { get; private set; }

        /// <summary>Set by the server's pre-connect check; a client left at false is refused.</summary>
        public bool IsConnectionAllowed { get; set; }

        /// <summary>Reads messages and hands each to onMessage until the client closes the pipe or
        /// Close is called. Blocks the calling thread.</summary>
        public void ReadMessages(Action<TRead> onMessage)
        {
            var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, true);
            try
            {
                string line;
                while (!closed && (line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0)
                        continue;
                    TRead message;
                    try
                    {
                        message = decode(line);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "Dropped a pipe message that cannot be read: {0}", line);
                        continue;
                    }
                    onMessage(message);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                if (!closed)
                    Logger.Info("Pipe read ended: {0}", ex.Message);
            }
            closed = true;
        }

        /// <summary>Writes one message as one line. Returns false (and closes) when it cannot be written.</summary>
        public bool PushMessage(TWrite message)
        {
            string line = encode(message);
            lock (writeLock)
            {
                if (closed)
                    return false;
                try
                {
                    writer.Write(line + "\n");
                    writer.Flush();
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    Logger.Warn("Pipe write failed: {0}", ex.Message);
                    closed = true;
                    return false;
                }
            }
        }

        /// <summary>Stops reading and writing; the server disconnects the stream.</summary>
        public void Close()
        {
            closed = true;
        }
    }

    /// <summary>The peer of a Unix socket, which is what a named pipe is under Mono.</summary>
    internal static class PeerCredentials
    {
        private const int SOL_SOCKET = 1;
        private const int SO_PEERCRED = 17;

        [StructLayout(LayoutKind.Sequential)]
        private struct UCred
        {
            public int pid;
            public int uid;
            public int gid;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(int sockfd, int level, int optname, out UCred optval, ref int optlen);

        /// <summary>The process id of the other end of the pipe, 0 when unknown.</summary>
        public static uint GetProcessId(PipeStream stream)
        {
            try
            {
                int fd = stream.SafePipeHandle.DangerousGetHandle().ToInt32();
                UCred cred;
                int len = Marshal.SizeOf(typeof(UCred));
                if (getsockopt(fd, SOL_SOCKET, SO_PEERCRED, out cred, ref len) != 0)
                {
                    LogManager.GetCurrentClassLogger().Warn("getsockopt(SO_PEERCRED) failed, errno {0}", Marshal.GetLastWin32Error());
                    return 0;
                }
                return cred.pid > 0 ? (uint)cred.pid : 0;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Warn(ex, "Cannot read the pipe client's process id");
                return 0;
            }
        }
    }
}
