/*
 * Runs the differential-drive wheel loop through the cart's DiffWheelComponentAdapter.
 * ReadMotorMessage converts wheel RPM and encoder revolutions into m/s and mm on the cart, can
 * integrate wheel odometry, and posts it through TightCoupler. WriteMotorMessage applies
 * button-driven manual control, ramps a speed ceiling, caps each wheel by it and writes RPM back.
 * GetCarSpeed and GamepadChassisControl feed chassis speeds and gamepad input to the cart.
 */
using DaldaVel.Commons;
using DaldaVel.Medulla.Chassis.MultiWheel;
using FundamentalLib;
using System;
using System.Linq;

namespace DaldaVel.Medulla.Chassis.DiffWheel
{
    /// <summary>
    /// 差速车移动控制流程
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DiffWheelMotorRoutine<T> : BasicMotorRoutine<T> where T : DiffWheelCartDefinition
    {
        /// <summary>
        /// Previous odometry readings; they start at zero, so the first pass counts the whole
        /// readings since startup as one step.
        /// </summary>
        private float _lastLeftWheelEncoder;
        private float _lastRightWheelEncoder;
        private double _lastGyro;
        private DateTime _releaseTime;
        private bool release;

        #region Ros
        /// <summary>
        /// Previous NavigationMode; -1 makes the first call in mode 1 count as an entry.
        /// </summary>
        private int _lastMode = -1;
        private long _startTime = DateTime.Now.Ticks / 10000L;
        private int _counter = 0;
        #endregion

        public override void ReadMotorMessage()
        {
            // During an emergency stop only the speed feedback is forced to 0, which keeps
            // IsMoving false; positions, errors and status are still read.
            if (cart.EmergencyPressed == 1)
            {
                this.cart.ActualSpeedLeft = 0f;
                this.cart.ActualSpeedRight = 0f;
            }
            else
            {
                //转换RPM到m/s
                this.cart.ActualSpeedLeft = this.ConvertRpm2Mps(this.cart.DiffWheelComponentAdapter.ReadLeftWheelSpeed());
                this.cart.ActualSpeedRight = this.ConvertRpm2Mps(this.cart.DiffWheelComponentAdapter.ReadRightWheelSpeed());
            }
            //转换counter到mm
            this.cart.ActualPosLeft = this.ConvertR2MM(this.cart.DiffWheelComponentAdapter.ReadLeftWheelEncoder()) * cart.WheelEncoderFac;
            this.cart.ActualPosRight = this.ConvertR2MM(this.cart.DiffWheelComponentAdapter.ReadRightWheelEncoder()) * cart.WheelEncoderFac;

            this.cart.LeftErrorCode = this.cart.DiffWheelComponentAdapter.ReadLeftMotorError();
            this.cart.RightErrorCode = this.cart.DiffWheelComponentAdapter.ReadRightMotorError();

            this.cart.LeftErrorBitCode = this.cart.DiffWheelComponentAdapter.ReadLeftMotorErrorBitCode();
            this.cart.RightErrorBitCode = this.cart.DiffWheelComponentAdapter.ReadRightMotorErrorBitCode();

            this.cart.LeftStatusCode = this.cart.DiffWheelComponentAdapter.ReadLeftMotorStatus();
            this.cart.RightStatusCode = this.cart.DiffWheelComponentAdapter.ReadRightMotorStatus();

            // Either wheel above 0.05 m/s in either direction counts as moving.
            cart.IsMoving = Math.Abs(this.cart.ActualSpeedLeft) > 0.05 || Math.Abs(this.cart.ActualSpeedRight) > 0.05;

            if (this.cart.UseWheelOdom)
            {
                float distanceL = cart.ActualPosLeft - _lastLeftWheelEncoder;
                float distanceR = cart.ActualPosRight - _lastRightWheelEncoder;
                // Centre travel is the mean of both wheels, e.g. 10 mm and 14 mm give 12 mm.
                float distance = (distanceL + distanceR) / 2;
                // Heading change comes from the gyro, and the step has no sideways part.
                float th = MathTools.thDiff((float)cart.GyrosTh, (float)_lastGyro);
                Tuple<float, float, float> delta = new Tuple<float, float, float>(distance, 0, th);

                Tuple<float, float, float> posNow = MathTools.Transform2D(
                    new Tuple<float, float, float>((float)cart.InertialNavigationX, (float)cart.InertialNavigationY, (float)cart.InertialNavigationTh),
                    delta);
                this.cart.InertialNavigationX = posNow.Item1;
                this.cart.InertialNavigationY = posNow.Item2;
                this.cart.InertialNavigationTh = posNow.Item3;

                // Refreshed only while UseWheelOdom is on, so enabling it later makes the first
                // step span all travel since the last refresh.
                _lastLeftWheelEncoder = this.cart.ActualPosLeft;
                _lastRightWheelEncoder = this.cart.ActualPosRight;
                _lastGyro = cart.GyrosTh;

                #region Ros发送
                int mode = this.cart.NavigationMode;
                // Entering mode 1 restarts the counter and the start tick sent with each message.
                if (mode != _lastMode && mode == 1)
                {
                    _startTime = DateTime.Now.Ticks;
                    _counter = 0;
                }
                _lastMode = mode;
                if (mode == 1)
                {
                    TightCoupler.ExternalFeed message = new TightCoupler.ExternalFeed();
                    message.name = "wheel";
                    message.counter = _counter++;
                    message.x = this.cart.InertialNavigationX;
                    message.y = this.cart.InertialNavigationY;
                    message.th = this.cart.InertialNavigationTh;
                    message.hasTranslation = true;
                    message.hasRotation = true;
                    message.is2D = true;
                    message.startingTick = _startTime;
                    message.integrated = true;
                    TightCoupler.PostExternalFeed(message, "cart_odometry");
                }
                #endregion
            }

        }
        /// <summary>
        /// Returns unless ChassisMode is nonzero and testPriority accepts 5 for ManualController;
        /// otherwise it sends a speed on every call, 0,0 when no button is held.
        /// </summary>
        public void ManualControl()
        {
            if (cart.ChassisMode == 0 || !CartActivator.CartDefinition.testPriority(5, "ManualController"))
                return;

            // Modes other than 1 cap the speed at 0.2, e.g. ManualSpeed 0.5 gives 0.2.
            float linearSpeed = cart.ChassisMode == 1 ? cart.ManualSpeed : Math.Min(0.2f, cart.ManualSpeed);
            float angularSpeed = cart.ManualRotateSpeed;
            float directionFac = 0;

            {
                // Only the first held button counts: forward and back drop rotation, left and
                // right drop linear speed, and directionFac sets the sign, e.g. ManualBack with
                // 0.3 gives X -0.3.
                if (cart.ManualForward)
                {
                    directionFac = 1;
                    angularSpeed = 0;
                }
                else if (cart.ManualBack)
                {
                    directionFac = -1;
                    angularSpeed = 0;
                }
                else if (cart.ManualLeft || cart.ManualLeftRotate)
                {
                    directionFac = 1;
                    linearSpeed = 0;
                }
                else if (cart.ManualRight || cart.ManualRightRotate)
                {
                    directionFac = -1;
                    linearSpeed = 0;
                }
                else
                {
                    linearSpeed = 0;
                    angularSpeed = 0;
                    directionFac = 0;
                }
            }

            float speedValueX = linearSpeed * directionFac;
            float speedW = angularSpeed * directionFac;
            cart.RemoteSpeedX = speedValueX;
            cart.RemoteSpeedY = 0;
            cart.RemoteSpeedW = speedW;
            
            cart.Chassis.SendSpeed(speedValueX, speedW);

        }

        public override void WriteMotorMessage()
        {
            float leftSpeed = 0;
            float rightSpeed = 0;

            // Runs first because ChassisInit gives the chassis setters for SpeedLeft and
            // SpeedRight, so a manual command can land in those fields before they are read below.
            ManualControl();

            // While starting, acceleration of the ceiling is cut to a fifth; deceleration is not.
            const float startAccMultiplier = 0.2f;
            float thresSpeed;

            if (CartActivator.CartDefinition.currentPriority == 0)
                thresSpeed = cart.ThresSpeed;
            else
                thresSpeed = cart.AvoidanceThresSpeed;

            float accMultiplier = 1;
            if (cart.Starting)
                accMultiplier = startAccMultiplier;

            // The ceiling moves toward the target by at most rate × seconds since the last write:
            // target 1.0, current 0.5, AccPerSecond 0.5, starting and 0.1 s give min(0.5, 0.5 ×
            // 0.2 × 0.1) = 0.01.
            int dir = Math.Sign(thresSpeed - cart.SendThresSpeed);
            float maxAccPerSecond = 
                Math.Abs(thresSpeed) > Math.Abs(cart.SendThresSpeed)
                    ? cart.Chassis.AccPerSecond * accMultiplier
                    : cart.Chassis.DeAccPerSecond;

            cart.SendThresSpeed += dir * Math.Min(
                Math.Abs(thresSpeed - cart.SendThresSpeed),
                maxAccPerSecond * (float)(DateTime.Now - _lastMoveTime).TotalSeconds);

            float leftRatio = 1f;
            float rightRatio = 1f;

            float speedLimitL;
            float speedLimitR;

            // Below ChassisMaxSpeed, each wheel gets the ceiling times its fraction of the faster
            // wheel, which keeps the turn ratio: SpeedLeft 0.4, SpeedRight 0.8 and ceiling 0.6
            // give limits 0.3 and 0.6; otherwise both ratios stay 1.
            if (cart.SendThresSpeed < cart.ChassisMaxSpeed)
            {
                var maxSpeed = Math.Max(Math.Abs(this.cart.SpeedLeft), Math.Abs(this.cart.SpeedRight));
                // When both commands are zero the ratios become 0, which avoids a division by
                // zero.
                if (maxSpeed == 0)
                {
                    leftRatio = rightRatio = 0;
                }
                else
                {
                    rightRatio = Math.Abs(this.cart.SpeedRight) / maxSpeed;
                    leftRatio = Math.Abs(this.cart.SpeedLeft) / maxSpeed;
                }
            }

            speedLimitL = cart.SendThresSpeed * leftRatio;
            speedLimitR = cart.SendThresSpeed * rightRatio;

            leftSpeed = this.cart.SpeedLeft * this.cart.SpeedFac * cart.OtherSpeedFac;
            rightSpeed = this.cart.SpeedRight * this.cart.SpeedFac * cart.OtherSpeedFac * this.cart.SpeedRightFac;

            // && binds before ||, so AlarmLevel 2 stops the wheels only outside ChassisMode 2,
            // while WaitStart, PreparaStart or ISRelease 1 always do.
            if (cart.AlarmLevel == 2 && cart.ChassisMode != 2 || cart.WaitStart || cart.PreparaStart || cart.ISRelease == 1)
                leftSpeed = rightSpeed = 0;

            // Keeps the sign and caps the magnitude; a negative limit counts as 0, e.g. -0.5 with
            // limit 0.3 becomes -0.3.
            leftSpeed = Math.Sign(leftSpeed) * Math.Min(Math.Max(speedLimitL, 0), Math.Abs(leftSpeed));
            rightSpeed = Math.Sign(rightSpeed) * Math.Min(Math.Max(speedLimitR, 0), Math.Abs(rightSpeed));

            this.cart.DiffWheelComponentAdapter.WriteLeftWheelSpeed(ConvertMps2Rpm(leftSpeed));
            this.cart.DiffWheelComponentAdapter.WriteRightWheelSpeed(ConvertMps2Rpm(rightSpeed));
            
            _lastMoveTime = DateTime.Now;

            DLog.Log(
                $"currentPriority:[{CartActivator.CartDefinition.currentPriority}:{CartActivator.CartDefinition.currentPriorityDesc}]," +
                $"speed:[{cart.SpeedX},{cart.SpeedY},{cart.SpeedW}]," +
                $"ChassisMode:{cart.ChassisMode},SpeedFac:{cart.SpeedFac},Alarm:{cart.AlarmInfo},WaitStart:{cart.WaitStart},thresSpeed:{thresSpeed}",
                "ChassisLog");
        }

        public override void GetCarSpeed()
        {
            DifferentialChassis chassis = cart.Chassis;
            var carSpeed = chassis.GetCarSpeed(false);
            cart.ManualSpeedX = carSpeed.Vx;
            cart.ManualSpeedY = carSpeed.Vy;
            cart.ManualSpeedW = carSpeed.Vw;

            // Deadbands: W below 0.01, Y below 0.05 and X below 0.03 become 0.
            if (Math.Abs(cart.ManualSpeedW) < 0.01)
                cart.ManualSpeedW = 0;

            if (Math.Abs(cart.ManualSpeedY) < 0.05)
                cart.ManualSpeedY = 0;

            if (Math.Abs(cart.ManualSpeedX) < 0.03)
                cart.ManualSpeedX = 0;

            // ClumsyControl switches the published speeds to the Clumsy fields.
            cart.SpeedX = !cart.ClumsyControl ? cart.ManualSpeedX : cart.ClumsySpeedX;
            cart.SpeedY = !cart.ClumsyControl ? cart.ManualSpeedY : cart.ClumsySpeedY;
            cart.SpeedW = !cart.ClumsyControl ? cart.ManualSpeedW : cart.ClumsySpeedW;
        }

        /// <summary>
        /// Motor RPM over ReductionRatio, per second, times π × WheelDiameter in mm over 1000: 3000
        /// RPM, ratio 20 and 200 mm give about 1.57 m/s.
        /// </summary>
        private float ConvertRpm2Mps(float rpm)
        {
            return (float)(rpm / cart.ReductionRatio / 60.0 * Math.PI * cart.WheelDiameter / 1000.0);
        }

        /// <summary>
        /// Start of the next ramp step; before the first write it holds the construction time.
        /// </summary>
        private System.DateTime _lastMoveTime = System.DateTime.Now;

        /// <summary>
        /// Inverse of ConvertRpm2Mps.
        /// </summary>
        private float ConvertMps2Rpm(float mps)
        {
            return (float)(mps / (Math.PI * cart.WheelDiameter) * cart.ReductionRatio * 60 * 1000);
        }

        /// <summary>
        /// Motor revolutions over ReductionRatio times the circumference in mm: 40 revolutions at
        /// ratio 20 on a 200 mm wheel give about 1257 mm.
        /// </summary>
        private float ConvertR2MM(float r)
        {
            return (float)(r / cart.ReductionRatio * Math.PI * cart.WheelDiameter);
        }

        public override void GamepadChassisControl()
        {
            // Left shoulder plus D-pad up selects Normal; D-pad up or down alone steps
            // GamepadSpeedThreshold by 1 within 0 to 10.
            TriggerOnce(cart.GamepadLeftShoulderPressed && cart.GamepadDPadUpPressed, 500, () =>
            {
                cart.GamepadControlMode = ManualControlMode.Normal;
            });
            TriggerOnce(!cart.GamepadLeftShoulderPressed && cart.GamepadDPadUpPressed, 500, () =>
            {
                cart.GamepadSpeedThreshold = Math.Min(10, Math.Max(0, cart.GamepadSpeedThreshold + 1));
            });
            TriggerOnce(!cart.GamepadLeftShoulderPressed && cart.GamepadDPadDownPressed, 500, () =>
            {
                cart.GamepadSpeedThreshold = Math.Min(10, Math.Max(0, cart.GamepadSpeedThreshold - 1));
            });
            // The threshold passes as tenths, e.g. 3 gives 0.3, and the front direction is 0.
            cart.ManualControl(
                cart.GamepadControlMode,
                cart.GamepadLeftJoystickValY,
                cart.GamepadRightJoystickValX,
                0,
                cart.GamepadSpeedThreshold / 10.0f,
                DateTime.Now - cart.GamepadLastTime);
        }
    }
}
