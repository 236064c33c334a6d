// Stand-in for the AMP host's shared library (ModuleShared): application server base and its process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ModuleShared
{
    public enum ApplicationState
    {
        Stopped,
        PreStarting,
        Starting,
        Started,
        Configuring,
        Restarting,
        Stopping,
        Updating,
        Steaming,
        PreSleeping,
        Sleeping,
        Failed
    }

    public class ApplicationStateChangeEventArgs(ApplicationState previousState, ApplicationState nextState) : EventArgs
    {
        public ApplicationState PreviousState { get; } = previousState;
        public ApplicationState NextState { get; } = nextState;
    }

    public abstract class AppServerBase
    {
        private readonly ILogger log;
        private readonly List<(ApplicationState[] States, TaskCompletionSource<bool> Waiter)> stateWaiters = new();
        private ApplicationState state;

        protected AppServerBase(ILogger log)
        {
            this.log = log ?? Utilities.DefaultLogger;
        }

        public event EventHandler<ApplicationStateChangeEventArgs> StateChanged;
        public event EventHandler<ConsoleEntry> ConsoleEntryAdded;

        public DateTime StartTime { get; private set; }
        public AMPProcess ApplicationProcess { get; protected set; }
        public List<ConsoleEntry> ConsoleEntries { get; } = new();
        protected Dictionary<Regex, Func<Match, bool>> MessageHandlers { get; } = new();
        public virtual bool CanUpdateApplication => false;
        public virtual bool SupportsSleep => false;

        public ApplicationState State
        {
            get => state;
            protected set
            {
                ApplicationState previous;
                lock (stateWaiters)
                {
                    previous = state;
                    if (previous == value)
                        return;

                    state = value;
                    if (value == ApplicationState.Starting)
                        StartTime = DateTime.UtcNow;

                    stateWaiters.RemoveAll(w => Array.IndexOf(w.States, value) >= 0 && w.Waiter.TrySetResult(true));
                }

                StateChanged?.Invoke(this, new ApplicationStateChangeEventArgs(previous, value));
            }
        }

        public Task WaitForStateAsync(params ApplicationState[] states)
        {
            lock (stateWaiters)
            {
                if (Array.IndexOf(states, state) >= 0)
                    return Task.CompletedTask;

                var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                stateWaiters.Add((states, waiter));
                return waiter.Task;
            }
        }

        protected bool ProcessOutput(string line)
        {
            var handled = false;
            foreach (var handler in new List<KeyValuePair<Regex, Func<Match, bool>>>(MessageHandlers))
            {
                var match = handler.Key.Match(line ?? "");
                try
                {
                    handled |= match.Success && handler.Value(match);
                }
                catch (Exception ex)
                {
                    log.WriteException(ex);
                }
            }

            return handled;
        }

        public void AddConsoleEntry(ConsoleEntry entry)
        {
            lock (ConsoleEntries)
                ConsoleEntries.Add(entry);

            ConsoleEntryAdded?.Invoke(this, entry);
        }

        protected void InjectOuput(string source, string text)
        {
            if (text != null)
                AddConsoleEntry(new ConsoleEntry { Contents = text, Source = source, Type = "Console", Timestamp = DateTime.UtcNow });
        }
    }

    public class AMPProcess : Process
    {
        public bool Win32RequiresConsoleAssistant { get; set; }
        public bool LinuxRequiresBufferFix { get; set; }
        public bool Win32CAUnityCompatibility { get; set; }
        public Process MonitoredProcess { get; private set; }

        public void UpdateMonitorProc(Process process) => MonitoredProcess = process;

        public async Task WaitForExitAsync(int milliseconds)
        {
            using var timeout = new CancellationTokenSource(milliseconds);
            try
            {
                await WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void SendWin32CTRLC()
        {
            if (!OperatingSystem.IsWindows() || HasExited)
                return;

            var attached = AttachConsole((uint)Id);
            SetConsoleCtrlHandler(IntPtr.Zero, true);
            GenerateConsoleCtrlEvent(0, 0);
            Thread.Sleep(100);
            if (attached)
                FreeConsole();

            SetConsoleCtrlHandler(IntPtr.Zero, false);
        }

        [DllImport("kernel32.dll")] private static extern bool AttachConsole(uint processId);
        [DllImport("kernel32.dll")] private static extern bool FreeConsole();
        [DllImport("kernel32.dll")] private static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
        [DllImport("kernel32.dll")] private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);
    }
}
