/*
 * Registers the alarm conditions of a multi-wheel cart. Each AddAlarm call pairs a label, the
 * value 2, and a lambda that reads the cart's drive error codes or angle-limit flags. Because the
 * lambdas capture cart, they read its current state whenever they are evaluated, not when they are
 * registered.
 */
using MedullaCore.BComponent;
using MedullaCore.BComponent.CartDefinition;
using Newtonsoft.Json;
using System.Numerics;
using DaldaVel.Medulla.Agv.Multiwheel;

namespace DaldaVel.Medulla.Chassis.MultiWheel
{
    /// <summary>
    /// The constraint on T lets the lambdas use the multi-wheel fields of cart.
    /// </summary>
    public class MultiWheelAlarmRoutine<T> : BasicAlarmRoutine<T> where T : MultiWheelCartDefinition
    {
        public override void SetCustomAlarms()
        {
            // Any nonzero error code raises the alarm for that drive; zero means clear.
            AddAlarm("左前驱动报警", 2, () => cart.LeftFrontErrorCode != 0);
            AddAlarm("左后驱动报警", 2, () => cart.LeftRearErrorCode != 0);
            AddAlarm("右前驱动报警", 2, () => cart.RightFrontErrorCode != 0);
            AddAlarm("右后驱动报警", 2, () => cart.RightRearErrorCode != 0);

            AddAlarm("左前转向驱动报警", 2, () => cart.LeftFrontTurnErrorCode != 0);
            AddAlarm("左后转向驱动报警", 2, () => cart.LeftRearTurnErrorCode != 0);
            AddAlarm("右前转向驱动报警", 2, () => cart.RightFrontTurnErrorCode != 0);
            AddAlarm("右后转向驱动报警", 2, () => cart.RightRearTurnErrorCode != 0);


            // Each corner also has a separate left and right drive code, one alarm per code.
            AddAlarm("左前左驱动报警", 2, () => cart.LeftFrontLeftErrorCode != 0);
            AddAlarm("左前右驱动报警", 2, () => cart.LeftFrontRightErrorCode != 0);

            AddAlarm("右前左驱动报警", 2, () => cart.RightFrontLeftErrorCode != 0);
            AddAlarm("右前右驱动报警", 2, () => cart.RightFrontRightErrorCode != 0);

            AddAlarm("左后左驱动报警", 2, () => cart.LeftRearLeftErrorCode != 0);
            AddAlarm("左后右驱动报警", 2, () => cart.LeftRearRightErrorCode != 0);

            AddAlarm("右后左驱动报警", 2, () => cart.RightRearLeftErrorCode != 0);
            AddAlarm("右后右驱动报警", 2, () => cart.RightRearRightErrorCode != 0);


            // There is one alarm per corner, and it is raised if either of the corner's two limit
            // flags is set.
            AddAlarm("左前轮角度限位触发", 2, () => (cart.LeftFrontLeftAngleLimittriggered || cart.LeftFrontRightAngleLimitTriggered));
            AddAlarm("左后轮角度限位触发", 2, () => (cart.LeftRearLeftAngleLimitTriggered || cart.LeftRearRightAngleLimitTriggered));
            AddAlarm("右前轮角度限位触发", 2, () => (cart.RightFrontLeftAngleLimitTriggered || cart.RightFrontRightAngleLimitTriggered));
            AddAlarm("右后轮角度限位触发", 2, () => (cart.RightRearLeftAngleLimitTriggered || cart.RightRearRightAngleLimitTriggered));
            // This runs last, so any subclass alarms are added after the built-in ones.
            SetOtherAlarms();
        }

        /// <summary>
        /// It does nothing by default; override it to add cart-specific alarms.
        /// </summary>
        public virtual void SetOtherAlarms(){ }
    }

}
