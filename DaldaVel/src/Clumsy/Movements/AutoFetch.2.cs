/*
 * Runs an automatic fetch as a coroutine that yields true once per control tick: it first runs the
 * init and before-detect actions to completion, then optionally starts a reverse line-following
 * tracker along rawPath, or along rawPath cut short at the must-detect point. It then optionally
 * waits until the body faces opposite the path direction, and repeatedly guesses the tray position
 * and calls detectFunc until it gets a result. After that it stops the vehicle, averages five
 * detections, and retries with the old speed restored if averaging fails. With a tray line found,
 * it runs afterDetectAction, restarts the tracker along that line at reduced speed, and waits for
 * the motion to end or for stopCondition. InitTracker replaces the shared _motionDt/_mDriver pair
 * each time, so later steps always act on the newest tracker.
 */
using ClumsyCore;
using ClumsyCore.DrivePlans;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyDance.ClumsyWalk.Detectors;
using CommonUsage.Chassis.Internal;
using CommonUsage.Constants;
using CommonUsage.Devices;
using CommonUsage.Mathematics;
using CommonUsage.Navigator;
using FundamentalLib;
using DaldaVel.Clumsy.Helpers;
using Newtonsoft.Json;
using ClumsyCore.DTools;
using OpenCvSharp;
using DaldaVel.Clumsy;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using ClumsyCore.Utilities;

namespace DaldaVel.Clumsy.Movements
{
    public class AutoFetch : MovementDefinition
    {
        /// <summary>
        /// Multiplies baseSpeed for the final approach along the detected tray line, e.g. 500 × 0.7
        /// = 350.
        /// </summary>
        public double afterDetectSpeedFactor = 0.7;
        /// <summary>
        /// Passed to MvmtHelper.GuessTrayPos together with rawPath to build each guess line handed
        /// to detectFunc.
        /// </summary>
        public double trayFrontDistance = 3000;
        public double baseSpeed;
        /// <summary>
        /// 来自Mapping
        /// </summary>
        public Func<LineSegment, double, SteeringLineFollowingReverse> generateRevTracking = null;
        /// <summary>
        /// 检测库位特征函数
        /// </summary>
        public Func<LineSegment, PathResult> detectFunc = null;
        /// <summary>
        /// 速度反馈
        /// </summary>
        public Func<double> speedReader = null;
        /// <summary>
        /// 初始化动作
        /// </summary>
        public Func<IEnumerable<bool>> initAction = null;
        /// <summary>
        /// 识别库位之前做的动作
        /// </summary>
        public Func<IEnumerable<bool>> beforeDetectAction = null;
        /// <summary>
        /// 检测到库位后做的动作
        /// </summary>
        public Func<LineSegment, IEnumerable<bool>> afterDetectAction = null;
        /// <summary>
        /// 到了起始位置会停下做的动作
        /// </summary>
        public Func<IEnumerable<bool>> afterArriveAction = null;

        /// <summary>
        /// Reference path; Get throws if it is shorter than 1. Its Dst end anchors the must-detect
        /// point and its angle sets the alignment target.
        /// </summary>
        public LineSegment rawPath;

        /// <summary>
        /// 检查是否完成
        /// </summary>
        public Func<LineSegment, bool> stopCondition = null;
        /// <summary>
        /// 计算车头距离库位的距离
        /// </summary>
        public Func<double> stopDistanceReader = null;

        /// <summary>
        /// 识别前车身与路径反方向的对齐角度阈值，小于0时不对齐
        /// </summary>
        public double beforeFetchAlignAngle = -1;

        /// <summary>
        /// 一边接近一边识别
        /// </summary>
        public bool detectWhileGoing = true;
        
        /// <summary>
        /// 必须识别到库位的范围 单位:mm
        /// </summary>
        public double mustDetectRange = -1;

        /// <summary>
        /// 识别不到时调用的动作
        /// </summary>
        public Action onMissingTarget = null;

