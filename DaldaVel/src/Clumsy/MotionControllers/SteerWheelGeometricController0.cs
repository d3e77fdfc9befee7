/*
 * Steers a single steer-wheel vehicle along the first remaining track with a geometric rule rather
 * than LQR: the steer angle is a curvature feedforward plus lateral-bias, heading and end-of-track
 * corrections. Each call reads the cart pose, compares the control point with the track's hit
 * point, writes the angle to the control point clipped to ±90°, and lets the chassis compute the
 * wheel commands. The speed it passes is reduced by position error and by steering-angle mismatch.
 * The controller keeps no values of its own between calls.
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

namespace DaldaVel.Clumsy.MotionControllers
{
    public class SteerWheelGeometricController0 : AbstractGeometricController
    {
        /// <summary>
        /// Gains at the slow and fast ends, interpolated linearly by speed clamped to 0.2–0.8.
        /// </summary>
        public float BiasFacMax = 2.0f;
        public float BiasFacMin = 1;
        public float LinearFacMax = 4;
        public float LinearFacMin = 2;
        public float ThAdjustSigFront = 10;
        public float ThAdjustSigRear = 10;
        public float ThAdjustFac;
        /// <summary>
        /// Used only in stop-and-go, for forward and reverse travel respectively.
        /// </summary>
        public float ReverseThAdjustFac;

        /// <summary>
        /// Defaults to 0, so the end-of-track boost of the heading term is off unless set.
        /// </summary>
        public float LinearEnhanceFac;
        public float LinearEnhanceSig = 100;
        public float SpeedDecaySigDth = 20;
        public float SpeedDecayMinValueBias = 0.3f;
        public float SpeedDecaySigBias = 70;

        public float EnhanceSteerFacCurvatureDiff = 8;
        public float ReverseEnhanceSteerFacCurvatureDiff = 8;

        protected override void PerformGoing(float sendSpeed, int direction, float remainDistance, bool stopAndGo, List<AbstractTrack> remainTracks, CurvatureInfo curvature,CoordinateSystem coordinateSystem)
        {
            var curTrack = remainTracks[0];

            var controlPoint = Chassis.GetGeometricControlPoints()[0];

            var robot = DetourInterface.getCartLocation();

            var rth = (float)robot.th;

            var pnow = new Vector2((float)robot.x, (float)robot.y);

            // The vehicle heading plus the track's direction bias, passed through RoundTh.
            var dthcur = CommonMath.RoundTh(((float)robot.th + curTrack.CarDirectionBias));

            var (hitPoint, hitDir, ed, _) = curTrack.QueryTangentPoint(pnow);

            // The control point is placed on both the robot's pose and the hit pose. rem, the
            // first value of Project2DLine against the line from hitPoint to the hit-pose control
            // point, then feeds the speed decay and thAdjust.
            var p_new =  CommonMath.Transform2D(pnow, dthcur, controlPoint.Position);
            var p_hit = CommonMath.Transform2D(hitPoint, hitDir, controlPoint.Position);

            var rem = CommonMath.Project2DLine(p_new, hitPoint, p_hit).Item1;
            var sendSpeedAbs = Abs(sendSpeed);
            // The speed factor is the smaller of the rem and ed weights, floored at
            // SpeedDecayMinValueBias.
            var speedDecayBias = Max(Min(CommonMath.gaussmf(rem, SpeedDecaySigBias),CommonMath.gaussmf(ed, SpeedDecaySigBias)),SpeedDecayMinValueBias);

            var clampedSpeed = Min(0.8f, Max(0.2f, sendSpeedAbs));
            // Example: speed 0.5 gives (0.5−0.2)/0.6 = 0.5, so biasFac is 1.5 and linearFac 3 with
            // the defaults.
            var biasFac = BiasFacMax - (BiasFacMax - BiasFacMin) * (clampedSpeed - 0.2f) / 0.6f;
            var linearFac = LinearFacMax - (LinearFacMax - LinearFacMin) * (clampedSpeed - 0.2f) / 0.6f;
            Chronicle.Toast($"B:{biasFac:0.0},L:{linearFac:0.0}", "SW-Geo-Fac");

            var curvatureAvg = curvature.Avg;
            // The feedforward steer angle is 90° − atan2(1000, X·|k|); for example, X 1000 and k 1
            // give 45°. Its sign follows the curvature and the direction.
            var th = (90f - (float)(Atan2(1000, controlPoint.Position.X * Abs(curvatureAvg)) / Math.PI * 180)) * Sign(curvatureAvg) * direction;

            var dThAdjust = 0f;

            // Lateral-error steering is atan(biasFac·ed/1000/speed) in degrees, with speed floored
            // at 0.3 so low speeds do not inflate the angle, and with the sign opposite to
            // direction.
            var biasAdjust = (float)(Atan(biasFac * ed / 1000f / Max(sendSpeedAbs, 0.3f)) / Math.PI * 180) * -direction;

            var linearTh = CommonMath.ThDiff(hitDir, dthcur) * direction;
            var goingFactor = stopAndGo ? 1f : 0;
            // Heading correction; in stop-and-go the gaussmf of the remaining distance adds an
            // end-of-track boost.
            var linearThAdjust = linearTh * (1 + goingFactor * LinearEnhanceFac * CommonMath.gaussmf(remainDistance, LinearEnhanceSig)) * linearFac;

            var thAdjust = 0f;
            // Adds an extra curvature term only in stop-and-go, weighted by rem, ed, and the
            // remaining distance against SlowDistance.
            if (stopAndGo)
            {
                thAdjust = th * (direction > 0 ? ThAdjustFac : ReverseThAdjustFac)
                           * CommonMath.gaussmf(rem, ThAdjustSigFront)
                           * CommonMath.gaussmf(ed, ThAdjustSigRear)
                           * CommonMath.gaussmf(remainDistance, SlowDistance);
            }

            // dThAdjust is always 0 here.
            controlPoint.Theta = th + dThAdjust + thAdjust + biasAdjust + linearThAdjust;
            controlPoint.Theta = Math.Sign(controlPoint.Theta) * Math.Min(Math.Abs(controlPoint.Theta), 90f);

            var curAngle = ((SingleSteerChassis)Chassis).GetSteerWheel().ReadAngle();
            // Unlike the bias factor this one has no floor, so a large angle mismatch can scale
            // the speed toward 0.
            var speedDecayDth = CommonMath.gaussmf(CommonMath.ThDiff(curAngle, controlPoint.Theta), SpeedDecaySigDth);
             
            // The decayed speed magnitude is capped by the curvature speed limit, then signed by
            // direction.
            Chassis.ComputeWheelsGeometrically(direction *Math.Min( sendSpeedAbs*Min(speedDecayBias,speedDecayDth),curvature.SpeedLimit));

            Chronicle.Toast($"Bias:{speedDecayBias:0.00},Dth:{speedDecayDth:0.00},CurveSL:{curvature.SpeedLimit:0.00}", "SW-Geo-sDecay");
            Chronicle.Toast($"H:{th:0.0},eH:{dThAdjust:0.0},B:{biasAdjust:0.0},L:{linearThAdjust:0.0},I:{thAdjust:0.0}", "SW-Geo-gcp");

            // The aqua line is the commanded wheel heading and the crimson line the measured one.
            var p = CommonMath.Transform2D(Tuple.Create(pnow.X, pnow.Y, rth), Tuple.Create(controlPoint.Position.X, 0f, controlPoint.Theta));
            var endp = CommonMath.Transform2D(p, Tuple.Create(1500f, 0f, 0f));
            painter.DrawLine(Color.Aqua, p.Item1, p.Item2, endp.Item1, endp.Item2, true, false, 1, false);

            p = CommonMath.Transform2D(Tuple.Create(pnow.X, pnow.Y, rth), Tuple.Create(controlPoint.Position.X, 0f, curAngle));
            endp = CommonMath.Transform2D(p, Tuple.Create(1500f, 0f, 0f));
            painter.DrawLine(Color.Crimson, p.Item1, p.Item2, endp.Item1, endp.Item2, true, false, 1, false);

            // Near-zero curvature returns before the 1/curvature radius is computed.
            if (DebugCurvature)
            {
                painter.DrawLine(Color.Aqua, GetLine(hitPoint.X, hitPoint.Y, hitDir), true, true);

                var curvatureRaw = curvature.Avg;
                if (Abs(curvatureRaw) < 1e-7)
                {
                    return;
                }
                var r = 1 / curvatureRaw*1000.0f;

                var circleRaw = CommonMath.Transform2D(Tuple.Create(hitPoint.X,hitPoint.Y,hitDir+90*Sign(r)), Tuple.Create(Abs(r),0f,0f));

                painter.DrawCircle(Color.Aqua, circleRaw.Item1, circleRaw.Item2, Abs(r));
                painter.DrawDot(Color.Aqua, circleRaw.Item1, circleRaw.Item2,1);
            }
        }
    }
}
