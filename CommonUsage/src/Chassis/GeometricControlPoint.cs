using System.Numerics;

namespace CommonUsage.Chassis
{
    /// <summary>
    /// A point on the chassis (mm) whose commanded heading, Theta (degrees), a controller sets
    /// before asking the chassis to compute its wheels.
    /// </summary>
    public class GeometricControlPoint
    {
        public Vector2 Position { get; }
        public float Theta { get; set; }

        public GeometricControlPoint(Vector2 position)
        {
            Position = position;
        }
    }
}
