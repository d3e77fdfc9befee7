/*
 * Computes a discrete PID output on each Update from a set point, a measurement and a step time.
 * Between calls it keeps an accumulated error-time integral, plus the previous error and
 * measurement for the derivative. The integral contribution is clamped to ±MaximumIntegralOutput.
 * When the total output saturates, the stored integral is recomputed backwards so that the output
 * sits on the boundary, which limits windup. Reset clears that history, so the first Update after
 * construction or after Reset has no derivative term. The Last* properties expose the parts of the
 * most recent Update.
 */
using System;

namespace MultiWheelC.Control.Common;

/// <summary>
/// 离散数字误差的 PID 控制器。积分项遵循当前控制器的「积分增益 × 积分状态」
/// 数值形状，并用积分状态限幅保证抗积分饱和。
/// </summary>
public sealed class PidController
{
    /// <summary>
    /// Accumulated error multiplied by time. It is stored so that IntegralGainPerSecond times this
    /// value equals the clamped integral output. It is zero whenever integration is disabled by a
    /// zero gain or a zero limit.
    /// </summary>
    private double _integralState;
    private double _previousError;
    private double _previousMeasurement;
    /// <summary>
    /// This stays false until the first Update and again after Reset. While it is false, the
    /// derivative term is zero because there is no previous sample to difference against.
    /// </summary>
    private bool _hasPreviousSample;

    /// <summary>
    /// 初始化 PID 控制器的固定增益和限幅参数。
    /// </summary>
    public PidController(
        double proportionalGain,
        double integralGainPerSecond,
        double derivativeGainSeconds,
        double maximumIntegralOutput,
        bool derivativeOnMeasurement = true)
    {
        EnsureFiniteNonNegative(proportionalGain, nameof(proportionalGain));
        EnsureFiniteNonNegative(integralGainPerSecond, nameof(integralGainPerSecond));
        EnsureFiniteNonNegative(derivativeGainSeconds, nameof(derivativeGainSeconds));
        EnsureFiniteNonNegative(maximumIntegralOutput, nameof(maximumIntegralOutput));

        ProportionalGain = proportionalGain;
        IntegralGainPerSecond = integralGainPerSecond;
        DerivativeGainSeconds = derivativeGainSeconds;
        MaximumIntegralOutput = maximumIntegralOutput;
        DerivativeOnMeasurement = derivativeOnMeasurement;
    }

    /// <summary>
    /// 比例增益；误差单位为输入单位，输出单位由调用方的增益约定决定。
    /// </summary>
    public double ProportionalGain { get; }
    /// <summary>
    /// 积分增益，单位为每秒。
    /// </summary>
    public double IntegralGainPerSecond { get; }
    /// <summary>
    /// 微分增益，单位为秒。
    /// </summary>
    public double DerivativeGainSeconds { get; }
    /// <summary>
    /// 积分输出绝对值限幅。
    /// </summary>
    public double MaximumIntegralOutput { get; }
    /// <summary>
    /// 为 true 时把测量值变化的负值作为微分项，可避免外部目标阶跃产生微分冲击。
    /// </summary>
    public bool DerivativeOnMeasurement { get; }

    /// <summary>
    /// 最近一次更新的目标值与测量值之差。
    /// </summary>
    public double LastError { get; private set; }
    /// <summary>
    /// 最近一次更新的比例输出。
    /// </summary>
    public double LastProportionalOutput { get; private set; }
    /// <summary>
    /// 最近一次更新的限幅后积分输出。
    /// </summary>
    public double LastIntegralOutput { get; private set; }
    /// <summary>
    /// 最近一次更新的微分输出。
    /// </summary>
    public double LastDerivativeOutput { get; private set; }
    /// <summary>
    /// 最近一次更新的最终输出。
    /// </summary>
    public double LastOutput { get; private set; }

