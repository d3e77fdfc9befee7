// Stands in for the navigation host (ClumsyCore): its settings (Configuration.conf, read from
// host_settings.json beside the program), the drive task that steps a movement, and the operator
// UI's painters.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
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

        private static Configuration Load()
        {
            var file = Path.Combine(AppContext.BaseDirectory, "host_settings.json");
            var settings = new Configuration();
            if (File.Exists(file)) JsonConvert.PopulateObject(File.ReadAllText(file), settings);
            return settings;
        }
    }

    /// <summary>
    /// Runs a movement's steps on its own thread, one every DriveTaskInterval ms, until a step
    /// yields false, the steps end or Stop is called; the steps are then disposed, so their
    /// finally blocks run.
    /// </summary>
    public class DriveTask
    {
        private readonly Thread _thread;
        private volatile bool _stop;

        public DriveTask(IEnumerable<bool> steps, object owner = null, bool background = false)
        {
            _thread = new Thread(() =>
            {
                using var step = steps.GetEnumerator();
                try
                {
                    while (!_stop && step.MoveNext() && step.Current)
                        Thread.Sleep(Configuration.conf.DriveTaskInterval);
                }
                catch (Exception e)
                {
                    DLog.Log(e.ToString(), "DriveTask");
                }
            }) { IsBackground = true, Name = "DriveTask" };
            _thread.Start();
        }

        public void Wait() => _thread.Join();

        public void Stop()
        {
            _stop = true;
            if (Thread.CurrentThread != _thread) _thread.Join();
        }
    }

    public static class UI
    {
        private static readonly ConcurrentDictionary<string, Painter> Painters = new();

        /// <summary>The painter of that name; worldCoords says it draws in map coordinates.</summary>
        public static Painter GetPainter(string name, bool worldCoords = false) =>
            Painters.GetOrAdd(name, _ => new Painter());
    }
}
