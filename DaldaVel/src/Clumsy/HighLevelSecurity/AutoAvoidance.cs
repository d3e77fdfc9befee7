/*
 * Runs a speed-limiting loop for obstacle avoidance. Each pass reads the commanded motion and cart
 * geometry through the delegate fields and builds two polygons swept along the commanded path. It
 * writes those polygons into the two LidarSSC regions, then lowers or restores a shared speed
 * limit depending on which region groups report a hit. GeneratePoints supplies the polygons: two
 * rectangles for straight motion, an arc-shaped band around the turn center for curves, or circles
 * around the cart for tight turns and pivots. LidarAvoidance owns the loop and reports its result
 * only through its ref parameter.
 */
using ClumsyCore;
using ClumsyCore.Configuration;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using DaldaVel.Commons;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Foundation;

namespace DaldaVel.Clumsy.HighLevelSecurity
{
    public class AutoAvoidance
    {
        /// <summary>
        /// Each delegate is invoked once per pass of LidarAvoidance, so values are re-read every
        /// cycle. SendV and SendW are the commanded speeds: their ratio v/w is the turn radius, and
        /// their signs choose the direction of travel and of turning. An unset delegate throws
        /// inside the try, so the pass is logged and skipped. CartLength and CartWidth are the
        /// exception, since they are also read once before the loop.
        /// </summary>
        public Func<float> SendV;
        public Func<float> SendW;
        public Func<float> ActualV;
        public Func<float> ActualW;
        /// <summary>
        /// Its value is turned into a string for LidarSSC.GetGroupLidarSSC. In the slow case, 0
        /// selects distance-based slowing and a positive value selects a fixed per-pass decrement.
        /// </summary>
        public Func<int> AreaChoose;
        public Func<float> TargetSpeed;
        public Func<float> StopDistance;
        public Func<float> SlowDistance;
        public Func<float> CartLength;
        public Func<float> CartWidth;
        /// <summary>
        /// When true, both the stop and slow checks are skipped and only the recovery ramp runs.
        /// </summary>
        public Func<bool> ShieldObstacle;
        /// <summary>
        /// Widens only the straight-line rectangles: half-width is cartWidth/2*(1+fac), so width
        /// 600 with fac 0.2 gives 360.
        /// </summary>
        public Func<float> Fac;
        /// <summary>
        /// RotateStopFac and RotateSlowFac scale the cart's half diagonal to give the radii of the
        /// two circles used for tight turns.
        /// </summary>
        public Func<float> RotateStopFac;
        public Func<float> RotateSlowFac;
        /// <summary>
        /// Exponent of the distance-to-speed curve in the slow case. With 0.5, an obstacle at a
        /// quarter of slowDistance still allows half of targetSpeed.
        /// </summary>
        public float SlowPow = 0.5f;

        /// <summary>
        /// Point at angle th (degrees, counterclockwise from +X) on a circle of radius |radius|
        /// centered at (x, y). For example, th 90, radius -2 and center (0, 5) give about (0, 7).
        /// </summary>
        private (float x, float y) ReturnPoint(float th, float radius, float x, float y)
        {
            return ((float)(x + Math.Abs(radius) * Math.Cos(th * Math.PI / 180)), (float)(y + Math.Abs(radius) * Math.Sin(th * Math.PI / 180)));
        }

        /// <summary>
        /// Converts an arc length on a circle of the given radius to its central angle in degrees,
        /// always non-negative. For example, length 500 on radius 1000 gives about 28.6.
        /// </summary>
        private float ReturnAngleByArc(float length, float radius)
        {
            return (float)Math.Abs(length / radius / Math.PI * 180);
        }

        /// <summary>
        /// Returns, in radians, half the central angle spanned by a chord: asin(length/2/radius).
        /// Length 1000 on radius 1000 gives about 0.524, which the caller turns into 30 degrees. A
        /// chord longer than the diameter, or a zero radius, gives NaN; that makes the branch
        /// test's first comparison false and so selects the circle fallback.
        /// </summary>
        private float ReturnAngleByChord(float length, float radius)
        {
            return (float)Math.Abs(Math.Asin(length / 2 / radius));
        }

