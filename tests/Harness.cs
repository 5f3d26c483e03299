/*
 * Shared fixtures for the tests. Service runs CalvoRiaServer on a free loopback port with two
 * fresh keys and points CALVORIA_NEGOTIATE_URL at it. Host starts indicators the way the host
 * application does, reads their series by name, polls conditions and finds the repository root for
 * the process tests. Each Service overwrites the process-wide environment variable, so running
 * tests one at a time also keeps them from reaching each other's servers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CalvoRia.Indicators;
using CalvoRia.Server;
using Xunit;

// SharedConnectionManager is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvoRia.Tests
{
    /// <summary>The stand-in service on a free port, with CALVORIA_NEGOTIATE_URL pointing at it.</summary>
    internal sealed class Service : IDisposable
    {
        public readonly string Key = "key-" + Guid.NewGuid().ToString("N");
        public readonly string OtherKey = "key-" + Guid.NewGuid().ToString("N");
        public readonly CalvoRiaServer Server;
        public readonly int Port;

        public Service()
        {
            // Binding to port 0 lets the OS choose a free port, which is read back and released so
            // the server can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new CalvoRiaServer(Port, new[] { Key, OtherKey });
            Server.Start();
            Environment.SetEnvironmentVariable("CALVORIA_NEGOTIATE_URL", NegotiateUrl);
        }

        public string NegotiateUrl => $"http://127.0.0.1:{Port}/negotiate";

        /// <summary>
        /// Must match the group name CalvoRiaServer.Publish builds: prefix p1a2b3c and ticker
        /// ES_SPX give p1a2b3c_ES_SPX_orderflow_orderflow.
        /// </summary>
        public string Group(string ticker) => $"{Server.Prefix}_{ticker}_orderflow_orderflow";

        /// <summary>
        /// The comparison is exact and case-sensitive. A join under another spelling of the ticker
        /// is not counted here, although the server still delivers to it, because it matches groups
        /// ignoring case.
        /// </summary>
        public int Joins(string ticker) => Server.JoinedGroups.Count(g => g == Group(ticker));

        public void Dispose() => Server.Dispose();
    }

    internal static class Host
    {
        /// <summary>Starts the indicator as ATAS does and opens bar 0.</summary>
        public static CalvoRia_Orderflow_Live Start(string key,
            CalvoRia_Orderflow_Live.CalvoriaTicker ticker = CalvoRia_Orderflow_Live.CalvoriaTicker.ES_SPX,
            CalvoRia_Orderflow_Live.CalvoriaValueType metric = CalvoRia_Orderflow_Live.CalvoriaValueType.Dex,
            CalvoRia_Orderflow_Live.CalvoriaDteType dte = CalvoRia_Orderflow_Live.CalvoriaDteType.DTE_0)
        {
            var indicator = new CalvoRia_Orderflow_Live { ApiKey = key, Ticker = ticker, Metric = metric, Dte = dte };
            indicator.Start();
            // Start runs with no bars, so this opens bar 0, which is the bar that Value reads by
            // default.
            indicator.AddBar(5000);
            return indicator;
        }

        /// <summary>
        /// Single throws if no series has that name, or if more than one does.
        /// </summary>
        public static decimal Value(this CalvoRia_Orderflow_Live indicator, string series, int bar = 0)
            => indicator.DataSeries.Single(s => s.Name == series)[bar];

        /// <summary>
        /// The condition is checked before each 50 ms delay, so a condition that is already true
        /// returns at once. The method gives false once more than the given seconds have passed.
        /// </summary>
        public static async Task<bool> WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                await Task.Delay(50);
            }
            return true;
        }

        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "CalvoRia.sln"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }
}
