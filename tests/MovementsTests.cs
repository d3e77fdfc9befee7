/*
 * Checks movement routines that run as sequences of drive steps. Run executes a routine's Get()
 * sequence inside a DriveTask on its own thread and requires it to end within 20 seconds. Lambdas
 * play the sensors and actuators, and the test reads results back from their captured variables or
 * from a probe controller. Several tests fix the vehicle's location through the static
 * DetourInterface.locationGetter. They always clear it in finally, so later tests see no fixed
 * location.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Camera;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Movements;
using DaldaVel.Clumsy.Tracks;
using Xunit;

namespace Tests
{
    /// <summary>A controller that only notes the track it is steering along.</summary>
    class TrackProbe : AbstractGeometricController
    {
        /// <summary>
        /// Volatile because the drive thread writes it and the test thread reads it after the run.
        /// </summary>
        public volatile AbstractTrack Steering;

        protected override void PerformGoing(float sendSpeed, int direction, float remainDistance, bool stopAndGo,
            List<AbstractTrack> remainTracks, CurvatureInfo curvature, CoordinateSystem coordinateSystem) => Steering = remainTracks[0];
    }

    public class MovementsTests
    {
        static void Run(IEnumerable<bool> steps)
        {
            // Running the DriveTask on a thread lets Join bound the wait. A routine that never
            // ends fails the assertion but leaves its thread running.
            var task = new Thread(() => new DriveTask(steps).Wait());
            task.Start();
            Assert.True(task.Join(TimeSpan.FromSeconds(20)));
        }

        [Fact]
        public void TargetPidDrivesTheReadingToTheTargetAndStops()
        {
            float position = 0, speed = 0;
            var last = DateTime.Now;
            // Integrates the last written speed over wall-clock time since the previous read, so
            // the position follows the PID's output as a real axis would.
            float Read()
            {
                position += speed * (float)(DateTime.Now - last).TotalSeconds;
                last = DateTime.Now;
                return position;
            }
            var outputs = new List<float>();
            // Each write is recorded and also becomes the axis speed the next read integrates.
            Run(new TargetPID { Target = 100, Kp = 2, DeadZone = 1, OutputThreshold = 30, Reader = Read, Writer = v => outputs.Add(speed = v) }.Get());
            Assert.InRange(position, 99, 101);
            // The upper bound is the OutputThreshold. An error of 100 times Kp 2 would otherwise
            // ask for 200.
            Assert.InRange(outputs.Max(), 20, 30);
            // A final write of 0 shows the routine stopped the axis once it was inside the dead
            // zone.
            Assert.Equal(0, outputs[^1]);
        }

        [Fact]
        public void RollerRollsGoodsInBetweenItsStopsAndRaisesThemAfter()
        {
            int left = 0, right = 0; // stop positions: -1 down, 1 up
            float goods = 0, velocity = 0;
            // A lift command of 0 leaves a stop where it is; any other value moves it there at
            // once. Each roll velocity call adds a thousandth of the velocity to goods, which
            // first trips ShipmentRetard above 50 and then ShipmentLimit above 80.
            var roller = new RollerController(1)
            {
                StartRollActive = () => true, ResetPressed = () => false, ConfAlarmThreshold = () => 100,
                LeftResistUpLimit = () => left == 1, LeftResistDownLimit = () => left == -1,
                RightResistUpLimit = () => right == 1, RightResistDownLimit = () => right == -1,
                ShipmentRetard = () => goods > 50, ShipmentLimit = () => goods > 80,
                SetLeftLift = d => left = d == 0 ? left : d, SetRightLift = d => right = d == 0 ? right : d,
                SetRollVelocity = (v, _) => { velocity = v; goods += v / 1000; },
                SetFetchAlarm = _ => { }, SetSendAlarm = _ => { }, ResetSystemState = _ => { }
            };
            roller.ExecuteStep(); // the stops move first
            Assert.Equal((-1, 1), (left, right));
            roller.ExecuteStep();
            Assert.True(Wait.Until(() => roller.RollerState == 14));
            Assert.True(goods > 80);
            // velocity holds the last value written, so 0 shows the roll was stopped, with both
            // stops raised.
            Assert.Equal((0f, 1, 1), (velocity, left, right));
        }

        [Fact]
        public void FetchDetectsTheTrayAveragesItAndBacksInUntilTheStopDistance()
        {
            // The tray lies on the path's line, running from x 3000 back to 2000.
            var tray = new LineSegment(new Vector2(3000, 0), new Vector2(2000, 0));
            // The vehicle is fixed 100 mm past the tray's Dst end, facing 180. It never moves,
            // since speedReader reads 0.
            DetourInterface.locationGetter = () => new Location { x = 2100, y = 0, th = 180 };
            try
            {
                var trackers = new List<(LineSegment, double)>();
                LineSegment detected = null;
                bool arrived = false;
                Run(new AutoFetch
                {
                    detectWhileGoing = false, baseSpeed = 0.5, rawPath = new LineSegment(new Vector2(0, 0), new Vector2(4000, 0)),
                    speedReader = () => 0, stopDistanceReader = () => 200,
                    detectFunc = guess => new PathResult { WorldPath = tray },
                    generateRevTracking = (path, speed) =>
                    {
                        // Each call is recorded so the test can check that one reverse tracker was
                        // planned and at what speed.
                        trackers.Add((path, speed));
                        return new SteeringLineFollowingReverse(path, speed);
                    },
                    afterDetectAction = path => { detected = path; return new bool[0]; },
                    afterArriveAction = () => { arrived = true; return new bool[0]; }
                }.Get());
                Assert.Equal((tray.Src, tray.Dst), (detected.Src, detected.Dst));
                // Single fails unless the reverse tracker was generated exactly once.
                Assert.Equal(0.35, trackers.Single().Item2, 3);
                Assert.True(arrived);
            }
            finally
            {
                DetourInterface.locationGetter = null;
            }
        }

        [Fact]
        public void StackSetsTheForksThenDetectsTheLoadBedFromBelow()
        {
            var forks = new List<string>();
            IEnumerable<bool> Fork(string axis, double to)
            {
                lock (forks) forks.Add(axis + to); // each fork moves on its own drive task
                yield return true;
            }
            // detectFuncDown misses on its first two calls and then returns the guess it is handed
            // on every call after.
            int detections = 0;
            DetourInterface.locationGetter = () => new Location { x = 1000, y = 0 }; // short of the bed: the tracker runs until the stack ends
            try
            {
            Run(new AutoStack
            {
                baseSpeed = 0.5, rawPath = new LineSegment(new Vector2(0, 0), new Vector2(4000, 0)), speedReader = () => 0,
                initMoveX = 10, centerMoveY = 20, detectHeight = 30, forkConstraint = AutoStack.ForkConstraint.IndependentZ,
                forkLift = h => Fork("z", h), forkMoveX = x => Fork("x", x), forkMoveY = y => Fork("y", y),
                detectFuncDown = guess => ++detections > 2 ? new PathResult { WorldPath = guess } : null,
                generateRevTracking = (path, speed) => new SteeringLineFollowingReverse(path, speed)
            }.Get());
            // The forks move on parallel tasks, so the recorded moves are sorted before comparing.
            // Each axis got the value set for it.
            Assert.Equal(new[] { "x10", "y20", "z30" }, forks.OrderBy(f => f));
            Assert.Equal(8, detections); // two misses, the hit, then five to average
            // A speed set by hand after the run must still be there 200 ms later, which fails if
            // anything still writes the cart speeds.
            G.oDriver.MoveCart(0.2f, 0, 0);
            Thread.Sleep(200);
            Assert.Equal(0.2f, G.oDriver.Speeds[0]); // the tracker stopped with the movement
            }
            finally
            {
                DetourInterface.locationGetter = null;
            }
        }

        [Fact]
        public void FollowingSteersAlongTheApproachToEachDetectedTarget()
        {
            var controller = new TrackProbe { Chassis = NavigationTests.FourWheels(), SkipInitialRotate = true };
            var target = new LineSegment(new Vector2(1000, 500), new Vector2(3000, 500));
            // seen counts detector calls. The target is returned from the third call on, and
            // FinishCondition turns true after the sixth.
            int seen = 0;
            var following = new GeneralFollowing
            {
                GetController = () => controller, GuessRangeX = 500, GuessRangeY = 500, FinishCondition = () => seen > 5,
                detectors = new List<GeneralFollowing.DetectorDefinition>
                {
                    new() { StartGuessingX = 2000, StartGuessingY = 500, DetectFunction = (direction, x, filters) => ++seen > 2 ? target : null }
                }
            };
            Run(following.Get());
            Assert.False(following.NoTarget);
            // The steered track ends at the target's own Dst.
            Assert.Equal(new Vector2(3000, 500), controller.Steering.Dst);
            Assert.Equal(new Vector2(-2000, 500), controller.Steering.Src); // 5 m of approach
        }

        [Fact]
        public void GroundLineTrackSteersTowardsTheLineTheDownCameraSees()
        {
            // The image goes to the temp folder, and the DownCamera that points at it stays in the
            // global configuration for the rest of the run.
            var image = Path.Combine(Path.GetTempPath(), "groundline.png");
            using (var bitmap = new Bitmap(200, 200))
            {
                using var g = Graphics.FromImage(bitmap);
                g.Clear(Color.White);
                // The bar covers x 58 to 61 of the 200 px wide image.
                g.FillRectangle(Brushes.Black, 58, 0, 4, 200);
                bitmap.Save(image);
            }
            Configuration.conf.layout.components.Add(new DownCamera { name = "linecam", image = image });
            // StopFunc ends the tracking on the first call that finds the wheel speeds set,
            // keeping those speeds.
            float[] tracking = null;
            Run(new GroundLineTrack
            {
                CamName = "linecam", TrackSpeed = 100, LineTh = 0, DistP = 1, DthP = 1, debug = false,
                StopFunc = () => (tracking = G.lrDriver.Speeds) != null
            }.KivaTrack());
            // The wheel speeds differ by twice the line's 40 px offset from the image's centre.
            Assert.InRange(tracking[1] - tracking[0], -100, -60);
            // Once stopped, the tracker has written zero to both wheels.
            Assert.Equal(new float[] { 0, 0 }, G.lrDriver.Speeds);
        }
    }
}
