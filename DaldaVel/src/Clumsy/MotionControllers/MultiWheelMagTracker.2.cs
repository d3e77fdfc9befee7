/*
 * Follows a queue of track segments by magnetic-strip sensing. It steers two geometric control
 * points from the front and rear mag bias through PID controllers, and ramps the forward speed
 * toward a limited demand. AddTrack appends segments under a lock on the instance until the run is
 * marked ended. Track is an iterator that the caller steps, one control cycle per yield. Each
 * cycle reads MagInfo, projects the car pose onto the current segment to get the remaining
 * distance, slows down near the end of all queued segments, and finishes segments in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using FundamentalLib;
using ClumsyCore;
using ClumsyCore.Utilities;
using ClumsyCore.Interfaces;
using DaldaVel.Clumsy.Tracks;
using CommonUsage.Chassis;
using DaldaVel.Commons;
using DaldaVel.Commons.Controllers;
using DaldaVel.Clumsy.Movements;
using ClumsyCore.DTools;
using CommonUsage.Mathematics;

namespace DaldaVel.Clumsy.MotionControllers
{
    public class MultiWheelMagTracker
    {
        /// <summary>
        /// Worked example: with factor 1 and a bias of 93, the PID output is multiplied by
        /// 1+(93-8)/85 = 2.
        /// </summary>
        public float BiasControlGainFac = 1;//强制磁跟踪系数 归0为原始控制模式
        /// <summary>
        /// Sigma of the gaussmf (centre 0) that scales speed down by the larger raw mag bias.
        /// </summary>
        public float BiasSlowSigma = 50;
        /// <summary>
        /// Sigma of the gaussmf that scales speed down by the larger steer-wheel angle.
        /// </summary>
        public float LineBiasAngleSlowSigma = 20;
        public float CurveBiasThSlowSigma = 50;
        /// <summary>
        /// Upper limit on the magnitude of each control point's Theta; the sign is kept.
        /// </summary>
        public float GcpThetaThreshold = 45;
        public bool DebugMode = false;

        /// <summary>
        /// Starting speed of every cycle, capped by Chassis.MaxSpeed before any reduction.
        /// </summary>
        public float BaseSpeed = 0;

        /// <summary>
        /// Distance from the end of all queued segments at which SlowDown starts.
        /// </summary>
        public float SlowDistance = 1000;
        /// <summary>
        /// Exponent of the slowdown curve; 0.5 gives a square-root profile.
        /// </summary>
        public float SlowingPow = 1f / 2;

        /// <summary>
        /// A segment finishes when less than this remains on it; the whole run stops when the total
        /// remaining distance drops below it.
        /// </summary>
        public float FinishDistance = 20;
        /// <summary>
        /// Target speed that SlowDown approaches as the remaining distance nears 0.
        /// </summary>
        public float FinishSpeed = 0;

        //磁跟踪pid参数列表
        public float LineFKp = 0.1f;
        /// <summary>
        /// LineFKp only seeds the PIDs in Track; each cycle ChangeParameters replaces Kp with a
        /// bias-dependent value and reuses LineFKi and LineFKd.
        /// </summary>
        public float LineFKi = 0.0f;
        public float LineFKd = 0.1f;

        public float CurveFKp = 0.4f;
        public float CurveFKi = 0.0f;
        public float CurveFKd = 0.1f;

        /// <summary>
        /// FMaxI, FDeadZone and LineFThresh go to both PIDs at construction and again every cycle.
        /// </summary>
        public float FMaxI = 10;
        public float FDeadZone = 1;
        public float LineFThresh = 35;
        public float CurveFThresh = 65;
        /// <summary>
        /// Recreated on each Track call; they read realFrontBias and realRearBias through lambdas,
        /// so those fields must be set before GetResponse.
        /// </summary>
        public PIDController FrontPid;
        public PIDController RearPid;

        /// <summary>
        /// Must be a MultiWheelChassis with at least two steer wheels and two geometric control
        /// points, because Track casts it and indexes [0] and [1].
        /// </summary>
        public AbstractChassis Chassis = null;
        /// <summary>
        /// Receives the dTheta from QueryTangentPoint, the heading error and the sample time.
        /// </summary>
        public Action<float, float, DateTime> GetBiasAction = null;
        /// <summary>
        /// Receives the total remaining distance over the current and all later segments.
        /// </summary>
        public Action<float> GetRdAction = null;
        /// <summary>
        /// Receives the segment length, the distance along it and the sample time.
        /// </summary>
        public Action<float, float, DateTime> GetPdAction = null;

        /// <summary>
        /// Called every cycle with the segment's magSelect; a null or invalid result counts as a
        /// miss.
        /// </summary>
        public Func<int, MagInfo> FillMagInfoFunc = null;
        public Func<float> FillFrontMagAngle = null;
        public Func<float> FillRearMagAngle = null;
        public Func<TagInCarInfo> FillTagFunc = null;
        /// <summary>
        /// Raised true after more than 6 consecutive misses, and false on every valid reading.
        /// </summary>
        public Action<bool> IsLoseMag = null;
        public Action<bool> IsInQrTrack = null;
        public Action<bool> IsInMagTrack = null;
        /// <summary>
        /// Receives the segment destination and heading (TangentDst minus CarDirectionBias) when a
        /// non-final segment finishes.
        /// </summary>
        public Action<float, float, float> UpdateLoacation = null;
        private MagInfo _magInfo = null;
        /// <summary>
        /// Bias values the PIDs see, after the front and rear readings are swapped and negated for
        /// reversed travel.
        /// </summary>
        private float realFrontBias = 0;
        private float realRearBias = 0;
        //stuck-prevention & controlled-slowdown
        private float _tempSendSpeed = 0;//发给vcu前，经stuck-prevention&controlled-slowdown处理过的前进速度

        private TagInCarInfo _tagInCarInfo = null;

        /// <summary>
        /// Count of queued segments; it stays equal to the lengths of _paths, _trackIds and
        /// _magSelects.
        /// </summary>
        private int _nSeg = 0;
        private List<AbstractTrack> _paths = new List<AbstractTrack>();
        private List<string> _trackIds = new List<string>();
        private List<int> _magSelects = new List<int>();
        private List<int> _magStartIds = new List<int>();
        private List<int> _magSlowIds = new List<int>();
        private List<int> _magEndIds = new List<int>();
        private List<float> _magSlowDist = new List<float>();
        private float _totalLength = 0;
        /// <summary>
        /// Set once less than 30 remains in total, so that AddTrack rejects any later segment.
        /// </summary>
        private bool _ended = false;

        /// <summary>
        /// Polled first in every cycle; returning true stops the drive for that step.
        /// </summary>
        public Func<bool> PauseSend = () => false;//无参数，返回bool。

        protected Painter painter = null;

        /// <summary>
        /// Returns false once the run has ended. Track's segment loop re-reads _nSeg, so segments
        /// appended while tracking are still followed.
        /// </summary>
        public bool AddTrack(AbstractTrack track, string trackId = null, int magSelect = 0)
        {
            lock (this)
            {
                if (_ended)
                {
                    return false;
                }
                _paths.Add(track);
                _trackIds.Add(trackId);
                _magSelects.Add(magSelect);
                _nSeg++;
                return true;
            }
        }

        /// <summary>
        /// Nothing runs until the result is enumerated. Each MoveNext performs one control step and
        /// yields true; enumeration ends only through the final stop.
        /// </summary>
        public IEnumerable<bool> Track(bool dynamicPath = false, CoordinateSystem coordinateSystem = CoordinateSystem.right_handed)
        {
            if (coordinateSystem == CoordinateSystem.not_defined) throw new Exception("this shit doesn't make sense!");
            // With dynamicPath set, yields idle steps until AddTrack has queued a first segment.
            if (dynamicPath)
            {   //wait until _nSeg != 0
                while (true)
                {
                    if (_nSeg != 0) break;
                    else yield return true;
                }
            }

            painter = UI.GetPainter("GeometricController-painter", coordinateSystem == CoordinateSystem.right_handed);
            Painter painter_mag = UI.GetPainter("mag", false);

            // Used for the speed ramp's time step; it is not updated while paused, so the first
            // step after a pause spans the whole pause.
            DateTime _lastTime = DateTime.Now;
            float _deltaTime = 0;

            FrontPid = new PIDController(() => realFrontBias, LineFKp, LineFKi, LineFKd, FMaxI, FDeadZone, LineFThresh) { SpeedAccPerSec = 1000, SigI = 500, IntegrateClearThreshold = 500, SegmentMaxI = "0,0,2,5,10,8,20,12,40,30,60,65,200" };
            RearPid = new PIDController(() => realRearBias, LineFKp, LineFKi, LineFKd, FMaxI, FDeadZone, LineFThresh) { SpeedAccPerSec = 1000, SigI = 500, IntegrateClearThreshold = 500, SegmentMaxI = "0,0,2,5,10,8,20,12,40,30,60,65,200" };

            for (int seg = 0; seg < _nSeg; seg++)
            {
                // While set, the demand speed is forced to 0.05; it resets at the start of each
                // segment.
                bool firstGo = false;//if true,then first loop
                IsInQrTrack?.Invoke(false);
                IsInMagTrack?.Invoke(true);
                DLog.Log($"AbstractGeometricController enters track {_trackIds[seg]}");
                AbstractTrack _path = _paths[seg];
                _path.Start?.Invoke();
                float remainDistance = 0;

                int magIdx = _magSelects[seg];
                // Counts consecutive invalid readings; it resets on a valid one and per segment.
                int magnetometerCounter = 0;

                float speed_change_factor = 1;

                while (true)
                {
                    // Pause issues a stop and skips this step's wheel commands.
                    if (PauseSend())
                    {
                        Chassis.DriveStop();
                        yield return true;
                        continue;
                    }

                    DateTime currentTime = DateTime.Now;
                    _deltaTime = (float)(currentTime - _lastTime).TotalSeconds;
                    _lastTime = currentTime;

                    painter.Clear();
                    painter_mag.Clear();

                    _magInfo = null;
                    _magInfo = FillMagInfoFunc(magIdx);
                    Hedingben.ToastText($"track_id:{_trackIds[seg]} thread_id:{Environment.CurrentManagedThreadId}", "mag-id-debug");

                    PrintAndLog($"{_magInfo?.Valid},{_magInfo?.FrontMagBias},{_magInfo?.RearMagBias}");

                    // A miss sleeps 50 ms and yields without computing new wheel commands; for
                    // example, the 7th miss in a row raises IsLoseMag.
                    if (_magInfo == null || !_magInfo.Valid)
                    {
                        magnetometerCounter++;
                        PrintAndLog($"磁导航数据无效,c:{magnetometerCounter},magNull?{_magInfo == null},magValid:{_magInfo?.Valid}");
                        if (magnetometerCounter > 6)
                        {
                            IsLoseMag?.Invoke(true);
                        }
                        Thread.Sleep(50);
                        yield return true;
                        continue;
                    }
                    else
                    {
                        magnetometerCounter = 0;
                        IsLoseMag?.Invoke(false);
                    }

                    var carPose0 = new Vector2((float)_magInfo.CarX, (float)_magInfo.CarY);
                    // The sensor heading is shifted by the segment's CarDirectionBias and
                    // normalised with RoundTh.
                    var carTh = CommonMath.RoundTh((float)_magInfo.CarTh + _path.CarDirectionBias);

                    float speed;
                    speed = BaseSpeed;
                    speed = Math.Min(speed, Chassis.MaxSpeed);

                    // Interpolates between speed and the target by
                    // (distance/SlowDistance)^SlowingPow. Example: with SlowDistance 1000,
                    // SlowingPow 0.5, distance 250, speed 1 and target 0, the result is 0.5. A
                    // result larger in magnitude than speed is replaced by speed.
                    void SlowDown(float distance, float slowDownTargetSpeed)
                    {
                        float slowedSpeed = (float)Math.Pow(Math.Max(0, distance) / SlowDistance, SlowingPow) * (speed - slowDownTargetSpeed) + slowDownTargetSpeed;
                        if (Math.Abs(slowedSpeed) > Math.Abs(speed))
                        {
                            DLog.Log($"slowDownBug: remainDistance:{distance} SlowDistance:{SlowDistance} speed:{speed} slowedSpeed:{slowedSpeed}");
                            slowedSpeed = speed;
                        }
                        speed = slowedSpeed;
                    }

                    // backwardDistance is used below as the distance already covered along this
                    // segment.
                    var (tangentPoint, carDirToTangentDirBias, dTheta, backwardDistance) = _path.QueryTangentPoint(carPose0);

                    var _cur_th_err = CommonMath.ThDiff(carDirToTangentDirBias, carTh);

                    var errorTime = DateTime.Now;
                    GetBiasAction?.Invoke(dTheta, _cur_th_err, errorTime);
                    GetPdAction?.Invoke(_path.Length(), backwardDistance, errorTime);
                    DLog.Log($"geo debug error: pathId:{_trackIds[seg]} bias:{dTheta:f2} dTh:{_cur_th_err:f2} pathLength:{_path.Length():f2} pd:{backwardDistance:f2} ");

                    // Can go negative past the end; it is clamped to 0 only where it enters the
                    // total.
                    remainDistance = _path.Length() - backwardDistance;
                    bool trackFinished = remainDistance < FinishDistance;
                    float totalRemainDistance = 0;

                    // Holds the lock while reading _paths and _nSeg against concurrent AddTrack;
                    // both branches release it before any Chassis call or yield.
                    Monitor.Enter(this);
                    // Example: 120 left on this segment, with 500 and 300 queued after it, gives
                    // 920.
                    for (int i = seg; i < _nSeg; i++)
                    {
                        if (i == seg) totalRemainDistance += Math.Max(0, remainDistance);
                        else totalRemainDistance += _paths[i].Length();
                    }
                    if (totalRemainDistance < 30) _ended = true;
                    // For the last segment the total equals its own remainder, so the final
                    // segment ends here rather than through trackFinished; every remaining
                    // segment's Finish runs in order.
                    if (totalRemainDistance < FinishDistance)
                    {
                        Monitor.Exit(this);
                        Chassis.DriveStop();
                        if (seg != _nSeg - 1) DLog.Log("suspicious paths. too short?");
                        for (int i = seg; i <= _nSeg - 1; i++)
                        {
                            PrintAndLog($"MultiWheelMagTracker leaves track {_trackIds[i]}, call Finish()");
                            _paths[i].Finish?.Invoke();
                            PrintAndLog($"MultiWheelMagTracker called Finish() after leaving track {_trackIds[i]}");
                        }
                        yield break;
                    }
                    // Snapshot taken under the lock; only element 0, the current segment, is used.
                    var remainingPaths = _paths.Where((p, i) => i >= seg).ToList();
                    Monitor.Exit(this);

                    if (totalRemainDistance < SlowDistance)
                    {
                        SlowDown(totalRemainDistance, FinishSpeed);
                    }
                    GetRdAction?.Invoke(totalRemainDistance);

                    // Reached only while later segments still hold distance; break moves to the
                    // next segment within the same step, without yielding.
                    if (trackFinished)
                    {
                        PrintAndLog($"MultiWheelMagTracker leaves track {_trackIds[seg]}, call Finish()");
                        _path.Finish?.Invoke();
                        UpdateLoacation?.Invoke(_path.Dst.X, _path.Dst.Y, _path.TangentDst - _path.CarDirectionBias);
                        PrintAndLog($"MultiWheelMagTracker called Finish() after leaving track {_trackIds[seg]}");
                        break;
                    }

                    if (backwardDistance < 0) backwardDistance = 0;
                    if (backwardDistance > _path.Length()) backwardDistance = _path.Length();

                    var currentPath = remainingPaths[0];
                    Chassis.DirectionAngle = currentPath.CarDirectionBias;

                    // Gives -1 when the segment's CarDirectionBias lies more than 90 degrees from
                    // 0, meaning the car drives reversed.
                    int carFacingDirection = Math.Abs(CommonMath.ThDiff(_path.CarDirectionBias, 0)) > 90 ? -1 : 1;

                    //内外驱动轮到控制点的距离，正负指示方向
                    float DtoCurve = 187.4f;
                    float LtoCurve = -90f;
                    float distanceToCurve = (float)Math.Sqrt(DtoCurve * DtoCurve + LtoCurve * LtoCurve);
                    var a2 = Math.Atan2(LtoCurve, DtoCurve);//梯形控制点与直路横坐标夹角

                    realFrontBias = _magInfo.FrontMagBias;//这一句是正向条件
                    realRearBias = _magInfo.RearMagBias;

                    // Plots the raw biases at x = ±1500, with y negated.
                    painter_mag.DrawDot(System.Drawing.Color.AliceBlue, new Vector2(1500, -realFrontBias), 4);//visualize the current mag bias
                    painter_mag.DrawDot(System.Drawing.Color.AliceBlue, new Vector2(-1500, -realRearBias), 4);
                    // When reversed, the front PID gets the negated rear reading and the rear PID
                    // gets the negated front reading.
                    if (carFacingDirection == -1)
                    {
                        var tempcurrentmagIntensity = realFrontBias;
                        realFrontBias = -realRearBias;
                        realRearBias = -tempcurrentmagIntensity;
                    }

                    /* ------------------ 底盘速度命令的部分 开始 -------------------------------------------*/
                    float demandSpeed = Math.Min(_path.Speed > 0 ? _path.Speed : 9999999, speed);

                    // Kp rises with the raw bias: 0.1 at 0, 0.8 at 40 and 1.5 at 80.
                    float pfkp = (float)(0.1f + Math.Abs(_magInfo.FrontMagBias) / 80f * 1.4);
                    float pbkp = (float)(0.1f + Math.Abs(_magInfo.RearMagBias) / 80f * 1.4);
                    // The factor is 1 at bias 0 and 0.3 at 80; the smaller of the two is used.
                    var pfv = 1.0 - 0.7 * (Math.Abs(_magInfo.FrontMagBias) / 80.0);
                    var pbv = 1.0 - 0.7 * (Math.Abs(_magInfo.RearMagBias) / 80.0);
                    var speedFac = Math.Min(pfv, pbv);
                    // Applied only when either bias exceeds 20 and demand is at least 0.4.
                    // Example: a bias of 40 multiplies demand by 0.65.
                    if ((Math.Abs(realFrontBias) > 20 || Math.Abs(realRearBias) > 20) && demandSpeed >= 0.4) demandSpeed *= (float)speedFac;
                    // A large bias with the first steer wheel nearly stopped counts as entering a
                    // turn.
                    var isTurn = ((Math.Abs(realFrontBias) > 80 || Math.Abs(realRearBias) > 80) && Math.Abs(((MultiWheelChassis)Chassis).GetSteerWheels()[0].ReadSpeed()) < 0.01);//提前减速进弯阈值

                    // isTurn sets firstGo and both biases under 20 clear it, with the firing
                    // handled by LadderLogic.TriggerOnce.
                    LadderLogic.TriggerOnce(isTurn, 1, () => { firstGo = true; });
                    LadderLogic.TriggerOnce((Math.Abs(realFrontBias) < 20 && Math.Abs(realRearBias) < 20), 500, () => { firstGo = false; });

                    // Above 0.5 the bias-scaled Kp is dropped back to 0.1 for both PIDs.
                    if (demandSpeed > 0.5) pfkp = pbkp = 0.1f;
                    if (firstGo) demandSpeed = 0.05f;
                    // Runs after the firstGo override, so even the 0.05 crawl is reduced further
                    // by large bias.
                    demandSpeed *= CommonMath.gaussmf((float)Math.Max(Math.Abs(_magInfo.FrontMagBias), Math.Abs(_magInfo.RearMagBias)), BiasSlowSigma, 0);
                    //曲率调整
                    var wa = ((MultiWheelChassis)Chassis).GetSteerWheels()[0].ReadAngle();
                    var wb = ((MultiWheelChassis)Chassis).GetSteerWheels()[1].ReadAngle();
                    var trackangle = Math.Atan2(_path.Dst.Y - _path.Src.Y, _path.Dst.X - _path.Src.X) * 180 / Math.PI;
                    var errangle = Math.Abs(QrCorrection.Round90((float)trackangle) - trackangle);

                    var acfLine = ClumsyTools.SegmentationControl(Math.Abs(realFrontBias), "0,0.15,10,0.2,20,0.3,30,0.42,40,0.5,60,0.65,200");
                    var acfCure = ClumsyTools.SegmentationControl(Math.Abs(realRearBias), "0,0.15,10,0.2,20,0.3,30,0.42,40,0.5,60,0.65,200");
                    var information = DetourInterface.getCartLocation();
                    DLog.Log($"magPid choose LineFKp,pathAngle:{errangle},curPos:({information.x},{information.y})");
                    // Larger steer-wheel angles reduce demand through a second gaussmf.
                    demandSpeed *= CommonMath.gaussmf((float)Math.Max(Math.Abs(wa), Math.Abs(wb)), LineBiasAngleSlowSigma, 0);
                    // The other gains are reapplied unchanged each cycle; only Kp varies.
                    FrontPid.ChangeParameters(pfkp, LineFKi, LineFKd, FMaxI, FDeadZone, LineFThresh, (float)0);
                    RearPid.ChangeParameters(pbkp, LineFKi, LineFKd, FMaxI, FDeadZone, LineFThresh, (float)0);

                    System.Console.WriteLine($"speedFac:{speedFac},fac:{speed_change_factor},fkp:{pfkp},fbias:{realFrontBias},bkp:{pbkp},bbias:{realRearBias}");
                    DLog.Log($"speedFac:{speedFac},fac:{speed_change_factor},fkp:{pfkp},fbias:{realFrontBias},bkp:{pbkp},bbias:{realRearBias}");

                    /* ------------------ 底盘减速需求的部分 开始 -------------------------------------------*/
                    var diff = demandSpeed - _tempSendSpeed;
                    var sign = Math.Sign(diff);
                    var systemCriticalSpeed = Math.Abs(demandSpeed) > Math.Abs(_tempSendSpeed) ? 0.1f : 0.5f;//当车速大于之间车速时,车倾向于加速，抗压性不足，因此减为0.1

                    _tempSendSpeed += (float)(sign * Math.Min(Math.Abs(demandSpeed - _tempSendSpeed), systemCriticalSpeed * _deltaTime)); //constant acceleration
                    // Setpoint 0 on the bias; the last argument tells the PID whether that steer
                    // wheel is turning faster than 0.005.
                    var cp0_theta = FrontPid.GetResponse(0, false, true, Math.Abs(((MultiWheelChassis)Chassis).GetSteerWheels()[0].ReadSpeed()) > 0.005);
                    var cp1_theta = RearPid.GetResponse(0, false, true, Math.Abs(((MultiWheelChassis)Chassis).GetSteerWheels()[1].ReadSpeed()) > 0.005);

                    // Gain grows linearly once the bias passes 8.
                    cp0_theta *= (1 + Math.Max(0, Math.Abs(realFrontBias) - 8) / 85 * BiasControlGainFac);
                    cp1_theta *= (1 + Math.Max(0, Math.Abs(realRearBias) - 8) / 85 * BiasControlGainFac);
                    // Example: 60 with a threshold of 45 becomes 45, and -60 becomes -45.
                    Chassis.GetGeometricControlPoints()[0].Theta = Math.Sign(cp0_theta) * Math.Min(Math.Abs(cp0_theta), GcpThetaThreshold);
                    Chassis.GetGeometricControlPoints()[1].Theta = Math.Sign(cp1_theta) * Math.Min(Math.Abs(cp1_theta), GcpThetaThreshold);
                    // Both control-point thetas must be set before this call turns them and the
                    // ramped speed into wheel commands.
                    Chassis.ComputeWheelsGeometrically(_tempSendSpeed);

                    if (DebugMode)
                    {
                        Hedingben.ToastText($"firstGo:{firstGo},so:{demandSpeed},s:{_tempSendSpeed:0.00},dir:{carFacingDirection},rd:{totalRemainDistance:0.0},biasF:{_magInfo.FrontMagBias:0.0}|{realFrontBias:0.0},biasR:{_magInfo.RearMagBias:0.0}|{realRearBias:0.0}", "mag");
                        PrintAndLog($"firstGo:{firstGo},so:{demandSpeed},s:{_tempSendSpeed:0.00},dir:{carFacingDirection},rd:{totalRemainDistance:0.0},biasF:{realFrontBias:0.0},biasR:{realRearBias:0.0},f:{cp0_theta:f1} r:{cp1_theta:f1},sfa:({Chassis.GetGeometricControlPoints()[0].Theta:0.0},{((MultiWheelChassis)Chassis).GetSteerWheels()[0].ReadAngle():0.0}),sba:({Chassis.GetGeometricControlPoints()[1].Theta:0.0},{((MultiWheelChassis)Chassis).GetSteerWheels()[1].ReadAngle():0.0})");//偏心角控制测试时调试
                        Hedingben.ToastText($"f:{cp0_theta:f1} r:{cp1_theta:f1}", "mag-gcp");
                        Hedingben.ToastText(FrontPid.ShowPid(), "mag-front-pid");//前轮PID参数
                        Hedingben.ToastText(RearPid.ShowPid(), "mag-rear-pid");//后轮PID参数
                    }
                    //Visualization
                    _path.Draw(painter);

                    // One yield per control cycle.
                    yield return true;
                }
            }
        }
        /// <summary>
        /// Writes the message to both DLog and the console.
        /// </summary>
        public void PrintAndLog(string s)
        {
            DLog.Log(s);
            Console.WriteLine(s);
        }
    }

}
