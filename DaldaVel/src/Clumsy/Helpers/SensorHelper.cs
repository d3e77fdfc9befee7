/*
 * Reads sensors looked up by name in the configured layout. FuseLivoxData collects nFrames
 * distinct captures from a 3D lidar and concatenates their points. GetDownBitmap returns one frame
 * from a down camera as a Bitmap.
 */
using ClumsyCore.Interfaces;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Camera;
using ClumsyCore.Types;
using ClumsyDance.Sensors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace DaldaVel.Clumsy.Helpers
{
    public class SensorHelper
    {
        public static List<Vector4> FuseLivoxData(string lidar3dName, int nFrames = 10)
        {
            List<Vector4> pointCloud = new List<Vector4>();
            Component l = (Component)(ClumsyCore.Configuration.conf.layout.FindByName<Lidar3D>(lidar3dName));
            // An unknown lidar name throws, so a caller never gets an empty cloud for a bad name.
            if (l == null)
                throw new Exception("No Lidar3D: " + lidar3dName);
            var s = l.getStatus() as Lidar3D.Lidar3DStat;

            long prev_counter = -1;
            int iteration = 0;
            while (iteration < nFrames)
            {
                var frame = s.lastCapture;
                // A new capture is recognized by a changed counter, polled every 30 ms; the loop
                // has no time limit and returns only after nFrames new counters.
                if (frame.counter != prev_counter)
                {
                    prev_counter = frame.counter;
                    iteration++;
                    // Each cart-frame point is paired by index with the intensity of the matching
                    // raw reading, which is stored in W.
                    pointCloud.AddRange(frame.rawXYZ2Cart
                        .Select((p, i) => new Vector4(p, frame.rawAZD[i].intensity)));
                }
                Thread.Sleep(30);
            }
            return pointCloud;
        }

        public static System.Drawing.Bitmap GetDownBitmap(string camName)
        {
            var downcam = (CameraStat)(((Component)ClumsyCore.Configuration.conf.layout.FindByName<DownCamera>(camName)).getStatus());
            return downcam.ObtainFrame().getBitmap();
        }
    }
}
