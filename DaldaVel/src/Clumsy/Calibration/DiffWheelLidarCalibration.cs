/*
 * Calibrates the front lidar pose on a differential chassis and then drives a test line. It resets
 * the pose, drives straight, and subtracts the heading of the end point from the lidar's th. It
 * then makes ten 180° turns from a reset pose and shifts the lidar's x and y by half of the mean
 * drift. The new pose goes to both the service and Configuration.conf. Finally it saves the map,
 * relocalizes until l_step is 2 or less, and follows the Src to Dst line. Every step blocks with
 * Wait or Thread.Sleep, so the first pull does all the work.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Tracks;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading;

namespace DaldaVel.Clumsy.Calibration
{
    public class DiffWheelLidarCalibration : MovementDefinition
    {
        HttpClient _hc;

        public float SrcX, SrcY, DstX, DstY;
        private Clumsy.MotionControllers.DiffWheelGeometricController _controller;
        public DifferentialChassis Chassis;

        public override IEnumerable<bool> Get()
        {
            _hc = new HttpClient();
            List<double> xList = new List<double>();
            List<double> yList = new List<double>();
            var v = JsonConvert.DeserializeObject<Root>(_hc.GetStringAsync("http://127.0.0.1:4321/getConf").Result);

            // Calculate
            _hc.GetStringAsync("http://127.0.0.1:4321/call?cmd=mainmap.Clear()").Wait();
            _hc.GetStringAsync("http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
            new DriveTask(new DiffWheelMoveForward() { IsCalibrating = true, Speed = 0.2f, Chassis = Chassis }.Get()).Wait();
            var loc = DetourInterface.getCartLocation();
            // The heading of the end point after the straight run, in degrees, is taken as the
            // lidar's yaw error. For example, x=5000 and y=87 give about 1.0°.
            var th = Math.Atan(loc.y / loc.x) / Math.PI * 180;
            // The configuration must contain a component whose options.name is frontlidar.
            // Otherwise Find returns null and the dereference throws.
            float newTh = (float)(v.layout.components.Find(c => c.options.name == "frontlidar").options.th - th);

            _hc.GetStringAsync($"http://127.0.0.1:4321/set?path=frontlidar.th&val={newTh}").Wait();
            Console.WriteLine("雷达角度修改完毕");

            //更换成矫正后的th重新计算

            Thread.Sleep(1000);
            // Each pass resets the pose to the origin, turns to a target heading of 180° and
            // records where the reported position ended up.
            for (int i = 0; i < 10; i++)
            {
                // get drifted location
                _hc.GetStringAsync("http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
                Thread.Sleep(500);
                new DriveTask(new DiffWheelRotateInPlace() { AngleTarget = 180, ThetaReader = () => (float)DetourInterface.getCartLocation().th, Chassis = Chassis }.Get()).Wait();
                var absolutePoint = DetourInterface.getCartLocation();
                xList.Add(absolutePoint.x);
                yList.Add(absolutePoint.y);
                Thread.Sleep(100);
            }
            var xBias = xList.Average();
            var yBias = yList.Average();
            var oldX = v.layout.components.Find(c => c.options.name == "frontlidar").options.x;
            var oldY = v.layout.components.Find(c => c.options.name == "frontlidar").options.y;
            // Half of the mean drift is subtracted. For example, mean end positions of 40 and -10
            // move x by -20 and y by +5.
            var newX = (float)(oldX - xBias * 0.5);
            var newY = (float)(oldY - yBias * 0.5);

            // These values are sent to the service and also written into Configuration.conf below,
            // so the running process uses the same corrected pose.
            _hc.GetStringAsync($"http://127.0.0.1:4321/set?path=frontlidar.x&val={newX}").Wait();
            _hc.GetStringAsync($"http://127.0.0.1:4321/set?path=frontlidar.y&val={newY}").Wait();

            ((LayoutDefinition.Component)Configuration.conf.layout.FindByName<ClumsyCore.Sensors.Lidar.Lidar2D>("frontlidar")).x = newX;
            ((LayoutDefinition.Component)Configuration.conf.layout.FindByName<ClumsyCore.Sensors.Lidar.Lidar2D>("frontlidar")).y = newY;
            ((LayoutDefinition.Component)Configuration.conf.layout.FindByName<ClumsyCore.Sensors.Lidar.Lidar2D>("frontlidar")).th = newTh;

            Console.WriteLine("雷达校准完毕");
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
            // Follows the Src to Dst line with a CarDirectionBias of 180 and a speed of 0.2, in
            // sensor coordinates. Wait blocks until tracking ends.
            track.CarDirectionBias = 180;
            track.Speed = 0.2f;
            _controller = new Clumsy.MotionControllers.DiffWheelGeometricController { Chassis = Chassis };
            _controller.AddTrack(track);
            var task = new DriveTask(_controller.Track(false, ClumsyCore.Utilities.CoordinateSystem.Sensor));
            task.Wait();



            yield return true;
        }
    }
}
