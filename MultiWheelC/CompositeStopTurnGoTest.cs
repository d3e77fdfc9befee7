/*
 * Runs a three-stage drive test: it reads a lateral offset and the current pose, builds a
 * straight, smooth left turn and straight trajectory from the offset pose, then turns in place at
 * that trajectory's planned end and drives a final straight from the same point. The plan is
 * drawn, a recorder is started, and a MotionPlanExecutor runs inside a DriveTask while Test blocks
 * on Wait. Executor callbacks write to the recorder at each segment start, each tracking cycle and
 * each rotation command. _task and _recorder are shared by Test and TestStop, and both teardown
 * paths stop the task, zero the logged command, save, null both fields and clear the painter.
 */
using System;
using System.Drawing;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Pilot;
using GallaZa.Shared;
using MultiWheelC.Control.Allocation;
using MultiWheelC.Control.Execution;
using MultiWheelC.StateEstimation;
using MultiWheelC.Trajectory;
using static System.Console;

namespace MultiWheelC;

[MovementTest(name = "新版控制器：直线-圆弧-折线组合测试")]
public sealed class CompositeStopTurnGoTest : MovementTest
{
    /// <summary>
    /// ControlPointRadius is divided by this to get metres; ToMillimeterVector uses its own literal
    /// 1000.0 instead.
    /// </summary>
    private const float MillimetersPerMeter = 1000f;

    private readonly Painter _painter = UI.GetPainter(nameof(CompositeStopTurnGoTest));
    /// <summary>
    /// A non-null value marks a test in progress, so a second Test call returns straight away.
    /// </summary>
    private DriveTask? _task;
    /// <summary>
    /// Executor callbacks reach this through ?., so they log nothing once teardown has set it to
    /// null.
    /// </summary>
    private TrackingExperimentRecorder? _recorder;

    /// <summary>
    /// Passed to the recorder to tell repeated runs apart.
    /// </summary>
    public int TrialNumber = 1;
    public double StraightLengthMeters = 2.0;
    public double TurnRadiusMeters = 2.0;
    public double TurnAngleDegrees = 90.0;
    public double CurvatureTransitionLengthMeters = 0.8;
    /// <summary>
    /// Added to the first trajectory's end yaw, so positive values turn left; an end yaw of π/2
    /// with 90° gives π before normalization.
    /// </summary>
    public double InPlaceLeftTurnDegrees = 90.0;
    public double FinalStraightLengthMeters = 4.5;
    /// <summary>
    /// Used for both straight trajectories and as the recorder's speed;
    /// CurveMaximumSpeedMetersPerSecond affects only the first trajectory.
    /// </summary>
    public double StraightMaximumSpeedMetersPerSecond = 0.4;
    public double CurveMaximumSpeedMetersPerSecond = 0.3;
    public double AccelerationMetersPerSecondSquared = 0.2;
    public double DecelerationMetersPerSecondSquared = 0.08;
    public double PointSpacingMeters = 0.02;

