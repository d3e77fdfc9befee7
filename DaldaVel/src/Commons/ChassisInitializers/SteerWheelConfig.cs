/*
 * Describes one steerable wheel: its position, a wheel distance, lower and upper angle limits with
 * a margin in degrees that defaults to 15, and a differential-wheel flag.
 */
using System.Numerics;

namespace DaldaVel.Commons.ChassisInitializers;

internal class SteerWheelConfig
{
    public Vector2 Position;
    public float WheelDistance;

    public float AngleLimitMarginDeg = 15f;

    //角度上下限
    public float AngleLowerLimit;
    public float AngleUpperLimit;

    public bool IsDiffWheel;

    /// <summary>
    /// Leaves every field at its default, except AngleLimitMarginDeg, which keeps its initializer
    /// value of 15.
    /// </summary>
    public SteerWheelConfig()
    {
        
    }
    public SteerWheelConfig(float x, float y, float angleLowerLimit, float angleUpperLimit,float angleLimitMarginDeg=15f)
    {
        Position = new Vector2(x, y);
        AngleLowerLimit = angleLowerLimit;
        AngleUpperLimit = angleUpperLimit;
        AngleLimitMarginDeg = angleLimitMarginDeg;
    }
}
