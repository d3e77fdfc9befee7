/*
 * Drives the chassis along a straight line from a source to a destination point and wraps that in
 * movement tests. DstTracker draws the segment, builds a fresh controller from ChassisController,
 * adds one LineTrack at the configured tracker speed and relays its steps. DstTrackerTestBase
 * chooses the two points, runs DstTracker in a DriveTask and blocks until it finishes. The two
 * sealed tests differ only in the direction bias they pass: 0 for forward and 180 for backward.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using System.Numerics;
using static ClumsyCore.DTools.Painter;
using ClumsyCore.DTools.Modifiers;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using ClumsyCore.DTools;
namespace MultiWheelC
{
    public class DstTracker : ClumsyCore.Pilot.MovementDefinition
    {
        public Vector2 Src;
        public Vector2 Dst;
        public float CarDirectionBias = 0;
        public Painter Painter = UI.GetPainter("DstTracker");
        public override IEnumerable<bool> Get()
        {
            // Iterator body: nothing here, including this chassis cast, runs until the DriveTask
            // takes the first step.
            var chassis = (MultiWheelChassis)DaldaVel.Clumsy.Pilot.BasicPilotBase.Chassis;
            try
            {
                Console.WriteLine($"DstTracker src:({Src.X:F2}, {Src.Y:F2}) dst:({Dst.X:F2}, {Dst.Y:F2})");
                Painter.DrawLine(System.Drawing.Color.Cyan, Src.X, Src.Y, Dst.X, Dst.Y, false, false, 3, false);

                var tracker = new ChassisController().Get();
                // The speed comes from DstTrackerMaxSpeed in the pilot configuration, read when
                // the first step runs.
                var linePath = new LineTrack(Src, Dst) { CarDirectionBias = CarDirectionBias, Speed = PilotDefinition.Conf.DstTrackerMaxSpeed };
                tracker.AddTrack(linePath);
                // Steps the track inside this enumerator so that disposing it also stops the track;
                // the single false afterward signals completion to the caller.
                foreach (var step in tracker.Track())
                    yield return step;
                yield return false;
            }
            finally
            {
                // Runs on normal end and on disposal of the enumerator, which also disposes the
                // inner track's steps, so a stopped test halts the track and zeroes all three
                // speed axes.
                chassis.SendXYThSpeed(0, 0, 0);
            }
        }
    }

    public abstract class DstTrackerTestBase : ClumsyCore.Pilot.MovementTest
    {
        public float srcX;
        public float srcY;
        public float dstX;
        public float dstY;
        public float carDirectionBias;
        public bool UseInteractivePick = true;
        private readonly Painter _painter = UI.GetPainter("DstTrackerTest");
        /// <summary>
        /// Kept so TestStop can stop the running task from another call; null until Test first
        /// runs.
        /// </summary>
        private DriveTask _dt;

        protected DstTrackerTestBase(float defaultCarDirectionBias)
        {
            carDirectionBias = defaultCarDirectionBias;
        }

        public override void TestStop()
        {
            // With no Test run yet, _dt is null and only the painter is cleared.
            _dt?.Stop();
            _painter?.Clear();
        }

        public override void Test()
        {
            Vector2 src;
            Vector2 dst;
            // Interactive picking is the default; set UseInteractivePick to false to use the
            // srcX/srcY/dstX/dstY fields instead.
            if (UseInteractivePick)
            {
                src = (Vector2)UI.GetPoint("point1");
                dst = (Vector2)UI.GetPoint("point2");
            }
            else
            {
                src = new Vector2(srcX, srcY);
                dst = new Vector2(dstX, dstY);
            }

            _painter.Clear();
            _dt = new DriveTask(new DstTracker
            {
                Src = src,
                Dst = dst,
                CarDirectionBias = carDirectionBias,
            }.Get());
            // Blocks the test until the drive task completes.
            _dt.Wait();
        }
    }

    [ClumsyCore.Pilot.MovementTest(name = "测试终点跟踪动作-前进")]
    public sealed class DstTrackerForward : DstTrackerTestBase
    {
        public DstTrackerForward() : base(0f) { }
    }

    [ClumsyCore.Pilot.MovementTest(name = "测试终点跟踪动作-后退")]
    public sealed class DstTrackerBackward : DstTrackerTestBase
    {
        public DstTrackerBackward() : base(180f) { }
    }
}
