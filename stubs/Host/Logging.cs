// Stands in for the hosts' logging and toast services (Foundation.Chronicle, FundamentalLib.Hedingben,
// FundamentalLib.DLog, FundamentalLib.Zalsazo): one sink that appends log lines and untagged toasts
// to Logs/host.log. Toasts without a tag and critical lines also go to the console; a tagged toast
// is a status line that the host redraws in place, so only its latest text is kept.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Foundation
{
    public static class Chronicle
    {
        public static void Log(string msg, string tag = null) => FundamentalLib.HostLog.Write("log", msg, tag);
        public static void Toast(string msg, string tag = null) => FundamentalLib.HostLog.Write("toast", msg, tag);
    }
}

namespace FundamentalLib
{
    public static class Hedingben
    {
        public static void ToastText(string msg, string tag = null) => HostLog.Write("toast", msg, tag);
    }

    public static class Zalsazo
    {
        public static void ToastText(string msg, string tag = null) => HostLog.Write("toast", msg, tag);
    }

    public static class DLog
    {
        public static void Log(string msg, string tag = null) => HostLog.Write("log", msg, tag);
        public static void Critical(string msg, string tag = null) => HostLog.Write("critical", msg, tag);
    }

    public static class HostLog
    {
        public static string FilePath = Path.Combine("Logs", "host.log");
        /// <summary>The latest text of each tagged toast.</summary>
        public static readonly ConcurrentDictionary<string, string> Status = new();
        static readonly object Gate = new();

        public static void Write(string kind, string msg, string tag)
        {
            if (kind == "toast" && !string.IsNullOrEmpty(tag))
            {
                Status[tag] = msg;
                return;
            }
            lock (Gate)
            {
                var line = $"{DateTime.Now:HH:mm:ss.fff} {kind} [{tag}] {msg}";
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.AppendAllText(FilePath, line + Environment.NewLine);
                if (kind == "critical" || (kind == "toast" && tag == null))
                    Console.WriteLine(line);
            }
        }
    }
}
