/*
 * Runs on-robot experiments that make a multi-wheel chassis track a generated trajectory or rotate
 * in place, and logs each run to a CSV through TrackingExperimentRecorder. The trajectory tests
 * ask for a lateral offset, read the current pose from a state provider, shift it sideways and
 * build a speed-profiled trajectory from there. They draw the trajectory, start the recorder and
 * run a TrajectoryTrackingMovement inside a DriveTask, whose per-cycle observer copies controller
 * state into the recorder. The rotation tests check the configuration and the Detour pose, compute
 * an absolute target heading and run MultiWheelRotateInPlace while logging the commanded angular
 * speed. In every test the task and recorder fields mark an active run, so Test refuses to start a
 * second one and TestStop can stop the current one.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Pilot;
using DaldaVel.Clumsy.Pilot.MultiWheel;
using MultiWheelC.Control.Allocation;
using MultiWheelC.Control.Execution;
using MultiWheelC.StateEstimation;
using MultiWheelC.Trajectory;
using GallaZa.Shared;
using System;
using System.Drawing;
using System.Globalization;
using System.Numerics;
using System.Threading;

namespace MultiWheelC
{
    /// <summary>
    /// 新版控制器专用：4m直线轨迹跟踪。
    /// </summary>
    [MovementTest(name = "新版控制器：4m直线轨迹跟踪")]
    public class NewControllerStraight4mTest : MovementTest
    {
        /// <summary>
        /// ControlPointRadius is divided by this to get meters, so that radius is taken to be in
        /// millimeters.
        /// </summary>
        private const float MillimetersPerMeter = 1000.0f;

        /// <summary>
        /// Created once per test instance; the whole trajectory is drawn into it before a run, and
        /// it is cleared when the run ends or is stopped.
        /// </summary>
        private readonly Painter _painter = UI.GetPainter(
            "NewControllerStraight4m",
            true,
            null,
            ClumsyWindowType.DefaultClose,
            null);

        /// <summary>
        /// Non-null only while a run is active; Test uses it as a re-entry guard and TestStop uses
        /// it to stop the movement.
        /// </summary>
        private DriveTask _task;
        /// <summary>
        /// Kept in a field only so TestStop can zero the command and save the CSV; the cycle
        /// observer uses the local copy instead.
        /// </summary>
        private TrackingExperimentRecorder _recorder;
        /// <summary>
        /// The cycle observer reads this field on every cycle and casts it to
        /// WheelFeedbackVehicleStateProvider, so velocity diagnostics stop as soon as the field is
        /// cleared or holds another provider type.
        /// </summary>
        private IVehicleStateProvider _stateProvider;

        /// <summary>
        /// Passed to the recorder to tell repeated runs of the same trajectory apart.
        /// </summary>
        public int TrialNumber = 1;

        /// <summary>
        /// The reverse subclass sets this to -0.40. The same value also goes to the recorder as the
        /// nominal speed.
        /// </summary>
        public double CruiseSpeedMetersPerSecond = 0.40;
        public double AccelerationMetersPerSecondSquared = 0.20;
        public double DecelerationMetersPerSecondSquared = 0.08;

        /// <summary>
        /// Distance between consecutive generated trajectory points; DrawTrajectory draws one dot
        /// per point.
        /// </summary>
        public double PointSpacingMeters = 0.02;

        /// <summary>
        /// 派生实验类需要改变轨迹名时覆盖此属性。
        /// </summary>
        protected virtual string ExperimentTrajectoryBaseName => "ProfiledStraight4m";

        /// <summary>
        /// 直线轨迹指定的运动方向。baseline平行直线测试保持0度。
        /// </summary>
        protected virtual double MotionDirectionInBodyRadians => 0;

        /// <summary>
        /// 轨迹完成后是否要求舵轮回到0度。
        /// </summary>
        protected virtual bool ReturnWheelsForwardAfterCompletion => false;

        /// <summary>
        /// Blocks until the movement ends, so all recording and cleanup happen on this call's
        /// stack.
        /// </summary>
        public override void Test()
        {
            // A second call during a run would replace the task and recorder fields, and TestStop
            // could then no longer reach the first run.
            if (_task != null)
            {
                Console.WriteLine("新版4m直线轨迹测试已经在运行，请先停止当前测试。");
                return;
            }

            // A cancelled or invalid offset entry ends the test quietly, before any hardware state
            // is touched.
            if (!TrajectoryExperimentInput.TryReadLateralOffsetMeters(out double lateralOffsetMeters))
            {
                return;
            }

            // The state provider and the control-point radius both need the multi-wheel chassis,
            // so any other chassis is rejected here.
            if (BasicPilotBase.Chassis is not MultiWheelChassis multiWheelChassis)
            {
                Console.WriteLine("当前底盘不是MultiWheelChassis，无法执行新版轨迹测试。");
                return;
            }

            // A fresh provider is built for every run. The local variable keeps it for the final
            // state read even after the field is cleared.
            var stateProvider = ParkingVehicleStateProviderFactory.Create(multiWheelChassis);
            if (!stateProvider.TryGetState(out var startState))
            {
                Console.WriteLine("无法读取有效停车状态起点位姿：" + stateProvider.LastFailureReason);
                // Leaves the field empty on this early exit, so no observer or TestStop sees a
                // half-started run.
                _stateProvider = null;
                return;
            }

            _stateProvider = stateProvider;
            // The trajectory starts at a pose shifted sideways by the entered offset, while the
            // vehicle stays at its real pose. The controller therefore begins with that lateral
            // error and must converge onto the line.
            var laterallyOffsetStartPose = TrajectoryExperimentInput.OffsetPoseLaterally(
                startState.PoseInWorld,
                lateralOffsetMeters);
            // Direction and speed profile come from the public fields and from the virtual
            // MotionDirectionInBodyRadians that subclasses override.
            var trajectory = TestTrajectoryFactory.CreateStraight4Meters(
                laterallyOffsetStartPose,
                CruiseSpeedMetersPerSecond,
                AccelerationMetersPerSecondSquared,
                DecelerationMetersPerSecondSquared,
                PointSpacingMeters,
                MotionDirectionInBodyRadians);

            // Drawn before the movement starts, so the planned path is visible while the vehicle
            // runs.
            DrawTrajectory(trajectory);
            // The recorder takes start and end in millimeters, the same units the painter uses.
            var start = ToMillimeterVector(trajectory.StartPoint.PoseInWorld);
            var end = ToMillimeterVector(trajectory.EndPoint.PoseInWorld);

            // The desired body angle is converted to degrees here. The baseline test gives 0 and
            // the crab subclass gives PI/4, which is logged as 45.
            var recorder = new TrackingExperimentRecorder(
                "NewStanleyPid",
                TrajectoryExperimentInput.BuildTrajectoryName(ExperimentTrajectoryBaseName, lateralOffsetMeters),
                TrialNumber,
                start,
                end,
                (float)CruiseSpeedMetersPerSecond,
                0.0f,
                frequency: 50,
                desiredBodyAngleDegrees: (float)AngleMath.RadiansToDegrees(MotionDirectionInBodyRadians),
                profileAccelerationMetersPerSecondSquared: (float)AccelerationMetersPerSecondSquared,
                profileDecelerationMetersPerSecondSquared: (float)DecelerationMetersPerSecondSquared,
                chassis: multiWheelChassis);
            _recorder = recorder;
            // For example, a 500 mm control-point radius becomes 0.5 m for the yaw-rate
            // computation in RecordControlCycle.
            float controlPointRadiusMeters = multiWheelChassis.ControlPointRadius / MillimetersPerMeter;

            // The observer receives the controller after each control cycle. It captures the local
            // recorder, so logging keeps its target even after the recorder field is cleared.
            var movement = new TrajectoryTrackingMovement
            {
                Trajectory = trajectory,
                StateProvider = _stateProvider,
                MotionDirectionInBodyRadians = MotionDirectionInBodyRadians,
                ReturnWheelsForwardAfterCompletion = ReturnWheelsForwardAfterCompletion,
                CycleObserver = controller =>
                {
                    RecordControlCycle(
                        recorder,
                        controller,
                        controlPointRadiusMeters,
                        _stateProvider as WheelFeedbackVehicleStateProvider);
                },
            };

            // Started before the task is created so the first control cycle already lands in the
            // CSV.
            recorder.Start();
            try
            {
                // Wait returns when the movement finishes or the task is stopped, for example
                // through TestStop.
                _task = new DriveTask(movement.Get());
                _task.Wait();

                // The 400 ms pause lets the vehicle settle. A zero command and the settled end
                // state are then logged as the last CSV rows.
                Thread.Sleep(400);
                recorder.UpdateCommand(0.0f, 0.0f);
                // Reads through the local provider because the field may already be cleared; if
                // the read fails, the last state logged by the observer stays as the final row.
                if (stateProvider.TryGetState(out var endState))
                {
                    recorder.UpdateProcessedState(endState);
                }
            }
            finally
            {
                // Runs after normal completion, a stop or an exception, so the task is stopped and
                // the CSV is saved in every case.
                _task?.Stop();
                recorder.UpdateCommand(0.0f, 0.0f);
                recorder.StopAndSave();
                _painter.Clear();
                _task = null;
                _recorder = null;
                _stateProvider = null;
            }
        }

        /// <summary>
        /// Called to abort a run. Each member access is null-conditional because no run may be
        /// active when it is called.
        /// </summary>
        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0.0f, 0.0f);
            _recorder?.StopAndSave();
            _painter.Clear();
            _task = null;
            _recorder = null;
            _stateProvider = null;
        }

        /// <summary>
        /// Coordinates are converted to millimeters before drawing, so the painter works in the
        /// same units as the recorder.
        /// </summary>
        private void DrawTrajectory(Trajectory2D trajectory)
        {
            _painter.Clear();

            for (int index = 0; index < trajectory.Count; index++)
            {
                var point = ToMillimeterVector(trajectory[index].PoseInWorld);
                _painter.DrawDot(Color.Cyan, point.X, point.Y, 3.0f);

                // The first point has no predecessor, so segments are drawn from the second point
                // on.
                if (index != 0)
                {
                    var previous = ToMillimeterVector(trajectory[index - 1].PoseInWorld);
                    _painter.DrawLine(Color.DeepSkyBlue, previous.X, previous.Y, point.X, point.Y);
                }
            }

            var start = ToMillimeterVector(trajectory.StartPoint.PoseInWorld);
            var end = ToMillimeterVector(trajectory.EndPoint.PoseInWorld);
            // The larger green and red dots mark the start and end on top of the small cyan point
            // dots.
            _painter.DrawDot(Color.LimeGreen, start.X, start.Y, 8.0f);
            _painter.DrawDot(Color.OrangeRed, end.X, end.Y, 8.0f);
        }

        /// <summary>
        /// Runs once per control cycle. Timing, state and velocity diagnostics are logged first,
        /// even in cycles without a command; the reference, steering and command columns follow
        /// only when a command exists.
        /// </summary>
        private static void RecordControlCycle(
            TrackingExperimentRecorder recorder,
            ParkingGeometricController controller,
            double controlPointRadiusMeters,
            WheelFeedbackVehicleStateProvider stateProvider)
        {
            if (controller.LastCycleTiming != null)
            {
                // The command sequence is given as -1 because this path has no sequence number to
                // pass.
                recorder.RecordControlCycleTiming(
                    controller.LastCycleTiming.Value,
                    commandSequence: -1,
                    controller.LastRequestedCommand,
                    controller.LastCommand);
            }

            if (controller.LastVehicleState != null)
            {
                recorder.UpdateProcessedState(controller.LastVehicleState.Value);
            }
            // Called before the command check so that velocity is still logged in cycles where the
            // controller produced no command.
            UpdateVelocityDiagnostics(recorder, stateProvider);

            // Without a final command there is nothing to log for the reference, steering angles
            // or speed.
            if (controller.LastCommand == null)
            {
                return;
            }

            // Both the projection onto the trajectory and the reference speed are needed, so the
            // reference columns are skipped when either one is missing.
            if (controller.LastProjection != null && controller.LastControlReferenceSpeedMetersPerSecond != null)
            {
                var projection = controller.LastProjection.Value;
                // A missing preview distance is logged as 0. A missing feedforward curvature falls
                // back to the curvature of the projected reference point.
                recorder.UpdateControlReference(
                    projection.ArcLengthMeters,
                    controller.LastControlReferenceSpeedMetersPerSecond.Value,
                    projection.LateralErrorMeters,
                    projection.HeadingErrorRadians,
                    projection.DistanceToTrajectoryMeters,
                    projection.RemainingDistanceMeters,
                    controller.LastCurvaturePreviewDistanceMeters ?? 0.0,
                    controller.LastFeedforwardCurvaturePerMeter ?? projection.ReferencePoint.CurvaturePerMeter);
            }

            // When no requested command exists, the final command is written into both the raw and
            // the final columns, so the two match for that cycle.
            var rawCommand = controller.LastRequestedCommand ?? controller.LastCommand.Value;
            var command = controller.LastCommand.Value;
            recorder.UpdateGcpCommand(
                rawCommand.FrontAngleRadians,
                rawCommand.RearAngleRadians,
                command.FrontAngleRadians,
                command.RearAngleRadians);

            // Yaw rate is speed times tan(front angle) divided by the control-point radius. For
            // example, 0.4 m/s with a 0.1 rad front angle and a 0.5 m radius gives 0.4 × 0.1003 /
            // 0.5 ≈ 0.080 rad/s, and a straight front wheel gives 0.
            double controlPointYawRate = command.SpeedMetersPerSecond
                * (Math.Tan(command.FrontAngleRadians) / controlPointRadiusMeters);

            recorder.UpdateCommand(
                (float)command.SpeedMetersPerSecond,
                (float)controlPointYawRate);
        }

        /// <summary>
        /// Nothing is written when the provider is absent, is not wheel-feedback based (the cast in
        /// the observer gives null), or reports no diagnostics.
        /// </summary>
        private static void UpdateVelocityDiagnostics(
            TrackingExperimentRecorder recorder,
            WheelFeedbackVehicleStateProvider stateProvider)
        {
            if (stateProvider == null
                || !stateProvider.TryGetLatestVelocityDiagnostics(
                    out double positionVx,
                    out bool positionAvailable,
                    out double rawVx,
                    out double rawVy,
                    out double filteredVx,
                    out double filteredVy,
                    out bool velocityAvailable))
            {
                return;
            }

            recorder.UpdateVelocityDiagnostics(
                positionVx,
                positionAvailable,
                rawVx,
                rawVy,
                filteredVx,
                filteredVy,
                velocityAvailable);
        }

        /// <summary>
        /// Meters are scaled to millimeters and narrowed to float. For example, X = 1.234 m becomes
        /// 1234.
        /// </summary>
        private static Vector2 ToMillimeterVector(Pose2D poseInWorld)
        {
            return new Vector2(
                (float)(poseInWorld.XMeters * 1000.0),
                (float)(poseInWorld.YMeters * 1000.0));
        }
    }

    /// <summary>
    /// 新版控制器专用：4m倒车直线轨迹跟踪。
    /// </summary>
    [MovementTest(name = "新版控制器：4m直线倒车轨迹跟踪")]
    public sealed class NewControllerReverseStraight4mTest : NewControllerStraight4mTest
    {
        /// <summary>
        /// Only the sign of the cruise speed changes; field initializers have already run, so this
        /// overrides the 0.40 default.
        /// </summary>
        public NewControllerReverseStraight4mTest()
        {
            CruiseSpeedMetersPerSecond = -0.40;
        }

        /// <summary>
        /// A separate base name keeps the reverse runs apart from the forward runs in the saved
        /// trajectory name.
        /// </summary>
        protected override string ExperimentTrajectoryBaseName
            => "ProfiledReverseStraight4m";
    }

    /// <summary>
    /// 新版控制器专用：45°蟹行直线轨迹跟踪。
    /// </summary>
    [MovementTest(name = "新版控制器：45°蟹行4m直线轨迹跟踪")]
    public sealed class NewControllerCrab45Straight4mTest : NewControllerStraight4mTest
    {
        /// <summary>
        /// PI/4 rad makes the trajectory run at 45° to the body axis, and the recorder receives 45
        /// as the desired body angle.
        /// </summary>
        protected override double MotionDirectionInBodyRadians
            => Math.PI / 4.0;

        /// <summary>
        /// This subclass asks the movement to bring the wheels back to 0° once the trajectory is
        /// done.
        /// </summary>
        protected override bool ReturnWheelsForwardAfterCompletion => true;
        protected override string ExperimentTrajectoryBaseName
            => "ProfiledCrab45Straight4m";
    }

    /// <summary>
    /// 新版控制器专用：从当前位姿先直线、再左转半圆、最后直线的轨迹跟踪。
    /// </summary>
    [MovementTest(name = "新版控制器：直线-左半圆-直线轨迹跟踪")]
    public sealed class NewControllerStraightSemicircleStraightTest : MovementTest
    {
        /// <summary>
        /// Same millimeter-to-meter divisor as in the straight test, used for the control-point
        /// radius.
        /// </summary>
        private const float MillimetersPerMeter = 1000.0f;

        private readonly Painter _painter = UI.GetPainter(
            "NewControllerStraightSemicircleStraight",
            true,
            null,
            ClumsyWindowType.DefaultClose,
            null);

        /// <summary>
        /// The task, recorder and provider fields play the same roles here as in the straight test:
        /// run guard, save target for TestStop, and live provider for diagnostics.
        /// </summary>
        private DriveTask _task;
        private TrackingExperimentRecorder _recorder;
        private IVehicleStateProvider _stateProvider;

        public int TrialNumber = 1;
        /// <summary>
        /// Passed to the factory together with the turn radius and the curvature transition length,
        /// which shape the straight–left-turn–straight path.
        /// </summary>
        public double StraightLengthMeters = 3.0;
        public double TurnRadiusMeters = 2.0;

        public double CurvatureTransitionLengthMeters = 0.7;
        public double StraightMaximumSpeedMetersPerSecond = 0.40;
        /// <summary>
        /// On a 2.0 m radius, 0.30 m/s corresponds to a yaw rate of 0.30 / 2.0 = 0.15 rad/s.
        /// </summary>
        public double SemicircleMaximumSpeedMetersPerSecond = 0.30;
        public double AccelerationMetersPerSecondSquared = 0.20;
        public double DecelerationMetersPerSecondSquared = 0.08;
        public double PointSpacingMeters = 0.02;

        /// <summary>
        /// Follows the same sequence as the straight test: guard, offset input, chassis check,
        /// start pose, trajectory, drawing, recording, then blocking run and cleanup.
        /// </summary>
        public override void Test()
        {
            if (_task != null)
            {
                Console.WriteLine("新版直线-左半圆-直线测试已经在运行，请先停止当前测试。");
                return;
            }

            if (!TrajectoryExperimentInput.TryReadLateralOffsetMeters(out double lateralOffsetMeters))
            {
                return;
            }

            if (BasicPilotBase.Chassis is not MultiWheelChassis multiWheelChassis)
            {
                Console.WriteLine("当前底盘不是MultiWheelChassis，无法执行新版轨迹测试。");
                return;
            }

            var stateProvider = ParkingVehicleStateProviderFactory.Create(multiWheelChassis);
            if (!stateProvider.TryGetState(out var startState))
            {
                Console.WriteLine("无法读取有效停车状态起点位姿：" + stateProvider.LastFailureReason);
                _stateProvider = null;
                return;
            }

            // The field is set only after a valid start state is read, so the observer never sees
            // a provider that failed its first read.
            _stateProvider = stateProvider;
            var laterallyOffsetStartPose = TrajectoryExperimentInput.OffsetPoseLaterally(
                startState.PoseInWorld,
                lateralOffsetMeters);
            // Only the trajectory shape differs from the straight test. Speed limits are given
            // separately for the straight parts and for the turn.
            var trajectory = TestTrajectoryFactory.CreateStraightLeftSemicircleStraight(
                laterallyOffsetStartPose,
                StraightLengthMeters,
                TurnRadiusMeters,
                CurvatureTransitionLengthMeters,
                StraightMaximumSpeedMetersPerSecond,
                SemicircleMaximumSpeedMetersPerSecond,
                AccelerationMetersPerSecondSquared,
                DecelerationMetersPerSecondSquared,
                PointSpacingMeters);

            DrawTrajectory(trajectory);
            var start = ToMillimeterVector(trajectory.StartPoint.PoseInWorld);
            var end = ToMillimeterVector(trajectory.EndPoint.PoseInWorld);

            // The recorder's nominal speed is the straight-part maximum, and the desired body
            // angle is fixed at 0 because this trajectory has no crab direction.
            var recorder = new TrackingExperimentRecorder(
                "NewStanleyPid",
                TrajectoryExperimentInput.BuildTrajectoryName(
                    "ProfiledStraightSmoothLeftTurnStraight",
                    lateralOffsetMeters),
                TrialNumber,
                start,
                end,
                (float)StraightMaximumSpeedMetersPerSecond,
                0.0f,
                frequency: 50,
                desiredBodyAngleDegrees: 0.0f,
                profileAccelerationMetersPerSecondSquared: (float)AccelerationMetersPerSecondSquared,
                profileDecelerationMetersPerSecondSquared: (float)DecelerationMetersPerSecondSquared,
                chassis: multiWheelChassis);
            _recorder = recorder;
            float controlPointRadiusMeters = multiWheelChassis.ControlPointRadius / MillimetersPerMeter;

            // MotionDirectionInBodyRadians and ReturnWheelsForwardAfterCompletion are not set
            // here, so the movement uses its own defaults for them.
            var movement = new TrajectoryTrackingMovement
            {
                Trajectory = trajectory,
                StateProvider = _stateProvider,
                CycleObserver = controller =>
                {
                    RecordControlCycle(
                        recorder,
                        controller,
                        controlPointRadiusMeters,
                        _stateProvider as WheelFeedbackVehicleStateProvider);
                },
            };

            // The recorder is started first so the first observer call has an active recording.
            recorder.Start();
            try
            {
                _task = new DriveTask(movement.Get());
                _task.Wait();

                // Settle pause, zero command and final state read, the same as in the straight
                // test, so both CSV types end the same way.
                Thread.Sleep(400);
                recorder.UpdateCommand(0.0f, 0.0f);
                if (stateProvider.TryGetState(out var endState))
                {
                    recorder.UpdateProcessedState(endState);
                }
            }
            finally
            {
                _task?.Stop();
                recorder.UpdateCommand(0.0f, 0.0f);
                recorder.StopAndSave();
                _painter.Clear();
                _task = null;
                _recorder = null;
                _stateProvider = null;
            }
        }

        /// <summary>
        /// Aborts the current run, if any, and saves whatever the recorder has collected so far.
        /// </summary>
        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0.0f, 0.0f);
            _recorder?.StopAndSave();
            _painter.Clear();
            _task = null;
            _recorder = null;
            _stateProvider = null;
        }

        /// <summary>
        /// Draws every point and the segments between neighbours, then marks the start and end with
        /// larger dots.
        /// </summary>
        private void DrawTrajectory(Trajectory2D trajectory)
        {
            _painter.Clear();

            for (int index = 0; index < trajectory.Count; index++)
            {
                var point = ToMillimeterVector(trajectory[index].PoseInWorld);
                _painter.DrawDot(Color.Cyan, point.X, point.Y, 3.0f);

                if (index != 0)
                {
                    var previous = ToMillimeterVector(trajectory[index - 1].PoseInWorld);
                    _painter.DrawLine(Color.DeepSkyBlue, previous.X, previous.Y, point.X, point.Y);
                }
            }

            var start = ToMillimeterVector(trajectory.StartPoint.PoseInWorld);
            var end = ToMillimeterVector(trajectory.EndPoint.PoseInWorld);
            _painter.DrawDot(Color.LimeGreen, start.X, start.Y, 8.0f);
            _painter.DrawDot(Color.OrangeRed, end.X, end.Y, 8.0f);
        }

        /// <summary>
        /// Same per-cycle logging order as in the straight test: timing, state, diagnostics, and
        /// then the command-dependent columns only when a command exists.
        /// </summary>
        private static void RecordControlCycle(
            TrackingExperimentRecorder recorder,
            ParkingGeometricController controller,
            double controlPointRadiusMeters,
            WheelFeedbackVehicleStateProvider stateProvider)
        {
            if (controller.LastCycleTiming != null)
            {
                recorder.RecordControlCycleTiming(
                    controller.LastCycleTiming.Value,
                    commandSequence: -1,
                    controller.LastRequestedCommand,
                    controller.LastCommand);
            }

            if (controller.LastVehicleState != null)
            {
                recorder.UpdateProcessedState(controller.LastVehicleState.Value);
            }
            UpdateVelocityDiagnostics(recorder, stateProvider);

            if (controller.LastCommand == null)
            {
                return;
            }

            // The reference row needs both the projection and the reference speed; a missing
            // curvature falls back to the reference point's curvature.
            if (controller.LastProjection != null && controller.LastControlReferenceSpeedMetersPerSecond != null)
            {
                var projection = controller.LastProjection.Value;
                recorder.UpdateControlReference(
                    projection.ArcLengthMeters,
                    controller.LastControlReferenceSpeedMetersPerSecond.Value,
                    projection.LateralErrorMeters,
                    projection.HeadingErrorRadians,
                    projection.DistanceToTrajectoryMeters,
                    projection.RemainingDistanceMeters,
                    controller.LastCurvaturePreviewDistanceMeters ?? 0.0,
                    controller.LastFeedforwardCurvaturePerMeter ?? projection.ReferencePoint.CurvaturePerMeter);
            }

            // The final command doubles as the raw command when the controller has no requested
            // command.
            var rawCommand = controller.LastRequestedCommand ?? controller.LastCommand.Value;
            var command = controller.LastCommand.Value;
            recorder.UpdateGcpCommand(
                rawCommand.FrontAngleRadians,
                rawCommand.RearAngleRadians,
                command.FrontAngleRadians,
                command.RearAngleRadians);

            // Yaw rate = v · tan(front angle) / radius. For example, 0.3 m/s with a 0.2 rad front
            // angle and a 0.5 m radius gives 0.3 × 0.2027 / 0.5 ≈ 0.122 rad/s.
            double controlPointYawRate = command.SpeedMetersPerSecond
                * (Math.Tan(command.FrontAngleRadians) / controlPointRadiusMeters);

            recorder.UpdateCommand(
                (float)command.SpeedMetersPerSecond,
                (float)controlPointYawRate);
        }

        /// <summary>
        /// 仅在测量有效时把瞬态速度传给CSV，避免投影缺失或滤波器预热被当作真实零速度。
        /// </summary>
        private static void UpdateVelocityDiagnostics(
            TrackingExperimentRecorder recorder,
            WheelFeedbackVehicleStateProvider stateProvider)
        {
            // Also returns without writing when the provider passed in is null because the field
            // was cleared or held another provider type.
            if (stateProvider == null
                || !stateProvider.TryGetLatestVelocityDiagnostics(
                    out double positionVx,
                    out var positionAvailable,
                    out var rawVx,
                    out var rawVy,
                    out var filteredVx,
                    out var filteredVy,
                    out bool velocityAvailable))
            {
                return;
            }

            recorder.UpdateVelocityDiagnostics(
                positionVx,
                positionAvailable,
                rawVx,
                rawVy,
                filteredVx,
                filteredVy,
                velocityAvailable);
        }

        /// <summary>
        /// Scales meters to millimeters for the painter and the recorder. For example, Y = -0.5 m
        /// becomes -500.
        /// </summary>
        private static Vector2 ToMillimeterVector(Pose2D poseInWorld)
        {
            return new Vector2(
                (float)(poseInWorld.XMeters * 1000.0),
                (float)(poseInWorld.YMeters * 1000.0));
        }
    }

    /// <summary>
    /// 原地旋转测试基类：读取Detour当前航向，计算目标航向后执行原地旋转并记录CSV。
    /// </summary>
    public abstract class InPlaceRotateTestBase : MovementTest
    {
        /// <summary>
        /// Public so a subclass can set the angle from user input just before calling the base
        /// Test.
        /// </summary>
        public float RelativeAngleDegrees;
        private DriveTask _task;
        private TrackingExperimentRecorder _recorder;
        /// <summary>
        /// Fixed per subclass and used as the trajectory name in the CSV.
        /// </summary>
        private readonly string _trajectoryName;

        public int TrialNumber = 1;

        protected InPlaceRotateTestBase(float relativeAngleDegrees, string trajectoryName)
        {
            RelativeAngleDegrees = relativeAngleDegrees;
            _trajectoryName = trajectoryName;
        }

        /// <summary>
        /// Blocks until the rotation ends. The relative angle is turned into an absolute Detour
        /// heading once, at the start.
        /// </summary>
        public override void Test()
        {
            // Read on every run, so configuration changes take effect on the next test.
            var conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            // Rejects a non-finite angle, a non-finite or non-positive speed limit, and a minimum
            // speed above the maximum, before anything starts.
            if (float.IsNaN(RelativeAngleDegrees) || float.IsInfinity(RelativeAngleDegrees)
                || float.IsNaN(conf.InPlaceRotateMaxSpeed) || float.IsInfinity(conf.InPlaceRotateMaxSpeed) || conf.InPlaceRotateMaxSpeed <= 0f
                || float.IsNaN(conf.InPlaceRotateMinimumSpeed) || float.IsInfinity(conf.InPlaceRotateMinimumSpeed) || conf.InPlaceRotateMinimumSpeed <= 0f
                || conf.InPlaceRotateMinimumSpeed > conf.InPlaceRotateMaxSpeed)
            {
                Console.WriteLine("原地旋转测试参数无效。");
                return;
            }

            // A non-finite x, y or heading from Detour would make the target heading and the CSV
            // start point meaningless, so the test is cancelled.
            var startLocation = DetourInterface.getCartLocation();
            if (double.IsNaN(startLocation.x) || double.IsInfinity(startLocation.x)
                || double.IsNaN(startLocation.y) || double.IsInfinity(startLocation.y)
                || double.IsNaN(startLocation.th) || double.IsInfinity(startLocation.th))
            {
                Console.WriteLine("Detour当前位姿无效，取消原地旋转测试。");
                return;
            }

            // Used as both start and end point because the vehicle is expected to rotate without
            // moving.
            var startDetourPoint = new Vector2((float)startLocation.x, (float)startLocation.y);
            // The heading is in degrees. For example, a start of 170° plus 30° gives 200°, which
            // NormalizeDegrees then wraps into its range.
            float targetHeading = (float)AngleMath.NormalizeDegrees(startLocation.th + RelativeAngleDegrees);
            // Prints the gains, limits and headings actually used, so each CSV can be matched to
            // its settings.
            Console.WriteLine("原地自转实际参数："
                + $"Kp={conf.InPlaceRotateKp:F3}，"
                + $"Ki={conf.InPlaceRotateKi:F3}，"
                + $"Kd={conf.InPlaceRotateKd:F3}，"
                + $"到位误差={conf.InPlaceRotateArriveDeg:F2}°，"
                + $"最小角速度={conf.InPlaceRotateMinimumSpeed:F2}°/s，"
                + $"最大角速度={conf.InPlaceRotateMaxSpeed:F2}°/s，"
                + $"角加速度={conf.InPlaceRotateAcc:F2}°/s²，"
                + $"舵轮到位误差={conf.InPlaceRotateWheelAlignDeg:F2}°，"
                + $"旋转超时={conf.InPlaceRotateTimeoutSec:F1}s；"
                + $"起点航向={startLocation.th:F2}°，"
                + $"目标航向={targetHeading:F2}°。");
            Console.WriteLine("原地自转CSV保存目录：" + TrackingExperimentRecorder.DefaultOutputDirectory);
            // Linear speed is 0, and the maximum rotation speed is passed in rad/s (for example,
            // 30°/s becomes about 0.524). No chassis is passed.
            _recorder = new TrackingExperimentRecorder(
                "InPlaceRotateFilteredPID",
                _trajectoryName,
                TrialNumber,
                startDetourPoint,
                startDetourPoint,
                0.0f,
                (float)AngleMath.DegreesToRadians(conf.InPlaceRotateMaxSpeed),
                frequency: 50,
                desiredBodyAngleDegrees: 0f,
                profileAccelerationMetersPerSecondSquared: 0f,
                profileDecelerationMetersPerSecondSquared: 0f,
                chassis: null);
            // Started before the movement so the first commanded angular speed is recorded.
            _recorder.Start();

            try
            {
                // AngleTarget is the absolute heading. The observer converts each commanded speed
                // from deg/s to rad/s and logs it with zero linear speed.
                var movement = new MultiWheelRotateInPlace
                {
                    AngleTarget = targetHeading,
                    CommandAngularSpeedObserver = commandAngularSpeed =>
                    {
                        _recorder?.UpdateCommand(0f, (float)AngleMath.DegreesToRadians(commandAngularSpeed));
                    }
                };
                _task = new DriveTask(movement.Get());
                _task.Wait();
                // The 300 ms pause keeps the recorder running briefly after the rotation ends,
                // before the zero command and save.
                Thread.Sleep(300);
            }
            finally
            {
                // Stops the task and saves the CSV on completion, stop or exception, then clears
                // the fields so the test can run again.
                _task?.Stop();
                _recorder?.UpdateCommand(0f, 0f);
                _recorder?.StopAndSave();
                _task = null;
                _recorder = null;
            }
        }

        /// <summary>
        /// Stops the task and saves the CSV. The fields themselves are cleared in Test's finally
        /// block.
        /// </summary>
        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0f, 0f);
            _recorder?.StopAndSave();
        }
    }

    /// <summary>
    /// Asks the user for a relative angle, validates it and then runs the base in-place rotation
    /// with it.
    /// </summary>
    [MovementTest(name = "SendXYThSpeed：输入角度原地自转")]
    public sealed class TestRotateAngle : InPlaceRotateTestBase
    {
        /// <summary>
        /// The 0 angle is only an initial value; Test replaces it with the user's input before
        /// calling the base.
        /// </summary>
        public TestRotateAngle() : base(0.0f, "RotateCustomAngle")
        {
        }

        /// <summary>
        /// 询问相对旋转角度后执行原地旋转。
        /// 旋转角度正为逆时针，负为顺时针。
        /// </summary>
        public override void Test()
        {
            string rotateAngleInput = UI.GetInput(
                "输入相对旋转角度（deg，正数逆时针，负数顺时针，范围-180到180之间）：", "");
            // The input is parsed with the current culture first and the invariant culture second,
            // so either decimal separator works. Because && binds tighter than ||, the input is
            // rejected when both parses fail or the result is NaN or infinite.
            if (!float.TryParse(rotateAngleInput, NumberStyles.Float, CultureInfo.CurrentCulture, out float inputRotateAngleDegrees)
                && !float.TryParse(rotateAngleInput, NumberStyles.Float, CultureInfo.InvariantCulture, out inputRotateAngleDegrees)
                || float.IsNaN(inputRotateAngleDegrees)
                || float.IsInfinity(inputRotateAngleDegrees))
            {
                Console.WriteLine("旋转角度输入无效，测试已经取消。");
                return;
            }

            // Magnitudes below 0.001° count as zero and are rejected.
            if (Math.Abs(inputRotateAngleDegrees) < 0.001f)
            {
                Console.WriteLine("旋转角度不能为0，测试已经取消。");
                return;
            }
            // The rotation control takes the shortest way to the target, so exactly ±180° would
            // leave the direction undefined; the input must lie strictly between -180 and 180.
            if (Math.Abs(inputRotateAngleDegrees) >= 180.0f)
            {
                Console.WriteLine("输入角度必须满足-180° < angle < 180°；当前最短角控制不支持指定精确±180°的旋转方向。");
                return;
            }

            // The angle is set before base.Test, which checks it again and computes the target
            // heading from it.
            RelativeAngleDegrees = inputRotateAngleDegrees;
            base.Test();
        }
    }
}
