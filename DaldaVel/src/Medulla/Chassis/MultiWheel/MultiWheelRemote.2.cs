/*
 * Maps the remote's control items onto a multi-wheel cart. With MultiVehicleMode on, control goes
 * to an overridable hook, empty here. Otherwise XYThMode sends an omnidirectional speed straight
 * to the chassis, and any other setting picks a steering mode and calls the cart's ManualControl.
 */
using DaldaVel.Medulla.Chassis.DiffWheel;

namespace DaldaVel.Medulla.Chassis.MultiWheel
{
    public class MultiWheelRemote<T> : BasicRemote<T> where T : MultiWheelCartDefinition
    {
        [CartActivator.AsControlItem(name = "阿克曼模式")]
        public CartActivator.Switch AckermannMode;

        [CartActivator.AsControlItem(name = "旋转模式")]
        public CartActivator.Switch SpinMode;

        [CartActivator.AsControlItem(name = "斜行模式")]
        public CartActivator.Switch SwayMode;

        [CartActivator.AsControlItem(name = "横移模式")]
        public CartActivator.Switch CrabMode;

        [CartActivator.AsControlItem(name = "全向模式")]
        public CartActivator.Switch XYThMode;

        [CartActivator.AsControlItem(name = "全向自旋")]
        public CartActivator.Button XYThModeRotate;

        [CartActivator.AsControlItem(name = "车头朝向")]
        public CartActivator.DThrottle FrontDirection;

        [CartActivator.AsControlItem(name = "多车联动")]
        public CartActivator.Switch MultiVehicleMode;

        public override void ChassisOperation()
        {
            if (MultiVehicleMode.on)
            {
                MultiVehicleModeChassisLogic();
                return;
            }

            // Switches are checked in order, so Spin wins over Sway and Sway over Crab; none on
            // means Normal.
            ManualControlMode mode;
            if (SpinMode.on)
                mode = ManualControlMode.Spin;
            else if (SwayMode.on)
                mode = ManualControlMode.Sway;
            else if (CrabMode.on)
                mode = ManualControlMode.Crab;
            else
                mode = ManualControlMode.Normal;

            // Pad y gives forward speed and negated pad x gives sideways speed, both scaled by
            // SpeedThreshold; rotation is MaxAngularSpeed only while XYThModeRotate is pressed.
            if (XYThMode.on)
                ((MultiWheelCartDefinition)cart).Chassis.SendXYThSpeed(
                    SpeedPad.y * SpeedThreshold.val,
                    -SpeedPad.x * SpeedThreshold.val,
                    XYThModeRotate.pressed ? ((BasicCartDefinition)cart).MaxAngularSpeed : 0f);
            else
                ((MultiWheelCartDefinition)cart).ManualControl(
                    mode,
                    SpeedPad.x,
                    SpeedPad.y,
                    FrontDirection.dval * 180f,
                    SpeedThreshold.val);
        }




        public virtual void MultiVehicleModeChassisLogic()
        {
        }
    }
}
