/*
 * Supplies vehicle states; callers must check the boolean result before using the out value.
 */
namespace MultiWheelC.StateEstimation;

/// <summary>
/// 车辆状态来源；无法给出有效状态时返回false。
/// </summary>
public interface IVehicleStateProvider
{
    bool TryGetState(out VehicleState state);
}
