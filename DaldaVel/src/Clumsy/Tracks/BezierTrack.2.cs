/*
 * Bezier track that delegates drawing, tangent and curvature queries, length and padding to a
 * wrapped BezierCurve. The constructor fills the base endpoint and tangent fields from the curve's
 * control points, so they are fixed at construction.
 */
using ClumsyCore.DTools;
using CommonUsage.Geometries;
using System.Collections.Generic;
using System.Numerics;

namespace DaldaVel.Clumsy.Tracks
{
    /// <summary>
    /// BezierTrack : N阶贝塞尔曲线轨迹
    /// </summary>
    public class BezierTrack : AbstractTrack
    {
        /// <summary>
        /// resolution is passed straight to BezierCurve together with the control points.
        /// </summary>
        public BezierTrack(List<Vector2> controlPoints, int resolution = 100)
        {
            _arc = new BezierCurve(controlPoints, resolution);
            _order = _arc.Order;
            SrcVal = _arc.ControlPoints[0];
            // The destination is the control point at index Order, so the curve's Order must index
            // its last control point.
            DstVal = _arc.ControlPoints[_order];
            (_, TangentSrcVal, _, _) = _arc.QueryTangentPoint(SrcVal);
            (_, TangentDstVal, _, _) = _arc.QueryTangentPoint(DstVal);
        }


        public override void Draw(Painter painter)
        {
            _arc.Visualize(dot => painter.DrawDot(dot.Color, dot.Point), (line) => painter.DrawLine(line.Color, line.Start, line.End, line.StartArrow, line.EndArrow));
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

        /// <summary>
        /// Padding is applied to the curve itself, so later queries and Length reflect it.
        /// </summary>
        public override void ChangePadding(Padding padding)
        {
            _arc.PaddingType = padding;
        }

        private BezierCurve _arc;
        private int _order;
    }
}
