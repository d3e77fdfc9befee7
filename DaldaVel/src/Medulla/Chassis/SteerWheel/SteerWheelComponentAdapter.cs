/*
 * Abstract hardware interface for one steer wheel. SteerWheelMotorRoutine writes drive speed in
 * rpm and the biased angle through it, and each cycle reads back raw speed, angle, encoder, status
 * words, error codes and currents.
 */
namespace DaldaVel.Medulla.Chassis.SteerWheel
{
    public abstract class SteerWheelComponentAdapter : ComponentAdapter
    {
        public abstract void WriteAngle(float angle);
        public abstract float ReadAngle();
        public abstract void WriteSpeed(float speed);
        public abstract float ReadSpeed();
        public abstract float ReadWheelEncoder();
        public abstract int ReadSpeedMotorStateCode();
        public abstract int ReadSpeedMotorErrorCode();
        public abstract int ReadAngleMotorStateCode();
        public abstract int ReadAngleMotorErrorCode();
        public abstract float ReadSpeedMotorElectircCurrent();
        public abstract float ReadAngleMotorElectircCurrent();
    }
}
