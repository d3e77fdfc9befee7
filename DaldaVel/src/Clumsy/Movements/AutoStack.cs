/*
 * Runs an automatic stacking approach as a step-by-step coroutine. It first poses the fork: a lift
 * to detectHeight, an X move to initMoveX and a side move to centerMoveY. It then starts reverse
 * line following along rawPath at baseSpeed. While the cart moves, it guesses a tray segment from
 * rawPath and trayFrontDistance and probes it with detectFuncDown until a result comes back, then
 * stops the cart and averages five detections. A failed average restores the old speed and
 * guessing starts again, while success stops the tracking task.
 */
using ClumsyCore;
using ClumsyCore.Communicates;
using ClumsyCore.DrivePlans;
using ClumsyCore.DTools;
using ClumsyCore.Misc;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using DaldaVel.Clumsy.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using static Foundation.Chronicle;

namespace DaldaVel.Clumsy.Movements
{
    public class AutoStack : MovementDefinition
    {
        public AutoStack()
        {

        }

        /// <summary>
        /// 物料框取物后速度的衰减系数
        /// </summary>
        public double afterDetectSpeedFactor = 0.7;

        /// <summary>
        /// loadbed离小车的距离
        /// </summary>
        public double trayFrontDistance = 3000;

        public double baseSpeed;

        public LineSegment rawPath;

        /// <summary>
        /// Builds the reverse line-following driver from a path and a base speed; InitTracker calls
        /// it once per run of Get.
        /// </summary>
        public Func<LineSegment, double, SteeringLineFollowingReverse> generateRevTracking;
        public Func<LineSegment, PathResult> detectFuncUp;
        public Func<LineSegment, PathResult> detectFuncDown;
        public Func<double> speedReader;

        public Func<double, IEnumerable<bool>> forkMoveX;
        public Func<double, IEnumerable<bool>> forkMoveY;
        public Func<double, IEnumerable<bool>> forkLift;

        /// <summary>返回需要走的x值</summary>
        public Func<double> readerForkMoveX;
        /// <summary>返回需要走的y值</summary>
        public Func<double> readerForkMoveY;

        public double centerMoveY;
        public double initMoveX;

        public ForkConstraint forkConstraint;

        /// <summary>
        /// Lift target passed to forkLift, which starts before tracking.
        /// </summary>
        public double detectHeight;

        private Painter _painter;

        /// <summary>
        /// Set by InitTracker; Get sets _mDriver.basespeed to halt or resume the cart and stops
        /// _motionDt once averaging succeeds.
        /// </summary>
        private DriveTask _motionDt;
        private SteeringLineFollowingReverse _mDriver;

        const string DiagnosisTag = "AutoStackMvmt";

        /// <summary>
        /// Only SimultaneousAll lets the fork X move overlap the side move; any other value makes
        /// Get wait for the X move first.
        /// </summary>
        public enum ForkConstraint
        {
            SimultaneousAll = 0,
            IndependentZ = 1,
        }


        /// <summary>
        /// Each yield return true hands control back to the caller for one step; the method returns
        /// only after a successful average.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            // forkMoveY is required.
            if (this.forkMoveY == null)
                throw new Exception("forkMoveY NOT Defined");

            _painter = UI.GetPainter("AutoStackMvmt_painter");
            _painter.Clear();

            // The lift starts first and runs alongside the fork moves.
            var dtLift = new DriveTask(this.forkLift(detectHeight));

            //等待fork 初始姿态ok
            var dtFork1 = new DriveTask(this.forkMoveX(initMoveX));
            // In IndependentZ the fork X move finishes before the side move starts; in
            // SimultaneousAll all three run together.
            if (forkConstraint != ForkConstraint.SimultaneousAll)
                dtFork1.Wait();

            //等待fork 侧移动
            var dtFork2 = new DriveTask(this.forkMoveY(centerMoveY));

            // All fork motions must finish before the cart starts tracking.
            dtLift.Wait();
            dtFork1.Wait();
            dtFork2.Wait();
            InitTracker(baseSpeed, rawPath);

            while (true)
            {
                var guessPainter = UI.GetPainter("guessPainter");
                guessPainter.Clear();

                LineSegment? guess = null;
                // Calls GuessTrayPos afresh on each pass while the cart keeps moving, until
                // detectFuncDown returns a non-null result.
                while (true)
                {
                    Toast("Guessing", DiagnosisTag);

                    guess = MvmtHelper.GuessTrayPos(rawPath, trayFrontDistance);
                    guessPainter.Clear();
                    guessPainter.DrawLine(Color.DarkOrange, (LineSegment)guess, false, true, 3);
                    var guessResult = this.detectFuncDown((LineSegment)guess);

                    // Yielding before the result is checked means every attempt, including the
                    // successful one, takes one step.
                    yield return true;

                    if (guessResult == null)
                        continue;
                    else
                        break;
                }

                guessPainter.Clear();

                Toast("Slowing down", DiagnosisTag);
                // Stop the cart and wait until measured speed is below 1, keeping the old speed to
                // resume if averaging fails.
                var beforeBaseSpeed = this._mDriver.basespeed;
                // Setting basespeed to 0 halts the cart without stopping its drive task, so a
                // failed average can resume by restoring the old speed.
                this._mDriver.basespeed = 0;

                while (Math.Abs(this.speedReader()) > 1)
                {
                    yield return true;
                }


                Toast("Averaging", DiagnosisTag);
                // The loop ends only when five downward detections average successfully.
                var (success, res) = MvmtHelper.GetAveragePos(() => this.detectFuncDown((LineSegment)guess), 5);

                if (success)
                    break;
                else
                    this._mDriver.basespeed = beforeBaseSpeed;
            }
            // Reached only after a successful average, when the cart is already held at basespeed
            // 0.
            this._motionDt.Stop();
        }


        private void InitTracker(double speed, LineSegment path)
        {
            // Stops any earlier tracking task before replacing the driver, so an old task does not
            // keep running alongside the new one.
            this._motionDt?.Stop();
            this._mDriver = this.generateRevTracking(path, speed);
            this._motionDt = new DriveTask(this._mDriver.ReverseFollow());
        }
    }
}
