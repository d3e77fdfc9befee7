/*
 * Planar geometry in metres and radians: immutable point, pose, twist, layout and fleet-command
 * structs, plus static helpers. FrameTransform2D maps points, vectors, poses and twists between
 * frames; a pose gives a source frame's position and yaw inside a target frame. AngleMath wraps
 * angles to [-π, π) or [-180°, 180°) and takes shortest differences. Both it and NumericGuard
 * throw ArgumentOutOfRangeException on NaN or infinite input.
 */
using System;

namespace GallaZa.Shared;

/// <summary>
/// 平面直角坐标系中的点。X正方向默认为机器人正前方，Y正方向默认为机器人左侧。
/// 所有长度单位均为米。
/// </summary>
public readonly struct Point2D
{
    public Point2D(double xMeters, double yMeters)
    {
        XMeters = xMeters;
        YMeters = yMeters;
    }

    public double XMeters { get; }
    public double YMeters { get; }

    public static Point2D Zero { get; } = new(0.0, 0.0);
}

/// <summary>
/// 二维刚体位姿。Yaw为绕Z轴的有向角度，正方向为逆时针，单位为弧度。
/// </summary>
public readonly struct Pose2D
{
    public Pose2D(double xMeters, double yMeters, double yawRadians)
    {
        XMeters = xMeters;
        YMeters = yMeters;
        YawRadians = yawRadians;
    }

    public double XMeters { get; }
    public double YMeters { get; }
    public double YawRadians { get; }

    /// <summary>
    /// Drops the yaw, so Compose can transform just the position.
    /// </summary>
    public Point2D Position => new(XMeters, YMeters);

    public static Pose2D Identity { get; } = new(0.0, 0.0, 0.0);
}

/// <summary>
/// 二维刚体速度。角速度正方向为绕Z轴逆时针，单位为弧度每秒。
/// </summary>
public readonly struct Twist2D
{
    public Twist2D(double vxMetersPerSecond, double vyMetersPerSecond, double omegaRadiansPerSecond)
    {
        VxMetersPerSecond = vxMetersPerSecond;
        VyMetersPerSecond = vyMetersPerSecond;
        OmegaRadiansPerSecond = omegaRadiansPerSecond;
    }

    public double VxMetersPerSecond { get; }
    public double VyMetersPerSecond { get; }
    public double OmegaRadiansPerSecond { get; }

    public static Twist2D Zero { get; } = new(0.0, 0.0, 0.0);
}

/// <summary>
/// 车辆安装在车队坐标系中的固定布局。
/// </summary>
public readonly struct VehicleLayout
{
    public VehicleLayout(int vehicleId, Pose2D poseInFleet)
    {
        VehicleId = vehicleId;
        PoseInFleet = poseInFleet;
    }

    public int VehicleId { get; }
    public Pose2D PoseInFleet { get; }
}

/// <summary>
/// 车队级运动命令。车队坐标系固定；命令速度定义为固定车队坐标系中的刚体速度。
/// 各车辆的世界速度随其实时朝向旋转，车间相对速度由当前布局决定。
/// </summary>
public readonly struct FleetMotionCommand
{
    public FleetMotionCommand(Point2D referencePointInFleet, Twist2D twistAtReferencePoint)
    {
        ReferencePointInFleet = referencePointInFleet;
        TwistAtReferencePoint = twistAtReferencePoint;
    }

    public Point2D ReferencePointInFleet { get; }
    public Twist2D TwistAtReferencePoint { get; }

    /// <summary>
    /// 构造固定车队坐标系中绕指定车队点旋转、平动速度为零的命令。
    /// </summary>
    public static FleetMotionCommand RotateAround(Point2D rotationCenterInFleet, double omegaRadiansPerSecond)
    {
        // The centre becomes the reference point with zero linear velocity there, so every other
        // fleet point moves tangentially around it at rate ω.
        return new FleetMotionCommand(
            rotationCenterInFleet,
            new Twist2D(0.0, 0.0, omegaRadiansPerSecond));
    }

    /// <summary>
    /// 构造车队停止命令。零命令对所有运动方向都合法。
    /// </summary>
    public static FleetMotionCommand Stop()
    {
        // With a zero twist the reference point has no effect, so the origin is used.
        return new FleetMotionCommand(Point2D.Zero, Twist2D.Zero);
    }
}

