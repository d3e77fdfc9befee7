/*
 * Maps the speed pad to a steer motion: x of 1 gives -90 and x of -0.5 gives 45, while y scales
 * SpeedThreshold into the speed.
 */
using CommonUsage.Chassis;

namespace DaldaVel.Medulla.Chassis.SteerWheel
{
    public class SteerWheelRemote<T> : BasicRemote<T> where T : SteerWheelCartDefinition
    {
        public sealed override void ChassisOperation()
        {
            //舵轮
            float targetTh = -90 * SpeedPad.x;
            float targetSpeed = SpeedPad.y * SpeedThreshold.val;
            cart.Chassis.SendSteerMotion(targetSpeed, targetTh);
            statusText = $"v={targetSpeed:0.00},th={targetTh:0.0}";
        }
    }
}
