/*
 * Runs one IO scan of the chassis per Operation call. Outside ghost mode, and once State is not
 * -1, it handles start, reset and release signals, evaluates IO obstacle stops and slowdowns,
 * picks music and light codes, and fires timed actions such as shutdown and online commands. The
 * charge-port rule at the end runs in ghost mode too. Hardware access goes through virtual hooks
 * (ReadIoMessage, WriteIoMessage, WriteMusic, WriteLight, WriteIOObstacleArea, LiftSpeed); their
 * base versions do nothing or return 0. Scan state lives in the shared cart object and in two
 * timestamps kept by this instance.
 */
using CartActivator;
using DaldaVel.Commons;
using System;

namespace DaldaVel.Medulla.Chassis
{
    public class BasicIoRoutine<T> : LadderLogic<T> where T:BasicCartDefinition
    {
        /// <summary>
        /// MaxValue means no start is pending. An accepted start stores the press time here, and
        /// the recovery check further down sets it back to MaxValue.
        /// </summary>
        private DateTime _pressTime = DateTime.MaxValue;
        /// <summary>
        /// Time of the latest IO or risk-position stop. Starting at MinValue keeps the post-stop
        /// recovery window closed until the first stop happens.
        /// </summary>
        private DateTime _ioTriggerTime = DateTime.MinValue;

        public virtual void WriteIoMessage()
        {

        }
        public virtual void ReadIoMessage()
        {

        }

        public override void Operation(int iteration)
        {
            if (!cart.GhostMode)
            {

                // The loop body returns at once, so this is an early exit: while State is -1 the
                // rest of the scan is skipped, including the charge-port logic at the end.
                while (cart.State == -1)
                {
                    return;
                }

                // SimpleReset clears itself and also drops any pending WaitStart. The 200 is the
                // delay argument passed to the base class TriggerOnce.
                TriggerOnce(cart.SimpleReset, 200, () => { cart.SimpleReset = false; cart.WaitStart = false; });

                // A Start is acted on only while AlarmLevel is not 2 and WaitStart is set. It
                // moves the cart from waiting into the PreparaStart phase and opens the timed
                // window checked further down.
                TriggerOnce(cart.Start && cart.AlarmLevel != 2, 100, () =>
                {
                    if (cart.WaitStart)
                    {
                        _pressTime = DateTime.Now;
                        cart.WaitStart = false;
                        cart.PreparaStart = true;
                        cart.CarStatu = "等待启动";
                    }
                });

                // This uses the static helper, which keys its state by this call's file and line.
                // The first scan only records ISRelease, and later scans report changes. Values
                // other than 0 and 1 leave CarStatu unchanged.
                LadderLogic.TriggerIfChanged(() => cart.ISRelease, release =>
                {
                    if (cart.ISRelease == 0)
                        cart.CarStatu = "调度恢复运行";
                    else if (cart.ISRelease == 1)
                        cart.CarStatu = "调度暂停小车";
                });

                // At AlarmLevel 2 a reset press does nothing here; at any other level it clears
                // BumperTriggered.
                if (cart.AlarmLevel == 2 && cart.ResetPressed)
                {

                }
                else
                {
                    if (cart.ResetPressed)
                    {
                        cart.BumperTriggered = 0;
                    }
                }

                // IOObstacle runs before ReadIoMessage, so it sees the IO flags left by the
                // previous scan's read. The music and light codes are chosen before WriteIoMessage
                // runs.
                IOObstacle();

                ReadIoMessage();
                WriteMusicAndLight();
                WriteIoMessage();

                // At priority 0 both shields are dropped every scan, so a shield set elsewhere
                // only lasts while currentPriority is non-zero.
                if (CartDefinition.currentPriority == 0)
                {
                    cart.ShieldObstacle = false;
                    cart.ShieldBumper = false;
                }

                // The release time is in seconds and is truncated to whole milliseconds, e.g. 2.5
                // gives 2500. The action clears the shield and saves the parameters.
                TriggerOnce(cart.SafetyRelayShielded, (int)(1000 * cart.SafetyRelayShieldedRleaseTime), () =>
                {
                    cart.SafetyRelayShielded = false;
                    cart.CarStatu = "安全继电器恢复屏蔽状态";
                    cart.SaveParams();
                });

                // _pressTime starts at MaxValue, so the difference stays negative until a start is
                // accepted. With RecoveryTime 3000, PreparaStart is cleared once, 3 s after Start.
                if ((DateTime.Now - _pressTime).TotalMilliseconds > cart.RecoveryTime)
                {
                    _pressTime = DateTime.MaxValue;
                    cart.PreparaStart = false;
                    cart.CarStatu = "初始化状态结束";
                }

                // Runs the system shutdown command with zero delay, which powers off the host.
                TriggerOnce(cart.ShutDownComputer, 100, () =>
                {
                    System.Diagnostics.Process.Start("shutdown", "/s /t 0");
                });


                // In ChassisMode 1, holding Reset and Start together for the 5000 delay requests
                // online command 1. In ChassisMode 0, holding Start alone requests command 2.
                TriggerOnce(cart.ChassisMode == 1 &&
                    (cart.ResetPressed && cart.Start), 5000, () => {
                        cart.SendOnlineCommand = 1;
                    });
                TriggerOnce(cart.ChassisMode == 0 &&
                    cart.Start, 5000, () => {
                        cart.SendOnlineCommand = 2;
                    });
            }
  // From here on the code also runs in ghost mode. The handler ignores its argument and copies
  // OpenChargeByClumsy into ChargePort whenever the base class reports a change.
  TriggerIfChanged(() => cart.OpenChargeByClumsy, (bool change) => { cart.ChargePort = cart.OpenChargeByClumsy; });

            // Closing wins over opening: the port is closed at or above ChargeMaxThreshold, or
            // when any speed component exceeds 0.05 in magnitude.
            if (cart.Soc >= cart.ChargeMaxThreshold ||
                    Math.Abs(cart.SpeedX) > 0.05 ||
                    Math.Abs(cart.SpeedY) > 0.05 ||
                    Math.Abs(cart.SpeedW) > 0.05)
            {

                cart.ChargePort = false;
            }

            // Opening needs all three speeds to be exactly zero. A speed of 0.03 therefore neither
            // closes nor opens the port, and the port keeps its last state.
            if (cart.Soc < cart.ChargeMaxThreshold
                && cart.OpenChargeByClumsy && !cart.ChargePort
                && cart.SpeedX == 0 && cart.SpeedY == 0 && cart.SpeedW == 0)
            {

                cart.ChargePort = true;

            }
        }

