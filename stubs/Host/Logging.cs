// Stands in for the hosts' logging and toast services (Foundation.Chronicle, FundamentalLib.Hedingben,
// FundamentalLib.DLog, FundamentalLib.Zalsazo): one sink that appends every line to Logs/host.log.
// Toasts without a tag and critical lines also go to the console; a tagged toast is a status line
// that the host redraws in place, so it only goes to the file.
using System;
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
        static readonly object Gate = new();

        public static void Write(string kind, string msg, string tag)
        {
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
