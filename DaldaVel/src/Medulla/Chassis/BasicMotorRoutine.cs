/*
 * Runs one motor scan per Operation call. It measures the time since the previous scan, toggles
 * and applies gamepad control, then reads, resets and writes the motors through virtual hooks that
 * this class leaves empty. Outside ghost mode the scan stops early while State is -1. In ghost
 * mode, custom operation, motor read and motor write are skipped, but GetCarSpeed and
 * UpdateMessage still run.
 */
using CartActivator;
using System;

namespace DaldaVel.Medulla.Chassis
{
    public class BasicMotorRoutine<T> : CartActivator.LadderLogic<T> where T : BasicCartDefinition
    {
        protected TimeSpan Interval = TimeSpan.Zero;
        private DateTime _lastTimeStamp = DateTime.Now;

        public virtual void ReadMotorMessage()
        {
        }
        public virtual void WriteMotorMessage()
        {
        }
        public virtual bool CheckMotorNeedsReset()
        {
            return false;
        }

        public virtual void MotorManualResetAction()
        {
        }
        public virtual void CustomOperation(int iteration)
        {
        }
        public virtual void GetCarSpeed()
        {
        }
        public virtual void UpdateMessage()
        {
        }
        public override void Operation(int iteration)
        {
            while (!cart.GhostMode && cart.State == -1)
            {
                return;
            }

            // The first scan measures from construction, because _lastTimeStamp is set when the
            // instance is created.
            Interval = DateTime.Now - _lastTimeStamp;
            _lastTimeStamp = DateTime.Now;
            GamepadEnableCondition();
            // Gamepad commands apply only while enabled and while the priority test for level 4
            // succeeds. CarStatu is overwritten on every such scan.
            if (cart.GamepadControlEnable && CartDefinition.testPriority(
                4,
                "GamepadMode"))
            {
                GamepadChassisControl();
                GamepadFunctionalModulesControl();
                cart.GamepadLastTime = DateTime.Now;
                cart.CarStatu = "GamePad控制模式使能";
            }

            TriggerOnce(!cart.GamepadControlEnable, 100, GamepadExitEvent);

            // Recomputed every scan: true exactly when currentPriority is 0.
            cart.ClumsyControl = (CartDefinition.currentPriority == 0);

            GetCarSpeed();
            if (!cart.GhostMode)
            {
                CustomOperation(iteration);
                ReadMotorMessage();
            }

            // The reset action is armed only while the hook reports that a reset is needed, and it
            // fires on a Reset held for the 500 delay.
            if (CheckMotorNeedsReset())
            {
                TriggerOnce(cart.ResetPressed, 500, MotorManualResetAction);
            }
            if (!cart.GhostMode)
            {
                WriteMotorMessage();
            }

            UpdateMessage();
        }
        public virtual void GamepadChassisControl()
        {

        }
        public virtual void GamepadFunctionalModulesControl()
        {

        }
        public virtual void GamepadEnableCondition()
        {
            // Holding Start on a connected gamepad flips GamepadControlEnable, so one press
            // enables control and the next disables it. Enabling also stamps GamepadLastTime.
            TriggerOnce((cart.GamepadConnected && cart.GamepadStartPressed), 300, () =>
            {
                cart.GamepadControlEnable = !cart.GamepadControlEnable;
                if (cart.GamepadControlEnable)
                {
                    cart.GamepadLastTime = DateTime.Now;
                }
            });
        }
        public virtual void GamepadExitEvent()
        {
        }
    }
}
