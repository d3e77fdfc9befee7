/*
 * Drives a vehicle along a Trajectory2D one cycle at a time. Start stores the trajectory, stops
 * the chassis, resets both sub-controllers and fixes the terminal travel direction. Each
 * ExecuteCycle reads the vehicle state and projects it onto the trajectory, searching a window
 * around the previous projection after the first cycle. It then checks the off-track, completion
 * and stopped-at-terminal conditions, chooses a reference speed and curvature preview, runs the
 * lateral and longitudinal controllers, allocates a GCP command and hands it to the executor. A
 * fault or completion stops the chassis and deactivates the controller. A missing state stops the
 * chassis but leaves it active. Stage timings and intermediate values stay in the Last* properties
 * until Start or Cancel clears them.
 */
using System;
using System.Diagnostics;
using MultiWheelC.Control.Abstractions;
using MultiWheelC.Control.Allocation;
using MultiWheelC.StateEstimation;
using MultiWheelC.Trajectory;
using GallaZa.Shared;

namespace MultiWheelC.Control.Execution;

/// <summary>
/// 车辆状态跟踪时变路径点的几何控制器。
/// </summary>
public sealed class ParkingGeometricController
{
    /// <summary>
    /// A reference speed whose absolute value is at or below this is treated as zero. This applies
    /// to terminal stop detection, braking preview, startup and direction resolution.
    /// </summary>
    private const double ZeroReferenceSpeedToleranceMetersPerSecond = 1.0e-6;
    /// <summary>
    /// Within the first 0.02 m of arc length, the reference speed can be raised toward the speed
    /// sampled 0.05 m ahead, capped at 0.08 m/s. This lets motion begin when the first points have
    /// a zero or small reference.
    /// </summary>
    private const double StartupRegionMeters = 0.02;
    private const double StartupPreviewDistanceMeters = 0.05;
    private const double MaximumStartupSpeedMetersPerSecond = 0.08;
    /// <summary>
    /// These values are passed as the backward and forward search distances around the previous arc
    /// length on every cycle after the first. For example, a previous arc length of 2.0 m gives a
    /// window around 1.9 to 3.0 m.
    /// </summary>
    private const double ProjectionBackwardSearchDistanceMeters = 0.1;
    private const double ProjectionForwardSearchDistanceMeters = 1.0;

    private readonly IVehicleStateProvider _stateProvider;
    private readonly ILateralController _lateralController;
    private readonly ILongitudinalController _longitudinalController;
    private readonly GcpCommandAllocator _gcpAllocator;
    private readonly GcpCommandExecutor _commandExecutor;
    private readonly double _motionDirectionInBodyRadians;

