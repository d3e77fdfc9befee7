/*
 * Checks the steering and speed decomposition of the chassis classes by giving their wheels
 * lambdas that store commands in arrays or locals. The test sets the feedback those wheels report,
 * so it decides when a wheel has reached its angle, and SendMotion, SendXYThSpeed and the rotation
 * calls only drive once feedback shows alignment. With AccPerSecond 1 and a 0.1 s step, one call
 * ramps a wheel by 0.1 m/s. That figure explains most of the expected speeds.
 */
using System;
using System.Linq;
using System.Numerics;
using CommonUsage.Chassis;
using Xunit;

namespace Tests
{
    public class ChassisTests
    {
        /// <summary>
        /// With acceleration 1 (m/s per second) a single call at this step raises a wheel's speed
        /// by at most 0.1 m/s.
        /// </summary>
        static readonly TimeSpan Dt = TimeSpan.FromSeconds(0.1);

        /// <summary>Four steer wheels whose angle and speed feedback the test sets.</summary>
        class Rig
        {
            public readonly MultiWheelChassis Chassis = new() { AccPerSecond = 1, DeAccPerSecond = 1 };
            /// <summary>
            /// Wheels at the corners of a 1200 × 800 mm rectangle, each 721 mm from the centre.
            /// </summary>
            public readonly Vector2[] Positions = { new(600, 400), new(600, -400), new(-600, 400), new(-600, -400) };
            /// <summary>
            /// Commanded values and reported feedback are kept apart, so a command takes effect
            /// only when the test copies it over.
            /// </summary>
            public readonly float[] Angle = new float[4], ActualAngle = new float[4], Speed = new float[4], ActualSpeed = new float[4];

            public Rig(float limit)
            {
                for (int k = 0; k < 4; k++)
                {
                    // A fresh copy per pass: the lambdas capture i, and capturing k would give
                    // every wheel the same variable.
                    int i = k;
                    Chassis.AddWheel(new SteerWheel(Positions[i], -limit, limit, v => Speed[i] = v, () => ActualSpeed[i],
                        a => Angle[i] = a, () => ActualAngle[i]));
                }
                Chassis.Initialize();
            }

            /// <summary>
            /// Reports every wheel as having reached its commanded angle; speeds are left alone.
            /// </summary>
            public void WheelsArrive() => Array.Copy(Angle, ActualAngle, 4);
            /// <summary>
            /// Maps a position back to its wheel index, because the angle arrays follow the
            /// Positions order.
            /// </summary>
            public int Index(float x, float y) => Array.IndexOf(Positions, new Vector2(x, y));
        }

        [Fact]
        public void SendMotionTurnsAboutTheCrossingOfTheControlPointNormalsAndRampsSpeed()
        {
            var rig = new Rig(170);
            Assert.True(rig.Chassis.SendMotion(0.5f, 10, -10, Dt));
            Assert.All(rig.Speed, s => Assert.Equal(0, s)); // wheels not aligned yet
            rig.WheelsArrive();
            Assert.True(rig.Chassis.SendMotion(0.5f, 10, -10, Dt)); // sees them aligned
            Assert.All(rig.Speed, s => Assert.Equal(0, s));
            // The third call is the first that drives.
            Assert.True(rig.Chassis.SendMotion(0.5f, 10, -10, Dt));

            // The centre lies at (0, 500·tan 80°); each wheel stands across its radius to it.
            var centre = new Vector2(0, 500 * MathF.Tan(80 * MathF.PI / 180));
            foreach (var p in rig.Positions)
            {
                // The vector from the turning centre to the wheel; the wheel must roll at right
                // angles to it, hence the +90°.
                var r = p - centre;
                float expected = MathF.Atan2(r.Y, r.X) * 180 / MathF.PI + 90;
                // Compared to one decimal place.
                Assert.Equal(expected, rig.Angle[rig.Index(p.X, p.Y)], 1);
            }
            // Each wheel ramps by AccPerSecond·dt toward its share of 0.5 m/s about the centre.
            Assert.All(rig.Speed, s => Assert.Equal(0.1f, s, 3));
            // GetCarSpeed() without true gives the target: 0.5 m/s about a radius of 2.836 m is
            // 0.1763 rad/s, about 10.1°/s.
            Assert.Equal(0.5f / (centre.Y / 1000) * 180 / MathF.PI, rig.Chassis.GetCarSpeed().Vw, 1);
        }

