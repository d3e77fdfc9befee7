/*
 * Steers a single steer-wheel vehicle along the first remaining track by solving a discrete LQR
 * problem on each call to PerformGoing. Each call reads the wheel speed and angle and takes the
 * cart pose from DetourInterface. It measures lateral and heading error against the track's
 * tangent point, and turns the LQR gain into a steering feedback that is added to a curvature
 * feedforward. The errors and the smoothed speed stay in fields between calls, so the rate states
 * and the acceleration ramp depend on consecutive calls, and the first call only records the time.
 * SolveDARE iterates the Riccati equation, CalculateLQR turns its result into the gain, and MaxAbs
 * measures convergence.
 */
using ClumsyDance;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using CommonUsage.Chassis;
using static System.Math;
using Foundation;
using static DaldaVel.Clumsy.CommonHelper;
using CommonUsage.Mathematics;
using DaldaVel.Clumsy.Tracks;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace DaldaVel.Clumsy.MotionControllers
{
    public class SteerWheelGeometricController : AbstractGeometricController
    {
        /// <summary>
        /// Used only when OldChassis is set: it places the control point at (WheelBase, 0) and,
        /// divided by 1000, gives lf.
        /// </summary>
        public float WheelBase = 1000;
        public float LimitedAngle = 30;
        public float SpeedDecaySigDth = 200;
        public float SpeedDecayMinValueDth = 0.3f;
        public float SpeedDecayMinValueBias = 0.3f;
        public float SpeedDecaySigBias = 7000;
        /// <summary>
        /// Scales |curvature.Current| into extra weight on the lateral-error term of Q, so tighter
        /// curves push tracking harder before the cap in PerformGoing applies.
        /// </summary>
        public float BiasEnhanceByCurvatureFac = 150;
        public float LinearEnhanceFac = 10;
        public float LinearEnhanceSig = 50;

        /// <summary>
        /// Diagonal LQR weights: QE, QEDelta, QTh and QThDelta weight the lateral error, its rate,
        /// the heading error and its rate, and RW weights the steering input. The *Special set
        /// replaces them on straight tracks when the errors are small and the speed is high.
        /// </summary>
        public double QE = 10;
        public double QESpecial = 1;
        public double QEDelta = 1;

        public double QTh = 5;
        public double QThSpecial = 1;
        public double QThDelta = 1;

        public double RW = 1;
        public double RWSpecial = 10;

        /// <summary>
        /// Left at 0 unless assigned, so the special weights then put no cost on the lateral-error
        /// rate.
        /// </summary>
        public double QEDeltaSpecial;

        public double QThDeltaSpecial;
        public float FfFac = 1;

        /// <summary>
        /// Speed and angle sources used only on the OldChassis path, so they must be set before
        /// PerformGoing runs there.
        /// </summary>
        public Func<float> ReadSpeed;
        public Func<float> ReadAngle;

        /// <summary>
        /// MinValue means there was no previous call, and the first PerformGoing only sets it and
        /// returns.
        /// </summary>
        private DateTime _lastControlTime = DateTime.MinValue;

        /// <summary>
        /// Lateral error (scaled by 1/1000 and signed by direction) and heading error (radians)
        /// from the previous call, kept for the rate states.
        /// </summary>
        private float _e;
        private float _e_th;

        /// <summary>
        /// The speed actually commanded after rate limiting; each call moves it toward the
        /// requested speed by at most the acceleration times the elapsed time.
        /// </summary>
        private float _tempSendSpeed;

        /// <summary>
        /// Runs one control step: errors, LQR feedback, steering angle, speed decay and ramp, then
        /// sends the command to the chassis.
        /// </summary>
        protected override void PerformGoing(float sendSpeed, int direction, float remainDistance, bool stopAndGo,
            List<AbstractTrack> remainTracks, CurvatureInfo curvature, CoordinateSystem coordinateSystem)
        {
            try
            {
                AbstractTrack track = remainTracks[0];
                
                float lf, speed;
                float curAngle;

                GeometricControlPoint controlPoint;
                // On the old chassis the geometry comes from WheelBase and the delegate readers
                // instead of the chassis object.
                if (OldChassis)
                {
                    controlPoint = new GeometricControlPoint(new Vector2(WheelBase, 0));
                    lf = WheelBase/1000f;
                    speed = ReadSpeed();
                    curAngle = ReadAngle();
                }
                else
                {
                    controlPoint = Chassis.GetGeometricControlPoints()[0];
                    lf = Abs(controlPoint.Position.X)/1000f;
                    speed = ((SingleSteerChassis) Chassis).GetSteerWheel().ReadSpeed();
                    curAngle = ((SingleSteerChassis) Chassis).GetSteerWheel().ReadAngle();
                }


                var pe = _e;
                var pe_th = _e_th;
                var vx = speed;

                var xerr = DetourInterface.getCartLocation();

                var coord = new Vector2((float)xerr.x, (float)xerr.y);
                var z = (float)xerr.x;
                var w = (float)xerr.y;
                var th = (float)xerr.th;

                var (tanPoint, tanAngle, ed, ad) = track.QueryTangentPoint(coord);

                var goneThrough = Abs(curvature.Current) * BiasEnhanceByCurvatureFac;

                // In reverse the reference heading is flipped, so the error is measured against
                // the way the vehicle points.
                tanAngle += direction > 0 ? 0 : 180;

                _e_th = (float)(CommonMath.ThDiff(th, tanAngle) / 180 * Math.PI);
                _e = ed / 1000f * direction;

                var e = _e;
                // Without a previous timestamp there is no dt for the rates, so this call only
                // primes the state; _e and _e_th are already stored above.
                if (_lastControlTime == DateTime.MinValue)
                {
                    _lastControlTime = DateTime.Now;
                    return;
                }

                var lqrWatch = (DateTime.Now - _lastControlTime).TotalSeconds;
                _lastControlTime = DateTime.Now;

                // Example: QE 10, curvature 0.02 and factor 150 give 13. The cap then cuts it to 1
                // when |ed| exceeds 500 or vx exceeds SpecialCarSpeedMin, and otherwise to at most
                // 1000.
                var a00_e = QE + goneThrough;
                var lim = 1000;
                if (Math.Abs(ed) > 500 || vx > SpecialCarSpeedMin)
                {
                    lim = 1;
                }

                a00_e = Min(a00_e, lim);

                // State is [lateral error, its rate, heading error, its rate]. Lateral error
                // integrates its rate over dt, the lateral rate is vx times heading error, heading
                // integrates its rate, and the input enters the heading rate through vx/lf.
                var A = DenseMatrix.OfArray(new[,]
                {
                    {1.0, lqrWatch, 0.0, 0},
                    {0, 0, vx, 0},
                    {0, 0, 1, lqrWatch},
                    {0, 0, 0, 0}
                });
                var B = DenseMatrix.OfArray(new double[,]
                {
                    {0},
                    {0},
                    {0},
                    {vx / lf}
                });

                var Q = DenseMatrix.OfDiagonalArray(
                    new[] { a00_e, QEDelta, QTh, QThDelta });
                var R = DenseMatrix.OfDiagonalArray(
                    new[] { RW });

                // Straight-line cruise mode replaces Q and R with the special weights only when
                // both errors are under their limits and the measured speed exceeds
                // SpecialCarSpeedMin.
                if (track is LineTrack && (Math.Abs(ed) < SpecialCarBaisMax && Abs(_e_th) < SpecialCarThErrorMax && Abs(speed) > SpecialCarSpeedMin))
                {
                    Q = DenseMatrix.OfDiagonalArray(
                        new[] { QESpecial, QEDeltaSpecial, QThSpecial, QThDeltaSpecial });
                    R = DenseMatrix.OfDiagonalArray(
                        new[] { RWSpecial });
                }
                Matrix<double> K = CalculateLQR(A, B, Q, R);
                
                // The rates are finite differences over the time elapsed since the previous call.
                DenseMatrix x = DenseMatrix.OfArray(new double[,]
                {
                    {_e},
                    {(_e - pe) / lqrWatch},
                    {_e_th},
                    {(_e_th - pe_th) / lqrWatch}
                });

                // Measured after _lastControlTime was refreshed, so it covers only the matrix
                // setup and LQR solve.
                var t = (DateTime.Now - _lastControlTime).TotalMilliseconds;

                if (DebugMode)
                {
                    Chronicle.Toast(K.ToString(null, null) ?? "","LQR-K");
                    Chronicle.Toast(x.ToString(null, null) ?? "","LQR-X");
                    Chronicle.Toast(A.ToString(null, null) ?? "","LQR-A");
                    Chronicle.Toast(B.ToString(null, null) ?? "","LQR-B");
                    Chronicle.Toast(Q.ToString(null, null) ?? "","LQR-Q");
                    Chronicle.Toast(
                        $"_e:{e*1000:f2}, pe:{pe:f2} de:{(_e - pe) / lqrWatch:f2}, _eth:{_e_th * 180 / Math.PI:f2}, pth:{pe_th:f2} dth:{(_e_th - pe_th) / lqrWatch:f2}",
                        "SW-Geo-err");
                    Chronicle.Toast($"QE:{a00_e:f2} l:{lf:f2}", "SW-LQR-Params");
                }

                // The feedforward is the steering angle atan(lf·k) in degrees; for example, lf 1
                // and k 0.5 give about 26.6°. Stop-and-go uses the current curvature, otherwise
                // the average.
                var ff = Atan2(lf * (stopAndGo ? curvature.Current : curvature.Avg), 1) / (float)Math.PI * 180 * FfFac;

                ff*= direction > 0 ? 1 : -1;
                // u = −K·x comes out in radians and is converted to degrees.
                var feed_back = (float)-((K * x)[0, 0] / Math.PI * 180);

                var goingFactor = stopAndGo ? 1f : 0;
                var linearTh = CommonMath.ThDiff(tanAngle,th) * direction;

                // Nonzero only in stop-and-go; as remainDistance shrinks it fades out the LQR
                // feedback and fades in a proportional heading correction.
                var gf = CommonMath.gaussmf(remainDistance, LinearEnhanceSig) * goingFactor;
                var linearThAdjust = linearTh * LinearEnhanceFac * gf;


                var steerTheta = ff + feed_back*(1-gf) + linearThAdjust;
                
                // The Max floors keep each decay factor at least its Min value.
                var speedDecayBias = Max(CommonMath.gaussmf(ed, SpeedDecaySigBias), SpeedDecayMinValueBias);
                // Keeps the requested sign but caps the magnitude at the curvature's speed limit.
                sendSpeed = Sign(sendSpeed) * Min(Abs(sendSpeed), curvature.SpeedLimit);
                // The steering magnitude is clipped to the steer wheel's upper limit, with the
                // sign kept.
                var tsteerTheta = Sign(steerTheta) * (float) Min(Abs(steerTheta),
                                      ((SingleSteerChassis) Chassis).GetSteerWheel()
                                      .AngleUpperLimit);
                // Slows down while the measured wheel angle is still far from the commanded one.
                var speedDecayDth = Max(CommonMath.gaussmf(CommonMath.ThDiff(curAngle, tsteerTheta), SpeedDecaySigDth),
                    SpeedDecayMinValueDth);
                Chronicle.Log($"geo debug speed: abstract give speed:{sendSpeed} dir:{direction} sBiasDecay:{speedDecayBias} sDthDecay:{speedDecayDth} _tempSendSpeed_last:{_tempSendSpeed}");
                // Multiplying by direction makes the sign follow the travel direction.
                sendSpeed *= speedDecayBias * direction * speedDecayDth;
                
                var afterSpeed = Sign(sendSpeed - _tempSendSpeed);
                var acc = Abs(sendSpeed) > Abs(_tempSendSpeed)
                    ? SpeedAccPerSecond
                    : SpeedDeAccPerSecond;
                // Ramp example: target 1.0, current 0.5, acc 0.5/s and dt 0.1 s move it to 0.55.
                // The step is capped at the remaining gap, so it never overshoots.
                _tempSendSpeed += afterSpeed * Min(Abs(sendSpeed - _tempSendSpeed), acc * (float)lqrWatch);

                // Debug drawing: the aqua line is the commanded wheel heading at the control point
                // and the crimson line the measured one, each 1500 long.
                var p = CommonMath.Transform2D(Tuple.Create(z,w,th), Tuple.Create(lf*1000,0f,tsteerTheta));
                var endp = CommonMath.Transform2D(p, Tuple.Create(1500f,0f,0f));
                painter.DrawLine(Color.Aqua,p.Item1,p.Item2, endp.Item1,endp.Item2,true,false,1,false);
                
                p = CommonMath.Transform2D(Tuple.Create(z, w, th), Tuple.Create(lf * 1000, 0f, curAngle));
                endp = CommonMath.Transform2D(p, Tuple.Create(1500f, 0f, 0f));
                painter.DrawLine(Color.Crimson, p.Item1, p.Item2, endp.Item1, endp.Item2, true, false, 1, false);

                Chronicle.Log($"geo debug speed and angle: thid:{Environment.CurrentManagedThreadId} sendTheta:{tsteerTheta} smoothSendSpeed:{_tempSendSpeed} wantSendSpeed:{sendSpeed} acc:{acc} dt:{lqrWatch}");

                // The old chassis takes speed and angle directly; otherwise the angle is written
                // to the control point and the chassis derives the wheel commands from the speed.
                if (OldChassis)
                {
                    MoveAction(_tempSendSpeed, 0f, tsteerTheta);
                }
                else
                {
                    controlPoint.Theta = tsteerTheta;
                    Chassis.ComputeWheelsGeometrically(_tempSendSpeed);
                }

                if (DebugMode)
                {
                    Chronicle.Toast(
                        $"ff:{ff:f2},fb:{feed_back:f2},linearTh:{linearThAdjust:f2},baisDecay{speedDecayBias:f2} dthDecay:{speedDecayDth:f2} sendSpeed:{_tempSendSpeed:f2} realSpeed:{speed:f2} dt:{lqrWatch * 1000:f2}ms lqrtime:{t:f2}",
                        "SW-Geo-lqr");
                    
                }

                // Draws the tangent line and the curvature circle; near-zero curvature means a
                // straight line, so it returns before dividing.
                if (DebugCurvature)
                {
                    painter.DrawLine(Color.Aqua, GetLine(tanPoint.X, tanPoint.Y, tanAngle), true, true);

                    var curvatureRaw = curvature.Avg;
                    if (Abs(curvatureRaw) < 1e-7)
                    {
                        return;
                    }

                    // The radius is 1000/curvature, so curvature 0.5 gives 2000. The centre is
                    // offset 90° to the side given by the radius sign.
                    var r = 1 / curvatureRaw * 1000.0f;

                    var circleRaw = CommonMath.Transform2D(Tuple.Create(tanPoint.X, tanPoint.Y, tanAngle + 90 * Sign(r)),
                        Tuple.Create(Abs(r), 0f, 0f));

                    painter.DrawCircle(Color.Aqua, circleRaw.Item1, circleRaw.Item2, Abs(r));
                    painter.DrawDot(Color.Aqua, circleRaw.Item1, circleRaw.Item2, 1);
                }
            }
            catch (Exception e)
            {
                // Logs the error and rethrows, so the caller still sees the failure.
                Console.WriteLine("msg:" + e.Message + ", stack:" + e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Starting from P = Q, iterates P = AᵀPA − AᵀPB(R+BᵀPB)⁻¹BᵀPA + Q. It stops when no entry
        /// changes by 0.0001 or after 150 rounds, and returns the last iterate even if it has not
        /// converged.
        /// </summary>
        private static Matrix<double> SolveDARE(Matrix<double> A, Matrix<double> B, Matrix<double> Q, Matrix<double> R)
        {
            Matrix<double> P = Q.Clone();
            Matrix<double> P_next = Q.Clone();

            int N = 150;
            double eps = 0.0001;

            for (int i = 0; i < N; i++)
            {
                P_next = A.Transpose() * P * A - A.Transpose() * P * B * (R + B.Transpose() * P * B).Inverse() * B.Transpose() * P * A + Q;
                if (MaxAbs(P_next - P) < eps)
                {
                    break;
                }
                P = P_next;
            }
            return P_next;
        }

        /// <summary>
        /// Gain K = (BᵀPB + R)⁻¹BᵀPA from the Riccati solution; with one input it is a 1×4 row, so
        /// K·x is a single steering command.
        /// </summary>
        private static Matrix<double> CalculateLQR(Matrix<double> A, Matrix<double> B, Matrix<double> Q, Matrix<double> R)
        {
            var x = SolveDARE(A, B, Q, R);
            // compute the LQR gain
            var b2 = B.TransposeThisAndMultiply(x).Multiply(B);
            var r3 = B.TransposeThisAndMultiply(x).Multiply(A);
            var K = (b2 + R).Inverse().Multiply(r3);

            return K;
        }

        /// <summary>
        /// Returns the largest absolute entry, or 0 for an empty matrix.
        /// </summary>
        static double MaxAbs(Matrix<double> M)
        {
            double t = 0;
            for (int y = 0; y < M.RowCount; y++)
            {
                for (int x = 0; x < M.ColumnCount; x++)
                {
                    double t1 = Math.Abs(M[y, x]);
                    if (t1 > t)
                    {
                        t = t1;
                    }
                }
            }
            return t;
        }
    }
}