    private Trajectory2D? _trajectory;
    /// <summary>
    /// This counts active cycles. ClearDiagnostics sets it to 0, so the first cycle after Start is
    /// index 1.
    /// </summary>
    private long _cycleIndex;
    /// <summary>
    /// These fields let each cycle flag whether the state sample carries a new timestamp or repeats
    /// the previous one.
    /// </summary>
    private bool _hasPreviousStateTimestamp;
    private double _previousStateTimestampSeconds;
    /// <summary>
    /// Holds +1 or -1 as resolved from the trajectory in Start, and returns to 1 on Cancel.
    /// </summary>
    private double _terminalTravelDirection = 1.0;
    /// <summary>
    /// 控制器是否正在执行轨迹。
    /// </summary>
    public bool IsActive { get; private set; }
    /// <summary>
    /// 最近一次轨迹执行是否成功完成。
    /// </summary>
    public bool IsCompleted { get; private set; }
    /// <summary>
    /// 最近一次控制周期的失败原因。
    /// </summary>
    public string LastFailureReason { get; private set; } = string.Empty;
    /// <summary>
    /// 最近一次控制周期捕获的异常；没有异常时为空。
    /// </summary>
    public Exception? LastException { get; private set; }
    /// <summary>
    /// 最近一次成功读取的车辆状态。
    /// </summary>
    public VehicleState? LastVehicleState { get; private set; }
    /// <summary>
    /// 最近一次轨迹投影结果。
    /// </summary>
    public TrajectoryProjection? LastProjection { get; private set; }
    /// <summary>
    /// 最近一次分配器输出的 GCP 运动命令。
    /// </summary>
    public GcpMotionCommand? LastRequestedCommand { get; private set; }
    /// <summary>
    /// 最近一次成功发送到底盘时执行器缓存的运动命令。
    /// </summary>
    public GcpMotionCommand? LastCommand { get; private set; }
    /// <summary>
    /// 最近一次送入底盘命令分配器的前进参考速度。
    /// </summary>
    public double? LastControlReferenceSpeedMetersPerSecond { get; private set; }
    /// <summary>
    /// 最近一次送入横向曲率前馈项的轨迹弧长预瞄距离。
    /// </summary>
    public double? LastCurvaturePreviewDistanceMeters { get; private set; }
    /// <summary>
    /// 最近一次送入横向曲率前馈项的轨迹曲率。
    /// </summary>
    public double? LastFeedforwardCurvaturePerMeter { get; private set; }
    /// <summary>
    /// 最近一次轨迹控制周期耗时诊断。
    /// </summary>
    public ParkingControlCycleTiming? LastCycleTiming { get; private set; }
    /// <summary>
    /// 初始化控制器并绑定命令输出组件。
    /// </summary>
    public ParkingGeometricController(
        IVehicleStateProvider stateProvider,
        ILateralController lateralController,
        ILongitudinalController longitudinalController,
        GcpCommandAllocator gcpAllocator,
        GcpCommandExecutor commandExecutor,
        double finishDistanceMeters = 0.04,
        double finishSpeedMetersPerSecond = 0.02,
        double finishHeadingToleranceRadians = 2.0 * Math.PI / 180.0,
        double maximumDistanceToTrajectoryMeters = 0.3,
        double terminalBrakingPreviewMeters = 0.02,
        double terminalApproachDistanceMeters = 0.1,
        double terminalApproachGainPerSecond = 0.8,
        double maximumTerminalApproachSpeedMetersPerSecond = 0.05,
        double curvaturePreviewSeconds = 0.2,
        double maximumCurvaturePreviewMeters = 0.12,
        double motionDirectionInBodyRadians = 0.0)
    {
        _stateProvider = stateProvider ?? throw new ArgumentNullException(nameof(stateProvider));
        _lateralController = lateralController ?? throw new ArgumentNullException(nameof(lateralController));
        _longitudinalController = longitudinalController
            ?? throw new ArgumentNullException(nameof(longitudinalController));
        _gcpAllocator = gcpAllocator ?? throw new ArgumentNullException(nameof(gcpAllocator));
        _commandExecutor = commandExecutor ?? throw new ArgumentNullException(nameof(commandExecutor));

        EnsureFinitePositive(finishDistanceMeters, nameof(finishDistanceMeters));
        EnsureFiniteNonNegative(finishSpeedMetersPerSecond, nameof(finishSpeedMetersPerSecond));
        EnsureFinitePositive(finishHeadingToleranceRadians, nameof(finishHeadingToleranceRadians));
        EnsureFinitePositive(maximumDistanceToTrajectoryMeters, nameof(maximumDistanceToTrajectoryMeters));
        EnsureFiniteNonNegative(terminalBrakingPreviewMeters, nameof(terminalBrakingPreviewMeters));
        EnsureFinitePositive(terminalApproachDistanceMeters, nameof(terminalApproachDistanceMeters));
        EnsureFinitePositive(terminalApproachGainPerSecond, nameof(terminalApproachGainPerSecond));
        EnsureFinitePositive(
            maximumTerminalApproachSpeedMetersPerSecond,
            nameof(maximumTerminalApproachSpeedMetersPerSecond));
        EnsureFiniteNonNegative(curvaturePreviewSeconds, nameof(curvaturePreviewSeconds));
        EnsureFiniteNonNegative(maximumCurvaturePreviewMeters, nameof(maximumCurvaturePreviewMeters));
        NumericGuard.EnsureFinite(motionDirectionInBodyRadians, nameof(motionDirectionInBodyRadians));

        // With the defaults, 0.1 m is greater than 0.04 m. The approach zone must extend beyond
        // the finish tolerance so that approach speed is computed before completion is possible.
        if (terminalApproachDistanceMeters <= finishDistanceMeters)
        {
            throw new ArgumentOutOfRangeException(
                nameof(terminalApproachDistanceMeters),
                "终点单向逼近范围必须大于终点位置容差。");
        }

        FinishDistanceMeters = finishDistanceMeters;
        FinishSpeedMetersPerSecond = finishSpeedMetersPerSecond;
        FinishHeadingToleranceRadians = finishHeadingToleranceRadians;
        MaximumDistanceToTrajectoryMeters = maximumDistanceToTrajectoryMeters;
        TerminalBrakingPreviewMeters = terminalBrakingPreviewMeters;
        TerminalApproachDistanceMeters = terminalApproachDistanceMeters;
        TerminalApproachGainPerSecond = terminalApproachGainPerSecond;
        MaximumTerminalApproachSpeedMetersPerSecond = maximumTerminalApproachSpeedMetersPerSecond;
        CurvaturePreviewSeconds = curvaturePreviewSeconds;
        MaximumCurvaturePreviewMeters = maximumCurvaturePreviewMeters;
        // The motion direction is normalized once here. It is then used for travel yaw, measured
        // longitudinal speed and the path-tracking context.
        _motionDirectionInBodyRadians = AngleMath.NormalizeRadians(motionDirectionInBodyRadians);
    }

