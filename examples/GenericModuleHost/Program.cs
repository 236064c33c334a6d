/*
 * Runs the module as a console host: it sets the working directory from the first argument (or
 * "."), builds ModuleMain and prints the app's events. It then reads commands from standard input
 * until input ends or the line is "quit". While the loop runs, a timer calls app.Tick once a
 * minute. Most commands call the matching app method. "import" reaches the ImportConfig web method
 * by reflection, and "set" writes into the backing settings and saves. Settings are saved once
 * more on exit.
 */
using GenericModule;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace GenericModuleHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // This must run before ModuleMain is built, because the module reads
            // GenericModule.json and its manifests by paths relative to the current directory.
            Directory.SetCurrentDirectory(args.Length > 0 ? args[0] : ".");

            var module = new ModuleMain(new ConsoleLogger(), new TaskManager(), new PlatformInfo());
            var app = module.App;

            app.ConsoleEntryAdded += (sender, entry) =>
            {
                // A line is echoed only when its source is not "Console" and its type is not
                // "Chat"; entries that fail either test are dropped here.
                if (entry.Source != "Console" && entry.Type != "Chat")
                    Console.WriteLine($"[{entry.Source}] {entry.Contents}");
            };
            app.StateChanged += (sender, e) => Console.WriteLine($"State: {e.PreviousState} -> {e.NextState}");
            app.UserJoins += (sender, e) => Console.WriteLine($"User joined: {e.User.Name}");
            app.UserLeaves += (sender, e) => Console.WriteLine($"User left: {e.User.Name}");
            app.PlayerChats += (sender, e) => Console.WriteLine($"Chat from {e.User.Name}: {e.Message}");

            // The first tick comes one minute after start, then every minute, on a thread-pool
            // thread, so Tick can run at the same time as a command. Disposing the timer when the
            // loop ends stops later ticks.
            using (new Timer(_ => app.Tick(null, EventArgs.Empty), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1)))
            {
                string line;
                while ((line = Console.ReadLine()) != null && line != "quit")
                {
                    // The line splits into at most three parts, so the value keeps its spaces:
                    // "set Name My Server" gives ["set", "Name", "My Server"].
                    var parts = line.Split(' ', 3);
                    switch (parts[0])
                    {
                        case "start":
                            // Start may hand back a RunningTask; the host waits for it to finish
                            // so Print reports the final status rather than an interim one.
                            var started = app.Start();
                            (started as RunningTask)?.WaitForCompletionAsync().Wait();
                            Print(started);
                            break;
                        case "stop":
                            app.Stop();
                            break;
                        case "restart":
                            app.Restart();
                            break;
                        case "kill":
                            app.Kill();
                            break;
                        case "update":
                            var task = app.Update();
                            task.WaitForCompletionAsync().Wait();
                            Print(task);
                            break;
                        case "sleep":
                            Print(app.Sleep());
                            break;
                        case "users":
                            Console.WriteLine($"{app.Users.Count}/{app.MaxUsers} users: {string.Join(", ", app.Users.Select(u => u.Name))}");
                            break;
                        // "import " is seven characters, so Substring(7) takes the rest of the
                        // line as the file name, spaces included.
                        case "import" when parts.Length > 1:
                            // Picks the first public method named ImportConfig that carries
                            // JSONMethodAttribute on the runtime type of WebMethods; First throws
                            // if there is none.
                            var method = module.WebMethods.GetType().GetMethods().First(m => m.Name == "ImportConfig" && m.GetCustomAttribute<JSONMethodAttribute>() != null);
                            var imported = (IDictionary<string, string>)method.Invoke(module.WebMethods, new object[] { line.Substring(7) });
                            Console.WriteLine($"Imported: {string.Join(", ", imported.Select(kvp => $"{kvp.Key}={kvp.Value}"))}");
                            break;
                        // Needs both a key and a value. The value is stored in AppSettings, then
                        // SaveChanges writes the settings file and regenerates the meta config
                        // files.
                        case "set" when parts.Length > 2:
                            module.Backing[parts[1]] = parts[2];
                            module.SaveChanges(null, EventArgs.Empty);
                            Console.WriteLine($"{parts[1]} = {parts[2]}");
                            break;
                        // Unknown commands reach the application as console input, and so do
                        // "import" or "set" lines whose guard fails, such as "set Port" with no
                        // value.
                        default:
                            app.WriteLine(line);
                            break;
                    }
                }
            }
            // A final save after "quit" or end of input persists any backing changes.
            module.SaveChanges(null, EventArgs.Empty);
        }

        private static void Print(ActionResult result)
        {
            // A successful result prints "OK"; otherwise the result's Reason is shown.
            Console.WriteLine(result.Status ? "OK" : $"Failed: {result.Reason}");
        }
    }
}
