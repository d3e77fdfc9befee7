using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace DaldaVel.Commons
{
    /// <summary>
    /// Edge helpers for code that runs every scan. Each call site keeps its own state, told apart
    /// by the caller's file and line.
    /// </summary>
    public static class LadderLogic
    {
        private class Site
        {
            public DateTime? Since;
            public bool Fired;
            public bool Seen;
            public object Value;
        }

        private static readonly ConcurrentDictionary<string, Site> Sites = new ConcurrentDictionary<string, Site>();

        private static Site At(string file, int line) => Sites.GetOrAdd(file + ":" + line, _ => new Site());

        /// <summary>
        /// Runs act once when condition has held for ms milliseconds; it is armed again once the
        /// condition turns false.
        /// </summary>
        public static void TriggerOnce(bool condition, int ms, Action act,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            var site = At(file, line);
            if (!condition)
            {
                site.Since = null;
                site.Fired = false;
                return;
            }
            site.Since ??= DateTime.Now;
            if (site.Fired || (DateTime.Now - site.Since.Value).TotalMilliseconds < ms) return;
            site.Fired = true;
            act();
        }

        /// <summary>
        /// Runs onChange with the new value whenever the value differs from the one seen at the
        /// previous call; the first call only records it.
        /// </summary>
        public static void TriggerIfChanged<T>(Func<T> get, Action<T> onChange,
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            var site = At(file, line);
            var value = get();
            var changed = site.Seen && !Equals(site.Value, value);
            site.Value = value;
            site.Seen = true;
            if (changed) onChange(value);
        }
    }
}
