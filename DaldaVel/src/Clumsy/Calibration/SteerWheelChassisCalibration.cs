/*
 * Checks whether a single-steer chassis travels straight and corrects its steering bias if not. It
 * clears the map, resets the pose and drives forward. If the final heading is off by 0.2 or more,
 * it computes a compensating angle from WheelDistance, the heading and the distance travelled, and
 * sends it through PilotBase.Call. It then saves the map, relocalizes until l_step is 2 or less,
 * and follows the Src to Dst line.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Tracks;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Numerics;
using System.Threading;

namespace DaldaVel.Clumsy.Calibration
{
    public class SteerWheelChassisCalibration : MovementDefinition
    {
        public float WheelDistance = 700f;

        public float AngleBias = 0f;

        public float SrcX, SrcY, DstX, DstY;

        HttpClient _hc;
        public SingleSteerChassis Chassis;

        private Clumsy.MotionControllers.SteerWheelGeometricController _controller;

        public override IEnumerable<bool> Get()
        {
            _hc = new HttpClient();
            _hc.GetStringAsync("http://127.0.0.1:4321/call?cmd=mainmap.Clear()").Wait();
            _hc.GetStringAsync("http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
            //矫正
            new DriveTask(new SteerWheelMoveForward() { IsCalibrating = true, Chassis = Chassis }.Get()).Wait();
            var loc = DetourInterface.getCartLocation();
            // A heading error under 0.2 counts as straight, and the steering bias is left
            // unchanged.
            if (Math.Abs(loc.th) < 0.2f)
            {
                Console.WriteLine("底盘直线度合格");
            }
            else
            {
                Console.WriteLine("底盘直线度不合格");
                // s is the straight-line distance from the reset origin to the stop point, used as
                // the travel in the angle formula.
                var s = Math.Sqrt(loc.x * loc.x + loc.y * loc.y);
                var th = loc.th;
                // th is converted from degrees, and the steering error is in degrees, as the bias
                // is. For example, WheelDistance=700, th=2 and s=5000 give atan(24.43/5000) ≈ 0.28°.
                var angle = Math.Atan((WheelDistance * (th * Math.PI / 180)) / s) * 180 / Math.PI;
                // 所以我们需要增加一个补偿值来补偿这个角度: a drift to the left (th > 0) takes the wheel back right
                var finalAngleBias = AngleBias - angle;
                // The bias sent is worked out from the AngleBias field, which defaults to 0,
                // rather than read back from the chassis.
                PilotBase.Call($"cart SetAngleBias {(float)finalAngleBias}");
                Console.WriteLine($"角度补偿:{angle}");
            }

            //最后用绝对定位保存一下图，供后续校准直角和雷达使用
            _hc.GetStringAsync("http://127.0.0.1:4321/saveMap?name=mainmap&fn=Calibration.2dlm").Wait();
            // Relocalization against the saved map repeats every 2 s until l_step is 2 or less.
            // There is no retry limit.
            do
            {
                _hc.GetStringAsync("http://127.0.0.1:4321/relocalize").Wait();
                Thread.Sleep(2000);
            } while (DetourInterface.getCartLocation().l_step > 2);

            //开始导航
            LineTrack track = new LineTrack(new Vector2(SrcX, SrcY), new Vector2(DstX, DstY));
            track.CarDirectionBias = 180;
            track.Speed = 0.2f;
            // Unlike the differential version, the controller's BaseSpeed here comes from
            // Configuration.conf.basicSpeed.
            _controller = new Clumsy.MotionControllers.SteerWheelGeometricController { Chassis = Chassis, BaseSpeed = Configuration.conf.basicSpeed };
            _controller.AddTrack(track);
            var task = new DriveTask(_controller.Track(false, CoordinateSystem.Sensor));
            task.Wait();
            yield return true;

        }
    }
}
