/*
 * Runs indicators on the in-process host against a local Service and checks how published lines
 * become plotted values. Values are summed per bar from the one field chosen by Metric and Dte,
 * split into positive and negative series, and mirrored as bounds with a 0.001 floor. Other tests
 * count the server's negotiates, joins and open connections. They expect indicators on one key to
 * share a negotiate, empty or placeholder keys never to negotiate, and a 401 not to be retried
 * within the reconnect delay. They also expect settings changes and Dispose to move or close the
 * connection, and a drop to lead to one lasting reconnection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CalvoRia.Indicators;
using Xunit;
using static CalvoRia.Indicators.CalvoRia_Orderflow_Live;

namespace CalvoRia.Tests
{
    public class IndicatorTests
    {
        /// <summary>
        /// The series names as the indicator exposes them; Value looks each series up by these
        /// exact strings.
        /// </summary>
        private const string Pos = "Impulsions (+)", Neg = "Impulsions (-)", Upper = "UpperBound", Lower = "LowerBound";

        [Fact]
        public async Task LivePlotting_SumsTheTickersValuesPerBar()
        {
            using var service = new Service();
            using var indicator = Host.Start(service.Key);
            Assert.True(await Host.WaitUntil(() => service.Joins("ES_SPX") == 1));

            service.Server.Publish("ES_SPX 9 2 9 9 9 9");
            service.Server.Publish("ES_SPX 9 3 9 9 9 9");
            // Dex is the second number on each line, so bar 0 sums 2 + 3 = 5. Neg stays 0, and the
            // bounds mirror the sum as 5 and -5.
            Assert.True(await Host.WaitUntil(() => indicator.Value(Pos) == 5));
            Assert.Equal(new[] { 0m, 5m, -5m }, new[] { indicator.Value(Neg), indicator.Value(Upper), indicator.Value(Lower) });

            // Another ticker is not counted; the same ticker in another case is.
            service.Server.Publish("NQ_NDX 9 100 9 9 9 9");
            // The server matches groups ignoring case, so this line is delivered and the sum
            // becomes 5 + 1 = 6. The NQ_NDX line goes to no connection, because only the ES_SPX
            // group was joined.
            service.Server.Publish("es_spx 9 1 9 9 9 9");
            // Waits for any change rather than for 6, so a wrongly counted 100 fails the next
            // assertion instead of only timing out.
            Assert.True(await Host.WaitUntil(() => indicator.Value(Pos) != 5));
            Assert.Equal(6m, indicator.Value(Pos));

            // A new bar starts from zero; a negative sum goes to the (-) series.
            indicator.AddBar(5001);
            // Bar 1 starts from 0, so the sum is -0.5. That gives Pos 0, Neg -0.5, and bounds of
            // 0.5 and -0.5 taken from the sum's size.
            service.Server.Publish("ES_SPX 9 -0.5 9 9 9 9");
            Assert.True(await Host.WaitUntil(() => indicator.Value(Neg, 1) != 0));
            Assert.Equal(new[] { 0m, -0.5m, 0.5m, -0.5m },
                new[] { indicator.Value(Pos, 1), indicator.Value(Neg, 1), indicator.Value(Upper, 1), indicator.Value(Lower, 1) });

            // A sum smaller than 0.001 keeps bounds of plus and minus 0.001.
            indicator.AddBar(5002);
            service.Server.Publish("ES_SPX 9 0.0004 9 9 9 9");
            // Bar 2 is named explicitly, because Value defaults to bar 0.
            Assert.True(await Host.WaitUntil(() => indicator.Value(Pos, 2) != 0));
            Assert.Equal(new[] { 0.0004m, 0.001m, -0.001m }, new[] { indicator.Value(Pos, 2), indicator.Value(Upper, 2), indicator.Value(Lower, 2) });
        }

        [Fact]
        public async Task MetricAndDte_EachPickItsOwnField()
        {
            using var service = new Service();
            // Each expected number is the position of its field in the line published below. Gex,
            // Dex and Convexity are 1, 2 and 3 for DTE_0 and 4, 5 and 6 for DTE_1, so picking a
            // wrong field shows up as a different number.
            var cases = new (CalvoriaValueType Metric, CalvoriaDteType Dte, decimal Expected)[]
            {
                (CalvoriaValueType.Gex, CalvoriaDteType.DTE_0, 1), (CalvoriaValueType.Dex, CalvoriaDteType.DTE_0, 2),
                (CalvoriaValueType.Convexity, CalvoriaDteType.DTE_0, 3), (CalvoriaValueType.Gex, CalvoriaDteType.DTE_1, 4),
                (CalvoriaValueType.Dex, CalvoriaDteType.DTE_1, 5), (CalvoriaValueType.Convexity, CalvoriaDteType.DTE_1, 6),
            };
            var indicators = new CalvoRia_Orderflow_Live[cases.Length];
            for (int i = 0; i < cases.Length; i++)
                indicators[i] = Host.Start(service.Key, CalvoriaTicker.ES_SPX, cases[i].Metric, cases[i].Dte);
            try
            {
                // The test expects all six indicators on one key to share a single WebSocket
                // before anything is published.
                Assert.True(await Host.WaitUntil(() => service.Joins("ES_SPX") >= 1 && service.Server.OpenConnections == 1));
                service.Server.Publish("ES_SPX 1 2 3 4 5 6");
                Assert.True(await Host.WaitUntil(() => System.Array.TrueForAll(indicators, x => x.Value(Pos) != 0)));
                for (int i = 0; i < cases.Length; i++)
                    Assert.Equal(cases[i].Expected, indicators[i].Value(Pos));
            }
            finally
            {
                // The array is not covered by a using declaration, so finally disposes each
                // indicator even when an assertion fails.
                foreach (var x in indicators) x.Dispose();
            }
        }

        [Fact]
        public async Task SharedConnection_OneNegotiateForTwoTickers()
        {
            using var service = new Service();
            using var es = Host.Start(service.Key, CalvoriaTicker.ES_SPX);
            using var nq = Host.Start(service.Key, CalvoriaTicker.NQ_NDX);
            Assert.True(await Host.WaitUntil(() => service.Joins("ES_SPX") >= 1 && service.Joins("NQ_NDX") >= 1));
            // A single 200 means the second indicator joined its group without a negotiate of its
            // own.
            Assert.Equal(new[] { 200 }, service.Server.Negotiations);

            service.Server.Publish("ES_SPX 0 1 0 0 0 0");
            service.Server.Publish("NQ_NDX 0 2 0 0 0 0");
            Assert.True(await Host.WaitUntil(() => es.Value(Pos) != 0 && nq.Value(Pos) != 0));
            Assert.Equal(1m, es.Value(Pos));
            Assert.Equal(2m, nq.Value(Pos));
        }

        [Fact]
        public async Task SharedConnection_StartsWhileIndicatorsKeepRegistering()
        {
            var log = Console.Error;
            Console.SetError(TextWriter.Null); // thousands of registrations
            try
            {
                // The start sets every subscriber's status while more indicators register.
                for (int round = 0; round < 10; round++)
                {
                    using var service = new Service();
                    var indicators = new List<CalvoRia_Orderflow_Live>();
                    // Keeps starting indicators until the server records the join, so
                    // registrations overlap the shared connection's start. The cap of 2000 bounds
                    // the loop if the join never comes.
                    while (service.Joins("ES_SPX") == 0 && indicators.Count < 2000)
                        indicators.Add(Host.Start(service.Key));
                    bool joined = await Host.WaitUntil(() => service.Joins("ES_SPX") > 0, 5);
                    service.Server.Publish("ES_SPX 0 1 0 0 0 0");
                    // Every indicator, including those that registered while the connection was
                    // starting, must plot the published 1.
                    bool plotted = await Host.WaitUntil(() => indicators.TrueForAll(x => x.Value(Pos) == 1), 5);
                    // Disposed before the assertion, so a failing round still releases its
                    // indicators before the next round's service starts.
                    foreach (var x in indicators) x.Dispose();
                    Assert.True(joined && plotted, $"round {round}");
                }
            }
            finally
            {
                Console.SetError(log);
            }
        }

        [Fact]
        public async Task MissingKey_MakesNoNegotiate()
        {
            using var service = new Service();
            using var empty = Host.Start("");
            using var placeholder = Host.Start("Insert Key Here");
            // A valid indicator after them shows when their negotiates would have come.
            using var valid = Host.Start(service.Key);
            Assert.True(await Host.WaitUntil(() => service.Joins("ES_SPX") == 1));
            // Only the valid key's 200 is recorded; a negotiate from either of the first two
            // indicators would add an entry.
            Assert.Equal(new[] { 200 }, service.Server.Negotiations);
        }

        [Fact]
        public async Task WrongKey_StopsAfterOne401()
        {
            using var service = new Service();
            using var indicator = Host.Start("not-a-key");
            Assert.True(await Host.WaitUntil(() => service.Server.Negotiations.Count == 1));
            // The key is not among the server's two keys, so the negotiate answers 401.
            Assert.Equal(401, service.Server.Negotiations[0]);
            // A retry would come after the 30 s reconnect delay.
            Assert.False(await Host.WaitUntil(() => service.Server.Negotiations.Count > 1, 33));
        }

        [Fact]
        public async Task SettingsChange_FollowsTickerAndKey()
        {
            using var service = new Service();
            using var indicator = Host.Start(service.Key);
            Assert.True(await Host.WaitUntil(() => service.Joins("ES_SPX") == 1));

            indicator.Ticker = CalvoriaTicker.NQ_NDX;
            // Recalculate is how the host reports a settings change, so it follows each property
            // set here.
            indicator.Recalculate();
            Assert.True(await Host.WaitUntil(() => service.Joins("NQ_NDX") == 1));
            service.Server.Publish("NQ_NDX 0 2 0 0 0 0");
            Assert.True(await Host.WaitUntil(() => indicator.Value(Pos) == 2));

            // The old key's connection is closed, so each value is counted once.
            indicator.ApiKey = service.OtherKey;
            indicator.Recalculate();
            // Two NQ_NDX joins, one per key, together with a single open connection show that the
            // first key's connection has closed.
            Assert.True(await Host.WaitUntil(() => service.Joins("NQ_NDX") == 2 && service.Server.OpenConnections == 1));
            // Publish returns how many connections are in the group; 1 means only the new key's
            // connection receives the line.
            Assert.Equal(1, service.Server.Publish("NQ_NDX 0 2 0 0 0 0"));
            Assert.True(await Host.WaitUntil(() => indicator.Value(Pos) == 2));
        }

        [Fact]
        public async Task Dispose_ClosesTheLastConnection()
        {
            using var service = new Service();
            var indicator = Host.Start(service.Key);
            Assert.True(await Host.WaitUntil(() => service.Joins("ES_SPX") == 1));
            indicator.Dispose();
            // Zero open connections shows that disposing the only indicator closed the connection
            // it used.
            Assert.True(await Host.WaitUntil(() => service.Server.OpenConnections == 0));
        }

        [Fact]
        public async Task Reconnection_OnceAfterADrop_ThenStays()
        {
            using var service = new Service();
            using var indicator = Host.Start(service.Key);
            Assert.True(await Host.WaitUntil(() => service.Joins("ES_SPX") == 1));

            service.Server.Drop();
            // 45 s leaves room for the 30 s reconnect delay before the second join.
            Assert.True(await Host.WaitUntil(() => service.Joins("ES_SPX") == 2, 45));
            // No third negotiate within a further 36 s, which is more than one reconnect delay,
            // means the new connection stays up.
            Assert.False(await Host.WaitUntil(() => service.Server.Negotiations.Count > 2, 36));
            Assert.Equal(1, service.Server.OpenConnections);

            service.Server.Publish("ES_SPX 0 3 0 0 0 0");
            Assert.True(await Host.WaitUntil(() => indicator.Value(Pos) == 3));
        }
    }
}
