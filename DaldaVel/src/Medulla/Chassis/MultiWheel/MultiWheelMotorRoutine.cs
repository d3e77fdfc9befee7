/*
 * Drives a four-corner multi-wheel chassis on each control cycle. WriteMotorMessage ramps a shared
 * speed threshold toward its target and scales the per-corner speeds so the fastest corner never
 * exceeds it. It then sends either plain drive speeds with steering angles, or, for
 * differential-steer corners, PID-corrected left and right wheel speeds. ReadMotorMessage reads
 * back speeds, error and state codes, steering angles and limit flags, converting RPM to m/s
 * through the reduction ratio and wheel diameter, and latches a position-change error when a
 * steering angle jumps. GetCarSpeed and GamepadChassisControl prepare the body-speed and gamepad
 * inputs, and nearly all shared state lives in `cart`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CartActivator;
using CommonUsage;
using FundamentalLib;
using DaldaVel.Commons.Controllers;
using System.Numerics;

namespace DaldaVel.Medulla.Chassis.MultiWheel
{
    public class MultiWheelMotorRoutine<T> : BasicMotorRoutine<T> where T:MultiWheelCartDefinition
    {
        /// <summary>
        /// Time of the previous WriteMotorMessage call; the time elapsed since then sets how far
        /// the threshold ramp may move. Because it starts at construction time, the first step
        /// covers the time since the routine was created.
        /// </summary>
        DateTime _lastMoveTime = DateTime.Now;

        /// <summary>
        /// Last raw steering angles seen by ReadMotorMessage, compared by CheckChange; starting at
        /// 0 means the first reading never counts as a jump.
        /// </summary>
        private float _lastLeftFrontTh;
        private float _lastLeftRearTh;
        private float _lastRightFrontTh;
        private float _lastRightRearTh;

        /// <summary>
        /// Reloads the PID gains from cart on every call, so tuning changes take effect at once.
        /// The response to targetTh is subtracted from the left wheel and added to the right:
        /// initLeft 0.5, initRight 0.5 and response 0.1 give (0.4, 0.6). The PID is updated and
        /// toasted before the alarm check, so its state still advances while alarm level 2 forces
        /// (0, 0).
        /// </summary>
        public (float, float) ComputeDiffSteer(float targetTh, PIDController pid, string? name, float initLeft, float initRight)
        {
            pid.ChangeParameters(cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd,
                                    cart.DiffSteerMaxI, cart.DiffSteerDeadZone, cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);
            float changeVel = pid.GetResponse(targetTh);
            Foundation.Chronicle.Toast(pid.ShowPid(), name ?? "");
            if (cart.AlarmLevel == 2 && cart.ChassisMode != 2)
                return (0, 0);
            return (initLeft - changeVel, initRight + changeVel);
        }

        /// <summary>
        /// Reports a jump only when the change exceeds WheelAngleChangeLimit and the stored angle
        /// is nonzero; last is updated either way. With a limit of 5, last 10 and now 20, it
        /// returns true and stores 20.
        /// </summary>
        private bool CheckChange(float now,ref float last)
        {
            if(Math.Abs(now-last)>cart.WheelAngleChangeLimit&&last!=0)
            {
                Foundation.Chronicle.Log($"wheel angle change,before:{last},now:{now}");
                last = now;
                return true;
            }
            last = now;
            return false;
        }

        public override void WriteMotorMessage()
        {
            // Manual override: each axis is -1, 0 or 1, and forward, left or left-rotate wins when
            // both opposite buttons are held. Mode 1 uses the full ManualSpeed, and any other
            // nonzero mode caps it at 0.2.
            if (cart.ChassisMode != 0 && CartDefinition.testPriority(5, nameof(ManualController)))
            { 
                var vx = cart.ManualForward? 1 : cart.ManualBack? -1 : 0;
                var vy = cart.ManualLeft? 1 : cart.ManualRight? -1 : 0;
                var vw = cart.ManualLeftRotate? 1 : cart.ManualRightRotate? -1 : 0;
                var speed = cart.ChassisMode == 1 ? cart.ManualSpeed : Math.Min(0.2f, cart.ManualSpeed);
                cart.Chassis.SendXYThSpeed(vx * speed, vy * speed, vw * cart.ManualRotateSpeed);
            }

            // The largest corner speed magnitude, used as the normaliser for every corner.
            var maxAbs = new List<float>()
            {
                Math.Abs(cart.SpeedLeftFront),
                Math.Abs(cart.SpeedLeftRear),
                Math.Abs(cart.SpeedRightFront),
                Math.Abs(cart.SpeedRightRear)
            }.Max();

            var speedFactorLeftFront = 1.0f;
            var speedFactorLeftRear = 1.0f;
            var speedFactorRightFront = 1.0f;
            var speedFactorRightRear = 1.0f;

            // Moves SendThresSpeed toward ThresSpeed by at most rate × elapsed seconds.
            // AccPerSecond applies when the target magnitude is larger, and DeAccPerSecond
            // otherwise. For example, target 1.0, current 0.2, Acc 0.5 and 0.1 s elapsed give a
            // step of min(0.8, 0.05), so the new value is 0.25.
            var sign = Math.Sign(cart.ThresSpeed - cart.SendThresSpeed);
            float speedDiff =Math.Abs( cart.ThresSpeed) > Math.Abs( cart.SendThresSpeed)?  cart.Chassis.AccPerSecond: cart.Chassis.DeAccPerSecond;
            cart.SendThresSpeed += sign * Math.Min(Math.Abs(cart.ThresSpeed - cart.SendThresSpeed),speedDiff * (float) (DateTime.Now-_lastMoveTime).TotalSeconds);
            // When the target is below the fastest corner but the ramped value is above it, the
            // value drops straight to maxAbs instead of decelerating. For example, target 0.3,
            // current 0.8 and maxAbs 0.5 give 0.5.
            if (cart.ThresSpeed < maxAbs && cart.SendThresSpeed> maxAbs)
            {
                cart.SendThresSpeed = Math.Min(cart.SendThresSpeed, maxAbs);
            }

            // Stamped only after the ramp, so the next call measures one full cycle.
            _lastMoveTime = DateTime.Now;

            // With every corner at zero, the factors become 0, which avoids dividing by zero
            // below.
            if (maxAbs == 0)
            {
                speedFactorLeftRear = speedFactorLeftFront = speedFactorRightFront = speedFactorRightRear = 0.0f;
            }
            else
            {
                // Scales only when the fastest corner is faster than the threshold, keeping each
                // corner's ratio to the fastest. Speeds 1.0 and 0.5 with threshold 0.4 give
                // factors 1 and 0.5, so the thresholds are 0.4 and 0.2. Otherwise the factors stay
                // 1.
                if (maxAbs > cart.SendThresSpeed)
                {
                    speedFactorLeftFront = Math.Abs(cart.SpeedLeftFront) / maxAbs;
                    speedFactorLeftRear = Math.Abs(cart.SpeedLeftRear) / maxAbs;
                    speedFactorRightFront = Math.Abs(cart.SpeedRightFront) / maxAbs;
                    speedFactorRightRear = Math.Abs(cart.SpeedRightRear) / maxAbs;
                }
            }

            var threshSpeedLeftFront = cart.SendThresSpeed * speedFactorLeftFront;
            var threshSpeedLeftRear = cart.SendThresSpeed * speedFactorLeftRear;
            var threshSpeedRightFront = cart.SendThresSpeed * speedFactorRightFront;
            var threshSpeedRightRear = cart.SendThresSpeed * speedFactorRightRear;

            // The corner speed is clamped to its threshold with its sign kept; Max(0, …) stops a
            // negative threshold from reversing a wheel. Continuing the example gives 0.4 and
            // min(0.2, 0.5) = 0.2, each then multiplied by SpeedFac.
            var sendSpeedLeftFront = Math.Sign(cart.SpeedLeftFront) * Math.Min(Math.Max(0.0f, threshSpeedLeftFront), Math.Abs(cart.SpeedLeftFront)) * cart.SpeedFac;
            var sendSpeedLeftRear = Math.Sign(cart.SpeedLeftRear) * Math.Min(Math.Max(0.0f, threshSpeedLeftRear), Math.Abs(cart.SpeedLeftRear)) * cart.SpeedFac;
            var sendSpeedRightFront = Math.Sign(cart.SpeedRightFront) * Math.Min(Math.Max(0.0f, threshSpeedRightFront), Math.Abs(cart.SpeedRightFront)) * cart.SpeedFac;
            var sendSpeedRightRear = Math.Sign(cart.SpeedRightRear) * Math.Min(Math.Max(0.0f, threshSpeedRightRear), Math.Abs(cart.SpeedRightRear)) * cart.SpeedFac;

            // Commanded angles exclude bias: the bias is added when writing and subtracted again
            // in ReadMotorMessage.
            var thLeftFront = cart.ThLeftFront;
            var thLeftRear = cart.ThLeftRear;
            var thRightFront = cart.ThRightFront;
            var thRightRear = cart.ThRightRear;

            // && binds tighter than ||, so speeds are zeroed under alarm level 2 outside mode 2,
            // or while waiting or preparing to start. Steering angles are still written in that
            // case.
            if (cart.AlarmLevel == 2 && cart.ChassisMode!=2 || cart.WaitStart||cart.PreparaStart)
            {
                sendSpeedLeftFront = sendSpeedLeftRear = sendSpeedRightFront = sendSpeedRightRear = 0;
            }

            // Plain steering: four drive speeds are sent in RPM, and four biased angles are sent
            // with TurnAccSpeed.
            if(!cart.IsDiffSteer)
            {
                cart.MultiWheelComponentAdapter.WriteLeftFrontWheelSpeed(ConvertMps2Rpm(sendSpeedLeftFront));
                cart.MultiWheelComponentAdapter.WriteLeftRearWheelSpeed(ConvertMps2Rpm(sendSpeedLeftRear));
                cart.MultiWheelComponentAdapter.WriteRightFrontWheelSpeed(ConvertMps2Rpm(sendSpeedRightFront));
                cart.MultiWheelComponentAdapter.WriteRightRearWheelSpeed(ConvertMps2Rpm(sendSpeedRightRear));

                cart.MultiWheelComponentAdapter.WriteLeftFrontWheelAngle(thLeftFront + cart.ThBiasLeftFront,cart.TurnAccSpeed);
                cart.MultiWheelComponentAdapter.WriteLeftRearWheelAngle(thLeftRear + cart.ThBiasLeftRear,cart.TurnAccSpeed);
                cart.MultiWheelComponentAdapter.WriteRightFrontWheelAngle(thRightFront + cart.ThBiasRightFront, cart.TurnAccSpeed);
                cart.MultiWheelComponentAdapter.WriteRightRearWheelAngle(thRightRear + cart.ThBiasRightRear, cart.TurnAccSpeed);
            }
            else
            {
                (cart.ImplementSpeedLeftFrontLeft, cart.ImplementSpeedLeftFrontRight) 
                    = ComputeDiffSteer(thLeftFront, cart.LeftFrontPid, nameof(cart.LeftFrontPid), cart.SpeedLeftFrontLeft, cart.SpeedLeftFrontRight);
                (cart.ImplementSpeedLeftRearLeft, cart.ImplementSpeedLeftRearRight) 
                    = ComputeDiffSteer(thLeftRear, cart.LeftRearPid, nameof(cart.LeftRearPid),  cart.SpeedLeftRearLeft, cart.SpeedLeftRearRight);
                (cart.ImplementSpeedRightFrontLeft, cart.ImplementSpeedRightFrontRight) 
                    = ComputeDiffSteer(thRightFront, cart.RightFrontPid, nameof(cart.RightFrontPid), cart.SpeedRightFrontLeft, cart.SpeedRightFrontRight);
                (cart.ImplementSpeedRightRearLeft, cart.ImplementSpeedRightRearRight) 
                    =  ComputeDiffSteer(thRightRear, cart.RightRearPid, nameof(cart.RightRearPid), cart.SpeedRightRearLeft, cart.SpeedRightRearRight);

                // In differential steer, each corner's wheel pair comes from its own PID through
                // ComputeDiffSteer; the largest of all eight magnitudes is used for scaling.
                var maxImpelement = new List<float>()
                {
                    Math.Abs(cart.ImplementSpeedLeftFrontLeft),
                    Math.Abs(cart.ImplementSpeedLeftFrontRight),
                    Math.Abs(cart.ImplementSpeedLeftRearLeft),
                    Math.Abs(cart.ImplementSpeedLeftRearRight),
                    Math.Abs(cart.ImplementSpeedRightFrontLeft),
                    Math.Abs(cart.ImplementSpeedRightFrontRight),
                    Math.Abs(cart.ImplementSpeedRightRearLeft),
                    Math.Abs(cart.ImplementSpeedRightRearRight)
                }.Max();

                var finalFac = 1.0f;
                // finalFac scales all eight wheels by the same amount, so the fastest one does not
                // exceed SendThresSpeed and nothing is ever scaled up. Threshold 0.3 with a
                // maximum of 0.6 gives 0.5. It becomes 0 when every wheel is zero or under the
                // same stop conditions as the plain path.
                if(maxImpelement==0 || cart.AlarmLevel == 2 && cart.ChassisMode!=2 || cart.WaitStart || cart.PreparaStart)
                {
                    finalFac = 0;
                }
                else
                {
                    finalFac = cart.SendThresSpeed / maxImpelement > 1 ? 1 : cart.SendThresSpeed / maxImpelement;
                }

                // The common factor keeps the left/right difference that steers each corner in
                // proportion.
                cart.MultiWheelComponentAdapter.WriteLeftFrontLeftWheelSpeed(ConvertMps2Rpm(cart.ImplementSpeedLeftFrontLeft * finalFac * cart.SpeedFac));
                cart.MultiWheelComponentAdapter.WriteLeftFrontRightWheelSpeed(ConvertMps2Rpm(cart.ImplementSpeedLeftFrontRight * finalFac * cart.SpeedFac));
                cart.MultiWheelComponentAdapter.WriteLeftRearLeftWheelSpeed(ConvertMps2Rpm(cart.ImplementSpeedLeftRearLeft * finalFac * cart.SpeedFac));
                cart.MultiWheelComponentAdapter.WriteLeftRearRightWheelSpeed(ConvertMps2Rpm(cart.ImplementSpeedLeftRearRight * finalFac * cart.SpeedFac));
                cart.MultiWheelComponentAdapter.WriteRightFrontLeftWheelSpeed(ConvertMps2Rpm(cart.ImplementSpeedRightFrontLeft * finalFac * cart.SpeedFac));
                cart.MultiWheelComponentAdapter.WriteRightFrontRightWheelSpeed(ConvertMps2Rpm(cart.ImplementSpeedRightFrontRight * finalFac * cart.SpeedFac));
                cart.MultiWheelComponentAdapter.WriteRightRearLeftWheelSpeed(ConvertMps2Rpm(cart.ImplementSpeedRightRearLeft * finalFac * cart.SpeedFac));
                cart.MultiWheelComponentAdapter.WriteRightRearRightWheelSpeed(ConvertMps2Rpm(cart.ImplementSpeedRightRearRight * finalFac * cart.SpeedFac));
            }

        }

        public override void ReadMotorMessage()
        {
            // Plain steering reads one drive motor per corner, plus separate error and state codes
            // for the drive and turn motors.
            if (!cart.IsDiffSteer)
            {
                cart.ActualSpeedLeftFront = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftFrontWheelSpeed());
                cart.ActualSpeedLeftRear = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftRearWheelSpeed());
                cart.ActualSpeedRightFront = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightFrontWheelSpeed());
                cart.ActualSpeedRightRear = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightRearWheelSpeed());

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
                cart.ActualSpeedLeftFrontLeft = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftFrontLeftWheelSpeed());
                cart.ActualSpeedLeftFrontRight= ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftFrontRightWheelSpeed());
                // Each corner's speed is the mean of its two wheels, so the corner-level values
                // used below exist in both modes.
                cart.ActualSpeedLeftFront = (cart.ActualSpeedLeftFrontLeft+  cart.ActualSpeedLeftFrontRight)/2;
                
                cart.ActualSpeedLeftRearLeft = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftRearLeftWheelSpeed());
                cart.ActualSpeedLeftRearRight = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadLeftRearRightWheelSpeed());
                cart.ActualSpeedLeftRear = (cart.ActualSpeedLeftRearLeft + cart.ActualSpeedLeftRearRight) / 2;

                cart.ActualSpeedRightFrontLeft = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightFrontLeftWheelSpeed());
                cart.ActualSpeedRightFrontRight = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightFrontRightWheelSpeed());
                cart.ActualSpeedRightFront = (cart.ActualSpeedRightFrontLeft + cart.ActualSpeedRightFrontRight) / 2;

                cart.ActualSpeedRightRearLeft = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightRearLeftWheelSpeed());
                cart.ActualSpeedRightRearRight = ConvertRpm2Mps(cart.MultiWheelComponentAdapter.ReadRightRearRightWheelSpeed());
                cart.ActualSpeedRightRear = (cart.ActualSpeedRightRearLeft + cart.ActualSpeedRightRearRight) / 2;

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

                // Electric readings are polled only while ElectricDebugMode is set.
                if(cart.ElectricDebugMode)
                {
                    cart.LeftFrontLeftElectric = cart.MultiWheelComponentAdapter.ReadLeftFrontLeftElectric();
                    cart.LeftFrontRightElectric = cart.MultiWheelComponentAdapter.ReadLeftFrontRightElectric();
                    cart.RightFrontLeftElectric  = cart.MultiWheelComponentAdapter.ReadRightFrontLeftElectric();
                    cart.RightFrontRightElectric = cart.MultiWheelComponentAdapter.ReadRightFrontRightElectric();
                    cart.LeftRearLeftElectric = cart.MultiWheelComponentAdapter.ReadLeftRearLeftElectric();
                    cart.LeftRearRightElectric = cart.MultiWheelComponentAdapter.ReadLeftRearRightElectric();
                    cart.RightRearLeftElectric = cart.MultiWheelComponentAdapter.ReadRightRearLeftElectric();
                    cart.RightRearRightElectric = cart.MultiWheelComponentAdapter.ReadRightRearRightElectric();
                }
            }
            // The cart counts as moving when any corner exceeds 0.05 m/s.
            cart.IsMoving = Math.Abs(cart.ActualSpeedLeftFront) > 0.05 || Math.Abs(cart.ActualSpeedLeftRear) > 0.05 || Math.Abs(cart.ActualSpeedRightFront) > 0.05 || Math.Abs(cart.ActualSpeedRightRear) > 0.05;

            // Removing the bias here undoes the bias added when angles are written.
            cart.ActualThLeftFront = cart.MultiWheelComponentAdapter.ReadLeftFrontWheelAngle() - cart.ThBiasLeftFront;
            cart.ActualThLeftRear = cart.MultiWheelComponentAdapter.ReadLeftRearWheelAngle() - cart.ThBiasLeftRear;
            cart.ActualThRightFront= cart.MultiWheelComponentAdapter.ReadRightFrontWheelAngle()- cart.ThBiasRightFront;
            cart.ActualThRightRear = cart.MultiWheelComponentAdapter.ReadRightRearWheelAngle()- cart.ThBiasRightRear;

            (cart.LeftFrontLeftAngleLimittriggered, cart.LeftFrontRightAngleLimitTriggered) = cart.MultiWheelComponentAdapter.ReadLeftFrontAngleLimit();
            (cart.LeftRearLeftAngleLimitTriggered, cart.LeftRearRightAngleLimitTriggered) = cart.MultiWheelComponentAdapter.ReadLeftRearAngleLimit();
            (cart.RightFrontLeftAngleLimitTriggered, cart.RightFrontRightAngleLimitTriggered) = cart.MultiWheelComponentAdapter.ReadRightFrontAngleLimit();
            (cart.RightRearLeftAngleLimitTriggered, cart.RightRearRightAngleLimitTriggered) = cart.MultiWheelComponentAdapter.ReadRightRearAngleLimit();

            // The || chain short-circuits, so once one corner reports a jump, the later corners
            // are not checked and their stored angles keep their old values until the next cycle.
            // The angles are read again here rather than reusing the values read above.
            if(CheckChange(cart.MultiWheelComponentAdapter.ReadLeftFrontWheelAngle(),ref _lastLeftFrontTh)||
                CheckChange(cart.MultiWheelComponentAdapter.ReadLeftRearWheelAngle(),ref _lastLeftRearTh)||
                CheckChange(cart.MultiWheelComponentAdapter.ReadRightFrontWheelAngle(),ref _lastRightFrontTh)||
                CheckChange(cart.MultiWheelComponentAdapter.ReadRightRearWheelAngle(),ref _lastRightRearTh))
            {
                // Latched: this code never clears it except through ResetPressed.
                cart.PosChangeError = true;
            }

            // A held reset clears the flag even when a jump was detected in the same cycle.
            if(cart.ResetPressed)
            {
                cart.PosChangeError = false;
            }

        }

        /// <summary>
        /// Takes the chassis body speed and zeroes small values with per-axis dead bands: rotation
        /// below 0.01, lateral below 0.05 and forward below 0.03.
        /// </summary>
        public override void GetCarSpeed()
        {
            var sim = cart.Chassis.GetCarSpeed();
            cart.ManualSpeedX = sim.Vx;
            cart.ManualSpeedY = sim.Vy;
            cart.ManualSpeedW = sim.Vw;

            if(Math.Abs(cart.ManualSpeedW)<0.01)
            {
                cart.ManualSpeedW = 0;
            }
            if (Math.Abs(cart.ManualSpeedY) < 0.05)
            {
                cart.ManualSpeedY = 0;
            }
            if (Math.Abs(cart.ManualSpeedX) < 0.03)
            {
                cart.ManualSpeedX = 0;
            }

            // ClumsyControl replaces all three axes with the clumsy speeds; the dead bands apply
            // only to the chassis values.
            cart.SpeedX = ! cart.ClumsyControl ? cart.ManualSpeedX : cart.ClumsySpeedX;
            cart.SpeedY = ! cart.ClumsyControl ? cart.ManualSpeedY : cart.ClumsySpeedY;
            cart.SpeedW = ! cart.ClumsyControl ? cart.ManualSpeedW : cart.ClumsySpeedW;
        }

       

        /// <summary>
        /// rpm / ratio / 60 gives wheel revolutions per second, and × π × diameter / 1000 converts
        /// millimetres to metres. For example, 3000 rpm, ratio 30 and a 200 mm wheel give 1.667
        /// rev/s × 0.628 m ≈ 1.047 m/s.
        /// </summary>
        private float ConvertRpm2Mps(float rpm)
        {
            return (float)((rpm / cart.ReductionRatio) / 60.0f * Math.PI * cart.WheelDiameter / 1000.0f);
        }

        /// <summary>
        /// The exact inverse of ConvertRpm2Mps: 1.047 m/s with the same ratio and wheel gives back
        /// about 3000 rpm.
        /// </summary>
        private float ConvertMps2Rpm(float mps)
        {
            return (float)((mps) / (Math.PI * cart.WheelDiameter) * cart.ReductionRatio * 60 * 1000);
        }

        /// <summary>
        /// Revolutions divided by the ratio times π × diameter give travelled distance in the
        /// diameter's unit.
        /// </summary>
        private float ConvertR2MM(float r)
        {
            return (float)(r/cart.ReductionRatio* Math.PI* cart.WheelDiameter);
        }

        /// <summary>
        /// With the left shoulder held, the D-pad selects the control mode: up for Normal, left for
        /// Crab, right for Sway and down for Spin. Each action goes through TriggerOnce with the
        /// value 500.
        /// </summary>
        public override void GamepadChassisControl()
        {
            TriggerOnce(
                cart.GamepadLeftShoulderPressed && cart.GamepadDPadUpPressed, 500,
                () => cart.GamepadControlMode = ManualControlMode.Normal
                );

            TriggerOnce(
                cart.GamepadLeftShoulderPressed && cart.GamepadDPadLeftPressed, 500,
                () => cart.GamepadControlMode = ManualControlMode.Crab
                );

            TriggerOnce(
                cart.GamepadLeftShoulderPressed && cart.GamepadDPadRightPressed, 500,
                () => cart.GamepadControlMode = ManualControlMode.Sway
                );

            TriggerOnce(
                cart.GamepadLeftShoulderPressed && cart.GamepadDPadDownPressed, 500,
                () => cart.GamepadControlMode = ManualControlMode.Spin
                );

            //Speed Threshold
            TriggerOnce(
                cart.GamepadLeftShoulderPressed == false && cart.GamepadDPadUpPressed, 500,
                () => cart.GamepadSpeedThreshold = Math.Min(10, Math.Max(0, cart.GamepadSpeedThreshold + 1))
                );

            TriggerOnce(
                cart.GamepadLeftShoulderPressed == false && cart.GamepadDPadDownPressed, 500,
                () => cart.GamepadSpeedThreshold = Math.Min(10, Math.Max(0, cart.GamepadSpeedThreshold - 1))
                );

            // The threshold is passed as tenths, giving 0.0–1.0. The right stick's Y value is used
            // only while the left shoulder is held, and is 0 otherwise.
            cart.ManualControl(cart.GamepadControlMode,
                               cart.GamepadLeftJoystickValX,
                               cart.GamepadLeftShoulderPressed ? cart.GamepadRightJoystickValY : 0,
                               0,
                               speedThreshold: cart.GamepadSpeedThreshold / 10.0f,
                               DateTime.Now - cart.GamepadLastTime);
        }
    }
}
