/*
 * Runs the steer-wheel motor cycle. WriteMotorMessage limits and gates the commanded speed,
 * converts it to motor rpm and sends speed and biased angle to the adapter. ReadMotorMessage
 * converts adapter readings back into cart units and flags sudden angle jumps. GetCarSpeed takes
 * the chassis velocity, zeroes small components and picks clumsy or manual values.
 */
using System;

namespace DaldaVel.Medulla.Chassis.SteerWheel
{
    public class SteerWheelMotorRoutine<T> : BasicMotorRoutine<T> where T : SteerWheelCartDefinition
    {
        private float _lastAngle;

        public override void WriteMotorMessage()
        {
            // Caps the magnitude at ThresSpeed, treating a negative threshold as 0, keeps the
            // sign, then scales by SpeedFac. Example: Speed -1.5, ThresSpeed 1 and SpeedFac 1 give
            // -1.
            float outputSpeed = (float) Math.Sign(cart.Speed) *
                                (float) Math.Min(Math.Max(0f, cart.ThresSpeed), Math.Abs(cart.Speed)) * cart.SpeedFac;

            
            // && binds tighter than ||, so a level-2 alarm stops the wheel unless ChassisMode is
            // 2, while WaitStart or PreparaStart stop it in any mode.
            if (cart.AlarmLevel == 2 && cart.ChassisMode!=2
                || cart.WaitStart || cart.PreparaStart)
            {
                outputSpeed = 0;
            }

            float v = outputSpeed;

            cart.SteerWheelComponentAdapter.WriteSpeed(ConvertMps2Rpm(v));
            cart.SteerWheelComponentAdapter.WriteAngle(cart.Angle + cart.AngleBias);
        }


        /// <summary>
        /// A jump is reported only when the previous reading is nonzero, so the first reading never
        /// trips it; last always takes the new reading. Example: limit 20, last 10 and now 35 give
        /// 25 &gt; 20, so true.
        /// </summary>
        bool CheckChange(float now, ref float last)
        {
            if (Math.Abs(now - last) > cart.WheelAngleCHangeLimit && last != 0)
            {
                last = now;
                return true;
            }

            last = now;
            return false;
        }

        public override void ReadMotorMessage()
        {
            cart.ActualSpeed = ConvertRpm2Mps(cart.SteerWheelComponentAdapter.ReadSpeed());
            cart.ActualAngle = cart.SteerWheelComponentAdapter.ReadAngle() - cart.AngleBias;
            
            cart.WheelEncoder = ConvertR2MM(cart.SteerWheelComponentAdapter.ReadWheelEncoder());
            cart.SpeedMotorStateCode = cart.SteerWheelComponentAdapter.ReadSpeedMotorStateCode();
            cart.SpeedMotorErrorCode = cart.SteerWheelComponentAdapter.ReadSpeedMotorErrorCode();
            cart.AngleMotorStateCode = cart.SteerWheelComponentAdapter.ReadAngleMotorStateCode();
            cart.AngleMotorErrorCode = cart.SteerWheelComponentAdapter.ReadAngleMotorErrorCode();
            cart.SpeedMotorElectircCurrent = cart.SteerWheelComponentAdapter.ReadSpeedMotorElectircCurrent();
            cart.AngleMotorElectircCurrent = cart.SteerWheelComponentAdapter.ReadAngleMotorElectircCurrent();


            cart.IsMoving = Math.Abs(cart.ActualSpeed) > 0.05;

            if (CheckChange(cart.SteerWheelComponentAdapter.ReadAngle(), ref _lastAngle))
            {
                cart.PosChangeError = true;
            }

            //clear alarms
            if (cart.ResetPressed)
            {
                cart.PosChangeError = false;
            }
        }

        public override void GetCarSpeed()
        {
            var rst = cart.Chassis.GetCarSpeed();
            cart.ManualSpeedX = rst.Vx;
            cart.ManualSpeedY = rst.Vy;
            cart.ManualSpeedW = rst.Vw;
            if (Math.Abs(cart.ManualSpeedW) < 0.01) cart.ManualSpeedW = 0;
            if (Math.Abs(cart.ManualSpeedY) < 0.05) cart.ManualSpeedY = 0;
            if (Math.Abs(cart.ManualSpeedX) < 0.03) cart.ManualSpeedX = 0;
            cart.SpeedX = cart.ClumsyControl ? cart.ClumsySpeedX : cart.ManualSpeedX;
            cart.SpeedY = cart.ClumsyControl ? cart.ClumsySpeedY : cart.ManualSpeedY;
            cart.SpeedW = cart.ClumsyControl ? cart.ClumsySpeedW : cart.ManualSpeedW;
        }

        private float ConvertRpm2Mps(float rpm)
        {
            return (float) (rpm / cart.ReductionRatio / 60f * Math.PI * cart.WheelDiameter / 1000.0);
        }

        /// <summary>
        /// Converts wheel speed to motor rpm with the diameter in millimetres. Example: 1 m/s, a
        /// 200 mm wheel and ratio 10 give 1 / (π·200) · 10 · 60000 ≈ 955 rpm; ConvertRpm2Mps is the
        /// inverse.
        /// </summary>
        private float ConvertMps2Rpm(float mps)
        {
            return
                (float)
                (mps / (Math.PI * cart.WheelDiameter)
                 * cart.ReductionRatio * 60.0 * 1000);
        }

        /// <summary>
        /// Converts motor revolutions to millimetres travelled by dividing by the reduction ratio
        /// and multiplying by the wheel circumference.
        /// </summary>
        private float ConvertR2MM(float r)
        {
            return (float) (r / cart.ReductionRatio * Math.PI * cart.WheelDiameter);
        }
    }
}
