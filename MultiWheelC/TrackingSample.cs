/*
 * Holds one post-processing record of a tracking run: time since start, a Detour pose, the
 * commanded velocities, and optional groups of processed state, control reference errors, velocity
 * estimates, per-wheel steering angles and Gcp angles. It is a mutable holder with public fields
 * and no logic.
 */
using GallaZa.Shared;
using MultiWheelC.Trajectory;
using MultiWheelC;

namespace MultiWheelC
{
    /// <summary>HIL 后处理样本。记录偏角、启动后时间和控制命令，便于生成时间敏感的测试报告。</summary>
    public sealed class TrackingSample
    {
        public double ElapsedSeconds;
        public double DetourX;
        public double DetourY;
        public double DetourTheta;
        /// <summary>
        /// Command values are float, while every other number here is double.
        /// </summary>
        public float CommandSpeed;
        public float CommandVx;
        public float CommandVy;
        public float CommandAngularSpeed;
        /// <summary>
        /// Each Has... flag precedes the group it describes; nothing in this class ties a flag to
        /// its group's values, so code that fills a group must set the flag itself.
        /// </summary>
        public bool HasProcessedState;
        public double StateTimestampSeconds;
        public double StateXmeters;
        public double StateYMeters;
        public double StateYawRadians;
        public double StateWorldVxMetersPerSecond;
        public double StateWorldVyMetersPerSecond;
        public double StateBodyVxMetersPerSecond;
        public double StateBodyVyMetersPerSecond;
        public double StateAngularSpeedRadiansPerSecond;
        public bool StateVelocityEstimateValid;
        public bool HasControlReference;
        public double ControlReferenceArcLengthMeters;
        public double ControlReferenceSpeedMetersPerSecond;
        public double ControlLateralErrorMeters;
        public double ControlHeadingErrorRadians;
        public double ControlDistanceToTrajectoryMeters;
        public double ControlRemainingDistanceMeters;
        public double CurvaturePreviewDistanceMeters;
        public double FeedforwardCurvaturePerMeter;
        public bool HasVelocityDiagnostics;
        public double DetourEstimatedBodyVxMetersPerSecond;
        public bool DetourVelocityEstimateValid;
        public double WheelFeedbackRawBodyVxMetersPerSecond;
        public double WheelFeedbackFilteredBodyVxMetersPerSecond;
        public double WheelFeedbackRawBodyVyMetersPerSecond;
        public double WheelFeedbackFilteredBodyVyMetersPerSecond;
        public bool WheelFeedbackVelocityEstimateValid;
        public bool HasSteeringDiagnostics;
        /// <summary>
        /// Steering angles in this group are in degrees, unlike the yaw and Gcp fields, which are
        /// in radians.
        /// </summary>
        public double TargetSteerLeftFrontDegrees;
        public double TargetSteerLeftRearDegrees;
        public double TargetSteerRightFrontDegrees;
        public double TargetSteerRightRearDegrees;
        public double ActualSteerLeftFrontDegrees;
        public double ActualSteerLeftRearDegrees;
        public double ActualSteerRightFrontDegrees;
        public double ActualSteerRightRearDegrees;
        public bool HasGcpCommand;
        public double RequestedFrontGcpAngleRadians;
        public double RequestedRearGcpAngleRadians;
        public double SentFrontGcpAngleRadians;
        public double SentRearGcpAngleRadians;
        public bool FrontGcpRateLimitActive;
        public bool RearGcpRateLimitActive;
        public double CommandFrontGcpAngleRadians;
        public double CommandRearGcpAngleRadians;
    }
}
