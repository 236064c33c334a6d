/*
 * Runs an application's update against a loopback HTTP server and throwaway directories, then
 * checks what each update stage left on disk. Serve starts a background listener that serves a
 * small zip for most paths, a JSON index for /index.json and a 404 status for /missing.zip. The
 * first test runs one stage of each kind in order and checks their combined effects. The theory
 * checks that a failing first stage fails the whole update, records a reason and stops the stages
 * after it.
 */
using ModuleShared;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GenericModule.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Returns the running listener, so disposing it ends the serving loop; the URL comes back
        /// through the out parameter and ends with a slash.
        /// </summary>
        private static HttpListener Serve(out string url)
        {
            // Binding port 0 lets the OS pick a free port, which is read and released so
            // HttpListener can claim it; another process could take it in between.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();

            var zip = new MemoryStream();
            // leaveOpen is true so the MemoryStream stays usable after the archive is disposed,
            // and disposal is what finishes the zip bytes read by zip.ToArray below.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var entry = new StreamWriter(archive.CreateEntry("zipped.txt").Open()))
            {
                entry.Write("zipped");
            }
            // Both listed URLs point back at this server; old.zip has no branch of its own, so it
            // receives the same zip bytes as pack.zip.
            var index = Encoding.UTF8.GetBytes($"{{\"files\":[{{\"url\":\"{url}old.zip\"}},{{\"url\":\"{url}pack.zip\"}}]}}");

            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // Any path other than /index.json gets the zip bytes, including /missing.zip,
                    // which still sends a body with its 404 status.
                    var body = context.Request.Url.AbsolutePath == "/index.json" ? index : zip.ToArray();
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing.zip" ? 404 : 200;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void UpdateStagesRunWithTheirEffects()
        {
            // A real git repository with one committed file, which the GitRepo stage clones into
            // "repo".
            var repo = Directory.CreateTempSubdirectory("repo").FullName;
            File.WriteAllText(Path.Combine(repo, "data.txt"), "data");
            TestInstance.Run("git", "init -q", repo);
            TestInstance.Run("git", "add data.txt", repo);
            TestInstance.Run("git", "-c user.name=test -c user.email=test@localhost commit -qm init", repo);

            using (var http = Serve(out var url))
            {
                // Sixteen stages, run in this order; later ones depend on earlier ones, for
                // example the copy and move need sub/a.txt, and the tar extraction needs the
                // "untar" directory.
                var stages = new object[]
                {
                    new { UpdateSource = "CreateDirectory", UpdateSourceArgs = "sub" },
                    new { UpdateSource = "CreateDirectory", UpdateSourceArgs = "untar" },
                    new { UpdateSource = "CreateFile", UpdateSourceArgs = "sub/a.txt", UpdateSourceData = "hello" },
                    new { UpdateSource = "CopyFilePath", UpdateSourceArgs = "sub/a.txt", UpdateSourceData = "sub/b.txt" },
                    new { UpdateSource = "MoveFile", UpdateSourceArgs = "sub/b.txt", UpdateSourceData = "sub/c.txt" },
                    new { UpdateSource = "FetchURL", UpdateSourceData = url + "pack.zip", UnzipUpdateSource = true },
                    new { UpdateSource = "ExtractArchive", UpdateSourceData = "packs/archive.tar", UpdateSourceTarget = "untar" },
                    new { UpdateSource = "Executable", UpdateSourceData = "/bin/sh", UpdateSourceArgs = "-c \"echo ran > ran.txt; echo tool output\"" },
                    new { UpdateSource = "SetExecutableFlag", UpdateSourceArgs = "sub/a.txt" },
                    new { UpdateSource = "CreateSymlink", UpdateSourceArgs = "sub/a.txt", UpdateSourceData = "link.txt" },
                    new { UpdateSource = "GitRepo", UpdateSourceData = repo, UpdateSourceTarget = "repo" },
                    new { UpdateSource = "FetchURLfromJQ", UpdateSourceData = url + "index.json", UpdateSourceArgs = "$.files[*].url", UpdateSourceTarget = "jq" },
                    new { UpdateSource = "Pause", UpdateSourceArgs = "1" },
                    new { UpdateSource = "CreateFile", UpdateSourceArgs = "skipped.txt", UpdateSourceConditionSetting = "Mode", UpdateSourceConditionValue = "full" },
                    new { UpdateSource = "CopyFilePath", UpdateSourceArgs = "missing.txt", UpdateSourceData = "copy.txt", SkipOnFailure = true },
                    new { UpdateSource = "CreateFile", UpdateSourceArgs = "once.txt", UpdateSourceData = "once", OneShot = true }
                };
                // AppSettings.Mode is "lite", so the stage conditioned on Mode being "full" must
                // not run.
                var app = new
                {
                    HasSuccessfullyUpdatedAtLeastOnce = false,
                    BaseDirectory = "",
                    SmartExcludeSupported = true,
                    SmartExcludeExemptions = new[] { "*.json" },
                    AppSettings = new { Mode = "lite" },
                    UpdateSources = stages
                };

                using (var t = new TestInstance(new { App = app }))
                {
                    // These files are written after the instance exists because the ExtractArchive
                    // stage reads packs/archive.tar during the update.
                    File.WriteAllText("packed.txt", "packed");
                    Directory.CreateDirectory("packs");
                    TestInstance.Run("tar", "cf packs/archive.tar packed.txt", t.Dir);
                    var watch = Stopwatch.StartNew();

                    var task = t.App.Update();
                    Assert.True(task.WaitForCompletionAsync().Wait(60000));

                    Assert.True(task.Status, task.Reason);
                    // The Pause stage has the argument 1, so the whole update takes at least one
                    // second.
                    Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1));
                    Assert.Equal("hello", File.ReadAllText("sub/c.txt"));
                    Assert.False(File.Exists("sub/b.txt"));
                    Assert.Equal("zipped", File.ReadAllText("zipped.txt"));
                    Assert.Equal("packed", File.ReadAllText("untar/packed.txt"));
                    Assert.Equal("ran", File.ReadAllText("ran.txt").Trim());
                    Assert.Contains(t.App.ConsoleEntries, e => e.Source == "sh" && e.Contents == "tool output");
                    Assert.True(File.GetUnixFileMode("sub/a.txt").HasFlag(UnixFileMode.UserExecute));
                    Assert.Equal("hello", File.ReadAllText("link.txt"));
                    Assert.Equal("data", File.ReadAllText("repo/data.txt"));
                    Assert.True(File.Exists("jq/pack.zip"));
                    // Not created because its condition does not match; the missing-file copy
                    // before it has SkipOnFailure, which is why task.Status is still true.
                    Assert.False(File.Exists("skipped.txt"));
                    Assert.True(File.Exists("once.txt"));
                    // Sixteen stages were declared, so 15 means exactly one was dropped from the
                    // saved settings; this is polled because the settings may update after the
                    // task completes.
                    TestInstance.Eventually(() => t.Module.settings.App.UpdateSources.Count == 15);
                    Assert.True(t.Module.settings.App.HasSuccessfullyUpdatedAtLeastOnce);

                    var exclusions = File.ReadAllLines(".autoExclude");
                    Assert.Contains("server.sh", exclusions);
                    Assert.Contains("*.log", exclusions);
                    // specs.json is absent because SmartExcludeExemptions contains "*.json".
                    Assert.DoesNotContain("specs.json", exclusions);
                    Assert.True(File.Exists("sub/.autoExclude"));
                }
            }
            // The repository lives outside the instance directory, so it is removed by hand.
            Directory.Delete(repo, true);
        }

        /// <summary>
        /// An empty expected reason matches any text, so the 404 case only checks that the update
        /// failed, not its message.
        /// </summary>
        [Theory]
        [InlineData("DelegateToPlugin", "", "No update provider")]
        [InlineData("FetchURL", "index.json", "not a supported archive")]
        [InlineData("FetchURL", "missing.zip", "")]
        public void FailingStageFailsTheUpdateWithItsReason(string source, string file, string reason)
        {
            using (var http = Serve(out var url))
            using (var t = new TestInstance(new { App = new { UpdateSources = new object[]
            {
                new { UpdateSource = source, UpdateSourceData = url + file, UnzipUpdateSource = true },
                new { UpdateSource = "CreateFile", UpdateSourceArgs = "after.txt" }
            } } }))
            {
                var task = t.App.Update();
                // The wait result is ignored; if the task is still running after ten seconds, the
                // assertions below fail instead.
                task.WaitForCompletionAsync().Wait(10000);

                Assert.False(task.Status);
                // Reason is replaced with an empty string when null, so the empty-reason case
                // passes even when no reason is set.
                Assert.Contains(reason, task.Reason ?? "");
                Assert.Equal(ApplicationState.Failed, t.App.State);
                // The CreateFile stage comes after the failing one, so its missing file shows that
                // the update stopped at the first failure.
                Assert.False(File.Exists("after.txt"));
            }
        }
    }
}
