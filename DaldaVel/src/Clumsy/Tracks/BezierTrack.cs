/*
 * Wraps a Bezier curve as a track: the constructor builds the curve from the control points and
 * sampling resolution, then caches endpoints and endpoint headings, and queries, drawing and
 * padding changes are forwarded to that curve.
 */
namespace DaldaVel.Clumsy.Tracks;

using ClumsyCore.DTools;
using CommonUsage.Geometries;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

public class BezierTrack : AbstractTrack {
    BezierCurve _arc;
    int _order;
    public BezierTrack(List<Vector2> controlPoints, int resolution = 100) {
        //// create arg

        _arc = new BezierCurve(controlPoints, resolution);
        // Order selects the control point used as the destination below.
        _order = _arc.Order;
        //// set val

        SrcVal = _arc.ControlPoints[0];
        // The destination is the control point at index Order, which is not necessarily the list's
        // last entry.
        DstVal = _arc.ControlPoints[_order];
        // Endpoint headings are the second element of the curve's own tangent query at each
        // endpoint.
        TangentSrcVal = _arc.QueryTangentPoint(SrcVal).Item2;
        TangentDstVal = _arc.QueryTangentPoint(DstVal).Item2;
    }

    public override void Draw(Painter painter) {
        _arc.Visualize(dot => {
            painter.DrawDot(dot.Color, dot.Point);
        }, line => {
            painter.DrawLine(line.Color, line.Start, line.End, line.StartArrow, line.EndArrow);
        }
        );
    }

    public override (Vector2, float, float, float) QueryTangentPoint(Vector2 query) {
        return _arc.QueryTangentPoint(query);
    }

    public override float QueryCurvature(float position) {
        return _arc.QueryCurvature(position);
    }
    public override float Length() {
        return _arc.Length();
    }

    public override void ChangePadding(Padding padding) {
        _arc.PaddingType = padding;
    }
}
