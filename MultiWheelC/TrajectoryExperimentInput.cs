/*
 * Reads an operator-entered lateral offset in centimetres and converts it to metres, shifts a
 * start pose sideways by that amount, and builds a recording name that encodes the offset.
 */
using System;
using System.Globalization;
using ClumsyCore;
using GallaZa.Shared;
using static System.Console;

namespace MultiWheelC;

/// <summary>
/// 两个行驶试验需要人工输入沿车辆左方向的轨迹平移，用于L形对称性采样。
/// 输入值统一以厘米为单位，正数为左移，负数为右移，防止三点方向配置被误换。
/// </summary>
internal static class TrajectoryExperimentInput
{
    /// <summary>
    /// ±30 cm, which is ±0.3 m once converted.
    /// </summary>
    private const double MaximumOffsetCentimeters = 30.0;

    /// <summary>
    /// 仅在用户确认开始试验后读取输入，避免启动面板时就开始阻塞。
    /// 输入按操作员当前文化环境解析；若误写为句点小数，再用不变文化补充解析。
    /// </summary>
    public static bool TryReadLateralOffsetMeters(out double lateralOffsetMeters)
    {
        lateralOffsetMeters = 0.0;
        string input = UI.GetInput("输入轨迹横向偏移（cm，左正右负，范围-30～30）：", "");
        // && binds tighter than ||, so the input is rejected when both parses fail, or when the
        // value is NaN, infinite or beyond 30 cm.
        if (!double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out double offsetCentimeters)
            && !double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out offsetCentimeters) ||
            double.IsNaN(offsetCentimeters) || double.IsInfinity(offsetCentimeters) ||
            Math.Abs(offsetCentimeters) > MaximumOffsetCentimeters)
        {
            WriteLine("轨迹横向偏移必须是-30～30cm之间的有限数值，测试未启动。");
            return false;
        }

        lateralOffsetMeters = offsetCentimeters / 100.0;
        return true;
    }

    /// <summary>
    /// 沿该点当前左侧法向平移，不修改人工注入的航向。
    /// 这样可保持车体起步姿态不变，只改变横向追踪误差。
    /// </summary>
    public static Pose2D OffsetPoseLaterally(Pose2D poseInWorld, double lateralOffsetMeters)
    {
        double yawRadians = poseInWorld.YawRadians;
        // The left normal of yaw θ is (-sin θ, cos θ); at yaw 0, an offset of 0.1 raises Y by 0.1.
        return new Pose2D(
            poseInWorld.XMeters - Math.Sin(yawRadians) * lateralOffsetMeters,
            poseInWorld.YMeters + Math.Cos(yawRadians) * lateralOffsetMeters,
            yawRadians);
    }

    /// <summary>
    /// 文件名直接带符号和毫米值，保证同一曲线的左偏/右偏样本可机械配对。
    /// </summary>
    public static string BuildTrajectoryName(string baseName, double lateralOffsetMeters)
    {
        // Example: 0.125 m gives "+125", negative values get "-", and zero prints "0".
        return $"{baseName}_Offset{(lateralOffsetMeters * 1000.0).ToString("+0;-0;0", CultureInfo.InvariantCulture)}mm";
    }
}
