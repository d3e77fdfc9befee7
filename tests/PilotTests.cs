/*
 * Runs one multi-wheel pilot in-process as a shared test fixture and checks it from outside
 * through its public fields, the chassis, HTTP and fed sensor data. The fixture sets the config,
 * constructs the pilot, runs Init, then starts a background thread that copies each wheel's
 * commanded speed and angle into its feedback fields. All tests share that pilot and the static
 * layout, so each test restores any field or sensor input it changes, mostly in finally blocks.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Lidar;
using ClumsyDance.Sensors;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Pilot;
using DaldaVel.Clumsy.Pilot.MultiWheel;
using Xunit;

namespace Tests
{
    // The pilot author's part: a concrete multi-wheel pilot.
    public class MultiPilot : MultiWheelPilotDefinition<MultiWheelPilotConfig, MultiPilot>
    {
    }

    /// <summary>
    /// One pilot, as the host has: its config set as the host sets it, then Init; a thread plays a
    /// ghost cart, bringing each wheel's feedback to its command. At the end the ghost pose stops,
    /// so other tests own the pose again.
    /// </summary>
    public sealed class Pilot : IDisposable
    {
        public readonly MultiPilot Multi = Start();

        public void Dispose()
        {
            // QR mode goes on first and is given 100 ms before the getter is cleared; the first
            // test shows ending QR mode reinstalls the getter.
            Multi.QrMode = true;
            Thread.Sleep(100);
            DetourInterface.locationGetter = null;
        }

        static MultiPilot Start()
        {
            // The value is discarded; only the read of Pico.Port happens before the localisation
            // service starts, and the HTTP test later sends requests to this port.
            _ = Pico.Port;
            LocalisationService.Start();
            // The host settings lay out the front lidar and the avoidance zones; the test adds a 3-D camera zone.
            Configuration.conf.layout.components.Add(new Camera3DSSC { name = "frontcam", group = new[] { "0", "stop" } });
#pragma warning disable CS0612 // the host sets the pilot's config
            MultiPilot.conf = new MultiWheelPilotConfig { UseSimpleDetector = true, LoseConnectionTime = 600, UseAutoAvoidance = true, UseCameraAvoidance = true, UseManualContorolAvoidance = false };
#pragma warning restore CS0612
            var pilot = Folder.Fresh(() => new MultiPilot());
            // Init returns nothing, so the lambda returns 0 to give Folder.Fresh a value-returning
            // function.
            Folder.Fresh(() => { pilot.Init(); return 0; });
            new Thread(() =>
            {
                var fields = typeof(MultiPilot).GetFields();
                while (true)
                {
                    // For each wheel, e.g. LeftFront, SpeedLeftFront is copied to
                    // ActualSpeedLeftFront and ThLeftFront to ActualThLeftFront, so feedback
                    // matches the command within about 10 ms.
                    foreach (var name in new[] { "LeftFront", "LeftRear", "RightFront", "RightRear" })
                    {
                        Copy("Speed" + name, "ActualSpeed" + name);
                        Copy("Th" + name, "ActualTh" + name);
                    }
                    Thread.Sleep(10);
                }

                // Fields are found by exact name with Single on every copy, which holds only while
                // each name exists exactly once.
                void Copy(string from, string to) => fields.Single(f => f.Name == to).SetValue(pilot, fields.Single(f => f.Name == from).GetValue(pilot));
            }) { IsBackground = true }.Start();
            return pilot;
        }
    }

    /// <summary>
    /// xUnit builds one Pilot for all tests in this class and disposes it after the last one.
    /// </summary>
    public class PilotTests : IClassFixture<Pilot>
    {
        readonly MultiPilot pilot;

        public PilotTests(Pilot fixture) => pilot = fixture.Multi;

        static MultiWheelChassis Chassis => (MultiWheelChassis)BasicPilotBase.Chassis;

        [Fact]
        public void GhostPilotDrivesItsWheelsTracksItsPoseAndStopsWhenDrivingStops()
        {
            float x0 = DetourInterface.getCartLocation().x;
            // About 600 ms of repeated 0.3 forward commands, 30 sends 20 ms apart, so the wheels
            // and the tracked pose have time to respond.
            for (int i = 0; i < 30; i++)
            {
                Chassis.SendMotion(0.3f, 0, 0);
                Thread.Sleep(20);
            }
            Assert.True(pilot.SpeedLeftFront > 0.1f && pilot.ClumsySpeedX > 0.1f);
            Assert.True(Wait.Until(() => DetourInterface.getCartLocation().x > x0 + 20));
            // Precision 0 compares the pilot's x with the cart location rounded to whole units.
            Assert.Equal(pilot.x, DetourInterface.getCartLocation().x, 0);

            // Waiting past DriveTaskTimeout lets the drive task expire; SecurityCheck is then
            // called directly so the status is updated without waiting for its own cycle.
            Thread.Sleep(Configuration.conf.DriveTaskTimeout + 100);
            pilot.SecurityCheck();
            Assert.StartsWith("DriveStop@", pilot.driveStatus);
            Assert.Equal(0, pilot.SpeedLeftFront);

            // QR mode pauses the ghost pose, which comes back once QR mode ends.
            pilot.QrMode = true;
            Thread.Sleep(200);
            // The getter is cleared during QR mode so the wait below passes only if leaving QR
            // mode installs it again.
            DetourInterface.locationGetter = null;
            pilot.QrMode = false;
            Assert.True(Wait.Until(() => DetourInterface.locationGetter != null));
        }

        [Fact]
        public void ResetClearsAlarmsAndASilentSchedulerRaisesLostConnection()
        {
            pilot.LoseQr = pilot.SkidError = true;
            pilot.ResetPressed = true;
            Assert.True(Wait.Until(() => !pilot.LoseQr && !pilot.SkidError));
            // Reset is released so later tests do not run with it held.
            pilot.ResetPressed = false;

            pilot.SimpleSignal = 1;
            Assert.True(Wait.Until(() => pilot.LoseSimpleConnection));
            pilot.SimpleSignal = 1;
            Assert.True(Wait.Until(() => !pilot.LoseSimpleConnection));
        }

        [Fact]
        public void SetValueOverHttpSetsAPilotField()
        {
            var http = new HttpClient();
            // Result blocks until the reply arrives, so the field check below runs after the pilot
            // has handled the request.
            var reply = http.GetStringAsync($"http://127.0.0.1:{Pico.Port}/setValue?FieldName=CarWidth&Value=900").Result;
            Assert.Contains("successfully", reply);
            Assert.Equal(900, pilot.CarWidth);
            Assert.Contains("not found", http.GetStringAsync($"http://127.0.0.1:{Pico.Port}/setValue?FieldName=Nothing&Value=1").Result);
        }

        [Fact]
        public void LidarPointsAheadLowerTheSpeedLimit()
        {
            var lidar = Configuration.conf.layout.FindByName<Lidar2D>("frontlidar");
            pilot.GhostMode = false; // in ghost mode the scans are not read
            pilot.ManualSpeedX = 0.5f;
            try
            {
                lidar.Feed(new[] { new LidarPoint2D { x = 4000, y = 0 } });
                Thread.Sleep(300);
                Assert.True(pilot.ThresSpeed > 0.9f); // nothing near
                // Twenty points 650 ahead with y from -100 (i = 0) to 90 (i = 19) in steps of 10,
                // a wall across the path that must bring the limit to zero.
                lidar.Feed(Enumerable.Range(0, 20).Select(i => new LidarPoint2D { x = 650, y = i * 10 - 100 }).ToArray());
                Assert.True(Wait.Until(() => pilot.ThresSpeed == 0));
            }
            finally
            {
                // An empty scan and zero manual speed leave no obstacle or motion for the tests
                // that follow.
                lidar.Feed(Array.Empty<LidarPoint2D>());
                pilot.ManualSpeedX = 0;
                pilot.GhostMode = true;
            }
        }

        [Fact]
        public void TriggeredCameraZoneStopsTheCart()
        {
            // This is the zone the fixture added under groups "0" and "stop".
            var camera = Configuration.conf.layout.FindByName<Camera3DSSC>("frontcam");
            camera.Feed(true);
            try
            {
                Assert.True(Wait.Until(() => pilot.OtherSpeedFac == 0 && pilot.AvoidanceStatus.Contains("相机触发停车")));
            }
            finally
            {
                camera.Feed(false);
            }
        }

        [Fact]
        public void LostLocalisationPausesAndRelocalisesWhileStanding()
        {
            LocalisationService.Stat["oldness"] = 10;
            try
            {
                Assert.True(Wait.Until(() => pilot.RiskPositionPause && pilot.RiskPositionSlow));
                Assert.True(Wait.Until(() => LocalisationService.Requests.Contains("/relocalize")));
            }
            finally
            {
                // Staleness is reset in finally so the recovery wait below still runs against a
                // clean state even if the asserts above fail.
                LocalisationService.Stat["oldness"] = 0;
            }
            Assert.True(Wait.Until(() => !pilot.RiskPositionPause && !pilot.RiskPositionSlow));
        }

        public class Plan
        {
            /// <summary>
            /// Unknown has no matching config field, so its initial 7 must survive loading.
            /// </summary>
            public float Bias, BiasFac, Unknown = 7;
        }

        [Fact]
        public void LoadParamsFillsAPlanFromTheConfigByPostfix()
        {
            MultiPilot.Conf.BiasThreshold = 12;
            // Config fields are matched by name with the postfix removed: BiasThreshold = 12 fills
            // Bias with 12, BiasFac is filled from Conf.BiasFac, and Unknown keeps 7.
            var plan = MultiPilot.LoadParams<Plan>("Threshold");
            Assert.Equal((12f, MultiPilot.Conf.BiasFac, 7f), (plan.Bias, plan.BiasFac, plan.Unknown));
        }
    }
}
