/*
 * Steers a multi-wheel chassis by setting the angles of its first two geometric control points so
 * each follows the track. For each point, PerformGoing places it in the world from the cart pose
 * and the track's direction bias. It picks which remaining track that point should follow and
 * takes the heading difference there as the point's angle. Two capped corrections are then added:
 * a heading term with opposite signs on the two points and a lateral-offset term on both. Every
 * angle is then limited to GcpThetaThreshold, and the wheels are computed for the speed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CommonUsage.Mathematics;
using ClumsyCore.Utilities;
using FundamentalLib.AbstractInterpreter.Value;
using FundamentalLib.TeachingProcessors;
using ClumsyCore.Interfaces;
using DaldaVel.Clumsy.Tracks;
using System.Numerics;
using CommonUsage.Chassis;

namespace DaldaVel.Clumsy.MotionControllers
{
    public class MultiWheelGeometricController : AbstractGeometricController
    {
        /// <summary>
        /// Caps in degrees for each final point angle, the heading correction and the offset
        /// correction, with their gains.
        /// </summary>
        public float GcpThetaThreshold = 45;
        public float DthLinearFac = 1;
        public float DthLinearThreshold = 10;

        public float BiasFac = 1;
        public float BiasThreshold = 10;
        protected override void PerformGoing(float sendSpeed, int direction, float remainDistance,
            bool stopAndGo, List<AbstractTrack> remainTracks,
            CurvatureInfo curvature, CoordinateSystem coordinateSystem)
        {
            var currentTrack = remainTracks[0];
            // Outside UTM a default Location is used instead of the cart's pose.
            var loc = coordinateSystem == CoordinateSystem.UTM
                ? DetourInterface.getCartLocation()
                : new Location();
            var currentLocation = new Vector2((float)loc.x, (float)loc.y);
            Chassis.DirectionAngle = currentTrack.CarDirectionBias;
            // Car heading used for all comparisons includes the track's direction bias.
            var carDir = CommonMath.RoundTh((float)loc.th + currentTrack.CarDirectionBias);
            float[] angles = new float[2];
            if (DebugMode)
            {
                Foundation.Chronicle.Toast(
                    $"carDir:{carDir:0.0}, carTh:{CommonMath.RoundTh(loc.th):0.0}, dirBias: {currentTrack.CarDirectionBias:0.0}",
                    "Geo-carDir");
            }

            var (pt, trackCarTh, b, outLen) = currentTrack.QueryTangentPoint(currentLocation);


            // Expects the chassis to have at least two control points.
            for (var i = 0; i < 2; i++)
            {
                var gcp = Chassis.GetGeometricControlPoints()[i];
                var gps = CommonMath.Transform2D(currentLocation, carDir, gcp.Position, 0);

                // These gray guide lines are drawn whether or not DebugMode is on.
                foreach (var remainTrack in remainTracks)
                {
                    var result = remainTrack.QueryTangentPoint(gps);
                    painter.DrawLine(Color.Gray, gps, result.tangentPoint, false, false);
                    painter.DrawText(Color.Gray, $"{result.outLen:0.0}|b:{result.bias:0.0}",
                        (ClumsyCore.Utilities.Vector) ((gps + result.tangentPoint) / 2));
                }

                AbstractTrack matchedTrack = null;
                var tracksConsider = new List<AbstractTrack>();
                tracksConsider.Add(remainTracks[0]);
                // Collects tracks up to the first joint whose heading jump reaches
                // NotContinuousAngle, so a point never matches across a sharp corner.
                for (int j = 0; j < remainTracks.Count - 1; j++)
                {
                    if (Math.Abs(CommonMath.ThDiff(remainTracks[j].TangentDst, remainTracks[j + 1].TangentSrc)) >=
                        NotContinuousAngle)
                    {
                        break;
                    }

                    tracksConsider.Add(remainTracks[j + 1]);
                }

                // A point still before the first track's start follows that track.
                if (remainTracks[0].QueryTangentPoint(gps).outLen < 0)
                {
                    matchedTrack = remainTracks[0];
                }
                else
                {
                    foreach (var remainTrack in tracksConsider)
                    {
                        // The first considered track not yet passed is used; if all are passed,
                        // the last one is used.
                        if (remainTrack.QueryTangentPoint(gps).outLen <= remainTrack.Length())
                        {
                            matchedTrack = remainTrack;
                            break;
                        }
                    }

                    if (matchedTrack == null)
                    {
                        matchedTrack = tracksConsider.Last();
                    }

                }

                var (ptRef, thRef, bRef, matchedOutLen) = matchedTrack.QueryTangentPoint(gps);
                // Point angle is the track heading at its match minus the car heading.
                var thDiff = CommonMath.ThDiff(thRef, carDir);
                if (DebugMode)
                {
                    Foundation.Chronicle.Toast(
                        $"thDiff:{thDiff:0.00}, wheelAngle:{thRef:0.0}",
                        $"Geo-gcp{i}({gcp.Position.X},{gcp.Position.Y})-curve");
                    var c = i == 0 ? Color.DarkRed : Color.DarkGreen;
                    painter.DrawLine(c, currentLocation, gps, false, true);
                    painter.DrawLine(c, gps, ptRef, false, true);
                }
                angles[i] = thDiff;
            }

            var dthFb = CommonMath.ThDiff(trackCarTh, carDir);
            // Heading correction of 15 with factor 1 is capped at 10, then added to point 0 and
            // subtracted from point 1 to turn the body.
            var dthCompensate = DthLinearFac * dthFb;
            dthCompensate = Math.Sign(dthCompensate) * Math.Min(DthLinearThreshold, Math.Abs(dthCompensate));
            angles[0] += dthCompensate;
            angles[1] -= dthCompensate;
            if (DebugMode)
            {
                Foundation.Chronicle.Toast(
                    $"dth:{dthFb:0.00},gcp:{dthCompensate}",
                    "Geo-dth");
            }


            // Offset is negated so the correction points back toward the track.
            b = -b;
            // Angle is atan of offset/1000 over speed, with speed floored at 0.3; offset 200 at
            // speed 0.5 gives atan(0.4) ≈ 21.8, capped to BiasThreshold.
            var biasCompensate = (float) (Math.Atan(BiasFac * b / 1000 /
                                                    Math.Max(Math.Abs(sendSpeed),0.3f))
                                          / Math.PI * 180);

            biasCompensate = Math.Sign(biasCompensate) * Math.Min(BiasThreshold, Math.Abs(biasCompensate));
            angles[0] += biasCompensate;
            angles[1] += biasCompensate;

            if (DebugMode)
            {
                Foundation.Chronicle.Toast(
                    $"b:{b:0.00},gcp:{biasCompensate}",
                    "Geo-bias");
            }

            // Final clamp keeps each angle within ±GcpThetaThreshold while keeping its sign.
            Chassis.GetGeometricControlPoints()[0].Theta = Math.Sign(angles[0]) *
                                                           Math.Min(Math.Abs(angles[0]), GcpThetaThreshold);
            Chassis.GetGeometricControlPoints()[1].Theta = Math.Sign(angles[1]) *
                                                           Math.Min(Math.Abs(angles[1]), GcpThetaThreshold);
            if (DebugMode)
            {
                Foundation.Chronicle.Toast($"0:{Chassis.GetGeometricControlPoints()[0].Theta:0.00}, " +
                                                     $"1:{Chassis.GetGeometricControlPoints()[1].Theta:0.00}",
                    "Geo-gcp");
            }

            Chassis.ComputeWheelsGeometrically(sendSpeed);
        
        }
    }
}
