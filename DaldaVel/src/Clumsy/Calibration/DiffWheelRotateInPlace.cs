/*
 * Rotates a differential chassis in place with a PID on ThetaReader's angle. It turns either to
 * the absolute heading AngleTarget or by AngleToRotate relative to the start heading, yielding
 * after each speed command.
 */
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using DaldaVel.Commons.Controllers;
using System;
using System.Collections.Generic;

namespace DaldaVel.Clumsy.Calibration
{
    public class DiffWheelRotateInPlace : MovementDefinition
    {

        public float MaxSpeed = 0.5f;
        public float AngleToRotate;
        public float AngleTarget;
        public float ArriveZone = 0.1f;
        // theta reader, return absolute angle
        public Func<float> ThetaReader;

        public float Kp = 0.1f, Ki, Kd, MaxI;

        public DifferentialChassis Chassis;

        /// <summary>
        /// Wraps an angle in degrees into -180 to 180 by subtracting the nearest multiple of 360.
        /// For example, 370 gives 10 and 190 gives -170.
        /// </summary>
        private static float RangeAngle(float theta)
        {
            return (float)(theta - Math.Round(theta / 360f) * 360);
        }

        public override IEnumerable<bool> Get()
        {
            float theta = ThetaReader();
            theta = RangeAngle(theta);

            // A non-zero AngleToRotate takes precedence over AngleTarget. For example, a heading
            // of 170 with AngleToRotate 30 gives 200, which wraps to -160.
            float targetAngle = AngleToRotate != 0 ? theta + AngleToRotate : AngleTarget;
            targetAngle = RangeAngle(targetAngle);

            PIDController pid = new PIDController(ThetaReader, Kp, Ki, Kd, MaxI, ArriveZone, MaxSpeed, -1f)
            {
                SpeedAccPerSec = MaxSpeed / 2f
            };

            var lastTime = DateTime.Now;

            while (true)
            {

                var rot = pid.GetResponse(targetAngle, isAngle: true);
                System.Console.WriteLine($"s:{rot}");
                // Each rotation command also carries the time elapsed since the previous command.
                Chassis.SendSpeed(0f, rot, DateTime.Now - lastTime);
                lastTime = DateTime.Now;
                // Arrival is checked only after a command is sent, so at least one command goes
                // out before the stop at the end.
                if (pid.IsArrived(0f))
                {
                    break;
                }
                yield return true;

            }
            Chassis.SendSpeed(0f, 0f);

            Console.WriteLine($"final rotate to -{AngleToRotate}");

        }
    }
}
