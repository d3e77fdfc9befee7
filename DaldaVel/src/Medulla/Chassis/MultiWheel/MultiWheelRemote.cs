/*
 * Adds mode switches to the remote and picks how the pad drives a multi-wheel chassis.
 * MultiVehicleMode is checked first and calls an empty virtual hook. Otherwise XYThMode sends x/y
 * speeds, plus MaxAngularSpeed while the rotate button is held. Failing both, the first of Spin,
 * Sway or Crab that is on selects the ManualControl mode, and Normal applies if none is on.
 */
using DaldaVel.Commons;
using CartActivator;

namespace DaldaVel.Medulla.Chassis.MultiWheel
{
    public class MultiWheelRemote<T> : BasicRemote<T> where T : MultiWheelCartDefinition
    {
        [AsControlItem(Name = "阿克曼模式")]
        public Switch AckermannMode;

        [AsControlItem(Name = "旋转模式")]
        public Switch SpinMode;

        [AsControlItem(Name = "斜行模式")]
        public Switch SwayMode;

        [AsControlItem(Name = "横移模式")]
        public Switch CrabMode;

        [AsControlItem(Name = "全向模式")]
        public Switch XYThMode;

        [AsControlItem(Name = "全向自旋")]
        public Button XYThModeRotate;

        [AsControlItem(Name = "车头朝向")]
        public DThrottle FrontDirection;

        [AsControlItem(Name = "多车联动")]
        public Switch MultiVehicleMode;

        public override void ChassisOperation()
        {
            if (MultiVehicleMode.on)
            {
                MultiVehicleModeChassisLogic();
            }
            else if (XYThMode.on)
            {
                cart.Chassis.SendXYThSpeed(SpeedPad.y * SpeedThreshold.val, -SpeedPad.x * SpeedThreshold.val, XYThModeRotate.pressed ? cart.MaxAngularSpeed : 0);
            }
            else
            {
                // Pad x is passed before pad y, and FrontDirection's dval is multiplied by 180, so
                // a dval of 0.5 gives 90.
                cart.ManualControl(
                     (SpinMode.on) ? ManualControlMode.Spin :
                     (SwayMode.on) ? ManualControlMode.Sway :
                     (CrabMode.on) ? ManualControlMode.Crab : ManualControlMode.Normal,
                     SpeedPad.x,
                     SpeedPad.y,
                     FrontDirection.dval * 180,
                     SpeedThreshold.val);
            }
        }

        public virtual void MultiVehicleModeChassisLogic()
        {

        }
    }
}
