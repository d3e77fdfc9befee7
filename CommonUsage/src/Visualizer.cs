/*
 * Forwards drawing calls to delegates supplied by the host. These cover lines with optional arrows
 * and width, text at a position, and a clear action. Nothing is drawn until the delegates are
 * assigned.
 */
using System;
using System.Drawing;
using System.Numerics;

using CommonUsage.Protocols.VDA5050.Objects;
using CommonUsage.Protocols.VDA5050.Messages;

using FundamentalLib;

namespace CommonUsage
{
    public class Visualizer
    {
        public Action<Color, Vector2, Vector2, bool, bool, int> LineAction;
        public Action<Color, string, Vector2> TextAction;

        public Action Clear;

        public void DrawLine(Color color, Vector2 src, Vector2 dst, bool startArrow = false, bool endArrow = false, int width = 1)
        {
            // The null-conditional invoke makes this call do nothing while LineAction is
            // unassigned.
            LineAction?.Invoke(color, src, dst, startArrow, endArrow, width);
        }

        public void DrawText(Color color, string text, Vector2 pos)
        {
            TextAction?.Invoke(color, text, pos);
        }
    }
}
