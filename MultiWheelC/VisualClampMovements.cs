/*
 * Provides two test actions that drive both clamp arms to their limit positions, plus
 * ClampToTarget, the PID loop that does the moving. A test picks its targets from the pilot's
 * limit fields, stops any earlier test task, and runs ClampToTarget in a DriveTask, blocking until
 * that task ends. Each tick, ClampToTarget turns the measured arm positions into speed commands
 * through one PID controller per arm. It writes those commands to SpeedLeftArm and SpeedRightArm,
 * and zeroes an arm's command once that arm has arrived. The loop ends when both arms arrive in
 * the same tick or the timeout passes. Both speeds are zeroed in finally blocks, so the arms stop
 * however a run ends.
 */
namespace MultiWheelC
{
    /// <summary>
    /// Closes both arms: like the remote's close button, it drives them up to their upper
    /// positions.
    /// </summary>
    [ClumsyCore.Pilot.MovementTest(name="夹臂关闭测试")]
    public sealed class TestClampCloseMovement : ClampMovementTestBase
    {
        protected override bool Close
        {
            get { return true; }
        }
    }

    /// <summary>
    /// Opens both arms down to their lower positions.
    /// </summary>
    [ClumsyCore.Pilot.MovementTest(name="夹臂启动测试")]
    public sealed class TestClampOpenMovement : ClampMovementTestBase
    {
        protected override bool Close
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Subclasses only choose the direction through Close. Running, stopping and cleanup are shared
    /// here.
    /// </summary>
    public abstract class ClampMovementTestBase : ClumsyCore.Pilot.MovementTest
    {
        /// <summary>
        /// Passed to ClampToTarget, where a value of zero or less turns the timeout off.
        /// </summary>
        public float TimeoutSeconds = 30.0f;

        /// <summary>
        /// Holds the running task so TestStop can stop it from another call.
        /// </summary>
        private ClumsyCore.DriveTask _task;

        protected abstract bool Close
        {
            get;
        }

        public override void Test()
        {
            int target = this.Close
                ? DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                    PilotConfig, PilotDefinition>.Self.LeftArmUpperPos
                : DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                    PilotConfig, PilotDefinition>.Self.LeftArmLowerPos;
            int rightTarget = this.Close
                ? DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                    PilotConfig, PilotDefinition>.Self.RightArmUpperPos
                : DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                    PilotConfig, PilotDefinition>.Self.RightArmLowerPos;

            if (float.IsNaN(target) || float.IsInfinity(target)
                || float.IsNaN(rightTarget) || float.IsInfinity(rightTarget))
            {
                System.Console.WriteLine("夹臂目标位置无效，取消夹臂运动测试。");
                return;
            }

            // Stopping first ensures no earlier task keeps writing arm speeds while the new one
            // starts.
            TestStop();
            System.Console.WriteLine("开始夹臂"
                                     + (this.Close ? "夹紧" : "打开")
                                     + "测试："
                                     + $"左目标={target}，右目标={rightTarget}");

            var task = new ClumsyCore.DriveTask(
                new ClampToTarget
                {
                    LeftClampTarget = target,
                    RightClampTarget = rightTarget,
                    TimeoutSeconds = this.TimeoutSeconds
                }.Get(),
                null,
                true);
            this._task = task;
            try
            {
                // Blocks the caller until the clamp motion ends by arrival, timeout or TestStop.
                task.Wait();
            }
            finally
            {
                DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                    PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0.0f;
                DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                    PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0.0f;
                // The field is cleared only if it still holds this task, so a task started
                // meanwhile by another Test call stays reachable by TestStop.
                if (ReferenceEquals(this._task, task))
                {
                    this._task = null;
                }
            }
        }

        /// <summary>
        /// Safe to call with no task running: it still zeroes both arm speeds.
        /// </summary>
        public override void TestStop()
        {
            this._task?.Stop();
            this._task = null;
            DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0.0f;
            DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0.0f;
        }
    }

    public class ClampToTarget : ClumsyCore.Pilot.MovementDefinition
    {
        public float LeftClampTarget;
        public float RightClampTarget;
        /// <summary>
        /// These defaults are read from Conf when each instance is constructed. Object initializers
        /// can override any of them per run.
        /// </summary>
        public float MaxClampSpeed =
            DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                PilotConfig, PilotDefinition>.Conf.MaxClampSpeed;
        public float ClampKp =
            DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                PilotConfig, PilotDefinition>.Conf.ClampControlKp;
        public float ClampKi =
            DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                PilotConfig, PilotDefinition>.Conf.ClampControlKi;
        public float ClampKd =
            DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                PilotConfig, PilotDefinition>.Conf.ClampControlKd;
        public float ClampMaxI =
            DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                PilotConfig, PilotDefinition>.Conf.ClampControlMaxI;
        public float ClampSpeedAcc =
            DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                PilotConfig, PilotDefinition>.Conf.ClampControlSpeedAcc;
        public float ClampDeadZone =
            DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                PilotConfig, PilotDefinition>.Conf.ClampControlDeadZone;
        /// <summary>
        /// A value of zero or less disables the timeout check in Get.
        /// </summary>
        public float TimeoutSeconds = 30.0f;