    /// <summary>
    /// 使用设定值和测量值更新控制器，返回限幅后的控制输出。
    /// 输出饱和时回算积分状态，使总输出恰好落在饱和边界上。
    /// </summary>
    public double Update(double setPoint, double measurement, double deltaTimeSeconds,
        double minimumOutput, double maximumOutput)
    {
        EnsureFinite(setPoint, nameof(setPoint));
        EnsureFinite(measurement, nameof(measurement));
        EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
        EnsureFinite(minimumOutput, nameof(minimumOutput));
        EnsureFinite(maximumOutput, nameof(maximumOutput));
        // Equal minimum and maximum are allowed and force the output to exactly that value.
        if (minimumOutput > maximumOutput)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumOutput),
                "PID最小输出不能大于最大输出。");
        }

        var error = setPoint - measurement;
        var proportionalOutput = ProportionalGain * error;
        var derivativeOutput = CalculateDerivativeOutput(error, measurement, deltaTimeSeconds);
        // Rectangular accumulation of error times step. For example, a state of 0.5 with an error
        // of 2 over 0.1 s gives 0.7.
        var updatedInternalState = _integralState + error * deltaTimeSeconds;
        var integralOutput = CalculateIntegralOutput(updatedInternalState);
        // Rewriting the state from the clamped output stops it from growing past the limit. For
        // example, with a gain of 2, a limit of 1 and a state of 0.7, the output 1.4 clamps to 1
        // and the stored state becomes 0.5.
        updatedInternalState = IntegralGainPerSecond > 0.0
            && MaximumIntegralOutput > 0.0
            ? integralOutput / IntegralGainPerSecond
            : 0.0;

        var unclampedOutput = proportionalOutput + integralOutput + derivativeOutput;
        var clampedOutput = Clamp(unclampedOutput, minimumOutput, maximumOutput);
        // Back-calculation step: the integral is set to whatever remains of the clamped output
        // after P and D, limited to the integral bound. For example, with P = 3, D = 0, I = 0.5
        // and a maximum output of 2, the integral becomes -1 (within a bound of 1), so the total
        // is exactly 2. If that remainder exceeds the bound, the total can miss the boundary.
        if (IntegralGainPerSecond > 0.0 && clampedOutput != unclampedOutput)
        {
            integralOutput = Clamp(
                clampedOutput - proportionalOutput - derivativeOutput,
                -MaximumIntegralOutput,
                MaximumIntegralOutput);
            updatedInternalState = integralOutput / IntegralGainPerSecond;
        }

        // With either the integral gain or the limit at zero, the state is forced to zero so
        // nothing accumulates while integration is off.
        _integralState = IntegralGainPerSecond > 0.0
            && MaximumIntegralOutput > 0.0
            ? updatedInternalState
            : 0.0;
        // These are saved after the output is computed so that the next call differences against
        // this sample.
        _previousError = error;
        _previousMeasurement = measurement;
        _hasPreviousSample = true;

        LastError = error;
        LastProportionalOutput = proportionalOutput;
        LastIntegralOutput = integralOutput;
        LastDerivativeOutput = derivativeOutput;
        LastOutput = clampedOutput;
        return clampedOutput;
    }

    /// <summary>
    /// 清除积分和微分历史；外部重新启动控制循环时调用。
    /// </summary>
    public void Reset()
    {
        _integralState = 0.0;
        _previousError = 0.0;
        _previousMeasurement = 0.0;
        _hasPreviousSample = false;
        LastError = 0.0;
        LastProportionalOutput = 0.0;
        LastIntegralOutput = 0.0;
        LastDerivativeOutput = 0.0;
        LastOutput = 0.0;
    }

    private double CalculateDerivativeOutput(double error, double measurement, double deltaTimeSeconds)
    {
        // On the first sample after construction or Reset there is no history, and with a zero
        // derivative gain the term is off, so it returns zero in both cases.
        if (!_hasPreviousSample || DerivativeGainSeconds <= 0.0)
        {
            return 0.0;
        }

        // The measurement form ignores set-point steps. For example, with a derivative gain of
        // 0.1, a measurement moving from 1.0 to 1.2 over 0.1 s gives -0.2. The error form
        // differences the whole error, so a set-point jump does feed into it.
        return DerivativeOnMeasurement
            ? -DerivativeGainSeconds * (measurement - _previousMeasurement) / deltaTimeSeconds
            : DerivativeGainSeconds * (error - _previousError) / deltaTimeSeconds;
    }

    private double CalculateIntegralOutput(double integralState)
    {
        // A disabled integral contributes zero, and Update then also keeps the stored state at
        // zero.
        if (IntegralGainPerSecond <= 0.0 || MaximumIntegralOutput <= 0.0)
        {
            return 0.0;
        }

        return Clamp(IntegralGainPerSecond * integralState, -MaximumIntegralOutput, MaximumIntegralOutput);
    }

    private static double Clamp(double value, double minimum, double maximum)
    {
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    private static void EnsureFinitePositive(double value, string parameterName)
    {
        EnsureFinite(value, parameterName);
        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "PID时间间隔必须是正有限值。");
        }
    }

    private static void EnsureFiniteNonNegative(double value, string parameterName)
    {
        EnsureFinite(value, parameterName);
        if (value < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "PID增益和积分输出限幅必须是非负有限值。");
        }
    }

    private static void EnsureFinite(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(parameterName, "PID参数和输入必须是有限值。");
        }
    }
}
