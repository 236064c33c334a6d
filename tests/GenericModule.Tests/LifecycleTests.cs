/*
 * Each test runs GenericApp through TestInstance. Many tests replace the default bash server with
 * a script that only sleeps, exits with an error or starts a child process. The tests then check
 * states, console entries and files in the test's temporary directory.
 */
using ModuleShared;
using System.IO;
using System.Linq;
using Xunit;

namespace GenericModule.Tests
{
    public class LifecycleTests
    {
        [Fact]
        public void FirstStartUpdatesThenStartsWithArgumentsAndConfig()
        {
            var install = new object[]
            {
                new { UpdateSource = "CreateFile", UpdateSourceArgs = "server.sh", UpdateSourceData = TestInstance.Server },
                new { UpdateSource = "SetExecutableFlag", UpdateSourceArgs = "server.sh" }
            };

            // server: null means no server.sh is written. With HasSuccessfullyUpdatedAtLeastOnce
            // false, the start is expected to run the update sources first: CreateFile writes the
            // default server script and SetExecutableFlag makes it runnable.
            using (var t = new TestInstance(new { App = new { HasSuccessfullyUpdatedAtLeastOnce = false, UpdateSources = install } }, server: null))
            {
                t.StartAndWait();

                // "--root {{$RootDir}}" with RootDir "./" gives "--root ./". The Port field,
                // placed on the command line through "-{0}={1}" with its default, adds
                // "-port=27015".
                Assert.Contains("ARGS --root ./ -port=27015", t.Entries());
                // The Name field is written to server.cfg as kvp under its parameter name
                // hostname.
                Assert.Equal("hostname=Test Server", File.ReadAllText("server.cfg").Trim());
                Assert.Contains("\"HasSuccessfullyUpdatedAtLeastOnce\": true", File.ReadAllText("GenericModule.json"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReadyModeNoneIsStartedAtOnce(bool readableConsole)
        {
            // This script never prints READY. Started right after Start returns therefore shows
            // that ready mode None does not wait for console output, whether or not the console is
            // readable.
            using (var t = new TestInstance(new { App = new { ApplicationReadyMode = "None", HasReadableConsole = readableConsole } }, server: "#!/bin/bash\nsleep 30\n"))
            {
                Assert.True(t.App.Start().Status);
                Assert.Equal(ApplicationState.Started, t.App.State);
            }
        }

        [Theory]
        [InlineData(false, "Server Name")]
        [InlineData(true, "specific IP address")]
        public void StartIsRefused(bool forceIPBinding, string reason)
        {
            // In the false case, the Required Name field has no DefaultValue, so the refusal names
            // "Server Name". In the true case, the standard specs are used and the reason should
            // mention a specific IP address.
            var specs = forceIPBinding ? TestInstance.Specs : "[{'FieldName':'Name','DisplayName':'Server Name','Required':true}]";
            using (var t = new TestInstance(new { App = new { ForceIPBinding = forceIPBinding } }, specs))
            {
                var result = t.App.Start();

                Assert.False(result.Status);
                Assert.Contains(reason, result.Reason);
                // No console entries means the server was never launched.
                Assert.Empty(t.Entries());
            }
        }

        [Theory]
        [InlineData("String", "stop", 0)]
        [InlineData("SIGTERM", null, 0)]
        [InlineData("String", "ignored", 1)]
        public void StopEndsTheServer(string exitMethod, string exitString, int exitTimeout)
        {
            using (var t = new TestInstance(new { App = new { ExitMethod = exitMethod, ExitString = exitString, ExitTimeout = exitTimeout } }))
            {
                t.StartAndWait();
                t.App.Stop();

                t.WaitFor(ApplicationState.Stopped);
            }
        }

        [Fact]
        public void RestartStartsAgainAndKillStops()
        {
            using (var t = new TestInstance())
            {
                t.StartAndWait();
                t.App.Restart();
                t.WaitFor(ApplicationState.Stopped);
                t.WaitFor(ApplicationState.Started);

                t.App.Kill();
                t.WaitFor(ApplicationState.Stopped);
                // Two ARGS lines, one for the first start and one for the restart.
                Assert.Equal(2, t.Entries().Count(e => e.StartsWith("ARGS")));
            }
        }

        [Fact]
        public void UnexpectedExitRestartsUntilAutoRetryCountThenFails()
        {
            // This script prints a bare "ARGS", then exits with code 3 after half a second. With
            // AutoRetryCount 2 the test expects exactly two launches before Failed.
            using (var t = new TestInstance(new { Limits = new { AutoRetryCount = 2 } }, server: "#!/bin/bash\necho ARGS\nsleep 0.5\nexit 3\n"))
            {
                Assert.True(t.App.Start().Status);

                t.WaitFor(ApplicationState.Failed);
                TestInstance.Eventually(() => t.Entries().Count(e => e == "ARGS") == 2);
            }
        }

        [Fact]
        public void ChildProcessMonitorPicksTheMatchingChild()
        {
            // The script starts "sleep 54321" in the background, prints its PID from $!, signals
            // READY and then waits, so the child outlives the startup.
            var server = "#!/bin/bash\nsleep 54321 &\necho \"CHILD $!\"\necho READY\nwait\n";
            using (var t = new TestInstance(new { App = new { MonitorChildProcessName = "sleep 54321", MonitorDirectChildOnly = true } }, server: server))
            {
                t.StartAndWait();

                // Substring(6) strips the "CHILD " prefix, leaving the PID that the monitored
                // process must match.
                var child = t.Entries().Single(e => e.StartsWith("CHILD ")).Substring(6);
                Assert.Equal(int.Parse(child), t.App.ApplicationProcess.MonitoredProcess.Id);
            }
        }
    }
}
