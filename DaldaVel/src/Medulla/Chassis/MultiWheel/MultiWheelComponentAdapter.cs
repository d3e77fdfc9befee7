/*
 * Declares the contract a multi-wheel chassis backend must implement. Setters push per-wheel
 * speeds, steering angles and a brake flag. Getters pull back speeds, angles, integer error and
 * state codes, electric readings, steering limit flags and a gyro heading. Each corner (left
 * front, left rear, right front, right rear) has a whole-corner speed, separate left and right
 * wheel speeds, and one steering angle. The class declares no state of its own, so each subclass
 * decides how values reach and leave the device.
 */
namespace DaldaVel.Medulla.Chassis.MultiWheel
{
    /// <summary>
    /// Derives from ComponentAdapter and adds only abstract members, so any concrete subclass must
    /// override every one of them, even for wheels or corners its hardware lacks.
    /// </summary>
    public abstract class MultiWheelComponentAdapter : ComponentAdapter
    {
        public abstract void WriteLeftFrontWheelSpeed(float speed);
        public abstract void WriteLeftFrontLeftWheelSpeed(float speed);
        public abstract void WriteLeftFrontRightWheelSpeed(float speed);
        /// <summary>
        /// Steering writes carry a second value, acc, alongside the angle, but the matching
        /// ReadLeftFrontWheelAngle returns only the angle, so acc cannot be read back through this
        /// class.
        /// </summary>
        public abstract void WriteLeftFrontWheelAngle(float angle, float acc);
        public abstract void WriteLeftRearWheelSpeed(float speed);
        public abstract void WriteLeftRearLeftWheelSpeed(float speed);
        public abstract void WriteLeftRearRightWheelSpeed(float speed);
        public abstract void WriteLeftRearWheelAngle(float angle, float acc);
        
        public abstract void WriteRightFrontWheelSpeed(float speed);
        public abstract void WriteRightFrontLeftWheelSpeed(float speed);
        public abstract void WriteRightFrontRightWheelSpeed(float speed);
        public abstract void WriteRightFrontWheelAngle(float angle, float acc);
        public abstract void WriteRightRearWheelSpeed(float speed);
        public abstract void WriteRightRearLeftWheelSpeed(float speed);
        public abstract void WriteRightRearRightWheelSpeed(float speed);
        public abstract void WriteRightRearWheelAngle(float angle, float acc);

        /// <summary>
        /// Speed and angle reads mirror the writes one to one as floats, letting a caller compare a
        /// commanded value with what the implementation reports.
        /// </summary>
        public abstract float ReadLeftFrontWheelSpeed();
        public abstract float ReadLeftFrontLeftWheelSpeed();
        public abstract float ReadLeftFrontRightWheelSpeed();
        public abstract float ReadLeftFrontWheelAngle();
        public abstract float ReadLeftRearWheelSpeed();
        public abstract float ReadLeftRearLeftWheelSpeed();
        public abstract float ReadLeftRearRightWheelSpeed();
        public abstract float ReadLeftRearWheelAngle();

        public abstract float ReadRightFrontWheelSpeed();
        public abstract float ReadRightFrontLeftWheelSpeed();
        public abstract float ReadRightFrontRightWheelSpeed();
        public abstract float ReadRightFrontWheelAngle();
        public abstract float ReadRightRearWheelSpeed();
        public abstract float ReadRightRearLeftWheelSpeed();
        public abstract float ReadRightRearRightWheelSpeed();
        public abstract float ReadRightRearWheelAngle();

        /// <summary>
        /// Error and state come back as raw int codes per wheel and per corner; this class defines
        /// no enum or range for them, so their meaning rests with each implementation.
        /// </summary>
        public abstract int ReadLeftFrontWheelError();
        public abstract int ReadLeftFrontLeftWheelError();
        public abstract int ReadLeftFrontRightWheelError();
        public abstract int ReadLeftFrontWheelState();
        public abstract int ReadLeftFrontLeftWheelState();
        public abstract int ReadLeftFrontRightWheelState();
        public abstract int ReadLeftRearWheelError();
        public abstract int ReadLeftRearLeftWheelError();
        public abstract int ReadLeftRearRightWheelError();
        public abstract int ReadLeftRearWheelState();
        public abstract int ReadLeftRearLeftWheelState();
        public abstract int ReadLeftRearRightWheelState();

        public abstract int ReadRightFrontWheelError();
        public abstract int ReadRightFrontLeftWheelError();
        public abstract int ReadRightFrontRightWheelError();
        public abstract int ReadRightFrontWheelState();
        public abstract int ReadRightFrontLeftWheelState();
        public abstract int ReadRightFrontRightWheelState();
        public abstract int ReadRightRearWheelError();
        public abstract int ReadRightRearLeftWheelError();
        public abstract int ReadRightRearRightWheelError();
        public abstract int ReadRightRearWheelState();
        public abstract int ReadRightRearLeftWheelState();
        public abstract int ReadRightRearRightWheelState();

        /// <summary>
        /// Turn error and state are per corner only, with no left/right split, matching the single
        /// steering angle each corner takes.
        /// </summary>
        public abstract int ReadLeftFrontTurnError();
        public abstract int ReadLeftFrontTurnState();
        public abstract int ReadLeftRearTurnError();
        public abstract int ReadLeftRearTurnState();
        public abstract int ReadRightFrontTurnError();
        public abstract int ReadRightFrontTurnState();
        public abstract int ReadRightRearTurnError();
        public abstract int ReadRightRearTurnState();

        /// <summary>
        /// Electric readings exist only for the left and right wheels of each corner, not for the
        /// whole-corner speed entries.
        /// </summary>
        public abstract float ReadLeftFrontLeftElectric();
        public abstract float ReadLeftFrontRightElectric();
        public abstract float ReadRightFrontLeftElectric();
        public abstract float ReadRightFrontRightElectric();
        public abstract float ReadLeftRearLeftElectric();
        public abstract float ReadLeftRearRightElectric();
        public abstract float ReadRightRearLeftElectric();
        public abstract float ReadRightRearRightElectric();

        /// <summary>
        /// The two tuple elements are unnamed, so caller and implementation must agree on which
        /// bool stands for which side of the limit.
        /// </summary>
        public abstract (bool, bool) ReadLeftFrontAngleLimit();
        public abstract (bool, bool) ReadLeftRearAngleLimit();
        public abstract (bool, bool) ReadRightFrontAngleLimit();
        public abstract (bool, bool) ReadRightRearAngleLimit();

        /// <summary>
        /// A single gyro reading covers the whole chassis rather than any one corner.
        /// </summary>
        public abstract float ReadGyrosTheta();

        /// <summary>
        /// Brake is one flag for the whole chassis, with no matching read in this class.
        /// </summary>
        public abstract void WriteBrakeEnable(bool brake);
    }
}
