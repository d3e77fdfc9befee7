/*
 * Follows a target line seen through a chain of detectors, re-planning the approach every tick.
 * Get starts a controller tracking in the UP frame on a drive task, then each tick runs the
 * current detector with a box filter centered on the last detection and turns the line into an
 * approach path. It measures the remaining distance and either advances to the next detector or
 * hands a new LineTrack to the controller. NoTarget reflects whether the latest detection produced
 * an approach path, and Stop ends the drive task.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Misc;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Motors;
using DaldaVel.Clumsy.Pilot.DiffWheel;
using DaldaVel.Clumsy.Tracks;

namespace DaldaVel.Clumsy.Movements
{
    public class GeneralFollowing : ClumsyCore.Pilot.MovementDefinition
    {
        /// <summary>
        /// Called once per Get; the controller gets MaxSpeed and FinishDistance before tracking
        /// starts.
        /// </summary>
        public Func<AbstractGeometricController> GetController;
        /// <summary>
        /// Passed as the first DetectFunction argument and as the track's CarDirectionBias.
        /// </summary>
        public float CarDirection;

        public float FinishSpeed;

        public bool NoTarget;
        public List<DetectorDefinition> detectors;

        public class DetectorDefinition
        {
            public float StartGuessingX;
            public float StartGuessingY;

            ///<returns>LineSegment in down cam location</returns>
            public Func<float, float, List<DetectFilter>, LineSegment> DetectFunction;

            /// <summary>
            /// Receives the averaged remaining distance; true moves on to the next detector, and it
            /// is not consulted for the last one.
            /// </summary>
            public Func<float, bool> SwitchingCondition;

            ///<summary>Transformation base on LineTrack(x,y,th) frame</summary>
            public Tuple<float, float, float> PathTransformation = Tuple.Create<float, float, float>(0, 0, 0);
        }

        private Painter _painter;
        /// <summary>
        /// Builds an axis-aligned box of half-size GuessRangeX by GuessRangeY; center (100,0) with
        /// ranges 50 and 30 spans x 50..150 and y -30..30, and the filter keeps UP-frame points
        /// inside it.
        /// </summary>
        private List<DetectFilter> SetFilters(float guessCenterX, float guessCenterY)
        {
            var painter = UI.GetPainter("GeneralFollowing.SetFilters", false);
            painter.Clear();
            painter.Clear(3000);

            var box = new[]
            {
                new Vector2(guessCenterX - GuessRangeX, guessCenterY - GuessRangeY),
                new Vector2(guessCenterX + GuessRangeX, guessCenterY - GuessRangeY),
                new Vector2(guessCenterX + GuessRangeX, guessCenterY + GuessRangeY),
                new Vector2(guessCenterX - GuessRangeX, guessCenterY + GuessRangeY),
            };

            for (int i = 0; i < box.Length; i++)
            {
                painter.DrawLine(Color.DarkOliveGreen, box[i],box[(i+1)%4],false, false, 1);
            }
            return new List<DetectFilter>()
            {
                new DetectFilter(CoordinateSystem.UP,
                    p =>LessMath.IsPointInPolygon4(box.Select(v=>new PointF(v.X,v.Y)).ToArray(),new PointF(p.X,p.Y)))
            };

        }

        public float FinishDistance = 1000;
        public float MaxSpeed = 0.3f;

        public float SlowDownDistance = 1500;
        public float SlowDownFactor = 0.5f;

        /// <summary>
        /// Trimmed to one entry on each tick, so the average equals the latest distance.
        /// </summary>
        private List<float> _remainDistanceList = new List<float>();

        public float GuessRangeX;
        public float GuessRangeY;

        private DriveTask _dt = null;
        public void Stop()
        {
            _dt?.Stop();
        }

        public override IEnumerable<bool> Get()
        {
            _painter = UI.GetPainter("GeneralFollowing", false);
            // Starts from the first detector's guess point, so detectors must be non-empty.
            float lastDetectX = detectors[0].StartGuessingX;
            float lastDetectY = detectors[0].StartGuessingY;
            int detectorIndex = 0;


            var controller = GetController();
            controller.BaseSpeed = MaxSpeed;
            controller.FinishDistance = FinishDistance;
            _dt = new DriveTask(controller.Track(true, CoordinateSystem.UP), null);

            while (true)
            {
                _painter.Clear();

                if (detectorIndex > detectors.Count - 1)
                    throw new Exception("detector index out of range!");

                var targetLine = detectors[detectorIndex]
                    .DetectFunction(CarDirection,lastDetectY,
                        SetFilters(lastDetectX, lastDetectY));


                // A null approach path sets NoTarget and leaves the controller on its previous
                // track.
                var approachPath = targetLine.GetApproachPath(CoordinateSystem.UP, 5000, detectors[detectorIndex].PathTransformation);
                if (approachPath == null)
                {
                    NoTarget = true;
                }

                else
                {
                    //Set detect filter
                    lastDetectX = ((targetLine.Src + targetLine.Dst) / 2).X;
                    lastDetectY = ((targetLine.Src + targetLine.Dst) / 2).Y;

                    _painter.DrawLine(Color.Red, approachPath.CarPath.Src, approachPath.CarPath.Dst, false, true, 1);

                    /*获取剩余距离，切换判断*/
                    var remainDistance =
                        (float)LessMath.PerpendicularPosition(0, 0, approachPath.CarPath.Dst.X, approachPath.CarPath.Dst.Y,
                            approachPath.CarPath.Src.X, approachPath.CarPath.Src.Y); //计算当前位置与目标line的直线距，计算投影点到物体中心的距离
                    _remainDistanceList.Add(remainDistance);

                    while (_remainDistanceList.Count > 1)
                        _remainDistanceList.RemoveAt(0);


                    remainDistance = _remainDistanceList.Average();
                    if (detectorIndex < detectors.Count - 1)
                    {
                        if (detectors[detectorIndex].SwitchingCondition(remainDistance))
                        {
                            // After switching, continue restarts the loop without yielding, so the
                            // next detector runs in the same tick with its own start guess and a
                            // cleared distance history.
                            detectorIndex++;
                            lastDetectX = detectors[detectorIndex].StartGuessingX;
                            lastDetectY = detectors[detectorIndex].StartGuessingY;
                            _remainDistanceList.Clear();
                            continue;
                        }
                    }


                    var track = new LineTrack(approachPath.CarPath.Src, approachPath.CarPath.Dst);
                    track.CarDirectionBias = CarDirection;

                    // Replaces the controller's track list with the single new track.
                    controller.UpdateTracks(new List<AbstractTrack>() { track });


                    // Reports false for this tick once the drive task has stopped.
                    if (_dt.stopToken)
                        yield return false;

                    NoTarget = false;
                } //驱动路径更新

                yield return true;
            }
        }
    }
}
