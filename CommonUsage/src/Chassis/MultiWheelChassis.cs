using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Numerics;
using CommonUsage.Mathematics;
using Foundation;

namespace CommonUsage.Chassis
{
    /// <summary>
    /// Wheels are kept sorted front to back by X, and every per-wheel list below is indexed in that
    /// order. Initialize must run after all AddWheel calls and before any motion command, because
    /// it allocates those lists.
    /// </summary>
    public class MultiWheelChassis : AbstractChassis
    {
        public Visualizer MainVisualizer;
        /// <summary>
        /// Replaced rather than mutated by Initialize and CalculateAxes, each of which builds a new
        /// list sorted by X descending; GetSteerWheels hands out a copy.
        /// </summary>
        List<SteerWheel> _steerWheels = new List<SteerWheel>();

        /// <summary>
        /// 两控制点最近一次下给轮子的车身角度，用于slew
        /// </summary>
        private float _lastGcpTheta0;
        /// <summary>
        /// Rear counterpart of _lastGcpTheta0. UpdateLastGcpTheta slews both of them, and
        /// ResetMotionState does not clear them, so a new Go session slews on from the angles the
        /// previous one left.
        /// </summary>
        private float _lastGcpTheta1;
        /// <summary>
        /// 最近一次运动分解得到的旋转中心（车体坐标系）；平移时为零。
        /// </summary>
        private Vector2 _rotCenter;
        /// <summary>
        /// When this is on and both the forward and reversed candidates fit the limits,
        /// TryResolveWheelAngle picks whichever needs at least 5 degrees less travel from the
        /// wheel's read angle. Inside that band the stored drive direction decides instead.
        /// </summary>
        public bool PreferMinimumSteeringTravel { get; set; }
        public Visualizer SendMotionVisualizer;
        /// <summary>
        /// In degrees. When the front and rear headings differ by no more than this, SendMotion
        /// treats them as parallel and blends them per wheel instead of intersecting their
        /// perpendiculars.
        /// </summary>
        public float ThConsistentThreshold = 1f;
        /// <summary>
        /// Distance of the front and rear control points from the body origin along X. It is used
        /// both for GeometricControlPoints and for the perpendicular lines whose crossing gives the
        /// rotation center.
        /// </summary>
        public float ControlPointRadius = 500f;
        /// <summary>自转时补偿速度相对自转切向速度的上限比例，负值表示不限制。</summary>
        public float RotateCompTangentFrac = 0.5f;
        /// <summary>最近一次 SendRotateMotion 后轮子到达目标舵角的标志。</summary>
        public bool LastRotateAligned { get; private set; } = true;
        /// <summary>
        /// 运动分解失败的原因，成功时为空。任何舵角离开机械限位或几何无效时，
        /// 本次分解直接失败，不把不完整的舵角写入轮子。
        /// </summary>
        public string LastMotionDecomposeFailureReason { get; private set; } = "";
        /// <summary>
        /// X of the front-most and the rear-most wheel; these are the ends of the range that
        /// Interpolate maps onto 0..1 for parallel motion.
        /// </summary>
        float _frontBase;
        float _rearBase;
        /// <summary>
        /// Each wheel's X, in the same sorted order as _steerWheels.
        /// </summary>
        List<float> _wheelBases;
        /// <summary>
        /// Ramped speed last written to each wheel. AccumulateSpeed steps it toward _targetSpeeds
        /// and starts from it on the next call.
        /// </summary>
        List<float> _sendSpeeds;
        /// <summary>
        /// Last target given to AccumulateSpeed, before ramping.
        /// </summary>
        List<float> _targetSpeeds;
        /// <summary>
        /// Last steering angle written through SendTh. The alignment gates compare it with
        /// ReadAngle, and GetCarSpeed uses it when not reading actual values.
        /// </summary>
        List<float> _sendAngle;
        /// <summary>
        /// Per-wheel speed before ramping and before the alignment gate. GetCarSpeed estimates the
        /// commanded body velocity from it, and the stop methods zero it.
        /// </summary>
        List<float> _debugSpeeds;
        /// <summary>
        /// Per-wheel speed ratio set by SendMotion: the wheel's distance to the rotation center
        /// over the body origin's distance to it, or 1 when the headings are parallel.
        /// </summary>
        private List<float> _tmpSpeeds;
        /// <summary>XYTh 速度控制是否正在进行。</summary>
        private bool XYThActive;
        /// <summary>每个轮子的驱动方向（1 正向，-1 反向）。</summary>
        List<int> _wheelDirs;
        public float MinimumTurningAngleForAckermann = 60f;
        /// <summary>自转角对齐调试日志节流。</summary>
        DateTime _rotDbgLast = DateTime.MinValue;
        /// <summary>
        /// Throttle stamps for the 200 ms SendMotion detail log and the 200 ms geometric-compute
        /// log; they start at MinValue, so the first call always logs.
        /// </summary>
        DateTime _sendMotionDetailLastLog = DateTime.MinValue;
        DateTime _geometricComputeLastLog = DateTime.MinValue;
        /// <summary>
        /// XYTh 模式下舵角是否已对齐，对齐前不驱动。
        /// </summary>
        private bool _xyThWheelsAligned;
        /// <summary>高斯重叠门控中转角满权的误差半径，单位度。</summary>
        public float SteeringAlignmentSigmaDegrees { get; set; } = 8.0f;
        /// <summary>驱动方向改变前要求的轮速模长门限。落在门限内时，保持旧舵角以避免速度穿过零。</summary>
        public float WheelDirectionDeadbandMetersPerSecond { get; set; } = 0.005f;
        /// <summary>
        /// Throttle stamp for the XYTh diagnostics, which appear at most every 250 ms and only when
        /// Debug is set.
        /// </summary>
        DateTime _xyThDiagnosticsLastTime = DateTime.MinValue;

        public MultiWheelChassis() : base()
        {
        }

        /// <summary>
        /// Only appends. Ordering and the per-wheel buffers come from Initialize, so a wheel added
        /// later has no buffer slot until Initialize runs again.
        /// </summary>
        public void AddWheel(SteerWheel wheel)
        {
            _steerWheels.Add(wheel);
        }

        /// <summary>
        /// Buffers are allocated before the count check, so even an invalid chassis has lists sized
        /// to its wheels. With fewer than two wheels Valid is set false, and each motion entry
        /// point then fails, throws or returns early.
        /// </summary>
        public override void Initialize()
        {
            _steerWheels = _steerWheels.OrderByDescending(sw => sw.Position.X).ToList();
            _targetSpeeds = new List<float>(new float[_steerWheels.Count]);
            _sendSpeeds = new List<float>(new float[_steerWheels.Count]);
            _tmpSpeeds = new List<float>(new float[_steerWheels.Count]);
            // Every wheel starts with drive direction 1 (forward); TryResolveWheelAngle treats
            // this stored direction as the preferred one.
            _wheelDirs = Enumerable.Repeat(1, _steerWheels.Count).ToList();
            _sendAngle = new List<float>(new float[_steerWheels.Count]);
            _debugSpeeds = new List<float>(new float[_steerWheels.Count]);
            
            // Two wheels are the minimum because SendMotion's parallel case interpolates between a
            // front and a rear base, and GetCarSpeed needs at least one pair of wheels to solve.
            if (this._steerWheels.Count < 2)
            {
                Console.WriteLine($"steer wheel num: {_steerWheels.Count}. invalid!");
                Valid = false;
                return;
            }
            else
            {
                CalculateAxes();
                Valid = true;
            }
        }
        
        /// <summary>
        /// Redraws from scratch on each call. The rotation-center label and spokes appear only when
        /// SendMotion left a nonzero center. A differential wheel also shows its two drive wheels,
        /// offset by WheelDistance on each side of its angle, with their own speeds.
        /// </summary>
        public override void Visualize()
        {
            MainVisualizer?.Clear();
            if (_rotCenter != Vector2.Zero)
            {
                MainVisualizer?.DrawText(System.Drawing.Color.Chartreuse, $"({_rotCenter.X:f1}, {_rotCenter.Y:f2})", _rotCenter);
            }
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                var sw = _steerWheels[i];
                if (sw is DiffSteerWheel dsw)
                {
                    var dirEnd = CommonMath.Transform2D(dsw.Position, dsw.ZeroDirection, new Vector2(200, 0));
                    MainVisualizer?.DrawLine(System.Drawing.Color.Gray, dsw.Position, dirEnd, false, false);
                    MainVisualizer?.DrawText(System.Drawing.Color.Gray, $"{dsw.GetSendSpeed():f2} {sw.GetSendAngle():f2}", dsw.Position);
                    var posL = CommonMath.Transform2D(dsw.Position, dsw.GetAngleRelativeToChassis() + 90, new Vector2(dsw.WheelDistance, 0));
                    var velL = CommonMath.Transform2D(posL, dsw.GetAngleRelativeToChassis(), new Vector2(200, 0));
                    MainVisualizer?.DrawLine(System.Drawing.Color.GreenYellow, posL, velL, false, true);
                    MainVisualizer?.DrawText(System.Drawing.Color.GreenYellow, $"{dsw.GetLeftSendSpeed():0.00}", posL);
                    var posR = CommonMath.Transform2D(dsw.Position, dsw.GetAngleRelativeToChassis() - 90, new Vector2(dsw.WheelDistance, 0));
                    var velR = CommonMath.Transform2D(posR, dsw.GetAngleRelativeToChassis(), new Vector2(200, 0));
                    MainVisualizer?.DrawLine(System.Drawing.Color.DeepPink, posR, velR, false, true);
                    MainVisualizer?.DrawText(System.Drawing.Color.DeepPink, $"{dsw.GetRightSendSpeed():0.00}", posR);
                }
                else
                {
                    MainVisualizer?.DrawLine(System.Drawing.Color.Green, sw.Position, CommonMath.Transform2D(sw.Position, sw.GetAngleRelativeToChassis(), new Vector2(200, 0)), false, true);
                    MainVisualizer?.DrawText(System.Drawing.Color.Chartreuse, $"{sw.GetSendSpeed():f2} {sw.GetAngleRelativeToChassis():f2}", sw.Position);
                }

                if (_rotCenter != Vector2.Zero)
                {
                    MainVisualizer?.DrawLine(System.Drawing.Color.DodgerBlue, sw.Position, _rotCenter);
                }
            }
        }

