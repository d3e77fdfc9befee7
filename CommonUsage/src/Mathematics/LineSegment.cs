/*
 * Holds a line segment as six float coordinates, which can be read and written as 2D or 3D
 * endpoints. The 2D setters leave Z untouched, so a segment built from Vector2 values or four
 * doubles has a Z of zero. Length and Angle use X and Y only, and double inputs are narrowed to
 * float.
 */
using System;
using System.Numerics;

namespace CommonUsage.Mathematics
{
    public class LineSegment
    {
        private float _srcX;
        private float _srcY;

        private float _srcZ;
        private float _dstX;
        private float _dstY;
        private float _dstZ;

        public LineSegment()
        {
        }

        public LineSegment(Vector2 src, Vector2 dst)
        {
            Src = src;
            Dst = dst;
        }

        public LineSegment(Vector3 src, Vector3 dst)
        {
            Src3D = src;
            Dst3D = dst;
        }

        public LineSegment(double x1, double y1, double x2, double y2)
        {
            Src = new Vector2((float)x1, (float)y1);
            Dst = new Vector2((float)x2, (float)y2);
        }

        public LineSegment(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            Src3D = new Vector3((float)x1, (float)y1, (float)z1);
            Dst3D = new Vector3((float)x2, (float)y2, (float)z2);
        }

        public Vector2 Src
        {
            // Each getter builds a new vector, so changing the returned value does not alter the
            // segment.
            get => new Vector2(_srcX, _srcY);
            set
            {
                _srcX = value.X;
                _srcY = value.Y;
            }
        }

        public Vector2 Dst
        {
            get => new Vector2(_dstX, _dstY);
            set
            {
                _dstX = value.X;
                _dstY = value.Y;
            }
        }

        public Vector3 Src3D
        {
            get => new Vector3(_srcX, _srcY, _srcZ);
            set
            {
                _srcX = value.X;
                _srcY = value.Y;
                _srcZ = value.Z;
            }
        }

        public Vector3 Dst3D
        {
            get => new Vector3(_dstX, _dstY, _dstZ);
            set
            {
                _dstX = value.X;
                _dstY = value.Y;
                _dstZ = value.Z;
            }
        }

        public double Length()
        {
            return Vector2.Distance(Src, Dst);
        }

        public double Length3D()
        {
            return Vector3.Distance(Src3D, Dst3D);
        }

        public double Angle()
        {
            // Heading from Src to Dst in degrees within [-180, 180], e.g. (0,0) to (0,5) gives 90.
            return Math.Atan2(Dst.Y - Src.Y, Dst.X - Src.X) / Math.PI * 180;
        }

        public LineSegment Reverse()
        {
            // Uses the 3D endpoints, so Z is carried over into the reversed copy.
            return new LineSegment(Dst3D, Src3D);
        }
    }
}
