/*
 * Runs one pass of the cart's IO cycle. Unless the cart is in ghost mode or the error state, it
 * refreshes the IO image and copies buttons and safety inputs onto the cart. It then steps the
 * start/wait state machine and latches emergency, bumper and fuse faults until reset. Next it
 * calls IOObstacle for obstacle areas and speed-factor ramping and WriteMusicAndLight for the
 * sound and light codes, and only then calls WriteIOData. The charge-port rule at the end runs in
 * ghost mode as well. The two time fields carry start and obstacle timing from one pass to the
 * next.
 */
using FundamentalLib;
using System;
using System.Diagnostics;
using CartActivator;
using DaldaVel.Commons;
using DaldaVel.Core;

namespace DaldaVel.Medulla.Chassis
{
    public class BasicIoRoutine<T> : LadderLogic<T> where T : BasicCartDefinition
    {
        /// <summary>
        /// Starts at DateTime.MaxValue, so Now minus it is negative and the RecoveryTime check in
        /// Operation cannot clear PreparaStart before the first accepted start press.
        /// </summary>
        private DateTime _pressTime = DateTime.MaxValue;
        private int _lastIteration = -1;
        /// <summary>
        /// Starts at DateTime.MinValue, so the elapsed time is huge and IOObstacle opens no
        /// recovery window until a stop condition first stamps it.
        /// </summary>
        private DateTime _ioTriggerTime = DateTime.MinValue;

        /// <summary>
        /// Empty here; Operation calls it after WriteMusicAndLight and before WriteIOData, so an
        /// override can add outputs to the same pass.
        /// </summary>
        public virtual void WriteIoMessage()
        {
        }

        /// <summary>
        /// Empty here; Operation calls it right after IOObstacle and before the manual jog inputs
        /// are read.
        /// </summary>
        public virtual void ReadIoMessage()
        {
        }