        /// <summary>
        /// Does the same repositioning as SetOriginBias, but from the stored bias. It also clears
        /// GoingWheelAligned, so the next SendMotion holds speed at zero until the wheels reach
        /// their new angles.
        /// </summary>
        public override void AfterDirectionChanged()
        {
            Foundation.Chronicle.Toast("AfterDirectionChanged", "MultiWheelChassis-AfterDirectionChanged");
            foreach (var sw in _steerWheels)
            {
                sw.Position = CommonMath.Transform2D(new Vector2(this._originBiasX, this._originBiasY), this._originBiasTh, sw.PhysicalPosition);
                sw.ZeroDirection = this._originBiasTh;
            }
            CalculateAxes();
            GoingWheelAligned = false;
        }

        protected override void DefineGeometricWheelComputation(float speed)
        {
            // On entry from another mode, ResetMotionState stamps LastMoveTime, so the first slew
            // and ramp step cover almost no time, and the wheels must align again before any speed
            // is sent.
            if (!GoingActive)
            {
                ResetMotionState();
            }
            // These are kept only for the throttled log, which shows the target, pre-slew and
            // post-slew control-point angles.
            float raw0 = this.GeometricControlPoints[0].Theta;
            float raw1 = this.GeometricControlPoints[1].Theta;
            float before0 = _lastGcpTheta0;
            float before1 = _lastGcpTheta1;
            // The slew must run before SendMotion: UpdateLastGcpTheta measures elapsed time from
            // LastMoveTime, and SendMotion resets LastMoveTime to now when it succeeds.
            UpdateLastGcpTheta(ref _lastGcpTheta0, this.GeometricControlPoints[0].Theta, 0);
            UpdateLastGcpTheta(ref _lastGcpTheta1, this.GeometricControlPoints[1].Theta, 1);
            if ((DateTime.Now - _geometricComputeLastLog).TotalMilliseconds >= 200)
            {
                _geometricComputeLastLog = DateTime.Now;
                Foundation.Chronicle.Log(
                    $"ComputeWheelsGeometrically speed:{speed:F3} " +
                    $"targetGcp:({raw0:F1},{raw1:F1}) " +
                    $"smoothBefore:({before0:F1},{before1:F1}) " +
                    $"smoothAfter:({_lastGcpTheta0:F1},{_lastGcpTheta1:F1}) " +
                    $"originBias:({_originBiasX:F1},{_originBiasY:F1},{_originBiasTh:F1}) " +
                    $"goingActive:{GoingActive}",
                    "MultiWheelGoDiag"
                );
            }
            // The result is not checked here; on failure SendMotion has already recorded the
            // reason and ramped down, and the flags below are set either way.
            this.SendMotion(speed, _lastGcpTheta0, _lastGcpTheta1);
            GoingActive = true;
            RotatingActive = false;
            XYThActive = false;
        }

        /// <summary>
        /// Rotates without any compensation. The flags are set even when SendRotateMotion fails,
        /// and its result is passed back to the caller.
        /// </summary>
        public override bool ComputeRotateWheels(float rotSpeed)
        {
            if (!RotatingActive)
            {
                ResetMotionState();
            }
            var ok = SendRotateMotion(rotSpeed);
            GoingActive = false;
            RotatingActive = true;
            XYThActive = false;
            return ok;
        }
        
        /// <summary>
        /// Writes zero speed at once with no ramp and leaves the steering angles and _targetSpeeds
        /// alone. Because _sendSpeeds is cleared, the next ramp starts from zero.
        /// </summary>
        public override void PredefinedDriveStop()
        {
            if (!Valid) return;
            for (int i = 0; i < this._steerWheels.Count; i++)
            {
                _sendSpeeds[i] = 0;
                _debugSpeeds[i] = 0;
                if (_steerWheels[i] is DiffSteerWheel dsw)
                {
                    dsw.WriteLeftSpeed(0);
                    dsw.WriteRightSpeed(0);
                }
                else
                {
                    _steerWheels[i].WriteSpeed(0);
                }
            }
            GoingActive = false;
            RotatingActive = false;
            XYThActive = false;
        }

        /// <summary>
        /// Takes a single deceleration step toward zero per call, so it must be called repeatedly
        /// to come to rest. For example, with DeAccPerSecond 1 and 50 ms since the last command, a
        /// wheel at 0.3 drops to 0.25. LastMoveTime is stamped afterwards so the next step measures
        /// from this one.
        /// </summary>
        public void RampStop(TimeSpan? deltaTime = null)
        {
            if (!Valid) return;
            for (int i = 0; i < this._steerWheels.Count; i++)
            {
                _debugSpeeds[i] = 0;
                AccumulateSpeed(i, 0, false, Vector2.Zero, deltaTime: deltaTime);
            }
            GoingActive = false;
            RotatingActive = false;
            XYThActive = false;
            LastMoveTime = DateTime.Now;
        }