        [Fact]
        public void AnInfeasibleHeadingIsRefusedWithoutWritingAngles()
        {
            // Steering is limited to ±30°, so a 90° sideways heading cannot be reached.
            var rig = new Rig(30);
            Assert.False(rig.Chassis.SendMotion(0.5f, 90, 90, Dt));
            Assert.Contains("infeasible", rig.Chassis.LastMotionDecomposeFailureReason);
            // A refused motion leaves every angle command at its initial 0.
            Assert.All(rig.Angle, a => Assert.Equal(0, a));
            Assert.True(rig.Chassis.SendMotion(0.5f, 180, 180, Dt)); // reverse drive at 0°
            // A successful motion clears the failure reason to an empty string.
            Assert.Equal("", rig.Chassis.LastMotionDecomposeFailureReason);
        }

        [Fact]
        public void SendXYThSpeedWaitsForAlignmentAndStopKeepsTheSteering()
        {
            var rig = new Rig(170);
            // Pure sideways motion at 0.2 m/s: every wheel is commanded to 90° while the speeds
            // stay 0.
            Assert.True(rig.Chassis.SendXYThSpeed(0, 0.2f, 0, Dt));
            Assert.All(rig.Angle, a => Assert.Equal(90, a, 3));
            Assert.All(rig.Speed, s => Assert.Equal(0, s));
            rig.WheelsArrive();
            Assert.True(rig.Chassis.SendXYThSpeed(0, 0.2f, 0, Dt));
            // The target is 0.2 m/s but one step allows only 0.1.
            Assert.All(rig.Speed, s => Assert.Equal(0.1f, s, 3));

            // Stopping zeroes speeds at once, without ramping, and leaves the 90° steering in
            // place.
            rig.Chassis.StopXYThDrivePreserveSteeringState();
            Assert.All(rig.Speed, s => Assert.Equal(0, s));
            Assert.All(rig.Angle, a => Assert.Equal(90, a, 3));
        }

        [Fact]
        public void RotationDrivesOnlyOnceAlignedAndPreparedWheelsHandOverToXYTh()
        {
            var rig = new Rig(170);
            // Turning on the spot at 30°/s first only steers; LastRotateAligned tells whether the
            // last call found the wheels aligned.
            Assert.True(rig.Chassis.SendRotateMotion(30, Dt));
            Assert.False(rig.Chassis.LastRotateAligned);
            Assert.All(rig.Speed, s => Assert.Equal(0, s));
            rig.WheelsArrive();
            Assert.True(rig.Chassis.SendRotateMotion(30, Dt));
            Assert.True(rig.Chassis.LastRotateAligned);
            // Wheels on opposite sides of the centre can run in opposite directions, so only the
            // magnitude is checked.
            Assert.All(rig.Speed, s => Assert.Equal(0.1f, Math.Abs(s), 3));

            rig = new Rig(170);
            Assert.True(rig.Chassis.PrepareRotateWheels());
            // Adoption fails until feedback shows the prepared rotation angles reached.
            Assert.False(rig.Chassis.AdoptPreparedRotateWheelsForXYTh());
            rig.WheelsArrive();
            Assert.True(rig.Chassis.PrepareRotateWheels());
            Assert.True(rig.Chassis.AdoptPreparedRotateWheelsForXYTh());
            Assert.True(rig.Chassis.SendXYThSpeed(0, 0, 30, Dt)); // drives on the first call
            Assert.All(rig.Speed, s => Assert.Equal(0.1f, Math.Abs(s), 3));
        }

