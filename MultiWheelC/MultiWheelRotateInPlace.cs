/*
 * Turns the vehicle in place to an absolute heading in three yielded phases. First it steers the
 * wheels into the spin pattern and waits until they stay aligned for WheelAlignmentStableSeconds.
 * It then hands that steering to the XYTh drive and runs a PID loop on heading error that sends
 * pure yaw twists. Finally it stops driving and runs PrepareWheelsForward so the wheels end
 * parallel to the heading. Parameters left null come from the pilot configuration, and the finally
 * block stops the adapter on completion, exception or disposal.
 */
using System;
using System.Collections.Generic;
using ClumsyCore.Pilot;
using CommonUsage;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Pilot;
using DaldaVel.Clumsy.Pilot.MultiWheel;
using DaldaVel.Commons.Controllers;
using GallaZa.Shared;
using MultiWheelC.StateEstimation;

namespace MultiWheelC
{
    public class MultiWheelRotateInPlace : MovementDefinition
    {
        /// <summary>
        /// Target heading in degrees, normalized with NormalizeDegrees before use, so whole-turn
        /// offsets do not change the target.
        /// </summary>
        public float AngleTarget;

        /// <summary>
        /// When set, this is used instead of the state provider as the heading source; it must
        /// return degrees, and NaN or infinity throws.
        /// </summary>
        public Func<float> ThetaReader;

        public IVehicleStateProvider StateProvider;

        /// <summary>
        /// When set, its result replaces the configuration PID parameters as a whole, and a null
        /// result throws during validation.
        /// </summary>
        public Func<PIDParams> PidparamsRead;

        /// <summary>
        /// Recreated on each run once the wheel alignment phase has finished.
        /// </summary>
        public PIDController thPid;

        /// <summary>
        /// Evaluated when the object is created, not when Get runs, so Get throws if the chassis at
        /// creation time was not a MultiWheelChassis.
        /// </summary>
        public MultiWheelChassis Chassis = BasicPilotBase.Chassis as MultiWheelChassis;

        /// <summary>
        /// Receives the commanded yaw rate in degrees per second, and 0 whenever the loop stops
        /// driving.
        /// </summary>
        public Action<float> CommandAngularSpeedObserver;

        /// <summary>
        /// Zero is allowed and ends alignment on the first cycle that reads aligned.
        /// </summary>
        public float WheelAlignmentStableSeconds = 0.3f;

        public float? WheelAlignmentToleranceDegrees;

        /// <summary>
        /// Measured from the start of alignment, so the stable wait counts toward it.
        /// </summary>
        public float WheelAlignmentTimeoutSeconds = 10f;

        public float? MinimumAngularSpeedDegreesPerSecond;

        public float? RotationTimeoutSeconds;

