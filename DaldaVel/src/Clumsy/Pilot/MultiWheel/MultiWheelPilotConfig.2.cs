/*
 * Extends the basic pilot configuration with multi-wheel chassis values: theta, linear and bias
 * thresholds and factors, plus two parallel sets of magnetic-guidance gains, one for straight
 * lines and one for curves.
 */
using ClumsyCore;

namespace DaldaVel.Clumsy.Pilot.MultiWheel
{
    /// <summary>
    ///     多轮底盘基础配置类
    /// </summary>
    public class MultiWheelPilotConfig : BasicPilotConfig
    {
        /// <summary>
        /// These five descriptions carry only the group prefix, so the field name is the only thing
        /// telling them apart.
        /// </summary>
        [FieldMember(desc = "底盘运控：")] public float GcpThetaThreshold = 50f;

        [FieldMember(desc = "底盘运控：")] public float DthLinearFac = 1f;

        [FieldMember(desc = "底盘运控：")] public float DthLinearThreshold = 10f;

        [FieldMember(desc = "底盘运控：")] public float BiasFac = 1f;

        [FieldMember(desc = "底盘运控：")] public float BiasThreshold = 10f;


        /// <summary>
        /// Bias gain and slowing sigma apply to magnetic-guidance control.
        /// </summary>
        [FieldMember(desc = "磁导航底盘运控：")] public float BiasControlGainFac = 1;

        [FieldMember(desc = "磁导航底盘运控：")] public float BiasSlowSigma = 55f;

        /// <summary>
        /// The Line* set comes with MagMaxI, MagDeadZone and a threshold of 35, and Ki is zero by
        /// default.
        /// </summary>
        [FieldMember(desc = "磁导航底盘运控：")] public float LineMagKp = .1f;

        [FieldMember(desc = "磁导航底盘运控：")] public float LineMagKi = 0f;

        [FieldMember(desc = "磁导航底盘运控：")] public float LineMagKd = .1f;

        [FieldMember(desc = "磁导航底盘运控：")] public float MagMaxI = 10;

        [FieldMember(desc = "磁导航底盘运控：")] public float MagDeadZone = 1;

        [FieldMember(desc = "磁导航底盘运控：")] public float LineMagThresh = 35;


        /// <summary>
        /// The Curve* set mirrors the Line* gains, with a larger Kp (0.4 against 0.1) and a higher
        /// threshold (65), and Ki is also zero.
        /// </summary>
        [FieldMember(desc = "磁导航底盘运控：")] public float CurveMagKp = .4f;

        [FieldMember(desc = "磁导航底盘运控：")] public float CurveMagKi = 0f;

        [FieldMember(desc = "磁导航底盘运控：")] public float CurveMagKd = .1f;

        [FieldMember(desc = "磁导航底盘运控：")] public float CurveMagThresh = 65;
    }
}
