/*
 * Wraps a MultiWheelChassis so callers can command body-frame twists in SI units, while the
 * chassis receives float values in degrees and geometry converted from millimetres. A motion
 * direction β, held in _activeMotionDirectionRadians, is mirrored in the chassis as origin bias
 * (0, 0, −β in degrees). ActivateMotionFrame writes that bias, and each command re-reads it and
 * throws InvalidOperationException on mismatch. Rolling motion is sent in the β frame through
 * SendMotion with front and rear GCP angles. Pure rotation and the steer-wheel preparation methods
 * require the body frame (β = 0, via ResetToBodyFrame). The send, spin-prepare and spin-adopt
 * paths call PredefinedDriveStop when the chassis reports failure.
 */
using System;
using System.Linq;
using System.Numerics;
using CommonUsage.Chassis;

namespace GallaZa.Shared
{
    /// <summary>
    /// 多轮底盘适配器
    /// 将 RALLELIO 的 MultiWheelChassis 包装为项目统一的本体坐标命令接口
    /// 本体系原点为多轮车运动控制参考点GCP，X 向前，Y 向左，角速度逆时针为正
    /// </summary>
    public sealed class MultiWheelChassisAdapter
    {
        //MultiWheelChassis偏置向量的浮点容差
        private const float BiasTolerance = 0.001f;

        //小于该值的平动速度或角速度视为零
        private const double MotionDeadband = 0.000001d;

        /// <summary>
        /// Every chassis call goes through this single instance, and its origin bias is the state
        /// the frame checks compare against.
        /// </summary>
        private readonly MultiWheelChassis _chassis;
        /// <summary>
        /// β in radians, kept in [−π, π). It starts at 0 and changes only through
        /// ActivateMotionFrame, so it can disagree with the chassis bias until that call; the frame
        /// checks then throw.
        /// </summary>
        private double _activeMotionDirectionRadians;

        /// <summary>
        /// 车辆ID，用于日志、碰撞和避让过程的统一标识
        /// </summary>
        public int VehicleId { get; }

        /// <summary>
        /// 用户配置的最大车轮半径，米
        /// </summary>
        public double MaximumWheelRadiusMeters { get; }

        /// <summary>
        /// 对外配置使用的轴距一半，米
        /// 与MultiWheelChassis内部继续使用的HalfWheelBaseMeters含义一致
        /// </summary>
        public double HalfWheelBaseMeters { get; }

        /// <summary>
        /// 对外配置使用的轮距一半，米
        /// 与MultiWheelChassis内部继续使用的HalfTrackWidthMeters含义一致
        /// </summary>
        public double HalfTrackWidthMeters { get; }

        /// <summary>
        /// The geometry comes from where the steer wheels are mounted: the largest |X|, |Y| and
        /// distance from the origin, mm to m.
        /// </summary>
        public MultiWheelChassisAdapter(MultiWheelChassis chassis, int vehicleId)
        {
            _chassis = chassis;
            VehicleId = vehicleId;
            // Positions are taken as millimetres. Max on an empty steer-wheel list throws
            // InvalidOperationException, so a chassis without steer wheels cannot be wrapped.
            // Example: mounts at (±1200, ±800) mm give 1.2 m and 0.8 m.
            var mounts = chassis.GetSteerWheels().Select(w => w.PhysicalPosition).ToList();
            HalfWheelBaseMeters = mounts.Max(p => Math.Abs(p.X)) / 1000d;
            HalfTrackWidthMeters = mounts.Max(p => Math.Abs(p.Y)) / 1000d;
            MaximumWheelRadiusMeters = mounts.Max(p => p.Length()) / 1000d;
        }

        /// <summary>
        /// 运动控制参考点到本体系原点的距离，米
        /// 这是GCP几何量
        /// </summary>
        public double ControlPointRadiusMeters
            => _chassis.ControlPointRadius / 1000d;

        /// <summary>
        /// 已经按原点偏置、方向补偿和θ对齐准备完成的β角，弧度
        /// 方向型命令在偏离该角度时严禁直接发送，必须重新准备并激活
        /// </summary>
        public double ActiveMotionDirectionRadians
            => _activeMotionDirectionRadians;

