/*
 * Shares one streaming client per API key among all registered indicator instances, and connects
 * only during weekday New York session hours (09:30–16:00). Register files a subscriber under its
 * key and then either starts the client and joins the subscriber's ticker group, or parks a
 * background waiter until the next open. Unregister tears the connection down when the last
 * subscriber leaves. A single static lock guards subscriber iteration and client teardown,
 * including inside the background tasks for connecting, joining, reconnecting and watching for the
 * session close. Incoming messages go to every subscriber whose ticker matches, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.Streaming;
using Utils.Common.Logging;

namespace CalvoRia.Indicators
{
    internal static class SharedConnectionManager
    {
        // ── Session hours (Eastern Time): weekdays 09:30–16:00 ──
        private static readonly TimeZoneInfo _nyTz = TimeZoneInfo.FindSystemTimeZoneById(
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Eastern Standard Time" : "America/New_York");

        private static bool IsSessionOpen()
        {
            // If the time zone conversion throws, the session counts as open, so a connection is
            // attempted rather than deferred forever.
            try
            {
                DateTime nyNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _nyTz);
                if (nyNow.DayOfWeek == DayOfWeek.Saturday || nyNow.DayOfWeek == DayOfWeek.Sunday)
                    return false;

                TimeSpan t = nyNow.TimeOfDay;
                // The window is half-open: 09:30:00 counts as open, 16:00:00 counts as closed, and
                // 09:29:59 returns false.
                return t >= new TimeSpan(9, 30, 0) && t < new TimeSpan(16, 0, 0);
            }
            catch { return true; } // safe fallback: connect
        }

        private static string NyTime()
        {
            try { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _nyTz).ToString("HH:mm") + " NY"; }
            catch { return "?? NY"; }
        }

        private static int MsUntilNextOpen()
        {
            try
            {
                DateTime nyNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _nyTz);
                DateTime openToday = nyNow.Date.Add(new TimeSpan(9, 30, 0));
                // Before 09:30 on a weekday the target is today's open; in every other case,
                // including weekends, it starts at tomorrow's open.
                DateTime next = (nyNow < openToday && nyNow.DayOfWeek != DayOfWeek.Saturday && nyNow.DayOfWeek != DayOfWeek.Sunday)
                    ? openToday
                    : openToday.AddDays(1);

                // Weekend targets roll forward, so Friday 17:00 becomes Saturday 09:30 and then
                // Monday 09:30.
                while (next.DayOfWeek == DayOfWeek.Saturday || next.DayOfWeek == DayOfWeek.Sunday)
                    next = next.AddDays(1);

                double ms = (next - nyNow).TotalMilliseconds;
                // The wait is clamped to 1–60 seconds, so the waiter re-checks the clock at least
                // once a minute. The Friday 17:00 case above therefore returns 60000.
                return (int)Math.Max(1000, Math.Min(ms, 60_000));
            }
            catch { return 60_000; }
        }

        // ── Per-API-key connection ──
        private class ManagedClient
        {
            public CalvoRiaOrderflowClient Client;
            public CancellationTokenSource Cts;
            /// <summary>
            /// True from client creation until StartAsync completes or fails. While set,
            /// EnsureStarted, EnsureGroupJoined and HandleDisconnect do nothing.
            /// </summary>
            public bool IsStarting;
            /// <summary>
            /// Non-null only while a waiter task is pending. The waiter clears it itself once the
            /// session opens.
            /// </summary>
            public CancellationTokenSource WaitCts;
            public List<CalvoRia_Orderflow_Live> Subscribers = new();
            /// <summary>
            /// Tickers joined on the current client. It is cleared on every teardown so that the
            /// next client rejoins them all.
            /// </summary>
            public HashSet<string> JoinedGroups = new();
            /// <summary>
            /// Starts at MinValue, so the first start is never rate limited.
            /// </summary>
            public DateTime LastNegotiate = DateTime.MinValue;
        }

        /// <summary>
        /// Keyed by the trimmed API key, which gives one shared connection per key.
        /// </summary>
        private static readonly Dictionary<string, ManagedClient> _clients = new();
        private static readonly object _lock = new();
        private static readonly TimeSpan MinNegotiateInterval = TimeSpan.FromSeconds(30);

        // ── Public API ──
        public static void Register(CalvoRia_Orderflow_Live indicator, bool force = false)
        {
            string apiKey = indicator.ApiKey?.Trim();
            // Keys that are blank or still hold the placeholder text never create a connection
            // entry.
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey == "Insert Key Here")
            {
                CalvoRiaOrderflowClient.LogInfo?.Invoke("[CalvoRia] Skipped: API key missing or default.");
                return;
            }

            string ticker = indicator.Ticker.ToString();

            lock (_lock)
            {
                if (!_clients.TryGetValue(apiKey, out var mc))
                {
                    mc = new ManagedClient();
                    _clients[apiKey] = mc;
                }

                // A repeated registration of the same instance does not add a second subscriber.
                if (!mc.Subscribers.Contains(indicator))
                    mc.Subscribers.Add(indicator);

                CalvoRiaOrderflowClient.LogInfo?.Invoke($"[Shared] Registering subscriber for {ticker}. Total subs: {mc.Subscribers.Count}");

                if (IsSessionOpen())
                {
                    // When this actually creates a client, IsStarting is already set, so the next
                    // join returns at once. The start task later joins every subscriber's ticker.
                    EnsureStarted(mc, apiKey, force);
                    EnsureGroupJoined(mc, ticker);
                }
                else
                {
                    ScheduleConnectionAtOpen(mc, apiKey);
                    string msg = $"Waiting NY open – {NyTime()}";
                    SetStatus(mc, msg);
                    CalvoRiaOrderflowClient.LogInfo?.Invoke($"[Shared] {msg} — deferred.");
                }
            }
        }

        public static void Unregister(CalvoRia_Orderflow_Live indicator)
        {
            // The key it was registered with, which a settings change may already have replaced.
            string apiKey = indicator._lastRegisteredKey;
            if (string.IsNullOrWhiteSpace(apiKey)) return;

            lock (_lock)
            {
                if (!_clients.TryGetValue(apiKey, out var mc)) return;

                mc.Subscribers.Remove(indicator);
                CalvoRiaOrderflowClient.LogInfo?.Invoke($"[Shared] Unregistered {indicator.Ticker}. Remaining: {mc.Subscribers.Count}");

                // Removing the last subscriber cancels both the waiter and the connection token,
                // disposes the client and drops the entry. A later Register then builds a fresh
                // ManagedClient.
                if (mc.Subscribers.Count == 0)
                {
                    mc.WaitCts?.Cancel();
                    mc.Cts?.Cancel();
                    mc.Client?.Dispose();
                    _clients.Remove(apiKey);
                    CalvoRiaOrderflowClient.LogInfo?.Invoke("[Shared] All subscribers gone — connection closed.");
                }
            }
        }

        private static void ScheduleConnectionAtOpen(ManagedClient mc, string apiKey)
        {
            // Allows at most one waiter per key, and none while a client exists or is starting.
            if (mc.WaitCts != null || mc.Client != null || mc.IsStarting) return;

            mc.WaitCts = new CancellationTokenSource();
            var waitToken = mc.WaitCts.Token;

            Task.Run(async () =>
            {
                CalvoRiaOrderflowClient.LogInfo?.Invoke("[Shared] Waiter started – parking until NY 09:30.");
                while (!waitToken.IsCancellationRequested)
                {
                    // The wait is computed before taking the lock, so the lock is held only for
                    // the subscriber check and the status update.
                    int msLeft = MsUntilNextOpen();
                    lock (_lock)
                    {
                        if (mc.Subscribers.Count == 0) return;
                        SetStatus(mc, $"Waiting NY open – {NyTime()}");
                    }

                    // The clock is checked before sleeping. If the session is already open, the
                    // loop ends on its first pass.
                    if (IsSessionOpen()) break;

                    try { await Task.Delay(msLeft, waitToken).ConfigureAwait(false); }
                    catch (TaskCanceledException) { return; }
                }

                // A cancellation from Unregister that arrives just as the loop exits still stops
                // the connect.
                if (waitToken.IsCancellationRequested) return;

                lock (_lock)
                {
                    // Clearing WaitCts under the lock lets a later ScheduleConnectionAtOpen create
                    // a new waiter after the session closes.
                    mc.WaitCts = null;
                    if (mc.Subscribers.Count == 0 || mc.Client != null || mc.IsStarting) return;

                    CalvoRiaOrderflowClient.LogInfo?.Invoke("[Shared] NY session open – initiating WebSocket connection.");
                    // Forced, so the 30-second negotiate limit cannot block the connect at the
                    // open.
                    EnsureStarted(mc, apiKey, force: true);
                    foreach (var sub in mc.Subscribers)
                        EnsureGroupJoined(mc, sub.Ticker.ToString());
                }
            }, waitToken);
        }

        private static void EnsureStarted(ManagedClient mc, string apiKey, bool force = false)
        {
            if (mc.Client != null || mc.IsStarting) return;

            if (!IsSessionOpen())
            {
                ScheduleConnectionAtOpen(mc, apiKey);
                return;
            }

            // Rate limit example: a negotiate 12.4 s ago leaves 17.6 s, which is shown truncated
            // as "retry in 17s".
            var diff = DateTime.Now - mc.LastNegotiate;
            if (!force && diff < MinNegotiateInterval)
            {
                int secsLeft = (int)(MinNegotiateInterval - diff).TotalSeconds;
                SetStatus(mc, $"Rate limited – retry in {secsLeft}s");
                return;
            }

            // IsStarting is set under the caller's lock before any await. This keeps concurrent
            // Register or reconnect calls from creating a second client.
            mc.IsStarting = true;
            mc.LastNegotiate = DateTime.Now;
            mc.Client = new CalvoRiaOrderflowClient();
            mc.Cts = new CancellationTokenSource();
            var token = mc.Cts.Token;

            // ── Client event handlers ──
            mc.Client.Connected += (s, e) =>
            {
                SetStatus(mc, "Connected – joining groups…");
                CalvoRiaOrderflowClient.LogInfo?.Invoke("[Shared] WebSocket connected.");
            };

            mc.Client.Disconnected += (s, e) =>
            {
                CalvoRiaOrderflowClient.LogInfo?.Invoke("[Shared] WebSocket disconnected.");
                HandleDisconnect(mc, apiKey);
            };

            mc.Client.Error += (s, e) =>
            {
                SetStatus(mc, "Error: " + e.Message);
                CalvoRiaOrderflowClient.LogError?.Invoke($"[Shared] WebSocket error: {e.Message}");
            };

            // Dispatch holds _lock, so OnDataReceived runs while Register, Unregister and
            // SetStatus are blocked.
            mc.Client.OrderflowReceived += (s, e) =>
            {
                string receivedTicker = e.Message.Ticker;
                lock (_lock)
                {
                    foreach (CalvoRia_Orderflow_Live sub in mc.Subscribers)
                    {
                        if (sub.Ticker.ToString().Equals(receivedTicker, StringComparison.OrdinalIgnoreCase))
                        {
                            if (sub.DebugMode) LoggerHelper.LogInfo(sub, $"[Shared] Data rcv → {receivedTicker}");
                            sub.OnDataReceived(e.Message);
                        }
                    }
                }
            };

            CalvoRiaOrderflowClient.LogInfo?.Invoke("[Shared] Starting connection task…");

            Task.Run(async () =>
            {
                try
                {
                    SetStatus(mc, "Connecting…");
                    await mc.Client.StartAsync(apiKey, "ATASShared/1.0", token).ConfigureAwait(false);
                    // IsStarting must be cleared before the join loop, because EnsureGroupJoined
                    // returns early while it is set.
                    mc.IsStarting = false;
                    SetStatus(mc, "Joining groups…");

                    lock (_lock)
                    {
                        foreach (CalvoRia_Orderflow_Live sub in mc.Subscribers)
                            EnsureGroupJoined(mc, sub.Ticker.ToString());
                    }

                    SetStatus(mc, "Live");

                    // Watch for 16:00 ET close → disconnect + reschedule (async, non‑blocking)
                    _ = WatchSessionCloseAsync(mc, apiKey, token);
                }
                catch (Exception ex)
                {
                    mc.IsStarting = false;
                    SetStatus(mc, "ERROR: " + ex.Message);

                    // A status code of 401 or 403 in the message leaves Client null without
                    // calling HandleDisconnect, so no automatic retry follows. Only a later
                    // Register can restart the connection, and it is subject to the rate limit
                    // unless forced.
                    if (ex.Message.Contains("401") || ex.Message.Contains("403"))
                    {
                        CalvoRiaOrderflowClient.LogError?.Invoke("[Shared] Auth failure – stopping retries.");
                        lock (_lock)
                        {
                            mc.Client?.Dispose();
                            mc.Client = null;
                        }
                        return;
                    }

                    // Other failures reach HandleDisconnect with IsStarting already false, so the
                    // delayed forced reconnect goes ahead.
                    HandleDisconnect(mc, apiKey);
                }
            });
        }

        private static async Task WatchSessionCloseAsync(ManagedClient mc, string apiKey, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Polling once a minute means the disconnect happens up to about a minute after
                // 16:00.
                try { await Task.Delay(60_000, token).ConfigureAwait(false); }
                catch (TaskCanceledException) { break; }

                if (!IsSessionOpen())
                {
                    CalvoRiaOrderflowClient.LogInfo?.Invoke("[Shared] NY session closed (16:00) – disconnecting.");
                    lock (_lock)
                    {
                        SetStatus(mc, $"Session closed – reconnecting at 09:30 NY");
                        // Cancelling the connection token also ends this loop and any pending
                        // joins that use it.
                        mc.Cts?.Cancel();
                        mc.Client?.Dispose();
                        mc.Client = null;
                        mc.JoinedGroups.Clear();
                        mc.IsStarting = false;

                        if (mc.Subscribers.Count > 0)
                            ScheduleConnectionAtOpen(mc, apiKey);
                    }
                    break;
                }
            }
        }

        private static void EnsureGroupJoined(ManagedClient mc, string ticker)
        {
            // Joins are skipped while no client exists or one is still starting. Those tickers are
            // joined later by the start task's loop.
            if (mc.Client == null || mc.IsStarting || mc.JoinedGroups.Contains(ticker)) return;

            Task.Run(async () =>
            {
                try
                {
                    await mc.Client.JoinOrderflowGroupsAsync(ticker, mc.Cts.Token).ConfigureAwait(false);
                    // A ticker is recorded only after a successful join, so a failed join is
                    // attempted again on the next call.
                    lock (_lock) { mc.JoinedGroups.Add(ticker); }
                    CalvoRiaOrderflowClient.LogInfo?.Invoke($"[Shared] Joined group: {ticker}");
                    SetStatus(mc, "Live");
                }
                catch (Exception ex)
                {
                    // Exceptions whose message contains this text are not logged; all other join
                    // failures are.
                    if (!ex.Message.Contains("no está conectado"))
                        CalvoRiaOrderflowClient.LogError?.Invoke($"[Shared] Failed to join {ticker}: {ex.Message}");
                }
            });
        }

        private static void HandleDisconnect(ManagedClient mc, string apiKey)
        {
            // Returns while a start is in flight. The start task's own catch calls this method
            // again after clearing IsStarting.
            if (mc.IsStarting) return;

            Task.Run(async () =>
            {
                // Outside the session the client is dropped and a waiter is parked, instead of
                // retrying every 30 s.
                if (!IsSessionOpen())
                {
                    lock (_lock)
                    {
                        SetStatus(mc, $"Session closed – reconnecting at 09:30 NY");
                        mc.Client?.Dispose();
                        mc.Client = null;
                        mc.JoinedGroups.Clear();
                        mc.IsStarting = false;

                        if (mc.Subscribers.Count > 0)
                            ScheduleConnectionAtOpen(mc, apiKey);
                    }
                    return;
                }

                SetStatus(mc, "Reconnecting in 30 s…");
                // Waits MinNegotiateInterval before the forced restart.
                await Task.Delay(MinNegotiateInterval).ConfigureAwait(false);

                lock (_lock)
                {
                    // If every subscriber left during the delay, no reconnect is made.
                    if (mc.Subscribers.Count == 0) return;
                    // Ends the old connection's session-close watcher.
                    mc.Cts?.Cancel();
                    mc.Client?.Dispose();
                    mc.Client = null;
                    mc.JoinedGroups.Clear();
                    // A forced start skips the rate limit. The joins below return at once because
                    // IsStarting is now set, and the start task performs them.
                    EnsureStarted(mc, apiKey, force: true);
                    foreach (var sub in mc.Subscribers)
                        EnsureGroupJoined(mc, sub.Ticker.ToString());
                }
            });
        }

        /// <summary>
        /// Callers invoke this both inside and outside _lock; it takes _lock itself. UpdateStatus
        /// runs on the calling thread for every subscriber.
        /// </summary>
        private static void SetStatus(ManagedClient mc, string status)
        {
            // C# lock is reentrant for the owning thread, so callers that already hold _lock do
            // not deadlock here.
            lock (_lock)
            {
                foreach (var sub in mc.Subscribers)
                    sub.UpdateStatus(status);
            }
        }
    }
}
