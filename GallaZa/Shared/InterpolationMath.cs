/*
 * Clamps ratios into [0, 1] and linearly interpolates plain numbers, rejecting NaN and infinite
 * inputs with its own exception message.
 */
using System;

namespace GallaZa.Shared
{
    /// <summary>
    /// 插值工具
    /// 提供非角度数据的线性插值和比例限幅能力
    /// 角度插值应使用 AngleMath.LerpRadians
    /// </summary>
    public static class InterpolationMath
    {
        /// <summary>
        /// 将插值比例限制在 [0, 1] 内
        /// 主要用于速度缩放、膨胀比例和避让强度等连续控制参数
        /// </summary>
        public static double Clamp01(double value)
        {
            EnsureFinite(value, nameof(value));

            // NaN is rejected above, so it cannot slip past both comparisons; −0.0 returns 0.
            if (value <= 0.0d)
            {
                return 0.0d;
            }

            if (value >= 1.0d)
            {
                return 1.0d;
            }

            return value;
        }

        /// <summary>
        /// 线性插值
        /// 返回值使用 double
        /// </summary>
        public static double Lerp(double start, double end, double ratio)
        {
            EnsureFinite(start, nameof(start));
            EnsureFinite(end, nameof(end));
            EnsureFinite(ratio, nameof(ratio));

            // ratio is not clamped: Lerp(2, 6, 0.25) is 3, and ratio 1.5 gives 8.
            return start + ratio * (end - start);
        }

        private static void EnsureFinite(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, "插值参数必须是有限数值。");
            }
        }
    }
}
