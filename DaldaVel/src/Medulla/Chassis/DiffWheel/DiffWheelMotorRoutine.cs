/*
 * Handles motor I/O for a differential cart. ReadMotorMessage sets IsMoving from wheel feedback.
 * When UseWheelOdom is on, it also adds encoder and gyro deltas to the inertial pose and posts
 * that pose through TightCoupler. WriteMotorMessage may drive the chassis from manual buttons,
 * then ramps SendThresSpeed toward ThresSpeed and caps the scaled wheel commands by that ramp into
 * DiverSpeedLeft/Right. GamepadChassisControl feeds gamepad input to ManualControl, and
 * GetCarSpeed copies chassis speed estimates into the cart's speed fields.
 */
using System;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using CartActivator;
using CommonUsage.RobotControllers;
using DaldaVel.Commons;
using DaldaVel.Medulla.Chassis.MultiWheel;

namespace DaldaVel.Medulla.Chassis.DiffWheel
{
    public class DiffWheelMotorRoutine<T> : BasicMotorRoutine<T> where T : DiffWheelCartDefinition
    {
        /// <summary>
        /// Previous encoder and gyro readings that each odometry step takes its deltas from.
        /// </summary>
        private float _lastLeftWheelEncoder, _lastRightWheelEncoder;
        private double _lastGyro;
        /// <summary>
        /// Starts at -1 so that the first mode seen always counts as a change.
        /// </summary>
        private int _lastMode = -1;
        /// <summary>
        /// Milliseconds (ticks / 10000), sent as startingTick with every posted sample.
        /// </summary>
        private long _startTime = DateTime.Now.Ticks / 10000;
        private int _counter;

        /// <summary>
        /// Time of the previous WriteMotorMessage call, used to get the elapsed seconds for the
        /// speed ramp.
        /// </summary>
        private DateTime _lastMoveTime = DateTime.Now;

        public override void ReadMotorMessage()
        {
            // The cart counts as moving when either wheel's feedback speed exceeds 0.05 in
            // magnitude, in either direction.
            cart.IsMoving = Math.Abs(cart.ActualSpeedLeft) > 0.05 || Math.Abs(cart.ActualSpeedRight) > 0.05;

            if (cart.UseWheelOdom)
            {
                // Distance is the mean of the two wheel position changes. For example, left +10
                // and right +6 give dr = 8. The heading change comes from the gyro, not from the
                // wheel difference.
                float deltaDistance = (cart.ActualPosLeft - _lastLeftWheelEncoder) + (cart.ActualPosRight - _lastRightWheelEncoder);
                float dr = deltaDistance / 2;
                float dth = CommonMath.ThDiff((float)cart.GyrosTh, (float)_lastGyro);

                // The step is expressed in the cart frame as forward dr, no sideways motion and
                // rotation dth. It is passed with the current pose to Transform2D, and the result
                // becomes the new pose.
                Tuple<float, float, float> localDelta = new Tuple<float, float, float>(dr, 0, dth);

                // Read once, so the reset check and the post decision below both use the same
                // value.
                var navMode = cart.NavigationMode;

                var newRect = CommonMath.Transform2D(new Tuple<float, float, float>(cart.InertialNavigationX, cart.InertialNavigationY, cart.InertialNavigationTh), localDelta);

                cart.InertialNavigationX = newRect.Item1;
                cart.InertialNavigationY = newRect.Item2;
                cart.InertialNavigationTh = newRect.Item3;

                // Stored after use so that the next call takes its deltas from this reading.
                _lastLeftWheelEncoder = cart.ActualPosLeft;
                _lastRightWheelEncoder = cart.ActualPosRight;
                _lastGyro = cart.GyrosTh;

                // Only a transition into mode 1 resets the start tick and counter; staying in mode
                // 1 keeps counting up.
                if (navMode != _lastMode && navMode == 1)
                {
                    _startTime = DateTime.Now.Ticks / 10000;
                    _counter = 0;
                }
                _lastMode = navMode;

                if (navMode == 1)
                {
                    // Posted as an integrated 2D pose with translation and rotation. counter++
                    // sends the current value and then increments it.
                    TightCoupler.PostExternalFeed(new TightCoupler.ExternalFeed
                    {
                        name = "wheel",
                        x = cart.InertialNavigationX,
                        y = cart.InertialNavigationY,
                        th = cart.InertialNavigationTh,
                        hasTranslation = true,
                        hasRotation = true,
                        is2D = true,
                        startingTick = _startTime,
                        counter = _counter++,
                        integrated = true,
                    }, "cart_odometry");
                }
            }
        }

