/*
 * Runs a straight-line calibration for a single steer-wheel chassis. It clears the map and resets
 * the pose through a local HTTP service, drives forward with SteerWheelMoveForward, and then
 * checks how far the heading drifted. If the drift is too large, it works out a steering angle
 * bias and sends it to the cart. It then saves the map, waits for relocalization and drives back
 * along a line track in reverse. Every step blocks before the single yield.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using FundamentalLib;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using DaldaVel.Commons.Controllers;
using System;
using System.Collections.Generic;
using CommonUsage.Chassis;
using ClumsyCore.Interfaces;
using System.Net.Http;
using System.Threading;

namespace DaldaVel.Clumsy.Calibration
{
    public class SteerWheelChassisCalibration : MovementDefinition
    {
        public float SrcX = 0;
        public float SrcY = 0;
        public float DstX = 0;
        public float DstY = 0;

        public float AngleBias = 0;
        public float WheelDistance = 700;

        private HttpClient _hc;
        public SingleSteerChassis Chassis;

        private SteerWheelGeometricController _controller;

        public override IEnumerable<bool> Get()
        {
            _hc = new HttpClient();
            _hc.GetStringAsync(@"http://127.0.0.1:4321/call?cmd=mainmap.Clear()").Wait();
            _hc.GetStringAsync(@"http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
            var task = new DriveTask(new SteerWheelMoveForward() { IsCalibrating = true, Chassis = Chassis }.Get());
            task.Wait();

            Location lastPos = DetourInterface.getCartLocation(); //最终位置校准
            
            // Heading is in degrees here, since the bias step converts it to radians; a drift
            // under 0.2 passes.
            if (Math.Abs(lastPos.th) < 0.2f)
            {
                Console.WriteLine("底盘直线度合格");
            }
            else
            {
                Console.WriteLine("底盘直线度不合格");
                double dist = Math.Sqrt(lastPos.x * lastPos.x + lastPos.y * lastPos.y);
                double angle = lastPos.th; //实际少转的角度

                // Example: a 1 degree drift over a distance of 2000 with WheelDistance 700 gives
                // atan(700 × 0.01745 / 2000) ≈ 0.0061 rad.
                double bias = Math.Atan(WheelDistance * (angle * Math.PI / 180) / dist);
                double finalBias = AngleBias + bias;
                PilotBase.Call($"cart SetAngleBias {(float)finalBias}");
                // Only the new increment is printed, not the total bias sent to the cart.
                Console.WriteLine($"角度补偿:{bias}");
            }
            
            _hc.GetStringAsync(@"http://127.0.0.1:4321/saveMap?name=mainmap&fn=Calibration.2dlm").Wait(); //保存地图供后续校正直接使用

            // Relocalization is repeated every two seconds until l_step is at most 2.
            do
            {
                _hc.GetStringAsync(@"http://127.0.0.1:4321/relocalize").Wait();
                Thread.Sleep(2000);
            } while (DetourInterface.getCartLocation().l_step > 2);

            LineTrack track = new LineTrack(new System.Numerics.Vector2(SrcX, SrcY), new System.Numerics.Vector2(DstX, DstY));
            track.CarDirectionBias = 180; //倒车校正
            track.Speed = 0.2f;

            _controller.AddTrack(track);
            var task1 = new DriveTask(_controller.Track(false, CoordinateSystem.world));
            task1.Wait();

            yield return true;
        }
    }
}
