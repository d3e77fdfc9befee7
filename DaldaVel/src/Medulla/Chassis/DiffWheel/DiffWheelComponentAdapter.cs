/*
 * Abstract hardware contract for the differential chassis: setters for left and right wheel speed,
 * and getters for wheel speed, encoder, error word, error bit code, status word and gyro heading.
 * The motor routine writes speeds in RPM through it and converts the speeds and encoder values it
 * reads.
 */
using CartActivator;


namespace DaldaVel.Medulla.Chassis.DiffWheel
{
    public abstract class DiffWheelComponentAdapter : ComponentAdapter
    {
        public abstract void WriteLeftWheelSpeed(float speed);
        public abstract void WriteRightWheelSpeed(float speed);
        public abstract float ReadLeftWheelSpeed();
        public abstract float ReadRightWheelSpeed();
        public abstract float ReadLeftWheelEncoder();
        public abstract float ReadRightWheelEncoder();
        public abstract int ReadLeftMotorError();
        public abstract int ReadLeftMotorStatus();
        public abstract int ReadRightMotorError();
        public abstract int ReadRightMotorStatus();
        public abstract float ReadGyrosTheta();
        public abstract int ReadLeftMotorErrorBitCode();
        public abstract int ReadRightMotorErrorBitCode();
    }

}