        /// <summary>
        /// Returns two point arrays in the cart frame, with X along the length and Y across, each
        /// coordinate truncated to int. trigger makes the outer zone reach the full slowDistance.
        /// Zero v and w give two empty arrays.
        /// </summary>
        private (System.Drawing.Point[], System.Drawing.Point[]) GeneratePoints(float v, float w, float targetSpeed, float cartWidth, float cartLength, float stopDistance, float slowDistance, bool trigger, float fac = 0.0f)
        {
            // Reach of the second zone. With trigger false it scales with commanded speed but
            // never drops below stopDistance: v 300, targetSpeed 600, slowDistance 1000 and
            // stopDistance 400 give max(500, 400) = 500.
            var a = trigger ?
             slowDistance : Math.Max(Math.Abs(v) / targetSpeed * slowDistance, stopDistance);
            if (v == 0 && w == 0) return (Array.Empty<System.Drawing.Point>(), Array.Empty<System.Drawing.Point>());
            #region w==0
            // Straight motion: both zones are rectangles in front of the cart, or behind its rear
            // when v is negative since scale is then -1. The first runs from the cart edge out to
            // stopDistance, the second from stopDistance out to a. Points go corner by corner
            // around each rectangle.
            if (w == 0)
            {
                int scale = Math.Sign(v);
                var points1 = new System.Drawing.Point[]
                {
                    new() { X = (int)(scale * cartLength / 2), Y = (int)(cartWidth / 2 * (1 + fac))  },
                    new() { X = (int)(scale * cartLength / 2 + scale * stopDistance), Y =(int)(cartWidth / 2 * (1 + fac)) },
                    new() { X = (int)(scale * cartLength / 2 + scale * stopDistance), Y =-(int)(cartWidth / 2 * (1 + fac)) },
                    new() { X = (int)(scale * cartLength / 2), Y =-(int)(cartWidth / 2 * (1 + fac)) }
                };
                var points2 = new System.Drawing.Point[]
                {
                    new() { X =(int)(scale * cartLength / 2 + scale * stopDistance), Y = (int)(cartWidth / 2 * (1 + fac)) },
                    new() { X =(int)(scale * cartLength / 2 + scale * a), Y = (int)(cartWidth / 2 * (1 + fac)) },
                    new() { X =(int)(scale * cartLength / 2 + scale * a), Y =-(int)(cartWidth / 2 * (1 + fac)) },
                    new() { X =(int)(scale * cartLength / 2 + scale * stopDistance), Y =-(int)(cartWidth / 2 * (1 + fac)) }
                };
                return (points1, points2);
            }
            #endregion

            // Arc and circle cases fill 23 and 22 points, matching the 46 and 44 floats
            // LidarAvoidance allocates when w is nonzero.
            var slowPoints = new System.Drawing.Point[23];
            var stopPoints = new System.Drawing.Point[22];

            // Signed turn radius; the turn center is at (0, radius). outR is the distance from the
            // center to the farther outer corner and innR the distance to the inner side. For
            // example, v 500, w 0.5, width 600 and length 1000 give radius 1000, outR =
            // sqrt(1300^2+500^2) ≈ 1393 and innR 700.
            var radius = v / w;
            var outR = (float)Math.Pow(Math.Pow(Math.Abs(radius) + 0.5f * cartWidth, 2) + Math.Pow(0.5f * (cartLength), 2), 0.5);
            var innR = Math.Abs(radius) - 0.5f * cartWidth;
            // withStopAngle, in degrees, is where the first sweep starts; stopAngle is capped at
            // 45 and slowAngle at 90. With radius 1000 and length 1000 the start is 30 degrees.
            var withStopAngle = (float)(ReturnAngleByChord(cartLength, radius) / Math.PI * 180);
            var stopAngle = Math.Min(ReturnAngleByArc(stopDistance, radius), 45);
            var slowAngle = Math.Min(ReturnAngleByArc(a, radius), 90);
            (float x, float y) startP = ReturnPoint(stopAngle, innR, 0, radius);

            // Falls back to circles unless three conditions all hold: the start angle is below
            // stopAngle, the radius exceeds half the cart diagonal, and the inner-circle point at
            // stopAngle lies at or beyond half the cart length in X. Small radii and pivoting with
            // v 0 therefore get circles.
            if (!(withStopAngle < stopAngle && Math.Abs(radius) > Math.Pow(Math.Pow(cartLength, 2) + Math.Pow(cartWidth, 2), 0.5) / 2 && Math.Abs(startP.x) >= Math.Abs(cartLength / 2)))
            {
                // r is half the cart diagonal, about 583 for a 1000 by 600 cart. The first array
                // gets 23 points spaced 360/23 degrees apart on r*RotateStopFac. The second gets
                // 22 points spaced 360/22 degrees apart on r*RotateSlowFac.
                var r = Math.Pow(Math.Pow(cartLength, 2) + Math.Pow(cartWidth, 2), 0.5) / 2;
                double innerR = r * RotateStopFac();
                var outerR = r * RotateSlowFac();
                for (int j = 0; j < 23; j++)
                {
                    var pin = ReturnPoint(15.652173913043478f * j, (float)innerR, 0, 0);
                    var out_ = ReturnPoint(16.363636363636363f * j, (float)outerR, 0, 0);
                    slowPoints[j] = new System.Drawing.Point { X = (int)pin.x, Y = (int)pin.y };
                    if (j < 22) stopPoints[j] = new System.Drawing.Point { X = (int)out_.x, Y = (int)out_.y };
                }
                return (slowPoints, stopPoints);
            }
            #region
            // center1 sits at mid-length on the side toward the turn center, side6 at the leading
            // corner on that side, and side7 at the leading corner on the other side. These three
            // open the first polygon.
            var center1 = new System.Drawing.Point { X = 0, Y = (int)(Math.Sign(w) * Math.Sign(v) * cartWidth / 2) };
            var side6 = new System.Drawing.Point { X = (int)(Math.Sign(v) * (cartLength / 2)), Y = Math.Sign(w) * Math.Sign(v) * (int)(cartWidth / 2) };
            var side7 = new System.Drawing.Point { X = (int)(Math.Sign(v) * (cartLength / 2)), Y = (int)(Math.Sign(-w) * Math.Sign(v) * cartWidth / 2) };
            float[] withStopAngles11 = new float[10];
            float[] stopAngles = new float[10];
            // Each sweep takes 10 evenly spaced angles from its lower bound, stopping one step
            // short of its upper bound. For example, 30 to 45 degrees in steps of 1.5 gives 30 up
            // to 43.5.
            float stopAngledelta = (stopAngle - withStopAngle) / 10f;
            float slowAngleDelta = (slowAngle - stopAngle) / 10f;

            for (int i = 0; i < 10; i++)
            {
                // The base of ±90 degrees points from the turn center back toward the cart. Adding
                // sign(w) times the sweep angle moves the points in the direction of travel for
                // every sign combination of v and w.
                withStopAngles11[i] = Math.Sign(-v) * Math.Sign(w) * 90 + Math.Sign(w) * (withStopAngle) + Math.Sign(w) * stopAngledelta * i;
                stopAngles[i] = Math.Sign(-v) * Math.Sign(w) * 90 + Math.Sign(w) * stopAngle + Math.Sign(w) * slowAngleDelta * i;
            }
            slowPoints[0] = center1;
            slowPoints[1] = side6;
            slowPoints[2] = side7;

            // Outer arc points fill indices 3 to 12 and the matching inner points fill 22 down to
            // 13. The polygon thus runs out along the outer edge and back along the inner edge
            // without crossing itself.
            var index = 3;
            foreach (var angle in withStopAngles11)
            {
                var pout = ReturnPoint(angle, outR, 0, radius);
                var pin = ReturnPoint(angle, innR, 0, radius);
                slowPoints[index] = new() { X = (int)pout.x, Y = (int)pout.y };
                slowPoints[25 - index] = new() { X = (int)pin.x, Y = (int)pin.y };
                index++;
            }
            // Same layout for the second sweep: outer points at 1 to 10, inner points at 20 down
            // to 11.
            var index1 = 1;
            foreach (var angle in stopAngles)
            {
                var pout = ReturnPoint(angle, outR, 0, radius);
                var pin = ReturnPoint(angle, innR, 0, radius);
                stopPoints[index1] = new() { X = (int)pout.x, Y = (int)pout.y };
                stopPoints[21 - index1] = new() { X = (int)pin.x, Y = (int)pin.y };
                index1++;
            }
            // The second polygon closes on the last outer and inner points of the first, so the
            // two zones share that edge.
            stopPoints[0] = slowPoints[12];
            stopPoints[21] = slowPoints[13];

            return (slowPoints, stopPoints);
            #endregion
        }
        /// <summary>
        /// Blocks forever, since the second loop has no exit; its only output is writes to the
        /// caller's thresSpeed through the ref. lidarName is a comma-separated list of Lidar2D
        /// names whose scans are merged.
        /// </summary>
        public void LidarAvoidance(string lidarName, ref float thresSpeed)
        {
            LidarSSC lidarStop;
            LidarSSC lidarSlow;
            // Polls every 100 ms until both regions named autoStop and autoSlow exist in the
            // layout.
            while (true)
            {
                lidarStop = conf.layout.FindByName<LidarSSC>("autoStop");
                lidarSlow = conf.layout.FindByName<LidarSSC>("autoSlow");
                if (lidarSlow != null && lidarStop != null)
                    break;
                Thread.Sleep(100);
            }
            var chassis = conf.layout.chassis;
            // Both regions get the same lidars and are placed at x 0, y 0, the frame
            // GeneratePoints draws in, before capture() is called.
            lidarStop.group = new string[2] { "0", "stop" };
            lidarSlow.group = new string[2] { "0", "slow" };
            lidarSlow.usingLidars = lidarName;
            lidarStop.usingLidars = lidarName;
            lidarStop.x = 0;
            lidarStop.y = 0;
            lidarSlow.x = 0;
            lidarSlow.y = 0;
            lidarStop.capture();
            lidarSlow.capture();
            var now = DateTime.Now;
            float[] sendArray = new float[46], sendArray1 = new float[44];
            // movinged is set by any stop or slow reaction and makes GeneratePoints use the full
            // slowDistance. It clears only after 2 s without a reaction.
            bool movinged = false;
            // lastLength and lastWidth change only inside the TriggerOnce action below.
            var lastLength = CartLength();
            var lastWidth = CartWidth();
            var time = DateTime.Now;
            while (true)
            {
                try
                {
                    var v = SendV();
                    var w = SendW();
                    var area = AreaChoose();
                    var av = ActualV();
                    var aw = ActualW();
                    var targetSpeed = TargetSpeed();
                    var stopDistance = StopDistance();
                    var slowDistance = SlowDistance();
                    var cartLength = CartLength();
                    var cartWidth = CartWidth();
                    var fac = Fac();
                    var slowRegion = lidarSlow.getContour();
                    var list = new List<PointF>();
                    // Each scan point is moved by its lidar's pose into the cart frame. Names that
                    // are missing from the layout, or that have no frame, are skipped.
                    foreach (var name in lidarName.Split(','))
                    {
                        var lidar = conf.layout.FindByName<Lidar2D>(name);
                        var lidarPoints = (lidar?.getStatus() as Lidar2DStat)?.lastFrame;
                        if (lidarPoints == null || !lidarPoints.Any() || lidar == null)
                            continue;
                        foreach (var p in lidarPoints)
                        {
                            var p1 = LessMath.Transform2D(Tuple.Create(lidar.x, lidar.y, lidar.th), Tuple.Create(p.x, p.y, 0f));
                            PointF pf = new() { X = p1.Item1, Y = p1.Item2 };
                            list.Add(pf);
                        }
                    }
                    // With no points from any lidar, the pass ends before any region or speed
                    // update.
                    if (list.Count == 0 || list == null)
                        continue;
                    // Deferred query for points inside the slow region's contour. It is evaluated
                    // only by the Min call in the area 0 case.
                    var filteredPoints = list.Where(p => LessMath.IsPointInPolygon4(slowRegion, new PointF(p.X, p.Y)));
                    // When length or width differs from the last applied value by more than 1, the
                    // action passed to LadderLogic.TriggerOnce rewrites the chassis contour. The
                    // new contour is a rectangle centered on the origin, with corners given as x,y
                    // pairs.
                    LadderLogic.TriggerOnce(Math.Abs(lastLength - cartLength) > 1 || Math.Abs(lastWidth - cartWidth) > 1, 50, () =>
                    {
                        chassis.contour = new float[]
                                         {
                        cartLength * -0.5f, cartWidth * +0.5f,
                        cartLength * +0.5f, cartWidth * +0.5f,
                        cartLength * +0.5f, cartWidth * -0.5f,
                        cartLength * -0.5f, cartWidth * -0.5f,
                                         };
                        chassis.length = cartLength;
                        chassis.width = cartWidth;
                        lastLength = cartLength;
                        lastWidth = cartWidth;
                    });

                    Thread.Sleep(100);
                    // Passing movinged as trigger makes the outer zone reach the full slowDistance
                    // while recovering from a reaction.
                    var (slowContour, stopContour) = GeneratePoints(v, w, targetSpeed, cartWidth, cartLength, stopDistance, slowDistance, movinged, fac);

                    // Array sizes follow the point counts: 8 floats for the 4-point rectangles, 46
                    // and 44 for the 23- and 22-point arrays.
                    if (v == 0 && w == 0)
                    {
                        Array.Clear(lidarStop.contour, 0, lidarStop.contour.Length);
                        Array.Clear(lidarSlow.contour, 0, lidarSlow.contour.Length);
                    }
                    else if (w == 0)
                    {
                        lidarStop.contour = new float[8];
                        lidarSlow.contour = new float[8];
                        sendArray = new float[8];
                        sendArray1 = new float[8];
                    }
                    else
                    {
                        lidarStop.contour = new float[46];
                        lidarSlow.contour = new float[44];
                        sendArray = new float[46];
                        sendArray1 = new float[44];
                    }
                    // Flattens each point list into consecutive x,y float pairs.
                    var index = 0;
                    foreach (var point in slowContour)
                    {
                        sendArray[index] = point.X;
                        sendArray[index + 1] = point.Y;
                        index += 2;
                    }
                    var index1 = 0;
                    foreach (var point in stopContour)
                    {
                        sendArray1[index1] = point.X;
                        sendArray1[index1 + 1] = point.Y;
                        index1 += 2;
                    }

                    lidarStop.contour = sendArray;
                    lidarSlow.contour = sendArray1;
                    // The checks below accept stop and slow in any direction. The f-prefixed forms
                    // count only while v is positive, and the b-prefixed forms only while v is
                    // negative.
                    var group = LidarSSC.GetGroupLidarSSC(new[] { area.ToString() });
                    if (!ShieldObstacle())
                    {
                        // A stop hit sets the limit to 0, restarts the 2 s quiet timer, and skips
                        // the slow check and recovery for this pass.
                        if (group.Contains("stop") || (group.Contains("stop") && group.Contains("slow") || ((group.Contains("fstop") || (group.Contains("fstop") && group.Contains("fslow"))) && v > 0) || ((group.Contains("bstop") || (group.Contains("bstop") && group.Contains("bslow"))) && v < 0)))
                        {
                            thresSpeed = 0;
                            now = DateTime.Now;
                            movinged = true;
                            continue;
                        }
                    }
                    if (!ShieldObstacle())
                    {
                        if (group.Contains("slow") || (group.Contains("fslow") && v > 0 || (group.Contains("bslow")) && v < 0))
                        {
                            // Area 0 sets limit = (d/slowDistance)^SlowPow * targetSpeed, where d
                            // is the distance from the origin to the nearest point in the slow
                            // region. For example, d 250, slowDistance 1000 and targetSpeed 600
                            // give 0.5*600 = 300. The limit only drops here. With no point in the
                            // region Min throws, and the catch below logs it.
                            if (area == 0)
                            {
                                if (filteredPoints == null) continue;
                                double value = filteredPoints.Min(p => LessMath.dist(p.X, p.Y, 0, 0));
                                var tmp = (float)(Math.Pow(Math.Max(0, value) / slowDistance, SlowPow) * targetSpeed);
                                if (!(Math.Abs(tmp) > Math.Abs(thresSpeed)))
                                    thresSpeed = tmp;
                                now = DateTime.Now;
                                movinged = true;
                            }
                            else if (area > 0)
                            {
                                // Other positive areas step the limit down by 0.05 per pass
                                // without touching movinged. Negative areas get only the 0.01
                                // floor.
                                thresSpeed = (float)Math.Max(0, thresSpeed - 0.05);
                                now = DateTime.Now;
                            }
                            // A slow hit never leaves the limit below 0.01; only a stop hit brings
                            // it to 0.
                            thresSpeed = Math.Max(thresSpeed, 0.01f);
                            continue;
                        }
                    }
                    // After 2 s without a stop or slow hit, the limit ramps toward conf.basicSpeed
                    // at basicSpeed/5 per second, so from 0 it takes about 5 s. Once it is no
                    // longer below basicSpeed in magnitude, it is set to basicSpeed. Resetting
                    // time when movinged was set keeps the pause from counting as ramp time.
                    if ((DateTime.Now - now).TotalMilliseconds > 2000)
                    {
                        if (movinged)
                            time = DateTime.Now;
                        movinged = false;
                        if (Math.Abs(conf.basicSpeed) > Math.Abs(thresSpeed))
                        {
                            thresSpeed += conf.basicSpeed / 5 * (float)(DateTime.Now - time).TotalSeconds;
                            time = DateTime.Now;
                        }
                        else thresSpeed = conf.basicSpeed;
                        time = DateTime.Now;
                    }
                }
                catch (Exception e)
                {
                    // Any exception in a pass is logged with its stack trace, and the loop goes on
                    // with the next pass.
                    Chronicle.Log("AutoAvoidance Error:" + e.Message + e.StackTrace);
                }
            }
        }
    }
}
