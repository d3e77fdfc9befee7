/*
 * Estimates a world-frame velocity by differencing consecutive pose samples and smoothing each
 * component through its own first-order low-pass filter. The first sample after construction, or
 * after the parameterless Reset, only seeds the previous pose and returns a zero twist flagged
 * invalid. Later samples return filtered estimates flagged valid. Timestamps must rise strictly
 * from one sample to the next.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.StateEstimation
{
    /// <summary>
    /// 由连续的世界位姿样本差分并低通滤波，估计二维刚体速度。
    /// </summary>
    public sealed class VelocityEstimator2D
    {
        public const double DefaultLinearFilterTimeConstantSeconds = 0.15;
        public const double DefaultAngularFilterTimeConstantSeconds = 0.20;

        /// <summary>
        /// X and Y share the linear time constant and yaw rate uses the angular one. All of them
        /// filter velocities in world axes, not body axes.
        /// </summary>
        private readonly FirstOrderLowPassFilter _worldVelocityXFilter;
        private readonly FirstOrderLowPassFilter _worldVelocityYFilter;
        private readonly FirstOrderLowPassFilter _angularVelocityFilter;
        private bool _hasPreviousSample;
        private Pose2D _previousPoseInWorld;
        private double _previousTimestampSeconds;

        public VelocityEstimator2D()
            : this(DefaultLinearFilterTimeConstantSeconds, DefaultAngularFilterTimeConstantSeconds)
        {
        }

        public VelocityEstimator2D(double linearFilterTimeConstantSeconds, double angularFilterTimeConstantSeconds)
        {
            _worldVelocityXFilter = new FirstOrderLowPassFilter(linearFilterTimeConstantSeconds);
            _worldVelocityYFilter = new FirstOrderLowPassFilter(linearFilterTimeConstantSeconds);
            _angularVelocityFilter = new FirstOrderLowPassFilter(angularFilterTimeConstantSeconds);
        }

        public VehicleState Update(Pose2D poseInWorld, double sampleTimestampSeconds)
        {
            NumericGuard.EnsureFinite(poseInWorld, "poseInWorld");
            NumericGuard.EnsureFiniteNonNegative(sampleTimestampSeconds, "sampleTimestampSeconds");
            Pose2D normalizedPose = new Pose2D(poseInWorld.XMeters, poseInWorld.YMeters, AngleMath.NormalizeRadians(poseInWorld.YawRadians));
            if (!_hasPreviousSample)
            {
                return Reset(normalizedPose, sampleTimestampSeconds);
            }

            // The check runs before any state changes, so a rejected sample leaves the previous
            // pose, time and filters as they were.
            double deltaTimeSeconds = sampleTimestampSeconds - _previousTimestampSeconds;
            if (deltaTimeSeconds <= 0.0)
            {
                throw new ArgumentOutOfRangeException("sampleTimestampSeconds", "新定位样本的单调时间戳必须严格大于上一帧。");
            }

            // Example: x moving from 1.00 to 1.02 m over 0.02 s gives a raw vx of 1.0 m/s before
            // filtering.
            double rawVxMetersPerSecond = (normalizedPose.XMeters - _previousPoseInWorld.XMeters) / deltaTimeSeconds;
            double rawVyMetersPerSecond = (normalizedPose.YMeters - _previousPoseInWorld.YMeters) / deltaTimeSeconds;
            // The wrapped shortest yaw difference keeps a crossing of ±π from producing a near-2π
            // jump in the raw rate.
            double rawOmegaRadiansPerSecond = AngleMath.ShortestDifferenceRadians(normalizedPose.YawRadians, _previousPoseInWorld.YawRadians) / deltaTimeSeconds;
            Twist2D filteredTwist = new Twist2D(
                _worldVelocityXFilter.Update(rawVxMetersPerSecond, deltaTimeSeconds),
                _worldVelocityYFilter.Update(rawVyMetersPerSecond, deltaTimeSeconds),
                _angularVelocityFilter.Update(rawOmegaRadiansPerSecond, deltaTimeSeconds));
            _previousPoseInWorld = normalizedPose;
            _previousTimestampSeconds = sampleTimestampSeconds;
            return new VehicleState(sampleTimestampSeconds, normalizedPose, filteredTwist, true);
        }

        /// <summary>
        /// Seeds with the given sample and clears all three filters, so the next Update differences
        /// against this pose.
        /// </summary>
        public VehicleState Reset(Pose2D poseInWorld, double sampleTimestampSeconds)
        {
            NumericGuard.EnsureFinite(poseInWorld, "poseInWorld");
            NumericGuard.EnsureFiniteNonNegative(sampleTimestampSeconds, "sampleTimestampSeconds");
            _previousPoseInWorld = new Pose2D(poseInWorld.XMeters, poseInWorld.YMeters, AngleMath.NormalizeRadians(poseInWorld.YawRadians));
            _previousTimestampSeconds = sampleTimestampSeconds;
            _hasPreviousSample = true;
            _worldVelocityXFilter.Reset();
            _worldVelocityYFilter.Reset();
            _angularVelocityFilter.Reset();
            return new VehicleState(sampleTimestampSeconds, _previousPoseInWorld, Twist2D.Zero, false);
        }

        /// <summary>
        /// Unlike the seeding overload, this forgets the previous sample entirely, so the next
        /// Update seeds again and returns an invalid estimate.
        /// </summary>
        public void Reset()
        {
            _hasPreviousSample = false;
            _previousPoseInWorld = Pose2D.Identity;
            _previousTimestampSeconds = 0.0;
            _worldVelocityXFilter.Reset();
            _worldVelocityYFilter.Reset();
            _angularVelocityFilter.Reset();
        }
    }
}