    /// <summary>
    /// 终点位置容差近似值，米。
    /// </summary>
    public double FinishDistanceMeters { get; }
    /// <summary>
    /// 终点最大速度容差，米每秒。
    /// </summary>
    public double FinishSpeedMetersPerSecond { get; }
    /// <summary>
    /// 终点最大航向误差容差，弧度。
    /// </summary>
    public double FinishHeadingToleranceRadians { get; }
    /// <summary>
    /// 车辆距离轨迹最大允许值，米。
    /// </summary>
    public double MaximumDistanceToTrajectoryMeters { get; }
    /// <summary>
    /// 终点前用于主动制动判定的轨迹预瞄距离，米。
    /// </summary>
    public double TerminalBrakingPreviewMeters { get; }
    /// <summary>
    /// 进入终点单向逼近控制阶段的范围阈值，米。
    /// </summary>
    public double TerminalApproachDistanceMeters { get; }
    /// <summary>
    /// 终点单向逼近速度增益，每秒。
    /// </summary>
    public double TerminalApproachGainPerSecond { get; }
    /// <summary>
    /// 终点单向逼近最大速度，米每秒。
    /// </summary>
    public double MaximumTerminalApproachSpeedMetersPerSecond { get; }
    /// <summary>
    /// 横向控制曲率前馈的速度相关预瞄时间，秒。
    /// </summary>
    public double CurvaturePreviewSeconds { get; }
    /// <summary>
    /// 横向控制曲率前馈的最大弧长预瞄距离，米。
    /// </summary>
    public double MaximumCurvaturePreviewMeters { get; }
    /// <summary>
    /// 启动一条完整轨迹跟踪，并重置横纵向跟踪与微分状态。
    /// </summary>
    public void Start(Trajectory2D trajectory)
    {
        if (trajectory == null)
        {
            throw new ArgumentNullException(nameof(trajectory));
        }

        // The chassis is stopped and the sub-controllers are reset before the new trajectory is
        // accepted, so no command or integral state carries over from an earlier run.
        StopAndResetControllers();
        IsActive = false;
        _trajectory = trajectory;
        // Throws when no point has a nonzero reference speed; state has already been stopped and
        // reset but the new trajectory is kept and IsActive has been cleared, so the controller
        // stays inactive.
        _terminalTravelDirection = ResolveTerminalTravelDirection(trajectory);
        IsActive = true;
        IsCompleted = false;
        // Clearing diagnostics also nulls LastProjection and the timestamp history. As a result,
        // the first cycle of the new run projects over the whole trajectory and counts its first
        // state as new.
        ClearDiagnostics();
    }

