/*
 * Wraps a circular arc as a track: the constructor normalizes the turning direction, builds the
 * arc with padding AD, and copies its endpoints and endpoint tangents; queries, drawing and
 * padding changes are forwarded to the arc.
 */
namespace DaldaVel.Clumsy.Tracks;

using ClumsyCore.DTools;
using CommonUsage.Geometries;
using System.Drawing;
using System.Numerics;

public class CircularArcTrack : AbstractTrack {
    CircularArc _arc;
    int _direction;
    // direction:1| clockwise(right), -1| counter_clockwise(left)
    public CircularArcTrack(Vector2 center, float radius, float angleStart, float angleEnd, int direction) {
        _direction = direction;
        // A zero direction is treated as 1, so the arc always receives a nonzero direction.
        if (_direction == 0) {
            _direction = 1;
        }
        //// create arg

        _arc = new CircularArc(center, radius, angleStart, angleEnd, _direction, Padding.AD);
        //// set val

        SrcVal = _arc.Src;
        DstVal = _arc.Dst;
        TangentSrcVal = _arc.TangentSrc;
        TangentDstVal = _arc.TangentDst;
    }

    public override void Draw(Painter painter) {
        // Routes the arc's dot and line visualization callbacks straight to the painter.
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
        // Replaces the AD padding chosen at construction; the endpoint values cached in the
        // constructor are not recomputed.
        _arc.PaddingType = padding;
    }
}
