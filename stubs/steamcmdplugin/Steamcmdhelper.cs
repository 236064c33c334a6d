// Stand-in for the AMP host's Steam plug-in (steamcmdplugin): runs steamcmd from PATH to install or update an app anonymously.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ModuleShared;

namespace steamcmdplugin
{
    public class Steamcmdhelper
    {
        private static readonly Regex ProgressLine = new Regex(@"progress: (\d+(?:\.\d+)?)", RegexOptions.Compiled);
        private readonly ILogger log;
        private readonly TaskManager taskManager;

        public Steamcmdhelper(ILogger log, TaskManager taskManager)
        {
            this.log = log;
            this.taskManager = taskManager;
        }

        public string SteamWorkshopInstallDir { get; set; }
        public string InstallDir { get; set; }
        public bool ForceWindowsDownload { get; set; }
        public AppInfo CurrentApp { get; set; }

        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChanged;

        public RunningTask UpdateAndInstallApplication(string name, string version)
        {
            var task = taskManager.CreateTask($"Updating {name}", "Running SteamCMD", false, false, false, null, false, false);
            return task.Run(t => Update(t, version));
        }

        private void Update(RunningTask task, string version)
        {
            var app = CurrentApp;
            var steamcmd = Utilities.GetEnvPathContaining("steamcmd");
            string reason = null;
            if (app == null)
            {
                reason = "No Steam application has been set.";
            }
            else if (steamcmd == null)
            {
                reason = "steamcmd was not found on PATH.";
            }
            else if (!app.AnonymousLogin)
            {
                reason = "Steam sign-in is not available here; only anonymous downloads are supported.";
            }
            else
            {
                var beta = string.IsNullOrWhiteSpace(app.BetaTag) ? version : app.BetaTag;
                var args = (ForceWindowsDownload ? "+@sSteamCmdForcePlatformType windows " : "")
                    + (string.IsNullOrEmpty(InstallDir) ? "" : $"+force_install_dir \"{Path.GetFullPath(InstallDir)}\" ")
                    + $"+login anonymous +app_update {app.ID}"
                    + (string.IsNullOrWhiteSpace(beta) ? "" : $" -beta {beta}")
                    + " validate +quit";
                log?.Info($"Running {steamcmd} {args}");
                var code = Utilities.RunUtility(steamcmd, args, output: line => OnOutput(task, line));
                if (code != 0)
                {
                    reason = $"steamcmd exited with code {code}.";
                }
            }

            var failed = reason != null;
            if (failed)
            {
                log?.Error(reason);
            }
            else
            {
                task.ProgressPercent = 100;
            }
            UpdateProgressChanged?.Invoke(this, new UpdateProgressChangedEventArgs { Finished = !failed, Error = failed });
            task.End(failed ? TaskState.Failed : TaskState.Completed, reason);
        }

        private void OnOutput(RunningTask task, string line)
        {
            if (line == null)
            {
                return;
            }
            log?.Debug(line);
            var match = ProgressLine.Match(line);
            if (match.Success)
            {
                var progress = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                task.ProgressPercent = (int)progress;
                task.PushUpdates();
            }
        }

        public class AppInfo
        {
            public bool AnonymousLogin { get; set; }
            public int ID { get; set; }
            public bool Srcds { get; set; }
            public bool SteamCMD { get; set; }
            public int ClientAppID { get; set; }
            public string ModName { get; set; }
            public string Server { get; set; }
            public string Args { get; set; }
            public bool ForceLogin { get; set; }
            public string BetaTag { get; set; }
        }

        public class UpdateProgressChangedEventArgs : EventArgs
        {
            public bool Finished { get; set; }
            public bool Error { get; set; }
        }
    }
}
