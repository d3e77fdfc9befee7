// Stands in for the navigation host's localisation and mapping service on http://127.0.0.1:4321:
// it keeps the values set through it, sets the host's pose, answers calls with the values held
// under their command, and reports the pose, the stats it holds and the sensor layout.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ClumsyCore.Interfaces;
using Newtonsoft.Json.Linq;

namespace ClumsyCore
{
    public static class LocalisationService
    {
        public const string Address = "http://127.0.0.1:4321/";

        /// <summary>Values by path (set through /set, or by the host for /get and /call answers).</summary>
        public static readonly ConcurrentDictionary<string, string> Values = new();

        /// <summary>The stats /getStat reports beside the pose.</summary>
        public static readonly JObject Stat = new() { ["oldness"] = 0, ["outOfMap"] = false };

        /// <summary>Every request taken, as path and query.</summary>
        public static readonly ConcurrentQueue<string> Requests = new();

        private static HttpListener _listener;

        public static void Start()
        {
            lock (Values)
            {
                if (_listener != null) return;
                _listener = new HttpListener();
                _listener.Prefixes.Add(Address);
                _listener.Start();
            }
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    var query = context.Request.QueryString;
                    Requests.Enqueue(context.Request.Url.PathAndQuery);
                    string answer;
                    lock (Stat) answer = Answer(context.Request.Url.AbsolutePath, key => query[key]);
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
            }) { IsBackground = true, Name = "Localisation-Service" }.Start();
        }

        private static string Answer(string path, Func<string, string> query)
        {
            var pose = DetourInterface.Pose;
            switch (path)
            {
                case "/set":
                    Values[query("path")] = query("val");
                    return "ok";
                case "/get":
                    return Values.GetValueOrDefault(query("path"), "");
                case "/call":
                    return Values.GetValueOrDefault(query("cmd"), "");
                case "/setLocation":
                    pose.x = Number(query("x"));
                    pose.y = Number(query("y"));
                    pose.th = Number(query("th"));
                    pose.l_step = 0;
                    pose.tick = DateTime.Now.Ticks;
                    return "ok";
                case "/relocalize":
                    pose.l_step = 0;
                    return "ok";
                case "/saveMap":
                    return "ok";
                case "/getStat":
                    var stat = (JObject)Stat.DeepClone();
                    stat["x"] = pose.x;
                    stat["y"] = pose.y;
                    stat["th"] = pose.th;
                    stat["l_step"] = pose.l_step;
                    return stat.ToString();
                case "/getConf":
                    var layout = Configuration.conf.layout;
                    return new JObject
                    {
                        ["layout"] = new JObject
                        {
                            ["chassis"] = new JObject { ["width"] = layout.chassis.width, ["length"] = layout.chassis.length, ["contour"] = new JArray(layout.chassis.contour) },
                            ["components"] = new JArray(layout.components.Select(c => new JObject
                            {
                                ["type"] = c.GetType().Name,
                                ["options"] = new JObject
                                {
                                    ["name"] = c.name,
                                    ["x"] = Held(c.name + ".x", c.x),
                                    ["y"] = Held(c.name + ".y", c.y),
                                    ["th"] = Held(c.name + ".th", c.th)
                                }
                            }))
                        }
                    }.ToString();
                default:
                    return "unknown request " + path;
            }
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static float Held(string path, float layoutValue) =>
            Values.TryGetValue(path, out var text) ? Number(text) : layoutValue;
    }
}