        public override IEnumerable<bool> Get()
        {
            if (Chassis == null)
            {
                throw new InvalidOperationException("当前底盘不是MultiWheelChassis，无法执行原地自转。");
            }

            // Defaults for the PID come from the in-place rotation settings in the pilot
            // configuration; the dead zone doubles as the arrival tolerance in degrees.
            PilotConfig conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            PIDParams pidParameters = PidparamsRead == null
                ? new PIDParams
                {
                    Kp = conf.InPlaceRotateKp,
                    Ki = conf.InPlaceRotateKi,
                    Kd = conf.InPlaceRotateKd,
                    MaxI = conf.InPlaceRotateMaxI,
                    DeadZone = conf.InPlaceRotateArriveDeg,
                    SpeedAccPerSec = conf.InPlaceRotateAcc,
                    OutputUpperThreshold = conf.InPlaceRotateMaxSpeed
                }
                : PidparamsRead();
            float wheelAlignmentToleranceDegrees = WheelAlignmentToleranceDegrees ?? conf.InPlaceRotateWheelAlignDeg;
            float minimumAngularSpeedDegreesPerSecond =
                MinimumAngularSpeedDegreesPerSecond ?? conf.InPlaceRotateMinimumSpeed;
            float rotationTimeoutSeconds = RotationTimeoutSeconds ?? conf.InPlaceRotateTimeoutSec;
            IVehicleStateProvider stateProvider = StateProvider ??
                ParkingVehicleStateProviderFactory.Create(Chassis, conf);
            // Validation runs on the first MoveNext, before any wheel command is sent.
            ValidateParameters(
                pidParameters,
                wheelAlignmentToleranceDegrees,
                minimumAngularSpeedDegreesPerSecond,
                rotationTimeoutSeconds);

            MultiWheelChassisAdapter adapter = new MultiWheelChassisAdapter(
                Chassis,
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.CarNum);
            // The adapter is reset to the body frame before any spin target is computed.
            adapter.ResetToBodyFrame();

            try
            {
                DateTime alignmentStarted = DateTime.Now;
                DateTime? alignedSince = null;

                while (true)
                {
                    // 原地自转必须由舵轮生成纯自转速度。此准备阶段等待舵轮稳定到位，
                    // 再交给XYTh控制。
                    if (!adapter.PrepareSpin(
                        null,
                        wheelAlignmentToleranceDegrees))
                    {
                        throw new InvalidOperationException(
                            "无法生成原地自转舵轮目标：" +
                            adapter.LastFailureReason);
                    }

                    // alignedSince marks when continuous alignment began, and any misaligned cycle
                    // clears it; with 0.3 s stable time, the wheels must read aligned on every
                    // cycle for 0.3 s.
                    if (adapter.AreSpinWheelsAligned)
                    {
                        if (!alignedSince.HasValue)
                        {
                            alignedSince = DateTime.Now;
                        }
                        if ((DateTime.Now - alignedSince.Value).TotalSeconds >=
                            WheelAlignmentStableSeconds)
                        {
                            break;
                        }
                    }
                    else
                    {
                        alignedSince = null;
                    }

                    // Checked after the stability test, so a cycle that completes the stable
                    // period breaks out before the timeout is evaluated.
                    if ((DateTime.Now - alignmentStarted).TotalSeconds > WheelAlignmentTimeoutSeconds)
                    {
                        throw new TimeoutException("原地自转舵轮在限定时间内未稳定到位。");
                    }
                    yield return true;
                }

                // 将刚才经过稳定性确认的自转舵角直接交接给XYTh控制。
                double rotationEntryToleranceRadians = AngleMath.DegreesToRadians(
                    wheelAlignmentToleranceDegrees);
                // Failure here throws with the adapter's LastFailureReason, before any yaw command
                // is sent.
                if (!adapter.AdoptPreparedSpinForXYTh(rotationEntryToleranceRadians))
                {
                    throw new InvalidOperationException(
                        "无法将已到位的自转舵角交接给XYTh：" +
                        adapter.LastFailureReason);
                }

                float targetAngle = (float)AngleMath.NormalizeDegrees(AngleTarget);
                float currentAngle = ReadCurrentAngleDegrees(stateProvider);
                // The PID reads heading through this captured variable, which the loop refreshes
                // before each GetResponse, so the controller always sees the heading read in the
                // same cycle.
                float cachedCurrentAngle = currentAngle;

                // Built with only Kp and zeros, and ChangeParameters then applies the full
                // parameter set, including the limits and acceleration.
                thPid = new PIDController(() => cachedCurrentAngle,
                    pidParameters.Kp,
                    0,
                    0,
                    0,
                    0,
                    -1,
                    -1
                );
                thPid.ChangeParameters(
                    pidParameters.Kp,
                    pidParameters.Ki,
                    pidParameters.Kd,
                    pidParameters.MaxI,
                    pidParameters.DeadZone,
                    pidParameters.OutputUpperThreshold,
                    pidParameters.SpeedAccPerSec
                );

                DateTime lastCommandTime = DateTime.Now;
                DateTime rotationStarted = DateTime.Now;
                while (true)
                {
                    // This timeout is measured from the start of the control loop, so alignment
                    // time does not count against it.
                    if ((DateTime.Now - rotationStarted).TotalSeconds > rotationTimeoutSeconds)
                    {
                        throw new TimeoutException(
                            $"原地自转超过{rotationTimeoutSeconds:F1}s仍未到位。");
                    }

                    currentAngle = ReadCurrentAngleDegrees(stateProvider);
                    cachedCurrentAngle = currentAngle;
                    float rawYawRate = thPid.GetResponse(targetAngle, true);
                    // The error is taken as the shortest difference, so the sign and the dead-zone
                    // test follow the shorter way around; for a target of 350 and a current
                    // heading of 10, the magnitude is 20, not 340.
                    float angleError = (float)AngleMath.ShortestDifferenceDegrees(
                        targetAngle,
                        currentAngle);

                    // 航向误差进入死区后发送零指令，由PID到达判断声明完成。
                    if (Math.Abs(angleError) <= pidParameters.DeadZone)
                    {
                        CommandAngularSpeedObserver?.Invoke(0f);
                        adapter.StopXYThDrivePreserveSteeringState();
                        // Inside the dead zone the drive is stopped on every cycle, and the loop
                        // ends only when the PID reports arrival; until then it keeps yielding.
                        if (thPid.IsArrived(0))
                        {
                            break;
                        }
                        yield return true;
                        continue;
                    }

                    float commandYawRateDegreesPerSecond = rawYawRate;

                    // 目标尚未到达且PID输出接近0时，使用最小角速度跨过低速死区。
                    if (Math.Abs(commandYawRateDegreesPerSecond) > 1e-6f &&
                        Math.Abs(commandYawRateDegreesPerSecond) < minimumAngularSpeedDegreesPerSecond)
                    {
                        commandYawRateDegreesPerSecond =
                            Math.Sign(angleError) * minimumAngularSpeedDegreesPerSecond;
                    }

                    // A zero output outside the dead zone stops the drive for this cycle instead
                    // of sending an empty twist.
                    if (Math.Abs(commandYawRateDegreesPerSecond) <= 1e-6f)
                    {
                        CommandAngularSpeedObserver?.Invoke(0f);
                        adapter.StopXYThDrivePreserveSteeringState();
                        yield return true;
                        continue;
                    }

                    CommandAngularSpeedObserver?.Invoke(commandYawRateDegreesPerSecond);
                    DateTime currentTime = DateTime.Now;
                    // The delta is measured between sent commands, so the first one also covers
                    // any dead-zone or zero-output cycles since the loop began.
                    TimeSpan loopDelta = currentTime - lastCommandTime;
                    lastCommandTime = currentTime;
                    float angularSpeedRad = (float)AngleMath.DegreesToRadians(commandYawRateDegreesPerSecond);

                    // Sends a pure yaw twist in radians per second with zero linear velocity; if
                    // the adapter fails, the method throws with its reason.
                    if (!adapter.SendBodyTwist(
                        new Twist2D(0d, 0d, angularSpeedRad),
                        loopDelta))
                    {
                        throw new InvalidOperationException(
                            "安全XYTh原地旋转底盘解算失败：" +
                            adapter.LastFailureReason);
                    }

                    yield return true;
                }

                // After arrival, the drive is stopped while steering is kept, before the wheels
                // are turned back.
                CommandAngularSpeedObserver?.Invoke(0f);
                adapter.StopXYThDrivePreserveSteeringState();

                // 目标航向到达后不能留下指向原地自转方向的舵角。先请求四只舵轮回正，
                // 等它们连续稳定统一之后再声明这个原地自转动作完成。
                PrepareWheelsForward wheelPreparation = new PrepareWheelsForward();
                // Preparation yields are forwarded, and its timeout exception propagates through
                // this iterator.
                foreach (bool preparationStillAdvancing in wheelPreparation.Get())
                {
                    if (!preparationStillAdvancing)
                    {
                        break;
                    }
                    yield return true;
                }
                if (!wheelPreparation.Completed)
                {
                    throw new InvalidOperationException("原地自转完成后舵轮未能稳定回到车头方向。");
                }
                Console.WriteLine($"final rotate to {targetAngle}, wheels forward");
            }
            finally
            {
                CommandAngularSpeedObserver?.Invoke(0f);
                // Runs when the iterator finishes, throws or is disposed early, so the adapter is
                // stopped in each of those cases.
                adapter.StopImmediately();
            }
        }

