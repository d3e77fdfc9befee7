// Stands in for the navigation host's sensor layout (ClumsyCore.LayoutDefinition and the sensor
// components): the components named in the settings' "layout" (each with its "$type"), or added by
// a caller. A sensor gives the frames a caller hands it (Feed); it reads no device.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using ClumsyCore.Utilities;

namespace ClumsyCore.LayoutDefinition
{
    /// <summary>A part of the cart at x, y (mm) and th (degrees) in the cart frame.</summary>
    public class Component
    {
        public string name;
        public float x, y, th;
        /// <summary>group[0] is the area the component belongs to, group[1] its role.</summary>
        public string[] group;

        public virtual object getStatus() => null;
    }

    public class CartLayout
    {
        /// <summary>The chassis outline: contour holds x0, y0, x1, y1, ... in mm.</summary>
        public class Base
        {
            public float length, width;
            public float[] contour = Array.Empty<float>();
        }
    }

    public class Layout
    {
        public List<Component> components = new();
        public CartLayout.Base chassis = new();

        public T FindByName<T>(string name) where T : Component =>
            components.OfType<T>().FirstOrDefault(c => c.name == name);
    }
}

namespace ClumsyCore.Sensors.Lidar
{
    using ClumsyCore.LayoutDefinition;

    public struct LidarPoint2D
    {
        public float x, y;
    }

    public class Lidar2DStat
    {
        public LidarPoint2D[] lastFrame;
        public long lidar_tick;
    }

    /// <summary>A 2-D scanner; lastFrame holds the points, in its own frame, last fed to it.</summary>
    public class Lidar2D : Component
    {
        private readonly Lidar2DStat _stat = new();

        public override object getStatus() => _stat;

        public void Feed(LidarPoint2D[] frame)
        {
            _stat.lastFrame = frame;
            _stat.lidar_tick++;
        }
    }

    /// <summary>
    /// A lidar safety zone: the polygon contour (cart frame, then placed at x, y, th) trips when at
    /// least thresDot points of the lidars it uses fall inside.
    /// </summary>
    public class LidarSSC : Component
    {
        public string usingLidars = "";
        /// <summary>x0, y0, x1, y1, ... in mm; a new zone is the single point at its origin.</summary>
        public float[] contour = { 0, 0 };
        public int thresDot = 1;
        private string[] _lidars = Array.Empty<string>();

        /// <summary>Takes the lidars named in usingLidars as the ones the zone checks.</summary>
        public void capture() => _lidars = usingLidars.Split(',', StringSplitOptions.RemoveEmptyEntries);

        public PointF[] getContour()
        {
            var pose = Tuple.Create(x, y, th);
            return Enumerable.Range(0, contour.Length / 2).Select(i =>
            {
                var p = LessMath.Transform2D(pose, Tuple.Create(contour[2 * i], contour[2 * i + 1], 0f));
                return new PointF(p.Item1, p.Item2);
            }).ToArray();
        }

        public bool Triggered()
        {
            var polygon = getContour();
            int inside = 0;
            foreach (var lidar in _lidars.Select(n => Configuration.conf.layout.FindByName<Lidar2D>(n)).Where(l => l != null))
                foreach (var point in ((Lidar2DStat)lidar.getStatus()).lastFrame ?? Array.Empty<LidarPoint2D>())
                {
                    var p = LessMath.Transform2D(Tuple.Create(lidar.x, lidar.y, lidar.th), Tuple.Create(point.x, point.y, 0f));
                    if (polygon.IsPointInPolygon4(new PointF(p.Item1, p.Item2))) inside++;
                }
            return inside >= thresDot;
        }

        /// <summary>The roles (group[1]) of the tripped zones in the given areas.</summary>
        public static string[] GetGroupLidarSSC(string[] areas) =>
            Configuration.conf.layout.components.OfType<LidarSSC>()
                .Where(s => s.group is { Length: > 1 } && areas.Contains(s.group[0]) && s.Triggered())
                .Select(s => s.group[1]).ToArray();
    }
}

namespace ClumsyCore.Sensors.Camera
{
    using ClumsyCore.LayoutDefinition;

    public class CameraFrame
    {
        private readonly Bitmap _bitmap;
        public readonly int width, height;

        public CameraFrame(Bitmap bitmap) => (_bitmap, width, height) = (bitmap, bitmap.Width, bitmap.Height);

        public Bitmap getBitmap() => (Bitmap)_bitmap.Clone();
    }

    public class CameraStat
    {
        /// <summary>When the last frame came, on G.watch (ms).</summary>
        public long ts = -1;
        internal CameraFrame frame;

        public CameraFrame ObtainFrame() => frame ?? throw new InvalidOperationException("the camera has no frame yet");
    }

    /// <summary>A camera looking at the ground; image names a picture file it gives until fed another frame.</summary>
    public class DownCamera : Component
    {
        public string image;
        private readonly CameraStat _stat = new();

        public override object getStatus()
        {
            if (_stat.frame == null && image != null) Feed(new Bitmap(image));
            return _stat;
        }

        public void Feed(Bitmap bitmap)
        {
            _stat.frame = new CameraFrame(bitmap);
            _stat.ts = G.watch.ElapsedMilliseconds;
        }
    }
}

namespace ClumsyDance.Sensors
{
    using ClumsyCore.LayoutDefinition;

    /// <summary>The marker tag a camera sees: its id (-1: none) and its pose in the camera's image frame.</summary>
    public class LessTag : Component
    {
        public class LessTagStat
        {
            public int currentID = -1;
            public float biasX, biasY, biasTh;
        }

        private readonly LessTagStat _stat = new();

        public override object getStatus() => _stat;

        public void Feed(int id, float x, float y, float th)
        {
            _stat.currentID = id;
            (_stat.biasX, _stat.biasY, _stat.biasTh) = (x, y, th);
        }
    }

    public class Lidar3D : Component
    {
        public struct AZD
        {
            public float azimuth, zenith, distance, intensity;
        }

        public class Capture
        {
            public long counter;
            public Vector3[] rawXYZ2Cart = Array.Empty<Vector3>();
            public AZD[] rawAZD = Array.Empty<AZD>();
        }

        public class Lidar3DStat
        {
            public Capture lastCapture = new();
        }

        private readonly Lidar3DStat _stat = new();

        public override object getStatus() => _stat;

        public void Feed(Vector3[] points, AZD[] raw) =>
            _stat.lastCapture = new Capture { counter = _stat.lastCapture.counter + 1, rawXYZ2Cart = points, rawAZD = raw };
    }

    public class Camera3DSSCStat
    {
        public bool triggered;
    }

    /// <summary>A 3-D camera safety zone; triggered is what its camera last reported.</summary>
    public class Camera3DSSC : Component
    {
        private readonly Camera3DSSCStat _stat = new();

        public override object getStatus() => _stat;

        public void Feed(bool triggered) => _stat.triggered = triggered;
    }
}