        /// <summary>
        /// Chooses the obstacle-field area, then updates SpeedFac, CarStatu, IOObstacleRecovery and
        /// the front and back error latches from the direction of travel and the IO flags.
        /// </summary>
        private void IOObstacle()
        {
            // Forward and back need SpeedX beyond 0.01, sideways counts any non-zero SpeedY, and
            // rotation needs |SpeedW| above 3.
            var trigger_front = cart.SpeedX > 0.01;
            var trigger_back = cart.SpeedX < -0.01;
            var trigger_left = cart.SpeedY > 0;
            var trigger_right = cart.SpeedY < 0;

            var rotate = Math.Abs(cart.SpeedW) > 3;

            // The area is written only outside the start phases. Rotating in place selects
            // RotateIoArea, and ChassisMode 1 overrides both choices with ManualModeIOArea.
            if (!cart.PreparaStart && !cart.WaitStart)
            {
                int area;
                if (rotate && !trigger_front && !trigger_back && !trigger_left && !trigger_right)
                {
                    area = cart.RotateIoArea;
                }
                else
                {
                    area = cart.IOObstacleArea;
                }

                if (cart.ChassisMode == 1)
                {
                    area = cart.ManualModeIOArea;
                }
                WriteIOObstacleArea(area);
            }

            // Shields mask only the IO terms. A risk-position alarm at priority 0 stops the cart
            // even with shields on, and so does a risk pause once SpeedFac has ramped down to
            // exactly IOObstaclSlowFac. Sideways travel and rotation react to either side's flags.
            if (!cart.ShieldObstacle && !cart.ShieldIOObstacle &&
                    ((trigger_front && (cart.FrontIOEmergency || cart.FrontIOStop)) ||
                     (trigger_back && (cart.BackIOEmergency || cart.BackIOStop)) ||
                     ((trigger_left | trigger_right) && (cart.FrontIOEmergency || cart.FrontIOStop || cart.BackIOEmergency || cart.BackIOStop)) ||
                     (rotate && (cart.FrontIOEmergency || cart.FrontIOStop || cart.BackIOEmergency || cart.BackIOStop))) ||
                     ((cart.RiskPositionAlarm && CartDefinition.currentPriority == 0) || (cart.RiskPositionPause && cart.SpeedFac == cart.IOObstaclSlowFac)))
            {
                cart.SpeedFac = 0;
                cart.CarStatu = (cart.RiskPositionAlarm || cart.RiskPositionPause) ? "定位不安全停车中" : "IO避障触发停车中";
                _ioTriggerTime = DateTime.Now;
            }
            else if ((DateTime.Now - _ioTriggerTime).TotalMilliseconds <= cart.RecoveryTime)
            {
                cart.IOObstacleRecovery = true;
            }
            else if (!cart.ShieldObstacle && !cart.ShieldIOObstacle &&
                        ((trigger_front && (cart.FrontIOSlow)) ||
                         (trigger_back && (cart.BackIOSlow)) ||
                         ((trigger_left | trigger_right) && (cart.FrontIOSlow || cart.BackIOSlow)) ||
                    (rotate && (cart.FrontIOSlow || cart.BackIOSlow))) ||
                     (cart.RiskPositionSlow && CartDefinition.currentPriority == 0))
            {
                // Ramps down 0.05 per scan to the slow factor. From 1.0 with IOObstaclSlowFac 0.3
                // it takes about 14 scans, while from 0 right after recovery it jumps straight to
                // 0.3.
                cart.SpeedFac = Math.Max(cart.IOObstaclSlowFac, cart.SpeedFac - 0.05f);
                cart.CarStatu = cart.RiskPositionSlow ? "定位不安全减速中" : "IO避障触减速中";
                cart.IOObstacleRecovery = false;
            }
            else if ((DateTime.Now - _ioTriggerTime).TotalMilliseconds > cart.RecoveryTime)
            {
                cart.SpeedFac = Math.Min(1.0f, cart.SpeedFac + 0.05f);
                cart.IOObstacleRecovery = false;
            }

            // Emergency flags latch FrontIOError and BackIOError. A reset press clears each one
            // only once its emergency input is off. ShieldObstacle clears both, because that check
            // runs after the latching.
            if (!cart.ShieldObstacle && !cart.ShieldIOObstacle && cart.FrontIOEmergency)
            {
                cart.FrontIOError = true;
            }

            if (!cart.ShieldObstacle && !cart.ShieldIOObstacle && cart.BackIOEmergency)
            {
                cart.BackIOError = true;
            }

            if (cart.ResetPressed && !cart.FrontIOEmergency)
            {
                cart.FrontIOError = false;
            }

            if (cart.ShieldObstacle)
            {
                cart.BackIOError = false;
                cart.FrontIOError = false;
            }

            if (cart.ResetPressed && !cart.BackIOEmergency)
            {
                cart.BackIOError = false;
            }
        }
        /// <summary>
        /// Picks one music code and one light code by priority, where the first matching branch
        /// wins, then passes them to WriteMusic and WriteLight. The rotation branches and the alarm
        /// light also set cart.LightCode.
        /// </summary>
        private void WriteMusicAndLight()
        {
            var code = "0000";
            // With CloseMusic set the code stays 0000. Otherwise the order is: alarm level 2, then
            // low battery while discharging (negative current), then start phases, speed limiting,
            // rotation, lift, and plain travel.
            if (!cart.CloseMusic)
            {
                if (cart.AlarmLevel == 2)
                    code = "0100";
                else if (cart.Soc < cart.LowBatteryAlarmThreshold &&
                            cart.ElectricCurrent < 0)
                    code = "1001";
                else if ((cart.StartingMission) || cart.PreparaStart || cart.IOObstacleRecovery)
                    code = "0001";
                else if ((cart.ThresSpeed < cart.ChassisMaxSpeed ||
                                cart.SpeedFac < 1.0f) &&
                         !(cart.PreparaStart || cart.WaitStart || cart.RiskPositionPause || cart.RiskPositionSlow))
                {
                    code = "1100";
                }
                else if (cart.SpeedW < -3)
                {
                    code = "0010";
                    cart.LightCode = 1;
                }
                else if (cart.SpeedW > 3)
                {
                    code = "1010";
                    cart.LightCode = 2;
                }
                else if (LiftSpeed() > 0)
                    code = "0110";
                else if (LiftSpeed() < 0)
                    code = "1110";
                else if (cart.SpeedX != 0 || cart.SpeedY != 0)
                    code = "1000";
                else
                    code = "0000";
            }
            WriteMusic(code);

            var lightCode = "000";
            // Lost connection outranks every other light state, including alarm level 2. The
            // blinking states pass a timing argument and a pattern to the base FlipFlop.
            if (cart.LoseSimpleConnection)
            {
                FlipFlop(ref lightCode, 200, new string[] {
                 "010",
                 "000",
                 "000",
                 "000",
                 "000",
                 "000"});
            }
            else if (cart.AlarmLevel == 2)
            {
                lightCode = "100";
                cart.LightCode = 0;
            }
            else if (cart.WaitStart)
            {
                lightCode = "010";
            }
            else if ((cart.PreparaStart && cart.CarSchedule == 0)
                     || cart.StartingMission || cart.IOObstacleRecovery)
            {
                FlipFlop(ref lightCode, 200, new string[] { "001", "000" });
            }
            else if (cart.Soc < cart.LowBatteryStopThreshold)
                FlipFlop(ref lightCode, 500, new string[] { "100", "000" });
            else if (cart.ThresSpeed < cart.ChassisMaxSpeed || (cart.SpeedFac < 1.0f &&
                !(cart.RiskPositionPause || cart.RiskPositionSlow)))
            {
                lightCode = "010";
            }
            else if (cart.ChassisMode == 1 && cart.SpeedX != 0)
            {
                FlipFlop(ref lightCode, 1000, new string[] { "010", "000" });
            }
            else if (cart.ChassisMode == 1 && cart.SpeedX == 0)
            {
                FlipFlop(ref lightCode, 500, new string[] { "010", "000" });
            }
            else if (cart.CarSchedule == 2)
            {
                FlipFlop(ref lightCode, 300, new string[] { "010", "001" });
            }
            else if (cart.ChassisMode == 0 && cart.CarSchedule == 1 && cart.SpeedX != 0)
            {
                lightCode = "001";
            }
            else
            {
                FlipFlop(ref lightCode, 500, new string[] { "000", "001" });
            }
            WriteLight(lightCode);
        }
        public virtual float LiftSpeed()
        {
            return 0;
        }
        public virtual void WriteMusic(string code)
        {

        }
        public virtual void WriteLight(string code)
        {

        }
        public virtual void WriteIOObstacleArea(int area)
        {

        }
    }
}
