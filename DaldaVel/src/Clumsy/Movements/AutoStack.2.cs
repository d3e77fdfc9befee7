/*
 * Prepares for an automatic stacking run: it lifts the fork to detectHeight and moves it to its
 * initial X and Y, waiting for all three moves. It then starts a reverse line-following tracker
 * along rawPath and detects the lower tray level. Guessing, stopping, averaging and retrying
 * follow the same pattern as AutoFetch, using detectFuncDown, and Get returns once an averaged
 * lower tray line is found. The private tracker pair is replaced by InitTracker.
 */
using ClumsyCore;
using ClumsyCore.DrivePlans;
using ClumsyCore.Pilot;
using ClumsyDance.ClumsyWalk.Detectors;
using CommonUsage.Chassis.Internal;
using CommonUsage.Constants;
using CommonUsage.Devices;
using CommonUsage.Mathematics;
using CommonUsage.Navigator;
using FundamentalLib;
using DaldaVel.Clumsy.Helpers;
using DaldaVel.Serial.Dji;
using Newtonsoft.Json;
using ClumsyCore.DTools;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using ClumsyCore.Utilities;

namespace DaldaVel.Clumsy.Movements
{
    public class AutoStack : MovementDefinition
    {
        /// <summary>
        /// Chooses whether the X move must finish before the Y move starts; lifting always starts
        /// first and runs alongside.
        /// </summary>
        public enum ForkConstraint
        {
            SimultaneousAll,
            IndependentZ
        }

        public double afterDetectSpeedFactor = 0.7;
        public double trayFrontDistance = 3000;
        public double baseSpeed;
        /// <summary>
        /// 来自Mapping
        /// </summary>
        public Func<LineSegment, double, SteeringLineFollowingReverse> generateRevTracking = null;
        /// <summary>
        /// 检测库位特征函数 上层
        /// </summary>
        public Func<LineSegment, PathResult> detectFuncUp = null;
        /// <summary>
        /// 检测库位特征函数 下层
        /// </summary>
        public Func<LineSegment, PathResult> detectFuncDown = null;
        /// <summary>
        /// 速度反馈
        /// </summary>
        public Func<double> speedReader = null;
        /// <summary>
        /// Fork actuators: each takes a target value and returns the steps that a DriveTask runs.
        /// </summary>
        public Func<double, IEnumerable<bool>> forkMoveX = null;
        public Func<double, IEnumerable<bool>> forkMoveY = null;
        public Func<double, IEnumerable<bool>> forkLift = null;

        public Func<double> readerForkMoveX;
        public Func<double> readerForkMoveY;

        public LineSegment rawPath;
        /// <summary>
        /// Fork Y target applied before detection starts.
        /// </summary>
        public double centerMoveY;
        public double initMoveX;
        public double detectHeight;

        public ForkConstraint forkConstraint = ForkConstraint.SimultaneousAll;

        private Painter _painter;
        private DriveTask _motionDt;
        private SteeringLineFollowingReverse _mDriver;

        private const string DiagnosisTag = "AutoStackMvmt";

        /// <summary>
        /// Only forkMoveY is checked up front.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            if (this.forkMoveY == null)
                throw new Exception("forkMoveY NOT Defined");

            _painter = UI.GetPainter("AutoStackMvmt_painter", true);

            _painter.Clear();

            var forkDtLift = new DriveTask(forkLift(this.detectHeight));
            var forkDtX = new DriveTask(forkMoveX(this.initMoveX));

            // With IndependentZ, Y waits for X to finish. With SimultaneousAll, lift, X and Y all
            // run at once, and the three waits below then finish them in any order.
            if (forkConstraint != ForkConstraint.SimultaneousAll) forkDtX.Wait();

            var forkDtY = new DriveTask(forkMoveY(this.centerMoveY));

            forkDtLift.Wait();
            forkDtX.Wait();
            forkDtY.Wait();

            InitTracker(baseSpeed, rawPath);

            LineSegment downTray;

            for (; ; )
            {
                var guessPainter = UI.GetPainter("guessPainter", true);
                guessPainter.Clear();

                LineSegment guess;

                // Each guess is retried every tick until detectFuncDown returns a result; the
                // yield comes before the check.
                for (; ; )
                {
                    Hedingben.ToastText("Guessing", DiagnosisTag);
                    guess = MvmtHelper.GuessTrayPos(rawPath, trayFrontDistance);

                    guessPainter.Clear();
                    guessPainter.DrawLine(Color.DarkOrange, guess, false, true, 3);

                    var pathResult = detectFuncDown(guess);
                    yield return true;
                    if (pathResult != null) break;
                }
                guessPainter.Clear();

                //slow down to 0
                //检测时关闭会影响正常运控
                Hedingben.ToastText("Slowing down", DiagnosisTag);
                // The old base speed is saved so a failed average can let the vehicle move on
                // along rawPath before guessing again.
                var beforeBaseSpeed = _mDriver.basespeed;
                _mDriver.basespeed = 0;

                //等到车减到0后再进行检测
                while (Math.Abs(speedReader()) > 1)
                    yield return true;

                Hedingben.ToastText("Averaging", DiagnosisTag);
                //取平均值
                var (succ, downTray1) = MvmtHelper.GetAveragePos(() => detectFuncDown(guess), 5);

                if (succ)
                {
                    downTray = downTray1;
                    break;
                }
                else
                {
                    //没取到值，恢复速度然后重试
                    _mDriver.basespeed = beforeBaseSpeed;
                }
            }
        }//end of Get

        /// <summary>
        /// Stops the previous tracker before starting a new ReverseFollow drive task for the given
        /// path and speed.
        /// </summary>
        void InitTracker(double speed, LineSegment path)
        {
            _motionDt?.Stop();
            _mDriver = generateRevTracking(path, speed);
            _motionDt = new DriveTask(_mDriver.ReverseFollow());
        }


    }
}
