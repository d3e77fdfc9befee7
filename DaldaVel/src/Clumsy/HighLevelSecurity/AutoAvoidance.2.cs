/*
 * Builds speed-dependent stop and slow polygons around the cart from the commanded linear and
 * angular speed. It writes them into the two lidar safety areas named autoStop and autoSlow, and
 * turns what those areas report into a speed limit. LidarAvoidance is the endless loop: it polls
 * the delegate fields for speeds and dimensions, collects lidar points in the cart frame, calls
 * GeneratePoints, flattens its points into the areas' contours and sets the caller's thresSpeed.
 * GeneratePoints uses ReturnPoint and the two angle helpers to place arc points around the turn
 * centre at (0, v/w). The avoidanceTraigger flag carries over between passes; once a stop or slow
 * has fired, it keeps the slow distance from being scaled down by speed.
 */
using ClumsyCore;
using static ClumsyCore.Configuration;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using FundamentalLib;
using DaldaVel.Commons;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace DaldaVel.Clumsy.HighLevelSecurity
{
    public class AutoAvoidance
    {
        // 计算坐标点
        private (float x, float y) ReturnPoint(float th, float radius, float x, float y)
        {
            // Angle th is in degrees, measured around the centre (x, y), and the sign of the
            // radius is dropped, so a negative inner radius still lands at its magnitude; e.g. th
            // = 90, radius = -100 and centre (0, 50) give about (0, 150).
            var newX = (float)(x + Math.Abs(radius) * Math.Cos(th * Math.PI / 180));
            var newY = (float)(y + Math.Abs(radius) * Math.Sin(th * Math.PI / 180));
            return (newX, newY);
        }
        // 计算角度
        private float ReturnAngleByArc(float length, float radius)
        {
            // Arc length over radius is the angle in radians, turned into degrees here and made
            // positive; e.g. length 500 on radius 1000 gives about 28.6 degrees.
            return (float)Math.Abs((((length / radius) / Math.PI) * 180));
        }

        private float ReturnAngleByChord(float length, float radius)
        {
            // Unlike ReturnAngleByArc this returns radians, and the caller converts them. Half the
            // chord over the radius goes to Math.Asin, which gives NaN once the radius is under
            // half the chord; GeneratePoints still reaches its circle branch then, because the
            // half diagonal it compares against is never smaller than half the length.
            return (float)Math.Abs(Math.Asin(length / 2 / radius));
        }
        /// <summary>
        /// Each delegate is polled on every pass of LidarAvoidance, so all of them must be assigned
        /// before it runs; CartLength and CartWidth are also read once before the loop's try block,
        /// where a missing one ends the method instead of being logged.
        /// </summary>
        public Func<float> SendV = default;
        public Func<float> SendW = default;
        public Func<float> ActualV = default;
        public Func<float> ActualW = default;
        public Func<int> AreaChoose = default;
        public Func<float> TargetSpeed = default;
        public Func<float> StopDistance = default;
        public Func<float> SlowDistance = default;
        public Func<float> CartLength = default;
        public Func<float> CartWidth = default;
        /// <summary>
        /// Exponent of the slow-area speed curve, scale = (dist / slowDistance)^SlowPow *
        /// targetSpeed; with 0.5, an obstacle at a quarter of slowDistance still allows half the
        /// target speed.
        /// </summary>
        public float SlowPow = 0.5f;
        public Func<bool> ShieldObstacle = default;
        public Func<float> Fac = default;
        public Func<float> RotateStopFac = default;
        public Func<float> RotateSlowFac = default;
        // 计算危险区域及梯度防护区域
        private (Point[] safeBorder, Point[] tendSafeBorder) GeneratePoints(float v, float w, float targetSpeed, float cartWidth, float cartLength, float stopDistance, float slowDistance, bool trigger, float fac = 0)
        {
            // Until an avoidance has fired, the slow distance shrinks with speed but never drops
            // below stopDistance; e.g. |v| = 0.5, targetSpeed 1, slowDistance 2000 and
            // stopDistance 500 give 1000. Once triggered, the passed slowDistance is used as it
            // is.
            if (trigger) slowDistance = slowDistance;
            else slowDistance = (float)Math.Max(Math.Abs(v) / targetSpeed * slowDistance, stopDistance);
            // A standing cart gets no areas, and the caller then zeroes the contours.
            if (v == 0 && w == 0)
            {
                return (Array.Empty<Point>(), Array.Empty<Point>());
            }
            if (w == 0)
            {
                // Straight motion: both areas are rectangles ahead of the cart in the travel
                // direction, each widened by fac. The stop one runs from the front edge out to
                // stopDistance, and the slow one from there to slowDistance. E.g. length 1000,
                // width 600, fac 0.2, stopDistance 500 and v > 0 give a stop box with x from 500
                // to 1000 and y ±360.
                int flag = Math.Sign(v);
                Point[] stopareas =
                {
                    new Point{X = (int) (flag * cartLength / 2), Y = (int)(cartWidth / 2* (1 + fac))},
                    new Point{X = (int) (flag * cartLength / 2 + flag * stopDistance), Y = (int)(cartWidth/2 * (1 + fac)) },
                    new Point{X = (int) (flag * cartLength / 2 + flag * stopDistance), Y = -(int)(cartWidth/2* (1 + fac))},
                    new Point{X = (int) (flag * cartLength / 2), Y = -(int)(cartWidth/2* (1 + fac))}
                };
                Point[] slowareas =
                {
                    new Point{X= (int)(flag * cartLength / 2 + flag * stopDistance), Y = (int)(cartWidth/2* (1 + fac))},
                    new Point{X = (int) (flag * cartLength / 2 + flag * slowDistance), Y = (int)(cartWidth/2 * (1 + fac)) },
                    new Point{X = (int) (flag * cartLength / 2 + flag * slowDistance), Y = -(int)(cartWidth/2* (1 + fac))},
                    new Point{X = (int) (flag * cartLength / 2 + flag * stopDistance), Y = -(int)(cartWidth/2* (1 + fac))},
                };
                return (stopareas, slowareas);
            }
            else
            {
                // The point counts are fixed, so the flattened contours are 46 and 44 floats,
                // matching the arrays LidarAvoidance allocates for a turn.
                var stopArea = new Point[23];
                var slowArea = new Point[22];

                // Signed turn radius; the turn centre sits at (0, r) in the cart frame. With v = 0
                // and w non-zero it is 0, which lands in the spin-in-place branch below.
                var r = v / w; // 半径

                // The outer radius reaches the far front corner at (|r| + width/2, length/2); the
                // inner radius is measured to the near side and can go negative on tight turns.
                var outterRadius = (float)(Math.Pow(Math.Pow(Math.Abs(r) + 0.5f * cartWidth, 2) + Math.Pow(0.5f * cartLength, 2), 0.5f));
                var innerRadius = Math.Abs(r) - 0.5f * cartWidth;
                // These angles are in degrees. minAngle is where the arc clears the cart body, and
                // stopAngle and slowAngle are the arcs swept by the stop and slow distances,
                // capped at 45 and 90.
                var minAngle = (float)(ReturnAngleByChord(cartLength, r) / Math.PI * 180);
                var stopAngle = Math.Min(ReturnAngleByArc(stopDistance, r), 45);
                var slowAngle =
                    Math.Min(ReturnAngleByArc(
                        slowDistance,
                        r),
             90);

                // x of the inner edge point at the end of the stop arc; if it still lies within
                // half the cart length, the swept band would not reach past the body.
                var (t, _) = ReturnPoint(stopAngle, innerRadius, 0, r);

                // Falls back to two fixed circles in three cases: the stop arc ends before it
                // clears the body, the turn radius is within the cart's half diagonal (close to
                // spinning in place), or the inner stop point stays alongside the cart.
                if (minAngle >= stopAngle ||
                    Math.Abs(r) <= Math.Sqrt(Math.Pow(cartLength, 2) + Math.Pow(cartWidth, 2))/2
                    || Math.Abs(t) < Math.Abs((double)cartLength/2)
                    )
                {
                    var dCircleR = Math.Sqrt(Math.Pow(cartLength, 2) + Math.Pow(cartWidth, 2))/2;
                    // Both circles scale the half diagonal; e.g. length 1000 and width 600 give
                    // about 583 before the factors are applied.
                    var dCircleStopR = dCircleR * RotateStopFac();
                    var dCircleSlowR = dCircleR * RotateSlowFac();
                    // 固定化危险区域和梯度防护区域
                    for (var i = 0; i < 23; ++i)
                    {
                        // 此处为原地旋转时的角度判断
                        var (sx, sy) = ReturnPoint(360f / 23 * i, (float)dCircleStopR, 0, 0);
                        // The slow circle uses steps of 360/22 degrees; the point for index 22 is
                        // computed but not stored, as slowArea holds 22 points.
                        var (sx1, sy1) = ReturnPoint(360f / 22 * i, (float)dCircleSlowR, 0, 0);
                        stopArea[i] = new Point { X = (int)sx, Y = (int)sy };
                        if (i < 22)
                        {
                            slowArea[i] = new Point { X = (int)sx1, Y = (int)sy1 };
                        }
                    }
                    return (stopArea, slowArea);
                }
                else
                {
                    // 4. 否则还是按照原来特别算法
                    // 加入角度判断
                    var p1 = new Point { X = 0, Y = (int)(Math.Sign(w) * Math.Sign(v) * cartWidth / 2) };
                    var p2 = new Point { X = (int)(Math.Sign(v) * cartLength / 2), Y = Math.Sign(w) * Math.Sign(v) * (int)(cartWidth / 2) };
                    var p3 = new Point { X = (int)(Math.Sign(v) * cartLength / 2), Y = (int)(Math.Sign(-w) * Math.Sign(v) * cartWidth / 2) };


                    var angles = new float[10];
                    var slowAngles = new float[10];
                    // Ten equal steps: the stop sweep starts at minAngle and the slow sweep at
                    // stopAngle; e.g. minAngle 10 and stopAngle 30 give 2-degree steps for the
                    // stop arc.
                    var deltaAngle = (stopAngle - minAngle) / 10;
                    var deltaSlowAngle = (slowAngle - stopAngle) / 10;

                    for (int i = 0; i < 10; ++i)
                    {
                        // The ±90 base points from the centre (0, r) back at the cart's x axis,
                        // and adding sign(w) times the sweep moves the point forward along the
                        // travel direction; e.g. v > 0 and w > 0 start at -90 + minAngle.
                        angles[i] = Math.Sign(-v) * Math.Sign(w) * 90 + Math.Sign(w) * minAngle + Math.Sign(w) * deltaAngle * i;
                        slowAngles[i] = Math.Sign(-v) * Math.Sign(w) * 90 + Math.Sign(w) * stopAngle + Math.Sign(w) * deltaSlowAngle * i;
                    }

                    stopArea[0] = p1;
                    stopArea[1] = p2;
                    stopArea[2] = p3;

                    // stopArea runs p1, p2, p3, then the outer arc at indices 3..12, then back
                    // along the inner arc stored from 22 down to 13, so its 23 points trace one
                    // closed outline.
                    var counter = 3;
                    foreach (var item in angles)
                    {
                        var (outterX, outterY) = ReturnPoint(item, outterRadius, 0, r);
                        var (innerX, innerY) = ReturnPoint(item, innerRadius, 0, r);
                        stopArea[counter] = new Point { X = (int)outterX, Y = (int)outterY };
                        stopArea[25 - counter] = new Point { X = (int)innerX, Y = (int)innerY };

                        ++counter;
                    }

                    // slowArea holds its outer arc at indices 1..10 and its inner arc from 20 down
                    // to 11.
                    var counter1 = 1;
                    foreach (var item1 in slowAngles)
                    {
                        var (outterX, outterY) = ReturnPoint(item1, outterRadius, 0, r);
                        var (innerX, innerY) = ReturnPoint(item1, innerRadius, 0, r);

                        slowArea[counter1] = new Point { X = (int)outterX, Y = (int)outterY };
                        slowArea[21 - counter1] = new Point { X = (int)innerX, Y = (int)innerY };

                        ++counter1;
                    }
                    // Both ends are the last outer and inner stop points, so the slow band starts
                    // where the stop outline ends.
                    slowArea[0] = stopArea[12];
                    slowArea[21] = stopArea[13];

                    return (stopArea, slowArea);
                }

            }
        }

        /// <summary>
        /// Never returns. thresSpeed is a ref parameter, so every write lands in the caller's
        /// variable while the loop runs: 0 on a stop hit, a reduced value on a slow hit, and a ramp
        /// back to conf.basicSpeed two seconds after the last hit.
        /// </summary>
        public void LidarAvoidance(string lidarName, ref float thresSpeed)
        {
            LidarSSC stopSSC, slowSSC;
            // Polls every 100 ms until the layout holds both areas, autoStop and autoSlow.
            while (true)
            {
                stopSSC = conf.layout.FindByName<LidarSSC>("autoStop");
                slowSSC = conf.layout.FindByName<LidarSSC>("autoSlow");
                if (slowSSC is null || stopSSC is null)
                    Thread.Sleep(100);
                else
                    break;
            }

            var chassis = conf.layout.chassis;
            // Both areas join group 0 plus their own name, use the given comma-separated lidars
            // and sit at the cart origin, since GeneratePoints builds its points around that
            // origin.
            stopSSC.group = new[] { "0", "stop" };
            slowSSC.group = new[] { "0", "slow" };
            slowSSC.usingLidars = lidarName;
            stopSSC.usingLidars = lidarName;
            stopSSC.x = 0;
            stopSSC.y = 0;
            slowSSC.x = 0;
            slowSSC.y = 0;
            stopSSC.capture();
            slowSSC.capture();
            var startTime = DateTime.Now;
            // Sized for a turn (23 and 22 points as x,y pairs); if the cart is standing on the
            // first pass, these zeros become the contours.
            float[] sendV = new float[46];
            float[] sendV1 = new float[44];
            bool avoidanceTraigger = false;
            // Last applied cart size, compared on each pass to detect a change.
            float lastLength = CartLength();
            float lastWidth = CartWidth();
            var delayTime = DateTime.Now;
            while (true)
            {
                try
                {
                    var v = SendV();
                    var w = SendW();
                    var choose = AreaChoose();
                    var actualV = ActualV();
                    var actualW = ActualW();
                    var targetSpeed = TargetSpeed();
                    var stopDistance = StopDistance();
                    var slowDistance = SlowDistance();
                    var cartLength = CartLength();
                    var cartWidth = CartWidth();
                    var fac = Fac();
                    // The slow contour read here is the one set on the previous pass.
                    var slowRegion = slowSSC.getContour();
                    var realPoints = new List<PointF>();
                    foreach (var name in lidarName.Split(','))
                    {
                        var lidar = conf.layout.FindByName<Lidar2D>(name);
                        if (lidar is null) continue;
                        var lidarPoints = (lidar.getStatus() as Lidar2DStat)?.lastFrame;
                        if (lidarPoints is null || lidarPoints.Length == 0) continue;
                        foreach (var point in lidarPoints)
                        {
                            // Each point is moved from the lidar frame into the cart frame using
                            // the lidar's mounting pose.
                            var transformed = LessMath.Transform2D(
                                Tuple.Create<float, float, float>(lidar.x, lidar.y, lidar.th),
                                Tuple.Create<float, float, float>(point.x, point.y, 0f));
                            realPoints.Add(new PointF { X = transformed.Item1, Y = transformed.Item2 });
                        }
                    }
                    // Without any points, the rest of the pass is skipped, including the 100 ms
                    // sleep, and the loop retries at once.
                    if (realPoints.Count == 0) continue;
                    // Where is deferred, so points are only tested against slowRegion when the
                    // nearest distance is taken in the slow branch.
                    var consolePoints = realPoints.Where(p => LessMath.IsPointInPolygon4(slowRegion, new PointF(p.X, p.Y)));
                    // A size change of more than 1 is handed to TriggerOnce with an action that
                    // rewrites the chassis contour as a rectangle centred on the origin and
                    // records the new size.
                    LadderLogic.TriggerOnce(
                        Math.Abs(lastLength - cartLength) > 1 || Math.Abs(lastWidth - cartWidth) > 1,
50,
                        () =>
                        {
                            chassis.contour = new float[] {
                                cartLength* -0.5f, cartWidth* 0.5f,
                                cartLength* 0.5f, cartWidth* 0.5f,
                                cartLength* 0.5f, cartWidth* -0.5f,
                                cartLength* -0.5f, cartWidth* -0.5f };
                            chassis.length = cartLength;
                            chassis.width = cartWidth;
                            lastLength = cartLength;
                            lastWidth = cartWidth;
                        });

                    Thread.Sleep(100);

                    // 产生安全边界和梯度防护边界
                    var (safeBorder, tendSafeBorder) = GeneratePoints(v, w, targetSpeed, cartWidth, cartLength, stopDistance, slowDistance, avoidanceTraigger, fac);

                    // 将计算得到的坐标点从Point类型转换为float类型
                    if (v == 0 && w == 0)
                    {
                        // After the first pass, the contours and sendV/sendV1 are the same arrays
                        // because of the assignments below, so clearing the contours also zeroes
                        // the buffers that are written back.
                        Array.Clear(stopSSC.contour, 0, stopSSC.contour.Length);
                        Array.Clear(slowSSC.contour, 0, slowSSC.contour.Length);
                    }
                    else if (w == 0)
                    {
                        // Straight motion yields 4 points per area, 8 floats each; the contour
                        // arrays made here are replaced by the buffers below.
                        stopSSC.contour = new float[8];
                        slowSSC.contour = new float[8];
                        sendV = new float[8];
                        sendV1 = new float[8];
                    }
                    else
                    {
                        stopSSC.contour = new float[46];
                        slowSSC.contour = new float[44];
                        sendV = new float[46];
                        sendV1 = new float[44];
                    }
                    // 如果停止，柔性绊子会收回
                    // 如果v＝0，sendV不会更新，所以float[] sendV初始化为零即可
                    
                    var counter = 0;
                    // Points are flattened as x, y pairs in order.
                    foreach (var item in safeBorder)
                    {
                        sendV[counter] = item.X;
                        sendV[counter + 1] = item.Y;
                        counter += 2;
                    }
                    var counter1 = 0;
                    foreach (var item1 in tendSafeBorder)
                    {
                        sendV1[counter1] = item1.X;
                        sendV1[counter1 + 1] = item1.Y;
                        counter1 += 2;
                    }

                    stopSSC.contour = sendV;
                    slowSSC.contour = sendV1;
                    // The group named by the AreaChoose value is queried, and its result is
                    // checked for area names.
                    var enableAreas=LidarSSC.GetGroupLidarSSC(new[] { choose.ToString() });
                    // Unless obstacles are shielded, a stop hit is a stop area in any direction,
                    // fstop while moving forward or bstop while reversing; it halts the cart and
                    // marks avoidance as triggered.
                    if(
                        (!ShieldObstacle()) &&
                        (enableAreas.Contains("stop")||
                        (enableAreas.Contains("stop")&& enableAreas.Contains("slow"))||
                        ((enableAreas.Contains("fstop")||
                        (enableAreas.Contains("fstop") && enableAreas.Contains("fslow")))&&v>0)||
                        ((enableAreas.Contains("bstop") ||
                        (enableAreas.Contains("bstop") && enableAreas.Contains("bslow")))&&v<0))
                        )
                    {
                        thresSpeed = 0;
                        delayTime = DateTime.Now;
                        avoidanceTraigger = true;
                    }
                    else if(
                       ( !ShieldObstacle()) &&
                        (enableAreas.Contains("slow") ||
                        (enableAreas.Contains("fslow")&&v>0)||
                        (enableAreas.Contains("bslow") && v < 0)))
                    {
                        // Area choice 0 scales speed by distance: the nearest in-region point to
                        // the origin, or slowDistance when there is none, gives scale; e.g. dist
                        // 250, slowDistance 1000, SlowPow 0.5 and targetSpeed 1 give 0.5. The
                        // limit only falls here and never rises.
                        if (choose == 0)
                        {
                            if (consolePoints is null) continue;
                            // 求点云中距离雷达最近的距离，并求出限幅速度
                            const double x = 0;
                            const double y = 0;
                            var dist = consolePoints.Any() ? consolePoints.Min(p => LessMath.dist(p.X, p.Y, x, y)) : slowDistance;
                            float scale = (float)(Math.Pow(Math.Max(0,dist) / slowDistance, SlowPow) * targetSpeed);

                            if (Math.Abs(scale) > Math.Abs(thresSpeed))
                            {
                                thresSpeed = thresSpeed;
                            }
                            else
                            {
                                thresSpeed = scale;
                            }
                            delayTime = DateTime.Now;
                            avoidanceTraigger = true;
                        }
                        else if (choose > 0)
                        {
                            // Any other positive choice lowers the limit by 0.05 per pass, down to
                            // 0.
                            thresSpeed = (float)Math.Max(0, (thresSpeed - 0.05));
                            delayTime = DateTime.Now;
                        }
                        // A slow hit never leaves the limit below 0.01, unlike a stop hit.
                        thresSpeed = Math.Max(thresSpeed, 0.01f);
                    }
                    else if ((DateTime.Now - delayTime).TotalMilliseconds > 2000)
                    {
                        // Recovery runs only once 2000 ms have passed since the last stop or slow;
                        // on its first pass startTime is reset, so no elapsed time is counted.
                        if (avoidanceTraigger)
                        {
                            startTime = DateTime.Now;
                        }
                        avoidanceTraigger = false;
                        // The limit climbs by basicSpeed/5 per elapsed second, about 5 s from 0 to
                        // full; e.g. basicSpeed 1 with 0.1 s passes adds 0.02 each pass, and once
                        // the limit is reached it is set to basicSpeed exactly.
                        if (Math.Abs(conf.basicSpeed) > Math.Abs(thresSpeed))
                        {
                            thresSpeed = thresSpeed + conf.basicSpeed / 5 * (float)(DateTime.Now - startTime).TotalSeconds;
                            startTime = DateTime.Now;
                        }
                        else
                        {
                            thresSpeed = conf.basicSpeed;
                        }
                        startTime = DateTime.Now;
                    }
                }
             catch(Exception e)
                {
                    // An error in any pass is logged with its stack trace, and the loop carries
                    // on.
                    DLog.Log("AutoAvoidance Error:"+e.Message+e.StackTrace);
                }
            }
        }
    }
}
