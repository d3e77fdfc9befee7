using ClumsyCore.Pilot;

namespace DaldaVel.Clumsy.Calibration
{
    /// <summary>
    /// Empty movement definition with no steps of its own.
    /// </summary>
    public class SteerWheelRotateInPlace : MovementDefinition
    {
    }
}