    /// <summary>
    /// 执行一个轨迹跟踪周期；外部可以把此方法安排到顶层确定性周期调度中。
    /// </summary>
    public ParkingControlCycleResult ExecuteCycle(double deltaTimeSeconds)
    {
        // The step time is validated before the active check, so an invalid value throws even when
        // the controller is inactive.
        EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
        if (!IsActive || _trajectory == null)
        {
            return ParkingControlCycleResult.Inactive;
        }

        // The counter advances only on active cycles; inactive calls return before this and record
        // no timing.
        var cycleIndex = ++_cycleIndex;
        var totalStopwatch = Stopwatch.GetTimestamp();
        var stateReadMilliseconds = 0.0;
        var projectionMilliseconds = 0.0;
        var algorithmMilliseconds = 0.0;
        var commandSendMilliseconds = 0.0;
        // Zero means the projection stage was never reached. The finally block relies on this to
        // decide whether algorithm time still needs measuring.
        long writeStartTimestamp = 0;
        var algorithmCompleted = false;
        var stateMeasurementAvailable = false;
        var vehicleStateTimestampSeconds = 0.0;
        var vehicleStateTimestampIsNew = false;
        // The result stays Faulted unless a branch assigns another outcome, and the finally block
        // records whichever value it ends with.
        var result = ParkingControlCycleResult.Faulted;

        try
        {
            var readStateStopwatch = Stopwatch.GetTimestamp();
            bool stateAvailable;
            VehicleState vehicleState;
            try
            {
                stateAvailable = _stateProvider.TryGetState(out vehicleState);
            }
            finally
            {
                stateReadMilliseconds = GetElapsedMilliseconds(readStateStopwatch);
            }

            // Without a state, the chassis is stopped and the sub-controllers are reset, but
            // IsActive stays true so the next cycle retries. LastProjection is kept, so the
            // windowed search resumes where it left off.
            if (!stateAvailable)
            {
                var commandSendStopwatch = Stopwatch.GetTimestamp();
                try
                {
                    StopForUnavailableState();
                }
                finally
                {
                    commandSendMilliseconds = GetElapsedMilliseconds(commandSendStopwatch);
                }
                result = ParkingControlCycleResult.StateUnavailable;
                return result;
            }

            LastVehicleState = vehicleState;
            stateMeasurementAvailable = true;
            vehicleStateTimestampSeconds = vehicleState.SampleTimestampSeconds;
            // A repeated timestamp means the provider returned the same sample again. The cycle
            // still runs, but the timing record marks the sample as not new.
            vehicleStateTimestampIsNew = !_hasPreviousStateTimestamp
                || vehicleStateTimestampSeconds != _previousStateTimestampSeconds;
            _previousStateTimestampSeconds = vehicleStateTimestampSeconds;
            _hasPreviousStateTimestamp = true;

            var projectionStopwatch = Stopwatch.GetTimestamp();
            TrajectoryProjection projection;
            try
            {
                // Only the first cycle after Start searches the whole trajectory; later cycles
                // search near the previous arc length.
                projection = LastProjection is { } previousProjection
                    ? TrajectoryProjector.Project(
                        _trajectory,
                        vehicleState.PoseInWorld,
                        previousProjection.ArcLengthMeters,
                        ProjectionBackwardSearchDistanceMeters,
                        ProjectionForwardSearchDistanceMeters)
                    : TrajectoryProjector.Project(_trajectory, vehicleState.PoseInWorld);
            }
            finally
            {
                projectionMilliseconds = GetElapsedMilliseconds(projectionStopwatch);
            }

            LastProjection = projection;
            // This timestamp starts the algorithm stage, which covers the checks below through
            // allocation.
            writeStartTimestamp = Stopwatch.GetTimestamp();

            // The off-track check comes before completion, so a vehicle too far from the path
            // faults even when it is near the end.
            if (projection.DistanceToTrajectoryMeters > MaximumDistanceToTrajectoryMeters)
            {
                result = EnterFault(
                    $"车辆距离参考轨迹{projection.DistanceToTrajectoryMeters:F3}m，"
                    + $"超过允许值{MaximumDistanceToTrajectoryMeters:F3}m。");
                return result;
            }

            // Completion is tested before the stopped-at-terminal fault, so a vehicle that stopped
            // within every tolerance completes instead of faulting.
            if (HasReachedEnd(vehicleState, projection))
            {
                CompleteTrajectory();
                result = ParkingControlCycleResult.Completed;
                return result;
            }

            if (HasStoppedAtUnsatisfiedTerminal(vehicleState, projection, out var failureReason))
            {
                result = EnterFault(failureReason);
                return result;
            }

            // The chosen speed feeds both the context and the curvature preview fallback, which is
            // why it is resolved first.
            var controlReferenceSpeedMetersPerSecond = ResolveControlReferenceSpeed(
                vehicleState,
                projection);
            LastControlReferenceSpeedMetersPerSecond = controlReferenceSpeedMetersPerSecond;
            var previewDistanceMeters = ResolveCurvaturePreviewDistanceMeters(
                vehicleState,
                controlReferenceSpeedMetersPerSecond);
            var feedforwardCurvaturePerMeter = ResolveFeedforwardCurvaturePerMeter(
                projection,
                previewDistanceMeters);
            LastCurvaturePreviewDistanceMeters = previewDistanceMeters;
            LastFeedforwardCurvaturePerMeter = feedforwardCurvaturePerMeter;
            var context = new PathTrackingContext(
                vehicleState,
                projection,
                controlReferenceSpeedMetersPerSecond,
                feedforwardCurvaturePerMeter,
                deltaTimeSeconds,
                _motionDirectionInBodyRadians);

            // Both sub-controllers read the same context. Their outputs are combined only by the
            // allocator, which clamps the GCP angles.
            var lateralCommand = _lateralController.Compute(context);
            var speedCommand = _longitudinalController.ComputeSpeedMetersPerSecond(context);
            var allocatedCommand = _gcpAllocator.Allocate(speedCommand, lateralCommand);
            LastRequestedCommand = allocatedCommand;
            algorithmMilliseconds = GetElapsedMilliseconds(writeStartTimestamp);
            algorithmCompleted = true;

            var bufferWriteStopwatch = Stopwatch.GetTimestamp();
            bool writeAccepted;
            try
            {
                writeAccepted = _commandExecutor.Execute(allocatedCommand, deltaTimeSeconds);
            }
            finally
            {
                commandSendMilliseconds = GetElapsedMilliseconds(bufferWriteStopwatch);
            }

            // A rejected write faults the run. The executor's own reason is preferred, and a fixed
            // message is used when that reason is blank.
            if (!writeAccepted)
            {
                result = EnterFault(
                    string.IsNullOrWhiteSpace(_commandExecutor.LastFailureReason)
                        ? "GCP底盘命令执行失败。"
                        : _commandExecutor.LastFailureReason);
                return result;
            }

            // LastCommand is taken from the executor after a successful write and is kept
            // separately from LastRequestedCommand.
            LastCommand = _commandExecutor.LastSentCommand;
            LastFailureReason = string.Empty;
            LastException = null;
            result = ParkingControlCycleResult.CommandSent;
            return result;
        }
        catch (Exception exception)
        {
            // Any exception from the provider, projector, controllers, allocator or executor
            // becomes a fault that stops the chassis. The exception is kept and its message is
            // prefixed.
            result = EnterFault("停车机器人轨迹控制周期异常：" + exception.Message, exception);
            return result;
        }
        finally
        {
            // If the cycle left after projection without finishing allocation, whether by an early
            // return or an exception, algorithm time is measured here up to that exit.
            if (writeStartTimestamp != 0 && !algorithmCompleted)
            {
                algorithmMilliseconds = GetElapsedMilliseconds(writeStartTimestamp);
            }

            // Timing is recorded on every active cycle, including early returns and exceptions.
            // The nominal period is the step time converted to milliseconds.
            LastCycleTiming = new ParkingControlCycleTiming(
                cycleIndex,
                deltaTimeSeconds * 1000.0,
                stateReadMilliseconds,
                projectionMilliseconds,
                algorithmMilliseconds,
                commandSendMilliseconds,
                GetElapsedMilliseconds(totalStopwatch),
                stateMeasurementAvailable,
                vehicleStateTimestampSeconds,
                vehicleStateTimestampIsNew,
                result);
        }
    }

