/*
 * Turns each Detour cart pose read into a VehicleState for the controller, converting millimetres
 * and degrees to metres and normalized radians. TryGetState runs under one lock and sorts each
 * read against the last accepted pose. A first read or a changed pose after a stationary hold
 * re-seeds VelocityEstimator2D, and an unchanged pose runs a stationary timer that ends in a
 * zero-velocity state. A jump beyond the speed-based bound is ignored and the previous state
 * returned, a pose that disagrees with the velocity prediction re-seeds, and anything else is a
 * normal estimator update. Reset clears the shared baseline so the next read starts over.
 */
using System;
using System.Diagnostics;
using ClumsyCore.Interfaces;
using GallaZa.Shared;

namespace MultiWheelC.StateEstimation;

/// <summary>
/// 读取 Detour 世界坐标姿态，并为控制器周期输出可审计车体状态。
/// </summary>
public sealed class DetourVehicleStateProvider : IVehicleStateProvider
{
    public const double DefaultMaximumLinearSpeedMetersPerSecond = 1.2;
    public const double DefaultMaximumAngularSpeedRadiansPerSecond = 0.7853981633974483;
    public const double DefaultPositionJumpMarginMeters = 0.03;
    public const double DefaultHeadingJumpMarginRadians = 0.08726646259971647;
    public const double DefaultVelocityPositionResidualMeters = 0.04;
    public const double DefaultVelocityHeadingResidualRadians = 0.08726646259971647;
    public const double DefaultStationaryConfirmationSeconds = 0.35;
    private const double MillimetersPerMeter = 1000.0;
    /// <summary>
    /// These tolerances are tiny, so only reads that are practically identical after unit
    /// conversion count as a repeated pose; any real movement, however slow, goes down the motion
    /// path.
    /// </summary>
    private const double PositionEqualityToleranceMeters = 1.0e-9;
    private const double HeadingEqualityToleranceRadians = 1.0e-8;

    private readonly VelocityEstimator2D _velocityEstimator;
    private readonly double _maximumLinearSpeedMetersPerSecond;
    private readonly double _maximumAngularSpeedRadiansPerSecond;
    private readonly double _positionJumpMarginMeters;
    private readonly double _headingJumpMarginRadians;
    private readonly double _velocityPositionResidualMeters;
    private readonly double _velocityHeadingResidualRadians;
    private readonly double _stationaryConfirmationSeconds;
    private readonly object _syncRoot = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// False until the first successful read after construction or Reset, which routes that read to
    /// the seeding path.
    /// </summary>
    private bool _hasAcceptedPose;
    /// <summary>
    /// The accepted pose and timestamp are the baseline for the jump bound, the velocity prediction
    /// and the stationary timer; they do not advance on repeated or rejected reads.
    /// </summary>
    private Pose2D _acceptedPoseInWorld;
    private double _acceptedTimestampSeconds;
    /// <summary>
    /// Returned unchanged by repeated and rejected reads.
    /// </summary>
    private VehicleState _latestState;
    /// <summary>
    /// Set once a repeated pose has lasted the confirmation time; while set, _latestState holds
    /// zero velocity and the next changed pose re-seeds the estimator.
    /// </summary>
    private bool _stationaryHoldActive;

    public DetourVehicleStateProvider()
        : this(
            velocityEstimator: new VelocityEstimator2D(),
            maximumLinearSpeedMetersPerSecond: DefaultMaximumLinearSpeedMetersPerSecond,
            maximumAngularSpeedRadiansPerSecond: DefaultMaximumAngularSpeedRadiansPerSecond,
            positionJumpMarginMeters: DefaultPositionJumpMarginMeters,
            headingJumpMarginRadians: DefaultHeadingJumpMarginRadians,
            velocityPositionResidualMeters: DefaultVelocityPositionResidualMeters,
            velocityHeadingResidualRadians: DefaultVelocityHeadingResidualRadians,
            stationaryConfirmationSeconds: DefaultStationaryConfirmationSeconds)
    {
    }

