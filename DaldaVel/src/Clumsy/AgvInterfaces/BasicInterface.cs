/*
 * Turns a source/destination pair plus an encoded float array into a track and feeds tracks to a
 * shared geometric motion controller. ProcessTrackTypeInfo reads the first array element as a type
 * code. 0 or an empty array gives a straight line, 1 a circular arc, 2 a Bezier curve, and any
 * other value a NURBS curve. BasicGo and QrGo each hand Queue two local async steps. The first
 * waits until TryLock(dstId) succeeds, then either appends the track to the running controller or
 * starts a new controller with a background drive task. The second waits for the track's Finish
 * callback and then calls Leave(srcId). _controller is shared between calls and set back to null
 * under _controllerLock when the drive task ends.
 */
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using System;
using System.Linq;
using System.Numerics;

namespace DaldaVel.Clumsy.AgvInterfaces
{
    public abstract class BasicInterface : ClumsyCore.Interfaces.SimpleAgvInterface
    {
        /// <summary>
        /// Null while no drive is running. It is set by CreateNewMotionController and cleared by
        /// the background drive task once its DriveTask has finished.
        /// </summary>
        protected AbstractGeometricController _controller = null;
        /// <summary>
        /// Makes the null check and the append in the queued step atomic with respect to the drive
        /// task resetting _controller.
        /// </summary>
        private readonly object _controllerLock = new object();
        /// <summary>
        /// Fallback speed used whenever a call passes a speed that is not positive, including the
        /// default of -1.
        /// </summary>
        protected readonly float _baseSpeed = ClumsyCore.Configuration.conf.basicSpeed;

        public abstract AbstractGeometricController GetController();

        /// <summary>
        /// Array layouts: arc is [1, cx, cy, radius, angle1, angle2] with angles in degrees. Bezier
        /// is [2, n, x1, y1, ..., xn, yn]. NURBS is [code, n, n point pairs, n weights].
        /// </summary>
        public AbstractTrack ProcessTrackTypeInfo(float srcX, float srcY, float dstX, float dstY,
            params float[] trackTypeInfo)
        {
            AbstractTrack track;
            Vector2 src = (new Vector2(srcX, srcY));
            // The cast truncates, so a code of 0.7 is treated as 0 and gives a straight line.
            if (trackTypeInfo.Length == 0 || (int)trackTypeInfo[0] == 0)
            {
                track = new LineTrack(src, new Vector2(dstX, dstY));
            }
            else if ((int)trackTypeInfo[0] == 1)
            {
                Vector2 center = (new Vector2(trackTypeInfo[1],
                    trackTypeInfo[2]));
                float Radius = (trackTypeInfo[3]);
                float Angle1 = (trackTypeInfo[4]);
                float Angle2 = (trackTypeInfo[5]);
                int clockWise = 1;
                // Endpoints of the arc at each angle, converted from degrees to radians, used only
                // to pick the direction.
                Vector2 p1 = center + new Vector2(
                    (float)Math.Cos(Angle1 / 180 * Math.PI),
                    (float)Math.Sin(Angle1 / 180 * Math.PI)) * Radius;
                Vector2 p2 = center + new Vector2(
                    (float)Math.Cos(Angle2 / 180 * Math.PI),
                    (float)Math.Sin(Angle2 / 180 * Math.PI)) * Radius;
                // Example: with center (0,0), radius 1 and angles 0 and 90, p1 is (1,0) and p2 is
                // (0,1). A source at (0,1) is 0 from p2 and about 1.414 from p1, so clockWise
                // becomes -1.
                if (Vector2.Distance(src, p2) < Vector2.Distance(src, p1))
                {
                    clockWise = -1;
                }

                track = new CircularArcTrack(center, Radius, Angle1, Angle2, clockWise);
            }
            else if ((int)trackTypeInfo[0] == 2)
            {
                var numOfPts = (int)trackTypeInfo[1];
                var ptInfo = new System.Collections.Generic.List<Vector2>();
                for (var i = 2; i < numOfPts * 2 + 2; i += 2)
                {
                    ptInfo.Add(new Vector2(trackTypeInfo[i], trackTypeInfo[i + 1]));
                }


                // Reversing makes the curve start at whichever end control point lies nearer the
                // source.
                if (Vector2.Distance(new Vector2(srcX, srcY), ptInfo[0]) >
                    Vector2.Distance(new Vector2(srcX, srcY), ptInfo.Last()))
                {
                    ptInfo.Reverse();
                }

                track = new BezierTrack(ptInfo, 100);
            }
            else
            {
                var numOfPts = (int)trackTypeInfo[1];
                var ptInfo = new System.Collections.Generic.List<Vector2>();
                for (var i = 2; i < numOfPts * 2 + 2; i += 2)
                {
                    ptInfo.Add(new Vector2(trackTypeInfo[i], trackTypeInfo[i + 1]));
                }

                var wInfo = new System.Collections.Generic.List<float>();
                for (var i = 0; i < numOfPts; i++)
                {
                    // Weights follow the coordinates at index 2 + 2n + i. For n = 3, points occupy
                    // indices 2 to 7 and weights occupy 8 to 10.
                    var w = trackTypeInfo[2 + numOfPts * 2 + i];
                    wInfo.Add(w);
                }

                if (Vector2.Distance(new Vector2(srcX, srcY), ptInfo[0]) >
                    Vector2.Distance(new Vector2(srcX, srcY), ptInfo.Last()))
                {
                    ptInfo.Reverse();
                }

                track = new NurbsTrack(ptInfo, wInfo, 100);
            }

            return track;
        }