        /// <summary>
        /// 该车MultiWheelChassis允许θ对齐完成的误差阈值，度
        /// 对应MultiWheelChassis.SteeringAlignmentSigmaDegrees属性
        /// 必须为正并大于θ模型误差，默认2度
        /// </summary>
        public double SteeringAlignmentSigmaDegrees
        {
            get => _chassis.SteeringAlignmentSigmaDegrees;
            set
            {
                // The value must be positive, finite and within float range before it is narrowed
                // for the chassis.
                NumericGuard.EnsureFinitePositive(value, nameof(value));
                EnsureRepresentableAsSingle(value, nameof(value));
                _chassis.SteeringAlignmentSigmaDegrees = (float)value;
            }
        }

        /// <summary>
        /// 返回最后一次失败的运动解算原因
        /// </summary>
        public string LastFailureReason => _chassis.LastMotionDecomposeFailureReason;

        /// <summary>
        /// 将当前本体坐标系回零为运动坐标系
        /// 执行MultiWheelChassis原点偏置和方向补偿必须分别调用原库接口
        /// </summary>
        public void ResetToBodyFrame()
            => ActivateMotionFrame(0d);

        /// <summary>
        /// 激活并确认一个已准备好的运动坐标系
        /// 该API只负责原点偏置和方向补偿，不写θ，也不重新执行β对齐
        /// 方向型命令必须在调用X、Y、Th几何量时显式提供同一个β
        /// </summary>
        /// <param name="motionDirectionRadians">运动坐标系x轴相对本体x轴的角度，弧度</param>
        public void ActivateMotionFrame(double motionDirectionRadians)
        {
            NumericGuard.EnsureFinite(motionDirectionRadians, nameof(motionDirectionRadians));
            // Example: β = π/2 gives a bias angle of −90°; β = π normalizes to −π and gives +180°.
            var normalizedDirectionRadians = AngleMath.NormalizeRadians(motionDirectionRadians);
            var directionDeg = ConvertRadiansToSingleDegrees(-normalizedDirectionRadians, nameof(motionDirectionRadians));
            var currentBias = _chassis.GetOriginBias();
            // The bias is rewritten only when it differs from (0, 0, directionDeg) by more than
            // 0.001, and NormalizeDegrees makes −180° and 180° count as equal. The stored β is
            // updated on both paths.
            if (Math.Abs(currentBias.X) <= BiasTolerance
                && Math.Abs(currentBias.Y) <= BiasTolerance
                && Math.Abs(AngleMath.NormalizeDegrees(currentBias.Z - directionDeg)) <= BiasTolerance)
            {
                SetActiveMotionDirection(normalizedDirectionRadians);
                return;
            }

            // X and Y offsets are always reset to zero; only the angle carries β.
            _chassis.SetOriginBias(0f, 0f, directionDeg);
            SetActiveMotionDirection(normalizedDirectionRadians);
        }

        private void SetActiveMotionDirection(double motionDirectionRadians)
            => _activeMotionDirectionRadians = AngleMath.NormalizeRadians(motionDirectionRadians);

        /// <summary>
        /// 向底盘发送本体坐标系中的速度
        /// 平动与纯自转分别调用MultiWheelChassis的两个原生几何量接口
        /// 纯自转时执行v=0、X=0、Y=0，不引入不存在的中心回正语义
        /// </summary>
        /// <param name="interval">底盘执行间隔，默认由MDCS MotivationBase.DefaultInterval控制</param>
        public bool SendBodyTwist(
            Twist2D bodyTwist,
            TimeSpan? interval = null)
        {
            ValidateTwist(bodyTwist);
            // Magnitude of the planar velocity; the direction and sign are recovered later from
            // the motion-frame components.
            var linearSpeedMps = Math.Sqrt(bodyTwist.VxMetersPerSecond * bodyTwist.VxMetersPerSecond
                + bodyTwist.VyMetersPerSecond * bodyTwist.VyMetersPerSecond);

            // Below the 1e-6 deadband the linear part is dropped entirely. When both parts fall
            // inside it, the chassis is stopped and true is returned.
            if (linearSpeedMps <= MotionDeadband)
            {
                if (Math.Abs(bodyTwist.OmegaRadiansPerSecond) <= MotionDeadband)
                {
                    StopImmediately();
                    return true;
                }

                // Example: (0, 0, 0.5) rad/s is sent as about 28.65°/s. This path throws unless
                // the body frame is active.
                return SendPureRotation(bodyTwist.OmegaRadiansPerSecond, interval);
            }

            //本分支由同一个β通过FrameTransform2D.TransformTwistAtSamePoint变换到运动坐标系
            //GCP命令使用平动速度大小，并通过前后GCP角度表达其方向
            //当车体速度与运动系x轴垂直时，方向型前后GCP无法稳定表示，必须直接拒绝
            return SendRollingTwistInActiveMotionFrame(bodyTwist, linearSpeedMps, interval);
        }

