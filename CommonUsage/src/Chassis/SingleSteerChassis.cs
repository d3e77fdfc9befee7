using System;

namespace CommonUsage.Chassis
{
    /// <summary>
    /// A chassis driven and steered by one steer wheel. Its control point sits on the wheel, and
    /// the control point's Theta is the steer angle (degrees). Sent speeds are ramped.
    /// </summary>
    public class SingleSteerChassis : AbstractChassis
    {
        private SteerWheel _steerWheel;

        public void SetSteerWheel(SteerWheel wheel)
        {
            _steerWheel = wheel;
        }

        public SteerWheel GetSteerWheel()
        {
            return _steerWheel;
        }

        public override void Initialize()
        {
            GeometricControlPoints.Add(new GeometricControlPoint(_steerWheel.Position));
            Valid = true;
        }

        public override void Visualize()
        {
        }

        public override void AfterDirectionChanged()
        {
        }

        /// <summary>
        /// The wheel's speed along its angle gives Vx, and its sideways part over the wheel's X
        /// offset gives the turn rate Vw in degrees/s.
        /// </summary>
        public override CarSpeed GetCarSpeed(bool isActual = false)
        {
            var v = isActual ? _steerWheel.ReadSpeed() : _steerWheel.GetSendSpeed();
            var th = (isActual ? _steerWheel.ReadAngle() : _steerWheel.GetSendAngle()) / 180 * Math.PI;
            return new CarSpeed
            {
                Vx = (float)(v * Math.Cos(th)),
                Vy = 0f,
                Vw = (float)(v * Math.Sin(th) / (_steerWheel.Position.X / 1000) / Math.PI * 180)
            };
        }

        protected override void DefineGeometricWheelComputation(float speed)
        {
            if (!GoingActive) LastMoveTime = DateTime.Now;
            SendSteerMotion(speed, GeometricControlPoints[0].Theta);
            GoingActive = true;
            RotatingActive = false;
        }

        public override void PredefinedDriveStop()
        {
            if (!Valid) return;
            _steerWheel.WriteSpeed(0);
            GoingActive = false;
            RotatingActive = false;
        }

        /// <summary>
        /// Turns about the chassis origin: the wheel stands across its radius at 90 degrees and
        /// drives at the rate times its X offset.
        /// </summary>
        public override bool ComputeRotateWheels(float rotSpeed)
        {
            if (!RotatingActive) LastMoveTime = DateTime.Now;
            SendSteerMotion((float)(rotSpeed / 180 * Math.PI * _steerWheel.Position.X / 1000), 90);
            GoingActive = false;
            RotatingActive = true;
            return true;
        }

        public override float CalculateTurningSpeedDecayFac(float turn)
        {
            return 1.0f - (Math.Min(turn, MaxTurnThreshold) / MaxTurnThreshold) * MinTurnSpeedFac;
        }

        /// <summary>
        /// Sets the steer angle at once and moves the wheel speed toward speed by at most
        /// AccPerSecond (growing) or DeAccPerSecond (shrinking) times the elapsed time, which is
        /// deltaTime or else the time since the last command.
        /// </summary>
        public void SendSteerMotion(float speed, float angle, TimeSpan? deltaTime = null)
        {
            var sent = _steerWheel.GetSendSpeed();
            var acc = Math.Abs(speed) > Math.Abs(sent) ? AccPerSecond : DeAccPerSecond;
            var step = acc * (float)(deltaTime ?? DateTime.Now - LastMoveTime).TotalSeconds;
            _steerWheel.WriteAngle(angle);
            _steerWheel.WriteSpeed(sent + Math.Clamp(speed - sent, -step, step));
            LastMoveTime = DateTime.Now;
        }
    }
}
