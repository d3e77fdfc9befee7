/*
 * Wraps a multi-wheel steered chassis so that callers can work in SI units and a right-handed
 * frame, while the chassis itself receives float values in degrees. ActivateMotionFrame or
 * ResetToBodyFrame picks a motion frame: it writes the matching heading bias to the chassis and
 * records the direction. Each command method then reads the chassis bias again and throws if it no
 * longer matches the frame that command needs. SendBodyTwist is the main entry point: it stops,
 * spins in place, or turns the twist into a signed speed plus front and rear control-point angles
 * in the active frame. When a send to the chassis fails, a predefined drive stop is issued before
 * false is returned.
 */
using System;
using System.Numerics;
using CommonUsage.Chassis;

namespace GallaZa.Shared;

/// <summary>
/// 多轮舵轮底盘的C#适配封装。
/// <para>该类型使用<b>SI单位</b>与<b>右手坐标系</b>（X前、Y左、Z上，航向角逆时针为正），
/// 在下发命令前检查底盘当前运动坐标系偏置与命令一致。</para>
/// </summary>
public sealed class MultiWheelChassisAdapter
{
    /// <summary>坐标系偏置的容差。超过该容差的残余偏置视为已改变坐标系。</summary>
    private const float BiasTolerance = 0.001f;

    /// <summary>速度死区；不超过该值的速度分量视为零。</summary>
    private const double MotionDeadband = 1e-6;

    /// <summary>
    /// Every chassis call goes through this instance; bias reads and the predefined stop reach it
    /// through a cast to AbstractChassis.
    /// </summary>
    private readonly MultiWheelChassis _chassis;
    /// <summary>
    /// The direction last recorded by ActivateMotionFrame, kept in [-π, π). Command methods check
    /// it against the live chassis bias instead of relying on it alone.
    /// </summary>
    private double _activeMotionDirectionRadians;

    /// <summary>车辆标识。</summary>
    public int VehicleId { get; }

    /// <summary>舵轮组中的最大轮半径。</summary>
    public double MaximumWheelRadiusMeters { get; }

    /// <summary>前后半轴距。</summary>
    public double HalfWheelBaseMeters { get; }

    /// <summary>左右半轮距。</summary>
    public double HalfTrackWidthMeters { get; }

    /// <summary>底盘内部保存毫米GCP半径；此处按SI长度对外呈现。</summary>
    public double ControlPointRadiusMeters => _chassis.ControlPointRadius / 1000.0;

    /// <summary>
    /// 当前激活的运动坐标系相对车体+X的方向角。
    /// </summary>
    public double ActiveMotionDirectionRadians => _activeMotionDirectionRadians;

    /// <summary>转向轮对齐误差1σ，单位为度。</summary>
    public double SteeringAlignmentSigmaDegrees
    {
        get => _chassis.SteeringAlignmentSigmaDegrees;
        set
        {
            // The value must be finite, above zero and within float range before it is narrowed
            // into the chassis's float field.
            NumericGuard.EnsureFinitePositive(value, nameof(value));
            EnsureRepresentableAsSingle(value, nameof(value));
            _chassis.SteeringAlignmentSigmaDegrees = (float)value;
        }
    }


    /// <summary>
    /// 复位为车体坐标系。随后，Vx、Vy和角速度按车体坐标系解释。
    /// </summary>
    public void ResetToBodyFrame()
    {
        // Direction 0 maps to a 0° bias, so this writes a zero bias unless the chassis already
        // holds one within tolerance.
        ActivateMotionFrame(0.0);
    }

    /// <summary>
    /// 设置右手运动坐标系：angle=0即车体+X，沿逆时针方向增大。
    /// 底盘偏置已与该方向一致时不再重复下发偏置。
    /// </summary>
    public void ActivateMotionFrame(double motionDirectionRadians)
    {
        NumericGuard.EnsureFinite(motionDirectionRadians, nameof(motionDirectionRadians));
        // Normalizing first makes equivalent inputs give the same bias. For example, 3π/2 becomes
        // -π/2, which is then written as +90°.
        double normalized = AngleMath.NormalizeRadians(motionDirectionRadians);
        // The chassis bias is the negative of the frame direction, so a frame turned π/2 to the
        // left is stored as -90°.
        float activatedBiasDegrees = ConvertRadiansToSingleDegrees(
            -normalized,
            nameof(motionDirectionRadians));
        var bias = ((AbstractChassis)_chassis).GetOriginBias();
        // If the X and Y bias are already near zero and the heading matches after wrapping, the
        // write is skipped and only the recorded direction changes. Wrapping lets 180° and -180°
        // count as equal.
        if (Math.Abs(bias.X) <= BiasTolerance &&
            Math.Abs(bias.Y) <= BiasTolerance &&
            Math.Abs(AngleMath.NormalizeDegrees(bias.Z - activatedBiasDegrees)) <= BiasTolerance)
        {
            SetActiveMotionDirection(normalized);
            return;
        }

        // Otherwise any translational bias is cleared and the heading replaced, so the frame is
        // always a pure rotation of the body frame.
        _chassis.SetOriginBias(0.0f, 0.0f, activatedBiasDegrees);
        SetActiveMotionDirection(normalized);
    }

