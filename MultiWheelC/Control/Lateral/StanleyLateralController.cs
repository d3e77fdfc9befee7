/*
 * Turns one frame of path-tracking data into a front and a rear steering angle. The constructor
 * checks and stores the gains, limits and control-point radius once. Compute then takes the speed,
 * lateral error, heading error and feedforward curvature from each context. It picks a gain speed
 * and a travel direction through private helpers, clamps the two error terms, and mixes them into
 * a common and a differential mode. Nothing carries over between calls, so Reset has nothing to
 * clear.
 */
using System;
using MultiWheelC.Control.Abstractions;

namespace MultiWheelC.Control.Lateral
{
    /// <summary>
    /// Stanley横向控制器。
    ///
    /// 由横向误差、航向误差和路径曲率前馈计算前后两组转向角：交叉跟踪项作为
    /// 前后共同转向分量，曲率前馈与航向修正作为前后差动转向分量。各项都按
    /// 行驶方向取符号，因此前进和后退都能使用同一控制律。
    /// </summary>
    public sealed class StanleyLateralController : ILateralController
    {
        /// <summary>
        /// Every numeric argument is checked before any property is set, so a rejected value throws
        /// ArgumentOutOfRangeException and no instance is built. A gain of zero switches its term
        /// off. Both limits default to 10 degrees, about 0.175 rad.
        /// </summary>
        public StanleyLateralController(
            double controlPointRadiusMeters,
            double crossTrackGainPerSecond,
            double headingErrorGain,
            double minimumSpeedMetersPerSecond,
            bool useActualSpeedForGain = true,
            double maximumCrossTrackCorrectionRadians = 10.0 * Math.PI / 180.0,
            double maximumHeadingCorrectionRadians = 10.0 * Math.PI / 180.0)
        {
            EnsureFinitePositive(controlPointRadiusMeters, "controlPointRadiusMeters");
            EnsureFiniteNonNegative(crossTrackGainPerSecond, "crossTrackGainPerSecond");
            EnsureFiniteNonNegative(headingErrorGain, "headingErrorGain");
            EnsureFinitePositive(minimumSpeedMetersPerSecond, "minimumSpeedMetersPerSecond");
            EnsureFinitePositive(maximumCrossTrackCorrectionRadians, "maximumCrossTrackCorrectionRadians");
            EnsureFinitePositive(maximumHeadingCorrectionRadians, "maximumHeadingCorrectionRadians");

            ControlPointRadiusMeters = controlPointRadiusMeters;
            CrossTrackGainPerSecond = crossTrackGainPerSecond;
            HeadingErrorGain = headingErrorGain;
            MinimumSpeedMetersPerSecond = minimumSpeedMetersPerSecond;
            UseActualSpeedForGain = useActualSpeedForGain;
            MaximumCrossTrackCorrectionRadians = maximumCrossTrackCorrectionRadians;
            MaximumHeadingCorrectionRadians = maximumHeadingCorrectionRadians;
        }

        /// <summary>
        /// The radius scales curvature inside atan and is not clamped. For example, curvature 0.5
        /// 1/m with radius 1 m gives atan(0.5) ≈ 0.46 rad of differential steering.
        /// </summary>
        public double ControlPointRadiusMeters { get; }

        public double CrossTrackGainPerSecond { get; }

        public double HeadingErrorGain { get; }

        public double MinimumSpeedMetersPerSecond { get; }

        /// <summary>
        /// When this is false, the reference speed scales the cross-track term even if a valid
        /// measured speed exists.
        /// </summary>
        public bool UseActualSpeedForGain { get; }

        public double MaximumCrossTrackCorrectionRadians { get; }

        public double MaximumHeadingCorrectionRadians { get; }

