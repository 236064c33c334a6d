/*
 * Wraps one configured external server process: it builds the process from settings, then starts,
 * stops, restarts, sleeps and updates it, and turns its output into users, chat, metrics and
 * readiness. The constructor registers regex handlers, and HandleOutput feeds them from
 * stdout/stderr, RCON replies and a UDP log listener. Start sends a never-updated app through
 * Update first. Otherwise DoAppStartup checks installation, builds the process in SetupProcess,
 * runs pre-start stages and launches it, and readiness then comes from a regex, an RCON connection
 * or the launch itself. The shared State value steers most paths, and ApplicationProcess_Exited
 * reads it to decide between restarting, sleeping, stopping or failing.
 */
using Ionic.Zip;
using Ionic.Zlib;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RCONPlugin;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GenericModule
{
	public class GenericApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList, IUpdateInterval, IReportMetrics
	{
		/// <summary>
		/// Preload library that SetupProcess adds through LD_PRELOAD when UseLinuxIOREDIR is on and
		/// the platform is not a generic container. It is placed in front of any existing
		/// LD_PRELOAD value.
		/// </summary>
		private const string ioredirPath = "/opt/caldanix/amp/ioredir.so";
		private const string LD_PRELOAD = "LD_PRELOAD";
		private readonly ModuleMain module;
		/// <summary>
		/// Optional regex built from FilterMatchRegex. When set, PreprocessOutput rewrites each
		/// output line with FilterMatchReplacement before any handler sees it.
		/// </summary>
		private readonly Regex FilterMatch;
		/// <summary>
		/// Task shown for the current start or stop. It is ended as Completed when the app becomes
		/// ready or exits cleanly, and as Failed on an unexpected exit. DoAppStartup and
		/// StopApplication create one only when it is null.
		/// </summary>
		private RunningTask CurrentTask;
		/// <summary>
		/// Set when a start must go through Update first. The background update calls Start on
		/// success and then clears it.
		/// </summary>
		private bool StartAfterUpdate;
		/// <summary>
		/// Created only when SupportsUniversalSleep is on. Tick and Sleep reach it only behind that
		/// setting, and Exited reaches it only after Sleep has set PreSleeping.
		/// </summary>
		private readonly UniversalSleep SleepServer;
		/// <summary>
		/// Set when a wakeup starts the server, so that the SleepReady event that follows does not
		/// put it straight back to sleep under SleepOnStart.
		/// </summary>
		private bool SuppressSleepOnStart;
		/// <summary>
		/// Counts consecutive unexpected exits and is compared with AutoRetryCount. It is reset on
		/// readiness, on a clean exit, when Start clears a Failed state, and when a retry ends in
		/// Failed.
		/// </summary>
		private int StartAttempts;
		/// <summary>
		/// When true, stdout/stderr and UDP log lines are dropped before HandleOutput. It is set
		/// after readiness or RCON connection when IgnoreSTDOUTAfterRCON is on, and cleared at the
		/// start of each DoAppStartup.
		/// </summary>
		private bool IgnoreSTDOUT;
		/// <summary>
		/// Process chosen by SetupChildProcessMonitor for monitoring. KillChildProcesses and
		/// SendSignal also use it to signal the server's process tree.
		/// </summary>
		private Process ToMonitor;
		private Regex MetricsRegex;
		/// <summary>
		/// Lets the StartApplication update stage skip the never-updated shortcut in
		/// CheckApplicationInstalled once. That method clears it after use.
		/// </summary>
		private bool IgnoreUpdateStageInstallCheck = false;
		private UDPlogger UDPlog;
		private readonly IRconClient RCONClient;
		/// <summary>
		/// Cancels the RCON setup of the latest start. ApplicationProcess_Exited cancels it and
		/// swaps in a fresh source, so a connect loop still running from a dead process stops.
		/// </summary>
		private CancellationTokenSource CurrentStartupCancel;

		/// <summary>
		/// Looks up the port for a port reference in the app settings. An unknown reference yields
		/// 0 rather than throwing.
		/// </summary>
		private int GetAppPortFromIndex(string reference) 
			=> (module.settings.App.Ports.Find(p => p.Ref == reference)?.Port ?? 0);

		/// <summary>
		/// RCON port taken from AdminPortRef, so it is 0 when that reference matches no configured
		/// port.
		/// </summary>
		private int RCONPort { get { return GetAppPortFromIndex(module.settings.App.AdminPortRef); } }

		/// <summary>
		/// Semaphore to ensure only one update task runs at a time.
		/// </summary>
		private readonly SemaphoreSlim UpdateBusySemaphore = new SemaphoreSlim(1, 1);

		/// <summary>
		/// File patterns to *always* exclude from backups.
		/// </summary>
		private readonly string[] defaultExclusions = new string[]
			{
				"*.lck",
				"*.tmp",
				"*.log",
				"*.log.gz",
				"temp",
				"logs"
			};

		/// <summary>
		/// Dictionary of metric information reported by the app
		/// </summary>
		public IDictionary<string, MetricInfo> Metrics { get; private set; } = new Dictionary<string, MetricInfo>();

		/// <summary>
		/// A Generic application support module for AMP.
		/// </summary>
		/// <param name="module">Instance of ModuleMain that instantied this module</param>
		public GenericApp(ModuleMain module) : base(null)
		{
			this.module = module;

			// Each console regex is registered only when its pattern is non-blank. AppReadyRegex
			// is registered only when readiness is signalled by a regex match.
			Users = new List<SimpleUser>();
			if (module.settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.RegexMatch)
				MessageHandlers.Add(new Regex(module.settings.Console.AppReadyRegex), ApplicationReady);

			if (!string.IsNullOrWhiteSpace(module.settings.Console.UserJoinRegex))
				MessageHandlers.Add(new Regex(module.settings.Console.UserJoinRegex), UserJoin);

			if (!string.IsNullOrWhiteSpace(module.settings.Console.UserLeaveRegex))
				MessageHandlers.Add(new Regex(module.settings.Console.UserLeaveRegex), UserLeave);

			if (!string.IsNullOrWhiteSpace(module.settings.Console.UserChatRegex))
				MessageHandlers.Add(new Regex(module.settings.Console.UserChatRegex), UserChat);

			if (!string.IsNullOrWhiteSpace(module.settings.Console.ThrowawayMessageRegex))
				MessageHandlers.Add(new Regex(module.settings.Console.ThrowawayMessageRegex), DoNothing);

			if (!string.IsNullOrWhiteSpace(module.settings.Console.FilterMatchRegex))
				FilterMatch = new Regex(module.settings.Console.FilterMatchRegex);

			if (!string.IsNullOrWhiteSpace(module.settings.Console.UpdateAvailableRegex))
				MessageHandlers.Add(new Regex(module.settings.Console.UpdateAvailableRegex), UpdateAvailable);

			// The metrics regex is also kept in a field because MetricsData reads its group names
			// instead of the match's.
			if (!string.IsNullOrWhiteSpace(module.settings.Console.MetricsRegex))
			{
				MetricsRegex = new Regex(module.settings.Console.MetricsRegex);
				MessageHandlers.Add(MetricsRegex, MetricsData);
			}

			// These headers go on the static client shared by the GitHub release lookups and the
			// JSON-path downloads.
			GithubClient.DefaultRequestHeaders.Add("Accept", "application/json");
			GithubClient.DefaultRequestHeaders.Add("User-Agent", "CaldaNix/AMP_DLM");

			// The sleep listener binds to the app's IP and to the ports named by the two sleep
			// port references. Both references fall back to port 0 if they are missing.
			if (module.settings.App.SupportsUniversalSleep)
			{
				SleepServer = new UniversalSleep(
					IPAddress.Parse(module.settings.App.ApplicationIPBinding),
					GetAppPortFromIndex(module.settings.App.UniversalSleepSteamQueryPortRef),
					GetAppPortFromIndex(module.settings.App.UniversalSleepApplicationUDPPortRef),
					module.settings.App.WakeupMode,
					module.log);

				SleepServer.Wakeup += SleepServer_Wakeup;
				SleepServer.SleepReady += SleepServer_SleepReady;
				// StateChanged is subscribed only here, so startup-time measurement and the sleep
				// hand-off exist only with universal sleep support.
				StateChanged += GenericApp_StateChanged;
			}

			// The RCON client type follows AdminMethod. Methods not listed here, such as STDIO,
			// leave RCONClient null, and the null checks in WriteLine, StopApplication, Kill and
			// DoAppStartup rely on that.
			switch (module.settings.App.AdminMethod)
			{
				case GenericModuleConfig.AdminMethods.QuakeRCON:
					RCONClient = new QuakeRconClient(null);
					break;

				case GenericModuleConfig.AdminMethods.GoldSrcRCON:
					RCONClient = new GoldSrcRconClient(null);
					break;

				case GenericModuleConfig.AdminMethods.SourceRCON:
					RCONClient = new SourceRconClient(null);
					break;

				case GenericModuleConfig.AdminMethods.TelnetRCON:
					RCONClient = new TelnetClient(null)
					{
						LoginFormat = module.settings.App.TelnetLoginFormat
					};
					break;

				case GenericModuleConfig.AdminMethods.BattlEyeRCON:
					RCONClient = new BattlEyeClient(null);
					break;

				case GenericModuleConfig.AdminMethods.WebRCON:
					RCONClient = new WebRconClient(null);
					break;
			}

			// RCON replies enter the same HandleOutput path as console lines, so the console
			// regexes also apply to them.
			if (RCONClient != null)
				RCONClient.RConDataReceived += RCONClient_RConDataReceived;
		}

		/// <summary>
		/// Counts consecutive Tick calls that found the app Started with no users. Tick puts the
		/// server to sleep when the count reaches SleepDelayMinutes.
		/// </summary>
		private int SleepEmptyMinutes = 0;

		/// <summary>
		/// Runs when the sleep server reports it is ready after a start. With SleepOnStart set, it
		/// puts the server to sleep, unless this start came from a wakeup.
		/// </summary>
		private void SleepServer_SleepReady(object sender, EventArgs e)
		{
			if (module.settings.Limits.SleepOnStart && !SuppressSleepOnStart)
			{
				module.log.Info("Sleep on start is enabled, sleeping now...");
				SuppressSleepOnStart = false;

				Sleep();
			}
		}

		/// <summary>
		/// Stops the sleep listener, forces Stopped so Start accepts the call, and starts the app.
		/// SleepEmptyMinutes is preloaded so an unused server sleeps again sooner: with
		/// SleepDelayMinutes 10 and DozeDelay 3 the counter starts at 7, and three empty Tick calls
		/// send it back to sleep.
		/// </summary>
		private void SleepServer_Wakeup(object sender, WakeupReasonEventArgs e)
		{
			module.log.Info($"Server woken up due to {e.WakeReason}");

			SleepServer.Stop();

			State = ApplicationState.Stopped;
			SleepEmptyMinutes = (module.settings.Limits.SleepDelayMinutes - module.settings.Limits.DozeDelay);

			SuppressSleepOnStart = true;
			Start();
		}

		/// <summary>
		/// On reaching Started it closes the start task and measures the seconds since StartTime.
		/// If the start took longer than SleepStartThresholdSeconds, the sleep server is never told
		/// the server started, so sleep stays unavailable for this run.
		/// </summary>
		private void GenericApp_StateChanged(object sender, ApplicationStateChangeEventArgs e)
		{
			if (e.NextState == ApplicationState.Started)
			{
				CurrentTask?.End(TaskState.Completed);
				CurrentTask = null;

				int StartupTime = (int)DateTime.UtcNow.Subtract(StartTime).TotalSeconds;

				module.log.Info($"Application started in {StartupTime} seconds.");

				if (module.settings.App.SupportsUniversalSleep)
				{
					if (StartupTime > module.settings.Limits.SleepStartThresholdSeconds)
					{
						module.log.Info($"Application took longer than {module.settings.Limits.SleepStartThresholdSeconds} seconds to start. Sleep will not be available.");
					}
					else
					{
						Task.Run(SleepServer.ServerStarted);
					}
				}
			}
		}

		/// <summary>
		/// Handler for ThrowawayMessageRegex: it takes the match and does nothing else.
		/// </summary>
		private bool DoNothing(Match match)
		{
			return true;
		}

		/// <summary>
		/// Reads the 'username' and 'message' named groups. The chat line is added to the console
		/// and chat log in every case, with the user's UID as source id when the user is known and
		/// the name otherwise. PlayerChats fires, and true is returned, only for a user present in
		/// Users.
		/// </summary>
		private bool UserChat(Match match)
		{
			var username = match.Groups["username"].Value;
			var chat = match.Groups["message"].Value;

			var user = Users.Find(u => u.Name == username);
			var consoleEntry = new ConsoleEntry
			{
				Contents = chat,
				Source = username,
				SourceId = user?.UID ?? username,
				Type = "Chat",
				Timestamp = DateTime.UtcNow
			};
			AddConsoleEntry(consoleEntry);
			module.log.Chat(username, chat);

			if (user == null)
				return false;

			PlayerChats.InvokeSafe(this, new UserChatEventArgs(user, chat));

			return true;
		}

		/// <summary>
		/// Tries the 'username', 'userid' and 'sessionid' captures in that order and removes the
		/// first tracked user found. Removing the last user also raises LastUserLeaves after
		/// UserLeaves. Leave lines for unknown users change nothing.
		/// </summary>
		private bool UserLeave(Match match)
		{
			var user = FindUser(match.Groups["username"].Value) ?? FindUser(match.Groups["userid"].Value) ?? FindUser(match.Groups["sessionid"].Value);

			if (user != null)
			{
				Users.Remove(user);
				UserLeaves?.Invoke(this, new UserEventArgs(user));
				if (Users.Count == 0)
					LastUserLeaves?.Invoke(this, new UserEventArgs(user));
			}
			return false;
		}

		/// <summary>
		/// A query matches a user on Name, Id, UID or SessionID, and the first such user in list
		/// order wins. A null query returns null.
		/// </summary>
		private SimpleUser FindUser(string query)
		{
			if (query == null) return null;

			return Users.Find(u => u.Name == query || u.Id == query || u.UID == query || u.SessionID == query);
		}

		/// <summary>
		/// Parses text such as '[v6]:7777' or 'v4:7777' into an endpoint. When the text after the
		/// last colon is an integer it becomes the port, so 7777 is split off and '[v6]' is reduced
		/// to the part inside the brackets. An IPv4-mapped '::ffff:' prefix is stripped, leaving
		/// the plain IPv4 text. Without a numeric suffix the port stays 0. A port outside 0–65535
		/// or an unparseable address returns false with a null endpoint.
		/// </summary>
		private bool TryGetIPEndpoint(string input, out IPEndPoint endpoint)
		{
			var ipString = input;
			var port = 0;

			var portSplit = input.LastIndexOf(':');
			if (portSplit > -1 && int.TryParse(input.Substring(portSplit + 1), out port))
			{
				if (port < 0 || port > 0xFFFF)
				{
					endpoint = null;
					return false;
				}

				ipString = input.Substring(0, portSplit);
			}

			if ((ipString.Match(@"\[(.+?)\]", out Match v6match)))
				ipString = v6match.Groups[1].Value;

			if (ipString.StartsWith("::ffff:"))
				ipString = ipString.Substring(7);

			if (!IPAddress.TryParse(ipString, out IPAddress address))
			{
				endpoint = null;
				return false;
			}

			endpoint = new IPEndPoint(address, port);

			return true;
		}

		/// <summary>
		/// Handler for UpdateAvailableRegex. It only takes the match and returns false.
		/// </summary>
		private bool UpdateAvailable(Match match)
		{
			return false;
		}

		/// <summary>
		/// For each group name of MetricsRegex, it parses the captured text as a double and stores
		/// it as an int under that name, with the name also used as the units. Existing MetricInfo
		/// objects are reused, so the latest value replaces the earlier one. Groups whose text is
		/// not numeric keep their previous value. Any exception clears MetricsRegex, and after that
		/// every call returns early.
		/// </summary>
		private bool MetricsData(Match match)
		{
			if (MetricsRegex == null || MetricsRegex.GetGroupNames().Length == 0)
				return false;

			try
			{
				foreach (var group in MetricsRegex.GetGroupNames())
				{
					MetricInfo info = Metrics.ContainsKey(group) ? Metrics[group] : new MetricInfo();

					if (double.TryParse(match.Groups[group].Value, out double value))
					{
						// The cast truncates, so a capture of '42.9' is stored as 42.
						info.RawValue = (int)value;
						info.Units = group;
						Metrics[group] = info;
					}
				}
			}
			catch
			{
				MetricsRegex = null;
			}

			return false;
		}

		/// <summary>
		/// Builds a user from the 'username', 'userid', 'sessionid' and optional 'endpoint'
		/// captures. Id falls back to the username when 'userid' did not capture, and a failed
		/// endpoint parse leaves RemoteEndpoint null. A user whose name or Id is already tracked is
		/// ignored, so duplicates raise no events. FirstUserJoins fires after UserJoins when the
		/// list grows from zero to one.
		/// </summary>
		private bool UserJoin(Match match)
		{
			IPEndPoint remoteEndpoint = null;
			if (match.Groups["endpoint"].Success)
				TryGetIPEndpoint(match.Groups["endpoint"].Value, out remoteEndpoint);

			var user = new SimpleUser
			{
				Name = match.Groups["username"].Value,
				Id = match.Groups["userid"].Success ? match.Groups["userid"].Value : match.Groups["username"].Value,
				JoinTime = DateTime.UtcNow,
				RemoteEndpoint = remoteEndpoint,
				SessionID = match.Groups["sessionid"].Value
			};

			if (Users.Exists(u => u.Name == user.Name || u.Id == user.Id))
			{
				// Probably shouldn't happen, but it's possible.
				return false;
			}

			Users.Add(user);
			UserJoins?.Invoke(this, new UserEventArgs(user));
			if (Users.Count == 1)
				FirstUserJoins?.Invoke(this, new UserEventArgs(user));

			return false;
		}

		/// <summary>
		/// Result of CheckApplicationInstalled as bit flags. The combined values are
		/// NotInstalled|WillInstall (6) and NotInstalled|CannotInstall (10), so callers test single
		/// flags with HasFlag.
		/// </summary>
		[Flags]
		private enum InstallationStatus
		{
			AlreadyInstalled = 1,
			NotInstalled = 2,
			WillInstall = 4,
			CannotInstall = 8,
			NotInstalledWillInstall = NotInstalled | WillInstall,
			NotInstalledCannotInstall = NotInstalled | CannotInstall,
		}

		/// <summary>
		/// Decides whether the executable exists and, if not, whether an update could supply it. An
		/// app with update sources that has never updated successfully is reported as needing
		/// installation without touching the disk, unless the StartApplication stage set the
		/// bypass. Otherwise the missing file fails when there are no update sources or the path is
		/// rooted, since an update cannot supply a system tool. In the remaining case it asks for
		/// an install.
		/// </summary>
		private ActionResult<InstallationStatus> CheckApplicationInstalled()
		{
			if (module.settings.App.UpdateSources.Any() && !module.settings.App.HasSuccessfullyUpdatedAtLeastOnce && !IgnoreUpdateStageInstallCheck)
			{
				return ActionResult<InstallationStatus>.Success(InstallationStatus.NotInstalledWillInstall);
			}

			IgnoreUpdateStageInstallCheck = false;

			var execName = module.platform.OS == SupportedOS.Windows ? module.settings.App.ExecutableWin : module.settings.App.ExecutableLinux;
			execName = module.settings.App.GetTemplatedValue(execName, module.platform.OS);

			// A '$PATH/' prefix means a PATH search: Substring(6) drops those six characters, so
			// '$PATH/tool' looks for 'tool'. Names without the prefix resolve against RootDir
			// unless they are rooted.
			if (execName.IsMatch(@"^\$PATH[\\\/]"))
			{
				// Search in env path for provided executable
				var execSearch = execName.Substring(6);
				var result = Utilities.GetEnvPathContaining(execSearch);
				if (string.IsNullOrEmpty(result))
					return ActionResult<InstallationStatus>.FailureReason($"Specified executable '{execSearch}' does not exist in $PATH.", InstallationStatus.NotInstalledCannotInstall);

				execName = result;
			}

			var exec = new FileInfo(Path.IsPathRooted(execName) ? execName : Path.Combine(module.settings.App.RootDir, execName));
			if (!exec.Exists)
			{
				if (!module.settings.App.UpdateSources.Any())
				{
					return ActionResult<InstallationStatus>.FailureReason($"Specified executable '{exec.FullName} does not exist.", InstallationStatus.NotInstalledCannotInstall);
				}
				else if (Path.IsPathRooted(execName))
				{
					module.log.Error($"Required system-level tool '{execName}' does not exist. Aborting startup.");
					return ActionResult<InstallationStatus>.FailureReason($"Required system-level tool '{execName}' does not exist - it may need to be installed manually by the user. Aborting startup.", InstallationStatus.NotInstalledCannotInstall);
				}

				module.log.Info($"Specified executable '{exec.FullName} does not exist. Updating application...");
				return ActionResult<InstallationStatus>.Success(InstallationStatus.NotInstalledWillInstall);
			}

			return ActionResult<InstallationStatus>.Success(InstallationStatus.AlreadyInstalled);
		}

		/// <summary>
		/// Builds the argument string from settings flagged IncludeInCommandLine. Plain settings
		/// are formatted with CommandLineParameterFormat from the parameter name and the current
		/// value. Flag settings add FlagValue, or DefaultValue when FlagValue is null, only when
		/// their value reads as true. Empty pieces are dropped before joining with
		/// CommandLineParameterDelimiter, and the platform template in GetCommandLineArgs wraps the
		/// result. An unparseable SteamCMD app id returns an empty string.
		/// </summary>
		private string GenerateCommandLineArgs()
		{
			var steamcmdAppUpdateStage = module.settings.App.UpdateSources.Find(src => src.UpdateSource == GenericModuleConfig.UpdateSteps.SteamCMD);
			int steamCmdAppId = 0;

			if (steamcmdAppUpdateStage != null && !int.TryParse(steamcmdAppUpdateStage.UpdateSourceData, out steamCmdAppId))
			{
				module.log.Error($"{steamcmdAppUpdateStage.UpdateSourceData} is not a valid app id for steam.");
				return String.Empty;
			}

			var argString = String.Join(
					module.settings.App.CommandLineParameterDelimiter,
					module.DynamicSettingSpecs
						.Where(s => s.IncludeInCommandLine)
						.Where(s => !s.SkipIfEmpty || !String.IsNullOrEmpty(module.Backing.ContainsKey(s.FieldName) ? module.Backing[s.FieldName] : s.FieldName))
						.Select(s =>
						{
							if (!s.IsFlagArgument)
								return String.Format(module.settings.App.CommandLineParameterFormat, s.ParamFieldName, module.Backing.ContainsKey(s.FieldName) ? module.Backing[s.FieldName] : String.Empty);

							if (module.Backing.ContainsKey(s.FieldName) && module.Backing[s.FieldName].GetBool())
								return s.FlagValue ?? s.DefaultValue;

							return String.Empty;
						})
						.Where(s => s != String.Empty));

			var args = module.settings.App.GetCommandLineArgs(module.platform.OS, argString);

			// Points the server's log output at the UDP listener. SetupProcess starts the listener
			// before calling this method, which is why UDPlog is set here. The address and port
			// are separated by a space when the SteamCMD app id is 90, and by a colon otherwise.
			if (module.settings.App.UDPLogger)
				args += $" +logaddress_add {UDPlog.ListeningIP}{(steamCmdAppId == 90 ? ' ' : ':')}{UDPlog.ListeningPort}";

			return args;
		}

		/// <summary>
		/// Creates the process object without starting it. The executable and working directory are
		/// resolved against the templated RootDir. Stdout and stderr are redirected only for a
		/// readable console, and stdin only for a writeable one. The environment gets a fresh
		/// instance id, the compatibility flags are copied onto the process, and both output
		/// streams go to one handler.
		/// </summary>
		private ActionResult SetupProcess()
		{
			// The UDP listener must exist before GenerateCommandLineArgs reads its address and
			// port, further down in this method.
			if (module.settings.App.UDPLogger)
				SetupUDPLogger();

			var execName = module.platform.OS == SupportedOS.Windows ? module.settings.App.ExecutableWin : module.settings.App.ExecutableLinux;
			execName = module.settings.App.GetTemplatedValue(execName, module.platform.OS);

			if (execName.IsMatch(@"^\$PATH[\\\/]"))
			{
				// Search in env path for provided executable
				var execSearch = execName.Substring(6);
				var result = Utilities.GetEnvPathContaining(execSearch);
				if (string.IsNullOrEmpty(result))
					return ActionResult.FailureReason($"Specified executable '{execSearch}' does not exist in $PATH.");

				execName = result;
			}

			var rootDir = module.settings.App.GetTemplatedValue(module.settings.App.RootDir, module.platform.OS);
			var workDir = module.settings.App.GetTemplatedValue(module.settings.App.WorkingDir, module.platform.OS);

			var exec = new FileInfo(Path.IsPathRooted(execName) ? execName : Path.Combine(rootDir, execName));
			var workingDir = new FileInfo(Path.IsPathRooted(workDir) ? workDir : Path.Combine(rootDir, workDir));

			// A new GUID for each start, formatted as 32 hex digits without dashes.
			var instanceId = Guid.NewGuid().ToString("N");
			ApplicationProcess = new AMPProcess()
			{
				StartInfo = new ProcessStartInfo
				{
					RedirectStandardOutput = module.settings.App.HasReadableConsole,
					RedirectStandardInput = module.settings.App.HasWriteableConsole,
					RedirectStandardError = module.settings.App.HasReadableConsole,
					ErrorDialog = false,
					UseShellExecute = false,
					CreateNoWindow = false,
					StandardErrorEncoding = module.settings.App.HasReadableConsole ? Encoding.UTF8 : null,
					StandardOutputEncoding = module.settings.App.HasReadableConsole ? Encoding.UTF8 : null,
					WorkingDirectory = workingDir.FullName,
					FileName = exec.FullName,
					Arguments = GenerateCommandLineArgs(),
					Environment =
					{
						["AMP_INSTANCE_ID"] = instanceId
					}
				},
				EnableRaisingEvents = true,
			};

			// Configured variables are applied after the instance id, so a variable with the same
			// name replaces it.
			module.settings.App.GetEnvironmentVariables(module.platform.OS)?.ForEach(kvp =>
			{
				ApplicationProcess.StartInfo.EnvironmentVariables[kvp.Key] = kvp.Value;
			});

			// Places the preload library in front of any existing value, so 'x.so' becomes
			// '<library>:x.so', and sets the two redirect variables to /home/amp and to a
			// .virtualhome folder under the current directory.
			if (module.settings.App.UseLinuxIOREDIR && module.platform.Virtualization != VirtualizationType.GenericContainer)
			{
				ApplicationProcess.StartInfo.EnvironmentVariables[LD_PRELOAD] =
					ApplicationProcess.StartInfo.EnvironmentVariables.ContainsKey(LD_PRELOAD) ? $"{ioredirPath}:" + ApplicationProcess.StartInfo.EnvironmentVariables[LD_PRELOAD] : ioredirPath;

				ApplicationProcess.StartInfo.EnvironmentVariables["AMP_IOREDIR_ORIGIN"] = "/home/amp";
				ApplicationProcess.StartInfo.EnvironmentVariables["AMP_IOREDIR_TARGET"] = Path.Combine(Environment.CurrentDirectory, ".virtualhome");
			}

			if (module.settings.App.Compatibility.HasFlag(GenericModuleConfig.CompatibilityModes.WindowsBufferedConsole))
			{
				ApplicationProcess.Win32RequiresConsoleAssistant = true;
			}

			if (module.settings.App.Compatibility.HasFlag(GenericModuleConfig.CompatibilityModes.LinuxBufferedConsole))
			{
				ApplicationProcess.LinuxRequiresBufferFix = true;
			}

			if (module.settings.App.Compatibility.HasFlag(GenericModuleConfig.CompatibilityModes.WindowsUnityCompatibility))
			{
				ApplicationProcess.Win32CAUnityCompatibility = true;
			}

			// Exited fires only because EnableRaisingEvents is set above.
			ApplicationProcess.Exited += ApplicationProcess_Exited;

			if (module.settings.App.HasReadableConsole)
			{
				ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;
				ApplicationProcess.ErrorDataReceived += ApplicationProcess_OutputDataReceived;
			}

			return ActionResult.Success;
		}

		/// <summary>
		/// SteamCMD progress callback. It sets Stopped once a progress event reports that the
		/// download finished or hit an error, which ends the Steaming state set by
		/// PerformUpdateStage.
		/// </summary>
		internal void ProgressChange(object sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
		{
			if (e.Finished || e.Error)
				State = ApplicationState.Stopped;
		}

		/// <summary>
		/// Applies the FilterMatch replacement to every match in the line; without a filter the
		/// line passes through unchanged.
		/// </summary>
		private string PreprocessOutput(string Input)
		{
			if (FilterMatch != null)
			{
				return FilterMatch.Replace(Input, module.settings.Console.FilterMatchReplacement);
			}

			return Input;
		}

		/// <summary>
		/// Shared by stdout and stderr, so both streams follow the IgnoreSTDOUT switch.
		/// </summary>
		private void ApplicationProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (!IgnoreSTDOUT)
				HandleOutput(e.Data);
		}

		/// <summary>
		/// Common sink for console lines, RCON replies and UDP log messages. Null or empty lines
		/// are dropped. The rest are filtered and offered to ProcessOutput, and a line is written
		/// to the console view and console log only when ProcessOutput returns false.
		/// </summary>
		private void HandleOutput(string data)
		{
			if (string.IsNullOrEmpty(data))
				return;

			var processedData = PreprocessOutput(data);

			if (!ProcessOutput(processedData))
			{
				var consoleEntry = new ConsoleEntry
				{
					Contents = processedData,
					Source = "Console",
					Type = "Console",
					Timestamp = DateTime.UtcNow
				};
				AddConsoleEntry(consoleEntry);
				module.log.ConsoleOutput(processedData);
			}
		}

		/// <summary>
		/// Ready-regex handler. It marks the app Started, resets the retry counter and closes the
		/// start task, and with IgnoreSTDOUTAfterRCON set it stops further stdout processing.
		/// </summary>
		private bool ApplicationReady(Match match)
		{
			State = ApplicationState.Started;
			StartAttempts = 0;

			CurrentTask?.End(TaskState.Completed);
			CurrentTask = null;

			if (module.settings.App.IgnoreSTDOUTAfterRCON)
				IgnoreSTDOUT = true;

			return false;
		}

		/// <summary>
		/// Classifies the exit by the state at the moment it happens: Stopping, Stopped, Restarting
		/// and PreSleeping are expected, and any other state is unexpected. Expected exits clear
		/// the retry counter. Unexpected ones count toward AutoRetryCount and restart until the
		/// limit is reached. State, users, the process reference and the RCON connection are reset
		/// before any restart, so Start sees Stopped.
		/// </summary>
		private async void ApplicationProcess_Exited(object sender, EventArgs e)
		{
			var process = sender as Process;
			if (process == null) return;

			var exitCode = process.ExitCode;

			var unexpectedExit = State != ApplicationState.Stopping &&
								 State != ApplicationState.Stopped &&
								 State != ApplicationState.Restarting &&
								 State != ApplicationState.PreSleeping;

			var doAppStartup = unexpectedExit || State == ApplicationState.Restarting;
			var doSleep = State == ApplicationState.PreSleeping;

			// A PreSleeping exit goes to Sleeping and every other exit to Stopped. The failure
			// cases below may then override this with Failed.
			State = doSleep ? ApplicationState.Sleeping : ApplicationState.Stopped;

			// Users are dropped without raising UserLeaves or LastUserLeaves.
			Users.Clear();

			ApplicationProcess = null;
			if (RCONClient?.Connected == true)
				RCONClient.Disconnect();

			if (unexpectedExit)
			{
				module.log.Warning($"The application stopped unexpectedly. Exit code {exitCode}");

				// The two exit codes named in the case comments end retries at once with Failed.
				// For other codes, with AutoRetryCount 3 the first two consecutive crashes restart
				// and the third marks the app Failed.
				switch (exitCode)
				{
					case -1073741515: // System doesn't have required runtimes.
						State = ApplicationState.Failed;
						module.log.Warning($"Required runtime is missing.");

						CurrentTask?.End(TaskState.Failed, "A required runtime is missing. This is likely to be a C++ or DirectX runtime. You can install them by running `ampinstmgr DownloadCPPRuntime` in an elevated command prompt.");
						StartAttempts = 0;
						return;

					case 137: // Out of memory
						State = ApplicationState.Failed;
						module.log.Warning($"Application was killed by the system. This usually means the system ran out of memory.");

						CurrentTask?.End(TaskState.Failed, "Application was killed by the system. This usually means the system ran out of memory.");
						StartAttempts = 0;
						return;

					default:
						StartAttempts++;

						if (StartAttempts >= module.settings.Limits.AutoRetryCount)
						{
							module.log.Warning($"Application failed to start {module.settings.Limits.AutoRetryCount} times, not restarting.");

							CurrentTask?.End(TaskState.Failed, $"Application failed to start {module.settings.Limits.AutoRetryCount} times consecutively.");
							State = ApplicationState.Failed;
							StartAttempts = 0;
							return;
						}

						CurrentTask?.End(TaskState.Failed, $"Application stopped unexpectedly with exit code {process.ExitCode}.");
						break;
				}
			}
			else
			{
				StartAttempts = 0;
				CurrentTask?.End(TaskState.Completed);
			}

			CurrentTask = null;

			// Cancelling stops a SetupRCON loop still waiting for this process, and a fresh source
			// replaces the cancelled one.
			if (CurrentStartupCancel != null)
			{
				CurrentStartupCancel.Cancel(false);
				CurrentStartupCancel = new CancellationTokenSource();
			}

			if (doSleep)
			{
				SleepServer.Sleep();
			}

			// Covers both a restart request and an unexpected exit under the retry limit. It waits
			// 3 seconds and then calls Start, which now finds the Stopped state.
			if (doAppStartup)
			{
				await Task.Delay(3000);
				Start();
			}
		}

		/// <summary>
		/// Refuses to start while any required setting is blank. A never-updated app goes through
		/// Update with StartAfterUpdate set, and the update calls Start again when it succeeds.
		/// Failed is reset to Stopped with a fresh retry counter, and Sleeping is treated as a
		/// manual wakeup. Only Stopped proceeds to DoAppStartup, and any exception from it is
		/// logged and reported as a generic failure.
		/// </summary>
		[ScheduleableTask("Start the application")]
		public ActionResult Start()
		{
			var missingRequiredSettings = module.DynamicSettingSpecs.Where(d => d.Required)
						.Where(d => string.IsNullOrWhiteSpace(module.settings.App.AppSettings.ValueOrDefault(d.FieldName, null)));

			if (missingRequiredSettings.Any())
				return ActionResult.FailureReason($"The following settings have no value, but are required for this application: " +
												  $"{String.Join(",", missingRequiredSettings.Select(m => m.DisplayName))}. Please fill in these settings before starting the server.",
												  module.settings.Meta.ExtraSetupStepsURI);

			// This is an unpleasant hack to let us perform a one-shot update before first startup.
			// Prevents stuff like the steamcmd plugin trying to update the application directory before
			// it's installed (and then having that removed). Also is just a general "is this ready to go" check
			if (!module.settings.App.HasSuccessfullyUpdatedAtLeastOnce)
			{
				StartAfterUpdate = true;
				return Update();
			}

			if (State == ApplicationState.Failed)
			{
				StartAttempts = 0;
				State = ApplicationState.Stopped;
			}

			if (State == ApplicationState.Sleeping)
			{
				SleepServer_Wakeup(this, new WakeupReasonEventArgs(GenericModuleConfig.SleepWakeupModes.ManualWake));
				return ActionResult.Success;
			}

			if (State == ApplicationState.Stopped)
			{
				{
					try
					{
						var appInstalledStatus = DoAppStartup();
						// A failed startup result marks the app Failed, which also lets the next
						// Start call proceed.
						if (!appInstalledStatus.Status)
						{
							State = ApplicationState.Failed;
						}
						return appInstalledStatus;
					}
					catch (Exception e)
					{
						module.log.WriteException(e);
						return ActionResult.FailureReason("AMP was unable to start the application. Possible causes may include insufficient permissions to load the executable, or the file not being correctly flagged as being an executable file. Check AMPs logs for more information.");
					}
				}
			}

			return ActionResult.FailureReason($"App not in proper state for startup. Expected Failed, Sleeping or Stopped. State was {State}");
		}

		/// <summary>
		/// Runs each PreStartStages entry in order through PerformUpdateStage and waits for any
		/// RunningTask it returns. A failed stage stops the sequence and marks the app Failed
		/// unless the stage has SkipOnFailure. An exception does the same even with SkipOnFailure.
		/// OneShot stages are removed only after every stage has passed.
		/// </summary>
		private async Task<ActionResult> RunPrestartTasks()
		{
			module.log.Debug("Running application pre-start tasks...");

			foreach (var stage in module.settings.App.PreStartStages)
			{
				// Pre-start tasks can be any valid step, including spawning a RunningTask (such as updating SteamCMD). If that's the case, we need to wait for
				// that to complete, which is the hackiness here.

				try
				{
					var preStartTask = await PerformUpdateStage(stage);
					if (preStartTask is RunningTask preRunningTask)
						await preRunningTask.WaitForCompletionAsync();

					if (!preStartTask.Status && !stage.SkipOnFailure)
					{
						State = ApplicationState.Failed;
						return ActionResult.FailureReason(preStartTask.Reason);
					}
				}
				catch (Exception e)
				{
					module.log.Error($"Error performing pre-start stage {stage.UpdateStageName}");
					module.log.WriteException(e);
					State = ApplicationState.Failed;
					return ActionResult.FailureReason("Error performing pre-start stage");
				}
			}

			// If OneShot is set to true for a pre-update (hook) stage, we don't want to re-run it in the future.
			module.settings.App.PreStartStages.RemoveAll(s => s.OneShot);

			module.log.Debug("Finished pre-start tasks.");

			return ActionResult.Success;
		}

		/// <summary>
		/// Performs one start attempt, in a set order. A missing app is handed to Update, which
		/// starts it afterwards. Then come the admin password, the IP binding checks and the
		/// process setup, and settings are saved. The process launches only after the pre-start
		/// stages pass, and how it becomes Started depends on ApplicationReadyMode.
		/// </summary>
		private ActionResult DoAppStartup(bool IsUpdating = false)
		{
			IgnoreSTDOUT = false;
			var appInstalledStatus = CheckApplicationInstalled();

			if (!appInstalledStatus.Result.HasFlag(InstallationStatus.AlreadyInstalled))
			{
				// WillInstall means Update can supply the missing executable, and StartAfterUpdate
				// makes that update start the app when it finishes. A CannotInstall result is
				// returned unchanged.
				StartAfterUpdate = appInstalledStatus.Result.HasFlag(InstallationStatus.WillInstall);
				if (!StartAfterUpdate) return appInstalledStatus;

				return Update();
			}

			if (appInstalledStatus.Result == InstallationStatus.NotInstalledCannotInstall)
			{
				State = ApplicationState.Failed;
				return appInstalledStatus;
			}

			State = ApplicationState.PreStarting;

			// With UseRandomAdminPassword, a new 32-hex-digit password is made when none is stored
			// or PersistRandomPassword is off. It is set before SetupProcess, so the arguments and
			// the RCON login below use the new value.
			if (module.settings.App.UseRandomAdminPassword)
			{
				if (string.IsNullOrWhiteSpace(module.settings.App.RemoteAdminPassword) || !module.settings.App.PersistRandomPassword)
					module.settings.App.RemoteAdminPassword = Guid.NewGuid().ToString("n");
			}

			// Any and loopback bindings are rejected only when ForceIPBinding is set. An IPv6
			// binding is rejected when the app does not support IPv6.
			if (IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.Any) ||
				IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.IPv6Any) ||
				IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.Loopback) ||
				IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.IPv6Loopback))
			{
				if (module.settings.App.ForceIPBinding)
				{
					State = ApplicationState.Failed;
					return ActionResult.FailureReason("You must select a specific IP address for this server to function correctly in AMP. Loopback/Any IP addresses are not supported. You can change this setting under Configuration -> Security and Privacy -> Application IP Binding.");
				}
			}

			if (IPAddress.Parse(module.settings.App.ApplicationIPBinding).AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !module.settings.App.SupportsIPv6)
			{
				State = ApplicationState.Failed;
				return ActionResult.FailureReason("You must select an IPv4 address for this server to function correctly in AMP. You can change this setting under Configuration -> Security and Privacy -> Application IP Binding.");
			}

			var setupResult = SetupProcess();
			if (!setupResult.Status)
				return setupResult;

			module.SaveChanges(null, null);

			// Pre-start stages run after the process object is built and settings are saved, but
			// before the process is launched. A failure here returns without starting it.
			var preStartTaskResult = RunPrestartTasks().UnwrapTask();

			if (!preStartTaskResult.Status)
				return preStartTaskResult;

			try
			{
				ApplicationProcess.Start();
			}
			catch
			{
				State = ApplicationState.Failed;
				throw;
			}

			// BeginOutputReadLine and BeginErrorReadLine need a started process with redirected
			// streams, so they come after Start and only for a readable console.
			if (module.settings.App.HasReadableConsole)
			{
				ApplicationProcess.BeginOutputReadLine();
				ApplicationProcess.BeginErrorReadLine();
			}

			State = ApplicationState.Starting;
			// Without a ready indicator the app counts as Started as soon as it launches.
			// Otherwise a start task is shown unless RapidStartup is set, and the ready regex or
			// RCON later moves the state to Started.
			if (module.settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.None)
				State = ApplicationState.Started;

			else if (!module.settings.App.RapidStartup && CurrentTask == null)
				CurrentTask = module.taskManager.CreateTask($"Starting {module.settings.App.DisplayName}...", "", false, true, true, null, false, false);

			// Each start gets its own token so that an exit can abort this RCON setup. SetupRCON
			// is async void and this call does not wait for it.
			if (RCONClient != null)
			{
				CurrentStartupCancel = new CancellationTokenSource();
				SetupRCON(CurrentStartupCancel.Token);
			}

			// Child-process monitoring runs only on non-Windows systems, and inline:
			// SetupChildProcessMonitor can hold this call for about 30 seconds of polling.
			if (!string.IsNullOrWhiteSpace(module.settings.App.MonitorChildProcessName))
			{
				if (module.platform.OS != SupportedOS.Windows)
				{
					ToMonitor = null;
					SetupChildProcessMonitor();
				}
			}

			// The StartApplication update stage passes true and leaves the app in Configuring, so
			// the update keeps control of the state.
			if (IsUpdating)
				State = ApplicationState.Configuring;

			return ActionResult.Success;
		}

		/// <summary>
		/// Finds the server process when the launched process is a wrapper. Up to 10 attempts, 3
		/// seconds apart, list all processes with ps as pid, resident memory and command line.
		/// Commands are matched against the templated MonitorChildProcessName regex, and the match
		/// with the most memory is chosen. With MonitorDirectChildOnly, candidates must be
		/// descendants of the launched process, and having none ends the search. The choice goes to
		/// UpdateMonitorProc and is kept in ToMonitor.
		/// </summary>
		private void SetupChildProcessMonitor()
		{
			for (int i = 0; i < 10; i++)
			{
				try
				{
					// We poll 10 times, as the process doesn't spawn its child (which we monitor) right away -
					// it spawns everything else first.
					Thread.Sleep(3000);

					var childProcesses = Enumerable.Empty<Process>();

					if (module.settings.App.MonitorDirectChildOnly)
					{
						childProcesses = ApplicationProcess?.GetChildren().Flatten(p => p.GetChildren()) ?? Enumerable.Empty<Process>();
						// The "flatten" here is just in case the launcher script for the app itself is the direct child, which is possible.

						if (!childProcesses.Any())
						{
							module.log.Debug($"Process ID {ApplicationProcess.Id} has no children to monitor.");
							return;
						}
					}

					var psOutput = Utilities.GetUtilityOutput("ps", "-eo pid,rss,cmd --no-headers", Environment.CurrentDirectory, null, false, 5000, null);
					var splitOutput = psOutput.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

					var regexTarget = new Regex(module.settings.App.GetEscapedTemplatedValue(module.settings.App.MonitorChildProcessName, module.platform.OS));
					module.log.Debug($"Looking for child process with regex: '{regexTarget}'");
					if (module.settings.App.DumpFullChildProcessTree)
					{
						module.log.Debug($"Full process list:\n{psOutput}");
					}

					int pidFound = 0;
					int largestMemFound = 0;
					foreach (var line in splitOutput)
					{
						// Splits a ps line such as '  1234  56789 ./server -x' into pid 1234,
						// resident size 56789 kB and the command text.
						var lineRegex = new Regex(@"^\s*(\d+) \s*(\d+) (.+?)$");
						var lineMatch = lineRegex.Match(line);
						if (lineMatch.Success)
						{
							var thisPid = lineMatch.Groups[1].Value;
							var memMatch = regexTarget.Match(lineMatch.Groups[3].Value);
							if (memMatch.Success && int.TryParse(thisPid, out var intPid) && intPid != 0)
							{
								int.TryParse(lineMatch.Groups[2].Value, out var ramUsageKb);
								// Only a strictly larger memory figure replaces the current pick,
								// so ties keep the earlier line and a process reporting 0 kB is
								// never picked.
								if (ramUsageKb > largestMemFound)
								{
									if (module.settings.App.MonitorDirectChildOnly && !childProcesses.FirstOrDefault(p => p.Id == intPid).NotNull())
									{
										module.log.Debug($"Process ID {intPid} is not found in any child process ID and GenericModule.App.MonitorDirectChildOnly is set to 'true'.");
										continue;
									}

									largestMemFound = int.Parse(lineMatch.Groups[2].Value);
									pidFound = intPid;
								}
							}
						}
					}

					if (pidFound != 0)
					{
						try
						{
							// The process may have exited since ps ran. A failure here moves on to
							// the next attempt.
							ToMonitor = Process.GetProcessById(pidFound);
						}
						catch
						{
							Utilities.DefaultLogger.Warning($"Tried to get information for PID {pidFound}, but failed.");
							// If our chosen "pidFound" child is no longer running, try again.
							continue;
						}

						if (ToMonitor != null)
						{
							ApplicationProcess.UpdateMonitorProc(ToMonitor);
							module.log.Debug($"Updated monitoring process to {ToMonitor.Id} ({ToMonitor.ProcessName})");
							break;
						}
					}
				}
				catch
				{
					module.log.Warning("Failed to update child process.");
				}

				if (ToMonitor != null)
					break;
			}

			if (ToMonitor == null)
				module.log.Debug("Failed to find a child process to monitor.");
		}

		/// <summary>
		/// Password sent to RCON, shaped by AdminLoginTransform: an MD5 hash in upper- or
		/// lower-case hex, LoginTransformPrefix followed by the password, or the plain password.
		/// </summary>
		private string TransformedPassword
		{
			get
			{
				switch (module.settings.App.AdminLoginTransform)
				{
					case GenericModuleConfig.RCONPasswordTransform.MD5_Upper:
						return Utilities.CalculateStringMD5Sum(module.settings.App.RemoteAdminPassword).ToUpperInvariant();

					case GenericModuleConfig.RCONPasswordTransform.MD5_Lower:
						return Utilities.CalculateStringMD5Sum(module.settings.App.RemoteAdminPassword).ToLowerInvariant();

					case GenericModuleConfig.RCONPasswordTransform.Prefix:
						return module.settings.App.LoginTransformPrefix + module.settings.App.RemoteAdminPassword;

					default:
						return module.settings.App.RemoteAdminPassword;
				}
			}
		}

		/// <summary>
		/// Connects the RCON client to the bound address, or to loopback when bound to Any, after
		/// RCONConnectDelaySeconds. It then polls StartupCheck every 5 seconds up to 1440 times,
		/// which is 7200 seconds or 2 hours. In RCONConnected ready mode, reaching that limit marks
		/// the app Failed, while a successful check marks it Started. Cancellation through the
		/// token, which ApplicationProcess_Exited triggers, ends the method quietly.
		/// </summary>
		private async void SetupRCON(CancellationToken CancelToken)
		{
			module.log.Debug($"Setting up {RCONClient.GetType().Name} RCON...");

			try
			{
				var host = IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.Any) ? IPAddress.Loopback : IPAddress.Parse(module.settings.App.ApplicationIPBinding);

				await Task.Delay(TimeSpan.FromSeconds(module.settings.App.RCONConnectDelaySeconds), CancelToken);

				await RCONClient.Connect(host, RCONPort, TransformedPassword, CancelToken, "");

				// If ApplicationReadyMode is set to RCONConnected, this may take quite a while. Some servers take a good few minutes to load up.
				int connectionChecks = 0;
				// StartupCheck is polled even when readiness is not tied to RCON, so a slow server
				// keeps this loop alive until it connects, the limit passes or the token is
				// cancelled.
				while (!RCONClient.StartupCheck && connectionChecks < 1440)
				{
					await Task.Delay(5000, CancelToken);
					if (CancelToken.IsCancellationRequested)
					{
						module.log.Debug("Cancelled RCON setup due to cancellation.");
						return;
					}
					connectionChecks++;
				}

				if (module.settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.RCONConnected && connectionChecks >= 1440)
				{
					module.log.Warning("RCON failed to connect after 2 hours. Aborting.");
					State = ApplicationState.Failed;
					return;
				}

				if (module.settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.RCONConnected)
				{
					CurrentTask?.End(TaskState.Completed);
					State = ApplicationState.Started;
				}

				// In RegexMatch mode ApplicationReady makes this switch instead.
				if (module.settings.App.ApplicationReadyMode != GenericModuleConfig.ReadyIndicator.RegexMatch && module.settings.App.IgnoreSTDOUTAfterRCON)
					IgnoreSTDOUT = true;
			}
			catch (OperationCanceledException)
			{
				if (CancelToken.IsCancellationRequested)
					module.log.Debug("Cancelled RCON setup due to cancellation.");
			}
		}

		/// <summary>
		/// Only the packet body goes through HandleOutput.
		/// </summary>
		private void RCONClient_RConDataReceived(object sender, IRconPacket e) => HandleOutput(e.Body);
		/// <summary>
		/// Replaces any previous listener with a new one on the bound address, or on loopback for
		/// Any. Its messages pass the same IgnoreSTDOUT check as console output. If listening
		/// fails, the app is marked Failed and the exception is rethrown, and Start's catch reports
		/// it through SetupProcess and DoAppStartup.
		/// </summary>
		private void SetupUDPLogger()
		{
			if (UDPlog != null)
			{
				UDPlog.Dispose();
				UDPlog = null;
			}

			var host = IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.Any) ? IPAddress.Loopback : IPAddress.Parse(module.settings.App.ApplicationIPBinding);

			try
			{
				UDPlog = new UDPlogger(host);
				UDPlog.MessageReceived += UDPlogger_MessageReceived;
				UDPlog.Listen();

				module.log.Debug($"UDP logger listener started on {UDPlog.ListeningIP}:{UDPlog.ListeningPort}");
			}
			catch
			{
				State = ApplicationState.Failed;
				throw;
			}
		}

		private void UDPlogger_MessageReceived(object sender, string e)
		{
			if (!IgnoreSTDOUT)
				HandleOutput(e);
		}

		/// <summary>
		/// Graceful stop using the configured ExitMethod, without restarting or sleeping
		/// afterwards.
		/// </summary>
		[ScheduleableTask("Stop the application")]
		public void Stop() => StopApplication(false, false);

		public override bool SupportsSleep => module.settings.App.SupportsUniversalSleep;

		/// <summary>
		/// From Stopped it goes straight to Sleeping and hands control to the sleep server. From
		/// Started it sets PreSleeping and stops the app, and ApplicationProcess_Exited then
		/// switches to Sleeping and starts the sleep server. It throws when universal sleep is not
		/// supported.
		/// </summary>
		public ActionResult Sleep()
		{
			if (!module.settings.App.SupportsUniversalSleep)
				throw new NotSupportedException();

			if (State == ApplicationState.Sleeping || State == ApplicationState.PreSleeping)
				return ActionResult.FailureReason("Server is already sleeping or preparing to sleep.");

			if (!SleepServer.IsAvailable)
				return ActionResult.FailureReason("Sleep server is not ready (Has the application been started at least once?)");

			switch (State)
			{
				case ApplicationState.Stopped:
					State = ApplicationState.Sleeping;
					return SleepServer.Sleep();

				case ApplicationState.Started:
					State = ApplicationState.PreSleeping;
					StopApplication(false, true);
					return ActionResult.Success;

				default:
					return ActionResult.FailureReason($"The server can only be put to sleep from either the 'Stopped' or 'Ready' states. Current state is {State}");
			}
		}

		/// <summary>
		/// Stops with the Restarting state, so ApplicationProcess_Exited starts the app again once
		/// the process ends.
		/// </summary>
		[ScheduleableTask("Restart the application")]
		public void Restart() => StopApplication(true, false);

		/// <summary>
		/// Does nothing when the app is already Stopped or has no process. It sets Restarting,
		/// PreSleeping or Stopping, which ApplicationProcess_Exited later reads to decide what
		/// follows. Then it asks the process to exit through the configured ExitMethod and
		/// disconnects RCON. With a positive ExitTimeout, it also starts a watchdog that kills the
		/// process if it outlives the timeout.
		/// </summary>
		public void StopApplication(bool andRestart = false, bool andSleep = false)
		{
			if (State != ApplicationState.Stopped && ApplicationProcess != null)
			{
				State = andRestart ? ApplicationState.Restarting : andSleep ? ApplicationState.PreSleeping : ApplicationState.Stopping;

				if (CurrentTask == null)
					CurrentTask = module.taskManager.CreateTask($"{State} {module.settings.App.DisplayName}...", "", false, true, true, null, false, false);

				switch (module.settings.App.ExitMethod)
				{
					// Closing stdin signals end of input. Like the other stdin methods it needs
					// redirected stdin, which only a writeable console gets; otherwise nothing is
					// sent and only ExitTimeout can end the process.
					case GenericModuleConfig.ExitMethod.EndStream:
						if (ApplicationProcess.StartInfo.RedirectStandardInput)
							ApplicationProcess.StandardInput.Close();

						break;

					// The stdin methods write single control characters: ESC (27), Ctrl+C (3) or
					// Ctrl+D (4). Ctrl+C is also raised as a console control event on Windows.
					case GenericModuleConfig.ExitMethod.Esc:
						if (ApplicationProcess.StartInfo.RedirectStandardInput)
							ApplicationProcess.StandardInput.Write((char)27);

						break;

					case GenericModuleConfig.ExitMethod.CtrlC:
						if (ApplicationProcess.StartInfo.RedirectStandardInput)
						{
							ApplicationProcess.StandardInput.Write((char)3);

							if (module.platform.OS == SupportedOS.Windows)
								ApplicationProcess.SendWin32CTRLC();
						}

						break;

					case GenericModuleConfig.ExitMethod.CtrlD:
						if (ApplicationProcess.StartInfo.RedirectStandardInput)
							ApplicationProcess.StandardInput.Write((char)4);

						break;

					case GenericModuleConfig.ExitMethod.Kill:
						Kill();
						break;

					case GenericModuleConfig.ExitMethod.String:
						// Regex.Unescape turns escapes written in the setting, such as \n, into
						// real characters. WriteLine routes the string by AdminMethod, so it goes
						// to RCON when RCON is the admin method.
						WriteLine(Regex.Unescape(module.settings.App.ExitString));
						break;

					case GenericModuleConfig.ExitMethod.WM_CLOSE:
						ApplicationProcess.CloseMainWindow();
						break;

					case GenericModuleConfig.ExitMethod.WM_QUIT:
						WinQuit();
						break;

					// Writes ExitString into ExitFile under RootDir. Write errors are ignored,
					// which leaves only the timeout to end the process.
					case GenericModuleConfig.ExitMethod.WriteToFile:
						try
						{
							System.IO.File.WriteAllText(Path.Combine(module.settings.App.RootDir, module.settings.App.ExitFile), module.settings.App.ExitString);
						}
						catch
						{ }
						break;

					// Takes the Windows quit path on Windows and sends SIGINT elsewhere.
					case GenericModuleConfig.ExitMethod.OS_CLOSE:
						if (module.platform.OS == SupportedOS.Windows)
							WinQuit();
						else
							SendSignal(GenericModuleConfig.ExitMethod.SIGINT);
						break;

					case GenericModuleConfig.ExitMethod.SIGINT:
					case GenericModuleConfig.ExitMethod.SIGTERM:
					case GenericModuleConfig.ExitMethod.SIGKILL:
						SendSignal(module.settings.App.ExitMethod);
						break;
				}

				RCONClient?.Disconnect();

				if (module.settings.App.ExitTimeout > 0)
					HandleExitTimeout(module.settings.App.ExitTimeout);
			}
		}

		/// <summary>
		/// Sends Ctrl+C and runs taskkill for the process id. After 2.5 seconds it kills the
		/// process if it still has not exited.
		/// </summary>
		private void WinQuit()
		{
			if ((State != ApplicationState.Stopped) && (ApplicationProcess != null))
			{
				ApplicationProcess.SendWin32CTRLC();

				Utilities.RunUtility("taskkill.exe", $"/F /IM /PID {ApplicationProcess.Id}");

				// Fallback in case CTRL+C somehow didn't work
				Task.Run(async () =>
				{
					await Task.Delay(2500);
					if (!ApplicationProcess.HasExited)
						ApplicationProcess.Kill();
				});
			}
		}

		/// <summary>
		/// Waits up to the given seconds (seconds × 1000 ms) for the exit. If the process is still
		/// running it is killed, after SIGKILL to the tree on Linux. ApplicationProcess can become
		/// null meanwhile because the Exited handler clears it, hence the null-conditional calls.
		/// Any exception also ends in Kill.
		/// </summary>
		private async void HandleExitTimeout(int seconds)
		{
			try
			{
				if (State != ApplicationState.Stopped && ApplicationProcess != null)
				{
					await ApplicationProcess.WaitForExitAsync(seconds * 1000);

					if (ApplicationProcess?.HasExited == false)
					{
						module.log.Warning($"Application failed to stop after {seconds} seconds. Terminating...");

						if (module.platform.OS == SupportedOS.Linux)
							SendSignal(GenericModuleConfig.ExitMethod.SIGKILL);

						ApplicationProcess?.Kill();
					}
				}
			}
			catch
			{
				ApplicationProcess?.Kill();
			}
		}

		/// <summary>
		/// Sends a Unix signal by running kill with the enum name, for example '-SIGTERM 4321'.
		/// Descendants of the monitored process are signalled first, then the launched process. If
		/// the tree walk throws, the monitored and launched processes are killed outright.
		/// </summary>
		private void SendSignal(GenericModuleConfig.ExitMethod method)
		{
			try
			{
				// Kill the child(ren) first, so mono/wine doesn't complain about the server going away
				KillChildProcesses(method);

				try
				{
					Utilities.RunUtility(Utilities.UnixUtils.Kill, $"-{method} {ApplicationProcess.Id}");
				}
				catch (Exception ex)
				{
					module.log.Debug($"Error sending signal to process {ApplicationProcess.Id}");
					module.log.WriteException(ex);
				}
			}
			catch (Exception ex)
			{
				module.log.Debug("Error sending signal to process tree.");
				module.log.WriteException(ex);

				if (ToMonitor?.HasExited == false)
					ToMonitor.Kill();

				if (ApplicationProcess?.HasExited == false)
					ApplicationProcess?.Kill();
			}
		}

		/// <summary>
		/// Without a monitored process nothing is signalled here. Otherwise each descendant of the
		/// monitored process is signalled one second apart, then the monitored process itself, then
		/// each descendant of the launched process, also one second apart. A deep tree can
		/// therefore hold the caller for several seconds.
		/// </summary>
		private void KillChildProcesses(GenericModuleConfig.ExitMethod method)
		{
			if (ToMonitor == null)
				return;

			var children = ToMonitor.GetChildren().Flatten(p => p.GetChildren());
			foreach (var child in children)
			{
				try
				{
					Utilities.RunUtility(Utilities.UnixUtils.Kill, $"-{method} {child.Id}");
				}
				catch (Exception ex)
				{
					module.log.Debug($"Error sending signal to process {child.Id} ({child.ProcessName})");
					module.log.WriteException(ex);
				}

				Thread.Sleep(1000);
			}

			try
			{
				Utilities.RunUtility(Utilities.UnixUtils.Kill, $"-{method} {ToMonitor.Id}");
			}
			catch (Exception ex)
			{
				module.log.Debug($"Error sending signal to process {ToMonitor.Id}");
				module.log.WriteException(ex);
			}
			var applicationChildren = ApplicationProcess?.GetChildren().Flatten(p => p.GetChildren());
			if (applicationChildren == null)
				return;
			foreach (var child in applicationChildren)
			{
				try
				{
					Utilities.RunUtility(Utilities.UnixUtils.Kill, $"-{method} {child.Id}");
				}
				catch (Exception ex)
				{
					module.log.Debug($"Error sending signal to process {child.Id} ({child.ProcessName})");
					module.log.WriteException(ex);
				}

				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Forced stop that sets Stopping first, so the resulting exit counts as expected and does
		/// not restart. On Linux the whole tree gets SIGKILL before Process.Kill. When there is no
		/// process object, no Exited event will follow, so the state is set to Stopped here.
		/// </summary>
		public void Kill()
		{
			if (State != ApplicationState.Stopped)
			{
				RCONClient?.Disconnect();

				State = ApplicationState.Stopping;

				if (module.platform.OS == SupportedOS.Linux)
					SendSignal(GenericModuleConfig.ExitMethod.SIGKILL);

				ApplicationProcess?.Kill();

				if (ApplicationProcess == null)
					State = ApplicationState.Stopped;
			}
		}

		public int MaxUsers { get { return module.settings.App.MaxUsers; } }
		public string ApplicationName { get { return module.settings.App.DisplayName; } }
		public string ModuleName { get { return "Generic Module"; } }

		/// <summary>
		/// Routes a command by AdminMethod: STDIO writes a line to stdin and flushes it,
		/// PinballWizard ignores it, and every other method sends it through the RCON client.
		/// Nothing is sent while Stopped or without a process.
		/// </summary>
		[ScheduleableTask("Send a command to rcon/console")]
		public void WriteLine(string message)
		{
			if (State == ApplicationState.Stopped || ApplicationProcess == null)
				return;

			switch (module.settings.App.AdminMethod)
			{
				case GenericModuleConfig.AdminMethods.STDIO:
					if (ApplicationProcess.StartInfo.RedirectStandardInput)
					{
						ApplicationProcess.StandardInput.WriteLine(message);
						ApplicationProcess?.StandardInput.Flush();
					}
					else
					{
						module.log.Error("Tried to send to STDIO on a process that does not receive console input.");
					}
					break;

				case GenericModuleConfig.AdminMethods.PinballWizard:
					break;

				default:
					if (RCONClient == null)
					{
						module.log.Error("RCONClient isn't set up!");
						break;
					}
					module.log.Debug($"Sending RCON command: {message}");
					RCONClient.SendMessage(message).UnwrapTask();
					break;
			}
		}

		/// <summary>
		/// Users tracked from join and leave lines. The list is cleared whenever the process exits.
		/// </summary>
		public List<SimpleUser> Users { get; private set; }

		/// <summary>
		/// These events are raised by the join, leave and chat handlers while output is read.
		/// </summary>
		[ScheduleableEvent("A user joins the server")]
		public event EventHandler<UserEventArgs> UserJoins;
		[ScheduleableEvent("A user leaves the server")]
		public event EventHandler<UserEventArgs> UserLeaves;
		[ScheduleableEvent("The first user joins the server")]
		public event EventHandler<UserEventArgs> FirstUserJoins;
		[ScheduleableEvent("The last user leaves the server")]
		public event EventHandler<UserEventArgs> LastUserLeaves;
		[ScheduleableEvent("A user sends a chat message")]
		public event EventHandler<UserChatEventArgs> PlayerChats;

		/// <summary>
		/// Plugin-supplied updater used by the DelegateToPlugin stage. While it is null, that stage
		/// fails.
		/// </summary>
		internal IUpdateProvider UpdateProvider { get; set; }

		/// <summary>
		/// Runs one update or pre-start stage on a templated copy, so templating never changes the
		/// stored stage. A stage with UpdateSourceConditionSetting runs only when that setting's
		/// value equals UpdateSourceConditionValue exactly. Otherwise it is skipped and reported as
		/// success. Data, Args, Target and Version mean different things for each step type, as
		/// noted on the cases. Some results are RunningTask instances, which the callers wait on.
		/// </summary>
		public async Task<ActionResult> PerformUpdateStage(GenericModuleConfig.UpdateSourceInfo Stage)
		{
			// Because the update source file is stored on disk as a sublcass of the update stage, re-templating the update source
			// isn't possible in-place, so we copy it.
			var source = Stage.Clone();
			source.UpdateSourceData = module.settings.App.GetTemplatedValue(source.UpdateSourceData, module.platform.OS);
			source.UpdateSourceArgs = module.settings.App.GetTemplatedValue(source.UpdateSourceArgs, module.platform.OS);

			source.UpdateSourceVersion = module.settings.App.GetTemplatedValue(source.UpdateSourceVersion, module.platform.OS);
			source.UpdateSourceTarget = module.settings.App.GetTemplatedValue(source.UpdateSourceTarget, module.platform.OS);

			if (module.Backing == null)
				return ActionResult.FailureReason("DEVELOPER ATTENTION: Backing store is missing.");

			if (!string.IsNullOrWhiteSpace(source.UpdateSourceConditionSetting))
			{
				if (!module.Backing.ContainsKey(source.UpdateSourceConditionSetting) || (module.Backing[source.UpdateSourceConditionSetting] != source.UpdateSourceConditionValue))
				{
					module.log.Debug($"Skipping update stage {source.UpdateStageName} because " +
									 $"condition {source.UpdateSourceConditionSetting} is not met.");
					return ActionResult.Success;
				}
			}

			module.log.Debug($"Running update/pre-start stage {source}");
			switch (source.UpdateSource)
			{
				case GenericModuleConfig.UpdateSteps.None:
					break;

				case GenericModuleConfig.UpdateSteps.FetchURL:
					return await DownloadAndUnpack(source);

				// Copies Args (source) to Data (destination) when overwriting is allowed or Data
				// does not exist yet. A missing source fails the stage. With UnzipUpdateSource the
				// file at Data is then extracted, even if the copy was skipped.
				case GenericModuleConfig.UpdateSteps.CopyFilePath:

					if (source.OverwriteExistingFiles || !File.Exists(source.UpdateSourceData))
					{
						if (!File.Exists(source.UpdateSourceArgs))
						{
							return ActionResult.FailureReason($"${source.UpdateSourceArgs} does not exist.");
						}
						File.Copy(source.UpdateSourceArgs, source.UpdateSourceData, true);
					}

					if (source.UnzipUpdateSource)
					{
						return await ExtractArchive(source, source.UpdateSourceData);
					}

					return ActionResult.Success;

				// Data is the server app id and Args an optional client app id that defaults to
				// it. Extra is an optional mod name, Version the beta tag and Target the install
				// directory. A non-numeric id fails the stage.
				case GenericModuleConfig.UpdateSteps.SteamCMD:
					if (module.steam == null)
					{
						module.log.Error("Steam helper is not available, cannot perform update.");
						return ActionResult.FailureReason("Steam helper not available");
					}

					State = ApplicationState.Steaming;

					if (!int.TryParse(source.UpdateSourceData, out var steamAppId))
					{
						return ActionResult.Failure;
					}

					var clientAppId = steamAppId;

					if (!string.IsNullOrWhiteSpace(source.UpdateSourceArgs) && !int.TryParse(source.UpdateSourceArgs, out clientAppId))
					{
						return ActionResult.Failure;
					}

					var modName = !string.IsNullOrWhiteSpace(source.UpdateSourceExtra) ? source.UpdateSourceExtra : null;

					module.steam.SteamWorkshopInstallDir = module.settings.App.GetTemplatedValue(module.settings.App.SteamWorkshopDownloadLocation, module.platform.OS);
					module.steam.InstallDir = source.UpdateSourceTarget;
					module.steam.ForceWindowsDownload = source.ForceDownloadPlatform == SupportedOS.Windows;
					module.steam.CurrentApp = new Steamcmdhelper.AppInfo
					{
						AnonymousLogin = module.settings.App.SteamUpdateAnonymousLogin,
						ID = steamAppId,
						Srcds = false,
						SteamCMD = true,
						ClientAppID = clientAppId,
						ModName = modName,
						Server = module.settings.App.DisplayName,
						Args = String.Empty,
						ForceLogin = module.settings.App.SteamForceLoginPrompt,
						BetaTag = module.settings.App.GetTemplatedValue(source.UpdateSourceVersion, module.platform.OS),
					};

					// Waits for the SteamCMD task and returns it, so the caller sees its final
					// status.
					var task = module.steam.UpdateAndInstallApplication(module.settings.App.DisplayName, module.settings.App.GetTemplatedValue(source.UpdateSourceVersion, module.platform.OS));
					await task.WaitForCompletionAsync();
					return task;

				case GenericModuleConfig.UpdateSteps.Executable:
					return RunUpdateExecutable(source);

				case GenericModuleConfig.UpdateSteps.GithubRelease:
					return await DownloadGithubRelease(source);

				// Runs chmod +x on Args from RootDir. This works only on Linux, and a non-zero
				// exit code fails the stage.
				case GenericModuleConfig.UpdateSteps.SetExecutableFlag:
					if (module.platform.OS == SupportedOS.Linux)
					{

						var ReturnCode = Utilities.RunUtility(Utilities.UnixUtils.Chmod, "+x \"" + source.UpdateSourceArgs + "\"", module.settings.App.RootDir);
						return ReturnCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"chmod returned code {ReturnCode}");
					}
					return ActionResult.FailureReason("Not supported on this platform.");

				// Creates a symlink named Data that points at Args, run from RootDir. An existing
				// directory at Data counts as already done.
				case GenericModuleConfig.UpdateSteps.CreateSymlink:
					if (module.platform.OS == SupportedOS.Linux)
					{
						if (Directory.Exists(Path.Combine(module.settings.App.RootDir, source.UpdateSourceData)))
						{
							return ActionResult.Success;
						}

						var ReturnCode = Utilities.RunUtility(Utilities.UnixUtils.Ln, "-s \"" + source.UpdateSourceArgs + "\" \"" + source.UpdateSourceData + "\"", module.settings.App.RootDir);
						return ReturnCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"ln returned code {ReturnCode}");
					}
					return ActionResult.FailureReason("Not supported on this platform.");

				case GenericModuleConfig.UpdateSteps.GitRepo:
					var gitTask = ClonePullGitRepo(source);
					await gitTask.WaitForCompletionAsync();
					return gitTask;

				// Data is the URL of a JSON document and Args a JSON path into it.
				case GenericModuleConfig.UpdateSteps.FetchURLfromJQ:
					return await DownloadFromJQ(source);

				// Writes Data as the text of file Args, unless the file exists and overwriting is
				// off.
				case GenericModuleConfig.UpdateSteps.CreateFile:
					if (source.OverwriteExistingFiles || !File.Exists(source.UpdateSourceArgs))
					{
						File.WriteAllText(source.UpdateSourceArgs, source.UpdateSourceData);
					}
					return ActionResult.Success;

				case GenericModuleConfig.UpdateSteps.ExtractArchive:
					return await ExtractArchive(source, source.UpdateSourceData);

				// Moves file Args to Data, deleting an existing Data first. With overwriting off
				// and Data present, nothing happens.
				case GenericModuleConfig.UpdateSteps.MoveFile:
					if (source.OverwriteExistingFiles || !File.Exists(source.UpdateSourceData))
					{
						if (File.Exists(source.UpdateSourceData))
							File.Delete(source.UpdateSourceData);

						File.Move(source.UpdateSourceArgs, source.UpdateSourceData);
					}
					return ActionResult.Success;

				case GenericModuleConfig.UpdateSteps.CreateDirectory:
					Directory.CreateDirectory(source.UpdateSourceArgs);
					return ActionResult.Success;

				// Starts the app in the middle of an update, bypassing the never-updated check
				// once. DoAppStartup(true) leaves the state at Configuring.
				case GenericModuleConfig.UpdateSteps.StartApplication:
					IgnoreUpdateStageInstallCheck = true;
					return DoAppStartup(true);

				// Waits for Started, or a fixed 5 seconds when the app has no ready indicator. It
				// then sets Configuring again so later stages run with the app up.
				case GenericModuleConfig.UpdateSteps.WaitForStartupComplete:
					if (module.settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.None)
					{
						await Task.Delay(5000);
					}
					else
					{
						await WaitForStateAsync(ApplicationState.Started);
					}

					State = ApplicationState.Configuring;
					return ActionResult.Success;

				// Stops the app and waits until it is Stopped or Failed before the next stage.
				case GenericModuleConfig.UpdateSteps.ShutdownApplication:
					Stop();

					await WaitForStateAsync(ApplicationState.Stopped, ApplicationState.Failed);
					return ActionResult.Success;

				case GenericModuleConfig.UpdateSteps.DelegateToPlugin:
					if (UpdateProvider != null)
					{
						return UpdateProvider.Update(module.Backing, module.settings);
					}
					else
					{
						return ActionResult.FailureReason("No update provider (IUpdateProvider) was registered by any plugin, but DelegateToPlugin it was selected as an update stage.");
					}

				// Args holds the pause in seconds, and a non-numeric value means no pause.
				case GenericModuleConfig.UpdateSteps.Pause:
					if (int.TryParse(source.UpdateSourceArgs, out var pauseLength))
					{
						await Task.Delay(TimeSpan.FromSeconds(pauseLength));
					}

					return ActionResult.Success;
			}

			return ActionResult.Success;
		}

		/// <summary>
		/// Needs Data (repository URL), Target (directory under BaseDirectory) and a git binary on
		/// PATH. An existing .git folder in the target means 'git pull' runs inside it. Otherwise
		/// 'git clone' runs from the target's parent, with quotes stripped from the URL and the
		/// target. Output is forwarded through InjectOuput, and a non-zero exit code fails the
		/// task.
		/// </summary>
		private RunningTask ClonePullGitRepo(GenericModuleConfig.UpdateSourceInfo source)
		{
			if (string.IsNullOrWhiteSpace(source.UpdateSourceTarget) || string.IsNullOrWhiteSpace(source.UpdateSourceData))
			{
				return RunningTask.FailureReason("Target and Data must be set for GitRepo update steps.");
			}

			var gitPath = module.platform.OS == SupportedOS.Windows ? Utilities.GetEnvPathContaining("git.exe") : Utilities.GetEnvPathContaining("git");
			if (gitPath == null)
			{
				return RunningTask.FailureReason(
					"'git' is not installed, but it is required by the current update stage.",
					"https://discourse.caldanix.com/t/amp-dependencies-git/1803?utm_source=ampmodal&utm_content=generic",
					"Support Article: AMP Depdencencies - Git");
			}

			var repoDir = Path.Combine(BaseDirectory, source.UpdateSourceTarget);
			var repoDirParent = new DirectoryInfo(repoDir).Parent.FullName;

			if (Directory.Exists(Path.Combine(repoDir, ".git")))
			{
				return module.taskManager.CreateTask($"Updating {module.settings.App.DisplayName}", "", false, false, false, null, false, false).Run(t =>
												{
													module.log.Debug($"Updating {module.settings.App.DisplayName}");

													var returnCode = Utilities.RunUtility(gitPath, "pull", repoDir, null, false, s => InjectOuput("Git", s));

													if (returnCode != 0)
													{
														module.log.Error($"Failed to update {module.settings.App.DisplayName}");
														t.End(TaskState.Failed, $"git pull returned code {returnCode}");
													}
													t.End();
												});
			}

			return module.taskManager.CreateTask($"Cloning {module.settings.App.DisplayName}", "", false, false, false, null, false, false).Run(t =>
			{
				module.log.Debug($"Cloning {module.settings.App.DisplayName}");
				var returnCode = Utilities.RunUtility(gitPath, "clone \"" + source.UpdateSourceData.Replace("\"", "") + "\" \"" + source.UpdateSourceTarget.Replace("\"", "") + "\"", repoDirParent, null, false, s => InjectOuput("Git", s));

				if (returnCode != 0)
				{
					module.log.Error($"Failed to clone {module.settings.App.DisplayName}");
					t.End(TaskState.Failed, $"git clone returned code {returnCode}");
				}

				t.End();
			});
		}

		/// <summary>
		/// Fetches JSON from Data, evaluates the JSON path in Args, and takes the last matching
		/// value as the download link. It then runs a FetchURL stage with that link and the
		/// original target, unzip, overwrite and delete settings. When nothing matches, the link is
		/// null, and DownloadAndUnpack rejects a null source.
		/// </summary>
		private async Task<ActionResult> DownloadFromJQ(GenericModuleConfig.UpdateSourceInfo Source)
		{
			var newjsonparse = JObject.Parse(await GithubClient.GetStringAsync(Source.UpdateSourceData));

			var downloadLinks = newjsonparse.SelectTokens(Source.UpdateSourceArgs).Select(t => t.Value<string>());
			string newestLink = downloadLinks.LastOrDefault();

			var info = new GenericModuleConfig.UpdateSourceInfo()
			{
				UpdateSource = GenericModuleConfig.UpdateSteps.FetchURL,
				UnzipUpdateSource = Source.UnzipUpdateSource,
				OverwriteExistingFiles = Source.OverwriteExistingFiles,
				UpdateSourceData = newestLink,
				UpdateSourceTarget = Source.UpdateSourceTarget,
				DeleteAfterExtract = Source.DeleteAfterExtract,
			};

			return await PerformUpdateStage(info);
		}

		/// <summary>
		/// Args names the repository, Data the asset file name and Version an optional tag. The
		/// resolved URL is then downloaded as a FetchURL stage.
		/// </summary>
		private async Task<ActionResult> DownloadGithubRelease(GenericModuleConfig.UpdateSourceInfo Source)
		{
			var url = await GetLatestGithubReleaseUrl(Source.UpdateSourceArgs, Source.UpdateSourceData, Source.UpdateSourceVersion);
			if (url == null)
			{
				return ActionResult.FailureReason($"Could not determine Github Release URL for {Source}");
			}
			var info = new GenericModuleConfig.UpdateSourceInfo()
			{
				UpdateSource = GenericModuleConfig.UpdateSteps.FetchURL,
				UnzipUpdateSource = Source.UnzipUpdateSource,
				OverwriteExistingFiles = Source.OverwriteExistingFiles,
				UpdateSourceData = url,
				UpdateSourceTarget = Source.UpdateSourceTarget,
				DeleteAfterExtract = Source.DeleteAfterExtract,
			};

			return await PerformUpdateStage(info);
		}

		/// <summary>
		/// With both a file name and a version, the download URL is built directly and no API call
		/// is made. Otherwise the release metadata for the tag, or for 'latest' when none is given,
		/// is fetched. With no file name the first asset's download URL is returned. With a file
		/// name the URL is built from the release's tag name. A response without assets returns
		/// null.
		/// </summary>
		private async Task<string> GetLatestGithubReleaseUrl(string repo, string filename, string version = null)
		{
			if (!string.IsNullOrWhiteSpace(filename) && !string.IsNullOrWhiteSpace(version))
			{
				// It is impossible for the contents of the URL to change - the version can explicitly not
				// be overwritten.
				return $"https://github.com/{repo}/releases/download/{version}/{filename}";
			}

			if (string.IsNullOrWhiteSpace(version))
				version = "latest";

			var url = $"https://api.github.com/repos/{repo}/releases/{version}";
			module.log.Debug($"Fetching repo metadata from {url}...");

			var release = JsonConvert.DeserializeObject<GithubRelease>(await GithubClient.GetStringAsync(url));
			if (release?.Assets == null) return null;

			if (string.IsNullOrEmpty(filename))
			{
				// The update will come from the first file in the repo.
				// Github returns a pre-sorted list of assets for releases.
				return release.Assets.FirstOrDefault()?.BrowserDownloadURL;
			}
			else
			{
				return $"https://github.com/{repo}/releases/download/{release.TagName}/{filename}";
			}
		}

		/// <summary>
		/// One static client shared by all instances. The constructor adds the Accept and
		/// User-Agent headers to it.
		/// </summary>
		private static readonly HttpClient GithubClient = new HttpClient();

		/// <summary>
		/// Only the tag name and the asset list are read from the release JSON.
		/// </summary>
		private sealed class GithubRelease
		{
			[JsonProperty("tag_name")] public string TagName { get; set; }
			[JsonProperty("assets")] public List<GithubAsset> Assets { get; set; }
		}

		private sealed class GithubAsset
		{
			[JsonProperty("browser_download_url")] public string BrowserDownloadURL { get; set; }
		}

		/// <summary>
		/// Checks the manifest and required settings first, then returns a task at once while the
		/// stages run in the background. The semaphore keeps updates from overlapping. Each stage
		/// updates the progress text and percent: with 3 stages the bar reads 33, 66, then 100.
		/// Cancelling a RunningTask stage ends the update as Stopped without failing. A failed
		/// stage without SkipOnFailure, or any exception, ends it as Failed. Each exit path
		/// releases the semaphore.
		/// </summary>
		[ScheduleableTask("Update the application")]
		public RunningTask Update()
		{
			if (module.DynamicSettingSpecs == null)
			{
				return RunningTask.FailureReason("Malformed Data: Settings Manifest is invalid.");
			}

			if (module.settings.App.UpdateSources == null)
			{
				return RunningTask.FailureReason("Malformed Data: App update sources is invalid.");
			}

			var missingRequiredSettings = module.DynamicSettingSpecs.Where(d => d.Required)
						.Where(d => String.IsNullOrWhiteSpace(module.settings.App.AppSettings.ValueOrDefault(d.FieldName, null)));

			if (missingRequiredSettings.Any())
				return RunningTask.FailureReason($"The following settings have no value, but are required for this application: " +
												  $"{String.Join(",", missingRequiredSettings.Select(m => m.DisplayName))}. Please fill in these settings before starting the server.",
												  module.settings.Meta.ExtraSetupStepsURI);

			// The update counts as fast when fewer than two stages lack IsFastStage, so one slow
			// stage plus any number of fast ones qualifies. Stage tasks are placed under the
			// update task only when it is not fast.
			var isFastUpdate = module.settings.App.UpdateSources.Count(s => !s.IsFastStage) < 2;
			var MultiUpdateTask = module.taskManager.CreateTask("Running Update Tasks", "", false, false, false, null, isFastUpdate, false);
			MultiUpdateTask.FastDismiss = true;

			Task.Run(async () =>
			{
				await UpdateBusySemaphore.WaitAsync();
				State = ApplicationState.Updating;

				var steps = 0;
				var failedUpdate = false;
				string failureReason = null;

				foreach (var stage in module.settings.App.UpdateSources)
				{
					steps++;

					var percent = ((float)steps / module.settings.App.UpdateSources.Count()) * 100;
					MultiUpdateTask.Speed = $"Update step {steps}/{module.settings.App.UpdateSources.Count()} - {stage.UpdateStageName}";
					MultiUpdateTask.ProgressPercent = (int)percent;

					try
					{
						var updateTask = await PerformUpdateStage(stage);

						module.log.Debug($"Update stage {stage.UpdateStageName} completed with status {updateTask.Status}.");

						if (updateTask is RunningTask rt)
						{
							if (!isFastUpdate)
								rt.ParentTaskId = MultiUpdateTask.Id;
							await rt.WaitForCompletionAsync();
							module.log.Debug($"Running Task {stage.UpdateStageName} completed with status {rt.Status}.");

							if (!updateTask.Status)
							{
								State = rt.State == TaskState.Cancelled ? ApplicationState.Stopped : ApplicationState.Failed;

								if (rt.State == TaskState.Cancelled)
								{
									// Cancellation is fine here - user probably restarted the app before an update was completed.
									if (UpdateBusySemaphore.CurrentCount == 0)
										UpdateBusySemaphore.Release();

									MultiUpdateTask.End();
									return;
								}

								if (!stage.SkipOnFailure)
								{
									failureReason = updateTask.Reason;
									State = ApplicationState.Failed;
									failedUpdate = true;
									break;
								}
							}
						}
						else
						{
							if (!updateTask.Status && !stage.SkipOnFailure)
							{
								failureReason = updateTask.Reason;
								State = ApplicationState.Failed;
								failedUpdate = true;
								break;
							}
						}
					}
					catch (Exception ex)
					{
						module.log.Error($"Error performing update stage {stage.UpdateStageName}");
						module.log.WriteException(ex);
						failureReason = $"Error performing update stage {stage.UpdateStageName}: {ex.Message}";
						failedUpdate = true;
						break;
					}
				}

				if (failedUpdate)
				{
					MultiUpdateTask.End(TaskState.Failed, failureReason);
					State = ApplicationState.Failed;
					if (UpdateBusySemaphore.CurrentCount == 0)
						UpdateBusySemaphore.Release();
					return;
				}

				// On success, the first-ever update writes the backup exclusion files, and then
				// the flag is set, metaconfigs are written and OneShot stages are dropped. A
				// pending StartAfterUpdate start runs last. The flag must be set before Start, or
				// Start would route back into Update.
				try
				{
					if (!module.settings.App.HasSuccessfullyUpdatedAtLeastOnce)
					{
						MultiUpdateTask.Description = "Setting up backup exclusions...";
						MultiUpdateTask.IsIndeterminate = true;
						MultiUpdateTask.PushUpdates();
						SetupSmartBackupExclusions(new DirectoryInfo(module.settings.App.RootDir));
					}

					module.settings.App.HasSuccessfullyUpdatedAtLeastOnce = true;
					MultiUpdateTask.End();
					State = ApplicationState.Stopped;
					module.WriteMetaconfigs();

					// Remove OneShot finished update stages from the template.
					module.settings.App.UpdateSources.RemoveAll(s => s.OneShot);

					if (StartAfterUpdate)
					{
						Start();
						StartAfterUpdate = false;
					}
				}
				finally
				{
					if (UpdateBusySemaphore.CurrentCount == 0)
						UpdateBusySemaphore.Release();
				}
			});

			return MultiUpdateTask;
		}

		/// <summary>
		/// Walks the tree under Parent depth-first with a stack and writes a .autoExclude file in
		/// each directory it visits, replacing any existing one. Each file lists that directory's
		/// file names, except names matching SmartExcludeExemptions or the metaconfig file names,
		/// plus the default patterns. Subdirectories are pushed while a directory is at most
		/// MaxDepth levels below Parent, so with 8 a directory 8 levels down is still expanded and
		/// files reach depth 9. Because this runs right after the first successful update, the
		/// lists name the files that update installed.
		/// </summary>
		private void SetupSmartBackupExclusions(DirectoryInfo Parent, int MaxDepth = 8)
		{
			if (!module.settings.App.SmartExcludeSupported)
				return;

			var toScan = new Stack<DirectoryInfo>();
			var rootParents = Parent.FullName.Split(Path.DirectorySeparatorChar).Length;

			toScan.Push(Parent);

			try
			{
				var toNeverExclude = module.MetaConfigFiles.Select(m => Path.GetFileName(m.ConfigFile))
											.Union(module.settings.App.SmartExcludeExemptions)
											.Select(Wildcard.ToRegex);

				while (toScan.Any())
				{
					var currentDir = toScan.Pop();
					var currentDirParents = currentDir.FullName.Split(Path.DirectorySeparatorChar).Length;

					var backupFile = Path.Combine(currentDir.FullName, ".autoExclude");
					if (File.Exists(backupFile))
					{
						module.log.Debug($"Found backup existing exclusion file in {currentDir.Name}, skipping...");
					}

					if (currentDirParents - rootParents <= MaxDepth)
					{
						currentDir.EnumerateDirectories().ForEach(toScan.Push);
					}

					var backupData = currentDir.EnumerateFiles()
											   .Where(f => !toNeverExclude.Any(e => e.IsMatch(f.Name)))
											   .Select(f => f.Name)
											   .Union(defaultExclusions);

					File.WriteAllLines(backupFile, backupData);

					module.log.Debug($"Wrote backup exclusion file in {currentDir.FullName}");
				}
			}
			catch (Exception ex)
			{
				module.log.Error("Exception setting up backup exclusions.");
				module.log.WriteException(ex);
			}
		}

		/// <summary>
		/// Runs Data with Args and forwards output through InjectOuput, labelled with the
		/// lower-cased file name. In background mode it returns as soon as the process is launched.
		/// Otherwise it waits behind a short-lived task and fails on a non-zero exit code.
		/// Exceptions end the task as Failed.
		/// </summary>
		private ActionResult RunUpdateExecutable(GenericModuleConfig.UpdateSourceInfo source)
		{
			RunningTask task = null;
			try
			{
				var shortName = Path.GetFileNameWithoutExtension(source.UpdateSourceData).ToLower();
				if (source.RunInBackground)
				{
					return Utilities.RunUtilityInBackground(source.UpdateSourceData, source.UpdateSourceArgs, "", null, false, s => InjectOuput(shortName, s)) != null ? ActionResult.Success : ActionResult.Failure;
				}

				task = module.taskManager.CreateTask("Running Update Executable", "", false, true, false, null, false, false);
				task.FastDismiss = true;
				var returnCode = Utilities.RunUtility(source.UpdateSourceData, source.UpdateSourceArgs, "", null, false, s => InjectOuput(shortName, s));
				task.End();
				module.log.Debug($"{source.UpdateSourceData} returned {returnCode}");
				return returnCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"{source.UpdateSourceData} failed with exit code {returnCode}");
			}
			catch (Exception ex)
			{
				task?.End(TaskState.Failed, ex.Message);
				return ActionResult.Failure;
			}
		}

		/// <summary>
		/// Downloads Data to RootDir, or RootDir/Target, under the Args name, or under the URL's
		/// last segment when Args is blank: a URL ending in '/server.zip' saves as 'server.zip'. An
		/// existing file is kept without a download when neither extraction nor overwriting is
		/// asked for. With UnzipUpdateSource the archive is extracted after a successful download,
		/// and the task shows the extraction result.
		/// </summary>
		private async Task<ActionResult> DownloadAndUnpack(GenericModuleConfig.UpdateSourceInfo info)
		{
			if (module.settings.App.RootDir == null)
				return ActionResult.FailureReason("Application RootDir cannot be null.");
			if (info.UpdateSourceData == null)
				return ActionResult.FailureReason("UpdateSourceData cannot be null.");

			var filename = string.IsNullOrWhiteSpace(info.UpdateSourceArgs) ? Path.GetFileName(info.UpdateSourceData) : info.UpdateSourceArgs;
			var savetarget = string.IsNullOrWhiteSpace(info.UpdateSourceTarget) ? Path.Combine(module.settings.App.RootDir, filename) : Path.Combine(module.settings.App.RootDir, info.UpdateSourceTarget, filename);
			if (!info.UnzipUpdateSource && !info.OverwriteExistingFiles && File.Exists(savetarget))
			{
				module.log.Info($"Skipping download - target already exists ({savetarget})");
				return ActionResult.Success;
			}

			var task = module.taskManager.CreateTask($"Downloading {module.settings.App.DisplayName}", "", false, false, false, null, false, false);
			var downloadResult = await Utilities.DownloadFileWithProgressAsync(info.UpdateSourceData, savetarget, task, false, "CaldaNix/AMP_DLM");

			if (downloadResult && info.UnzipUpdateSource)
			{
				var extractResult = await ExtractArchive(info, savetarget);
				if (!extractResult.Status)
				{
					task.End(TaskState.Failed, extractResult.Reason);
					return extractResult;
				}
				else
				{
					task.End();
					return ActionResult.Success;
				}
			}

			task.End(downloadResult ? TaskState.Completed : TaskState.Failed);

			return downloadResult ? ActionResult.Success : ActionResult.Failure;
		}

		/// <summary>
		/// Extracts into BaseDirectory when Target is blank, otherwise into RootDir/Target. The
		/// tool is chosen by the last extension only, so 'x.tar.gz' counts as '.gz'. Zip files use
		/// Ionic.Zip, tar-family files run tar from PATH, and .7z runs 7z. Non-zero exit codes and
		/// unknown extensions fail, and DeleteAfterExtract removes the archive only after a
		/// successful extraction.
		/// </summary>
		private async Task<ActionResult> ExtractArchive(GenericModuleConfig.UpdateSourceInfo info, string archiveFilename)
		{
			var destDir = Path.GetFullPath(string.IsNullOrWhiteSpace(info.UpdateSourceTarget)
							? BaseDirectory
							: Path.Combine(module.settings.App.RootDir, info.UpdateSourceTarget));
			var archiveFileExtension = Path.GetExtension(archiveFilename).ToLower();
			archiveFilename = Path.GetFullPath(archiveFilename);

			module.log.Info($"Extracting {archiveFilename} to {destDir}...");
			switch (archiveFileExtension)
			{
				case ".zip":
					try
					{
						using (var zip = new ZipFile(archiveFilename))
						{
							await zip.ExtractAllAsync(destDir, info.OverwriteExistingFiles ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.DoNotOverwrite);
						}
					}
					catch (Exception ex)
					{
						module.log.WriteException(ex);
						return ActionResult.FailureReason(ex.Message);
					}
					break;
				case ".tar":
				case ".bz2":
				case ".tgz":
				case ".gz":
					var tarBin = module.platform.OS != SupportedOS.Windows ? "tar" : "tar.exe";
					var tarPath = Utilities.GetEnvPathContaining(tarBin);
					if (tarPath == null)
					{
						return ActionResult.FailureReason($"'{tarBin}' is not installed.");
					}

					// '.bz2' and '.tar' use xvf, while the gzip forms use zxf. tar runs with
					// destDir as its working directory, which decides where the files land.
					var tarArgs = archiveFileExtension == ".bz2" || archiveFileExtension == ".tar" ? "xvf" : "zxf";

					var rc = Utilities.RunUtility(tarPath, $"{tarArgs} \"{archiveFilename}\"", Path.GetFullPath(destDir));

					if (rc != 0)
					{
						return ActionResult.FailureReason($"tar returned exit code {rc} while attempting to extract archive.");
					}

					break;
				case ".7z":
					var _7zipBin = module.platform.OS == SupportedOS.Windows ? "7z.exe" : "7z";
					var _7zipPath = Utilities.GetEnvPathContaining(_7zipBin);

					// On Windows, when 7z.exe is not on PATH, it falls back to 7zr.exe on PATH,
					// then to the 64-bit and the 32-bit program folders.
					if (module.platform.OS == SupportedOS.Windows)
					{
						if (_7zipPath == null)
						{
							var potential = Utilities.GetEnvPathContaining("7zr.exe") ?? Environment.ExpandEnvironmentVariables(@"%programfiles%\7-Zip\7z.exe");
							if (File.Exists(potential))
								_7zipPath = potential;
							else
							{
								potential = Environment.ExpandEnvironmentVariables(@"%programfiles(x86)%\7-Zip\7z.exe");
								if (File.Exists(potential))
								{
									_7zipPath = potential;
								}
							}
						}
					}

					if (_7zipPath == null)
					{
						return ActionResult.FailureReason($"'{_7zipBin}' is not installed.");
					}

					// -aoa makes 7z overwrite existing files whatever OverwriteExistingFiles says,
					// and -o sets the output directory.
					var _7zipArgs = $"x -aoa -o\"{destDir}\"";
					var _7zipReturn = Utilities.RunUtility(_7zipPath, $"{_7zipArgs} \"{archiveFilename}\"", Path.GetFullPath(destDir));

					if (_7zipReturn != 0)
					{
						return ActionResult.FailureReason($"7z returned exit code {_7zipReturn} while attempting to extract archive.");
					}

					break;
				default:
					return ActionResult.FailureReason($"The downloaded file is not a supported archive on this platform.");
			}

			if (info.DeleteAfterExtract)
				File.Delete(archiveFilename);

			return ActionResult.Success;
		}

		/// <summary>
		/// Runs the sleep timer and then the heartbeat. While the app is Started with SleepMode and
		/// universal sleep on, each call with no users and an available sleep server adds one to
		/// SleepEmptyMinutes, and reaching SleepDelayMinutes puts the server to sleep. A connected
		/// user, or any other state, resets the count. The heartbeat needs a positive interval, the
		/// Started state and a writeable console.
		/// </summary>
		public void Tick(object sender, EventArgs e)
		{
			// Sleep on zero users

			if ((State == ApplicationState.Started) && (module.settings.Limits.SleepMode) && (module.settings.App.SupportsUniversalSleep))
			{
				if (!Users.Any() && SleepServer.IsAvailable)
				{
					SleepEmptyMinutes++;

					if (SleepEmptyMinutes >= module.settings.Limits.SleepDelayMinutes)
					{
						SleepEmptyMinutes = 0;
						Sleep();
						return;
					}
				}
				else
				{
					SleepEmptyMinutes = 0;
				}
			}
			else
			{
				SleepEmptyMinutes = 0;
			}

			// A "heartbeat" command is to be sent.
			// This is useful for server that don't have any built in methods to determine if users are still online.
			if (module.settings.App.RCONHeartbeatMinutes > 0 && State == ApplicationState.Started && module.settings.App.HasWriteableConsole)
			{
				// To support sending a command more than once per minute, we run this task in the background and sleep for the calculated time.
				if (module.settings.App.RCONHeartbeatMinutes < 1)
				{
					// For intervals under a minute, a background loop sends the command several
					// times: 0.25 minutes gives 15 seconds, so it sends at 0, 15, 30 and 45
					// seconds, four times for each Tick call.
					Task.Run(async () =>
					{
						var HeartbeatSeconds = (int)Math.Floor(60 * module.settings.App.RCONHeartbeatMinutes); // Fractional seconds aren't a thing so we'll round down.

						for (int elapsed = 0; elapsed < 60; elapsed += HeartbeatSeconds)
						{
							WriteLine(module.settings.App.RCONHeartbeatCommand);
							await Task.Delay(HeartbeatSeconds * 1000);
						}
					});
				}
				else if (module.settings.App.RCONHeartbeatMinutes >= 1)
				{
					// ( minutes elapsed since epoch ) % ( heartbeatMinutes ...as whole number) = 0
					if ( (DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60) % module.settings.App.RCONHeartbeatMinutes == 0 )
					{
						// For intervals of a minute or more, the command goes out when the minutes
						// since the Unix epoch divide evenly by the interval. With 5 that is every
						// fifth minute mark on the clock, whenever the app was started.
						WriteLine(module.settings.App.RCONHeartbeatCommand);
					}
				}

			}
		}

		/// <summary>
		/// Updating is offered only when at least one update source is configured.
		/// </summary>
		public override bool CanUpdateApplication => module.settings.App.UpdateSources.Any();

		/// <summary>
		/// Configured BaseDirectory, or RootDir when it is blank. Git targets and extraction with a
		/// blank Target resolve against it.
		/// </summary>
		public string BaseDirectory
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(module.settings.App.BaseDirectory))
				{
					return module.settings.App.BaseDirectory;
				}
				else
				{
					return module.settings.App.RootDir;
				}
			}

			set
			{
				module.settings.App.BaseDirectory = value;
			}
		}
	}
}
