/*
 * Adds a second drive path through a NaiveMagnetController, which receives tracks through AddPath
 * together with a magnet selection, speed, slow flag and tag value. NaiveMagGo builds its track
 * with the inherited ProcessTrackTypeInfo and follows BasicGo's queue pattern. It waits for
 * TryLock(dstId), then appends to the running controller or starts one whose background drive
 * clears _naiveMagController. A second step waits for the Finish callback and calls Leave(srcId).
 */
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using System;

namespace DaldaVel.Clumsy.AgvInterfaces
{
    public abstract class DiffWheelInterface : BasicInterface
    {
        /// <summary>
        /// Null while no magnet drive is running; cleared by the background task when Track's drive
        /// ends.
        /// </summary>
        private NaiveMagnetController _naiveMagController;

        public abstract NaiveMagnetController GetNaiveMagnetController();

        public void NaiveMagGo(int srcId, int dstId, int trackId, int magSelect, float speed, bool shouldSlow,
            int tagValue, float srcX, float srcY, float dstX, float dstY,
            params float[] trackTypeInfo)
        {
            var p = new System.Threading.Tasks.TaskCompletionSource<int>();


            bool PrepareNewTrack()
            {
                var track = ProcessTrackTypeInfo(srcX, srcY, dstX, dstY, trackTypeInfo);
                // With no controller, the null-conditional chain yields false. The speed is passed
                // unchanged, with no fallback to the base speed.
                var cond = _naiveMagController?.AddPath(trackId, magSelect, speed, shouldSlow, tagValue, track,
                    null, () => p.SetResult(1)) ?? false;

                return cond;
            }

            void CreateNewMotionController()
            {
                _naiveMagController = GetNaiveMagnetController();
                PrepareNewTrack();
                System.Threading.Tasks.Task.Run(() =>
                {
                    Console.WriteLine("cart start moving");
                    new ClumsyCore.DriveTask(_naiveMagController.Track()).Wait();
                    Console.WriteLine("sequential go task done...");
                    // Clearing the field lets a waiting NaiveMagGo start a new controller.
                    _naiveMagController = null;
                });
            }

#pragma warning disable 4014
            async System.Threading.Tasks.Task WaitUntilTrackIsFreeAndThenRemove()
            {
                while (!TryLock(dstId))
                {
                    await System.Threading.Tasks.Task.Delay(300);
                }

                if (_naiveMagController == null)
                {
                    CreateNewMotionController();
                    return;
                }

                // If AddPath refused the path, the step polls every 300 ms until the current drive
                // ends.
                if (PrepareNewTrack()) return;

                while (_naiveMagController != null)
                {
                    await System.Threading.Tasks.Task.Delay(300);
                }

                CreateNewMotionController();
            }
#pragma warning restore 4014

            async System.Threading.Tasks.Task WaitUntilPrevioueTaskCompleteAndLeave()
            {
                await p.Task;
                this.Leave(srcId);
            }

            Queue(WaitUntilTrackIsFreeAndThenRemove, WaitUntilPrevioueTaskCompleteAndLeave);
        }
    }
}
