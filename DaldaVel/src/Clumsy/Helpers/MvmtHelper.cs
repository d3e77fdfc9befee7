/*
 * Static helpers that work on world-space line segments. GuessTrayPos projects the cart's current
 * location onto the infinite line through a path and returns a segment from a point D further
 * along the Src-to-Dst direction back to that projection. GetAveragePos polls a finder until it
 * has the requested number of non-null results and averages each endpoint coordinate, returning
 * false if results stop arriving.
 */
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static Foundation.Chronicle;

namespace DaldaVel.Clumsy.Helpers
{
    public class MvmtHelper
    {
        public static ClumsyCore.Utilities.LineSegment GuessTrayPos(ClumsyCore.Utilities.LineSegment rawPath, double trayFrontDistance)
        {
            float x1 = rawPath.Src.X;
            float y1 = rawPath.Src.Y;
            float x2 = rawPath.Dst.X;
            float y2 = rawPath.Dst.Y;
            double D = trayFrontDistance;
            Location loc = DetourInterface.getCartLocation();

            double dx = x2 - x1;
            double dy = y2 - y1;
            double lenSq = dx * dx + dy * dy;
            // t is the projection parameter along Src-to-Dst. For example, with Src (0,0), Dst
            // (10,0), the cart at (4,3) and D 2, t is 0.4, the projection is (4,0) and the result
            // runs from (6,0) back to (4,0). If Src equals Dst, lenSq is 0 and the double division
            // gives NaN or infinity rather than throwing.
            double t = ((loc.x - x1) * dx + (loc.y - y1) * dy) / lenSq;
            double lineLen = Math.Sqrt(lenSq);
            double dirX = dx / lineLen;
            double dirY = dy / lineLen;
            double xc = x1 + t * dx;
            double yc = y1 + t * dy;
            double x_target = xc + D * dirX;
            double y_target = yc + D * dirY;

            return new LineSegment(x_target, y_target, xc, yc);
        }

        public static (bool, LineSegment) GetAveragePos(Func<PathResult> Finder, int iteration = 5)
        {
            int i = 0;
            var timer = DateTime.Now;

            List<double> srcXs = new List<double>();
            List<double> srcYs = new List<double>();
            List<double> dstXs = new List<double>();
            List<double> dstYs = new List<double>();
            while (i < iteration)
            {
                var pr = Finder();
                if (pr != null)
                {
                    // The timer restarts on each success, so the 3-second limit applies to the gap
                    // between results, not to the whole run.
                    timer = DateTime.Now;
                    i++;
                    srcXs.Add(pr.WorldPath.Src.X);
                    srcYs.Add(pr.WorldPath.Src.Y);
                    dstXs.Add(pr.WorldPath.Dst.X);
                    dstYs.Add(pr.WorldPath.Dst.Y);
                }
                if ((DateTime.Now - timer).TotalSeconds > 3)
                {
                    Toast("averaging waits too long ...", "MvmtHelper-GetAveragePos");
                    return (false, new LineSegment());
                }
                Thread.Sleep(30);
            }
            // Each coordinate is averaged on its own over the collected results.
            return (true, new LineSegment(srcXs.Average(), srcYs.Average(), dstXs.Average(), dstYs.Average()));
        }

    }
}
