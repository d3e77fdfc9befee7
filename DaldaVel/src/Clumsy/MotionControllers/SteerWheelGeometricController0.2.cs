/*
 * Steers a single-steer-wheel chassis along the remaining track by setting the angle of the first
 * geometric control point and the wheel speed. PerformGoing adds a feed-forward angle from the
 * average curvature to corrections for lateral offset, heading error and, on stop-and-go segments,
 * a turnaround term, then clamps the sum to ±90 degrees. Speed is cut by the offset and by how far
 * the real steer wheel angle trails the target, then capped by the curvature speed limit. Debug
 * lines show the commanded angle, the measured wheel angle and the target arc.
 */
using CommonUsage;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using FundamentalLib;
using DaldaVel.Clumsy.Tracks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DaldaVel.Clumsy.MotionControllers
{
    public class SteerWheelGeometricController0 : AbstractGeometricController
    {

        /// <summary>
        /// Gains for the offset and heading terms, interpolated from Max at speed 0.2 and below to
        /// Min at 0.8 and above.
        /// </summary>
        public float BiasFacMax = 2;
        public float BiasFacMin = 1;

        public float LinearFacMax = 4;
        public float LinearFacMin = 2;

        /// <summary>
        /// The ThAdjust, LinearEnhance and SpeedDecay fields set gains and gaussmf widths for the
        /// turnaround, heading-boost and speed-cut terms below.
        /// </summary>
        public float ThAdjustFac = 0;
        public float ReverseThAdjustFac = 0;
        public float ThAdjustSigFront = 10;
        public float ThAdjustSigRear = 10;

        public float LinearEnhanceSig = 100;
        public float LinearEnhanceFac = 0;

        public float SpeedDecaySigDth = 20;
        public float SpeedDecayMinValueBias = 0.3f;
        public float SpeedDecaySigBias = 70;

        public float EnhanceSteerFacCurvatureDiff = 8;
        public float ReverseEnhanceSteerFacCurvatureDiff = 8;
        protected override void PerformGoing(float sendSpeed, int direction, float remainDistance, bool stopAndGo, List<AbstractTrack> remainTracks, CurvatureInfo curvature, CoordinateSystem coordinateSystem)
        {
            var track = remainTracks[0];
            // Only the first remaining track and the first control point are used.
            var gcp = Chassis.GetGeometricControlPoints()[0];
            //求车当前位置
            var position = DetourInterface.getCartLocation();
            var cartTh = (float)position.th;
            var posVec2 = new Vector2((float)position.x, (float)position.y);
            //求车体和目标点的外切线
            var carThWithBias = CommonMath.RoundTh((float)position.th + track.CarDirectionBias);
            var (tangentPoint, tangentPointTh, distOfTan, _) = track.QueryTangentPoint(posVec2);
            var mappedPos = CommonMath.Transform2D(posVec2, carThWithBias, gcp.Position);
            var mappedTangentPoint = CommonMath.Transform2D(tangentPoint, tangentPointTh, gcp.Position);
            var (projectedX, projectedY, _) = CommonMath.Project2DLine(mappedPos, tangentPoint, mappedTangentPoint);
            var absSendSpeed = Math.Abs(sendSpeed);
            var biasAndDecayFactor = Math.Max(
                Math.Min(CommonMath.gaussmf(
                    projectedX, SpeedDecaySigBias, 0),
                    CommonMath.gaussmf(distOfTan, SpeedDecaySigBias, 0)),SpeedDecayMinValueBias
                    );
            // Speed clamped to 0.2..0.8; e.g. 0.5 gives biasFactor 1.5 and linearFactor 3 with the
            // default gains.
            var linearDecayFactor = Math.Min(
                Math.Max(absSendSpeed, 0.2f),0.8f
                );

            

            
            var biasFactor = BiasFacMax - (BiasFacMax - BiasFacMin) * (linearDecayFactor - 0.2f) / 0.6f;

            var linearFactor = LinearFacMax - (LinearFacMax - LinearFacMin) * (linearDecayFactor - 0.2f) / 0.6f;
            
            Hedingben.ToastText(string.Format("B:{0:0.0},L:{1:0.0}", biasFactor, linearFactor ), "SW-Geo-Fac");
            //由整个曲率的平均值，计算出转向角
            var avgCurvature = curvature.Avg;
            // 90 - atan2(1000, X|k|) equals atan(X|k|/1000), the steer angle that puts a wheel at
            // distance X onto the average-curvature arc; e.g. X = 1000 and curvature 1 give 45
            // degrees.
            var headingAngle =
                ((float)(90 - Math.Atan2(1000d, gcp.Position.X * Math.Abs(avgCurvature)) / 3.141592653589793 * 180d)) * Math.Sign(avgCurvature) * direction;

            var enhanceHeadingAngleFac = 0f;

            if (Math.Abs(curvature.Current) > Math.Abs(curvature.Avg))
            {
                enhanceHeadingAngleFac *= -1;
            }
            else
            {
                enhanceHeadingAngleFac = 0;
            }
            //由直线偏差，计算出转向角增量
            var biasHeadingAngle =
                (float)(Math.Atan(biasFactor * distOfTan / 1000f/Math.Max(absSendSpeed,0.3f)) / 3.141592653589793 * 180d) * -direction;

            //由直线偏差余弦项，计算出平移增量
            var linearDiffHeadingAngle = CommonMath.ThDiff(tangentPointTh, carThWithBias) * direction;
            // stopAndGo turns on the turnaround boosts: the heading-error term grows by
            // LinearEnhanceFac times a gaussmf of the remaining distance, and the adjust term
            // below is only computed then.
            var stopAndGoFac = stopAndGo ? 1f : 0f;

            //调整掉头处转向角
            var finalLinearDiffHeadingAngle = linearDiffHeadingAngle * (1 + stopAndGoFac * LinearEnhanceFac * CommonMath.gaussmf(remainDistance, LinearEnhanceSig, 0)) * linearFactor;
            var adjustThHeadingAngle = 0f;
            if (stopAndGo)
            {
                // Turnaround term: a share of the feed-forward angle, with a gain chosen by
                // direction, weighted by gaussmf of projectedX, of the lateral offset and of
                // remainDistance against the base class's SlowDistance.
                adjustThHeadingAngle =
                    headingAngle *
                    (direction>0?ThAdjustFac:ReverseThAdjustFac) *
                    CommonMath.gaussmf(projectedX, ThAdjustSigFront, 0) *
                    CommonMath.gaussmf(distOfTan, ThAdjustSigRear, 0) *
                    CommonMath.gaussmf(remainDistance, SlowDistance, 0);
            }
            // Sum of the feed-forward, turnaround, offset and heading terms. The offset term is
            // atan(biasFactor * distOfTan/1000 / max(|v|, 0.3)) in degrees, so slow motion
            // corrects harder; e.g. biasFactor 1.5, distOfTan 100 and speed 0.5 give about 16.7
            // degrees.
            gcp.Theta =
                headingAngle +
                //修正项
                enhanceHeadingAngleFac +
                //修正掉头处转向角
                adjustThHeadingAngle +
                //直线偏移修正项
                biasHeadingAngle +
                //方向修正项
                finalLinearDiffHeadingAngle
                ;

            // Clamp to ±90 degrees, keeping the sign.
            gcp.Theta = 
                Math.Sign(gcp.Theta)*
                Math.Min(
                Math.Abs(gcp.Theta), 90
                );
            // The cast requires a single-steer chassis; any other chassis type throws
            // InvalidCastException here.
            var theta = ((SingleSteerChassis)Chassis).GetSteerWheel().ReadAngle();
            // Speed is cut while the real wheel angle trails the target; the smaller of this
            // factor and the offset factor scales |v|, and the result is capped by the curvature
            // speed limit.
            var curveChangeBias= CommonMath.gaussmf(CommonMath.ThDiff(theta, gcp.Theta), SpeedDecaySigDth, 0);
            Chassis.ComputeWheelsGeometrically(direction * Math.Min(absSendSpeed * Math.Min(biasAndDecayFactor, curveChangeBias), curvature.SpeedLimit));
            Hedingben.ToastText(string.Format("Bias:{0:0.00},Dth:{1:0.00},CurveSL:{2:0.00}", biasAndDecayFactor, curveChangeBias, curvature.SpeedLimit), "SW-Geo-sDecay");
            Hedingben.ToastText(
                string.Format(
                "H:{0:0.0},eH:{1:0.0},B:{2:0.0},L:{3:0.0},I:{4:0.0}",
                headingAngle,
                enhanceHeadingAngleFac,
                biasHeadingAngle,
                finalLinearDiffHeadingAngle,
                adjustThHeadingAngle
                ),
                "SW-Geo-gcp"
                );
            //绘制预测线
            var t1 = CommonMath.Transform2D(
                Tuple.Create(posVec2.X, posVec2.Y, cartTh),
                Tuple.Create(gcp.Position.X, 0f, gcp.Theta)
                );
            var t2 = CommonMath.Transform2D(
                t1,
                Tuple.Create<float, float, float>(1500, 0, 0)
                );
            // Aqua shows the commanded wheel direction, 1500 long from the control point; the
            // crimson line below uses the measured angle instead.
            painter.DrawLine(System.Drawing.Color.Aqua, t1.Item1, t1.Item2, t2.Item1, t2.Item2, true, false, 1, false);

            //绘制实际轮朝向线
            t1 = CommonMath.Transform2D(
                Tuple.Create(posVec2.X, posVec2.Y, cartTh),
                Tuple.Create(gcp.Position.X, 0f, theta)
                );
            t2 = CommonMath.Transform2D(
                t1,
                Tuple.Create<float, float, float>(1500, 0, 0)
                );
            painter.DrawLine(System.Drawing.Color.Crimson, t1.Item1, t1.Item2, t2.Item1, t2.Item2, true, false, 1, false);

            //绘制目标切线
            if (DebugCurvature)
            {
                painter.DrawLine(System.Drawing.Color.Aqua,
                GetLine(tangentPoint.X,
                tangentPoint.Y,
                tangentPointTh,
                1000
                )
                , true, true, 1);

                var pi = curvature.Avg;
                // Near-zero curvature has no arc to draw; returning here only skips drawing, since
                // the wheels are already set.
                if (Math.Abs(pi) < 1e-7) return;
                //绘制目前圆弧
                var r = 1 / pi * 1000;
                // The arc centre lies |r| = 1000/curvature from the tangent point, 90 degrees off
                // the tangent heading, on the side given by the curvature sign.
                var p = CommonMath.Transform2D(
                    Tuple.Create<float, float, float>(
                        tangentPoint.X, tangentPoint.Y, tangentPointTh + 90*Math.Sign(r)
                        ),
                    Tuple.Create<float, float, float>(
                        Math.Abs(r), 0, 0
                        )
                    );
                painter.DrawCircle(System.Drawing.Color.Aqua, p.Item1, p.Item2, Math.Abs(r), 100);
                painter.DrawDot(System.Drawing.Color.Aqua, p.Item1, p.Item2,1);

            }
        }


    }
}
