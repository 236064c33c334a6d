/*
 * Defines the module's settings model as read from JSON: enums for each kind of choice, and a root
 * object that groups application, console, limit and meta sections. ApplicationSettings also
 * expands template tokens. "{{name}}" is looked up in AppSettings, and "{{$Name}}" reads a public
 * property of the settings object itself. This expansion builds the command line and environment
 * variables, and it renders the files that MetaConfigFile writes in template format.
 * DynamicSettingSpec ties one AppSettings key to a parameter inside a named config file.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GenericModuleConfig
{
    public enum ReadyIndicator
    {
        RegexMatch,
        RCONConnected,
        None
    }

    public enum AdminMethods
    {
        STDIO,
        PinballWizard,
        QuakeRCON,
        GoldSrcRCON,
        SourceRCON,
        TelnetRCON,
        BattlEyeRCON,
        WebRCON
    }

    /// <summary>
    /// The values are powers of two so modes can combine; 1 | 4 = 5 means WindowsBufferedConsole
    /// plus WindowsUnityCompatibility.
    /// </summary>
    [Flags]
    public enum CompatibilityModes
    {
        None = 0,
        WindowsBufferedConsole = 1,
        LinuxBufferedConsole = 2,
        WindowsUnityCompatibility = 4
    }

    public enum UpdateSteps
    {
        None,
        FetchURL,
        CopyFilePath,
        SteamCMD,
        Executable,
        GithubRelease,
        SetExecutableFlag,
        CreateSymlink,
        GitRepo,
        FetchURLfromJQ,
        CreateFile,
        ExtractArchive,
        MoveFile,
        CreateDirectory,
        StartApplication,
        WaitForStartupComplete,
        ShutdownApplication,
        DelegateToPlugin,
        Pause
    }

    public enum ExitMethod
    {
        EndStream,
        Esc,
        CtrlC,
        CtrlD,
        Kill,
        String,
        WM_CLOSE,
        WM_QUIT,
        WriteToFile,
        OS_CLOSE,
        SIGINT,
        SIGTERM,
        SIGKILL
    }

    public enum RCONPasswordTransform
    {
        None,
        MD5_Upper,
        MD5_Lower,
        Prefix
    }

    /// <summary>
    /// A flags set with no zero member, so a WakeupMode left at default(SleepWakeupModes) matches
    /// no named mode.
    /// </summary>
    [Flags]
    public enum SleepWakeupModes
    {
        OnUDPPacket = 1,
        OnSteamQuery = 2,
        OnSteamQueryUDPPacket = 4,
        ManualWake = 8
    }

    /// <summary>
    /// Each section starts as a fresh object, so when the JSON omits a section the code still gets
    /// a non-null default.
    /// </summary>
    public class GenericModuleSettings
    {
        public ApplicationSettings App { get; set; } = new ApplicationSettings();
        public ConsoleSettings Console { get; set; } = new ConsoleSettings();
        public LimitSettings Limits { get; set; } = new LimitSettings();
        public MetaSettings Meta { get; set; } = new MetaSettings();
    }

    public class PortInfo
    {
        public string Ref { get; set; }
        public int Port { get; set; }
    }

    /// <summary>
    /// Describes one update or pre-start stage: the step kind plus the string data, arguments,
    /// target and condition that the step uses.
    /// </summary>
    public class UpdateSourceInfo
    {
        public string UpdateStageName { get; set; }
        public UpdateSteps UpdateSource { get; set; }
        public string UpdateSourceData { get; set; }
        public string UpdateSourceArgs { get; set; }
        public string UpdateSourceVersion { get; set; }
        public string UpdateSourceTarget { get; set; }
        public string UpdateSourceExtra { get; set; }
        public string UpdateSourceConditionSetting { get; set; }
        public string UpdateSourceConditionValue { get; set; }
        public SupportedOS ForceDownloadPlatform { get; set; }
        public bool UnzipUpdateSource { get; set; }
        public bool DeleteAfterExtract { get; set; }
        public bool OverwriteExistingFiles { get; set; }
        public bool RunInBackground { get; set; }
        public bool SkipOnFailure { get; set; }
        public bool OneShot { get; set; }
        public bool IsFastStage { get; set; }

        /// <summary>
        /// This is a shallow copy: each property value is copied as it stands into a new instance.
        /// </summary>
        public UpdateSourceInfo Clone() => (UpdateSourceInfo)MemberwiseClone();

        /// <summary>
        /// Gives the stage name followed by its step kind, e.g. "Install (SteamCMD)".
        /// </summary>
        public override string ToString() => $"{UpdateStageName} ({UpdateSource})";
    }

    public class ApplicationSettings
    {
        /// <summary>
        /// Group 1 holds "$" or nothing, and group 2 holds the word-character name. For
        /// "{{$MaxUsers}}" that gives "$" and "MaxUsers"; for "{{Port}}" it gives "" and "Port".
        /// </summary>
        private static readonly Regex TemplateToken = new Regex(@"\{\{(\$?)(\w+)\}\}");

        public string DisplayName { get; set; }
        public string RootDir { get; set; }
        public string BaseDirectory { get; set; }
        public string WorkingDir { get; set; } = "";
        public string ExecutableWin { get; set; }
        public string ExecutableLinux { get; set; }
        public string LinuxCommandLineArgs { get; set; }
        public string WindowsCommandLineArgs { get; set; }
        public string CommandLineArgs { get; set; }
        public string CommandLineParameterFormat { get; set; } = "-{0} \"{1}\"";
        public string CommandLineParameterDelimiter { get; set; } = " ";
        public Dictionary<string, string> AppSettings { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();
        public List<PortInfo> Ports { get; set; } = new List<PortInfo>();
        public string ApplicationIPBinding { get; set; } = "0.0.0.0";
        public bool ForceIPBinding { get; set; }
        public bool SupportsIPv6 { get; set; }
        public bool HasReadableConsole { get; set; } = true;
        public bool HasWriteableConsole { get; set; } = true;
        public ReadyIndicator ApplicationReadyMode { get; set; }
        public bool RapidStartup { get; set; }
        public bool IgnoreSTDOUTAfterRCON { get; set; }
        public bool UseLinuxIOREDIR { get; set; }
        public CompatibilityModes Compatibility { get; set; }
        public int MaxUsers { get; set; }
        public AdminMethods AdminMethod { get; set; }
        public string AdminPortRef { get; set; }
        public string TelnetLoginFormat { get; set; }
        public RCONPasswordTransform AdminLoginTransform { get; set; }
        public string LoginTransformPrefix { get; set; }
        public string RemoteAdminPassword { get; set; }
        public bool UseRandomAdminPassword { get; set; }
        public bool PersistRandomPassword { get; set; }
        public int RCONConnectDelaySeconds { get; set; }
        public double RCONHeartbeatMinutes { get; set; }
        public string RCONHeartbeatCommand { get; set; }
        public bool UDPLogger { get; set; }
        public ExitMethod ExitMethod { get; set; }
        public string ExitString { get; set; }
        public string ExitFile { get; set; }
        public int ExitTimeout { get; set; }
        public string MonitorChildProcessName { get; set; }
        public bool MonitorDirectChildOnly { get; set; }
        public bool DumpFullChildProcessTree { get; set; }
        public bool SupportsUniversalSleep { get; set; }
        public string UniversalSleepSteamQueryPortRef { get; set; }
        public string UniversalSleepApplicationUDPPortRef { get; set; }
        public SleepWakeupModes WakeupMode { get; set; }
        public List<UpdateSourceInfo> UpdateSources { get; set; } = new List<UpdateSourceInfo>();
        public List<UpdateSourceInfo> PreStartStages { get; set; } = new List<UpdateSourceInfo>();
        public bool HasSuccessfullyUpdatedAtLeastOnce { get; set; }
        public string SteamWorkshopDownloadLocation { get; set; }
        public bool SteamUpdateAnonymousLogin { get; set; }
        public bool SteamForceLoginPrompt { get; set; }
        public bool SmartExcludeSupported { get; set; }
        public List<string> SmartExcludeExemptions { get; set; } = new List<string>();

        /// <summary>
        /// Returns the value with every known token replaced by its raw text; null input gives
        /// null, and unknown tokens stay as written.
        /// </summary>
        public string GetTemplatedValue(string value, SupportedOS os) => Template(value, s => s);

        /// <summary>
        /// Only the substituted values pass through Regex.Escape, not the text around them. A
        /// setting "a.b" is inserted as "a\.b", so the result can be used as a regex pattern that
        /// matches the value literally.
        /// </summary>
        public string GetEscapedTemplatedValue(string value, SupportedOS os) => Template(value, Regex.Escape);

        /// <summary>
        /// Windows uses WindowsCommandLineArgs and every other OS uses LinuxCommandLineArgs. The
        /// order is platform args, then common args, then formattedArgs, and null or blank parts
        /// are dropped so no extra spaces appear. On Windows with "-batch", "-port {{Port}}",
        /// Port=27015 and an empty formattedArgs, the result is "-batch -port 27015".
        /// </summary>
        public string GetCommandLineArgs(SupportedOS os, string formattedArgs)
        {
            var platformArgs = os == SupportedOS.Windows ? WindowsCommandLineArgs : LinuxCommandLineArgs;
            var parts = new[] { GetTemplatedValue(platformArgs, os), GetTemplatedValue(CommandLineArgs, os), formattedArgs };

            return string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Returns a new dictionary with the same keys and each value run through the template; a
        /// null value stays null.
        /// </summary>
        public Dictionary<string, string> GetEnvironmentVariables(SupportedOS os)
            => EnvironmentVariables.ToDictionary(kvp => kvp.Key, kvp => GetTemplatedValue(kvp.Value, os));

        private string Template(string value, Func<string, string> transform)
        {
            // A null template gives null, not an empty string.
            if (value == null)
                return null;

            return TemplateToken.Replace(value, m =>
            {
                string found;
                // The "$" form finds a public instance property by its exact, case-sensitive name
                // on the runtime type. Its value is formatted with the invariant culture, so
                // RCONHeartbeatMinutes = 1.5 always yields "1.5" whatever the locale.
                if (m.Groups[1].Value == "$")
                {
                    var property = GetType().GetProperty(m.Groups[2].Value);
                    // An unknown property name leaves the whole token, braces included, in the
                    // output.
                    if (property == null)
                        return m.Value;

                    found = Convert.ToString(property.GetValue(this), CultureInfo.InvariantCulture);
                }
                else if (!AppSettings.TryGetValue(m.Groups[2].Value, out found))
                {
                    return m.Value;
                }

                // A null property or setting value becomes an empty string before the transform is
                // applied.
                return transform(found ?? "");
            });
        }
    }

    public class ConsoleSettings
    {
        public string AppReadyRegex { get; set; }
        public string UserJoinRegex { get; set; }
        public string UserLeaveRegex { get; set; }
        public string UserChatRegex { get; set; }
        public string ThrowawayMessageRegex { get; set; }
        public string FilterMatchRegex { get; set; }
        public string FilterMatchReplacement { get; set; }
        public string UpdateAvailableRegex { get; set; }
        public string MetricsRegex { get; set; }
    }

    public class LimitSettings
    {
        /// <summary>
        /// Defaults to three retries when the JSON sets no value.
        /// </summary>
        public int AutoRetryCount { get; set; } = 3;
        public bool SleepMode { get; set; }
        public bool SleepOnStart { get; set; }
        public int SleepDelayMinutes { get; set; }
        public int DozeDelay { get; set; }
        public int SleepStartThresholdSeconds { get; set; }
    }

    public class MetaSettings
    {
        public string ExtraSetupStepsURI { get; set; }
        public string ConfigManifest { get; set; }
        public string MetaConfigManifest { get; set; }
    }

    /// <summary>
    /// Describes one editable setting. FieldName is its key in AppSettings, DefaultValue is stored
    /// there when that key is absent, and ParamFieldName is its key inside the file named by
    /// ConfigFile. ModuleMain uses ConfigFile to match the spec to a MetaConfigFile.
    /// </summary>
    public class DynamicSettingSpec
    {
        public string FieldName { get; set; }
        public string DisplayName { get; set; }
        public string DefaultValue { get; set; }
        public bool Required { get; set; }
        public bool IncludeInCommandLine { get; set; }
        public string ParamFieldName { get; set; }
        public bool SkipIfEmpty { get; set; }
        public bool IsFlagArgument { get; set; }
        public string FlagValue { get; set; }
        /// <summary>
        /// Defaults to "", so a spec that names no file matches only a meta config whose ConfigFile
        /// is also "".
        /// </summary>
        public string ConfigFile { get; set; } = "";
    }
}
