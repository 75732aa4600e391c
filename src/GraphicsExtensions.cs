/*
 * Extension methods that build a rounded path with FormGeneradorPlanos.RoundRect, then fill or
 * stroke it, and dispose of the path after each call.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GarsaLor
{
    /// <summary>Rounded rectangles for the owner-drawn controls and panels, on the drawing generator's outline.</summary>
    internal static class GraphicsExtensions
    {
        public static void FillRoundedRect(this Graphics g, Brush brush, Rectangle r, int radius)
        {
            // A rectangle with zero or negative width or height draws nothing and builds no path.
            if (r.Width <= 0 || r.Height <= 0) return;
            using (GraphicsPath p = FormGeneradorPlanos.RoundRect(r, radius)) g.FillPath(brush, p);
        }

        public static void DrawRoundedRect(this Graphics g, Pen pen, Rectangle r, int radius)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            using (GraphicsPath p = FormGeneradorPlanos.RoundRect(r, radius)) g.DrawPath(pen, p);
        }
    }
}
