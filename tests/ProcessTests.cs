/*
 * Runs the built example and probe as child processes from the repository root, collecting their
 * output lines in queues through the asynchronous read events. The example test starts it under
 * faketime just before the New York open. It expects a waiting log and no negotiate, then a join
 * and a plotted line once a bar is fed, and an exit with its connection closed when standard input
 * ends. The probe test, pointed at its own build folder, expects RenderPen's two constructors and
 * LineDashStyle; pointed at an empty folder, it expects an exception name.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CalvoRia.Tests
{
    /// <summary>The example and the probe, run as the README runs them.</summary>
    public class ProcessTests
    {
        /// <summary>
        /// All three streams are redirected. Each handler enqueues every line whose Data is not
        /// null, since a null Data marks the end of that stream.
        /// </summary>
        private static Process Run(string fileName, string arguments, ConcurrentQueue<string> stdout, ConcurrentQueue<string> stderr)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Host.RepoRoot()
            };
            var process = new Process { StartInfo = info };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.Enqueue(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.Enqueue(e.Data); };
            process.Start();
            // These calls start the read events; without them the handlers never fire, and a full
            // pipe could block the child.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        [Fact]
        public async Task SessionHours_WaitsForTheOpenThenPlots()
        {
            using var service = new Service();
            var stdout = new ConcurrentQueue<string>();
            var stderr = new ConcurrentQueue<string>();
            // Monday 09:29:55 in New York, on the child's own fake clock.
            using var example = Run("faketime", "-f \"@2026-12-14 14:29:55\" dotnet example/bin/Debug/net10.0/Example.dll " +
                $"ApiKey={service.Key} Ticker=ES_SPX Metric=Dex Dte=DTE_0", stdout, stderr);
            try
            {
                // The example's log goes to standard error. Thirty seconds allows for the process
                // to start.
                Assert.True(await Host.WaitUntil(() => stderr.Any(l => l.Contains("Waiting NY open")), 30));
                // While the example is waiting for the open, no negotiate should have reached the
                // server.
                Assert.Empty(service.Server.Negotiations);
                // The example parses the line as a number and adds it as bar 0.
                example.StandardInput.WriteLine("5000");

                Assert.True(await Host.WaitUntil(() => service.Joins("ES_SPX") == 1, 30));
                service.Server.Publish("ES_SPX 0 2 0 0 0 0");
                // This line is printed by the example's ChartRedrawn handler. A Dex of 2 gives Pos
                // 2 and bounds of 2 and -2.
                Assert.True(await Host.WaitUntil(() => stdout.Contains(
                    "bar 0: Impulsions (+)=2 Impulsions (-)=0 ZeroLine=0 UpperBound=2 LowerBound=-2")));

                // Closing standard input ends the example's read loop, which disposes the
                // indicator; the later waits check that the process exits and its connection
                // closes.
                example.StandardInput.Close();
                Assert.True(await Host.WaitUntil(() => example.HasExited, 20));
                Assert.True(await Host.WaitUntil(() => service.Server.OpenConnections == 0));
            }
            finally
            {
                // Kill(true) ends the whole process tree, so the dotnet child started by faketime
                // does not outlive a failed test.
                if (!example.HasExited) example.Kill(true);
            }
        }

        [Fact]
        public async Task Probe_ListsRenderPenOrPrintsTheException()
        {
            string probe = "tools/AtasProbe/bin/Debug/net10.0";
            async Task<string> Probe(string folder)
            {
                var stdout = new ConcurrentQueue<string>();
                // Standard error goes to a queue of its own; only standard output is compared.
                using var process = Run("dotnet", $"{probe}/AtasProbe.dll \"{folder}\"", stdout, new ConcurrentQueue<string>());
                Assert.True(await Host.WaitUntil(() => process.HasExited, 30));
                // Waits for the end of its output as well.
                process.WaitForExit();
                // Lines are joined with \n so that the whole output compares as one string.
                return string.Join("\n", stdout);
            }

            Assert.Equal(string.Join("\n",
                "Void .ctor(System.Drawing.Color)",
                "Void .ctor(System.Drawing.Color, Single)",
                "ATAS Enum found: ATAS.Indicators.Drawing.LineDashStyle"), await Probe(probe));

            // A fresh temporary folder holds no assemblies, so the probe is expected to print an
            // exception beginning with FileNotFoundException.
            string empty = Directory.CreateTempSubdirectory().FullName;
            Assert.StartsWith("System.IO.FileNotFoundException", await Probe(empty));
        }
    }
}