        /// <summary>
        /// Only the alignment tolerance and stable time may be zero. Kp, the dead zone, the output
        /// limit, the acceleration, the minimum speed and both timeouts must be finite and
        /// positive. A minimum speed above the output limit, such as 5 with a limit of 3, throws.
        /// </summary>
        private void ValidateParameters(
            PIDParams pidParameters,
            float wheelAlignmentToleranceDegrees,
            float minimumAngularSpeedDegreesPerSecond,
            float rotationTimeoutSeconds)
        {
            EnsureFinitePositive(wheelAlignmentToleranceDegrees, nameof(WheelAlignmentToleranceDegrees), true);
            EnsureFinitePositive(WheelAlignmentStableSeconds, nameof(WheelAlignmentStableSeconds), true);
            EnsureFinitePositive(WheelAlignmentTimeoutSeconds, nameof(WheelAlignmentTimeoutSeconds));
            EnsureFinitePositive(
                minimumAngularSpeedDegreesPerSecond,
                nameof(MinimumAngularSpeedDegreesPerSecond));
            EnsureFinitePositive(rotationTimeoutSeconds, nameof(RotationTimeoutSeconds));
            if (pidParameters == null)
            {
                throw new InvalidOperationException("原地自转PID参数读取结果为空。");
            }
            EnsureFinitePositive(
                pidParameters.DeadZone,
                $"{nameof(PidparamsRead)}.{nameof(PIDParams.DeadZone)}");
            EnsureFinitePositive(
                pidParameters.OutputUpperThreshold,
                $"{nameof(PidparamsRead)}.{nameof(PIDParams.OutputUpperThreshold)}");
            EnsureFinitePositive(
                pidParameters.SpeedAccPerSec,
                $"{nameof(PidparamsRead)}.{nameof(PIDParams.SpeedAccPerSec)}");
            EnsureFinitePositive(pidParameters.Kp, $"{nameof(PidparamsRead)}.{nameof(PIDParams.Kp)}");
            if (minimumAngularSpeedDegreesPerSecond > pidParameters.OutputUpperThreshold)
            {
                throw new InvalidOperationException("原地自转最小有效角速度不能大于最大角速度。");
            }
        }

