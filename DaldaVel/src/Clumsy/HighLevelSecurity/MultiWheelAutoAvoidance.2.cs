/*
 * Runs a polling loop that sweeps the cart's rectangle along its commanded motion into a stop zone
 * and a slow zone, then turns lidar points found inside them into a speed limit. Each 50 ms tick,
 * LidarAvoidance samples the motion and size delegates and gathers scanner points. It calls
 * GeneratePoints for both outlines, writes them into the autoStop and autoSlow components, then
 * lowers, holds or ramps the caller's thresSpeed by reference. With AreaChoose at 0 it counts
 * points itself through qq; other values use group flags from LidarSSC.GetGroupLidarSSC. The Func
 * fields it reads are invoked without null checks, so they must be set before the loop starts;
 * Starting is optional.
 */
#pragma warning disable SYSLIB0011 // Type or member is obsolete
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using CommonUsage.Mathematics;
using FundamentalLib;
using FundamentalLib.ExternalExtension;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading;
using static FundamentalLib.Hedingben;
using Point = System.Drawing.Point;

namespace DaldaVel.Clumsy.HighLevelSecurity
{
#pragma warning disable SYSLIB0011

    public class MultiWheelAutoAvoidance
    {
        /// <summary>
        /// Distance added per sweep step; divided by 1000, it also enters the rotation per step
        /// when the cart translates.
        /// </summary>
        private const float LinearStep = 10;
        /// <summary>
        /// Deadband below which w is treated as zero, and the rotation per step when the cart only
        /// turns.
        /// </summary>
        private const float ThStep = 3;

        public Func<float> SendVx = null;
        public Func<float> SendVy = null;
        public Func<float> SendW = null;
        public Func<bool> ShieldObstacle = null;

        /// <summary>
        /// Zero selects the point-counting decision; any other value becomes a group name string
        /// for LidarSSC.GetGroupLidarSSC.
        /// </summary>
        public Func<int> AreaChoose = null;
        public Func<float> TargetSpeed = null;
        public Func<float> StopDistance = null;
        public Func<float> SlowDistance = null;
        public Func<float> CartLength = null;
        public Func<float> CartWidth = null;
        public Func<float> SlowPow = null;
        public Func<float> ObstacleStopDec = null;
        public Func<float> InflationFactor = null;

        public Func<float> RotateStopFac = null;
        public Func<float> RotateSlowFac = null;

        public Func<bool> GhostMode = null;

        /// <summary>
        /// Milliseconds that must pass after the last trigger before thresSpeed may ramp back up.
        /// </summary>
        public Func<int> RecoveryTime = new Func<int>(() => 2000);
        /// <summary>
        /// Caps the target speed, and is the value thresSpeed jumps to once the ramp reaches the
        /// target.
        /// </summary>
        public Func<float> MaxSpeed = new Func<float>(() => 1f);

        /// <summary>
        /// Raised with true inside the recovery window and with false on each recovery tick;
        /// invoked through ?. so it may stay null.
        /// </summary>
        public Action<bool> Starting;

