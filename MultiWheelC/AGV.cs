/*
 * Adapts the multi-wheel chassis to MultiWheelInterface: the geometric controller comes from
 * ChassisController, the two magnet controllers are fresh default instances, and Sleep blocks the
 * caller by waiting on a DriveTask that runs the Sleep movement.
 */
using System.Runtime.CompilerServices;
using DaldaVel.Clumsy.AgvInterfaces;


using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Machine;
using DaldaVel.Clumsy.MotionControllers;
using ClumsyCore.Pilot;

namespace MultiWheelC
{
    public class AGV : MultiWheelInterface
    {
        public override AbstractGeometricController GetController()
        {
            return new ChassisController().Get();
        }
        public override MultiWheelMagTracker GetMagController() => new MultiWheelMagTracker();
        public override NaiveMagnetController GetNaiveMagnetController() => new NaiveMagnetController();

        public void Sleep(float seconds)
        {
            new DriveTask(new Sleep { Second = seconds }.Get()).Wait();
        }
    }
}
