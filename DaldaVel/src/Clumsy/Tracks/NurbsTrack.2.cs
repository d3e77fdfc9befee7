/*
 * Builds a NURBS track from control points and weights, using a clamped knot vector whose degree
 * is one less than the control-point count. The endpoint values come from the curve's control
 * points, and the end tangents come from querying the curve at those points. Drawing, tangent and
 * curvature queries, length and padding are forwarded to the curve.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using CommonUsage.Geometries;

namespace DaldaVel.Clumsy.Tracks
{
    public class NurbsTrack : AbstractTrack
    {

        NurbsCurve _arc;
        int _order;

        public NurbsTrack(List<Vector2> controlPoints, List<float> weights, int resolution = 100)
        {
            var knots = CreateClampedKnotVector(controlPoints.Count, controlPoints.Count - 1);
            _arc = new NurbsCurve(controlPoints, weights, knots);
            _order = _arc.Order;
            SrcVal = _arc.ControlPoints[0];
            DstVal = _arc.ControlPoints[_order];
            TangentSrcVal = _arc.QueryTangentPoint(SrcVal).Item2;
            TangentDstVal = _arc.QueryTangentPoint(DstVal).Item2;
        }

        public override void Draw(Painter painter)
        {
            _arc.Visualize(dot =>
            {
                painter.DrawDot(dot.Color, dot.Point, 1);
            }, line =>
            {
                painter.DrawLine(line.Color, line.Start, line.End, line.StartArrow, line.EndArrow);
            });
        }

        public override (Vector2, float, float, float) QueryTangentPoint(Vector2 query)
        {
            return _arc.QueryTangentPoint(query);
        }

        public override float QueryCurvature(float position)
        {
            return _arc.QueryCurvature(position);
        }

        public override float Length()
        {
            return _arc.Length();
        }

        public override void ChangePadding(Padding padding)
        {
            _arc.PaddingType = padding;
        }
        /// <summary>
        /// Repeats 0 and 1 each degree+1 times, with evenly spaced interior knots between them,
        /// giving numControlPoints + degree + 1 knots. With degree = count - 1, as the constructor
        /// passes, no interior knots appear, so 4 points give [0,0,0,0,1,1,1,1]. Five points at
        /// degree 2 would give [0,0,0,1/3,2/3,1,1,1].
        /// </summary>
        private List<float> CreateClampedKnotVector(int numControlPoints, int degree)
        {
            int numKnots = numControlPoints;
            int m = numKnots + degree + 1; // 节点数 = n + k + 1
            var knots = new List<float>();
            for (int i = 0; i <= degree; i++)
                knots.Add(0.0f);
            for (int j = 1; j < numKnots - degree; j++)
                knots.Add(j / (float)(numKnots - degree));
            for (int i = 0; i <= degree; i++)
                knots.Add(1.0f);
            return knots;
        }
    }
}
