/*
 * Helpers for following a path: one projects the cart's current location onto a path line and
 * pushes that point forward to predict where a tray sits. The other polls a path finder several
 * times and averages the endpoints of the results.
 */
namespace DaldaVel.Clumsy.Helpers
{
    using ClumsyCore.Interfaces;
    using ClumsyCore.Utilities;
    using ClumsyDance.ClumsyWalk.Detectors;
    using FundamentalLib;
    using OpenCvSharp;
    using OpenCvSharp.Flann;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Runtime;
    using static ClumsyDance.ClumsyWalk.Detectors.DistribWeightedDetector;
    using Point = OpenCvSharp.Point;

    public class MvmtHelper
    {
        //base on current location and current heading direction predict the tray position
        // be careful of param squence in LineSegment
        public static LineSegment GuessTrayPos(LineSegment rawPath, double trayFrontDistance)
        {
            float sx = rawPath.Src.X;
            float sy = rawPath.Src.Y;

            float dx = rawPath.Dst.X;
            float dy = rawPath.Dst.Y;

            double distance = trayFrontDistance;

            // The cart location is projected onto the infinite line through Src and Dst, which
            // must differ because the projection divides by the squared length. t is not clamped,
            // so a cart behind Src or past Dst gives a point outside the segment.
            var l = DetourInterface.getCartLocation();

            double vx = dx - sx;
            double vy = dy - sy;
            double vectorLen2 = vx * vx + vy * vy;

            double t = ((l.x - sx) * vx + (l.y - sy) * vy) / vectorLen2;

            double vectorLen = Math.Sqrt(vectorLen2);

            double unitVx = vx / vectorLen;
            double unitVy = vy / vectorLen;

            double closestX = sx + t * vx;
            double closestY = sy + t * vy;


            double targetX = closestX + distance * unitVx;
            double targetY = closestY + distance * unitVy;

            // The returned segment runs from the predicted tray point back to the projected cart
            // point. Example: Src (0,0), Dst (10,0), cart at (3,4) and distance 2 give t 0.3,
            // closest (3,0) and target (5,0).
            return new LineSegment(targetX, targetY, closestX, closestY);
        }

        // 计算路径的平均值并返回一个平均后的路径
        public static (bool, LineSegment) GetAveragePos(Func<PathResult> Finder, int iteration = 5)
        {
            // Finder is polled every 30 ms until iteration non-null results are gathered; null
            // results are skipped without counting.
            int count = 0;
            DateTime t1 = DateTime.Now;
            var sx = new List<double>();
            var sy = new List<double>();
            var dx = new List<double>();
            var dy = new List<double>();
            while (count < iteration)
            {
                var res = Finder();
                if (res != null)
                {
                    t1 = DateTime.Now;
                    count++;
                    sx.Add(res.WorldPath.Src.X);
                    sy.Add(res.WorldPath.Src.Y);
                    dx.Add(res.WorldPath.Dst.X);
                    dy.Add(res.WorldPath.Dst.Y);
                }

                // t1 is reset on each success, so the 3 second limit measures the gap since the
                // last result, not the whole averaging.
                if ((DateTime.Now - t1).TotalSeconds > 3) //3秒超时
                {
                    Hedingben.ToastText($"averaging waits too long ...", "MvmtHelper-GetAveragePos");
                    return (false, new LineSegment());
                }
                System.Threading.Thread.Sleep(30);
            }
            return (true, new LineSegment(sx.Average(), sy.Average(), dx.Average(), dy.Average()));
        }
    }

}