        /// <summary>
        /// 停止主动XYTh驱动，同时让轮子目标角度保持到下一次显式运动命令。
        /// </summary>
        public void StopXYThDrivePreserveSteeringState()
        {
            // Outside XYTh mode this is a plain PredefinedDriveStop.
            if (!Valid) return;
            if (!XYThActive)
            {
                PredefinedDriveStop();
                return;
            }
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                _targetSpeeds[i] = 0;
                _sendSpeeds[i] = 0;
                _debugSpeeds[i] = 0;
                if (_steerWheels[i] is DiffSteerWheel dsw)
                {
                    dsw.WriteLeftSpeed(0);
                    dsw.WriteRightSpeed(0);
                }
                else
                {
                    _steerWheels[i].WriteSpeed(0);
                }
            }
            GoingActive = false;
            RotatingActive = false;
            // XYThActive stays set, so the next SendXYThSpeed skips ResetMotionState and keeps
            // _wheelDirs. Clearing the latch makes that call hold speed at zero until every driven
            // wheel is again within 2 degrees.
            _xyThWheelsAligned = false;
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
        }

        /// <summary>
        /// Places an angle inside the wheel's limit window. Upper is raised by whole turns until it
        /// is not below lower; the angle is raised to at least lower, then lowered by whole turns
        /// while it exceeds upper and can drop without going under lower. Margin is the distance to
        /// the nearer limit and is negative outside the window. Example: with limits -135 and 135
        /// and a rounded angle of 170, the angle stays 170, the margin is -35 and the candidate is
        /// invalid.
        /// </summary>
        private WheelAngleCandidate BuildWheelAngleCandidate(SteerWheel sw, float rawAngle, int direction)
        {
            float lower = (float)CommonMath.RoundTh(sw.AngleLowerLimit);
            float upper = (float)CommonMath.RoundTh(sw.AngleUpperLimit);
            for (; upper < lower; upper += 360f) { }
            float normalized = (float)CommonMath.RoundTh(rawAngle);
            for (; normalized < lower; normalized += 360f) { }
            for (; normalized > upper && normalized - 360f >= lower; normalized -= 360f) { }
            float margin = Math.Min(normalized - lower, upper - normalized);
            // A negative AngleLimitMarginDeg counts as zero, so the angle only has to lie within
            // the limits.
            float requiredMargin = Math.Max(0f, sw.AngleLimitMarginDeg);
            return new WheelAngleCandidate
            {
                Valid = normalized >= lower && normalized <= upper && margin >= requiredMargin,
                RawAngle = rawAngle,
                NormalizedAngle = normalized,
                Margin = margin,
                Direction = direction,
                Lower = lower,
                Upper = upper
            };
        }

        /// <summary>
        /// Chooses between steering to targetAngle and driving forward, or steering to
        /// targetAngle+180 and driving backward. Preference goes to minimum travel (when enabled
        /// and clearly shorter), then the wheel's current direction in _wheelDirs, then forward,
        /// then reverse. The returned angle is the window-normalized one. This method does not
        /// write _wheelDirs; its callers do. On failure angle and direction are zeroed, and the
        /// reason lists both candidates and the window.
        /// </summary>
        private bool TryResolveWheelAngle(
            int wheelIndex,
            float targetAngle,
            string entry,
            out float angle,
            out int direction,
            out string reason)
        {
            var sw = _steerWheels[wheelIndex];
            var forward = BuildWheelAngleCandidate(sw, targetAngle, 1);
            var reverse = BuildWheelAngleCandidate(sw, targetAngle + 180f, -1);
            WheelAngleCandidate? selected = null;
            if (PreferMinimumSteeringTravel && forward.Valid && reverse.Valid)
            {
                float current = sw.ReadAngle();
                if (!float.IsNaN(current) && !float.IsInfinity(current))
                {
                    // The read angle goes through the same window normalization, so both travels
                    // are measured within one range.
                    var currentForward = BuildWheelAngleCandidate(sw, current, 1);
                    float forwardTravel = Math.Abs(forward.NormalizedAngle - currentForward.NormalizedAngle);
                    float reverseTravel = Math.Abs(reverse.NormalizedAngle - currentForward.NormalizedAngle);
                    // The 5-degree band keeps the choice from flipping when the two travels are
                    // nearly equal, such as 92 against 90; those cases fall through to the stored
                    // direction below.
                    if (reverseTravel + 5f < forwardTravel)
                    {
                        selected = reverse;
                    }
                    else if (forwardTravel + 5f < reverseTravel)
                    {
                        selected = forward;
                    }
                }
            }
            // Keeping the wheel's current direction when it still fits avoids swinging the wheel
            // half a turn between commands.
            if (_wheelDirs != null && wheelIndex < _wheelDirs.Count)
            {
                if (!selected.HasValue && _wheelDirs[wheelIndex] < 0 && reverse.Valid)
                {
                    selected = reverse;
                }
                else if (!selected.HasValue && _wheelDirs[wheelIndex] >= 0 && forward.Valid)
                {
                    selected = forward;
                }
            }
            if (!selected.HasValue && forward.Valid)
            {
                selected = forward;
            }
            else if (!selected.HasValue && reverse.Valid)
            {
                selected = reverse;
            }
            if (selected.HasValue)
            {
                angle = selected.Value.NormalizedAngle;
                direction = selected.Value.Direction;
                reason = "";
                return true;
            }
            angle = 0f;
            direction = 0;
            float requiredMargin = Math.Max(0f, sw.AngleLimitMarginDeg);
            reason = $"{entry} infeasible wheel={wheelIndex} " +
                $"target={CommonMath.RoundTh(targetAngle):F1} " +
                $"reverse={CommonMath.RoundTh(targetAngle + 180f):F1} " +
                $"limit=[{forward.Lower:F1},{forward.Upper:F1}] requiredMargin={requiredMargin:F1} " +
                $"forward(norm={forward.NormalizedAngle:F1},margin={forward.Margin:F1},valid={forward.Valid}) " +
                $"reverse(norm={reverse.NormalizedAngle:F1},margin={reverse.Margin:F1},valid={reverse.Valid})";
            return false;
        }

        /// <summary>
        /// Common failure exit. It records "entry: reason", logs and toasts it, then takes one
        /// RampStop step, which also clears the mode flags. It always returns false, so callers can
        /// return its result directly.
        /// </summary>
        private bool FailMotionDecomposition(string entry, string reason, TimeSpan? deltaTime)
        {
            LastMotionDecomposeFailureReason = $"{entry}: {reason}";
            Console.WriteLine(LastMotionDecomposeFailureReason);
            Chronicle.Log(LastMotionDecomposeFailureReason, "MultiWheelMotionDecompose");
            Chronicle.Toast($"Motion decompose failed: {reason}", "MultiWheelChassis-decompose");
            RampStop(deltaTime);
            return false;
        }

        /// <summary>
        /// Zero after a plain parallel SendMotion, ApplyWheelTargets or StopWheelTargets;
        /// SendRotateMotion and SendXYThSpeed leave it unchanged.
        /// </summary>
        public Vector2 GetRotCenter()
        {
            return _rotCenter;
        }

        /// <summary>
        /// Moves each wheel's working Position to its PhysicalPosition placed in the biased frame,
        /// and sets its zero direction to the bias angle. CalculateAxes then re-sorts the wheels by
        /// their new X and rebuilds the control points. Unlike AfterDirectionChanged, this does not
        /// clear GoingWheelAligned.
        /// </summary>
        public void SetOriginBias(float x, float y, float th)
        {
            _originBiasX = x;
            _originBiasY = y;
            _originBiasTh = th;
            foreach (var sw in _steerWheels)
            {
                sw.Position = CommonMath.Transform2D(new Vector2(this._originBiasX, this._originBiasY), this._originBiasTh, sw.PhysicalPosition);
                sw.ZeroDirection = this._originBiasTh;
            }
            CalculateAxes();
        }

        /// <summary>
        /// 按前、后控制点的方向角把运动分解到各舵轮；无解时返回 false。
        /// </summary>
        /// <param name="frontTh">前控制点的运动方向角，单位度</param>
        /// <param name="rearTh">后控制点的运动方向角，单位度</param>
        /// <param name="deltaTime">加减速控制时间。不设置则根据车子更新时间计算，设置则按deltaTime计算</param>
        public bool SendMotion(
            float speed,
            float frontTh,
            float rearTh,
            TimeSpan? deltaTime = null,
            float localControlRadius = 0f,
            float localCompensateX = 0f,
            float localCompensateY = 0f,
            float localCompensateTh = 0f)
        {
            // Speed is that of the body origin. Each wheel gets it scaled by its _tmpSpeeds ratio
            // and signed by its drive direction.
            if (!Valid)
            {
                return FailMotionDecomposition("SendMotion", "invalid chassis", deltaTime);
            }
            // Cleared up front so a success leaves it empty; every failure path fills it again
            // through FailMotionDecomposition.
            LastMotionDecomposeFailureReason = "";
            float inputSpeed = speed;
            float inputTh = frontTh;
            float inputRearTh = rearTh;
            float dbgMotionTh = 0f;
            float dbgCompX = 0f;
            float dbgCompY = 0f;
            float dbgDSpeed = 0f;
            float dbgDTh = 0f;
            // Compensation runs only with a positive localControlRadius. The X/Y correction is
            // rotated into the mean heading of the two control points; its along-track part,
            // divided by 1000, is added to speed, and its cross-track part tilts both headings by
            // the same angle.
            if (localControlRadius > 0)
            {
                var th0 = AverageAngle(frontTh, rearTh);
                var thRad0 = th0 / 180 * Math.PI;
                float compensateTh = localCompensateTh;
                // Example: with a mean heading of 90 and a correction of (0, 50), along is 50 and
                // side is 0, so speed grows by 0.05; with a correction of (50, 0), along is 0 and
                // side is -50.
                var compensateAlongX = (float)(localCompensateX * Math.Cos(thRad0) + localCompensateY * Math.Sin(thRad0));
                var compensateAlongY = (float)(-localCompensateX * Math.Sin(thRad0) + localCompensateY * Math.Cos(thRad0));
                var dSpeed = compensateAlongX / 1000f;
                speed += dSpeed;

                var direction = Math.Abs(inputSpeed) > 0.0001f ? Math.Sign(inputSpeed) : 1;
                // Speed is floored at 0.05 so the tilt stays bounded near standstill, and the tilt
                // takes the sign of the uncompensated speed, so it flips when reversing. Example:
                // side 50 at forward speed 0.5 gives atan2(0.05, 0.5), about 5.7 degrees.
                var effectiveSpeed = Math.Max(Math.Abs(speed), 0.05f);
                var dTh = (float)(Math.Atan2(compensateAlongY / 1000f, effectiveSpeed) / Math.PI * 180) * direction;
                dbgMotionTh = th0;
                dbgCompX = compensateAlongX;
                dbgCompY = compensateAlongY;
                dbgDSpeed = dSpeed;
                dbgDTh = dTh;
                Chronicle.Toast($"s:{inputSpeed:F2} d:{dSpeed:F3}", "MultiWheelChassis-dSpeed");
                Chronicle.Toast($"F:{frontTh:F1} R:{rearTh:F1} d:{dTh:F1}", "MultiWheelChassis-dTh");
                frontTh = frontTh + dTh;
                rearTh = rearTh + dTh;
                if (Math.Abs(localCompensateX) > 0.001f || Math.Abs(localCompensateY) > 0.001f || Math.Abs(localCompensateTh) > 0.001f)
                {
                    Chronicle.Log(
                        $"SendMotionComp in speed:{inputSpeed:F3} fTh:{inputTh:F1} rTh:{inputRearTh:F1} " +
                        $"motionTh:{th0:F1} biasTh:{_originBiasTh:F1} comp({localCompensateX:F1},{localCompensateY:F1},{localCompensateTh:F2}) " +
                        $"along:{compensateAlongX:F1} side:{compensateAlongY:F1} dSpeed:{dSpeed:F3} dTh:{dTh:F1} " +
                        $"out speed:{speed:F3} fTh:{frontTh:F1} rTh:{rearTh:F1}",
                        "MultiWheelMotionComp"
                    );
                }
            }
            float weight = 1;
            float th1 = frontTh, th2 = rearTh;
            bool inProgress = true;
            List<float> tmpTh = new List<float>();
            bool axisDiff = false;
            Vector2 coord = default;
            string tacticalFailureReason = "";
            // The body runs at most once: weight never changes, and every pass either returns a
            // failure or breaks after collecting all the angles.
            while (inProgress && weight > 0.1f)
            {
                inProgress = false;
                List<float> th = new List<float>();
                float dTh = CommonMath.ThDiff(th1, th2);
                // Headings differing by more than ThConsistentThreshold mean the body turns about
                // a finite center; otherwise the motion is parallel and has no center.
                axisDiff = Math.Abs(dTh) > ThConsistentThreshold;
                int rotDir = -1;
                if (axisDiff)
                {
                    // Each control point's line runs at its heading plus 90 degrees, across its
                    // motion, and the rotation center is where the two lines cross. Example: with
                    // radius 500, front 10 and rear -10, the lines cross near (0, 2836). rotDir is
                    // then 1, and a wheel at (500, 0) gets heading atan2(-2836, 500)+90, about 10
                    // degrees, with a speed ratio of 2880/2836, about 1.02.
                    Vector2 gc1 = new Vector2(ControlPointRadius, 0);
                    Vector2 gc2 = new Vector2(-ControlPointRadius, 0);
                    Vector2 a1 = CommonMath.Transform2D(gc1, th1 + 90, Vector2.UnitX);
                    Vector2 a2 = CommonMath.Transform2D(gc2, th2 + 90, Vector2.UnitX);
                    var (isCross, rc) = CommonMath.TwoLinesIntersection(gc1, a1, gc2, a2);
                    if (!isCross)
                    {
                        return FailMotionDecomposition(
                            "SendMotion",
                            $"front/rear axes do not intersect frontTh={th1:F1} rearTh={th2:F1}",
                            deltaTime);
                    }
                    coord = rc;
                    // rotDir selects the tangent direction: +1 when the center lies more than 1
                    // unit on the +Y side, otherwise -1.
                    rotDir = coord.Y > 1 ? 1 : -1;
                    // With a heading correction, the control points move to plus and minus
                    // localControlRadius in the biased frame. Their headings are re-derived as
                    // tangents about the center just found (flipped by 180 if that is closer to
                    // the inputs), then spread apart by localCompensateTh signed by speed, and the
                    // center is recomputed from them.
                    if (localControlRadius > 0 && localCompensateTh != 0)
                    {
                        Vector2 gc1c = CommonMath.Transform2D(new Vector2(_originBiasX, _originBiasY), _originBiasTh, new Vector2(localControlRadius, 0));
                        Vector2 gc2c = CommonMath.Transform2D(new Vector2(_originBiasX, _originBiasY), _originBiasTh, new Vector2(-localControlRadius, 0));
                        var dir = new Vector2(gc1c.X - gc2c.X, gc1c.Y - gc2c.Y);
                        var rcRel = new Vector2(coord.X - gc2c.X, coord.Y - gc2c.Y);
                        // side is the sign of the cross product of the rear-to-front axis with the
                        // rear-to-center vector; it picks which of the two tangent directions to
                        // use.
                        var side = dir.X * rcRel.Y - dir.Y * rcRel.X > 0 ? 1 : -1;
                        float baseTh1 = (float)(Math.Atan2(gc1c.Y - coord.Y, gc1c.X - coord.X) / Math.PI * 180) + 90 * side;
                        float baseTh2 = (float)(Math.Atan2(gc2c.Y - coord.Y, gc2c.X - coord.X) / Math.PI * 180) + 90 * side;
                        float baseErr = Math.Abs(CommonMath.ThDiff(baseTh1, th1)) + Math.Abs(CommonMath.ThDiff(baseTh2, th2));
                        float altErr = Math.Abs(CommonMath.ThDiff(baseTh1 + 180, th1)) + Math.Abs(CommonMath.ThDiff(baseTh2 + 180, th2));
                        if (altErr < baseErr)
                        {
                            baseTh1 = (float)CommonMath.RoundTh(baseTh1 + 180);
                            baseTh2 = (float)CommonMath.RoundTh(baseTh2 + 180);
                        }
                        float compTh1 = baseTh1 + localCompensateTh * Math.Sign(speed);
                        float compTh2 = baseTh2 - localCompensateTh * Math.Sign(speed);
                        // If the spread headings come out parallel, the parallel case below runs
                        // with them as the new front and rear headings.
                        axisDiff = Math.Abs(CommonMath.ThDiff(compTh1, compTh2)) > ThConsistentThreshold;
                        if (axisDiff)
                        {
                            Vector2 ccc1 = CommonMath.Transform2D(gc1c, compTh1 + 90, Vector2.UnitX);
                            Vector2 ccc2 = CommonMath.Transform2D(gc2c, compTh2 + 90, Vector2.UnitX);
                            var (isCrossC, rcComp) = CommonMath.TwoLinesIntersection(gc1c, ccc1, gc2c, ccc2);
                            if (!isCrossC)
                            {
                                return FailMotionDecomposition(
                                    "SendMotion",
                                    $"compensated axes do not intersect frontTh={compTh1:F1} rearTh={compTh2:F1}",
                                    deltaTime);
                            }
                            coord = rcComp;
                            rotDir = coord.Y > 1 ? 1 : -1;
                        }
                        else
                        {
                            th1 = compTh1;
                            th2 = compTh2;
                            dTh = CommonMath.ThDiff(th1, th2);
                        }
                    }
                }
                _rotCenter = coord;

                Chronicle.Toast($"fTh:{frontTh:0.0}, rTh:{rearTh:0.0}, DA:{_originBiasTh:0.00}, " +
                                $"rc:({_rotCenter.X:0.0},{_rotCenter.Y:0.0}), _rb:{_rearBase}, _fb:{_frontBase}",
                    "rotCenter"
                );
                // The origin's distance to the center is the denominator of every wheel's speed
                // ratio, so the origin itself moves at the commanded speed; the tiny epsilon only
                // guards the division.
                var rcLen = _rotCenter.Length();
                var nonDirectionalPathFailure = false;
                for (int i = 0; i < _steerWheels.Count; i++)
                {
                    var sw = _steerWheels[i];
                    float thDiff;
                    if (axisDiff)
                    {
                        // In the turning case a wheel's heading is its radial angle from the
                        // center plus rotDir times 90, taken relative to the wheel's
                        // ZeroDirection.
                        thDiff = CommonMath.ThDiff(
                            (float)(Math.Atan2(sw.Position.Y - _rotCenter.Y, sw.Position.X - _rotCenter.X) / Math.PI * 180) + rotDir * 90,
                            sw.ZeroDirection);
                        var wheelDist = Vector2.Distance(sw.Position, _rotCenter);
                        _tmpSpeeds[i] = (wheelDist / (rcLen + 0.00001f));
                    }
                    else
                    {
                        // Parallel case: the heading is blended from rear (at _rearBase) to front
                        // (at _frontBase) by the wheel's X. Example: with bases 600 and -600, a
                        // wheel at X 300 gets th2 plus 0.75 times dTh.
                        float absTh = th2 + dTh * Interpolate(_rearBase, _wheelBases[i], _frontBase);
                        _tmpSpeeds[i] = 1;
                        thDiff = CommonMath.ThDiff(absTh, sw.ZeroDirection);
                    }
                    if (TryResolveWheelAngle(
                            i,
                            thDiff,
                            "SendMotion",
                            out float resolvedTh,
                            out int direction,
                            out string failureReason))
                    {
                        // The direction is stored as soon as a wheel resolves and stays stored
                        // even if a later wheel fails and the method returns.
                        _wheelDirs[i] = direction;
                        th.Add(resolvedTh);
                    }
                    else
                    {
                        nonDirectionalPathFailure = true;
                        inProgress = true;
                        tacticalFailureReason = failureReason;
                        // The first wheel that cannot be resolved ends the pass, and its reason
                        // becomes the failure message.
                        break;
                    }
                }
                if (inProgress && nonDirectionalPathFailure)
                {
                    return FailMotionDecomposition("SendMotion", tacticalFailureReason, deltaTime);
                }
                tmpTh = th;
                break;
            }

            // Angles are written only once every wheel has one, so a failure never leaves new and
            // old steering commands mixed across the wheels.
            if (tmpTh.Count == _steerWheels.Count)
            {
                for (int i = 0; i < _steerWheels.Count; i++)
                {
                    SendTh(i, tmpTh[i]);
                }
            }
            else
            {
                return FailMotionDecomposition(
                    "SendMotion",
                    $"unable to find valid wheel angles frontTh={frontTh:F1} rearTh={rearTh:F1}",
                    deltaTime);
            }

            for (int i = 0; i < _steerWheels.Count; i++)
            {
                // Recorded before the alignment gate, so GetCarSpeed's commanded estimate shows
                // the intended motion even while speed is held at zero.
                _debugSpeeds[i] = _tmpSpeeds[i] * speed * _wheelDirs[i];
            }
            float speedBeforeGate = speed;
            // Speed is forced to zero, and the check runs afterwards, so even the cycle that first
            // finds all wheels within 1 degree of _sendAngle sends zero. Once set, the flag
            // latches and this block is skipped until something clears GoingWheelAligned.
            if (!GoingWheelAligned)
            {
                Chronicle.Toast("Wheel Not Aligned", "MultiWheelChassis-SendMotion-notAligned");
                speed = 0;
                var aligned = _steerWheels.Select((sw, i) => (sw, i)).All(ww =>
                    Math.Abs(CommonMath.ThDiff(ww.sw.ReadAngle(), _sendAngle[ww.i])) < 1);
                GoingWheelAligned = aligned;
            }
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                // In the turning case the center is passed along, so differential wheels can split
                // their two drive speeds by distance from it.
                AccumulateSpeed(i, _tmpSpeeds[i] * speed * _wheelDirs[i], axisDiff, _rotCenter, deltaTime: deltaTime);
            }
            if ((DateTime.Now - _sendMotionDetailLastLog).TotalMilliseconds >= 200)
            {
                _sendMotionDetailLastLog = DateTime.Now;
                var detail = new StringBuilder();
                detail.Append(
                    $"SendMotionDetail speed:{speed:F3} speedBeforeGate:{speedBeforeGate:F3} fTh:{frontTh:F1} rTh:{rearTh:F1} " +
                    $"curF:{th1:F1} curR:{th2:F1} " +
                    $"originBias:({_originBiasX:F1},{_originBiasY:F1},{_originBiasTh:F1}) " +
                    $"in(speed:{inputSpeed:F3},f:{inputTh:F1},r:{inputRearTh:F1}) " +
                    $"comp({localCompensateX:F1},{localCompensateY:F1},{localCompensateTh:F2}) " +
                    $"motionTh:{dbgMotionTh:F1} along:{dbgCompX:F1} side:{dbgCompY:F1} dSpeed:{dbgDSpeed:F3} dTh:{dbgDTh:F1} " +
                    $"axisDiff:{axisDiff} rotCenter:({_rotCenter.X:F1},{_rotCenter.Y:F1}) goingAligned:{GoingWheelAligned}"
                );
                for (int i = 0; i < _steerWheels.Count; i++)
                {
                    var sw = _steerWheels[i];
                    float readTh = sw.ReadAngle();
                    float sendTh = _sendAngle[i];
                    float thErr = CommonMath.ThDiff(readTh, sendTh);
                    detail.Append(
                        $" | w{i} tgt:{sendTh:F1} read:{readTh:F1} err:{thErr:F1} " +
                        $"zero:{sw.ZeroDirection:F1} rel:{sw.GetAngleRelativeToChassis():F1} " +
                        $"dir:{_wheelDirs[i]} tmp:{_tmpSpeeds[i]:F2} targetV:{_targetSpeeds[i]:F3} sendV:{_sendSpeeds[i]:F3} " +
                        $"lim:[{sw.AngleLowerLimit:F1},{sw.AngleUpperLimit:F1}]"
                    );
                    if (sw is DiffSteerWheel dsw)
                    {
                        detail.Append($" diffSend(L:{dsw.GetLeftSendSpeed():F3},R:{dsw.GetRightSendSpeed():F3})");
                    }
                    else
                    {
                        detail.Append($" wheelSend:{sw.GetSendSpeed():F3}");
                    }
                }
                Chronicle.Log(detail.ToString(), "MultiWheelMotionDetail");
            }
            // Stamped last, so the next ramp step and control-point slew measure their time from
            // this command.
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
        }

        /// <summary>
        /// 无平移地把每个舵轮转到切向的自转角，并记录是否已经到位。
        /// </summary>
        public bool PrepareRotateWheels(float alignmentToleranceDegrees = 2f)
        {
            // Stops driving at once, then points every wheel along the tangent of the circle about
            // the body origin that passes through it. Returns true whenever every wheel resolves,
            // even before the wheels arrive; arrival within the tolerance is reported through
            // LastRotateAligned, which AdoptPreparedRotateWheelsForXYTh requires.
            if (!Valid)
            {
                return FailMotionDecomposition("PrepareRotateWheels", "invalid chassis", null);
            }
            if (float.IsNaN(alignmentToleranceDegrees) || float.IsInfinity(alignmentToleranceDegrees) ||
                alignmentToleranceDegrees < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(alignmentToleranceDegrees),
                    "自转舵轮到位容差必须是非负有限值。");
            }
            if (_steerWheels.Count == 0)
            {
                return FailMotionDecomposition("PrepareRotateWheels", "no steer wheels", null);
            }

            PredefinedDriveStop();
            var angles = new float[_steerWheels.Count];
            var directions = new int[_steerWheels.Count];
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                var sw = _steerWheels[i];
                double tx = sw.Position.X;
                double ty = sw.Position.Y;
                // atan2(x, -y) is the direction of (-y, x), the tangent for positive rotation. A
                // wheel at (600, 0) gets 90 degrees; one at (0, 400) gets 180.
                float th = (float)(Math.Atan2(tx, -ty) / Math.PI * 180);
                th = CommonMath.ThDiff(th, sw.ZeroDirection);
                if (!TryResolveWheelAngle(i, th, "PrepareRotateWheels", out angles[i], out directions[i], out string reason))
                {
                    return FailMotionDecomposition("PrepareRotateWheels", reason, null);
                }
            }

            for (int i = 0; i < _steerWheels.Count; i++)
            {
                _wheelDirs[i] = directions[i];
                SendTh(i, angles[i]);
            }

            bool aligned = true;
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                float readTh = _steerWheels[i].ReadAngle();
                // This is a plain difference with no ThDiff wrapping. A NaN or infinite read angle
                // counts as not aligned.
                float thError = angles[i] - readTh;
                if (float.IsNaN(readTh) || float.IsInfinity(readTh) ||
                    Math.Abs(thError) > alignmentToleranceDegrees)
                {
                    aligned = false;
                }
            }
            LastRotateAligned = aligned;
            LastMotionDecomposeFailureReason = "";
            return true;
        }

        /// <summary>
        /// 把已准备并到位的自转舵角交给 XYTh 控制。
        /// </summary>
        public bool AdoptPreparedRotateWheelsForXYTh(float alignmentToleranceDegrees = 2f)
        {
            if (!Valid)
            {
                return FailMotionDecomposition("AdoptPreparedRotateWheelsForXYTh", "invalid chassis", null);
            }
            if (float.IsNaN(alignmentToleranceDegrees) || float.IsInfinity(alignmentToleranceDegrees) ||
                alignmentToleranceDegrees < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(alignmentToleranceDegrees),
                    "自转舵轮交接容差必须是非负有限值。");
            }
            // LastRotateAligned starts true and is also set true by a zero-input SendRotateMotion.
            // Each wheel is then checked again against _sendAngle, and the flag is cleared if any
            // wheel has drifted or reports invalid feedback.
            if (!LastRotateAligned)
            {
                return FailMotionDecomposition(
                    "AdoptPreparedRotateWheelsForXYTh",
                    "rotate wheels have not been prepared and aligned",
                    null);
            }

            for (int i = 0; i < _steerWheels.Count; i++)
            {
                float readAngle = _steerWheels[i].ReadAngle();
                if (float.IsNaN(readAngle) || float.IsInfinity(readAngle))
                {
                    LastRotateAligned = false;
                    return FailMotionDecomposition(
                        "AdoptPreparedRotateWheelsForXYTh",
                        $"wheel {i} angle feedback is invalid: {readAngle}",
                        null);
                }
                float alignmentError = _sendAngle[i] - readAngle;
                if (Math.Abs(alignmentError) > alignmentToleranceDegrees)
                {
                    LastRotateAligned = false;
                    return FailMotionDecomposition(
                        "AdoptPreparedRotateWheelsForXYTh",
                        $"wheel {i} is no longer aligned: " +
                        $"target={_sendAngle[i]:F1}, actual={readAngle:F1}, " +
                        $"error={alignmentError:F1}",
                        null);
                }
            }

            // Marking XYTh active with the wheels aligned lets the next SendXYThSpeed skip
            // ResetMotionState and drive without waiting for a new alignment latch.
            XYThActive = true;
            _xyThWheelsAligned = true;
            GoingActive = false;
            RotatingActive = false;
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
        }

        /// <summary>
        /// 让每个轮子朝自己的自转方向转动（垂直于车体中心到轮子的连线），可叠加补偿速度。
        /// </summary>
        /// <param name="rotSpeed">自转角速度，单位度/秒</param>
        /// <param name="localCompensateX">补偿的 X 线速度，单位 mm/s</param>
        /// <param name="localCompensateY">补偿的 Y 线速度，单位 mm/s</param>
        /// <param name="localCompensateTh">补偿的角速度，单位度/秒</param>
        public bool SendRotateMotion(
            float rotSpeed,
            TimeSpan? deltaTime = null,
            float localCompensateX = 0f,
            float localCompensateY = 0f,
            float localCompensateTh = 0f)
        {
            if (!Valid)
            {
                return FailMotionDecomposition("SendRotateMotion", "invalid chassis", deltaTime);
            }
            LastMotionDecomposeFailureReason = "";
            // An all-zero input is a stop: one ramp step down, reported as success and as aligned.
            if (Math.Abs(rotSpeed) < 1e-6f && Math.Abs(localCompensateX) < 1e-6f &&
                Math.Abs(localCompensateY) < 1e-6f && Math.Abs(localCompensateTh) < 1e-6f)
            {
                LastRotateAligned = true;
                RampStop(deltaTime);
                return true;
            }
            var angles = new float[_steerWheels.Count];
            var directions = new int[_steerWheels.Count];
            var magnitudes = new float[_steerWheels.Count];
            bool alignmentFinite = true;

            // 补偿线速度按原点偏置角旋转到车体坐标系。
            double thRad = _originBiasTh / 180.0 * Math.PI;
            double thCos = Math.Cos(thRad);
            double thSin = Math.Sin(thRad);
            double compVxBody = localCompensateX * thCos - localCompensateY * thSin;
            double compVyBody = localCompensateX * thSin + localCompensateY * thCos;
            // Angular rates are converted to radians per second, so a rate times a position gives
            // speed in position units per second.
            double rotSpeedRad = rotSpeed / 180.0 * Math.PI;
            double compOmegaRad = localCompensateTh / 180.0 * Math.PI;
            double biasX = _originBiasX;
            double biasY = _originBiasY;
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                var sw = _steerWheels[i];
                double wx = sw.Position.X;
                double wy = sw.Position.Y;
                // Rigid rotation about the body origin gives a velocity of (-w*y, w*x). Example: a
                // wheel at (600, 0) at 30 deg/s gets (0, 314), which is 0.314 after the division
                // by 1000 below, at heading 90.
                double rotVx = -rotSpeedRad * wy;
                double rotVy = rotSpeedRad * wx;
                // The compensating rotation turns about the origin-bias point, not about the body
                // origin.
                double compVx = compVxBody - compOmegaRad * (wy - biasY);
                double compVy = compVyBody + compOmegaRad * (wx - biasX);
                // 补偿速度不超过自转切向速度的 RotateCompTangentFrac 倍。
                if (RotateCompTangentFrac >= 0f)
                {
                    double rotMag = Math.Sqrt(rotVx * rotVx + rotVy * rotVy);
                    double compMag = Math.Sqrt(compVx * compVx + compVy * compVy);
                    double tangentMag = RotateCompTangentFrac * rotMag;
                    // Example: a fraction of 0.5 and a tangential magnitude of 314 cap the
                    // correction at 157, so a correction of magnitude 200 is scaled by 0.785. With
                    // rotSpeed 0 the cap is 0, so a correction alone produces no speed and the
                    // wheels take the tangent heading.
                    if (compMag > tangentMag && compMag > 1e-6)
                    {
                        double scale = tangentMag / compMag;
                        compVx *= scale;
                        compVy *= scale;
                    }
                }
                double velX = rotVx + compVx;
                double velY = rotVy + compVy;
                double velMag = Math.Sqrt(velX * velX + velY * velY);
                magnitudes[i] = (float)(velMag / 1000.0);
                // A vanishing velocity falls back to the tangent heading so that the angle stays
                // defined.
                float reqTh = velMag < 1e-6
                    ? (float)(Math.Atan2(wx, -wy) / Math.PI * 180)
                    : (float)(Math.Atan2(velY, velX) / Math.PI * 180);
                reqTh = CommonMath.ThDiff(reqTh, sw.ZeroDirection);
                if (!TryResolveWheelAngle(i, reqTh, "SendRotateMotion", out angles[i], out directions[i], out string reason))
                {
                    return FailMotionDecomposition("SendRotateMotion", reason, deltaTime);
                }
                _wheelDirs[i] = directions[i];
            }
            // Angles are written only after every wheel has resolved.
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                SendTh(i, angles[i]);
            }
            // 仅当每个轮子都已到位时才驱动，速度按最差的角度误差衰减。
            float worstAlignmentError = 0f;
            float alignmentTolerance = 2f;
            float minimumAlignment = 1f;
            for (int wheelIndex = 0; wheelIndex < _steerWheels.Count; wheelIndex++)
            {
                float actualTh = _steerWheels[wheelIndex].ReadAngle();
                // The difference is unwrapped, as in PrepareRotateWheels. Nothing latches here: a
                // wheel drifting past 2 degrees drops every wheel's speed to zero on the very next
                // call.
                float alignmentError = Math.Abs(angles[wheelIndex] - actualTh);
                worstAlignmentError = Math.Max(worstAlignmentError, alignmentError);
                minimumAlignment = Math.Min(
                    minimumAlignment,
                    (float)CommonMath.gaussmf(alignmentError, Math.Max(SteeringAlignmentSigmaDegrees, 0.1f), 0f));
                if (float.IsNaN(actualTh) || float.IsInfinity(actualTh) ||
                    alignmentError > alignmentTolerance)
                {
                    alignmentFinite = false;
                }
            }
            LastRotateAligned = alignmentFinite;
            float angleGate = alignmentFinite ? minimumAlignment : 0f;
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                _debugSpeeds[i] = magnitudes[i] * directions[i];
                // Wheel speed is the velocity magnitude signed by the wheel's drive direction.
                // Passing axisDiff true with a zero center makes differential wheels split their
                // speeds by distance from the body origin.
                AccumulateSpeed(i, magnitudes[i] * angleGate * directions[i], true, Vector2.Zero, deltaTime: deltaTime);
            }
            if ((DateTime.Now - _rotDbgLast).TotalMilliseconds >= 300)
            {
                _rotDbgLast = DateTime.Now;
                var dbg = new StringBuilder();
                dbg.Append($"SendRotateMotion in:{rotSpeed:F1} aligned:{alignmentFinite} maxDth:{worstAlignmentError:F1} slowFac:{minimumAlignment:F2} gate:{angleGate:F2} biasTh:{_originBiasTh:F1} comp(vx:{localCompensateX:F1} vy:{localCompensateY:F1} om:{localCompensateTh:F1})");
                for (int i = 0; i < _steerWheels.Count; i++)
                {
                    var sw = _steerWheels[i];
                    var readCurrentTh = sw.ReadAngle();
                    float thError = Math.Abs(CommonMath.ThDiff(angles[i], readCurrentTh));
                    dbg.Append($" | w{i} tgt:{angles[i]:F1} read:{readCurrentTh:F1} dth:{thError:F1} dir:{directions[i]} R:{sw.Position.Length():F0} v:{magnitudes[i] * angleGate * directions[i]:F3} send:{sw.GetSendSpeed():F2}");
                }
                Chronicle.Log(dbg.ToString(), "RotateDbg");
            }
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
        }

        /// <summary>
        /// Falls linearly from 1 at zero turn to 1 minus MinTurnSpeedFac at MaxTurnThreshold and
        /// beyond. Example: threshold 90, factor 0.6 and turn 45 give 1 - 0.5*0.6 = 0.7.
        /// </summary>
        public override float CalculateTurningSpeedDecayFac(float turn)
        {
            return (1 - Math.Min(turn, MaxTurnThreshold) / MaxTurnThreshold * MinTurnSpeedFac);
        }

        /// <summary>
        /// Returns a new list, so reordering it does not affect the chassis, but the wheel objects
        /// themselves are shared.
        /// </summary>
        public List<SteerWheel> GetSteerWheels()
        {
            return _steerWheels.ToList();
        }

        /// <summary>
        /// The only place the decompositions write steering, which keeps _sendAngle equal to the
        /// last command for the alignment checks.
        /// </summary>
        private void SendTh(int i,float targetTh)
        {
            _steerWheels[i].WriteAngle(targetTh);
            _sendAngle[i] = targetTh;
        }

        /// <summary>
        /// 按机械限位比较 0 度与 180 度两个候选舵角的余量。
        /// direction 为 1 表示 0 度余量更大，-1 表示 180 度余量更大，0 表示都没有余量。
        /// </summary>
        private (int direction, float forwardMargin, float reverseMargin) DetermineWheelDirection(SteerWheel wheel)
        {
            // The limits are shifted into the body frame by ZeroDirection before comparing, and a
            // tie goes to forward. Example: limits -90 and 90 with zero direction 0 give a forward
            // margin of 90 and a reverse margin of -90, so the direction is 1.
            float lower = (float)CommonMath.RoundTh(
                wheel.AngleLowerLimit + wheel.ZeroDirection);
            float upper = (float)CommonMath.RoundTh(
                wheel.AngleUpperLimit + wheel.ZeroDirection);
            for (; upper < lower; upper += 360f) { }
            float forward = 0f;
            float reverse = 180f;
            float forwardMargin = Math.Min(upper - forward, forward - lower);
            float reverseMargin = Math.Min(upper - reverse, reverse - lower);

            // 选择机械限位余量更大的候选角度。都没有有效余量时返回 0。
            if (forwardMargin >= reverseMargin && forwardMargin > 0)
                return (1, forwardMargin, reverseMargin);
            if (reverseMargin > forwardMargin && reverseMargin > 0)
                return (-1, forwardMargin, reverseMargin);
            else
                return (0, forwardMargin, reverseMargin);
        }

        // i：第i个轮子
        // v: 目标速度，米每秒
        // axisDiff: 是否存在旋转中心
        // rotCenter: 若存在旋转中心，则为旋转中心位置
        // accelerationOverrideMetersPerSecondSquared: 可选，仅在速度增大时替代默认加速度
        void AccumulateSpeed(
            int i,
            float v,
            bool axisDiff,
            Vector2 rotCenter,
            TimeSpan? deltaTime = null,
            float? accelerationOverrideMetersPerSecondSquared = null)
        {
            // One ramp step: the written speed moves toward v by at most acceleration times
            // elapsed time, where elapsed is deltaTime or the time since LastMoveTime.
            // AccPerSecond applies while the magnitude grows and DeAccPerSecond otherwise,
            // including the whole run down to zero when the sign flips. Example: sent 0.2, target
            // 0.5, AccPerSecond 1 and 0.1 s elapsed give 0.3.
            _targetSpeeds[i] = v;
            int direction = Math.Sign(_targetSpeeds[i] - _sendSpeeds[i]);
            bool increasingMagnitude = Math.Abs(_targetSpeeds[i]) > Math.Abs(_sendSpeeds[i]);
            var acceleration = increasingMagnitude ? AccPerSecond : DeAccPerSecond;
            if (increasingMagnitude && accelerationOverrideMetersPerSecondSquared.HasValue)
            {
                acceleration = accelerationOverrideMetersPerSecondSquared.Value;
            }
            _sendSpeeds[i] += direction * (Math.Min(Math.Abs(_targetSpeeds[i] - _sendSpeeds[i]),
                acceleration * (float)((deltaTime ?? DateTime.Now - this.LastMoveTime).TotalSeconds)));
            if (_steerWheels[i] is DiffSteerWheel dsw)
            {
                if (axisDiff)
                {
                    // For a differential wheel in a turn, each drive wheel gets the module speed
                    // scaled by its own distance to the center over the module's distance.
                    // Example: module 1000 from the center, drive wheels at 950 and 1050, speed
                    // 0.5, gives 0.475 and 0.525.
                    var radius = Vector2.Distance(rotCenter, dsw.Position);
                    // Use the commanded target angle, not ReadAngle(), to place the two drive wheels.
                    var lastTh = _sendAngle[i];
                    var posL = CommonMath.Transform2D(dsw.Position, lastTh + 90, new Vector2(dsw.WheelDistance, 0));
                    var posR = CommonMath.Transform2D(dsw.Position, lastTh - 90, new Vector2(dsw.WheelDistance, 0));
                    dsw.WriteLeftSpeed(_sendSpeeds[i] / radius * Vector2.Distance(rotCenter, posL));
                    dsw.WriteRightSpeed(_sendSpeeds[i] / radius * Vector2.Distance(rotCenter, posR));
                }
                else
                {
                    dsw.WriteLeftSpeed(_sendSpeeds[i]);
                    dsw.WriteRightSpeed(_sendSpeeds[i]);
                }
            }
            else
            {
                _steerWheels[i].WriteSpeed(_sendSpeeds[i]);
            }

            if (Debug)
            {
                Console.WriteLine($"Ackermann wheel{i}: target:{_targetSpeeds[i]:0.00},send:{_sendSpeeds[i]:0.0}");
            }
        }

        /// <summary>
        /// 按 X 坐标计算轴，值是最大的在最前面
        /// </summary>
        void CalculateAxes()
        {
            // Projecting on the unit X vector yields each wheel's X. The wheel and base lists are
            // rebuilt from the same sorted pairs, so _wheelBases[i] belongs to _steerWheels[i].
            // GeometricControlPoints are replaced with new control points at plus and minus
            // ControlPointRadius.
            var sorted = _steerWheels.Select(sw => (sw, Vector2.Dot(sw.Position, new Vector2(1, 0))))
                .OrderByDescending(ax => ax.Item2).ToList();
            _wheelBases = sorted.Select(ax => ax.Item2).ToList();
            _steerWheels = sorted.Select(ax => ax.sw).ToList();

            GeometricControlPoints = new List<GeometricControlPoint>
            {
                new GeometricControlPoint(new Vector2(ControlPointRadius, 0)),
                new GeometricControlPoint(new Vector2(-ControlPointRadius, 0))
            };
            _frontBase = _wheelBases.First();
            _rearBase = _wheelBases.Last();
        }

        /// <summary>
        /// 重置底盘状态以进行新的运动计算
        /// </summary>
        void ResetMotionState()
        {
            // Stamping LastMoveTime makes the first ramp and slew step after a mode change cover
            // almost no time. Clearing GoingWheelAligned makes SendMotion wait for alignment
            // again, and every wheel's direction returns to forward.
            LastMoveTime = DateTime.Now;
            GoingWheelAligned = false;
            _wheelDirs = Enumerable.Repeat(1, _steerWheels.Count).ToList();
        }

        public void AddTestFunction()
        {
            
        }
        
        /// <summary>
        /// Velocity of a point at pos (in position units divided by 1000) on a body moving at vx,
        /// vy with vth in degrees per second: (vx - w*y, vy + w*x). Example: pos (600, 300), vx 0.2
        /// and vth 10 give w of 0.1745 and (0.148, 0.105).
        /// </summary>
        Vector2 VectorVelocity(Vector2 pos, float vx, float vy, float vth, int i)
        {
            var dy = -vth / 180 * (float)Math.PI * pos.Y / 1000f; 
            var dx = vth / 180 * (float)Math.PI * pos.X / 1000f;
            return new Vector2(vx + dy, vy + dx);
        }

        (float angle,float speed) AngleAndSpeed(Vector2 pos, float vx, float vy, float vth, int i)
        {
            // Returns the heading in degrees and the magnitude; the example above gives about 35.3
            // degrees and 0.181.
            var v = VectorVelocity(pos, vx, vy, vth, i);
            return ((float)(Math.Atan2(v.Y, v.X) / Math.PI * 180), v.Length());
        }

        /// <summary>
        /// 把车体 XYTh 速度命令分解到各舵轮。
        /// </summary>
        public bool SendXYThSpeed(
            float vx,
            float vy,
            float vth,
            TimeSpan? deltaTime = null,
            bool enableDifferentialSteerFeedforward = false)
        {
            // Convenience overload without the pure-rotation acceleration.
            return SendXYThSpeed(
                vx,
                vy,
                vth,
                deltaTime,
                enableDifferentialSteerFeedforward,
                null);
        }

        public bool SendXYThSpeed(
            float vx,
            float vy,
            float vth,
            TimeSpan? deltaTime,
            bool enableDifferentialSteerFeedforward,
            float? pureRotationAngularAccelerationDegreesPerSecondSquared)
        {
            if (!Valid)
            {
                return FailMotionDecomposition("SendXYThSpeed", "invalid chassis", deltaTime);
            }
            // A pure-rotation angular acceleration is accepted only as a finite positive value
            // together with a pure rotation command (vx and vy zero, vth nonzero); anything else
            // fails the whole call.
            if (pureRotationAngularAccelerationDegreesPerSecondSquared.HasValue)
            {
                var measuredPureAngularAcceleration =
                    pureRotationAngularAccelerationDegreesPerSecondSquared.Value;
                if (float.IsNaN(measuredPureAngularAcceleration) ||
                    float.IsInfinity(measuredPureAngularAcceleration) ||
                    measuredPureAngularAcceleration <= 0f ||
                    Math.Abs(vx) >= 1e-6f ||
                    Math.Abs(vy) >= 1e-6f ||
                    Math.Abs(vth) < 1e-6f)
                {
                    return FailMotionDecomposition(
                        "SendXYThSpeed",
                        "pureRotationAngularAccelerationDegreesPerSecondSquared",
                        deltaTime);
                }
            }

            // After the check above this is simply whether the acceleration was given.
            bool pureRotationAugment = pureRotationAngularAccelerationDegreesPerSecondSquared.HasValue &&
                                       Math.Abs(vx) < 1e-6f &&
                                       Math.Abs(vy) < 1e-6f &&
                                       Math.Abs(vth) >= 1e-6f;
            // A zero command takes one ramp step and clears every mode flag, so the next nonzero
            // command starts with ResetMotionState and a fresh alignment wait.
            if (Math.Abs(vx) < 1e-6f && Math.Abs(vy) < 1e-6f && Math.Abs(vth) < 1e-6f)
            {
                RampStop(deltaTime);
                XYThActive = false;
                _xyThWheelsAligned = false;
                GoingActive = false;
                RotatingActive = false;
                LastMotionDecomposeFailureReason = "";
                return true;
            }
            // Entering XYTh mode from another mode resets ramp timing and directions and requires
            // alignment again; AdoptPreparedRotateWheelsForXYTh sets XYThActive beforehand to skip
            // this.
            if (!XYThActive)
            {
                ResetMotionState();
                _xyThWheelsAligned = false;
            }
            XYThActive = true;
            GoingActive = false;
            RotatingActive = false;
            var angles = new float[_steerWheels.Count];
            // angles holds signed wheel speeds and steerAngles the resolved steering; a null entry
            // means the wheel keeps its previous steering command.
            var steerAngles = new float?[_steerWheels.Count];
            bool allAligned = true;
            float maxAlignmentError = 0f;
            float angleAlignmentScale = 1f;
            bool diagnostics = Debug && (DateTime.Now - _xyThDiagnosticsLastTime).TotalMilliseconds >= 250;
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                var sw = _steerWheels[i];
                var (dirEquelX, speed) = AngleAndSpeed(sw.Position, vx, vy, vth, i);
                float speedDeadband = Math.Max(WheelDirectionDeadbandMetersPerSecond, 0f);
                // Wheels under the deadband get zero speed and are left out of the alignment error
                // and the scale.
                if (speed < speedDeadband)
                {
                    angles[i] = 0;
                    if (diagnostics)
                    {
                        Chronicle.Toast(
                            $"hold-angle speed:{speed:F4} deadband:{speedDeadband:F4}",
                            $"{nameof(SendXYThSpeed)}-{i}");
                    }
                    continue;
                }
                // Invalid angle feedback fails the call before any angle is written.
                float currentActualTh = sw.ReadAngle();
                if (float.IsNaN(currentActualTh) || float.IsInfinity(currentActualTh))
                {
                    return FailMotionDecomposition(
                        "SendXYThSpeed",
                        $"wheel {i} angle feedback is invalid: {currentActualTh}",
                        deltaTime);
                }
                if (!TryResolveWheelAngle(
                        i,
                        CommonMath.ThDiff(dirEquelX, sw.ZeroDirection),
                        nameof(SendXYThSpeed),
                        out float th,
                        out int dir,
                        out string failureReason))
                {
                    return FailMotionDecomposition("SendXYThSpeed", failureReason, deltaTime);
                }
                // A reversed wheel drives backwards, so its speed takes the chosen direction's
                // sign.
                speed *= dir;
                _wheelDirs[i] = dir;
                angles[i] = speed;
                steerAngles[i] = th;
                // The error is unwrapped, as in the rotate path. Every resolved wheel must be
                // within 2 degrees for the latch below to set.
                float alignmentError = Math.Abs(th - currentActualTh);
                maxAlignmentError = Math.Max(maxAlignmentError, alignmentError);
                angleAlignmentScale = Math.Min(
                    angleAlignmentScale,
                    (float)CommonMath.gaussmf(alignmentError, Math.Max(SteeringAlignmentSigmaDegrees, 0.1f), 0f));
                if (alignmentError > 2.0f)
                {
                    allAligned = false;
                }
                if (diagnostics)
                {
                    Chronicle.Toast(
                        $"ready:{_xyThWheelsAligned} " +
                        $"err:{alignmentError:F1} scale:{angleAlignmentScale:F2} " +
                        $"s:{speed:F3} th:{th:F1} actualTh:{currentActualTh:F1}",
                        $"{nameof(SendXYThSpeed)}-{i}");
                }
            }
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                if (steerAngles[i].HasValue)
                {
                    SendTh(i, steerAngles[i].Value);
                }
            }
            // The latch only sets here. Once set, later misalignment only slows the wheels through
            // the Gaussian scale; stopping, a zero command or a mode change clears it.
            if (!_xyThWheelsAligned && allAligned)
            {
                _xyThWheelsAligned = true;
            }

            float speedScale = _xyThWheelsAligned ? angleAlignmentScale : 0f;
            float vthRad = vth * (float)(Math.PI / 180.0);
            // Below 1e-4 rad/s no feedforward is used, and differential wheels get equal left and
            // right speeds.
            bool diffSteerFeedforward = enableDifferentialSteerFeedforward && Math.Abs(vthRad) > 1e-4f;
            Vector2 rotationCenter = Vector2.Zero;
            if (diffSteerFeedforward)
            {
                // The rotation center follows from the body velocity as (-vy/w, vx/w), times 1000
                // into position units. Example: vx 0.2, vy 0 and vth 10 deg/s give (0, 1146).
                rotationCenter = new Vector2(-vy / vthRad * 1000f, vx / vthRad * 1000f);
            }
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                _debugSpeeds[i] = angles[i];
                float? wheelOmegaDeltaOverride = null;
                if (pureRotationAugment)
                {
                    // In pure rotation, each wheel's ramp while speeding up uses the angular
                    // acceleration times its distance from the body origin in metres, so wheels
                    // starting from rest reach their speeds together. Example: 30 deg/s² and a
                    // wheel 800 from the origin give 0.5236*0.8, about 0.419.
                    float wheelRadiusMeters = _steerWheels[i].Position.Length() / 1000f;
                    wheelOmegaDeltaOverride = pureRotationAngularAccelerationDegreesPerSecondSquared.Value *
                        (float)(Math.PI / 180.0) * wheelRadiusMeters;
                }
                AccumulateSpeed(
                    i,
                    speedScale * angles[i],
                    diffSteerFeedforward,
                    rotationCenter,
                    deltaTime,
                    wheelOmegaDeltaOverride);
            }
            if (diagnostics)
            {
                _xyThDiagnosticsLastTime = DateTime.Now;
                Chronicle.Toast(
                    $"ready:{_xyThWheelsAligned} " +
                    $"maxErr:{maxAlignmentError:F1} scale:{speedScale:F2} " +
                    $"cmd:({vx:F3},{vy:F3},{vth:F1})",
                    "SendXYThSpeed-alignment");
            }
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
        }

        /// <summary>
        /// Estimates body velocity by solving rigid motion for every pair of wheels and averaging
        /// the n(n-1)/2 results. isActual selects read angles and speeds instead of the commanded
        /// _sendAngle and _debugSpeeds. Positions are divided by 1000 to match wheel speed units.
        /// </summary>
        public override CarSpeed GetCarSpeed(bool isActual = false)
        {
            List<float> vxs = new List<float>();
            List<float> vys = new List<float>();
            List<float> vws = new List<float>();
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                var w1 = _steerWheels[i];
                var p1 = w1.Position / 1000;
                var th1 = isActual ? w1.ReadAngle() / 180f * (float)Math.PI : _sendAngle[i] / 180f * (float)Math.PI;
                var v1 = isActual ? w1.ReadSpeed() : _debugSpeeds[i];
                var vec1 = new Vector2(v1 * (float)Math.Cos(th1), v1 * (float)Math.Sin(th1));
                for (int j = i + 1; j < _steerWheels.Count; j++)
                {
                    var w2 = _steerWheels[j];
                    var p2 = w2.Position / 1000;
                    var th2 = isActual ? w2.ReadAngle() / 180f * (float)Math.PI : _sendAngle[j] / 180f * (float)Math.PI;
                    var v2 = isActual ? w2.ReadSpeed() : _debugSpeeds[j];
                    var vec2 = new Vector2(v2 * (float)Math.Cos(th2), v2 * (float)Math.Sin(th2));
                    var (vxx, vyy, vww) = CenterVelocityFromPoints(p1, vec1, p2, vec2);
                    vxs.Add(vxx);
                    vys.Add(vyy);
                    vws.Add(vww);
                }
            }

            return new CarSpeed
            {
                Vx = vxs.Average(),
                Vy = vys.Average(),
                // The point solve returns radians/s; CarSpeed uses degrees.
                Vw = (float)(vws.Average() / Math.PI * 180)
            };
        }

        /// <summary>
        /// 两个点和两个点的速度，返回中心点的速度和角速度
        /// </summary>
        /// <param name="a">轮子位置1</param>
        /// <param name="va">轮子速度1</param>
        /// <param name="b">轮子位置2</param>
        /// <param name="vb">轮子速度2</param>
        /// <returns></returns>
        static (float, float, float) CenterVelocityFromPoints(Vector2 a,
            Vector2 va, Vector2 b, Vector2 vb)
        {
            // For a rigid body, va.X - vb.X = w(b.Y - a.Y) and va.Y - vb.Y = w(a.X - b.X), so
            // either ratio gives w; the Y-based one is used unless it is exactly zero. Then vx =
            // va.X + w*a.Y and vy = va.Y - w*a.X. Example: points (0.5, 0) and (-0.5, 0) with
            // velocities (0.2, 0.1) and (0.2, -0.1) give w 0.2, vx 0.2 and vy 0.
            float k1 = 0, k2 = 0, k = 0;
            float phi = 0, b2 = 0;
            float limit = 0.0000001f;
            if (Math.Abs(a.Y - b.Y) > limit)
            {
                k1 = (va.X - vb.X) / (b.Y - a.Y);
            }

            if (Math.Abs(a.X - b.X) > limit)
            {
                k2 = (va.Y - vb.Y) / (a.X - b.X);
            }

            k = k1 == 0 ? k2 : k1;
            phi = (va.X) + k * (a.Y);
            b2 = (va.Y) - k * (a.X);
            return (phi, b2, k);
        }

        /// <summary>
        /// 提交外部给定的轮组目标（舵角为弧度，速度为米每秒）。
        /// 全部目标校验通过后才写入轮子。
        /// </summary>
        public void ApplyWheelTargets(IReadOnlyList<WheelTarget> targets)
        {
            // The layout check comes first, so calling this before a valid Initialize throws
            // InvalidOperationException even when targets is null.
            EnsureWheelTargetLayout();
            if (targets == null)
            {
                throw new ArgumentNullException(nameof(targets));
            }
            if (targets.Count != _steerWheels.Count)
            {
                throw new ArgumentException("目标必须覆盖底盘全部轮子。", nameof(targets));
            }
            // 提交前对全部目标进行验证和缓冲。这样即使存在一个
            // 无效或重复命令，也不会留下部分写入的轮子状态。
            var ordered = new WheelTarget[_steerWheels.Count];
            var commands = new (float angle, float speed, float left, float right)[ordered.Length];
            bool anyCommanded = false;
            foreach (var target in targets)
            {
                if (target == null || target.Wheel == null)
                {
                    throw new ArgumentException("目标和轮子不能为空。", nameof(targets));
                }
                // Wheels are matched by reference. With the count equal to the wheel count and
                // duplicates rejected, every slot of ordered receives exactly one target.
                int wheelIndex = _steerWheels.FindIndex(candidate => ReferenceEquals(candidate, target.Wheel));
                if (wheelIndex < 0 || ordered[wheelIndex] != null)
                {
                    throw new ArgumentException("轮子不属于当前底盘或重复出现。", nameof(targets));
                }
                // Converts radians to degrees. The limit check compares this raw value with the
                // unwrapped limits, so an angle a turn away from the window is rejected rather
                // than wrapped; with limits of -180 and 180, 3.5 rad (about 200.5 degrees) is
                // rejected.
                float steering = ToWheelTargetFloat(target.SteeringAngleRadians * 57.29577951308232);
                var sendSpeed = ToWheelTargetFloat(target.SpeedMetersPerSecond);
                var wheel = target.Wheel;
                float steeringLowerLimit = ToWheelTargetFloat(wheel.AngleLowerLimit);
                float steeringUpperLimit = ToWheelTargetFloat(wheel.AngleUpperLimit);
                if (steeringLowerLimit > steeringUpperLimit ||
                    steering < steeringLowerLimit || steering > steeringUpperLimit)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(targets),
                        "目标舵角超出旧轮子机械限位。");
                }
                float left = 0f;
                float right = 0f;
                // A differential wheel is driven by its left and right targets; its
                // SpeedMetersPerSecond only feeds the bookkeeping.
                if (wheel is DiffSteerWheel)
                {
                    if (target.LeftSpeedMetersPerSecond == null || target.RightSpeedMetersPerSecond == null)
                    {
                        throw new ArgumentException(
                            "差速舵轮必须提供左右驱动轮目标。",
                            nameof(targets));
                    }
                    left = ToWheelTargetFloat(target.LeftSpeedMetersPerSecond.Value);
                    right = ToWheelTargetFloat(target.RightSpeedMetersPerSecond.Value);
                }
                ordered[wheelIndex] = target;
                commands[wheelIndex] = (steering, sendSpeed, left, right);
            }

            // Steering for every wheel is written before any speed is written.
            for (int i = 0; i < ordered.Length; i++)
            {
                SendTh(i, commands[i].angle);
            }
            for (int i = 0; i < ordered.Length; i++)
            {
                var wheel = ordered[i].Wheel;
                var command = commands[i];
                if (wheel is DiffSteerWheel differential)
                {
                    differential.WriteLeftSpeed(command.left);
                    differential.WriteRightSpeed(command.right);
                    // Set directly, since no WriteSpeed call is made for a differential wheel.
                    wheel._sendSpeed = command.speed;
                    anyCommanded |= command.left != 0f || command.right != 0f;
                }
                else
                {
                    wheel.WriteSpeed(command.speed);
                    anyCommanded |= command.speed != 0f;
                }
            }
            for (int i = 0; i < ordered.Length; i++)
            {
                // Ramp state is seeded with the committed speeds, so a later ramped command starts
                // from them instead of from older values.
                _targetSpeeds[i] = _sendSpeeds[i] = _debugSpeeds[i] = commands[i].speed;
            }
            // All mode flags and alignment latches are cleared, so whichever motion command comes
            // next starts fresh and waits for alignment.
            GoingActive = false;
            RotatingActive = false;
            XYThActive = false;
            GoingWheelAligned = false;
            _xyThWheelsAligned = false;
            LastRotateAligned = false;
            _rotCenter = Vector2.Zero;
            State = anyCommanded ? ChassisState.Moving : ChassisState.Standby;
            StateDescription = "外部轮组目标已提交";
            LastMotionDecomposeFailureReason = "";
            LastMoveTime = DateTime.Now;
        }

        /// <summary>
        /// 停止外部轮组目标驱动，保留舵角命令。
        /// </summary>
        public void StopWheelTargets()
        {
            // Stops at once without ramping while keeping the steering. It also clears
            // _targetSpeeds and each wheel's _sendSpeed, which PredefinedDriveStop does not set
            // directly, then runs CustomDriveStop if one is set.
            EnsureWheelTargetLayout();
            PredefinedDriveStop();
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                _targetSpeeds[i] = 0;
                _steerWheels[i]._sendSpeed = 0;
            }
            GoingWheelAligned = false;
            _xyThWheelsAligned = false;
            LastRotateAligned = false;
            _rotCenter = Vector2.Zero;
            State = ChassisState.Standby;
            StateDescription = "外部轮组停止目标已提交";
            CustomDriveStop?.Invoke();
        }

        void EnsureWheelTargetLayout()
        {
            // Valid alone is not enough: the buffers must also match the current wheel count,
            // which fails if wheels were added after Initialize.
            if (!Valid || _sendSpeeds == null || _sendSpeeds.Count != _steerWheels.Count)
            {
                throw new InvalidOperationException(
                    "请在布局确定后调用Initialize，再提交轮组目标。");
            }
        }

        /// <summary>
        /// A double beyond float range casts to infinity and is rejected the same way.
        /// </summary>
        static float ToWheelTargetFloat(double value)
        {
            var converted = (float)value;
            if (float.IsNaN(converted) || float.IsInfinity(converted))
            {
                // 旧式轮子接口本身就使用 float；这些非有限值没有
                // 可表示的舵角或速度，因此先失败再写轮子，
                // 避免出现部分提交后的不一致状态。
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    "目标必须是旧接口可表示的有限数值。");
            }
            return converted;
        }

        /// <summary>
        /// Turns current toward target along the shorter way by at most GcpThetaPerSecond times the
        /// time since LastMoveTime. Example: current 0, target 30, 60 deg/s and 0.1 s give 6.
        /// </summary>
        void UpdateLastGcpTheta(ref float current, float target, int id)
        {
            float delta = CommonMath.ThDiff(target, current);
            current = (float)CommonMath.RoundTh(current + Math.Sign(delta) * Math.Min(Math.Abs(delta),
                this.GcpThetaPerSecond * (float)((DateTime.Now - this.LastMoveTime).TotalSeconds)));
        }

        /// <summary>
        /// Averages unit vectors, so the mean wraps correctly: 170 and -170 average to 180, not 0.
        /// Exactly opposite angles have no mean, and the left angle is returned.
        /// </summary>
        internal static float AverageAngle(float left, float right)
        {
            double leftRad = left / 180 * Math.PI;
            double rightRad = right / 180 * Math.PI;
            double x = Math.Cos(leftRad) + Math.Cos(rightRad);
            double y = Math.Sin(leftRad) + Math.Sin(rightRad);
            if (Math.Abs(x) < 1e-6 && Math.Abs(y) < 1e-6)
            {
                return (float)CommonMath.RoundTh(left);
            }
            return (float)CommonMath.RoundTh(Math.Atan2(y, x) / Math.PI * 180);
        }

        /// <summary>
        /// Returns the fraction of the way current lies from left to right, clamped to 0 and 1;
        /// SendMotion passes rear X, the wheel's X and front X.
        /// </summary>
        internal static float Interpolate(float left, float current, float right)
        {
            if (current <= left)
            {
                return 0;
            }
            if (current >= right)
            {
                return 1;
            }
            return (current - left) / (right - left);
        }

        /// <summary>
        /// One forward or reversed steering option for a wheel: its angle placed in the limit
        /// window, the margin to the nearer limit, its drive sign and the window used.
        /// </summary>
        private struct WheelAngleCandidate
        {
            public bool Valid;
            public float RawAngle;
            public float NormalizedAngle;
            public float Margin;
            public int Direction;
            public float Lower;
            public float Upper;
        }
    }
}
