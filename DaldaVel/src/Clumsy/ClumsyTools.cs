/*
 * Static geometry helpers: a cached piecewise lookup parsed from a comma-separated string, two
 * ways to build a segment offset sideways from a path start, a picker that matches candidate lines
 * against a rough guess, and a range test around a guessed line.
 */
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;
using static Foundation.Chronicle;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DaldaVel.Clumsy
{
    public class ClumsyTools
    {
        /// <summary>
        /// Parsed lookup tables keyed by the exact input string; static, shared by every caller and
        /// never cleared.
        /// </summary>
        static Dictionary<string, (float[], float[])> _cache = new Dictionary<string, (float[], float[])>();
        /// <summary>
        /// The string alternates boundaries and values, b0,v0,b1,v1,…,bn, so its count must be odd.
        /// Returns v[i] when b[i] &lt; temp ≤ b[i+1], else 0. Example "0,1,10,2,20": boundaries
        /// [0,10,20], values [1,2]; temp 10 gives 1, 15 gives 2, 0 or 25 gives 0. Boundaries are
        /// expected in ascending order.
        /// </summary>
        public static float SegmentationControl(float temp, string list)
        {
            if (_cache.TryGetValue(list, out (float[] duo, float[] strength) cache) == false)
            {
                var arr = list.Split(',').Select(float.Parse).ToArray();
                if (arr.Length % 2 == 0)
                {
                    // Nothing is cached on this path, so a bad string is parsed again and throws
                    // on every call.
                    throw new ArgumentException("分段控制字符串个数应当为奇数", nameof(list));
                }
                var duo = arr.Where((_, i) => i % 2 == 0).ToArray();
                var strength = arr.Where((_, i) => i % 2 != 0).ToArray();
                _cache[list] = cache = (duo, strength);
            }
            for (int i = 0; i < cache.duo.Length - 1; ++i)
            {
                if (temp > cache.duo[i] && temp <= cache.duo[i + 1])
                {
                    return cache.strength[i];
                }
            }
            return 0f;
        }

        public static LineSegment VerticalManeuver(LineSegment path, double dist, int mDir = 0 /* 0自动,1左,2右 */, LineSegment lastPath = null)
        {
            // In auto mode with a previous segment, the end is the local offset (dist, 0)
            // transformed by the pose at path.Src with lastPath's angle, so its direction follows
            // lastPath rather than path.
            if (mDir == 0 && lastPath != null)
            {
                var start = new Vector2(path.Src.X, path.Src.Y);
                var theta1 = (float)lastPath.Angle(); // 弧度制，为了方便下方计算
                var delta = new Tuple<float, float, float>((float)dist, 0, 0); // 只x偏移
                var (dx, dy, _) = LessMath.Transform2D(new Tuple<float, float, float>(start.X, start.Y, theta1), delta);
                return new LineSegment(path.Src, new Vector2(dx, dy));
            }
            else
            {
                var (st, ed) = VerticalManeuver(path.Src.X, path.Src.Y, path.Dst.X, path.Dst.Y, dist, mDir);
                return new LineSegment(st, ed);
            }
        }

        /// <summary>
        /// Returns the path start and a point dist away along the unit normal (-vy, vx). Mode 1
        /// adds the normal, mode 2 subtracts it, and any other mode keeps or flips it by the cart
        /// heading. For src (0,0), dst (10,0), dist 5, mode 1 gives (0,5) and mode 2 gives (0,-5).
        /// </summary>
        public static (Vector2 st, Vector2 ed) VerticalManeuver(double srcX, double srcY, double dstX, double dstY,
            double dist, int mDir = 0 /* 0自动,1左,2右 */)
        {
            Toast("Vertical Maneuvering...", "VerticalManeuver");
            var vec = new Vector2((float)(dstX - srcX), (float)(dstY - srcY));
            var norm = new Vector2(-vec.Y, vec.X); // 以左为正的法向量
            // Src and dst must differ; a zero-length vector divides by zero here.
            norm /= norm.Length();
            var p = new Vector2((float)srcX, (float)srcY);
            if (mDir == 1)
            {
                return (p, p + norm * (float)dist);
            }
            else if (mDir == 2)
            {
                return (p, p - norm * (float)dist);
            }
            else
            {
                var loc = DetourInterface.getCartLocation();
                var th1 = Math.Atan2(norm.Y, norm.X) / Math.PI * 180; // 角度制
                var th2 = CommonUsage.Mathematics.CommonMath.RoundTh(loc.th);
                var th3 = Math.Abs(CommonUsage.Mathematics.CommonMath.ThDiff(th1, th2));
                // The normal is flipped when ThDiff between its angle and the rounded cart heading
                // exceeds 90 degrees in magnitude.
                if (th3 > 90)
                {
                    norm *= -1;
                }
                return (p, p + norm * (float)dist);
            }
        }

        public static (bool valid, Vector2 src, Vector2 dst) FilterCandidates(List<(Vector2 src, Vector2 dst)> candidates,
            float2 guessSrc, float2 guessDst, double angThres = 15, double distThres = 1000)
        {
            var guessDir = new Vector2(guessDst.x - guessSrc.x, guessDst.y - guessSrc.y);
            // Picks the candidate with the largest AngleBetweenLines against the guess; candidates
            // must be non-empty, since First throws on an empty sequence.
            var first = candidates.OrderByDescending(pair => LessMath.AngleBetweenLines(
                pair.src.X, pair.src.Y, pair.dst.X, pair.dst.Y,
                guessSrc.x, guessSrc.y, guessDir.X, guessDir.Y)).First();
            var angleDiff = LessMath.AngleBetweenLines(
                first.src.X, first.src.Y, first.dst.X, first.dst.Y,
                guessSrc.x, guessSrc.y, guessDir.X, guessDir.Y);
            var distDiff = Vector2.Distance(new Vector2(guessSrc.x, guessSrc.y), (first.src + first.dst) / 2);
            // The pick is rejected if its angle is below 90 − angThres (75 by default), or if its
            // midpoint lies more than distThres from guessSrc, not from the guess midpoint.
            if (angleDiff < 90 - angThres || distDiff > distThres)
            {
                return (false, Vector2.Zero, Vector2.Zero);
            }
            else
            {
                return (true, first.src, first.dst);
            }
        }

        public static bool IsInDetectRange(double x, double y, float2 guessSrc, float2 guessDst,
            double distRange = 1000, double driftRange = 1000 /* 粗定位偏差容忍 */)
        {
            // Both limits are inclusive: a distance of exactly driftRange, or an absolute
            // PerpendicularPosition of exactly distRange, still passes.
            if (LessMath.Point2LineDist(x, y, guessSrc.x, guessSrc.y, guessDst.x, guessDst.y) > driftRange)
            {
                return false;
            }
            if (Math.Abs(LessMath.PerpendicularPosition(x, y, guessSrc.x, guessSrc.y, guessDst.x, guessDst.y)) > distRange)
            {
                return false;
            }
            return true;
        }
    }
}
