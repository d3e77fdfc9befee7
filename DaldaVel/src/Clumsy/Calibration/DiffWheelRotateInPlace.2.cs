using ClumsyCore;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using DaldaVel.Commons.Controllers;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace DaldaVel.Clumsy.Calibration
{
    /// <summary>
    /// Rotates the chassis with a PID on the heading from ThetaReader, in degrees.
    /// </summary>
    public class DiffWheelRotateInPlace : MovementDefinition
    {
        public float AngleToRotate = 0;
        public float AngleTarget;
        public float MaxSpeed = 0.5f;
        public float ArriveZone = 0.1f;
        public float Kp = 0.1f;
        public float Ki = 0;
        public float Kd = 0;
        public float MaxI = 0;
        public DifferentialChassis Chassis;
        /// <summary>
        /// 角度读取功能，接受的量纲为度
        /// </summary>
        public Func<float> ThetaReader = null;

        /// <summary>
        /// Wraps an angle to about -180..180, e.g. 350 becomes -10.
        /// </summary>
        static float RangeAngle(float theta) => (float)(theta - Math.Round(theta / 360) * 360);

        public override IEnumerable<bool> Get()
        {
            float curTh = ThetaReader();
            curTh = RangeAngle(curTh);
            // A non-zero AngleToRotate is relative to the current heading; otherwise AngleTarget
            // is used as an absolute heading.
            float targetAngle =RangeAngle( (AngleToRotate != 0) ? (curTh + AngleToRotate) : AngleTarget);
            // Create pid controller
            var pid = new PIDController(ThetaReader, Kp, Ki, Kd, MaxI, ArriveZone, MaxSpeed)
            { SpeedAccPerSec=MaxSpeed/2};
            // Before every frame
            DateTime lastTime = DateTime.Now;
            // Yields each frame, so the caller drives the loop; the time since the last frame is
            // passed to the chassis.
            while (true)
            {
                // PIDController returns the spin speed in rad/s, up to MaxSpeed
                float s = pid.GetResponse(targetAngle, true);
                Console.WriteLine($"s:{s}");
                // Chassis movement definition is defined on right hand rule, there is no need to conduct minus for reversed direction; it takes °/s
                Chassis.SendSpeed(0, s * 180 / MathF.PI, DateTime.Now - lastTime);
                // Set lastTime=Now
                lastTime = DateTime.Now;

                // PIDController would check if lastPos and Pos differ lower than ArriveZone
                if (pid.IsArrived())
                {
                    break;
                }
                // Continue
                yield return true;
            }

            Chassis.SendSpeed(0, 0);
            Console.WriteLine($"final rotate to -{AngleToRotate}");
        }
    }
}
