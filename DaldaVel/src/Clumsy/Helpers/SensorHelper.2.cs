/*
 * Reads sensors looked up by name in the configuration layout: it gathers the points of several
 * distinct 3D lidar frames into one list, and grabs a single bitmap from a down camera.
 */
namespace DaldaVel.Clumsy.Helpers
{
    using static ClumsyCore.Configuration;
    using ClumsyCore.Sensors.Camera;
    using ClumsyDance.Sensors;
    using FundamentalLib;
    using OpenCvSharp;
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Threading;

    public class SensorHelper
    {
        public static System.Collections.Generic.List<System.Numerics.Vector4> FuseLivoxData(string lidar3dName, int nFrames = 10)
        {
            var allpoints = new System.Collections.Generic.List<System.Numerics.Vector4>();
            var lidar = conf.layout.FindByName<Lidar3D>(lidar3dName);
            // A missing name throws rather than returning an empty list.
            if (lidar == null) throw new Exception("No Lidar3D: " + lidar3dName);
            var status = (lidar.getStatus() as Lidar3D.Lidar3DStat);
            long lastCounter = -1;
            DateTime t0 = DateTime.Now;
            int captureCount = 0;
            // A frame counts only when the capture counter changes, so polling every 30 ms never
            // adds a frame twice; the loop ends only on reaching nFrames.
            while (captureCount < nFrames)
            {
                var lidarFrame = status.lastCapture;
                if (lidarFrame.counter != lastCounter)//一帧内完成融合
                {
                    lastCounter = lidarFrame.counter;
                    t0 = DateTime.Now;
                    captureCount++;
                    // Each Cartesian point is paired by index with the rawAZD intensity, giving X,
                    // Y, Z with intensity as W.
                    allpoints.AddRange(lidarFrame.rawXYZ2Cart.Select((p, i) => new System.Numerics.Vector4(p, lidarFrame.rawAZD[i].intensity)));
                }
                Thread.Sleep(30);
            }
            return allpoints;
        }

        public static System.Drawing.Bitmap GetDownBitmap(string camName)
        {
            DownCamera cam = conf.layout.FindByName<DownCamera>(camName);
            var stat = (CameraStat)cam.getStatus();
            var frame = stat.ObtainFrame();
            var b = frame.getBitmap();
            return b;
        }
    }
}
