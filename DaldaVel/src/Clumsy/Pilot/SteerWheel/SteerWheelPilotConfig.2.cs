/*
 * Extends the basic pilot configuration with steer-wheel values: speed decay from steering-angle
 * error and lateral error, LQR weights, curvature feedforward and end-point heading correction.
 * SteerWheelPilotDefinition reads these through its static Conf and copies them by field name into
 * algorithm parameter objects with LoadParams.
 */
using ClumsyCore;

namespace DaldaVel.Clumsy.Pilot.SteerWheel
{
    /// <summary>
    ///     舵轮底盘基础配置类
    /// </summary>
    public class SteerWheelPilotConfig : BasicPilotConfig
    {
        /// <summary>
        /// Both this field and LimitedAngle are labelled Obsolete in their descriptions.
        /// </summary>
        [FieldMember(desc = "底盘运控：Obsolete 014用")] public float WheelBase = 1000;

        [FieldMember(desc = "底盘运控：Obsolete 014用")] public float LimitedAngle = 90;

        /// <summary>
        /// Each decay source has a sigma and a minimum factor; both minimums are 0.3, while the
        /// sigmas differ widely (200 for angle error, 7000 for lateral error).
        /// </summary>
        [FieldMember(desc = "底盘运控：舵轮角度误差衰减速度系数sigma")]
        public float SpeedDecaySigDth = 200;

        [FieldMember(desc = "底盘运控：舵轮角度误差衰减速度最小系数")]
        public float SpeedDecayMinValueDth = 0.3f;

        [FieldMember(desc = "底盘运控：横向误差衰减速度最小系数")] public float SpeedDecayMinValueBias = 0.3f;

        [FieldMember(desc = "底盘运控：横向误差衰减速度系数sigma")] public float SpeedDecaySigBias = 7000;


        /// <summary>
        /// Multiplies the lateral-error weight by curvature, so the LQR presses harder on lateral
        /// error along curves.
        /// </summary>
        [FieldMember(desc = "底盘运控：LQR横向误差系数曲率乘数")]
        public float BiasEnhanceByCurvatureFac = 100f;

        [FieldMember(desc = "底盘运控：LQR横向误差基础系数")]
        public float QE = 10;

        /// <summary>
        /// With a default of 0, the rate of change of lateral error gets no weight.
        /// </summary>
        [FieldMember(desc = "底盘运控：LQR横向误差变化率系数")]
        public float QEDelta = 0;

        [FieldMember(desc = "底盘运控：LQR角度误差系数")]
        public float QTh = 3;

        [FieldMember(desc = "底盘运控：LQR角度误差变化率系数")]
        public float QThDelta = 1;

        /// <summary>
        /// RW weighs the steering input against the QE and QTh state weights above.
        /// </summary>
        [FieldMember(desc = "底盘运控：LQR转向角度系数")]
        public float RW = 1;

        [FieldMember(desc = "底盘运控：曲率前馈系数，理论为1")]
        public float FfFac = 1f;

        /// <summary>
        /// LinearEnhanceFac and LinearEnhanceSig work as a pair: one scales the end-point heading
        /// correction and the other sets its distance.
        /// </summary>
        [FieldMember(desc = "底盘运控：终点角度纠正系数")]
        public float LinearEnhanceFac = 10;

        [FieldMember(desc = "底盘运控：终点角度纠正距离")]
        public float LinearEnhanceSig = 50f;
    }
}
