/*
 * Carries JSON-headed frames over one TCP connection. Connect or the constructor wraps a socket,
 * and Send writes each frame whole under a lock. Receive reads one frame at a time, and a
 * handshake can call it directly before handing the connection to StartReading. StartReading's
 * background thread then reads until the stream fails, closes the socket and reports the end.
 * Reads take no lock, so only one reader may use the stream at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace MigrationTool.Transfer.Channels
{
    /// <summary>
    /// A context's channel to the peer: frames over one TCP connection. A frame is a JSON header and
    /// optional bytes: [int32 header length][header, UTF-8][int32 data length][data].
    /// </summary>
    public class CommandChannel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Largest accepted header or data block, 64 MiB; ReadBlock checks a length against it
        /// before allocating a buffer of that size.
        /// </summary>
        private const int MaxFrameLength = 64 * 1024 * 1024;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        /// <summary>
        /// Serialises whole frames between threads that send at the same time.
        /// </summary>
        private readonly object writeLock = new object();

        public CommandChannel(TcpClient client)
        {
            this.client = client;
            // Turns off Nagle's algorithm, so small frames such as answers and handshakes go out
            // at once instead of being held back.
            client.NoDelay = true;
            stream = client.GetStream();
        }

        public string RemoteAddress
        {
            get { return ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(); }
        }

        /// <summary>
        /// Connects to the peer's port; null when nothing answers in time.
        /// </summary>
        public static CommandChannel Connect(string address, int port, int timeoutMilliseconds)
        {
            var client = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                // Wait returns false when the connect has not finished within the timeout; the
                // half-open client is closed so no socket is left behind.
                if (!client.ConnectAsync(IPAddress.Parse(address), port).Wait(timeoutMilliseconds))
                {
                    client.Close();
                    return null;
                }
                return new CommandChannel(client);
            }
            catch (Exception)
            {
                client.Close();
                return null;
            }
        }

        public void Send(JObject header, byte[] data = null)
        {
            // Lengths are written with BitConverter in the machine's byte order. For example, a
            // 20-byte header with no data puts 4 + 20 + 4 + 0 = 28 bytes on the wire.
            byte[] headerBytes = Encoding.UTF8.GetBytes(header.ToString(Formatting.None));
            data = data ?? new byte[0];
            lock (writeLock)
            {
                stream.Write(BitConverter.GetBytes(headerBytes.Length), 0, 4);
                stream.Write(headerBytes, 0, headerBytes.Length);
                stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Waits for the next frame; throws when the connection ends or, with a timeout, when none comes.
        /// </summary>
        public JObject Receive(out byte[] data, int timeoutMilliseconds = 0)
        {
            // Zero means wait forever. The value stays on the socket, so the reader thread's call
            // with the default 0 lifts any timeout left by an earlier handshake Receive.
            client.ReceiveTimeout = timeoutMilliseconds;
            var header = JObject.Parse(Encoding.UTF8.GetString(ReadBlock()));
            data = ReadBlock();
            return header;
        }

        public JObject Receive(int timeoutMilliseconds)
        {
            byte[] data;
            return Receive(out data, timeoutMilliseconds);
        }

        /// <summary>
        /// Reads frames on a thread of its own until the connection ends, then calls onClosed.
        /// </summary>
        public void StartReading(Action<JObject, byte[]> onFrame, Action onClosed)
        {
            // Captured before the thread starts so the thread name and log lines never touch the
            // socket's endpoint.
            string name = RemoteAddress;
            new Thread(() =>
            {
                while (true)
                {
                    byte[] data;
                    JObject header;
                    try
                    {
                        header = Receive(out data);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    try
                    {
                        onFrame(header, data);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Handling {0} from {1} failed", header["Kind"], name);
                    }
                }
                Close();
                onClosed();
            }) { IsBackground = true, Name = "CommandChannel " + name }.Start();
        }

        public void Close()
        {
            client.Close();
        }

        private byte[] ReadBlock()
        {
            // A negative length, or one above MaxFrameLength, throws an IOException before any
            // buffer is allocated.
            int length = BitConverter.ToInt32(ReadExactly(4), 0);
            if (length < 0 || length > MaxFrameLength)
                throw new IOException("bad frame length " + length);
            return ReadExactly(length);
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                // Read may return fewer bytes than asked, so the loop keeps going until count
                // bytes are in. A zero return means the peer closed the connection.
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
    }
}
