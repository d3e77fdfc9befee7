// Stands in for the navigation host (ClumsyCore): its settings (Configuration.conf, read from
// host_settings.json beside the program), the drive task that steps a movement, and the operator
// UI's painters, its clock and drivers, and the attribute of operator-tunable fields.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Threading;
using ClumsyCore.DTools;
using FundamentalLib;
using Newtonsoft.Json;

namespace ClumsyCore
{
    public class Configuration
    {
        public static Configuration conf = Load();

        /// <summary>Speed (m/s) of a track that sets none.</summary>
        public float basicSpeed = 0.5f;
        /// <summary>Milliseconds between two steps of a drive task.</summary>
        public int DriveTaskInterval = 50;
        /// <summary>Milliseconds without a step after which the pilot stops the chassis.</summary>
        public int DriveTaskTimeout = 500;
        /// <summary>Port of the host's HTTP server on 127.0.0.1.</summary>
        public int HttpPort = 8007;
        /// <summary>The sensors on the cart and its outline.</summary>
        public LayoutDefinition.Layout layout = new();

        private static Configuration Load()
        {
            var file = Path.Combine(AppContext.BaseDirectory, "host_settings.json");
            var settings = new Configuration();
            if (File.Exists(file))
                JsonConvert.PopulateObject(File.ReadAllText(file), settings, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
            return settings;
        }
    }

    /// <summary>
    /// Runs a movement's steps on its own thread, one every DriveTaskInterval ms, until a step
    /// yields false, the steps end or Stop is called; the steps are then disposed, so their
    /// finally blocks run. Stopping a task also stops the tasks its steps started.
    /// </summary>
    public class DriveTask
    {
        private readonly Thread _thread;
        [ThreadStatic] private static DriveTask _running;
        private readonly List<DriveTask> _started = new();
        /// <summary>Set once the task is stopped or its steps have ended.</summary>
        public volatile bool stopToken;

        public DriveTask(IEnumerable<bool> steps, object owner = null, bool background = false)
        {
            if (_running != null)
                lock (_running._started) _running._started.Add(this);
            _thread = new Thread(() =>
            {
                _running = this;
                using var step = steps.GetEnumerator();
                try
                {
                    while (!stopToken && step.MoveNext() && step.Current)
                        Thread.Sleep(Configuration.conf.DriveTaskInterval);
                }
                catch (Exception e)
                {
                    DLog.Log(e.ToString(), "DriveTask");
                }
                stopToken = true;
            }) { IsBackground = true, Name = "DriveTask" };
            _thread.Start();
        }

        public void Wait() => _thread.Join();

        public void Stop()
        {
            stopToken = true;
            DriveTask[] started;
            lock (_started) started = _started.ToArray();
            foreach (var task in started) task.Stop();
            if (Thread.CurrentThread != _thread) _thread.Join();
        }
    }

    public static class UI
    {
        private static readonly ConcurrentDictionary<string, Painter> Painters = new();

        /// <summary>The painter of that name; worldCoords says it draws in map coordinates.</summary>
        public static Painter GetPainter(string name, bool worldCoords = false) =>
            Painters.GetOrAdd(name, _ => new Painter());

        /// <summary>The painter of that name, drawn in a window of the given kind.</summary>
        public static Painter GetPainter(string name, bool worldCoords, object owner, ClumsyWindowType window, object options) =>
            GetPainter(name, worldCoords);

        /// <summary>Asks the operator; the host sets where the answer comes from (its console by default).</summary>
        public static Func<string, string> ReadLine = prompt =>
        {
            Console.WriteLine(prompt);
            return Console.ReadLine();
        };

        /// <summary>The operator's answer, or defaultValue when the answer is empty.</summary>
        public static string GetInput(string prompt, string defaultValue = "")
        {
            var answer = ReadLine(prompt);
            return string.IsNullOrEmpty(answer) ? defaultValue : answer;
        }

        /// <summary>A point on the map the operator gives as "x y" (mm).</summary>
        public static Vector2 GetPoint(string prompt)
        {
            var xy = ReadLine(prompt).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
        }

        public static void ClearAllPainters()
        {
            foreach (var painter in Painters.Values) painter.Clear();
        }
    }

    public enum ClumsyWindowType
    {
        Normal,
        DefaultClose
    }

    /// <summary>The host's shared clock and the drivers that move the cart directly.</summary>
    public static class G
    {
        public static readonly Stopwatch watch = Stopwatch.StartNew();
        public static readonly Driver lrDriver = new(), oDriver = new();

        /// <summary>A driver keeps the last speeds it was told (left/right, or x/y/w).</summary>
        public class Driver
        {
            public float[] Speeds = new float[3];

            public void MoveCart(params float[] speeds) => Speeds = speeds;
        }
    }

    public static class ClumsyLib
    {
        /// <summary>The host ties the calling plug-in's output to its console; this one has a single console.</summary>
        public static void Capture()
        {
        }
    }

    /// <summary>A field the operator sees and tunes; upload says the host reports it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class FieldMemberAttribute : Attribute
    {
        public string desc;
        public bool upload;
    }
}
