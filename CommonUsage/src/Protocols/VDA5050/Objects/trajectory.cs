/*
 * Edge curve given by a degree, a knot vector and weighted control points.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class trajectory
    {
        public float degree;
        public float[] knotVector;
        public controlPoint[] controlPoints;
    }
}
