/*
 * Computes per-cycle steering and speed commands for following a list of tracks, through two
 * controllers that override PerformGoing. The differential-wheel controller measures lateral and
 * heading error against the first track and feeds them into an LQR gain. It gets that gain by
 * iterating the discrete Riccati equation, adds a curvature feed-forward, and ramps the commanded
 * speed toward the request. The multi-wheel controller steers each of two geometric control points
 * toward the tangent of the track ahead of it, then adds clamped heading and lateral-bias
 * corrections. Both keep timing and ramp state in fields between calls, so they expect one call
 * per drive cycle.
 */
using System.Collections.Generic;
using System;
using ClumsyDance;
using ClumsyCore;
using System.Numerics;
using Vector2 = System.Numerics.Vector2;
using Vector = ClumsyCore.Utilities.Vector;
using CommonUsage.Mathematics;
using CommonUsage;
using FundamentalLib;
using static FundamentalLib.Hedingben;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using System.Linq;
using CommonUsage.Chassis;
using System.IO.Compression;
using ClumsyCore.Structs;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using DaldaVel.Clumsy.Tracks;

namespace DaldaVel.Clumsy.MotionControllers
{
    /// <summary>
    /// Curvature figures handed to PerformGoing; here the differential controller reads Current and
    /// Avg, and the multi-wheel controller reads SpeedLimit.
    /// </summary>
    public class CurvatureInfo
    {
        public float Current;
        public float MaxCurva;
        public float Avg;
        public float DiffForSteer;
        public float MaxDiff;
        public float SpeedLimitCurva = 2;
        public float SpeedLimitCurvaDiff = 2;
        /// <summary>
        /// Caps the magnitude of the speed the multi-wheel controller sends.
        /// </summary>
        public float SpeedLimit = 2;
    }
    public class DiffWheelGeometricController:AbstractGeometricController
    {
        /// <summary>
        /// When set, supplies the measured forward speed vx; omega then stays 0, and it is only
        /// shown in debug text.
        /// </summary>
        public Func<float> GetSpeedFuc;
        public bool DebugCuvature = false;
        /// <summary>
        /// Ramped, signed speed actually sent, carried across cycles; the feed-forward uses the
        /// value from the previous cycle because it is computed before the ramp step.
        /// </summary>
        float _tempSendSpeed = 0;
        /// <summary>
        /// MinValue marks "not started": the first call only seeds this clock and sends nothing.
        /// </summary>
        DateTime _lastControlTime = DateTime.MinValue;
        /// <summary>
        /// Lateral error (bias / 1000, signed by direction) and heading error in radians; the
        /// previous values give the finite-difference rates.
        /// </summary>
        float _e = 0;
        float _e_th = 0;
        /// <summary>
        /// Floor for the bias-based speed factor, so a large bias slows the vehicle but never stops
        /// it.
        /// </summary>
        public float SpeedDecayMinValueBias = 0.3f;
        public float SpeedDecaySigBias = 70;
        public float SpeedDecaySigDth = 20;

