/*
 * Measures the heading drift left by a calibrating forward drive and turns it into a right wheel
 * speed factor. It then saves the map, waits for relocalisation and drives a line track from
 * (SrcX, SrcY) to (DstX, DstY). Every HTTP call and DriveTask is waited on before the next step,
 * so the single yield comes only after all the work is done.
 */
using System.Collections.Generic;
using System.Net.Http;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Tracks;
using System;
using System.Numerics;
using System.Threading;

namespace DaldaVel.Clumsy.Calibration
{
    /// <summary>
    /// Measures straight-line drift of the differential chassis, corrects the right wheel speed
    /// factor, saves the map, relocalises and drives the line track.
    /// </summary>
    public class DiffWheelChassisCalibration : MovementDefinition
    {
        public float WheelDistance = 700f;
        HttpClient _hc;
        public DifferentialChassis Chassis;

        public float SrcX, SrcY, DstX, DstY;
        private Clumsy.MotionControllers.DiffWheelGeometricController _controller;

        public override IEnumerable<bool> Get()
        {
            _hc = new HttpClient();
            _hc.GetStringAsync("http://127.0.0.1:4321/call?cmd=mainmap.Clear()").Wait();
            // Zeroing the pose makes the location read after the drive the displacement and
            // heading change from the start point.
            _hc.GetStringAsync("http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
            //矫正右轮速度
            PilotBase.Call("cart SetRight 1");
            new DriveTask(new DiffWheelMoveForward() { IsCalibrating = true, Chassis = Chassis, Speed = 0.2f}.Get()).Wait();
            var loc = DetourInterface.getCartLocation();
            // Tolerance is 0.2 of heading.
            if (Math.Abs(loc.th) < 0.2f)
            {

                Console.WriteLine("底盘直线度合格");
            }
            else
            {
                Console.WriteLine("底盘直线度不合格");
                // s is the straight distance from the origin. For example, s 5000, WheelDistance
                // 700 and th 36 give 4930/5070, about 0.972, as the new factor.
                var s = Math.Sqrt(loc.x * loc.x + loc.y * loc.y);
                var th = loc.th;
                //差速驱动向左转,左轮速度大,右轮速度小
                var bias = (s - (WheelDistance * th / 360.0)) / (s + (WheelDistance * th / 360.0));
                PilotBase.Call($"cart SetRight {(float)bias}");
                Console.WriteLine($"右轮速度补偿:{bias}");
            }

            //最后用绝对定位保存一下图，供后续校准直角和雷达使用
            _hc.GetStringAsync("http://127.0.0.1:4321/saveMap?name=mainmap&fn=Calibration.2dlm").Wait();
            // Loops every 2 s until l_step is at most 2. There is no retry limit.
            do
            {
                _hc.GetStringAsync("http://127.0.0.1:4321/relocalize").Wait();
                Thread.Sleep(2000);
            } while (DetourInterface.getCartLocation().l_step > 2);

            //开始导航
            LineTrack track = new LineTrack(new Vector2(SrcX, SrcY), new Vector2(DstX, DstY));
            track.CarDirectionBias = 180;
            track.Speed = 0.2f;
            // A new controller is built on each Get call, so tracks added in earlier runs are not
            // kept.
            _controller = new Clumsy.MotionControllers.DiffWheelGeometricController { Chassis = Chassis };
            _controller.AddTrack(track);
            var task = new DriveTask(_controller.Track(false, CoordinateSystem.Sensor));
            task.Wait();

            yield return true;
        }
    }
}
