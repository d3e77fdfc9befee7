/*
 * Checks the path-following controllers and the track geometry they follow. LocalisedVehicle
 * integrates a chassis's commanded speeds into a cart pose on a background thread and publishes
 * the sensor's pose through DetourInterface.Pose, so a controller running in a DriveTask sees its
 * own motion. FollowsALineThenAnArc drives each chassis type over the same line and arc and checks
 * the end point. CurvatureProbe steps a controller's Track enumeration by hand to catch the
 * curvature limits it would use. The remaining tests call tracks, the magnet controller and the
 * helper functions directly, with fixed inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using CommonUsage.Chassis;
using CommonUsage.Geometries;
using DaldaVel.Clumsy;
using DaldaVel.Clumsy.Helpers;
using DaldaVel.Clumsy.MotionControllers;
using ClumsyDance.ClumsyWalk.Detectors;
using DaldaVel.Clumsy.Tracks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The test plays the vehicle and its lidar localisation: the chassis moves the cart, with time
    /// running scale times faster (turnScale for turning), and the host pose tells where a sensor
    /// mounted on the cart at mount is, in the frame the localisation service last set.
    /// </summary>
    sealed class LocalisedVehicle : IDisposable
    {
        /// <summary>
        /// The cart's own pose. Its x and y are in millimetres, as the expected end points of the
        /// line-and-arc tests show.
        /// </summary>
        public Tuple<float, float, float> Cart = Tuple.Create(0f, 0f, 0f);
        /// <summary>
        /// Ties the cart's coordinates to the localisation frame. It is recomputed whenever
        /// something other than this thread writes the pose.
        /// </summary>
        Tuple<float, float, float> _frame = Tuple.Create(0f, 0f, 0f);
        (float, float, float) _written;
        volatile bool _running = true;

        public LocalisedVehicle(AbstractChassis chassis, float scale, Tuple<float, float, float> mount = null, float turnScale = 0)
        {
            mount ??= Tuple.Create(0f, 0f, 0f);
            LocalisationService.Start();
            // The shared pose starts at zero, with l_step zero, before the thread begins.
            var pose = DetourInterface.Pose;
            (pose.x, pose.y, pose.th, pose.l_step) = (0, 0, 0, 0);
            new Thread(() =>
            {
                var last = DateTime.Now;
                while (_running)
                {
                    Thread.Sleep(5);
                    // dt is measured rather than fixed, so motion follows real time. At scale 1,
                    // Vx 0.5 moves the cart 2.5 mm over a 5 ms pass.
                    float dt = (float)(DateTime.Now - last).TotalSeconds;
                    last = DateTime.Now;
                    var v = chassis.GetCarSpeed(true);
                    // Speeds times 1000 give millimetres per second. The step is added to the cart
                    // pose through Transform2D, and turning uses turnScale whenever it is
                    // positive.
                    Cart = ClumsyCore.Utilities.LessMath.Transform2D(Cart, Tuple.Create(v.Vx * 1000 * dt * scale, v.Vy * 1000 * dt * scale, v.Vw * dt * (turnScale > 0 ? turnScale : scale)));
                    var sensor = ClumsyCore.Utilities.LessMath.Transform2D(Cart, mount);
                    if ((pose.x, pose.y, pose.th) != _written) // the service set the location
                        _frame = ClumsyCore.Utilities.LessMath.ReverseTransform(sensor, Tuple.Create(pose.x, pose.y, pose.th));
                    // After a set, _frame is rebuilt from the set pose and the sensor, so the
                    // reported pose carries on from the value the service set.
                    var seen = ClumsyCore.Utilities.LessMath.SolveTransform2D(_frame, sensor);
                    (pose.x, pose.y, pose.th) = _written = (seen.Item1, seen.Item2, seen.Item3);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The loop ends on its next pass. The thread is a background one and cannot keep the
        /// process alive.
        /// </summary>
        public void Dispose() => _running = false;
    }

    /// <summary>A controller that only notes the curvature limits it is handed on the arc.</summary>
    class CurvatureProbe : AbstractGeometricController
    {
        /// <summary>
        /// Stays null until a step runs with an arc first among the remaining tracks.
        /// </summary>
        public CurvatureInfo OnArc;

        protected override void PerformGoing(float sendSpeed, int direction, float remainDistance, bool stopAndGo,
            List<AbstractTrack> remainTracks, CurvatureInfo curvature, ClumsyCore.Utilities.CoordinateSystem coordinateSystem)
        {
            if (remainTracks[0] is CircularArcTrack) OnArc = curvature;
        }
    }

    public class NavigationTests
    {
        internal static MultiWheelChassis FourWheels()
        {
            // Acceleration, deceleration and top speed are all 1, as for the other chassis built
            // in these tests.
            var chassis = new MultiWheelChassis { AccPerSecond = 1, DeAccPerSecond = 1, MaxSpeed = 1 };
            // The four wheels sit at the corners of a 1200 by 800 rectangle around the centre.
            foreach (var p in new[] { new Vector2(600, 400), new Vector2(600, -400), new Vector2(-600, 400), new Vector2(-600, -400) })
            {
                float speed = 0, angle = 0;
                // Each wheel's setters write locals that its getters read back, so commanded speed
                // and angle take effect at once. Steering is limited to ±170.
                chassis.AddWheel(new SteerWheel(p, -170, 170, v => speed = v, () => speed, a => angle = a, () => angle));
            }
            chassis.Initialize();
            return chassis;
        }

        /// <summary>The controller drives the vehicle along a 1 m line and a quarter arc of 1 m radius.</summary>
        static void FollowsALineThenAnArc(AbstractChassis chassis, AbstractGeometricController controller)
        {
            using var vehicle = new LocalisedVehicle(chassis, 1);
            controller.Chassis = chassis;
            controller.BaseSpeed = 0.5f;
            int finished = 0;
            // The arc around (1000, 1000) with radius 1000 runs from -90 to 0. It starts at (1000,
            // 0), where the line ends, and ends at (2000, 1000), the point checked below.
            foreach (var track in new AbstractTrack[] { new LineTrack(new Vector2(0, 0), new Vector2(1000, 0)), new CircularArcTrack(new Vector2(1000, 1000), 1000, -90, 0, 1) })
            {
                track.Speed = 0.5f;
                // finished counts the tracks whose Finish ran; both must have run within the 30
                // seconds.
                track.Finish = () => finished++;
                controller.AddTrack(track);
            }
            var task = new Thread(() => new DriveTask(controller.Track()).Wait());
            task.Start();
            Assert.True(task.Join(TimeSpan.FromSeconds(30)) && finished == 2);
            Assert.InRange(vehicle.Cart.Item1, 1950, 2050);
            Assert.InRange(vehicle.Cart.Item2, 950, 1050);
        }

        [Fact]
        public void MultiWheelControllerFollowsALineThenAnArcToTheEnd() =>
            FollowsALineThenAnArc(FourWheels(), new MultiWheelGeometricController());

        [Fact]
        public void DifferentialControllerFollowsALineThenAnArcToTheEnd()
        {
            float l = 0, r = 0;
            var chassis = new DifferentialChassis { AccPerSecond = 1, DeAccPerSecond = 1, MaxSpeed = 1 };
            // The left and right wheels sit 300 either side of the centre.
            chassis.SetLeftRightWheels(new Wheel(new Vector2(0, 300), v => l = v, () => l), new Wheel(new Vector2(0, -300), v => r = v, () => r));
            chassis.Initialize();
            FollowsALineThenAnArc(chassis, new DiffWheelGeometricController());
        }

        [Fact]
        public void SteerControllerFollowsALineThenAnArcToTheEnd()
        {
            float speed = 0, angle = 0;
            var chassis = new SingleSteerChassis { AccPerSecond = 1, DeAccPerSecond = 1, MaxSpeed = 1 };
            // A single steer wheel 1000 ahead of the centre, limited to ±90.
            chassis.SetSteerWheel(new SteerWheel(new Vector2(1000, 0), -90, 90, v => speed = v, () => speed, a => angle = a, () => angle));
            chassis.Initialize();
            FollowsALineThenAnArc(chassis, new SteerWheelGeometricController());
        }

        [Fact]
        public void CurvatureChangeLimitFollowsTheChangeNotTheCurvature()
        {
            var probe = new CurvatureProbe { Chassis = FourWheels(), BaseSpeed = 0.5f };
            probe.AddTrack(new LineTrack(new Vector2(0, 0), new Vector2(300, 0)));
            // A half circle around (300, 500) with radius 500, running from (300, 0) over to (300,
            // 1000). Its length is 500π, about 1571, so (800, 500) heading 90 is its midpoint.
            probe.AddTrack(new CircularArcTrack(new Vector2(300, 500), 500, -90, 90, 1));
            // Halfway round the arc, 785 mm from either end, the curvature does not change.
            DetourInterface.locationGetter = () => new Location { x = 800, y = 500, th = 90 };
            try
            {
                using var steps = probe.Track().GetEnumerator();
                // Steps the enumeration by hand, at most 200 times, stopping as soon as the probe
                // has seen the arc.
                for (int i = 0; i < 200 && probe.OnArc == null && steps.MoveNext(); i++) { }
            }
            finally { DetourInterface.locationGetter = null; }
            // A radius of 500 mm gives a curvature of 1 / 0.5 m, which is 2.
            Assert.Equal(2, probe.OnArc.MaxCurva, 3);
            Assert.True(probe.OnArc.SpeedLimitCurvaDiff > 10); // acc / curvature would give 0.26
            // Near the route's end the forward window still sees a curve ahead.
            Assert.Equal(new[] { 5f, 5f, 5f, 0f }, AbstractGeometricController.GetMaxSlidingWindow(new[] { 0f, 0f, 5f, 0f }, 3));
        }

        [Fact]
        public void TracksAnswerPositionHeadingCurvatureAndLength()
        {
            var line = new QrLineTrack(new Vector2(0, 0), new Vector2(1000, 0), 1, 2);
            // The point 30 beside the line at 400 projects to (400, 0), with heading 0, offset 30
            // and 400 along the line.
            Assert.Equal((new Vector2(400, 0), 0f, 30f, 400f), line.QueryTangentPoint(new Vector2(400, 30)));
            Assert.Equal((1000f, 0f, 2), (line.Length(), line.QueryCurvature(500), line.DstTag));

            // Centre (0, 1000), radius 1000, from -90 to 0: a quarter circle from the origin to
            // (1000, 1000), 500π long, with curvature 1 per metre.
            var arc = new CircularArcTrack(new Vector2(0, 1000), 1000, -90, 0, 1);
            Assert.True(Vector2.Distance(arc.Src, Vector2.Zero) < 1e-3);
            Assert.Equal((0f, 90f), (arc.TangentSrc, arc.TangentDst));
            Assert.Equal(500 * MathF.PI, arc.Length(), 1);
            Assert.Equal(1, arc.QueryCurvature(100));
            Assert.Equal(-100, arc.QueryTangentPoint(new Vector2(-100, 0)).Item4, 1); // on the line before it
            // With EndExtend padding, the point before the start is no longer measured along the
            // line before the arc.
            arc.Padding = Padding.EndExtend;
            Assert.NotEqual(-100, arc.QueryTangentPoint(new Vector2(-100, 0)).Item4, 1);

            var points = new List<Vector2> { new(0, 0), new(1000, 0), new(1000, 1000) };
            var bezier = new BezierTrack(points);
            // With all weights 1, the NURBS over these three control points matches the Bézier
            // curve, so their lengths agree.
            var nurbs = new NurbsTrack(new List<Vector2>(points), new List<float> { 1, 1, 1 });
            Assert.Equal((points[0], points[2]), (bezier.Src, bezier.Dst));
            Assert.Equal((points[0], points[2]), (nurbs.Src, nurbs.Dst));
            Assert.Equal(bezier.Length(), nurbs.Length(), 0);
            // Near (750, 250), halfway round the bend, the heading lies between 44 and 47.
            Assert.InRange(nurbs.QueryTangentPoint(new Vector2(750, 250)).Item2, 44, 47);
            // Weighted, the same control points make a quarter circle of radius 1 m: its ends keep the circle's heading and curvature.
            var quarter = new NurbsTrack(new List<Vector2>(points), new List<float> { 1, MathF.Sqrt(0.5f), 1 });
            Assert.InRange(quarter.TangentDst, 89, 91);
            Assert.Equal(1, quarter.QueryCurvature(0), 1);
            Assert.Equal(1, quarter.QueryCurvature(quarter.Length()), 1);
            // An order's NURBS listed from its far end is turned round with its weights.
            var order = new MultiWheelC.AGV().ProcessTrackTypeInfo(3000, 1000, 0, 0, 3, 4, 0, 0, 1000, 0, 1000, 1000, 3000, 1000, 1, 5, 1, 1);
            // The order lists (0,0), (1000,0), (1000,1000) and (3000,1000) with weights 1, 5, 1,
            // 1. Reversed, the weight 5 stays with (1000,0).
            var turned = new NurbsTrack(new List<Vector2> { new(3000, 1000), new(1000, 1000), new(1000, 0), new(0, 0) }, new List<float> { 1, 1, 5, 1 }, 100);
            Assert.Equal(turned.Length(), order.Length(), 0);
        }

        [Fact]
        public void NaiveMagnetControllerRunsToEachMarkerAndCreepsToTheLast()
        {
            // qr and remain are read by the controller on every step, so changing them between
            // steps plays the markers and distances.
            int qr = -1;
            float remain = 100;
            var sent = new List<float>();
            var done = new List<int>();
            var magnet = new NaiveMagnetController
            {
                SlowSpeed = 0.1f, FinishDistance = 20, ReadQrId = () => qr, ReadQrRemainDistance = () => remain,
                ChassisExecute = (mag, speed) => sent.Add(speed)
            };
            magnet.AddPath(1, 0, 0.5f, false, 5, new LineTrack(new Vector2(0, 0), new Vector2(1000, 0)), null, () => done.Add(1));
            magnet.AddPath(2, 0, 0.5f, true, 7, new LineTrack(new Vector2(1000, 0), new Vector2(2000, 0)), null, () => done.Add(2));
            using var steps = magnet.Track().GetEnumerator();
            // Two steps with no tag read send the first path's speed.
            steps.MoveNext();
            steps.MoveNext();
            Assert.Equal(0.5f, sent[^1]); // cruising to marker 5
            qr = 5;
            // Reading marker 5 finishes path 1 and moves on to path 2.
            steps.MoveNext();
            steps.MoveNext();
            Assert.Equal(new[] { 1 }, done);
            Assert.Equal(0.1f, sent[^1]); // the last run creeps
            qr = 7;
            steps.MoveNext();
            Assert.Equal(0.1f, sent[^1]);
            // 10 is below the FinishDistance of 20, so the next step sends 0, finishes path 2 and
            // ends the enumeration.
            remain = 10;
            Assert.False(steps.MoveNext());
            Assert.Equal((0f, 2), (sent[^1], done[^1]));
        }

        [Fact]
        public void SegmentationControlPicksTheValueOfTheInterval()
        {
            // The string alternates bounds and values. A value holds above its lower bound up to
            // and including its upper one, so 5 and 10 give 1 and 15 gives 2. 0, at the first
            // bound, and 25, past the last, give 0.
            Assert.Equal(new[] { 0f, 1, 1, 2, 0 }, new[] { 0f, 5, 10, 15, 25 }.Select(t => ClumsyTools.SegmentationControl(t, "0,1,10,2,20")));
            // An even count of entries has no closing bound and throws.
            Assert.Throws<ArgumentException>(() => ClumsyTools.SegmentationControl(1, "0,1"));
        }

        [Fact]
        public void MovementHelperPlacesTheTrayAndAveragesDetections()
        {
            DetourInterface.locationGetter = () => new Location { x = 3, y = 2 };
            try
            {
                var tray = MvmtHelper.GuessTrayPos(new ClumsyCore.Utilities.LineSegment(0, 0, 10, 0), 1.5);
                // The tray's Dst is the location (3, 2) projected onto the line, (3, 0). Its Src
                // lies 1.5 further along the line's direction.
                Assert.Equal((new Vector2(4.5f, 0), new Vector2(3, 0)), (tray.Src, tray.Dst));
            }
            finally { DetourInterface.locationGetter = null; }

            int n = 0;
            // n rises with each call, so the three detections run (0,0)-(100,0), (1,0)-(100,1) and
            // (2,0)-(100,2), which average to (1,0)-(100,1).
            var (found, average) = MvmtHelper.GetAveragePos(() => new PathResult { WorldPath = new ClumsyCore.Utilities.LineSegment(n, 0, 100, n++) }, 3);
            Assert.True(found);
            Assert.Equal((new Vector2(1, 0), new Vector2(100, 1)), (average.Src, average.Dst));
        }
    }
}