        protected override void PerformGoing(float sendSpeed, int direction, float remainDistance, bool stopAndGo, List<Tracks.AbstractTrack> remainTracks, CurvatureInfo curvature, CoordinateSystem coordinateSystem)
        {
            // Only the first remaining track is used for error measurement.
            var mainTrack = remainTracks[0];
            var preE = _e;
            var prevEth = _e_th;
            float vx = 0, omega = 0;
            if (GetSpeedFuc != null)
                vx = GetSpeedFuc.Invoke();
            else
            {
                var speed = ((DifferentialChassis)Chassis).GetCarSpeed(true);
                vx = speed.Vx;
                omega = speed.Vw;
            }
            // Outside the cart coordinate system a newly constructed Location is used instead of
            // the cart pose.
            var cart = coordinateSystem == CoordinateSystem.cart ? DetourInterface.getCartLocation() : new Location();
            var posi = new Vector2((float)cart.x, (float)cart.y);
            var cartTh = (float)cart.th;
            // Returns the tangent point, the tangent heading in degrees, the signed lateral bias
            // and the distance already travelled along the track.
            var (pt, th, bias, travelDistance) =mainTrack.QueryTangentPoint(posi);
            var remainDistance2 = mainTrack.Length()-travelDistance;
            // Larger curvature raises the lateral-error weight QE, tightening tracking in bends.
            var addAngle = System.Math.Abs(curvature.Current) * this.BiasEnhanceByCurvatureFac;
            // When reversing, the reference heading is flipped by 180 so the heading error is
            // measured against the direction of travel.
            th += direction > 0 ? 0:180;
            _e_th = (float)(CommonMath.ThDiff(cartTh, th) / 180 * Math.PI);
            _e = bias / 1000 * direction;
            var oriE = _e;
            // Within 10 of the finish distance the lateral error and its previous value are zeroed
            // together, so only heading error drives feedback and the rate term gets no spike.
            if (remainDistance2 - this.FinishDistance < 10) preE = _e = 0;

            if (this._lastControlTime == DateTime.MinValue)
            {
                this._lastControlTime = DateTime.Now;
                return;
            }
            var dt = (DateTime.Now - this._lastControlTime).TotalSeconds;

            // A negative dt, or one more than 500 ms from the configured DriveTaskInterval, is
            // replaced by that interval; e.g. interval 50 ms and dt 0.8 s gives |800-50| = 750 >
            // 500, so dt becomes 0.05.
            if (dt < 0 || Math.Abs(dt * 1000 - ClumsyCore.Configuration.conf.DriveTaskInterval) > 500)
            {
                DLog.Log($"geo debug speed : wrong dt:{dt} use DriveTaskInterval", "MotionControl");
                dt = ClumsyCore.Configuration.conf.DriveTaskInterval / 1000.0f;
            }

            this._lastControlTime = DateTime.Now;
            // QE is capped at 1000, or at 50 when |bias| exceeds 500 or vx exceeds 1.5, which
            // softens the response to large errors or high speed.
            float QE = (float)(this.QE + addAngle);
            int max = 1000;
            if (Math.Abs(bias) > 500 || vx > 1.5) max = 50;
            QE = Math.Min(QE, max);
            // State is [e, e rate, th, th rate]: e advances by dt times its rate, the lateral rate
            // becomes vx times the heading error, th advances by dt times its rate, and the
            // heading rate is set entirely by the input through B.
            var A = DenseMatrix.OfArray(new double[,]{
                { 1, dt, 0, 0},
                { 0, 0, vx,0},
                {0,0,1,dt },
                {0,0,0,0 }});
            var B = DenseMatrix.OfArray(new double[,]{
         { 0},
         { 0},
         { 0},
         { 1}

                });
            var Q = DenseMatrix.OfDiagonalArray(new double[] { QE, QEDelta, QTh, QThDelta });
            var R = DenseMatrix.OfDiagonalArray(new double[] { RW });
            // K is a 1x4 row gain; it is recomputed every cycle because A depends on dt and vx.
            var K = CalculateLQR(A, B, Q, R);

            var X = DenseMatrix.OfArray(new double[,] {
                { _e },
                { (_e - preE) / dt},
                { _e_th},
                { (_e_th - prevEth) / dt}
            });
            // Measured after _lastControlTime was reset, so it reports the time spent building and
            // solving the LQR.
            var time = (DateTime.Now - this._lastControlTime).TotalMilliseconds;
            if (DebugMode)
                Hedingben.ToastText(string.Format("_e:{0:f2}, pe:{1:f2} de:{2:f2}, _eth:{3:f2}, pth:{4:f2} dth:{5:f2}",
                    oriE * 1000, preE, (_e - preE) / dt, _e_th * 180 / Math.PI, prevEth, (_e_th - prevEth) / dt), "Diff-Geo-err") ;
            if (DebugMode)
                Hedingben.ToastText(string.Format("QE:{0:f2}", QE), "Diff-LQR-Params");
            if (DebugMode)
                Hedingben.ToastText(string.Format("bias:{0:0.0}", bias), "Diff-query");

            // Curvature times |speed| is a yaw rate in rad/s, converted to degrees; stop-and-go
            // uses the current curvature, otherwise the average.
            var ff = (stopAndGo ? curvature.Current : curvature.Avg) * Math.Abs(_tempSendSpeed) / (float)Math.PI * 180 * this.FfFac; ;
            // Near the end of a stop-and-go run the feed-forward shrinks as (remain /
            // DecayffDist)^DecayffPow; e.g. remain 200, DecayffDist 400, power 2 gives a factor of
            // 0.25.
            if (stopAndGo && remainDistance2 < this.DecayffDist && remainDistance2 >= 0)
                ff *= (float)Math.Pow(Math.Abs(remainDistance2 / this.DecayffDist), this.DecayffPow);
            // Feedback is u = -K·X, converted from radians to degrees.
            var fb = -(float)(K * X)[0, 0] / (float)Math.PI * 180;
            var res = ff + fb;
            // On QrLineTrack a nonzero command is raised to at least 0.3 in magnitude; a zero
            // command stays zero because Math.Sign(0) is 0.
            if (mainTrack is QrLineTrack)
                res = Math.Sign(res) * Math.Max(0.3f,Math.Abs(res));
            // Speed factor from the lateral bias, never below SpeedDecayMinValueBias.
            var speedDecayBias = Math.Max(CommonMath.gaussmf(bias, SpeedDecaySigBias), SpeedDecayMinValueBias);

            sendSpeed *= speedDecayBias * direction;
            // Ramp step: SpeedAccPerSecond applies when the target magnitude is larger, otherwise
            // SpeedDeAccPerSecond. The step never passes the target; e.g. current 0.5, target 1.0,
            // rate 0.4, dt 0.1 gives 0.54.
            var sign = Math.Sign(sendSpeed - _tempSendSpeed);
            var rate = Math.Abs(sendSpeed) > Math.Abs(_tempSendSpeed) ? SpeedAccPerSecond : SpeedDeAccPerSecond;
            _tempSendSpeed += sign * Math.Min(Math.Abs(sendSpeed - _tempSendSpeed), rate * (float)dt);
            if (DebugMode)
                Hedingben.ToastText(string.Format("ff:{0:f2},fb:{1:f2},omega:{2:f2} / {3:f2} baisDecay:{4:f2} ", ff, fb, res, omega,speedDecayBias) +
                    string.Format("sendSpeed:{0:f2} realSpeed:{1:f2} dt:{2:f2}ms lqrtime:{3:f2}",_tempSendSpeed, vx, dt * 1000,time), "Diff-Geo-lqr");

            // MoveAction receives (speed, 0, angle); without it the angle goes to control point 0
            // and the chassis derives the wheel commands from the speed.
            if (MoveAction != null)
            {
                MoveAction.Invoke(_tempSendSpeed, 0, res);
            }
            else
            {

                var cp0 = Chassis.GetGeometricControlPoints()[0];
                cp0.Theta = res;
                Chassis.ComputeWheelsGeometrically(_tempSendSpeed);
            }

            // Debug drawing of the tangent line and of a circle of radius 1000 / Avg curvature;
            // near-zero curvature skips the circle.
            if (DebugCuvature)
            {
                painter.DrawLine(Color.Aqua, GetLine(pt.X, pt.Y, th, 1000), true, true);
                var tempCuva = curvature.Avg;
                if (Math.Abs(tempCuva) < 0.0000001) return;

                var tempth = 1.0f / tempCuva * 1000;
                // The frame is placed at the tangent point, turned 90 degrees toward the side
                // given by the curvature sign; moving one radius along it lands on the circle
                // centre.
                var ori = (new Tuple<float, float, float>(pt.X, pt.Y, th + 90 * Math.Sign(tempth)));
                var arc = (new Tuple<float, float, float>(Math.Abs(tempth), 0, 0));
                var tryto= LessMath.Transform2D(ori, arc);
                painter.DrawCircle(Color.Aqua, tryto.Item1, tryto.Item2, (float)Math.Abs(tempth), 100);
                painter.DrawDot(color: Color.Aqua, tryto.Item1, tryto.Item2, 1);
            }
        }


