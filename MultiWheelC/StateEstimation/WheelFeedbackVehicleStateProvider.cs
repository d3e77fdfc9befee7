/*
 * Builds a vehicle state from a base provider's world pose and yaw rate plus longitudinal and
 * lateral body speeds read from the steering-wheel chassis. The two chassis speeds are filtered
 * and rotated into the world frame. Each TryGetState call reads the base state first. Only if that
 * succeeds does it read the chassis, step the filters and refresh a set of diagnostic values.
 * Filter timing comes from a private stopwatch read on each such call, so the filter step is the
 * time between those calls, not the base sample spacing. One lock guards the filters, the timing
 * fields and the diagnostics, so state reads, diagnostic reads and Reset never interleave.
 */
using System;
using System.Diagnostics;
using CommonUsage.Chassis;
using GallaZa.Shared;

namespace MultiWheelC.StateEstimation
{
    /// <summary>
    /// 舵轮专用车体速度状态源：位置、航向仍来自基础状态源，车体速度来自电机反馈。
    ///
    /// 该类不创建新的定位时间戳，也不通过微分运动模型替代位姿；它只把已经由
    /// <see cref="MultiWheelChassis"/> 正解得到的车体速度附加到世界位姿上。
    /// 角速度沿用基础状态源的值。正解后的纵向、横向速度再经一阶低通滤波，
    /// 避免电机侧估计噪声直接进入路径跟踪控制器。
    /// </summary>
    public sealed class WheelFeedbackVehicleStateProvider : IVehicleStateProvider
    {
        public const double DefaultVelocityFilterTimeConstantSeconds = 0.10;

        private readonly IVehicleStateProvider _poseProvider;
        private readonly MultiWheelChassis _chassis;
        private readonly FirstOrderLowPassFilter _longitudinalSpeedFilter;
        private readonly FirstOrderLowPassFilter _lateralSpeedFilter;
        /// <summary>
        /// Together with _previousTimestampSeconds, this tracks the last stopwatch reading used for
        /// a filter step. Reset clears it so the next read seeds the filters.
        /// </summary>
        private bool _hasPreviousTimestamp;
        private double _previousTimestampSeconds;
        /// <summary>
        /// Started at construction and restarted by Reset. Its readings serve only as filter timing
        /// and never replace the base state's timestamp.
        /// </summary>
        private readonly Stopwatch _wheelSpeedClock = Stopwatch.StartNew();
        private readonly object _syncRoot = new object();
        /// <summary>
        /// False until the first read that reaches the filter update, and false again after Reset.
        /// TryGetLatestVelocityDiagnostics returns this flag.
        /// </summary>
        private bool _hasVelocityDiagnostics;
        private double _latestDetourBodyVxMetersPerSecond;
        private bool _latestDetourVelocityValid;
        private double _latestRawWheelBodyVxMetersPerSecond;
        private double _latestFilteredWheelBodyVxMetersPerSecond;
        private double _latestRawWheelBodyVyMetersPerSecond;
        private double _latestFilteredWheelBodyVyMetersPerSecond;
        private bool _latestWheelVelocityValid;

        public string LastFailureReason { get; private set; } = string.Empty;

        public WheelFeedbackVehicleStateProvider(IVehicleStateProvider poseProvider, MultiWheelChassis chassis)
            : this(poseProvider, chassis, DefaultVelocityFilterTimeConstantSeconds)
        {
        }

        public WheelFeedbackVehicleStateProvider(IVehicleStateProvider poseProvider, MultiWheelChassis chassis, double velocityFilterTimeConstantSeconds)
        {
            _poseProvider = poseProvider ?? throw new ArgumentNullException("poseProvider");
            _chassis = chassis ?? throw new ArgumentNullException("chassis");
            _longitudinalSpeedFilter = new FirstOrderLowPassFilter(velocityFilterTimeConstantSeconds);
            _lateralSpeedFilter = new FirstOrderLowPassFilter(velocityFilterTimeConstantSeconds);
        }

