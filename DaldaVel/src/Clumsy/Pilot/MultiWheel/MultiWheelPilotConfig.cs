/*
 * Extends BasicPilotConfig with tracking and magnetic-navigation gains for multi-wheel chassis. It
 * adds angle and bias thresholds with linear factors, plus separate Kp, Ki and Kd sets with
 * thresholds for line and curve sections. Their FieldMember descriptions carry only a category
 * prefix, so the field names are the only labels shown.
 */
using ClumsyCore;


namespace DaldaVel.Clumsy.Pilot.MultiWheel
{
    // ReSharper disable UnassignedField.Global
    public class MultiWheelPilotConfig : BasicPilotConfig
    {

        /// <summary>
        /// Both Ki gains default to zero, while the matching Kp and Kd gains start nonzero.
        /// </summary>
        [FieldMember(desc = "磁导航底盘运控：")]
        public float LineMagKi = 0f;
        [FieldMember(desc = "磁导航底盘运控：")]
        public float CurveMagKi = 0f;

        

        [FieldMember(desc = "底盘运控：")]
        public float GcpThetaThreshold = 50;

        [FieldMember(desc = "底盘运控：")]
        public float DthLinearFac = 1;

        [FieldMember(desc = "底盘运控：")]
        public float DthLinearThreshold = 10;

        

        [FieldMember(desc = "底盘运控：")]
        public float BiasFac = 1;

        [FieldMember(desc = "底盘运控：")]
        public float BiasThreshold = 10;


        [FieldMember(desc = "磁导航底盘运控：")]
        public float BiasControlGainFac = 1;

        [FieldMember(desc = "磁导航底盘运控：")]
        public float BiasSlowSigma = 55;

        [FieldMember(desc = "磁导航底盘运控：")]
        public float LineMagKp = 0.1f;

        [FieldMember(desc = "磁导航底盘运控：")]
        public float LineMagKd = 0.1f;

        [FieldMember(desc = "磁导航底盘运控：")]
        public float MagMaxI = 10f;

        [FieldMember(desc = "磁导航底盘运控：")]
        public float MagDeadZone = 1f;

        [FieldMember(desc = "磁导航底盘运控：")]
        public float LineMagThresh = 35;

        [FieldMember(desc = "磁导航底盘运控：")]
        public float CurveMagKp = 0.4f;

        [FieldMember(desc = "磁导航底盘运控：")]
        public float CurveMagKd = 0.1f;

        [FieldMember(desc = "磁导航底盘运控：")]
        public float CurveMagThresh = 65;

    }
}
