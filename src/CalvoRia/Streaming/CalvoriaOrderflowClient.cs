/*
 * Opens a live orderflow stream over WebSocket. StartAsync first calls a negotiate endpoint over
 * HTTP to get a group prefix and a WebSocket URL. It then connects with the Azure Web PubSub JSON
 * subprotocol and starts a background receive loop. Joining groups must come after StartAsync,
 * because both join methods require an open socket. Each text message goes through the same steps:
 * its JSON envelope is checked, its base64 data is unwrapped from a protobuf Any, it is
 * decompressed if zstd-framed, parsed as Orderflow, and raised through OrderflowReceived. Failed
 * starts, StopAsync and Dispose all end in Cleanup, which clears the started state so StartAsync
 * can run again.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using ZstdSharp;
using orderflow_proto;

namespace CalvoRia.Streaming
{
    // Eventos adaptados para la estructura del SDK
    public sealed class OrderflowReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Wraps one parsed message; the private setter means only this constructor assigns it.
        /// </summary>
        public OrderflowReceivedEventArgs(orderflow_proto.Orderflow message)
        { Message = message; }
        public orderflow_proto.Orderflow Message { get; private set; }
    }

    public sealed class CalvoRiaOrderflowClient : IDisposable
    {
        /// <summary>
        /// Static, so one pair of hooks serves all instances; every call uses ?.Invoke, so unset
        /// hooks just drop the text.
        /// </summary>
        public static Action<string> LogInfo;
        public static Action<string> LogError;

        // Categorías de paquetes disponibles en CalvoRia
        private static readonly string[] OrderflowCategories = new[] { "orderflow" };

        // Prefijo por defecto si la negociación falla o viene vacío
        private const string DefaultPrefixFallback = "red";
        private const string OrderflowPackage = "orderflow";

        private ClientWebSocket? _ws;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Non-null marks the client as started; StartAsync refuses to run while it is set.
        /// </summary>
        private Task? _rxTask;
        /// <summary>
        /// Incremented with Interlocked before each use, so the first joinGroup ackId is 1 and ids
        /// stay unique per instance under concurrent joins.
        /// </summary>
        private long _ackId = 0;

        // Almacena el prefijo obtenido en el último StartAsync
        public string Prefix { get; private set; } = DefaultPrefixFallback;

        // Eventos públicos
        public event EventHandler? Connected;
        public event EventHandler? Disconnected;
        public event EventHandler<Exception>? Error;
        /// <summary>
        /// Raised from HandleFrame inside the receive loop, on a thread-pool thread rather than the
        /// caller's.
        /// </summary>
        public event EventHandler<OrderflowReceivedEventArgs>? OrderflowReceived;

        // ---------------------------------------------------------------
        // Gestión del Ciclo de Vida de la Conexión
        // ---------------------------------------------------------------

        public async Task StartAsync(string apiKey, string userAgent, CancellationToken ct = default)
        {
            // Nota: En esta versión del SDK no se usa User-Agent obsoleto, pero mantenemos el parámetro por compatibilidad de firma
            
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("apiKey requerido", nameof(apiKey));

            // Second start guard; Cleanup resets _rxTask, so a stopped or failed client may start
            // again.
            if (_rxTask != null)
                throw new InvalidOperationException("Cliente ya iniciado.");

            try
            {
                // 1) Negotiate: Obtener URL de WebSocket y Prefijo
                var nego = await NegotiateOrderflowAsync(apiKey, userAgent, ct).ConfigureAwait(false);
                // An empty prefix is stored as is; JoinOrderflowGroupsAsync falls back to the
                // default when it builds group names.
                Prefix = nego.Prefix;

                // 2) Conexión WebSocket
                _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _ws = new ClientWebSocket();
                // Subprotocolo requerido por Azure Web PubSub
                _ws.Options.AddSubProtocol("json.webpubsub.azure.v1");

                // Connected is raised only after the handshake succeeds, and the receive loop
                // starts after that handler returns.
                await _ws.ConnectAsync(new Uri(nego.OrderflowUrl), _cts.Token).ConfigureAwait(false);

                // EVENTO CONNECTED
                Connected?.Invoke(this, EventArgs.Empty);

                // 3) Iniciar bucle de recepción asíncrono
                _rxTask = Task.Run(() => ReceiveLoopAsync(_cts.Token), _cts.Token);
            }
            catch (Exception ex)
            {
                // Failures in negotiation or connection, cancellation included, dispose the
                // partial socket and token source, raise Error with a wrapping exception, then
                // rethrow the original.
                Cleanup();
                Error?.Invoke(this, new Exception("Failed to start CalvoRia client: " + ex.Message, ex));
                throw;
            }
        }

        /// <summary>
        /// Does nothing if the client never started. It cancels the loop and closes the socket
        /// gracefully only in Open or CloseReceived, since CloseAsync needs one of those states.
        /// Close errors go to Error instead of being thrown. After the cancel, the loop's own
        /// finally skips Disconnected, so this method raises it.
        /// </summary>
        public async Task StopAsync(CancellationToken ct = default)
        {
            if (_rxTask == null) return;
            // A receive loop that already ended has reported its own Disconnected.
            bool lossReported = _rxTask.IsCompleted;
            try
            {
                _cts?.Cancel();
                if (_ws != null && (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseReceived))
                {
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "stop", ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, ex);
            }
            finally
            {
                Cleanup();
                if (!lossReported) Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Group name is prefix_instrument_orderflow_category; with prefix "abc" and instrument
        /// "ES" the single category gives "abc_ES_orderflow_orderflow". A blank prefix is replaced
        /// by "red".
        /// </summary>
        public async Task JoinOrderflowGroupsAsync(string instrument, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(instrument))
                throw new ArgumentException("instrument requerido", nameof(instrument));

            EnsureConnected();
            var pref = !string.IsNullOrWhiteSpace(Prefix) ? Prefix : DefaultPrefixFallback;

            for (int i = 0; i < OrderflowCategories.Length; i++)
            {
                string category = OrderflowCategories[i];
                string group = pref + "_" + instrument + "_orderflow_" + category;
                await SendJoinGroupAsync(group, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Joins the name exactly as given, with no prefix added.
        /// </summary>
        public Task JoinGroupAsync(string group, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(group))
                throw new ArgumentException("group requerido", nameof(group));
            
            EnsureConnected();
            return SendJoinGroupAsync(group, ct);
        }

        /// <summary>
        /// Blocks on StopAsync and swallows its errors; the second Cleanup is harmless because
        /// Cleanup nulls what it disposes.
        /// </summary>
        public void Dispose()
        {
            try { StopAsync().GetAwaiter().GetResult(); } catch { }
            Cleanup();
        }

        // ---------------------------------------------------------------
        // Métodos Internos (Networking y Procesamiento)
        // ---------------------------------------------------------------

        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Sends a GET with the key after "Basic " in the Authorization header; the endpoint can be
        /// overridden through an environment variable. It needs a JSON object with a
        /// "websocket_urls" map holding a non-blank "orderflow" entry, and a missing "prefix"
        /// becomes an empty string. Any failure is wrapped in InvalidOperationException, except
        /// when the caller's token was cancelled, in which case the exception passes through
        /// unchanged.
        /// </summary>
        private async Task<NegotiateResult> NegotiateOrderflowAsync(string apiKey, string userAgent, CancellationToken ct)
        {
            try 
            {
                string url = Environment.GetEnvironmentVariable("CALVORIA_NEGOTIATE_URL") ?? "https://api.calvoria.com/negotiate";
                LogInfo?.Invoke($"[NEGOTIATE] Starting request to {url}");
                // Logs only the key's length, never its value.
                LogInfo?.Invoke($"[NEGOTIATE] Using Key: {(string.IsNullOrEmpty(apiKey) ? "NULL" : "(len " + apiKey.Length + ")")}");

                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.Add("Accept", "application/json");
                    req.Headers.Add("Authorization", "Basic " + apiKey);
                    // Cloudflare blocks non-browser requests even with API Key. We masquerade as Chrome.
                    req.Headers.Add("User-Agent", "Mozilla/5.0 (ATAS Client) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36");

                    LogInfo?.Invoke("[NEGOTIATE] Sending request...");
                    using (var resp = await _httpClient.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        var statusCode = (int)resp.StatusCode;
                        LogInfo?.Invoke($"[NEGOTIATE] Response status: {statusCode}");

                        if (!resp.IsSuccessStatusCode)
                        {
                            var errorBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            LogError?.Invoke($"[NEGOTIATE] ERROR Body: {errorBody}");
                            // A non-success status is thrown with the response body in the
                            // message.
                            throw new InvalidOperationException($"HTTP {statusCode} ({resp.StatusCode}): {errorBody}");
                        }

                        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var root = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
                        if (root == null) throw new InvalidOperationException("Respuesta /negotiate inválida.");

                        // Prefijo
                        string prefix = root.ContainsKey("prefix") ? Convert.ToString(root["prefix"]) ?? "" : "";
                        LogInfo?.Invoke($"[NEGOTIATE] Prefix received: '{prefix}'");

                        // URLs
                        if (!root.TryGetValue("websocket_urls", out var urlsObj)) throw new InvalidOperationException("Sin websocket_urls.");
                        
                        Dictionary<string, object>? urlsMap = null;
                        // Newtonsoft turns a nested JSON object into JObject when the target is
                        // Dictionary<string, object>, hence the conversion; the cast branch covers
                        // a value that is already a dictionary.
                        if (urlsObj is JObject jObj) urlsMap = jObj.ToObject<Dictionary<string, object>>();
                        else urlsMap = urlsObj as Dictionary<string, object>;
                        
                        if (urlsMap == null) throw new InvalidOperationException("websocket_urls inválido.");
                        
                        // IMPORTANTE: Usar SOLO URL orderflow
                        if (!urlsMap.TryGetValue("orderflow", out var orderflowUrl)) 
                            throw new InvalidOperationException("Sin websocket_urls['orderflow'].");

                        var urlStr = Convert.ToString(orderflowUrl);

                        if (string.IsNullOrWhiteSpace(urlStr)) throw new InvalidOperationException("URL orderflow vacía.");

                        return new NegotiateResult { Prefix = prefix, OrderflowUrl = urlStr };
                    }
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                LogError?.Invoke($"[NEGOTIATE] EXCEPTION: {ex.Message}");
                throw new InvalidOperationException("Error en /negotiate: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends a Web PubSub joinGroup text frame, e.g.
        /// {"type":"joinGroup","group":"g","ackId":1}. HandleFrame accepts only type "message", so
        /// any acknowledgement reply is dropped.
        /// </summary>
        private async Task SendJoinGroupAsync(string group, CancellationToken ct)
        {
            if (_ws == null) throw new InvalidOperationException("WebSocket no inicializado.");
            long id = Interlocked.Increment(ref _ackId);
            string json = "{\"type\":\"joinGroup\",\"group\":\"" + EscapeJson(group) + "\",\"ackId\":" + id.ToString() + "}";
            byte[] data = Encoding.UTF8.GetBytes(json);
            await _ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            // StopAsync may dispose and null _ws while this loop runs.
            var ws = _ws;
            if (ws == null) return;

            // Rents a buffer of at least 256 KiB from the shared pool and returns it in finally,
            // on every exit path.
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(256 * 1024);
            try
            {
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    var sb = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        // Text fragments are appended until EndOfMessage; binary fragments are
                        // skipped, so an all-binary message yields an empty string that
                        // HandleFrame ignores.
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                        // A close frame ends the loop; since the token is not cancelled, finally
                        // then raises Disconnected.
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                        }
                    }
                    while (!result.EndOfMessage);
                    HandleFrame(sb.ToString());
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // Exceptions raised by cancellation stay silent; any other exception goes to Error
                // and is then followed by Disconnected.
                Error?.Invoke(this, ex);
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                // Invocar Disconnected si la conexión se perdió remotamente (no por Stop manual)
                if (!ct.IsCancellationRequested)
                {
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Accepts only envelopes whose type is "message" and whose dataType is "protobuf"
        /// (case-insensitive), with non-blank data; everything else is silently ignored. Decode or
        /// parse errors are logged and raised as Error, never thrown, so one bad frame does not
        /// stop the receive loop.
        /// </summary>
        private void HandleFrame(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            try
            {
                var root = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                if (root == null) return;

                if (!root.TryGetValue("type", out var typeObj) || !string.Equals(Convert.ToString(typeObj), "message", StringComparison.OrdinalIgnoreCase)) return;
                if (!root.TryGetValue("dataType", out var dtObj) || !string.Equals(Convert.ToString(dtObj), "protobuf", StringComparison.OrdinalIgnoreCase)) return;
                
                if (!root.TryGetValue("data", out var dataObj)) return;
                var b64 = Convert.ToString(dataObj);
                if (string.IsNullOrWhiteSpace(b64)) return;

                var bytes = Convert.FromBase64String(b64);
                
                // 1. Parse Azure Any Message
                var any = Google.Protobuf.WellKnownTypes.Any.Parser.ParseFrom(bytes);
                
                // 2. Extract contained value (bytes)
                byte[] valueBytes = any.Value.ToByteArray();

                // 3. Decompress if needed (Zstd Magic: 28 B5 2F FD)
                byte[] payload;
                if (valueBytes.Length >= 4 && valueBytes[0] == 0x28 && valueBytes[1] == 0xB5 && valueBytes[2] == 0x2F && valueBytes[3] == 0xFD)
                {
                    using (var decompressor = new Decompressor())
                    {
                        // int.MaxValue is the output size limit passed to Unwrap.
                        payload = decompressor.Unwrap(valueBytes, int.MaxValue).ToArray(); 
                    }
                }
                else
                {
                    payload = valueBytes; // Uncompressed
                }

                // 4. Parse Inner Message
                var msg = orderflow_proto.Orderflow.Parser.ParseFrom(payload);
                
                OrderflowReceived?.Invoke(this, new OrderflowReceivedEventArgs(msg));
            }
            catch (Exception ex) 
            {
                LogError?.Invoke($"[CLIENT] Frame Error: {ex.Message}");
                Error?.Invoke(this, ex); 
            }
        }

        /// <summary>
        /// Join methods call this, so they throw before StartAsync has finished or after the socket
        /// leaves Open.
        /// </summary>
        private void EnsureConnected()
        {
            if (_ws == null || _ws.State != WebSocketState.Open)
                throw new InvalidOperationException("WebSocket no está conectado. Llama primero a StartAsync.");
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the backslashes added for quotes are not
        /// doubled: a"b becomes a\"b.
        /// </summary>
        private static string EscapeJson(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private sealed class NegotiateResult
        {
            public string? Prefix;
            public string? OrderflowUrl;
        }

        /// <summary>
        /// Safe to call repeatedly: dispose errors are swallowed and each field is nulled. It does
        /// not wait for the receive task; it only drops the reference.
        /// </summary>
        private void Cleanup()
        {
            if (_ws != null) { try { _ws.Dispose(); } catch { } _ws = null; }
            if (_cts != null) { try { _cts.Dispose(); } catch { } _cts = null; }
            _rxTask = null;
        }
    }
}
