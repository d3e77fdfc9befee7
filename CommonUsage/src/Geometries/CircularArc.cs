/*
 * Models a circular arc travelled in a given direction, with straight lead-in and lead-out lines
 * along its end tangents that queries use according to PaddingType. Angles are in degrees;
 * Direction 1 travels by increasing angle from AngleStart to AngleEnd, and -1 by decreasing angle
 * from AngleEnd to AngleStart. Every setter and SwitchSide reruns ChangeShape, which derives the
 * span, length, travel endpoints and padding points. CalculateVisPoints then rebuilds the drawn
 * polyline under a lock it shares with Visualize.
 */
using System;
using System.Numerics;
using CommonUsage.Mathematics;

namespace CommonUsage.Geometries
{
    public class CircularArc : AbstractGeometry
    {
        private Vector2 _center;
        private float _radius;
        private float _angleStart;
        private float _angleEnd;
        private int _direction;
        
        private float _totalTh;
        private float _totalLen;
        private Vector2 _src;
        private Vector2 _dst;
        private float _tangentSrc;
        private float _tangentDst;
        private Vector2 _beforeStartSrc;
        private Vector2 _afterEndDst;

        /// <summary>
        /// Angular step in degrees between drawn arc points; a change shows only after the next
        /// CalculateVisPoints.
        /// </summary>
        public float VisAngleResolution = 1;
        private Vector2[] _visPoints = Array.Empty<Vector2>();
        private readonly object _visPointsLock = new object();

        public CircularArc(Vector2 center, float radius, float angleStart, float angleEnd, int direction,
            Padding paddingType)
        {
            _center = center;
            _radius = radius;
            _angleStart = angleStart;
            _angleEnd = angleEnd;
            _direction = direction;
            
            // Set before ChangeShape, because ChangeShape calls QueryTangentPoint, which reads
            // PaddingType.
            PaddingType = paddingType;
            ChangeShape();
            CalculateVisPoints();
        }

        public override void Visualize(Action<VisDot> processDot, Action<VisLine> processLine,
            bool visExtendedPart = false)
        {
            // The lock keeps a concurrent CalculateVisPoints from swapping or half-filling the
            // array mid-draw.
            lock (_visPointsLock)
            {
                for (var i = 0; i < _visPoints.Length - 1; ++i)
                {
                    // The first and last segments are the padding lines: they are skipped unless
                    // visExtendedPart is set, and then drawn gray; the arc is red with an end
                    // arrow on the middle segment.
                    if (i == 0 || i == _visPoints.Length - 2)
                    {
                        if (!visExtendedPart)
                            continue;
                    }

                    System.Drawing.Color color = System.Drawing.Color.Red;
                    if (i == 0 || i == _visPoints.Length - 2)
                        color = System.Drawing.Color.Gray;
                    processLine(new VisLine(_visPoints[i], _visPoints[i + 1], false, i == (_visPoints.Length - 1) / 2, color));
                }
            }
        }

        /// <summary>
        /// Swaps the angles but keeps Direction, so the arc covers the rest of the circle, e.g. 0°
        /// to 90° (span 90°) becomes 90° to 0° (span 270° by the CalculateVisPoints formula).
        /// </summary>
        public void SwitchSide()
        {
            float oldStart = _angleEnd;
            float oldEnd = _angleStart;
            _angleStart = oldStart;
            _angleEnd = oldEnd;
            
            ChangeShape();
            CalculateVisPoints();
        }

        public Vector2 Center
        {
            get => _center;
            set
            {
                _center = value;
                ChangeShape();
                CalculateVisPoints();
            }
        }

        public float Radius
        {
            get => _radius;
            set
            {
                _radius = value;
                ChangeShape();
                CalculateVisPoints();
            }
        }

        public float AngleStart
        {
            get => _angleStart;
            set
            {
                _angleStart = value;
                ChangeShape();
                CalculateVisPoints();
            }
        }

        public float AngleEnd
        {
            get => _angleEnd;
            set
            {
                _angleEnd = value;
                ChangeShape();
                CalculateVisPoints();
            }
        }

        public int Direction
        {
            get => _direction;
            set
            {
                _direction = value;
                ChangeShape();
                CalculateVisPoints();
            }
        }

        /// <summary>
        /// 角度跨度|AngleEnd - AngleStart|，是一个非负值
        /// </summary>
        public float AngleRange => _totalTh;

        /// <summary>
        /// PointStart and PointEnd use the raw angles whatever the Direction; Src and Dst follow
        /// the direction of travel.
        /// </summary>
        public Vector2 PointStart => _center + new Vector2(
            _radius * (float)Math.Cos(_angleStart / 180 * Math.PI),
            _radius * (float)Math.Sin(_angleStart / 180 * Math.PI));

        public Vector2 PointEnd => _center + new Vector2(
            _radius * (float)Math.Cos(_angleEnd / 180 * Math.PI),
            _radius * (float)Math.Sin(_angleEnd / 180 * Math.PI));

        public Vector2 Src => _src;
        public Vector2 Dst => _dst;
        public float TangentSrc => _tangentSrc;
        public float TangentDst => _tangentDst;

