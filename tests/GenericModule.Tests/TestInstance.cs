/*
 * Each test gets its own module in a fresh temporary directory, which becomes the current
 * directory. The directory holds a settings file made by merging BaseSettings with the test's
 * overrides, the specs and metaconfig manifests, and an executable bash server. Tests then start
 * the app and poll with WaitFor, WaitForEntry or Eventually. Dispose kills the app, waits for it
 * to stop, restores the directory and deletes it. The current directory is shared by the whole
 * process, which is why the assembly attribute turns off parallel tests.
 */
using ModuleShared;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenericModule.Tests
{
    internal sealed class TestInstance : IDisposable
    {
        /// <summary>
        /// The script prints "ARGS" with its arguments, then READY to match AppReadyRegex. It
        /// echoes each stdin line until a line equal to "stop", the ExitString, ends it with code
        /// 0.
        /// </summary>
        public const string Server = "#!/bin/bash\necho \"ARGS $*\"\necho READY\nwhile read -r line; do [ \"$line\" = stop ] && exit 0; echo \"$line\"; done\n";
        /// <summary>
        /// Port goes on the command line as "-port=27015". Name is required, has a default and is
        /// written to server.cfg as hostname.
        /// </summary>
        public const string Specs = "[{'FieldName':'Port','DisplayName':'Port','DefaultValue':'27015','IncludeInCommandLine':true,'ParamFieldName':'port'}," +
                                    "{'FieldName':'Name','DisplayName':'Server Name','DefaultValue':'Test Server','Required':true,'ParamFieldName':'hostname','ConfigFile':'server.cfg'}]";
        public const string MetaConfigs = "[{'ConfigFile':'server.cfg','ConfigType':'kvp'}]";

        /// <summary>
        /// The console regexes here feed the join, leave and chat tests. Per-test settings are
        /// merged over these values.
        /// </summary>
        private static readonly object BaseSettings = new
        {
            App = new
            {
                DisplayName = "Test",
                RootDir = "./",
                BaseDirectory = "./",
                ExecutableLinux = "server.sh",
                CommandLineArgs = "--root {{$RootDir}}",
                CommandLineParameterFormat = "-{0}={1}",
                ExitMethod = "String",
                ExitString = "stop",
                HasSuccessfullyUpdatedAtLeastOnce = true
            },
            Console = new
            {
                AppReadyRegex = "^READY$",
                UserJoinRegex = @"^JOIN (?<username>\w+)$",
                UserLeaveRegex = @"^LEAVE (?<username>\w+)$",
                UserChatRegex = @"^CHAT (?<username>\w+) (?<message>.+)$"
            },
            Meta = new { ConfigManifest = "specs.json", MetaConfigManifest = "metaconfigs.json" }
        };

        /// <summary>
        /// Field initializers run before the constructor body, so this captures the directory from
        /// before the switch to Dir.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;

        /// <summary>
        /// CreateTempSubdirectory makes a new uniquely named directory for each instance.
        /// </summary>
        public string Dir { get; } = Directory.CreateTempSubdirectory("generic").FullName;
        public ModuleMain Module { get; }
        public GenericApp App => Module.App;

        public TestInstance(object settings = null, string specs = Specs, string metaConfigs = MetaConfigs, string server = Server)
        {
            Directory.SetCurrentDirectory(Dir);

            var json = JObject.FromObject(BaseSettings);
            // JObject.Merge combines nested objects recursively, and a value given by the test
            // replaces the base value of the same name. A null settings argument merges an empty
            // object.
            json.Merge(JObject.FromObject(settings ?? new { }));
            File.WriteAllText("GenericModule.json", json.ToString());
            File.WriteAllText("specs.json", specs);
            File.WriteAllText("metaconfigs.json", metaConfigs);
            // server: null skips writing server.sh, for tests that create it some other way.
            if (server != null)
            {
                File.WriteAllText("server.sh", server);
                File.SetUnixFileMode("server.sh", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            // The module is created only after every file above is in place in the current
            // directory.
            Module = new ModuleMain(new ConsoleLogger(), new TaskManager(), new PlatformInfo());
        }

        public void StartAndWait()
        {
            // Start may return a RunningTask, for example when an update runs first. That task is
            // awaited before Status is checked.
            var result = App.Start();
            (result as RunningTask)?.WaitForCompletionAsync().Wait();
            Assert.True(result.Status, result.Reason);
            WaitFor(ApplicationState.Started);
        }

        /// <summary>
        /// Waits up to 20 s for any of the given states. On failure, the message reports the state
        /// the app stayed in.
        /// </summary>
        public void WaitFor(params ApplicationState[] states)
            => Assert.True(App.WaitForStateAsync(states).Wait(20000), $"State stayed {App.State}");

        public string[] Entries()
        {
            // A snapshot of entry contents is taken under a lock on the list, since entries are
            // added from other threads.
            lock (App.ConsoleEntries)
            {
                return App.ConsoleEntries.Select(e => e.Contents).ToArray();
            }
        }

        public void WaitForEntry(string contents) => Eventually(() => Entries().Contains(contents));

        /// <summary>
        /// Polls up to 200 times at 100 ms, about 20 s. It then checks once more, so a condition
        /// that turns true on the last poll still passes.
        /// </summary>
        public static void Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Runs a program in the given directory, waits for it to exit and requires exit code 0.
        /// </summary>
        public static void Run(string file, string args, string workingDirectory)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = workingDirectory }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public void Dispose()
        {
            // Waiting for Stopped or Failed lets the server process end before the directory it
            // runs in is deleted.
            App.Kill();
            WaitFor(ApplicationState.Stopped, ApplicationState.Failed);
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(Dir, true);
        }
    }
}
