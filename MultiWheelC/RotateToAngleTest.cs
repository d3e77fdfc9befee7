/*
 * Movement test that asks for a target angle, then runs MultiWheelRotateInPlace with PID settings
 * taken from the in-place rotation configuration and waits for it to end.
 */
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using Microsoft.Win32;

namespace MultiWheelC
{
    [ClumsyCore.Pilot.MovementTest(name = "底盘旋转测试")]
    public class RotateToAngleTest : ClumsyCore.Pilot.MovementTest
    {
        public override void TestStop()
        {
        }

        public override void Test()
        {
            string input = ClumsyCore.UI.GetInput("输入旋转角度：");

            new ClumsyCore.DriveTask(
                new MultiWheelRotateInPlace()
                {
                    AngleTarget = float.Parse(input),
                    PidparamsRead = () => new DaldaVel.Commons.Controllers.PIDParams(){
                        Kp = PilotDefinition.Conf.InPlaceRotateKp,
                        Ki = PilotDefinition.Conf.InPlaceRotateKi,
                        Kd = PilotDefinition.Conf.InPlaceRotateKd,
                        DeadZone = PilotDefinition.Conf.InPlaceRotateArriveDeg,
                        SpeedAccPerSec = PilotDefinition.Conf.InPlaceRotateAcc,
                        OutputUpperThreshold = PilotDefinition.Conf.InPlaceRotateMaxSpeed,
                        MaxI = PilotDefinition.Conf.InPlaceRotateMaxI,
                    }

                }.Get()
            ).Wait();
        }
    }
}
