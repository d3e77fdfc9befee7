using MultiWheelC.StateEstimation;
using MultiWheelC.Trajectory;

namespace MultiWheelC.Control.Abstractions;

/// <summary>
/// 横向控制器：由跟踪上下文计算前后GCP转角。
/// </summary>
public interface ILateralController
{
    LateralControlCommand Compute(PathTrackingContext context);

    void Reset();
}

/// <summary>
/// 纵向控制器：由跟踪上下文计算车体速度。
/// </summary>
public interface ILongitudinalController
{
    double ComputeSpeedMetersPerSecond(PathTrackingContext context);

    void Reset();
}

/// <summary>
/// 前后GCP转角命令，单位为弧度。
/// </summary>
public readonly struct LateralControlCommand
{
    public LateralControlCommand(double frontGcpAngleRadians, double rearGcpAngleRadians)
    {
        FrontGcpAngleRadians = frontGcpAngleRadians;
        RearGcpAngleRadians = rearGcpAngleRadians;
    }

    public double FrontGcpAngleRadians { get; }
    public double RearGcpAngleRadians { get; }
}

/// <summary>
/// 一个控制周期内横向、纵向控制器共用的输入。
/// </summary>
/// <remarks>
/// The errors are the projection's own, so their signs are the ones the projector defines. The
/// actual longitudinal speed is the body velocity along the motion direction, signed: negative
/// while the vehicle moves against it.
/// </remarks>
public readonly struct PathTrackingContext
{
    public PathTrackingContext(
        VehicleState vehicleState,
        TrajectoryProjection projection,
        double controlReferenceSpeedMetersPerSecond,
        double feedforwardCurvaturePerMeter,
        double deltaTimeSeconds,
        double motionDirectionInBodyRadians)
    {
        LateralErrorMeters = projection.LateralErrorMeters;
        HeadingErrorRadians = projection.HeadingErrorRadians;
        ControlReferenceSpeedMetersPerSecond = controlReferenceSpeedMetersPerSecond;
        FeedforwardCurvaturePerMeter = feedforwardCurvaturePerMeter;
        DeltaTimeSeconds = deltaTimeSeconds;
        HasValidVelocityEstimate = vehicleState.HasValidVelocityEstimate;
        ActualLongitudinalSpeedMetersPerSecond =
            System.Math.Cos(motionDirectionInBodyRadians) * vehicleState.TwistInBody.VxMetersPerSecond
            + System.Math.Sin(motionDirectionInBodyRadians) * vehicleState.TwistInBody.VyMetersPerSecond;
    }

    public double LateralErrorMeters { get; }
    public double HeadingErrorRadians { get; }
    public double ControlReferenceSpeedMetersPerSecond { get; }
    public double FeedforwardCurvaturePerMeter { get; }
    public double DeltaTimeSeconds { get; }
    public bool HasValidVelocityEstimate { get; }
    public double ActualLongitudinalSpeedMetersPerSecond { get; }
}
