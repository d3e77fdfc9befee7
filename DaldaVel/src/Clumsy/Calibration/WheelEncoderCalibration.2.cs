/*
 * Calibrates the encoder factor of a differential chassis. It drives a line track from Src to Dst
 * and shows the averaged encoder change of both wheels while the drive runs. It then compares that
 * change with the straight distance from Src to the final pose and suggests a scaled
 * WheelEncoderFac.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using FundamentalLib;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using System;
using System.Collections.Generic;

namespace DaldaVel.Clumsy.Calibration
{
    //差分轮底盘编码器读数标定
    public class WheelEncoderCalibration : MovementDefinition
    {
        public DiffWheelGeometricController Controller;
        public System.Numerics.Vector2 Src;
        public System.Numerics.Vector2 Dst;
        public float WheelEncoderFac;
        public Func<float> LeftEncoderReader;
        public Func<float> RightEncoderReader;
        DriveTask _dt;

        public override IEnumerable<bool> Get()
        {
            float startL = LeftEncoderReader();
            float startR = RightEncoderReader();
            float delta = 0;

            void ToastEncoderDelta()
            {
                float nowL = LeftEncoderReader();
                float nowR = RightEncoderReader();
                // This is the average change of both wheels since the start; for example, left
                // 1000 and right 1020 give 1010.
                delta = (nowL - startL + nowR - startR) / 2;
                Hedingben.ToastText($"{delta:0.00}", "encoder-calibration-encoder");
            }

            LineTrack track = new LineTrack(Src, Dst);
            Controller.AddTrack(track);
            _dt = new DriveTask(Controller.Track(false, CoordinateSystem.world));
            // Yields once per step while the drive task runs, refreshing the toast after each
            // resume.
            while (!_dt.stopToken)
            {
                yield return true;
                ToastEncoderDelta();
            }
            ToastEncoderDelta();
            
            Location endLoc = DetourInterface.getCartLocation();
            var dist = (float)LessMath.dist(endLoc.x, endLoc.y, Src.X, Src.Y);
            Hedingben.ToastText($"{dist:0.00}", "encoder-calibration-actual");
            // Example: a factor of 1, a delta of 1000 and a dist of 2000 suggest 2.000. A zero
            // delta gives Infinity or NaN instead of throwing.
            Hedingben.ToastText($"建议将Medulla的初始化参数WheelEncoderFac设为{WheelEncoderFac / delta * dist:0.000}", "encoder-calibration-suggest");
        }
    }
}