        /// <summary>
        /// Fixed-point iteration of the discrete algebraic Riccati equation, starting from Q. It
        /// stops once no entry changes by 1e-4 or more, or after 150 iterations, and returns the
        /// last iterate either way.
        /// </summary>
        public static Matrix<double> SolveDARE(Matrix<double> A, Matrix<double> B, Matrix<double> Q, Matrix<double> R)
        {
            Matrix<double> lastP = Q.Clone();
            Matrix<double> newP = Q.Clone();
            var maxIter = 150;
            var eps = 0.0001;

            for (var i = 0; i < maxIter; i++)
            {
                newP = A.Transpose() * lastP * A - A.Transpose() * lastP * B * (R + B.Transpose() * lastP * B).Inverse() * B.Transpose() * lastP * A + Q;
                if (MaxAbs(newP - lastP) < eps)
                {
                    break;
                }
                lastP = newP;
            }

            return newP;
        }

        /// <summary>
        /// Returns K = (R + BᵀPB)⁻¹BᵀPA; the caller applies the minus sign of u = -Kx.
        /// </summary>
        public static Matrix<double> CalculateLQR(Matrix<double> A, Matrix<double> B, Matrix<double> Q, Matrix<double> R)
        {
            var P = SolveDARE(A, B, Q, R);
            //K = (R + B.T * P * B)^-1 * (B.T * P * A)
            var BtP = B.TransposeThisAndMultiply(P);
            var BtPB = BtP * B;
            var BtPA = BtP * A;
            var R2 = BtPB + R;
            var t1 = R2.Inverse();
            var K = t1 * BtPA;
            return K;
        }

