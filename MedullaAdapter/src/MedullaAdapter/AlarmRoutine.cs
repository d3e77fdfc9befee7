using DaldaVel.Medulla.Chassis.MultiWheel;

namespace MedullaAdapter;

/// <summary>
/// The Diver cart's alarms: the multi-wheel set, plus the two clamp-arm drives it adds.
/// </summary>
public class AlarmRoutine : MultiWheelAlarmRoutine<DiverCartDefinition>
{
    public override void SetOtherAlarms()
    {
        AddAlarm("左夹臂驱动报警", 2, () => cart.LeftArmErrorCode != 0);
        AddAlarm("右夹臂驱动报警", 2, () => cart.RightArmErrorCode != 0);
    }
}
