/*
 * Runs trajectory following as a cooperative iterator, where each yield true gives up one tick and
 * the final yield false marks the end. Every tuning value comes from its nullable override field
 * when that field is set, and from the parking configuration otherwise. Setup runs in a fixed
 * order: it validates the inputs, requires a MultiWheelChassis, and turns the wheels to the motion
 * direction. It then builds the adapter, state provider, lateral and longitudinal controllers,
 * allocator and executor into one ParkingGeometricController. It cycles that controller with
 * measured time steps until it reports Completed, and throws on fault, early inactivity or
 * timeout. Afterwards it can turn the wheels back forward.
 */
namespace MultiWheelC
{
    public sealed class TrajectoryTrackingMovement : ClumsyCore.Pilot.MovementDefinition
    {
        public override System.Collections.Generic.IEnumerable<bool> Get()
        {
            // This code runs on the first MoveNext, not when Get is called. Override fields and
            // Conf are read only once at that point, so changing them later has no effect on a run
            // already in progress.
            var config = DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                PilotConfig, PilotDefinition>.Conf;

            // Each `??` uses the override when it has a value and the configuration value when it
            // is null.
            double stanleyCrossTrackGainPerSecond =
                StanleyCrossTrackGainPerSecond ?? config.ParkingStanleyCrossTrackGain;
            double stanleyHeadingErrorGain =
                StanleyHeadingErrorGain ?? config.ParkingStanleyHeadingGain;
            double stanleyMinimumSpeedMetersPerSecond =
                StanleyMinimumSpeedMetersPerSecond ?? config.ParkingStanleyMinimumSpeed;
            bool stanleyUsesActualSpeed =
                StanleyUsesActualSpeed ?? config.ParkingStanleyUseActualSpeed;
            double stanleyCurvaturePreviewSeconds =
                StanleyCurvaturePreviewSeconds
                ?? config.ParkingStanleyCurvaturePreviewSeconds;
            double stanleyMaximumCurvaturePreviewMeters =
                StanleyMaximumCurvaturePreviewMeters
                ?? config.ParkingStanleyMaximumCurvaturePreviewMeters;
            // An override is already in radians and is used as is. Only the configuration fallback
            // is in degrees and gets converted, so a configured 30 becomes about 0.5236.
            double maximumCrossTrackCorrectionRadians =
                MaximumCrossTrackCorrectionRadians
                ?? GallaZa.Shared.AngleMath.DegreesToRadians(
                    config.ParkingMaximumCrossTrackCorrectionDegrees);
            double maximumHeadingCorrectionRadians =
                MaximumHeadingCorrectionRadians
                ?? GallaZa.Shared.AngleMath.DegreesToRadians(
                    config.ParkingMaximumHeadingCorrectionDegrees);

            double longitudinalKp =
                LongitudinalKp ?? config.ParkingLongitudinalKp;
            double longitudinalKiPerSecond =
                LongitudinalKiPerSecond ?? config.ParkingLongitudinalKi;
            double longitudinalKdSeconds =
                LongitudinalKdSeconds ?? config.ParkingLongitudinalKd;
            double maximumIntegralCorrectionMetersPerSecond =
                MaximumIntegralCorrectionMetersPerSecond
                ?? config.ParkingMaximumIntegralCorrection;
            double maximumCommandSpeedMetersPerSecond =
                MaximumCommandSpeedMetersPerSecond
                ?? config.ParkingMaximumCommandSpeed;
            double longitudinalSpeedErrorDeadbandMetersPerSecond =
                LongitudinalSpeedErrorDeadbandMetersPerSecond
                ?? config.ParkingLongitudinalSpeedErrorDeadband;

            double maximumGcpAngleRadians =
                MaximumGcpAngleRadians
                ?? GallaZa.Shared.AngleMath.DegreesToRadians(
                    config.ParkingMaximumGcpAngleDegrees);
            double maximumGcpAngleRateRadiansPerSecond =
                MaximumGcpAngleRateRadiansPerSecond
                ?? GallaZa.Shared.AngleMath.DegreesToRadians(
                    config.ParkingMaximumGcpAngleRateDegreesPerSecond);

            double finishDistanceMeters =
                FinishDistanceMeters ?? config.ParkingFinishDistance;
            double finishSpeedMetersPerSecond =
                FinishSpeedMetersPerSecond ?? config.ParkingFinishSpeed;
            double finishHeadingToleranceRadians =
                FinishHeadingToleranceRadians
                ?? GallaZa.Shared.AngleMath.DegreesToRadians(
                    config.ParkingFinishHeadingToleranceDegrees);
            double terminalBrakingPreviewMeters =
                TerminalBrakingPreviewMeters
                ?? config.ParkingTerminalBrakingPreview;
            double terminalApproachDistanceMeters =
                TerminalApproachDistanceMeters
                ?? config.ParkingTerminalApproachDistance;
            double terminalApproachGainPerSecond =
                TerminalApproachGainPerSecond
                ?? config.ParkingTerminalApproachGain;
            double maximumTerminalApproachSpeedMetersPerSecond =
                MaximumTerminalApproachSpeedMetersPerSecond
                ?? config.ParkingTerminalMaximumApproachSpeed;
            double maximumDistanceToTrajectoryMeters =
                MaximumDistanceToTrajectoryMeters
                ?? config.ParkingMaximumDistanceToTrajectory;
            // The same rule applies here: a null override falls back to the configured timeout,
            // and ValidateParameters checks whichever value was chosen.
            double executionTimeoutSeconds =
                ExecutionTimeoutSeconds ?? config.ParkingExecutionTimeoutSeconds;

            // Validation runs before any wheel is commanded, so a missing Trajectory or a bad
            // timeout throws before the hardware moves.
            ValidateParameters(executionTimeoutSeconds);

            // Any other chassis type, or no chassis at all, gives null. The exception then
            // surfaces from the caller's MoveNext.
            var chassis = DaldaVel.Clumsy.Pilot.BasicPilotBase.Chassis
                as CommonUsage.Chassis.MultiWheelChassis;
            if (chassis == null)
            {
                throw new System.InvalidOperationException(
                    "当前底盘不是MultiWheelChassis，无法执行新版轨迹跟踪动作。");
            }

            // The wheels are first steered to the motion direction. Each of their ticks is passed
            // on, and a false from the preparation stops the forwarding.
            var wheelPreparation = new PrepareWheelsForward
            {
                DirectionRadians = MotionDirectionInBodyRadians
            };
            foreach (bool running in wheelPreparation.Get())
            {
                if (!running)
                {
                    break;
                }
                yield return true;
            }
            // Ending the preparation without Completed aborts the run before any controller
            // exists.
            if (!wheelPreparation.Completed)
            {
                throw new System.InvalidOperationException(
                    "轨迹跟踪开始前舵轮未能稳定到达目标运动方向。");
            }

            // The adapter is bound to this chassis and to the vehicle's CarNum. The same
            // MotionDirectionInBodyRadians goes to the preparation, the adapter, the executor and
            // the controller, so all four work in one frame.
            var adapter = new GallaZa.Shared.MultiWheelChassisAdapter(
                chassis,
                DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                    PilotConfig, PilotDefinition>.Self.CarNum);
            adapter.ActivateMotionFrame(MotionDirectionInBodyRadians);

            // An injected StateProvider takes precedence. Otherwise one is built from the chassis
            // and the configuration.
            var stateProvider = StateProvider
                                ?? MultiWheelC.StateEstimation.ParkingVehicleStateProviderFactory.Create(
                                    chassis, config);
            // The chassis value is scaled by 1/1000 and passed on as meters, so 650 becomes 0.65.
            double controlPointRadiusMeters = chassis.ControlPointRadius / 1000d;

            // An injected factory receives that radius and replaces the default Stanley
            // controller. In that case the Stanley settings resolved above are not used.
            MultiWheelC.Control.Abstractions.ILateralController lateralController =
                LateralControllerFactory != null
                    ? LateralControllerFactory(controlPointRadiusMeters)
                    : new MultiWheelC.Control.Lateral.StanleyLateralController(
                        controlPointRadiusMeters,
                        stanleyCrossTrackGainPerSecond,
                        stanleyHeadingErrorGain,
                        stanleyMinimumSpeedMetersPerSecond,
                        stanleyUsesActualSpeed,
                        maximumCrossTrackCorrectionRadians,
                        maximumHeadingCorrectionRadians);

            // The factory's result is checked here because a null controller would fail only
            // later, inside a control cycle.
            if (lateralController == null)
            {
                throw new System.InvalidOperationException(
                    "横向控制器创建委托不能返回空值。");
            }

            var longitudinalController =
                new MultiWheelC.Control.Longitudinal.PidLongitudinalController(
                    longitudinalKp,
                    longitudinalKiPerSecond,
                    longitudinalKdSeconds,
                    maximumIntegralCorrectionMetersPerSecond,
                    maximumCommandSpeedMetersPerSecond,
                    longitudinalSpeedErrorDeadbandMetersPerSecond);
            var allocator = new MultiWheelC.Control.Allocation.GcpCommandAllocator(
                maximumGcpAngleRadians);
            var executor = new MultiWheelC.Control.Execution.GcpCommandExecutor(
                adapter,
                maximumGcpAngleRateRadiansPerSecond,
                MotionDirectionInBodyRadians);

            // The controller is stored in the public property so that CycleObserver and outside
            // callers can read its state, including LastFailureReason.
            Controller = new MultiWheelC.Control.Execution.ParkingGeometricController(
                stateProvider,
                lateralController,
                longitudinalController,
                allocator,
                executor,
                finishDistanceMeters,
                finishSpeedMetersPerSecond,
                finishHeadingToleranceRadians,
                maximumDistanceToTrajectoryMeters,
                terminalBrakingPreviewMeters,
                terminalApproachDistanceMeters,
                terminalApproachGainPerSecond,
                maximumTerminalApproachSpeedMetersPerSecond,
                stanleyCurvaturePreviewSeconds,
                stanleyMaximumCurvaturePreviewMeters,
                MotionDirectionInBodyRadians);

            // The clock starts only after wheel preparation, so the timeout covers the control
            // loop alone. It does not cover preparation or the return to forward.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double previousCycleSeconds = clock.Elapsed.TotalSeconds;
            // Start is called before the try. From then on, the finally block cancels the
            // controller on every exit from the loop, including exceptions and a consumer that
            // disposes the iterator early.
            Controller.Start(Trajectory);
            try
            {
                while (true)
                {
                    // The timeout is checked against total elapsed time before each cycle, so a
                    // run that just exceeds it throws without running another cycle.
                    if (clock.Elapsed.TotalSeconds > executionTimeoutSeconds)
                    {
                        throw new System.TimeoutException(
                            $"新版轨迹跟踪超过{executionTimeoutSeconds:F1}s仍未完成。");
                    }

                    double currentCycleSeconds = clock.Elapsed.TotalSeconds;
                    // The time step is measured from the previous tick; the first step also
                    // includes the time spent in Start.
                    double elapsedSeconds = currentCycleSeconds - previousCycleSeconds;
                    previousCycleSeconds = currentCycleSeconds;
                    // A tick shorter than one microsecond is skipped so the controller never
                    // receives a near-zero step. previousCycleSeconds was already advanced, so
                    // that sliver of time is dropped rather than added to the next step.
                    if (elapsedSeconds <= 1e-6)
                    {
                        yield return true;
                        continue;
                    }

                    var cycleResult = Controller.ExecuteCycle(elapsedSeconds);
                    // The observer is called after every cycle, before the result is checked, so
                    // it also sees the state of the final Completed or Faulted cycle.
                    CycleObserver?.Invoke(Controller);
                    if (cycleResult == MultiWheelC.Control.Execution.ParkingControlCycleResult.Completed)
                    {
                        break;
                    }
                    if (cycleResult == MultiWheelC.Control.Execution.ParkingControlCycleResult.Faulted)
                    {
                        // A blank failure reason falls back to a generic message. The controller's
                        // last exception becomes the inner exception.
                        throw new System.InvalidOperationException(
                            string.IsNullOrWhiteSpace(Controller.LastFailureReason)
                                ? "新版轨迹跟踪控制器发生未知故障。"
                                : Controller.LastFailureReason,
                            Controller.LastException);
                    }
                    // Inactive before Completed means the controller stopped on its own. That is
                    // treated as an error and does not count as success.
                    if (cycleResult == MultiWheelC.Control.Execution.ParkingControlCycleResult.Inactive)
                    {
                        throw new System.InvalidOperationException(
                            "新版轨迹跟踪控制器在轨迹完成前意外停止活动。");
                    }

                    // Any result other than the three handled above keeps the loop running for
                    // another tick.
                    yield return true;
                }
            }
            finally
            {
                Controller.Cancel();
            }

            // This return to forward uses the same rule as the initial preparation. It runs only
            // after a Completed result, since every other exit has already thrown.
            if (ReturnWheelsForwardAfterCompletion)
            {
                // DirectionRadians is left at its default here, whereas the initial preparation
                // used the motion direction.
                var forwardPreparation = new PrepareWheelsForward();
                foreach (bool running in forwardPreparation.Get())
                {
                    if (!running)
                    {
                        break;
                    }
                    yield return true;
                }
                if (!forwardPreparation.Completed)
                {
                    throw new System.InvalidOperationException(
                        "轨迹完成后舵轮未能稳定回到车头方向。");
                }
            }

            // The single false marks the movement as finished.
            yield return false;
        }