    /// <summary>
    /// Empty after a fully accepted read or Reset; holds a message when a read was ignored,
    /// re-seeded or failed, although only a failure makes TryGetState return false.
    /// </summary>
    public string LastFailureReason { get; private set; } = "";

    /// <summary>
    /// Margins may be zero, but speeds, residual thresholds and the confirmation time go through
    /// the finite-positive checks; a null estimator throws ArgumentNullException.
    /// </summary>
    public DetourVehicleStateProvider(
        VelocityEstimator2D velocityEstimator,
        double maximumLinearSpeedMetersPerSecond,
        double maximumAngularSpeedRadiansPerSecond,
        double positionJumpMarginMeters,
        double headingJumpMarginRadians,
        double velocityPositionResidualMeters,
        double velocityHeadingResidualRadians,
        double stationaryConfirmationSeconds)
    {
        _velocityEstimator = velocityEstimator ??
                             throw new ArgumentNullException(nameof(velocityEstimator));
        NumericGuard.EnsureFinitePositive(
            maximumLinearSpeedMetersPerSecond,
            nameof(maximumLinearSpeedMetersPerSecond));
        NumericGuard.EnsureFinitePositive(
            maximumAngularSpeedRadiansPerSecond,
            nameof(maximumAngularSpeedRadiansPerSecond));
        NumericGuard.EnsureFiniteNonNegative(
            positionJumpMarginMeters,
            nameof(positionJumpMarginMeters));
        NumericGuard.EnsureFiniteNonNegative(
            headingJumpMarginRadians,
            nameof(headingJumpMarginRadians));
        NumericGuard.EnsureFinitePositive(
            velocityPositionResidualMeters,
            nameof(velocityPositionResidualMeters));
        NumericGuard.EnsureFinitePositive(
            velocityHeadingResidualRadians,
            nameof(velocityHeadingResidualRadians));
        NumericGuard.EnsureFinitePositive(
            stationaryConfirmationSeconds,
            nameof(stationaryConfirmationSeconds));

        _maximumLinearSpeedMetersPerSecond = maximumLinearSpeedMetersPerSecond;
        _maximumAngularSpeedRadiansPerSecond = maximumAngularSpeedRadiansPerSecond;
        _positionJumpMarginMeters = positionJumpMarginMeters;
        _headingJumpMarginRadians = headingJumpMarginRadians;
        _velocityPositionResidualMeters = velocityPositionResidualMeters;
        _velocityHeadingResidualRadians = velocityHeadingResidualRadians;
        _stationaryConfirmationSeconds = stationaryConfirmationSeconds;
    }

