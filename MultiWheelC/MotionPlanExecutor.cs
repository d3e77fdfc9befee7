/*
 * Describes a multi-step motion as an ordered list of segments, each either trajectory tracking or
 * in-place rotation, and runs them in order inside one MovementDefinition enumerator. Get
 * validates and copies the list, resolves one state provider, then for each segment builds a
 * TrajectoryTrackingMovement or MultiWheelRotateInPlace. It applies the caller's configuration
 * hooks and the per-segment finish overrides, then forwards that movement's yields. Callbacks
 * receive the segment index so observers can tell segments apart, and the executor yields false
 * once after the last segment ends.
 */
using System;
using System.Collections.Generic;
using ClumsyCore.Pilot;
using CommonUsage;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Pilot;
using MultiWheelC.Control.Execution;
using MultiWheelC.StateEstimation;
using MultiWheelC.Trajectory;
using GallaZa.Shared;

namespace MultiWheelC
{
    /// <summary>
    /// 一个连续测试动作中的一个动作段。
    /// </summary>
    public abstract class MotionPlanSegment
    {
    }

    /// <summary>
    /// 已评估好的轨迹跟踪段，直接引用现有几何控制器输出的车体系轨迹。
    /// </summary>
    public sealed class TrackMotionPlanSegment : MotionPlanSegment
    {
        public TrackMotionPlanSegment(Trajectory2D trajectory)
        {
            // A null trajectory is rejected here, so Get never has to handle one.
            Trajectory = trajectory ?? throw new ArgumentNullException(nameof(trajectory));
        }

        public Trajectory2D Trajectory
        {
            get;
        }

        /// <summary>
        /// 段级提前完成容差；为空时由底层控制器采用泊车任务的停车精度语义。
        /// </summary>
        public double? FinishDistanceMeters
        {
            get;
            set;
        }

        /// <summary>
        /// As with the other finish fields, null leaves the tracking movement's value untouched,
        /// while a set value is applied after ConfigureTrackingMovement and so overrides whatever
        /// that hook assigned.
        /// </summary>
        public double? FinishSpeedMetersPerSecond
        {
            get;
            set;
        }

        public double? FinishHeadingToleranceRadians
        {
            get;
            set;
        }
    }

    /// <summary>
    /// 调头的轨迹阶段之间执行的明确原地自转段。
    /// </summary>
    public sealed class RotateInPlaceMotionPlanSegment : MotionPlanSegment
    {
        public RotateInPlaceMotionPlanSegment(double targetYawRadians)
        {
            // NaN and infinities are rejected before normalization, because they cannot be wrapped
            // into a finite heading.
            if (double.IsNaN(targetYawRadians) || double.IsInfinity(targetYawRadians))
            {
                throw new ArgumentOutOfRangeException(nameof(targetYawRadians), "原地自转目标航向必须是有限值。");
            }

            // Stored in AngleMath's normalized form, so targets that differ by whole turns become
            // the same value.
            TargetYawRadians = AngleMath.NormalizeRadians(targetYawRadians);
        }

        /// <summary>
        /// 本段执行完成后的绝对车头航向。
        /// </summary>
        public double TargetYawRadians
        {
            get;
        }
    }

    /// <summary>
    /// 按泊车段顺序执行轨迹跟踪段和原地自转段，并在段之间共用同一状态源；
    /// 测试层仍保持单个可执行动作。
    /// </summary>
    public sealed class MotionPlanExecutor : MovementDefinition
    {
        /// <summary>
        /// Read on the first MoveNext of Get and copied there, so changes to this list during a run
        /// do not alter which segments execute.
        /// </summary>
        public IReadOnlyList<MotionPlanSegment> Segments;

        /// <summary>
        /// When null, Get creates one provider from the chassis, and every segment of that run
        /// shares it.
        /// </summary>
        public IVehicleStateProvider StateProvider;

        /// <summary>
        /// 轨迹跟踪段在创建前再次接收配置，便于测试取回最新速度和测量误差。
        /// </summary>
        public Action<TrajectoryTrackingMovement> ConfigureTrackingMovement;

        /// <summary>
        /// 原地自转段在创建前接收配置，便于把高频控制和误差采集接入本次测试。
        /// </summary>
        public Action<MultiWheelRotateInPlace> ConfigureRotationMovement;

        /// <summary>
        /// 段开始前使用同一状态源已经计算出的入口误差记录启动误差。
        /// </summary>
        public Action<int, MotionPlanSegment> SegmentStarted;

        /// <summary>
        /// Forwarded as each tracking movement's CycleObserver, tagged with the segment index.
        /// </summary>
        public Action<int, ParkingGeometricController> TrackingCycleObserver;

        /// <summary>
        /// Receives the rotation command converted from degrees per second to radians per second,
        /// tagged with the segment index.
        /// </summary>
        public Action<int, double> RotationCommandObserver;

