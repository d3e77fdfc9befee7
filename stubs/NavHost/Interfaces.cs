// Stands in for the navigation host's localisation and fleet interfaces (ClumsyCore.Interfaces):
// the pose source the controllers read, and the fleet's station locks and task queue.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClumsyCore.Interfaces
{
    /// <summary>
    /// A pose on the map: mm, mm, degrees; tick is when it was taken (DateTime ticks), l_step how
    /// far (mm) the localisation's last correction moved it.
    /// </summary>
    public class Location
    {
        public float x, y, th, l_step;
        public long tick;

        public Location Copy() => (Location)MemberwiseClone();
    }

    public static class DetourInterface
    {
        /// <summary>Where the pose comes from when set (ghost or marker-tag localisation).</summary>
        public static Func<Location> locationGetter;

        /// <summary>The pose the host's localisation last set.</summary>
        public static Location Pose = new Location();

        /// <summary>The pose now, a copy that later moves leave as it is.</summary>
        public static Location getCartLocation() => locationGetter?.Invoke() ?? (Location)Pose.Copy();
    }

    /// <summary>
    /// A vehicle's share of the fleet: stations it holds, and a queue whose steps run as a
    /// pipeline, step k of one order after step k of the order before.
    /// </summary>
    public abstract class SimpleAgvInterface
    {
        private static readonly ConcurrentDictionary<int, SimpleAgvInterface> Holders = new();
        private readonly List<Task> _stages = new();

        public bool TryLock(int stationId) => Holders.GetOrAdd(stationId, this) == this;

        public void Leave(int stationId) => Holders.TryRemove(new KeyValuePair<int, SimpleAgvInterface>(stationId, this));

        public void Queue(params Func<Task>[] steps)
        {
            lock (_stages)
            {
                Task previous = Task.CompletedTask;
                for (int k = 0; k < steps.Length; k++)
                {
                    if (_stages.Count <= k) _stages.Add(Task.CompletedTask);
                    var step = steps[k];
                    var before = previous;
                    var after = _stages[k];
                    previous = _stages[k] = Task.WhenAll(before, after).ContinueWith(_ => step()).Unwrap();
                }
            }
        }
    }
}