        /// <summary>
        /// Current tracker pair, replaced as a unit by InitTracker; _motionDt runs
        /// _mDriver.ReverseFollow().
        /// </summary>
        private Painter _painter;
        private DriveTask _motionDt;
        private SteeringLineFollowingReverse _mDriver;

        private const string DiagnosisTag = "AutoFetchMvmt";

        /// <summary>
        /// Preconditions: rawPath must have length of at least 1, and speedReader and
        /// generateRevTracking must be set, or it throws before any motion starts.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            if (rawPath.Length() < 1) throw new Exception("Path is empty??");
            if (speedReader == null) throw new Exception("SpeedReader NOT Defined");
            if (generateRevTracking == null) throw new Exception("GenerateRevTracking NOT defined");

            _painter = UI.GetPainter("DetectAndTrackMvmt_painter", true);

            //步骤1：做自动取货之前的准备动作。如：放下电子叉/屏蔽abc、最大速度启停测试等。
            new DriveTask(initAction?.Invoke() ?? new List<bool>()).Wait();

            //步骤2：取货之前动作。如：屏蔽abc、将叉车推到车前、电子叉的点工动
            Hedingben.ToastText("BeforeFetch", DiagnosisTag);
            // Each action is enumerated inside a DriveTask and waited on, so Get does not yield
            // until the action has finished; a null action runs an empty list.
            var bda = new DriveTask(beforeDetectAction?.Invoke() ?? new List<bool>());
            bda.Wait();

            // The range is only checked when positive; it cannot reach past the start of the path.
            if (mustDetectRange > 0 && mustDetectRange > this.rawPath.Length())
                throw new Exception($"mustDetectRange{mustDetectRange} greater than path len");

            // Offsets the path's Dst pose by -mustDetectRange along its own heading, giving the
            // point mustDetectRange back towards Src; e.g. Dst (10000,0), heading 0, range 2000
            // gives (8000,0). This is computed even for negative ranges but is only used when the
            // range is not negative.
            var mdfp = LessMath.Transform2D(
                Tuple.Create(this.rawPath.Dst.X, this.rawPath.Dst.Y, (float)this.rawPath.Angle()),
                Tuple.Create((float)-mustDetectRange, 0f, 0f));

            var mustDetect = new Vector2(mdfp.Item1, mdfp.Item2);



            //启动识别
            if (detectWhileGoing)
            {
                Hedingben.ToastText("Init tracker", DiagnosisTag);
                // A negative range tracks the whole path; otherwise the tracker stops at the
                // must-detect point, so reaching it without a detection ends the tracker.
                if (mustDetectRange < 0)
                    InitTracker(baseSpeed, rawPath);
                else InitTracker(baseSpeed, new LineSegment(rawPath.Src, mustDetect));
            }

            //步骤限制，必须在这个状态时才能听到识别
            void pi(string stage)
            {
                if (!detectWhileGoing) return;
                if (_motionDt.stopToken)
                {
                    Hedingben.ToastText($"reach mustDetectRange before " + stage + ", " +
                        $"mustD:{mustDetectRange:0.0}, " +
                        $"alignTh:{beforeFetchAlignAngle}", null);
                    throw new Exception($"reach mustDetectRange before " + stage + ", " +
                        $"mustD:{mustDetectRange:0.0}, " +
                        $"alignTh:{beforeFetchAlignAngle}");
                }
            }

            // Only a positive threshold enables alignment; 0 or negative skips it. Each tick
            // compares the rounded heading with the path angle plus 180, e.g. path 90 gives target
            // 270, and a heading of 265 passes a threshold of 5.
            if (beforeFetchAlignAngle > 0)
                for (; ; )
                {
                    pi("beforeFetchAlignAngle");
                    var carPos = DetourInterface.getCartLocation();
                    if (Math.Abs(LessMath.ThDiff(
                            MathTools.RoundTh(carPos.th),
                            MathTools.RoundTh(rawPath.Angle() + 180)))
                        <= beforeFetchAlignAngle)
                        break;
                    yield return true;
                }

            Hedingben.ToastText("beforeFetchAlignAngle arrived", DiagnosisTag);

