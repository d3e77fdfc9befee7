/*
 * Turns a request to drive from one map node to another into a track for a motion controller, then
 * runs that track. ProcessTrackTypeInfo decodes a flat float array into a line, arc, Bezier or
 * NURBS track. BasicGo and QrGo each queue a pair of steps. The first step waits for the
 * destination lock, then either appends the track to the running controller or creates a
 * controller and starts a background DriveTask. The second step waits for that track's Finish
 * callback and then leaves the source node. The shared _controller field links the steps: it stays
 * set while a DriveTask runs and is cleared when that drive ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using CommonUsage.Mathematics;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using static ClumsyCore.Configuration;
using FundamentalLib;

namespace DaldaVel.Clumsy.AgvInterfaces
{
    /// <summary>
    /// Subclasses supply the controller through GetController; the drive queuing and track building
    /// here are shared by them.
    /// </summary>
    public abstract class BasicInterface : SimpleAgvInterface
    {
        /// <summary>
        /// Default speed, used whenever a caller passes a speed of zero or less.
        /// </summary>
        protected readonly float _baseSpeed = conf.basicSpeed;
        /// <summary>
        /// Controller currently driving, or null when no drive loop runs. GenDriver sets it and the
        /// background drive task clears it after its DriveTask completes, so a non-null value means
        /// a new track may be appended to it.
        /// </summary>
        public AbstractGeometricController _controller = null;
        /// <summary>
        /// Assigned only by BasicGo's drive loop; QrGo keeps its DriveTask in a local variable.
        /// </summary>
        protected DriveTask _driveTask = null;

        /// <summary>
        /// Called each time a new drive loop starts, so it must hand back a controller that can
        /// accept tracks right away.
        /// </summary>
        public abstract AbstractGeometricController GetController();

        public DriveTask GetDriveTask()
        {
            return _driveTask;
        }

        /// <summary>
        /// trackTypeInfo[0] picks the shape: an empty array or 0 gives a straight line from src to
        /// dst, 1 an arc, 2 a Bezier curve, and any other value a NURBS curve. dst is used only by
        /// the line; the curves take their geometry from the array and use src only to choose their
        /// direction.
        /// </summary>
        public AbstractTrack ProcessTrackTypeInfo(
            float srcX, float srcY, float dstX, float dstY,
            params float[] trackTypeInfo)
        {
            AbstractTrack newTrack = null;
            Vector2 src = new Vector2(srcX, srcY);
            if (trackTypeInfo.Length == 0 || (int)trackTypeInfo[0] == 0)
                newTrack = new LineTrack(src, new Vector2(dstX, dstY));
            else if ((int)trackTypeInfo[0] == 1)
            {
                // Arc layout is [1, centerX, centerY, radius, startAngle, endAngle], with both
                // angles in degrees.
                Vector2 centerPoint = new Vector2(trackTypeInfo[1], trackTypeInfo[2]);
                float radius = trackTypeInfo[3];
                float startAngle = trackTypeInfo[4];
                float endAngle = trackTypeInfo[5];
                int arcType = 1;
                Vector2 startArcEndpoint = new Vector2(
                    (float)Math.Cos(startAngle / 180 * Math.PI),
                    (float)Math.Sin(startAngle / 180 * Math.PI))
                    * radius + centerPoint;
                Vector2 endArcEndpoint = new Vector2(
                    (float)Math.Cos(endAngle / 180 * Math.PI),
                    (float)Math.Sin(endAngle / 180 * Math.PI))
                    * radius + centerPoint;
                // The arc keeps arcType 1 unless src is nearer the end angle's point. Example:
                // centre (0,0), radius 2, start 0, end 90 gives endpoints (2,0) and (0,2); src
                // (0,2) is 0 from the end and 2 from the start, so arcType becomes -1.
                if (Vector2.Distance(src, endArcEndpoint) < Vector2.Distance(src, startArcEndpoint))
                    arcType = -1;
                newTrack = new CircularArcTrack(
                    centerPoint,
                    radius,
                    startAngle,
                    endAngle,
                    arcType);
            }
            else if ((int)trackTypeInfo[0] == 2)
            {
                // Bezier layout is [2, n, x0, y0, ..., x(n-1), y(n-1)]; with n = 3 the loop reads
                // the index pairs 2-3, 4-5 and 6-7.
                int nControlPoints = (int)trackTypeInfo[1];
                List<Vector2> controlPoints = new List<Vector2>();
                for (int i = 2; i < nControlPoints * 2 + 2; i += 2)
                {
                    controlPoints.Add(new Vector2(trackTypeInfo[i], trackTypeInfo[i + 1]));
                }
                // The points are reversed when src is nearer the last point, so the curve begins
                // at the end closest to src. An n of 0 leaves the list empty, and controlPoints[0]
                // then throws.
                if (Vector2.Distance(new Vector2(srcX, srcY), controlPoints[0])
                    > Vector2.Distance(new Vector2(srcX, srcY), controlPoints.Last()))
                    controlPoints.Reverse();
                newTrack = new BezierTrack(controlPoints, 100);
            }
            else
            {
                // NURBS layout uses the same n and coordinate pairs as the Bezier case, followed
                // by n weights.
                int nControlPoints = (int)trackTypeInfo[1];
                List<Vector2> controlPoints = new List<Vector2>();
                for (int i = 2; i < nControlPoints * 2 + 2; i += 2)
                {
                    controlPoints.Add(new Vector2(trackTypeInfo[i], trackTypeInfo[i + 1]));
                }
                List<float> weights = new List<float>();
                for (int i = 0; i < nControlPoints; i++)
                {
                    // Weights start right after the 2n coordinates: with n = 3 they sit at indices
                    // 8, 9 and 10.
                    float weight = trackTypeInfo[2 + nControlPoints * 2 + i];
                    weights.Add(weight);
                }
                // The control points and the weights are reversed together, so weight i stays
                // with its own point.
                if (Vector2.Distance(new Vector2(srcX, srcY), controlPoints[0])
                    > Vector2.Distance(new Vector2(srcX, srcY), controlPoints.Last()))
                {
                    controlPoints.Reverse();
                    weights.Reverse();
                }
                newTrack = new NurbsTrack(controlPoints, weights, 100);
            }
            return newTrack;
        }

        /// <summary>
        /// Returns at once and does its work through Queue. A speed at or below zero selects
        /// _baseSpeed, reverse turns the body 180 degrees against the track, and trackTypeInfo
        /// follows ProcessTrackTypeInfo's layout.
        /// </summary>
        public void BasicGo(
            float srcX, float srcY, int srcId,
            float dstX, float dstY, int dstId,
            int trackId,
            float speed = -1,
            bool reverse = false,
            float carDirectionBias = 0,
            bool enableCarAbsoluteDirection = false,
            float carAbsoluteDirection = 0,
            int magnetChoose = 0,
            bool multiVehicleSync = false,
            params float[] trackTypeInfo)
        {
            DLog.Log(
                $"BasicGo args src:({srcX:F3},{srcY:F3}) srcId:{srcId} dst:({dstX:F3},{dstY:F3}) dstId:{dstId} " +
                $"trackId:{trackId} speed:{speed:F3} reverse:{reverse} carDirectionBias:{carDirectionBias:F1} " +
                $"enableAbs:{enableCarAbsoluteDirection} absDir:{carAbsoluteDirection:F1} magnet:{magnetChoose} " +
                $"multiVehicleSync:{multiVehicleSync} " +
                $"trackTypeInfo:[{(trackTypeInfo == null ? "<null>" : string.Join(",", trackTypeInfo.Select(v => v.ToString("F3"))))}]",
                "BasicGoDiag");
            // Completed by the track's Finish callback; the second queued step waits on it before
            // leaving the source node.
            var p = new TaskCompletionSource<int>();
            Queue(
                async () =>
                {
                    await Task.Delay(300); // this delay is to prevent jam in a cross when bots pass hard corners really fast
                    while (!TryLock(dstId)) await Task.Delay(300);

                    AbstractTrack newTrack;

                    // No drive loop is running, so a new controller is created with this track as
                    // its first.
                    if(_controller == null)
                    {
                        Console.WriteLine($"*** no previous _controller when adding track {trackId}");
                        GenDriver(); // 已经抢到锁，才开始控制器，以免错过任务
                    }
                    else
                    {
                        Console.WriteLine($"*** _controller exists when adding track {trackId}");
                        // A running controller may refuse the track. In that case this request
                        // waits until the drive task clears _controller, then starts a fresh loop.
                        if (!AddPath())
                        {
                            Console.WriteLine("*** AddPath failed. waiting for previous _controller");
                            while(_controller != null)
                                await Task.Delay(300);
                            GenDriver();
                        }
                    }

                    bool AddPath()
                    {
                        newTrack = ProcessTrackTypeInfo(
                            srcX, srcY, dstX, dstY,
                            trackTypeInfo);

                        newTrack.Speed = speed > 0 ? speed : _baseSpeed;
                        // Start runs when the controller begins this track and forwards
                        // magnetChoose only if the controller exposes SetMagnetChoose.
                        newTrack.Start = () => _controller.SetMagnetChoose?.Invoke(magnetChoose);
                        newTrack.Finish = () => p.SetResult(1);
                        newTrack.EnableCarAbsoluteDirection = enableCarAbsoluteDirection;
                        newTrack.CarAbsoluteDirection = carAbsoluteDirection;
                        // Reverse adds 180 to the bias before RoundTh; for example, a bias of 90
                        // with reverse sends 270 into RoundTh.
                        newTrack.CarDirectionBias = (float)CommonMath.RoundTh(carDirectionBias + (reverse ? 180 : 0));
                        DLog.Log($"addtrack:{trackId} src:({srcX},{srcY}) dst:({dstX},{dstY})" +
                            $"{newTrack.EnableCarAbsoluteDirection} " +
                            $"{newTrack.CarAbsoluteDirection} {reverse} {newTrack.CarDirectionBias} {carDirectionBias}"
                            , "MotionControl");

                        // Yields false when no controller is set, as well as when AddTrack refuses
                        // the track.
                        bool res = _controller?.AddTrack(newTrack, $"{trackId}") ?? false;
                        DLog.Log(
                            $"BasicGo AddPath result:{res} controller:{_controller?.GetType().Name} track:{newTrack.GetType().Name} " +
                            $"src:({newTrack.Src.X:F3},{newTrack.Src.Y:F3}) dst:({newTrack.Dst.X:F3},{newTrack.Dst.Y:F3}) " +
                            $"len:{newTrack.Length():F3} tangentSrc:{newTrack.TangentSrc:F1} tangentDst:{newTrack.TangentDst:F1} " +
                            $"speed:{newTrack.Speed:F3} carDirectionBias:{newTrack.CarDirectionBias:F1} " +
                            $"expectedBodySrc:{CommonMath.RoundTh(newTrack.TangentSrc + newTrack.CarDirectionBias):F1} " +
                            $"expectedBodyDst:{CommonMath.RoundTh(newTrack.TangentDst + newTrack.CarDirectionBias):F1} " +
                            $"motionRelBody:{CommonMath.ThDiff(0f, newTrack.CarDirectionBias):F1} " +
                            $"enableAbs:{newTrack.EnableCarAbsoluteDirection} absDir:{newTrack.CarAbsoluteDirection:F1} " +
                            $"multiVehicleSync:{multiVehicleSync}",
                            "BasicGoDiag");
                        return res;
                    }

                    void GenDriver()
                    {
                        // The new controller must be stored before AddPath runs, because AddPath
                        // appends to _controller.
                        _controller = GetController();
                        _controller.MultiVehicleSync = multiVehicleSync;
                        DLog.Log($"BasicGo GenDriver controller:{_controller?.GetType().FullName} multiVehicleSync:{multiVehicleSync}", "BasicGoDiag");
                        // The first track is added before Track() starts the drive, so the new
                        // loop has something to run.
                        AddPath();
                        Task.Run(() =>
                        {
                            Console.WriteLine("cart start moving");
                            DLog.Log("BasicGo DriveTask start", "BasicGoDiag");
                            // Blocks this pool thread until the controller has run its tracks.
                            // Clearing _controller afterwards is the signal that waiting requests
                            // poll for before they start a new loop.
                            _driveTask = new DriveTask(_controller.Track(), null, true);
                            _driveTask.Wait();
                            Console.WriteLine("sequential go task done...");
                            DLog.Log("BasicGo DriveTask done", "BasicGoDiag");
                            _controller = null;
                        });
                    }
                },
                async () =>
                {
                    // Runs after the track's Finish fires, so the source node stays held until
                    // this leg ends.
                    await p.Task;
                    Leave(srcId);
                });
        }

        /// <summary>
        /// Follows the same flow as BasicGo but drives a QrLineTrack that also carries srcTag and
        /// dstTag, and sets no magnet choice or multi-vehicle option.
        /// </summary>
        public void QrGo(
            float srcX, float srcY, int srcId, int srcTag,
            float dstX, float dstY, int dstId, int dstTag,
            int trackId,
            float speed = -1,
            bool reverse = false,
            float carDirectionBias = 0,
            bool enableCarAbsoluteDirection = false,
            float carAbsoluteDirection = 0, params float[] trackTypeInfo)
        {
            var p = new TaskCompletionSource<int>();
            Queue(
                async () =>
                {
                    await Task.Delay(300);
                    while (!TryLock(dstId))
                        await Task.Delay(300);

                    bool AddPath()
                    {
                        AbstractTrack track;
                        Vector2 src = new Vector2(srcX, srcY);
                        // The line runs between the given coordinates, and the two tags travel
                        // with it into the track.
                        track = new QrLineTrack(src, new Vector2(dstX, dstY), srcTag, dstTag);
                        track.Speed = speed > 0 ? speed : _baseSpeed;
                        track.Finish = () => p.SetResult(1);
                        track.EnableCarAbsoluteDirection = enableCarAbsoluteDirection;
                        track.CarAbsoluteDirection = carAbsoluteDirection;
                        track.CarDirectionBias = (float)CommonMath.RoundTh(carDirectionBias + (reverse ? 180 : 0));
                        DLog.Log($"addtrack:{trackId} src:({srcX},{srcY}) dst:({dstX},{dstY})" +
                            $"{track.EnableCarAbsoluteDirection} " +
                            $"{track.CarAbsoluteDirection} {reverse} {track.CarDirectionBias} {carDirectionBias}"
                            , "MotionControl");
                        return _controller?.AddTrack(track, $"{trackId}") ?? false;
                    }

                    void GenDriver()
                    {
                        _controller = GetController();
                        AddPath();
                        Task.Run(() =>
                        {
                            Console.WriteLine("cart start moving");
                            // As in BasicGo, clearing _controller after Wait lets a waiting QR or
                            // basic request start a new loop.
                            var task = new DriveTask(_controller.Track(), null, true);
                            task.Wait();
                            Console.WriteLine("sequential go task done...");
                            _controller = null;
                        });
                    }

                    // The local functions above are only declared; this branch picks which one
                    // runs, in the same way as BasicGo.
                    if (_controller == null)
                        GenDriver();
                    else
                    {
                        if (!AddPath())
                        {
                            while (_controller != null)
                                await Task.Delay(300);
                            GenDriver();
                        }
                    }
                },
                async () =>
                {
                    // Releases the source node once this QR track has finished.
                    await p.Task;
                    Leave(srcId);
                });
        }
    }
}