        #region 生成路线函数
        /// <summary>
        /// Places copies of the cart rectangle, centred on the origin, at successive poses along
        /// the commanded motion and unions them with NetTopologySuite. The tuple is (stop, slow),
        /// with coordinates truncated to int.
        /// </summary>
        private (Point[] stopPoints, Point[] slowPoints) GeneratePoints(float vx, float vy, float w, float targetSpeed,
            float cartWidth, float cartLength, float stopDistance, float slowDistance,
            bool trigger, float fac = 0)
        {
            // 获取画布
            var painter = UI.GetPainter("AvoidanceDebugger");
            painter.Clear();

            //如果角速度很小，作为失真舍去
            if (Math.Abs(w) < ThStep) w = 0;

            float absLinearV = (float)Math.Sqrt(vx * vx + vy * vy); // 速度矢量模
            // With no translation and w already zeroed by the deadband, no sweep is built and the
            // caller writes [0, 0] into both contours.
            if (absLinearV == 0 && w == 0) return ([], []);

            double speedDirection = Math.Atan2(vy, vx); // 线速度方向（radians）

            ToastText(string.Format("absLinearV:{0:f1}, LinearStep:{1:f1}, ThStep:{2:f1}, w:{3:f1}", absLinearV, LinearStep, ThStep, w), "AutoAvoidance-thStepLength");

            // 计算角步长
            float thStepLength = absLinearV > 0 ? LinearStep / 1000 / absLinearV * w : ThStep * Math.Sign(w); // 角速度除以速度以避免速度小时碰撞点满天飞

            // 计算最大距离，用于限幅
            float maxDistance = (175 / (Math.Abs(w) + 0.0001f)) * absLinearV * 1000; // 相信没有地盘会在运动的时候走过175rad（约30圈）吧

            // 物体初始参数
            List<Vector2> init =
            [
                new(cartLength / -2, cartWidth / 2),
                new(cartLength / 2, cartWidth / 2),
                new(cartLength / 2, cartWidth / -2),
                new(cartLength / -2, cartWidth / -2),
                new(cartLength / -2, cartWidth / 2)
            ];

            /////////////////////////////////////////////
            // 计算万向移动陀螺仪碰撞轨迹轮廓（基于Cart坐标）

            List<Geometry> polys =
            [
                new Polygon(new LinearRing([.. init.Select(p => new Coordinate(p.X, p.Y))]))
            ]; // 起始矩形（记得按首尾相连的类型输入格式）

            // Accumulated pose (x, y, th) shared by arg and qn; qn resets it so each region starts
            // from the origin.
            Tuple<float, float, float> tsCenter = Tuple.Create(0f, 0f, 0f);

            // Passes the current tsCenter and a step of linearStep along speedDirection with
            // rotation thStep to CommonMath.Transform2D and keeps the result as the new pose. It
            // then maps the five ring points of the start rectangle through it and adds that
            // polygon to polys. When moving, thStepLength is the rotation for one step: at
            // absLinearV 0.5 and w 6 it is 10 / 1000 / 0.5 * 6 = 0.12.
            void arg(float linearStep, float thStep)
            {
                tsCenter = CommonMath.Transform2D(tsCenter, Tuple.Create(linearStep * (float)Math.Cos(speedDirection), linearStep * (float)Math.Sin(speedDirection), thStep));
                List<Vector2> trans = [.. init.Select(p =>
                {
                    var transp = CommonMath.Transform2D(tsCenter, Tuple.Create(p.X, p.Y, 0f));
                    return new Vector2(transp.Item1, transp.Item2);
                })];
                polys.Add(new Polygon(new LinearRing([.. trans.Select(p => new Coordinate(p.X, p.Y))])));
            }

            // Sweeps one region. With any translation the sweep is bounded by distance; otherwise
            // the cart only turns and it is bounded by accumulated angle.
            void qn(float distanceRange, float thRange)
            {
                float distance = 0;
                float th = 0;
                tsCenter = Tuple.Create(0F, 0F, 0F);
                // maxDistance is 175 / (|w| + 0.0001) * absLinearV * 1000: for w 5 and absLinearV
                // 0.5 about 17500, and with w 0 it is very large unless absLinearV is tiny.
                if (distanceRange > maxDistance) distanceRange = maxDistance;
                //最大距离点限幅收尾，使得距离恰好为paraDistance

                if (absLinearV > 0)
                {
                    // Each pass adds a footprint LinearStep further on. For a range of 25, passes
                    // run at distance 0, 10 and 20, giving footprints at 10, 20 and 30 besides the
                    // start rectangle.
                    for (; distance <= distanceRange; distance += LinearStep)
                        arg(LinearStep, thStepLength);
                    if (distance < distanceRange)
                    {
                        arg(distanceRange - distance, thStepLength);
                        distance = distanceRange;
                    }
                }
                else
                {
                    // Pure rotation: thStepLength is ±ThStep, so thRange 30 runs passes at th 0,
                    // 3, ..., 30 and adds 11 footprints, and thRange 60 adds 21.
                    for (; th <= thRange; th += ThStep)
                        arg(0, thStepLength);
                    if (th < thRange)
                    {
                        arg(0, thRange - th);
                        th = thRange;
                    }
                }
            }

            // Stop region: stopDistance when translating, an angular range of 30 when only
            // turning.
            qn(stopDistance, 30);
            // Merges all overlapping footprints into one outline whose Coordinates become the
            // contour points.
            Geometry path1 = CascadedPolygonUnion.Union(polys);
            List<Vector2> stopPath = [.. path1.Coordinates.Select(p => new Vector2((float)p.X, (float)p.Y))]; // 生成轮廓点

            /////////////////////////////////////////////
            // 计算低速碰撞区域（限幅输出轨迹边缘）
            polys =
            [
                new Polygon(new LinearRing([.. init.Select(p => new Coordinate(p.X, p.Y))]))
            ]; // 起始矩形（记得按首尾相连的类型输入格式）
            // polys was reassigned just above; arg captures the variable, not the list, so this
            // sweep fills the fresh list and is built independently with twice the turning range.
            qn(slowDistance, 60);
            Geometry path2 = CascadedPolygonUnion.Union(polys);
            List<Vector2> slowPath = [.. path2.Coordinates.Select(p => new Vector2((float)p.X, (float)p.Y))];

            /////////////////////////////////////////
            // 转换为完整图像格式
            Point[] origin = new Point[slowPath.Count - 1];
            // Both arrays drop the final coordinate, which for a closed ring repeats the first;
            // the int casts truncate toward zero.
            Point[] copy = new Point[stopPath.Count - 1];

            for (int ii = 0; ii < slowPath.Count - 1; ii++)
            {
                origin[ii] = new Point((int)slowPath[ii].X, (int)slowPath[ii].Y);
            }

            for (int ii = 0; ii < stopPath.Count - 1; ii++)
            {
                copy[ii] = new Point((int)stopPath[ii].X, (int)stopPath[ii].Y);
            }
            // Stop outline first, slow second, matching the deconstruction in LidarAvoidance.
            return (copy, origin);
        }