        /// <summary>
        /// Only the trajectory, the motion direction and the timeout are checked here. The other
        /// resolved values reach the controllers unchecked.
        /// </summary>
        private void ValidateParameters(double executionTimeoutSeconds)
        {
            if (Trajectory == null)
            {
                throw new System.InvalidOperationException(
                    "新版轨迹跟踪动作没有设置Trajectory。");
            }
            GallaZa.Shared.NumericGuard.EnsureFinite(
                MotionDirectionInBodyRadians,
                nameof(MotionDirectionInBodyRadians));
            // A timeout of zero, below zero, NaN or infinity is rejected. The error names
            // ExecutionTimeoutSeconds even when the value came from the configuration.
            if (double.IsNaN(executionTimeoutSeconds)
                || double.IsInfinity(executionTimeoutSeconds)
                || executionTimeoutSeconds <= 0.0)
            {
                throw new System.ArgumentOutOfRangeException(
                    nameof(ExecutionTimeoutSeconds),
                    "轨迹跟踪超时时间必须是正有限值。");
            }
        }

        /// <summary>
        /// Required: Get throws if this is null. StateProvider, LateralControllerFactory and
        /// CycleObserver are optional.
        /// </summary>
        public MultiWheelC.Trajectory.Trajectory2D Trajectory;
        public MultiWheelC.StateEstimation.IVehicleStateProvider StateProvider;
        public System.Func<double, MultiWheelC.Control.Abstractions.ILateralController> LateralControllerFactory;
        public System.Action<MultiWheelC.Control.Execution.ParkingGeometricController> CycleObserver;
        /// <summary>
        /// This stays null until the first run reaches controller construction, and each run
        /// replaces it.
        /// </summary>
        public MultiWheelC.Control.Execution.ParkingGeometricController Controller
        {
            get; private set;
        }

