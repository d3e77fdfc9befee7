// Stands in for the navigation host's drawing surface (ClumsyCore.DTools.Painter): it keeps the
// shapes drawn since the last Clear, for the host's view or a test to read.
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Threading.Tasks;
using ClumsyCore.Utilities;

namespace ClumsyCore.DTools
{
    public class Painter
    {
        public record Shape(string Kind, Color Color, float[] Values, string Text = null);

        private readonly List<Shape> _shapes = new();

        public List<Shape> Shapes
        {
            get { lock (_shapes) return new List<Shape>(_shapes); }
        }

        private void Add(Shape shape)
        {
            lock (_shapes) _shapes.Add(shape);
        }

        public void Clear()
        {
            lock (_shapes) _shapes.Clear();
        }

        /// <summary>Clears the painter once the given milliseconds have passed.</summary>
        public void Clear(int afterMs) => Task.Delay(afterMs).ContinueWith(_ => Clear());

        /// <summary>An image laid on the map with its centre at x, y and turned by th.</summary>
        public class Picture2D
        {
            public Bitmap bmp;
            public int width, height;
            public float x, y, th;
        }

        public void Add(Picture2D picture) => Add(new Shape("picture", Color.Empty, new[] { picture.x, picture.y, picture.th, picture.width, picture.height }));

        public void DrawLine(Color color, Vector2 src, Vector2 dst, bool startArrow = false, bool endArrow = false, int width = 1) =>
            DrawLine(color, src.X, src.Y, dst.X, dst.Y, startArrow, endArrow, width);

        public void DrawLine(Color color, LineSegment line, bool startArrow = false, bool endArrow = false, int width = 1) =>
            DrawLine(color, line.Src, line.Dst, startArrow, endArrow, width);

        public void DrawLine(Color color, float x1, float y1, float x2, float y2, bool startArrow = false, bool endArrow = false, int width = 1, bool dashed = false) =>
            Add(new Shape("line", color, new[] { x1, y1, x2, y2 }));

        public void DrawDot(Color color, Vector2 point, float size = 1) => DrawDot(color, point.X, point.Y, size);

        public void DrawDot(Color color, float x, float y, float size = 1) => Add(new Shape("dot", color, new[] { x, y, size }));

        public void DrawCircle(Color color, float x, float y, float radius, int width = 1) => Add(new Shape("circle", color, new[] { x, y, radius }));

        public void DrawText(Color color, string text, ClumsyCore.Utilities.Vector position) => DrawText(color, text, position.X, position.Y);

        public void DrawText(Color color, string text, float x, float y) => Add(new Shape("text", color, new[] { x, y }, text));
    }
}