        private bool SendRollingTwistInActiveMotionFrame(
            Twist2D bodyTwist,
            double linearSpeedMetersPerSecond,
            TimeSpan? interval)
        {
            // Re-reads the chassis bias, so a bias changed outside this class is caught before
            // anything is sent.
            EnsureMotionFrameIsActive(_activeMotionDirectionRadians);
            // Rotating by −β expresses the body velocity in the motion frame. Example: β = π/2 and
            // body (0, 1, 0) give (1, 0, 0), which is pure forward motion in the motion frame.
            var velocityInMotionFrame = FrameTransform2D.TransformTwistAtSamePoint(
                new Pose2D(0d, 0d, -_activeMotionDirectionRadians),
                bodyTwist);
            var longitudinalVelocityInMotionFrame = velocityInMotionFrame.VxMetersPerSecond;
            var lateralVelocityInMotionFrame = velocityInMotionFrame.VyMetersPerSecond;
            // A near-zero forward component would push both GCP angles toward ±90°. The chassis is
            // stopped first, and then the exception is thrown.
            if (Math.Abs(longitudinalVelocityInMotionFrame) <= MotionDeadband)
            {
                StopImmediately();
                throw new InvalidOperationException("当前车体速度几乎垂直于已经准备的运动坐标系，无法由方向型前后GCP稳定表示。请停车后按目标主运动方向重新准备并激活β。");
            }

            //前后GCP的横向速度为运动系y向速度叠加角速度在控制点半径处产生的分量
            var longitudinalSign = Math.Sign(longitudinalVelocityInMotionFrame);
            // Speed carries the sign of travel but the full planar magnitude, so lateral velocity
            // still counts toward it.
            var commandedPrincipalVelocity = longitudinalSign * linearSpeedMetersPerSecond;
            // Example: motion-frame velocity (1, 0), omega 0.5 and control-point radius 0.5 m give
            // front 0.25 and rear −0.25 m/s.
            var frontGcpVelocity = lateralVelocityInMotionFrame
                + bodyTwist.OmegaRadiansPerSecond * ControlPointRadiusMeters;
            var rearGcpVelocity = lateralVelocityInMotionFrame
                - bodyTwist.OmegaRadiansPerSecond * ControlPointRadiusMeters;
            // The principal velocity is positive after the sign product, so atan2 keeps both
            // angles within ±90°. Multiplying the lateral terms by the same sign mirrors the
            // angles when reversing. Example: forward 1 m/s with front 0.25 gives about 14.04°;
            // the same motion reversed sends speed −1 with about −14.04°.
            var principalVelocity = longitudinalSign * longitudinalVelocityInMotionFrame;
            var frontAngleRadians = Math.Atan2(
                longitudinalSign * frontGcpVelocity,
                principalVelocity);
            var rearAngleRadians = Math.Atan2(
                longitudinalSign * rearGcpVelocity,
                principalVelocity);
            return SendGcpMotionInActiveFrame(
                commandedPrincipalVelocity,
                frontAngleRadians,
                rearAngleRadians,
                interval);
        }

        private bool SendPureRotation(double omegaRadiansPerSecond, TimeSpan? interval)
        {
            EnsureBodyFrameIsActive();
            var omegaDeg = ConvertRadiansToSingleDegrees(omegaRadiansPerSecond, nameof(omegaRadiansPerSecond));
            // Sends zero X and Y speed with the rate in degrees per second; on failure the chassis
            // is stopped and false is returned.
            var success = _chassis.SendXYThSpeed(0f, 0f, omegaDeg, interval, true);
            if (!success)
            {
                _chassis.PredefinedDriveStop();
            }

            return success;
        }

