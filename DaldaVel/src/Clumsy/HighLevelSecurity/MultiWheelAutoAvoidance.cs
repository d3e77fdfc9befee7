/*
 * Turns the commanded chassis velocity into stop and slow zones, and cuts a shared speed limit
 * when lidar points fall inside them. LidarAvoidance runs an endless 50 ms loop. Each cycle it
 * polls the velocity and setting callbacks, gathers every lidar's last frame into chassis
 * coordinates, and calls GeneratePoints to sweep the cart rectangle along the predicted path. It
 * writes the two resulting outlines into the autoStop and autoSlow layout regions. With area 0 it
 * counts unmasked points in those regions itself; with any other area it reacts to the group names
 * reported for that area, and either way thresSpeed drops on a hit and ramps back after
 * RecoveryTime.
 */
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using CommonUsage.Mathematics;
using Foundation;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading;
using Point = System.Drawing.Point;

namespace DaldaVel.Clumsy.HighLevelSecurity {
    /// <summary>
    /// Most settings are delegates that are invoked anew on each cycle, so they must be assigned
    /// before LidarAvoidance starts; a delegate left null throws when the loop reaches it.
    /// </summary>
    public class MultiWheelAutoAvoidance {
        #region Var
        /// <summary>
        /// Distance the cart rectangle advances per sweep step, in the same units as StopDistance
        /// and SlowDistance; divided by 1000 and by the linear speed, it sets how much rotation
        /// each step carries.
        /// </summary>
        private const float LinearStep = 80f;
        /// <summary>
        /// Dead band below which |w| counts as zero; it is also the per-step rotation and loop
        /// increment when the cart spins in place.
        /// </summary>
        private const float ThStep = 3f;
        public Func<float> SendVx;
        public Func<float> SendVy;
        public Func<float> SendW;
        /// <summary>
        /// Milliseconds that must pass after the last brake before thresSpeed is allowed to climb
        /// again.
        /// </summary>
        public Func<int> RecoveryTime = () => 2000;
        /// <summary>
        /// 是否屏蔽障碍（拉取防撞设置）
        /// </summary>
        public Func<bool> ShieldObstacle;
        /// <summary>
        /// 值表示区域序号（0默认）
        /// </summary>
        public Func<int> AreaChoose;
        public Func<float> TargetSpeed;
        public Func<float> StopDistance;
        public Func<float> SlowDistance;
        public Func<float> CartLength;
        public Func<float> CartWidth;
        public Func<float> SlowPow;
        public Func<float> ObstacleStopDec;
        public Func<float> InflationFactor;
        public Func<float> RotateStopFac;
        public Func<float> RotateSlowFac;
        /// <summary>
        /// Upper clamp for the target speed, and the value thresSpeed snaps to once recovery finds
        /// it already at or above the target.
        /// </summary>
        public Func<float> MaxSpeed = () => 1;
        /// <summary>
        /// Receives true while the hold after a brake is still running and false once recovery has
        /// begun.
        /// </summary>
        public Action<bool> Starting;
        public Func<bool> GhostMode;
        #endregion


