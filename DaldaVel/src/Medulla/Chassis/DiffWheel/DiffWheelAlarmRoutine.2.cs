/*
 * Adds left and right drive alarms, each registered with 2 and active while that wheel's error
 * word from ReadMotorMessage is nonzero, then calls SetOtherAlarms, an empty hook for subclasses.
 */
namespace DaldaVel.Medulla.Chassis.DiffWheel
{
    /// <summary>
    /// 差速车Alarm流程，需包含万向轮和舵轮
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DiffWheelAlarmRoutine<T> : BasicAlarmRoutine<T> where T : DiffWheelCartDefinition
    {
        public override void SetCustomAlarms()
        {
            AddAlarm("145.左驱动报警", 2, () => cart.LeftErrorCode != 0);
            AddAlarm("146.右驱动报警", 2, () => cart.RightErrorCode != 0);
            SetOtherAlarms();
        }

        /// <summary>
        /// 其他报警点
        /// </summary>
        public virtual void SetOtherAlarms()
        {
                
        }
    }
}
