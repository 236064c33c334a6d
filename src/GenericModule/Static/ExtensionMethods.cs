/*
 * Holds string constants for config format names alongside independent helpers for regex,
 * collections, events, booleans, tasks, child processes and zip extraction. The helpers share no
 * state other than the read-only TrueValues table used by GetBool.
 */
using Ionic.Zip;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GenericModule
{
    public static class MetaConfigType
    {
        public const string auto = "auto";
        public const string ini = "ini";
        public const string kvp = "kvp";
        public const string json = "json";
        public const string jsonkvp = "jsonkvp";
        public const string xml = "xml";
        public const string template = "template";
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// Compared after trimming and lowercasing, so any value not in this list, including "0",
        /// is false.
        /// </summary>
        private static readonly string[] TrueValues = { "true", "1", "yes", "on" };

        public static bool Match(this string input, string pattern, out Match match)
        {
            match = Regex.Match(input, pattern);
            return match.Success;
        }

        public static bool IsMatch(this string input, string pattern) => Regex.IsMatch(input, pattern);

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// Each subscriber is called on its own so one that throws is logged and the rest still
        /// run.
        /// </summary>
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            if (handler == null)
                return;

            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, args);
                }
                catch (Exception ex)
                {
                    Utilities.DefaultLogger.WriteException(ex);
                }
            }
        }

        /// <summary>
        /// Example: " YES " becomes "yes" and is true, while null is false without a call to Trim.
        /// </summary>
        public static bool GetBool(this string value) => value != null && TrueValues.Contains(value.Trim().ToLowerInvariant());

        public static TValue ValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue fallback)
            => dictionary.TryGetValue(key, out var value) ? value : fallback;

        /// <summary>
        /// Blocks until the task ends, and GetResult rethrows the task's own exception instead of
        /// an AggregateException.
        /// </summary>
        public static void UnwrapTask(this Task task) => task.GetAwaiter().GetResult();

        public static T UnwrapTask<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        /// <summary>
        /// Yields depth-first, each parent before its descendants, lazily: A with children B and C,
        /// where B has child D, gives A, B, D, C.
        /// </summary>
        public static IEnumerable<T> Flatten<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> children)
        {
            foreach (var item in items)
            {
                yield return item;

                foreach (var descendant in children(item).Flatten(children))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Scans /proc stat files for entries whose parent id equals this process's id.
        /// </summary>
        public static IEnumerable<Process> GetChildren(this Process process)
        {
            var children = new List<Process>();
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                try
                {
                    var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    // Cuts after the last ')' because the command name in parentheses may contain
                    // spaces, so for "42 (my app) S 7 ..." fields[0] is the state "S" and
                    // fields[1] is the parent id "7".
                    var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    // Entries that are not numeric or that vanish mid-read throw and are skipped
                    // by the empty catch.
                    if (int.Parse(fields[1]) == process.Id && int.TryParse(Path.GetFileName(dir), out var pid))
                        children.Add(Process.GetProcessById(pid));
                }
                catch (Exception)
                {
                }
            }
            return children;
        }

        public static bool NotNull(this object value) => value != null;

        /// <summary>
        /// Runs the blocking ExtractAll on a thread-pool thread.
        /// </summary>
        public static Task ExtractAllAsync(this ZipFile zip, string path, ExtractExistingFileAction action)
            => Task.Run(() => zip.ExtractAll(path, action));
    }
}