        /// <summary>
        /// Largest absolute entry, used as the convergence measure; an empty matrix yields 0.
        /// </summary>
        public static double MaxAbs(Matrix<double> M)
        {
            double max = 0;
            for (int i = 0; i < M.RowCount; i++)
            {
                for (int j = 0; j < M.ColumnCount; j++)
                {
                    double val = Math.Abs(M[i, j]);
                    if (val > max)
                    {
                        max = val;
                    }
                }
            }
            return max;
        }
    }
}


namespace DaldaVel.Clumsy.MotionControllers
{
    /// <summary>
    /// Steers two geometric control points independently, so the body can be turned and shifted
    /// sideways separately.
    /// </summary>
    public class MultiWheelGeometricController : AbstractGeometricController
    {
        /// <summary>
        /// Clamp in degrees on each control point's final angle.
        /// </summary>
        public float GcpThetaThreshold = 45;
        /// <summary>
        /// Gain and clamp for the heading-error term, which is added to one control point and
        /// subtracted from the other.
        /// </summary>
        public float DthLinearFac = 1;
        public float DthLinearThreshold = 10;
        /// <summary>
        /// Gain and clamp in degrees for the lateral-bias term, which is added equally to both
        /// points.
        /// </summary>
        public float BiasFac = 1;
        public float BiasThreshold = 10;
        /// <summary>
        /// Width for the speed factor computed from each steer wheel's commanded-versus-read angle
        /// difference.
        /// </summary>
        public float SpeedDecaySigDth = 20;
        /// <summary>
        /// When positive, motion starts at this speed and ramps toward the target; zero or less
        /// turns smoothing off.
        /// </summary>
        public float InitialSendSpeed = 0;
        /// <summary>
        /// Throttles the diagnostic log to one entry per 200 ms.
        /// </summary>
        DateTime _performGoingDiagLastLog = DateTime.MinValue;
        bool _hasSmoothSendSpeed = false;
        float _smoothSendSpeed = 0;
        DateTime _lastSmoothSendSpeedTime = DateTime.MinValue;

