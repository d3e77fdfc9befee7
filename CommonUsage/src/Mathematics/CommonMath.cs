using System;
using System.Numerics;

namespace CommonUsage.Mathematics
{
    /// <summary>
    /// Plane angle and pose helpers. Angles are in degrees; a pose is (x, y, th).
    /// </summary>
    public static class CommonMath
    {
        /// <summary>
        /// Wraps an angle into (-180, 180]; 190 gives -170 and -180 gives 180.
        /// </summary>
        public static double RoundTh(double th)
        {
            th %= 360;
            if (th > 180) th -= 360;
            else if (th <= -180) th += 360;
            return th;
        }

        public static float RoundTh(float th) => (float)RoundTh((double)th);

        /// <summary>
        /// a - b wrapped into (-180, 180]; ThDiff(170, -170) is -20.
        /// </summary>
        public static float ThDiff(float a, float b) => RoundTh(a - b);

        public static double ThDiff(double a, double b) => RoundTh(a - b);

        /// <summary>
        /// Maps a point given in a frame at origin, turned by th (+ thBias), into the outer frame.
        /// </summary>
        public static Vector2 Transform2D(Vector2 origin, float th, Vector2 point, float thBias = 0)
        {
            var (s, c) = Math.SinCos((th + thBias) / 180.0 * Math.PI);
            return new Vector2((float)(origin.X + c * point.X - s * point.Y), (float)(origin.Y + s * point.X + c * point.Y));
        }

        /// <summary>
        /// Composes a relative pose onto a pose: the result is rel seen from the outer frame.
        /// </summary>
        public static Tuple<float, float, float> Transform2D(Tuple<float, float, float> pose, Tuple<float, float, float> rel)
        {
            var p = Transform2D(new Vector2(pose.Item1, pose.Item2), pose.Item3, new Vector2(rel.Item1, rel.Item2));
            return Tuple.Create(p.X, p.Y, RoundTh(pose.Item3 + rel.Item3));
        }

        /// <summary>
        /// Undoes Transform2D: the pose that rel must be composed onto to give result.
        /// </summary>
        public static Tuple<float, float, float> ReverseTransform(Tuple<float, float, float> result, Tuple<float, float, float> rel)
        {
            var th = RoundTh(result.Item3 - rel.Item3);
            var p = new Vector2(result.Item1, result.Item2) - Transform2D(Vector2.Zero, th, new Vector2(rel.Item1, rel.Item2));
            return Tuple.Create(p.X, p.Y, th);
        }

        /// <summary>
        /// Crossing point of the line through a1, a2 and the line through b1, b2; false when they
        /// are parallel.
        /// </summary>
        public static (bool, Vector2) TwoLinesIntersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
        {
            Vector2 da = a2 - a1, db = b2 - b1;
            float cross = da.X * db.Y - da.Y * db.X;
            if (Math.Abs(cross) <= 1e-6f * da.Length() * db.Length())
                return (false, Vector2.Zero);
            var ab = b1 - a1;
            return (true, a1 + da * ((ab.X * db.Y - ab.Y * db.X) / cross));
        }

        /// <summary>
        /// Projects p onto the line from a towards b. distance is the offset from the line,
        /// positive on the left; point is the foot; normalizedDeviation is the signed distance of
        /// the foot from a along a→b.
        /// </summary>
        public static (float distance, Vector2 point, float normalizedDeviation) Project2DLine(Vector2 p, Vector2 a, Vector2 b)
        {
            var u = Vector2.Normalize(b - a);
            var ap = p - a;
            float along = Vector2.Dot(ap, u);
            return (u.X * ap.Y - u.Y * ap.X, a + u * along, along);
        }

        /// <summary>
        /// Project2DLine onto the line through linePoint heading th degrees.
        /// </summary>
        public static (float distance, Vector2 point, float normalizedDeviation) Project2DLine(Vector2 p, Vector2 linePoint, float th) =>
            Project2DLine(p, linePoint, Transform2D(linePoint, th, Vector2.UnitX));

        /// <summary>
        /// Gaussian membership exp(-(x - center)² / 2σ²): 1 at the center, about 0.61 one σ away.
        /// </summary>
        public static float gaussmf(float x, float sigma, float center = 0) =>
            (float)Math.Exp(-(x - center) * (x - center) / (2.0 * sigma * sigma));

        public static float dist(float x1, float y1, float x2, float y2) =>
            (float)Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
    }
}