        private bool SendGcpMotionInActiveFrame(
            double speedMetersPerSecond,
            double frontAngleRadians,
            double rearAngleRadians,
            TimeSpan? interval = null)
        {
            // Speed is only range-checked here and is narrowed to float in the SendMotion call
            // below.
            EnsureRepresentableAsSingle(speedMetersPerSecond, nameof(speedMetersPerSecond));
            NumericGuard.EnsureFinite(frontAngleRadians, nameof(frontAngleRadians));
            NumericGuard.EnsureFinite(rearAngleRadians, nameof(rearAngleRadians));
            // The frame is checked again because this is the last step before the chassis receives
            // the command.
            EnsureMotionFrameIsActive(_activeMotionDirectionRadians);
            // Angles of exactly ±90° are rejected as well.
            if (Math.Abs(frontAngleRadians) >= Math.PI * 0.5d
                || Math.Abs(rearAngleRadians) >= Math.PI * 0.5d)
            {
                throw new ArgumentOutOfRangeException(nameof(frontAngleRadians), "前后GCP角度必须位于正负90度以内，避免四轮几何解算出现奇异值。");
            }

            var success = _chassis.SendMotion(
                (float)speedMetersPerSecond,
                ConvertRadiansToSingleDegrees(frontAngleRadians, nameof(frontAngleRadians)),
                ConvertRadiansToSingleDegrees(rearAngleRadians, nameof(rearAngleRadians)),
                interval,
                0f,
                0f,
                0f,
                0f);
            if (!success)
            {
                _chassis.PredefinedDriveStop();
            }

            return success;
        }

        /// <summary>
        /// 立即执行底盘预定义停车
        /// </summary>
        public void StopImmediately()
            => _chassis.PredefinedDriveStop();

        /// <summary>
        /// 已对齐状态下立即停止平动和角度解算，同时保留原地调姿刚刚到位的合格θ轮设定角
        /// 需要执行纯自转时，应继续发送角速度或进入λ过渡后再调用原库Rotate
        /// </summary>
        public void StopXYThDrivePreserveSteeringState()
            => _chassis.StopXYThDrivePreserveSteeringState();

        /// <summary>
        /// 让所有θ轮转向同一方向
        /// 每轮写入前会执行对应方向的角度限位判断，任一轮超限则不写入
        /// </summary>
        /// <param name="directionRadians">本体坐标系中的角度，弧度</param>
        public bool PrepareParallelDirection(double directionRadians)
        {
            EnsureBodyFrameIsActive();
            // Example: 3π/2 normalizes to −π/2 and is written to every wheel as −90°.
            var directionDeg = ConvertRadiansToSingleDegrees(AngleMath.NormalizeRadians(directionRadians), nameof(directionRadians));
            var steerWheels = _chassis.GetSteerWheels();
            // With no steer wheels nothing can be aligned, so false is returned without stopping
            // the drive.
            if (steerWheels.Count == 0)
            {
                return false;
            }

            //先整体判断，避免一部分轮被写入、另一部分轮保持旧方向
            foreach (var wheel in steerWheels)
            {
                // Limits are compared in degrees and are inclusive at both ends; a rejection
                // leaves every wheel and the drive untouched.
                if (directionDeg < wheel.AngleLowerLimit || directionDeg > wheel.AngleUpperLimit)
                {
                    return false;
                }
            }

            // The drive is stopped before any wheel angle changes.
            _chassis.PredefinedDriveStop();
            foreach (var wheel in steerWheels)
            {
                wheel.WriteAngle(directionDeg);
            }

            // true only means the angles were written; AreParallelWheelsAligned reports whether
            // the wheels have arrived.
            return true;
        }