        /// <summary>
        /// Must be finite. It sets the wheel heading for the run and the frame the controller works
        /// in.
        /// </summary>
        public double MotionDirectionInBodyRadians;
        public bool ReturnWheelsForwardAfterCompletion;
        /// <summary>
        /// Each nullable field below overrides one configuration value for this run only. Leaving
        /// it null keeps the configured value.
        /// </summary>
        public double? StanleyCrossTrackGainPerSecond;
        public double? StanleyHeadingErrorGain;
        public double? StanleyMinimumSpeedMetersPerSecond;
        public bool? StanleyUsesActualSpeed;
        public double? StanleyCurvaturePreviewSeconds;
        public double? StanleyMaximumCurvaturePreviewMeters;
        public double? MaximumCrossTrackCorrectionRadians;
        public double? MaximumHeadingCorrectionRadians;
        public double? LongitudinalKp;
        public double? LongitudinalKiPerSecond;
        public double? LongitudinalKdSeconds;
        public double? MaximumIntegralCorrectionMetersPerSecond;
        public double? LongitudinalSpeedErrorDeadbandMetersPerSecond;
        public double? MaximumCommandSpeedMetersPerSecond;
        public double? MaximumGcpAngleRadians;
        public double? MaximumGcpAngleRateRadiansPerSecond;
        public double? FinishDistanceMeters;
        public double? FinishSpeedMetersPerSecond;
        public double? FinishHeadingToleranceRadians;
        public double? TerminalBrakingPreviewMeters;
        public double? TerminalApproachDistanceMeters;
        public double? TerminalApproachGainPerSecond;
        public double? MaximumTerminalApproachSpeedMetersPerSecond;
        public double? MaximumDistanceToTrajectoryMeters;
        public double? ExecutionTimeoutSeconds;
    }
}
