/*
 * Runs one pass of the motor routine. It toggles gamepad control and runs the gamepad hooks while
 * priority 4 is granted, then sets ClumsyControl from the current priority and gets the cart
 * speed. After that it reads motor data, checks for a reset and writes motor data. The adapter
 * reads and writes are skipped in ghost mode, while gamepad handling, GetCarSpeed and the reset
 * check still run. The empty virtual methods mark where a derived routine adds its own work.
 */
using CartActivator;
using DaldaVel.Commons;
using DaldaVel.Core;
using System;

namespace DaldaVel.Medulla.Chassis
{
    public class BasicMotorRoutine<T> : LadderLogic<T> where T : BasicCartDefinition
    {
        public virtual void ReadMotorMessage()
        {
        }

        public virtual void WriteMotorMessage()
        {
        }

        /// <summary>
        /// Returns false here, so MotorManualResetAction is never handed to TriggerOnce unless an
        /// override reports a reset need.
        /// </summary>
        public virtual bool CheckMotorNeedsReset()
        {
            return false;
        }

        public virtual void MotorManualResetAction()
        {
        }

        /// <summary>
        /// Called before ReadMotorMessage, on non-ghost passes only.
        /// </summary>
        public virtual void CustomOperation(int iteration)
        {

        }

        /// <summary>
        /// 主要是为了获取搬运类小车物理线速度或脉码数/s转换后获取脉码数/s(如物理线速度a,cart.ActualSpeed = a*cart.ConveyorMotorRatio)/cart.VelocityUnitConvert)
        /// 如人力车a=(mm/s)//线速度单位转脉码数公式为cart.ConveyorMotorRatio = (float)cart.PulseCycle * cart.GearAssemblyRatio / (float)(3.14 * cart.WheelDiameter)
        /// 如单向驱动底盘a=(脉码数/s);cart.ActualSpeed = a
        /// </summary>
        public virtual void GetCarSpeed()
        {
        }
        public override void Operation(int iteration)
        {
            // Stops the pass in the error state unless the cart is in ghost mode.
            while (!cart.GhostMode && cart.State == (int)CartBasicState.Error)
                return;
            //小车手柄操控代码部分
            TriggerOnce(cart.GamepadConnected && cart.GamepadStartPressed, 300, delegate
            {
                //完全替换了cart.ClumsyControl，手柄优先
                cart.GamepadControlEnable = !cart.GamepadControlEnable;
                // Enabling stamps GamepadLastTime; disabling leaves it as it was.
                if (cart.GamepadControlEnable)
                    cart.GamepadLastTime = DateTime.Now;
            });
            //cart.GamepadControlEnable是手柄模式标志位(清风或手柄控车,实体物理开关等暂定),当开启时
            if (cart.GamepadControlEnable && CartDefinition.testPriority(4, "GamepadMode"))
            {
                //底盘
                GamepadChassisControl();
                //功能模块,如中停，三维菱叉定位
                GamepadFunctionalModulesControl();
                cart.GamepadLastTime = DateTime.Now;
                cart.CarStatu = "GamePad控制模式使能";
            }
            //当清风优先级为零时(即0),清风使能
            cart.ClumsyControl = CartDefinition.currentPriority == 0;

            //获取小车线速度
            GetCarSpeed();
            //如果不是单元测试，则执行读取操作
            if (!cart.GhostMode)
            {
                CustomOperation(iteration);
                //读取电机信息
                ReadMotorMessage();
                cart.TimeOutInfo = cart.ComponentAdapter.ReadTimeOutDevices();

            }

            //检查电机是否需要复位操作
            var motorReset = CheckMotorNeedsReset();
            // The reset action is handed to TriggerOnce with ResetPressed and 500 only on passes
            // where the check returned true.
            if (motorReset)
                TriggerOnce(cart.ResetPressed, 500, MotorManualResetAction);

            //不是单元测试时写入信息
            if (!cart.GhostMode)
            {
                WriteMotorMessage();

                //伸缩货叉协议
                cart.ComponentAdapter.SendNodeProtection();
            }
        }

        public virtual void GamepadChassisControl()
        {
        }

        public virtual void GamepadFunctionalModulesControl()
        {
        }
    }
}
