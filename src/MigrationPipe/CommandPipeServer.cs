/*
 * Runs the service's end of the pipe on one background thread, which creates a single-instance
 * server stream and then accepts one client at a time. Each accepted stream is wrapped in a
 * NamedPipeConnection that reads and writes CommandMessage lines. Serve runs the pre-connect
 * check, publishes the connection in client for SendMessage, and blocks while it reads; then Run
 * disconnects the stream and waits for the next client. The sync lock keeps thread, server and
 * client consistent against Stop, which closes the client and disposes the stream to unblock the
 * loop.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using NLog;

namespace MigrationPipe
{
    /// <summary>
    /// The service's end of the named pipe to the desktop app. One client at a time: a client is
    /// accepted only if OnClientPreConnect sets IsConnectionAllowed; when it goes away,
    /// OnClientDisconnect fires and the server waits for the next one. Under Mono the pipe is the Unix
    /// socket /tmp/CoreFxPipe_&lt;name&gt;.
    /// </summary>
    public class CommandPipeServer
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly string pipeName;
        private readonly object sync = new object();
        /// <summary>
        /// Non-null from Start until Stop, so a second Start does nothing in between, even after
        /// Run has ended on its own.
        /// </summary>
        private Thread thread;
        /// <summary>
        /// Published only once the stream exists and no stop is under way, so Stop can dispose it.
        /// </summary>
        private NamedPipeServerStream server;
        /// <summary>
        /// The allowed connection being read; SendMessage reads it without the lock.
        /// </summary>
        private NamedPipeConnection<CommandMessage, CommandMessage> client;
        /// <summary>
        /// Volatile because the accept loop and Serve read it outside the lock.
        /// </summary>
        private volatile bool stopping;

        public CommandPipeServer(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>A message from the client: its type and its argument, always a string ("" when none).</summary>
        public event Action<int, object> OnReceiveMessage;
        public event Action OnClientDisconnect;
        public event Action<NamedPipeConnection<CommandMessage, CommandMessage>> OnClientPreConnect;
        /// <summary>true once the pipe listens, false when it cannot be created.</summary>
        public event Action<bool> OnStartingServerStatus;

        public void Start()
        {
            lock (sync)
            {
                if (thread != null)
                    return;
                // Cleared so that a Start after Stop runs a fresh loop.
                stopping = false;
                thread = new Thread(Run) { IsBackground = true, Name = "CommandPipeServer " + pipeName };
                thread.Start();
            }
        }

        public void Stop()
        {
            Thread running;
            lock (sync)
            {
                // Set first so that errors from the closing and disposing below count as shutdown:
                // Run skips logging them and Serve raises no disconnect event.
                stopping = true;
                if (client != null)
                    client.Close();
                if (server != null)
                    server.Dispose();   // ends a waiting WaitForConnection or a blocked read
                server = null;
                client = null;
                // The thread is taken and cleared under the lock so a later Start can create a new
                // one; Join waits outside the lock because Run and Serve take sync before they
                // end.
                running = thread;
                thread = null;
            }
            // The pipe's thread ends (and logs it) before a stopping service exits.
            if (running != null)
                running.Join(5000);
        }

        /// <summary>Sends a message to the connected client; args is a string, null, or an object sent as
        /// JSON. Dropped (and logged) when no client is connected. extra is not used.</summary>
        public void SendMessage(int type, object args, object extra = null)
        {
            // Copied once so a Stop that clears the field between the check and the use cannot
            // leave it null.
            var connection = client;
            if (connection == null)
            {
                Logger.Debug("No pipe client: message {0} dropped", type);
                return;
            }
            CommandMessage message;
            try
            {
                // Building the message serialises args, which can throw for an object the JSON
                // serialiser cannot handle; such a message is logged and dropped.
                message = new CommandMessage(type, args);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Pipe message {0} cannot be serialised", type);
                return;
            }
            if (!connection.PushMessage(message))
                Logger.Warn("Pipe message {0} not sent", type);
        }

        private void Run()
        {
            NamedPipeServerStream stream;
            try
            {
                // One server instance allows a single client; the calls block, and only Stop's
                // Dispose ends a wait.
                stream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Cannot create the pipe {0}", pipeName);
                // After a failure here the thread ends, but the thread field stays set, so Start
                // does nothing until Stop is called.
                Raise(OnStartingServerStatus, false);
                return;
            }
            lock (sync)
            {
                // Stop ran while the stream was being created; it could not dispose an unpublished
                // stream, so it is disposed here.
                if (stopping)
                {
                    stream.Dispose();
                    return;
                }
                server = stream;
            }
            Logger.Info("Pipe {0} listens", pipeName);
            Raise(OnStartingServerStatus, true);

            while (!stopping)
            {
                try
                {
                    stream.WaitForConnection();
                    Serve(new NamedPipeConnection<CommandMessage, CommandMessage>(stream, CommandMessage.Decode, m => m.Encode()));
                    // Disconnect readies the same stream for the next WaitForConnection; after
                    // Stop the stream is already disposed.
                    if (!stopping)
                        stream.Disconnect();
                }
                catch (Exception ex)
                {
                    if (!stopping)
                        Logger.Error(ex, "Pipe {0} failed", pipeName);
                    // Any error ends the loop, and with it the server, until Stop and Start run
                    // again.
                    break;
                }
            }
            stream.Dispose();
            Logger.Info("Pipe {0} stopped", pipeName);
        }

        private void Serve(NamedPipeConnection<CommandMessage, CommandMessage> connection)
        {
            try
            {
                // Copied to a local so that a handler removed meanwhile cannot turn it null
                // between the check and the call.
                var check = OnClientPreConnect;
                if (check != null)
                    check(connection);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Pipe client check failed");
                // A check that throws refuses the client rather than letting it in.
                connection.IsConnectionAllowed = false;
            }
            if (!connection.IsConnectionAllowed)
            {
                Logger.Warn("Pipe client refused (pid {0})", connection.ClientProcessId);
                return;
            }
            Logger.Info("Pipe client connected (pid {0})", connection.ClientProcessId);

            lock (sync)
            {
                // Stop came during the check: the connection is never published, and Run, seeing
                // stopping, does not disconnect.
                if (stopping)
                    return;
                client = connection;
            }
            // Blocks until the client closes the pipe, a read fails, or Stop calls Close.
            connection.ReadMessages(message =>
            {
                try
                {
                    var handler = OnReceiveMessage;
                    if (handler != null)
                        handler(message.Type, message.Args);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Pipe message {0} handler failed", message.Type);
                }
            });
            lock (sync)
            {
                // Cleared only if the field still holds this connection.
                if (client == connection)
                    client = null;
            }
            if (stopping)
                return;
            Logger.Info("Pipe client disconnected (pid {0})", connection.ClientProcessId);
            Raise(OnClientDisconnect);
        }

        /// <summary>
        /// Both overloads log a handler's exception so it cannot end the pipe thread.
        /// </summary>
        private static void Raise(Action handler)
        {
            try
            {
                if (handler != null)
                    handler();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Pipe event handler failed");
            }
        }

        private static void Raise(Action<bool> handler, bool value)
        {
            try
            {
                if (handler != null)
                    handler(value);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Pipe event handler failed");
            }
        }
    }
}
