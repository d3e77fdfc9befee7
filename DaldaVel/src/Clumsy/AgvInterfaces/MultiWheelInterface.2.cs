/*
 * Drives a multi-wheel vehicle along queued segments between locked zones. NaiveMagGo and MagGo
 * each hand Queue two steps. The first holds the destination zone, then either starts a new
 * controller with this segment or adds the segment to the one already running. The second waits
 * for the segment's finish callback and then releases the source zone. A thread-pool task drives
 * each controller's track to its end and then sets the controller field back to null, and waiting
 * callers poll that field to know when they may start a fresh track.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Numerics;

using FundamentalLib.MotionFeedbackControllers;
using MedullaCore.AGV;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using ClumsyCore;
using DaldaVel.Medulla.Chassis.MultiWheel.ErrorHandling;

using FundamentalLib;
using DaldaVel.Medulla.Sensors.PositionSensors.FN1970;
using ClumsyCore.Tracks;
using DaldaVel.Medulla.Sensors.PositionSensors;
using ClumsyCore.Utilities;
using DaldaVel.Clumsy.MotorControllers;
using static DaldaVel.Clumsy.Utilities.RecipeUtility;
using ClumsyDance.Utilities;

namespace DaldaVel.Clumsy.AgvInterfaces
{
    public abstract class MultiWheelInterface : BasicInterface
    {
        /// <summary>
        /// This field is static, so every instance shares the one MagGo tracker. It is null
        /// whenever no MagGo track is being driven.
        /// </summary>
        public static MultiWheelMagTracker _magController;

        /// <summary>
        /// The coordinates and trackTypeInfo go to ProcessTrackTypeInfo, which turns them into the
        /// path handed to AddPath.
        /// </summary>
        public void NaiveMagGo(int srcId, int dstId, int trackId, int magSelect, float speed, bool shouldSlow, int tagValue, float srcX, float srcY, float dstX, float dstY, params float[] trackTypeInfo)
        {
            var p = new TaskCompletionSource<int>();

            Queue(wait, wait2);

            async Task wait()
            {
                // Polls every 300 ms until this caller holds the destination zone.
                while (!TryLock(dstId))
                    await Task.Delay(300);

                // If no track is running, a new one is started. Otherwise the segment is offered
                // to the running controller, and if that controller refuses it, the code waits for
                // the track to end before starting a new one.
                if(_naiveMagController == null)
                    task();
                else
                {
                    if (!ta())
                    {
                        while (_naiveMagController != null)
                            await Task.Delay(300);

                        task();
                    }
                }
            }

            // Gets a fresh controller, adds this segment as its first path, then drives it on the
            // thread pool. The result of ta is not checked here.
            void task()
            {
                _naiveMagController = GetNaiveMagnetController();
                ta();
                Task.Run(() =>
                {
                    Console.WriteLine("cart start moving");

                    DriveTask trip = new DriveTask(_naiveMagController.Track());
                    // Blocks the pool thread until the whole track, including any segments added
                    // later, has been driven.
                    trip.Wait();

                    Console.WriteLine("sequential go task done...");

                    // Setting the field to null signals that the track has ended. Any wait loop
                    // polling this field then starts a new track.
                    _naiveMagController = null;
                });
            }

            bool ta()
            {
                var track = ProcessTrackTypeInfo(srcX, srcY, dstX, dstY, trackTypeInfo);

                // The finish callback completes p, which is what lets wait2 release the source
                // zone.
                bool ret = _naiveMagController.AddPath(trackId, magSelect, speed, shouldSlow, tagValue, track, null, () => p.SetResult(1));
                return ret;
            }


            async Task wait2()
            {
                // Resumes only after this segment's finish callback has run.
                await p.Task;

                // tag value, that is, the driving sequence number shall be reported when back to controller.
                Leave(srcId);
            }
        }

        /// <summary>
        /// Unlike _magController, this controller belongs to one instance, and null means no naive
        /// track is running.
        /// </summary>
        private NaiveMagnetController _naiveMagController;


        /// <summary>
        /// Works like NaiveMagGo, but it builds a straight LineTrack from source to destination
        /// itself and uses the shared static tracker.
        /// </summary>
        public void MagGo(float srcX, float srcY, int srcId, float dstX, float dstY, int dstId, int trackId, int magSelect, float speed = -1, bool reverse = false, float carDirectionBias = 0, bool enableCarAbsoluteDirection = false, float carAbsoluteDirection = 0)
        {
            var p = new TaskCompletionSource<int>();

            Queue(wait, wait2);

            async Task wait()
            {
                while (!TryLock(dstId))
                    await Task.Delay(300);

                if (_magController == null)
                    task();
                else
                {
                    if (!ta())
                    {
                        while (_magController != null)
                            await Task.Delay(300);

                        task();
                    }
                }
            }

            void task()
            {
                _magController = GetMagController();
                ta();
                Task.Run(() =>
                {
                    Console.WriteLine("cart start moving");
                    DriveTask trip = new DriveTask(_magController.Track(false, CoordinateSystem.Track));
                    trip.Wait();

                    Console.WriteLine("sequential go task done...");
                    FundamentalLib.DLog.Log($" sequential go task done..{srcId}->{dstId}.");

                    // in case someone else is waiting
                    
                    _magController = null;
                });
            }
            bool ta()
            {
                var srcPos = new Vector2(srcX, srcY);

                AbstractTrack track = new LineTrack(srcPos, new Vector2(dstX, dstY));
                // Any speed of zero or less, including the default of -1, falls back to
                // _baseSpeed. For example, -1 gives _baseSpeed and 0.5 gives 0.5.
                track.Speed = speed > 0f ? speed : _baseSpeed;
                track.Finish = () => p.SetResult(1);      // p.SetResult() can only be called once, otherwise exception will be thrown

                // for the car need to be directed to some direction when in ID icing zone
                track.EnableCarAbsoluteDirection = enableCarAbsoluteDirection;
                track.CarAbsoluteDirection = carAbsoluteDirection;

                // Reverse turns the heading around by adding 180 to the bias, so a bias of 30
                // becomes 210.
                if (reverse)
                    carDirectionBias += 180f;

                // for the car need to be directed to some direction when in ID icing zone
                track.CarDirectionBias = carDirectionBias;

                // same track Id won't be accepted
                bool ret = _magController.AddTrack(track, $"{trackId}", magSelect);
                return ret;
            }

            async Task wait2()
            {
                await p.Task;

                // These log lines bracket the release of the source zone.
                FundamentalLib.DLog.Log($" before leave {srcId}");
                    
                // tag value, that is, the driving sequence number shall be reported when back to controller.
                Leave(srcId);

                FundamentalLib.DLog.Log($" leaved {srcId}");
            }
        }

        /// <summary>
        /// Called once for each new MagGo track, to supply the tracker that drives it.
        /// </summary>
        public abstract MultiWheelMagTracker GetMagController();

        /// <summary>
        /// Called once for each new naive track, to supply its controller.
        /// </summary>
        public abstract NaiveMagnetController GetNaiveMagnetController();
    }
}