    /// <summary>
    /// 取消当前轨迹，停止底盘并重置所有控制状态。
    /// </summary>
    public void Cancel()
    {
        StopAndResetControllers();
        // With the trajectory cleared, ExecuteCycle returns Inactive until Start is called again.
        _trajectory = null;
        _terminalTravelDirection = 1.0;
        IsActive = false;
        IsCompleted = false;
        ClearDiagnostics();
    }
    private double ResolveControlReferenceSpeed(
        VehicleState vehicleState,
        TrajectoryProjection projection)
    {
        // For example, with the default 0.1 m threshold, 0.3 m remaining uses the trajectory
        // reference. At 0.08 m remaining, the speed comes from the geometry to the end pose.
        if (projection.RemainingDistanceMeters > TerminalApproachDistanceMeters)
        {
            return ResolveReferenceSpeedForControl(projection);
        }

        return ResolveTerminalApproachSpeed(vehicleState);
    }

    private double ResolveCurvaturePreviewDistanceMeters(
        VehicleState vehicleState,
        double controlReferenceSpeedMetersPerSecond)
    {
        // A zero preview time or zero cap disables preview, so the curvature is sampled at the
        // projected point itself.
        if (CurvaturePreviewSeconds <= 0.0 || MaximumCurvaturePreviewMeters <= 0.0)
        {
            return 0.0;
        }

        // 有有效速度估计时以车辆实际纵向速度为准；否则退化为当前参考速度，
        // 避免把预瞄距离钳制为零。
        var previewSpeed = vehicleState.HasValidVelocityEstimate
            ? CalculateActualLongitudinalSpeedMetersPerSecond(vehicleState)
            : Math.Abs(controlReferenceSpeedMetersPerSecond);
        // For example, 0.3 m/s times 0.2 s gives 0.06 m, under the 0.12 m cap. At 1.0 m/s, 0.2 m
        // is capped to 0.12 m.
        return Math.Min(
            MaximumCurvaturePreviewMeters,
            previewSpeed * CurvaturePreviewSeconds);
    }

