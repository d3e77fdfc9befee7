/*
 * Steers a differential-drive chassis along a track using a discrete LQR controller plus a
 * curvature feedforward, and ramps the forward speed. PerformGoing reads the pose and speed and
 * measures lateral and heading error against the first remaining track. It then builds a
 * four-state model for the elapsed interval and gets the gain from CalculateLQR, which iterates
 * SolveDARE to a Riccati solution and uses MaxAbs as its stop test. Errors and a timestamp kept in
 * fields between calls supply the error rates and the time step, so the first call only records
 * the time. The resulting speed and yaw rate go either to MoveAction or to the chassis's first
 * control point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using FundamentalLib.AbstractInterpreter.Value;
using FundamentalLib.TeachingProcessors;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using DaldaVel.Clumsy.Tracks;

namespace DaldaVel.Clumsy.MotionControllers
{
    public class DiffWheelGeometricController:AbstractGeometricController
    {

        /// <summary>
        /// When set, supplies the speed used in the model; otherwise the chassis speed is read, and
        /// only then is the measured angular speed filled in for the debug output.
        /// </summary>
        public Func<float> GetSpeedFuc;
        /// <summary>
        /// Scales the absolute current curvature into extra lateral-error weight; curvature 0.02
        /// with factor 100 raises QE by 2.
        /// </summary>
        public float BiasEnhanceByCurvatureFac;

        /// <summary>
        /// Diagonal LQR state weights in state order: lateral error, its rate, heading error,
        /// heading-error rate.
        /// </summary>
        public double QEDelta;
        public double QE = 10;
        public double QTh = 3;
        public double QThDelta = 1;

        /// <summary>
        /// Weight on the single input, which directly sets the next heading-error rate.
        /// </summary>
        public double RW = 1;


        public float FfFac = 1;


        public float DecayffDist = 100;

        public float DecayffPow = 0.8f;
        public bool DebugCuvature = false;

        /// <summary>
        /// Errors from the previous call; PerformGoing copies them before overwriting so it can
        /// difference them.
        /// </summary>
        private float _e;
        private float _e_th;
        /// <summary>
        /// Ramped speed actually commanded; it persists across calls and also scales the
        /// feedforward.
        /// </summary>
        private float _tempSendSpeed;

        /// <summary>
        /// MinValue marks that no control step has run yet.
        /// </summary>
        DateTime _lastControlTime = DateTime.MinValue;
        public float SpeedDecayMinValueBias = 0.3f;

        public float SpeedDecaySigBias = 70;
        public float SpeedDecaySigDth = 20;


        protected override void PerformGoing(float sendSpeed, int direction, float remainDistance, bool stopAndGo, List<AbstractTrack> remainTracks,
            CurvatureInfo curvature, CoordinateSystem coordinateSystem)
        {
            var currentTrack = remainTracks[0];

            // Previous-call errors, used to form the two rate states.
            float _e_spy = _e;
            float _e_th_spy = _e_th;
            float cartSpeed = 0;
            float cartSpeedAngular = 0;
            if (GetSpeedFuc != null)
            {
                cartSpeed =
                    GetSpeedFuc
                        .Invoke();
            }
            else
            {
                // This branch relies on Chassis being a DifferentialChassis.
                var speed =(Chassis as DifferentialChassis).GetCarSpeed(true);
                cartSpeed = speed .Vx;
                cartSpeedAngular = speed.Vw;
            }
            
            var rawLoc = DetourInterface.getCartLocation();
            Vector2 currentLocation = new Vector2((float)rawLoc.x, (float)rawLoc.y);
            float currentTh = (float)rawLoc.th;
            var (pt, tangentTh, distance, s) = currentTrack.QueryTangentPoint(currentLocation);
            var remainingTrackDis = currentTrack.Length() - s;
            var curvatureBias = Math.Abs(curvature.Current) * BiasEnhanceByCurvatureFac;

            // When reversing, the reference heading is flipped so heading error is measured
            // against the driving direction.
            tangentTh += direction > 0 ? 0 : 180;
            _e_th = (float)(CommonMath.ThDiff(currentTh, tangentTh) / 180 * Math.PI);
            _e = distance / 1000 * direction;
            float _e_raw = _e;
            // Within 10 of the finish, both current and previous lateral error are zeroed, so
            // neither position nor rate pulls sideways at the end.
            if (remainingTrackDis - FinishDistance < 10)
            {
                _e_spy = _e = 0;
            }

            // The first call stores errors and time and returns, so dtRaw is never measured from
            // DateTime.MinValue.
            if(_lastControlTime == DateTime.MinValue)
            {
                _lastControlTime = DateTime.Now;
                return;
            }

            var dtRaw = (DateTime.Now - _lastControlTime).TotalSeconds;
            _lastControlTime = DateTime.Now;

            // Lateral weight grows with curvature, but is capped at 50 when farther than 500 off
            // track or faster than 1.5, and at 1000 otherwise.
            double QE = this.QE + curvatureBias;
            int eLimit = 1000;
            if (Math.Abs(distance) > 500 || cartSpeed > 1.5)
            {
                eLimit = 50;
            }

            QE = Math.Min(QE, eLimit);


            // State is [e, de, th, dth]: e and th integrate their rates over dtRaw, de becomes
            // speed times heading error, and the input sets dth.
            double[,] A = new double[4, 4]
            {
                {1, dtRaw, 0, 0},
                {0, 0, 0 ,0},
                {0 ,0,1, dtRaw},
                {0,0,0,0}
            };
            A[1, 2] = cartSpeed;


            DenseMatrix a = DenseMatrix.OfArray(A);

            double[,] B = new double[4, 1]
            {
                {0},
                {0},
                {0},
                {1}
            };


            DenseMatrix b = DenseMatrix.OfArray(B);

            var Q = DenseMatrix.OfDiagonalArray(new[] {QE, QEDelta, QTh, QThDelta});
            var R = DenseMatrix.OfDiagonalArray(new[] {RW});

            // The gain is recomputed each call because A depends on dtRaw and speed.
            var K = CalculateLQR(a, b, Q, R);

            var e = DenseMatrix.OfArray(new[,]
            {
                {_e},
                {(_e - _e_spy) / dtRaw},
                {_e_th},
                {(_e_th - _e_th_spy) / dtRaw}
            });
            // Measured from the reset above, so this times the gain computation.
            var spendTime = (DateTime.Now - _lastControlTime).TotalMilliseconds;
            if (DebugMode)
            {
                Foundation.Chronicle.Toast(
                    $"_e:{(_e_raw * 1000):f2}, pe:{_e_spy:f2} de:{(_e - _e_spy) / dtRaw:f2}, " +
                    $"_eth:{_e_th * 180 / Math.PI:f2}, pth:{_e_th_spy:f2} dth:{(_e_th - _e_th_spy) / dtRaw:f2}",
                    "SW-Geo-err");
                Foundation.Chronicle.Toast(
                    $"QE:{QE:f2}",
                    "SW-LQR-Params");
            }

            // Feedforward yaw rate is curvature (current in stop-and-go, averaged otherwise) times
            // ramped speed, in degrees; curvature 0.5 at speed 1 gives about 28.6.
            float ff = (stopAndGo ? curvature.Current : curvature.Avg) * Math.Abs(_tempSendSpeed) / (float)Math.PI * 180 *
                       FfFac;
            // Near a stop-and-go end the feedforward fades; 50 remaining of 100 with power 0.8
            // scales it by about 0.57.
            if (stopAndGo && remainingTrackDis < DecayffDist && remainingTrackDis >= 0)
            {
                ff *= (float)(Math.Pow(Math.Abs(remainingTrackDis / DecayffDist), DecayffPow));
            }

            // Feedback is -K·x from the single input row, converted to degrees.
            var fb = -(float)((K * e)[0, 0] / Math.PI * 180);
            var omega = ff + fb;

            // Speed shrinks as the cross-track distance grows but never below
            // SpeedDecayMinValueBias of the request.
            var decay = Math.Max(CommonMath.gaussmf(distance, SpeedDecaySigBias, 0), SpeedDecayMinValueBias);
            sendSpeed *= decay * direction;



            // Moves toward the target by at most the accel (growing magnitude) or decel rate times
            // dtRaw; from 0.2 toward 1.0 at 0.5 per second with dt 0.1 it reaches 0.25.
            int sign = Math.Sign(sendSpeed - _tempSendSpeed);
            float refDelta =
                Math.Abs(sendSpeed) > Math.Abs(_tempSendSpeed) ? SpeedAccPerSecond : SpeedDeAccPerSecond;
            _tempSendSpeed += sign * Math.Min(Math.Abs(sendSpeed - _tempSendSpeed),
                refDelta * (float) dtRaw);

            if (DebugMode)
            {
                Foundation.Chronicle.Toast(
                    $"ff:{ff:f2},fb:{fb:f2},omega:{omega:f2} / {cartSpeedAngular:f2} baisDecay:{decay:f2} sendSpeed:{_tempSendSpeed:f2}" +
                    $" realSpeed:{cartSpeed:f2} dt:{dtRaw * 1000:f2}ms lqrtime:{spendTime:f2}",
                    "SW-Geo-lqr");
            }
            if (MoveAction != null)
            {
                this.MoveAction(_tempSendSpeed, 0, omega);
            }
            else
            {
                // Without MoveAction, the yaw rate goes into the first control point's Theta
                // before the wheels are computed.
                Chassis.GetGeometricControlPoints()[0].Theta =omega;
                Chassis.ComputeWheelsGeometrically(_tempSendSpeed);
            
            }

            if (DebugCuvature)
            {
                painter.DrawLine(Color.Aqua, AbstractGeometricController.GetLine(pt.X, pt.Y, tangentTh, 1000), true);
                var act = curvature.Avg;
                if (Math.Abs(act) < 1e-7)
                {
                    return;
                }

                // Radius is 1/curvature times 1000, with the centre offset 90 degrees from the
                // tangent toward the side given by the sign.
                var r = 1 / act * 1000;
                var (x, y, th) = LessMath.Transform2D(Tuple.Create(pt.X, pt.Y, tangentTh + 90 * Math.Sign(r)),
                    Tuple.Create((float) Math.Abs(r), 0f, 0f));
                painter.DrawCircle(Color.Aqua, x, y, (float) Math.Abs(r));
                painter.DrawDot(Color.Aqua, x, y, 1);
            }


        }

        public static Matrix<double> SolveDARE(Matrix<double> A, Matrix<double> B, Matrix<double> Q,
            Matrix<double> R)
        {
            // Fixed-point iteration starting from Q, at most 150 steps.
            Matrix<double> X = Q.Clone();
            Matrix<double> Xn = Q.Clone();
            var iter = 150;
            double tolerance = 1e-4;
            for (int i = 0; i < iter; i++)
            {
                // One Riccati step: X = AᵀXA − AᵀXB(R+BᵀXB)⁻¹BᵀXA + Q.
                Xn = A.Transpose() * X * A - A.Transpose() * X * B * (R + B.Transpose() * X * B).Inverse() *
                    B.Transpose()
                    * X * A + Q;
                if (MaxAbs(Xn - X) < tolerance)
                {
                    break;
                }

                X = Xn;
            }

            // Returns the last iterate even if the tolerance was never reached.
            return Xn;


            // 解离散时间代数Riccati方程
        }

        // LQR
        public static Matrix<double> CalculateLQR(Matrix<double> A, Matrix<double> B, Matrix<double> Q, Matrix<double> R)
        {
            Matrix<double> X = SolveDARE(A, B, Q, R);
            // Gain K = (BᵀXB + R)⁻¹BᵀXA, assembled from these two products.
            Matrix<double> K = (B.TransposeThisAndMultiply(X)).Multiply(B);
            Matrix<double> KK = (B.TransposeThisAndMultiply(X)).Multiply(A);
            return (K + R).Inverse().Multiply(KK);
            // 计算LQR增益
        }

        public static double MaxAbs(Matrix<double> M)
        {
            // Largest absolute entry, 0 when all entries are zero.
            var max = 0.0;
            for (var i = 0; i < M.RowCount; i++)
            {
                for (var j = 0; j < M.ColumnCount; j++)
                {
                    var ta = System.Math.Abs(M[i, j]);
                    if (ta > max)
                    {
                        max = ta;
                    }
                }
            }

            return max;
        }
    }
}
