/*
 * Samples a NURBS curve into Frame + 1 points at construction and after every edit, then answers
 * path queries from those samples. InitializeNurbs evaluates the curve with recursive basis
 * functions and derives per-sample headings in degrees, curvature from heading change per scaled
 * segment length, and cumulative and remaining arc length. Every editing method reruns it, so the
 * samples, headings and lengths stay consistent. Nearest-point queries scan the samples, and the
 * tangent and curvature queries interpolate between neighbouring samples. The control point,
 * weight and knot lists are held by reference and changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommonUsage.Mathematics;

namespace CommonUsage.Geometries
{
    public class NurbsCurve : AbstractGeometry
    {
        /// <summary>
        /// Degree is set to the control point count minus one, so the knot vector needs twice as
        /// many entries as there are control points, and the weights need one entry per control
        /// point.
        /// </summary>
        private int _order;
        private List<Vector2> _controlPoints;
        private List<float> _weights;
        private List<float> _knotVector;
        /// <summary>
        /// Number of sample intervals; there are Frame + 1 samples.
        /// </summary>
        private int _frame;

        private List<Vector2> _nurbsPoints = null;
        private List<float> _curvatures = null;
        /// <summary>
        /// Either 1 or -1; it only reverses how segments are drawn, not the order of the samples.
        /// </summary>
        public int Direction = 1;
        /// <summary>
        /// _sumDistances[i] is the arc length from sample 0 to sample i; _remainDistances[i] is the
        /// arc length from sample i to the end.
        /// </summary>
        private List<float> _sumDistances;
        private List<float> _remainDistances;
        /// <summary>
        /// Minimum sample coordinates, used as the grid origin in CalculateHash.
        /// </summary>
        private float _minX;
        private float _minY;
        private float _length;
        private List<float> _tangents;

        /// <summary>
        /// The nine offsets of a grid cell and its neighbours, the cell itself included.
        /// </summary>
        private readonly List<(int, int)> _bias = new List<(int, int)>() {
            (-1, -1), (-1, 0), (-1, 1),
            (0, -1),   (0, 0),  (0, 1),
            (1, -1),  (1, 0),   (1, 1)
        };

        public NurbsCurve(List<Vector2> controlPoints, List<float> weights,
            List<float> knotVector, int frame = 100)
        {
            _controlPoints = controlPoints;
            _weights = weights;
            _knotVector = knotVector;
            _frame = frame;
            InitializeNurbs();
        }

        public override void Visualize(Action<VisDot> processDot, Action<VisLine> processLine, bool visExtendedPart = false)
        {
            if (VisualizeOption.DrawAuxiliary)
            {
                // Draws the control polygon and puts dots on the interior control points, skipping
                // the first and the last.
                for (int i = 0; i < _controlPoints.Count - 1; i++)
                {
                    processLine(new VisLine(_controlPoints[i], _controlPoints[i + 1], false, false,
                            VisualizeOption.AuxiliaryColor, 1.0F));
                    if (i != 0)
                    {
                        processDot(new VisDot(_controlPoints[i], VisualizeOption.AuxiliaryColor));
                    }
                }
            }

            for (int i = 0; i < _nurbsPoints.Count - 1; i++)
            {
                if (Direction == -1)
                {
                    // Reversed curves draw each segment from the later sample to the earlier one;
                    // the segment at the middle index gets the fourth flag set.
                    processLine(new VisLine(_nurbsPoints[i + 1], _nurbsPoints[i], false, i == _nurbsPoints.Count / 2,
                        VisualizeOption.MainColor, 2.0F));
                }
                else
                {
                    processLine(new VisLine(_nurbsPoints[i], _nurbsPoints[i + 1], false, i == _nurbsPoints.Count / 2,
                        VisualizeOption.MainColor, 2.0F));
                }
            }
        }

        /// <summary>
        /// Orders all samples by distance to the query and takes the first; OrderBy is stable, so a
        /// tie goes to the lower index.
        /// </summary>
        public (Vector2 point, int index) QueryPoint(Vector2 point)
        {
            var (closestPoint, index) = (Vector2.Zero, -1);
            var hashes = _bias.Select(bb => CalculateHash(point, 100, bb.Item1, bb.Item2)).ToList();

            if (index == -1)
            {
                (closestPoint, index) = _nurbsPoints.Select((p, i) => (p, i))
                    .OrderBy(pair => CommonMath.dist(pair.p.X, pair.p.Y, point.X, point.Y)).First();
            }

            return (closestPoint, index);
        }
        
        /// <summary>
        /// Puts the grid column plus xBias in the upper 16 bits and the row plus yBias, masked to
        /// 16 bits, in the lower bits. Example: an offset of (250, 120) with grid size 100 gives
        /// column 2, row 1, and hash 0x00020001.
        /// </summary>
        private uint CalculateHash(Vector2 point, float gridSize, int xBias = 0, int yBias = 0)
        {
            return (uint)(((int)((point.X - _minX) / gridSize) + xBias << 16) +
                          ((int)((point.Y - _minY) / gridSize) + yBias & ushort.MaxValue));
        }

        /// <summary>
        /// Tangent and results are in degrees. arcLength is the arc length to the nearest
        /// sample plus the signed offset from Project2DLine.
        /// </summary>
        public override (Vector2 tangentPoint, float tangentTheta, float distance, float arcLength) QueryTangentPoint(
            Vector2 point)
        {
            var (closestPoint, index) = QueryPoint(point);   // closestPoint是传入点在Nurbs曲线上的最近点
            var tangent = _tangents[index];
            var (distance, crossPoint, normalizedDeviation) = CommonMath.Project2DLine(point, closestPoint, tangent);

            #region Predict tangent

            // A positive deviation looks at the next sample and any other value at the previous
            // one; id must be above 0, so sample 0 is never used as the neighbour.
            var id = normalizedDeviation > 0 ? index + 1 : index - 1;
            if (id > 0 && id < _tangents.Count)
            {
                // alpha is the deviation from a second projection, onto the line through the two
                // samples, divided by their spacing; only an alpha in 0..1 blends the heading
                // linearly from the nearest sample toward the neighbour.
                var alpha = (CommonMath.Project2DLine(point, _nurbsPoints[index], _nurbsPoints[id]).normalizedDeviation /
                             Vector2.Distance(_nurbsPoints[index], _nurbsPoints[id]));
                if (alpha >= 0 && alpha <= 1)
                {
                    tangent = CommonMath.RoundTh(_tangents[index] +
                               alpha * CommonMath.RoundTh(_tangents[id] - _tangents[index]));

                    // A heading step of more than 5 degrees from the nearest sample to the
                    // neighbour is written to the console.
                    if (CommonMath.RoundTh(_tangents[id] - _tangents[index]) > 5.0f)
                    {
                        Console.WriteLine(
                            $"Nurbs tangents bug, tanget: {index}:{_tangents[index]} {id}:{_tangents[id]}");
                    }
                }
                else
                {
                    Console.WriteLine("Nurbs tangents bug");
                }
            }

            #endregion

            return (crossPoint, tangent, distance, normalizedDeviation +
                                                   _sumDistances[index]);
        }

        public override float QueryCurvature(float position)    // 通过查询位置获取曲率值
        {
            // Picks the first sample whose cumulative length reaches the position. A position at
            // or below 0 uses the first sample, and a position past the end keeps the last.
            // Example: with samples at 0, 10, 20 and 30, position 15 picks index 2, alpha is 0.5,
            // and the curvatures at indices 1 and 2 are averaged.
            var closestId = _sumDistances.Count - 1;
            if (position <= 0)
            {
                closestId = 0;
            }
            else
            {
                for (int i = 1; i < _sumDistances.Count; i++)
                {
                    if (position > _sumDistances[i - 1] && position <= _sumDistances[i])
                    {
                        closestId = i;
                        break;
                    }
                }
            }

            var curvature = _curvatures[closestId];
            // The first and last picks skip interpolation and return that entry as it is.
            if (closestId>0&&closestId<_sumDistances.Count-1)
            {
                var alpha = (position - _sumDistances[closestId - 1]) /
                            (_sumDistances[closestId] - _sumDistances[closestId - 1]);
                if (alpha >= 0 && alpha <= 1)
                {
                    curvature = (1 - alpha) * _curvatures[closestId - 1] + alpha * _curvatures[closestId];
                }
                else
                {
                    Console.WriteLine("Nurbs curvature bug");
                }
            }

            return curvature;
        }

        /// <summary>
        /// Returns x, y and the heading in degrees of sample id; an id outside 0..Frame is logged
        /// and gives a zero vector.
        /// </summary>
        public Vector3 QueryNurbsPointsById(int id)
        {
            if (id < 0 || id > Frame)
            {
                Console.WriteLine($"QueryBezierPointsById out of range, Resolution:{Frame},id:{id}.");
                return new Vector3(0, 0, 0);
            }

            return new Vector3(_nurbsPoints[id].X, _nurbsPoints[id].Y, _tangents[id]);
        }

        public override float Length()
        {
            return _length;
        }

        public int Order => _order;
        public List<Vector2> ControlPoints => _controlPoints;
        public List<float> Weights => _weights;
        public List<float> KnotVector => _knotVector;
        public int Frame => _frame;

        public void UpdateControlPoint(int id, Vector2 point)
        {
            _controlPoints[id] = point;
            InitializeNurbs();
        }

        public void UpdateNurbsWeihgts(int id, float weight)
        {
            _weights[id] = weight;
            InitializeNurbs();
        }

        public void AddControlPoint(int id, Vector2 point)
        {
            _controlPoints.Insert(id, point);
            InitializeNurbs();
        }

        public void RemoveControlPoint(int id)
        {
            _controlPoints.RemoveAt(id);
            InitializeNurbs();
        }
        
        public Vector2 GetMidPoint()
        {
            // The sample at index ceil(Frame / 2): index 50 for Frame 100, index 51 for Frame 101.
            return _nurbsPoints[(int)Math.Ceiling(_frame / 2.0)];
        }

        private void InitializeNurbs()
        {
            // Everything is rebuilt from scratch, so each edit costs Frame + 1 full curve
            // evaluations.
            _order = _controlPoints.Count - 1;
            var arrayNurbs = new List<List<Vector2>>();
            var listNurbs = new List<Vector2>();

            // Frame + 1 samples at t = k / Frame; the last is taken just below 1, since every
            // half-open degree-0 span is empty at t = 1.
            for (var k = 0; k <= Frame; k++)
            {
                var t = Math.Min((float)k / Frame, MathF.BitDecrement(1f));
                var (curvePoint, tangentPoint) = DeBoorAlgorithm(t);
                var listNurbsD = new List<Vector2>() { curvePoint, curvePoint + tangentPoint};
                arrayNurbs.Add(listNurbsD);
                listNurbs.Add(curvePoint);
            }

            _nurbsPoints = listNurbs;
            _tangents = Enumerable.Repeat(0.0F,_nurbsPoints.Count).ToList();
            _curvatures = Enumerable.Repeat(0.0F,_nurbsPoints.Count).ToList();
            for (var i = 0; i < _nurbsPoints.Count-1; i++)
            {
                var p1 = _nurbsPoints[i];
                var p2 = _nurbsPoints[i + 1];

                // Segment heading from atan2 in degrees, in (-180, 180]. The last sample has no
                // following segment and takes its neighbour's below.
                var tangent = (float)Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) * 180.0F / (float)Math.PI;
                _tangents[i] = tangent;
                if (i > 0)
                {
                    var tangent0 = _tangents[i - 1];
                    // Curvature at sample i is the heading change from the previous segment to
                    // this one, in radians, divided by this segment's length scaled down by 1000.
                    var curvature =
                        (float)(CommonMath.ThDiff(tangent, tangent0) * Math.PI / 180.0) /
                        (Vector2.Distance(p1, p2) / 1000.0F);
                    _curvatures[i] = curvature;
                }
            }

            // The end samples have no segment after (heading) or before (curvature) them, so
            // they take their neighbours' values.
            _tangents[^1] = _tangents[^2];
            _curvatures[0] = _curvatures[1];
            _curvatures[^1] = _curvatures[^2];

            // A copy of the first value is put in front, then each interior entry is averaged with
            // the one after it. The list ends up one longer than the samples, and entry i holds
            // the mean of the original values at i−1 and i.
            _curvatures.Insert(0, _curvatures[0]);
            for (var i = 1; i < _curvatures.Count - 1; i++)
            {
                _curvatures[i] = (_curvatures[i] + _curvatures[i + 1]) / 2.0f;
            }

            _remainDistances = Enumerable.Repeat(0.0F, _nurbsPoints.Count).ToList();
            _sumDistances = Enumerable.Repeat(0.0F, _nurbsPoints.Count).ToList();
            _remainDistances[_nurbsPoints.Count - 1] = 0.0F;
            // Remaining length accumulates backward from the end and cumulative length forward
            // from the start, so at each sample the two add up to the length, up to rounding.
            for (var i = _nurbsPoints.Count - 2; i >= 0; i--)
            {
                _remainDistances[i] = _remainDistances[i + 1] + Vector2.Distance(_nurbsPoints[i], _nurbsPoints[i + 1]);
            }

            _sumDistances[0] = 0.0F;
            for (var i = 1; i < _nurbsPoints.Count; i++)
            {
                _sumDistances[i] = _sumDistances[i - 1] + Vector2.Distance(_nurbsPoints[i], _nurbsPoints[i - 1]);
            }
            
            _length = _sumDistances.Last();
            
            // Bounding minimum that serves as the hashing grid origin.
            _minX = _nurbsPoints.Min(pp => pp.X);
            _minY = _nurbsPoints.Min(pp => pp.Y);
            var containers = _nurbsPoints.Select((point, index) => (point, index)).ToList();
        }

        /// <summary>
        /// Sums the distances between consecutive samples, which matches the last cumulative
        /// distance.
        /// </summary>
        private float CalculateLength()     // 计算Nurbs曲线长度
        {
            return _nurbsPoints.Zip(_nurbsPoints.Skip(1), Vector2.Distance).Sum();
        }

        /// <summary>
        /// Evaluates the rational curve at t by summing weighted basis values times control points
        /// and dividing by the summed weights. The second vector sums weighted basis derivatives
        /// times control points and is divided by the same total.
        /// </summary>
        private (Vector2 curvePoint, Vector2 tangentPoint) DeBoorAlgorithm(float t) // 一个点，读取切线点
        {
            var curvePoint = Vector2.Zero;
            var tangentPoint = Vector2.Zero;
            var sumBasis = 0.0F;

            for (var i = 0; i < ControlPoints.Count; i++)
            {
                var basis = BasisFunction(i, _order, t) * Weights[i];
                curvePoint += basis * ControlPoints[i];
                sumBasis += basis;
            }

            curvePoint /= sumBasis;
            
            for (var i = 0; i < ControlPoints.Count; i++)
            {
                var derivativeBasis = BasisFunctionDerivative(i, _order, t) * Weights[i];
                tangentPoint += derivativeBasis * ControlPoints[i];
            }

            tangentPoint /= sumBasis;

            return (curvePoint, tangentPoint);
        }

        /// <summary>
        /// Cox–de Boor recursion: at degree 0 the value is 1 only inside the half-open span from
        /// knot i to knot i+1. Higher degrees blend two lower-degree values, and a zero-length span
        /// contributes 0 instead of dividing by zero. Each level recurses twice, so the cost grows
        /// as 2^p.
        /// </summary>
        private float BasisFunction(int i, int p, float t)
        {
            if (p == 0)
            {
                if (KnotVector[i] <= t && t < KnotVector[i + 1])
                {
                    return 1.0F;
                }

                return 0.0F;
            }

            var denom1 = KnotVector[i + p] - KnotVector[i];
            var term1 = denom1 == 0.0F ? 0.0F : (t - KnotVector[i]) / denom1 * BasisFunction(i, p - 1, t);

            var denom2 = KnotVector[i + p + 1] - KnotVector[i + 1];
            var term2 = denom2 == 0.0F
                ? 0.0F
                : (KnotVector[i + p + 1] - t) / denom2 * BasisFunction(i + 1, p - 1, t);

            return term1 + term2;
        }

        /// <summary>
        /// Differentiates the recursion term by term: each weighted product yields the lower basis
        /// over its span plus the span-weighted derivative of that lower basis. At degree 0 the
        /// derivative is 0.
        /// </summary>
        private float BasisFunctionDerivative(int i, int k, float t)
        {
            if (k == 0)
            {
                return 0.0F;
            }

            var denom1 = KnotVector[i + k] - KnotVector[i];
            var denom2 = KnotVector[i + k + 1] - KnotVector[i + 1];

            var term1 = denom1 != 0.0F ? BasisFunction(i, k - 1, t) / denom1 : 0.0F;
            var term2 = denom1 != 0.0F ? (t - KnotVector[i]) * BasisFunctionDerivative(i, k - 1, t) / denom1 : 0.0F;
            var term3 = denom2 != 0.0F ? -BasisFunction(i + 1, k - 1, t) / denom2 : 0.0F;
            var term4 = denom2 != 0.0F
                ? (KnotVector[i + k + 1] - t) * BasisFunctionDerivative(i + 1, k - 1, t) / denom2
                : 0.0F;

            return term1 + term2 + term3 + term4;
        }
    }
}