        /// <summary>
        /// 从 Center 到 point 的方向与圆的相交点，求出这一点与 point 的距离（前进、偏离），求出该点相切的圆的弧度
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public override (Vector2 tangentPoint, float tangentTheta, float distance, float arcLength) QueryTangentPoint(Vector2 point)
        {
            // Lead-in, lead-out and circle compete by smallest absolute offset, and a later
            // candidate wins only when strictly closer; the circle's offset is positive inside it
            // when Direction is 1.
            var th = (float) (Math.Atan2(point.Y - _center.Y, point.X - _center.X) / Math.PI * 180);
            Vector2 xPoint = new Vector2();
            float tangentTheta = 0;
            float arcLen = 0;
            var distanceBias = float.MaxValue;

            // Lead-in applies when bit 4 of PaddingType is set and the foot is not past Src, i.e.
            // t <= 1000 from _beforeStartSrc.
            if ((((int) PaddingType) >> 4 & 1) == 1)
            {
                var (d, p, t) = CommonMath.Project2DLine(point, _beforeStartSrc, _src);
                if (t <= 1000)
                {
                    xPoint = p;
                    tangentTheta = (_direction >= 0 ? _angleStart : _angleEnd) + 90 * _direction;
                    // Arc length counts from Src, so the line before it is negative.
                    arcLen = t - 1000;
                    distanceBias = d;
                }
            }
            if ((Padding.EndExtend & PaddingType)==Padding.EndExtend)
            {
                var (d, p, t) = CommonMath.Project2DLine(point, _dst, _afterEndDst);
                // Lead-out applies from Dst onward and continues the arc length past _totalLen.
                if (t >= 0 && Math.Abs(d) < Math.Abs(distanceBias))
                {
                    xPoint = p;
                    tangentTheta = (_direction >= 0 ? _angleEnd : _angleStart) + 90 * _direction;
                    arcLen = _totalLen + t;
                    distanceBias = d;
                }
            }

            // th1 is the angle travelled from the start; below -55° it is taken as wrapped past
            // the end, so -90° becomes 270°, while -30° stays and gives a negative arc length.
            var th1 = _direction == 1 ? CommonMath.ThDiff(th, _angleStart) : CommonMath.ThDiff(_angleEnd, th);
            if (th1 < -55) th1 += 360;
            var distance1 = (_radius - Vector2.Distance(point, _center)) * _direction;
            if (Math.Abs(distance1) < Math.Abs(distanceBias))
            {
                // The foot is the radial projection of the query; its heading is the radial angle
                // turned 90° toward travel.
                xPoint = _center + _radius * new Vector2((float) Math.Cos(th / 180 * Math.PI),
                    (float) Math.Sin(th / 180 * Math.PI));
                tangentTheta = th + 90 * _direction;
                arcLen = (_radius * th1 / 180 * (float) Math.PI);
                distanceBias = distance1;
            }

            return (xPoint, tangentTheta, distanceBias, arcLen);
        }

        public override float QueryCurvature(float position)
        {
            // E.g. radius 500 gives 2, or -2 for direction -1.
            return 1000f / _radius * _direction;
        }

        public override float Length()
        {
            return _totalLen;
        }

        private void CalculateVisPoints()
        {
            lock (_visPointsLock)
            {
                // E.g. start 350 and end 10 give a 20° span; with a 1° step that is 20 arc points
                // plus two padding points in a 22-point array.
                var angleRange = (_angleEnd + 360 - _angleStart) % 360;
                var segment = (int) Math.Ceiling(angleRange / VisAngleResolution);

                _visPoints = new Vector2[segment + 2];
                var startAngle = _angleStart;
                // Arc points begin at the travel start, so for direction -1 they start at AngleEnd
                // and step by negative angles.
                if (_direction == -1)
                    startAngle = _angleEnd;

                _visPoints[0] = _beforeStartSrc;
                for (var i = 0; i < segment; ++i)
                {
                    float angle = (startAngle + i * VisAngleResolution * _direction) / 180 * (float) Math.PI;
                    _visPoints[i + 1] = Center + new Vector2((float) Math.Cos(angle), (float) Math.Sin(angle)) * Radius;
                }

                _visPoints[segment + 1] = _afterEndDst;
            }
        }

        private void ChangeShape()
        {
            _totalTh = CommonMath.ThDiff(_angleEnd, _angleStart);
            // Negative spans move up by 360°; the length is r·θ in radians, e.g. radius 100 over
            // 90° gives about 157.1.
            if (_totalTh < 0) _totalTh += 360;
            _totalLen = _radius * _totalTh / 180 * (float) Math.PI;

            double shpStart = _angleStart / 180 * Math.PI;
            double shpEnd = _angleEnd / 180 * Math.PI;
            double start = shpStart, end = shpEnd;
            // For direction -1 the travel endpoints swap, so _src lies at AngleEnd and _dst at
            // AngleStart.
            if (_direction == -1)
            {
                var tt = end;
                end = start;
                start = tt;
            }

            _src = _center + new Vector2((float) Math.Cos(start), (float) Math.Sin(start)) * _radius;
            _dst = _center + new Vector2((float) Math.Cos(end), (float) Math.Sin(end)) * _radius;
            // The padding ends are placed at offsets of -1000 and 1000 along each end's travel
            // heading, which is the angle plus 90° times direction.
            _beforeStartSrc = CommonMath.Transform2D(_src, (_direction >= 0 ? _angleStart : _angleEnd) + 90 * _direction,
                new Vector2(-1000, 0), 0);
            _afterEndDst = CommonMath.Transform2D(_dst, (_direction >= 0 ? _angleEnd : _angleStart) + 90 * _direction,
                new Vector2(1000, 0), 0);
            // These read the padding points through QueryTangentPoint, so they must stay after the
            // lines that set them.
            _tangentSrc = QueryTangentPoint(_src).tangentTheta;
            _tangentDst = QueryTangentPoint(_dst).tangentTheta;
        }
    }
}