        [Fact]
        public void GetCarSpeedFitsTheWheelFeedback()
        {
            var rig = new Rig(170);
            for (int i = 0; i < 4; i++)
            {
                var p = rig.Positions[i];
                // Each wheel is set at right angles to its position vector, the direction it rolls
                // when the body turns about its centre.
                rig.ActualAngle[i] = MathF.Atan2(p.X, -p.Y) * 180 / MathF.PI;
                // A turn of 20°/s (0.349 rad/s) gives each wheel 0.349 × 0.721 m ≈ 0.252 m/s.
                rig.ActualSpeed[i] = 20 * MathF.PI / 180 * p.Length() / 1000;
            }
            // With true the speed is fitted from the feedback, which fits pure rotation at 20°/s
            // and no forward speed.
            var v = rig.Chassis.GetCarSpeed(true);
            Assert.Equal(20, v.Vw, 2);
            Assert.Equal(0, v.Vx, 3);
        }

        [Fact]
        public void DifferentialChassisSplitsAndRampsKeepingTheRatio()
        {
            float l = 0, r = 0;
            var chassis = new DifferentialChassis { AccPerSecond = 1 };
            chassis.SetLeftRightWheels(new Wheel(new Vector2(0, 300), v => l = v, () => l), new Wheel(new Vector2(0, -300), v => r = v, () => r));
            chassis.Initialize();
            // The turn of 30°/s is 0.5236 rad/s; times the 0.3 m half track, that is 0.157 m/s,
            // giving targets 0.657 and 0.343.
            chassis.SendSpeed(0.5f, 30, Dt);
            // Targets are 0.5 ∓ 0.157; the right wheel takes the full 0.1 step, the left the same share.
            Assert.Equal(0.1f, r, 4);
            // The left wheel gets 0.1 × 0.343 / 0.657 ≈ 0.0522 m/s, which keeps the targets'
            // ratio.
            Assert.Equal(0.1f * (0.5f - 0.05f * MathF.PI) / (0.5f + 0.05f * MathF.PI), l, 4);
            // Without true, GetCarSpeed gives the commanded target even though the wheels have
            // only ramped part way.
            var target = chassis.GetCarSpeed();
            Assert.Equal(0.5f, target.Vx, 4);
            Assert.Equal(30, target.Vw, 2);
            // From feedback, (0.1 − 0.0522) / 0.6 m ≈ 0.0797 rad/s, about 4.56°/s.
            Assert.Equal((r - l) / 0.6f * 180 / MathF.PI, chassis.GetCarSpeed(true).Vw, 3);
        }

        [Fact]
        public void SingleSteerChassisSteersAndRampsItsWheel()
        {
            float angle = 0, speed = 0;
            var chassis = new SingleSteerChassis { AccPerSecond = 1, DeAccPerSecond = 2 };
            chassis.SetSteerWheel(new SteerWheel(new Vector2(1000, 0), -90, 90, v => speed = v, () => speed, a => angle = a, () => angle));
            chassis.Initialize();
            // The angle is set in one call; speed ramps to 0.1 at 1 m/s² over 0.1 s.
            chassis.SendSteerMotion(0.5f, 20, Dt);
            Assert.Equal(20, angle);
            Assert.Equal(0.1f, speed, 4);
            // The wheel sits 1 m ahead, so the turn rate is v·sin(angle)/1 m: 0.1 × 0.342 ≈ 0.0342
            // rad/s, about 1.96°/s.
            Assert.Equal(0.1f * MathF.Sin(20 * MathF.PI / 180) * 180 / MathF.PI, chassis.GetCarSpeed(true).Vw, 3);
            // Stopping uses DeAccPerSecond 2 over 0.02 s: 0.1 − 0.04 leaves 0.06.
            chassis.SendSteerMotion(0, 0, TimeSpan.FromSeconds(0.02f));
            Assert.Equal(0.06f, speed, 4);
        }
    }
}
