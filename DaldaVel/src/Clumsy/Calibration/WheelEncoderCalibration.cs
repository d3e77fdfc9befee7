/*
 * Suggests a value for WheelEncoderFac. It drives the Src to Dst line with the given controller
 * while tracking the mean change of both wheel encoders. It then compares that change with the
 * straight-line distance from Src to the final pose, and shows the suggestion, WheelEncoderFac /
 * delta * dist, through Chronicle.Toast.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using Foundation;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace DaldaVel.Clumsy.Calibration
{
    public class WheelEncoderCalibration : MovementDefinition
    {
        public DiffWheelGeometricController Controller;

        public Vector2 Src;
        public Vector2 Dst;

        public float WheelEncoderFac;
        public Func<float> LeftEncoderReader;
        public Func<float> RightEncoderReader;

        private DriveTask _dt;

        /// <summary>
        /// Delta is the average of the left and right encoder changes since the start. For example,
        /// left going from 1000 to 1400 and right from 2000 to 2380 give 390.
        /// </summary>
        private void UpdateDelta(ref (float startL, float startR, float delta) arg)
        {
            var endL = LeftEncoderReader();
            var endR = RightEncoderReader();

            arg.delta = (endL - arg.startL + endR - arg.startR) / 2f;

            Chronicle.Toast($"{arg.delta:0.00}", "encoder-calibration-encoder");
        }

        public override IEnumerable<bool> Get()
        {
            (float startL, float startR, float delta) encoder = (LeftEncoderReader(), RightEncoderReader(), 0f);

            LineTrack track = new LineTrack(Src, Dst);
            Controller.AddTrack(track);

            _dt = new DriveTask(Controller.Track(false, CoordinateSystem.Sensor));
            // Each pull yields before sampling, so the encoders are read once per pull until
            // stopToken is set, and once more afterwards.
            while (!_dt.stopToken)
            {
                yield return true;
                UpdateDelta(ref encoder);
            }
            UpdateDelta(ref encoder);

            var state = DetourInterface.getCartLocation();    // 当前的绝对位置点，然后算一下和奔跑目标的距离，获得距离的增益关系
            // The distance is measured from Src, not from the start pose, so it equals the travel
            // only when the run begins at Src.
            var dist = (float)LessMath.dist(state.x, state.y, Src.X, Src.Y);

            Chronicle.Toast($"{dist:0.00}", "encoder-calibration-actual");
            // For example, WheelEncoderFac 1.0, a delta of 390 and a dist of 400 suggest about
            // 1.026.
            Chronicle.Toast($"建议将Medulla的初始化参数WheelEncoderFac设为{WheelEncoderFac / encoder.delta * dist:0.000}", "encoder-calibration-suggest");
        }
    }
}
