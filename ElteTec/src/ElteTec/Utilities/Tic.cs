/*
 * Measures elapsed time with one process-wide Stopwatch, started the first time Tic is touched.
 * Callers take two ElapsedTicks readings and pass their difference to MillisSpan to get
 * milliseconds.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace ElteTec.Utilities
{
    public class TicPair : Dictionary<string, double>
    {
        public void Add(string name, double val)
        {
            base.Add(name, val);
        }
    }

    public class Tic
    {
        static Stopwatch sw;

        static Tic()
        {
            sw = new Stopwatch();
            sw.Start();
        }

        public static long ElapsedTicks()
        {
            return sw.ElapsedTicks;
        }

        public static double MillisSpan(long span)
        {
            // For example, with a Frequency of 10,000,000 ticks per second, a span of 25,000 ticks
            // gives 2.5 ms.
            return span / (double)Stopwatch.Frequency * 1000.0;
        }

        public static void At(string stage)
        {
        }

        public static Dictionary<string, double> Gather()
        {
            return null;
        }
    }
}
