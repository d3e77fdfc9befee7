/*
 * Names the five outcomes a single trajectory tracking control cycle can report.
 */
namespace MultiWheelC.Control.Execution;

/// <summary>
/// 一个轨迹跟踪周期的结果。
/// </summary>
public enum ParkingControlCycleResult
{
    Inactive,
    StateUnavailable,
    CommandSent,
    Completed,
    Faulted
}
