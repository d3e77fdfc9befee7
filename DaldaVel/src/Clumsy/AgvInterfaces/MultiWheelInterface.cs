/*
 * Queues magnet-guided moves from a source point to a destination point for a multi-wheel cart.
 * Each call waits until it holds the destination lock, then either adds its track to a controller
 * that is already driving or starts a new controller whose drive loop runs on a background task.
 * NaiveMagGo uses a per-instance naive controller and a path built from extra track data; MagGo
 * uses a static tracker, shared by all instances, and a straight line track. A null controller
 * field means nothing is driving, and the drive task sets it back to null when it ends. The second
 * delegate given to Queue waits for the track's finish callback and then releases the source id.
 */
using DaldaVel.Clumsy.MotionControllers;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

namespace DaldaVel.Clumsy.AgvInterfaces
{
    public abstract class MultiWheelInterface : BasicInterface
    {
        /// <summary>
        /// Static, so every instance shares one tracker; null means no drive loop is running.
        /// </summary>
        public static MultiWheelMagTracker _magController;
        /// <summary>
        /// Per-instance counterpart used by NaiveMagGo, cleared by its own drive task in the same
        /// way.
        /// </summary>
        NaiveMagnetController _naiveMagController;
        public abstract MultiWheelMagTracker GetMagController();
        public abstract NaiveMagnetController GetNaiveMagnetController();

        public void NaiveMagGo(int srcId,
                         int dstId,
                         int trackId,
                         int magSelect,
                         float speed,
                         bool shouldSlow,
                         int tagValue,
                         float srcX,
                         float srcY,
                         float dstX,
                         float dstY,
                         params float[] trackTypeInfo)
        {
            // Set to 1 by the finish callback of this call's path; the second queued delegate
            // awaits it before leaving srcId.
            TaskCompletionSource<int> p = new TaskCompletionSource<int>();

            // add track to controller
            Func<bool> addPath = () =>
            {
                var track = this.ProcessTrackTypeInfo(srcX, srcY, dstX, dstY, trackTypeInfo);
                // Yields false when no controller exists or AddPath refuses the path, which leads
                // the caller to wait and then restart.
                return this._naiveMagController?.AddPath(trackId, magSelect, speed, shouldSlow, tagValue, track, null, () => { p.SetResult(1); }) ?? false;
            };

            Action startController = () =>
            {
                // start magnet controller
                this._naiveMagController = this.GetNaiveMagnetController();
                // The result is ignored because the controller has just been created, and the path
                // goes in before its drive loop starts.
                addPath();

                // start controller 
                Task.Run(() =>
                {
                    Console.WriteLine("cart start moving");
                    ClumsyCore.DriveTask driveTask = new ClumsyCore.DriveTask(_naiveMagController.Track());
                    // Blocks this pool thread until the controller has driven its tracks; clearing
                    // the field afterwards tells later calls to start a fresh controller.
                    driveTask.Wait();
                    Console.WriteLine("sequential go task done...");
                    _naiveMagController = null;
                });
            };

            this.Queue(async () =>
            {
                // Polls every 300 ms until the destination lock is held.
                while (!this.TryLock(dstId))
                    await Task.Delay(300);
                if (_naiveMagController == null)
                {
                    startController();
                }
                // add track if the controller exists
                else if (!addPath())
                {
                    // The running controller refused the path, so wait for its drive to end before
                    // starting a new controller that carries this path.
                    while (_naiveMagController != null)
                    {
                        await Task.Delay(300);
                    }
                    startController();
                }
            }, async () =>
            {
                await p.Task;
                this.Leave(srcId);
            });
        }

        public void MagGo(float srcX,
                         float srcY,
                         int srcId,
                         float dstX,
                         float dstY,
                         int dstId,
                         int trackId,
                         int magSelect,
                         float speed = -1,
                         bool reverse = false,
                         float carDirectionBias = 0f,
                         bool enableCarAbsoluteDirection = false,
                         float carAbsoluteDirection = 0f)
        {
            TaskCompletionSource<int> p = new TaskCompletionSource<int>();

            // add track to controller
            Func<bool> addTrack = () =>
            {
                // A straight track from the source point to the destination point.
                DaldaVel.Clumsy.Tracks.AbstractTrack tmp = new DaldaVel.Clumsy.Tracks.LineTrack(
                        new Vector2(srcX, srcY),
                        new Vector2(dstX, dstY));
                // Any speed not above zero, such as the default -1, falls back to _baseSpeed.
                tmp.Speed = speed > 0 ? speed : this._baseSpeed;
                tmp.Finish = () => { p.SetResult(1); };
                tmp.EnableCarAbsoluteDirection = enableCarAbsoluteDirection;
                tmp.CarAbsoluteDirection = carAbsoluteDirection;
                float bias = carDirectionBias;
                // Reversing turns the heading bias by 180, so a bias of 10 becomes 190.
                if (reverse)
                    bias += 180;
                tmp.CarDirectionBias = bias;
                // The track id is passed as its decimal string.
                return _magController?.AddTrack(tmp, $"{trackId}", magSelect) ?? false;
            };

            Action startController = () =>
            {
                // start magnet controller
                _magController = this.GetMagController();
                addTrack();

                // start controller 
                Task.Run(() =>
                {
                    Console.WriteLine("cart start moving");
                    // Tracks in map coordinates; the meaning of the false argument is not shown
                    // here.
                    ClumsyCore.DriveTask driveTask = new ClumsyCore.DriveTask(_magController.Track(false, ClumsyCore.Utilities.CoordinateSystem.MapTrackCoord));
                    driveTask.Wait();
                    Console.WriteLine("sequential go task done...");
                    _magController = null;
                });
            };

            this.Queue(async () =>
            {
                while (!this.TryLock(dstId))
                    await Task.Delay(300);
                if (_magController == null)
                {
                    startController();
                }
                // add track if the controller exists
                else if (!addTrack())
                {
                    // Same wait-then-restart path as in NaiveMagGo, keyed on the shared static
                    // tracker.
                    while (_magController != null)
                    {
                        await Task.Delay(300);
                    }
                    startController();
                }
            }, async () =>
            {
                await p.Task;
                this.Leave(srcId);
            });
        }
    }
}
