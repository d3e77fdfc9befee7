/*
 * Runs PrepareWheelsForward as a blocking DriveTask so a test starts with every wheel parallel to
 * the heading, and wraps that as a standalone movement test. The running task is kept in a
 * caller-owned slot so TestStop can stop it while Wait is still blocking.
 */
using System;
using ClumsyCore;
using ClumsyCore.Pilot;

namespace MultiWheelC
{
    internal static class MovementTestPreparation
    {
        // 测试开始前无论舵角由哪一个上一测试段留下，都先显式准备平行方向。
        public static bool AlignWheelsForward(ref DriveTask activeTask)
        {
            PrepareWheelsForward movement = new PrepareWheelsForward();
            DriveTask task = new DriveTask(movement.Get(), null, true);
            // The task is published before Wait so a concurrent TestStop can reach it through the
            // same field.
            activeTask = task;
            try
            {
                task.Wait();
                return movement.Completed;
            }
            catch (Exception preparationError)
            {
                Console.WriteLine("测试前舵轮回正失败：" + preparationError.Message);
                return false;
            }
            finally
            {
                task.Stop();
                // The slot is cleared only if it still holds this task, so a task stored there by
                // another caller is kept.
                if (ReferenceEquals(activeTask, task))
                {
                    activeTask = null;
                }
            }
        }
    }

    [MovementTest(name = "准备：四个舵轮与车头方向一致")]
    public class AlignWheelsForwardTest : MovementTest
    {
        private DriveTask _task;

        public override void Test()
        {
            MovementTestPreparation.AlignWheelsForward(ref _task);
        }

        public override void TestStop()
        {
            _task?.Stop();
            _task = null;
        }
    }
}
