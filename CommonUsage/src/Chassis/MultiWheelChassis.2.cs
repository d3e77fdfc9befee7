/*
 * Drives a chassis of two or more steerable or differential wheels by turning a chassis command
 * into a heading and a signed speed for each wheel. SendMotion works from front and rear axis
 * angles and the center where lines perpendicular to them meet. SendRotateMotion spins about the
 * origin with an optional compensation velocity, and SendXYThSpeed takes body velocities. All
 * three pick each wheel's forward or reversed heading inside its angle limits through
 * TryResolveWheelAngle, write it with SendTh, and pass speeds to AccumulateSpeed, which limits
 * each change by the time elapsed since LastMoveTime. The Going, Rotating and XYTh flags mark the
 * active mode; entering a mode resets directions, alignment and timing through ResetMotionState.
 * Initialize must run after the wheels are added, and any failure records a reason and takes one
 * ramp step toward a stop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Text;
using CommonUsage.Mathematics;
using FundamentalLib;

namespace CommonUsage.Chassis
{
    public class MultiWheelChassis : AbstractChassis
    {
        /// <summary>
        /// Wheels in the order set by Initialize and CalculateAxes, which is descending X, so index
        /// 0 is the frontmost wheel. Every per-wheel list uses this index and is sized only by
        /// Initialize.
        /// </summary>
        private List<SteerWheel> _steerWheels = new List<SteerWheel>();
        /// <summary>
        /// Speeds actually written to the wheels after ramping; AccumulateSpeed moves them toward
        /// _targetSpeeds.
        /// </summary>
        private List<float> _sendSpeeds;
        /// <summary>
        /// Latest unramped target speed per wheel, as handed to AccumulateSpeed.
        /// </summary>
        private List<float> _targetSpeeds;
        /// <summary>
        /// Last angle written per wheel by SendTh; it is read by the alignment checks, the
        /// differential left/right split and the commanded-speed estimate in GetCarSpeed.
        /// </summary>
        private List<float> _sendAngle;
        /// <summary>
        /// Signed commanded speed per wheel, recorded by SendMotion and zeroed by both stops;
        /// GetCarSpeed uses it when isActual is false.
        /// </summary>
        private List<float> _debugSpeeds;
        /// <summary>
        /// Per-wheel speed ratio from SendMotion: the wheel's distance to the rotation center over
        /// the center's distance from the origin, or 1 when the axes are parallel.
        /// </summary>
        private List<float> _tmpSpeeds;
        /// <summary>
        /// Holds +1 or -1 per wheel: the wheel either points along its target heading, or points
        /// 180° away with its speed sign flipped. TryResolveWheelAngle prefers the stored sign, so
        /// a wheel keeps its direction while that candidate stays valid.
        /// </summary>
        private List<int> _wheelDirs;
    
        # region unique parameters

        public float ThConsistentThreshold = 1; //在多轮底盘中, 若不同轮子的角度在此范围内则认为角度一致
        public float ControlPointRadius = 500; //控制点的半径, 单位[mm]
        
        /// <summary>
        /// 原地旋转时车体平移补偿速度的幅度上限比例: 每轮补偿速度幅度不超过 frac * |旋转产生的速度|。
        ///   frac = 0.5 : 当前默认
        ///   frac = 0.0 : 补偿速度置零
        ///   frac &lt; 0   : 不限制补偿幅度
        /// 仅影响原地旋转(SendRotateMotion)。
        /// </summary>
        public float RotateCompTangentFrac = 0.5f;
        
        /// <summary>
        /// 最近一次 SendRotateMotion 调用时, 底盘是否处于"等效纯旋转"状态(各轮角度误差均在
        /// 旋转一致性阈值内)。当此值为 false 时, 各轮存在较大角度误差, 因而无法完成原地旋转。
        /// </summary>
        public bool LastRotateAligned { get; private set; } = true;

        /// <summary>
        /// 最近一次运动调用(<see cref="SendMotion"/> / <see cref="SendRotateMotion"/> / <see cref="SendXYThSpeed"/>)的角度分解失败原因。
        /// 为空表示最近一次调用成功或未发生调用。
        /// </summary>
        public string LastMotionDecomposeFailureReason { get; private set; } = "";

        public float MinimumTurningAngleForAckermann = 60;
        
        /// <summary>
        /// 主可视化器, Visualize()通过此递速器描述底盘.
        /// </summary>
        public Visualizer MainVisualizer = null;
        
        /// <summary>
        /// 辅助绘制采用的可视化器
        /// </summary>
        public Visualizer SendMotionVisualizer = null;
        
        #endregion
        
        #region Ackermann Hack

        /// <summary>
        /// Rate-limited front and rear control point angles that DefineGeometricWheelComputation
        /// passes to SendMotion.
        /// </summary>
        private float _lastGcpTheta0, _lastGcpTheta1;
        /// <summary>
        /// Center of rotation from the last SendMotion. It is Vector2.Zero when the axes were
        /// parallel, and Visualize treats that value as no center.
        /// </summary>
        private Vector2 _rotCenter;
        /// <summary>
        /// X of the frontmost and rearmost wheel, the ends of the interpolation range used when the
        /// axes are parallel.
        /// </summary>
        private float _frontBase, _rearBase;
        /// <summary>
        /// X of each wheel, in _steerWheels order.
        /// </summary>
        private List<float> _wheelBases;

        #endregion
        
        public MultiWheelChassis()
        {
        }

        /// <summary>
        /// 向底盘添加一个轮(可转向轮或差速轮), 添加后务必完全<see cref="Initialize"/>.
        /// </summary>
        /// <param name="wheel">需要添加的轮</param>
        public void AddWheel(SteerWheel wheel)
        {
            // Only appends the wheel; the per-wheel buffers, order and axes stay stale until
            // Initialize runs again.
            _steerWheels.Add(wheel);
        }
        
        /// <summary>
        /// 将底盘各轮按照位置顺序先、后排序并进行初始化.
        /// </summary>
        public override void Initialize()
        {
            // Sort front to back by X; CalculateAxes sorts again by the same key, so this order
            // matches _wheelBases.
            _steerWheels = _steerWheels.OrderByDescending(sw => sw.Position.X).ToList();
            // Each buffer gets one zero entry per wheel, and directions start at +1 (forward).
            _targetSpeeds = Enumerable.ToList<float>(new float[_steerWheels.Count]);
            _sendSpeeds = Enumerable.ToList<float>(new float[_steerWheels.Count]);
            _tmpSpeeds = Enumerable.ToList<float>(new float[_steerWheels.Count]);
            _wheelDirs = Enumerable.ToList<int>(System.Linq.Enumerable.Repeat(1, _steerWheels.Count));
            
            _sendAngle = Enumerable.ToList<float>(new float[_steerWheels.Count]);
            _debugSpeeds = Enumerable.ToList<float>(new float[_steerWheels.Count]);
            
            // Fewer than two wheels leaves Valid false, and SendMotion, SendRotateMotion and
            // SendXYThSpeed then fail at once with "invalid chassis".
            if (_steerWheels.Count < 2)
            { 
                Console.WriteLine($"steer wheel num: {_steerWheels.Count}. invalid!");
                Valid = false;
            }
            else
            {
                CalculateAxes();
                Valid = true;
            }
        }
        
        /// <summary>
        /// 通过 <see cref="MainVisualizer"/> 描述底盘各轮状态与旋转中心.
        /// </summary>
        public override void Visualize()
        {
            // Every draw call is null-conditional, so with no MainVisualizer set the method draws
            // nothing.
            MainVisualizer?.Clear();
            
            // Draw rot center
            if (_rotCenter != Vector2.Zero)
            {
                MainVisualizer?.DrawText(Color.Chartreuse, $"({_rotCenter.X:f1}, {_rotCenter.Y:f2})", _rotCenter);
            }
            
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                SteerWheel wheel = _steerWheels[i];
                
                // A differential wheel gets a gray zero-direction line, then left and right
                // sub-wheel arrows offset WheelDistance to each side of its current heading, each
                // labelled with its written speed.
                if (wheel is DiffSteerWheel diffWheel)
                {
                    Vector2 tmp2 = CommonMath.Transform2D(diffWheel.Position, diffWheel.ZeroDirection, new Vector2(200, 0));
                    
                    MainVisualizer?.DrawLine(Color.Gray, diffWheel.Position, tmp2);
                    MainVisualizer?.DrawText(Color.Gray, $"{diffWheel.GetSendSpeed():f2} {wheel.GetSendAngle():f2}", diffWheel.Position);
                    
                    Vector2 tmp0 = CommonMath.Transform2D(diffWheel.Position, diffWheel.GetAngleRelativeToChassis() + 90,
                        new Vector2(diffWheel.WheelDistance, 0));
                    MainVisualizer?.DrawLine(Color.GreenYellow, tmp0,
                        CommonMath.Transform2D(tmp0, diffWheel.GetAngleRelativeToChassis(), new Vector2(200, 0)), false, true);
                    MainVisualizer?.DrawText(Color.GreenYellow, $"{diffWheel.GetLeftSendSpeed():0.00}", tmp0);

                    Vector2 tmp1 = CommonMath.Transform2D(diffWheel.Position, diffWheel.GetAngleRelativeToChassis() - 90,
                        new Vector2(diffWheel.WheelDistance, 0));
                    MainVisualizer?.DrawLine(Color.DeepPink, tmp1,
                        CommonMath.Transform2D(tmp1, diffWheel.GetAngleRelativeToChassis(), new Vector2(200, 0)), false, true);
                    MainVisualizer?.DrawText(Color.DeepPink, $"{diffWheel.GetRightSendSpeed():0.00}", tmp1);
                }
                else // 可转舵轮
                {
                    MainVisualizer?.DrawLine(Color.Green, wheel.Position,
                        CommonMath.Transform2D(wheel.Position, wheel.GetAngleRelativeToChassis(), new Vector2(200, 0)), false, true);
                    MainVisualizer?.DrawText(Color.Chartreuse, $"{wheel.GetSendSpeed():f2} {wheel.GetAngleRelativeToChassis():f2}",
                        wheel.Position);
                }
                // Spokes from each wheel to the center are drawn only when the last SendMotion
                // found a center.
                if (_rotCenter != Vector2.Zero)
                {
                    MainVisualizer?.DrawLine(Color.DodgerBlue, wheel.Position, _rotCenter);
                }
            }
        }
        
        /// <summary>
        /// 当在GUI修改位置偏移时调用此函数.
        /// </summary>
        public override void AfterDirectionChanged()
        {
            Zalsazo.ToastText("AfterDirectionChanged", "MultiWheelChassis-AfterDirectionChanged");
            
            // Each Position is rebuilt from PhysicalPosition under the stored origin bias, then
            // the axes are recomputed because the X order and bases depend on Position. Clearing
            // GoingWheelAligned makes SendMotion check the wheels against the new angles again.
            foreach (var steerWheel in _steerWheels)
            {
                steerWheel.Position = CommonMath.Transform2D(new Vector2(_originBiasX, _originBiasY), _originBiasTh,
                    steerWheel.PhysicalPosition);
                steerWheel.ZeroDirection = _originBiasTh;
            }
            CalculateAxes();
            GoingWheelAligned = false;
        }
        
        /// <summary> 使用轮子位置直接解算每个轮的角度与速度，而不是使用中间坐标. </summary>
        protected override void DefineGeometricWheelComputation(float speed)
        {
            
            // Entering this mode from another mode or from a stop resets directions, alignment and
            // the time base, so ApproachTheta and the first ramp step see almost no elapsed time.
            if (!GoingActive)
                ResetMotionState();

            // Each control point angle moves toward its target by at most GcpThetaPerSecond times
            // the elapsed time. Index 0 is the front point at +ControlPointRadius and index 1 the
            // rear point.
            ApproachTheta(ref _lastGcpTheta0, GeometricControlPoints[0].Theta, 0);
            ApproachTheta(ref _lastGcpTheta1, GeometricControlPoints[1].Theta, 1);
            SendMotion(speed, _lastGcpTheta0, _lastGcpTheta1);

            // The flags are set after the call, so the reset above runs only on the first call of
            // a run.
            GoingActive = true;
            RotatingActive = false;
            XYThActive = false;
        }

        /// <inheritdoc/>
        public override bool ComputeRotateWheels(float rotSpeed)
        {
            if (!RotatingActive)
                ResetMotionState();

            // The result of SendRotateMotion is returned as is; the mode flags are set even when
            // it fails.
            var ok = SendRotateMotion(rotSpeed);

            GoingActive = false;
            RotatingActive = true;
            XYThActive = false;
            return ok;
        }

        /// <inheritdoc/>
        public override void PredefinedDriveStop()
        {
            // Immediate stop: speeds drop to zero without ramping, and clearing _sendSpeeds makes
            // the next ramp start from zero. Wheel angles keep their last values.
            if (!Valid) return;

            for (int i = 0; i < _steerWheels.Count; i++)
            {
                _sendSpeeds[i] = 0;
                _debugSpeeds[i] = 0;
                if (_steerWheels[i] is DiffSteerWheel sw)
                {
                    sw.WriteLeftSpeed(0);
                    sw.WriteRightSpeed(0);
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

        public void RampStop(TimeSpan? deltaTime = null)
        {
            // One call moves each wheel speed toward zero by at most one acceleration step, so it
            // must be called repeatedly to come to rest; wheel angles are left as they are.
            if (!Valid) return;

            for (int i = 0; i < _steerWheels.Count; i++)
            {
                _debugSpeeds[i] = 0;
                AccumulateSpeed(i, 0, false, Vector2.Zero, deltaTime);
            }

            GoingActive = false;
            RotatingActive = false;
            XYThActive = false;
            // Updating LastMoveTime makes the next step measure its elapsed time from this call.
            LastMoveTime = DateTime.Now;
        }

        /// <summary>
        /// Maps an angle into the wheel's limit window and rates it; the result is valid only if
        /// the angle lies inside the window with at least AngleLimitMarginDeg to spare.
        /// </summary>
        private WheelAngleCandidate BuildWheelAngleCandidate(SteerWheel sw, float rawAngle, int direction)
        {
            // The upper limit is raised in 360° steps until it is not below the lower limit, so
            // [lower, upper] is one contiguous window even when it crosses the wrap point.
            float lower = (float)CommonMath.RoundTh(sw.AngleLowerLimit);
            float upper = (float)CommonMath.RoundTh(sw.AngleUpperLimit);
            while (upper < lower)
                upper += 360;

            // The angle is raised until it is at least lower, then lowered by 360° while it is
            // above upper and the lower copy would still be at least lower. If no copy fits, it
            // ends above upper and is marked invalid.
            float normalized = (float)CommonMath.RoundTh(rawAngle);
            while (normalized < lower)
                normalized += 360;
            while (normalized > upper && normalized - 360 >= lower)
                normalized -= 360;

            // Margin is the distance to the nearer limit and is negative outside the window; e.g.
            // limits [-90, 90] with angle 100 give min(190, -10) = -10. A negative
            // AngleLimitMarginDeg counts as 0.
            float margin = Math.Min(normalized - lower, upper - normalized);
            float requiredMargin = Math.Max(0, sw.AngleLimitMarginDeg);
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
        /// Tries the target heading and its opposite (target + 180 with speed sign -1). This
        /// wheel's stored direction wins if its candidate is valid; otherwise forward is tried
        /// before reverse. If both fail, the outputs are zero and reason lists both candidates.
        /// </summary>
        private bool TryResolveWheelAngle(int wheelIndex, float targetAngle, string entry,
            out float angle, out int direction, out string reason)
        {
            var sw = _steerWheels[wheelIndex];
            WheelAngleCandidate forward = BuildWheelAngleCandidate(sw, targetAngle, 1);
            WheelAngleCandidate reverse = BuildWheelAngleCandidate(sw, targetAngle + 180, -1);
            WheelAngleCandidate? selected = null;

            if (_wheelDirs != null && wheelIndex < _wheelDirs.Count)
            {
                if (_wheelDirs[wheelIndex] < 0 && reverse.Valid)
                    selected = reverse;
                else if (_wheelDirs[wheelIndex] >= 0 && forward.Valid)
                    selected = forward;
            }

            if (selected == null)
            {
                if (forward.Valid) selected = forward;
                else if (reverse.Valid) selected = reverse;
            }

            if (selected != null)
            {
                angle = selected.Value.NormalizedAngle;
                direction = selected.Value.Direction;
                reason = "";
                return true;
            }

            // Direction 0 is returned only with false, and every caller returns before using it.
            angle = 0;
            direction = 0;
            float required = Math.Max(0, sw.AngleLimitMarginDeg);
            reason = $"{entry} infeasible wheel={wheelIndex} target={CommonMath.RoundTh(targetAngle):F1} " +
                     $"reverse={CommonMath.RoundTh(targetAngle + 180):F1} " +
                     $"limit=[{forward.Lower:F1},{forward.Upper:F1}] requiredMargin={required:F1} " +
                     $"forward(norm={forward.NormalizedAngle:F1},margin={forward.Margin:F1},valid={forward.Valid}) " +
                     $"reverse(norm={reverse.NormalizedAngle:F1},margin={reverse.Margin:F1},valid={reverse.Valid})";
            return false;
        }

        /// <summary>
        /// Shared failure path: it records the entry and reason in
        /// LastMotionDecomposeFailureReason, logs them, takes one RampStop step and returns false,
        /// which each entry point returns as its own result.
        /// </summary>
        private bool FailMotionDecomposition(string entry, string reason, TimeSpan? deltaTime)
        {
            LastMotionDecomposeFailureReason = entry + ": " + reason;
            Console.WriteLine(LastMotionDecomposeFailureReason);
            DLog.Log(LastMotionDecomposeFailureReason, "MultiWheelMotionDecompose");
            Zalsazo.ToastText("Motion decompose failed: " + reason, "MultiWheelChassis-decompose");
            // Do not keep driving/rotating toward an infeasible operating point.
            RampStop(deltaTime);
            return false;
        }
        
        /// <summary> 返回:按照当前几何控制点所确定的旋转中心. </summary>
        public Vector2 GetRotCenter()
        {
            // Returns Vector2.Zero when the last SendMotion had parallel axes or when none has
            // run.
            return _rotCenter;
        }
        
        /// <summary>
        /// 设置坐标系原点偏移与同样偏移的大小. 例如 (100,0,30) 即表示初始坐标原点向右前或前移 100mm, 左右误差
        /// 0mm, 朝向偏移30度.
        /// </summary>
        public void SetOriginBias(float x, float y, float th)
        {
            // Stores the bias and recomputes every wheel's Position and ZeroDirection from
            // PhysicalPosition as AfterDirectionChanged does, but leaves GoingWheelAligned
            // unchanged.
            _originBiasX = x;
            _originBiasY = y;
            _originBiasTh = th;
            foreach (var steerWheel in _steerWheels)
            {
                steerWheel.Position = CommonMath.Transform2D(new Vector2(_originBiasX, _originBiasY), _originBiasTh,
                    steerWheel.PhysicalPosition);
                steerWheel.ZeroDirection = _originBiasTh; //厘清Wheel的朝向应以实际为准
            }
            CalculateAxes();    //轴线位置也需要对应变化!
        }
        
        
        /// <summary>
        /// When the front and rear angles differ by more than ThConsistentThreshold, each wheel
        /// heads perpendicular to its line from the rotation center, with speed scaled by its
        /// distance to that center. Otherwise headings are interpolated by X and all wheels share
        /// the speed. Returns false, after one ramp step toward zero, when the chassis is invalid,
        /// the axes give no center or a wheel cannot reach its heading.
        /// </summary>
        public bool SendMotion(float speed, float frontTh, float rearTh, TimeSpan? deltaTime = null,
            float localControlRadius = 0, float localCompensateX = 0, float localCompensateY = 0, float localCompensateTh = 0)
        {
            if (!Valid) return FailMotionDecomposition("SendMotion", "invalid chassis", deltaTime);

            LastMotionDecomposeFailureReason = "";
            
            // 补偿考虑局部坐标系的旋转
            if (localControlRadius > 0)
            {
                // A positive localControlRadius splits the compensation vector by the bias angle.
                // dSpeed = X·cos th − Y·sin th is added to the speed, and dTh = X·sin th + Y·cos
                // th, signed by the corrected speed, is added to both axis angles. With bias 0, X
                // changes speed and Y turns both axes by Y degrees.
                double th = _originBiasTh / 180 * Math.PI;
                float dSpeed = (float)(localCompensateX * Math.Cos(th) + localCompensateY * Math.Cos(th + 0.5 * Math.PI));
                Zalsazo.ToastText($"s:{speed:F2} d:{dSpeed:F2}", "MultiWheelChassis-dSpeed");
                speed += dSpeed; 
                    
                float dTh = (float)(localCompensateX * Math.Sin(th) + localCompensateY * Math.Sin(th + 0.5 * Math.PI)) * Math.Sign(speed);
                Zalsazo.ToastText($"F:{frontTh:F1} R:{rearTh:F1} d:{dTh:F1}", "MultiWheelChassis-dTh");
                frontTh += dTh;
                rearTh += dTh;
            }
            
            float rate = 1;
            float tmpFrontTh = frontTh;
            float tmpRearTh = rearTh;

            bool again = true;
            List<float> currentThes = new List<float>();
            bool axisDiff = false;
            Vector2 rotCenter = default;
            string lastComputeFailureReason = "";

            // The loop body runs once: it either returns a failure or breaks out with the computed
            // angles.
            while (again && rate > 0.1f)
            {
                again = false;
                List<float> tmpThes = new List<float>();

                // thDiff is kept for the parallel branch, where it spreads the difference between
                // the rear and front angles over the wheels.
                float thDiff = CommonMath.ThDiff(tmpFrontTh, tmpRearTh);
                axisDiff = Math.Abs(thDiff) > ThConsistentThreshold;
                int d = -1;
                if (axisDiff)
                {
                    // 计算出旋转中心
                    Vector2 p0 = new Vector2(ControlPointRadius, 0);
                    // The control points sit at ±ControlPointRadius on the X axis. p2 and p3 are
                    // one unit from them in the direction turned 90° from each axis angle, so the
                    // two lines meet at the point both control points turn around.
                    Vector2 p1 = new Vector2(-ControlPointRadius, 0);
                    Vector2 p2 = CommonMath.Transform2D(p0, tmpFrontTh + 90, Vector2.UnitX);
                    Vector2 p3 = CommonMath.Transform2D(p1, tmpRearTh + 90, Vector2.UnitX);
                    var getCross = CommonMath.TwoLinesIntersection(p0, p2, p1, p3);
                    // When TwoLinesIntersection reports false in Item1 the lines do not meet, and
                    // the call ends with a failure.
                    if (!getCross.Item1)
                        return FailMotionDecomposition("SendMotion",
                            $"front/rear axes do not intersect frontTh={tmpFrontTh:F1} rearTh={tmpRearTh:F1}", deltaTime);
                    rotCenter = getCross.Item2;
                    // d picks the sign of the 90° turn from the center-to-wheel direction: +1 when
                    // the center lies to the left with Y above 1, and -1 otherwise.
                    d = rotCenter.Y > 1 ? 1 : -1; //小车前进的时候y很小, 但旋转中心x更小
                    
                    // 修正segments & 旋转中心
                    if (localControlRadius > 0 && localCompensateTh != 0)
                    {
                        // The control points are placed at ±localControlRadius under the origin
                        // bias, and the tangent heading at each one around the current center is
                        // found. The sign of the cross product of gp1→gp0 and gp1→center gives the
                        // side of the center, and so the sign of the 90° turn.
                        Vector2 gp0 = CommonMath.Transform2D(new Vector2(_originBiasX,_originBiasY), _originBiasTh, 
                            new Vector2(localControlRadius, 0));
                        Vector2 gp1 = CommonMath.Transform2D(new Vector2(_originBiasX,_originBiasY), _originBiasTh, 
                            new Vector2(-localControlRadius, 0));
                        Vector2 dgpg0 = new Vector2(gp0.X - gp1.X, gp0.Y - gp1.Y);
                        Vector2 dgpg1 = new Vector2(rotCenter.X - gp1.X, rotCenter.Y - gp1.Y);
                        float crossProd = (dgpg0.X * dgpg1.Y) - (dgpg0.Y * dgpg1.X);
                        int crossProdSign = crossProd > 0 ? 1 : -1;
                        float gTh0 =
                            (float)(Math.Atan2(gp0.Y - rotCenter.Y, gp0.X - rotCenter.X) / Math.PI * 180) + 90 * crossProdSign;
                        float gTh1 =
                            (float)(Math.Atan2(gp1.Y - rotCenter.Y, gp1.X - rotCenter.X) / Math.PI * 180) + 90 * crossProdSign;
                        // The compensation angle is added at the front point and subtracted at the
                        // rear, signed by speed. If the corrected headings still differ beyond the
                        // threshold a new center is computed from them; otherwise they are used as
                        // parallel axes.
                        float gP0 = gTh0 + localCompensateTh * Math.Sign(speed);
                        float gP1 = gTh1 - localCompensateTh * Math.Sign(speed);
                        float gdPth = CommonMath.ThDiff(gP0, gP1);
                        
                        axisDiff = Math.Abs(gdPth) > ThConsistentThreshold;
                        if (axisDiff)
                        {
                            var cgp0 = CommonMath.Transform2D(gp0, gP0 + 90, Vector2.UnitX);
                            var cgp1 = CommonMath.Transform2D(gp1, gP1 + 90, Vector2.UnitX);
                            var rcg = CommonMath.TwoLinesIntersection(gp0, cgp0, gp1, cgp1);
                            if (!rcg.Item1)
                                return FailMotionDecomposition("SendMotion",
                                    $"compensated axes do not intersect frontTh={gP0:F1} rearTh={gP1:F1}", deltaTime);
                            rotCenter = rcg.Item2;
                            d = rotCenter.Y > 1 ? 1 : -1;
                        }
                        else //不满足切换条件则采用修正后th, 重新计算thDiff
                        {
                            tmpFrontTh = gP0;
                            tmpRearTh = gP1;                   
                            thDiff = CommonMath.ThDiff(tmpFrontTh, tmpRearTh);
                        }
                    }
                }
                // When axisDiff is false, rotCenter keeps its default of zero, because it is only
                // assigned inside the axis-difference branch.
                _rotCenter = rotCenter;
                Zalsazo.ToastText($"fTh:{frontTh:0.0}, rTh:{rearTh:0.0}, DA:{_originBiasTh:0.00}, " +
                                  $"rc:({_rotCenter.X:0.0},{_rotCenter.Y:0.0}), _rb:{_rearBase}, _fb:{_frontBase}", "rotCenter");

                // rotRad is the center's distance from the chassis origin; the small epsilon in
                // the ratio keeps a center at the origin from dividing by zero.
                float rotRad = _rotCenter.Length();
                bool notVaild = false;

                for (int i = 0; i < _steerWheels.Count; i++)
                {
                    SteerWheel wheel = _steerWheels[i];

                    float newTh;
                    if (axisDiff)
                    {
                        // The heading is the center-to-wheel direction turned by d·90°, relative
                        // to ZeroDirection. Example: center (0, 2000) and wheel (1000, 0) give
                        // atan2(−2000, 1000) = −63.4°, plus 90 gives 26.6°, and the ratio is
                        // √(1000²+2000²)/2000 = 1.118.
                        var th = (float) (Math.Atan2(wheel.Position.Y - _rotCenter.Y,
                            wheel.Position.X - _rotCenter.X) / Math.PI * 180) + d * 90;
                        newTh = CommonMath.ThDiff(th, wheel.ZeroDirection);

                        float rw = Vector2.Distance(wheel.Position, _rotCenter);
                        _tmpSpeeds[i] = (rw) / (rotRad + 0.00001f);
                    }
                    else
                    {
                        //前后轴角度一致时, 各轮角度按轴距在后轴与前轴角度之间线性插值
                        float dth = tmpRearTh + thDiff * InverseLerp(_rearBase, _wheelBases[i], _frontBase);
                        // In the parallel case a wheel midway in X between the rear and front
                        // wheels gets rearTh + thDiff/2, and every wheel gets ratio 1.
                        _tmpSpeeds[i] = 1;
                        
                        newTh = CommonMath.ThDiff(dth, wheel.ZeroDirection);
                    }

                    // The first wheel whose heading cannot be reached in either direction ends the
                    // call. Earlier wheels' _wheelDirs entries are already updated, but no angle
                    // has been written.
                    if (!TryResolveWheelAngle(i, newTh, "SendMotion", out float newAngle, out int direction, out lastComputeFailureReason))
                    {
                        notVaild = true;
                        again = true;
                        break;
                    }

                    _wheelDirs[i] = direction;
                    tmpThes.Add(newAngle);
                }

                if (again && notVaild)
                {
                    return FailMotionDecomposition("SendMotion", lastComputeFailureReason, deltaTime);
                }
                else
                {
                    currentThes = tmpThes;
                    break;
                }
            }

            // Angles are written only when every wheel resolved, so a failure leaves all wheel
            // angles unchanged.
            if (currentThes.Count == _steerWheels.Count)
            {
                for (int i = 0; i < _steerWheels.Count; i++)
                {
                    SendTh(i, currentThes[i]);
                }
            }
            else
            {
                return FailMotionDecomposition("SendMotion",
                    $"unable to find valid wheel angles frontTh={frontTh:F1} rearTh={rearTh:F1}", deltaTime);
            }
            
            // _debugSpeeds keeps the signed commanded speed before ramping, for GetCarSpeed's
            // estimate.
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                _debugSpeeds[i] = _tmpSpeeds[i] * speed * _wheelDirs[i];
            }

            // While GoingWheelAligned is false it is checked again on each call, and becomes true
            // once every read angle is within 1° of the angle just sent.
            if (!GoingWheelAligned)
            {
                Zalsazo.ToastText("Wheel Not Aligned", "MultiWheelChassis-SendMotion-notAligned");
                bool disAligned = _steerWheels.Select((sw, i) => (sw, i)).All(ww => Math.Abs(CommonMath.ThDiff(ww.sw.ReadAngle(), _sendAngle[ww.i])) < 1);
                GoingWheelAligned = disAligned;
            }
            
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                // Speed is the ratio times the requested speed times the direction sign;
                // differential wheels also get the center for their left/right split.
                AccumulateSpeed(i, _tmpSpeeds[i] * speed * _wheelDirs[i], axisDiff, rotCenter, deltaTime);
            }

            // LastMoveTime marks the end of this step, so the next ramp and ApproachTheta measure
            // elapsed time from here.
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
        }

        /// <summary>
        /// 原地旋转: 各轮沿绕底盘原点旋转的切向方向, 按 rotSpeed 计算速度, 并叠加
        /// localCompensateX/Y/localCompensateTh 描述的补偿速度。
        /// 若任一轮角度误差超过 5 度则速度置零, 否则按角度误差平滑减速。
        /// </summary>
        public bool SendRotateMotion(float rotSpeed, TimeSpan? deltaTime = null, float localCompensateX = 0, float localCompensateY = 0, float localCompensateTh = 0)
        {
            if (!Valid) return FailMotionDecomposition("SendRotateMotion", "invalid chassis", deltaTime);
            LastMotionDecomposeFailureReason = "";

            if (Math.Abs(rotSpeed) < 1e-6f && Math.Abs(localCompensateX) < 1e-6f && Math.Abs(localCompensateY) < 1e-6f && Math.Abs(localCompensateTh) < 1e-6f)
            {
                // 无原地旋转也无残余补偿: 无事可做
                LastRotateAligned = true;
                // With rotation and all three compensation terms below 1e-6, the call only ramps
                // toward zero and reports the chassis as aligned.
                RampStop(deltaTime);
                return true;
            }

            float[] tgtAngle = new float[_steerWheels.Count];
            int[] wDirs = new int[_steerWheels.Count];
            float[] speedSpots = new float[_steerWheels.Count];
            bool aligned = true;

            // The compensation translation is rotated by the origin bias angle; the rotation speed
            // and compensation spin are converted from degrees to radians.
            double biasTh = _originBiasTh / 180.0 * Math.PI;
            double cosB = Math.Cos(biasTh), sinB = Math.Sin(biasTh);
            double compVx = localCompensateX * cosB - localCompensateY * sinB;   // 补偿平移速度按坐标系偏置旋转
            double compVy = localCompensateX * sinB + localCompensateY * cosB;
            double ws = rotSpeed / 180.0 * Math.PI;
            double wc = localCompensateTh / 180.0 * Math.PI;
            double X0 = _originBiasX, Y0 = _originBiasY;

            for (int i = 0; i < _steerWheels.Count; i++)
            {
                SteerWheel wheel = _steerWheels[i];
                double rvX = wheel.Position.X, rvY = wheel.Position.Y;

                // 旋转产生的速度
                double vX = -ws * rvY;
                // Rotation about the chassis origin gives each wheel ω × r = (−ω·y, ω·x); the
                // compensation spin acts about the bias origin (X0, Y0) instead.
                double vY = ws * rvX;
                
                // 残余影响 C = comp_trans + comp_spin x r
                double cX = compVx - wc * (rvY - Y0), cY = compVy + wc * (rvX - X0);               
                // 补偿速度幅度限制为 RotateCompTangentFrac 倍的旋转速度幅度
                if (RotateCompTangentFrac >= 0)
                {
                    // Example: rotSpeed 30 gives ω ≈ 0.5236, so a wheel at (1000, 0) has |v| ≈
                    // 523.6; with frac 0.5 a compensation of length 400 is scaled by 261.8/400 =
                    // 0.654. With zero rotation and frac ≥ 0 the allowance is 0, and all
                    // compensation is scaled away.
                    double rr0 = Math.Sqrt(vX * vX + vY * vY);
                    double cc0 = Math.Sqrt(cX * cX + cY * cY);

                    double compTangentAllow = RotateCompTangentFrac * rr0;
                    if (cc0 > compTangentAllow && cc0 > 1e-6)
                    {
                        double s0 = compTangentAllow / cc0;
                        cX *= s0;
                        cY *= s0;
                    }
                }
                double rrX = vX + cX, rrY = vY + cY;
                double rrLen = Math.Sqrt(rrX * rrX + rrY * rrY);
                // Positions are in millimetres, so the summed velocity is divided by 1000 to give
                // the wheel speed.
                speedSpots[i] = (float)(rrLen / 1000.0);

                // At zero velocity the wheel still turns to the tangent direction (−y, x), so it
                // is already steered when rotation starts.
                double segAngle = rrLen < 1e-6 ? Math.Atan2(rvX, -rvY) / Math.PI * 180.0
                                                : Math.Atan2(rrY, rrX) / Math.PI * 180.0;
                float newTh = CommonMath.ThDiff((float)segAngle, wheel.ZeroDirection);

                // 选择可到达目标角度的物理方向(due/inverse)
                if (!TryResolveWheelAngle(i, newTh, "SendRotateMotion", out tgtAngle[i], out wDirs[i], out string steerFailureReason))
                    return FailMotionDecomposition("SendRotateMotion", steerFailureReason, deltaTime);

                _wheelDirs[i] = wDirs[i];
            }

            // Angles are written only after every wheel resolved, so a failure in the loop above
            // leaves all wheel angles unchanged.
            for (int i = 0; i < _steerWheels.Count; i++)
                SendTh(i, tgtAngle[i]);

            // slowFac is the smallest gaussmf value of the per-wheel angle error, with width
            // rotSync. The loop stops at the first wheel more than 5° off, so maxDth and slowFac
            // then cover only the wheels checked so far.
            float slowFac = 1;
            float maxDth = 0;
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                float dth = Math.Abs(CommonMath.ThDiff(tgtAngle[i], _steerWheels[i].ReadAngle()));
                maxDth = Math.Max(maxDth, dth);
                slowFac = Math.Min(slowFac, CommonMath.gaussmf(dth, rotSync, 0));
                if (dth > 5) { aligned = false; break; }
            }
            LastRotateAligned = aligned;

            // A gate of 0 ramps every wheel toward zero while steering goes on. Speeds are passed
            // with axisDiff true and the origin as center, so differential wheels split their
            // speed around the origin.
            float gate = aligned ? slowFac : 0;
            for (int i = 0; i < _steerWheels.Count; i++)
                AccumulateSpeed(i, speedSpots[i] * gate * wDirs[i], true, Vector2.Zero, deltaTime);
            
            // The debug line is written at most once every 300 ms; _rotDbgLast starts at
            // DateTime.MinValue, so the first call logs.
            if ((DateTime.Now - _rotDbgLast).TotalMilliseconds >= 300)
            {
                _rotDbgLast = DateTime.Now;
                var sb = new StringBuilder();
                sb.Append($"SendRotateMotion in:{rotSpeed:F1} aligned:{aligned} maxDth:{maxDth:F1} " +
                          $"slowFac:{slowFac:F2} gate:{gate:F2} biasTh:{_originBiasTh:F1} " +
                          $"comp(vx:{localCompensateX:F1} vy:{localCompensateY:F1} om:{localCompensateTh:F1})");
                for (int i = 0; i < _steerWheels.Count; i++)
                {
                    SteerWheel wq = _steerWheels[i];
                    sb.Append($" | w{i} tgt:{tgtAngle[i]:F1} read:{wq.ReadAngle():F1} dth:{Math.Abs(CommonMath.ThDiff(tgtAngle[i], wq.ReadAngle())):F1} " +
                              $"dir:{wDirs[i]} R:{wq.Position.Length():F0} v:{speedSpots[i]*gate*wDirs[i]:F3} send:{wq.GetSendSpeed():F2}");
                }
                DLog.Log(sb.ToString(), "RotateDbg");
            }
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
        }
        
        /// <summary> 按转向量计算速度衰减系数. </summary>
        public override float CalculateTurningSpeedDecayFac(float turn)
        {
            // Example: MaxTurnThreshold 90, MinTurnSpeedFac 0.5 and turn 45 give 1 − 0.5·0.5 =
            // 0.75; turns at or above the threshold give 1 − MinTurnSpeedFac.
            return 1 - Math.Min(turn, MaxTurnThreshold) / MaxTurnThreshold * MinTurnSpeedFac;
        }
        
        /// <summary>
        /// 返回底盘各轮列表的副本.
        /// 该方法已过时.
        /// </summary>
        [Obsolete]
        public List<SteerWheel> GetSteerWheels()
        {
            // ToList builds a new list holding the same wheel objects, so changes to the list do
            // not reach the chassis but changes to the wheels do.
            return _steerWheels.ToList();
        }

        /// <summary> 设置<paramref name="i"/>轮的转轮角度为<paramref name="targetTh"/>.</summary>
        private void SendTh(int i, float targetTh)
        {
            _steerWheels[i].WriteAngle(targetTh);
            _sendAngle[i] = targetTh;
        }
        
        /// <summary> 确定车轮方向. </summary>
        /// <returns>可以转动的方向 以及转动方向上相比 线性0°/180° 最近的角度差 </returns>
        (int, float, float) DetermineWheelDirection(SteerWheel wheel)
        {
            float realLowerLimit = (float)CommonMath.RoundTh(wheel.AngleLowerLimit + wheel.ZeroDirection);
            float realUpperLimit = (float)CommonMath.RoundTh(wheel.AngleUpperLimit + wheel.ZeroDirection);
            while (realUpperLimit < realLowerLimit) realUpperLimit += 360;
            int coX0 = 0;
            int coX1 = 180;
            float coXPulse = Math.Min(realUpperLimit - coX0, coX0 - realLowerLimit);
            float coXInverse = Math.Min(realUpperLimit - coX1, coX1 - realLowerLimit);
            if (coXPulse >= coXInverse && coXPulse > 0) 
            { 
                return (1, coXPulse, coXInverse); 
            }
            else if (coXInverse > coXPulse && coXInverse > 0) 
            { 
                return (-1, coXPulse, coXInverse); 
            }
            return (0, coXPulse, coXInverse);
        }
        
        /// <summary>
        /// 根据一定时间内的加速度效果积累速度. 注意此函数不保证发送的速率满足PID中的速度限制!!!
        /// 该参数使得轮子的转动保持一定的加速度.
        /// </summary>
        /// <param name="i">第i个轮子</param>
        /// <param name="v">目标速度</param>
        /// <param name="axisDiff">是否在轴之间存在角度差(此时将计算圆弧的切向)</param>
        /// <param name="rotCenter">旋转中心位置</param>
        /// <param name="deltaTime">时间间隔, 为空时使用距上次运动的时间</param>
        private void AccumulateSpeed(int i, float v, bool axisDiff, Vector2 rotCenter, TimeSpan? deltaTime = null)
        {
            // Each call moves the written speed toward v by at most rate times elapsed time, using
            // AccPerSecond when the target's magnitude is larger and DeAccPerSecond otherwise.
            // Example: send 0.2, target 1.0, AccPerSecond 0.5, 0.1 s gives a step of min(0.8,
            // 0.05) = 0.05, so the new speed is 0.25.
            _targetSpeeds[i] = v;
            int acceleration = Math.Sign(_targetSpeeds[i] - _sendSpeeds[i]);
            float ratePerSecond = Math.Abs(_targetSpeeds[i]) > Math.Abs(_sendSpeeds[i]) ? AccPerSecond : DeAccPerSecond;
            // With deltaTime null, elapsed time is measured from LastMoveTime, which the callers
            // set after each step.
            _sendSpeeds[i] += acceleration *
                              Math.Min(Math.Abs(_targetSpeeds[i] - _sendSpeeds[i]),
                                  ratePerSecond * (float)(deltaTime ?? (DateTime.Now - LastMoveTime)).TotalSeconds);

            if (_steerWheels[i] is DiffSteerWheel diffWheel)
            {
                if (axisDiff) //对特殊时刻(?), 通过线速度差改变轮子的角速度实现角度调整, 此时若旋转中心不存在则无法计算
                {
                    // On an arc, the wheel speed is divided by the wheel's own distance to the
                    // center and multiplied by the distance of each side point, offset
                    // WheelDistance at ±90° from the sent heading, so the two sides follow
                    // concentric arcs.
                    float rw = Vector2.Distance(rotCenter, diffWheel.Position);
                    float th = _sendAngle[i] + diffWheel.ZeroDirection;
                    var posRight = CommonMath.Transform2D(diffWheel.Position, th + 90, new Vector2(diffWheel.WheelDistance, 0));
                    var posLeft = CommonMath.Transform2D(diffWheel.Position, th - 90, new Vector2(diffWheel.WheelDistance, 0));
                    // The left side takes the point at +90° and the right side the point at −90°.
                    diffWheel.WriteLeftSpeed((_sendSpeeds[i] / rw * Vector2.Distance(rotCenter, posRight)));
                    diffWheel.WriteRightSpeed((_sendSpeeds[i] / rw * Vector2.Distance(rotCenter, posLeft)));
                }
                else
                {
                    // Without an axis difference both sides get the same speed.
                    diffWheel.WriteLeftSpeed(_sendSpeeds[i]);
                    diffWheel.WriteRightSpeed(_sendSpeeds[i]);
                }
            }
            else
            {
                _steerWheels[i].WriteSpeed(_sendSpeeds[i]);
            }

            if (Debug)
                Console.WriteLine($"Ackermann wheel{i}: target:{_targetSpeeds[i]:0.00},send:{_sendSpeeds[i]:0.0}");
        }
        
        // 按车轮位置计算轴距与几何控制点
        private void CalculateAxes()
        {
            //将轴按照从前向后的排序加入axisGroup中
            var axisGroup = _steerWheels.Select(sw => (sw, Vector2.Dot(sw.Position, new Vector2(1, 0)))).OrderByDescending(ax => ax.Item2).ToList();
            // Sorting by the dot product with the X unit vector is sorting by X, front first, so
            // _wheelBases[i] is the X of _steerWheels[i].
            _wheelBases = axisGroup.Select(ax => ax.Item2).ToList();
            _steerWheels = axisGroup.Select(ax => ax.Item1).ToList();

            // The control points are rebuilt at ±ControlPointRadius each time, so a new
            // ControlPointRadius takes effect on the next Initialize, SetOriginBias or
            // AfterDirectionChanged.
            GeometricControlPoints =
                new List<GeometricControlPoint>() { new GeometricControlPoint( new Vector2(ControlPointRadius, 0)), new GeometricControlPoint(new Vector2(-ControlPointRadius, 0))};
            // _frontBase is the largest wheel X and _rearBase the smallest.
            _frontBase = _wheelBases.First();
            _rearBase = _wheelBases.Last();
        }

        private void ResetMotionState()
        {
            // Called on entry to a mode: the time base restarts, alignment must be confirmed again
            // and every wheel's preferred direction returns to forward.
            LastMoveTime = DateTime.Now;
            GoingWheelAligned = false;
            _wheelDirs = Enumerable.ToList<int>(System.Linq.Enumerable.Repeat(1, _steerWheels.Count));
        }

        public void AddTestFunction()
        {
        }
        
        #region XYTh

        /// <summary>
        /// Speed scale for SendXYThSpeed in [0, 1]: it grows by wAcc per call, is capped at 1, then
        /// is pulled down to the worst wheel's gaussmf angle-error value.
        /// </summary>
        private float w = 0;
        private float wAcc = 0.1f;
        /// <summary>
        /// Also used as the gaussmf width in SendRotateMotion and SendXYThSpeed.
        /// </summary>
        private float rotSync = 3;      //大于这么多度会被认为劣化了
        /// <summary>
        /// True while successive calls go to SendXYThSpeed; the first call after another mode
        /// resets direction memory and w.
        /// </summary>
        private bool XYThActive = false;

        private Vector2 VectorVelocity(Vector2 pos, float vx, float vy, float vth, int i)
        {
            // vth is in degrees and pos in millimetres, so the rotation adds (−ω·y, ω·x) with ω in
            // radians and position in metres. Example: vth 90 at pos (1000, 0) adds (0, 1.571).
            float vtx = -vth / 180 * 3.1415927f * pos.Y / 1000;
            float vty = vth / 180 * 3.1415927f * pos.X / 1000;
            Zalsazo.ToastText($"vRot:({vtx:F3},{vty:F3}) pos:({pos.X:F1},{pos.Y:F1})", $"SendXYThSpeed-VectorVelocity{i}");
            return new Vector2(vx + vtx, vy + vty);
        }

        private (float, float) AngleAndSpeed(Vector2 pos, float vx, float vy, float vth, int i)
        {
            var dstV = VectorVelocity(pos, vx, vy, vth, i);
            // The heading comes from atan2 in degrees and the speed is the vector length, so speed
            // is not negative before the direction sign is applied.
            return ((float)(Math.Atan2(dstV.Y, dstV.X) / Math.PI * 180), dstV.Length());
        }
        
        /// <summary>
        /// Each wheel heads along (vx, vy) plus the rotation term at its position, with speed equal
        /// to that vector's length. All speeds share the scale w, which drops while any wheel lags
        /// its sent angle. Returns false after one ramp step when a heading is unreachable.
        /// </summary>
        public bool SendXYThSpeed(float vx, float vy, float vth, TimeSpan? deltaTime = null)
        {
            if (!Valid) return FailMotionDecomposition("SendXYThSpeed", "invalid chassis", deltaTime);

            if (!XYThActive)
            {
                ResetMotionState();
                w = 0;
            }

            XYThActive = true;
            GoingActive = false;
            RotatingActive = false;

            if (Math.Abs(vx) < 1e-6f && Math.Abs(vy) < 1e-6f && Math.Abs(vth) < 1e-6f)
            {
                // All-zero input ramps toward a stop and still counts as success.
                RampStop(deltaTime);
                LastMotionDecomposeFailureReason = "";
                return true;
            }

            // From a reset, with wAcc 0.1, it takes ten calls with well-aligned wheels to reach
            // full speed.
            w += wAcc; 
            w = w > 1 ? 1 : w;
            float[] vPieces = new float[_steerWheels.Count];
            for (int i = 0; i < _steerWheels.Count; i++)
            {
                var wheel = _steerWheels[i];
                (float angle, float speed) = AngleAndSpeed(wheel.Position, vx, vy, vth, i);
                // realAngle is read before SendTh, so the error that lowers w is measured against
                // the newly written target whenever one is written.
                float realAngle = wheel.ReadAngle();
                if (!TryResolveWheelAngle(i,
                        CommonMath.ThDiff(angle, wheel.ZeroDirection),
                        "SendXYThSpeed",
                        out float targetAngle,
                        out int direction,
                        out string reason))
                    return FailMotionDecomposition("SendXYThSpeed", reason, deltaTime);
                speed *= direction;
                _wheelDirs[i] = direction;

                vPieces[i] = speed;
                // A wheel with zero speed keeps its previous angle instead of turning to the atan2
                // heading of a zero vector.
                if (speed != 0)
                    SendTh(i, targetAngle);
                
                w = (float)Math.Min(w, CommonMath.gaussmf(CommonMath.ThDiff(realAngle, _sendAngle[i]), rotSync, 0)); 
                Zalsazo.ToastText($"w:{w:F2} s:{speed:F3} th:{_sendAngle[i]:F1} actualTh:{realAngle:F1}", $"SendXYThSpeed-{i}");
            }

            // All wheels ramp with the final w, so the worst-aligned wheel sets the scale for
            // every wheel.
            for (int i = 0; i < _steerWheels.Count; i++)
                AccumulateSpeed(i, w * vPieces[i], false, new Vector2(0,0), deltaTime);
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
        }

        #endregion
        
        public override CarSpeed GetCarSpeed(bool isActual = false)
        {
            // Estimates body velocity from every pair of wheels, treating each pair's velocities
            // as points on one rigid body.
            List<float> vxs = new List<float>(), vys = new List<float>(), ws = new List<float>();

            for (int i = 0; i < _steerWheels.Count; i++)
            {
                var a = _steerWheels[i];
                // Positions are divided by 1000 and angles converted to radians. isActual selects
                // the read angle and speed; otherwise the sent angle and _debugSpeeds are used.
                var pa = a.Position / 1000;
                float angleA = (isActual ? a.ReadAngle() : _sendAngle[i]) / 180 * 3.1415927f;
                float speedA = isActual ? a.ReadSpeed() : _debugSpeeds[i];
                var va = new Vector2(speedA * (float)Math.Cos(angleA), speedA * (float)Math.Sin(angleA));
                for (int j = i + 1; j < _steerWheels.Count; j++)
                {
                    var b = _steerWheels[j];
                    var pb = b.Position / 1000;
                    float angleB = (isActual ? b.ReadAngle() : _sendAngle[j]) / 180 * 3.1415927f;
                    float speedB = isActual ? b.ReadSpeed() : _debugSpeeds[j];
                    var vb = new Vector2(speedB * (float)Math.Cos(angleB), speedB * (float)Math.Sin(angleB));
                    (float vx, float vy, float w) = CenterVelocityFromPoints(pa, va, pb, vb);
                    vxs.Add(vx);
                    vys.Add(vy);
                    ws.Add(w);
                }
            }

            // Averages over all pairs and needs at least two wheels, or the lists are empty and
            // Average throws InvalidOperationException; w is converted from radians to degrees.
            return new CarSpeed()
            {
                Vx = vxs.Average(),
                Vy = vys.Average(),
                Vw = (float)(ws.Average() / Math.PI * 180)
            };
        }
        /// <summary>
        ///根据两个位置点和速度点计算中心点的速度。
        /// </summary>
        /// <param name="aPos">位置点A</param>
        /// <param name="aVelocity">A处的速度向量，包含x和y两个分量</param>
        /// <param name="bPos">位置点B</param>
        /// <param name="bVelocity">B处的速度向量，包含x和y两个分量</param>
        /// <returns>一个元组，包含三个浮点数值：本体中心的x速度(v_x)，本体中心的y速度(v_y)和角速度(w)</returns>
        private static (float v_x, float v_y, float w) CenterVelocityFromPoints(Vector2 aPos,
            Vector2 aVelocity, Vector2 bPos, Vector2 bVelocity)
        {
            // 初始化角速度变量
            float w = 0;
            // Uses v_b = v_a + ω × (b − a): the X equation gives r0 when the Y values differ, and
            // the Y equation gives r1 when the X values differ; r0 is used unless it is exactly
            // zero. Example: a (1, 0) moving (0, 1) and b (−1, 0) moving (0, −1) give r0 = 0, r1 =
            // 2/2 = 1.
            float r0 = 0;
            float r1 = 0;

            // 定义一个极小值epsilon，用于避免除以零错误
            double epsilon = 0.0000001;

            // 检查是否可以直接计算角速度的情况
            if (Math.Abs(aPos.Y - bPos.Y) > epsilon)
            {
                r0 = (aVelocity.X - bVelocity.X) / (bPos.Y - aPos.Y);
            }

            if (Math.Abs(aPos.X - bPos.X) > epsilon)
            {
                r1 = (aVelocity.Y - bVelocity.Y) / (aPos.X - bPos.X);
            }

            // 选择哪个角速度作为主角速度（r0 为零时使用 r1）
            w = r0 == 0 ? r1 : r0;

            // 计算并返回本体中心的速度
            float v_x = aVelocity.X + w * aPos.Y;
            // The center's velocity is v_a − ω × a; for the example above it is (0 + 0, 1 − 1) =
            // (0, 0), a pure spin.
            float v_y = aVelocity.Y - w * aPos.X;
            return (v_x, v_y, w);
        }
        

        #region Functions

        private void ApproachTheta(ref float current, float target, int id)
        {
            // Example: current 0, target 30, GcpThetaPerSecond 60 and 0.1 s elapsed move current
            // to 6. The step uses the plain difference, with no wrap at 360°.
            current += Math.Sign(target - current) 
                    * Math.Min(Math.Abs(target - current), GcpThetaPerSecond * (float)(DateTime.Now - LastMoveTime).TotalSeconds);
        }
        
        internal static float InverseLerp(float left, float current, float right)
        {
            // The result is clamped to [0, 1]; e.g. left −1000, right 1000, current 500 give 0.75.
            // When left equals right the first test returns 0, so there is no division by zero.
            if (current <= left) return 0;
            if (current >= right) return 1;
            return (current - left) / (right - left);
        }


        private void DrawDirection(Color color, Vector2 point, float th, int width)
        {
            var des = CommonMath.Transform2D(point, th, new Vector2(200, 0));
            SendMotionVisualizer?.DrawLine(color, point, des, false, false, width);
        }

        #endregion

        #region RotateDbg
        /// <summary>
        /// Time of the last rotation debug line, used to space those lines at least 300 ms apart.
        /// </summary>
        private DateTime _rotDbgLast = DateTime.MinValue;
        #endregion

        /// <summary>
        /// One heading option for a wheel: its angle mapped into the limit window [Lower, Upper],
        /// the distance to the nearer limit, the speed sign it needs, and whether it clears the
        /// required margin.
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