    /// <summary>
    /// Normalizes again, so this stays in range for any finite input.
    /// </summary>
    private void SetActiveMotionDirection(double motionDirectionRadians)
    {
        _activeMotionDirectionRadians = AngleMath.NormalizeRadians(motionDirectionRadians);
    }

    /// <summary>
    /// 按SI右手坐标系发送车体速度。速度全为零时立即停车；线速度为零而角速度不为零时发送原地旋转；
    /// 否则以前后GCP目标角度在当前运动坐标系中下发。
    /// </summary>
    public bool SendBodyTwist(Twist2D bodyTwist, TimeSpan? interval = null)
    {
        // Rejects components that would not fit in a float. The angular rate is checked in
        // degrees, because that is the unit sent later.
        ValidateTwist(bodyTwist);
        // The deadband applies to the combined planar speed, not to Vx and Vy separately.
        double linearSpeed = Math.Sqrt(
            bodyTwist.VxMetersPerSecond * bodyTwist.VxMetersPerSecond +
            bodyTwist.VyMetersPerSecond * bodyTwist.VyMetersPerSecond);
        if (linearSpeed <= MotionDeadband)
        {
            if (Math.Abs(bodyTwist.OmegaRadiansPerSecond) <= MotionDeadband)
            {
                // A zero twist only stops the chassis and reports true; nothing is sent.
                StopImmediately();
                return true;
            }
            // Pure rotation goes through the XYTh path, which throws unless the body frame is
            // active.
            return SendPureRotation(bodyTwist.OmegaRadiansPerSecond, interval);
        }

        return SendRollingTwistInActiveMotionFrame(bodyTwist, linearSpeed, interval);
    }

    private bool SendRollingTwistInActiveMotionFrame(
        Twist2D bodyTwist,
        double linearSpeedMetersPerSecond,
        TimeSpan? interval)
    {
        // Throws if the chassis bias has changed since ActivateMotionFrame.
        EnsureMotionFrameIsActive(_activeMotionDirectionRadians);
        // Rotating by the negative frame direction expresses the body velocity in the motion
        // frame. With the frame at π/2, body (0, 1) becomes motion (1, 0); ω passes through
        // unchanged.
        Twist2D motionTwist = FrameTransform2D.TransformTwistAtSamePoint(
            new Pose2D(0.0, 0.0, -_activeMotionDirectionRadians),
            bodyTwist);
        double motionVx = motionTwist.VxMetersPerSecond;
        double motionVy = motionTwist.VyMetersPerSecond;
        // A near-zero component along the frame's X cannot be expressed as angles within ±90°, so
        // the chassis is stopped before the exception.
        if (Math.Abs(motionVx) <= MotionDeadband)
        {
            StopImmediately();
            throw new InvalidOperationException(
                "当前车体速度几乎垂直于已经准备的运动坐标系，无法由方向型前后GCP稳定表示。" +
                "请停车后按目标主运动方向重新准备并激活β。");
        }

        // The sign of the along-frame component chooses forward or reverse. Speed takes that sign
        // with the full planar magnitude, including the sideways part.
        int direction = Math.Sign(motionVx);
        double speed = direction * linearSpeedMetersPerSecond;
        // The control points sit R metres ahead of and behind the centre along the frame's X, so
        // rotation adds +ωR to the front lateral velocity and -ωR to the rear.
        double frontY = motionVy + bodyTwist.OmegaRadiansPerSecond * ControlPointRadiusMeters;
        double rearY = motionVy - bodyTwist.OmegaRadiansPerSecond * ControlPointRadiusMeters;
        // Multiplying by direction makes the X argument positive and flips the lateral sign.
        // Example: motionVx = -1, motionVy = 0.5, ω = 0 gives direction -1, speed ≈ -1.118, and
        // both angles atan2(-0.5, 1) ≈ -0.464 rad.
        double scaledVx = direction * motionVx;
        double frontAngle = Math.Atan2(direction * frontY, scaledVx);
        double rearAngle = Math.Atan2(direction * rearY, scaledVx);
        return SendGcpMotionInActiveFrame(speed, frontAngle, rearAngle, interval);
    }