        public LateralControlCommand Compute(PathTrackingContext context)
        {
            // The speed has a lower bound so the cross-track term atan(k·e/v) stays finite and
            // does not saturate at very low or zero speed.
            double speedForGain = Math.Max(
                Math.Abs(SelectSpeedForGain(context)),
                MinimumSpeedMetersPerSecond);
            // The direction follows the reference speed sign, then the measured speed sign, and
            // defaults to forward when both are near zero.
            double travelDirection = SelectTravelDirection(context);

            // 航向修正和曲率前馈随行驶方向反号；横向误差已按行驶方向量取（TrajectoryProjector），交叉跟踪不再反号。
            double trajectoryCurvatureCorrection = travelDirection * Math.Atan(
                context.FeedforwardCurvaturePerMeter * ControlPointRadiusMeters);
            // Example: k=1, e=0.2 m, v=0.5 m/s gives atan(0.4) ≈ 0.38 rad, which is then clamped
            // to the default limit of about 0.175 rad.
            double crossTrackSteering = ClampSymmetric(
                Math.Atan(CrossTrackGainPerSecond * context.LateralErrorMeters / speedForGain),
                MaximumCrossTrackCorrectionRadians);
            // Unlike the cross-track term this is linear before clamping. For example, gain 1 and
            // error 0.3 rad give 0.3, which is clamped to about 0.175 rad by default.
            double headingCorrection = ClampSymmetric(
                HeadingErrorGain * context.HeadingErrorRadians,
                MaximumHeadingCorrectionRadians);

            // The cross-track term steers front and rear the same way, which moves the vehicle
            // sideways; the heading and curvature terms steer them in opposite directions, which
            // turns it.
            double commonSteeringMode = crossTrackSteering;
            // For example, driving forward with a curvature term of 0.1 rad and a heading term of
            // 0.05 rad gives 0.15. With a common mode of 0.02 the result is front 0.17 and rear
            // -0.13.
            double differentialSteeringMode =
                trajectoryCurvatureCorrection +
                travelDirection * headingCorrection;
            // The front angle is common plus differential, and the rear angle is common minus
            // differential.
            return new LateralControlCommand(
                commonSteeringMode + differentialSteeringMode,
                commonSteeringMode - differentialSteeringMode);
        }

        public void Reset()
        {
            // Stanley控制器只使用当前帧参考线推导出的横向误差和航向误差，不持有时间积分状态。
        }

        /// <summary>
        /// Compute takes the absolute value of the result, so only the magnitude of the chosen
        /// speed matters here, not its sign.
        /// </summary>
        private double SelectSpeedForGain(PathTrackingContext context)
        {
            if (UseActualSpeedForGain && context.HasValidVelocityEstimate)
            {
                return context.ActualLongitudinalSpeedMetersPerSecond;
            }

            return context.ControlReferenceSpeedMetersPerSecond;
        }

        private static double SelectTravelDirection(PathTrackingContext context)
        {
            // Magnitudes at or below 1e-6 count as standing still, so noise around zero does not
            // flip the direction. Math.Sign returns an int that is widened to ±1.0.
            if (Math.Abs(context.ControlReferenceSpeedMetersPerSecond) > 1e-6)
            {
                return Math.Sign(context.ControlReferenceSpeedMetersPerSecond);
            }

            if (context.HasValidVelocityEstimate &&
                Math.Abs(context.ActualLongitudinalSpeedMetersPerSecond) > 1e-6)
            {
                return Math.Sign(context.ActualLongitudinalSpeedMetersPerSecond);
            }

            return 1.0;
        }

        private static double ClampSymmetric(double value, double maximumAbsoluteValue)
        {
            // The bound is assumed non-negative. Every caller passes a limit that the constructor
            // has already required to be positive.
            return Math.Max(-maximumAbsoluteValue, Math.Min(maximumAbsoluteValue, value));
        }

        private static void EnsureFinitePositive(double value, string parameterName)
        {
            EnsureFinite(value, parameterName);
            // Zero is rejected as well as negatives. A minimum speed of zero could let the
            // cross-track division in Compute divide by zero.
            if (value <= 0.0)
            {
                throw new ArgumentOutOfRangeException(parameterName, "Stanley控制器的几何尺寸、速度和角度限制必须是正有限值。");
            }
        }

        private static void EnsureFiniteNonNegative(double value, string parameterName)
        {
            EnsureFinite(value, parameterName);
            if (value < 0.0)
            {
                throw new ArgumentOutOfRangeException(parameterName, "Stanley控制增益必须是非负有限值。");
            }
        }

        private static void EnsureFinite(double value, string parameterName)
        {
            // This runs first because NaN fails every comparison, so it would pass the range
            // checks that follow.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, "Stanley控制参数必须是有限值。");
            }
        }
    }
}
