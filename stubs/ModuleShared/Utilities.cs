// Stand-in for the AMP host's shared library (ModuleShared): process, download and text utilities.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ModuleShared
{
    public static class Utilities
    {
        private static readonly HttpClient Http = new();

        public static ILogger DefaultLogger { get; set; } = new ConsoleLogger();

        public static class UnixUtils
        {
            public const string Kill = "kill", Chmod = "chmod", Ln = "ln";
        }

        public static int RunUtility(string file, string args, string workingDir = "", IDictionary<string, string> environment = null, bool showWindow = false, Action<string> output = null)
        {
            using var process = StartUtility(file, args, workingDir, environment, showWindow, output, output);
            process.WaitForExit();
            return process.ExitCode;
        }

        public static Process RunUtilityInBackground(string file, string args, string workingDir = "", IDictionary<string, string> environment = null, bool showWindow = false, Action<string> output = null)
        {
            return StartUtility(file, args, workingDir, environment, showWindow, output, output);
        }

        public static string GetUtilityOutput(string file, string args, string workingDir, IDictionary<string, string> environment, bool showWindow, int timeoutMs, Action<string> errorOutput)
        {
            var result = new StringBuilder();
            using var process = StartUtility(file, args, workingDir, environment, showWindow, line => result.AppendLine(line), errorOutput);
            if (!process.WaitForExit(timeoutMs > 0 ? timeoutMs : -1))
                process.Kill(true);

            process.WaitForExit();
            return result.ToString();
        }

        private static Process StartUtility(string file, string args, string workingDir, IDictionary<string, string> environment, bool showWindow, Action<string> output, Action<string> errorOutput)
        {
            var info = new ProcessStartInfo(file, args ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = !showWindow,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDir ?? ""
            };

            var process = new Process { StartInfo = info };
            var outputLock = new object();
            DataReceivedEventHandler deliver(Action<string> callback) => (s, e) =>
            {
                lock (outputLock)
                {
                    if (e.Data != null)
                        callback?.Invoke(e.Data);
                }
            };
            process.OutputDataReceived += deliver(output);
            process.ErrorDataReceived += deliver(errorOutput);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static string GetEnvPathContaining(string name)
        {
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                if (File.Exists(Path.Combine(dir, name)))
                    return Path.GetFullPath(Path.Combine(dir, name));
            }

            return null;
        }

        public static async Task<bool> DownloadFileWithProgressAsync(string url, string target, RunningTask task, bool endTask, string userAgent)
        {
            var partial = target + ".part";
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.TryAddWithoutValidation("User-Agent", userAgent ?? "");
                    using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                    var length = response.Content.Headers.ContentLength ?? 0;
                    using var source = await response.Content.ReadAsStreamAsync();
                    using var file = File.Create(partial);
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await file.WriteAsync(buffer, 0, read);
                        total += read;
                        if (task != null && length > 0)
                        {
                            task.ProgressPercent = (int)Math.Min(100, total * 100 / length);
                            task.PushUpdates();
                        }
                    }
                }

                File.Move(partial, target, true);
                return true;
            }
            catch (Exception ex)
            {
                DefaultLogger.Error($"Download of {url} failed: {ex.Message}");
                if (File.Exists(partial))
                    File.Delete(partial);

                return false;
            }
        }

        public static string CalculateStringMD5Sum(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text ?? "")));
    }

    public static class Wildcard
    {
        public static Regex ToRegex(string pattern) => new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
    }
}
