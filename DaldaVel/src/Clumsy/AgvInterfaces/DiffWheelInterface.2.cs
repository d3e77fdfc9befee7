using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Numerics;

using FundamentalLib.MotionFeedbackControllers;
using MedullaCore.AGV;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using ClumsyCore;
using DaldaVel.Medulla.Chassis.DiffWheeled.ErrorHandling;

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
    public abstract class DiffWheelInterface : BasicInterface
    {
        /// <summary>
        /// Queues a move: WaitAndAdd locks the destination zone and starts or extends the current
        /// track, and WaitAndLeave releases the source zone once this segment's finish callback
        /// fires.
        /// </summary>
        public void NaiveMagGo(int srcId, int dstId, int trackId, int magSelect, float speed, bool shouldSlow, int tagValue, float srcX, float srcY, float dstX, float dstY, params float[] trackTypeInfo)
        {
            var p = new TaskCompletionSource<int>();

            Queue(WaitAndAdd, WaitAndLeave);

            async Task WaitAndAdd()
            {
                // Polls every 300 ms until the destination zone is locked, so a move never starts
                // into an occupied zone.
                while (!TryLock(dstId))
                    await Task.Delay(300);

                while (true)
                {
                    lock (_naiveMagLock)
                    {
                        if(_naiveMagController == null)
                        {
                            CreateNewMotionController();
                            break;
                        }
                        // While a track is still running, the segment is appended to it; if the append
                        // is refused, the code retries until that track ends and then starts a new one.
                        if (PrepareNewTrack())
                            break;
                    }

                    await Task.Delay(300);
                }
            }

            void CreateNewMotionController()
            {
                // A fresh controller is taken for each new track; it is cleared to null when the
                // track ends, which is what the WaitAndAdd loop above checks for.
                _naiveMagController = GetNaiveMagnetController();
                PrepareNewTrack();
                Task.Run(() =>
                {
                    Console.WriteLine("cart start moving");
                    DriveTask trip = new DriveTask(_naiveMagController.Track());
                    trip.Wait();
                    Console.WriteLine("sequential go task done...");

                    // Clearing the field marks the track as ended, so a waiting move can start its
                    // own track.
                    lock (_naiveMagLock)
                        _naiveMagController = null;
                });
            }

            bool PrepareNewTrack()
            {
                var track = ProcessTrackTypeInfo(srcX, srcY, dstX, dstY, trackTypeInfo);

                // The finish callback completes p, which releases WaitAndLeave; SetResult throws if
                // it is called a second time.
                bool ret = _naiveMagController.AddPath(trackId, magSelect, speed, shouldSlow, tagValue, track, null, () => p.SetResult(1));
                return ret;
            }


            async Task WaitAndLeave()
            {
                // Blocks until this segment's track reports finished, so the source zone stays
                // locked for the whole move.
                await p.Task;

                // tag value, that is, the driving sequence number shall be reported when back to controller.
                Leave(srcId);
            }
        }

        private NaiveMagnetController _naiveMagController;

        private readonly object _naiveMagLock = new object();

        public abstract NaiveMagnetController GetNaiveMagnetController();
    }
}