    private bool SendPureRotation(double omegaRadiansPerSecond, TimeSpan? interval)
    {
        // Throws unless the chassis bias is zero within tolerance.
        EnsureBodyFrameIsActive();
        // Sends zero linear velocity, the rate in degrees per second, and a request for the
        // wheel-rotation transition.
        bool sent = _chassis.SendXYThSpeed(
            0.0f,
            0.0f,
            ConvertRadiansToSingleDegrees(
                omegaRadiansPerSecond,
                nameof(omegaRadiansPerSecond)),
            interval,
            wheelRotateTransition: true);
        // When the send is rejected, a stop request is issued before false is returned.
        if (!sent)
        {
            ((AbstractChassis)_chassis).PredefinedDriveStop();
        }
        return sent;
    }

    private bool SendGcpMotionInActiveFrame(
        double speedMetersPerSecond,
        double frontAngleRadians,
        double rearAngleRadians,
        TimeSpan? interval = null)
    {
        // All checks run before the chassis call, so bad input throws without anything being sent.
        EnsureRepresentableAsSingle(speedMetersPerSecond, nameof(speedMetersPerSecond));
        NumericGuard.EnsureFinite(frontAngleRadians, nameof(frontAngleRadians));
        NumericGuard.EnsureFinite(rearAngleRadians, nameof(rearAngleRadians));
        EnsureMotionFrameIsActive(_activeMotionDirectionRadians);
        // Both angles must lie strictly inside ±π/2. The rolling path keeps them there by always
        // passing a positive X argument to atan2.
        if (Math.Abs(frontAngleRadians) >= Math.PI / 2.0 ||
            Math.Abs(rearAngleRadians) >= Math.PI / 2.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(frontAngleRadians),
                "前后GCP角度必须位于正负90度以内，避免四轮几何解算出现奇异值。");
        }

