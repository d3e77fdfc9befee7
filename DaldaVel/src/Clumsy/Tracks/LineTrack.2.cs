/*
 * Straight track between two points. The heading and length are fixed at construction, curvature
 * is always zero, and padding changes are ignored.
 */
using System;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using System.Numerics;
using System.Drawing;
using CommonUsage.Geometries;

namespace DaldaVel.Clumsy.Tracks
{
    public class LineTrack : AbstractTrack
    {
        float _tangent = 0f;
        float _len = 0f;
        public LineTrack(Vector2 src, Vector2 dst)
        {
            // Heading in degrees from Atan2, between -180 and 180; for example, src (0,0) and dst
            // (0,1) give 90. Both end tangents share this value.
            _tangent = (float)(Math.Atan2(dst.Y - src.Y, dst.X - src.X) / Math.PI * 180d);
            _len = Vector2.Distance(src, dst);
            SrcVal = src;
            DstVal = dst;
            TangentSrcVal = TangentDstVal = _tangent;
        }

        public override void ChangePadding(Padding padding)
        {
        }

        public override void Draw(Painter painter)
        {
            painter.DrawLine(System.Drawing.Color.Red, Src, Dst);
        }
        public override (Vector2, float, float, float) QueryTangentPoint(Vector2 query)
        {
            (float t, Vector2 projPos, float perp) = LessMath.Project2DLine(query, SrcVal, DstVal);
            return (projPos, _tangent, t, perp);
        }
        public override float QueryCurvature(float position)
        {
            return 0f;
        }
        public override float Length()
        {
            return _len;
        }
    }
}