        private DaldaVel.Commons.Controllers.PIDController leftpid;
        private DaldaVel.Commons.Controllers.PIDController rightpid;

        public override System.Collections.Generic.IEnumerable<bool> Get()
        {
            try
            {
                // New PID controllers are created on every Get, so no integral or speed history
                // carries over between runs. Each controller reads the arm's actual position
                // through its lambda whenever it is queried.
                leftpid =
                   new DaldaVel.Commons.Controllers.PIDController(() => DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ActualPosLeftArm,
                    ClampKp, ClampKi, ClampKd, ClampMaxI, ClampDeadZone,
                    MaxClampSpeed, -1)
                   { SpeedAccPerSec = ClampSpeedAcc };

                rightpid =
                    new DaldaVel.Commons.Controllers.PIDController(() => DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ActualPosRightArm,
                       ClampKp, ClampKi, ClampKd, ClampMaxI, ClampDeadZone,
                       MaxClampSpeed, -1)
                   { SpeedAccPerSec = ClampSpeedAcc };


                // Elapsed time for the timeout is measured with wall-clock UTC time.
                var startTime = System.DateTime.UtcNow;
                while (true)
                {
                    if (TimeoutSeconds > 0.0f
                        && (System.DateTime.UtcNow - startTime).TotalSeconds
                        > TimeoutSeconds)
                    {
                        System.Console.WriteLine(
                            $"夹臂运动超时({TimeoutSeconds:F1}s)，"
                            + "停止左右夹臂。");
                        // A timeout ends the iterator normally, with no exception, after the
                        // finally block has zeroed both speeds. Callers can tell it apart from
                        // arrival only by the console output.
                        yield break;
                    }
                    var speed = leftpid.GetResponse(LeftClampTarget, false, false, false);
                    var rightSpeed = rightpid.GetResponse(RightClampTarget, false, false, false);
                    System.Console.WriteLine($"left arm speed:{speed}  "
                                             + $"right arm speed:{rightSpeed}");
                    DaldaVel.Clumsy.Pilot.MultiWheel
                                .MultiWheelPilotDefinition<
                                    PilotConfig, PilotDefinition>
                                .Self.SpeedLeftArm = speed;
                    DaldaVel.Clumsy.Pilot.MultiWheel
                                .MultiWheelPilotDefinition<
                                    PilotConfig, PilotDefinition>
                                .Self.SpeedRightArm = rightSpeed;
                    // Arrival is checked after the new speeds are written, so an arm that has
                    // arrived has its command overwritten with zero in the same tick. It is not
                    // pushed further while the other arm is still moving.
                    var leftArrived = leftpid.IsArrived(0f);
                    var rightArrived = rightpid.IsArrived(0f);
                    if (leftArrived)
                    {
                        DaldaVel.Clumsy.Pilot.MultiWheel
                                    .MultiWheelPilotDefinition<
                                        PilotConfig, PilotDefinition>
                                    .Self.SpeedLeftArm = 0.0f;
                    }
                    if (rightArrived)
                    {
                        DaldaVel.Clumsy.Pilot.MultiWheel
                                    .MultiWheelPilotDefinition<
                                        PilotConfig, PilotDefinition>
                                    .Self.SpeedRightArm = 0.0f;
                    }
                    // Both flags were already computed, so the non-short-circuit `&` behaves like
                    // `&&` here. The loop ends only when both arms report arrival in the same
                    // tick.
                    if (leftArrived & rightArrived)
                    {
                        break;
                    }
                    yield return true;
                }
                // Printed only on arrival; a timeout exits earlier through yield break.
                System.Console.WriteLine($"left clamp to target:{LeftClampTarget}  "
                                         + $"right clamp to target:{RightClampTarget}");
            }
            finally
            {
                // Runs on arrival, on timeout, on an exception, and when the iterator is disposed
                // early, so neither arm is left with a nonzero command.
                DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                    PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0.0f;
                DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<
                    PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0.0f;
            }

        }
    }
}