        // Speed is sent in m/s and the angles in degrees, all narrowed to float.
        bool sent = _chassis.SendMotion(
            (float)speedMetersPerSecond,
            ConvertRadiansToSingleDegrees(frontAngleRadians, nameof(frontAngleRadians)),
            ConvertRadiansToSingleDegrees(rearAngleRadians, nameof(rearAngleRadians)),
            interval);
        if (!sent)
        {
            ((AbstractChassis)_chassis).PredefinedDriveStop();
        }
        return sent;
    }

    /// <summary>立即停止驱动。</summary>
    public void StopImmediately()
    {
        ((AbstractChassis)_chassis).PredefinedDriveStop();
    }

    /// <summary>
    /// 仅停止XYTh驱动，保留转向状态。
    /// </summary>
    public void StopXYThDrivePreserveSteeringState()
    {
        _chassis.StopXYThDrivePreserveSteeringState();
    }

    /// <summary>
    /// 把全部舵轮置于同一车体角度，不发送驱动。任一舵轮超出角度限位或没有舵轮时返回false。
    /// </summary>
    public bool PrepareParallelDirection(double directionRadians)
    {
        // Steering angles are body-frame angles, so any non-zero bias makes this throw.
        EnsureBodyFrameIsActive();
        float degrees = ConvertRadiansToSingleDegrees(
            AngleMath.NormalizeRadians(directionRadians),
            nameof(directionRadians));
        var wheels = _chassis.GetSteerWheels();
        // With no steer wheels there is nothing to align, so false is returned.
        if (wheels.Count == 0)
        {
            return false;
        }

        // Every wheel is checked against its limits before any angle is written, so one
        // out-of-range wheel leaves all wheels untouched.
        foreach (var wheel in wheels)
        {
            if (degrees < wheel.AngleLowerLimit || degrees > wheel.AngleUpperLimit)
            {
                return false;
            }
        }

        ((AbstractChassis)_chassis).PredefinedDriveStop();
        // The drive is stopped first, then each wheel gets the same angle.
        // AreParallelWheelsAligned can read back whether the wheels got there.
        foreach (var wheel in wheels)
        {
            wheel.WriteAngle(degrees);
        }

        return true;
    }

    /// <summary>
    /// 读取舵轮角度，判断是否均已在容差内对齐到指定方向。
    /// </summary>
    public bool AreParallelWheelsAligned(double directionRadians, double toleranceRadians)
    {
        NumericGuard.EnsureFiniteNonNegative(toleranceRadians, nameof(toleranceRadians));
        EnsureBodyFrameIsActive();
        float degrees = ConvertRadiansToSingleDegrees(
            AngleMath.NormalizeRadians(directionRadians),
            nameof(directionRadians));
        // The tolerance is converted to degrees so it compares directly with the wheel readings.
        float toleranceDegrees = ConvertRadiansToSingleDegrees(
            toleranceRadians,
            nameof(toleranceRadians));
        // With no steer wheels the loop does not run and the result is true.
        foreach (var wheel in _chassis.GetSteerWheels())
        {
            if (Math.Abs(degrees - wheel.ReadAngle()) > toleranceDegrees)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>把舵轮转为原地旋转姿态；失败时停止驱动。</summary>
    public bool PrepareSpin(TimeSpan? interval = null, double alignmentToleranceDegrees = 2.0)
    {
        // This tolerance is in degrees, unlike the radian tolerance of AdoptPreparedSpinForXYTh.
        NumericGuard.EnsureFiniteNonNegative(
            alignmentToleranceDegrees,
            nameof(alignmentToleranceDegrees));
        EnsureRepresentableAsSingle(alignmentToleranceDegrees, nameof(alignmentToleranceDegrees));
        EnsureBodyFrameIsActive();
        bool prepared = _chassis.PrepareRotateWheels((float)alignmentToleranceDegrees);
        if (!prepared)
        {
            ((AbstractChassis)_chassis).PredefinedDriveStop();
        }
        return prepared;
    }

    /// <summary>把已准备好的原地旋转舵轮姿态交给XYTh驱动使用；失败时停止驱动。</summary>
    public bool AdoptPreparedSpinForXYTh(double toleranceRadians = 0.03490658503988659)
    {
        // The default of 0.0349… rad equals 2°, the same as PrepareSpin's default.
        NumericGuard.EnsureFiniteNonNegative(toleranceRadians, nameof(toleranceRadians));
        EnsureBodyFrameIsActive();
        bool adopted = _chassis.AdoptPreparedRotateWheelsForXYTh(
            ConvertRadiansToSingleDegrees(toleranceRadians, nameof(toleranceRadians)));
        if (!adopted)
        {
            ((AbstractChassis)_chassis).PredefinedDriveStop();
        }
        return adopted;
    }

    /// <summary>最近一次原地旋转准备是否已对齐。</summary>
    public bool AreSpinWheelsAligned => _chassis.LastRotateAligned;

    private static void ValidateTwist(Twist2D twist)
    {
        EnsureRepresentableAsSingle(twist.VxMetersPerSecond, nameof(twist.VxMetersPerSecond));
        EnsureRepresentableAsSingle(twist.VyMetersPerSecond, nameof(twist.VyMetersPerSecond));
        // ω is range-checked after conversion to degrees, the unit SendPureRotation sends.
        EnsureRepresentableAsSingle(
            AngleMath.RadiansToDegrees(twist.OmegaRadiansPerSecond),
            nameof(twist.OmegaRadiansPerSecond));
    }

    private static void EnsureRepresentableAsSingle(double value, string parameterName)
    {
        NumericGuard.EnsureFinite(value, parameterName);
        // Magnitudes beyond float.MaxValue are rejected, so the later cast cannot yield infinity.
        if (value > float.MaxValue || value < -float.MaxValue)
        {
            throw new ArgumentOutOfRangeException(parameterName, "底盘速度命令超过float可表示范围。");
        }
    }

    private static float ConvertRadiansToSingleDegrees(double angleRadians, string parameterName)
    {
        double angleDegrees = AngleMath.RadiansToDegrees(angleRadians);
        // The conversion happens in double, and the range check runs before the narrowing cast.
        EnsureRepresentableAsSingle(angleDegrees, parameterName);
        return (float)angleDegrees;
    }

    private void EnsureBodyFrameIsActive()
    {
        // Direction 0 means an expected bias of 0°.
        EnsureMotionFrameIsActive(motionDirectionRadians: 0.0);
    }

    private void EnsureMotionFrameIsActive(double motionDirectionRadians)
    {
        NumericGuard.EnsureFinite(motionDirectionRadians, nameof(motionDirectionRadians));
        // The expected bias is computed the same way as in ActivateMotionFrame, so a frame
        // activated there passes here.
        float expectedBiasDegrees = ConvertRadiansToSingleDegrees(
            -AngleMath.NormalizeRadians(motionDirectionRadians),
            nameof(motionDirectionRadians));
        var bias = ((AbstractChassis)_chassis).GetOriginBias();
        // Wrapping lets a stored -180° match an expected 180°: the difference -360° normalizes to
        // 0.
        double residualBiasDegrees = AngleMath.NormalizeDegrees(bias.Z - expectedBiasDegrees);
        if (Math.Abs(bias.X) <= BiasTolerance &&
            Math.Abs(bias.Y) <= BiasTolerance &&
            Math.Abs(residualBiasDegrees) <= BiasTolerance)
        {
            return;
        }

        // The message shows both current and expected bias so the mismatch is visible.
        throw new InvalidOperationException(
            "MultiWheelChassis当前运动坐标系与命令不一致。" +
            $"当前偏置为X={bias.X}, Y={bias.Y}, Th={bias.Z}°，" +
            $"期望Th={expectedBiasDegrees}°。");
    }

    /// <summary>底盘最近一次运动分解的失败原因。</summary>
    public string LastFailureReason => _chassis.LastMotionDecomposeFailureReason;
}
