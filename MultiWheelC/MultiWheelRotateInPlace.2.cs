/*
 * Rotates the chassis in place to a heading by running a PID loop on the measured theta and
 * sending rotation-only speed commands, one per enumeration step, until the controller reports
 * arrival; the finally block zeroes the chassis however the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Machine;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using DaldaVel.Commons.Controllers;
using DaldaVel.Clumsy.Pilot;


namespace MultiWheelC
{
    public class MultiWheelRotateInPlace : ClumsyCore.Pilot.MovementDefinition
    {
        public float AngleTarget;
        public MultiWheelChassis Chassis = (MultiWheelChassis)DaldaVel.Clumsy.Pilot.BasicPilotBase.Chassis;
        public float MaxSpeed;

        public Func<float> ThetaReader = () => (float)DetourInterface.getCartLocation().th;
        public Func<DaldaVel.Commons.Controllers.PIDParams> PidparamsRead = () => new DaldaVel.Commons.Controllers.PIDParams() { };
        public DaldaVel.Commons.Controllers.PIDController thPid;

        private static float RangeAngle(float theta)
        {
            // Wraps to about ±180 by rounding to the nearest whole turn: 270 gives 270/360 = 0.75,
            // which rounds to 1, so 270 - 360 = -90.
            return (float)(theta - Math.Round((double)(theta / 360)) * 360);
        }

        public override IEnumerable<bool> Get()
        {
            try
            {
                var targetAngle = RangeAngle(AngleTarget);
                var p = PidparamsRead();
                // Built with only Kp first, then given the full parameter set by ChangeParameters.
                thPid = new DaldaVel.Commons.Controllers.PIDController(ThetaReader, p.Kp, 0, 0, 0, 0, -1, -1);
                thPid.ChangeParameters(p.Kp, p.Ki, p.Kd, p.MaxI, p.DeadZone, p.OutputUpperThreshold, p.SpeedAccPerSec);
                while (true)
                {
                    var s = thPid.GetResponse(targetAngle);
                    Console.WriteLine($"s:{s} AngleTarget:{AngleTarget}");
                    Chassis.SendXYThSpeed(0, 0, s);
                    // Checked before yielding, so the arriving tick still sends its command and
                    // then ends without yielding true.
                    if (thPid.IsArrived()) break;
                    yield return true;
                }
                Console.WriteLine($"final rotate to {targetAngle}");
            }
            finally
            {
                Chassis.SendXYThSpeed(0, 0, 0);
            }
        }
    }
}
