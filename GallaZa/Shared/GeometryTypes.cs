/*
 * Immutable value types for planar geometry and motion: a point, a pose, a rigid-body velocity, a
 * vehicle's assembly pose in the fleet frame and a fleet motion command. The file also holds
 * guards that reject non-finite numbers. Constructors only store their arguments, with no
 * validation or yaw normalization, so callers run NumericGuard or AngleMath wherever values must
 * be finite or wrapped. The default value of each struct is all zeros, so Point2D.Zero,
 * Pose2D.Identity and Twist2D.Zero equal an uninitialized field.
 */
using System;

namespace GallaZa.Shared
{
    /// <summary>
    /// 二维平面点
    /// 坐标单位统一为 m
    /// 该类型只表达位置，不直接表达速度、角度或车辆物理状态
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

        public static Point2D Zero => new Point2D(0.0d, 0.0d);
    }

    /// <summary>
    /// 二维位姿
    /// 坐标单位为 m，角度单位为 rad
    /// YawRadians 采用 ENU 平面右手系，逆时针为正
    /// </summary>
    public readonly struct Pose2D
    {
        public Pose2D(double xMeters, double yMeters, double yawRadians)
        {
            XMeters = xMeters;
            YMeters = yMeters;
            // Yaw is stored exactly as given: 7 rad stays 7 rad until it is passed through
            // AngleMath.NormalizeRadians.
            YawRadians = yawRadians;
        }

        public double XMeters { get; }

        public double YMeters { get; }

        /// <summary>
        /// 航向角
        /// 单位：rad
        /// 坐标系：ENU 平面右手系，0 表示朝向 X 轴正方向，逆时针为正
        /// </summary>
        public double YawRadians { get; }

        /// <summary>
        /// Builds a new Point2D from the two coordinates on each access, dropping yaw.
        /// </summary>
        public Point2D Position => new Point2D(XMeters, YMeters);

        public static Pose2D Identity => new Pose2D(0.0d, 0.0d, 0.0d);
    }

    /// <summary>
    /// 二维刚体速度
    /// 若表示坐标系原点的线速度，则单位为 m/s
    /// 若仅表示角速度，则 VxMetersPerSecond 和 VyMetersPerSecond 可以为 0
    /// OmegaRadiansPerSecond 单位为 rad/s，逆时针为正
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

        public static Twist2D Zero => new Twist2D(0.0d, 0.0d, 0.0d);
    }

    /// <summary>
    /// 单车相对车队局部坐标系的初始装配位姿
    /// 车队局部坐标系由装配阶段人为定义，不等同于全局 ENU 坐标系
    /// </summary>
    public readonly struct VehicleLayout
    {
        /// <summary>
        /// VehicleId 是车辆在车队装配阶段使用的临时标识
        /// 该值自身没有物理意义，也不保证全局唯一
        /// </summary>
        public VehicleLayout(int vehicleId, Pose2D poseInFleet)
        {
            // No uniqueness check is made, so two layouts can share an id.
            VehicleId = vehicleId;
            PoseInFleet = poseInFleet;
        }

        /// <summary>
        /// 车辆 ID
        /// </summary>
        public int VehicleId { get; }

        /// <summary>
        /// 车辆本体原点在车队局部坐标系中的位姿
        /// 位置单位为 m，角度单位为 rad
        /// </summary>
        public Pose2D PoseInFleet { get; }
    }

    /// <summary>
    /// 车队刚体运动命令
    /// ReferencePointInFleet 是 twist 所使用的角速度参考点
    /// TwistAtReferencePoint 是刚体在该参考点处的线速度和角速度
    /// 当 omega 不为 0 但 ReferencePointInFleet 不是绕点旋转中心时，线速度会随 omega 和参考点位置变化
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
        /// Zero linear velocity at the reference point makes that point the fixed center; every
        /// other point moves at omega times its distance from it.
        /// </summary>
        public static FleetMotionCommand RotateAround(Point2D rotationCenterInFleet, double omegaRadiansPerSecond)
            => new FleetMotionCommand(rotationCenterInFleet, new Twist2D(0.0d, 0.0d, omegaRadiansPerSecond));

        /// <summary>
        /// Zero twist at the fleet origin; with no motion, the reference point has no effect.
        /// </summary>
        public static FleetMotionCommand Stop()
            => new FleetMotionCommand(Point2D.Zero, Twist2D.Zero);
    }

    /// <summary>
    /// 数值边界检查工具
    /// 用于在坐标变换和角度处理入口拒绝 NaN 和无穷值
    /// </summary>
    public static class NumericGuard
    {
        public static bool IsFinite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);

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
            // −0.0 < 0.0 is false, so both zeros pass this check.
            if (value < 0.0d)
            {
                throw new ArgumentOutOfRangeException(parameterName, "参数必须是非负有限值。");
            }
        }

        public static void EnsureFinitePositive(double value, string parameterName)
        {
            EnsureFinite(value, parameterName);
            // Both zeros are rejected here, unlike in EnsureFiniteNonNegative.
            if (value <= 0.0d)
            {
                throw new ArgumentOutOfRangeException(parameterName, "参数必须是正有限值。");
            }
        }

        public static void EnsureFinite(Pose2D pose, string parameterName)
        {
            // The exception names only the parameter, not which of X, Y or yaw failed.
            if (!IsFinite(pose.XMeters) || !IsFinite(pose.YMeters) || !IsFinite(pose.YawRadians))
            {
                throw new ArgumentOutOfRangeException(parameterName, "二维位姿必须由有限值组成。");
            }
        }

        public static void EnsureFinite(Twist2D twist, string parameterName)
        {
            // Any single non-finite component throws, and the message does not say which one.
            if (!IsFinite(twist.VxMetersPerSecond)
                || !IsFinite(twist.VyMetersPerSecond)
                || !IsFinite(twist.OmegaRadiansPerSecond))
            {
                throw new ArgumentOutOfRangeException(parameterName, "二维刚体速度必须由有限值组成。");
            }
        }
    }
}
