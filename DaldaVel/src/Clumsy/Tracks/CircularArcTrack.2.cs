/*
 * Adapts a CircularArc geometry to the AbstractTrack interface. The constructor builds the arc and
 * copies its endpoints and end tangents into the base values. Drawing, tangent queries, curvature,
 * length and padding are all forwarded to that arc.
 */
using System.Numerics;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using CommonUsage.Geometries;

namespace DaldaVel.Clumsy.Tracks
{
    public class CircularArcTrack : AbstractTrack
    {
        CircularArc _arc;
        int _direction;

        public CircularArcTrack(Vector2 center, float radius, float angleStart, float angleEnd, int direction)
        {
            _direction = direction;
            // A direction of zero is replaced by 1 before the arc is built, so the arc always
            // receives a nonzero direction.
            if (_direction == 0) _direction = 1;
            _arc = new CircularArc(center, radius, angleStart, angleEnd, _direction);
            SrcVal = _arc.Src;
            DstVal = _arc.Dst;
            TangentSrcVal = _arc.TangentSrc;
            TangentDstVal = _arc.TangentDst;
        }

        public override void Draw(Painter painter)
        {
            // The arc reports its visuals through two callbacks: dots go to the painter at size 1,
            // and lines keep their own colour and arrow flags.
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
    }
}
