/*
 * Holds the tunable parameters of the differential-wheel chassis controller, each tagged with a
 * FieldMember description. The groups are lateral-error speed decay, LQR weights, curvature
 * feedforward, near-end heading decay, and magnetic-navigation gains and thresholds.
 * DiffWheelPilotDefinition exposes the active instance as Conf, and its LoadParams copies fields
 * into drive plans by matching field names, so renaming a field here breaks that match.
 */
using CommonUsage.Chassis;

namespace DaldaVel.Clumsy.Pilot.DiffWheel
{
    public class DiffWheelPilotConfig : BasicPilotConfig
    {

        //------------------------------basic 底盘运控逻辑------------------------------//
        [ClumsyCore.FieldMember(desc = "底盘运控：横向误差衰减速度最小系数")]
        public float SpeedDecayMinValueBias = 0.3f;

        [ClumsyCore.FieldMember(desc = "底盘运控：横向误差衰减速度系数sigma")]
        public float SpeedDecaySigBias = 7000;

        [ClumsyCore.FieldMember(desc = "底盘运控：LQR横向误差系数曲率乘数")]
        public float BiasEnhanceByCurvatureFac = 100;

        [ClumsyCore.FieldMember(desc = "底盘运控：LQR横向误差基础系数")]
        public float QE = 10;

        [ClumsyCore.FieldMember(desc = "底盘运控：LQR横向误差变化率系数")]
        public float QEDelta = 0;

        [ClumsyCore.FieldMember(desc = "底盘运控：LQR角度误差系数")]
        public float QTh = 3;

        [ClumsyCore.FieldMember(desc = "底盘运控：LQR角度误差变化率系数")]
        public float QThDelta = 1;

        [ClumsyCore.FieldMember(desc = "底盘运控：LQR转向角度系数")]
        public float RW = 1;

        [ClumsyCore.FieldMember(desc = "底盘运控：曲率前馈系数，理论为1")]
        public float FfFac = 1;

        /// <summary>
        /// DecayffDist and DecayffPow share one description; GeneralFollowing sets its controller's
        /// own values (50 and 0.5) directly.
        /// </summary>
        [ClumsyCore.FieldMember(desc = "底盘运控：接近重点让角度摆正")]
        public float DecayffDist = +100;

        [ClumsyCore.FieldMember(desc = "底盘运控：接近重点让角度摆正")]
        public float DecayffPow = 0.8f;

        /// <summary>
        /// The magnetic-navigation fields carry only a group label in their descriptions.
        /// </summary>
        [ClumsyCore.FieldMember(desc = "磁导航底盘运控：")]
        public float BiasControlGainFac = 1f;

        [ClumsyCore.FieldMember(desc = "磁导航底盘运控：")]
        public float BiasSlowSigma = 55;

        [ClumsyCore.FieldMember(desc = "磁导航底盘运控：")]
        public float MagKp = 0.5f;

        [ClumsyCore.FieldMember(desc = "磁导航底盘运控：")]
        public float MagKi = 0.05f;

        [ClumsyCore.FieldMember(desc = "磁导航底盘运控：")]
        public float MagKd = 0.2f;

        [ClumsyCore.FieldMember(desc = "磁导航底盘运控：")]
        public float MagMaxI = 10.0f;

        [ClumsyCore.FieldMember(desc = "磁导航底盘运控：")]
        public float MagDeadZone = 1f;

        [ClumsyCore.FieldMember(desc = "磁导航底盘运控：")]
        public float MagThresh = 65;
    }
}
