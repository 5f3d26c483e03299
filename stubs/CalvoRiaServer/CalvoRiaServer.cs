// Stand-in for the CalvoRia service, listening on 127.0.0.1 only: GET /negotiate checks the
// Basic key and hands out a prefix and the orderflow WebSocket URL; the WebSocket
// (json.webpubsub.azure.v1) takes joinGroup requests and carries each published line to the
// connections that joined its ticker's group, as a zstd-compressed Orderflow inside a base64 Any.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZstdSharp;

namespace CalvoRia.Server
{
    public sealed class CalvoRiaServer : IDisposable
    {
        private const string SubProtocol = "json.webpubsub.azure.v1";
        private const string FeedPath = "client/orderflow";

        private readonly HttpListener _listener = new();
        private readonly HashSet<string> _keys;
        private readonly int _port;
        private readonly List<Connection> _connections = new();
        private readonly List<string> _joinedGroups = new();
        private readonly List<int> _negotiations = new();

        public CalvoRiaServer(int port, IEnumerable<string> keys)
        {
            _port = port;
            _keys = new HashSet<string>(keys);
            Prefix = "p" + Guid.NewGuid().ToString("N").Substring(0, 6);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public string Prefix { get; }

        /// <summary>The status code of each negotiate, in order.</summary>
        public IReadOnlyList<int> Negotiations { get { lock (_negotiations) return _negotiations.ToList(); } }

        /// <summary>Every group joined, as the clients named them, in order.</summary>
        public IReadOnlyList<string> JoinedGroups { get { lock (_joinedGroups) return _joinedGroups.ToList(); } }

        public int OpenConnections { get { lock (_connections) return _connections.Count; } }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(AcceptLoopAsync);
        }

        /// <summary>
        /// Publishes a line "TICKER gex dex convexity oneGex oneDex oneConvexity" to the connections
        /// that joined its group; returns how many it was sent to.
        /// </summary>
        public int Publish(string line)
        {
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 7) throw new FormatException("Expected: TICKER gex dex convexity oneGex oneDex oneConvexity");
            var v = parts.Skip(1).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            var message = new orderflow_proto.Orderflow
            {
                Ticker = parts[0],
                GexOrderflowValue = v[0],
                DexOrderflowValue = v[1],
                ConvexityOrderflowValue = v[2],
                OneGexOrderflowValue = v[3],
                OneDexOrderflowValue = v[4],
                OneConvexityOrderflowValue = v[5]
            };

            byte[] compressed;
            using (var compressor = new Compressor())
                compressed = compressor.Wrap(message.ToByteArray()).ToArray();
            var any = new Google.Protobuf.WellKnownTypes.Any
            {
                TypeUrl = "type.googleapis.com/" + orderflow_proto.Orderflow.Descriptor.FullName,
                Value = ByteString.CopyFrom(compressed)
            };

            string group = $"{Prefix}_{parts[0]}_orderflow_orderflow";
            string frame = JsonConvert.SerializeObject(new
            {
                type = "message",
                from = "group",
                group,
                dataType = "protobuf",
                data = Convert.ToBase64String(any.ToByteArray())
            });

            List<Connection> targets;
            lock (_connections)
                targets = _connections.Where(c => c.HasJoined(group)).ToList();
            foreach (var c in targets)
                c.SendAsync(frame).GetAwaiter().GetResult();
            Log($"publish {group} to {targets.Count} connection(s)");
            return targets.Count;
        }

        /// <summary>Closes every WebSocket connection.</summary>
        public void Drop()
        {
            List<Connection> all;
            lock (_connections) all = _connections.ToList();
            foreach (var c in all) c.Close();
        }

        public void Dispose()
        {
            Drop();
            _listener.Close();
        }

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => HandleAsync(ctx));
            }
        }

        private async Task HandleAsync(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url!.AbsolutePath.Trim('/');
            if (ctx.Request.IsWebSocketRequest && path == FeedPath)
            {
                await ServeWebSocketAsync(ctx).ConfigureAwait(false);
                return;
            }

            if (ctx.Request.HttpMethod == "GET" && path == "negotiate")
            {
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                bool ok = auth.StartsWith("Basic ") && _keys.Contains(auth.Substring("Basic ".Length));
                int status = ok ? 200 : 401;
                lock (_negotiations) _negotiations.Add(status);
                Log($"negotiate {status}");
                Reply(ctx, status, ok
                    ? JsonConvert.SerializeObject(new
                    {
                        prefix = Prefix,
                        websocket_urls = new { orderflow = $"ws://127.0.0.1:{_port}/{FeedPath}" }
                    })
                    : "Invalid API key");
                return;
            }

            Reply(ctx, 404, "Not found");
        }

        private static void Reply(HttpListenerContext ctx, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private async Task ServeWebSocketAsync(HttpListenerContext ctx)
        {
            WebSocket ws;
            try { ws = (await ctx.AcceptWebSocketAsync(SubProtocol).ConfigureAwait(false)).WebSocket; }
            catch (Exception ex)
            {
                Log("websocket refused: " + ex.Message);
                Reply(ctx, 400, ex.Message);
                return;
            }

            // No connected system message is sent on accept, unlike Azure Web PubSub, which sends
            // one with the connection id to json.webpubsub.azure.v1 clients.
            var conn = new Connection(ws);
            lock (_connections) _connections.Add(conn);
            var buffer = new byte[64 * 1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
                            return;
                        }
                        text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);

                    var request = JObject.Parse(text.ToString());
                    // A leaveGroup request is ignored here, like every type but joinGroup, unlike
                    // Azure Web PubSub, which removes the connection from that group.
                    if ((string?)request["type"] != "joinGroup") continue;
                    string group = (string?)request["group"] ?? "";
                    conn.Join(group);
                    lock (_joinedGroups) _joinedGroups.Add(group);
                    Log($"join {group}");
                    // Every join is acked with success, even with no ackId and with no permission
                    // check, unlike Azure Web PubSub, which acks only when an ackId is given and
                    // answers Forbidden when the client may not join groups.
                    await conn.SendAsync(JsonConvert.SerializeObject(new { type = "ack", ackId = (long?)request["ackId"], success = true })).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
            finally
            {
                lock (_connections) _connections.Remove(conn);
                ws.Dispose();
                Log("connection closed");
            }
        }

        private static void Log(string message) => Console.Error.WriteLine("[server] " + message);

        private sealed class Connection
        {
            private readonly WebSocket _ws;
            private readonly SemaphoreSlim _sendLock = new(1, 1);
            private readonly HashSet<string> _groups = new(StringComparer.OrdinalIgnoreCase);

            public Connection(WebSocket ws) { _ws = ws; }

            public void Join(string group) { lock (_groups) _groups.Add(group); }

            public bool HasJoined(string group) { lock (_groups) return _groups.Contains(group); }

            public async Task SendAsync(string json)
            {
                await _sendLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    await _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception) { }
                finally { _sendLock.Release(); }
            }

            /// <summary>Sends the close frame and ends the connection without waiting for the answer.</summary>
            public void Close()
            {
                _sendLock.Wait();
                try { _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "drop", CancellationToken.None).Wait(2000); }
                catch (Exception) { }
                finally { _sendLock.Release(); }
                _ws.Abort();
            }
        }
    }
}
