/*
 * Adds drive and steering alarms that fire on any nonzero motor error code, then calls the
 * SetOtherAlarms hook so subclasses can append their own.
 */
using CommonUsage.CartIO.SteerWheel;
using CommonUsage.Mathematics;

namespace DaldaVel.Medulla.Chassis.SteerWheel
{
    /// <summary> 
    /// 舵轮小车报警控制
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SteerWheelAlarmRoutine<T> : BasicAlarmRoutine<T> where T : SteerWheelCartDefinition
    {
        /// <summary> 
        /// 设置预计报警列表
        /// </summary>
        public override void SetCustomAlarms()
        {
            AddAlarm("行走驱动报警", 2, () =>
            {
                return cart.SpeedMotorErrorCode != 0;
            });
            AddAlarm("转向驱动报警", 2, () =>
            {
                return cart.AngleMotorErrorCode != 0;
            });
            // Runs after the two built-in alarms, so those are registered first.
            SetOtherAlarms();
        }

        public virtual void SetOtherAlarms()
        {
        }
    }
}