        public override IEnumerable<bool> Get()
        {
            // Because Get is an iterator, this validation and the chassis check run on the first
            // MoveNext, not when Get is called.
            IReadOnlyList<MotionPlanSegment> segments = ValidateAndSnapshotSegments();
            MultiWheelChassis chassis = BasicPilotBase.Chassis as MultiWheelChassis;
            if (chassis == null)
            {
                throw new InvalidOperationException("当前底盘不是MultiWheelChassis，无法执行组合运动计划。");
            }
            IVehicleStateProvider stateProvider = StateProvider ?? ParkingVehicleStateProviderFactory.Create(chassis);

            for (int index = 0; index < segments.Count; index++)
            {
                MotionPlanSegment currentSegment = segments[index];
                // Fires before the segment's movement is built, so the hook sees the state before
                // any command of this segment.
                SegmentStarted?.Invoke(index, currentSegment);

                TrackMotionPlanSegment trackingSegment = currentSegment as TrackMotionPlanSegment;
                if (trackingSegment != null)
                {
                    TrajectoryTrackingMovement tracking = new TrajectoryTrackingMovement
                    {
                        Trajectory = trackingSegment.Trajectory,
                        StateProvider = stateProvider,
                        CycleObserver = controller =>
                        {
                            // The lambda reads the shared loop variable, which equals this
                            // segment's position while its inner enumeration is running.
                            TrackingCycleObserver?.Invoke(index, controller);
                        }
                    };
                    ConfigureTrackingMovement?.Invoke(tracking);
                    // Overrides are applied after the configuration hook so segment-level
                    // tolerances win.
                    if (trackingSegment.FinishDistanceMeters.HasValue)
                    {
                        tracking.FinishDistanceMeters = trackingSegment.FinishDistanceMeters.Value;
                    }
                    if (trackingSegment.FinishSpeedMetersPerSecond.HasValue)
                    {
                        tracking.FinishSpeedMetersPerSecond = trackingSegment.FinishSpeedMetersPerSecond.Value;
                    }
                    if (trackingSegment.FinishHeadingToleranceRadians.HasValue)
                    {
                        tracking.FinishHeadingToleranceRadians = trackingSegment.FinishHeadingToleranceRadians.Value;
                    }

                    // Each true is forwarded, while a false from the inner movement only ends this
                    // segment, so the outer caller sees a single false at the very end.
                    foreach (bool movementRequested in tracking.Get())
                    {
                        if (!movementRequested)
                        {
                            break;
                        }
                        yield return true;
                    }
                    continue;
                }

                RotateInPlaceMotionPlanSegment rotationSegment = currentSegment as RotateInPlaceMotionPlanSegment;
                if (rotationSegment != null)
                {
                    // The rotation takes its target in degrees as a float, so the radian target is
                    // converted and narrowed here.
                    MultiWheelRotateInPlace rotation = new MultiWheelRotateInPlace
                    {
                        AngleTarget = (float)AngleMath.RadiansToDegrees(rotationSegment.TargetYawRadians),
                        StateProvider = stateProvider,
                        CommandAngularSpeedObserver = commandDegreesPerSecond =>
                        {
                            RotationCommandObserver?.Invoke(
                                index,
                                AngleMath.DegreesToRadians(commandDegreesPerSecond));
                        }
                    };
                    ConfigureRotationMovement?.Invoke(rotation);
                    foreach (bool movementRequested in rotation.Get())
                    {
                        if (!movementRequested)
                        {
                            break;
                        }
                        yield return true;
                    }
                    continue;
                }

                throw new NotSupportedException("组合运动计划不支持动作段类型：" + currentSegment.GetType().FullName + "。");
            }

            // Reached only after every segment has finished without throwing.
            yield return false;
        }

        private IReadOnlyList<MotionPlanSegment> ValidateAndSnapshotSegments()
        {
            // A null or empty list fails before the chassis is touched.
            if (Segments == null || Segments.Count == 0)
            {
                throw new InvalidOperationException("组合运动计划至少需要包含一个动作段。");
            }

            // The array copy fixes the segment count and order for the whole run.
            MotionPlanSegment[] snapshot = new MotionPlanSegment[Segments.Count];
            for (int i = 0; i < Segments.Count; i++)
            {
                MotionPlanSegment segment = Segments[i];
                if (segment == null)
                {
                    throw new InvalidOperationException($"组合运动计划第{i}段为空。");
                }

                // Unsupported segment types are rejected up front, so a bad entry fails before any
                // earlier segment moves the chassis.
                if (!(segment is TrackMotionPlanSegment || segment is RotateInPlaceMotionPlanSegment))
                {
                    throw new NotSupportedException("组合运动计划不支持动作段类型：" + segment.GetType().FullName + "。");
                }

                snapshot[i] = segment;
            }
            return snapshot;
        }
    }
}
