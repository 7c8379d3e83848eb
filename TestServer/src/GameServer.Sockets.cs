using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

public static partial class GameServer
{
    public partial class Server
    {
        /// <summary>
        /// The fixed GUID of RFC 6455. The server proves it speaks WebSocket by hashing the
        /// client's key with it.
        /// </summary>
        internal const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>
        /// A handshake longer than this is not a game talking to us, so the connection is dropped
        /// instead of buffering whatever arrives.
        /// </summary>
        internal const int MaxHandshakeBytes = 16 * 1024;

        /// <summary>
        /// Only the loopback address is bound: the game runs on the same machine, and nothing else
        /// on the network should be able to spawn monsters. The port is claimed by Start, so a port
        /// already taken throws there.
        /// </summary>
        public Server(int port, FSharpFunc<Notice, Unit> notify)
        {
            this.port = port;
            this.notify = notify;
            clients = new ConcurrentDictionary<int, WebSocket>();
            sendLock = new SemaphoreSlim(1, 1);
            nextClientId = new FSharpRef<int>(0);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The port actually bound once started, so a server opened on port 0 reports the one the
        /// system chose; before Start it is the port asked for.
        /// </summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Binds the port now, so the caller sees a failure at once, and accepts in the background.
        /// </summary>
        public void Start()
        {
            listener.Start();
            _ = Task.Run(acceptLoop);
        }

        /// <summary>
        /// Each connection is served on its own task, so a slow handshake does not hold up the next
        /// client. Stop makes AcceptTcpClientAsync throw, which ends the loop.
        /// </summary>
        internal async Task acceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => serve(tcp));
            }
        }

        /// <summary>
        /// Reads the request's header lines up to the blank line, byte by byte, so nothing past the
        /// handshake is taken from the stream before the WebSocket reads it. Null when the client
        /// hung up or sent too much.
        /// </summary>
        internal static async Task<FSharpList<string>> readHeaders(Stream stream)
        {
            var lines = new System.Collections.Generic.List<string>();
            var line = new StringBuilder();
            var one = new byte[1];
            for (int total = 0; total < MaxHandshakeBytes; total++)
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0) return null;
                if (one[0] == (byte)'\r') continue;
                if (one[0] != (byte)'\n') { line.Append((char)one[0]); continue; }
                if (line.Length == 0) return ListModule.OfSeq(lines);
                lines.Add(line.ToString());
                line.Clear();
            }
            return null;
        }

        /// <summary>
        /// Answers the upgrade itself instead of going through HttpListener, which on Windows needs
        /// a URL reservation the streamer would have to grant. A request without a key is not a
        /// WebSocket client and gets 400.
        /// </summary>
        internal static async Task<WebSocket> handshake(NetworkStream stream)
        {
            FSharpList<string> headers = await readHeaders(stream).ConfigureAwait(false);
            if (headers == null) return null;
            FSharpOption<string> keyLine = ListModule.TryFind(WebSocketKeyMatcher.Instance, headers);
            if (keyLine == null)
            {
                byte[] refusal = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                await stream.WriteAsync(refusal, 0, refusal.Length).ConfigureAwait(false);
                return null;
            }
            string key = keyLine.Value.Substring(keyLine.Value.IndexOf(':') + 1).Trim();
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
            byte[] answer = Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\n\r\n");
            await stream.WriteAsync(answer, 0, answer.Length).ConfigureAwait(false);
            // The keep-alive pings let a game that vanished without closing be noticed.
            return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions
            {
                IsServer = true,
                KeepAliveInterval = TimeSpan.FromSeconds(30),
            });
        }

        /// <summary>
        /// One client's life: handshake, Connected, every text message as Received, then
        /// Disconnected. The disconnect is reported here only, whoever closed the socket (the game,
        /// a failed send or Dispose), so each Connected gets exactly one Disconnected.
        /// </summary>
        internal async Task serve(TcpClient tcp)
        {
            using (tcp)
            {
                WebSocket socket;
                try { socket = await handshake(tcp.GetStream()).ConfigureAwait(false); }
                catch (Exception) { return; }
                if (socket == null) return;

                int id;
                lock (nextClientId) { id = nextClientId.Value; nextClientId.Value = id + 1; }
                clients[id] = socket;
                try
                {
                    notify.Invoke(Notice.NewConnected(clients.Count));
                    await receiveLoop(socket).ConfigureAwait(false);
                }
                catch (Exception) { }
                finally
                {
                    clients.TryRemove(id, out _);
                    socket.Dispose();
                    notify.Invoke(Notice.NewDisconnected(clients.Count));
                }
            }
        }

        /// <summary>
        /// Frames of one message are put together until EndOfMessage; the game's events are text,
        /// so binary messages are read and ignored. A close from the game is answered under
        /// sendLock, as it is a send too.
        /// </summary>
        internal async Task receiveLoop(WebSocket socket)
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await sendLock.WaitAsync().ConfigureAwait(false);
                    try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); }
                    finally { sendLock.Release(); }
                    return;
                }
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Text)
                {
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    notify.Invoke(Notice.NewReceived(text, Protocol.EventModule.decode(text)));
                }
                message.SetLength(0);
            }
        }

        /// <summary>
        /// Broadcasts to every game connected, one at a time under sendLock. True when at least one
        /// got the text, so the caller can warn that a command reached nobody. A client whose send
        /// fails (or takes over 5 seconds) is dropped; its receive loop then reports the disconnect.
        /// </summary>
        public async Task<bool> SendTo(string text)
        {
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(text));
            bool delivered = false;
            await sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                foreach (var client in clients)
                {
                    try
                    {
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        await client.Value.SendAsync(bytes, WebSocketMessageType.Text, true, timeout.Token).ConfigureAwait(false);
                        delivered = true;
                    }
                    catch (Exception)
                    {
                        if (clients.TryRemove(client.Key, out var dropped)) dropped.Abort();
                    }
                }
            }
            finally { sendLock.Release(); }
            return delivered;
        }

        /// <summary>
        /// Stops listening, then says goodbye to each game with a close frame (so it can tell a
        /// closed hub from a crash) and aborts the socket without waiting for the reply. Only the
        /// disconnects can be notified after this.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
            bool locked = sendLock.Wait(TimeSpan.FromSeconds(2));
            try
            {
                foreach (var client in clients)
                {
                    try { client.Value.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "servidor fechado", CancellationToken.None).Wait(500); }
                    catch (Exception) { }
                    client.Value.Abort();
                }
            }
            finally { if (locked) sendLock.Release(); }
        }
    }
}