        public override void Operation(int iteration)
        {
            if (!cart.GhostMode)
            {
                // In the error state the method returns at once, so no input is refreshed, no
                // output is written and the charge-port block at the end is skipped too.
                while (cart.State == (int)CartBasicState.Error)
                    return;
                //IO组件读取最新的IO值
                cart.ComponentAdapter.ReadIOData();
                //运动模式 0为调度模式,1为手动模式
                cart.ChassisMode = cart.ComponentAdapter.ReadChassisMode();
                //启动按钮
                cart.Start = cart.ComponentAdapter.ReadStartButton();
                //停止按钮
                cart.Stop = cart.ComponentAdapter.ReadStopButton();
                //复位按钮,或者小车进入整备模式(设置界面)
                cart.ResetPressed = cart.ComponentAdapter.ReadResetButton() || cart.SimpleReset;
                // SimpleReset also feeds ResetPressed above; the action handed to TriggerOnce with
                // 200 clears it together with WaitStart, which ends that reset request.
                TriggerOnce(cart.SimpleReset, 200, delegate
                {
                    cart.SimpleReset = false;
                    cart.WaitStart = false;
                });
                // True when SpeedX, SpeedY and SpeedW are all exactly zero, when SpeedFac is zero,
                // or when AlarmLevel is 0 or more; for example SpeedX 0.3 with SpeedFac 1 and
                // AlarmLevel -1 gives false.
                var isZeroSpeed = !(Math.Abs(cart.SpeedX - 0.0f) > 0 || Math.Abs(cart.SpeedY - 0) > 0 ||
                                    Math.Abs(cart.SpeedW - 0.0f) > 0) || Math.Abs(cart.SpeedFac - 0.0f) == 0 ||
                                  cart.AlarmLevel >= 0;
                // A zero ThresSpeed counts as standing still whatever the measured speeds are.
                if (Math.Abs(cart.ThresSpeed - 0.0f) == 0)
                    isZeroSpeed = true;
                TriggerOnce(isZeroSpeed, 10000, delegate { cart.CarStop = true; });
                // Once CarStop is set, the first pass with isZeroSpeed false clears it and raises
                // Starting, marking a restart from standstill.
                if (cart.CarStop && !isZeroSpeed)
                {
                    cart.CarStop = false;
                    cart.Starting = true;
                }

                // Starting is raised through TriggerOnce while WaitStart is false and lowered
                // through the call below with 4000.
                TriggerOnce(!cart.WaitStart, 1, delegate { cart.Starting = true; });
                TriggerOnce(cart.Starting, 4000, delegate { cart.Starting = false; });
                //启停分开
                if (cart.StartAndStop)
                {
                    // With separate buttons, Start only moves a waiting cart into PreparaStart and
                    // stamps _pressTime; both buttons are ignored while AlarmLevel equals
                    // Actuator_Alarm.
                    TriggerOnce(cart.Start && !(cart.AlarmLevel == (int)ErrorInformation.Actuator_Alarm), 100,
                        delegate
                        {
                            if (cart.WaitStart)
                            {
                                _pressTime = DateTime.Now;
                                cart.WaitStart = false;
                                cart.PreparaStart = true;
                                cart.CarStatu = "等待启动";
                            }
                        });
                    // Stop only puts the cart back into WaitStart.
                    TriggerOnce(cart.Stop && !(cart.AlarmLevel == (int)ErrorInformation.Actuator_Alarm), 100,
                        delegate
                        {
                            if (!cart.WaitStart)
                            {
                                cart.WaitStart = true;
                            }
                        });
                }
                else
                {
                    // With a single button, each accepted Start press toggles: a waiting cart goes
                    // to PreparaStart with _pressTime stamped, and any other cart goes back to
                    // WaitStart.
                    TriggerOnce(cart.Start && !(cart.AlarmLevel == (int)ErrorInformation.Actuator_Alarm), 100,
                        delegate
                        {
                            if (cart.WaitStart)
                            {
                                _pressTime = DateTime.Now;
                                cart.WaitStart = false;
                                cart.PreparaStart = true;
                                cart.CarStatu = "等待启动";
                            }
                            else if (!cart.WaitStart)
                            {
                                cart.WaitStart = true;
                            }
                        });
                }

                // Status text follows ISRelease only when it changes; values other than 0 and 1
                // leave CarStatu as it was.
                DaldaVel.Commons.LadderLogic.TriggerIfChanged(() => cart.ISRelease, delegate(int release)
                {
                    if (cart.ISRelease == 0)
                    {
                        cart.CarStatu = "调度恢复运行";
                    }
                    else if (cart.ISRelease == 1)
                    {
                        cart.CarStatu = "调度暂停小车";
                    }
                });

                if (cart.AlarmLevel == (int)ErrorInformation.Actuator_Alarm && cart.ResetPressed)
                {
                    cart.WaitStart = true;
                    cart.CarStatu = "报警中，等待复位";
                }

                // Emergency, bumper and fuse inputs latch: a nonzero or true reading is copied, a
                // cleared reading keeps the old value, and only ResetPressed clears it. Example:
                // emergency reads 2, then 0, and EmergencyPressed stays 2 until reset.
                if (cart.ComponentAdapter.ReadEmergencyPressed() != 0)
                {
                    cart.EmergencyPressed = cart.ComponentAdapter.ReadEmergencyPressed();
                }
                else if (cart.ResetPressed)
                    cart.EmergencyPressed = 0;

                // While SafetyRelayShielded is set, bumper readings are not copied, but a reset
                // still clears the latched value.
                if (cart.ComponentAdapter.ReadBumperTriggered() != 0 && !cart.SafetyRelayShielded)
                {
                    cart.BumperTriggered = cart.ComponentAdapter.ReadBumperTriggered();
                }
                else if (cart.ResetPressed)
                {
                    cart.BumperTriggered = 0;
                }

                if (cart.ComponentAdapter.ReadBumperFuse())
                {
                    cart.BumperFuse = cart.ComponentAdapter.ReadBumperFuse();
                }
                else if (cart.ResetPressed)
                {
                    cart.BumperFuse = false;
                }

                //充电
                cart.ComponentAdapter.WriteChargePort(cart.ChargePort);

                //休眠模式
                cart.ComponentAdapter.WriteSleepRelayValue(cart.SleepMode);
                //下电模式
                cart.ComponentAdapter.WriteShutDownValue(cart.ShutDownMode);

                // ResetAction runs on every pass where ResetPressed is true, including passes
                // where only SimpleReset holds it.
                if (cart.ResetPressed)
                {
                    cart.ComponentAdapter.ResetAction();
                }

                // IOObstacle runs after the start state is settled, because it reads WaitStart and
                // PreparaStart to decide whether to write the obstacle areas.
                IOObstacle();
                ReadIoMessage();

                cart.ManualForward = cart.ComponentAdapter.ReadManualForward();
                cart.ManualBack = cart.ComponentAdapter.ReadManualBack();
                cart.ManualLeft = cart.ComponentAdapter.ReadManualLeft();
                cart.ManualRight = cart.ComponentAdapter.ReadManualRight();
                cart.ManualLeftRotate = cart.ComponentAdapter.ReadManualLeftRotate();
                cart.ManualRightRotate = cart.ComponentAdapter.ReadManualRightRotate();
                WriteMusicAndLight();
                WriteIoMessage();

                // With currentPriority 0 both shields are cleared on every pass, so a shield set
                // elsewhere holds only while the priority is nonzero.
                if (CartDefinition.currentPriority == 0)
                {
                    cart.ShieldObstacle = false;
                    cart.ShieldBumper = false;
                }

                // WriteIOData comes after every Write call of this pass, from the charge port to
                // the WriteIoMessage hook.
                cart.ComponentAdapter.WriteIOData();

                cart.ComponentAdapter.ShieldSafetyDelay(cart.SafetyRelayShielded);
                // SafetyRelayShieldedRleaseTime is multiplied by 1000 and cast to int before it is
                // passed. The action drops the shield, sets the status and persists parameters
                // through SaveParams.
                TriggerOnce(cart.SafetyRelayShielded, (int) (1000 * cart.SafetyRelayShieldedRleaseTime), delegate
                {
                    cart.SafetyRelayShielded = false;
                    cart.CarStatu = "安全继电器恢复屏蔽状态";
                    cart.SaveParams();
                });
                // Once the time since the last accepted start press exceeds RecoveryTime, each
                // later pass clears PreparaStart and sets this status until the next press
                // restamps _pressTime.
                if ((DateTime.Now - _pressTime).TotalMilliseconds > cart.RecoveryTime)
                {
                    cart.PreparaStart = false;
                    cart.CarStatu = "初始化状态结束";
                }

                cart.ShutDownComputer = cart.ComponentAdapter.ReadShutDown();
                // The action runs the system shutdown command with a zero timeout.
                TriggerOnce(cart.ShutDownComputer, 6000,
                    () => { Process.Start("shutdown", "/s /t 0"); });

                // SendOnlineCommand becomes 1 in manual mode with reset and start both held, and 2
                // in automatic mode with start held.
                TriggerOnce(cart.ChassisMode == (int)CartCarryingMode.Manual && cart.ResetPressed && cart.Start, 5000,
                    delegate { cart.SendOnlineCommand = 1; });

                TriggerOnce(cart.ChassisMode == (int)CartCarryingMode.Automatic && cart.Start, 5000,
                    delegate { cart.SendOnlineCommand = 2; });
            }

            //根据clumsy的配置来打开充电端口
            TriggerIfChanged(() => cart.OpenChargeByClumsy, change => cart.ChargePort = cart.OpenChargeByClumsy);
            // A full battery (Soc at or above ChargeMaxThreshold) or any speed above 0.05 in
            // magnitude forces the port closed, overriding the change-driven assignment just
            // above.
            if (cart.Soc >= cart.ChargeMaxThreshold ||
                Math.Abs(cart.SpeedX) > 0.05 ||
                Math.Abs(cart.SpeedY) > 0.05 ||
                Math.Abs(cart.SpeedW) > 0.05
            )
            {
                // ui主机会把这个属性不断重新赋值为true故需要保持对false的重置
                cart.ChargePort = false;
            }
            else
            {
                // Opening needs every speed to be exactly zero, so a small speed such as SpeedX
                // 0.03 matches neither branch and leaves ChargePort as it was.
                if (cart.Soc < cart.ChargeMaxThreshold &&
                    cart.OpenChargeByClumsy &&
                    !cart.ChargePort &&
                    cart.SpeedX == 0 &&
                    cart.SpeedY == 0 &&
                    cart.SpeedW == 0)
                {
                    cart.ChargePort = true;
                    
                }
                
            }
        }

