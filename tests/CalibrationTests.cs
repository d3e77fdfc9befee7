/*
 * Runs each calibration routine's steps to completion against a simulated chassis and a
 * LocalisedVehicle, then checks what the routine left behind. That can be pilot commands, request
 * paths recorded by LocalisationService, the final cart pose, the lidar mount or a logged encoder
 * suggestion. Wheel lambdas write commands into local floats and read them back as feedback. Where
 * a test plants an error (a slow wheel, a steering offset, short encoder counts), the calibration
 * must find it. Each routine's Get() yields the steps that Run hands to DriveTask on its own
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using DaldaVel.Clumsy;
using DaldaVel.Clumsy.Calibration;
using DaldaVel.Clumsy.MotionControllers;
using Xunit;

namespace Tests
{
    public class CalibrationTests
    {
        /// <summary>
        /// Collects every command string the pilot emits during one test, in order, so tests can
        /// index the first and second commands.
        /// </summary>
        readonly List<string> _commands = new();

        /// <summary>
        /// CommandHandler is static, so the most recently constructed test instance receives the
        /// commands; xUnit builds one instance per test, and the assembly turns off parallel tests,
        /// so each test sees only its own commands.
        /// </summary>
        public CalibrationTests() => PilotBase.CommandHandler = _commands.Add;

        /// <summary>
        /// Join returns false if the steps are still running after the timeout, which fails the
        /// test instead of hanging it.
        /// </summary>
        static void Run(IEnumerable<bool> steps, int seconds = 60)
        {
            var task = new Thread(() => new DriveTask(steps).Wait());
            task.Start();
            Assert.True(task.Join(TimeSpan.FromSeconds(seconds)));
        }

        /// <summary>A differential chassis whose right wheel runs at rightFac of its command.</summary>
        static DifferentialChassis Differential(float rightFac)
        {
            // The lambdas close over l and r, so each wheel's feedback is simply its last command.
            float l = 0, r = 0;
            var chassis = new DifferentialChassis { AccPerSecond = 2, DeAccPerSecond = 2, MaxSpeed = 1 };
            // The wheels sit at y = ±300, so they are 600 mm apart, matching the WheelDistance the
            // differential test passes; the right wheel's feedback is scaled by rightFac.
            chassis.SetLeftRightWheels(new Wheel(new Vector2(0, 300), v => l = v, () => l), new Wheel(new Vector2(0, -300), v => r = v, () => r * rightFac));
            chassis.Initialize();
            return chassis;
        }

        /// <summary>
        /// Prefix match, so a request whose arguments vary still counts.
        /// </summary>
        static bool Asked(string request) => LocalisationService.Requests.Any(r => r.StartsWith(request));

        [Fact]
        public void DifferentialChassisCalibrationEvensTheWheelsThenDrivesTheLineBack()
        {
            var chassis = Differential(0.98f);
            using var vehicle = new LocalisedVehicle(chassis, 10);
            Run(new DiffWheelChassisCalibration { Chassis = chassis, WheelDistance = 600, SrcX = 4700, DstX = 0 }.Get());
            // The first command puts the right wheel's factor back to 1, and the second carries
            // the corrected factor as its third word.
            Assert.Equal("cart SetRight 1", _commands[0]);
            Assert.InRange(float.Parse(_commands[1].Split(' ')[2]), 1.015, 1.025); // the right wheel at 0.98 is sped up by 1/0.98
            // Clearing the map, saving it and relocalising must all have been requested at some
            // point during the run.
            Assert.True(Asked("/call?cmd=mainmap.Clear()") && Asked("/saveMap") && Asked("/relocalize"));
            // DstX is 0, so after driving the line back the cart should stand within 50 mm of the
            // origin.
            var pose = DetourInterface.getCartLocation();
            Assert.InRange(pose.x, -50, 50);
            Assert.InRange(pose.y, -50, 50);
        }

        [Fact]
        public void SteerChassisCalibrationSetsTheAngleBiasThenDrivesTheLineBack()
        {
            float speed = 0, angle = 0;
            var chassis = new SingleSteerChassis { AccPerSecond = 2, DeAccPerSecond = 2, MaxSpeed = 1 };
            // Angle feedback reads 0.3° above the command, an offset the calibration has to
            // measure and cancel.
            chassis.SetSteerWheel(new SteerWheel(new Vector2(1000, 0), -90, 90, v => speed = v, () => speed, a => angle = a, () => angle + 0.3f));
            chassis.Initialize();
            using var vehicle = new LocalisedVehicle(chassis, 10);
            Run(new SteerWheelChassisCalibration { Chassis = chassis, WheelDistance = 1000, SrcX = 4700, DstX = 0 }.Get());
            // The steer calibration sends exactly one command, the angle bias.
            Assert.Single(_commands);
            Assert.InRange(float.Parse(_commands[0].Split(' ')[2]), -0.33, -0.27); // the bias (degrees) takes back the wheel's 0.3°
            var pose = DetourInterface.getCartLocation();
            Assert.InRange(pose.x, -50, 50);
        }

        [Fact]
        public void LidarCalibrationFindsTheMountFromADriveAndHalfTurns()
        {
            var chassis = Differential(1);
            var layout = Configuration.conf.layout;
            // The calibration works on the component named frontlidar; an existing one is reused,
            // otherwise one is created, and the finally block removes it again.
            var lidar = layout.FindByName<Lidar2D>("frontlidar") ?? new Lidar2D { name = "frontlidar" };
            layout.components.Add(lidar);
            try
            {
                // The extra tuple (300, 100, 2) is what the assertions below expect to get back as
                // x, y and th, each within a tolerance.
                using var vehicle = new LocalisedVehicle(chassis, 10, Tuple.Create(300f, 100f, 2f));
                Run(new DiffWheelLidarCalibration { Chassis = chassis, SrcX = 4700, DstX = 0 }.Get(), 120);
                Assert.InRange(lidar.th, 1.7, 2.3);
                Assert.InRange(lidar.x, 280, 320);
                Assert.InRange(lidar.y, 80, 120);
                // The routine must also post the new x to LocalisationService, as the same text
                // that ToString gives.
                Assert.Equal(lidar.x.ToString(), LocalisationService.Values["frontlidar.x"]);
            }
            finally
            {
                layout.components.Remove(lidar);
            }
        }

        [Fact]
        public void WheelEncoderCalibrationSuggestsTheFactorFromEncoderAndLocalisedTravel()
        {
            var chassis = Differential(1);
            using var vehicle = new LocalisedVehicle(chassis, 10);
            // The encoder count is read from this loop's thread and from the calibration's thread
            // without a lock.
            float encoder = 0;
            var last = vehicle.Cart;
            // Simulates both encoders: every 5 ms it adds 0.9 times the distance the cart moved,
            // so they undercount travel by 10%.
            var counting = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(5);
                    var now = vehicle.Cart;
                    encoder += 0.9f * (float)LessMath.dist(now.Item1, now.Item2, last.Item1, last.Item2);
                    last = now;
                }
            }) { IsBackground = true };
            counting.Start();
            Run(new WheelEncoderCalibration
            {
                Controller = new DiffWheelGeometricController { Chassis = chassis, BaseSpeed = 0.5f }, Src = new Vector2(0, 0), Dst = new Vector2(3000, 0),
                WheelEncoderFac = 1, LeftEncoderReader = () => encoder, RightEncoderReader = () => encoder
            }.Get());
            // The suggestion ends with the factor; its last five characters parse as a number, for
            // example 1.111 for 1/0.9.
            var suggestion = FundamentalLib.HostLog.Status["encoder-calibration-suggest"];
            Assert.InRange(float.Parse(suggestion[^5..]), 1.08, 1.14); // the encoders count 0.9 of the travel
        }

        [Fact]
        public void MeshScaleTuningStepsUntilTheScoreHolds()
        {
            LocalisationService.Start();
            // Sets the score status the scale tuning reads before deciding to stop stepping.
            LocalisationService.Stat["SuccessScorePos"] = "60@0";
            Run(new ChangeScale { odomNub = 2 }.Get());
            Assert.True(Asked("/call?cmd=odometry_2.ScaleMesh(") && Asked("/relocalize"));
        }

        [Fact]
        public void MapBuildingDrivesThreePassesAndLocksAKeyFrameAfterEach()
        {
            var chassis = Differential(1);
            using var vehicle = new LocalisedVehicle(chassis, 10);
            // Requests accumulate over the whole test run, so only those after this count belong
            // to the map building.
            int before = LocalisationService.Requests.Count;
            Run(new BuildGtexMap { SrcX = 0, DstX = 1000, Controller = () => new DiffWheelGeometricController { Chassis = chassis, BaseSpeed = 0.5f } }.Get(), 120);
            var requests = LocalisationService.Requests.Skip(before).ToList();
            // Each of the three passes ends with a labelled setLocation, a graph optimiser
            // switch-on and a pause of odometry_1.
            Assert.Equal(3, requests.Count(r => r.StartsWith("/setLocation") && r.EndsWith("label=true")));
            Assert.Equal(3, requests.Count(r => r == "/set?path=graphoptimizer.Use&val=true"));
            Assert.Equal(3, requests.Count(r => r == "/call?cmd=odometry_1.pause()"));
            var pose = DetourInterface.getCartLocation();
            Assert.InRange(pose.x, 950, 1050); // the third pass ends at Dst, 75 mm to the right
            Assert.InRange(pose.y, -125, -25);
        }
    }
}
