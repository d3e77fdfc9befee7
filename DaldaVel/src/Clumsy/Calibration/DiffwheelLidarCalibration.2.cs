/*
 * Calibrates the front lidar's mounting angle and offset on a differential chassis, then
 * relocalizes and follows a straight track. It reads the vehicle configuration from the local
 * service and drives straight to measure the path's apparent heading, then corrects the lidar
 * angle by that amount. Next it rotates the vehicle ten times, averages where the pose ends up and
 * derives the lidar's x and y from that average. The corrected values go both to the service and
 * to the in-memory configuration.
 */
using ClumsyCore.Pilot;
using ClumsyCore.Sensors.Lidar;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using MedullaCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using ClumsyCore;

namespace DaldaVel.Clumsy.Calibration
{
    public class DiffWheelLidarCalibration: MovementDefinition
    {
        HttpClient _hc;
        public float SrcX;
        public float SrcY;
        public float DstX;
        public float DstY;
        private DiffWheelGeometricController _controller = new DiffWheelGeometricController();
        public DifferentialChassis Chassis;
        public override IEnumerable<bool> Get()
        {
            _hc = new HttpClient();
            //存储车子的位置
            List<double> locationX = new List<double>();
            List<double> locationY = new List<double>();


            //获取车子的配置文件
            var carConfJson = _hc.GetStringAsync("http://127.0.0.1:4321/getConf").Result;
            // The configuration is read once before any change, so the lidar x, y and th used
            // below are the values from before calibration.
            Root carConf = JsonConvert.DeserializeObject<Root>(carConfJson);

            //移动前清空地图，保存地图，订正定位
            _hc.GetStringAsync("http://127.0.0.1:4321/call?cmd=mainmap.Clear()").Wait();
            _hc.GetStringAsync($"http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
            DriveTask task = new DriveTask(new DiffWheelMoveForward { IsCalibrating = true, Speed = 0.2f,Chassis=this.Chassis }.Get());
            task.Wait();
            //行驶结束，计算雷达角度修正补偿
            var dst=DetourInterface.getCartLocation();
            // The path's direction in the pose frame, in degrees; an end point of (5000, 87) gives
            // about 1 degree, and atan of y / x keeps the result within ±90.
            var th = Math.Atan(dst.y / dst.x) / Math.PI*180;
            double lidarTh = carConf.layout.components.Find(c => c.options.name == "frontlidar").options.th;
            // The measured angle is subtracted from the configured lidar angle, so a configured 0
            // and a measured 1 give −1.
            float celibrationTh=(float)(lidarTh-th);
            _hc.GetStringAsync($"http://127.0.0.1:4321/set?path=frontlidar.th&val={celibrationTh}").Wait();
            Console.WriteLine("雷达角度修改完毕");
            Thread.Sleep(1000);

            // Each of the ten turns starts from a pose zeroed at the origin, followed by a 500 ms
            // wait for the mapping to settle.
            for (int i = 0; i < 10; i++)
            {
                //每次旋转前清空建图
                _hc.GetStringAsync($"http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
                //建图会修改位置，故需要等待一小会
                Thread.Sleep(500);
                // With AngleToRotate left at 0, the turn targets the absolute heading 180 relative
                // to the zeroed pose.
                task = new DriveTask(new DiffWheelRotateInPlace
                {
                    AngleTarget = 180,
                    ThetaReader = () => (float)DetourInterface.getCartLocation().th,
                    Chassis = this.Chassis
                }.Get());
                task.Wait();
                ClumsyCore.Interfaces.Location carLocation = DetourInterface.getCartLocation();
                locationX.Add(carLocation.x);
                locationY.Add(carLocation.y);
                Thread.Sleep(100);
            }
            double averageX = locationX.Average();
            double averageY = locationY.Average();
            double lidarX= carConf.layout.components.Find(c => c.options.name == "frontlidar").options.x;
            double lidarY= carConf.layout.components.Find(c => c.options.name == "frontlidar").options.y;
            //校准前雷达位置-车子旋转重心位置，故需要取反后除以2
            float celibrationX = (float)(lidarX- averageX*0.5);
            float celibrationY=(float)(lidarY-averageY*0.5);
            _hc.GetStringAsync($"http://127.0.0.1:4321/set?path=frontlidar.x&val={celibrationX}").Wait();
            _hc.GetStringAsync($"http://127.0.0.1:4321/set?path=frontlidar.y&val={celibrationY}").Wait();
            // The same values are copied into the in-memory layout, so later code sees the
            // corrected pose without reloading the configuration.
            Lidar2D clumsyLidar = Configuration.conf.layout.FindByName<Lidar2D>("frontlidar");
            clumsyLidar.x = celibrationX;
            clumsyLidar.y = celibrationY;
            clumsyLidar.th = celibrationTh;
            Console.WriteLine("雷达校准完毕");
            //移动完毕后订正定位并保存地图，以此地图为基础进行下一步巡线任务
            _hc.GetStringAsync("http://127.0.0.1:4321/saveMap?name=mainmap&fn=Calibration.2dlm").Wait();
            do
            {
                _hc.GetStringAsync($"http://127.0.0.1:4321/relocalize").Wait();
                //下面这行是为了等待位置重定位完摧毁链接，否则会报错
                Thread.Sleep(2000);
            } while (DetourInterface.getCartLocation().l_step > 2);
            LineTrack track = new LineTrack(new Vector2(SrcX, SrcY), new Vector2(DstX, DstY));
            track.CarDirectionBias = 180;
            track.Speed = 0.2f; 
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
