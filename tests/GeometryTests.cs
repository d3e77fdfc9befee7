/*
 * Checks the path geometries through their queries: length, curvature, and the tangent point for a
 * position. The tangent query returns the nearest point, the heading there in degrees, a signed
 * lateral distance (positive to the left of travel) and the distance along the path. CircularArc
 * is also queried past its ends, where the padding decides whether a straight extension answers.
 * NurbsCurve is compared with the Bezier curve it equals.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CommonUsage.Geometries;
using CommonUsage.Mathematics;
using Xunit;

namespace Tests
{
    public class GeometryTests
    {
        [Fact]
        public void CircularArcQueriesTheArcAndItsExtensions()
        {
            // Quarter circle of radius 1000 from 0° to 90°, counter-clockwise.
            var arc = new CircularArc(Vector2.Zero, 1000, 0, 90, 1, Padding.AD);
            // A quarter of the 2000π circumference is 500π.
            Assert.Equal(500 * MathF.PI, arc.Length(), 2);
            Assert.Equal(1, arc.QueryCurvature(100));

            // The query point lies at radius 900 on the 45° ray. Its tangent point is therefore at
            // radius 1000 with x = 1000·√0.5. The counter-clockwise heading is 45 + 90 = 135°, d =
            // 1000 − 900 = 100, and s = 1000·π/4 = 250π.
            var (p, th, d, s) = arc.QueryTangentPoint(new Vector2(900 * MathF.Sqrt(0.5f), 900 * MathF.Sqrt(0.5f)));
            Assert.Equal(1000 * MathF.Sqrt(0.5f), p.X, 2);
            Assert.Equal(135, th, 3);
            Assert.Equal(100, d, 2); // inside the turn, on its left
            Assert.Equal(250 * MathF.PI, s, 2);

            (p, th, d, s) = arc.QueryTangentPoint(new Vector2(-100, 1010)); // past the end
            // The arc ends at (0, 1000) heading 180°, so the extension runs toward −x. The point
            // at x = −100 is 100 past the end, and y = 1010 lies 10 to the right of travel, which
            // gives d = −10.
            Assert.Equal(180, th, 3);
            Assert.Equal(500 * MathF.PI + 100, s, 2);
            Assert.Equal(-10, d, 2);

            (_, th, _, s) = arc.QueryTangentPoint(new Vector2(1000, -100)); // before the start
            // The arc starts at (1000, 0) heading 90°, so a point 100 below the start sits at s =
            // −100 on the line before it.
            Assert.Equal(90, th, 3);
            Assert.Equal(-100, s, 2);

            arc.PaddingType = Padding.EndExtend; // no line before the start: the arc itself answers
            (_, _, d, _) = arc.QueryTangentPoint(new Vector2(1000, -100));
            // The point lies outside the circle, √(1000² + 100²) from the centre, so its signed
            // distance is the radius minus that, about −5.
            Assert.Equal(1000 - MathF.Sqrt(1000 * 1000 + 100 * 100), d, 2);
        }

        [Fact]
        public void BezierCurveQueriesAlongAndBesideTheCurve()
        {
            // Collinear control points make a straight Bezier curve from (0, 0) to (1000, 0).
            var line = new BezierCurve(new List<Vector2> { new(0, 0), new(500, 0), new(1000, 0) });
            Assert.Equal(1000, line.Length(), 2);
            var (p, th, d, s) = line.QueryTangentPoint(new Vector2(305, -50));
            Assert.Equal(new Vector2(305, 0), p);
            Assert.Equal(0, th, 3);
            Assert.Equal(-50, d, 3); // right of the travel direction
            Assert.Equal(305, s, 2);
            Assert.Equal(0, line.QueryCurvature(300), 3);

            var left = new BezierCurve(new List<Vector2> { new(0, 0), new(1000, 0), new(1000, 1000) });
            // This curve bends left, so its curvature is positive, and by symmetry its heading at
            // the midpoint is 45°.
            Assert.True(left.QueryCurvature(left.Length() / 2) > 0);
            Assert.Equal(45, left.QueryTangentPoint(left.GetMidPoint()).tangentTheta, 0);
        }

        [Theory]
        [InlineData(7)]
        [InlineData(10)]
        [InlineData(100)]
        public void NurbsCurveSamplesEveryFrameUpToTheEnd(int frame)
        {
            // Uniform weights and a clamped knot vector make the quadratic Bezier curve.
            var points = new List<Vector2> { new(0, 0), new(1000, 0), new(1000, 1000) };
            var nurbs = new NurbsCurve(points, new List<float> { 1, 1, 1 }, new List<float> { 0, 0, 0, 1, 1, 1 }, frame);
            // The sample at index frame is the curve's end point, so the samples run from 0
            // through frame.
            var last = nurbs.QueryNurbsPointsById(frame);
            Assert.Equal(1000, last.X, 1);
            Assert.Equal(1000, last.Y, 1);
            Assert.False(float.IsNaN(nurbs.Length()));
            var bezier = new BezierCurve(points, frame);
            // Sampled with the same frame count, the NURBS length matches the Bezier length to one
            // decimal.
            Assert.Equal(bezier.Length(), nurbs.Length(), 1);

            var (p, _, d, s) = nurbs.QueryTangentPoint(new Vector2(0, 0));
            Assert.Equal(Vector2.Zero, p);
            Assert.Equal(0, d, 3);
            Assert.Equal(0, s, 3);
            Assert.True(nurbs.QueryCurvature(nurbs.Length() / 2) > 0);
        }

        [Fact]
        public void LineSegmentMeasuresAndReverses()
        {
            // The arguments are source x, y, z followed by destination x, y, z, as the reversed
            // segment shows.
            var seg = new LineSegment(0, 0, 5, 3, 4, 9);
            Assert.Equal(5, seg.Length(), 5);
            Assert.Equal(Math.Atan2(4, 3) * 180 / Math.PI, seg.Angle(), 5);
            var back = seg.Reverse();
            Assert.Equal(new Vector3(3, 4, 9), back.Src3D);
            Assert.Equal(new Vector3(0, 0, 5), back.Dst3D);
            // The plan length of 5 comes from the 3-4-5 triangle; the 3D length adds the z change
            // of 4, giving √(9 + 16 + 16).
            Assert.Equal(Math.Sqrt(9 + 16 + 16), seg.Length3D(), 5);
        }
    }
}
