/*
 * Samples a Bezier curve at resolution + 1 evenly spaced parameter values and answers path queries
 * from those samples. InitializeBezier rebuilds the sample points, the heading in degrees at each
 * sample, the smoothed curvature and the cumulative distances together. It runs from the
 * constructor and after every control-point edit, while QueryTangentPoint, QueryCurvature, Length
 * and Visualize only read the lists it builds. Queries find the nearest sample, or the pair of
 * samples around a distance, and interpolate linearly between neighbours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CommonUsage.Mathematics;
using System.Numerics;

namespace CommonUsage.Geometries
{
    public class BezierCurve : AbstractGeometry
    {
        private int _order; //阶数 == 控制点数量 - 1
        private int _resolution; //分辨率 == 计算点数量 - 1 编号为 [0, 1, 2, ..., resolution];
        private List<Vector2> _controlPoints; //控制点
        private List<Vector2> _bezierPoints; //计算的点
        /// <summary>
        /// Keeps every de Casteljau layer from the last rebuild; layer i holds _order - i lists of
        /// samples.
        /// </summary>
        private List<List<List<Vector2>>> _tangentInfo;
        private List<float> _tangents; //切线
        private List<float> _remainDistances; //从当前点到目标终点的路程
        private List<float> _sumDistances; //从起点到该点的路程
        private List<float> _curvatures; //曲率
        private float _minX;
        private float _minY;
        private float _length;
        /// <summary>
        /// Visualize draws each segment reversed when this is -1; the sampled lists keep
        /// control-point order.
        /// </summary>
        public int Direction = 1;

        private readonly List<(int b1, int b2)> _bias = new List<(int b1, int b2)>()
        {
            (-1, -1), (-1, 0), (-1, 1),
            (0, -1), (0, 0), (0, 1),
            (1, -1), (1, 0), (1, 1)
        };

        public BezierCurve(List<Vector2> controlPoints, int resolution = 100)
        {
            // The caller's list is kept by reference, so changing it directly does not show in the
            // samples until InitializeBezier runs again.
            _controlPoints = controlPoints;
            _resolution = resolution;
            InitializeBezier();
        }

        public override void Visualize(Action<VisDot> processDot, Action<VisLine> processLine, bool visExtendedPart = false)
        {
            // When DrawAuxiliary is set, draws the control polygon; interior control points get a
            // dot, the first and last do not.
            if (VisualizeOption.DrawAuxiliary)
            {
                for (var i = 0; i < _controlPoints.Count - 1; ++i)
                {
                    processLine(new VisLine(_controlPoints[i], _controlPoints[i + 1], false, false, VisualizeOption.AuxiliaryColor));
                    if (i != 0) processDot(new VisDot(_controlPoints[i], VisualizeOption.AuxiliaryColor));
                }
            }

            // Only segment Count / 2 gets an end arrow, e.g. segment 50 of 101 samples, marking
            // the travel direction halfway along.
            for (var i = 0; i < _bezierPoints.Count - 1; ++i)
            {
                if (Direction == -1)
                {
                    processLine(new VisLine(_bezierPoints[i + 1], _bezierPoints[i], false,
                        i == _bezierPoints.Count / 2, VisualizeOption.MainColor, 2));
                }
                else
                {
                    processLine(new VisLine(_bezierPoints[i], _bezierPoints[i + 1], false,
                        i == _bezierPoints.Count / 2, VisualizeOption.MainColor, 2));
                }
            }
        }

        private uint CalculateHash(Vector2 point, float gridSize, int xBias = 0, int yBias = 0)
        {
            return (uint)(((int)((point.X - _minX) / gridSize) + xBias << 16) +
                         (((int)((point.Y - _minY) / gridSize) + yBias) & 0xFFFF));
        }


        public (Vector2 Point, int Id) QueryPoint(Vector2 point) {
            var result = new Vector2();
            var groupId = -1;
            _bias.Select(bb => CalculateHash(point, 100, bb.b1, bb.b2)).ToList();
            if (groupId == -1)
            {
                // Sorts every sample by distance to the query, so the cost grows with resolution;
                // OrderBy is stable, so ties go to the lower index.
                var (nearest, index) = _bezierPoints.Select((p, i) => (p: p, index: i)).OrderBy(pair => 
                    CommonMath.dist(pair.p.X, pair.p.Y, point.X, point.Y)).First();
                result = nearest;
                groupId = index;
            }

            return (result, groupId);
        }

        public override (Vector2 tangentPoint, float tangentTheta, float distance, float arcLength) QueryTangentPoint(
            Vector2 point)
        {
            // 搜索最近的点
            var (tangentPoint, id) = QueryPoint(point);

            // 进一步计算切线
            var tangentTheta = _tangents[id];
            // Projects onto the line through the nearest sample at its heading; the sign of the
            // projection tells whether the query lies ahead of or behind that sample and picks the
            // neighbour to interpolate toward.
            var (distance, xPoint, projection) = CommonMath.Project2DLine(point, tangentPoint, tangentTheta);
            var direction = projection > 0 ? id + 1 : id - 1;
            // Sample 0 has no earlier neighbour, so it always looks forward.
            if (id == 0)
            {
                direction = 1;
            }

            // Interpolation runs only when the neighbour index lies within 1 to Count - 1.
            if (direction > 0 && direction < _tangents.Count)
            {
                var (_, _, t) = CommonMath.Project2DLine(point, _bezierPoints[id], _bezierPoints[direction]);
                // Dividing by the chord length turns the projection into a fraction, e.g. a foot 3
                // units along a 12-unit chord gives t = 0.25 and a heading a quarter of the way
                // from this sample's to the neighbour's.
                t /= Vector2.Distance(_bezierPoints[id], _bezierPoints[direction]);
                if (t >= 0 && t <= 1)
                {
                    tangentTheta = CommonMath.RoundTh(_tangents[id] + t * CommonMath.RoundTh(_tangents[direction] - _tangents[id]));
                    if (CommonMath.RoundTh(_tangents[direction] - _tangents[id]) > 5)
                    {
                        Console.WriteLine($"bezier tangents bug, tanget: {id}:{_tangents[id]} {direction}:{_tangents[direction]}");
                    }
                }
            }
            // Arc length is the distance to the nearest sample plus the signed projection, so it
            // goes negative for queries behind sample 0.
            return (xPoint, tangentTheta, distance, projection + _sumDistances[id]);
        }

        public override float Length()
        {
            return _length;
        }

        public override float QueryCurvature(float position)
        {
            // Stays at the last index when position is past the end; a position at or below zero
            // maps to 0, otherwise to the first i with sum[i-1] < position <= sum[i].
            int index = _sumDistances.Count - 1;
            //先找到当前的位置区间
            if (position <= 0) index = 0;
            else
            {
                for (var i = 1; i < _sumDistances.Count; ++i)
                {
                    if (position > _sumDistances[i - 1] && position <= _sumDistances[i])
                    {
                        index = i;
                        break;
                    }
                }
            }

            //有正常的值
            var curvature = _curvatures[index];

            //有可以可计算的值
            if (index > 0 && index < _sumDistances.Count - 1)
            {
                //当前p在位置区间的比例
                float p = (position - _sumDistances[index - 1]) / (_sumDistances[index] - _sumDistances[index - 1]);
                if (p >= 0 && p <= 1)
                {
                    // E.g. with sums 0, 10, 20, 30, position 15 gives index 2, p = 0.5 and the
                    // mean of curvatures 1 and 2; the first and last index return their stored
                    // value unblended.
                    curvature = (1 - p) * _curvatures[index - 1] + p * _curvatures[index];
                }
                else
                {
                    Console.WriteLine($"bezier curvature bug");
                }
            }

            return curvature;
        }

        public Vector3 QueryBezierPointsById(int id)
        {
            // Valid ids run from 0 to Resolution inclusive; others log and return the zero vector
            // instead of throwing.
            if (id < 0 || id > Resolution)
            {
                System.Console.WriteLine($"QueryBezierPointsById out of range, Resolution:{Resolution},id:{id}.");
                return new Vector3(0, 0, 0);
            }

            // X and Y are the sample position, Z its heading in degrees.
            return new Vector3(_bezierPoints[id].X, _bezierPoints[id].Y, _tangents[id]);
        }

        #region ControlPoint

        public List<Vector2> ControlPoints
        {
            get => _controlPoints;
        }

        public int Resolution
        {
            get => _resolution;
        }

        public int Order
        {
            get => _order;
        }

        /// <summary>
        /// Each control-point edit reruns the full resample; adding or removing a point also
        /// changes the order.
        /// </summary>
        public void UpdateControlPoint(int id, Vector2 point)
        {
            _controlPoints[id] = point;
            InitializeBezier();
        }

        public void AddControlPoint(int id, Vector2 point)
        {
            _controlPoints.Insert(id, point);
            InitializeBezier();
        }

        public void RemoveControlPoint(int id)
        {
            _controlPoints.RemoveAt(id);
            InitializeBezier();
        }

        #endregion

        #region private

        public Vector2 GetMidPoint()
        {
            // Uses index ceil(resolution / 2), e.g. 50 for resolution 100 and 51 for 101.
            return _bezierPoints[(int)Math.Ceiling(_resolution / 2.0)];
        }

        private void InitializeBezier()
        {
            // Builds the de Casteljau layers for all samples at once: layer 0 interpolates
            // adjacent control points at each t, and layer i interpolates adjacent lists of layer
            // i - 1 at the same t; with four control points the layers hold 3, 2 and 1 lists, and
            // the single last list is the curve.
            _order = _controlPoints.Count - 1;
            float interval = 1f / _resolution;
            var resultSet = new List<List<List<Vector2>>>();

            for (int i = 0; i < _order; ++i)
            {
                var prevRound = resultSet.Count;
                var layer = new List<List<Vector2>>();
                for (int j = 0; j < _order - i; ++j)
                {
                    var list = new List<Vector2>();
                    for (var t = 0; t <= _resolution; ++t)
                    {
                        float startX, endX, startY, endY;
                        int step = t;
                        if (prevRound > 0)
                        {
                            startX = resultSet[i - 1][j][step].X;
                            endX = resultSet[i - 1][j + 1][step].X;
                            startY = resultSet[i - 1][j][step].Y;
                            endY = resultSet[i - 1][j + 1][step].Y;
                        }
                        else
                        {
                            startX = _controlPoints[j].X;
                            endX = _controlPoints[j + 1].X;
                            startY = _controlPoints[j].Y;
                            endY = _controlPoints[j + 1].Y;
                        }

                        // alpha runs from 0 to 1 across samples 0 to resolution.
                        float alpha = t * interval;
                        var bezierPoint = new Vector2((1 - alpha) * startX + alpha * endX,
                            (1 - alpha) * startY + alpha * endY);
                        list.Add(bezierPoint);
                    }

                    layer.Add(list);
                }

                resultSet.Add(layer);
            }

            _bezierPoints = resultSet.Last().Last();
            _tangentInfo = resultSet;

            // calculate tangent and curvature of each point
            _tangents = Enumerable.Repeat<float>(0, _bezierPoints.Count).ToList();
            _curvatures = Enumerable.Repeat<float>(0, _bezierPoints.Count).ToList();
            // At each sample, the two points of the last-but-one layer span the tangent there,
            // which gives the heading; Order - 2 is a valid index only with at least three control
            // points.
            var tangentLine = resultSet[Order - 2];
            
            for (var i = 0; i < _bezierPoints.Count; ++i)
            {
                _tangents[i] = (float)(Math.Atan2(tangentLine[1][i].Y - tangentLine[0][i].Y,
                    tangentLine[1][i].X - tangentLine[0][i].X) / Math.PI * 180);
                if (i == 0)
                {
                    continue;
                }

                // Heading change in radians over the step length divided by 1000, e.g. a 1° turn
                // over 50 units gives 0.01745 / 0.05 ≈ 0.35.
                _curvatures[i] = (float)(CommonMath.ThDiff(_tangents[i], _tangents[i - 1]) / 180 * Math.PI /
                                         (Vector2.Distance(_bezierPoints[i], _bezierPoints[i - 1]) / 1000));
            }

            // Sample 0 has no predecessor, so it copies sample 1's heading and raw curvature.
            _tangents[0] = _tangents[1];
            _curvatures[0] = _curvatures[1];

            // 平滑曲率
            for (var i = 1; i < _bezierPoints.Count - 1; ++i)
            {
                // Index i + 1 is not yet overwritten when i is processed, so each entry becomes
                // the mean of its original value and the next one; the last entry stays raw.
                _curvatures[i] = (_curvatures[i] + _curvatures[i + 1]) / 2;
            }

            _remainDistances = Enumerable.Repeat<float>(0, _bezierPoints.Count).ToList();
            _sumDistances = Enumerable.Repeat<float>(0, _bezierPoints.Count).ToList();
            // _remainDistances adds step lengths backward and _sumDistances adds them forward, so
            // at each index the two add up to _length, the polyline length.
            for (var i = _bezierPoints.Count - 2; i >= 0; --i)
                _remainDistances[i] = _remainDistances[i + 1] +
                                         Vector2.Distance(_bezierPoints[i], _bezierPoints[i + 1]);

            for (var i = 1; i < _bezierPoints.Count; ++i)
                _sumDistances[i] = _sumDistances[i - 1] +
                                   Vector2.Distance(_bezierPoints[i], _bezierPoints[i - 1]);
            _length = _sumDistances.Last();

            _minX = _bezierPoints.Min(pp => pp.X);
            _minY = _bezierPoints.Min(pp => pp.Y);
        }

        private float DeCasteljauX(int i, int j, float t)
        {
            if (i == 1)
            {
                return ((1 - t) * _controlPoints[j].X + t * _controlPoints[j + 1].X);
            }

            return (1 - t) * DeCasteljauX(i - 1, j, t) + t * DeCasteljauX(i - 1, j + 1, t);
        }

        private float DeCasteljauY(int i, int j, float t)
        {
            if (i == 1)
            {
                return ((1 - t) * _controlPoints[j].Y + t * _controlPoints[j + 1].Y);
            }

            return (1 - t) * DeCasteljauY(i - 1, j, t) + t * DeCasteljauY(i - 1, j + 1, t);
        }

        #endregion
    }
}