    /// <summary>
    /// 按控制器周期原子性读取并滤波当前车体状态。
    /// </summary>
    public bool TryGetState(out VehicleState state)
    {
        lock (_syncRoot)
        {
            try
            {
                Pose2D poseInWorld = ReadDetourPoseInWorld();
                double timestampSeconds = _clock.Elapsed.TotalSeconds;
                if (!_hasAcceptedPose)
                {
                    state = AcceptPoseAfterReset(poseInWorld, timestampSeconds);
                    LastFailureReason = "";
                    return true;
                }

                // Checked before the hold branch so a pose that has not moved keeps the stationary
                // timer or hold running instead of re-seeding.
                if (ArePosesEquivalent(poseInWorld, _acceptedPoseInWorld))
                {
                    state = HandleRepeatedPose(timestampSeconds);
                    LastFailureReason = "";
                    return true;
                }

                // After a hold the accepted timestamp is old and the estimate is zero, so
                // differencing across the stationary interval would give a wrong speed; the
                // estimator is re-seeded at the new pose, skipping the jump check.
                if (_stationaryHoldActive)
                {
                    state = AcceptPoseAfterReset(poseInWorld, timestampSeconds);
                    LastFailureReason = "";
                    return true;
                }

                // Measured from the last accepted pose, not the last read, so the interval keeps
                // growing across repeated or rejected reads.
                double deltaTimeSeconds = timestampSeconds - _acceptedTimestampSeconds;
                if (!IsMotionPlausible(
                        _acceptedPoseInWorld,
                        poseInWorld,
                        deltaTimeSeconds))
                {
                    // The pose is not accepted, so the bound widens each cycle: with 1.2 m/s and
                    // 0.03 m, a 0.5 m jump is ignored until about (0.5 − 0.03) / 1.2 ≈ 0.39 s
                    // after the accepted pose, after which it reaches the velocity check.
                    state = _latestState;
                    LastFailureReason =
                        "Detour位姿变化超过车辆绝对运动边界，本次观测已忽略。";
                    return true;
                }

                if (IsVelocityInnovationAbnormal(poseInWorld, deltaTimeSeconds))
                {
                    state = AcceptPoseAfterReset(poseInWorld, timestampSeconds);
                    LastFailureReason = "Detour位姿偏离速度预测，已重新建立速度估计基准。";
                    return true;
                }

                state = AcceptContinuousPose(poseInWorld, timestampSeconds);
                LastFailureReason = "";
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the read, the guards or the estimator yields a default state
                // and false.
                state = default;
                LastFailureReason = "Detour车辆状态读取失败：" + ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Clears the shared state under the same lock, so the next TryGetState takes the first-read
    /// path.
    /// </summary>
    public void Reset()
    {
        lock (_syncRoot)
        {
            _velocityEstimator.Reset();
            _hasAcceptedPose = false;
            _acceptedPoseInWorld = Pose2D.Identity;
            _acceptedTimestampSeconds = 0.0;
            _latestState = default;
            _stationaryHoldActive = false;
            LastFailureReason = "";
        }
    }

    /// <summary>
    /// The divisions show Detour x and y are taken as millimetres and heading as degrees; each is
    /// checked finite before conversion.
    /// </summary>
    private static Pose2D ReadDetourPoseInWorld()
    {
        Location cartLocation = DetourInterface.getCartLocation();
        NumericGuard.EnsureFinite(cartLocation.x, "DetourX");
        NumericGuard.EnsureFinite(cartLocation.y, "DetourY");
        NumericGuard.EnsureFinite(cartLocation.th, "DetourTheta");

        return new Pose2D(
            cartLocation.x / MillimetersPerMeter,
            cartLocation.y / MillimetersPerMeter,
            AngleMath.NormalizeRadians(AngleMath.DegreesToRadians(cartLocation.th)));
    }

    private VehicleState AcceptContinuousPose(Pose2D poseInWorld, double timestampSeconds)
    {
        _latestState = _velocityEstimator.Update(poseInWorld, timestampSeconds);
        _acceptedPoseInWorld = poseInWorld;
        _acceptedTimestampSeconds = timestampSeconds;
        _stationaryHoldActive = false;
        return _latestState;
    }

    /// <summary>
    /// Restarts the estimator at this pose, returns the state that Reset gives, and marks that a
    /// baseline now exists.
    /// </summary>
    private VehicleState AcceptPoseAfterReset(Pose2D poseInWorld, double timestampSeconds)
    {
        _latestState = _velocityEstimator.Reset(poseInWorld, timestampSeconds);
        _acceptedPoseInWorld = poseInWorld;
        _acceptedTimestampSeconds = timestampSeconds;
        _hasAcceptedPose = true;
        _stationaryHoldActive = false;
        return _latestState;
    }

    private VehicleState HandleRepeatedPose(double timestampSeconds)
    {
        // Repeated reads never advance the accepted time, so this is how long the pose has been
        // unchanged. With 0.35 s, a repeat at 0.2 s returns the previous state with its old
        // velocity and timestamp; the first repeat at or after 0.35 s builds a zero-velocity state
        // stamped with that read's time, and later repeats return that same state.
        double stationaryDurationSeconds = timestampSeconds - _acceptedTimestampSeconds;
        // Detour 可能连续返回相同位姿；持续时间达到静止确认时长后，才输出零速度状态。
        if (!_stationaryHoldActive &&
            stationaryDurationSeconds >= _stationaryConfirmationSeconds)
        {
            _latestState = new VehicleState(
                timestampSeconds,
                _acceptedPoseInWorld,
                Twist2D.Zero,
                hasValidVelocityEstimate: true);
            _stationaryHoldActive = true;
        }

        return _latestState;
    }

    private bool IsMotionPlausible(
        Pose2D startPoseInWorld,
        Pose2D endPoseInWorld,
        double deltaTimeSeconds)
    {
        // A non-positive or non-finite interval counts as implausible, so a changed pose with no
        // elapsed time leaves the previous state in place.
        if (!NumericGuard.IsFinite(deltaTimeSeconds) || deltaTimeSeconds <= 0.0)
            return false;

        double positionChangeMeters = Math.Sqrt(
            (endPoseInWorld.XMeters - startPoseInWorld.XMeters) *
            (endPoseInWorld.XMeters - startPoseInWorld.XMeters) +
            (endPoseInWorld.YMeters - startPoseInWorld.YMeters) *
            (endPoseInWorld.YMeters - startPoseInWorld.YMeters));
        double headingChangeRadians = Math.Abs(AngleMath.ShortestDifferenceRadians(
            endPoseInWorld.YawRadians,
            startPoseInWorld.YawRadians));
        // With dt = 0.05 s and the defaults the position bound is 1.2 × 0.05 + 0.03 = 0.09 m;
        // position and heading must both be within their bounds.
        double positionBoundMeters =
            _maximumLinearSpeedMetersPerSecond * deltaTimeSeconds +
            _positionJumpMarginMeters;
        double headingBoundRadians =
            _maximumAngularSpeedRadiansPerSecond * deltaTimeSeconds +
            _headingJumpMarginRadians;

        return positionChangeMeters <= positionBoundMeters &&
               headingChangeRadians <= headingBoundRadians;
    }

    private bool IsVelocityInnovationAbnormal(
        Pose2D poseInWorld,
        double deltaTimeSeconds)
    {
        if (!_latestState.HasValidVelocityEstimate)
            return false;

        // Constant-velocity prediction from the accepted pose. With vx = 0.5 m/s and dt = 0.1 s
        // the prediction is +0.05 m in x; an observed +0.10 m leaves 0.05 m, above the 0.04 m
        // default, so the estimator is re-seeded. Without a valid estimate no re-seed is forced.
        double predictedXMeters =
            _acceptedPoseInWorld.XMeters +
            _latestState.TwistInWorld.VxMetersPerSecond * deltaTimeSeconds;
        double predictedYMeters =
            _acceptedPoseInWorld.YMeters +
            _latestState.TwistInWorld.VyMetersPerSecond * deltaTimeSeconds;
        double predictedYawRadians = AngleMath.NormalizeRadians(
            _acceptedPoseInWorld.YawRadians +
            _latestState.TwistInWorld.OmegaRadiansPerSecond * deltaTimeSeconds);

        double positionInnovationMeters = Math.Sqrt(
            (poseInWorld.XMeters - predictedXMeters) *
            (poseInWorld.XMeters - predictedXMeters) +
            (poseInWorld.YMeters - predictedYMeters) *
            (poseInWorld.YMeters - predictedYMeters));
        double headingInnovationRadians = Math.Abs(
            AngleMath.ShortestDifferenceRadians(poseInWorld.YawRadians, predictedYawRadians));

        return positionInnovationMeters > _velocityPositionResidualMeters ||
               headingInnovationRadians > _velocityHeadingResidualRadians;
    }

    /// <summary>
    /// Yaw is compared by shortest angular difference, so headings on either side of the
    /// normalization wrap still compare equal.
    /// </summary>
    private static bool ArePosesEquivalent(Pose2D firstPose, Pose2D secondPose)
    {
        return
            Math.Abs(firstPose.XMeters - secondPose.XMeters) <=
                PositionEqualityToleranceMeters &&
            Math.Abs(firstPose.YMeters - secondPose.YMeters) <=
                PositionEqualityToleranceMeters &&
            Math.Abs(AngleMath.ShortestDifferenceRadians(
                firstPose.YawRadians,
                secondPose.YawRadians)) <=
                HeadingEqualityToleranceRadians;
    }
}
