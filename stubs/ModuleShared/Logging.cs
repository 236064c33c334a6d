// Stand-in for the AMP host's shared library (ModuleShared): logging.
using System;

namespace ModuleShared
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void WriteException(Exception ex);
        void Chat(string user, string message);
        void ConsoleOutput(string text);
    }

    public class ConsoleLogger : ILogger
    {
        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warning(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void WriteException(Exception ex) => Write("ERROR", ex?.ToString());
        public void Chat(string user, string message) => Write("CHAT", $"{user}: {message}");
        public void ConsoleOutput(string text) => Write("CONSOLE", text);

        private static void Write(string level, string message) => Console.WriteLine($"[{level}] {message}");
    }
}