        public bool TryGetState(out VehicleState state)
        {
            lock (_syncRoot)
            {
            VehicleState detourState;
            // A base failure returns before the chassis is read, so the filters and diagnostics
            // keep their previous values.
            if (!_poseProvider.TryGetState(out detourState))
            {
                state = default(VehicleState);
                LastFailureReason = "基础位姿状态源暂时不可用。";
                return false;
            }

            try
            {
                // Any exception from this read, or from the finiteness checks on vx and vy below,
                // is caught and becomes a failure reason that carries the exception message.
                AbstractChassis.CarSpeed wheelBodySpeed = ((AbstractChassis)_chassis).GetCarSpeed(true);
                double rawVxMetersPerSecond = wheelBodySpeed.Vx;
                double rawVyMetersPerSecond = wheelBodySpeed.Vy;
                NumericGuard.EnsureFinite(rawVxMetersPerSecond, "电机反馈车体纵向速度");
                NumericGuard.EnsureFinite(rawVyMetersPerSecond, "电机反馈车体横向速度");
                double timestampSeconds = _wheelSpeedClock.Elapsed.TotalSeconds;
                double filteredVxMetersPerSecond;
                double filteredVyMetersPerSecond;
                bool hasValidVelocityEstimate;
                UpdateBodyVelocityFilters(rawVxMetersPerSecond, rawVyMetersPerSecond, timestampSeconds, out filteredVxMetersPerSecond, out filteredVyMetersPerSecond, out hasValidVelocityEstimate);
                // Diagnostics are overwritten only after the filter update has run, so after a
                // failed call they still describe the last good read.
                _latestDetourBodyVxMetersPerSecond = detourState.TwistInBody.VxMetersPerSecond;
                _latestDetourVelocityValid = detourState.HasValidVelocityEstimate;
                _latestRawWheelBodyVxMetersPerSecond = rawVxMetersPerSecond;
                _latestFilteredWheelBodyVxMetersPerSecond = filteredVxMetersPerSecond;
                _latestRawWheelBodyVyMetersPerSecond = rawVyMetersPerSecond;
                _latestFilteredWheelBodyVyMetersPerSecond = filteredVyMetersPerSecond;
                _latestWheelVelocityValid = hasValidVelocityEstimate;
                _hasVelocityDiagnostics = true;
                // Omega comes from the base state because the chassis read supplies only vx and vy
                // here.
                Twist2D wheelBodyTwist = new Twist2D(
                    filteredVxMetersPerSecond,
                    filteredVyMetersPerSecond,
                    detourState.TwistInBody.OmegaRadiansPerSecond);
                Twist2D worldTwist = FrameTransform2D.TransformTwistAtSamePoint(detourState.PoseInWorld, wheelBodyTwist);
                // The validity flag comes from the wheel filter, not the base state. The first
                // read after construction or Reset is therefore reported invalid even when the
                // base estimate was valid.
                state = new VehicleState(detourState.SampleTimestampSeconds, detourState.PoseInWorld, worldTwist, hasValidVelocityEstimate);
                LastFailureReason = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                state = default(VehicleState);
                LastFailureReason = "舵轮电机反馈车体速度解算失败：" + exception.Message;
                return false;
            }
            }
        }

        /// <summary>
        /// All seven outputs are copied under the same lock, so they always come from a single
        /// read. Before any successful read, or after Reset, they are zero or false and the method
        /// returns false.
        /// </summary>
        public bool TryGetLatestVelocityDiagnostics(
            out double detourBodyVxMetersPerSecond,
            out bool detourVelocityValid,
            out double rawWheelBodyVxMetersPerSecond,
            out double filteredWheelBodyVxMetersPerSecond,
            out double rawWheelBodyVyMetersPerSecond,
            out double filteredWheelBodyVyMetersPerSecond,
            out bool wheelVelocityValid)
        {
            lock (_syncRoot)
            {
                detourBodyVxMetersPerSecond = _latestDetourBodyVxMetersPerSecond;
                detourVelocityValid = _latestDetourVelocityValid;
                rawWheelBodyVxMetersPerSecond = _latestRawWheelBodyVxMetersPerSecond;
                filteredWheelBodyVxMetersPerSecond = _latestFilteredWheelBodyVxMetersPerSecond;
                rawWheelBodyVyMetersPerSecond = _latestRawWheelBodyVyMetersPerSecond;
                filteredWheelBodyVyMetersPerSecond = _latestFilteredWheelBodyVyMetersPerSecond;
                wheelVelocityValid = _latestWheelVelocityValid;
                return _hasVelocityDiagnostics;
            }
        }