        /// <summary>
        /// Queues a move from srcId to dstId along the track described by trackTypeInfo. The method
        /// returns before the move is made, because all the work happens in the two queued steps.
        /// </summary>
        public void BasicGo(float srcX, float srcY, int srcId,
            float dstX, float dstY, int dstId, int trackId, float speed = -1, bool reverse = false,
            float carDirectionBias = 0f,
            bool enableCarAbsoluteDirection = false,
            float carAbsoluteDirection = 0f,
            int magnetChoose = 0,
            params float[] trackTypeInfo)
        {
            // Completed by the track's Finish callback, which releases the second queued step.
            var p = new System.Threading.Tasks.TaskCompletionSource<int>();


            // Returns AddTrack's result. When false is returned to the first step, that step waits
            // for the running drive to end and then starts a new controller.
            bool PrepareNewTrack()
            {
                var track = ProcessTrackTypeInfo(srcX, srcY, dstX, dstY, trackTypeInfo);
                track.Speed = speed > 0 ? speed : _baseSpeed;
                // The magnet selection is applied through the controller when the track starts,
                // not when it is queued.
                track.Start = () => _controller.SetMagnetChoose?.Invoke(magnetChoose);
                track.Finish = () => p.SetResult(1);
                track.EnableCarAbsoluteDirection = enableCarAbsoluteDirection;
                track.CarAbsoluteDirection = carAbsoluteDirection;
                // Reversing is expressed as a half turn of the direction bias, so a bias of 30
                // becomes 210.
                if (reverse)
                {
                    carDirectionBias += 180f;
                }

                track.CarDirectionBias = carDirectionBias;
                var cond = _controller.AddTrack(track, $"{trackId}");

                return cond;
            }

            void CreateNewMotionController()
            {
                // Reached only after _controller was seen as null, either under the lock or after
                // polling.
                _controller = GetController();
                PrepareNewTrack();
                // The drive runs on a thread-pool thread that blocks on DriveTask. It then clears
                // _controller so that the next queued move builds a fresh controller.
                System.Threading.Tasks.Task.Run(() =>
                {
                    Console.WriteLine("cart start moving");
                    new ClumsyCore.DriveTask(_controller.Track()).Wait();
                    Console.WriteLine("sequential go task done...");
                    lock (_controllerLock)
                    {
                        _controller = null;
                    }
                });
            }

#pragma warning disable 4014
            // First queued step: polls TryLock(dstId) every 300 ms, then appends to or starts the
            // controller.
            async System.Threading.Tasks.Task WaitUntilTrackIsFreeAndThenRemove()
            {
                while (!TryLock(dstId))
                {
                    await System.Threading.Tasks.Task.Delay(300);
                }

                lock (_controllerLock)
                {
                    if (_controller == null)
                    {
                        CreateNewMotionController();
                        return;
                    }

                    if (PrepareNewTrack()) return;
                }

                // Reached when the running controller rejected the track. The step polls until the
                // drive task clears the field.
                while (_controller != null)
                {
                    await System.Threading.Tasks.Task.Delay(300);
                }

                CreateNewMotionController();
            }
#pragma warning restore 4014

            // Second queued step: Leave(srcId) is called only after this move's track reports
            // Finish.
            async System.Threading.Tasks.Task WaitUntilPrevioueTaskCompleteAndLeave()
            {
                await p.Task;
                this.Leave(srcId);
            }

            // The two steps are passed in order: the claim-and-drive step first, then the leave
            // step.
            Queue(WaitUntilTrackIsFreeAndThenRemove, WaitUntilPrevioueTaskCompleteAndLeave);
        }