        protected override void PerformGoing(float sendSpeed, int direction, float remainDistance, bool stopAndGo, List<AbstractTrack> remainTracks, CurvatureInfo curvature, CoordinateSystem coordinateSystem)
        {
            var mainTrack = remainTracks[0];
            Location cart = coordinateSystem == CoordinateSystem.cart ? DetourInterface.getCartLocation() : new Location();
            // Both values depend on the track's CarDirectionBias and the travel direction; the
            // origin bias is applied to the chassis only when not fleet-synchronised.
            var motionWheelDirection = GetMultiWheelMotionWheelDirection(mainTrack.CarDirectionBias, direction);
            var originBiasTh = GetMultiWheelOriginBiasTh(mainTrack.CarDirectionBias, direction);
            if (MultiVehicleSync)
            {
                // In fleet mode the fleet pose replaces the cart pose.
                cart = MultiVehicleGetFleetPos();
            }
            else
            {
                ((MultiWheelChassis)Chassis).SetOriginBias(0, 0, originBiasTh);
            }

            var posi = new Vector2((float)cart.x, (float)cart.y);
            var cartTh = (float)CommonMath.RoundTh(cart.th);
            // Heading of motion, derived from the body heading and the track's direction bias.
            var motionTh = GetMotionDirectionTh(cartTh, mainTrack.CarDirectionBias);
            float[] values = new float[2];

            if (DebugMode)
                Hedingben.ToastText($"motionTh:{motionTh:0.0}, carTh:{cartTh:0.0}, dirBias: {mainTrack.CarDirectionBias:0.0}", "Geo-carDir");

            var (pt, th, bias, travelDistance) = mainTrack.QueryTangentPoint(posi);
            var b = bias;
            var speedAfterBias = GetSmoothSendSpeed(sendSpeed);
            var speedAfterBiasAbs = Math.Abs(speedAfterBias);
            var signOfSpeedAfterBias = Math.Sign(speedAfterBias);
            // Direction times the sign of the smoothed speed, with zero speed counted as +1 so the
            // heading correction is not lost at standstill.
            var yawCorrectionSign = direction * (signOfSpeedAfterBias == 0 ? 1 : signOfSpeedAfterBias);
            var desiredBodyTh = GetDesiredBodyDirectionTh(th, mainTrack.CarDirectionBias);
            var logDiag = (DateTime.Now - _performGoingDiagLastLog).TotalMilliseconds >= 200;
            StringBuilder diag = null;

            if (logDiag)
            {
                _performGoingDiagLastLog = DateTime.Now;
                diag = new StringBuilder();
                diag.Append(
                    $"PerformGoing speed:{speedAfterBias:F3} targetSpeed:{sendSpeed:F3} direction:{direction} " +
                    $"speedWithDirection:{speedAfterBias * direction:F3} " +
                    $"yawCorrectionSign:{yawCorrectionSign} " +
                    $"motionWheelDirection:{motionWheelDirection:F1} originBiasTh:{originBiasTh:F1} " +
                    $"remain:{remainDistance:F1} stopAndGo:{stopAndGo} curvatureLimit:{curvature.SpeedLimit:F3} multiVehicleSync:{MultiVehicleSync} " +
                    $"cart:({cart.x:F1},{cart.y:F1},{cartTh:F1}) motionTh:{motionTh:F1} " +
                    $"expectedBodyTh:{desiredBodyTh:F1} bodyErr:{CommonMath.ThDiff(desiredBodyTh, cartTh):F1} " +
                    $"track:{mainTrack.GetType().Name} src:({mainTrack.Src.X:F1},{mainTrack.Src.Y:F1}) " +
                    $"dst:({mainTrack.Dst.X:F1},{mainTrack.Dst.Y:F1}) " +
                    $"len:{mainTrack.Length():F1} tangentSrc:{mainTrack.TangentSrc:F1} " +
                    $"tangentDst:{mainTrack.TangentDst:F1} " +
                    $"carQuery(pos:({pt.X:F1},{pt.Y:F1}),angle:{th:F1},bias:{b:F1},pd:{travelDistance:F1}) " +
                    $"tracks:{remainTracks.Count}");
            }

            // Each control point is placed in world coordinates using the motion heading, then
            // matched to a track.
            for (var gcpId = 0; gcpId < 2; gcpId++)
            {
                var gcp = Chassis.GetGeometricControlPoints()[gcpId];
                var queryPt = CommonMath.Transform2D(posi, motionTh, gcp.Position, 0);

                // Draws each remaining track's tangent point and its distance and bias values for
                // this control point.
                foreach (var t in remainTracks)
                {
                    var (ttp, _, tprt, tpd) = t.QueryTangentPoint(queryPt);
                    painter.DrawLine(Color.Gray, queryPt, ttp, false, false);
                    painter.DrawText(Color.Gray, $"{tpd:0.0}|b:{tprt:0.0}", (Vector)((queryPt + ttp) / 2));
                }

                AbstractTrack nearestTangentTrack = null;//根据切点查找最近的那一道
                //获取切角连续的轨道，第一个不连续之后的轨道的切角不予考虑
                var tempRemainTracks = new List<AbstractTrack>();
                // Keeps the run of tracks whose joins differ by less than NotContinuousAngle,
                // stopping at the first break.
                tempRemainTracks.Add(remainTracks[0]);
                for (var i = 0; i < remainTracks.Count - 1; i++)
                {
                    if (Math.Abs(CommonMath.ThDiff(remainTracks[i].TangentDst, remainTracks[i + 1].TangentSrc)) < this.NotContinuousAngle)
                    {
                        tempRemainTracks.Add(remainTracks[i + 1]);
                    }
                    else
                    {
                        break;
                    }
                }

                // The fourth value is the distance along the track; a negative value means the
                // point lies before the first track, which is then used.
                var (_, _, _, mostStartTrackBias) = remainTracks[0].QueryTangentPoint(queryPt);
                if (mostStartTrackBias < 0)
                    nearestTangentTrack = remainTracks[0];
                else
                {
                    // Picks the first track in the run whose along-track distance does not exceed
                    // its length, else the last; e.g. lengths 1000 and 800 with distances 1200 and
                    // 150 pick the second track.
                    foreach (var track in tempRemainTracks)
                    {
                        var (_, _, _, trackBias) = track.QueryTangentPoint(queryPt);
                        if (trackBias <= track.Length())
                        {
                            nearestTangentTrack = track;
                            break;
                        }
                    }

                    if (nearestTangentTrack == null)
                        nearestTangentTrack = tempRemainTracks.Last();
                }

                var (_gcpTangent, _gcpRightTh, _, _) = nearestTangentTrack.QueryTangentPoint(queryPt);
                // Wheel angle is the tangent heading at that point relative to the motion heading.
                var wheelAngle = CommonMath.ThDiff(_gcpRightTh, motionTh);
                values[gcpId] = wheelAngle;

                if (logDiag)
                {
                    var nearestIndex = tempRemainTracks.IndexOf(nearestTangentTrack);
                    diag.Append(
                        $" | gcp{gcpId} pos:({gcp.Position.X:F1},{gcp.Position.Y:F1}) " +
                        $"query:({queryPt.X:F1},{queryPt.Y:F1}) " +
                        $"nearestIdx:{nearestIndex} nearest:{nearestTangentTrack.GetType().Name} " +
                        $"pt:({_gcpTangent.X:F1},{_gcpTangent.Y:F1}) wheelAngle:{_gcpRightTh:F1} thDiff:{wheelAngle:F1}");
                }

                if (DebugMode)
                {
                    Hedingben.ToastText($"thDiff:{wheelAngle:0.00}, wheelAngle:{_gcpRightTh:0.0}", $"Geo-gcp{gcpId}({gcp.Position.X},{gcp.Position.Y})-curve");
                    var lineColor = gcpId == 0 ? Color.DarkRed : Color.DarkGreen;
                    painter.DrawLine(lineColor, posi, queryPt, false, true);
                    painter.DrawLine(lineColor, queryPt, _gcpTangent, false, true);
                }

            }

            // Heading error is scaled, clamped to DthLinearThreshold, and applied with opposite
            // signs so the two points turn the body; e.g. dTh 15 with gain 1 and threshold 10
            // gives +10 and -10.
            var dTh = CommonMath.ThDiff(th, motionTh);
            var dThItem = this.DthLinearFac * dTh;
            dThItem = Math.Sign(dThItem) * Math.Min(this.DthLinearThreshold, Math.Abs(dThItem));
            var gcpDthItem = dThItem * yawCorrectionSign;

            values[0] += gcpDthItem;
            values[1] -= gcpDthItem;

            if (DebugMode)
                Hedingben.ToastText($"dth:{dTh:0.00},gcp:{gcpDthItem}", "Geo-dth");

            // The bias is negated, and atan(BiasFac·bias/1000 / max(|speed|, 0.3)) gives an angle
            // in degrees, then clamped. Bias 200 at speed 0.5 gives atan(0.4) ≈ 21.8, clamped to
            // 10; the 0.3 floor keeps low speeds from saturating.
            bias = -bias;
            var biasItem = (float)(Math.Atan(this.BiasFac * bias / 1000.0 / Math.Max(speedAfterBiasAbs, 0.3f)) / Math.PI * 180);
            biasItem = Math.Sign(biasItem) * Math.Min(this.BiasThreshold, Math.Abs(biasItem));

            var gcpBiasItem = biasItem;

            values[0] += gcpBiasItem;
            values[1] += gcpBiasItem;

            if (DebugMode)
                Hedingben.ToastText($"b:{bias:0.00},gcp:{gcpBiasItem}", $"Geo-bias");

            // Each total angle is clamped to GcpThetaThreshold while keeping its sign.
            var gcpOut0 = Math.Sign(values[0]) * Math.Min(Math.Abs(values[0]), this.GcpThetaThreshold);
            var gcpOut1 = Math.Sign(values[1]) * Math.Min(Math.Abs(values[1]), this.GcpThetaThreshold);

            if (MultiVehicleSync)
            {
                if (logDiag)
                {
                    diag.Append(
                        $" | dTh:{dTh:F1} dThItemRaw:{dThItem:F1} dThItem:{gcpDthItem:F1} " +
                        $"biasAfterSign:{bias:F1} biasItemRaw:{biasItem:F1} biasItem:{gcpBiasItem:F1} " +
                        $"gcpOut:({gcpOut0:F1},{gcpOut1:F1}) " +
                        $"fleetSpeed:{direction * Math.Sign(speedAfterBias) * Math.Min(speedAfterBiasAbs, curvature.SpeedLimit):F3}");
                    DLog.Log(diag.ToString(), "MultiWheelGoDiag");
                }
                // Fleet mode sends the speed capped by the curvature limit, both angles, and the
                // tangent point and heading.
                MultiVehicleSendMotion?.Invoke(direction * Math.Sign(speedAfterBias) * Math.Min(speedAfterBiasAbs, curvature.SpeedLimit), gcpOut0, gcpOut1, pt, th);
            }
            else
            {
                Chassis.GetGeometricControlPoints()[0].Theta = gcpOut0;
                Chassis.GetGeometricControlPoints()[1].Theta = gcpOut1;
                // Commanded and read angles of the first two steer wheels give speed factors, so
                // the vehicle slows while the wheels still lag their targets.
                var acc = ((MultiWheelChassis)this.Chassis).GetSteerWheels()[0].GetSendAngle();
                var add = ((MultiWheelChassis)this.Chassis).GetSteerWheels()[1].GetSendAngle();
                var alt = ((MultiWheelChassis)this.Chassis).GetSteerWheels()[0].ReadAngle();
                var and = ((MultiWheelChassis)this.Chassis).GetSteerWheels()[1].ReadAngle();
                var sDthDecay1 = CommonMath.gaussmf(CommonMath.ThDiff(alt, acc), this.SpeedDecaySigDth);
                var sDthDecay2 = CommonMath.gaussmf(CommonMath.ThDiff(and, add), this.SpeedDecaySigDth);
                if (DebugMode)
                    Hedingben.ToastText($"0:{Chassis.GetGeometricControlPoints()[0].Theta:0.00}, " +
                        $"1:{Chassis.GetGeometricControlPoints()[1].Theta:0.00}" +
                        $"sDthDecay1 {sDthDecay1} sDthDecay1{sDthDecay2}", "Geo-gcp");
                if (logDiag)
                {
                    diag.Append(
                        $" | dTh:{dTh:F1} dThItemRaw:{dThItem:F1} dThItem:{gcpDthItem:F1} " +
                        $"biasAfterSign:{bias:F1} biasItemRaw:{biasItem:F1} biasItem:{gcpBiasItem:F1} " +
                        $"gcpOut:({gcpOut0:F1},{gcpOut1:F1}) sendTh:({acc:F1},{add:F1}) actualTh:({alt:F1},{and:F1}) " +
                        $"sDthDecay:({sDthDecay1:F3},{sDthDecay2:F3}) " +
                        $"chassisSpeed:{direction * Math.Sign(speedAfterBias) * Math.Min(speedAfterBiasAbs * sDthDecay1 * sDthDecay2, curvature.SpeedLimit):F3}");
                    DLog.Log(diag.ToString(), "MultiWheelGoDiag");
                }
                // Speed is scaled by both steer factors, then capped by the curvature limit and
                // signed by direction and speed sign.
                Chassis.ComputeWheelsGeometrically(direction * Math.Sign(speedAfterBias) * Math.Min(speedAfterBiasAbs * sDthDecay1 * sDthDecay2, curvature.SpeedLimit));
            }
        }