        public void Reset()
        {
            lock (_syncRoot)
            {
                _longitudinalSpeedFilter.Reset();
                _lateralSpeedFilter.Reset();
                // Restarting the clock and clearing the previous timestamp makes the next read
                // seed the filters with its raw speeds.
                _wheelSpeedClock.Restart();
                _hasPreviousTimestamp = false;
                _previousTimestampSeconds = 0.0;
                _hasVelocityDiagnostics = false;
                _latestDetourBodyVxMetersPerSecond = 0.0;
                _latestDetourVelocityValid = false;
                _latestRawWheelBodyVxMetersPerSecond = 0.0;
                _latestFilteredWheelBodyVxMetersPerSecond = 0.0;
                _latestRawWheelBodyVyMetersPerSecond = 0.0;
                _latestFilteredWheelBodyVyMetersPerSecond = 0.0;
                _latestWheelVelocityValid = false;
                LastFailureReason = string.Empty;
            }
        }

        /// <summary>
        /// Example: stopwatch readings of 1.00 s and 1.02 s give a 0.02 s filter step. The first
        /// reading, or one that does not increase, instead reseeds each filter at the raw speed and
        /// returns that speed unfiltered with the estimate marked invalid.
        /// </summary>
        private void UpdateBodyVelocityFilters(
            double rawBodyVxMetersPerSecond,
            double rawBodyVyMetersPerSecond,
            double timestampSeconds,
            out double filteredBodyVxMetersPerSecond,
            out double filteredBodyVyMetersPerSecond,
            out bool hasValidWheelSpeedEstimate)
        {
            NumericGuard.EnsureFiniteNonNegative(timestampSeconds, "timestampSeconds");
            if (!_hasPreviousTimestamp)
            {
                _longitudinalSpeedFilter.Reset(rawBodyVxMetersPerSecond);
                _lateralSpeedFilter.Reset(rawBodyVyMetersPerSecond);
                _previousTimestampSeconds = timestampSeconds;
                _hasPreviousTimestamp = true;
                hasValidWheelSpeedEstimate = false;
                filteredBodyVxMetersPerSecond = rawBodyVxMetersPerSecond;
                filteredBodyVyMetersPerSecond = rawBodyVyMetersPerSecond;
                return;
            }

            double deltaTimeSeconds = timestampSeconds - _previousTimestampSeconds;
            // The reading is stored before the check, so even a non-positive step moves the
            // reference forward for the next call.
            _previousTimestampSeconds = timestampSeconds;
            if (deltaTimeSeconds <= 0.0)
            {
                _longitudinalSpeedFilter.Reset(rawBodyVxMetersPerSecond);
                _lateralSpeedFilter.Reset(rawBodyVyMetersPerSecond);
                hasValidWheelSpeedEstimate = false;
                filteredBodyVxMetersPerSecond = rawBodyVxMetersPerSecond;
                filteredBodyVyMetersPerSecond = rawBodyVyMetersPerSecond;
                return;
            }

            hasValidWheelSpeedEstimate = true;
            filteredBodyVxMetersPerSecond = _longitudinalSpeedFilter.Update(rawBodyVxMetersPerSecond, deltaTimeSeconds);
            filteredBodyVyMetersPerSecond = _lateralSpeedFilter.Update(rawBodyVyMetersPerSecond, deltaTimeSeconds);
        }
    }
}