        /// <summary>
        /// 查询统一θ方向是否已经完成到位判断
        /// 使用各θ轮ReadAngle读数与目标方向比较
        /// </summary>
        public bool AreParallelWheelsAligned(double directionRadians, double toleranceRadians)
        {
            // A zero tolerance demands an exact match between the float target and the reading.
            NumericGuard.EnsureFiniteNonNegative(toleranceRadians, nameof(toleranceRadians));
            EnsureBodyFrameIsActive();

            var directionDeg = ConvertRadiansToSingleDegrees(AngleMath.NormalizeRadians(directionRadians), nameof(directionRadians));
            var toleranceDeg = ConvertRadiansToSingleDegrees(toleranceRadians, nameof(toleranceRadians));
            // Every wheel must be within tolerance; with no steer wheels the loop is skipped and
            // true is returned.
            foreach (var wheel in _chassis.GetSteerWheels())
            {
                if (Math.Abs(directionDeg - wheel.ReadAngle()) > toleranceDeg)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 调用原库PrepareRotateWheels，使θ轮准备原地旋转
        /// 准备失败时立即停车
        /// </summary>
        public bool PrepareSpin(TimeSpan? interval = null, double alignmentToleranceDegrees = 2.0d)
        {
            // The tolerance stays in degrees here, and zero is allowed.
            NumericGuard.EnsureFiniteNonNegative(alignmentToleranceDegrees, nameof(alignmentToleranceDegrees));
            EnsureRepresentableAsSingle(alignmentToleranceDegrees, nameof(alignmentToleranceDegrees));
            EnsureBodyFrameIsActive();
            var success = _chassis.PrepareRotateWheels((float)alignmentToleranceDegrees);
            if (!success)
            {
                _chassis.PredefinedDriveStop();
            }

            return success;
        }

        /// <summary>
        /// 将已准备的原地旋转轮角交给XYTh驱动使用
        /// 判断失败时立即停车
        /// </summary>
        /// <param name="toleranceRadians">复核容差，弧度</param>
        public bool AdoptPreparedSpinForXYTh(double toleranceRadians = 0.03490658503988659d)
        {
            NumericGuard.EnsureFiniteNonNegative(toleranceRadians, nameof(toleranceRadians));
            EnsureBodyFrameIsActive();
            // The radian tolerance is converted to float degrees; the default converts to 2°.
            var success = _chassis.AdoptPreparedRotateWheelsForXYTh(
                ConvertRadiansToSingleDegrees(toleranceRadians, nameof(toleranceRadians)));
            if (!success)
            {
                _chassis.PredefinedDriveStop();
            }

            return success;
        }

        /// <summary>
        /// 最后一次Rotate解算时，各轮是否都落入误差范围
        /// </summary>
        public bool AreSpinWheelsAligned => _chassis.LastRotateAligned;

        private void EnsureBodyFrameIsActive()
            => EnsureMotionFrameIsActive(0d);

        private void EnsureMotionFrameIsActive(double motionDirectionRadians)
        {
            NumericGuard.EnsureFinite(motionDirectionRadians, nameof(motionDirectionRadians));
            // The expected bias angle is −β in degrees, mirroring ActivateMotionFrame; β = 0
            // expects 0°.
            var expectedBiasAngleDeg = ConvertRadiansToSingleDegrees(
                -AngleMath.NormalizeRadians(motionDirectionRadians),
                nameof(motionDirectionRadians));
            var bias = _chassis.GetOriginBias();
            // The difference is wrapped, so a bias of −180° matches an expectation of 180°.
            var angleError = AngleMath.NormalizeDegrees(bias.Z - expectedBiasAngleDeg);
            if (Math.Abs(bias.X) <= BiasTolerance
                && Math.Abs(bias.Y) <= BiasTolerance
                && Math.Abs(angleError) <= BiasTolerance)
            {
                return;
            }

            // Nothing is changed or stopped here; the frame has to be activated again before
            // commands pass.
            throw new InvalidOperationException("MultiWheelChassis当前运动坐标系与命令不一致。" +
                $"当前偏置为X={bias.X}, Y={bias.Y}, Th={bias.Z}°，" +
                $"期望Th={expectedBiasAngleDeg}°。");
        }

        private static void ValidateTwist(Twist2D twist)
        {
            // Omega is checked in degrees because that is the unit sent to the chassis.
            // RadiansToDegrees throws first on a non-finite omega.
            EnsureRepresentableAsSingle(twist.VxMetersPerSecond, nameof(twist.VxMetersPerSecond));
            EnsureRepresentableAsSingle(twist.VyMetersPerSecond, nameof(twist.VyMetersPerSecond));
            EnsureRepresentableAsSingle(
                AngleMath.RadiansToDegrees(twist.OmegaRadiansPerSecond),
                nameof(twist.OmegaRadiansPerSecond));
        }

        private static void EnsureRepresentableAsSingle(double value, string parameterName)
        {
            //MultiWheelChassis通过显式float边界接收工程制命令，double命令超过float范围会隐式溢出
            NumericGuard.EnsureFinite(value, parameterName);
            // Only the range is checked; in-range values still lose precision when cast to float.
            if (value > float.MaxValue || value < -float.MaxValue)
            {
                throw new ArgumentOutOfRangeException(parameterName, "底盘速度命令超过float可表示范围。");
            }
        }

        private static float ConvertRadiansToSingleDegrees(double angleRadians, string parameterName)
        {
            // No wrapping is applied: 7 rad becomes about 401.07°.
            var angleDeg = AngleMath.RadiansToDegrees(angleRadians);
            EnsureRepresentableAsSingle(angleDeg, parameterName);
            return (float)angleDeg;
        }
    }
}