            //步骤3：识别库位
            LineSegment trayPath = null;
            // Outer loop retries the whole guess–stop–average sequence until averaging succeeds.
            for (; ; )
            {
                pi("pre-checking");

                var guessPainter = UI.GetPainter("guessPainter", true);
                guessPainter.Clear();

                LineSegment guess;

                // Inner loop keeps re-guessing each tick; the yield comes before the null check,
                // so every attempt costs one tick even when it succeeds.
                for (; ; )
                {
                    pi("checking");
                    Hedingben.ToastText("Guessing", DiagnosisTag);
                    guess = MvmtHelper.GuessTrayPos(rawPath, trayFrontDistance);

                    guessPainter.Clear();
                    guessPainter.DrawLine(Color.DarkOrange, guess, false, true, 3);

                    var pathResult = detectFunc(guess);
                    yield return true;
                    if (pathResult != null) break;
                }
                guessPainter.Clear();

                //slow down to 0
                double beforeBaseSpeed = 0;
                // The vehicle is brought to a stop by setting the tracker's base speed to 0 and
                // waiting until |speed| ≤ 1, so the averaged samples are taken while standing. The
                // old speed is kept for a retry.
                if (detectWhileGoing)
                {
                    Hedingben.ToastText("Slowing down", DiagnosisTag);
                    beforeBaseSpeed = _mDriver.basespeed;
                    _mDriver.basespeed = 0;
                    while (Math.Abs(speedReader()) > 1)
                        yield return true;
                }

                Hedingben.ToastText("Averaging", DiagnosisTag);
                //取平均值
                var (succ, downTray) = MvmtHelper.GetAveragePos(() => detectFunc(guess), 5);

                trayPath = downTray;
                if (succ)
                {
                    break;
                }
                else
                {
                    //没取到值，恢复速度然后重试
                    if (detectWhileGoing)
                        _mDriver.basespeed = beforeBaseSpeed;
                }
            }

            _painter?.Clear();
            _painter?.DrawLine(Color.DeepPink, trayPath, false, true, 1);

            //步骤4：做识别到库位后要做的动作。如：电子叉下叉子、IO输出等
            if (afterDetectAction != null)
            {
                // The approach tracker is stopped before afterDetectAction so the action runs
                // while the vehicle is not following the old path.
                _motionDt?.Stop();
                new DriveTask(afterDetectAction(trayPath)).Wait();
            }
            Hedingben.ToastText("move to fetch");

            //步骤5：移动到识别库位前的取货位置
            InitTracker(baseSpeed * afterDetectSpeedFactor, trayPath);
            _mDriver.finDist = stopDistanceReader();
            Hedingben.ToastText($"stopDistance:{_mDriver.finDist}");

            //步骤5.5：等待到达取货位置。
            while (_motionDt != null && !_motionDt.stopToken)
            {
                var carPos = DetourInterface.getCartLocation();
                var pp = LessMath.PerpendicularPoint(
                    carPos.x, carPos.y,
                    trayPath.Src.X, trayPath.Src.Y,
                    trayPath.Dst.X, trayPath.Dst.Y);

                var dist = LessMath.dist(pp.Item1, pp.Item2,
                    trayPath.Dst.X, trayPath.Dst.Y);

                Hedingben.ToastText($"enter dist left: {dist:0.00}", DiagnosisTag);
                if (stopCondition != null && stopCondition(rawPath))
                    _motionDt?.Stop();
                yield return true;
            }
            // Waits for the stopped drive task before the arrival action runs.
            _motionDt?.Wait();

            if (afterArriveAction != null)
                new DriveTask(afterArriveAction()).Wait();
            _painter?.Clear(1000);
        } /// end of Get

        /// <summary>
        /// Stops any running tracker first, so only one ReverseFollow drive task is active at a
        /// time, then builds a new driver for the path and speed and starts it.
        /// </summary>
        void InitTracker(double speed, LineSegment path)
        {
            _motionDt?.Stop();
            _mDriver = generateRevTracking(path, speed);
            _motionDt = new DriveTask(_mDriver.ReverseFollow());
        }

    }

}