    public override void Test()
    {
        if (_task is not null)
        {
            WriteLine("曲线-停车自转-直线组合测试已经在运行。");
            return;
        }

        // An invalid or out-of-range offset aborts here, before the chassis or recorder are
        // touched.
        if (!TrajectoryExperimentInput.TryReadLateralOffsetMeters(out double lateralOffsetMeters))
            return;

        if (BasicPilotBase.Chassis is not MultiWheelChassis multiWheelChassis)
        {
            WriteLine("当前底盘不是MultiWheelChassis，无法执行组合运动测试。");
            return;
        }

        // The start state is read only once; its pose anchors the whole plan.
        var stateProvider = ParkingVehicleStateProviderFactory.Create(multiWheelChassis);
        if (!stateProvider.TryGetState(out var startState))
        {
            WriteLine("无法读取组合运动起点状态：" + stateProvider.LastFailureReason);
            return;
        }

        // The trajectory is shifted sideways but keeps the start yaw, so the vehicle begins off
        // the path by the entered offset with no heading error.
        Trajectory2D firstTrajectory = TestTrajectoryFactory.CreateStraightSmoothLeftTurnStraight(
            TrajectoryExperimentInput.OffsetPoseLaterally(startState.PoseInWorld, lateralOffsetMeters),
            StraightLengthMeters,
            TurnRadiusMeters,
            AngleMath.DegreesToRadians(TurnAngleDegrees),
            CurvatureTransitionLengthMeters,
            StraightMaximumSpeedMetersPerSecond,
            CurveMaximumSpeedMetersPerSecond,
            AccelerationMetersPerSecondSquared,
            DecelerationMetersPerSecondSquared,
            PointSpacingMeters);

        // The rotation uses the planned end pose, not wherever the vehicle actually stops.
        Pose2D rotationStartPose = firstTrajectory.EndPoint.PoseInWorld;
        double finalHeading = AngleMath.NormalizeRadians(rotationStartPose.YawRadians + AngleMath.DegreesToRadians(InPlaceLeftTurnDegrees));
        // The final straight starts at the same x and y with the rotated heading, so no
        // translation is planned between the rotation and this segment.
        Trajectory2D finalTrajectory = TestTrajectoryFactory.CreateStraight(
            new Pose2D(rotationStartPose.XMeters, rotationStartPose.YMeters, finalHeading),
            FinalStraightLengthMeters,
            StraightMaximumSpeedMetersPerSecond,
            AccelerationMetersPerSecondSquared,
            DecelerationMetersPerSecondSquared,
            PointSpacingMeters);

        DrawPlan(firstTrajectory, finalTrajectory, rotationStartPose);

        var segments = new MotionPlanSegment[]
        {
            new TrackMotionPlanSegment(firstTrajectory)
            {
                // These tolerances decide when the first segment hands over to the rotation:
                // within 5 cm, below 0.03 m/s and within 3°. The last segment sets none.
                FinishDistanceMeters = 0.05,
                FinishSpeedMetersPerSecond = 0.03,
                FinishHeadingToleranceRadians = AngleMath.DegreesToRadians(3.0)
            },
            new RotateInPlaceMotionPlanSegment(finalHeading),
            new TrackMotionPlanSegment(finalTrajectory)
        };

        // Start and end poses are logged in millimetres; the name carries the offset, e.g. an
        // offset of 0.1 m gives "SmoothTurnStopRotateStraight_Offset+100mm".
        _recorder = new TrackingExperimentRecorder(
            "NewStanleyPidComposite",
            TrajectoryExperimentInput.BuildTrajectoryName("SmoothTurnStopRotateStraight", lateralOffsetMeters),
            TrialNumber,
            ToMillimeterVector(firstTrajectory.StartPoint.PoseInWorld),
            ToMillimeterVector(finalTrajectory.EndPoint.PoseInWorld),
            (float)StraightMaximumSpeedMetersPerSecond,
            0.0f,
            50,
            0.0f,
            (float)AccelerationMetersPerSecondSquared,
            (float)DecelerationMetersPerSecondSquared,
            multiWheelChassis);
        // Started before the executor is created, so the first control cycle is already captured.
        _recorder.Start();

        // Example: a radius of 1500 gives 1.5 m, which RecordTrackingCycle uses to turn the front
        // angle into curvature.
        float controlPointRadiusMeters = multiWheelChassis.ControlPointRadius / MillimetersPerMeter;
        var executor = new MotionPlanExecutor
        {
            Segments = segments,
            StateProvider = stateProvider,
            SegmentStarted = (index, segment) =>
            {
                // Clears the reference and command at every segment start, so values from the
                // previous segment do not carry into the new one's log.
                _recorder?.ClearControlReference();
                _recorder?.ClearGcpCommand();
                _recorder?.UpdateCommand(0.0f, 0.0f);
                // index is zero-based, so the printed segment number adds one.
                WriteLine($"组合运动开始第{index + 1}段：" + segment.GetType().Name);
            },
            TrackingCycleObserver = (index, controller) => RecordTrackingCycle(
                index,
                controller,
                controlPointRadiusMeters,
                stateProvider),
            RotationCommandObserver = (_, omega) => _recorder?.UpdateCommand(0.0f, (float)omega)
        };

        // The finally block runs teardown even if Wait throws.
        try
        {
            _task = new DriveTask(executor.Get(), null, true);
            // Blocks the calling thread until the drive task ends.
            _task.Wait();
        }
        finally
        {
            // After TestStop has already run, both fields are null and these calls do nothing
            // except clearing the painter again.
            _task?.Stop();
            _recorder?.UpdateCommand(0.0f, 0.0f);
            _recorder?.StopAndSave();
            _task = null;
            _recorder = null;
            _painter?.Clear();
        }
    }

    /// <summary>
    /// Can be called while Test is blocked in Wait. It stops the task and saves the recording, and
    /// if Wait then returns, Test's finally block finds the fields already null.
    /// </summary>
    public override void TestStop()
    {
        _task?.Stop();
        _recorder?.UpdateCommand(0.0f, 0.0f);
        _recorder?.StopAndSave();
        _task = null;
        _recorder = null;
        _painter?.Clear();
    }

    /// <summary>
    /// The first trajectory is drawn blue and the final straight gold, with a larger magenta dot at
    /// the rotation point.
    /// </summary>
    private void DrawPlan(Trajectory2D firstTrajectory, Trajectory2D finalTrajectory, Pose2D rotationPoseInWorld)
    {
        _painter.Clear();
        DrawTrajectory(firstTrajectory, Color.DeepSkyBlue);
        DrawTrajectory(finalTrajectory, Color.Gold);
        Vector2 rotationPoint = ToMillimeterVector(rotationPoseInWorld);
        _painter.DrawDot(Color.Magenta, rotationPoint.X, rotationPoint.Y, 10.0f);
    }

