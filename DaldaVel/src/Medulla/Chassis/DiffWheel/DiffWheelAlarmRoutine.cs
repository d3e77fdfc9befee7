/*
 * Registers alarms that trip while the left or right drive error word is nonzero, then calls the
 * empty SetOtherAlarms hook for subclasses.
 */
using Medulla;
using Medulla.Config;

namespace DaldaVel.Medulla.Chassis.DiffWheel
{
    public class DiffWheelAlarmRoutine<T> : BasicAlarmRoutine<T> where T : DiffWheelCartDefinition
    {
        public override void SetCustomAlarms()
        {
            AddAlarm("145.左驱动报警", 2, () => cart.LeftErrorCode != 0);
            AddAlarm("146.右驱动报警", 2, () => cart.RightErrorCode != 0);
            SetOtherAlarms();
        }
        public virtual void SetOtherAlarms() { }
    }
}