        #region Help
        /// <summary>
        /// Returns the stop and slow zone outlines as integer points without the ring's closing
        /// duplicate, or two empty arrays when neither linear speed nor w (after its dead band)
        /// remains.
        /// </summary>
        private (Point[] stop, Point[] slow) GeneratePoints(float vx, float vy, float w, float targetSpeed, float cartWidth, float cartLength, float stopDistance, float slowDistance, bool trigger, float fac = 0) {

            var painter = UI.GetPainter("AvoidanceDebugger");
            painter.Clear();

            // Example: w = 2 becomes 0, so a slight turn is swept as a straight path.
            if (Math.Abs(w) < ThStep) w = 0;
            var absLinearV = (float)Math.Sqrt(vx * vx + vy * vy);
            if (absLinearV == 0 && w == 0) return (Array.Empty<Point>(), Array.Empty<Point>());
            var speedDirection = Math.Atan2(vy, vx);
            Chronicle.Toast(string.Format("absLinearV:{0:f1}, LinearStep:{1:f1}, ThStep:{2:f1}, w:{3:f1}", absLinearV, LinearStep, ThStep, w), "AutoAvoidance-thStepLength");
            // Example: absLinearV 0.5 and w 10 give 80 / 1000 / 0.5 * 10 = 1.6 of rotation per
            // linear step; with no linear speed each step turns ±3 instead.
            var thStepLength = absLinearV > 0 ? (LinearStep / 1000f / absLinearV) * w : ThStep * Math.Sign(w);
            // Caps the sweep length on tight turns: absLinearV 0.5 and w 10 give 175 / 10.0001 *
            // 500 ≈ 8750; with w 0 the cap is so large it never applies.
            var maxDistance = 175f / (Math.Abs(w) + 0.0001f) * absLinearV * 1000;
            // Cart footprint centred on the chassis origin; the first corner is repeated because a
            // LinearRing must be closed.
            var init = new List<Vector2>() {
                new Vector2(cartLength / -2,cartWidth / 2),
                new Vector2(cartLength / 2,cartWidth / 2),
                new Vector2(cartLength / 2,cartWidth / -2),
                new Vector2(cartLength / -2,cartWidth / -2),
                new Vector2(cartLength / -2,cartWidth / 2)
            };
            // Starting from the footprint itself keeps the cart's own area inside the zone even
            // for a short sweep.
            var polys = new List<Geometry>() {
                new Polygon(new LinearRing(init.Select(p => new Coordinate(p.X, p.Y)).ToArray()))
            };

            // Sweeps the footprint along the predicted motion and adds one polygon per step to
            // polys: by distance when there is linear speed, otherwise by rotation up to thRange.
            void homard(float distanceRange, float thRange) {
                float traveled = 0;
                float rotated = 0;
                var tsCenter = Tuple.Create<float, float, float>(0, 0, 0);
                if (distanceRange > maxDistance) {
                    distanceRange = maxDistance;
                }

                void step(float linearStep, float thStep) {
                    // Accumulates the step into tsCenter through CommonMath.Transform2D, then maps
                    // every footprint corner through the new pose.
                    tsCenter = CommonMath.Transform2D(tsCenter, Tuple.Create<float, float, float>(linearStep * (float)Math.Cos(speedDirection), linearStep * (float)Math.Sin(speedDirection), thStep));
                    var ccc = init.Select(p => {
                        var tt = CommonMath.Transform2D(tsCenter, Tuple.Create<float, float, float>(p.X, p.Y, 0));
                        return new Vector2(tt.Item1, tt.Item2);
                    }).ToList();
                    polys.Add(new Polygon(new LinearRing(ccc.Select(p => new Coordinate(p.X, p.Y)).ToArray())));
                }

                if (absLinearV > 0) {
                    // The <= bound also takes a step at traveled == 0, so distanceRange 500 yields
                    // steps at 0, 80, …, 480: seven copies, the last 560 out.
                    for (; traveled <= distanceRange; traveled += LinearStep)
                        step(LinearStep, thStepLength);
                    if (traveled < distanceRange) {
                        step(distanceRange - traveled, thStepLength);
                        traveled = distanceRange;
                    }
                }
                else {
                    // Example: thRange 30 with ThStep 3 runs 11 steps of thStepLength, which is ±3
                    // here, for 33 in total.
                    for (; rotated <= thRange; rotated += ThStep)
                        step(0, thStepLength);
                    if (rotated < thRange) {
                        step(0, thRange - rotated);
                        rotated = thRange;
                    }
                }
            }
            // Stop zone: swept to StopDistance (capped by maxDistance), or through 30 of rotation
            // when spinning in place.
            homard(stopDistance, 30f);

            // The union merges the overlapping copies into one outline, and its coordinates become
            // the stop contour.
            var stopPoints = CascadedPolygonUnion.Union(polys).Coordinates.Select(p => new Vector2((float)p.X, (float)p.Y)).ToList();

            // Reset so the slow union is built only from its own sweep, not on top of the stop
            // copies.
            polys = new List<Geometry>() {
                new Polygon(new LinearRing(init.Select(p => new Coordinate(p.X, p.Y)).ToArray()))
            };
            homard(slowDistance, 60f);

            var slowPoints = CascadedPolygonUnion.Union(polys).Coordinates.Select(p => new Vector2((float)p.X, (float)p.Y)).ToList();

            // Both arrays are one shorter than the coordinate lists, which drops the repeated
            // closing vertex; the int cast truncates toward zero.
            var slowPoint = new Point[slowPoints.Count - 1];
            var stopPoint = new Point[stopPoints.Count - 1];
            for (int i = 0; i < slowPoints.Count - 1; i++) {
                slowPoint[i] = new Point((int)slowPoints[i].X, (int)slowPoints[i].Y);
            }
            for (int i = 0; i < stopPoints.Count - 1; i++) {
                stopPoint[i] = new Point((int)stopPoints[i].X, (int)stopPoints[i].Y);
            }

            return (stopPoint, slowPoint);
        }
        /// <summary>
        /// Even-odd ray cast toward +X, where a point lying on any edge counts as inside. The
        /// modulo wraps to include the edge from the last vertex back to the first, so the list
        /// need not repeat its first point.
        /// </summary>
        private static bool IsPointInPolygon(List<Vector2> polygon, Vector2 point) {
            int crossings = 0;
            int n = polygon.Count;

            for (int i = 0; i < n; i++) {
                var v1 = polygon[i];
                var v2 = polygon[(i + 1) % n];

                // 检查点是否在线段上
                if (IsPointOnLineSegment(v1, v2, point)) {
                    return true;
                }

                // The edge must straddle the point's Y, which also guarantees v2.Y != v1.Y for the
                // division. Example: square (0,0),(10,0),(10,10),(0,10) with point (5,5): only the
                // right edge gives xIntersect 10 > 5, one crossing, so inside.
                if (v1.Y > point.Y != v2.Y > point.Y) {
                    float xIntersect = (v2.X - v1.X) / (v2.Y - v1.Y) * (point.Y - v1.Y) + v1.X;
                    if (point.X < xIntersect)
                        crossings++;
                }
            }
            return crossings % 2 == 1; // 奇数表示在多边形内
        }
        /// <summary>
        /// Collinearity is tested with the cross product, then the projection must lie between the
        /// endpoints. Example with v1 (0,0) and v2 (10,0): point (5,0) gives dot 50, within squared
        /// length 100, so true; (12,0) gives 120, so false.
        /// </summary>
        private static bool IsPointOnLineSegment(Vector2 v1, Vector2 v2, Vector2 point) {
            // 这个函数检查目标点是否在线段 [v1, v2] 上

            // 先检查点是否在线段的直线方程上（向量叉积应为0）
            if (Math.Abs((point.Y - v1.Y) * (v2.X - v1.X) - (point.X - v1.X) * (v2.Y - v1.Y)) > float.Epsilon) {
                return false;
            }

            // 再检查点是否在线段的范围内
            float dotProduct = (point.X - v1.X) * (v2.X - v1.X) + (point.Y - v1.Y) * (v2.Y - v1.Y);
            if (dotProduct < 0) {
                return false;
            }

            float squaredLength = (v2.X - v1.X) * (v2.X - v1.X) + (v2.Y - v1.Y) * (v2.Y - v1.Y);
            if (dotProduct > squaredLength) {
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Never returns: it blocks the calling thread in a 50 ms loop and writes the speed limit
        /// through the ref parameter every time it changes. lidarName is a comma-separated list of
        /// Lidar2D names.
        /// </summary>
        public void LidarAvoidance(string lidarName, ref float thresSpeed) {

            LidarSSC autoStop;
            LidarSSC autoSlow;

            // Polls every 100 ms until both regions exist in the layout; nothing below runs until
            // then.
            while (true) {//设置非常重要，如果由于前置的操作没有设置好，导致rmb的设置没有被识别，那么整个程序都将出现问题。
                autoStop = Configuration.conf.layout.FindByName<LidarSSC>("autoStop");
                autoSlow = Configuration.conf.layout.FindByName<LidarSSC>("autoSlow");
                if (autoSlow != null && autoStop != null)
                    break;
                Thread.Sleep(100);
            }
            var chassis = Configuration.conf.layout.chassis;
            // Tags the regions as area 0's stop and slow zones, feeds them from the given lidars
            // and anchors them at the chassis origin before capture.
            autoStop.group = new[] { "0", "stop" };
            autoSlow.group = new[] { "0", "slow" };
            autoSlow.usingLidars = lidarName;
            autoStop.usingLidars = lidarName;
            autoStop.x = 0;
            autoStop.y = 0;
            autoSlow.x = 0;
            autoSlow.y = 0;
            autoStop.capture();
            autoSlow.capture();
            var emergencyBrake = false;
            var brakeTm = DateTime.Now;

            float prevCartLength = CartLength();
            float prevCartWidth = CartWidth();

            var recoveryTm = DateTime.Now;

            // State for the scan-order permutation used by the area 0 point count.
            int stride = 1; int offset = 0; int modulus = 0; int[] primes = new[] { 13, 17, 19, 23, 29, 31 };

            // Picks the first listed prime that does not divide number; a prime that does not
            // divide number is coprime with it, so permute hits each index 0..number-1 exactly
            // once. Example: number 20 gives stride 13 and offset 11, so the order is 11, 4, 17,
            // …. If all six primes divide number, stride 1 and offset 0 keep the plain order.
            void initPermutation(int number) {
                stride = 1;
                offset = 0;
                modulus = number;
                foreach (var p in primes) {
                    if (number % p != 0) {
                        stride = p;
                        offset = 11;
                        return;
                    }
                }
            }
            int permute(int ii) => (ii * stride + offset) % modulus;

            var isFirstTime = true;

            // One cycle per 50 ms plus processing time; thresSpeed carries over between cycles.
            while (true) {
                Thread.Sleep(50);
                var vx = SendVx();
                var vy = SendVy();
                var w = SendW();
                var chosen = AreaChoose();
                var targetSpeed = TargetSpeed();
                var cartLength = CartLength();
                var cartWidth = CartWidth();
                var fac = InflationFactor();

                var totalPoints = new List<PointF>();

                // Read before this cycle's GeneratePoints result is written into the regions
                // below.
                var slowContour = autoSlow.getContour();
                var stopContour = autoStop.getContour();

                var ghostMode = GhostMode();

                // Each point is mapped into chassis coordinates by combining it with its lidar's
                // mounted pose; missing lidars and empty frames are skipped.
                foreach (var lidarN in lidarName.Split(',')) {
                    var lidar = Configuration.conf.layout.FindByName<Lidar2D>(lidarN);
                    if (lidar == null)
                        continue;
                    var framePack = lidar.getStatus() as Lidar2DStat;
                    var lastFrame = framePack?.lastFrame;
                    if (lastFrame is not { Length: > 0 })
                        continue;
                    foreach (var pos in lastFrame) {
                        var calTar = LessMath.Transform2D(Tuple.Create<float, float, float>(lidar.x, lidar.y, lidar.th), Tuple.Create<float, float, float>(pos.x, pos.y, 0));
                        var tar = new PointF {
                            X = calTar.Item1,
                            Y = calTar.Item2
                        };
                        totalPoints.Add(tar);
                    }
                }

                // With no points at all the cycle ends here, leaving thresSpeed and the zones as
                // they were, recovery included.
                if (totalPoints == null || totalPoints.Count == 0)
                    continue;

                PointF[] points4Contour = new PointF[Configuration.conf.layout.chassis.contour.Length / 2];

                for (int i = 0; i < points4Contour.Length; i++) {
                    points4Contour[i] = new PointF(Configuration.conf.layout.chassis.contour[i * 2], Configuration.conf.layout.chassis.contour[i * 2 + 1]);
                }

                // The chassis outline is rebuilt on the first pass and whenever length or width
                // changes by more than 1; the prev values follow every cycle, so a slow drift of
                // under 1 per cycle never triggers a rebuild.
                if (isFirstTime || Math.Abs(prevCartLength - cartLength) > 1 || Math.Abs(prevCartWidth - cartWidth) > 1) {
                    isFirstTime = false;
                    Chronicle.Toast(string.Format("{0:F1},{1:F1}->{2:f1},{3:f1}", prevCartWidth, prevCartLength, cartWidth, cartLength), "AutoAvoidance-contour");
                    chassis.contour = new[] { cartLength * (-0.5f), cartWidth * 0.5f, cartLength * 0.5f, cartWidth * 0.5f, cartLength * 0.5f, cartWidth * (-0.5f), cartLength * (-0.5f), cartWidth * (-0.5f) };
                    chassis.length = cartLength;
                    chassis.width = cartWidth;

                }
                prevCartLength = cartLength;
                prevCartWidth = cartWidth;

                Chronicle.Toast(string.Format("vx:{0:f1} vy:{1:f1} w:{2:f1}", vx, vy, w), "AutoAvoidance-vxyw");
                var (stopPoint, slowPoint) = GeneratePoints(vx, vy, w, targetSpeed, cartWidth, cartLength, StopDistance(), SlowDistance(), emergencyBrake, fac);

                Chronicle.Toast(string.Format("stopPoint.Length:{0} slowPoint:{1}", stopPoint.Length, slowPoint.Length), "AutoAvoidance-Point");
                // An empty sweep (cart at rest) becomes a single point at the origin rather than
                // an empty contour.
                if (stopPoint.Length == 0)
                    autoStop.contour = new[] { 0F, 0F };
                else {
                    autoStop.contour = new float[stopPoint.Length * 2];
                    for (int i = 0; i < stopPoint.Length; i++) {
                        autoStop.contour[i * 2] = stopPoint[i].X;
                        autoStop.contour[i * 2 + 1] = stopPoint[i].Y;
                    }
                }
                if (slowPoint.Length == 0)
                    autoSlow.contour = new[] { 0F, 0F };
                else {
                    autoSlow.contour = new float[slowPoint.Length * 2];
                    for (int i = 0; i < slowPoint.Length; i++) {
                        autoSlow.contour[i * 2] = slowPoint[i].X;
                        autoSlow.contour[i * 2 + 1] = slowPoint[i].Y;
                    }
                }

                // Clamped to MaxSpeed before it drives the recovery ramp.
                targetSpeed = Math.Min(targetSpeed, MaxSpeed());
                if (chosen == 0) {
                    // Masks are components tagged group "0" and "mask"; points inside any mask are
                    // ignored by both the stop and slow checks.
                    var maskList = Configuration.conf.layout.components.FindAll(layout => layout.group != null && layout.group[1] == "mask" && layout.group[0] == "0");
                    Chronicle.Toast(string.Format("mask?{0}, disable?{1}", maskList != null && maskList.Count > 0, ShieldObstacle()), "AutoAvoidance-condition");
                    var hasMaskList = maskList != null && maskList.Count > 0;

                    // Counts lidar points inside the stop or slow contour read at the start of the
                    // cycle, and returns true once the count reaches that region's thresDot. With
                    // outputAll it keeps scanning and collects every hit so the nearest can be
                    // found; otherwise it stops at thresDot.
                    bool isPointInTargetRegion(bool slowRegion, bool outputAll, out List<PointF> allPoints) {
                        var contours = slowRegion ? slowContour : stopContour;
                        var count = slowRegion ? autoSlow.thresDot : autoStop.thresDot;

                        int inAreaPointNum = 0;
                        allPoints = new List<PointF>();

                        // The contour's bounding box rejects most points before the polygon tests.
                        var maxX = contours.Max(pp => pp.X);
                        var minX = contours.Min(pp => pp.X);
                        var maxY = contours.Max(pp => pp.Y);
                        var minY = contours.Min(pp => pp.Y);

                        initPermutation(totalPoints.Count);

                        for (int ii = 0; ii < totalPoints.Count; ii++) {
                            var tmp = permute(ii);
                            var pp = totalPoints[tmp];

                            if (pp.X <= maxX && pp.X >= minX && pp.Y <= maxY && pp.Y >= minY) {
                                var masked = false;
                                if (hasMaskList) {
                                    foreach (var mm in maskList) {
                                        if (LessMath.IsPointInPolygon4(((LidarSSC)mm).getContour(), pp)) {
                                            masked = true;
                                            break;
                                        }
                                    }
                                }
                                if (!masked && LessMath.IsPointInPolygon4(contours, pp)) {
                                    inAreaPointNum++;
                                    if (outputAll)
                                        allPoints.Add(pp);
                                    else if (inAreaPointNum >= count)
                                        break;
                                }
                            }
                        }
                        return inAreaPointNum >= count;
                    }

                    //stopTrigger
                    if (!ShieldObstacle() && isPointInTargetRegion(false, false, out _)) {
                        Chronicle.Toast("stop!", "AutoAvoidance-trigger");
                        thresSpeed = (float)Math.Max(0, thresSpeed - ObstacleStopDec());
                        brakeTm = DateTime.Now;
                        emergencyBrake = true;
                    }
                    //slowTrigger
                    else if (!ShieldObstacle() && isPointInTargetRegion(true, true, out var points)) {

                        Chronicle.Toast("slow!", "AutoAvoidance-trigger");
                        // Squared distance from the chassis origin to the nearest point inside the
                        // slow zone.
                        var distance = points.Min(p => p.X * p.X + p.Y * p.Y);
                        var sendVB = (float)Math.Sqrt(vx * vx + vy * vy);//距离使用的为绝对速度.
                        //量变引起质变.                             
                        var outV = (float)(Math.Pow(Math.Sqrt(distance) / SlowDistance(), SlowPow()) * sendVB);
                        // The slow result only ever lowers thresSpeed, which is then held at no
                        // less than 0.1, so a slow hit alone cannot bring it to zero.
                        if (Math.Abs(outV) <= thresSpeed)
                            thresSpeed = outV;
                        thresSpeed = Math.Max(thresSpeed, 0.1f);
                        brakeTm = DateTime.Now;
                        emergencyBrake = true;
                    }
                    //normal
                    else {
                        // After RecoveryTime ms without a hit, recovery starts. On its first cycle
                        // recoveryTm is reset, so the step is near zero; afterwards each cycle
                        // adds targetSpeed / 5 times the seconds since the previous one, e.g.
                        // target 1 at 50 ms gives 0.01 per cycle, about 5 s from 0. Once
                        // thresSpeed is at or above the target it snaps to MaxSpeed.
                        if ((DateTime.Now - brakeTm).TotalMilliseconds > RecoveryTime()) {
                            if (emergencyBrake) recoveryTm = DateTime.Now;
                            emergencyBrake = false;
                            if (Math.Abs(targetSpeed) > Math.Abs(thresSpeed))
                                thresSpeed += targetSpeed / 5 * (float)(DateTime.Now - recoveryTm).TotalSeconds;
                            else
                                thresSpeed = MaxSpeed();
                            Starting?.Invoke(false);
                            recoveryTm = DateTime.Now;
                        }
                        else if ((DateTime.Now - brakeTm).TotalMilliseconds <= RecoveryTime()) {
                            Starting?.Invoke(true);
                        }
                    }

                }
                else {
                    // Other areas rely on the group names returned for that area number instead of
                    // counting points here.
                    var group = LidarSSC.GetGroupLidarSSC(new[] { chosen.ToString() });

                    if (!ShieldObstacle()) {
                        // Stops on "stop", or on a directional stop matching the motion sign:
                        // fstop with vx > 0, bstop with vx < 0, lstop with vy > 0, rstop with vy <
                        // 0. Each such cycle removes 0.1, and continue skips recovery.
                        if (group.Contains("stop") ||
                            (group.Contains("stop") && group.Contains("slow")) ||
                            (((group.Contains("fstop") || (group.Contains("fstop") && group.Contains("fslow"))) && vx > 0) ||
                             ((group.Contains("bstop") || (group.Contains("bstop") && group.Contains("bslow"))) && vx < 0) ||
                             ((group.Contains("lstop") || (group.Contains("lstop") && group.Contains("lslow"))) && vy > 0) ||
                             ((group.Contains("rstop") || (group.Contains("rstop") && group.Contains("rslow"))) && vy < 0))) {
                            thresSpeed = (float)Math.Max(0, thresSpeed - 0.1);
                            brakeTm = DateTime.Now;
                            emergencyBrake = true;
                            continue;
                        }
                    }
                    if (!ShieldObstacle()) {
                        // Slow hits subtract 0.05 per cycle with a 0.1 floor; unlike area 0,
                        // brakeTm is not refreshed here, so the hold window still counts from the
                        // last stop.
                        if (group.Contains("slow") || (group.Contains("fslow") && vx > 0) ||
                            (group.Contains("bslow") && vx < 0) ||
                            (group.Contains("lslow") && vy > 0) ||
                            (group.Contains("rslow") && vy < 0)) {
                            thresSpeed = (float)Math.Max(0, thresSpeed - 0.05);
                            thresSpeed = Math.Max(thresSpeed, 0.1f);
                            emergencyBrake = true;
                            continue;
                        }
                    }
                    // Same recovery ramp as area 0, except Starting is called after recoveryTm is
                    // reset.
                    if ((DateTime.Now - brakeTm).TotalMilliseconds > RecoveryTime()) {
                        if (emergencyBrake) recoveryTm = DateTime.Now;
                        emergencyBrake = false;
                        if (Math.Abs(targetSpeed) > Math.Abs(thresSpeed))
                            thresSpeed += targetSpeed / 5 * (float)(DateTime.Now - recoveryTm).TotalSeconds;
                        else
                            thresSpeed = MaxSpeed();
                        recoveryTm = DateTime.Now;
                        Starting?.Invoke(false);
                    }
                    else if ((DateTime.Now - brakeTm).TotalMilliseconds <= RecoveryTime()) {
                        Starting?.Invoke(true);
                    }

                }


            }
        }
    }
}
