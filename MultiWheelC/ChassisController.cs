/*
 * Builds the geometric path-following controller for the multi-wheel chassis by copying speed,
 * slowing, finishing, rotation, curvature-lookahead and bias tunables from the pilot configuration
 * onto a new MultiWheelGeometricController. Each Get call returns a separate controller whose
 * values are copied at that moment, so configuration edits reach only controllers built afterward;
 * the QR-tag getter stays live because it is a lambda.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Machine;
using DaldaVel.Clumsy.MotionControllers;

namespace MultiWheelC
{
    public class ChassisController : ClumsyCore.Pilot.MovementDefinition<MultiWheelGeometricController>
    {
        /// <summary>
        /// Read once when this object is constructed, not in Get, so a caller can override it
        /// between construction and Get; later changes to the global basic speed do not reach an
        /// existing instance.
        /// </summary>
        public float BaseSpeed = Configuration.conf.basicSpeed;
        public override MultiWheelGeometricController Get()
        {
            MultiWheelGeometricController c = new MultiWheelGeometricController();
            c.Chassis = DaldaVel.Clumsy.Pilot.BasicPilotBase.Chassis;
            // QR lines follow the tag the pilot's down reader last read.
            c.CurTagGetFun = () => PilotDefinition.Self.DownQrTag;
            c.BaseSpeed = BaseSpeed;
            c.SlowDistance = PilotDefinition.Conf.SlowDistance;
            c.SlowingPow = PilotDefinition.Conf.SlowingPow;
            c.FinishDistance = PilotDefinition.Conf.FinishDistance;
            c.FinishSpeed = PilotDefinition.Conf.FinishSpeed;
            c.FirstThAccuracy = PilotDefinition.Conf.FirstThAccuracy;
            c.FirstRotateSpeedFac = PilotDefinition.Conf.FirstRotateSpeedFac;
            c.FirstRotateMaxSpeed = PilotDefinition.Conf.FirstRotateMaxSpeed;
            c.NotContinuousAngle = PilotDefinition.Conf.NotContinuousAngle;
            c.DebugMode = PilotDefinition.Conf.MotionDebugPrint;
            c.DebugCurvature = PilotDefinition.Conf.DebugCurvature;
            c.PowerSteeringLookAhead = PilotDefinition.Conf.PowerSteeringLookAhead;
            c.SpeedLookAhead = PilotDefinition.Conf.SpeedLookAhead;
            c.SpeedLookAheadCurveDiff = PilotDefinition.Conf.SpeedLookAheadCurveDiff;
            c.SpeedLookBackCurveDiff = PilotDefinition.Conf.SpeedLookBackCurveDiff;
            c.SpeedLimitCurveDiffMin = PilotDefinition.Conf.SpeedLimitCurveDiffMin;
            c.SpeedLimitCurveMin = PilotDefinition.Conf.SpeedLimitCurveMin;
            // The curve-limit settings feed the controller's general rotation speed and
            // acceleration caps.
            c.MaxRotateSpeed = PilotDefinition.Conf.MaxRotateSpeedCurveLimit;
            c.MaxRotateAcc = PilotDefinition.Conf.MaxRotateAccCurveLimit;

            c.GcpThetaThreshold = PilotDefinition.Conf.GcpThetaThreshold;
            c.DthLinearFac = PilotDefinition.Conf.DthLinearFac;
            c.DthLinearThreshold = PilotDefinition.Conf.DthLinearThreshold;

            c.BiasFac = PilotDefinition.Conf.BiasFac;
            c.BiasThreshold = PilotDefinition.Conf.BiasThreshold;
            return c;
        }
    }
}