    private void DrawTrajectory(Trajectory2D trajectory, Color color)
    {
        // Draws a dot per point and a line back to the previous point; an empty trajectory draws
        // nothing, and a single point draws only a dot.
        for (int index = 0; index < trajectory.Count; index++)
        {
            Vector2 point = ToMillimeterVector(trajectory[index].PoseInWorld);
            _painter.DrawDot(color, point.X, point.Y, 3.0f);
            if (index == 0)
                continue;

            Vector2 previous = ToMillimeterVector(trajectory[index - 1].PoseInWorld);
            _painter.DrawLine(color, previous.X, previous.Y, point.X, point.Y, false, false, 2);
        }
    }

    /// <summary>
    /// Logs in a fixed order: cycle timing, processed state and velocity diagnostics are recorded
    /// whenever present, while the reference and commands need a command from the controller.
    /// </summary>
    private void RecordTrackingCycle(
        int motionSegmentIndex,
        ParkingGeometricController controller,
        double controlPointRadiusMeters,
        WheelFeedbackVehicleStateProvider stateProvider)
    {
        if (controller.LastCycleTiming.HasValue)
        {
            _recorder?.RecordControlCycleTiming(
                controller.LastCycleTiming.Value,
                motionSegmentIndex,
                controller.LastRequestedCommand,
                controller.LastCommand);
        }
        if (controller.LastVehicleState.HasValue)
            _recorder?.UpdateProcessedState(controller.LastVehicleState.Value);
        if (stateProvider.TryGetLatestVelocityDiagnostics(
                out double measuredLinearSpeed,
                out bool measuredSpeedsValid,
                out double predictedLinearSpeed,
                out double predictedYawRate,
                out double minimumModuleSpeed,
                out double maximumModuleSpeed,
                out bool predictionValid))
        {
            _recorder?.UpdateVelocityDiagnostics(
                measuredLinearSpeed,
                measuredSpeedsValid,
                predictedLinearSpeed,
                predictedYawRate,
                minimumModuleSpeed,
                maximumModuleSpeed,
                predictionValid);
        }
        // If the controller has not produced a command yet, the reference and command logging is
        // skipped for this cycle.
        if (!controller.LastCommand.HasValue)
            return;

        // The reference needs both a projection and a reference speed. A missing preview distance
        // is logged as 0, and a missing feedforward curvature falls back to the reference point's
        // curvature.
        if (controller.LastProjection.HasValue
            && controller.LastControlReferenceSpeedMetersPerSecond.HasValue)
        {
            var projection = controller.LastProjection.Value;
            _recorder?.UpdateControlReference(
                projection.ArcLengthMeters,
                controller.LastControlReferenceSpeedMetersPerSecond.Value,
                projection.LateralErrorMeters,
                projection.HeadingErrorRadians,
                projection.DistanceToTrajectoryMeters,
                projection.RemainingDistanceMeters,
                controller.LastCurvaturePreviewDistanceMeters ?? 0.0,
                controller.LastFeedforwardCurvaturePerMeter
                    ?? projection.ReferencePoint.CurvaturePerMeter);
        }

        // If no requested command exists, the actual one is logged in both places.
        GcpMotionCommand requestedCommand = controller.LastRequestedCommand
            ?? controller.LastCommand.Value;
        GcpMotionCommand actualCommand = controller.LastCommand.Value;
        _recorder?.UpdateGcpCommand(
            requestedCommand.FrontAngleRadians,
            requestedCommand.RearAngleRadians,
            actualCommand.FrontAngleRadians,
            actualCommand.RearAngleRadians);

        // Curvature is tan(front angle) / radius, ignoring the rear angle. Example: 10° (tan ≈
        // 0.176) with 1.5 m gives ≈ 0.118 1/m, and at 0.3 m/s ω ≈ 0.035 rad/s.
        double actualCurvature = Math.Tan(actualCommand.FrontAngleRadians) / controlPointRadiusMeters;
        double actualOmega = actualCommand.SpeedMetersPerSecond * actualCurvature;
        _recorder?.UpdateCommand(
            (float)actualCommand.SpeedMetersPerSecond,
            (float)actualOmega);
    }

    /// <summary>
    /// Drops the yaw and converts metres to float millimetres for the painter and recorder, e.g.
    /// (1.2, -0.5) becomes (1200, -500).
    /// </summary>
    private static Vector2 ToMillimeterVector(Pose2D poseInWorld)
    {
        return new Vector2(
            (float)(poseInWorld.XMeters * 1000.0),
            (float)(poseInWorld.YMeters * 1000.0));
    }
}