        /// <summary>
        /// Ramps the requested speed from InitialSendSpeed using the class's acceleration and
        /// deceleration rates.
        /// </summary>
        float GetSmoothSendSpeed(float targetSendSpeed)
        {
            // A zero target resets the ramp, so the next nonzero request starts again from
            // InitialSendSpeed.
            if (targetSendSpeed == 0)
            {
                _hasSmoothSendSpeed = false;
                _smoothSendSpeed = 0;
                _lastSmoothSendSpeedTime = DateTime.MinValue;
                return 0;
            }

            // Smoothing off: the target passes through unchanged and the ramp state is cleared.
            if (this.InitialSendSpeed <= 0)
            {
                _hasSmoothSendSpeed = false;
                _lastSmoothSendSpeedTime = DateTime.MinValue;
                return targetSendSpeed;
            }

            var now = DateTime.Now;
            // The first nonzero request after a reset returns InitialSendSpeed and starts the
            // clock.
            if (!_hasSmoothSendSpeed)
            {
                _smoothSendSpeed = this.InitialSendSpeed;
                _lastSmoothSendSpeedTime = now;
                _hasSmoothSendSpeed = true;
                return _smoothSendSpeed;
            }

            var dtSeconds = (float)(now - _lastSmoothSendSpeedTime).TotalSeconds;
            _lastSmoothSendSpeedTime = now;
            // A clock that moved backwards gives a zero step instead of a negative one.
            if (dtSeconds < 0)
                dtSeconds = 0;

            // Same bounded step as the differential ramp: it moves toward the target by at most
            // rate × dt without overshooting.
            var sign = Math.Sign(targetSendSpeed - _smoothSendSpeed);
            var rate = Math.Abs(targetSendSpeed) > Math.Abs(_smoothSendSpeed) ?
                this.SpeedAccPerSecond : this.SpeedDeAccPerSecond;
            _smoothSendSpeed += sign * Math.Min(Math.Abs(targetSendSpeed - _smoothSendSpeed), rate * dtSeconds);
            return _smoothSendSpeed;
        }
    }
}