public static class FrameTransform2D
{
    /// <summary>
    /// Rotates by the pose yaw and then adds the pose position: p_target = R·p + t. Example: pose
    /// (1, 0, π/2) maps (1, 0) to about (1, 1).
    /// </summary>
    public static Point2D TransformPoint(Pose2D sourcePoseInTarget, Point2D pointInSource)
    {
        double cos = Math.Cos(sourcePoseInTarget.YawRadians);
        double sin = Math.Sin(sourcePoseInTarget.YawRadians);
        return new Point2D(
            sourcePoseInTarget.XMeters + cos * pointInSource.XMeters - sin * pointInSource.YMeters,
            sourcePoseInTarget.YMeters + sin * pointInSource.XMeters + cos * pointInSource.YMeters);
    }

    /// <summary>
    /// Undoes TransformPoint by subtracting the position and then rotating by -yaw (Rᵀ). Example:
    /// the same pose maps (1, 1) back to about (1, 0).
    /// </summary>
    public static Point2D InverseTransformPoint(Pose2D sourcePoseInTarget, Point2D pointInTarget)
    {
        double dx = pointInTarget.XMeters - sourcePoseInTarget.XMeters;
        double dy = pointInTarget.YMeters - sourcePoseInTarget.YMeters;
        double cos = Math.Cos(sourcePoseInTarget.YawRadians);
        double sin = Math.Sin(sourcePoseInTarget.YawRadians);

        return new Point2D(
            cos * dx + sin * dy,
            -sin * dx + cos * dy);
    }

    /// <summary>
    /// Rotation only, so directions and velocities are not shifted by the pose position.
    /// </summary>
    public static Point2D TransformVector(Pose2D sourcePoseInTarget, Point2D vectorInSource)
    {
        double cos = Math.Cos(sourcePoseInTarget.YawRadians);
        double sin = Math.Sin(sourcePoseInTarget.YawRadians);
        return new Point2D(
            cos * vectorInSource.XMeters - sin * vectorInSource.YMeters,
            sin * vectorInSource.XMeters + cos * vectorInSource.YMeters);
    }

    /// <summary>
    /// The child's position passes through the parent-from-middle transform, and the yaws add and
    /// are wrapped to [-π, π).
    /// </summary>
    public static Pose2D Compose(Pose2D parentFromMiddle, Pose2D middleFromChild)
    {
        Point2D childPositionInParent = TransformPoint(parentFromMiddle, middleFromChild.Position);
        double yaw = AngleMath.NormalizeRadians(parentFromMiddle.YawRadians + middleFromChild.YawRadians);
        return new Pose2D(childPositionInParent.XMeters, childPositionInParent.YMeters, yaw);
    }

    /// <summary>
    /// Position is -Rᵀ·t and yaw is -θ. Example: (1, 0, π/2) inverts to about (0, 1, -π/2), and
    /// composing the two gives about the identity.
    /// </summary>
    public static Pose2D Inverse(Pose2D childPoseInParent)
    {
        double cos = Math.Cos(childPoseInParent.YawRadians);
        double sin = Math.Sin(childPoseInParent.YawRadians);
        double parentPositionX = cos * childPoseInParent.XMeters + sin * childPoseInParent.YMeters;
        double parentPositionY = -sin * childPoseInParent.XMeters + cos * childPoseInParent.YMeters;
        double inverseYaw = AngleMath.NormalizeRadians(-childPoseInParent.YawRadians);
        return new Pose2D(-parentPositionX, -parentPositionY, inverseYaw);
    }

    /// <summary>
    /// 变换参考系意义下的位姿。该语义等价于复合两个刚体位姿。
    /// </summary>
    public static Pose2D TransformPose(Pose2D sourcePoseInTarget, Pose2D poseInSource)
    {
        return Compose(sourcePoseInTarget, poseInSource);
    }

    /// <summary>
    /// 变换同一空间点的刚体速度。目标系相对源系的角速度随变换产生的附加切向速度不会被错误纳入。
    /// </summary>
    public static Twist2D TransformTwistAtSamePoint(Pose2D sourcePoseInTarget, Twist2D twistInSource)
    {
        // Only the linear part is rotated. ω is kept because a planar frame rotation does not
        // change angular rate, and no ω×r term is added because the point does not move.
        Point2D linearVelocity = TransformVector(
            sourcePoseInTarget,
            new Point2D(twistInSource.VxMetersPerSecond, twistInSource.VyMetersPerSecond));
        return new Twist2D(
            linearVelocity.XMeters,
            linearVelocity.YMeters,
            twistInSource.OmegaRadiansPerSecond);
    }
}

public static class AngleMath
{
    public const double TwoPi = 2.0 * Math.PI;