        /// <summary>
        /// 判定一个点是否位于多边形内部
        /// </summary>
        /// <param name="polygon">线性环，顶点首尾相连</param>
        /// <param name="point">判定点</param>
        /// <returns>判定结果</returns>
        static bool IsPointInPolygon(List<Vector2> polygon, Vector2 point)
        {
            // Casts a ray toward +X and counts edge crossings, returning true at once for a point
            // on an edge. Square (0,0),(10,0),(10,10),(0,10) with point (5,5): only edge
            // (10,0)-(10,10) straddles y 5, meeting it at x 10 > 5, so one crossing means inside.
            int crossings = 0;
            int vertices = polygon.Count;

            for (int i = 0; i < vertices; i++)
            {
                Vector2 v1 = polygon[i];
                Vector2 v2 = polygon[(i + 1) % vertices];

                // 如果点在这条边上
                if (IsPointOnLineSegment(v1, v2, point))
                    return true;

                // 边与射线相交的情况判断
                if (v1.Y > point.Y != v2.Y > point.Y)
                {
                    // The straddle test excludes horizontal edges, so v2.Y - v1.Y is never zero
                    // here.
                    float slope = (v2.X - v1.X) / (v2.Y - v1.Y);
                    float intersectX = v1.X + slope * (point.Y - v1.Y);

                    if (point.X < intersectX)
                        crossings++;
                }
            }
            return crossings % 2 != 0;
        }

        /// <summary>
        /// 判定点离某一线段是否足够近近
        /// </summary>
        /// <param name="v1">线段端点1</param>
        /// <param name="v2">线段端点2</param>
        /// <param name="point">判定点</param>
        /// <returns>判定结果</returns>
        static bool IsPointOnLineSegment(Vector2 v1, Vector2 v2, Vector2 point)
        {
            // 向量叉积判断是否共线
            float cross = (point.Y - v1.Y) * (v2.X - v1.X) -
                          (point.X - v1.X) * (v2.Y - v1.Y);

            // float.Epsilon is the smallest positive float, so only exactly collinear points pass,
            // not a tolerance band.
            if (Math.Abs(cross) > float.Epsilon)
                return false; // 不在直线

            // 点积判断点是否在线段范围内
            float dot = (point.X - v1.X) * (v2.X - v1.X) +
                        (point.Y - v1.Y) * (v2.Y - v1.Y);
            if (dot < 0)
                return false; // 在v1之外

            float lengthSquared = (v2.X - v1.X) * (v2.X - v1.X) +
                                  (v2.Y - v1.Y) * (v2.Y - v1.Y);
            // The projection must lie between 0 and the squared length, i.e. between v1 and v2;
            // endpoints count as on the segment.
            if (dot > lengthSquared)
                return false; // 在v2之外

            return true; // 在线段上
        }
        #endregion

