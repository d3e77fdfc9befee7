/*
 * Defines the shared contract for path shapes that a caller can measure and draw. A subclass
 * answers four things: where a query point projects onto the path (foot point, heading in degrees,
 * signed offset, distance along the path), the curvature at a distance along the path, and the
 * total length. Drawing goes out through caller-supplied callbacks that take VisDot and VisLine
 * values, so a shape never depends on a drawing surface. The protected constructor fills padding
 * and colour defaults, which subclasses may replace.
 */
using System;
using System.Numerics;

namespace CommonUsage.Geometries
{
    /// <summary>
    /// 几何体抽象
    /// </summary>
    public abstract class AbstractGeometry
    {
        public Padding PaddingType;
        public VisualizeOption VisualizeOption;
        
        /// <summary>
        /// 输入平面点返回附近点的切点位置
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public abstract (Vector2 tangentPoint, float tangentTheta, float distance, float arcLength) QueryTangentPoint(Vector2 point);

        /// <summary>
        /// 获取可视化所需点&amp;线
        /// </summary>
        /// <param name="processDot"></param>
        /// <param name="processLine"></param>
        /// <param name="visExtendedPart"></param>
        public abstract void Visualize(Action<VisDot> processDot, Action<VisLine> processLine,
            bool visExtendedPart = false);

        /// <summary>
        /// 输入长度（位置）输出曲率 单位 m-1
        /// </summary>
        /// <param name="position">
        /// curvatures[i] = (tangents[i] - tangents[i - 1]) / (remainDistances[i] - remainDistances[i - 1]);
        /// 是个单位为 th/m 的值
        /// </param>
        /// <returns>曲率 单位 m-1</returns>
        public abstract float QueryCurvature(float position);

        /// <summary>
        /// 返回长度
        /// </summary>
        /// <returns></returns>
        public abstract float Length();

        /// <summary>
        /// Runs before any subclass constructor body, so a subclass that assigns PaddingType itself
        /// replaces the default of padding at both ends.
        /// </summary>
        protected AbstractGeometry()
        {
            PaddingType = Padding.StartExtendEndExtend;
            VisualizeOption = new VisualizeOption(System.Drawing.Color.Red, System.Drawing.Color.Gray);
        }
    }

    public class VisualizeOption
    {
        public System.Drawing.Color MainColor;
        public System.Drawing.Color AuxiliaryColor;
        /// <summary>
        /// Both flags start true; BezierCurve.Visualize checks DrawAuxiliary before drawing its
        /// control polygon.
        /// </summary>
        public bool DrawAuxiliary = true;
        public bool VisualizeDirection = true;

        public VisualizeOption(System.Drawing.Color mainColor, System.Drawing.Color auxiliaryColor)
        {
            MainColor = mainColor;
            AuxiliaryColor = auxiliaryColor;
        }
    }

    public class VisDot
    {
        public Vector2 Point;
        public System.Drawing.Color Color;

        public VisDot(Vector2 point, System.Drawing.Color color)
        {
            Point = point;
            Color = color;
        }
    }

    public class VisLine
    {
        public Vector2 Start;
        public Vector2 End;
        public System.Drawing.Color Color;
        /// <summary>
        /// Width defaults to 1 in the constructor; BezierCurve passes 2 for its curve segments.
        /// </summary>
        public float Width;

        /// <summary>
        /// Arrow flags mark which end of the segment carries an arrowhead; the shapes set EndArrow
        /// on one middle segment to show the travel direction.
        /// </summary>
        public bool StartArrow;
        public bool EndArrow;

        public VisLine(Vector2 start, Vector2 end, bool startArrow, bool endArrow, System.Drawing.Color color,
            float width = 1f)
        {
            Start = start;
            End = end;
            StartArrow = startArrow;
            EndArrow = endArrow;
            Color = color;
            Width = width;
        }
    }
}
