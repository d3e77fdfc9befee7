/*
 * Computes a steering angle and a ramped speed for a single steered wheel on each control cycle,
 * so the cart follows the first remaining track. PerformGoing measures lateral and heading error
 * against that track from the cart pose and forms their rates from the values kept from the
 * previous cycle. It feeds these to an LQR gain found by iterating the discrete Riccati equation
 * in SolveDARE. The angle is that feedback plus a curvature feed-forward and, in stop-and-go, a
 * heading term. The speed is cut by weights of the errors, capped by the curvature limit and
 * ramped by acceleration limits, then sent through MoveAction or the chassis control point
 * depending on OldChassis.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using CommonUsage;
using CommonUsage.Mathematics;
using FundamentalLib;
using DaldaVel.Clumsy.Tracks;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using static DaldaVel.Clumsy.Tracks.AbstractTrack;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;

namespace DaldaVel.Clumsy.MotionControllers
{
    public class SteerWheelGeometricController : AbstractGeometricController
    {
        /// <summary>
        /// Distance in mm to the steered wheel, used only when OldChassis is set; otherwise the
        /// control point's X is used.
        /// </summary>
        public float WheelBase = 1000.0f;
        /// <summary>
        /// Cap in degrees on the magnitude of the commanded wheel angle.
        /// </summary>
        public float LimitedAngle = 90.0f;

        // special feature
        public float SpeedDecaySigDth = 200f;
        /// <summary>
        /// Floors for the two speed weights: the wheel-angle mismatch weight (spread
        /// SpeedDecaySigDth, in degrees) and the lateral error weight (spread SpeedDecaySigBias, in
        /// mm) never drop below these values.
        /// </summary>
        public float SpeedDecayMinValueDth = 0.3f;
        public float SpeedDecayMinValueBias = 0.3f;
        public float SpeedDecaySigBias = 7000f;

        /// <summary>
        /// Multiplied by the absolute current curvature and added to QE, so tighter curves weight
        /// lateral error more before the cap in PerformGoing.
        /// </summary>
        public float BiasEnhanceByCurvatureFac = 150;

        /// <summary>
        /// Gain on heading error in degrees for the stop-and-go heading term; that term's weight
        /// comes from remainDistance with LinearEnhanceSig as the spread.
        /// </summary>
        public float LinearEnhanceFac = 10;
        public float LinearEnhanceSig = 50; // 距离多少开始增加


        [Obsolete("Remove in the future! Remove when 014 is finished.")]
        public Func<float> ReadSpeed = null;
        [Obsolete("Remove in the future! Remove when 014 is finished.")]
        public Func<float> ReadAngle = null;

        /// <summary>
        /// Diagonal LQR weights on lateral error, its rate, heading error and its rate, with R on
        /// the steering input. The Special set replaces them on a LineTrack when the cart is near
        /// the line, well aligned and fast.
        /// </summary>
        public double QE = 10; // limited between 0-2000
        public double QESpecial = 1; // limited between 0 - 2000
        public double QEDelta = 1;
        public double QEDeltaSpecial = 0;
        public double QTh = 5; // limit between 0 - 2000, th will cause singular points for lqr. 
        public double QThSpecial = 1;
        public double QThDelta = 1;
        public double QThDeltaSpecial = 0;
        public double RW = 1;
        public double RWSpecial = 10;

        /// <summary>
        /// Scales the curvature feed-forward angle.
        /// </summary>
        public float FfFac = 1.0f;

        /// <summary>
        /// MinValue marks that no cycle has run yet.
        /// </summary>
        DateTime _lastControlTime = DateTime.MinValue;
        private float _tempSendSpeed = 0f;
        /// <summary>
        /// _e (m) and _e_th (rad) persist so the next cycle can difference them into rates.
        /// </summary>
        private float _e;
        private float _e_th;

        protected override void PerformGoing(float sendSpeed, int direction, float remainDistance, bool stopAndGo, List<AbstractTrack> remainTracks, CurvatureInfo curvature, CoordinateSystem coordinateSystem)
        {
            try
            {
                var line = remainTracks[0];
                float l, theta, dthe;
                CommonUsage.Chassis.GeometricControlPoint gcp;
                if (OldChassis)
                {
                    gcp = new CommonUsage.Chassis.GeometricControlPoint(new Vector2(WheelBase, 0));
                    l = WheelBase / 1000.0f;
                    theta = ReadSpeed();
                    dthe = ReadAngle();
                }
                else
                {
                    gcp = Chassis.GetGeometricControlPoints()[0];
                    l = Math.Abs(gcp.Position.X / 1000.0f);
                    theta = ((CommonUsage.Chassis.Wheel)((CommonUsage.Chassis.SingleSteerChassis)Chassis).GetSteerWheel()).ReadSpeed();
                    dthe = ((CommonUsage.Chassis.SingleSteerChassis)Chassis).GetSteerWheel().ReadAngle();
                }

                float e0 = _e;
                float th0 = _e_th;

                // Speed along the body is the wheel value times the cosine of the wheel angle dthe
                // (degrees); for example, 1.0 at 60° gives 0.5.
                float speed = theta * (float)Math.Cos(dthe / 180f * Math.PI);
                Location loc = DetourInterface.getCartLocation();
                var point = new Vector2((float)loc.x, (float)loc.y);
                var (mx, my, mth) = ((float)loc.x, (float)loc.y, (float)loc.th);

                var (Point, th, error, s) = line.QueryTangentPoint(point); // in mm
                var len = line.Length();
                var remain = len - s;
                var biasThFac = Math.Abs(curvature.Current) * BiasEnhanceByCurvatureFac;

                // When reversing, the reference heading turns by 180° and the lateral error sign
                // flips, so both errors are measured against the driving direction.
                th += direction > 0 ? 0 : 180;
                _e_th = (float)(CommonMath.ThDiff(mth, th) / 180f * Math.PI);
                _e = error / 1000f * direction;

                float ec = _e;

                // On the first call the errors are already stored, so the next call has previous
                // values for its rates, but no command is sent.
                if (_lastControlTime == DateTime.MinValue)
                {
                    _lastControlTime = DateTime.Now;
                    return;
                }

                float dt = (float)(DateTime.Now - _lastControlTime).TotalSeconds;
                // The measured dt is replaced by DriveTaskInterval when it is negative or off by
                // more than 500 ms. For example, a 50 ms interval and a 700 ms gap gives |700−50|
                // = 650 > 500, so dt = 0.05 s.
                if (dt < 0 || Math.Abs(dt * 1000 - Configuration.conf.DriveTaskInterval) > 500)
                {
                    DLog.Log($"geo debug speed : wrong dt:{dt} use DriveTaskInterval", "MotionControl");
                    dt = Configuration.conf.DriveTaskInterval / 1000f;
                }
                _lastControlTime = DateTime.Now;

                // Lateral weight is QE plus the curvature term, capped at 1000, or at 1 when error
                // exceeds 500 mm or speed exceeds SpecialCarSpeedMin. For example, QE 10 and
                // curvature 0.002 gives 10.3, which is cut to 1 at 600 mm error.
                double q00 = QE + biasThFac; // bigger -> has if bais far away -> big q00 -> faster bais reduce
                int lim = 1000;
                if (Math.Abs(error) > 500 || speed > SpecialCarSpeedMin)
                {
                    lim = 1;
                }
                q00 = Math.Min(q00, lim);

                // Discrete model of the state [e, de, eth, deth]: e integrates its rate over dt,
                // the next rate is speed times heading error, eth integrates its rate, and the
                // input sets that rate scaled by speed / l.
                var A = DenseMatrix.OfArray(new[,]{
                    {1.0, dt, 0.0,0.0},
                    {0.0, 0.0, speed, 0.0},
                    {0.0, 0.0, 1.0, dt},
                    {0.0, 0.0, 0.0, 0.0},
                });

                var B = DenseMatrix.OfArray(new[,]{
                    {0.0},
                    {0.0},
                    {0.0},
                    {speed / l }
                });

                var Q = DenseMatrix.OfDiagonalArray(new[] { q00, QEDelta, QTh, QThDelta });
                var R = DenseMatrix.OfDiagonalArray(new[] { RW });


                // Special weights apply only on a LineTrack with small error, small heading error
                // and wheel speed above SpecialCarSpeedMin.
                if (line is LineTrack && Math.Abs(error) < SpecialCarBaisMax && Math.Abs(_e_th) < SpecialCarThErrorMax && Math.Abs(theta) > SpecialCarSpeedMin)
                {
                    Q = DenseMatrix.OfDiagonalArray(new[] { QESpecial, QEDeltaSpecial, QThSpecial, QThDeltaSpecial });
                    R = DenseMatrix.OfDiagonalArray(new[] { RWSpecial });
                }

                // K is 1×4; X holds the current errors and their finite-difference rates from the
                // previous cycle's values and dt.
                var K = CalculateLQR(A, B, Q, R);
                var X = DenseMatrix.OfArray(new double[,] { { _e }, { (_e - e0) / dt }, { _e_th }, { (_e_th - th0) / dt } });
                var lqrTime = (DateTime.Now - _lastControlTime).TotalMilliseconds;

                if (DebugMode)
                {
                    Hedingben.ToastText($"{K}", "LQR-K");
                    Hedingben.ToastText($"{X}", "LQR-X");
                    Hedingben.ToastText($"{A}", "LQR-A");
                    Hedingben.ToastText($"{B}", "LQR-B");
                    Hedingben.ToastText($"{Q}", "LQR-Q");
                    Hedingben.ToastText($"_e:{ec * 1000:f2}, pe:{e0:f2} de:{(_e - e0) / dt:f2}, _eth:{_e_th * 180 / Math.PI:f2}, pth:{th0:f2} dth:{(_e_th - th0) / dt:f2}", "SW-Geo-err");
                    Hedingben.ToastText($"QE:{q00:f2} l:{l:f2}", "SW-LQR-Params");
                }

                // Feed-forward is the atan of l times curvature (current in stop-and-go, average
                // otherwise), in degrees, times FfFac, and mirrored when reversing; for example, l
                // 1 m and curvature 0.1 give about 5.71°.
                var linearFfAngle = Math.Atan2(l * (stopAndGo ? curvature.Current : curvature.Avg), 1) / (float)Math.PI * 180 * FfFac;
                linearFfAngle *= direction > 0 ? 1 : -1;
                var linearFbAngle = -(float)((K * X)[0, 0] / Math.PI * 180); // 向右应该是左转（增加angle），符号是反的


                float linearMerge = stopAndGo ? 1f : 0f; // alpha  , limited between 0-1
                float linearErrTh = CommonMath.ThDiff(th, mth) * direction; // >0 机头也是力度方向向右偏转，我们需要左转，所以*-1，但是Fb部分用到，会导致符号的问题。设计滤波器时翻转。
                // The weight is nonzero only in stop-and-go and comes from gaussmf of
                // remainDistance with centre 0. It shifts the angle from feedback, scaled by (1 −
                // weight), toward heading correction, scaled by weight.
                float linearSpeedDecuy = CommonMath.gaussmf(remainDistance, LinearEnhanceSig, 0f) * linearMerge;
                float linearThEnhance = linearErrTh * LinearEnhanceFac * linearSpeedDecuy;

                double angle = linearFfAngle + linearFbAngle * (1 - linearSpeedDecuy) + linearThEnhance;

                // 根据偏差以及角度偏差来的速度。
                float wantSpeedDecayBias = Math.Max(CommonMath.gaussmf(error, SpeedDecaySigBias,0f), SpeedDecayMinValueBias);
                sendSpeed = (Math.Sign(sendSpeed) * Math.Min(Math.Abs(sendSpeed), curvature.SpeedLimit)); // 如果curvature设置速度限制比较小，那么选用它。
                // Clamps the angle's magnitude to LimitedAngle and keeps its sign.
                float theta2 = (float)(Math.Sign(angle) * Math.Min(Math.Abs(angle), LimitedAngle));
                float wantSpeedDecayDth = Math.Max(CommonMath.gaussmf(CommonMath.ThDiff(dthe, theta2), SpeedDecaySigDth, 0f), SpeedDecayMinValueDth);

                DLog.Log($"geo debug speed: abstract give speed:{sendSpeed} dir:{direction} sBiasDecay:{wantSpeedDecayBias} sDthDecay:{wantSpeedDecayDth} _tempSendSpeed_last:{_tempSendSpeed}");

                // Speed is scaled by both weights and given the direction's sign. The previous
                // command then moves toward it by at most acc·dt, using SpeedAccPerSecond when
                // magnitude grows and SpeedDeAccPerSecond otherwise; for example, 0.2 toward 0.5
                // with acc 0.5 and dt 0.05 gives 0.225.
                sendSpeed *= wantSpeedDecayBias * direction * wantSpeedDecayDth;
                int difDir = Math.Sign(sendSpeed - _tempSendSpeed);
                float acc = (Math.Abs(sendSpeed) > Math.Abs(_tempSendSpeed) ? SpeedAccPerSecond : SpeedDeAccPerSecond);

                _tempSendSpeed = _tempSendSpeed + difDir * Math.Min(Math.Abs(sendSpeed - _tempSendSpeed), acc * dt);

                // Debug drawing: starting from a point offset l·1000 mm from the cart pose, an
                // aqua 1500 mm line is drawn along the commanded angle and a crimson line along
                // the measured wheel angle.
                var (v0, v1, v2) = CommonMath.Transform2D(Tuple.Create(mx, my, mth), Tuple.Create(l * 1000, 0f, theta2));
                var (v3, v4, v5) = CommonMath.Transform2D(Tuple.Create(v0, v1, v2), Tuple.Create(1500f, 0f, 0f));
                painter.DrawLine(Color.Aqua, v0, v1, v3, v4, true, false, 1, false);

                (v0, v1, v2) = CommonMath.Transform2D(Tuple.Create(mx, my, mth), Tuple.Create(l * 1000, 0f, dthe));
                (v3, v4, v5) = CommonMath.Transform2D(Tuple.Create(v0, v1, v2), Tuple.Create(1500f, 0f, 0f));
                painter.DrawLine(Color.Crimson, v0, v1, v3, v4, true, false, 1, false);

                DLog.Log($"geo debug speed and angle: thid:{Environment.CurrentManagedThreadId} sendTheta:{theta2} smoothSendSpeed:{_tempSendSpeed} wantSendSpeed:{sendSpeed} acc:{acc} dt:{dt}");
                // The old chassis takes the angle through MoveAction; the new chassis sets the
                // control point's Theta, then computes the wheels from the ramped speed.
                if (OldChassis)
                {
                    MoveAction(_tempSendSpeed, 0, theta2);
                }
                else
                {
                    gcp.Theta = theta2;
                    Chassis.ComputeWheelsGeometrically(_tempSendSpeed);
                }
                if (DebugMode) Hedingben.ToastText($"ff:{linearFfAngle:f2},fb:{linearFbAngle:f2},linearTh:{linearThEnhance:f2},baisDecay{wantSpeedDecayBias:f2} dthDecay:{wantSpeedDecayDth:f2} sendSpeed:{_tempSendSpeed:f2} realSpeed:{speed:f2} dt:{dt * 1000:f2}ms lqrtime:{lqrTime:f2}", "SW-Geo-lqr");

                // debug
                if (DebugCurvature)
                {
                    painter.DrawLine(Color.Aqua, GetLine(Point.X, Point.Y, th, 1000f), true, true, 1);

                    var crv = curvature.Avg;
                    // Near-zero average curvature has no finite centre, so drawing stops.
                    // Otherwise the radius is 1000/curvature mm and the centre lies 90° to the
                    // side given by its sign.
                    if (Math.Abs(crv) < 0.0000001) return;
                    float r = 1f / crv * 1000; // rotate center
                    var (cx, cy, cth) = CommonMath.Transform2D(Tuple.Create(Point.X, Point.Y, th + 90 * Math.Sign(r)), Tuple.Create(Math.Abs(r), 0f, 0f));
                    painter.DrawCircle(Color.Aqua, cx, cy, Math.Abs(r), 100);
                    painter.DrawDot(Color.Aqua, cx, cy, 1f);
                }
            }
            catch (Exception e)
            {
                // Writes the message and stack trace to the console, then rethrows.
                Console.WriteLine($"msg:{e.Message}, stack:{e.StackTrace}");
                throw;
            }
        }

        #region LQR 15

        /// <summary>
        /// Iterates the Riccati recursion from X = Q at most 150 times, stopping once no element
        /// changes by 0.0001 or more; without convergence the 150th iterate is returned.
        /// </summary>
        static Matrix<double> SolveDARE(Matrix<double> A, Matrix<double> B, Matrix<double> Q, Matrix<double> R)
        {
            var X = Q.Clone();
            var _X = Q.Clone();
            int maxiter = 150;
            double eps = 0.0001;

            for (int i = 0; i < maxiter; i++)
            {
                _X = A.Transpose() * X * A - A.Transpose() * X * B * (R + B.Transpose() * X * B).Inverse() * B.Transpose() * X * A + Q;
                if (MaxAbs(_X - X) < eps) break;
                X = _X;

            }

            return _X;
        }

        /// <summary>
        /// Gain K = (BᵀXB + R)⁻¹ BᵀXA from the Riccati solution.
        /// </summary>
        static Matrix<double> CalculateLQR(Matrix<double> A, Matrix<double> B, Matrix<double> Q, Matrix<double> R)
        {
            var X = SolveDARE(A, B, Q, R);
            var p1 = B.TransposeThisAndMultiply(X).Multiply(B);
            var p2 = B.TransposeThisAndMultiply(X).Multiply(A);
            var p3 = p1 + R;
            var p4 = p3.Inverse().Multiply(p2);
            return p4;
        }

        /// <summary>
        /// Largest absolute element of M; 0 for an empty matrix.
        /// </summary>
        static double MaxAbs(Matrix<double> M)
        {
            double r = 0;
            for (int i = 0; i < M.RowCount; i++)
            {
                for (int j = 0; j < M.ColumnCount; j++)
                {
                    var t = Math.Abs(M[i, j]);
                    if (t > r)
                    {
                        r = t;
                    }
                }
            }
            return r;
        }
        #endregion
    }
}
