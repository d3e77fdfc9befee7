/*
 * Base manual controller for ordinary carts. It exposes a speed stick, a speed-limit throttle and
 * two shield switches as control items. On each Operation call it copies the switch states into
 * the cart, then calls ChassisOperation and then CustomOperation. Subclasses override those two
 * hooks rather than Operation, so the shield state is pushed before either hook runs.
 */
using CartActivator;

namespace DaldaVel.Medulla.Chassis
{
    /// <summary>
    /// 常规车体基本远程控制类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class BasicRemote<T> : ManualController<T> where T : BasicCartDefinition
    {
        [AsControlItem(name = "速度摇杆", keyboard = "up,down,left,right", LayoutRow = 0, LayoutCol = 0, LayoutPolicy = ControlItemLayoutPolicy.Static)]
        public Stick SpeedPad;
        [AsControlItem(name = "速度阈值", LayoutRow = 0, LayoutCol = 4, LayoutPolicy = ControlItemLayoutPolicy.Static)]
        public Throttle SpeedThreshold;
        [AsControlItem(name = "屏蔽触边", LayoutRow = 1, LayoutCol = 4, LayoutPolicy = ControlItemLayoutPolicy.Static)]
        public Switch ShieldBumper;
        [AsControlItem(name = "屏蔽避障", LayoutRow = 1, LayoutCol = 6, LayoutPolicy = ControlItemLayoutPolicy.Static)]
        public Switch ShieldObstacle;

        /// <summary>
        /// 舵轮、单驱类重写此方法
        /// </summary>
        public virtual void ChassisOperation() { }

        /// <summary>
        /// 内置功能之外的Operation都写在这个地方
        /// </summary>
        public virtual void CustomOperation()
        {
        }

        public override void Operation()
        {
            cart.ShieldBumper = ShieldBumper.on;
            cart.ShieldObstacle = ShieldObstacle.on;
            // ThresSpeed is the limit SteerWheelMotorRoutine clamps the commanded speed magnitude
            // to, so shielding obstacles caps that magnitude at 1.0.
            if (ShieldObstacle.on)
            {
                cart.ThresSpeed = 1.0f;
            }
            ChassisOperation();
            CustomOperation();
        }
    }
}