        /// <summary>
        /// Never returns, so it needs its own thread. thresSpeed is written through the reference
        /// each tick, so the caller always holds the current limit. lidarName may list several
        /// scanners separated by commas.
        /// </summary>
        public void LidarAvoidance(string lidarName, ref float thresSpeed)
        {
            LidarSSC autoStop;
            LidarSSC autoSlow;
            while (true)
            {
                // Polls every 100 ms until the layout holds components named autoStop and
                // autoSlow; if they never appear this blocks forever.
                autoStop = Configuration.conf.layout.FindByName<LidarSSC>("autoStop");
                autoSlow = Configuration.conf.layout.FindByName<LidarSSC>("autoSlow");
                if (autoSlow != null && autoStop != null) break;
                Thread.Sleep(100);
            }

            CartLayout.Base chassis = Configuration.conf.layout.chassis;

            // Both zones sit at x, y 0 because GeneratePoints yields outlines around the origin;
            // group index 0 is "0", the value the mask filter below also matches.
            autoStop.group = ["0", "stop"];
            autoSlow.group = ["0", "slow"];
            autoSlow.usingLidars = lidarName;
            autoStop.usingLidars = lidarName;
            autoStop.x = 0; autoStop.y = 0;
            autoSlow.x = 0; autoSlow.y = 0;

            autoStop.capture();
            autoSlow.capture();

            // triggerRecover marks that stop or slow fired since the last recovery; lastTrigger is
            // when the latest one fired.
            bool triggerRecover = false;
            DateTime lastTrigger = DateTime.Now;

            // Last seen size, compared each tick to decide whether chassis needs rewriting.
            float lastLength = CartLength();
            float lastWidth = CartWidth();

            // Time of the previous recovery tick, which scales each ramp increment.
            DateTime lastFreedomTriggered = DateTime.Now;

            int a, b, nn = 0;
            int[] primes;
            bool hasMaskList = false;
            List<Component> maskList = null;
            PointF[] slowContour = null;
            PointF[] stopContour = null;
            List<PointF> totalPoints = null;

            #region 生成轮廓随机数函数
            // Picks a as the first prime in primes not dividing number, with b 11. A prime that
            // doesn't divide number is coprime to it, so qp visits every index once. Number 26
            // gives a 17 (13 divides 26) and order 11, 2, 19, ...; if every prime divides number,
            // a stays 1 and b 0, the plain order.
            void qo(int number)
            {
                a = 1;
                b = 0;
                nn = number;
                //此时候选的a全是质数
                foreach (var x in primes)
                {
                    if (number % x != 0)
                    {
                        a = x;
                        b = 11;
                        break;
                    }
                }
            }

            // nn is nonzero whenever this runs, because qq's loop only calls it when totalPoints
            // has items.
            int qp(int ii) => (ii * a + b) % nn;
            #endregion

            // Counts scan points inside the chosen contour, visited in qp's order, and returns
            // whether the count reaches that zone's thresDot. With outputAll false it stops once
            // the threshold is met; with true it keeps scanning and returns every inside point in
            // allPoints.
            bool qq(bool slowRegion, bool outputAll, out List<PointF> allPoints)
            {
                var contour = slowRegion ? slowContour : stopContour;

                int thres = slowRegion ? autoSlow.thresDot : autoStop.thresDot;
                int count = 0;
                allPoints = [];
                // The contour's bounding box rejects distant points before the costlier polygon
                // tests.
                var maxX = contour.Max(pp => pp.X);
                var minX = contour.Min(pp => pp.X);
                var maxY = contour.Max(pp => pp.Y);
                var minY = contour.Min(pp => pp.Y);

                qo(totalPoints.Count);
                for (int ii = 0; ii < totalPoints.Count; ii++)
                {
                    var nn = qp(ii);
                    var pp = totalPoints[nn];

                    if (pp.X > maxX || pp.X < minX || pp.Y > maxY || pp.Y < minY) continue;
                    bool masked = false;

                    // A point inside any mask component's contour is ignored in either zone.
                    if (hasMaskList)
                    {
                        foreach (LidarSSC mask in maskList)
                        {
                            if (mask.getContour().IsPointInPolygon4(pp))
                            {
                                masked = true;
                                break;
                            }
                        }
                    }
                    if (masked) continue;
                    //判定
                    if (contour.IsPointInPolygon4(pp))
                    {
                        count++;
                        if (outputAll)
                            allPoints.Add(pp);
                        else
                        {
                            if (count >= thres)
                            {
                                break;
                            }
                        }
                    }
                }
                var cond = count >= thres;
                return cond;
            }

            a = 1;
            b = 0;
            primes = [13, 17, 19, 23, 29, 31];

            // Forces the chassis outline to be written on the first tick regardless of size
            // change.
            bool first = true;
            while (true)
            {
                // All inputs are sampled once here, so the rest of the tick works from one
                // consistent set.
                Thread.Sleep(50);
                var vx = SendVx.Invoke();
                var vy = SendVy.Invoke();
                var w = SendW.Invoke();
                var selection = AreaChoose.Invoke();
                var targetSpeed = TargetSpeed.Invoke();
                var len = CartLength.Invoke();
                var width = CartWidth.Invoke();
                var inflation = InflationFactor.Invoke();

                totalPoints = [];
                slowContour = autoSlow.getContour();
                stopContour = autoStop.getContour();

                // In ghost mode no scan is read, so totalPoints stays empty and qq finds no points
                // in either zone.
                if (!GhostMode.Invoke())
                {
                    string[] lidarNames = lidarName.Split(',');
                    foreach (string lidarFlag in lidarNames)
                    {
                        Lidar2D scanner = Configuration.conf.layout.FindByName<Lidar2D>(lidarFlag);
                        if (scanner == null) continue;
                        LidarPoint2D[] data = (scanner.getStatus() as Lidar2DStat).lastFrame;
                        if (data == null || data.Length == 0) continue;
                        foreach (var point in data)
                        {
                            // Maps each scan point through the scanner's x, y, th into the frame
                            // the zone outlines use.
                            var pt3 = LessMath.Transform2D(Tuple.Create(scanner.x, scanner.y, scanner.th), Tuple.Create(point.x, point.y, 0f));
                            PointF pt1 = new()
                            {
                                X = pt3.Item1,
                                Y = pt3.Item2,
                            };
                            totalPoints.Add(pt1);
                        }
                    }
                    // If no listed scanner gave points, the rest of the tick is skipped and
                    // thresSpeed and both contours keep their previous values.
                    if (totalPoints.Count == 0 || totalPoints == null) continue;
                }

                // Rewrites chassis outline and size on the first tick or when length or width
                // moved by more than 1; smaller drifts are ignored.
                if (first || Math.Abs(lastLength - len) > 1 || Math.Abs(lastWidth - width) > 1)
                {
                    first = false;
                    ToastText(string.Format("{0:F1},{1:F1}->{2:f1},{3:f1}", lastWidth, lastLength, width, len), "AutoAvoidance-contour");
                    chassis.contour = [len * -0.5f, width * 0.5f, len * 0.5f, width * 0.5f, len * 0.5f, width * -0.5f, len * -0.5f, width * -0.5f]; //顶点顺序为FL FR BR BL
                    chassis.length = len;
                    chassis.width = width;
                }

                lastLength = len;
                lastWidth = width;
                ToastText(string.Format("vx:{0:f1} vy:{1:f1} w:{2:f1}", vx, vy, w), "AutoAvoidance-vxyw");
                var (stopPoint, slowPoint) = GeneratePoints(vx, vy, w, targetSpeed, width, len, StopDistance.Invoke(), SlowDistance.Invoke(), triggerRecover, inflation);
                ToastText(string.Format("stopPoint.Length:{0} slowPoint:{1}", stopPoint.Length, slowPoint.Length), "AutoAvoidance-Point");
                // Outlines are flattened as x0, y0, x1, y1, ...: points (100, 50) and (-100, 50)
                // become [100, 50, -100, 50]. An empty outline becomes the single point [0, 0].
                if (stopPoint.Length == 0)
                    autoStop.contour = [0, 0];
                else
                {
                    autoStop.contour = new float[stopPoint.Length * 2];
                    for (int ii = 0; ii < stopPoint.Length; ii++)
                    {
                        autoStop.contour[ii * 2] = stopPoint[ii].X;
                        autoStop.contour[ii * 2 + 1] = stopPoint[ii].Y;
                    }
                }

                if (slowPoint.Length == 0)
                    autoSlow.contour = [0, 0];
                else
                {
                    autoSlow.contour = new float[slowPoint.Length * 2];
                    for (int ii = 0; ii < slowPoint.Length; ii++)
                    {
                        autoSlow.contour[ii * 2] = slowPoint[ii].X;
                        autoSlow.contour[ii * 2 + 1] = slowPoint[ii].Y;
                    }
                }

                targetSpeed = Math.Min(targetSpeed, MaxSpeed.Invoke());
                if (selection == 0)//基于避障检测的决策
                {

                    // Masks are components whose group[0] is "0" and group[1] is "mask"; rebuilt
                    // every tick, so masks added at run time take effect.
                    maskList = Configuration.conf.layout.components.FindAll(
                       layout => layout.group != null && layout.group[1] == "mask" && layout.group[0] == "0");
                    ToastText(string.Format("mask?{0}, disable?{1}", maskList != null && maskList.Count != 0, ShieldObstacle.Invoke()), "AutoAvoidance-condition");
                    hasMaskList = maskList != null && maskList.Count != 0;
                    // The stop zone is tested first and the slow zone only when stop did not fire;
                    // ShieldObstacle true skips both and leads to the recovery branches.
                    if (!ShieldObstacle.Invoke() && qq(false, false, out List<PointF> _))
                    {
                        ToastText("stop!", "AutoAvoidance-trigger");
                        // Each stop tick cuts the limit by ObstacleStopDec, never below 0: at 0.2
                        // per tick, a limit of 1 reaches 0 after five ticks.
                        thresSpeed = (float)Math.Max(0, thresSpeed - ObstacleStopDec.Invoke());
                        lastTrigger = DateTime.Now;
                        triggerRecover = true;
                    }
                    else if (!ShieldObstacle.Invoke() && qq(true, true, out List<PointF> allPoints))
                    {
                        ToastText("slow!", "AutoAvoidance-trigger");
                        // Scales forward speed by (nearest distance / SlowDistance) ^ SlowPow,
                        // using the inside point nearest the origin: nearest 500, SlowDistance
                        // 1000, SlowPow 2 and speed 0.8 give 0.25 * 0.8 = 0.2.
                        var minDistOpt = allPoints.Min(p => p.X * p.X + p.Y * p.Y);
                        var forwardSpeed = (float)Math.Sqrt(vx * vx + vy * vy);
                        var changeSpeed = (float)(Math.Pow(Math.Sqrt(minDistOpt) / SlowDistance.Invoke(), SlowPow.Invoke()) * forwardSpeed);
                        // The computed speed only lowers the limit, which is then held at 0.1 or
                        // above; this also lifts a limit an earlier stop left below 0.1.
                        if (Math.Abs(changeSpeed) <= thresSpeed) thresSpeed = changeSpeed;
                        thresSpeed = Math.Max(thresSpeed, 0.1f);
                        lastTrigger = DateTime.Now;
                        triggerRecover = true;
                    }
                    else if ((DateTime.Now - lastTrigger).TotalMilliseconds > RecoveryTime.Invoke())
                    {
                        // Reached only after RecoveryTime ms without a trigger. The first recovery
                        // tick resets lastFreedomTriggered, so its increment is near zero.
                        if (triggerRecover) lastFreedomTriggered = DateTime.Now;

                        triggerRecover = false;
                        // Each tick adds targetSpeed / 5 times the seconds since the previous
                        // recovery tick: with 50 ms ticks and targetSpeed 1, about 0.01 per tick,
                        // roughly 5 s from 0. Once |thresSpeed| reaches |targetSpeed| it is set
                        // straight to MaxSpeed.
                        if (Math.Abs(targetSpeed) > Math.Abs(thresSpeed))
                        {
                            //避免恢复过猛
                            thresSpeed += targetSpeed / 5 * (float)(DateTime.Now - lastFreedomTriggered).TotalSeconds;
                        }
                        else
                        {
                            thresSpeed = MaxSpeed.Invoke();
                        }
                        Starting?.Invoke(false);
                        lastFreedomTriggered = DateTime.Now;
                    }
                    else if ((DateTime.Now - lastTrigger).TotalMilliseconds <= RecoveryTime.Invoke())
                    {
                        // Within RecoveryTime ms of a trigger, with neither zone firing now,
                        // Starting reports true.
                        Starting?.Invoke(true);
                    }
                }
                else//基于传感器分区的硬规则
                {
                    // Prefixed group names count only when the motion sign matches: f with vx > 0,
                    // b with vx < 0, l with vy > 0, r with vy < 0.
                    var groups = LidarSSC.GetGroupLidarSSC([selection.ToString()]);
                    // && binds tighter than ||, so each prefixed pair is gated by its own
                    // direction test, while plain "stop" fires regardless of motion.
                    if (!ShieldObstacle.Invoke() && (groups.Contains("stop") ||
                        (groups.Contains("stop") && groups.Contains("slow")) ||
                        (groups.Contains("fstop") || (groups.Contains("fstop") && groups.Contains("fslow"))) && vx > 0 ||
                        (groups.Contains("bstop") || (groups.Contains("bstop") && groups.Contains("bslow"))) && vx < 0 ||
                        (groups.Contains("lstop") || (groups.Contains("lstop") && groups.Contains("lslow"))) && vy > 0 ||
                        (groups.Contains("rstop") || (groups.Contains("rstop") && groups.Contains("rslow"))) && vy < 0))
                    {
                        // Fixed decrement of 0.1 per tick here, not ObstacleStopDec, never below
                        // 0.
                        thresSpeed = (float)Math.Max(0, thresSpeed - 0.1);
                        lastTrigger = DateTime.Now;
                        triggerRecover = true;
                    }
                    else if (!ShieldObstacle.Invoke()
                        && (groups.Contains("slow") || (groups.Contains("fslow") && vx > 0) ||
                            (groups.Contains("bslow") && vx < 0) || (groups.Contains("lslow") && vy > 0) ||
                            (groups.Contains("rslow") && vy < 0)))
                    {
                        // Lowers by 0.05 per tick with a 0.1 floor and leaves lastTrigger alone,
                        // so recovery can begin as soon as slow clears if the last stop is older
                        // than RecoveryTime.
                        thresSpeed = (float)Math.Max(0, thresSpeed - 0.05);
                        thresSpeed = Math.Max(thresSpeed, 0.1f);
                    }
                    else if ((DateTime.Now - lastTrigger).TotalMilliseconds > RecoveryTime.Invoke())
                    {
                        // Same ramp as in the point-counting branch.
                        if (triggerRecover) lastFreedomTriggered = DateTime.Now;
                        triggerRecover = false;
                        if (Math.Abs(targetSpeed) > Math.Abs(thresSpeed))
                        {
                            //避免恢复过猛
                            thresSpeed += targetSpeed / 5 * (float)(DateTime.Now - lastFreedomTriggered).TotalSeconds;
                        }
                        else
                        {
                            thresSpeed = MaxSpeed.Invoke();
                        }
                        lastFreedomTriggered = DateTime.Now;
                        Starting?.Invoke(false);
                    }
                    else if ((DateTime.Now - lastTrigger).TotalMilliseconds <= RecoveryTime.Invoke())
                    {
                        Starting?.Invoke(true);
                    }
                }
            }
        }
    }
#pragma warning restore SYSLIB0011
}
