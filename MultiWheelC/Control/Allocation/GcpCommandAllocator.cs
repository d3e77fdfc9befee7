/*
 * Validates one angle limit at construction and then passes each motion request through: the speed
 * is kept as given and the front and rear GCP angles are clamped independently into [-limit,
 * +limit]. Allocate keeps no state between calls, so calls can come in any order.
 */
using System;
using MultiWheelC.Control.Abstractions;

namespace MultiWheelC.Control.Allocation;

/// <summary>
/// 将抽象横纵向控制指令转换为停车机器人的 GCP 车体速度命令。
/// </summary>
public sealed class GcpCommandAllocator
{
    /// <summary>
    /// 初始化 GCP 分配器并校验前后轴共同转角限幅。
    /// </summary>
    public GcpCommandAllocator(double maximumGcpAngleRadians)
    {
        EnsureFinitePositive(maximumGcpAngleRadians, nameof(maximumGcpAngleRadians));
        // The limit must lie strictly inside (0, π/2). For example, 1.6 rad is rejected here and
        // 0.5 rad is accepted.
        if (maximumGcpAngleRadians >= Math.PI / 2.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumGcpAngleRadians),
                "最大GCP转角必须小于π/2。");
        }

        MaximumGcpAngleRadians = maximumGcpAngleRadians;
    }

    /// <summary>
    /// 前后轴允许输出的最大共同 GCP 转角绝对值，弧度。
    /// </summary>
    public double MaximumGcpAngleRadians { get; }

    /// <summary>
    /// 分配一条车体速度和横向控制命令，并把 GCP 转角限制在安全范围内。
    /// </summary>
    public GcpMotionCommand Allocate(double speedMetersPerSecond, LateralControlCommand lateralCommand)
    {
        // Only the speed is checked for finiteness, and it is not limited, so its sign and
        // magnitude reach the command unchanged.
        EnsureFinite(speedMetersPerSecond, nameof(speedMetersPerSecond));

        var frontGcpAngle = ClampSymmetric(
            lateralCommand.FrontGcpAngleRadians,
            MaximumGcpAngleRadians);
        var rearGcpAngle = ClampSymmetric(
            lateralCommand.RearGcpAngleRadians,
            MaximumGcpAngleRadians);

        return new GcpMotionCommand(
            speedMetersPerSecond,
            frontGcpAngle,
            rearGcpAngle);
    }

    /// <summary>
    /// For example, with a limit of 0.5, an input of 0.7 becomes 0.5, -0.9 becomes -0.5, and 0.2
    /// passes through unchanged.
    /// </summary>
    private static double ClampSymmetric(double value, double maximumAbsoluteValue)
    {
        return Math.Max(-maximumAbsoluteValue, Math.Min(maximumAbsoluteValue, value));
    }

    private static void EnsureFinitePositive(double value, string parameterName)
    {
        EnsureFinite(value, parameterName);
        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "GCP分配参数必须是正有限值。");
        }
    }

    private static void EnsureFinite(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(parameterName, "GCP分配参数和命令必须是有限值。");
        }
    }
}
