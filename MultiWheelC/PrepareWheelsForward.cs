/*
 * Steers all wheels to one shared body-frame direction and yields until they have stayed within
 * tolerance for a stable period, recording success in Completed. Null tolerance and time settings
 * come from the parking configuration. The steering command is sent once before the loop; the loop
 * then only polls alignment, checks the timeout and stops the adapter in its finally block.
 */
using System;
using System.Collections.Generic;
using ClumsyCore.Pilot;
using CommonUsage;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Pilot;
using DaldaVel.Clumsy.Pilot.MultiWheel;
using GallaZa.Shared;

namespace MultiWheelC
{
    /// <summary>
    /// 在低速运动开始前让四只舵轮朝向车头方向。这样直行、原地自转和前向辅助方向上的
    /// 轨迹跟踪开始时，不会被上一段调头留下的残余舵角直接带入未知方向。
    /// </summary>
    public class PrepareWheelsForward : MovementDefinition
    {
        /// <summary>
        /// 车体坐标系中的期望运动方向，单位为弧度；0表示车头正前方。
        /// </summary>
        public double DirectionRadians;

        /// <summary>
        /// 为空时使用泊车任务参数。
        /// </summary>
        public float? ToleranceDegrees;

        /// <summary>
        /// Zero completes on the first poll that reads aligned.
        /// </summary>
        public float? StableSeconds;

        /// <summary>
        /// Zero disables the timeout check entirely.
        /// </summary>
        public float? TimeoutSeconds;

        /// <summary>
        /// Reset to false at the start of each run; it stays false if the run throws or is
        /// abandoned before the stable period is met.
        /// </summary>
        public bool Completed
        {
            get;
            private set;
        }

        public override IEnumerable<bool> Get()
        {
            NumericGuard.EnsureFinite(DirectionRadians, nameof(DirectionRadians));
            PilotConfig conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            float tolerance = ToleranceDegrees ?? conf.ParkingWheelForwardToleranceDegrees;
            float stableSeconds = StableSeconds ?? conf.ParkingWheelForwardStableSeconds;
            float timeoutSeconds = TimeoutSeconds ?? conf.ParkingWheelForwardTimeoutSeconds;
            NumericGuard.EnsureFiniteNonNegative(tolerance, nameof(ToleranceDegrees));
            NumericGuard.EnsureFiniteNonNegative(stableSeconds, nameof(StableSeconds));
            NumericGuard.EnsureFiniteNonNegative(timeoutSeconds, nameof(TimeoutSeconds));

            MultiWheelChassis chassis = BasicPilotBase.Chassis as MultiWheelChassis;
            if (chassis == null)
            {
                throw new InvalidOperationException("当前底盘不是MultiWheelChassis，无法执行舵轮回正。");
            }

            MultiWheelChassisAdapter adapter = new MultiWheelChassisAdapter(
                chassis,
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.CarNum);
            adapter.ResetToBodyFrame();
            double toleranceRadians = AngleMath.DegreesToRadians(tolerance);
            // UtcNow keeps the measured durations unaffected by local time shifts.
            DateTime startTime = DateTime.UtcNow;
            DateTime? alignedSince = null;
            Completed = false;

            // The direction is commanded only once, so the loop below waits for the wheels without
            // resending targets.
            if (!adapter.PrepareParallelDirection(DirectionRadians))
            {
                throw new InvalidOperationException("无法将所有舵轮下发到指定运动方向。");
            }

            try
            {
                while (true)
                {
                    // Any misaligned poll clears alignedSince, so the stable period must be
                    // continuous.
                    if (adapter.AreParallelWheelsAligned(DirectionRadians, toleranceRadians))
                    {
                        if (!alignedSince.HasValue)
                        {
                            alignedSince = DateTime.UtcNow;
                        }
                        if ((DateTime.UtcNow - alignedSince.Value).TotalSeconds >= stableSeconds)
                        {
                            Completed = true;
                            break;
                        }
                    }
                    else
                    {
                        alignedSince = null;
                    }

                    if (timeoutSeconds > 0f)
                    {
                        // With a 10 s timeout, the first poll after 10 s without stable alignment
                        // throws.
                        if ((DateTime.UtcNow - startTime).TotalSeconds > timeoutSeconds)
                        {
                            throw new TimeoutException(
                                $"舵轮回正超过{timeoutSeconds:F1}s，" +
                                "测试已经取消。");
                        }
                    }

                    yield return true;
                }
            }
            finally
            {
                adapter.StopImmediately();
            }
        }
    }
}
