/*
 * Drives the cart in reverse toward a fetch point, finds the tray with a detection function, then
 * reverse-tracks onto the detected tray line and stops there. Get is a coroutine that yields true
 * once per tick: it runs the init and before-detect actions to completion, optionally starts
 * tracking along the raw path, optionally waits for the heading to align, then repeats guessing
 * and averaging detections until one succeeds. It then restarts tracking on the tray line at
 * reduced speed until the drive task ends or stopCondition fires, and finally runs
 * afterArriveAction. _motionDt and _mDriver are shared by Get, InitTracker and CheckValid;
 * InitTracker stops the previous drive task before replacing both.
 */
using ClumsyCore;
using ClumsyCore.CBody;
using ClumsyCore.DrivePlans;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Misc;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using System;
using System.Collections.Generic;
using System.Numerics;
using ClumsyCore.Communicates;
using System.Drawing;
using DaldaVel.Clumsy.Helpers;
using static Foundation.Chronicle;

namespace DaldaVel.Clumsy.Movements
{
    /// <summary>
    /// 运动方式，用于让车进行自动取物。 <br/>
    /// 注意，此运动仅会返回是否移动到目标位置附近，由其他操作决定车是否取物
    /// </summary>
    public class AutoFetch : MovementDefinition
    {
        /// <summary>
        /// 取物后速度相对于基础速度的衰减系数
        /// </summary>
        public double afterDetectSpeedFactor = 0.7;

        /// <summary>
        /// 取料物料框离当前位置的距离
        /// </summary>
        public double trayFrontDistance = 3000;

        /// <summary>
        /// 取物前调整自身方向，设定此角度后，需要等小车移动到车对物方向与车体方向的夹角小于此范围后，再发射追踪逻辑<br />
        /// 若不定义或者小于零均不生效
        /// </summary>
        public double beforeFetchAlignAngle = -1;

        /// <summary>
        /// 为true时，小车在探测物体的同时沿路径行走
        /// </summary>
        public bool detectWhileGoing = true;


        /// <summary>
        /// 在取物之前，必须探测到物体的路径范围(以货体取物位置为原点)<br/>
        /// 仅在detectWhileGoing后生效
        /// </summary>
        public double mustDetectRange = -1;

        /// <summary>
        /// Tracker speed during detection; the final approach uses baseSpeed *
        /// afterDetectSpeedFactor, e.g. 0.5 * 0.7 = 0.35.
        /// </summary>
        public double baseSpeed;
        /// <summary>
        /// Path whose Dst is the fetch point; Get rejects a length below 1, and the alignment step
        /// targets its angle plus 180.
        /// </summary>
        public LineSegment rawPath;
        /// <summary> <para> 返回一个生成Tracking的代理 </para></summary>
        public Func<LineSegment, double, SteeringLineFollowingReverse> generateRevTracking;
        /// <summary>
        /// Receives the guessed tray line; a null result counts as no detection, and the same call
        /// feeds the five-sample averaging.
        /// </summary>
        public Func<LineSegment, PathResult> detectFunc;
        /// <summary>
        /// Only the absolute value is used; a reading of 1 or less counts as stopped while slowing
        /// down.
        /// </summary>
        public Func<double> speedReader;

        //去下一个路径前的操作
        public Func<IEnumerable<bool>> initAction;

        //去下一个路径前的操作
        public Func<IEnumerable<bool>> beforeDetectAction;
        //Traking且Detect结束
        public Func<LineSegment, IEnumerable<bool>> afterDetectAction;
        //辊筒伸
        public Func<IEnumerable<bool>> afterArriveAction;
        //返回true后，停止走直线，取物动作触发
        public Func<LineSegment, bool> stopCondition;
        /// <summary>
        /// Read once, right after the approach tracker is built, and copied into the driver's
        /// finDist.
        /// </summary>
        public Func<double> stopDistanceReader;

        public Action onMissingTarget;

