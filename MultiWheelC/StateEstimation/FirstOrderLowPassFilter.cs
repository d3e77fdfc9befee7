/*
 * Smooths one scalar with a first-order lag whose weight depends on the time step; the first
 * Update after construction or Reset() returns its input unchanged, and later updates move part
 * way toward the input.
 */
using GallaZa.Shared;

namespace MultiWheelC.StateEstimation;

/// <summary>
/// 一维一阶低通滤波器。
/// </summary>
/// <remarks>
/// 离散更新关系为: y(k) = y(k-1) + alpha * (x(k) - y(k-1))，
/// alpha = dt / (TimeConstant + dt)。
/// </remarks>
public sealed class FirstOrderLowPassFilter
{
    private readonly double _timeConstantSeconds;

    private bool _isInitialized;
    private double _value;

    public FirstOrderLowPassFilter(double timeConstantSeconds)
    {
        NumericGuard.EnsureFinitePositive(
            timeConstantSeconds,
            nameof(timeConstantSeconds));
        _timeConstantSeconds = timeConstantSeconds;
    }

    /// <summary>
    /// 输入新的样本并返回滤波值。
    /// </summary>
    public double Update(double input, double deltaTimeSeconds)
    {
        NumericGuard.EnsureFinite(input, nameof(input));
        NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));

        if (!_isInitialized)
        {
            _value = input;
            _isInitialized = true;
            return _value;
        }

        // With a 0.1 s time constant and dt 0.02 s, alpha = 0.02 / 0.12 ≈ 0.167, so from 0 an
        // input of 1 yields about 0.167; alpha stays below 1, so the output never passes the
        // input.
        double alpha = deltaTimeSeconds / (_timeConstantSeconds + deltaTimeSeconds);
        _value += alpha * (input - _value);
        return _value;
    }

    public void Reset()
    {
        _value = 0.0;
        _isInitialized = false;
    }

    /// <summary>
    /// Seeds the output, so the next Update filters from this value instead of passing its input
    /// through.
    /// </summary>
    public void Reset(double initialValue)
    {
        NumericGuard.EnsureFinite(initialValue, nameof(initialValue));
        _value = initialValue;
        _isInitialized = true;
    }
}