    public static double NormalizeRadians(double angleRadians)
    {
        EnsureFinite(angleRadians, nameof(angleRadians));
        // The C# % operator keeps the dividend's sign, so the remainder lies in (-2π, 2π) and one
        // shift brings it into [-π, π). Examples: 3π/2 → -π/2, -3π/2 → π/2, π → -π.
        double normalized = angleRadians % TwoPi;
        if (normalized >= Math.PI)
        {
            normalized -= TwoPi;
        }
        else if (normalized < -Math.PI)
        {
            normalized += TwoPi;
        }
        // Turns -0.0 into +0.0 so that zero results compare and format the same way.
        return normalized == 0.0 ? 0.0 : normalized;
    }

    public static double NormalizeDegrees(double angleDegrees)
    {
        EnsureFinite(angleDegrees, nameof(angleDegrees));
        // Same scheme in degrees, for example 540 → 180 → -180.
        double normalized = angleDegrees % 360.0;
        if (normalized >= 180.0)
        {
            normalized -= 360.0;
        }
        else if (normalized < -180.0)
        {
            normalized += 360.0;
        }
        return normalized == 0.0 ? 0.0 : normalized;
    }

    public static double ShortestDifferenceRadians(double targetRadians, double currentRadians)
    {
        EnsureFinite(targetRadians, nameof(targetRadians));
        EnsureFinite(currentRadians, nameof(currentRadians));
        // Wrapping the raw difference gives the shorter way round, with its sign.
        return NormalizeRadians(targetRadians - currentRadians);
    }

    public static double ShortestDifferenceDegrees(double targetDegrees, double currentDegrees)
    {
        EnsureFinite(targetDegrees, nameof(targetDegrees));
        EnsureFinite(currentDegrees, nameof(currentDegrees));
        // Example: target 170°, current -170° gives a raw difference of 340°, returned as -20°.
        return NormalizeDegrees(targetDegrees - currentDegrees);
    }

    public static double LerpRadians(double startRadians, double endRadians, double ratio)
    {
        EnsureFinite(startRadians, nameof(startRadians));
        EnsureFinite(endRadians, nameof(endRadians));
        EnsureFinite(ratio, nameof(ratio));
        // Interpolates along the shorter arc and does not clamp ratio, so values outside [0, 1]
        // extrapolate. Example: start 170°, end -170° (in radians), ratio 0.5 gives 180°, returned
        // as -180°.
        double difference = ShortestDifferenceRadians(endRadians, startRadians);
        return NormalizeRadians(startRadians + ratio * difference);
    }

    public static double DegreesToRadians(double angleDegrees)
    {
        EnsureFinite(angleDegrees, nameof(angleDegrees));
        return angleDegrees * Math.PI / 180.0;
    }

    public static double RadiansToDegrees(double angleRadians)
    {
        EnsureFinite(angleRadians, nameof(angleRadians));
        return angleRadians * 180.0 / Math.PI;
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException naming the parameter for NaN or ±infinity.
    /// </summary>
    private static void EnsureFinite(double angle, string parameterName)
    {
        if (double.IsNaN(angle) || double.IsInfinity(angle))
        {
            throw new ArgumentOutOfRangeException(parameterName, "角度必须是有限数值。");
        }
    }
}

public static class NumericGuard
{
    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    public static void EnsureFinite(double value, string parameterName)
    {
        if (!IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(parameterName, "参数必须是有限值。");
        }
    }

    public static void EnsureFiniteNonNegative(double value, string parameterName)
    {
        EnsureFinite(value, parameterName);
        // Zero is allowed here; EnsureFinitePositive rejects it.
        if (value < 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "参数必须是非负有限值。");
        }
    }

    public static void EnsureFinitePositive(double value, string parameterName)
    {
        EnsureFinite(value, parameterName);
        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "参数必须是正有限值。");
        }
    }

    /// <summary>
    /// Every component is checked, so one bad field rejects the whole pose.
    /// </summary>
    public static void EnsureFinite(Pose2D pose, string parameterName)
    {
        if (!IsFinite(pose.XMeters) || !IsFinite(pose.YMeters) || !IsFinite(pose.YawRadians))
        {
            throw new ArgumentOutOfRangeException(parameterName, "二维位姿必须由有限值组成。");
        }
    }

    /// <summary>
    /// As for poses, any single non-finite component rejects the twist.
    /// </summary>
    public static void EnsureFinite(Twist2D twist, string parameterName)
    {
        if (!IsFinite(twist.VxMetersPerSecond) || !IsFinite(twist.VyMetersPerSecond) || !IsFinite(twist.OmegaRadiansPerSecond))
        {
            throw new ArgumentOutOfRangeException(parameterName, "二维刚体速度必须由有限值组成。");
        }
    }
}