        private Painter _painter;
        private DriveTask _motionDt;
        /// <summary>
        /// Current reverse-following driver; its basespeed is zeroed and restored around the
        /// averaging step.
        /// </summary>
        private SteeringLineFollowingReverse _mDriver;

        const string DiagnosisTag = "AutoFetchMvmt";

        public override IEnumerable<bool> Get()
        {
            if (this.rawPath.Length() < 1)
                throw new Exception("Path is empty??");

            if (this.speedReader == null)
                throw new Exception("SpeedReader NOT Defined");

            if (this.generateRevTracking == null)
                throw new Exception("GenerateRevTracking NOT defined");

            _painter = UI.GetPainter("DetectAndTrackMvmt_painter");


            /////////////////init for fetching////
            new DriveTask(initAction?.Invoke() ?? new List<bool>()).Wait();


            ////////////before detect////////////
            Toast("BeforeFetch", DiagnosisTag);
            // A null action delegate is replaced by an empty list, so movement proceeds without
            // it.
            new DriveTask(beforeDetectAction?.Invoke() ?? new List<bool>()).Wait();

            // A range longer than the path would put the detect point behind rawPath.Src.
            if (mustDetectRange > 0 && mustDetectRange > rawPath.Length())
                throw new Exception($"mustDetectRange{mustDetectRange} greater than path len");

            // Maps the local point (-mustDetectRange, 0) in the frame at Dst rotated by the path
            // angle; with range 500 on a path along +X ending at (2000,0), the result is (1500,0).
            var detectBase = LessMath.Transform2D(Tuple.Create(rawPath.Dst.X, rawPath.Dst.Y, (float)rawPath.Angle()),
                Tuple.Create(-(float)mustDetectRange, 0f, 0f)); //计算mustDetect相对地图的坐标

            var detectLinePt = new Vector2(detectBase.Item1, detectBase.Item2);

            if (detectWhileGoing) //detect时开始走直线，记录探测到位置
            {
                Toast("Init tracker", DiagnosisTag);
                // A non-negative range makes the tracker end at the detect point, so reaching it
                // without a detection trips CheckValid.
                if (this.mustDetectRange < 0)
                    this.InitTracker(this.baseSpeed, this.rawPath);
                else
                    this.InitTracker(this.baseSpeed, new LineSegment(this.rawPath.Src, detectLinePt));
            }


            // The reverse-driving heading is the path angle plus 180; with a path angle of 0 and a
            // limit of 15, a heading of 170 (difference 10) ends the wait.
            if (beforeFetchAlignAngle > 0)
            {
                while (true)
                {
                    CheckValid("beforeFetchAlignAngle");
                    if (!(Math.Abs(LessMath.ThDiff(
                              DetourInterface.getCartLocation().th.RoundTh(),
                              (rawPath.Angle() + 180).RoundTh())) >
                          beforeFetchAlignAngle))
                        break;
                    yield return true;
                }
            }

            Toast("beforeFetchAlignAngle arrived", DiagnosisTag);


            /////////////////detect-based tracking//////////////////
            LineSegment trayPath;
            // Repeats guessing and averaging until GetAveragePos reports success.
            while (true)
            {
                CheckValid("pre-checking");
                var guessPainter = UI.GetPainter("guessPainter");
                guessPainter.Clear();

                LineSegment guess;
                while (true)
                {
                    CheckValid("checking");
                    Toast("Guessing", DiagnosisTag);

                    guess = MvmtHelper.GuessTrayPos(rawPath, trayFrontDistance);
                    guessPainter.Clear();
                    guessPainter.DrawLine(Color.DarkOrange, guess, false, true, 3);
                    var guessResult = this.detectFunc(guess);

                    // Yields before testing the result, so each detection attempt takes one tick.
                    yield return true;

                    if (guessResult == null)
                        continue;
                    else
                        break;
                }

                guessPainter.Clear();

                double beforeBaseSpeed = 0;

                if (detectWhileGoing)
                {
                    Toast("Slowing down", DiagnosisTag);
                    // Zeroing basespeed keeps the drive task alive, so the old speed can be
                    // restored if averaging fails.
                    beforeBaseSpeed = this._mDriver.basespeed;
                    this._mDriver.basespeed = 0d;
                    while (Math.Abs(this.speedReader()) > 1d)
                    {
                        yield return true;
                    }
                }

                Toast("Averaging", DiagnosisTag);
                // Averages five detections of the same guess; res is taken even on failure but
                // replaced on the next pass.
                var (success, res) = MvmtHelper.GetAveragePos(() => this.detectFunc(guess), 5);
                trayPath = res;

                if (success)
                    break;
                else if (detectWhileGoing)
                {
                    // Restores speed so the cart keeps moving along the path while detection is
                    // retried.
                    this._mDriver.basespeed = beforeBaseSpeed;
                }
            }

            this._painter?.Clear();
            this._painter?.DrawLine(Color.DeepPink, trayPath);
            

            if (this.afterDetectAction != null)
            {
                // Stops the current tracker so the cart is not driven while afterDetectAction
                // runs.
                this._motionDt?.Stop();

                new DriveTask(this.afterDetectAction(trayPath)).Wait();
            }


            ////////////move to fetch position////////////
            Toast("move to fetch", null);
            // Builds a new tracker along the detected tray line at reduced speed; InitTracker
            // stops the halted detection tracker first.
            this.InitTracker(this.baseSpeed * this.afterDetectSpeedFactor, trayPath);

            // Must follow InitTracker because it replaces _mDriver.
            this._mDriver.finDist = this.stopDistanceReader();
            Toast($"stopDistance:{this._mDriver.finDist}", null);

            while (this._motionDt != null && !this._motionDt.stopToken)
            {
                var cartLoc = DetourInterface.getCartLocation();
                // The distance left is the span from the cart's perpendicular foot on trayPath to
                // trayPath.Dst; it is only reported.
                var guessLoc = LessMath.PerpendicularPoint(cartLoc.x, cartLoc.y, trayPath.Src.X, trayPath.Src.Y,
                    trayPath.Dst.X, trayPath.Dst.Y);
                var dist = LessMath.dist(guessLoc.Item1, guessLoc.Item2, trayPath.Dst.X, trayPath.Dst.Y);
                Toast($"enter dist left: {dist:0.00}", DiagnosisTag);

                //如果早些时候检测到了目标位置
                if (this.stopCondition != null && this.stopCondition(this.rawPath))
                {
                    // stopCondition is given rawPath, not trayPath; the loop keeps yielding until
                    // the task's stopToken is set.
                    this._motionDt?.Stop();
                }

                yield return true;
            }


            ////////////move to fetch position end////////////
            this._motionDt?.Wait();

            if (this.afterArriveAction != null)
            {
                new DriveTask(this.afterArriveAction()).Wait();
            }
            

            this._painter?.Clear(1000);
        }

        /// <summary>
        /// Stops any running task before replacing the driver, so two drivers never command the
        /// cart at once.
        /// </summary>
        private void InitTracker(double speed, LineSegment path)
        {
            this._motionDt?.Stop();
            this._mDriver = this.generateRevTracking(path, speed);
            this._motionDt = new DriveTask(this._mDriver.ReverseFollow());
        }

        /// <summary>
        /// Active only with detectWhileGoing, the only mode that starts a tracker before detection;
        /// a set stopToken means the path end was reached before the target was found, so Get
        /// aborts with an exception.
        /// </summary>
        void CheckValid(string stage)
        {
            if (!detectWhileGoing)
                return;

            //检查是否提前到达探测范围
            if (_motionDt.stopToken)
            {
                Toast($"reach mustDetectRange before {stage}, " +
                      $"mustD:{mustDetectRange:0.0}, alignTh:{beforeFetchAlignAngle}", null);
                throw new Exception($"reach mustDetectRange before {stage}, " +
                                    $"mustD:{mustDetectRange:0.0}, alignTh:{beforeFetchAlignAngle}");
            }
        }
    }
}
