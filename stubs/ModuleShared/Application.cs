// Stand-in for the AMP host's shared library (ModuleShared): application interfaces, users, console and platform.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace ModuleShared
{
    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        RunningTask Update();
        ActionResult Sleep();
    }

    public interface IHasReadableConsole
    {
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        int MaxUsers { get; }
    }

    public interface IUpdateInterval
    {
        void Tick(object sender, EventArgs e);
    }

    public interface IReportMetrics
    {
        IDictionary<string, MetricInfo> Metrics { get; }
    }

    public class SimpleUser
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string UID { get; set; }
        public string SessionID { get; set; }
        public DateTime JoinTime { get; set; }
        public IPEndPoint RemoteEndpoint { get; set; }
    }

    public class UserEventArgs(SimpleUser user) : EventArgs
    {
        public SimpleUser User { get; } = user;
    }

    public class UserChatEventArgs(SimpleUser user, string message) : UserEventArgs(user)
    {
        public string Message { get; } = message;
    }

    public class ConsoleEntry
    {
        public DateTime Timestamp { get; set; }
        public string Source { get; set; }
        public string SourceId { get; set; }
        public string Type { get; set; }
        public string Contents { get; set; }
    }

    public class MetricInfo
    {
        public int RawValue { get; set; }
        public string Units { get; set; }
    }

    public enum SupportedOS
    {
        Windows = 1,
        Linux,
        MacOS
    }

    public enum VirtualizationType
    {
        None,
        GenericContainer
    }

    public class PlatformInfo
    {
        public SupportedOS OS { get; set; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? SupportedOS.Windows
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? SupportedOS.MacOS : SupportedOS.Linux;
        public VirtualizationType Virtualization { get; set; }
    }
}