        /// <summary>
        /// Picks the obstacle area, reads the front and back slow, stop and emergency zones, then
        /// lowers, holds or raises SpeedFac and latches the IO error flags.
        /// </summary>
        private void IOObstacle()
        {
            // Forward and back use a 0.01 dead band on SpeedX, sideways counts any nonzero SpeedY,
            // and rotation needs SpeedW beyond 3 in magnitude.
            var move_forward = cart.SpeedX > 0.01;
            var move_back = cart.SpeedX < -0.01;
            var move_left = cart.SpeedY > 0;
            var move_right = cart.SpeedY < 0;
            var rotate = Math.Abs(cart.SpeedW) > 3;
            //预启动和等待启动中都不执行
            if (!cart.PreparaStart && !cart.WaitStart)
            {
                // Pure rotation uses RotateIoArea and any other motion uses IOObstacleArea; manual
                // mode overrides both with ManualModeIOArea.
                int secArea = rotate && !move_left && !move_right && !move_forward && !move_back
                    ? cart.RotateIoArea
                    : cart.IOObstacleArea;
                if (cart.ChassisMode == (int) CartCarryingMode.Manual)
                    secArea = cart.ManualModeIOArea;
                cart.ComponentAdapter.WriteFrontIOObstacle(secArea);
                cart.ComponentAdapter.WriteBackIOObstacle(secArea);
            }

            //先判断IO避障状态
            //软急停
            cart.FrontIOSlow = cart.ComponentAdapter.ReadFrontIOSlow();
            cart.FrontIOStop = cart.ComponentAdapter.ReadFrontIOStop();
            cart.FrontIOEmergency = cart.ComponentAdapter.ReadFrontIOEmergency();

            cart.BackIOSlow = cart.ComponentAdapter.ReadBackIOSlow();
            cart.BackIOStop = cart.ComponentAdapter.ReadBackIOStop();
            cart.BackIOEmergency = cart.ComponentAdapter.ReadBackIOEmergency();
            // Because && binds tighter than ||, the RiskPositionAlarm and RiskPositionPause terms
            // stop the cart even when a shield is set; RiskPositionPause acts only once SpeedFac
            // equals IOObstaclSlowFac exactly.
            if (!cart.ShieldObstacle && !cart.ShieldIOObstacle &&
                ((move_forward && (cart.FrontIOEmergency || cart.FrontIOStop)) ||
                 (move_back && (cart.BackIOEmergency || cart.BackIOStop)) ||
                 ((move_left || move_right) && (cart.FrontIOEmergency || cart.FrontIOStop ||
                                                cart.BackIOEmergency || cart.BackIOStop)) ||
                 (rotate && (cart.FrontIOEmergency || cart.FrontIOStop || cart.BackIOEmergency || cart.BackIOStop))) ||
                (cart.RiskPositionAlarm && CartDefinition.currentPriority == 0) ||
                (cart.RiskPositionPause && cart.SpeedFac == cart.IOObstaclSlowFac))
            {
                // Each stopping pass subtracts IOSpeedFacDeAcc, with a floor of 0, and restamps
                // _ioTriggerTime; for example SpeedFac 1 with IOSpeedFacDeAcc 0.25 reaches 0 after
                // four passes.
                cart.SpeedFac = Math.Max(0, cart.SpeedFac - cart.IOSpeedFacDeAcc);
                cart.CarStatu = cart.RiskPositionAlarm || cart.RiskPositionPause ? "定位不安全停车中" : "IO避障触发停车中";
                _ioTriggerTime = DateTime.Now;
            }
            //Check for IO unblock and
            else if ((DateTime.Now - _ioTriggerTime).TotalMilliseconds <= cart.RecoveryTime)
            {
                // For RecoveryTime milliseconds after the last stop pass, SpeedFac is held, and
                // the raised flag puts WriteMusicAndLight into its starting branches.
                cart.IOObstacleRecovery = true;
            }
            else if (!cart.ShieldObstacle && !cart.ShieldIOObstacle &&
                     (move_forward && cart.FrontIOSlow || move_back && cart.BackIOSlow ||
                      (move_left || move_right) && (cart.FrontIOSlow || cart.BackIOSlow)
                      || rotate && (cart.FrontIOSlow || cart.BackIOSlow)) ||
                     (cart.RiskPositionSlow && CartDefinition.currentPriority == 0))
            {
                // Slowing lowers SpeedFac by IOSpeedFacDeAcc but not below IOObstaclSlowFac;
                // RiskPositionSlow with priority 0 bypasses the shields here as well.
                cart.SpeedFac = Math.Max(cart.IOObstaclSlowFac, cart.SpeedFac - cart.IOSpeedFacDeAcc);
                cart.CarStatu = cart.RiskPositionSlow ? "定位不安全减速中" : "IO避障触减速中";
                cart.IOObstacleRecovery = false;
            }
            else if ((DateTime.Now - _ioTriggerTime).TotalMilliseconds > cart.RecoveryTime)
            {
                // With no zone active and the window over, SpeedFac climbs by IOSpeedFacAcc,
                // capped at 1.
                cart.SpeedFac = Math.Min(1, cart.SpeedFac + cart.IOSpeedFacAcc);
                cart.IOObstacleRecovery = false;
            }

            //检测到IOEmergency 给出故障报警
            if (!cart.ShieldObstacle && !cart.ShieldIOObstacle && cart.FrontIOEmergency)
            {
                // Emergency zones latch FrontIOError and BackIOError unless shielded; a reset
                // clears each one only once its zone reads clear, and ShieldObstacle clears both.
                cart.FrontIOError = true;
            }

            if (!cart.ShieldObstacle && !cart.ShieldIOObstacle && cart.BackIOEmergency)
            {
                cart.BackIOError = true;
            }

            if (cart.ResetPressed && !cart.FrontIOEmergency)
                cart.FrontIOError = false;

            if (cart.ShieldObstacle)
            {
                cart.BackIOError = false;
                cart.FrontIOError = false;
            }

            if (cart.ResetPressed && !cart.BackIOEmergency)
                cart.BackIOError = false;

            // Writes 0 to both areas, which overrides the area written above when only the
            // actuator alarm applies.
            if ((cart.AlarmLevel == (int) ErrorInformation.Actuator_Alarm || cart.WaitStart) || cart.PreparaStart)
            {
                cart.ComponentAdapter.WriteFrontIOObstacle(0);
                cart.ComponentAdapter.WriteBackIOObstacle(0);
            }
        }

