/*
 * Drives a vehicle through a sequence of detector stages, following a line built from live
 * detections rather than a fixed path. Get starts one geometric controller tracking in car-centred
 * coordinates. On each tick it runs the current stage's detector inside a box around the last
 * detection, turns the result into an approach path and hands it to the controller as a single
 * line track. A three-sample moving average of the remaining distance drives each stage's
 * SwitchingCondition, and only the last stage sets the real finish distance and slow-down and may
 * stop on FinishCondition. NoTarget reports whether the latest tick found a target, and Stop ends
 * the drive task from outside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using DaldaVel.Clumsy.MotionControllers;
using ClumsyCore;
using FundamentalLib;
using ClumsyCore.DTools;
using DaldaVel.Clumsy.Tracks;
using ClumsyCore.Pilot;
using System.Numerics;
using System.Drawing;

namespace DaldaVel.Clumsy.Movements
{
    public class GeneralFollowing : MovementDefinition
    {
        /// <summary>
        /// One stage: where to start searching, how to detect, how to offset the approach path, and
        /// when to hand over to the next stage.
        /// </summary>
        public class DetectorDefinition
        {
            public float StartGuessingX;
            public float StartGuessingY;
            public Func<float, float, List<DetectFilter>, LineSegment> DetectFunction = null;
            public Tuple<float, float, float> PathTransformation = Tuple.Create(0.0f, 0.0f, 0.0f);
            public float PathTransformationAnchorDistance = 0.0f;
            /// <summary>
            /// Given the averaged remaining distance; returning true moves to the next stage. It is
            /// not consulted for the last stage.
            /// </summary>
            public Func<float, bool> SwitchingCondition = null;
        }

        public Func<AbstractGeometricController> GetController;
        public Func<bool> FinishCondition;

        public List<DetectorDefinition> detectors = null;

        public float CarDirection = 0;
        public float FinishDistance = 1000;
        public float MaxSpeed = 0.3f;
        public float FinishSpeed = 0;
        public float SlowDownDistance = 1500;
        public float SlowDownFactor = 0.5f;

        private Painter _painter;

        /// <summary>
        /// Half-widths of the search box around the guess centre.
        /// </summary>
        public float GuessRangeX;
        public float GuessRangeY;

        /// <summary>
        /// 是否没收到目标？
        /// </summary>
        public bool NoTarget = false;

        private DriveTask _dt;

        /// <summary>
        /// Builds an axis-aligned box centred on the guess, e.g. centre (2000,0) with ranges 500
        /// and 300 covers x 1500–2500 and y −300–300. The box is drawn and returned as one
        /// car-centred filter that keeps only points inside it.
        /// </summary>
        List<DetectFilter> SetFilters(float guessCenterX, float guessCenterY)
        {
            var painter = UI.GetPainter("GeneralFollowing.SetFilters", false);
            painter.Clear();
            painter.Clear(3000);

            var box = new Vector2[]
            {
                new Vector2(guessCenterX - GuessRangeX, guessCenterY - GuessRangeY),
                new Vector2(guessCenterX + GuessRangeX, guessCenterY - GuessRangeY),
                new Vector2(guessCenterX + GuessRangeX, guessCenterY + GuessRangeY),
                new Vector2(guessCenterX - GuessRangeX, guessCenterY + GuessRangeY)
            };

            for (int i = 0; i < 4; i++)
                painter.DrawLine(Color.DarkOliveGreen, box[i], box[(i + 1) % 4], false, false, 1);

            return new List<DetectFilter>()
            {
                new DetectFilter(
                    CoordinateSystem.CarCentralized,
                    p =>
                    LessMath.IsPointInPolygon4(
                        box.Select(v=>new PointF(v.X, v.Y)).ToArray(),
                        new PointF(p.X, p.Y)))
            };
        }

        /// <summary>
        /// Stops the controller's drive task; Get notices this through stopToken on its next track
        /// update.
        /// </summary>
        public void Stop()
        {
            _dt?.Stop();
        }

        List<float> _remainDistanceList = new List<float>();

        /// <summary>
        /// detectors must hold at least one entry; the first entry's start guess seeds the search
        /// box.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            _painter = UI.GetPainter("GeneralFollowing", false);

            //初始猜测位置
            float lastDetectX = detectors[0].StartGuessingX;
            float lastDetectY = detectors[0].StartGuessingY;
            int detectorIndex = 0;

            var controller = GetController();
            controller.BaseSpeed = MaxSpeed;
            // FinishDistance starts at float.MinValue and is only given the configured
            // FinishDistance once the last stage is active.
            controller.FinishDistance = float.MinValue;
            controller.QE = 25d;
            controller.GetBiasAction = null;
            controller.DecayffDist = 50;
            controller.DecayffPow = 0.5f;

            _dt = new DriveTask(
                controller.Track(true, CoordinateSystem.CarCentralized)
                );

            while (true)
            {
                _painter.Clear();
                //防止出现空指针错误而报错
                if (detectorIndex > detectors.Count - 1)
                    throw new Exception("detector index out of range!");

                //检测到靶标、构造路径
                LineSegment target = detectors[detectorIndex].DetectFunction.Invoke(this.CarDirection, lastDetectX, SetFilters(lastDetectX, lastDetectY));
                var path = DetectorHelper.GetApproachPath(
                    target,
                    CoordinateSystem.CarCentralized,
                    5000,
                    detectors[detectorIndex].PathTransformation,
                    detectors[detectorIndex].PathTransformationAnchorDistance
                    );

                //没检测到靶标
                if (path == null)
                {
                    Hedingben.ToastText("no target!", "GeneralFollowing");

                    NoTarget = true;
                }
                else
                {
                    // The target's midpoint becomes the next search centre.
                    lastDetectX = ((target.Src + target.Dst) / 2).X;
                    lastDetectY = ((target.Src + target.Dst) / 2).Y;

                    _painter.DrawLine(Color.GreenYellow, path.CarPath.Src, path.CarPath.Dst, false, true, 1);

                    // Projects the car origin (0,0) onto the approach line to get the remaining
                    // distance.
                    var rd = (float)LessMath.PerpendicularPosition(
                            0, 0,
                            path.CarPath.Dst.X, path.CarPath.Dst.Y,
                            path.CarPath.Src.X, path.CarPath.Src.Y
                            );

                    this._remainDistanceList.Add(rd);
                    while (_remainDistanceList.Count > 3) _remainDistanceList.RemoveAt(0);
                    rd = this._remainDistanceList.Average();

                    //是否切入下一个阶段
                    if (detectorIndex < detectors.Count - 1)
                    {
                        // Intermediate stages use a slow distance of 1, while the last stage uses
                        // 2000 with a power of 0.7.
                        controller.SlowDistance = 1f;
                        if (detectors[detectorIndex].SwitchingCondition(rd))
                        {
                            // On a switch the guess centre and distance history are reset, and
                            // continue re-runs detection at once for the new stage without
                            // yielding.
                            detectorIndex++;
                            lastDetectX = detectors[detectorIndex].StartGuessingX;
                            lastDetectY = detectors[detectorIndex].StartGuessingY;
                            this._remainDistanceList.Clear();
                            continue;
                        }
                    }
                    else if (detectorIndex == detectors.Count - 1)
                    {
                        controller.FinishDistance = FinishDistance;
                        controller.SlowDistance = 2000f;
                        controller.SlowingPow = 0.7f;

                        // When FinishCondition returns true the drive task is stopped; the
                        // stopToken check below then reports it.
                        if (FinishCondition != null && FinishCondition())
                            _dt.Stop();
                    }


                    Hedingben.ToastText(
                        $"id:{detectorIndex + 1}/{detectors.Count} " +
                        $"rd:{rd:0.0} " +
                        $"fd:{controller.FinishDistance:0.0}", "GeneralFollowing");

                    var track = new LineTrack(
                        path.CarPath.Src,
                        path.CarPath.Dst);
                    track.CarDirectionBias = this.CarDirection;
                    controller.UpdateTracks(new List<AbstractTrack>()
                        {track}, null);

                    //就跟break 一样
                    if (_dt.stopToken) yield return false;

                    NoTarget = false;
                }//end of if path result

                yield return true;
            } // end loop

        }//end of get

    }
}
