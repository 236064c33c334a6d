/*
 * Each test builds a TestInstance and starts it with StartAndWait. Most tests send lines with
 * App.WriteLine, which the default bash server echoes back as console output. That output is
 * matched by the console regexes from TestInstance's base settings. The tests then poll with
 * Eventually or WaitForEntry, because output and events arrive on other threads. The Telnet test
 * starts its own TCP peer, which records each line and answers it. The sleep tests take a UDP port
 * from FreeUdpPort.
 */
using GenericModuleConfig;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace GenericModule.Tests
{
    public class ConsoleTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS choose a free UDP port. The socket is disposed before the
        /// number is returned, so the module under test can bind that same port.
        /// </summary>
        private static int FreeUdpPort()
        {
            using (var probe = new UdpClient(0))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// "secret=abc" should be rewritten by FilterMatchRegex to "secret=***", and "NOISE line"
        /// should be dropped by ThrowawayMessageRegex. Waiting for "plain", which is written last,
        /// lets the earlier lines be processed before the assertions run.
        /// </summary>
        [Fact]
        public void CommandsOverStdioComeBackFilteredWithoutThrowawayLines()
        {
            var console = new { FilterMatchRegex = @"secret=\w+", FilterMatchReplacement = "secret=***", ThrowawayMessageRegex = "^NOISE" };
            using (var t = new TestInstance(new { Console = console }))
            {
                t.StartAndWait();
                t.App.WriteLine("secret=abc");
                t.App.WriteLine("NOISE line");
                t.App.WriteLine("plain");

                t.WaitForEntry("plain");
                Assert.Contains("secret=***", t.Entries());
                Assert.DoesNotContain(t.Entries(), e => e.Contains("abc") || e.Contains("NOISE"));
            }
        }

        [Fact]
        public void UsersJoinChatAndLeave()
        {
            // The handlers are attached before StartAndWait so that no event is missed.
            using (var t = new TestInstance())
            {
                var events = new List<string>();
                t.App.UserJoins += (s, e) => events.Add("join " + e.User.Name);
                t.App.FirstUserJoins += (s, e) => events.Add("first " + e.User.Name);
                t.App.UserLeaves += (s, e) => events.Add("leave " + e.User.Name);
                t.App.LastUserLeaves += (s, e) => events.Add("last " + e.User.Name);
                t.App.PlayerChats += (s, e) => events.Add($"chat {e.User.Name} {e.Message}");
                t.StartAndWait();

                foreach (var line in new[] { "JOIN Alice", "JOIN Bob", "CHAT Alice hi there" })
                {
                    t.App.WriteLine(line);
                }
                // The first batch gives 4 events: join Alice, first Alice, join Bob and the chat.
                TestInstance.Eventually(() => events.Count == 4);
                Assert.Equal(new[] { "Alice", "Bob" }, t.App.Users.Select(u => u.Name));

                t.App.WriteLine("LEAVE Bob");
                t.App.WriteLine("LEAVE Alice");
                // LEAVE Bob and LEAVE Alice add leave Bob, leave Alice and last Alice, which
                // brings the count to 7.
                TestInstance.Eventually(() => events.Count == 7);

                // The expected order puts "first" right after the first join and "last" right
                // after the final leave.
                Assert.Equal(new[] { "join Alice", "first Alice", "join Bob", "chat Alice hi there", "leave Bob", "leave Alice", "last Alice" }, events);
                // The username group becomes the entry's Source and the message group becomes its
                // Contents.
                Assert.Contains(t.App.ConsoleEntries, e => e.Type == "Chat" && e.Source == "Alice" && e.Contents == "hi there");
                Assert.Empty(t.App.Users);
            }
        }

        [Fact]
        public void MetricsComeFromMetricsRegex()
        {
            // The named groups cpu and mem become the metric keys. For example, "CPU 42 MEM 512"
            // gives cpu 42 and mem 512.
            using (var t = new TestInstance(new { Console = new { MetricsRegex = @"^CPU (?<cpu>\d+) MEM (?<mem>\d+)$" } }))
            {
                t.StartAndWait();
                t.App.WriteLine("CPU 42 MEM 512");

                TestInstance.Eventually(() => t.App.Metrics.ContainsKey("mem"));
                Assert.Equal(42, t.App.Metrics["cpu"].RawValue);
                Assert.Equal(512, t.App.Metrics["mem"].RawValue);
            }
        }

        [Fact]
        public void TelnetRconLogsInSendsCommandsAndShowsReplies()
        {
            // Port 0 gives a free loopback port, which is then passed to the app as the RCON port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var received = new List<string>();
            // The peer accepts one connection and records every line. It answers each line with
            // "reply to " plus that line.
            var peer = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        received.Add(line);
                        writer.WriteLine("reply to " + line);
                    }
                }
            });

            // The password "secret" gets the "pre-" prefix and is put into TelnetLoginFormat. The
            // expected first line is therefore "login pre-secret".
            var app = new
            {
                AdminMethod = "TelnetRCON",
                ApplicationReadyMode = "RCONConnected",
                Ports = new[] { new { Ref = "RCON", Port = port } },
                AdminPortRef = "RCON",
                RemoteAdminPassword = "secret",
                TelnetLoginFormat = "login {0}",
                AdminLoginTransform = "Prefix",
                LoginTransformPrefix = "pre-"
            };
            using (var t = new TestInstance(new { App = app }))
            {
                t.StartAndWait();
                t.App.WriteLine("status");

                // The peer adds each line to received before writing its reply. Seeing the reply
                // as a console entry therefore means "status" is already in the list.
                t.WaitForEntry("reply to status");
                Assert.Equal(new[] { "login pre-secret", "status" }, received);
            }
            listener.Stop();
        }

        [Fact]
        public void SleepsAfterEmptyTicksAndWakesOnUdpPacket()
        {
            // The free port serves as the "Game" port that the sleep listener watches for a
            // wake-up packet.
            var port = FreeUdpPort();
            var app = new
            {
                SupportsUniversalSleep = true,
                Ports = new[] { new { Ref = "Game", Port = port } },
                UniversalSleepApplicationUDPPortRef = "Game",
                WakeupMode = "OnUDPPacket",
                RCONHeartbeatMinutes = 1,
                RCONHeartbeatCommand = "heartbeat"
            };
            using (var t = new TestInstance(new { App = app, Limits = new { SleepMode = true, SleepDelayMinutes = 2 } }))
            {
                t.StartAndWait();
                t.App.WriteLine("JOIN Alice");
                TestInstance.Eventually(() => t.App.Users.Any());
                // Tick is called directly, with no timer. With a user present, two ticks are
                // expected to send the heartbeat command, which the server echoes back, and the
                // app should stay Started.
                t.App.Tick(null, EventArgs.Empty);
                t.App.Tick(null, EventArgs.Empty);
                t.WaitForEntry("heartbeat");
                Assert.Equal(ApplicationState.Started, t.App.State);

                t.App.WriteLine("LEAVE Alice");
                TestInstance.Eventually(() => !t.App.Users.Any());
                // With no users, two ticks are expected to put the app to sleep with its process
                // gone. A Stop while Sleeping must leave it Sleeping.
                t.App.Tick(null, EventArgs.Empty);
                t.App.Tick(null, EventArgs.Empty);
                t.WaitFor(ApplicationState.Sleeping);
                TestInstance.Eventually(() => t.App.ApplicationProcess == null);
                t.App.Stop();
                Assert.Equal(ApplicationState.Sleeping, t.App.State);

                using (var client = new UdpClient())
                {
                    // Wait(500) returns false on timeout, so Eventually sends the packet again, up
                    // to 200 times, until the app reports Started.
                    TestInstance.Eventually(() =>
                    {
                        client.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, port));
                        return t.App.WaitForStateAsync(ApplicationState.Started).Wait(500);
                    });
                }
                // The server prints an ARGS line at each launch, so 2 means one launch at start
                // and one on wake-up.
                Assert.Equal(2, t.Entries().Count(e => e.StartsWith("ARGS")));
            }
        }

        [Fact]
        public void SleepIsRefusedWhileItsListenersRun()
        {
            var port = FreeUdpPort();
            // UniversalSleep is built directly here, with the free port and UDP wake-up mode.
            var sleep = new UniversalSleep(IPAddress.Loopback, 0, port, SleepWakeupModes.OnUDPPacket, null);
            Assert.True(sleep.Sleep().Status);
            // A second Sleep while the first one's listeners run is refused with this exact
            // reason.
            Assert.Equal("Sleep is already running.", sleep.Sleep().Reason);

            sleep.Stop();
            // After Stop the listeners are released, so Sleep succeeds again. The last Stop frees
            // the port.
            Assert.True(sleep.Sleep().Status);
            sleep.Stop();
        }
    }
}
