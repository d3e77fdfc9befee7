/*
 * Exposes a joystick, a speed throttle and two shield switches as control items. On each Operation
 * call it copies the switch states to the cart, then runs two hooks that are empty here.
 */
using CartActivator;

namespace DaldaVel.Medulla.Chassis
{
    public class BasicRemote<T> : ManualController<T> where T : BasicCartDefinition
    {
#region cartps

        [AsControlItem(Name = "Speed Joystick", Keyboard = "up,down,left,right")]
        public Stick SpeedPad;

        [AsControlItem(Name = "Speed Threshold")]
        public Throttle SpeedThreshold;

        [AsControlItem(Name = "ShieldBumper")]
        public Switch ShieldBumper;

        [AsControlItem(Name = "ShieldObstacle")]
        public Switch ShieldObstacle;
#endregion
        public virtual void ChassisOperation()
        {

        }
        public virtual void CustomOperation()
        {

        }

        public override void Operation()
        {
            cart.ShieldBumper = ShieldBumper.on;
            cart.ShieldObstacle = ShieldObstacle.on;
            // Turning on the obstacle shield forces ThresSpeed to 1.0; switching it off does not
            // restore the earlier value.
            if(ShieldObstacle.on)
            {
                cart.ThresSpeed = 1.0f;
            }
            
            ChassisOperation();
            CustomOperation();
        }
    }
}
