/*
 * Drives a mapping routine by sending commands to a local HTTP control service between driving
 * legs. Three small steps pause or resume odometry, switch a graph optimizer flag, and pin the
 * cart's current pose as a labelled location. BuildGtexMap chains these steps with three straight
 * legs: the given line, a copy offset to one side driven in reverse, and a copy offset to the
 * other side driven forward. After each leg it pauses odometry, re-anchors the pose and enables
 * the optimizer for two seconds. Every step runs through DriveTask(...).Wait(), so the steps run
 * strictly in the order written in Get.
 */
using ClumsyCore;
using ClumsyCore.Codegen;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace DaldaVel.Clumsy
{
    /// <summary>
    /// Each Get creates a new HttpClient and starts a GET without awaiting it, then yields once.
    /// Finishing the step therefore does not mean the service has handled the request.
    /// </summary>
    class OdometryControl : MovementDefinition
    {
        /// <summary>
        /// false sends pause and true sends resume; the field defaults to false, so an unset
        /// instance pauses odometry.
        /// </summary>
        public bool IsOpen;
        System.Net.Http.HttpClient _hc;
        public override IEnumerable<bool> Get()
        {
            _hc = new System.Net.Http.HttpClient();

            if (!IsOpen)
            {
                // Only the pause or the resume request is sent per call, never both.
                _hc.GetStringAsync($"http://127.0.0.1:4321/call?cmd=odometry_1.pause()");
            }
            else
            {
                _hc.GetStringAsync($"http://127.0.0.1:4321/call?cmd=odometry_1.resume()");
            }

            yield return true;
        }
    }

    /// <summary>
    /// Each Get makes one request that sets the optimizer's Use setting from IsOpen, without
    /// waiting for the reply.
    /// </summary>
    class GraphOptimizer : MovementDefinition
    {
        public bool IsOpen;
        System.Net.Http.HttpClient _hc;
        public override IEnumerable<bool> Get()
        {
            _hc = new System.Net.Http.HttpClient();

            // bool.ToString gives "True" or "False", and ToLower turns that into the lowercase
            // "true" or "false" sent as the value.
            _hc.GetStringAsync("http://127.0.0.1:4321/set?path=graphoptimizer.Use&val=" + IsOpen.ToString().ToLower());

            yield return true;
        }


    }

    /// <summary>
    /// Resumes odometry and then posts the pose read at the start of the step as a labelled
    /// location.
    /// </summary>
    class LockKeyFrame : MovementDefinition
    {
        System.Net.Http.HttpClient _hc;
        public override IEnumerable<bool> Get()
        {
            _hc = new System.Net.Http.HttpClient();

            // The pose is read before any request, so the location sent is where the cart stood
            // when the step began, not after odometry resumes.
            var lastPos = ClumsyCore.Interfaces.DetourInterface.getCartLocation();

            _hc.GetStringAsync($"http://127.0.0.1:4321/call?cmd=odometry_1.resume()");
            // The resume request is not awaited, so this one-second pause gives it time to land
            // before setLocation is sent.
            System.Threading.Thread.Sleep(1000);
            // Unlike the other requests this one is waited on, so the step completes only after
            // the service answers.
            _hc.GetStringAsync($"http://127.0.0.1:4321/setLocation?x={lastPos.x}&y={lastPos.y}&th={lastPos.th}&label=true").Wait();

            yield return true;
        }
    }

    public class BuildGtexMap : MovementDefinition
    {
        public float SrcX, SrcY, DstX, DstY;
        public Func<DaldaVel.Clumsy.MotionControllers.AbstractGeometricController> Controller = null;


        /// <summary>
        /// Returns (-dy, dx) scaled to the requested length, the normal turned +90 degrees from the
        /// segment. Example: start (0,0), end (100,0), distance 75 gives (0,75). Start and end must
        /// differ, since the length is a divisor.
        /// </summary>
        private static OpenCvSharp.Point GetPerpendicularVector(OpenCvSharp.Point start, OpenCvSharp.Point end, double distance)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);

            double unitDx = -dy * (distance / length);
            double unitDy = dx * (distance / length);

            return new OpenCvSharp.Point(unitDx, unitDy);
        }

        /// <summary>
        /// Shifts both endpoints by the normal for the left copy and by its negative for the right
        /// copy. Example: (0,0)-(100,0) with 75 gives left (0,75)-(100,75) and right
        /// (0,-75)-(100,-75).
        /// </summary>
        private static void MoveLineSegment(OpenCvSharp.Point start, OpenCvSharp.Point end, double distance,
            out OpenCvSharp.Point newStartLeft, out OpenCvSharp.Point newEndLeft, out OpenCvSharp.Point newStartRight, out OpenCvSharp.Point newEndRight)
        {

            OpenCvSharp.Point perpendicularVector = GetPerpendicularVector(start, end, distance);
            newStartLeft = new OpenCvSharp.Point(start.X + perpendicularVector.X, start.Y + perpendicularVector.Y);
            newEndLeft = new OpenCvSharp.Point(end.X + perpendicularVector.X, end.Y + perpendicularVector.Y);

            newStartRight = new OpenCvSharp.Point(start.X - perpendicularVector.X, start.Y - perpendicularVector.Y);
            newEndRight = new OpenCvSharp.Point(end.X - perpendicularVector.X, end.Y - perpendicularVector.Y);
        }



        public override IEnumerable<bool> Get()
        {
            // The optimizer is switched off before the first leg and switched back on only once
            // the pose has been re-anchored.
            new DriveTask(new GraphOptimizer { IsOpen = false }.Get()).Wait();




            System.Func<DaldaVel.Clumsy.MotionControllers.AbstractGeometricController> tracker = Controller;

            // The first leg follows the given line from source to destination at speed 0.2 in
            // world coordinates.
            DaldaVel.Clumsy.Tracks.LineTrack track = new Tracks.LineTrack(new System.Numerics.Vector2(SrcX, SrcY), new System.Numerics.Vector2(DstX, DstY));
            track.Speed = 0.2f;
            var trc = tracker();
            trc.AddTrack(track);
            new DriveTask(trc.Track(false, ClumsyCore.Utilities.CoordinateSystem.World)).Wait();


            // Post-leg sequence, repeated after every leg: pause odometry, wait one second, resume
            // and set the location, then enable the optimizer for two seconds.
            new DriveTask(new OdometryControl { IsOpen = false }.Get()).Wait();
            System.Threading.Thread.Sleep(1000);
            new DriveTask(new LockKeyFrame().Get()).Wait();

            new DriveTask(new GraphOptimizer { IsOpen = true }.Get()).Wait();
            System.Threading.Thread.Sleep(2000);


            // OpenCvSharp.Point holds integer coordinates, so the float endpoints and the offset
            // copies are stored as whole numbers.
            var start = new OpenCvSharp.Point(SrcX, SrcY);
            var end = new OpenCvSharp.Point(DstX, DstY);


            MoveLineSegment(start, end, 75, out var newStartLeft, out var newEndLeft,out var newStartRight, out var newEndRight);
            new DriveTask(new GraphOptimizer { IsOpen = false }.Get()).Wait();

            // The left copy is driven from its end back to its start, and only this leg sets
            // CarDirectionBias to 180.
            var trackerLeft = Controller();
            DaldaVel.Clumsy.Tracks.LineTrack trackLeft = new Tracks.LineTrack(new System.Numerics.Vector2((float)newEndLeft.X, (float)newEndLeft.Y), new System.Numerics.Vector2((float)newStartLeft.X, (float)newStartLeft.Y));
            trackLeft.Speed = 0.2f;
            trackLeft.CarDirectionBias = 180f;
            trackerLeft.AddTrack(trackLeft);
            new DriveTask(trackerLeft.Track(false, ClumsyCore.Utilities.CoordinateSystem.World)).Wait();


            new DriveTask(new OdometryControl { IsOpen = false }.Get()).Wait();
            System.Threading.Thread.Sleep(1000);
            new DriveTask(new LockKeyFrame().Get()).Wait();

            new DriveTask(new GraphOptimizer { IsOpen = true }.Get()).Wait();
            System.Threading.Thread.Sleep(2000);

            new DriveTask(new GraphOptimizer { IsOpen = false }.Get()).Wait();


            // tracker holds the same delegate as Controller, so this leg also gets a new
            // controller; it runs the right copy from start to end.
            var trackerRight = tracker();
            DaldaVel.Clumsy.Tracks.LineTrack trackRight = new Tracks.LineTrack(new System.Numerics.Vector2((float)newStartRight.X, (float)newStartRight.Y), new System.Numerics.Vector2((float)newEndRight.X, (float)newEndRight.Y));
            trackRight.Speed = 0.2f;
            trackerRight.AddTrack(trackRight);
            new DriveTask(trackerRight.Track(false, ClumsyCore.Utilities.CoordinateSystem.World)).Wait();


            new DriveTask(new OdometryControl { IsOpen = false }.Get()).Wait();
            System.Threading.Thread.Sleep(1000);
            new DriveTask(new LockKeyFrame().Get()).Wait();
            new DriveTask(new GraphOptimizer { IsOpen = true }.Get()).Wait();
            System.Threading.Thread.Sleep(2000);

            // Yields once, after all three legs and their post-leg sequences have finished.
            yield return true;
        }
    }
}
