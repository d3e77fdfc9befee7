/*
 * Checks whether a differential chassis drives straight and, if it does not, sets a right-wheel
 * speed factor. It then relocalizes on the map built during that run and follows a straight track
 * from (SrcX, SrcY) to (DstX, DstY). Every step runs synchronously in the first enumeration step,
 * blocking on each HTTP call and drive task.
 */
using CommonUsage.Chassis;
using ClumsyCore;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using DaldaVel.Clumsy.MotionControllers;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using ClumsyCore.Movements.Chassis;
using DaldaVel.Clumsy.Tracks;
using ClumsyCore.Pilot;
using System.Net.Http;

namespace DaldaVel.Clumsy.Calibration
{
    public class DiffWheelChassisCalibration : MovementDefinition
    {
        HttpClient _hc;
        /// <summary>
        /// Track width, in the same unit as the positions, used in the drift compensation.
        /// </summary>
        public float WheelDistance = 700;
        public DifferentialChassis Chassis;
        public float SrcX;
        public float SrcY;
        public float DstX;
        public float DstY;
        private DiffWheelGeometricController _controller = new DiffWheelGeometricController();
        public override IEnumerable<bool> Get()
        {
            _hc = new HttpClient();
            // Clearing the map and zeroing the pose start the forward run at the origin with
            // heading 0, so the final th is the heading drift.
            _hc.GetStringAsync($"http://127.0.0.1:4321/call?cmd=mainmap.Clear()").Wait();
            _hc.GetStringAsync($"http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
            // The factor is reset to 1 before the test so that the measured drift is not already
            // compensated.
            PilotBase.Call($"cart SetRight 1");
            DriveTask task = new DriveTask(new DiffWheelMoveForward { IsCalibrating = true, Chassis = this.Chassis, Speed = 0.2f }.Get());
            task.Wait();
            Location lastPos = DetourInterface.getCartLocation();
            // A final heading within ±0.2 passes; otherwise the factor below is computed from the
            // distance and the drift.
            if (Math.Abs(lastPos.th) < 0.2f)
                Console.WriteLine("底盘直线度合格");
            else
            {
                Console.WriteLine("底盘直线度不合格");
                var dist = Math.Sqrt(lastPos.x * lastPos.x + lastPos.y * lastPos.y);
                var angle = lastPos.th;
                // Ratio of the two wheel paths, from the distance and the heading drift (each wheel's
                // path differs by the arc WheelDistance * angle * π / 360), e.g. dist 5000,
                // WheelDistance 700, angle 36 gives 4780/5220, about 0.916.
                var actualFac = (dist - WheelDistance * angle * Math.PI / 360) / (dist + WheelDistance * angle * Math.PI / 360);
                PilotBase.Call($"cart SetRight {(float)actualFac}");
                Console.WriteLine($"右轮速度补偿:{actualFac}");
            }
            // The map built during the forward run is saved for the relocalization and the track
            // that follow.
            _hc.GetStringAsync("http://127.0.0.1:4321/saveMap?name=mainmap&fn=Calibration.2dlm").Wait();
            //为了规避在直线度测试时任务执行过早导致的定位错误情况，在这里重新订正定位和保存地图
            do
            {
                // Relocalization repeats every two seconds until l_step drops to 2 or below.
                _hc.GetStringAsync($"http://127.0.0.1:4321/relocalize").Wait();
                //下面这行是为了等待位置重定位完摧毁链接，否则会报错
                Thread.Sleep(2000);
            } while (DetourInterface.getCartLocation().l_step > 2);
            LineTrack track = new LineTrack(new Vector2(SrcX, SrcY), new Vector2(DstX, DstY));
            track.CarDirectionBias = 180;
            track.Speed = 0.2f ;//车转速
            _controller.Chassis = Chassis;
            _controller.BaseSpeed = Configuration.conf.basicSpeed;
            _controller.AddTrack(track);
            //静态轨迹规划
            task = new DriveTask(_controller.Track(false, CoordinateSystem.OpenCV));
            task.Wait();
            yield return true;
        }
    }
}