    private double ResolveFeedforwardCurvaturePerMeter(
        TrajectoryProjection projection,
        double previewDistanceMeters)
    {
        // The preview is clamped to the total length, so near the end the curvature comes from the
        // final point.
        var previewArcLength = Math.Min(
            _trajectory!.TotalLengthMeters,
            projection.ArcLengthMeters + previewDistanceMeters);
        return _trajectory.SampleAtArcLength(previewArcLength).CurvaturePerMeter;
    }

    private double ResolveTerminalApproachSpeed(VehicleState vehicleState)
    {
        var distanceToEndMeters = CalculateDistanceToEndMeters(vehicleState);
        var headingErrorToEndRadians = CalculateHeadingErrorToEndRadians(vehicleState);
        // Already inside both the position and heading tolerances, the approach commands zero
        // speed.
        if (distanceToEndMeters <= FinishDistanceMeters
            && headingErrorToEndRadians <= FinishHeadingToleranceRadians)
        {
            return 0.0;
        }

        var end = _trajectory!.EndPoint.PoseInWorld;
        var translationX = end.XMeters - vehicleState.PoseInWorld.XMeters;
        var translationY = end.YMeters - vehicleState.PoseInWorld.YMeters;
        // Projects the vehicle-to-end vector onto the travel axis at the end pose (end heading
        // plus the body motion direction), giving the along-track distance still to cover.
        var travelYawRadians = end.YawRadians + _motionDirectionInBodyRadians;
        var bodyXInWorldFrame = translationX * Math.Cos(travelYawRadians)
            + translationY * Math.Sin(travelYawRadians);
        // Multiplying by the travel direction makes a positive value mean the end is still ahead
        // in the terminal direction, whether the approach is forward (+1) or reverse (-1).
        var directedRemainingDistance = _terminalTravelDirection * bodyXInWorldFrame;

        // If the vehicle has reached or passed the end along the travel axis, the approach returns
        // zero and never commands a move back.
        if (directedRemainingDistance <= 0.0)
        {
            return 0.0;
        }

        // For example, with the defaults, 0.05 m left gives 0.8 × 0.05 = 0.04 m/s. At 0.08 m left,
        // 0.064 is capped to 0.05 m/s. The sign then follows the travel direction.
        var approachSpeedMagnitude = Math.Min(
            MaximumTerminalApproachSpeedMetersPerSecond,
            TerminalApproachGainPerSecond * directedRemainingDistance);
        return _terminalTravelDirection * approachSpeedMagnitude;
    }

    private double ResolveReferenceSpeedForControl(TrajectoryProjection projection)
    {
        // Braking preview is applied before the startup adjustment, so a startup boost can still
        // override a preview-reduced speed inside the startup region.
        var currentReferenceSpeed = ApplyTerminalBrakingPreview(
            projection,
            projection.ReferencePoint.ReferenceSpeedMetersPerSecond);

        // The startup adjustment applies only within the first 0.02 m of arc length and only while
        // the remaining distance is still beyond the finish tolerance.
        if (!(projection.ArcLengthMeters <= StartupRegionMeters
            && projection.RemainingDistanceMeters > FinishDistanceMeters))
        {
            return currentReferenceSpeed;
        }

        var previewArcLength = Math.Min(
            _trajectory!.TotalLengthMeters,
            projection.ArcLengthMeters + StartupPreviewDistanceMeters);
        var previewReferenceSpeed = _trajectory.SampleAtArcLength(previewArcLength)
            .ReferenceSpeedMetersPerSecond;
        if (Math.Abs(previewReferenceSpeed) <= ZeroReferenceSpeedToleranceMetersPerSecond)
        {
            return currentReferenceSpeed;
        }

        // For example, a preview speed of 0.2 gives 0.08 and a preview of -0.05 gives -0.05. The
        // preview sign is kept and the magnitude is capped.
        var startupReferenceSpeed = Math.Sign(previewReferenceSpeed)
            * Math.Min(
                Math.Abs(previewReferenceSpeed),
                MaximumStartupSpeedMetersPerSecond);
        // The current speed is kept when it already moves the same way at least as fast. For
        // example, 0.1 against a startup speed of 0.08 stays 0.1, while 0 or 0.03 becomes 0.08.
        if (Math.Sign(currentReferenceSpeed) == Math.Sign(startupReferenceSpeed)
            && Math.Abs(currentReferenceSpeed) >= Math.Abs(startupReferenceSpeed))
        {
            return currentReferenceSpeed;
        }

        return startupReferenceSpeed;
    }

