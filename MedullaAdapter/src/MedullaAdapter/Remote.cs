/*
 * Turns the on-screen remote panel into cart commands. ChassisOperation maps the chosen mode, the
 * speed pad and the speed threshold to one ManualControl call. CustomOperation drives both clamp
 * arms from two buttons and a throttle. Multi-vehicle mode and the Ackermann, sway and XYTh modes
 * stop the chassis instead and only set a status text.
 */
using CartActivator;
using DaldaVel.Medulla.Chassis.MultiWheel;

namespace MedullaAdapter
{
    /// <summary>
    /// 遥控面板控制逻辑，将操作员摇杆/按键输入转换为车辆速度指令
    /// </summary>
    public class Remote: MultiWheelRemote<DiverCartDefinition>
    {
        /// <summary>
        /// Its value is scaled by ManualArmSpeedFac in CustomOperation.
        /// </summary>
        [AsControlItem(name = "夹抱速度", LayoutRow = 0, LayoutCol = 4)]
        public Throttle ArmSpeed;

        [AsControlItem(name = "夹抱打开", LayoutRow = 1, LayoutCol = 0)]
        public Button Open;
        [AsControlItem(name = "夹抱关闭", LayoutRow = 1, LayoutCol = 2)]
        public Button Close;

        public override void ChassisOperation()
        {
            // Checked first, so multi-vehicle mode overrides every other mode switch.
            if (MultiVehicleMode.on)
            {
                MultiVehicleModeChassisLogic();
                statusText = "单车版本不支持多车联动遥控";
                return;
            }
            if (AckermannMode.on || SwayMode.on || XYThMode.on)
            {
                cart.Chassis?.PredefinedDriveStop();
                statusText = "当前单车版本暂不支持阿克曼、斜行或全向模式";
                return;
            }

            // Spin wins when both Spin and Crab are on. When neither is on, the mode is Normal.
            DiverCartDefinition.ManualControlMode mode = SpinMode.on
                ? DiverCartDefinition.ManualControlMode.Spin
                : CrabMode.on
                    ? DiverCartDefinition.ManualControlMode.Crab
                    : DiverCartDefinition.ManualControlMode.Normal;
            // 调用车辆底层控制接口，传入速度和方向给车辆
            cart.ManualControl(mode, SpeedPad.x, SpeedPad.y, FrontDirection.dval * 180, SpeedThreshold.val);
            statusText = $"{mode}, x={SpeedPad.x:0.00}, " +
                $"y={SpeedPad.y:0.00}, " +
                $"speed={SpeedThreshold.val:0.00}";
        }

        /// <summary>
        /// 控制单辆车的悬臂展开与闭合，按下状态时持续施加速度
        /// </summary>
        public override void CustomOperation()
        {

            // Open wins when both buttons are pressed. Opening uses the negated speed and closing
            // the positive speed, the same for both arms.
            if (Open.pressed)
            {
                cart.SpeedLeftArm = -ArmSpeed.val * cart.ManualArmSpeedFac;
                cart.SpeedRightArm = -ArmSpeed.val * cart.ManualArmSpeedFac;
            }
            else if (Close.pressed)
            {
                cart.SpeedLeftArm = ArmSpeed.val * cart.ManualArmSpeedFac;
                cart.SpeedRightArm = ArmSpeed.val * cart.ManualArmSpeedFac;
            }
            else
            {
                cart.SpeedLeftArm = 0;
                cart.SpeedRightArm = 0;
            }
        }

        /// <summary>
        /// 单车版本不支持多车联动，主动停车并保留状态提示。
        /// </summary>
        public override void MultiVehicleModeChassisLogic()
        {
            cart.Chassis?.PredefinedDriveStop();
        }
    }
}
