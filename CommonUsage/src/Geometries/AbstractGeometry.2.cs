/*
 * Base for path geometries that draw themselves through dot and line callbacks and answer queries
 * for the nearest point and tangent, curvature by arc position, and total length.
 */
using System;
using System.Numerics;

namespace CommonUsage.Geometries
{
    public abstract class AbstractGeometry
    {
        public VisOption VisualizeOption = new VisOption();

        /// <summary>
        /// NurbsCurve does not read visExtendedPart.
        /// </summary>
        public abstract void Visualize(Action<VisDot> processDot, Action<VisLine> processLine,
            bool visExtendedPart = false);

        /// <summary>
        /// 对 1 clothoid， 返回曲线上最近的点及其切线，以及查询
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public abstract (Vector2 point, float tangent, float distToRef, float predictedArchLength) QueryTangentPoint(
            Vector2 point);


        /// <summary>
        /// 对clothoid，返回曲率
        /// </summary>
        /// <param name="position">query point</param>
        /// <returns></returns>
        public abstract float QueryCurvature(float position);
        

        /// <summary>
        /// Total path length, in the same units as the points.
        /// </summary>
        public abstract float Length();
    }
}
