/*
 * Wraps a Vector2 together with its unit direction, length and angle in degrees, all computed once
 * at construction so the getters return stored values. It can be built from components or from an
 * angle in degrees and a length. It converts implicitly to Vector2 and explicitly back from one.
 */
using System;
using System.Numerics;

namespace CommonUsage.Geometries
{
    // https://docs.microsoft.com/zh-cn/dotnet/api/system.numerics.vector2?view=netcore-3.1
    public class Vectoriel
    {
        private Vector2 _vec2;
        private Vector2 _dir2;
        private float _len;
        /// <summary>
        /// Angle from atan2, in degrees, within (-180, 180].
        /// </summary>
        private float _angle;

        public Vectoriel()
        {
            _vec2 = Vector2.Zero;
            _dir2 = Vector2.Normalize(_vec2);
            _len = _vec2.Length();
            _angle = (float) (Math.Atan2(_vec2.Y, _vec2.X) / Math.PI * 180);
        }

        public Vectoriel(Vector2 vec)
        {
            _vec2 = vec;
            _dir2 = Vector2.Normalize(_vec2);
            _len = _vec2.Length();
            _angle = (float) (Math.Atan2(_vec2.Y, _vec2.X) / Math.PI * 180);
        }


        public static Vectoriel FromXY(float x, float y)
        {
            return new Vectoriel(new Vector2(x, y));
        }

        /// <summary>
        /// Example: angle 90 with length 2 gives roughly (0, 2); the cosine of π/2 in floating
        /// point is not exactly zero.
        /// </summary>
        public static Vectoriel FromAngleLen(float angle, float len)
        {
            var ang = angle / 180f * Math.PI;
            var vector2 = new Vector2((float) Math.Cos(ang), (float) Math.Sin(ang));
            vector2 *= len;
            return new Vectoriel(vector2);
        }

        public static implicit operator Vector2(Vectoriel vec)
        {
            return vec._vec2;
        }

        public static explicit operator Vectoriel(Vector2 vec)
        {
            return FromXY(vec.X, vec.Y);
        }

        public Vector2 Direction => _dir2;
        public float Length => _len;
        public float Angle => _angle;
    }
}
