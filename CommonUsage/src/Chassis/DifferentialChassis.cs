/*
 * Drives a two-wheel differential base. A forward speed and a turn rate in degrees per second are
 * split into left and right wheel targets, and the sent speeds are then ramped toward those
 * targets at a limited rate before they are written to the wheels. Straight driving and rotation
 * in place both end in SendSpeed, and each flips the GoingActive and RotatingActive flags so that
 * a new phase restarts the ramp clock. SetLeftRightWheels and Initialize must run before any
 * motion call, since the wheels, the half track and the control point come from them.
 */
using System;
using CommonUsage.Mathematics;
using System.Numerics;

namespace CommonUsage.Chassis
{
    public class DifferentialChassis : AbstractChassis
    {
        private Wheel _leftWheel;
        private Wheel _rightWheel;
        /// <summary>
        /// Absolute lateral offset of the left wheel, used as the lever arm when a turn rate is
        /// converted to wheel speeds.
        /// </summary>
        private float _halfWheelTrack;

        #region 速度变量

        /// <summary>
        /// _sendSpeed fields hold the ramped values last written to the wheels; _speed fields hold
        /// the unramped targets from the latest SendSpeed.
        /// </summary>
        private float _sendSpeedL;
        private float _sendSpeedR;
        private float _speedL;
        private float _speedR;

        #endregion

        public void SetLeftRightWheels(Wheel wheelL, Wheel wheelR)
        {
            _leftWheel = wheelL;
            _rightWheel = wheelR;
            _halfWheelTrack = Math.Abs(_leftWheel.Position.Y);
        }

        public override void Visualize()
        {
        }

        /// <summary>
        /// The wheel speed difference over the full track is scaled by 180/π·1000 into degrees per
        /// second, the unit SendSpeed takes. Example: targets 0.1 and 0.3 with wheels at Y = ±300
        /// give Vw = 0.2/600·57.3·1000 ≈ 19.1.
        /// </summary>
        public override CarSpeed GetCarSpeed(bool isActual = false)
        {
            if (!isActual)
            {
                return new CarSpeed()
                {
                    Vx = (_speedL + _speedR) / 2f,
                    Vw = (_speedR - _speedL) / Math.Abs(_leftWheel.Position.Y - _rightWheel.Position.Y) / (float)Math.PI *
                         180 * 1000,
                    Vy = 0f
                };
            }
            // Actual values use the wheels' read-back speeds instead of the stored targets.
            return new CarSpeed()
            {
                Vx = GetLinearSpeed(),
                Vw = (_rightWheel.ReadSpeed() - _leftWheel.ReadSpeed()) /
                     Math.Abs(_leftWheel.Position.Y - _rightWheel.Position.Y) / (float)Math.PI * 180 * 1000,
                Vy = 0f
            };
        }

        public (Wheel,Wheel) GetWheels()
        {
            return (_leftWheel, _rightWheel);
        }

        public float GetLinearSpeed()
        {
            return (_leftWheel.ReadSpeed() + _rightWheel.ReadSpeed()) / 2;
        }

        public override void Initialize()
        {
            GeometricControlPoints.Add(new GeometricControlPoint(new Vector2(0.0F, 0.0F)));

            Valid = true;
        }

        public override void AfterDirectionChanged()
        {

        }

        

        public override void PredefinedDriveStop()
        {
            if (!Valid) return;
            _sendSpeedL = _sendSpeedR = 0;
            _speedL = _speedR = 0.0F;
            _leftWheel.WriteSpeed(_sendSpeedL);
            _rightWheel.WriteSpeed(_sendSpeedR);
            GoingActive = false;
            RotatingActive = false;
        }

        protected override void DefineGeometricWheelComputation(float speed)
        {
            var tn = DateTime.Now;
            // A straight run that starts from idle or from rotation resets the clock, so its first
            // call passes an interval of zero and the sent speeds do not change yet.
            if (!GoingActive) LastMoveTime = tn;
            // Theta of the first control point is passed as the angular speed argument.
            SendSpeed(speed, GeometricControlPoints[0].Theta, tn - LastMoveTime);
            GoingActive = true;
            RotatingActive = false;
        }

        public override bool ComputeRotateWheels(float rotSpeed)
        {
            // No interval is passed, so AccumulateSpeed measures from LastMoveTime; on the first
            // rotation call that time was just reset, which gives an interval near zero.
            if (!RotatingActive) LastMoveTime = DateTime.Now;
            SendSpeed(0, rotSpeed);
            GoingActive = false;
            RotatingActive = true;
            return true;
        }

        /// <summary>
        /// Example: with turn 45, threshold 90 and factor 0.5 the result is 1 − 0.5·0.5 = 0.75, and
        /// any turn of 90 or more gives 0.5.
        /// </summary>
        public override float CalculateTurningSpeedDecayFac(float turn)
        {
            return 1.0f - (Math.Min(turn, MaxTurnThreshold) / MaxTurnThreshold) * MinTurnSpeedFac;
        }

        public void SendSpeed(float linearSpeed, float angularSpeed, TimeSpan? deltaTime = null)
        {
            // angualar speed: degrees/s
            var rs = (float)(angularSpeed / 180 * Math.PI * _halfWheelTrack / 1000);

            var sl = linearSpeed - rs;
            var sr = linearSpeed + rs;
            _speedL = sl;
            _speedR = sr;
            AccumulateSpeed(sl, sr, deltaTime);
            // Resetting the clock makes the next call's interval the time since this one.
            LastMoveTime = DateTime.Now;
        }


        /// <summary>
        /// Moves each sent speed toward its target by at most rate × dt. Both sides share the
        /// smaller of their allowed fractions, so they move in the same proportion. Example: sent
        /// speeds 0, targets 0.4 and 0.2, rate 0.2 and dt 0.5 s allow a change of 0.1; the
        /// fractions are 0.25 and 0.5, the factor is 0.25, and the sent speeds become 0.1 and 0.05.
        /// </summary>
        private void AccumulateSpeed(float vl, float vr, TimeSpan? deltaTime = null)
        {
            var dt = (float)(deltaTime ?? DateTime.Now - LastMoveTime).TotalSeconds;
            var dvl = vl - _sendSpeedL;
            var dvr = vr - _sendSpeedR;
            var accL = Math.Abs(vl) > Math.Abs(_sendSpeedL) ? AccPerSecond : DeAccPerSecond;
            var accR = Math.Abs(vr) > Math.Abs(_sendSpeedR) ? AccPerSecond : DeAccPerSecond;

            var ifac = accL * dt;
            var rfac = accR * dt;

            var v1 = Math.Abs(dvl) > ifac ? ifac / Math.Abs(dvl) : 1.0F;
            var v2 = Math.Abs(dvr) > rfac ? rfac / Math.Abs(dvr) : 1.0F;
            var factor = Math.Min(v1, v2);
            _sendSpeedL += dvl * factor;
            _sendSpeedR += dvr * factor;

            _leftWheel.WriteSpeed(_sendSpeedL);
            _rightWheel.WriteSpeed(_sendSpeedR);
        }
    }
}
