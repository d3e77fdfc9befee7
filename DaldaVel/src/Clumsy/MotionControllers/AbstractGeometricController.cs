/*
 * Drives a vehicle along a queue of track segments, running one control cycle each time the
 * `Track` enumerator advances. `AddTrack` and `UpdateTracks` change the segment list under a lock
 * on the instance and rebuild a table of curvature data sampled every 20 mm along the whole route;
 * `Track` reads that table while it drives. Each cycle reads the cart pose and projects it onto
 * the current segment. It then sums the distance still to go across the queue and slows down
 * toward the route end or toward a joint where the heading jumps. Finally it either rotates in
 * place until aligned or hands a capped speed to the subclass's `PerformGoing`. Once less than 30
 * of route remains, new tracks are refused; below `FinishDistance` the chassis stops and `Finish`
 * is called on every remaining segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using CommonUsage.Mathematics;
using Foundation;
using ClumsyCore.DTools;
using DaldaVel.Clumsy.Tracks;
using CommonUsage.Chassis;

namespace DaldaVel.Clumsy.MotionControllers
{
    /// <summary>
    /// Subclasses supply only `PerformGoing`. Callers enumerate `Track`, and each advance is one
    /// control cycle. Tracks must already be added when enumeration starts, unless `dynamicPath` is
    /// set.
    /// </summary>
    public abstract class AbstractGeometricController
    {
        /// <summary>
        /// Parallel to `_trackIds`: index i in both lists describes the same segment, and `_nSeg`
        /// holds their shared count.
        /// </summary>
        private List<AbstractTrack> _paths = new List<AbstractTrack>();
        private List<string> _trackIds = new List<string>();
        /// <summary>
        /// Checked only in the driving phase. When it returns true, the chassis is stopped and the
        /// cycle yields without calling `PerformGoing`.
        /// </summary>
        public Func<bool> PauseSend;
        public Action<int> SetMagnetChoose;
        public AbstractChassis Chassis;
        public bool DebugMode;
        public bool DebugCurvature;
        /// <summary>
        /// Remaining route distance below which `SlowDown` starts scaling speed; it is also how far
        /// ahead the cycle searches for discontinuous joints.
        /// </summary>
        public float SlowDistance = 1000f;
        /// <summary>
        /// Exponent of the `SlowDown` profile; 0.5 gives a square-root fall-off toward the target
        /// speed.
        /// </summary>
        public float SlowingPow = 0.5f;
        /// <summary>
        /// Ends a segment when its own remaining length drops below this value, and ends the whole
        /// route when the summed remaining distance does.
        /// </summary>
        public float FinishDistance = 20f;
        /// <summary>
        /// Heading error, in degrees, below which the cart counts as aligned and in-place rotation
        /// stops for good until `firstTurnN` is reset.
        /// </summary>
        public float FirstThAccuracy = 999f;
        /// <summary>
        /// Proportional gain from heading error to target angular speed during the in-place
        /// rotation.
        /// </summary>
        public float FirstRotateSpeedFac = 1f;
        public float FirstRotateMaxSpeed = 30f;
        /// <summary>
        /// Angular acceleration limit while the target angular speed grows in magnitude;
        /// `FirstRotateDeAcc` applies while it shrinks.
        /// </summary>
        public float FirstRotateAcc = 20f;
        public float FirstRotateDeAcc = 40f;
        public float SpeedAccPerSecond = 0.6f;
        public float SpeedDeAccPerSecond = 0.8f;
        /// <summary>
        /// Degrees of difference between two consecutive segments' `CarDirectionBias`, or between
        /// one segment's `TangentDst` and the next one's `TangentSrc`, above which the joint counts
        /// as not continuous.
        /// </summary>
        public float NotContinuousAngle = 3f;

        public float BaseSpeed;//启动后基础速度
        public float FinishSpeed;//最低速度

        /// <summary>
        /// Receives the lateral bias, the heading error (or -1 while still rotating in place) and
        /// the time of the query.
        /// </summary>
        public Action<float, float, DateTime> GetBiasAction;
        /// <summary>
        /// Receives the segment length and the projected distance along it.
        /// </summary>
        public Action<float, float, DateTime> GetPdAction;

        /// <summary>
        /// Polled each cycle on QR segments. A return of -1 means no tag was read, and the last
        /// real tag is kept.
        /// </summary>
        public Func<int> CurTagGetFun;
        public Action<bool> IsLoseQr;
        public Action<bool> IsInQrTrack;
        public Action<bool> IsInMagTrack;

        public Func<bool> Interrupt;

        //参数
        public float PowerSteeringLookAhead = 100f;//助力转弯计算范围，看前多远的曲率
        public float SpeedLookAhead = 600f;//速度计算，看前多远的曲率
        public float SpeedLookAheadCurveDiff = 400f;//速度变化，看前多远的曲率的变化
        public float SpeedLookBackCurveDiff = 200f;//速度变化，看后多远的曲率变化
        public float SpeedLimitCurveDiffMin = 0.2f;//曲率变化速度下限
        public float SpeedLimitCurveMin = 0.2f;//曲率速度下限s
        /// <summary>
        /// Converted from degrees to radians and divided by the peak curvature ahead to give
        /// `SpeedLimitCurva`.
        /// </summary>
        public float MaxRotateSpeed = 30f;//最大转弯速度
        /// <summary>
        /// Converted to radians and used with the peak curvature change to give
        /// `SpeedLimitCurvaDiff`.
        /// </summary>
        public float MaxRotateAcc = 30f;//最大转弯加速度

        public float SpecialCarBaisMax = 50;//弧度
        public float SpecialCarThErrorMax = 5;
        public float SpecialCarSpeedMin = 0.8f;
        /// <summary>
        /// Used instead of `Chassis` for stop and rotate commands when `OldChassis` is true.
        /// </summary>
        public Action<float, float, float> MoveAction;
        /// <summary>
        /// When true, commands go through `MoveAction` and `BaseSpeed` is not capped by
        /// `Chassis.MaxSpeed`.
        /// </summary>
        public bool OldChassis = false;

        /// <summary>
        /// The speed passed in has already been capped by the segment speed, `BaseSpeed`, the
        /// slowdown and the curvature speed limit. `direction` is -1 when the segment's
        /// `CarDirectionBias` is more than 90 degrees from 0.
        /// </summary>
        protected abstract void PerformGoing(float sendSpeed, int direction, float remainDistance, bool stopAndGo,
            List<AbstractTrack> remainTracks, CurvatureInfo curvature, CoordinateSystem coordinateSystem);

        /// <summary>
        /// Appends under the instance lock and then rebuilds the whole curvature cache, so each
        /// call costs time proportional to the total route length. Returns false once `_ended` is
        /// set.
        /// </summary>
        public bool AddTrack(AbstractTrack track, string trackId = null)
        {
            lock (this)
            {
                if (_ended)
                    return false;
                _paths.Add(track);
                _trackIds.Add(trackId);
                _nSeg++;
                var begin = DateTime.Now;
                UpdateCurvatureCache();
                var span = (DateTime.Now - begin).TotalMilliseconds;
                Chronicle.Log($"UpdateCurvatureCache time :{span:f2} _curvature array length:{_curvatureInfo.Length} _totalLength:{_totalLength:f2} _paths:{_paths.Count} _nSeg:{_nSeg}");
                return true;
            }
        }
        /// <summary>
        /// Replaces the whole queue with a copy of `tracks`. When `ids` is missing or its count
        /// differs, every id becomes an empty string so both lists stay the same length.
        /// </summary>
        public bool UpdateTracks(List<AbstractTrack> tracks, List<string> ids = null)
        {
            lock (this)
            {
                if (_ended)
                    return false;
                _paths = tracks.ToList();
                if (ids != null && ids.Count == tracks.Count)
                    _trackIds = ids.ToList();
                else
                    _trackIds = Enumerable.Repeat("", _paths.Count).ToList();
                _nSeg = _paths.Count;
                UpdateCurvatureCache();
                return true;
            }
        }



        /// <summary>
        /// Set by `Track` once under 30 of route remains; from then on `AddTrack` and
        /// `UpdateTracks` return false.
        /// </summary>
        private bool _ended;

        /// <summary>
        /// `Track` rereads this count on every loop pass, so segments appended during tracking are
        /// picked up.
        /// </summary>
        private int _nSeg;

        private float _totalLength;

        /// <summary>
        /// Entry i is the route distance at which segment i starts; entry 0 stays 0.
        /// </summary>
        private float[] _accumulatedDistance;
        /// <summary>
        /// One entry per 20 mm sample along the whole route, indexed by floor(route distance / 20).
        /// </summary>
        private CurvatureInfo[] _curvatureInfo;
        /// <summary>
        /// Prefix sums of `Current`: entry i+1 adds sample i to entry i, so the sum over samples
        /// [a, b) is entry b minus entry a.
        /// </summary>
        private float[] _curvatureSum;
        private const int CurvatureResolution = 20; //20mm
        protected Painter painter;
        private const bool DebugCurvatureCalculation = false;
        /// <summary>
        /// Yields true once per control cycle and ends with `yield break` when the route is
        /// finished. Only the local coordinate system is accepted.
        /// </summary>
        public IEnumerable<bool> Track(bool dynamicPath = false,
            CoordinateSystem coordinateSystem = CoordinateSystem.Local) // yield return to pause the function
        {
            if (coordinateSystem == CoordinateSystem.Global)
                throw new Exception("this shit doesn't make sense!");

            // With `dynamicPath` set, waits without driving until the first segment arrives.
            if (dynamicPath)
                while (_nSeg == 0)
                    yield return true;

            painter = UI.GetPainter("GeometricController-painter", coordinateSystem == CoordinateSystem.Local);
            // A value of 0 means the cart has not yet aligned. Any value under 10 keeps the
            // in-place rotation phase, and the first aligned cycle jumps it to 100 so later cycles
            // drive.
            var firstTurnN = 0;//第一段路，第firstTurnN次进入函数
            var lastTime = DateTime.Now;

            // Measured between successive cycles, so it includes any time the caller spends
            // between advances.
            var deltaTime = 0f; //dT added to account for current cycle delay
            // nSeg is the total segment numbers
            for (var seg = 0; seg < _nSeg; seg++)
            {
                Chronicle.Log("AbstractGeometricController enters track " + _trackIds[seg]);
                var stopAndGo = false;//停车点
                var qrMode = false;
                // The initial -2 cannot equal a destination tag until a real tag is read, so a QR
                // segment cannot finish on distance alone.
                int curTag = -2;
                int dstTag = -1;
                int srcTag = -1;
                var path = _paths[seg];
                if (path is QrLineTrack track)
                {
                    qrMode = true;
                    dstTag = track.DstTag;
                    srcTag = track.SrcTag;
                    Chronicle.Log($"AbstractGeometricController enters qrtTack srcTag:{srcTag} dstTag:{dstTag}");
                }

                IsInQrTrack?.Invoke(qrMode);
                IsInMagTrack?.Invoke(false);
                path.Start?.Invoke();
                // Persists across cycles of this segment so the angular speed can ramp instead of
                // jumping.
                var sendW = 0f;//发送到底盘的角速度
                while (true)
                {
                    var curTime = DateTime.Now;
                    var span = curTime - lastTime;
                    deltaTime = (float)span.TotalSeconds;
                    lastTime = curTime;
                    if (qrMode)
                    {
                        int newTag = CurTagGetFun.Invoke();
                        if (newTag != -1)
                        {
                            curTag = newTag;
                        }
                        Chronicle.Log($"srcTag:{srcTag} dstTag:{dstTag} _ctag:{newTag} curTag:{curTag}");
                    }

                    painter.Clear();
                    var location = coordinateSystem == CoordinateSystem.Local
                        ? DetourInterface.getCartLocation()
                        : new Location();
                    var curPosition = new Vector2((float)location.x, (float)location.y);
                    // Adding the segment's direction bias lets a reversed segment compare the cart
                    // heading with the path tangent directly.
                    var curOrientation = CommonMath.RoundTh((float)location.th + path.CarDirectionBias);

                    // Each cycle starts again from `BaseSpeed` and only ever reduces it from
                    // there.
                    var curSpeed = new SpeedStruct { speed = BaseSpeed };

                    if (!OldChassis)
                    {
                        curSpeed.speed = Math.Min(curSpeed.speed, Chassis.MaxSpeed);
                    }

                    // Projects the cart onto the segment, giving the tangent point, its
                    // orientation, the lateral bias and `pd`, the distance travelled along the
                    // segment.
                    var (tangent, tangentOrientation, bias, pd) = path.QueryTangentPoint(curPosition);
                    var dTh = CommonMath.ThDiff(tangentOrientation, curOrientation); //!!! dTH!

                    var queryTime = DateTime.Now;
                    GetBiasAction?.Invoke(bias, firstTurnN < 10 ? -1 : dTh, queryTime);
                    GetPdAction?.Invoke(path.Length(), pd, queryTime);

                    Chronicle.Log(
                        $"geo debug error: pathId:{_trackIds[seg]} bias:{bias:f2} dTh:{dTh:f2} pathLength:{path.Length():f2} pd:{pd:f2} ");

                    // remainDistance are calculated using path tangent (pd) ，乱
                    var currentRemainDistance = path.Length() - pd;
                    var finished = qrMode
                        ? currentRemainDistance < FinishDistance && curTag == dstTag
                        : currentRemainDistance < FinishDistance;

                    var displayRemainDistance = 0f; //real remain distance with geometry prediction 

                    // Held while `_paths` and `_nSeg` are read. Both branches below release it
                    // before any stop or yield, so the lock is never held while the caller runs;
                    // any new exit path must do the same.
                    Monitor.Enter(this); //DANGEROUS!
                    {
                        //即使currentPath快要结束
                        //currentPath快要结束，那么返回下个 GeometricController.track 时间需要足够长才行

                        float notContinuousDistance = -1f;
                        // Sums the route still to go. For example, 150 left on this segment
                        // followed by segments of 400 and 300 gives running totals 150, 550 and
                        // 850.
                        for (var i = seg; i < _nSeg; i++) // use both 'AbstractTrack list' & 'position' for localization
                        {
                            if (i == seg)
                                displayRemainDistance += Math.Max(0, currentRemainDistance);
                            else
                                displayRemainDistance += _paths[i].Length();

                            // Only the first jump within `SlowDistance` is recorded. The running
                            // total at that point is the distance to that joint.
                            if (i != _nSeg - 1 && displayRemainDistance < SlowDistance && notContinuousDistance < 0)
                            {
                                var p = _paths[i];
                                var nP = _paths[i + 1];
                                if (Math.Abs(CommonMath.ThDiff(nP.CarDirectionBias, p.CarDirectionBias)) >
                                    NotContinuousAngle || Math.Abs(CommonMath.ThDiff(nP.TangentSrc, p.TangentDst)) >
                                    NotContinuousAngle)
                                {
                                    //以后可以用来做打灯
                                    notContinuousDistance = displayRemainDistance; //使用geo小车预计方向计算
                                }

                                if (DebugMode)
                                {
                                    Chronicle.Toast($"rd:{displayRemainDistance:0.0}," +
                                                    $"delta:{_paths[i].Length():0.0}," +
                                                    $"ncd:{notContinuousDistance:0.0}," +
                                                    $"nP null:{nP == null}" +
                                                    $"nC:{nP?.CarDirectionBias}," +
                                                    $"cC:{p.CarDirectionBias}," +
                                                    $"nT:{nP?.TangentSrc},cT:{p.TangentDst}", $"Geo-rd&ncd-{i}");
                                }
                            }
                        }

                        if (displayRemainDistance < 30)
                        {
                            _ended = true;
                        }

                        // Whole-route completion: the chassis stops and `Finish` runs for every
                        // remaining segment, including ones never entered.
                        if (displayRemainDistance < FinishDistance)
                        {
                            Monitor.Exit(this);
                            if (OldChassis)
                                MoveAction(0, 0, 0);
                            else
                                Chassis.DriveStop();


                            if (seg != _nSeg - 1)
                                Chronicle.Log("suspicious paths. too short?");

                            for (var i = seg; i <= _nSeg - 1; i++)
                            {
                                Chronicle.Log("AbstractGeometricController leaves track " + _trackIds[i] + ", call Finish()");
                                _paths[i].Finish?.Invoke();
                                Chronicle.Log("AbstractGeometricController called Finish() after leaving track " + _trackIds[i]);
                            }
                            yield break;
                        }
                        else
                        {
                            // Snapshot taken under the lock, so `PerformGoing` gets a list that
                            // later track changes cannot alter.
                            var remainPaths = _paths.Where((p, i) => i >= seg).ToList();

                            Monitor.Exit(this);
                            // Valid only when a discontinuous joint was found within
                            // `SlowDistance`.
                            var ncFlag = notContinuousDistance > 0 &&
                                         notContinuousDistance < SlowDistance;
                            // A discontinuous joint lies at or before the route end, so when one
                            // is flagged the slowdown targets that nearer point.
                            if (displayRemainDistance < SlowDistance | ncFlag)
                            { 
                                SlowDown(ncFlag ? notContinuousDistance : displayRemainDistance, FinishSpeed, ref curSpeed);
                            }

                            // Stop-and-go applies on the last segment near its end, or when the
                            // discontinuous joint is within 2 of this segment's own end, meaning
                            // the jump is at the next joint.
                            if ((displayRemainDistance < SlowDistance && seg == _nSeg - 1) ||
                                notContinuousDistance > 0 && (Math.Abs(notContinuousDistance - currentRemainDistance) < 2))
                            {
                                //在当前的轨迹或者小车前方轨迹与小车前方预姿下一段轨迹角度差大于一定角度的轨迹点上减速并停车
                                stopAndGo = true;
                            }
                            else
                                stopAndGo = false;

                            // The loop breaks to the next segment. `firstTurnN` is reset only at a
                            // stop-and-go joint, so the next segment first rotates in place;
                            // otherwise driving continues without realigning.
                            if (finished) // check if current path is complete
                            {
                                if (stopAndGo)
                                {
                                    firstTurnN = 0;
                                }
                                Chronicle.Log("AbstractGeometricController leaves track " + _trackIds[seg] + ", call Finish()");

                                Chronicle.Log($"currentRd:{currentRemainDistance:f2} curTag:{curTag} dstTag:{dstTag}");

                                path.Finish?.Invoke();

                                Chronicle.Log("AbstractGeometricController called Finish() after leaving track " + _trackIds[seg]);
                                break;
                            }

                            // A segment speed of 0 or less means the segment sets no limit.
                            var sendSpeed =
                                Math.Min(path.Speed > 0 ? path.Speed : 9999999f, curSpeed.speed);

                            var direction = Math.Abs(CommonMath.ThDiff(path.CarDirectionBias, 0)) > 90 ? -1 : 1;

                            // Alignment is latched: once reached, `firstTurnN` stays at or above
                            // 100 for the rest of the segment.
                            if (Math.Abs(dTh) < FirstThAccuracy)
                            {
                                if (firstTurnN == 0)
                                    firstTurnN = 100;
                                firstTurnN++;
                            }

                            if (firstTurnN < 10)
                            {
                                // The target angular speed is proportional to the heading error
                                // and capped. For example, dTh 50 with gain 1 and cap 30 gives 30;
                                // with acceleration 20 and a 0.1 s cycle, `sendW` rises by 2 per
                                // cycle.
                                var nw = Math.Min(Math.Abs(dTh * FirstRotateSpeedFac), FirstRotateMaxSpeed) *
                                         Math.Sign(dTh * FirstRotateSpeedFac);
                                var sign = Math.Sign(nw - sendW);

                                // The acceleration limit applies while the target grows in
                                // magnitude; the deceleration limit applies when it shrinks.
                                var acc = Math.Abs(nw) > Math.Abs(sendW) ? FirstRotateAcc : FirstRotateDeAcc;

                                sendW += sign * Math.Min(Math.Abs(nw - sendW), acc * deltaTime);

                                if (OldChassis)
                                {
                                    MoveAction(12345, 0, sendW);
                                }
                                else
                                {
                                    Chassis.ComputeRotateWheels(sendW);
                                }

                                // Read only for the debug toast.
                                var realW = Chassis.GetCarSpeed().Vw;
                                if (DebugMode)
                                    Chronicle.Toast($"dTh:{dTh:0.0} pTh:{tangentOrientation:f2} carTh:{curOrientation:f2} " +
                                                    $"w:{nw:f2} sendW:{sendW:f2} realW:{realW:f2} fTN:{firstTurnN} ",
                                        "GeometricController-rot");
                            }
                            else
                            {
                                // Clamping keeps the cache lookup inside the route when the
                                // projection overshoots either end.
                                if (pd < 0)
                                    pd = 0;
                                if (pd > path.Length())
                                    pd = path.Length();

                                var curvature = new CurvatureInfo();
                                try
                                {
                                    // If the lookup throws, the default `CurvatureInfo` is used,
                                    // which has a speed limit of 2.
                                    curvature = QueryCurvatureInfo(seg, pd);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine($"msg:{e.Message}, stack:{e.StackTrace}");
                                }

                                var qrLoss = false;
                                // Reaching this point inside `FinishDistance` on a QR segment
                                // means the destination tag was not matched, because a match would
                                // have finished the segment above, so the cart is held at zero
                                // speed.
                                if (qrMode && currentRemainDistance < FinishDistance)
                                {
                                    sendSpeed = 0;
                                    Chronicle.Toast($"未检测到当前路径目标二维码:{dstTag}", "loseQr-stop");
                                    qrLoss = true;
                                }

                                if (qrMode) IsLoseQr?.Invoke(qrLoss);

                                if (PauseSend != null && PauseSend())
                                {
                                    Chassis.DriveStop();
                                    yield return true;
                                    continue;
                                }

                                // Keeps the sign of the speed while capping its magnitude by the
                                // curvature speed limit.
                                PerformGoing(Math.Sign(sendSpeed) * Math.Min(Math.Abs(sendSpeed), curvature.SpeedLimit),
                                    direction, displayRemainDistance, stopAndGo, remainPaths, curvature,
                                    coordinateSystem);

                                if (DebugMode)
                                {
                                    Chronicle.Toast($"s:{sendSpeed:0.00},dir:{direction},rd:{displayRemainDistance:0.0}," +
                                                    $"bias:{bias:0.0},sAg:{stopAndGo},notc:{notContinuousDistance:f2}",
                                        "Geo");
                                    Chronicle.Toast($"SpeedLimit:{curvature.SpeedLimit:f2} " +
                                                    $"CL:{curvature.SpeedLimitCurva:f2} {curvature.MaxCurva:f2} " +
                                                    $"DL:{curvature.SpeedLimitCurvaDiff:f2} {curvature.MaxDiff:f2}",
                                        "Geo-curvature");
                                }

                            }
                        }
                    }

                    if (DebugMode)
                    {
                        Chronicle.Toast($"{firstTurnN}", "firstTurnN");
                    }

                    path.Draw(painter);

                    // The same yield ends both the rotation cycles and the driving cycles.
                    yield return true;
                }
            }
        }

        /// <summary>
        /// Scales the margin above the target speed by (remaining / `SlowDistance`) raised to
        /// `SlowingPow`. For example, with 250 left, 1000, 0.5, speed 1.0 and target 0.2:
        /// sqrt(0.25) × 0.8 + 0.2 = 0.6.
        /// </summary>
        private void SlowDown(float remainDistance, float slowDownTargetSpeed, ref SpeedStruct speed)
        {
            var tempSpeed = ((float)Math.Pow(Math.Max(0, remainDistance) / SlowDistance, SlowingPow)) *
                            (speed.speed - slowDownTargetSpeed) +
                            slowDownTargetSpeed;

            // Never raises speed, which the formula would do when the target speed exceeds the
            // current one.
            if (Math.Abs(tempSpeed) > Math.Abs(speed.speed))
            {
                Chronicle.Log($"slowDownBug: remainDistance:{remainDistance} SlowDistance:{SlowDistance} " +
                              $"speed:{speed.speed} slowedSpeed:{tempSpeed}");
                tempSpeed = speed.speed;
            }

            speed.speed = tempSpeed;
        }

        /// <summary>
        /// Returns the curvature at a route distance measured from the start of segment 0, or false
        /// when that distance falls outside the route.
        /// </summary>
        private (bool ok, float pd) QueryCurvatureAtDistance(float distance)
        {
            var (f, seg, pos) = QueryTrackPosition(0, 0, distance);
            if (!f)
                return (false, 0);
            return (true, _paths[seg].QueryCurvature(pos));
        }

        /// <summary>
        /// Converts a segment index and a position within it into route distance, or -1 when the
        /// position lies outside the route.
        /// </summary>
        private float QueryDistance(int trackId, float position)
        {
            var (ok, nextTrackId, remainDistance) = QueryTrackPosition(trackId, position, 0);

            if (!ok)
                return -1;
            return _accumulatedDistance[nextTrackId] + remainDistance;
        }

        /// <summary>
        /// Maps to a cache index by floor(distance / 20); a distance of 1234 reads sample 61. A
        /// negative distance is treated as 0.
        /// </summary>
        private CurvatureInfo QueryCurvatureInfo(int trackId, float position)
        {
            var seconderyCalculateDistance = QueryDistance(trackId, position);
            if (seconderyCalculateDistance < 0)
            {
                Chronicle.Log(
                    $"QueryCurvatureInfo strange seg:{trackId} position:{position:f2} => distance:{seconderyCalculateDistance:f2}");
                seconderyCalculateDistance = 0;
            }

            var info = new CurvatureInfo();
            try
            {
                lock (this)
                {
                    // Locked because `AddTrack` can replace the array from another thread. Index
                    // errors are logged and rethrown to the caller.
                    info = _curvatureInfo[(int)Math.Floor(seconderyCalculateDistance / CurvatureResolution)];
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"tsts~~ error in QueryCurvatureInfo msg:{e.Message}, stack:{e.StackTrace}");
                throw;
            }
            return info;
        }
        /// <summary>
        /// Walks across segment boundaries. For example, with segments of 100 and 200, starting at
        /// (0, 80) and moving 50 overflows by 30, which gives (1, 30). Positions before segment 0
        /// or past the last segment return false.
        /// </summary>
        private (bool ok, int nextTrackId, float nextPosition) QueryTrackPosition(int trackId, float position, 
            float deltaPos)
        {
            var iTrack = trackId;
            var position_1 = position;
            while (true)
            {
                var len = _paths[iTrack].Length();
                var nextPos = position_1 + deltaPos;

                if (nextPos < 0)
                {
                    iTrack--;
                    if (iTrack < 0)
                        return (false, -1, -1f);

                    // Moving backward, whatever is left after reaching the start of this segment
                    // carries on from the end of the previous one.
                    deltaPos = Math.Sign(deltaPos) * (Math.Abs(deltaPos) - position_1);

                    position_1 = _paths[iTrack].Length();
                }
                else if (nextPos > len)
                {
                    iTrack++;
                    if (iTrack >= _nSeg)
                        return (false, -1, -1f);

                    deltaPos = Math.Sign(deltaPos) * (Math.Abs(deltaPos) - (len - position_1));
                    position_1 = 0;
                }
                else
                {
                    position_1 = nextPos;
                    break;
                }
            }

            return (true, iTrack, position_1);
        }
        /// <summary>
        /// Requires at least one segment. Rebuilds every table from the current `_paths`, reading
        /// curvature samples spaced 20 apart.
        /// </summary>
        private void UpdateCurvatureCache()
        {
            _accumulatedDistance = new float[_nSeg];
            for (var i = 1; i < _nSeg; i++)
                _accumulatedDistance[i] = _accumulatedDistance[i - 1] + _paths[i - 1].Length();
            _totalLength = _accumulatedDistance[_nSeg - 1] + _paths[_nSeg - 1].Length();

            // A total of 1010 gives 51 samples covering 0 to 1000. An exact multiple such as 1000
            // gets one extra sample, so the end point 1000 is included too.
            var nPieces = (int)Math.Ceiling(_totalLength / CurvatureResolution);
            if (_totalLength % CurvatureResolution == 0)
                nPieces++;

            _curvatureInfo = new CurvatureInfo[nPieces];
            _curvatureSum = new float[nPieces + 1];
            for (var i = 0; i < nPieces; i++)
            {
                _curvatureInfo[i] = new CurvatureInfo();
            }

            for (var i = 0; i < nPieces; i++)
            {
                var distance = i * CurvatureResolution;
                var tuple2 = QueryCurvatureAtDistance(distance);
                var ok = tuple2.ok;
                var cur = tuple2.pd;
                if (ok)
                {
                    _curvatureInfo[i].Current = cur;
                    _curvatureSum[i + 1] = _curvatureSum[i] + cur;

                    if (i != 0)
                    {
                        // The change in curvature over one 20 mm step.
                        _curvatureInfo[i].DiffForSteer = cur - _curvatureInfo[i - 1].Current;
                    }
                }
            }
            if (_curvatureInfo.Length > 1)
            {
                // Sample 0 has no predecessor, so it copies the change at sample 1.
                _curvatureInfo[0].DiffForSteer = _curvatureInfo[1].DiffForSteer;
            }


            // With defaults, 600 / 20 = 30 samples, so each entry holds the peak absolute
            // curvature over the next 600.
            var speedWindow = (int)(SpeedLookAhead / CurvatureResolution);
            var curArray = GetMaxSlidingWindow(_curvatureInfo.Select(p => Math.Abs(p.Current)).ToArray(), speedWindow);

            var speedDiffWindow = (int)((SpeedLookAheadCurveDiff + SpeedLookBackCurveDiff) / CurvatureResolution);
            var speedDiffBack = (int)((SpeedLookBackCurveDiff) / CurvatureResolution);
            var diffArray = _curvatureInfo.Select(p => Math.Abs(p.DiffForSteer)).ToArray();
            // Prefixing `speedDiffBack` zeros shifts the window: with defaults, the entry for
            // sample i spans samples i−10 through i+19, covering 200 behind and 400 ahead. Only
            // the first `nPieces` results are used.
            var diffArrayWindow = Enumerable.ToArray(Enumerable.Repeat(0f, speedDiffBack).Concat(diffArray));
            var diffArray2 = GetMaxSlidingWindow(diffArrayWindow, speedDiffWindow);

            var steerWindow = (int)(PowerSteeringLookAhead / CurvatureResolution);

            for (var i = 0; i < nPieces; i++)
            {
                // Averages `Current` over up to `steerWindow` samples ahead, shortened at the
                // route end, using the prefix sums.
                var end = Math.Min(i + steerWindow, nPieces);
                _curvatureInfo[i].Avg = (_curvatureSum[end] - _curvatureSum[i]) / (end - i);

                // Speed limited by maximum turn rate divided by peak curvature; 30 degrees is
                // about 0.524 rad, so a curvature of 1 gives about 0.52. The tiny epsilon avoids
                // division by zero on straight stretches.
                _curvatureInfo[i].SpeedLimitCurva = Math.Max(
                    (float)(MaxRotateSpeed / 180 * Math.PI) / (curArray[i] + 1e-12f), SpeedLimitCurveMin);

                // The square root of (max turn acceleration in radians × 0.02 / peak curvature
                // change). For example, 0.524 / 0.05 × 0.02 ≈ 0.209, whose square root is about
                // 0.46.
                _curvatureInfo[i].SpeedLimitCurvaDiff = Math.Max(
                    (float)(Math.Sqrt((MaxRotateAcc / 180f * Math.PI) / (diffArray2[i] + 1e-12f) * CurvatureResolution / 1000.0)), SpeedLimitCurveDiffMin);

                _curvatureInfo[i].SpeedLimit = Math.Min(_curvatureInfo[i].SpeedLimitCurva, _curvatureInfo[i].SpeedLimitCurvaDiff);


                _curvatureInfo[i].MaxDiff = diffArray2[i];
                _curvatureInfo[i].MaxCurva = curArray[i];
            }
        }

        /// <summary>
        /// Builds a segment of length `len` from (x, y) along heading `th` by transforming the
        /// local point (len, 0) into the frame given by that pose.
        /// </summary>
        public static LineSegment GetLine(float x, float y, float th, float len)
        {
            var (x2, y2, th2) = CommonMath.Transform2D(
                Tuple.Create<float, float, float>(x, y, th),
                Tuple.Create<float, float, float>(len, 0, 0)
            );
            return new LineSegment(new Vector2(x, y), new Vector2(x2, y2));
        }

        /// <summary>
        /// Returns, for each index i, the maximum of nums[i..i+k-1]. It keeps a deque of indices
        /// whose values fall from front to back, so each index is added and removed once. Example:
        /// [1,3,2,5,4] with k=2 gives [3,3,5,5,4]. The last k-1 entries take the maximum of the
        /// shortened window that remains. Output has the input's length only while k does not
        /// exceed it; k ≤ 0 or empty input gives an empty array.
        /// </summary>
        public static T[] GetMaxSlidingWindow<T>(T[] nums, int k) where T : IComparable<T>
        {
            if (nums == null || nums.Length == 0 || k <= 0)
                return new T[0];

            LinkedList<int> deque = new LinkedList<int>();
            List<T> list = new List<T>();
            for (int i = 0; i < nums.Length; i++)
            {
                // The window advances one index per step, so at most one stale front index needs
                // dropping.
                if (deque.Count > 0 && deque.First.Value < i - k + 1)
                {
                    deque.RemoveFirst();
                }
                // Smaller values can no longer be the maximum while index i is still in the
                // window; equal values are kept.
                while (deque.Count > 0 && nums[deque.Last.Value].CompareTo(nums[i]) < 0)
                {
                    deque.RemoveLast();
                }
                deque.AddLast(i);
                if (i >= k - 1)
                    list.Add(nums[deque.First.Value]);
            }

            for (int i = 0; i < k - 1; i++)
            {
                // Each pass shortens the final window by one from the front.
                var start = Math.Max(0, nums.Length - k + 1) + i;
                while (deque.Count > 0 && deque.First.Value < start)
                    deque.RemoveFirst();
                list.Add(deque.Count > 0 ? nums[deque.First.Value] : nums.Last());
            }

            return list.ToArray();
        }
        /// <summary>
        /// Wrapped in a struct so `SlowDown` can update the speed through `ref`.
        /// </summary>
        private struct SpeedStruct
        {
            public float speed;
        }
    }
    /// <summary>
    /// Holds the data for one 20 mm route sample. The default speed limits of 2 remain in use when
    /// a lookup fails.
    /// </summary>
    public class CurvatureInfo
    {
        public float Current = 0;
        public float MaxCurva = 0;
        public float Avg = 0;
        public float DiffForSteer = 0;
        public float MaxDiff = 0;
        public float SpeedLimitCurva = 2;
        public float SpeedLimitCurvaDiff = 2;
        public float SpeedLimit = 2;
    }
}
