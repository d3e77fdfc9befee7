/*
 * Turns the context's reference speed into a longitudinal speed command, adding a PID correction
 * based on the gap between the reference and the measured speed. Each call takes the first
 * matching path: zero output for a near-zero reference, a clamped pass-through when there is no
 * valid velocity estimate, a clamped pass-through inside the error deadband, or the PID path. Each
 * of the three early paths resets the PID, so no integral or derivative history carries into a
 * later PID cycle. The PID output bounds are recomputed on every call from the sign of the
 * reference.
 */
using System;
using MultiWheelC.Control.Abstractions;
using MultiWheelC.Control.Common;

namespace MultiWheelC.Control.Longitudinal
{
    /// <summary>
    /// 前馈参考速度加PID误差速度修正的纵向控制器。
    ///
    /// PID修正以误差速度表示，与参考速度前馈按代数和叠加，并被限制在与参考速度
    /// 同向的最大命令速度区间内。参考速度接近零时输出零；没有有效速度估计或
    /// 速度误差处于死区内时复位PID，直接输出限幅后的参考速度。
    /// </summary>
    public sealed class PidLongitudinalController : ILongitudinalController
    {
        /// <summary>
        /// A reference at or below this magnitude returns exactly 0.0, whatever the measured speed.
        /// </summary>
        private const double ReferenceStopDeadbandMetersPerSecond = 1e-6;

        private readonly PidController _feedbackPid;

        public PidLongitudinalController(
            double proportionalGain,
            double integralGainPerSecond,
            double derivativeGainSeconds,
            double maximumIntegralCorrectionMetersPerSecond,
            double maximumCommandSpeedMetersPerSecond,
            double speedErrorDeadbandMetersPerSecond = 0.025)
        {
            EnsureFinitePositive(maximumCommandSpeedMetersPerSecond, "maximumCommandSpeedMetersPerSecond");
            EnsureFiniteNonNegative(speedErrorDeadbandMetersPerSecond, "speedErrorDeadbandMetersPerSecond");
            // This instance is created once and owned here. FeedbackPid exposes the same instance,
            // and the Last* properties read its most recent outputs.
            _feedbackPid = new PidController(
                proportionalGain,
                integralGainPerSecond,
                derivativeGainSeconds,
                maximumIntegralCorrectionMetersPerSecond,
                true);
            MaximumCommandSpeedMetersPerSecond = maximumCommandSpeedMetersPerSecond;
            SpeedErrorDeadbandMetersPerSecond = speedErrorDeadbandMetersPerSecond;
        }

        public double MaximumCommandSpeedMetersPerSecond { get; }

        public PidController FeedbackPid
        {
            get { return _feedbackPid; }
        }

        public double SpeedErrorDeadbandMetersPerSecond { get; }

        public double LastSpeedErrorMetersPerSecond
        {
            get { return _feedbackPid.LastError; }
        }

        public double LastProportionalCorrectionMetersPerSecond
        {
            get { return _feedbackPid.LastProportionalOutput; }
        }

        public double LastIntegralCorrectionMetersPerSecond
        {
            get { return _feedbackPid.LastIntegralOutput; }
        }

        public double LastDerivativeCorrectionMetersPerSecond
        {
            get { return _feedbackPid.LastDerivativeOutput; }
        }

        public double ComputeSpeedMetersPerSecond(PathTrackingContext context)
        {
            double referenceSpeedMetersPerSecond = context.ControlReferenceSpeedMetersPerSecond;
            if (Math.Abs(referenceSpeedMetersPerSecond) <= ReferenceStopDeadbandMetersPerSecond)
            {
                Reset();
                return 0.0;
            }

            if (!context.HasValidVelocityEstimate)
            {
                Reset();
                // Clamped to ±MaximumCommandSpeedMetersPerSecond. Example: reference 1.5 with
                // maximum 1.2 yields 1.2.
                return LimitReferenceSpeed(referenceSpeedMetersPerSecond);
            }

            // Example: reference 0.50, measured 0.48 and the default deadband 0.025 give a 0.02
            // gap inside the deadband, so the PID resets and 0.50 is returned.
            if (Math.Abs(referenceSpeedMetersPerSecond - context.ActualLongitudinalSpeedMetersPerSecond)
                <= SpeedErrorDeadbandMetersPerSecond)
            {
                Reset();
                return LimitReferenceSpeed(referenceSpeedMetersPerSecond);
            }

            // 速度修正的范围使参考速度与修正之和保持在与参考速度同向的最大命令速度区间内。
            double minimumCorrection;
            double maximumCorrection;
            GetCorrectionOutputRange(referenceSpeedMetersPerSecond, out minimumCorrection, out maximumCorrection);
            double speedCorrectionMetersPerSecond = _feedbackPid.Update(
                referenceSpeedMetersPerSecond,
                context.ActualLongitudinalSpeedMetersPerSecond,
                context.DeltaTimeSeconds,
                minimumCorrection,
                maximumCorrection);

            // No second clamp is applied here; the command range rests on the bounds passed to
            // Update.
            return referenceSpeedMetersPerSecond + speedCorrectionMetersPerSecond;
        }

        public void Reset()
        {
            _feedbackPid.Reset();
        }

        /// <summary>
        /// For a positive reference r the bounds are [-r, max - r], so r plus the correction lies
        /// in [0, max]. Example: r 0.5 and max 1.2 limit the correction to [-0.5, 0.7]. A zero or
        /// negative reference mirrors this to keep the sum in [-max, 0].
        /// </summary>
        private void GetCorrectionOutputRange(
            double referenceSpeedMetersPerSecond,
            out double minimumCorrectionMetersPerSecond,
            out double maximumCorrectionMetersPerSecond)
        {
            if (referenceSpeedMetersPerSecond > 0.0)
            {
                minimumCorrectionMetersPerSecond = -referenceSpeedMetersPerSecond;
                maximumCorrectionMetersPerSecond = MaximumCommandSpeedMetersPerSecond - referenceSpeedMetersPerSecond;
                return;
            }

            minimumCorrectionMetersPerSecond = -MaximumCommandSpeedMetersPerSecond - referenceSpeedMetersPerSecond;
            maximumCorrectionMetersPerSecond = -referenceSpeedMetersPerSecond;
        }

        private double LimitReferenceSpeed(double referenceSpeedMetersPerSecond)
        {
            return Math.Max(
                -MaximumCommandSpeedMetersPerSecond,
                Math.Min(MaximumCommandSpeedMetersPerSecond, referenceSpeedMetersPerSecond));
        }

        /// <summary>
        /// Only the maximum command speed is checked here. The gains and the integral limit reach
        /// PidController without checks in this class.
        /// </summary>
        private static void EnsureFinitePositive(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0)
            {
                throw new ArgumentOutOfRangeException(parameterName, "纵向控制器最大命令速度必须是正有限值。");
            }
        }

        private static void EnsureFiniteNonNegative(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
            {
                throw new ArgumentOutOfRangeException(parameterName, "纵向控制器速度误差死区必须是非负有限值。");
            }
        }
    }
}