        /// <summary>
        /// ThetaReader values are normalized, while provider yaw is converted from radians; a
        /// failed read throws with the provider's reason appended.
        /// </summary>
        private float ReadCurrentAngleDegrees(IVehicleStateProvider stateProvider)
        {
            if (ThetaReader != null)
            {
                float customYawDegrees = ThetaReader();
                if (float.IsNaN(customYawDegrees) || float.IsInfinity(customYawDegrees))
                {
                    throw new InvalidOperationException("自定义航向读取结果不是有效角度。");
                }

                return (float)AngleMath.NormalizeDegrees(customYawDegrees);
            }

            if (stateProvider == null || !stateProvider.TryGetState(out VehicleState state))
            {
                throw new InvalidOperationException(
                    "无法从Detour状态源读取有效车辆航向。" +
                    GetStateProviderFailureReason(stateProvider));
            }

            return (float)AngleMath.RadiansToDegrees(state.PoseInWorld.YawRadians);
        }

        /// <summary>
        /// Only the two provider types shown expose a reason; any other provider yields an empty
        /// string.
        /// </summary>
        private static string GetStateProviderFailureReason(IVehicleStateProvider stateProvider)
        {
            if (stateProvider is WheelFeedbackVehicleStateProvider feedbackState)
            {
                return feedbackState.LastFailureReason;
            }
            if (stateProvider is DetourVehicleStateProvider detourState)
            {
                return detourState.LastFailureReason;
            }
            return string.Empty;
        }

        /// <summary>
        /// allowZero switches the lower bound from strictly positive to non-negative.
        /// </summary>
        private static void EnsureFinitePositive(float value, string parameterName, bool allowZero = false)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || (allowZero ? value < 0f : value <= 0f))
            {
                throw new ArgumentOutOfRangeException(parameterName, "原地自转参数必须是有效的正数。");
            }
        }
    }
}