        /// <summary>
        /// Follows the same queue flow as BasicGo but always drives a straight QrLineTrack between
        /// srcTag and dstTag. trackTypeInfo is not read, and no Start callback sets a magnet
        /// choice.
        /// </summary>
        public void QrGo(float srcX, float srcY, int srcId, int srcTag,
            float dstX, float dstY, int dstId, int dstTag,
            int trackId, float speed = -1f, bool reverse = false, float carDirectionBias = 0,
            bool enableCarAbsoluteDirection = false,
            float carAbsoluteDirection = 0f,
            params float[] trackTypeInfo)
        {
            var p = new System.Threading.Tasks.TaskCompletionSource<int>();

            bool PrepareNewTrack()
            {
                var track = new QrLineTrack(
                    new Vector2(srcX, srcY),
                    new Vector2(dstX, dstY),
                    srcTag,
                    dstTag);
                track.Speed = speed > 0 ? speed : _baseSpeed;
                track.Finish = () => p.SetResult(1);
                track.EnableCarAbsoluteDirection = enableCarAbsoluteDirection;
                track.CarAbsoluteDirection = carAbsoluteDirection;
                // As in BasicGo, reverse turns the bias by 180 degrees.
                if (reverse)
                {
                    carDirectionBias += 180f;
                }

                track.CarDirectionBias = carDirectionBias;
                var cond = _controller.AddTrack(track, $"{trackId}");

                return cond;
            }

            void CreateNewMotionController()
            {
                _controller = GetController();
                PrepareNewTrack();
                System.Threading.Tasks.Task.Run(() =>
                {
                    Console.WriteLine("cart start moving");
                    new ClumsyCore.DriveTask(_controller.Track()).Wait();
                    Console.WriteLine("sequential go task done...");
                    lock (_controllerLock)
                    {
                        _controller = null;
                    }
                });
            }

#pragma warning disable 4014
            // Waits for the destination lock every 300 ms. It starts a controller if none is
            // running, or appends the track to the running one.
            async System.Threading.Tasks.Task WaitUntilTrackIsFreeAndThenRemove()
            {
                while (!TryLock(dstId))
                {
                    await System.Threading.Tasks.Task.Delay(300);
                }

                lock (_controllerLock)
                {
                    if (_controller == null)
                    {
                        CreateNewMotionController();
                        return;
                    }

                    if (PrepareNewTrack()) return;
                }

                // The running controller refused the track, so the step waits for the current
                // drive to end before starting another.
                while (_controller != null)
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
