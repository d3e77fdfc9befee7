/*
 * Declares SteerWheelLidarCalibration as a MovementDefinition that adds no members.
 */
using ClumsyCore.Pilot;
using CommonUsage.Chassis;

namespace DaldaVel.Clumsy.Calibration
{
    public class SteerWheelLidarCalibration : MovementDefinition
    {
    }
}
