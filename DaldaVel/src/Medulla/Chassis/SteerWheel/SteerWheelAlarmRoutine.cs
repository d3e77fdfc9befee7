/*
 * Adds level-2 alarms raised while the drive or steering motor error code is nonzero, then calls
 * the SetOtherAlarms hook for subclass alarms.
 */
namespace DaldaVel.Medulla.Chassis.SteerWheel
{
    public class SteerWheelAlarmRoutine<T> : BasicAlarmRoutine<T> where T : SteerWheelCartDefinition
    {
        public override void SetCustomAlarms()
        {
            AddAlarm("行走驱动报警", 2, () => cart.SpeedMotorErrorCode != 0);
            AddAlarm("转向驱动报警", 2, () => cart.AngleMotorErrorCode != 0);
            SetOtherAlarms();
        }

        public virtual void SetOtherAlarms()
        {
        }
    }
}
