/*
 * Lists the four manual control modes of the multi-wheel chassis.
 */
namespace DaldaVel.Medulla.Chassis.MultiWheel
{
    enum ManualControlMode
    {
        Normal,
        Spin,
        Crab,
        Sway
    }
}
