namespace DaldaVel.Clumsy.Tracks;

using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore.DTools;
using CommonUsage.Geometries;

public class NurbsTrack : AbstractTrack {
    NurbsCurve _arc;
    int _order;
    public NurbsTrack(List<Vector2> controlPoints, List<float> weights, int resolution = 100) {
        //// create arg
        var knotVector = CreateClampedKnotVector(controlPoints.Count, controlPoints.Count - 1);
        _arc = new NurbsCurve(controlPoints, weights, knotVector, resolution);
        _order = _arc.Order;
        //// set val
        SrcVal = _arc.ControlPoints[0];
        // As in the Bezier track, index Order is taken as the last control point.
        DstVal = _arc.ControlPoints[_order];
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
    /// <summary>Creates a clamped knot vector for a NURBS curve.</summary>
    /// <param name="numControlPoints">The number of control points.</param>
    /// <param name="degree">The degree of the NURBS curve.</param>
    /// <returns>A list of floats representing the clamped knot vector.</returns>
    List<float> CreateClampedKnotVector(int numControlPoints, int degree) {
        // The result holds n + degree + 1 knots; five points at degree 2 give
        // [0,0,0,1/3,2/3,1,1,1].
        int n = numControlPoints;

        var knotVector = new List<float>();

        // Add degree + 1 knots at the beginning (clamped at 0)
        for (int i = 0; i <= degree; i++) {
            knotVector.Add(0f);
        }

        // Add n - degree - 1 internal knots (evenly spaced)
        for (int i = 1; i < n - degree; i++) {
            // Spacing is 1/(n - degree), so internal knots stay strictly between 0 and 1.
            knotVector.Add((float)i / (n - degree));
        }

        // Add degree + 1 knots at the end (clamped at 1)
        for (int i = 0; i <= degree; i++) {
            knotVector.Add(1f);
        }

        return knotVector;
    }
}