        public override void WriteMotorMessage()
        {
            //先把左右轮速度处理好，再考虑下方减速处理
            var speedL = 0f;
            var speedR = 0f;

            // Buttons act only when ChassisMode is not the default and the ManualController
            // priority test at 5 passes. Forward, back, left and right are checked in that order,
            // so only the first pressed one applies; if none is pressed, a stop is sent.
            if ((ChassisMode)cart.ChassisMode != default(ChassisMode) && CartDefinition.testPriority(5, "ManualController"))
            {
                // Slow mode uses ManualSpeed as it is, while any other non-default mode caps it at
                // 0.2. For example, a ManualSpeed of 0.5 becomes 0.2.
                var maxSpeed = (ChassisMode)cart.ChassisMode == ChassisMode.Slow ? cart.ManualSpeed : Math.Min(0.2f, cart.ManualSpeed);
                if (cart.ManualForward)
                {
                    cart.Chassis.SendSpeed(maxSpeed, 0);
                }
                else if (cart.ManualBack)
                {
                    cart.Chassis.SendSpeed(-maxSpeed, 0);
                }
                else if (cart.ManualLeft)
                {
                    cart.Chassis.SendSpeed(0, cart.ManualRotateSpeed);
                }
                else if (cart.ManualRight)
                {
                    cart.Chassis.SendSpeed(0, -cart.ManualRotateSpeed);
                }
                else
                {
                    cart.Chassis.SendSpeed(0, 0);
                }
            }

            // SendThresSpeed moves toward ThresSpeed by at most the rate times the elapsed
            // seconds. AccPerSecond applies when the target's magnitude is larger, DeAccPerSecond
            // otherwise. Example: current 0.2, target 0.6, rate 0.5 and 0.1 s elapsed give a step
            // of min(0.4, 0.05), so it rises to 0.25. Taking the min prevents overshoot.
            var newDir = Math.Sign(cart.ThresSpeed - cart.SendThresSpeed);
            var acc = Math.Abs(cart.ThresSpeed) > Math.Abs(cart.SendThresSpeed) ? cart.Chassis.AccPerSecond : cart.Chassis.DeAccPerSecond;
            cart.SendThresSpeed += newDir * Math.Min(Math.Abs(cart.ThresSpeed - cart.SendThresSpeed), acc * (float)(DateTime.Now - _lastMoveTime).TotalSeconds);

            var currentLRatio = 1f;
            var currentRRatio = 1f;
            // Below ChassisMaxSpeed, the cap is split by each wheel's share of the faster wheel.
            // For example, SpeedLeft 0.4 and SpeedRight 0.2 give ratios 1 and 0.5. If both speeds
            // are zero, both caps are 0. At or above max speed, both ratios stay 1.
            if (cart.SendThresSpeed < cart.ChassisMaxSpeed)
            {
                var maxAbsSpeed = Math.Max(Math.Abs(cart.SpeedLeft), Math.Abs(cart.SpeedRight));
                if (maxAbsSpeed == 0)
                {
                    currentLRatio = currentRRatio = 0;
                }
                else
                {
                    currentRRatio = Math.Abs(cart.SpeedRight) / maxAbsSpeed;
                    currentLRatio = Math.Abs(cart.SpeedLeft) / maxAbsSpeed;
                }
            }

            var newSpeedLeftAbs = cart.SendThresSpeed * currentLRatio;
            var newSpeedRightAbs = cart.SendThresSpeed * currentRRatio;

            // Both commands are scaled by SpeedFac, and the right wheel is also scaled by
            // SpeedRightFac.
            speedL = cart.SpeedLeft * cart.SpeedFac;
            speedR = cart.SpeedRight * cart.SpeedFac * cart.SpeedRightFac;

            // Alarm level 2 zeroes output except in HardwareRemotePara mode. WaitStart,
            // PreparaStart or ISRelease == 1 zero it in every mode.
            if ((cart.AlarmLevel == 2 && (ChassisMode)cart.ChassisMode != ChassisMode.HardwareRemotePara) ||
                (cart.WaitStart || cart.PreparaStart || cart.ISRelease == 1))
            {
                speedL = speedR = 0;
            }


            //下方是根据加速度和当前速度的减速处理
            speedL = Math.Sign(speedL) * Math.Min(Math.Max(newSpeedLeftAbs, 0), Math.Abs(speedL)); //取绝对值最小
            // As for speedL, the wheel keeps its sign, but its magnitude becomes the smaller of
            // the command and its ramped cap, with a negative cap treated as 0. For example, a
            // command of -0.5 with a cap of 0.3 gives -0.3.
            speedR = Math.Sign(speedR) * Math.Min(Math.Max(newSpeedRightAbs, 0), Math.Abs(speedR));
            cart.DiverSpeedLeft = speedL;
            cart.DiverSpeedRight = speedR;


            // Stamped at the end so that the next call's ramp step covers the time between calls.
            _lastMoveTime = DateTime.Now;
        }


