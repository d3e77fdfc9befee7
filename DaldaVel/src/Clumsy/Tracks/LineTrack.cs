/*
 * Straight segment track whose heading and length are fixed at construction; its curvature is
 * always zero and padding changes are ignored.
 */
namespace DaldaVel.Clumsy.Tracks;

using System;
using System.Drawing;
using System.Numerics;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;

public class LineTrack : AbstractTrack {
    float _tangent;
    float _len;

    public LineTrack(Vector2 src, Vector2 dst) {
        // Heading in degrees from src to dst: for example, (0,0) to (0,5) gives 90, and both ends
        // share it.
        _tangent = (float)(Math.Atan2(dst.Y - src.Y, dst.X - src.X) / Math.PI * 180);
        _len = Vector2.Distance(src, dst);
        //// set val

        SrcVal = src;
        DstVal = dst;
        TangentSrcVal = TangentDstVal = _tangent;
    }

    public override void ChangePadding(CommonUsage.Geometries.Padding padding) {
        //// nothing
    }

    public override void Draw(Painter painter) {
        painter.DrawLine(Color.Red, Src, Dst, false, false, 1);
    }

    public override (Vector2, float, float, float) QueryTangentPoint(Vector2 query) {
        // The projection tuple is reordered so the projected point comes first and the constant
        // heading second, matching the layout of the curve tracks' results.
        var tangentPoint = LessMath.Project2DLine(query, SrcVal, DstVal);
        return new(tangentPoint.Item2, _tangent, tangentPoint.Item1, tangentPoint.Item3);

    }
    public override float QueryCurvature(float position) {
        return 0f;
    }
    public override float Length() {
        return _len;
    }

}