    private double ApplyTerminalBrakingPreview(
        TrajectoryProjection projection,
        double currentReferenceSpeed)
    {
        if (TerminalBrakingPreviewMeters <= 0.0)
        {
            return currentReferenceSpeed;
        }

        var previewArcLength = Math.Min(
            _trajectory!.TotalLengthMeters,
            projection.ArcLengthMeters + TerminalBrakingPreviewMeters);
        var previewReferenceSpeed = _trajectory.SampleAtArcLength(previewArcLength)
            .ReferenceSpeedMetersPerSecond;
        // A zero preview is always accepted when it is slower. An opposite-signed nonzero preview
        // is ignored, so the vehicle is never slowed by a reversal it has not reached.
        var previewReachesZero = Math.Abs(previewReferenceSpeed)
            <= ZeroReferenceSpeedToleranceMetersPerSecond;
        var sameTravelDirection = Math.Sign(previewReferenceSpeed)
            == Math.Sign(currentReferenceSpeed);
        // For example, a current speed of 0.3 with a preview of 0.1 gives 0.1, a preview of 0
        // gives 0, and a preview of -0.1 keeps 0.3.
        if (Math.Abs(previewReferenceSpeed) < Math.Abs(currentReferenceSpeed)
            && (previewReachesZero || sameTravelDirection))
        {
            return previewReferenceSpeed;
        }

        return currentReferenceSpeed;
    }

    /// <summary>
    /// 从轨迹终点向前查找最后一个非零参考速度，确定终点单向逼近方向。
    /// </summary>
    private static double ResolveTerminalTravelDirection(Trajectory2D trajectory)
    {
        // The scan runs from the last point toward the first. For example, speeds [0.2, 0.1, 0]
        // resolve to +1 from the 0.1 point, and a trailing run of negative speeds resolves to -1.
        for (var index = trajectory.Count - 1; index >= 0; index--)
        {
            var referenceSpeed = trajectory[index].ReferenceSpeedMetersPerSecond;
            if (Math.Abs(referenceSpeed) > ZeroReferenceSpeedToleranceMetersPerSecond)
            {
                return Math.Sign(referenceSpeed);
            }
        }

        throw new ArgumentException(
            "轨迹必须在终点前包含至少一个非零参考速度，才能确定终点单向逼近方向。",
            nameof(trajectory));
    }

    private bool HasReachedEnd(VehicleState vehicleState, TrajectoryProjection projection)
    {
        // Without a valid velocity estimate the trajectory never completes, because stillness
        // cannot be confirmed.
        if (!vehicleState.HasValidVelocityEstimate)
        {
            return false;
        }

        // All four tests must hold: projected remaining distance, straight-line distance to the
        // end, heading error, and speed along the motion direction.
        return projection.RemainingDistanceMeters <= FinishDistanceMeters
            && CalculateDistanceToEndMeters(vehicleState) <= FinishDistanceMeters
            && CalculateHeadingErrorToEndRadians(vehicleState) <= FinishHeadingToleranceRadians
            && CalculateActualLongitudinalSpeedMetersPerSecond(vehicleState) <= FinishSpeedMetersPerSecond;
    }

    private bool HasStoppedAtUnsatisfiedTerminal(
        VehicleState vehicleState,
        TrajectoryProjection projection,
        out string failureReason)
    {
        failureReason = string.Empty;
        // The fault requires the projection to sit at a zero-speed reference within the finish
        // tolerance and the vehicle to be stopped with a valid estimate. ExecuteCycle calls this
        // only after HasReachedEnd failed, so a stop here means end accuracy was missed.
        var terminalReferenceIsZero = projection.RemainingDistanceMeters <= FinishDistanceMeters
            && Math.Abs(projection.ReferencePoint.ReferenceSpeedMetersPerSecond)
                <= ZeroReferenceSpeedToleranceMetersPerSecond;
        if (!terminalReferenceIsZero
            || !vehicleState.HasValidVelocityEstimate
            || CalculateActualLongitudinalSpeedMetersPerSecond(vehicleState)
                > FinishSpeedMetersPerSecond)
        {
            return false;
        }

        var positionErrorMeters = CalculateDistanceToEndMeters(vehicleState);
        var headingErrorRadians = CalculateHeadingErrorToEndRadians(vehicleState);
        failureReason = "车辆已在终点零速参考处停稳，但终点精度不满足要求："
            + $"位置误差={positionErrorMeters:F3}m，"
            + $"航向误差={AngleMath.RadiansToDegrees(headingErrorRadians):F2}°。";
        return true;
    }

