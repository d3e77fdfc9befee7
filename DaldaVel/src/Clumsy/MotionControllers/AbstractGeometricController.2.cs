/*
 * Drives a vehicle along a chain of tracks by distance, heading and curvature. AddTrack and
 * UpdateTracks store the tracks under lock(this) and rebuild a curvature cache sampled every
 * CurvatureResolution units of accumulated distance. Track is an iterator that the caller advances
 * once per control tick. Each step reads the location, projects it onto the current track, sums
 * the remaining distance, applies slow-down near the end or at a sharp joint, and at first rotates
 * in place. After that it passes a speed capped by the cached curvature limit to the subclass
 * through PerformGoing. The track list and caches are shared between the adding methods and the
 * running iterator, so all of them are read and written under the same lock.
 */
using FundamentalLib;
using FundamentalLib.Utilities;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using LineSegment = ClumsyCore.Utilities.LineSegment;
using DaldaVel.Clumsy.Tracks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DaldaVel.Clumsy.MotionControllers
{
    /// <summary>
    /// Subclasses supply PerformGoing, which turns the speed, direction and curvature data chosen
    /// in Track into chassis commands.
    /// </summary>
    public abstract class AbstractGeometricController
    {
        //paths都转化为连续的小track，track的起点与终点在世界坐标系下绝对坐标

        /// <summary>
        /// 速度基础值
        /// </summary>
        public float BaseSpeed = 0;

        /// <summary>
        /// 动态路径
        /// </summary>
        private bool _dynamicPath = false;

        /// <summary>
        /// 一段距离内进行速度调整
        /// </summary>
        public float SlowDistance = 1000;
        /// <summary>
        /// 减速曲线的指数，s1.0为线性，s小则先落,s大则后落
        /// 所谓“s”型曲线，其意思是指：如果函数在它的整个变动过程中的速率是先递减而后递增，
        /// 图形也随之而划成一个“s”型的曲线
        /// </summary>
        public float SlowingPow = 0.5f;
        /// <summary>
        /// 作业完成的距离标准
        /// </summary>
        public float FinishDistance = 20;
        /// <summary>
        /// 作业完成的速度标准
        /// </summary>
        public float FinishSpeed = 0;

        /// <summary>
        /// 起步阶段角度偏移标准
        /// </summary>
        public float FirstThAccuracy = 999;

        /// <summary>
        /// 是否跳过开始的原地旋转
        /// </summary>
        public bool SkipInitialRotate = false;

        /// <summary>
        /// 回传角度变化阈值
        /// </summary>
        public float ThContinuousThreshold = 10;

        /// <summary>
        /// 小车起步阶段旋转速度
        /// </summary>
        public float FirstRotateSpeedFac = 1;
        /// <summary>
        /// 原地自转的速度上限
        /// </summary>
        public float FirstRotateMaxSpeed = 30;
        /// <summary>
        /// 小车起步阶段旋转加速度
        /// </summary>
        public float FirstRotateAcc = 20;
        /// <summary>
        /// 小车起步阶段旋转减速度
        /// </summary>
        public float FirstRotateDeAcc = 40;
        /// <summary>
        /// 角速度上限单位为度/秒
        /// </summary>
        public float MaxRotateSpeed = 30;
        /// <summary>
        /// 角加速度上限
        /// </summary>
        public float MaxRotateAcc = 30;

        /// <summary>
        /// 速度调整时，增加速度的加速度，可以理解为线速度的加速度
        /// </summary>
        public float SpeedAccPerSecond = 0.6f;
        /// <summary>
        /// 速度调整时，减少速度的加速度
        /// </summary>
        public float SpeedDeAccPerSecond = 0.8f;

        /// <summary>
        /// 非连续角度阈值
        /// </summary>
        public float NotContinuousAngle = 3;

        /// <summary>
        /// 动力转向取样前瞻距离[这个取多少是可以看车子的转弯行为是否自然调整]
        /// </summary>
        public float PowerSteeringLookAhead = 100;
        /// <summary>
        /// 曲率速度限制的前瞻取样距离[超远的路径根本不需要调整，反而影响转弯速度调整]
        /// </summary>
        public float SpeedLookAhead = 600;
        /// <summary>
        /// 转弯提前减速距离
        /// </summary>
        public float SpeedLookAheadCurveDiff = 400;
        /// <summary>
        /// 转弯提前减速后很可能还会弯的保持时间
        /// </summary>
        public float SpeedLookBackCurveDiff = 200;

        /// <summary>
        /// 曲率变化限制速度的最小值
        /// </summary>
        public float SpeedLimitCurveDiffMin = 0.2f;
        /// <summary>
        /// 曲率直接限制速度的最小值
        /// </summary>
        public float SpeedLimitCurveMin = 0.2f;

        public float SpecialCarBaisMax = 50f;
        public float SpecialCarThErrorMax = 5f;
        public float SpecialCarSpeedMin = 0.8f;

        public float BiasEnhanceByCurvatureFac;

        /// <summary>
        /// 加权最小二乘中的权重。指的是越远的点权重越小。
        /// 因为根据我们的直觉，距离当前较远的点，它的曲率本身就不大准
        /// 越接近1,对距离越大的惩罚越小。应该等于1.0
        /// </summary>
        public double RW = 1.0;

        /// <summary>
        /// 前馈速度
        /// </summary>
        public float FfFac = 1f;
        /// <summary>
        /// 保持前馈速度的距离。零时不起作用。
        /// </summary>
        public float DecayffDist = 100f;
        /// <summary>
        /// 速度衰减幂次。数值越大，前馈速度衰减越剧烈。
        /// </summary>
        public float DecayffPow = 0.8f;

        /// <summary>
        /// 每个时间点到上一个和当前点之间的距离方差，写进QTH对角线元素。
        /// </summary>
        public double QE = 10;
        /// <summary>
        /// 每米距离导致横向窗口多少的浮动。写进QTH对角线元素。
        /// </summary>
        public double QEDelta = 0.0;
        /// <summary>
        /// 就是角度的方差，写进QTH对角线元素。
        /// </summary>
        public double QTh = 3;
        /// <summary>
        /// 每米距离导致航向角带来多少的浮动。写进QTH对角线元素。
        /// </summary>
        public double QThDelta = 1;

        /// <summary>
        /// 手动急停
        /// </summary>
        public Func<bool> ClumsyControl = () => true;

        /// <summary>
        /// 是否开启多车同行
        /// </summary>
        public bool MultiVehicleSync = false;
        /// <summary>
        /// 多车同行模式下，传回
        /// </summary>
        public Action<float, float, float, Vector2, float> MultiVehicleSendMotion = null;
        /// <summary>
        /// 多车同行模式下叫，
        /// </summary>
        public Func<Location> MultiVehicleGetFleetPos = null;

        /// <summary>
        /// 是否暂停行驶
        /// </summary>
        public Func<bool> PauseSend = null;

        /// <summary>
        /// When set, the current track loop stops and Track keeps yielding true without sending
        /// drive commands until it is cleared. Clearing it then ends the enumeration without
        /// calling Finish or FininshAction.
        /// </summary>
        public bool BreakAndHold = false;

        /// <summary>
        /// 完成回调信号
        /// </summary>
        public Action FininshAction = null;

        public Action<int> SetMagnetChoose = null;

        /// <summary>
        /// Enables the on-screen toasts in Track that show distances, speeds and curvature limits
        /// each tick.
        /// </summary>
        public bool DebugMode = false;
        public bool DebugCurvature = false;
        /// <summary>
        /// Used for every drive command when OldChassis is false. A MultiWheelChassis also gets its
        /// origin bias set on each tick.
        /// </summary>
        public CommonUsage.Chassis.AbstractChassis Chassis;
        [Obsolete("Remove in the future! Remove when 014 is finished.")]
        public bool OldChassis = false;

        /// <summary>
        /// Receives the lateral distance to the path, the rotate-phase counter, the heading error,
        /// and the sample time. The heading error is passed as -1 while the in-place rotation is
        /// still running.
        /// </summary>
        public Action<float, float, float, DateTime> GetBiasAction;

        /// <summary>
        /// Receives the current track's length, the position along it and the sample time, once per
        /// tick.
        /// </summary>
        public Action<float, float, DateTime> GetPdAction;

        /// <summary>
        /// Number of tracks. It is kept equal to _paths.Count by both adding methods and is read on
        /// each pass of Track's loops.
        /// </summary>
        private int _nSeg = 0;
        /// <summary>
        /// Start distance of each track measured from the start of the first track. Entry 0 is
        /// always 0.
        /// </summary>
        private float[] _accumulatedDistance;

        private List<AbstractTrack> _paths = new List<AbstractTrack>();
        private List<string> _trackIds = new List<string>();
        /// <summary>
        /// One entry per CurvatureResolution units of total length, indexed by floor(distance /
        /// CurvatureResolution).
        /// </summary>
        private CurvatureInfo[] _curvatureInfo;
        /// <summary>
        /// Prefix sums of sampled curvature, one longer than _curvatureInfo. Entry i + 1 holds the
        /// sum of samples 0..i, so the average over a range is a single subtraction.
        /// </summary>
        private float[] _curvatureSum;
        /// <summary>
        /// Remaining length of the current track, rewritten on each tick of Track.
        /// </summary>
        private float currentRd = 0;
        /// <summary>
        /// Remaining length of the current track plus the full length of every later track, as of
        /// the last tick.
        /// </summary>
        private float _rd;

        /// <summary>
        /// Returns the tag currently seen. A result of -1 is ignored, so the last real tag is kept.
        /// </summary>
        public Func<int> CurTagGetFun;
        /// <summary>
        /// Sample spacing of the curvature cache, in the same distance units as track lengths.
        /// </summary>
        private const int CurvatureResolution = 20;

        /// <summary>
        /// Created when Track starts, cleared on each tick, then the current track is drawn into
        /// it.
        /// </summary>
        protected Painter painter;

        /// <summary>
        /// Throttles the multi-wheel diagnostic log in Track to one entry per 200 ms.
        /// </summary>
        private DateTime _trackDiagLastLog = DateTime.MinValue;

        /// <summary>
        /// Called on each tick of a QR track once the rotate phase is over. It passes true while
        /// the vehicle is held because the destination tag has not been seen.
        /// </summary>
        public Action<bool> IsLoseQr;

        /// <summary>
        /// 通知调用者是否进入轨迹
        /// </summary>
        public Action<bool> IsInQrTrack;

        /// <summary>
        /// Invoked only with false, once at the entry to each track.
        /// </summary>
        public Action<bool> IsInMagTrack;

        /// <summary>
        /// 拔些操作需要在终点前洗遍执行，不能用轨迹的 finish 信号，只能另创建一个信号
        /// </summary>
        public Func<bool> Interrupt;

        /// <summary>
        /// Used instead of Chassis when OldChassis is true. Three zeros are sent to stop.
        /// </summary>
        [Obsolete("Remove in the future! Remove when 014 is finished.")]
        public Action<float, float, float> MoveAction;

        /// <summary>
        /// 添加一段新的路径
        /// 
        /// 轨迹已结束时，此方法返回false。
        /// 
        /// </summary>
        /// <param name="track"></param>
        /// <param name="trackId"></param>
        /// <param name="blockAdding"></param>
        /// <returns></returns>
        public bool AddTrack(AbstractTrack track, string trackId = null, bool blockAdding = false)
        {
            // The same lock guards the reads in Track, so a track added mid-run is seen at the
            // next tick.
            lock (this)
            {
                Console.WriteLine($"*** AddTrack:{trackId}, block:{blockAdding}, ended:{_ended}");
                // Once _ended is set, either by a blocking add or by Track when little distance is
                // left, every further add is refused.
                if (_ended) return false;
                // A call with blockAdding true still adds its own track, but closes the list for
                // later calls.
                _ended = blockAdding;
                _paths.Add(track);
                _trackIds.Add(trackId);
                _nSeg++;
                var start = DateTime.Now;
                // The whole cache is rebuilt from the first track, so the cost grows with total
                // path length. The time taken is logged.
                UpdateCurvatureCache();
                var delta = (DateTime.Now - start).TotalMilliseconds;
                DLog.Log($"UpdateCurvatureCache time :{delta:f2} _curvature array length:{_curvatureInfo.Length} _totalLength:{_totalLength:f2} _paths:{_paths.Count} _nSeg:{_nSeg}", "MotionControl");
            }

            return true;
        }

        public bool UpdateTracks(List<AbstractTrack> tracks, List<string> ids = null)
        {
            lock (this)
            {
                // After the path has ended, a replacement is accepted only when Track was started
                // with dynamicPath.
                if (_ended && !_dynamicPath)
                    return false;

                try
                {
                    // The list is copied, so later changes to the caller's list do not reach the
                    // controller.
                    _paths = tracks.ToList();
                    // The ids are kept only when their count matches the tracks. Otherwise each id
                    // becomes an empty string.
                    _trackIds = (ids != null && ids.Count == tracks.Count) ? ids.ToList() : Enumerable.Repeat("", _paths.Count).ToList();
                    _nSeg = _paths.Count;
                    // An empty list makes the rebuild throw, because it reads index _nSeg - 1.
                    // That exception is caught below and reported as false, while _paths,
                    // _trackIds and _nSeg keep the values already assigned.
                    UpdateCurvatureCache();
                }
                catch (Exception ex)
                {
                    Hedingben.ToastText(ex.FormatEx(), "Geo-UpdateTracks");
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Set by AddTrack with blockAdding, or by Track once less than 30 units of total distance
        /// remain.
        /// </summary>
        private bool _ended = false;
        private float _totalLength = 0;

        /// <summary>
        /// 获得当前轨迹剩余距离
        /// </summary>
        /// <returns></returns>
        public float GetCurrentTrackRemainDistance()
        {
            return currentRd;
        }

        /// <summary>
        /// 获得剩余总距离
        /// </summary>
        /// <returns></returns>
        public float GetRemainDistance()
        {
            return _rd;
        }

        /// <summary>
        /// 跟踪生成器
        /// 
        /// 先计算剩余距离
        /// 根据轨迹类型，选择线性或角度变化
        /// 根据起点坐标在起点轨迹的先后，
        /// 
        /// 角度变化不根据动态规划进行解算，而是先直接旋转到轨迹切线，再由轨迹控制器开始运行
        /// 
        /// </summary>
        /// <param name="dynamicPath"></param>
        /// <param name="coordinateSystem"></param>
        /// <returns></returns>
        public IEnumerable<bool> Track(bool dynamicPath = false, CoordinateSystem coordinateSystem = CoordinateSystem.Timg)
        {
            // Track only supports a real coordinate system. Only Timg reads an actual vehicle
            // location.
            if (coordinateSystem == CoordinateSystem.Unspecified)
                throw new Exception("this shit doesn't make sense!");
            // Stored so that UpdateTracks can keep replacing tracks after the path has ended.
            _dynamicPath = dynamicPath;
            // In dynamic mode it waits, yielding each tick, until a first track arrives. Without
            // dynamic mode and with no tracks, the loop below does not run and enumeration ends
            // without FininshAction unless BreakAndHold is set.
            while (dynamicPath && _nSeg == 0)
            {
                yield return true;
            }

            // The painter flag is true only for Timg.
            painter = ClumsyCore.UI.GetPainter(
                "GeometricController-painter",
                coordinateSystem == CoordinateSystem.Timg);

            // Counts ticks whose heading error is below FirstThAccuracy. Rotation in place runs
            // until it reaches 10. Starting at 10 skips that phase. The count carries across
            // tracks and is reset to 0 only when a track ends in a stop-and-go.
            var firstTurnN = SkipInitialRotate ? 10 : 0;
            // spendTime is the wall time between successive ticks. It scales the rotation ramp, so
            // the caller's tick rate directly sets how fast the rotate speed changes.
            var lastTime = DateTime.Now;
            float spendTime = 0f;
            // _nSeg is re-read on each pass, so tracks added while running are followed in order.
            for (var seg = 0; seg < _nSeg; seg++)
            {
                DLog.Log($"AbstractGeometricController enters track {_trackIds[seg]}" +
                    $",DirectionBias:{_paths[seg].CarDirectionBias}", "MotionControl");
                // These flags are reset when a track is entered. Once isSmallPath or isFinalStop
                // is set during a track, it stays set for the rest of that track.
                bool stopAndGo = false;
                bool isFinalStop = false;
                bool isSmallPath = false;

                bool isQrTrack = false;
                // curTag starts at -2 and dstTag at -1, so the two cannot match before a QR track
                // supplies a destination and a tag has been seen.
                int curTag = -2;
                int dstTag = -1;
                int srcTag = -1;

                var path = _paths[seg];
                if (path is QrLineTrack)
                {
                    isQrTrack = true;
                    dstTag = ((QrLineTrack)path).DstTag;
                    srcTag = ((QrLineTrack)path).SrcTag;
                    DLog.Log($"AbstractGeometricController enters qrtTack srcTag:{srcTag} dstTag:{dstTag}", "MotionControl");
                }
                IsInQrTrack?.Invoke(isQrTrack);
                IsInMagTrack?.Invoke(false);

                // Start is invoked once when a track is entered, before its first tick.
                path.Start?.Invoke();
                //sent rotate speed
                float sendRotateSpeed = 0;
                // Leaves by break when the track end is reached, by yield break when the whole
                // path is finished, or when BreakAndHold is set.
                for (; !BreakAndHold;)
                {
                    lock (this)
                    {
                        // A shorter replacement list from UpdateTracks moves the loop onto its last track.
                        if (seg >= _nSeg)
                            seg = _nSeg - 1;
                        // Re-read on each tick because UpdateTracks may have swapped the list.
                        path = _paths[seg];
                    }
                    var now = DateTime.Now;
                    spendTime = (float)(now - lastTime).TotalSeconds;
                    lastTime = now;

                    if (isQrTrack)
                    {
                        var tag = CurTagGetFun();
                        if (tag != -1)
                            curTag = tag;
                        DLog.Log($"srcTag:{srcTag} dstTag:{dstTag} _ctag:{tag} curTag:{curTag}", "MotionControl");
                    }

                    painter.Clear();

                    // In Timg, the fleet position is used when MultiVehicleSync is on, otherwise
                    // the cart location. Any other system uses a freshly constructed Location.
                    var loc = coordinateSystem == CoordinateSystem.Timg ?
                              (MultiVehicleSync ? MultiVehicleGetFleetPos.Invoke() : DetourInterface.getCartLocation())
                            : new Location();
                    var stepPoint4m = new Vector2((float)loc.x, (float)loc.y);
                    var th = (float)CommonMath.RoundTh(loc.th);
                    //give方向也结合路径方向
                    var tracesTh = GetMotionDirectionTh(th, path.CarDirectionBias);

                    var op = new SpeedOperation
                    {
                        speed = BaseSpeed
                    };

                    // With OldChassis the base speed is used without the chassis cap.
                    if (!OldChassis)
                        op.speed = System.Math.Min(op.speed, Chassis.MaxSpeed);

                    // From the tuple, Item2 is the tangent heading at the projection, Item3 the
                    // lateral distance and Item4 the position along the track.
                    var tup = path.QueryTangentPoint(stepPoint4m);

                    var pathTangent = tup.Item2;
                    var disToPath = tup.Item3;
                    var positionOnPath = tup.Item4;

                    var dTh = CommonMath.ThDiff(pathTangent, tracesTh);

                    // NaN values are only logged. The tick continues with them.
                    if (float.IsNaN(dTh) || float.IsNaN(disToPath))
                        DLog.Log($"dTh:{dTh} carBias:{disToPath} location:{loc.x},{loc.y}{loc.th}" +
                            $" pathid:{_trackIds[seg]} pathTangent:{pathTangent} CarDirectionBias：{path.CarDirectionBias} " +
                            $"src:({path.Src.X},{path.Src.Y}) dst:({path.Dst.X},{path.Dst.Y})", "MotionControl");

                    if (MultiVehicleSync)
                    {
                        // The field is overwritten, so in multi-vehicle mode any heading error
                        // below 999 counts toward ending the rotation, from this tick on.
                        FirstThAccuracy = 999f;
                    }
                    else if (Chassis is MultiWheelChassis multiWheelChassis)
                    {
                        var chassisDirection = GetDriveDirection(path.CarDirectionBias);
                        multiWheelChassis.SetOriginBias(0f, 0f, GetMultiWheelOriginBiasTh(path.CarDirectionBias, chassisDirection));
                    }

                    // Logged at most every 200 ms for multi-wheel chassis, comparing the expected
                    // body heading and wheel direction with the measured pose.
                    if (Chassis is MultiWheelChassis && (DateTime.Now - _trackDiagLastLog).TotalMilliseconds >= 200)
                    {
                        _trackDiagLastLog = DateTime.Now;
                        var diagDirection = GetDriveDirection(path.CarDirectionBias);
                        var expectedBodyTh = GetDesiredBodyDirectionTh(pathTangent, path.CarDirectionBias);
                        var wheelDirection = GetMultiWheelMotionWheelDirection(path.CarDirectionBias, diagDirection);
                        var originBiasTh = GetMultiWheelOriginBiasTh(path.CarDirectionBias, diagDirection);
                        DLog.Log($"TrackLoop track:{_trackIds[seg]} cart:({loc.x:F1},{loc.y:F1},{th:F1}) " +
                            $"pathTangent:{pathTangent:F1} carDirectionBias:{path.CarDirectionBias:F1} " +
                            $"motionTh:{tracesTh:F1} expectedBodyTh:{expectedBodyTh:F1} " +
                            $"bodyErr:{CommonMath.ThDiff(expectedBodyTh, th):F1} motionErr:{dTh:F1} " +
                            $"driveDirection:{diagDirection} wheelDirection:{wheelDirection:F1} originBiasTh:{originBiasTh:F1} " +
                            $"bias:{disToPath:F1} pd:{positionOnPath:F1} currentRemain:{path.Length() - positionOnPath:F1}",
                            "MultiWheelGoDiag");
                    }

                    var actionTime = DateTime.Now;
                    GetBiasAction?.Invoke(disToPath, firstTurnN, firstTurnN < 10 ? -1f : dTh, actionTime);
                    GetPdAction?.Invoke(path.Length(), positionOnPath, actionTime);

                    // A QR track also needs the last seen tag to equal its destination tag before
                    // its end counts as reached.
                    currentRd = path.Length() - positionOnPath;
                    var reachedEnd = isQrTrack
                        ? currentRd < FinishDistance && curTag == dstTag
                        : currentRd < FinishDistance;

                    // rd adds the remainder of this track and the full length of each later one.
                    // notc records the distance to the first joint, searched only while rd is
                    // under SlowDistance, where the direction bias or the tangent jumps by more
                    // than NotContinuousAngle. Example: with 300 left here, the next track 500
                    // long and SlowDistance 1000, a sharp joint at the end of this track gives
                    // notc = 300.
                    float rd = 0f;
                    float notc = -1f;
                    bool finished;
                    List<AbstractTrack> remainTracks = null;
                    lock (this)
                    {
                        for (var i = seg; i < _nSeg; i++)
                        {
                            if (i == seg)
                                rd += currentRd;
                            else
                                rd += _paths[i].Length();

                            if (i != _nSeg - 1 && rd < SlowDistance && notc < 0)
                            {
                                var currentPath = _paths[i];
                                var nextPath = _paths[i + 1];
                                if (System.Math.Abs(CommonMath.ThDiff(nextPath.CarDirectionBias, currentPath.CarDirectionBias)) > NotContinuousAngle
                                    || System.Math.Abs(CommonMath.ThDiff(nextPath.TangentSrc, currentPath.TangentDst)) > NotContinuousAngle)
                                    notc = rd;
                                if (DebugMode)
                                    Hedingben.ToastText($"rd:{rd:0.0},delta:{_paths[i].Length():0.0},ncd:{notc:0.0}," +
                                        $"nP null:{nextPath == null}" +
                                        $"nC:{nextPath?.CarDirectionBias},cC:{currentPath.CarDirectionBias}," +
                                        $"nT:{nextPath?.TangentSrc},cT:{currentPath.TangentDst}",
                                        $"Geo-rd&ncd-{i}");
                            }
                        }

                        _rd = rd;
                        // Below 30 units of total remaining distance, AddTrack refuses further
                        // tracks.
                        if (rd < 30)
                            _ended = true;

                        // The copy of the remaining tracks is only built when it will be passed to
                        // PerformGoing.
                        finished = rd <= FinishDistance;
                        if (!finished)
                            remainTracks = _paths.Where((p, index) => index >= seg).ToList();
                    }

                    // Whole path finished. It stops the chassis, calls Finish on this track and on
                    // every later one, even ones never driven, then raises FininshAction and ends
                    // the enumeration.
                    if (finished)
                    {
                        if (OldChassis)
                            MoveAction(0, 0, 0);
                        else
                            Chassis.DriveStop();

                        if (seg != _nSeg - 1)
                            DLog.Log("suspicious paths. too short?", "MotionControl");

                        for (var i = seg; i <= _nSeg - 1; i++)
                        {
                            DLog.Log($"AbstractGeometricController leaves track {_trackIds[i]}, call Finish()", "MotionControl");
                            _paths[i].Finish?.Invoke();
                            DLog.Log($"AbstractGeometricController called Finish() after leaving track {_trackIds[i]}", "MotionControl");
                        }

                        Hedingben.ToastText("calling FininshAction", "AbstractGeo-Fin");
                        FininshAction?.Invoke();
                        yield break;
                    }

                    // A sharp joint within SlowDistance makes the slow-down aim at that joint
                    // instead of the path end.
                    var slowForNotContinuous = notc > 0 && notc < SlowDistance;
                    if (rd < SlowDistance || slowForNotContinuous)
                        ApplySlowDown(slowForNotContinuous ? notc : rd, FinishSpeed, ref op);

                    var isLastSlowing = rd < SlowDistance && seg == _nSeg - 1;
                    // notc equals currentRd when the sharp joint is the end of this track. The
                    // 2-unit tolerance covers float rounding and tracks shorter than 2 units.
                    var reachNotContinuous = notc > 0 && System.Math.Abs(notc - currentRd) < 2;
                    if (reachNotContinuous)
                    {
                        stopAndGo = true;
                        isSmallPath = true;
                    }
                    if (isLastSlowing)
                    {
                        stopAndGo = true;
                        isFinalStop = true;
                    }
                    // stopAndGo stays true only while one of the two conditions holds for this
                    // track.
                    if (!isSmallPath && !isLastSlowing)
                        stopAndGo = false;

                    if (reachedEnd)
                    {
                        // A stop-and-go ending restarts the in-place rotation on the next track.
                        // Otherwise the next track starts driving at once if the counter already
                        // reached 10.
                        if (stopAndGo)
                            firstTurnN = 0;
                        DLog.Log($"track {_trackIds[seg]} stopAndGo:{stopAndGo}", "MotionControl");
                        DLog.Log($"AbstractGeometricController leaves track {_trackIds[seg]}, call Finish()", "MotionControl");
                        DLog.Log($"currentRd:{currentRd:f2} curTag:{curTag} dstTag:{dstTag}", "MotionControl");
                        path.Finish?.Invoke();
                        DLog.Log($"AbstractGeometricController called Finish() after leaving track {_trackIds[seg]}", "MotionControl");
                        break;
                    }

                    // When ClumsyControl returns false, the speed becomes zero but the tick still
                    // goes through PerformGoing.
                    var control = ClumsyControl() ? 1f : 0f;
                    // A track Speed of zero or below means the track sets no limit of its own.
                    var motionSpeed = System.Math.Min(path.Speed > 0 ? path.Speed : 9999999f, op.speed) * control;
                    var driveDirection = GetDriveDirection(path.CarDirectionBias);

                    // The counter is not reset when the error grows again, so the 10 counted ticks
                    // need not be consecutive.
                    if (System.Math.Abs(dTh) < FirstThAccuracy)
                        firstTurnN++;

                    if (firstTurnN < 10)
                    {
                        // Target rate is the heading error times FirstRotateSpeedFac, clamped to
                        // FirstRotateMaxSpeed with the sign kept. The sent rate then moves toward
                        // it by at most the acceleration times spendTime, using FirstRotateAcc
                        // while the target exceeds the current rate and FirstRotateDeAcc
                        // otherwise. Example: error 50, factor 1, cap 30 gives a target of 30.
                        // From 0 with FirstRotateAcc 20 and a 0.1 s tick, 2 is sent.
                        var w = System.Math.Min(System.Math.Abs(dTh * FirstRotateSpeedFac), FirstRotateMaxSpeed)
                                * System.Math.Sign(dTh * FirstRotateSpeedFac);
                        var wSign = System.Math.Sign(w - sendRotateSpeed);
                        var rotateAcc = System.Math.Abs(w) > System.Math.Abs(sendRotateSpeed) ? FirstRotateAcc : FirstRotateDeAcc;
                        sendRotateSpeed += wSign * System.Math.Min(System.Math.Abs(w - sendRotateSpeed), rotateAcc * spendTime);

                        if (OldChassis)
                        {
                            MoveAction(12345f, 0f, sendRotateSpeed);
                        }
                        else
                        {
                            if (Chassis is MultiWheelChassis rotatingChassis)
                                rotatingChassis.SetOriginBias(0f, 0f, GetMultiWheelOriginBiasTh(path.CarDirectionBias, driveDirection));
                            else
                                Chassis.DirectionAngle = path.CarDirectionBias;
                            Chassis.ComputeRotateWheels(sendRotateSpeed);
                        }

                        // The measured rotation rate is only shown in debug output.
                        var realW = Chassis.GetCarSpeed(true).Vw;
                        if (DebugMode)
                            Hedingben.ToastText($"dTh:{dTh:0.0} pTh:{pathTangent:f2} carTh:{tracesTh:f2} w:{w:f2} " +
                                $"sendW:{sendRotateSpeed:f2} realW:{realW:f2} fTN:{firstTurnN} ", "GeometricController-rot");
                    }
                    else
                    {
                        // Clamped so the curvature lookup stays inside this track's span of the
                        // cache.
                        if (positionOnPath < 0)
                            positionOnPath = 0;
                        if (positionOnPath > path.Length())
                            positionOnPath = path.Length();

                        // If the lookup throws, the default CurvatureInfo is used for this tick.
                        var curvatureInfo = new CurvatureInfo();
                        try
                        {
                            curvatureInfo = QueryCurvatureInfo(seg, positionOnPath);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("msg:" + e.Message + ", stack:" + e.StackTrace);
                        }

                        var isLoseQr = false;
                        // The track end has not counted as reached, so near the end of a QR track
                        // this means the destination tag was not seen. The vehicle is held at zero
                        // speed and a toast is shown.
                        if (isQrTrack && currentRd < FinishDistance)
                        {
                            motionSpeed = 0;
                            Hedingben.ToastText($"未检测到当前路径目标二维码:{dstTag}", "loseQr-stop");
                            isLoseQr = true;
                        }

                        if (isQrTrack)
                            IsLoseQr?.Invoke(isLoseQr);

                        // While paused, the chassis is stopped and PerformGoing is skipped for
                        // this tick.
                        if (PauseSend != null && PauseSend())
                        {
                            this.Chassis.DriveStop();
                            yield return true;
                        }
                        else
                        {
                            // The signed speed keeps its direction, while its size is capped by
                            // the curvature limit sampled at the current global distance.
                            PerformGoing(
                                System.Math.Sign(motionSpeed) * System.Math.Min(System.Math.Abs(motionSpeed), curvatureInfo.SpeedLimit),
                                driveDirection,
                                rd,
                                stopAndGo,
                                remainTracks,
                                curvatureInfo,
                                coordinateSystem);
                            if (DebugMode)
                            {
                                Hedingben.ToastText($"s:{motionSpeed:0.00},dir:{driveDirection},rd:{rd:0.0}," +
                                    $"bias:{disToPath:0.0},sAg:{stopAndGo},notc:{notc:f2}", "Geo");
                                Hedingben.ToastText($"SpeedLimit:{curvatureInfo.SpeedLimit:F2}" +
                                    $" CL[{curvatureInfo.SpeedLimitCurva:F2}, M:{curvatureInfo.MaxCurva:F2}]," +
                                    $" DL[{curvatureInfo.SpeedLimitCurvaDiff:F2}, M{curvatureInfo.MaxDiff:F2}]",
                                    "Geo-curvature");
                            }
                        }
                    }

                    if (DebugMode)
                        Hedingben.ToastText($"{firstTurnN}", "firstTurnN");
                    path.Draw(painter);
                    yield return true;
                }

                // Ends the track sequence without calling Finish or FininshAction.
                if (BreakAndHold)
                    break;
            }

            while (BreakAndHold)
                yield return true;
        }

        protected static float GetMotionDirectionTh(float carBodyTh, float carDirectionBias)
        {
            return (float)CommonMath.ThDiff(carBodyTh, carDirectionBias);
        }

        /// <summary>
        /// Body heading that puts the track's direction bias onto the path tangent, normalised by
        /// RoundTh.
        /// </summary>
        protected static float GetDesiredBodyDirectionTh(float pathTangent, float carDirectionBias)
        {
            return (float)CommonMath.RoundTh(pathTangent + carDirectionBias);
        }

        /// <summary>
        /// Returns -1, meaning reverse, when the bias is more than 90 degrees from 0. Example: a
        /// bias of 180 gives -1, and a bias of 45 gives 1.
        /// </summary>
        protected static int GetDriveDirection(float carDirectionBias)
        {
            var bias = CommonMath.ThDiff(0f, carDirectionBias);
            return System.Math.Abs(bias) > 90f ? -1 : 1;
        }

        /// <summary>
        /// Measures the bias from 180 when reversing and from 0 otherwise, so only the remainder is
        /// left for the wheels to steer.
        /// </summary>
        protected static float GetMultiWheelMotionWheelDirection(float carDirectionBias, int direction)
        {
            return (float)CommonMath.ThDiff(direction < 0 ? 180f : 0f, carDirectionBias);
        }

        protected static float GetMultiWheelOriginBiasTh(float carDirectionBias, int direction)
        {
            return (float)CommonMath.ThDiff(0f, GetMultiWheelMotionWheelDirection(carDirectionBias, direction));
        }

        /// <summary>
        /// Walks from a position on one track by deltaPos, crossing into the previous or next
        /// tracks as needed, and fails when it runs past either end of the list. A position exactly
        /// equal to a track's length stays on that track. Example: lengths 100 and 200, start (0,
        /// 80), delta 50 gives 130 &gt; 100. It moves to track 1 with delta 30 and position 0, then
        /// returns (true, 1, 30).
        /// </summary>
        private (bool success, int index, float position) QueryTrackPosition(int trackId, float position, float deltaPos)
        {
            var trackIndex = trackId;
            while (true)
            {
                var trackLength = _paths[trackIndex].Length();
                var delta = position + deltaPos;
                if (delta < 0)
                {
                    trackIndex -= 1;
                    if (trackIndex < 0)
                        return (false, -1, -1);

                    // Removes the part of the step already used on this track. Example: position
                    // 10 with delta -30 leaves -20, which is measured back from the end of the
                    // previous track.
                    deltaPos = System.Math.Sign(deltaPos) * (System.Math.Abs(deltaPos) - position);
                    position = _paths[trackIndex].Length();
                }
                else if (delta > trackLength)
                {
                    trackIndex += 1;
                    if (trackIndex >= _nSeg)
                        return (false, -1, -1);

                    deltaPos = System.Math.Sign(deltaPos) * (System.Math.Abs(deltaPos) - (trackLength - position));
                    position = 0;
                }
                else
                {
                    position = delta;
                    break;
                }
            }

            return (true, trackIndex, position);
        }

        /// <summary>
        /// Converts a track-local position into distance from the start of the first track. It
        /// returns -1 if the position is off the path.
        /// </summary>
        private float QueryDistance(int trackId, float position)
        {
            var (success, index, pos) = QueryTrackPosition(trackId, position, 0);
            if (!success)
                return -1;

            return _accumulatedDistance[index] + pos;
        }

        /// <summary>
        /// Reads the cached entry for the sample at or before the position. Example: a global
        /// distance of 45 reads index 2. A failed conversion is logged and treated as distance 0.
        /// An index past the cache is rethrown after logging, and Track catches it.
        /// </summary>
        private CurvatureInfo QueryCurvatureInfo(int trackId, float position)
        {
            var distance = QueryDistance(trackId, position);
            if (distance < 0)
            {
                DLog.Log($"***QueryCurvatureInfo strange seg:{trackId} position:{position:f2} => distance:{distance:f2}", "MotionControl");
                distance = 0;
            }
            CurvatureInfo res = new CurvatureInfo();
            try
            {
                lock (this)
                {
                    res = _curvatureInfo[(int)System.Math.Floor(distance / CurvatureResolution)];
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("tsts~~ error in QueryCurvatureInfo msg:" + e.Message + ", stack:" + e.StackTrace);
                throw;
            }
            return res;
        }

        /// <summary>
        /// Maps a global distance onto its track and asks that track for the curvature at the local
        /// position.
        /// </summary>
        private (bool success, float curvature) QueryCurvature(float distance)
        {
            var (success, trackIndex, pos) = QueryTrackPosition(0, 0, distance);
            if (!success)
                return (false, 0);

            return (true, _paths[trackIndex].QueryCurvature(pos));
        }

        /// <summary>
        /// Rebuilds every cache from scratch. It is called only from AddTrack and UpdateTracks
        /// while they hold the lock.
        /// </summary>
        private void UpdateCurvatureCache()
        {
            _accumulatedDistance = new float[_nSeg];
            for (int trackId = 1; trackId < _nSeg; trackId++)
                _accumulatedDistance[trackId] = _accumulatedDistance[trackId - 1] + _paths[trackId - 1].Length();
            _totalLength = _accumulatedDistance[_nSeg - 1] + _paths[_nSeg - 1].Length();

            // When the total length is an exact multiple, one extra sample is added so there is
            // one exactly at the path end. Example: a total of 100 gives 6 samples at 0..100, and
            // a total of 110 gives 6 samples at 0..100.
            var nItems = (int)System.Math.Ceiling(_totalLength / CurvatureResolution);
            if (_totalLength % CurvatureResolution == 0) nItems++;
            _curvatureInfo = new CurvatureInfo[nItems];
            _curvatureSum = new float[nItems + 1];
            for (var i = 0; i < nItems; i++)
                _curvatureInfo[i] = new CurvatureInfo();

            for (int i = 0; i < nItems; i++)
            {
                var distance = i * CurvatureResolution;
                var (success, curva) = QueryCurvature(distance);

                if (!success)
                    continue;

                _curvatureInfo[i].Current = curva;
                _curvatureSum[i + 1] = _curvatureSum[i] + curva;
                // Backward difference between adjacent samples. Sample 0 has no predecessor and
                // copies sample 1's value below.
                if (i != 0)
                    _curvatureInfo[i].DiffForSteer = (curva - _curvatureInfo[i - 1].Current);
            }

            if (_curvatureInfo.Length > 1)
                _curvatureInfo[0].DiffForSteer = _curvatureInfo[1].DiffForSteer;

            // Window in samples: 600 / 20 gives 30, so each entry sees the largest absolute
            // curvature over the next 30 samples.
            var lookAheadRane = (int)(SpeedLookAhead / CurvatureResolution);
            //计算是否存在前方弯道
            var curvatureMaxed = GetMaxSlidingWindow(_curvatureInfo.Select(p => System.Math.Abs(p.Current)).ToArray(), lookAheadRane);

            // Padding the front with lookAheadDiffRane2 zeros shifts the forward window back.
            // Entry i then covers the original samples from i - 10 to i + 19 with the default
            // values, so changes just passed still count. The result is longer than nItems, and
            // only the first nItems entries are read.
            var lookAheadDiffRane = (int)((SpeedLookAheadCurveDiff + SpeedLookBackCurveDiff) / CurvatureResolution);
            var lookAheadDiffRane2 = (int)(SpeedLookBackCurveDiff / CurvatureResolution);

            //只计算一阶差分，很容易被前方的曲率变化影响，所以要加上后方的曲率变化
            var curvatureDiffForSteer = _curvatureInfo.Select(p => System.Math.Abs(p.DiffForSteer)).ToArray();
            var curvatureForward = Enumerable.Repeat(0f, lookAheadDiffRane2).ToArray();
            var curvatureDiffForSteer2 = curvatureForward.Concat(curvatureDiffForSteer).ToArray();
            var curvatureForwardMaxed = GetMaxSlidingWindow(curvatureDiffForSteer2, lookAheadDiffRane);

            // Avg at each sample is the mean curvature over the next PowerSteeringLookAhead / 20
            // samples, taken from the prefix sums and shortened near the path end.
            var powerSteeringLookAhead = (int)(PowerSteeringLookAhead / CurvatureResolution);
            for (int index = 0; index < nItems; index++)
            {
                var next = System.Math.Min(index + powerSteeringLookAhead, nItems);
                _curvatureInfo[index].Avg = (_curvatureSum[next] - _curvatureSum[index]) / (next - index);
                // The angular speed cap in rad/s divided by the largest curvature ahead gives the
                // speed at which the turn rate hits the cap. Example: 30 deg/s is 0.5236 rad/s, so
                // a curvature of 1.0 limits the speed to about 0.52. The 1e-12 keeps straight
                // stretches from dividing by zero, and SpeedLimitCurveMin sets the floor.
                _curvatureInfo[index].SpeedLimitCurva = System.Math.Max(
                    (float)(MaxRotateSpeed / 180f * System.Math.PI) / (curvatureMaxed[index] + 1e-12f), SpeedLimitCurveMin);
                // Speed limit from the angular acceleration cap: the turn rate changes by v² times
                // the curvature change per metre, which is the windowed maximum change per sample
                // over CurvatureResolution/1000 m, so v = sqrt(acc / rate). The result is never
                // below SpeedLimitCurveDiffMin.
                _curvatureInfo[index].SpeedLimitCurvaDiff = System.Math.Max(
                    (float)System.Math.Sqrt((MaxRotateAcc / 180f * System.Math.PI) / (curvatureForwardMaxed[index] + 1e-12f) * CurvatureResolution / 1000.0), SpeedLimitCurveDiffMin);
                _curvatureInfo[index].SpeedLimit = System.Math.Min(
                    _curvatureInfo[index].SpeedLimitCurva, _curvatureInfo[index].SpeedLimitCurvaDiff);
                _curvatureInfo[index].MaxDiff = curvatureForwardMaxed[index];
                _curvatureInfo[index].MaxCurva = curvatureMaxed[index];
            }
        }

        private void ApplySlowDown(float remainDistance, float slowDownTargetSpeed, ref SpeedOperation operation)
        {
            // Scales the speed gap to the target by (remaining / SlowDistance) raised to
            // SlowingPow, with negative distances treated as 0. Example: SlowDistance 1000, 250
            // left and power 0.5 give a factor of 0.5, so a speed of 1.0 with target 0 becomes
            // 0.5.
            var speedChange = (float)System.Math.Pow(System.Math.Max(0, remainDistance) / SlowDistance, SlowingPow)
                * (operation.speed - slowDownTargetSpeed) + slowDownTargetSpeed;
            // A result larger in magnitude than the input is logged and the input speed is kept,
            // so this step never raises the speed.
            if (System.Math.Abs(speedChange) > System.Math.Abs(operation.speed))
            {
                DLog.Log($"slowDownBug: remainDistance:{remainDistance} SlowDistance:{SlowDistance} speed:{operation.speed} slowedSpeed:{speedChange}", "MotionControl");
                speedChange = operation.speed;
            }
            operation.speed = speedChange;
        }

        /// <summary>
        /// Called once per driving tick after the rotate phase. remainTracks holds the current
        /// track and all later ones, and remainDistance is the total still to drive.
        /// </summary>
        protected abstract void PerformGoing(float sendSpeed, int direction, float remainDistance,
            bool stopAndGo, List<AbstractTrack> remainTracks, CurvatureInfo curvature, CoordinateSystem coordinateSystem);

        /// <summary>
        /// Wraps the speed so the slow-down step can change it by reference.
        /// </summary>
        private struct SpeedOperation
        {
            public float speed;
        }

        /// <summary>
        /// Builds a segment of length len that starts at (x, y) and points along heading th, with
        /// the end point placed by Transform2D.
        /// </summary>
        public static LineSegment GetLine(float x, float y, float th, float len)
        {
            var p1 = CommonMath.Transform2D(Tuple.Create(x, y, th), Tuple.Create(len, 0.0f, 0.0f));

            return new LineSegment(new Vector2(x, y), new Vector2(p1.Item1, p1.Item2));
        }
        /// <summary>
        /// Returns, for each index j, the maximum of nums[j..j+k-1], so the window looks forward.
        /// The trailing slots hold the maximum of the shorter window up to the end, so the result has
        /// the same length as the input. Example: [1,3,2,5] with k=2 gives [3,3,5,5]. A null or empty input,
        /// or k &lt;= 0, gives an empty array.
        /// </summary>
        public static T[] GetMaxSlidingWindow<T>(T[] nums, int k) where T : IComparable<T>
        {
            // Returns an empty array for a null or empty input or a non-positive window.
            if (!(nums != null && nums.Length != 0 && k > 0))
                return new T[0];

            // 注意：最内部使用的类型是int，而不是T
            LinkedList<int> indexQueue = new LinkedList<int>();
            // The deque holds indices whose values do not increase from front to back, so the
            // front is always the maximum of the current window. Equal values are kept.
            List<T> ret = new List<T>();

            for (int i = 0; i < nums.Length; ++i)
            {
                // 卫语句：防止“过期”
                if (indexQueue.Count > 0 && indexQueue.First.Value < i - k + 1)
                {
                    indexQueue.RemoveFirst();
                }

                // 为什么需要这个while循环？可以反证
                // 假设删掉这个while循环
                // 那么加入某个新元素的时候，indexQueue.Last所引用的值并不一定比新元素小
                // 那么在得到indexQueue.First的引用所指元素作为“当前最大值”的时候，不就出问题了吗？
                // 现在的情形是，只要nums[i]“既生瑜何生亮”，都会把以前的“瑜”（indexQueue.Last引用）扔掉——充分利用了序列单调这一性质
                while (indexQueue.Count > 0 && nums[indexQueue.Last.Value].CompareTo(nums[i]) < 0)
                {
                    indexQueue.RemoveLast();
                }

                // 理论上到此可以将i入队
                indexQueue.AddLast(i);

                // i要从哪里开始，才能保证“窗口”长度至少为k？
                // 这个循环条件是i<k-1?i-k+1=i-(k-1)
                // 实际上是在确保“未形成窗口前，不急着记录答案区间”
                if (i >= k - 1)
                {
                    ret.Add(nums[indexQueue.First.Value]);
                }
            }
            // The trailing entries keep the output length equal to nums.Length, because callers index the
            // result by sample position.
            for (int j = ret.Count; j < nums.Length; ++j)
            {
                // Past the last full window, the window shrinks toward the end: indices before j
                // are dropped, and the front is again the maximum of the remaining tail.
                while (indexQueue.First.Value < j)
                    indexQueue.RemoveFirst();
                ret.Add(nums[indexQueue.First.Value]);
            }
            return ret.ToArray();
        }
    }
}
