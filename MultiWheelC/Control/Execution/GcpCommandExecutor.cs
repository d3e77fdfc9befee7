/*
 * Rate-limits the front and rear steering angles of a GCP command and converts the result into a
 * control-point body twist. It rotates that twist by a fixed motion direction and sends it to the
 * chassis adapter for one control period. The last sent angles persist between calls and are the
 * starting point for the next limit step, so Execute is meant to run once per cycle with that
 * cycle's duration. A near-zero speed stops the chassis and holds the angles. Send failures come
 * back through the return value and LastFailureReason rather than as exceptions.
 */
using System;
using MultiWheelC.Control.Allocation;
using GallaZa.Shared;

namespace MultiWheelC.Control.Execution
{
    /// <summary>
    /// 将控制层GCP命令按转向角速率限幅后，经底盘适配器以车体速度执行。
    /// </summary>
    public sealed class GcpCommandExecutor
    {
        /// <summary>
        /// Speeds with a magnitude at or below this count as a stop request, so tiny numeric
        /// residue does not drive the chassis.
        /// </summary>
        private const double StopSpeedDeadbandMetersPerSecond = 1e-6;

        private readonly MultiWheelChassisAdapter _chassisAdapter;
        private readonly double _motionDirectionInBodyRadians;
        /// <summary>
        /// These start at zero on construction and change only in Execute's limit step. Stop leaves
        /// them untouched, so motion resumes from the held angles.
        /// </summary>
        private double _lastFrontAngleRadians;
        private double _lastRearAngleRadians;

        public string LastFailureReason { get; private set; } = string.Empty;

        public GcpCommandExecutor(MultiWheelChassisAdapter chassisAdapter, double maximumGcpAngleRateRadiansPerSecond = 10.0 * Math.PI / 180.0, double motionDirectionInBodyRadians = 0.0)
        {
            _chassisAdapter = chassisAdapter ?? throw new ArgumentNullException("chassisAdapter");
            EnsureFinitePositive(maximumGcpAngleRateRadiansPerSecond, "maximumGcpAngleRateRadiansPerSecond");
            NumericGuard.EnsureFinite(motionDirectionInBodyRadians, "motionDirectionInBodyRadians");
            MaximumGcpAngleRateRadiansPerSecond = maximumGcpAngleRateRadiansPerSecond;
            _motionDirectionInBodyRadians = AngleMath.NormalizeRadians(motionDirectionInBodyRadians);
        }

        public int VehicleId
        {
            get { return _chassisAdapter.VehicleId; }
        }

        public double MaximumGcpAngleRateRadiansPerSecond { get; }

        public GcpMotionCommand? LastRequestedCommand { get; private set; }

        public GcpMotionCommand? LastSentCommand { get; private set; }

        public bool Execute(GcpMotionCommand command, double deltaTimeSeconds)
        {
            EnsureFinitePositive(deltaTimeSeconds, "deltaTimeSeconds");
            LastRequestedCommand = command;

            if (Math.Abs(command.SpeedMetersPerSecond) <= StopSpeedDeadbandMetersPerSecond)
            {
                Stop();
                // Speed is zeroed but the angles are the held ones, not the requested ones,
                // because no limit step runs in this branch.
                LastSentCommand = new GcpMotionCommand(0.0, _lastFrontAngleRadians, _lastRearAngleRadians);
                return true;
            }

            // Example: the default 10°/s is about 0.1745 rad/s, so with a 0.1 s cycle each angle
            // moves at most about 0.01745 rad toward its target.
            double maximumAngleDeltaRadians = MaximumGcpAngleRateRadiansPerSecond * deltaTimeSeconds;
            _lastFrontAngleRadians = MoveTowards(_lastFrontAngleRadians, command.FrontAngleRadians, maximumAngleDeltaRadians);
            _lastRearAngleRadians = MoveTowards(_lastRearAngleRadians, command.RearAngleRadians, maximumAngleDeltaRadians);

            GcpMotionCommand limitedCommand = new GcpMotionCommand(
                command.SpeedMetersPerSecond,
                _lastFrontAngleRadians,
                _lastRearAngleRadians);
            LastSentCommand = limitedCommand;

            Twist2D controlPointTwist = GcpKinematics.ToBodyTwist(
                limitedCommand,
                _chassisAdapter.ControlPointRadiusMeters);
            // 按运动方向配置，把控制点车体速度旋转到底盘车体坐标后再发送。
            Pose2D planarRotationInBody = new Pose2D(0.0, 0.0, _motionDirectionInBodyRadians);
            Twist2D transformedBodyTwist = FrameTransform2D.TransformTwistAtSamePoint(
                planarRotationInBody,
                controlPointTwist);
            // The cycle duration goes with the twist, which is why the period must be convertible
            // to a TimeSpan.
            bool sent = _chassisAdapter.SendBodyTwist(
                transformedBodyTwist,
                TimeSpan.FromSeconds(deltaTimeSeconds));
            LastFailureReason = sent ? string.Empty : BuildFailureReason();
            return sent;
        }

        public void Stop()
        {
            _chassisAdapter.StopImmediately();
            LastFailureReason = string.Empty;
        }

        /// <summary>
        /// Steps current toward target by at most maximumChange and lands exactly on target when it
        /// is within reach. Example: current 0.0, target 0.05 and step 0.02 give 0.02. Values are
        /// compared as plain numbers, with no angle wrapping.
        /// </summary>
        private static double MoveTowards(double current, double target, double maximumChange)
        {
            double difference = target - current;
            if (Math.Abs(difference) <= maximumChange)
            {
                return target;
            }

            return current + Math.Sign(difference) * maximumChange;
        }

        private string BuildFailureReason()
        {
            // The adapter's own reason is preferred; the fixed message is used only when that
            // reason is null or whitespace.
            if (!string.IsNullOrWhiteSpace(_chassisAdapter.LastFailureReason))
            {
                return _chassisAdapter.LastFailureReason;
            }

            return "旧版SendMotion未能完成GCP运动分解。";
        }

        /// <summary>
        /// The upper bound keeps TimeSpan.FromSeconds from overflowing on the period. The same
        /// check is reused for the angle rate.
        /// </summary>
        private static void EnsureFinitePositive(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) ||
                value <= 0.0 || value > TimeSpan.MaxValue.TotalSeconds)
            {
                throw new ArgumentOutOfRangeException(parameterName, "GCP命令控制周期必须是TimeSpan可表示的正有限秒数。");
            }
        }
    }
}