        /// <summary>
        /// Chooses one music code and one light code by checking conditions in priority order,
        /// where the first match wins, then writes both and shows them through Hedingben.ToastText.
        /// </summary>
        private void WriteMusicAndLight()
        {
            string musicCode = "0000";
            // With CloseMusic set, the music code keeps its initial value.
            if (!cart.CloseMusic)
            {
                if (cart.AlarmLevel == (int) ErrorInformation.Actuator_Alarm)
                {
                    musicCode = "0100";
                }
                else if (cart.Soc < cart.LowBatteryAlarmThreshold && cart.ElectricCurrent < 0)
                {
                    musicCode = "1001";
                }
                else if (cart.StartingMission || cart.PreparaStart || cart.IOObstacleRecovery)
                {
                    musicCode = "0001";
                }
                else if ((cart.ThresSpeed < cart.ChassisMaxSpeed || cart.SpeedFac < 1.0f || cart.OtherSpeedFac < 1.0f) &&
                         !cart.PreparaStart && !cart.WaitStart && !cart.RiskPositionPause && !cart.RiskPositionSlow)
                {
                    musicCode = "1100";
                }
                else if (cart.SpeedW < -3)
                {
                    musicCode = "0010";
                }
                else if (cart.SpeedW > 3)
                {
                    musicCode = "1010";
                }
                else if (LiftSpeed() > 0)
                {
                    musicCode = "0110";
                }
                else if (LiftSpeed() < 0)
                {
                    musicCode = "1110";
                }
                else if (cart.SpeedX != 0 || cart.SpeedY != 0)
                {
                    musicCode = "1000";
                }
                else
                {
                    musicCode = "0000";
                }
            }

            cart.ComponentAdapter.WriteMusicCode(musicCode);


            //判断灯光组先
            string lightCode = "000";
            //小车和ui之间的uhttp通讯断线
            if (cart.LoseSimpleConnection)
                FlipFlop(ref lightCode, 200, "010", "000", "000", "000", "000", "000");
            //报警状态
            else if (cart.AlarmLevel == (int) ErrorInformation.Actuator_Alarm)
                lightCode = "100";
            //低电量停车 触发时长电器
            else if (cart.Soc < cart.LowBatteryStopThreshold)
                FlipFlop(ref lightCode, 500, "100", "000");
            //Cart waiting start 等待启动状态 显示状态
            else if (cart.WaitStart)
                lightCode = "010";
            //减速状态
            else if ((cart.ThresSpeed < cart.ChassisMaxSpeed || cart.SpeedFac < 1.0f || cart.OtherSpeedFac < 1.0f)
                     && !cart.RiskPositionPause && !cart.RiskPositionSlow)
                lightCode = "010";
            //预启动状态（小车启动中）
            else if ((cart.PreparaStart && cart.CarSchedule == 0) || cart.StartingMission ||
                     cart.IOObstacleRecovery)
                FlipFlop(ref lightCode, 200, "001", "000");
            //手动模式移动 1秒间隔常亮
            else if (cart.ChassisMode == (int) CartCarryingMode.Manual && cart.SpeedX != 0)
                FlipFlop(ref lightCode, 1000, "010", "000");
            //手动模式停止 500毫秒间隔常亮
            else if (cart.ChassisMode == (int) CartCarryingMode.Manual && cart.SpeedX == 0)
                FlipFlop(ref lightCode, 500, "010", "000");
            //接受到到任务指令
            else if (cart.CarSchedule == 2)
                FlipFlop(ref lightCode, 300, "010", "001");
            //调度模式拿到货之后运动中（软件执行中）
            else if (cart.ChassisMode == (int) CartCarryingMode.Automatic && cart.CarSchedule == 1 &&
                     cart.SpeedX != 0)
                lightCode = "001";
            else
                FlipFlop(ref lightCode, 500, "000", "001");
            // In the light chain above, a lost UI connection outranks even an actuator alarm, and
            // the slowed-speed check comes before the starting flash.
            cart.ComponentAdapter.WriteLightCode(lightCode);
            Hedingben.ToastText("lightCode:" + lightCode + ",musicCode:" + musicCode, "lightMusicCode");
        }

        /// <summary>
        /// Lift speed read by WriteMusicAndLight; it is 0 here, which disables the lift sound
        /// branches.
        /// </summary>
        public virtual float LiftSpeed()
        {
            return 0;
        }
    }
}
