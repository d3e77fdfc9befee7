/*
 * Turns the cart's per-module speed and steering-angle targets into motor commands, and reads
 * motor feedback back into the cart object, for four modules that are either steered (one drive
 * speed plus one turn angle each) or differential (a left and a right wheel each, chosen by
 * IsDiffSteer). WriteMotorMessage first applies manual-key speeds when allowed. It then ramps the
 * shared limit SendThresSpeed using the time stored in _lastMoveTime, scales the module speeds
 * under that limit, optionally smooths angles with the cart's per-module PID controllers, and
 * writes everything through MultiWheelComponentAdapter, using ComputeDiffSteer for differential
 * pairs. ReadMotorMessage fills actual speeds, codes, angles and limit flags, and latches
 * PosChangeError through CheckChange and the _last*Th fields. GetCarSpeed and
 * GamepadChassisControl feed chassis velocity and gamepad input back into the cart.
 */
using CartActivator;
using CommonUsage;
using CommonUsage.Chassis;
using CommonUsage.Routines;
using FundamentalLib;
using DaldaVel.Commons.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldaVel.Medulla.Chassis.MultiWheel
{
    /// <summary>
    ///     多轮轮日常控制请求
    ///     Pid算法计算多轮轮的电机指令，用于平稳调整舵轮角度。
    /// </summary>
    public class MultiWheelMotorRoutine<T> : BasicMotorRoutine<T> where T : MultiWheelCartDefinition
    {
        /// <summary>
        /// Splits one differential module's steering correction across its two wheels. The given
        /// PID is first reloaded with the cart's DiffSteer gains, then its response to targetTh is
        /// subtracted from the left speed and added to the right. For example, initLeft 0.5,
        /// initRight 0.5 and output 0.1 give (0.4, 0.6). The PID state is displayed under name, or
        /// under an empty label when name is null.
        /// </summary>
        public (float speedLeftFront, float speedRight) ComputeDiffSteer(float targetTh, PIDController pid, string name, float initLeft, float initRight)
        {
            // Runs before GetResponse on every call, so the response is computed with the cart's
            // current DiffSteer values rather than any gains set earlier on the same controller.
            pid.ChangeParameters(cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd, cart.DiffSteerMaxI, cart.DiffSteerDeadZone, cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);
            var output = pid.GetResponse(targetTh);
            Hedingben.ToastText(pid.ShowPid(), name ?? "");
            // The PID is still stepped and displayed before this check, but under alarm level 2
            // outside chassis mode 2 both wheels get zero whatever the correction is.
            if (cart.AlarmLevel == 2 && cart.ChassisMode != 2)
                return (0f, 0f);
            return (initLeft - output, initRight + output);
        }

        /// <summary>
        /// Reports whether a raw wheel angle jumped by more than WheelAngleChangeLimit since the
        /// previous reading, and always stores now as the new reference. A reference of exactly 0
        /// never triggers, which covers the first reading because the fields start at 0. Example:
        /// with limit 5, last 10 and now 20, the difference 10 exceeds 5, so the jump is logged,
        /// last becomes 20 and true is returned.
        /// </summary>
        private bool CheckChange(float now, ref float last)
        {
            if (Math.Abs(now - last) > cart.WheelAngleChangeLimit && last != 0)
            {
                DLog.Log($"wheel angle change,before:{last},now:{now}");
                last = now;
                return true;
            }
            last = now;
            return false;
        }

        /// <summary>
        ///     使用速度矢量分解，设置左右轮速度，转换为轮速（指令值）
        /// </summary>
        public override void WriteMotorMessage()
        {

            // In any nonzero chassis mode, keys may drive the chassis directly, but only while the
            // ManualController priority test passes.
            if (cart.ChassisMode != 0)
            {
                if (CartDefinition.testPriority((int)Priority.ManualController, "ManualController"))
                {
                    // Each axis becomes -1, 0 or 1. If both opposite keys are pressed, the first
                    // one tested (forward, left, left-rotate) wins.
                    var iForward = cart.ManualForward ? 1 : cart.ManualBack ? -1 : 0;
                    var iLeft = cart.ManualLeft ? 1 : cart.ManualRight ? -1 : 0;
                    var iRotate = cart.ManualLeftRotate ? 1 : cart.ManualRightRotate ? -1 : 0;
                    // Mode 1 uses ManualSpeed as set. Every other nonzero mode caps it at 0.2, so
                    // ManualSpeed 0.5 becomes 0.2.
                    var speed = cart.ChassisMode == 1 ? cart.ManualSpeed : Math.Min(0.2f, cart.ManualSpeed);
                    cart.RemoteSpeedX = iForward * speed;
                    cart.RemoteSpeedY = iLeft * speed;
                    cart.RemoteSpeedW = iRotate * cart.ManualRotateSpeed;
                    // The same values that were just stored as Remote speeds are sent, so the
                    // stored and commanded values match.
                    cart.Chassis.SendXYThSpeed(iForward * speed, iLeft * speed, iRotate * cart.ManualRotateSpeed);
                }
            }

            // The fastest requested module speed, by magnitude, sets the scale for the speed limit
            // below.
            var list = new List<float>()
            {
                Math.Abs(cart.SpeedLeftFront),
                Math.Abs(cart.SpeedLeftRear),
                Math.Abs(cart.SpeedRightFront),
                Math.Abs(cart.SpeedRightRear)
            };
            float maxSpeed = list.Max();

            float factorLeftFront = 1,
                factorLeftRear = 1,
                factorRightFront = 1,
                factorRightRear = 1;

            // The target limit is ThresSpeed while the CartActivator priority holds, and
            // AvoidanceThresSpeed under any other priority.
            float thresSpeed=1;
            if (CartDefinition.currentPriority ==(int) Priority.CartActivator)
                thresSpeed = cart.ThresSpeed;
            else
            {
                thresSpeed = cart.AvoidanceThresSpeed;
            }
            
            // Moves SendThresSpeed toward thresSpeed by at most rate × elapsed seconds since the
            // last call. The acceleration rate is used when the target's magnitude is larger, and
            // the deceleration rate otherwise. Example: Send 0.2, target 1.0, AccPerSecond 0.5 and
            // 0.1 s elapsed add 0.05, giving 0.25. The step never overshoots, because the Math.Min
            // takes the remaining gap when it is smaller.
            var sgn = Math.Sign(thresSpeed - cart.SendThresSpeed);
            float speedAcc = Math.Abs(thresSpeed) > Math.Abs(cart.SendThresSpeed) ? cart.Chassis.AccPerSecond : cart.Chassis.DeAccPerSecond;
            cart.SendThresSpeed += sgn *
                                   Math.Min(Math.Abs(thresSpeed - cart.SendThresSpeed), speedAcc * (float)(DateTime.Now - _lastMoveTime).TotalSeconds);

            // When the target is below the fastest request but the ramped limit is still above it,
            // the limit drops straight to maxSpeed. Example: target 0.3, max 0.5, Send 0.8 gives
            // 0.5, so deceleration continues from 0.5 rather than 0.8.
            if (thresSpeed < maxSpeed && cart.SendThresSpeed > maxSpeed)
                cart.SendThresSpeed = Math.Min(cart.SendThresSpeed, maxSpeed);

            // Stamped after the ramp, so the next call measures exactly one cycle's elapsed time.
            _lastMoveTime = DateTime.Now;

            // With no requested speed, all factors are zero, which also avoids dividing by zero
            // below.
            if (maxSpeed == 0)
            {
                factorLeftFront = factorLeftRear = factorRightFront = factorRightRear = 0;
            }
            else if (maxSpeed > cart.SendThresSpeed)
            {
                factorLeftFront = Math.Abs(cart.SpeedLeftFront) / maxSpeed;
                factorLeftRear = Math.Abs(cart.SpeedLeftRear) / maxSpeed;
                factorRightFront = Math.Abs(cart.SpeedRightFront) / maxSpeed;
                factorRightRear = Math.Abs(cart.SpeedRightRear) / maxSpeed;
           }

            // With factor 1, each of these equals the full limit; the clamp below brings each back
            // down to its own request.
            var speedLeftFront = cart.SendThresSpeed * factorLeftFront;
            var speedLeftRear = cart.SendThresSpeed * factorLeftRear;
            var speedRightFront = cart.SendThresSpeed * factorRightFront;
            var speedRightRear = cart.SendThresSpeed * factorRightRear;

            // Restores each sign, caps each magnitude at its own request, turns a negative limit
            // into zero, then applies SpeedFac. Example: requests 1.0, 0.5, -1.0, -0.5 with Send
            // 0.4 give 0.4, 0.2, -0.4, -0.2 before SpeedFac.
            float speedFacLeftFront = Math.Sign(cart.SpeedLeftFront) * Math.Min(Math.Max(0, speedLeftFront), Math.Abs(cart.SpeedLeftFront)) * cart.SpeedFac;
            float speedFacLeftRear = Math.Sign(cart.SpeedLeftRear) * Math.Min(Math.Max(0, speedLeftRear), Math.Abs(cart.SpeedLeftRear)) * cart.SpeedFac;
            float speedFacRightFront = Math.Sign(cart.SpeedRightFront) * Math.Min(Math.Max(0, speedRightFront), Math.Abs(cart.SpeedRightFront)) * cart.SpeedFac;
            float speedFacRightRear = Math.Sign(cart.SpeedRightRear) * Math.Min(Math.Max(0, speedRightRear), Math.Abs(cart.SpeedRightRear)) * cart.SpeedFac;

            //PID计算每个舵轮目标角度，防止角度突变引起抖动
            float thLeftFront = cart.ThLeftFront;
            // Without WheelThToSpeed, these raw targets are written unchanged apart from the bias
            // added later.
            float thLeftRear = cart.ThLeftRear;
            float thRightFront = cart.ThRightFront;
            float thRightRear = cart.ThRightRear;

            // Each module's PID is reloaded with its own gains, then turns the target angle into a
            // smoothed angle that is written instead of the raw target.
            if (cart.WheelThToSpeed)
            {
                cart.LeftFrontPid.ChangeParameters(cart.LeftFrontWheelKp, cart.LeftFrontWheelKi, cart.LeftFrontWheelKd, cart.LeftFrontWheelMaxI, cart.LeftFrontWheelZone
                    ,cart.LeftFrontWheelThresh,cart.LeftFrontWheelSpeedAcc);
                thLeftFront = cart.LeftFrontPid.GetResponse(cart.ThLeftFront);
                
                cart.LeftRearPid.ChangeParameters(cart.LeftRearWheelKp, cart.LeftRearWheelKi, cart.LeftRearWheelKd, cart.LeftRearWheelMaxI, cart.LeftRearWheelZone
                    ,cart.LeftRearWheelThresh,cart.LeftRearWheelSpeedAcc);
                thLeftRear = cart.LeftRearPid.GetResponse(cart.ThLeftRear);
                // Prints the raw and smoothed angles of the rear modules to the console on every
                // cycle.
                Console.WriteLine("cart.ThLeftRear: " + cart.ThLeftRear.ToString() +"  thLeftRear: " + thLeftRear.ToString());

                cart.RightFrontPid.ChangeParameters(cart.RightFrontWheelKp, cart.RightFrontWheelKi, cart.RightFrontWheelKd, cart.RightFrontWheelMaxI,cart.RightFrontWheelZone,cart.RightFrontWheelThresh,cart.RightFrontWheelSpeedAcc);
                thRightFront = cart.RightFrontPid.GetResponse(cart.ThRightFront);
                
                cart.RightRearPid.ChangeParameters(cart.RightRearWheelKp, cart.RightRearWheelKi, cart.RightRearWheelKd, cart.RightRearWheelMaxI ,cart.RightRearWheelZone,cart.RightRearWheelThresh,cart.RightRearWheelSpeedAcc);
                thRightRear = cart.RightRearPid.GetResponse(cart.ThRightRear);
                Console.WriteLine("cart.ThRightRear: " + cart.ThRightRear.ToString() + "  thRightRear: " + thRightRear.ToString());
            }



            // Stops motion under alarm level 2 outside mode 2, or while WaitStart or PreparaStart
            // is set. Steered modules lose their speeds but keep their angles. Differential
            // modules lose their angle targets, and their wheel speeds are zeroed later by
            // ComputeDiffSteer (alarm) or by factor (waiting).
            if (((cart.AlarmLevel == 2 && cart.ChassisMode != 2) || cart.WaitStart) || cart.PreparaStart)
            {
                if (!cart.IsDiffSteer)
                {
                    speedFacLeftFront = speedFacLeftRear = speedFacRightFront = speedFacRightRear = 0;
                }
                else
                {
                    thLeftFront = thLeftRear = thRightFront = thRightRear = 0;
                }
            }

            // The brake-enable signal is written only when some angle or speed is nonzero. When
            // everything is zero, nothing is written here, so the previous brake state is left as
            // it was.
            if ((thLeftFront != 0) || (thLeftRear != 0) || (thRightFront != 0) || (thRightRear != 0) || (speedFacLeftFront != 0) || (speedFacLeftRear != 0) || (speedFacRightFront != 0) || (speedFacRightRear != 0))
            {
                cart.MultiWheelComponentAdapter.WriteBrakeEnable(true);
            }

            // Steered modules: the drive speeds go out as RPM, and the angles go out with
            // TurnAccSpeed.
            if (!cart.IsDiffSteer)
            {
                cart.MultiWheelComponentAdapter.WriteLeftFrontWheelSpeed(ConvertMps2Rpm(speedFacLeftFront));
                cart.MultiWheelComponentAdapter.WriteLeftRearWheelSpeed(ConvertMps2Rpm(speedFacLeftRear));
                cart.MultiWheelComponentAdapter.WriteRightFrontWheelSpeed(ConvertMps2Rpm(speedFacRightFront));
                cart.MultiWheelComponentAdapter.WriteRightRearWheelSpeed(ConvertMps2Rpm(speedFacRightRear));
                // PID-smoothed angles are written without the ThBias offsets. Raw targets get each
                // module's bias added. ReadMotorMessage subtracts the same biases from the angles
                // it reads.
                if (cart.WheelThToSpeed) 
                {
                    cart.MultiWheelComponentAdapter.WriteLeftFrontWheelAngle(thLeftFront, cart.TurnAccSpeed);
                    cart.MultiWheelComponentAdapter.WriteLeftRearWheelAngle(thLeftRear, cart.TurnAccSpeed);
                    cart.MultiWheelComponentAdapter.WriteRightFrontWheelAngle(thRightFront, cart.TurnAccSpeed);
                    cart.MultiWheelComponentAdapter.WriteRightRearWheelAngle(thRightRear, cart.TurnAccSpeed);
                }
                else
                {
                    cart.MultiWheelComponentAdapter.WriteLeftFrontWheelAngle(thLeftFront + cart.ThBiasLeftFront, cart.TurnAccSpeed);
                    cart.MultiWheelComponentAdapter.WriteLeftRearWheelAngle(thLeftRear + cart.ThBiasLeftRear, cart.TurnAccSpeed);
                    cart.MultiWheelComponentAdapter.WriteRightFrontWheelAngle(thRightFront + cart.ThBiasRightFront, cart.TurnAccSpeed);
                    cart.MultiWheelComponentAdapter.WriteRightRearWheelAngle(thRightRear + cart.ThBiasRightRear, cart.TurnAccSpeed);

                }
            }
            else
            {
                (cart.ImplementSpeedLeftFrontLeft, cart.ImplementSpeedLeftFrontRight) = ComputeDiffSteer(thLeftFront, cart.LeftFrontPid, "LeftFrontPid", cart.SpeedLeftFrontLeft, cart.SpeedLeftFrontRight);
                (cart.ImplementSpeedLeftRearLeft, cart.ImplementSpeedLeftRearRight) = ComputeDiffSteer(thLeftRear, cart.LeftRearPid, "LeftRearPid", cart.SpeedLeftRearLeft, cart.SpeedLeftRearRight);
                (cart.ImplementSpeedRightFrontLeft, cart.ImplementSpeedRightFrontRight) = ComputeDiffSteer(thRightFront, cart.RightFrontPid, "RightFrontPid", cart.SpeedRightFrontLeft, cart.SpeedRightFrontRight);
                (cart.ImplementSpeedRightRearLeft, cart.ImplementSpeedRightRearRight) = ComputeDiffSteer(thRightRear, cart.RightRearPid, "RightRearPid", cart.SpeedRightRearLeft, cart.SpeedRightRearRight);

                // The four ComputeDiffSteer calls just above give left and right wheel speeds for
                // each module. The largest of the eight magnitudes is compared with
                // SendThresSpeed.
                var list2 = new List<float>()
                {
                    Math.Abs(cart.ImplementSpeedLeftFrontLeft),
                    Math.Abs(cart.ImplementSpeedLeftFrontRight),
                    Math.Abs(cart.ImplementSpeedLeftRearLeft),
                    Math.Abs(cart.ImplementSpeedLeftRearRight),
                    Math.Abs(cart.ImplementSpeedRightFrontLeft),
                    Math.Abs(cart.ImplementSpeedRightFrontRight),
                    Math.Abs(cart.ImplementSpeedRightRearLeft),
                    Math.Abs(cart.ImplementSpeedRightRearRight)
                };
                var maxSpeed2 = list2.Max();
                float factor = 1;
                // The factor is min(1, SendThresSpeed / max), or 0 when nothing moves or the cart
                // is waiting to start. Example: max 0.8 and Send 0.4 give 0.5, halving all eight
                // speeds and keeping their ratios.
                if (maxSpeed2 == 0 || cart.WaitStart || cart.PreparaStart)
                    factor = 0;
                else
                    factor = (cart.SendThresSpeed / maxSpeed2)>1? 1 : (cart.SendThresSpeed / maxSpeed2);

                // Each wheel's scaled speed, times SpeedFac, is converted to RPM before it is
                // written.
                cart.MultiWheelComponentAdapter.WriteLeftFrontLeftWheelSpeed(ConvertMps2Rpm(((cart.ImplementSpeedLeftFrontLeft * factor * cart.SpeedFac))));
                cart.MultiWheelComponentAdapter.WriteLeftFrontRightWheelSpeed(ConvertMps2Rpm(((cart.ImplementSpeedLeftFrontRight * factor * cart.SpeedFac))));
                cart.MultiWheelComponentAdapter.WriteLeftRearLeftWheelSpeed(ConvertMps2Rpm((cart.ImplementSpeedLeftRearLeft * factor  * cart.SpeedFac)));
                cart.MultiWheelComponentAdapter.WriteLeftRearRightWheelSpeed(ConvertMps2Rpm((cart.ImplementSpeedLeftRearRight * factor * cart.SpeedFac)));
                cart.MultiWheelComponentAdapter.WriteRightFrontLeftWheelSpeed(ConvertMps2Rpm((cart.ImplementSpeedRightFrontLeft * factor * cart.SpeedFac)));
                cart.MultiWheelComponentAdapter.WriteRightFrontRightWheelSpeed(ConvertMps2Rpm((cart.ImplementSpeedRightFrontRight * factor * cart.SpeedFac)));
                cart.MultiWheelComponentAdapter.WriteRightRearLeftWheelSpeed(ConvertMps2Rpm((cart.ImplementSpeedRightRearLeft * factor * cart.SpeedFac)));
                cart.MultiWheelComponentAdapter.WriteRightRearRightWheelSpeed(ConvertMps2Rpm((cart.ImplementSpeedRightRearRight * factor  * cart.SpeedFac)));
            }
            // One line per cycle goes to the ChassisLog channel, with the active priority, the
            // body speeds, the mode, the alarm text and the limit target chosen above.
            DLog.Log($"currentPriority:[{CartDefinition.currentPriority}:{CartDefinition.currentPriorityDesc}]," +
                $"speed:[{cart.SpeedX},{cart.SpeedY},{cart.SpeedW}]," +
                $"ChassisMode:{cart.ChassisMode},SpeedFac:{cart.SpeedFac},Alarm:{cart.AlarmInfo},WaitStart:{cart.WaitStart},thresSpeed:{thresSpeed}", "ChassisLog");
        }

        /// <summary>
        ///     读取电机信息，并检查舵轮角度是否突变。
        /// </summary>
        public override void ReadMotorMessage()
        {
            // Steered modules: one drive speed per module, plus separate drive and turn error and
            // state codes.
            if (!cart.IsDiffSteer)
            {
                // Under the emergency stop, or an alarm whose text contains "触边", the actual
                // speeds are reported as zero without reading the drives. The codes below are
                // still read.
                if (cart.EmergencyPressed == 1 || cart.AlarmInfo.Contains("触边"))
                {
                    cart.ActualSpeedLeftFront = 0;
                    cart.ActualSpeedLeftRear = 0;
                    cart.ActualSpeedRightFront = 0;
                    cart.ActualSpeedRightRear = 0;
                }
                else
                {
                    cart.ActualSpeedLeftFront = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftFrontWheelSpeed());
                    cart.ActualSpeedLeftRear = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftRearWheelSpeed());
                    cart.ActualSpeedRightFront = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightFrontWheelSpeed());
                    cart.ActualSpeedRightRear = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightRearWheelSpeed());
                }
                cart.LeftFrontErrorCode = cart.MultiWheelComponentAdapter.ReadLeftFrontWheelError();
                cart.LeftRearErrorCode = cart.MultiWheelComponentAdapter.ReadLeftRearWheelError();
                cart.RightFrontErrorCode = cart.MultiWheelComponentAdapter.ReadRightFrontWheelError();
                cart.RightRearErrorCode = cart.MultiWheelComponentAdapter.ReadRightRearWheelError();

                cart.LeftFrontTurnErrorCode = cart.MultiWheelComponentAdapter.ReadLeftFrontTurnError();
                cart.LeftRearTurnErrorCode = cart.MultiWheelComponentAdapter.ReadLeftRearTurnError();
                cart.RightFrontTurnErrorCode = cart.MultiWheelComponentAdapter.ReadRightFrontTurnError();
                cart.RightRearTurnErrorCode = cart.MultiWheelComponentAdapter.ReadRightRearTurnError();

                cart.LeftFrontStateCode = cart.MultiWheelComponentAdapter.ReadLeftFrontWheelState();
                cart.LeftRearStateCode = cart.MultiWheelComponentAdapter.ReadLeftRearWheelState();
                cart.RightFrontStateCode = cart.MultiWheelComponentAdapter.ReadRightFrontWheelState();
                cart.RightRearStateCode = cart.MultiWheelComponentAdapter.ReadRightRearWheelState();

                cart.LeftFrontTurnStateCode = cart.MultiWheelComponentAdapter.ReadLeftFrontTurnState();
                cart.LeftRearTurnStateCode = cart.MultiWheelComponentAdapter.ReadLeftRearTurnState();
                cart.RightFrontTurnStateCode = cart.MultiWheelComponentAdapter.ReadRightFrontTurnState();
                cart.RightRearTurnStateCode = cart.MultiWheelComponentAdapter.ReadRightRearTurnState();
            }
            else
            {
                // Differential modules: the actual speed of each module is the mean of its two
                // wheels, for example 0.4 and 0.6 give 0.5. The same formula is kept in the zeroed
                // branch, so those means come out as 0.
                if (cart.EmergencyPressed == 1 || cart.AlarmInfo.Contains("触边"))
                {
                    cart.ActualSpeedLeftFrontLeft = 0;
                    cart.ActualSpeedLeftFrontRight = 0;
                    cart.ActualSpeedLeftFront = (cart.ActualSpeedLeftFrontLeft + cart.ActualSpeedLeftFrontRight) / 2;
                    cart.ActualSpeedLeftRearLeft = 0;
                    cart.ActualSpeedLeftRearRight = 0;
                    cart.ActualSpeedLeftRear = (cart.ActualSpeedLeftRearLeft + cart.ActualSpeedLeftRearRight) / 2;
                    cart.ActualSpeedRightFrontLeft = 0;
                    cart.ActualSpeedRightFrontRight = 0;
                    cart.ActualSpeedRightFront = (cart.ActualSpeedRightFrontLeft + cart.ActualSpeedRightFrontRight) / 2;
                    cart.ActualSpeedRightRearLeft = 0;
                    cart.ActualSpeedRightRearRight = 0;
                    cart.ActualSpeedRightRear = (cart.ActualSpeedRightRearLeft + cart.ActualSpeedRightRearRight) / 2;
                }
                else
                {
                    cart.ActualSpeedLeftFrontLeft = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftFrontLeftWheelSpeed());
                    cart.ActualSpeedLeftFrontRight = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftFrontRightWheelSpeed());
                    cart.ActualSpeedLeftFront = (cart.ActualSpeedLeftFrontLeft + cart.ActualSpeedLeftFrontRight) / 2;
                    cart.ActualSpeedLeftRearLeft = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftRearLeftWheelSpeed());
                    cart.ActualSpeedLeftRearRight = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftRearRightWheelSpeed());
                    cart.ActualSpeedLeftRear = (cart.ActualSpeedLeftRearLeft + cart.ActualSpeedLeftRearRight) / 2;
                    cart.ActualSpeedRightFrontLeft = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightFrontLeftWheelSpeed());
                    cart.ActualSpeedRightFrontRight = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightFrontRightWheelSpeed());
                    cart.ActualSpeedRightFront = (cart.ActualSpeedRightFrontLeft + cart.ActualSpeedRightFrontRight) / 2;
                    cart.ActualSpeedRightRearLeft = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightRearLeftWheelSpeed());
                    cart.ActualSpeedRightRearRight = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightRearRightWheelSpeed());
                    cart.ActualSpeedRightRear = (cart.ActualSpeedRightRearLeft + cart.ActualSpeedRightRearRight) / 2;
                }
                cart.LeftFrontLeftErrorCode = cart.MultiWheelComponentAdapter.ReadLeftFrontLeftWheelError();
                cart.LeftFrontRightErrorCode = cart.MultiWheelComponentAdapter.ReadLeftFrontRightWheelError();
                cart.LeftRearLeftErrorCode = cart.MultiWheelComponentAdapter.ReadLeftRearLeftWheelError();
                cart.LeftRearRightErrorCode = cart.MultiWheelComponentAdapter.ReadLeftRearRightWheelError();
                cart.RightFrontLeftErrorCode = cart.MultiWheelComponentAdapter.ReadRightFrontLeftWheelError();
                cart.RightFrontRightErrorCode = cart.MultiWheelComponentAdapter.ReadRightFrontRightWheelError();
                cart.RightRearLeftErrorCode = cart.MultiWheelComponentAdapter.ReadRightRearLeftWheelError();
                cart.RightRearRightErrorCode = cart.MultiWheelComponentAdapter.ReadRightRearRightWheelError();

                cart.LeftFrontLeftStateCode = cart.MultiWheelComponentAdapter.ReadLeftFrontLeftWheelState();
                cart.LeftFrontRightStateCode = cart.MultiWheelComponentAdapter.ReadLeftFrontRightWheelState();
                cart.LeftRearLeftStateCode = cart.MultiWheelComponentAdapter.ReadLeftRearLeftWheelState();
                cart.LeftRearRightStateCode = cart.MultiWheelComponentAdapter.ReadLeftRearRightWheelState();
                cart.RightFrontLeftStateCode = cart.MultiWheelComponentAdapter.ReadRightFrontLeftWheelState();
                cart.RightFrontRightStateCode = cart.MultiWheelComponentAdapter.ReadRightFrontRightWheelState();
                cart.RightRearLeftStateCode = cart.MultiWheelComponentAdapter.ReadRightRearLeftWheelState();
                cart.RightRearRightStateCode = cart.MultiWheelComponentAdapter.ReadRightRearRightWheelState();

            }
            // Motor current-style readings are polled only in ElectricDebugMode. Otherwise the
            // cart keeps whatever values it last held.
            if (cart.ElectricDebugMode)
            {
                cart.LeftFrontLeftElectric = cart.MultiWheelComponentAdapter.ReadLeftFrontLeftElectric();
                cart.LeftFrontRightElectric = cart.MultiWheelComponentAdapter.ReadLeftFrontRightElectric();
                cart.RightFrontLeftElectric = cart.MultiWheelComponentAdapter.ReadRightFrontLeftElectric();
                cart.RightFrontRightElectric = cart.MultiWheelComponentAdapter.ReadRightFrontRightElectric();
                cart.LeftRearLeftElectric = cart.MultiWheelComponentAdapter.ReadLeftRearLeftElectric();
                cart.LeftRearRightElectric = cart.MultiWheelComponentAdapter.ReadLeftRearRightElectric();
                cart.RightRearLeftElectric = cart.MultiWheelComponentAdapter.ReadRightRearLeftElectric();
                cart.RightRearRightElectric = cart.MultiWheelComponentAdapter.ReadRightRearRightElectric();
            }

            // Any module whose actual speed exceeds 0.05 in magnitude, in the units ConvertRpm2Mps
            // returns, marks the cart as moving.
            cart.IsMoving = Math.Abs(cart.ActualSpeedLeftFront) > 0.05d || Math.Abs(cart.ActualSpeedLeftRear) > 0.05d ||
                            Math.Abs(cart.ActualSpeedRightFront) > 0.05d || Math.Abs(cart.ActualSpeedRightRear) > 0.05d;

            // Removes the mounting bias, then applies the direction sign. Example: raw 12, bias 2
            // and direction -1 give -10.
            cart.ActualThLeftFront = cart.ActualThLeftFrontDir * (cart.MultiWheelComponentAdapter.ReadLeftFrontWheelAngle() - cart.ThBiasLeftFront);
            cart.ActualThLeftRear = cart.ActualThLeftRearDir * (cart.MultiWheelComponentAdapter.ReadLeftRearWheelAngle() - cart.ThBiasLeftRear);
            cart.ActualThRightFront = cart.ActualThRightFrontDir * (cart.MultiWheelComponentAdapter.ReadRightFrontWheelAngle() - cart.ThBiasRightFront);
            cart.ActualThRightRear = cart.ActualThRightRearDir * (cart.MultiWheelComponentAdapter.ReadRightRearWheelAngle() - cart.ThBiasRightRear);

            (cart.LeftFrontLeftAngleLimittriggered, cart.LeftFrontRightAngleLimitTriggered) = cart.MultiWheelComponentAdapter.ReadLeftFrontAngleLimit();
            (cart.LeftRearLeftAngleLimitTriggered, cart.LeftRearRightAngleLimitTriggered) = cart.MultiWheelComponentAdapter.ReadLeftRearAngleLimit();
            (cart.RightFrontLeftAngleLimitTriggered, cart.RightFrontRightAngleLimitTriggered) = cart.MultiWheelComponentAdapter.ReadRightFrontAngleLimit();
            (cart.RightRearLeftAngleLimitTriggered, cart.RightRearRightAngleLimitTriggered) = cart.MultiWheelComponentAdapter.ReadRightRearAngleLimit();

            // Compares raw angles, which still include bias. The || stops at the first module that
            // reports a jump, so later modules keep their old reference until a later cycle.
            if (CheckChange(cart.MultiWheelComponentAdapter.ReadLeftFrontWheelAngle(), ref _lastLeftFrontTh) ||
                CheckChange(cart.MultiWheelComponentAdapter.ReadLeftRearWheelAngle(), ref _lastLeftRearTh) ||
                CheckChange(cart.MultiWheelComponentAdapter.ReadRightFrontWheelAngle(), ref _lastRightFrontTh) ||
                CheckChange(cart.MultiWheelComponentAdapter.ReadRightRearWheelAngle(), ref _lastRightRearTh))
            {
                // Latched: nothing in this method clears it except the reset check below.
                cart.PosChangeError = true;
            }
            // Checked after the jump test, so a reset pressed in the same cycle clears even a jump
            // that was just detected.
            if (cart.ResetPressed) cart.PosChangeError = false;
        }
        /// <summary>
        /// Reads the chassis's own velocity estimate and picks between it and the Clumsy values for
        /// SpeedX/Y/W. The explicit cast throws if Chassis is not a MultiWheelChassis.
        /// </summary>
        public override void GetCarSpeed()
        {
            var chassis = (MultiWheelChassis)cart.Chassis;
            var speed = chassis.GetCarSpeed();
            cart.ManualSpeedX = speed.Vx;
            cart.ManualSpeedY = speed.Vy;
            cart.ManualSpeedW = speed.Vw;

            // Small readings are forced to zero, each axis with its own threshold: 0.01 for
            // rotation, 0.05 for Y and 0.03 for X.
            if (Math.Abs(cart.ManualSpeedW) < 0.01) cart.ManualSpeedW = 0;
            if (Math.Abs(cart.ManualSpeedY) < 0.05) cart.ManualSpeedY = 0;
            if (Math.Abs(cart.ManualSpeedX) < 0.03) cart.ManualSpeedX = 0;
            // ClumsyControl swaps in the Clumsy speeds for all three axes. The thresholded Manual
            // values are still stored either way.
            cart.SpeedX = cart.ClumsyControl ? cart.ClumsySpeedX : cart.ManualSpeedX;
            cart.SpeedY = cart.ClumsyControl ? cart.ClumsySpeedY : cart.ManualSpeedY;
            cart.SpeedW = cart.ClumsyControl ? cart.ClumsySpeedW : cart.ManualSpeedW;
        }

        /// <summary>
        /// Motor RPM / ReductionRatio gives wheel RPM. Dividing by 60 gives revolutions per second,
        /// and multiplying by π × WheelDiameter / 1000 gives metres per second, with the diameter
        /// in millimetres. Example: 3000 RPM, ratio 20 and diameter 200 give 150 → 2.5 rev/s ×
        /// 0.628 m ≈ 1.57 m/s.
        /// </summary>
        private float ConvertRpm2Mps(float rpm)
        {
            return (float)(rpm / cart.ReductionRatio / 60 * Math.PI * cart.WheelDiameter / 1000);
        }

        /// <summary>
        /// Exact inverse of ConvertRpm2Mps. Example: 1.57 m/s with ratio 20 and diameter 200 gives
        /// back about 3000 RPM.
        /// </summary>
        private float ConvertMps2Rpm(float mps)
        {
            return (float)(mps / (Math.PI * cart.WheelDiameter) * cart.ReductionRatio * 60 * 1000);
        }

        /// <summary>
        /// Motor revolutions / ReductionRatio gives wheel revolutions, and multiplying by the
        /// circumference gives distance in the diameter's unit.
        /// </summary>
        private float ConvertR2MM(float r)
        {
            return (float)(r / cart.ReductionRatio * Math.PI * cart.WheelDiameter);
        }

        /// <summary>
        /// Time of the previous ramp step in WriteMotorMessage. The first call therefore measures
        /// the time since construction.
        /// </summary>
        DateTime _lastMoveTime = DateTime.Now;
        /// <summary>
        /// The last raw wheel angle for each module, kept by CheckChange. 0 means no reference yet.
        /// </summary>
        private float _lastLeftFrontTh = 0;
        private float _lastLeftRearTh = 0;
        private float _lastRightFrontTh = 0;
        private float _lastRightRearTh = 0;



        /// <summary>
        /// Left shoulder plus a D-pad direction selects the control mode. The D-pad alone steps the
        /// speed threshold, clamped to 0–10. The held and not-held conditions exclude each other,
        /// so one press changes either the mode or the speed, never both. Each action goes through
        /// TriggerOnce with 500.
        /// </summary>
        public override void GamepadChassisControl()
        {
            TriggerOnce(cart.GamepadLeftShoulderPressed && cart.GamepadDPadUpPressed, 500, () => cart.GamepadControlMode = ManualControlMode.Normal);
            TriggerOnce(cart.GamepadLeftShoulderPressed && cart.GamepadDPadLeftPressed, 500, () => cart.GamepadControlMode = ManualControlMode.Crab);
            TriggerOnce(cart.GamepadLeftShoulderPressed && cart.GamepadDPadRightPressed, 500, () => cart.GamepadControlMode = ManualControlMode.Sway);
            TriggerOnce(cart.GamepadLeftShoulderPressed && cart.GamepadDPadDownPressed, 500, () => cart.GamepadControlMode = ManualControlMode.Spin);

            TriggerOnce(!cart.GamepadLeftShoulderPressed && cart.GamepadDPadUpPressed, 500,
                () => cart.GamepadSpeedThreshold = Math.Min(10, Math.Max(0, cart.GamepadSpeedThreshold + 1)));
            TriggerOnce(!cart.GamepadLeftShoulderPressed && cart.GamepadDPadDownPressed, 500,
                () => cart.GamepadSpeedThreshold = Math.Min(10, Math.Max(0, cart.GamepadSpeedThreshold - 1)));
            // Forward input comes from the left stick's X value. The right stick's Y counts only
            // while the right shoulder is held. The third axis is always 0, and the threshold is
            // divided by 10, giving a scale from 0.0 to 1.0.
            cart.ManualControl(cart.GamepadControlMode, cart.GamepadLeftJoystickValX,
                cart.GamepadRightShoulderPressed ? cart.GamepadRightJoystickValY : 0, 0,
                cart.GamepadSpeedThreshold / 10f, DateTime.Now - cart.GamepadLastTime);
        }
    }
}
