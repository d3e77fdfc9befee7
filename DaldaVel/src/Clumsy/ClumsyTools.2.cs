/*
 * Static geometry helpers for benchmark runs. VerticalManeuver offsets a path sideways, choosing
 * the side explicitly, from a previous path's heading, or from the cart's heading.
 * FilterCandidates picks the candidate line that best matches a prior guess, and IsInDetectRange
 * tests whether a point lies in a band around a guess line. SegmentationControl maps a value to a
 * step output parsed from a comma list. The methods do not depend on one another; only
 * SegmentationControl keeps state, a cache of parsed lists keyed by the exact string.
 */
using ClumsyCore.CommonDefinitions;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;
using MathNet.Numerics.LinearAlgebra;
using DaldaVel.Clumsy.MotionControllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DaldaVel.Clumsy
{
    /// <summary>
    /// ClumsyTools : 　基于Clumsy进行benchmark实验时所需要的基本工具类
    /// </summary>
    public class ClumsyTools
    {
        /// <summary>
        /// 垂直移动
        /// </summary>
        /// <param name="path">原先的原点 | 参考路径</param>
        /// <param name="dist">移动距离</param>
        /// <param name="mDir">移动方向[0=原先定义的移动方向 | 1=竖直路径的左侧 | 2=竖直路径的右侧]</param>
        /// <returns>竖有移动后的线段</returns>
        public static LineSegment VerticalManeuver(LineSegment path, double dist, int mDir = 0, LineSegment lastPath = null)
        {
            // With mDir 0 and a previous path, the new end is dist ahead of path.Src along
            // lastPath's angle, and path.Dst is ignored.
            if (mDir == 0 && lastPath != null)
            {
                //根据上一段路径延伸
                var np = LessMath.Transform2D(Tuple.Create(path.Src.X, path.Src.Y, (float)lastPath.Angle()), Tuple.Create((float)dist, 0f, 0f));
                return new LineSegment(path.Src, new Vector2(np.Item1, np.Item2));
            }
            else
            {
                // Any other case, including mDir 0 without lastPath, uses the coordinate overload,
                // which picks the side itself.
                var res = VerticalManeuver(path.Src.X, path.Src.Y, path.Dst.X, path.Dst.Y, dist, mDir);
                return new LineSegment(res.Item1, res.Item2);
            }
        }

        //几何关系实现偏差映射
        public static (Vector2, Vector2) VerticalManeuver(double srcX, double srcY, double dstX, double dstY, double dist, int mDir = 0)
        {
            // Every call, whatever the direction, shows a toast before computing anything.
            FundamentalLib.Hedingben.ToastText("Vertical Maneuvering...", "VerticalManeuver");
            var pathVec = new Vector2((float)(dstX - srcX), (float)(dstY - srcY));
            // Rotating the path vector by +90 degrees gives its left normal. Example:
            // (0,0)->(10,0) gives (0,10), normalised to (0,1); mDir 1 with dist 5 ends at (0,5),
            // mDir 2 at (0,-5).
            var verticalVec = new Vector2(-pathVec.Y, pathVec.X);
            // Source and destination must differ, because the vector is divided by its own length.
            verticalVec = verticalVec / verticalVec.Length();
            var src = new Vector2((float)srcX, (float)srcY);
            if (mDir == 1)
                return (src, src + verticalVec * (float)dist);
            else if (mDir == 2)
                return (src, src - verticalVec * (float)dist);
            else
            {
                //根据车的航向角判断方向
                var loc = DetourInterface.getCartLocation();
                // Converts the normal's direction to degrees and compares it with the rounded cart
                // heading. When ThDiff reports a gap over 90 degrees the normal is reversed, so
                // the offset goes to the side the cart faces. Example: normal at 90, cart at 270
                // gives a gap of 180, so the result lies along -y.
                if (Math.Abs(MathTools.ThDiff(Math.Atan2(verticalVec.Y, verticalVec.X) / Math.PI * 180, MathTools.RoundTh(loc.th))) > 90)
                    verticalVec *= -1;
                return (src, src + verticalVec * (float)dist);
            }
        }

        //滤波器
        //--guessSrc,guessDst：从外界传进来的先验路线起始值/终止值
        public static (bool, Vector2, Vector2) FilterCandidates(List<(Vector2, Vector2)> candidates,
                                                                float2 guessSrc,
                                                                float2 guessDst,
                                                                double angThres = 15,
                                                                double distThres = 1000)
        {
            // The guess is passed on as its source point plus a direction vector, not as its two
            // endpoints.
            var guessDir = new Vector2(guessDst.x - guessSrc.x, guessDst.y - guessSrc.y);

            // Keeps the candidate with the largest AngleBetweenLines value against the guess; an
            // empty list makes First throw InvalidOperationException.
            var maxLine = candidates.OrderByDescending(pair => LessMath.AngleBetweenLines(pair.Item1.X, pair.Item1.Y, pair.Item2.X, pair.Item2.Y,
                                                                                  guessSrc.x, guessSrc.y, guessDir.X, guessDir.Y)).First().ToTuple();
            // Even the best candidate is rejected if its angle is below 90 minus angThres (75 with
            // the defaults) or its midpoint is more than distThres from guessSrc; a rejection
            // returns false with zero vectors.
            if (LessMath.AngleBetweenLines(maxLine.Item1.X, maxLine.Item1.Y, maxLine.Item2.X, maxLine.Item2.Y, guessSrc.x, guessSrc.y, guessDir.X, guessDir.Y) < 90 - angThres //移除角度，与先验角度成一确界
              || Vector2.Distance(new Vector2(guessSrc.x, guessSrc.y), (maxLine.Item1 + maxLine.Item2) / 2f) > distThres)   //移除距离，超过设定候选距离
                return (false, Vector2.Zero, Vector2.Zero);
            else
                return (true, maxLine.Item1, maxLine.Item2);


        }

        //检测是否在检测范围内
        public static bool IsInDetectRange(double x, double y,
                                          float2 guessSrc,
                                          float2 guessDst,
                                          double distRange = 1000,
                                          double driftRange = 1000
                                           )
        {
            // Fails first on the Point2LineDist drift, then on the absolute PerpendicularPosition
            // value; a point passes only if it lies within both limits.
            var drift = LessMath.Point2LineDist(x, y, guessSrc.x, guessSrc.y, guessDst.x, guessDst.y);
            if (drift > driftRange)
                return false;
            var dist = LessMath.PerpendicularPosition(x, y, guessSrc.x, guessSrc.y, guessDst.x, guessDst.y);
            if (Math.Abs(dist) > distRange)
                return false;
            return true;
        }


        /// <summary>
        /// 进行参数分段输出控制
        /// </summary>
        /// <param name="temp">参数</param>
        /// <param name="list">参数列表，例如0,0.1,1,0.2,2</param>
        /// <returns>分段输出值</returns>
        public static float SegmentationControl(float temp,string list)
        {
            // A list string is parsed once and cached under its exact text, so "0,1,2" and "0, 1,
            // 2" are parsed and stored separately.
            if (!_cache.TryGetValue(list, out var pair))
            {
                 // float.Parse throws on any item that is not a number, and in that case nothing
                 // is cached.
                 var arr = list.Split(',').Select(float.Parse).ToArray();
                // An odd count is required: the even positions are the breakpoints and the odd
                // positions are the outputs between them.
                if(arr.Length % 2 == 0)
                {
                    throw new ArgumentException("分段控制字符串个数应当为奇数", nameof(list));
                }
                
                // Example "0,0.1,1,0.2,2" gives breakpoints [0,1,2] and outputs [0.1,0.2].
                var inputs = arr.Where((_, i) => i % 2 == 0).ToArray();
                var outputs = arr.Where((_, i) => i % 2 != 0).ToArray();
                pair = (inputs, outputs);
                _cache[list] = pair;
            }

            var (iLs, oLs) = pair;

            for (int i = 0; i < iLs.Length - 1; i++)
            {
                // Each interval is open below and closed above. With the example, 0.5 returns 0.1,
                // 1.0 returns 0.1, 1.5 returns 0.2, and 0 returns 0.
                if (temp > iLs[i] && temp <= iLs[i + 1])
                {
                    return oLs[i];
                }
            }
            // Values outside every interval, and lists with a single breakpoint, fall through to
            // 0.
            return 0f;
        }

        /// <summary>
        /// Static and shared by all calls; it keeps one entry for each distinct list string passed
        /// in.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string,(float[],float[])> _cache = new System.Collections.Generic.Dictionary<string, (float[], float[])>();
    }
}
