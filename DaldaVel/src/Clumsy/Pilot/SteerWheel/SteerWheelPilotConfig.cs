/*
 * Extends BasicPilotConfig with steer-wheel tracking weights: LQR penalty terms, a curvature
 * feedforward factor, sigma and minimum pairs for speed decay on lateral and wheel-angle error,
 * and end-point angle correction. It is the bound on T in SteerWheelPilotDefinition, whose
 * LoadParams copies these fields into drive plans by name.
 */
using ClumsyCore;


namespace DaldaVel.Clumsy.Pilot.SteerWheel
{
    // ReSharper disable UnassignedField.Global
    public class SteerWheelPilotConfig : BasicPilotConfig
    {
        [FieldMember(desc = "底盘运控：Obsolete 014用")]
        public float WheelBase = 1000;

        [FieldMember(desc = "底盘运控：Obsolete 014用")]
        public float LimitedAngle = 90;

        [FieldMember(desc = "底盘运控：LQR横向误差基础系数")]
        public float QE = 10f;

        [FieldMember(desc = "底盘运控：LQR横向误差系数曲率乘数")]
        public float BiasEnhanceByCurvatureFac = 100f;

        /// <summary>
        /// No initializer, so the lateral-error-rate weight is zero unless configured.
        /// </summary>
        [FieldMember(desc = "底盘运控：LQR横向误差变化率系数")]
        public float QEDelta;

        [FieldMember(desc = "底盘运控：LQR角度误差系数")]
        public float QTh = 3f;

        [FieldMember(desc = "底盘运控：LQR角度误差变化率系数")]
        public float QThDelta = 1f;

        [FieldMember(desc = "底盘运控：LQR转向角度系数")]
        public float RW = 1f;

        [FieldMember(desc = "底盘运控：曲率前馈系数，理论为1")]
        public float FfFac = 1f;

        /// <summary>
        /// Each decay pair sets a sigma (7000 for bias, 200 for angle) and a floor of 0.3.
        /// </summary>
        [FieldMember(desc = "底盘运控：横向误差衰减速度系数sigma")]
        public float SpeedDecaySigBias = 7000f;

        [FieldMember(desc = "底盘运控：横向误差衰减速度最小系数")]
        public float SpeedDecayMinValueBias = 0.3f;

        [FieldMember(desc = "底盘运控：舵轮角度误差衰减速度系数sigma")]
        public float SpeedDecaySigDth = 200f;

        [FieldMember(desc = "底盘运控：舵轮角度误差衰减速度最小系数")]
        public float SpeedDecayMinValueDth = 0.3f;

        [FieldMember(desc = "底盘运控：终点角度纠正系数")]
        public float LinearEnhanceFac = 10f;

        [FieldMember(desc = "底盘运控：终点角度纠正距离")]
        public float LinearEnhanceSig = 50f;
    }
}
