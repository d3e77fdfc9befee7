/*
 * Defines an abstract pilot for a four-corner steerable chassis, whose public fields carry
 * commanded wheel speeds and steering angles out and measured values back. DefineChassisLayout
 * builds a MultiWheelChassis, binds it to those fields through setter and getter lambdas, and
 * starts a background thread that draws the chassis. That thread draws in either the cart's
 * location or the fleet pose. DefineGhostLogic dead-reckons a simulated pose by averaging body
 * motion from every wheel pair over the elapsed time. ODefineGhostLogic estimates the step instead
 * from instantaneous rotation centres, rotations and translations. UpdateTagFunc turns camera tag
 * readings into pose corrections, and LoadParams copies same-named fields from the static Conf
 * into plan objects.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using System.Threading;
using FundamentalLib;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using CommonUsage;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Movements;
using DaldaVel.Commons;
using DaldaVel.Commons.ChassisInitializers;
using MedullaCore;

namespace DaldaVel.Clumsy.Pilot.MultiWheel
{
    using SteerWheel = CommonUsage.Chassis.SteerWheel;
    /// <summary>
    /// 多轮转向底盘Pilot定义，支持多车联动时在车队坐标系下进行可视化
    /// </summary>
    public abstract class MultiWheelPilotDefinition<T, R> : BasicPilotBase
        where T : MultiWheelPilotConfig
        where R : MultiWheelPilotDefinition<T, R>
    {
        [Obsolete]
        public static T conf;
        /// <summary>
        /// Read-only view of the static conf field. Static fields in a generic class exist once per
        /// closed type, so every instance with the same T and R shares this value. UpdateTagFunc
        /// and LoadParams both read it.
        /// </summary>
        public static T Conf => conf;

        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed instance of this
        /// closed type.
        /// </summary>
        public static R Self;

        public override BasicPilotConfig GetConfig() => Conf;

        /// <summary>
        /// The cast needs the concrete object to be an R; a subclass naming a different type as R
        /// throws InvalidCastException here.
        /// </summary>
        protected MultiWheelPilotDefinition() { Self = (R)this; }
        /// <summary>
        /// When true, the visualizer places drawings with FleetX/FleetY/FleetTh instead of the cart
        /// location from DetourInterface.
        /// </summary>
        [FieldMember(desc = "多车联动：启动")] public bool MultiVehicleEnabled;
        [FieldMember(desc = "多车联动：车队姿态x")] public float FleetX;
        [FieldMember(desc = "多车联动：车队姿态y")] public float FleetY;
        [FieldMember(desc = "多车联动：车队姿态th")] public float FleetTh;
        [FieldMember(desc = "多车联动：车队目标姿态x")] public float FleetIdealX;
        [FieldMember(desc = "多车联动：车队目标姿态y")] public float FleetIdealY;
        [FieldMember(desc = "多车联动：车队目标姿态th")] public float FleetIdealTh;
        [ClumsyCore.Pilot.AsUpperIO(desc = "多车联动：神光同步，-1未启动，0灭，1亮")]
        public int MultiVehicleLightSync = -1;

        /// <summary>
        /// Each corner wheel has a commanded speed and angle, written through the chassis setters,
        /// and a feedback speed and angle, read back through the getters passed to the initializer.
        /// </summary>
        [ClumsyCore.Pilot.AsUpperIO(desc = "左前轮速度", timeOutReset = true)] public float SpeedLeftFront;
        [ClumsyCore.Pilot.AsLowerIO(desc = "左前轮速度反馈", upload = true)] public float ActualSpeedLeftFront;
        [ClumsyCore.Pilot.AsUpperIO(desc = "左前轮转向角度", timeOutReset = true)] public float ThLeftFront;
        [ClumsyCore.Pilot.AsLowerIO(desc = "左前轮转向角度反馈")] public float ActualThLeftFront;

        [ClumsyCore.Pilot.AsUpperIO(desc = "左后轮速度", timeOutReset = true)] public float SpeedLeftRear;
        [ClumsyCore.Pilot.AsLowerIO(desc = "左后轮速度反馈", upload = true)] public float ActualSpeedLeftRear;
        [ClumsyCore.Pilot.AsUpperIO(desc = "左后轮转向角度", timeOutReset = true)] public float ThLeftRear;
        [ClumsyCore.Pilot.AsLowerIO(desc = "左后轮转向角度反馈")] public float ActualThLeftRear;
        [ClumsyCore.Pilot.AsUpperIO(desc = "右前轮速度", timeOutReset = true)] public float SpeedRightFront;
        [ClumsyCore.Pilot.AsLowerIO(desc = "右前轮速度反馈", upload = true)] public float ActualSpeedRightFront;
        [ClumsyCore.Pilot.AsUpperIO(desc = "右前轮转向角度", timeOutReset = true)] public float ThRightFront;
        [ClumsyCore.Pilot.AsLowerIO(desc = "右前轮转向角度反馈")] public float ActualThRightFront;

        [ClumsyCore.Pilot.AsUpperIO(desc = "右后轮速度", timeOutReset = true)] public float SpeedRightRear;
        [ClumsyCore.Pilot.AsLowerIO(desc = "右后轮速度反馈", upload = true)] public float ActualSpeedRightRear;
        [ClumsyCore.Pilot.AsUpperIO(desc = "右后轮转向角度", timeOutReset = true)] public float ThRightRear;
        [ClumsyCore.Pilot.AsLowerIO(desc = "右后轮转向角度反馈")] public float ActualThRightRear;
        /// <summary>
        /// These eight per-side speeds get only setters in DefineChassisLayout, no feedback
        /// getters. The initializer receives them in front-left, front-right, rear-left, rear-right
        /// order, which differs from the declaration order here.
        /// </summary>
        [ClumsyCore.Pilot.AsUpperIO(desc = "左前左轮速度")] public float SpeedLeftFrontLeft;
        [ClumsyCore.Pilot.AsUpperIO(desc = "左前右轮速度")] public float SpeedLeftFrontRight;
        [ClumsyCore.Pilot.AsUpperIO(desc = "左后左轮速度")] public float SpeedLeftRearLeft;
        [ClumsyCore.Pilot.AsUpperIO(desc = "左后右轮速度")] public float SpeedLeftRearRight;
        [ClumsyCore.Pilot.AsUpperIO(desc = "右前左轮速度")] public float SpeedRightFrontLeft;
        [ClumsyCore.Pilot.AsUpperIO(desc = "右前右轮速度")] public float SpeedRightFrontRight;
        [ClumsyCore.Pilot.AsUpperIO(desc = "右后左轮速度")] public float SpeedRightRearLeft;
        [ClumsyCore.Pilot.AsUpperIO(desc = "右后右轮速度")] public float SpeedRightRearRight;


        /// <summary>
        /// Sealed, so derived pilots cannot replace the chassis wiring or the visualization thread.
        /// </summary>
        public sealed override void DefineChassisLayout()
        {
            var b = new MultiWheelChassisInitializer();
            var chassis = new MultiWheelChassis();
            // Chassis is assigned before the thread starts, because the thread casts it back to
            // MultiWheelChassis.
            Chassis = chassis;
            // Every argument of the same kind has the same delegate shape, so only position tells
            // them apart. Swapping two lines would compile and silently cross-wire wheels.
            b.Initialize(chassis,
                speed => SpeedLeftFront = speed, () => ActualSpeedLeftFront,
                angle => ThLeftFront = angle, () => ActualThLeftFront,
                speed => SpeedLeftRear = speed, () => ActualSpeedLeftRear,
                angle => ThLeftRear = angle, () => ActualThLeftRear,
                speed => SpeedRightFront = speed, () => ActualSpeedRightFront,
                angle => ThRightFront = angle, () => ActualThRightFront,
                speed => SpeedRightRear = speed, () => ActualSpeedRightRear,
                angle => ThRightRear = angle, () => ActualThRightRear,
                speed => SpeedLeftFrontLeft = speed,
                speed => SpeedLeftFrontRight = speed,
                speed => SpeedRightFrontLeft = speed,
                speed => SpeedRightFrontRight = speed,
                speed => SpeedLeftRearLeft = speed,
                speed => SpeedLeftRearRight = speed,
                speed => SpeedRightRearLeft = speed,
                speed => SpeedRightRearRight = speed);


            // Background thread, so it does not keep the process alive; its loop has no exit.
            new Thread(() =>
            {

                Painter p = UI.GetPainter("MultiWheelChassis-MainVis");
                var c = (MultiWheelChassis)Chassis;
                // The callbacks receive chassis-local points and compose them with a pose before
                // drawing, so wheel arrows appear in world or fleet coordinates.
                c.MainVisualizer = new Visualizer
                {
                    LineAction = (color, src, dst, startArrow, endArrow, width) =>
                    {
                        Vector2 srcL, dstL;
                        // Single-vehicle mode fetches the cart location on every call, so each
                        // line follows the current pose.
                        if(!MultiVehicleEnabled)
                        {
                            var location = DetourInterface.getCartLocation();
                            var srcT = LessMath.Transform2D(Tuple.Create((double)location.x, (double) location.y, (double) location.th), Tuple.Create(src.X + 0d, (double)src.Y + 0d, 0d));
                            srcL = new Vector2((float)srcT.Item1, (float)srcT.Item2);
                            var dstT = LessMath.Transform2D(Tuple.Create((double)location.x, (double) location.y, (double) location.th), Tuple.Create(dst.X + 0d, (double)dst.Y + 0d, 0d));
                            dstL = new Vector2((float)dstT.Item1, (float)dstT.Item2);
                        }
                        else
                        {
                            // Fleet mode uses the fleet pose fields, which are read from another
                            // thread without locking.
                            var srcT = LessMath.Transform2D(Tuple.Create((float)FleetX, (float)FleetY, (float)FleetTh), Tuple.Create((float)src.X, (float)src.Y, 0f));
                            srcL = new Vector2(srcT.Item1, srcT.Item2);
                            var dstT = LessMath.Transform2D(Tuple.Create((float)FleetX, (float)FleetY,(float)FleetTh), Tuple.Create((float)dst.X, (float)dst.Y, 0f));
                            dstL = new Vector2(dstT.Item1, dstT.Item2);
                        }                    


                        p.DrawLine(color, srcL, dstL, startArrow, endArrow, width);
                    },
                    TextAction = (color, str, pos) =>
                    {
                        Vector2 posL;
                        if(!MultiVehicleEnabled)
                        {
                            var location = DetourInterface.getCartLocation();
                            var posT = LessMath.Transform2D(Tuple.Create((double)location.x, (double) location.y, (double) location.th), Tuple.Create(pos.X + 0d, (double)pos.Y + 0d, 0d));
                            posL = new Vector2((float)posT.Item1, (float)posT.Item2);
                        }
                        else
                        {
                            var posT = LessMath.Transform2D(Tuple.Create((float)FleetX, (float)FleetY, (float)FleetTh), Tuple.Create((float)pos.X, (float)pos.Y, 0f));
                            posL = new Vector2(posT.Item1, posT.Item2);
                        }            
                              p.DrawText(color, str, (ClumsyCore.Utilities.Vector)posL);
                    },
                    Clear = () => p.Clear()
                };
                // -1 means GetSteerWheels returned null, and 0 means an empty list. Either is
                // logged as critical, but the loop still runs.
                int wheelCount = c.GetSteerWheels()?.Count ?? -1;
                DLog.Log($"[WheelVis] 车轮可视化线程启动，轮数={wheelCount}", "WheelVis");
                if (wheelCount <= 0)
                    DLog.Critical($"[WheelVis] 启动时没有车轮(轮数={wheelCount})，可视化将不会出现绿色箭头/文本！");
                // everDrew lets the first successful Visualize be logged exactly once.
                bool everDrew = false;
                DateTime lastErrLog = DateTime.MinValue;
                int errCount = 0;
                while (true)
                {
                    try
                    {
                        c.Visualize();
                        if (!everDrew) { everDrew = true; DLog.Log($"[WheelVis] 车轮首次绘制成功，轮数={c.GetSteerWheels()?.Count ?? -1}", "WheelVis"); }
                    }
                    catch (Exception ex)
                    {
                        // errCount is never reset, so the log shows the total since start. With
                        // lastErrLog starting at MinValue, the first error logs at once and later
                        // ones at most every 5 s.
                        errCount++;
                        if ((DateTime.Now - lastErrLog).TotalSeconds >= 5) { lastErrLog = DateTime.Now; DLog.Critical($"[WheelVis] 车轮可视化异常(累计{errCount}次，已忽略并继续): {ex}"); }
                    }
                    // The sleep also runs after a failure, so a persistent exception does not spin
                    // the CPU.
                    Thread.Sleep(100);
                }
            })
            { IsBackground = true, Name = "MultiWheelChassis-MainVis" }.Start();
        }

        /// <summary>
        /// Both stamps start at construction, so the first DefineGhostLogic call integrates over
        /// the whole time since then.
        /// </summary>
        private DateTime _curTime = DateTime.Now;
        private DateTime _lastTime = DateTime.Now;
        /// <summary>
        /// For each unordered wheel pair it gets the three body rates from CenterVelocityFromPoints
        /// and averages them. It then multiplies the averages by the elapsed seconds and applies
        /// that step in the ghost's own frame.
        /// </summary>
        public sealed override (float, float, float) DefineGhostLogic(Painter painter, float x, float y, float th)
        {
            _curTime = DateTime.Now;
            var timeElapsed = (float)(_curTime - _lastTime).TotalSeconds;
            _lastTime = _curTime;
            var c = (MultiWheelChassis)Chassis;
            var wheels = c.GetSteerWheels();
            var xAbsAll = new List<float> { };
            var yAbsAll = new List<float> { };
            var thAbsAll = new List<float> { };
            for (int i = 0; i < wheels.Count; i++)
            {
                SteerWheel wheel1 = wheels[i];
                // Positions are divided by 1000 here and the translation is multiplied by 1000 at
                // the end, so the rates come out in the divided unit.
                Vector2 pos1 = wheel1.Position / 1000f;
                // ReadAngle is in degrees; Cos and Sin need radians.
                float theta1 = wheel1.ReadAngle() / 180f * (float)Math.PI;
                float speed1 = wheel1.ReadSpeed();
                // Speed split along the wheel's steering direction, in the same frame as Position.
                Vector2 velocityWorld1 = new Vector2(speed1 * (float)Math.Cos(theta1), speed1 * (float)Math.Sin(theta1));

                // Starting at i+1 visits each unordered pair once, giving 6 pairs for 4 wheels.
                // With fewer than two wheels the lists stay empty, and Average throws
                // InvalidOperationException.
                for (int j = i + 1; j < wheels.Count; j++)
                {
                    SteerWheel wheel2 = wheels[j];

                    Vector2 pos2 = wheel2.Position / 1000f;
                    float theta2 = wheel2.ReadAngle() / 180f * (float)Math.PI;
                    float speed2 = wheel2.ReadSpeed();

                    Vector2 velocityWorld2 = new Vector2(speed2 * (float)Math.Cos(theta2), speed2 * (float)Math.Sin(theta2));
                    var (xAbs, yAbs, thAbs) = CenterVelocityFromPoints(
                        pos1, velocityWorld1,
                        pos2, velocityWorld2);
                    xAbsAll.Add(xAbs); yAbsAll.Add(yAbs); thAbsAll.Add(thAbs);
                }
            }
            // Example: an average x rate of 0.5 over 0.1 s gives xRel = 0.5*0.1*1000 = 50. An
            // angular rate of 0.2 over 0.1 s gives 0.02 rad, or about 1.146 degrees.
            var (xRel, yRel, thRel) = ((xAbsAll.Average() * timeElapsed * 1000f), (yAbsAll.Average() * timeElapsed * 1000f), thAbsAll.Average() * timeElapsed / (float)Math.PI * 180f);
            // The relative step is composed with the current pose, so xRel and yRel are along the
            // ghost's own axes.
            var newLocation = LessMath.Transform2D(Tuple.Create(x, y, th), Tuple.Create(xRel, yRel, thRel));
            return (newLocation.Item1, newLocation.Item2, newLocation.Item3);
        }

        /// <summary>
        /// Sorts each wheel pair into one of three kinds: rotation about the chassis origin
        /// (allRots), rotation about a distant centre (offsetSpds), or translation
        /// (localVelocities). It uses no elapsed time. The three kinds are applied in that order to
        /// the input pose.
        /// </summary>
        public (float x, float y, float th) ODefineGhostLogic(Painter painter, float x, float y, float th)
        {
            var c = (MultiWheelChassis)Chassis;
            var wheels = c.GetSteerWheels();
            List<List<SteerWheel>> wheelPairs =
                LessMath.GetPermutations(wheels, 2).ToList();

            List<float> allRots = new List<float>();
            List<Vector2> localVelocities = new List<Vector2>();
            List<(Vector2 source, float addth)> offsetSpds = new List<(Vector2 source, float addth)>();
            foreach (var wheelPair in wheelPairs)
            {
                var (wheel1, wheel2) = (wheelPair[0], wheelPair[1]);
                float th1 = wheel1.ReadAngle();
                float th2 = wheel2.ReadAngle();
                // Speeds are scaled by 100 before any of them are used.
                float speed1 = wheel1.ReadSpeed() * 100f;
                float speed2 = wheel2.ReadSpeed() * 100f;
                // Steering angles more than 1 degree apart mean the pair turns about a common
                // centre. A gap over 89 degrees is skipped.
                if (Math.Abs(LessMath.ThDiff(th1, th2)) > 1)
                {
                    if (Math.Abs(LessMath.ThDiff(th1, th2)) > 89)
                    {continue;}
                    // 计算一个向侧面旋转90度，要往这个方向移动的向量
                    var v1 = LessMath.Transform2D(
                        Tuple.Create(
                            wheel1.Position.X,
                            wheel1.Position.Y,
                            th1 + 90
                        ),
                        Tuple.Create(1000f, 0f, 0f)
                    );
                    // v1 and v2 are points 1000 units along each wheel's heading plus 90 degrees,
                    // so each wheel-to-point line is that wheel's axle line. Where the two axle
                    // lines cross is the pair's turning centre.
                    var v2 = LessMath.Transform2D(
                        Tuple.Create(
                            wheel2.Position.X,
                            wheel2.Position.Y,
                            th2 + 90
                        ),
                        Tuple.Create(1000f, 0f, 0f)
                    );
                    // 由起点和方向，计算交点
                    (bool isIntersect, Vector2 intersection) =
                        LessMath.TwoLinesIntersection(wheel1.Position,
                            new Vector2(v1.Item1, v1.Item2),
                            wheel2.Position,
                            new Vector2(v2.Item1, v2.Item2));
                    // Pairs whose axle lines do not cross add nothing.
                    if (!isIntersect)
                    {
                        // 如果方向两轮向量不会在前方相交，那这种情况非常反常，而且理论上不会出现这种情况
                        continue;
                    }

                    // A centre within 1 unit of the chassis origin counts as spinning in place. A
                    // centre between 1 and 100 units away matches neither branch, and the pair
                    // adds nothing.
                    if (intersection.Length() < 1)
                    {
                        CalcAs(ref allRots
                            , ref wheel1, ref th1, ref speed1
                            , ref wheel2, ref th2, ref speed2);

                    }
                    else if (intersection.Length() > 100) //这个相交点，说明是车体中心绕着交点旋转的关系；但是，大于1的情况下，才有意义；小于1相当于两轮中点附近就是瞬时中心，这种情况上述处理能搞定
                    {
                        if (intersection.Y < 0) //一个新问题：虽然此时s1和s2表达的角度都是左正右负的，但如果瞬时中心在下方，则不论转向还是速度，左侧都是负数，右侧都是正数。
                        {
                            speed1 = -speed1;
                            speed2 = -speed2;
                        }

                        // 全局中，车体的角速度
                        var dis1 = Vector2.Distance(wheel1.Position, intersection);
                        // Each wheel's distance to the centre is its turning radius.
                        var dis2 = Vector2.Distance(wheel2.Position, intersection);
                        var trisisOriginDis = Vector2.Distance(Vector2.Zero, intersection);
                        // speed/radius is the angular rate, and multiplying by the centre's
                        // distance from the origin gives the origin's arc speed. Example: 200 at
                        // radius 2000 and 300 at radius 3000, with the centre 2500 away, both give
                        // 0.1, so tAvgSpd is 250.
                        var tAvgSpd = (speed1 / dis1 * trisisOriginDis + speed2 / dis2 * trisisOriginDis) / 2f;
                        offsetSpds.Add((intersection, tAvgSpd));
                    }
                }
                else //此时两轮角度一致, 说明是平动
                {
                    // Bearing from wheel1 to wheel2 in degrees, used below to test whether both
                    // wheels point across that line.
                    var createdangle = Math.Atan2((wheel2.Position.Y - wheel1.Position.Y),
                        (wheel2.Position.X - wheel1.Position.X)) / Math.PI * 180;
                    var toAngleFix = Math.Abs(LessMath.ThDiff(th1, th2));
                    // 在两轮同向相对，且角度相同时，可以认为是两轮平移，此时是完全定向的
                    if (toAngleFix < 90 && Math.Sign(speed1) == Math.Sign(speed2) ||
                        toAngleFix > 90 && Math.Sign(speed1) == -Math.Sign(speed2))
                    {
                        // Same-sign speeds mean a shared translation, so both velocity vectors are
                        // stored for averaging.
                        localVelocities.Add(new Vector2((float)Math.Cos(th1 / 180 * Math.PI) * speed1,
                            (float)Math.Sin(th1 / 180 * Math.PI) * speed1));
                        localVelocities.Add(new Vector2((float)Math.Cos(th2 / 180 * Math.PI) * speed2,
                            (float)Math.Sin(th2 / 180 * Math.PI) * speed2));
                    }
                    else if (Math.Abs(LessMath.ThDiff(createdangle, th1)) > 89.9 &&
                             Math.Abs(LessMath.ThDiff(createdangle, th2)) > 89.9)
                    {
                        // Parallel wheels both steered across the line joining them mean a spin
                        // about the origin. Any other parallel case adds nothing.
                        CalcAs(ref allRots, ref wheel1, ref th1, ref speed1, ref wheel2, ref th2, ref speed2);
                    }
                }
            }


            var _ghostX = x;
            var _ghostY = y;
            // Heading is normalized with RoundTh before rotations are added.
            var _ghostTh = (float)LessMath.RoundTh(th);

            var allCoupleSame =
                true; //判断是否所有瞬时中心都相近，如果是，取他们变换到绝对坐标系后，夹角的均值，来作为绝对的航向角，1mm也进行校正
            // Any two centres more than 500 apart clear the flag. With zero or one centre it stays
            // true.
            int i = 0, j;
            for (; i < offsetSpds.Count; i++)
            {
                for (j = 0; j < offsetSpds.Count; j++)
                {
                    if (i == j) continue;
                    if (Vector2.Distance(offsetSpds[i].source, offsetSpds[j].source) > 500) allCoupleSame = false;
                }
            }

            if (allCoupleSame)
            {
                var AllCoupleAbsPos = new List<Tuple<float, float, float>>();
                foreach ((Vector2 source, float addth) offsetSpd in offsetSpds)
                {
                    // World position of the turning centre.
                    var localAbsPos = LessMath.Transform2D(Tuple.Create(_ghostX, _ghostY, _ghostTh),
                        Tuple.Create(offsetSpd.source.X, offsetSpd.source.Y, 0f));
                    // Bearing from the centre to the ghost, in degrees.
                    var localAbsTh = (float)(Math.Atan2(_ghostY - localAbsPos.Item2, _ghostX - localAbsPos.Item1) / Math.PI * 180f);
                    var len = offsetSpd.source.Length();
                    // Arc speed over radius gives the swing angle. Example: addth 250 and len 2500
                    // give 0.1 rad, about 5.73 degrees. len exceeds 100 by the branch that added
                    // the entry.
                    var rot = offsetSpd.addth / len / (float)Math.PI * 180f;
                    // Moving len units from the centre along the rotated bearing swings the ghost
                    // about the centre by rot at a constant radius.
                    var newLocalAbsPos = LessMath.Transform2D(Tuple.Create(localAbsPos.Item1, localAbsPos.Item2,
                        localAbsTh + rot), Tuple.Create(len, 0f, 0f));

                    // Entries with a non-finite coordinate are dropped rather than pulling the
                    // average.
                    if ((newLocalAbsPos.Item1 is float.MaxValue or float.MinValue || float.IsNaN(newLocalAbsPos.Item1)
                         || newLocalAbsPos.Item2 is float.MaxValue or float.MinValue || float.IsNaN(newLocalAbsPos.Item2)))
                    {
                        Console.WriteLine("pos number problem");
                        continue;
                    }


                    AllCoupleAbsPos.Add(
                        Tuple.Create(newLocalAbsPos.Item1, newLocalAbsPos.Item2, _ghostTh + rot));
                }

                if (AllCoupleAbsPos.Count > 0)
                {
                    // With several close centres, the resulting positions are averaged.
                    _ghostX = AllCoupleAbsPos.Average(pp => pp.Item1);
                    _ghostY = AllCoupleAbsPos.Average(pp => pp.Item2);
                    // Headings are averaged as offsets from the first entry's heading, then
                    // normalized.
                    var _ghostTha = AllCoupleAbsPos[0].Item3;
                    _ghostTh = (float)LessMath.RoundTh(_ghostTha +
                                                       AllCoupleAbsPos.Average(pp =>
                                                           LessMath.ThDiff(_ghostTha, pp.Item3)));
                }
            }


            // Spins about the origin are applied after the centre rotations, so they act on the
            // already swung heading.
            if (allRots.Any())
            {
                // 注意的是，多个转动的优先级大于局域瞬时中心
                var rot = allRots.Average();
                _ghostTh = (float)MathTools.RoundTh(_ghostTh + rot);
            }

            // Translation comes last and is expressed in the frame of the final heading.
            if (localVelocities.Any())
            {
                var vx = localVelocities.Average(tt => tt.X);
                var vy = localVelocities.Average(tt => tt.Y);
                var newLocation = LessMath.Transform2D(Tuple.Create(_ghostX, _ghostY, _ghostTh),
                    Tuple.Create(vx, vy, (float)0));

                _ghostX = newLocation.Item1;
                _ghostY = newLocation.Item2;
            }


            return (_ghostX, _ghostY, _ghostTh);
        }

        /// <summary>
        /// Makes each wheel's speed positive when the chassis origin lies to the left of its
        /// heading and negative otherwise. It divides each speed by the wheel's distance from the
        /// origin to get an angular rate, then averages the two. Example: speeds 100 and 100 at
        /// radius 1000, both with the origin to the left, give 0.1 rad, about 5.73 degrees. The
        /// angle is appended to allRots.
        /// </summary>
        static void CalcAs(ref List<float> allRots, ref SteerWheel wheel1, ref float th1, ref float speed1,
            ref SteerWheel wheel2, ref float th2, ref float speed2)
        {
            if (!(LessMath.IsAtLeft(wheel1.Position, th1, Vector2.Zero)))
                speed1 = speed1 * -1;
            if (!(LessMath.IsAtLeft(wheel2.Position, th2, Vector2.Zero)))
                speed2 = speed2 * -1;

            var rot = ((speed1 / (wheel1.Position.Length()) +
                        speed2 / (wheel2.Position.Length())) / 2) / (float)Math.PI * 180f;

            allRots.Add(rot);
        }

        /// <summary>
        /// Returns (found, x, y, th, tag id). UseLessTag delegates to QrCorrection.GetQR per
        /// camera. Otherwise the raw QR pose is converted with that camera's mounting pose from
        /// Conf. A negative tag id yields (false, 0, 0, 0, -1).
        /// </summary>
        public override (bool, float, float, float, int) UpdateTagFunc(bool isUp,bool setCamCenter=false)
        {
            if (UseLessTag)
            {
                return isUp ? QrCorrection.GetQR(true, "topcam", "topLesstag", 1f, setCamCenter) : QrCorrection.GetQR(false, "downcam", "downLesstag", 1f, setCamCenter);
            }
            else
            {
                if (isUp)
                {
                    // 坐标系转换。
                    var location = QrCorrection.TransTag2Car(
                        Tuple.Create(TopQrX, TopQrY, TopQrTh),
                        Tuple.Create(Conf.UpCamPoseX, Conf.UpCamPoseY, Conf.UpCamPoseTh)
                        , true);
                    // The conversion above runs even when no tag is present; only the id decides
                    // the result.
                    if (TopQrTagLower >= 0)
                        return (true, location.Item1, location.Item2, location.Item3, TopQrTagLower);
                    return (false, 0f, 0f, 0f, -1);
                }
                else
                {
                    var location = QrCorrection.TransTag2Car(
                        Tuple.Create(DownQrX, DownQrY, DownQrTh),
                        Tuple.Create(Conf.DownCamPoseX, Conf.DownCamPoseY, Conf.DownCamPoseTh)
                        , false);
                    if (DownQrTagLower >= 0)
                        return (true, location.Item1, location.Item2, location.Item3, DownQrTagLower);
                    return (false, 0f, 0f, 0f, -1);
                }
            }
        }

        /// <summary>
        /// Convenience overload that creates a fresh plan and fills it from Conf.
        /// </summary>
        public static TDrivePlan LoadParams<TDrivePlan>(params string[] postfixes) where TDrivePlan : new()
        {
            var drivePlan = new TDrivePlan();
            return LoadParams<TDrivePlan>(drivePlan, postfixes);
        }

        /// <summary>
        /// For each public field of TDrivePlan, looks in T for a field named with each postfix in
        /// turn; the first match wins, and the bare name is the fallback. Example: for MaxSpeed
        /// with postfixes "_A" and "_B", it tries MaxSpeed_A, then MaxSpeed_B, then MaxSpeed.
        /// Fields with no match keep their value.
        /// </summary>
        public static TDrivePlan LoadParams<TDrivePlan>(TDrivePlan tobj, params string[] postfixes)
        {
            FieldInfo[] fieldInfoTmp = typeof(TDrivePlan).GetFields();
            TDrivePlan ret = tobj;
            foreach (FieldInfo fieldInfoX in fieldInfoTmp)
            {
                FieldInfo fieldInfoConfTmp = null;
                foreach (string postfix in postfixes)
                {
                    fieldInfoConfTmp = typeof(T).GetField(fieldInfoX.Name + postfix);
                    if (fieldInfoConfTmp != null)
                    {
                        break;
                    }
                }

                if (fieldInfoConfTmp == null) fieldInfoConfTmp = typeof(T).GetField(fieldInfoX.Name);

                if (fieldInfoConfTmp == null)
                {
                    continue;
                }


                // For instance fields Conf must be non-null, and the two field types must be
                // assignable, or reflection throws.
                fieldInfoX.SetValue(ret, fieldInfoConfTmp.GetValue(Conf));
            }


            return ret;
        }
    }
}