    private double CalculateDistanceToEndMeters(VehicleState vehicleState)
    {
        var end = _trajectory!.EndPoint.PoseInWorld;
        var dx = vehicleState.PoseInWorld.XMeters - end.XMeters;
        var dy = vehicleState.PoseInWorld.YMeters - end.YMeters;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private double CalculateHeadingErrorToEndRadians(VehicleState vehicleState)
    {
        return Math.Abs(AngleMath.ShortestDifferenceRadians(
            _trajectory!.EndPoint.PoseInWorld.YawRadians,
            vehicleState.PoseInWorld.YawRadians));
    }

    private double CalculateActualLongitudinalSpeedMetersPerSecond(VehicleState vehicleState)
    {
        // The sign is dropped, so reversing counts the same as forward. For example, a direction
        // of 0 gives |vx| and a direction of π/2 gives |vy|.
        return Math.Abs(Math.Cos(_motionDirectionInBodyRadians)
            * vehicleState.TwistInBody.VxMetersPerSecond
            + Math.Sin(_motionDirectionInBodyRadians)
            * vehicleState.TwistInBody.VyMetersPerSecond);
    }

    private void StopForUnavailableState()
    {
        // Unlike EnterFault, this leaves IsActive and IsCompleted unchanged, so tracking resumes
        // once a state becomes available.
        _commandExecutor.Stop();
        _lateralController.Reset();
        _longitudinalController.Reset();
        LastRequestedCommand = null;
        LastCommand = null;
        LastFailureReason = "当前无法获得有效车辆状态，底盘已停车并等待定位恢复。";
        LastException = null;
    }

    private void CompleteTrajectory()
    {
        StopAndResetControllers();
        IsActive = false;
        IsCompleted = true;
        // Zero commands are recorded for diagnostics after the executor has already been told to
        // stop.
        LastRequestedCommand = new GcpMotionCommand(0.0, 0.0, 0.0);
        LastCommand = new GcpMotionCommand(0.0, 0.0, 0.0);
        LastFailureReason = string.Empty;
        LastException = null;
    }

    private ParkingControlCycleResult EnterFault(string reason, Exception? exception = null)
    {
        StopAndResetControllers();
        IsActive = false;
        IsCompleted = false;
        LastRequestedCommand = null;
        LastCommand = null;
        LastFailureReason = reason;
        LastException = exception;
        return ParkingControlCycleResult.Faulted;
    }

    private void StopAndResetControllers()
    {
        // The chassis is stopped before the controllers are reset, so no further command is issued
        // from partially reset state.
        _commandExecutor.Stop();
        _lateralController.Reset();
        _longitudinalController.Reset();
    }

    private void ClearDiagnostics()
    {
        _cycleIndex = 0;
        _hasPreviousStateTimestamp = false;
        _previousStateTimestampSeconds = 0.0;
        LastVehicleState = null;
        LastProjection = null;
        LastRequestedCommand = null;
        LastCommand = null;
        LastControlReferenceSpeedMetersPerSecond = null;
        LastCurvaturePreviewDistanceMeters = null;
        LastFeedforwardCurvaturePerMeter = null;
        LastCycleTiming = null;
        LastFailureReason = string.Empty;
        LastException = null;
    }

    private static double GetElapsedMilliseconds(long startTimestamp)
    {
        var elapsedTicks = Stopwatch.GetTimestamp() - startTimestamp;
        // Stopwatch ticks are converted to milliseconds. For example, 5,000 ticks at a frequency
        // of 10,000,000 give 0.5 ms.
        return elapsedTicks * 1000.0 / Stopwatch.Frequency;
    }

    private static void EnsureFinitePositive(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "轨迹控制器距离和周期参数必须是正有限值。");
        }
    }

    private static void EnsureFiniteNonNegative(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "轨迹控制器速度参数必须是非负有限值。");
        }
    }
}
