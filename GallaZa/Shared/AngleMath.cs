/*
 * Normalizes angles into half-open ranges, computes signed shortest differences, interpolates
 * along the shorter arc and converts between degrees and radians. Every public method first
 * rejects NaN and infinite arguments through the private finite check. The difference and
 * interpolation methods then pass their raw results back through the normalizers, so all
 * wrap-around handling stays in those two methods.
 */
using System;

namespace GallaZa.Shared
{
    /// <summary>
    /// 角度处理工具
    /// 统一管理弧度归一化、角度归一化和最短角差计算，避免各算法模块重复处理角度跳变问题
    /// </summary>
    public static class AngleMath
    {
        public const double TwoPi = Math.PI * 2.0d;

        /// <summary>
        /// 将角度归一化到 [-π, π)
        /// 该函数是车辆朝向、目标朝向和轨迹角度处理的基础工具
        /// </summary>
        public static double NormalizeRadians(double angleRadians)
        {
            EnsureFinite(angleRadians, nameof(angleRadians));

            // C# % keeps the sign of the dividend, so the remainder lies in (−2π, 2π) and a single
            // shift is enough: 4 rad becomes 4 − 2π ≈ −2.283, π becomes −π, and −π stays −π.
            double normalized = angleRadians % TwoPi;
            if (normalized >= Math.PI)
            {
                normalized -= TwoPi;
            }
            else if (normalized < -Math.PI)
            {
                normalized += TwoPi;
            }

            // A negative zero compares equal to 0.0, so a result such as −2π % 2π = −0.0 is
            // returned as positive zero.
            return normalized == 0.0d ? 0.0d : normalized;
        }

        /// <summary>
        /// 将角度归一化到 [-180, 180)
        /// 常用于 RALLELIO 底盘控制接口中的角度参数
        /// </summary>
        public static double NormalizeDegrees(double angleDegrees)
        {
            EnsureFinite(angleDegrees, nameof(angleDegrees));

            // Same scheme in degrees: 540 gives 180 and then −180, and −190 gives 170.
            double normalized = angleDegrees % 360.0d;
            if (normalized >= 180.0d)
            {
                normalized -= 360.0d;
            }
            else if (normalized < -180.0d)
            {
                normalized += 360.0d;
            }

            return normalized == 0.0d ? 0.0d : normalized;
        }

        /// <summary>
        /// 计算目标角相对当前角的最短差值
        /// 结果会自动归一化到 [-π, π)
        /// 调头判断、跟随控制和姿态误差计算都应使用该函数
        /// </summary>
        public static double ShortestDifferenceRadians(double targetRadians, double currentRadians)
        {
            EnsureFinite(targetRadians, nameof(targetRadians));
            EnsureFinite(currentRadians, nameof(currentRadians));

            // Example: target 170° and current −170° (in radians) differ by 340°, which normalizes
            // to −20°, the shorter turn. The difference of huge opposite values can overflow to
            // infinity, which NormalizeRadians then rejects.
            return NormalizeRadians(targetRadians - currentRadians);
        }

        /// <summary>
        /// 计算目标角度相对当前角度的最短差值
        /// 结果会自动归一化到 [-180, 180)
        /// </summary>
        public static double ShortestDifferenceDegrees(double targetDegrees, double currentDegrees)
        {
            EnsureFinite(targetDegrees, nameof(targetDegrees));
            EnsureFinite(currentDegrees, nameof(currentDegrees));

            // A half-turn difference comes out as −180, never +180.
            return NormalizeDegrees(targetDegrees - currentDegrees);
        }

        /// <summary>
        /// 以最短角度差对角度进行插值
        /// 该函数用于角度数据处理，不用于车辆运动学推进
        /// </summary>
        public static double LerpRadians(double startRadians, double endRadians, double ratio)
        {
            EnsureFinite(startRadians, nameof(startRadians));
            EnsureFinite(endRadians, nameof(endRadians));
            EnsureFinite(ratio, nameof(ratio));

            // ratio is not clamped, so values outside [0, 1] extrapolate along the shorter arc.
            // Example: start 3.0 and end −3.0 give delta ≈ 0.283, and ratio 0.25 gives ≈ 3.071
            // instead of a swing through zero.
            double delta = ShortestDifferenceRadians(endRadians, startRadians);
            return NormalizeRadians(startRadians + ratio * delta);
        }

        /// <summary>
        /// 将度数转换为弧度
        /// </summary>
        public static double DegreesToRadians(double angleDegrees)
        {
            EnsureFinite(angleDegrees, nameof(angleDegrees));
            // No wrapping is applied here: 540° becomes 3π.
            return angleDegrees * Math.PI / 180.0d;
        }

        /// <summary>
        /// 将弧度转换为度数
        /// </summary>
        public static double RadiansToDegrees(double angleRadians)
        {
            EnsureFinite(angleRadians, nameof(angleRadians));
            return angleRadians * 180.0d / Math.PI;
        }

        private static void EnsureFinite(double angle, string parameterName)
        {
            // Infinity % 2π yields NaN, so non-finite input has to be stopped here before it
            // reaches the normalizers.
            if (double.IsNaN(angle) || double.IsInfinity(angle))
            {
                throw new ArgumentOutOfRangeException(parameterName, "角度必须是有限数值。");
            }
        }
    }
}
