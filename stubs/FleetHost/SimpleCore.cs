// Stands in for the fleet host (SimpleCore, SimpleComposer): missions and their buttons, cars and
// sites from a small JSON map (fleet_map.json beside the program), shortest routes over the map's
// segments, car programs that move a car along its routes over time, and the traffic locks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SimpleCore
{
    public class MissionStatus
    {
        public string status;
    }

    /// <summary>A mission a mission author hands the fleet host; its [MethodMember] methods are the operator's buttons.</summary>
    public abstract class Mission
    {
        public virtual MissionStatus status { get; set; } = new MissionStatus();
        public Dictionary<string, string> fields = new();

        public virtual void Execute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MethodMemberAttribute : Attribute
    {
        public string Name, Description;
    }

    public class Site
    {
        public int id;
        public float x, y;
        public Dictionary<string, string> fields = new();
    }

    /// <summary>Key-value tags the fleet host and missions put on a car.</summary>
    public class TagSet
    {
        private readonly Dictionary<string, string> _tags = new();

        public bool Contains(string key) => _tags.ContainsKey(key);
        public void Add(string key, string value) => _tags[key] = value;
        public void Remove(string key) => _tags.Remove(key);
        public void Clear() => _tags.Clear();
        public bool TryGetValue(string key, out string value) => _tags.TryGetValue(key, out value);
        public bool IsEqual(string key, string value) => _tags.TryGetValue(key, out var v) && v == value;
        public override string ToString() => string.Join(",", _tags.Select(t => $"{t.Key}={t.Value}"));
    }

    public class Programs
    {
        /// <summary>Ends when every program queued on the car has ended.</summary>
        public Task task = Task.CompletedTask;
        public CarProgram now;
        internal int cleared;

        /// <summary>Drops the programs queued on the car that have not started.</summary>
        public void Clear(Car car) => cleared++;
    }

    public class CarStatus
    {
        /// <summary>The sites ahead on the route the car runs.</summary>
        public int[] pendingLocks = Array.Empty<int>();
        /// <summary>The sites the car holds; the last is where it stands.</summary>
        public List<int> holdingLocks = new();
        public Programs programs = new();
        public Dictionary<string, string> enums = new();
    }

    public class AbstractCar
    {
        public int id;
        public string name;
        public TagSet tags = new();
        public CarStatus status = new();
        public List<string> debug = new();

        public int GetLastSite()
        {
            lock (status) return status.holdingLocks.Count == 0 ? -1 : status.holdingLocks.Last();
        }

        public void AppendDebug(string msg, string cat = null)
        {
            lock (debug) debug.Add(msg);
        }
    }

    public class Car : AbstractCar
    {
        public bool haveCoordination = true;
        public int siteID = -1;
        public Dictionary<string, string> fields = new();
        public bool scheduled = true;
        internal volatile Action<bool> intercepting;

        /// <summary>
        /// Stops the car's running program before it locks its next site: the program fails with
        /// "not allowed to lock", then done(true). done(false) when nothing runs.
        /// </summary>
        public void Intercept(Action<bool> done, bool wait = true)
        {
            if (status.programs.now?.status.state != CarProgram.StatusEnum.Running)
            {
                done(false);
                return;
            }
            intercepting = done;
        }

        /// <summary>Takes the car out of the fleet host's own scheduling.</summary>
        public void NoSchedule(bool noCharge = false, bool noStandby = false) => scheduled = false;
    }

    public class DummyCar : Car
    {
    }

    public class PlanningConflictException : Exception
    {
        public AbstractCar[] conflictedCars;

        public PlanningConflictException(AbstractCar[] cars) : base("route held by " + string.Join(",", cars.Select(c => c.id))) =>
            conflictedCars = cars;
    }

    public class DestinationOnRouteException : Exception
    {
        public DestinationOnRouteException(int site) : base($"destination {site} is on another car's route")
        {
        }
    }

    /// <summary>
    /// A route for usingCar: FindRoute takes the shortest path over the map's segments (its length
    /// in mm), refused while another car holds a site on it (fields["forbid_cross"]="false" allows
    /// that) or runs towards the destination (unless fields["allow_destination_on_route"]="true").
    /// </summary>
    public class SegmentPlan
    {
        public AbstractCar usingCar;
        public Dictionary<string, string> fields = new();
        public Site Source, Destination;
        public List<Site> segments = new();

        public float FindRoute(Site from, Site to, bool checkTraffic = true)
        {
            if (from == null || to == null) throw new ArgumentException("no such site");
            var (length, path) = SimpleLib.ShortestPath(from.id, to.id);
            if (path == null) throw new Exception($"no route from {from.id} to {to.id}");
            var others = SimpleLib.GetAllCars().Where(c => c != usingCar).ToList();
            if (checkTraffic && !(fields.TryGetValue("forbid_cross", out var cross) && cross == "false"))
            {
                var blocking = others.Where(c => path.Skip(1).Any(s => c.status.holdingLocks.Any(h => TrafficControl.IsPairAtomic(h, s)))).ToArray();
                if (blocking.Length > 0) throw new PlanningConflictException(blocking);
            }
            if (checkTraffic && !(fields.TryGetValue("allow_destination_on_route", out var onRoute) && onRoute == "true") &&
                others.Any(c => c.status.pendingLocks.Contains(to.id)))
                throw new DestinationOnRouteException(to.id);
            (Source, Destination, segments) = (from, to, path.Select(SimpleLib.GetSite).ToList());
            return length;
        }

        public CarProgram Compile(string name, bool forecast = true)
        {
            if (Destination == null) throw new InvalidOperationException("no route found for " + name);
            return new CarProgram(name, (Car)usingCar).Append(this, null);
        }
    }

    public class ProgramStatus
    {
        public CarProgram.StatusEnum state = CarProgram.StatusEnum.Pending;
    }

    /// <summary>
    /// Routes a car runs one after another; between two routes it calls the reach callback of the
    /// later one, which hands on with proceed(). The car locks each site it moves to, waiting while
    /// another car holds it, and takes SimpleLib.HopMillis per metre.
    /// </summary>
    public class CarProgram
    {
        public enum StatusEnum
        {
            Pending,
            Running,
            Finished,
            Error
        }

        public readonly string name;
        public readonly Car car;
        public ProgramStatus status = new();
        private readonly List<(SegmentPlan plan, Action<Action> onReach)> _stages = new();

        public CarProgram(string name, Car car) => (this.name, this.car) = (name, car);

        public CarProgram Append(SegmentPlan plan, Action<Action> onReach, object options = null)
        {
            if (plan.Destination == null || plan.usingCar != car) throw new InvalidOperationException("plan is not for " + car.name);
            _stages.Add((plan, onReach));
            return this;
        }

        /// <summary>Checks that the routes join: each starts where the one before ends.</summary>
        public CarProgram Forecast()
        {
            for (int i = 1; i < _stages.Count; i++)
                if (_stages[i].plan.Source.id != _stages[i - 1].plan.Destination.id)
                    throw new InvalidOperationException($"{name}: route {i} does not start where route {i - 1} ends");
            return this;
        }

        /// <summary>Runs after the car's earlier programs; errors reach the task only when notifyErr.</summary>
        public Task Queue(bool notifyErr = false, bool wait = false)
        {
            var programs = car.status.programs;
            Task run;
            lock (programs)
            {
                int cleared = programs.cleared;
                run = programs.task.ContinueWith(_ =>
                {
                    if (programs.cleared != cleared) throw new OperationCanceledException(name + " cleared");
                    Run();
                }, TaskScheduler.Default);
                programs.task = run.ContinueWith(_ => { });
            }
            return notifyErr ? run : run.ContinueWith(_ => { });
        }

        private void Run()
        {
            car.status.programs.now = this;
            status.state = StatusEnum.Running;
            try
            {
                foreach (var (plan, onReach) in _stages)
                {
                    if (onReach != null)
                    {
                        var proceed = new ManualResetEventSlim();
                        onReach(proceed.Set);
                        proceed.Wait();
                    }
                    var path = plan.segments.Select(s => s.id).ToList();
                    for (int i = 1; i < path.Count; i++)
                    {
                        lock (car.status) car.status.pendingLocks = path.Skip(i).ToArray();
                        // The car waits for its lock as a task, so a refused lock fails the program
                        // with an AggregateException around the refusal.
                        Task.Run(() => TrafficControl.Lock(car, path[i])).Wait();
                        Thread.Sleep((int)(SimpleLib.HopMillis * SimpleLib.Distance(path[i - 1], path[i]) / 1000));
                    }
                }
                status.state = StatusEnum.Finished;
            }
            catch
            {
                status.state = StatusEnum.Error;
                throw;
            }
            finally
            {
                lock (car.status) car.status.pendingLocks = Array.Empty<int>();
            }
        }

        public override string ToString() => name;
    }

    public static class TrafficControl
    {
        /// <summary>Two sites no two cars may hold at once: the same site, or sites of one "atomic" group.</summary>
        public static bool IsPairAtomic(int a, int b)
        {
            if (a == b) return true;
            var sa = SimpleLib.GetSite(a);
            var sb = SimpleLib.GetSite(b);
            return sa != null && sb != null && sa.fields.TryGetValue("atomic", out var ga) && sb.fields.TryGetValue("atomic", out var gb) && ga == gb;
        }

        /// <summary>Moves the car's lock onto the site once no other car holds it.</summary>
        internal static void Lock(Car car, int site)
        {
            while (true)
            {
                var intercepted = car.intercepting;
                if (intercepted != null)
                {
                    car.intercepting = null;
                    Task.Run(() => intercepted(true));
                    throw new InvalidOperationException($"{car.name} not allowed to lock {site}: intercepted");
                }
                lock (SimpleLib.Cars)
                {
                    if (!SimpleLib.GetAllCars().Any(c => c != car && c.status.holdingLocks.Any(h => IsPairAtomic(h, site))))
                    {
                        lock (car.status) car.status.holdingLocks = new List<int> { site };
                        return;
                    }
                }
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>The map: sites, segments between them and cars, read from fleet_map.json.</summary>
    public static class SimpleLib
    {
        public class Map
        {
            public List<Site> sites = new();
            public List<int[]> segments = new();
            public List<Car> cars = new();
            /// <summary>Milliseconds a car takes per metre.</summary>
            public float hopMillis = 100;
        }

        internal static readonly object Cars = new();
        private static Map _map;
        private static Map Current => _map ??= Load(Path.Combine(AppContext.BaseDirectory, "fleet_map.json"));
        public static float HopMillis => Current.hopMillis;

        /// <summary>Reads a map; each car stands on its site.</summary>
        public static Map Load(string file)
        {
            var map = JsonConvert.DeserializeObject<Map>(File.ReadAllText(file), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
            foreach (var car in map.cars.Where(c => c.siteID != -1))
                car.status.holdingLocks.Add(car.siteID);
            return _map = map;
        }

        public static AbstractCar GetCar(int id) => Current.cars.FirstOrDefault(c => c.id == id);
        public static Site GetSite(int id) => Current.sites.FirstOrDefault(s => s.id == id);
        public static IEnumerable<AbstractCar> GetAllCars() => Current.cars;
        public static IEnumerable<Site> GetAllSites() => Current.sites;

        internal static float Distance(int a, int b)
        {
            var (sa, sb) = (GetSite(a), GetSite(b));
            return MathF.Sqrt((sa.x - sb.x) * (sa.x - sb.x) + (sa.y - sb.y) * (sa.y - sb.y));
        }

        /// <summary>Dijkstra over the segments, both ways; null path when none joins the sites.</summary>
        internal static (float, List<int>) ShortestPath(int from, int to)
        {
            var dist = new Dictionary<int, float> { [from] = 0 };
            var previous = new Dictionary<int, int>();
            var open = new HashSet<int> { from };
            while (open.Count > 0)
            {
                var site = open.OrderBy(s => dist[s]).First();
                open.Remove(site);
                if (site == to) break;
                foreach (var seg in Current.segments.Where(s => s.Contains(site)))
                {
                    var next = seg[0] == site ? seg[1] : seg[0];
                    var d = dist[site] + Distance(site, next);
                    if (dist.TryGetValue(next, out var known) && known <= d) continue;
                    (dist[next], previous[next]) = (d, site);
                    open.Add(next);
                }
            }
            if (!dist.ContainsKey(to)) return (float.MaxValue, null);
            var path = new List<int> { to };
            while (path[0] != from) path.Insert(0, previous[path[0]]);
            return (dist[to], path);
        }
    }

    /// <summary>The fleet host's clock and its status lines.</summary>
    public static class G
    {
        public static readonly Stopwatch watch = Stopwatch.StartNew();
        public static readonly ConcurrentQueue<string> Statuses = new();

        public static void pushStatus(string status)
        {
            Statuses.Enqueue(status);
            FundamentalLib.HostLog.Write("log", status, "fleet");
        }
    }
}

namespace SimpleCore.Library { public static class HostNamespace { } }
namespace SimpleCore.PropType { public static class HostNamespace { } }
namespace SimpleCore.Serializer { public static class HostNamespace { } }
namespace SimpleCore.Compiler.BasicHeuristics { public static class HostNamespace { } }
namespace SimpleCore.Traffic { public static class HostNamespace { } }
namespace SimpleCore.App { public static class HostNamespace { } }
namespace SimpleCore.Backend { public static class HostNamespace { } }
namespace SimpleComposer.RCS { public static class HostNamespace { } }
namespace SimpleComposer.Compiler { public static class HostNamespace { } }
