using System;
using GallaZa.Shared;

namespace MultiWheelC.Control.Allocation;

/// <summary>
/// 一条GCP运动命令：带符号的平动速度和前后GCP转角（弧度）。
/// </summary>
public readonly struct GcpMotionCommand
{
    public GcpMotionCommand(double speedMetersPerSecond, double frontAngleRadians, double rearAngleRadians)
    {
        SpeedMetersPerSecond = speedMetersPerSecond;
        FrontAngleRadians = frontAngleRadians;
        RearAngleRadians = rearAngleRadians;
    }

    public double SpeedMetersPerSecond { get; }
    public double FrontAngleRadians { get; }
    public double RearAngleRadians { get; }
}

public static class GcpKinematics
{
    /// <summary>
    /// The body twist whose split into front and rear control points, at the given radius ahead
    /// of and behind the origin, gives the command: tan(front) = (vy + ωr)/vx and
    /// tan(rear) = (vy − ωr)/vx, with the speed carrying the sign of vx.
    /// </summary>
    public static Twist2D ToBodyTwist(GcpMotionCommand command, double controlPointRadiusMeters)
    {
        double tanFront = Math.Tan(command.FrontAngleRadians);
        double tanRear = Math.Tan(command.RearAngleRadians);
        double lateralPerLongitudinal = (tanFront + tanRear) / 2.0;
        double vx = command.SpeedMetersPerSecond / Math.Sqrt(1.0 + lateralPerLongitudinal * lateralPerLongitudinal);
        return new Twist2D(vx, vx * lateralPerLongitudinal, vx * (tanFront - tanRear) / (2.0 * controlPointRadiusMeters));
    }
}