        public override void GamepadChassisControl()
        {
            // Left shoulder plus D-pad up selects Normal mode. D-pad up or down alone steps
            // GamepadSpeedThreshold by 1 within 0 to 10. The value is later divided by 10, so a
            // step of 3 becomes a 0.3 speed scale.
            TriggerOnce(cart.GamepadLeftShoulderPressed && cart.GamepadDPadUpPressed, 500, () => cart.GamepadControlMode = ManualControlMode.Normal);
            TriggerOnce(!cart.GamepadLeftShoulderPressed && cart.GamepadDPadUpPressed, 500, () => cart.GamepadSpeedThreshold = Math.Min(10, Math.Max(0, cart.GamepadSpeedThreshold + 1)));
            TriggerOnce(!cart.GamepadLeftShoulderPressed && cart.GamepadDPadDownPressed, 500, () => cart.GamepadSpeedThreshold = Math.Min(10, Math.Max(0, cart.GamepadSpeedThreshold - 1)));

            //底盘输入命令
            cart.ManualControl(cart.GamepadControlMode, cart.GamepadLeftJoystickValY, cart.GamepadRightJoystickValX, 0, cart.GamepadSpeedThreshold / 10f, (DateTime.Now - cart.GamepadLastTime));
        }

        public override void GetCarSpeed()
        {
            // 估算机械运动速度，填充到ManualSpeedX/Y/W
            var s = cart.Chassis.GetCarSpeed(false);
            cart.ManualSpeedX = s.Vx;
            cart.ManualSpeedY = s.Vy;
            cart.ManualSpeedW = s.Vw;

            // Small estimates are zeroed with separate deadbands: 0.01 for W, 0.05 for Y and 0.03
            // for X.
            if (Math.Abs(cart.ManualSpeedW) < 0.01) cart.ManualSpeedW = 0;
            if (Math.Abs(cart.ManualSpeedY) < 0.05) cart.ManualSpeedY = 0;
            if (Math.Abs(cart.ManualSpeedX) < 0.03) cart.ManualSpeedX = 0;

            // With ClumsyControl set, the published speeds come from the Clumsy values, and the
            // estimate stays only in the ManualSpeed fields.
            cart.SpeedX = !cart.ClumsyControl ? cart.ManualSpeedX : cart.ClumsySpeedX;
            cart.SpeedY = !cart.ClumsyControl ? cart.ManualSpeedY : cart.ClumsySpeedY;
            cart.SpeedW = !cart.ClumsyControl ? cart.ManualSpeedW : cart.ClumsySpeedW;
        }

        /// <summary>
        /// Motor rpm divided by ReductionRatio gives wheel rpm, then /60 times π·WheelDiameter/1000
        /// gives m/s, with the diameter in mm. Example: 3000 rpm, ratio 30 and diameter 200 give
        /// about 1.05 m/s.
        /// </summary>
        private float ConvertRpm2Mps(float rpm)
        {
            return (float)((rpm / cart.ReductionRatio) / 60f * Math.PI * cart.WheelDiameter / 1000);
        }
        /// <summary>
        /// Inverse of ConvertRpm2Mps: 1.047 m/s maps back to about 3000 rpm with the same ratio and
        /// diameter.
        /// </summary>
        private float ConvertMps2Rpm(float mps)
        {
            return (float)(mps / (Math.PI * cart.WheelDiameter) * cart.ReductionRatio * 60.0 * 1000);
        }

        /// <summary>
        /// Motor revolutions divided by the ratio give wheel turns, and each turn covers
        /// π·WheelDiameter.
        /// </summary>
        private float ConvertR2MM(float r)
        {
            return (float)(r / cart.ReductionRatio * Math.PI * cart.WheelDiameter);
        }
    }
}
