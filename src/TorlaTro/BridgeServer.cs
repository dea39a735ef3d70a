/*
 * Runs a TCP server that accepts only local connections and reads one JSON request per line. A
 * background accept thread wraps each connection in a ConnectedClient, which has its own reader
 * thread. Parsed requests are not executed here but placed in a shared queue. Another thread
 * drains that queue through TryDequeueCommand and invokes each command's callback, which writes
 * the response back on the originating connection. Requests recognised by NibMenuPaging pass
 * through its calls before queuing, and every response passes through NibMenuPaging.Response on
 * the way back. The client list is touched by the accept thread, by disconnects and by Stop, all
 * under one lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TorlaTro
{
    /// <summary>
    /// Wraps a queued request together with the callback that receives its response.
    /// </summary>
    public class QueuedCommand
    {
        public BridgeRequest Request { get; set; }
        public Action<BridgeResponse> Callback { get; set; }
        internal int? RestoreModelHash;
    }

    public class BridgeServer
    {
        private readonly int _port;
        private TcpListener _listener;
        private Thread _listenThread;
        /// <summary>
        /// This is volatile so that the listen thread sees the false written by Stop rather than a
        /// cached value.
        /// </summary>
        private volatile bool _isRunning;

        public event Action<string> OnLog;

        private readonly List<ConnectedClient> _clients = new List<ConnectedClient>();
        private readonly object _clientsLock = new object();

        /// <summary>
        /// The queue is concurrent because several reader threads enqueue while a separate consumer
        /// dequeues. Commands from all clients are served in one first-in, first-out order.
        /// </summary>
        private readonly ConcurrentQueue<QueuedCommand> _commandQueue = new ConcurrentQueue<QueuedCommand>();

        public BridgeServer(int port = 51236)
        {
            _port = port;
        }

        public void Start()
        {
            if (_isRunning) return;

            try
            {
                // Binding to Loopback means only processes on this machine can connect. If the
                // bind fails, for example because the port is taken, the error is only logged and
                // _isRunning stays false, so Start can be called again.
                _listener = new TcpListener(IPAddress.Loopback, _port);
                _listener.Start();
                _isRunning = true;

                _listenThread = new Thread(ListenLoop) { IsBackground = true, Name = "TorlaTro_TcpListener" };
                _listenThread.Start();

                Log("BridgeServer listening on 127.0.0.1:" + _port);
            }
            catch (Exception ex)
            {
                Log("Failed to start BridgeServer on port " + _port + ": " + ex.Message);
            }
        }

        public void Stop()
        {
            // The flag is cleared before the listener stops. Stopping makes the blocked
            // AcceptTcpClient throw a SocketException, and ListenLoop checks this flag to exit
            // instead of retrying.
            _isRunning = false;
            try
            {
                if (_listener != null)
                {
                    _listener.Stop();
                    _listener = null;
                }
            }
            catch { }

            // Disposing a client closes its stream, which ends its ReadLoop. That loop then calls
            // OnClientDisconnected, which waits for this lock and afterwards removes the client
            // from an already cleared list, a harmless no-op.
            lock (_clientsLock)
            {
                foreach (var c in _clients)
                {
                    c.Dispose();
                }
                _clients.Clear();
            }
            Log("BridgeServer stopped.");
        }

        /// <summary>
        /// This call does not block and returns false when the queue is empty. The caller must
        /// invoke Callback itself, or the client never receives a reply.
        /// </summary>
        public bool TryDequeueCommand(out QueuedCommand command)
        {
            return _commandQueue.TryDequeue(out command);
        }

        private void ListenLoop()
        {
            while (_isRunning && _listener != null)
            {
                try
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    tcp.NoDelay = true;

                    var client = new ConnectedClient(tcp, OnClientMessageReceived, OnClientDisconnected);
                    lock (_clientsLock)
                    {
                        _clients.Add(client);
                    }
                    Log("Client connected: " + tcp.Client.RemoteEndPoint);
                    // Reading starts only after the client is in the list, so even an immediate
                    // disconnect finds it there to remove.
                    client.StartReading();
                }
                catch (SocketException)
                {
                    // A socket error while stopping ends the loop. Any other accept failure is
                    // logged and the loop keeps accepting.
                    if (!_isRunning) break;
                }
                catch (Exception ex)
                {
                    Log("Exception in AcceptTcpClient: " + ex.Message);
                }
            }
        }

        private void OnClientMessageReceived(ConnectedClient client, string line)
        {
            // Blank lines are dropped without any reply.
            if (string.IsNullOrWhiteSpace(line)) return;

            BridgeRequest req = JsonHelper.DeserializeRequest(line);
            if (req == null)
            {
                // The id cannot be read from unparsable text, so the reply uses the placeholder id
                // "unknown".
                var errRes = BridgeResponse.Fail("unknown", "Invalid JSON request syntax.");
                client.Send(JsonHelper.Serialize(errRes));
                return;
            }

            EnqueueRequest(req, (response) =>
            {
                client.Send(JsonHelper.Serialize(response));
            });
        }

        internal bool EnqueueRequest(BridgeRequest req, Action<BridgeResponse> callback)
        {
            // An InvalidOperationException from these calls answers the request with a failure at
            // once and skips queuing. Any other exception reaches ReadLoop, whose catch ends that
            // client's connection.
            if (NibMenuPaging.IsMenu(req))
            {
                try
                {
                    NibMenuPaging.RequestPage(req);
                    NibMenuPaging.RequestView(req);
                }
                catch (InvalidOperationException ex)
                {
                    callback(BridgeResponse.Fail(req.id, ex.Message));
                    return false;
                }
            }

            // The callback is wrapped so that every response, whether from a menu request or not,
            // passes through NibMenuPaging.Response before it is sent.
            var queued = new QueuedCommand
            {
                Request = req,
                Callback = (response) => callback(NibMenuPaging.Response(req, response))
            };
            _commandQueue.Enqueue(queued);
            return true;
        }

        private void OnClientDisconnected(ConnectedClient client)
        {
            lock (_clientsLock)
            {
                _clients.Remove(client);
            }
            Log("Client disconnected.");
        }

        private void Log(string msg)
        {
            // Log runs on several threads, so the handler is copied first; an unsubscribe between
            // the null check and the call then cannot cause a null invocation.
            var handler = OnLog;
            if (handler != null)
            {
                handler("[Server] " + msg);
            }
        }

        private class ConnectedClient : IDisposable
        {
            private readonly TcpClient _tcp;
            private readonly NetworkStream _stream;
            private readonly StreamReader _reader;
            private readonly StreamWriter _writer;
            private readonly Action<ConnectedClient, string> _onMessage;
            private readonly Action<ConnectedClient> _onDisconnect;
            private Thread _readThread;
            private volatile bool _isDisposed;
            private readonly object _sendLock = new object();

            public ConnectedClient(TcpClient tcp, Action<ConnectedClient, string> onMessage, Action<ConnectedClient> onDisconnect)
            {
                _tcp = tcp;
                _stream = tcp.GetStream();
                _reader = new StreamReader(_stream, Encoding.UTF8);
                // UTF8Encoding(false) writes no byte-order mark, which would otherwise prefix and
                // corrupt the first JSON line. AutoFlush sends each line immediately.
                _writer = new StreamWriter(_stream, new UTF8Encoding(false)) { AutoFlush = true };
                _onMessage = onMessage;
                _onDisconnect = onDisconnect;
            }

            public void StartReading()
            {
                _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "TorlaTro_ClientReader" };
                _readThread.Start();
            }

            private void ReadLoop()
            {
                try
                {
                    while (!_isDisposed && _tcp.Connected)
                    {
                        string line = _reader.ReadLine();
                        // ReadLine returns null when the peer closes its side of the connection.
                        if (line == null) break; // Disconnected

                        _onMessage(this, line);
                    }
                }
                catch { }
                finally
                {
                    // This runs after a normal close, a read error or an exception from
                    // _onMessage. The client is disposed first and then removed from the server's
                    // list.
                    Dispose();
                    _onDisconnect(this);
                }
            }

            public void Send(string text)
            {
                if (_isDisposed) return;
                try
                {
                    // Responses can come from the consumer thread and error replies from this
                    // reader thread at the same moment. Without the lock, their lines could
                    // interleave on the stream.
                    lock (_sendLock)
                    {
                        _writer.WriteLine(text);
                    }
                }
                catch { }
            }

            public void Dispose()
            {
                // The guard makes a second call do nothing, since both Stop and ReadLoop's finally
                // block dispose the same client.
                if (_isDisposed) return;
                _isDisposed = true;
                try { _reader.Dispose(); } catch { }
                try { _writer.Dispose(); } catch { }
                try { _stream.Dispose(); } catch { }
                try { _tcp.Close(); } catch { }
            }
        }
    }
}
