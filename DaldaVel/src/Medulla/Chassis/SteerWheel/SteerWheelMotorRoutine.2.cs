/*
 * Moves data between a SteerWheelCartDefinition and its SteerWheelComponentAdapter.
 * WriteMotorMessage turns the commanded speed and angle into drive values, and ReadMotorMessage
 * fills the measured and status fields and latches sudden angle jumps. GetCarSpeed takes body
 * velocities from the chassis solver. The conversions treat speed as m/s, WheelDiameter as mm and
 * ReductionRatio as motor turns per wheel turn.
 */
using FundamentalLib;
using System;
using CommonUsage.Chassis;

namespace DaldaVel.Medulla.Chassis.SteerWheel
{
    /// <summary>
    /// 舵轮小车运动控制
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SteerWheelMotorRoutine<T> : BasicMotorRoutine<T> where T : SteerWheelCartDefinition
    {
        /// <summary>
        /// 写电机信息
        /// </summary>
        public override void WriteMotorMessage()
        {
            // Keeps the sign, clamps the magnitude to 0..ThresSpeed, then scales it: Speed -1.5,
            // ThresSpeed 1.0, SpeedFac 0.8 and OtherSpeedFac 1 give -0.8.
            float velocity = (float)(Math.Sign(cart.Speed) * Math.Min(Math.Max(0, cart.ThresSpeed), Math.Abs(cart.Speed)) * cart.SpeedFac * cart.OtherSpeedFac);
            // Speed is zeroed when AlarmLevel is 2 outside chassis mode 2, or while waiting or
            // preparing to start; the angle is still written.
            if (((cart.AlarmLevel == 2 && cart.ChassisMode != 2) || cart.WaitStart) || cart.PreparaStart)
            {
                velocity = 0;
            }

            cart.SteerWheelComponentAdapter.WriteSpeed(ConvertMps2Rpm(velocity));
            cart.SteerWheelComponentAdapter.WriteAngle(cart.Angle + cart.AngleBias);
            
            DLog.Log($"currentPriority:[{CartActivator.CartDefinition.currentPriority}:{CartActivator.CartDefinition.currentPriorityDesc}]," +
                $"speed:[{cart.SpeedX},{cart.SpeedY},{cart.SpeedW}]," +
                $"ChassisMode:{cart.ChassisMode},SpeedFac:{cart.SpeedFac},Alarm:{cart.AlarmInfo},WaitStart:{cart.WaitStart},thresSpeed:{cart.ThresSpeed}","ChassisLog");
        }

        private bool CheckChange(float now, ref float last)
        {
            // With a limit of 20, a last value of 10 and a new value of 35, the jump of 25 is
            // flagged. A last value of exactly 0 never flags, and last is updated either way.
            if (Math.Abs(now - last) > cart.WheelAngleCHangeLimit && (last != 0))
            {
                last = now;
                return true;
            }
            else
            {
                last = now;
                return false;
            }
        }
        private float _lastAngle = 0;

        /// <summary>
        /// 读电机信息
        /// </summary>
        public override void ReadMotorMessage()
        {
            cart.ActualSpeed = ConvertRpm2Mps(cart.SteerWheelComponentAdapter.ReadSpeed());
            cart.ActualAngle = cart.ActualAngleDir * (cart.SteerWheelComponentAdapter.ReadAngle() - cart.AngleBias);
            cart.WheelEncoder = ConvertR2MM(cart.SteerWheelComponentAdapter.ReadWheelEncoder());
            cart.SpeedMotorStateCode = cart.SteerWheelComponentAdapter.ReadSpeedMotorStateCode();
            cart.SpeedMotorErrorCode = cart.SteerWheelComponentAdapter.ReadSpeedMotorErrorCode();
            cart.AngleMotorStateCode = cart.SteerWheelComponentAdapter.ReadAngleMotorStateCode();
            cart.AngleMotorErrorCode = cart.SteerWheelComponentAdapter.ReadAngleMotorErrorCode();
            cart.SpeedMotorElectircCurrent = cart.SteerWheelComponentAdapter.ReadSpeedMotorElectircCurrent();
            cart.AngleMotorElectircCurrent = cart.SteerWheelComponentAdapter.ReadAngleMotorElectircCurrent();
            cart.IsMoving = Math.Abs(cart.ActualSpeed) > 0.05;

            // ReadAngle is called again here for the raw value, without bias or direction. Once
            // set, PosChangeError stays true until reset is pressed.
            if (CheckChange(cart.SteerWheelComponentAdapter.ReadAngle(), ref _lastAngle))
            {
                cart.PosChangeError = true;
            }

            if (cart.ResetPressed)
            {
                cart.PosChangeError = false;
            }
        }

        /// <summary>
        /// 小车逆解算
        /// </summary>
        public override void GetCarSpeed()
        {
            var chassis = cart.Chassis;
            var carSpeed = chassis.GetCarSpeed(false);

            cart.ManualSpeedX = carSpeed.Vx;
            cart.ManualSpeedY = carSpeed.Vy;
            cart.ManualSpeedW = carSpeed.Vw;
            // Deadbands zero small solver output: |W| below 0.01, |Y| below 0.05 and |X| below
            // 0.03.
            if (Math.Abs(cart.ManualSpeedW) < 0.01)
            {
                cart.ManualSpeedW = 0.0f;
            }

            if (Math.Abs(cart.ManualSpeedY) < 0.05)
            {
                cart.ManualSpeedY = 0.0f;
            }

            if (Math.Abs(cart.ManualSpeedX) < 0.03)
            {
                cart.ManualSpeedX = 0.0f;
            }

            // ClumsyControl switches the commanded body speeds from the solver's values to the
            // Clumsy values.
            cart.SpeedX = !cart.ClumsyControl ? cart.ManualSpeedX : cart.ClumsySpeedX;
            cart.SpeedY = !cart.ClumsyControl ? cart.ManualSpeedY : cart.ClumsySpeedY;
            cart.SpeedW = !cart.ClumsyControl ? cart.ManualSpeedW : cart.ClumsySpeedW;
        }

        private float ConvertRpm2Mps(float rpm)
        {
            // Example: 3000 rpm with ratio 20 and diameter 200 gives 150 wheel rpm, which is 2.5
            // rev/s, and 2.5 × π × 0.2 ≈ 1.571 m/s.
            return (float)((rpm / cart.ReductionRatio / 60 * Math.PI) * cart.WheelDiameter / 1000);
        }

        private float ConvertMps2Rpm(float mps)
        {
            // Inverse of ConvertRpm2Mps: 1.571 m/s with the same values gives about 3000.
            return (float)((mps / (Math.PI * cart.WheelDiameter)) * cart.ReductionRatio * 60 * 1000);
        }

        private float ConvertR2MM(float r)
        {
            // Converts motor turns to distance: 20 turns at ratio 20 is one wheel turn, which is π
            // × 200 ≈ 628 for diameter 200.
            return (float)((r / cart.ReductionRatio) * Math.PI * cart.WheelDiameter);
        }

    }
}
