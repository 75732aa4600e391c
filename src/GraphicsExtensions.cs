using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GarsaLor
{
    /// <summary>Rounded rectangles for the owner-drawn controls and panels.</summary>
    internal static class GraphicsExtensions
    {
        /// <summary>
        /// The radius is capped at half the shorter side, and an empty rectangle or a zero radius
        /// gives a plain rectangle, as FormGeneradorPlanos.RoundRect does.
        /// </summary>
        private static GraphicsPath RoundedPath(Rectangle r, int radius)
        {
            int safe = Math.Max(0, Math.Min(radius, Math.Min(r.Width, r.Height) / 2));
            GraphicsPath p = new GraphicsPath();
            if (safe <= 0) { p.AddRectangle(r); return p; }
            int dia = safe * 2;
            p.AddArc(r.X, r.Y, dia, dia, 180, 90);
            p.AddArc(r.Right - dia, r.Y, dia, dia, 270, 90);
            p.AddArc(r.Right - dia, r.Bottom - dia, dia, dia, 0, 90);
            p.AddArc(r.X, r.Bottom - dia, dia, dia, 90, 90);
            p.CloseFigure();
            return p;
        }

        public static void FillRoundedRect(this Graphics g, Brush brush, Rectangle r, int radius)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            using (GraphicsPath p = RoundedPath(r, radius)) g.FillPath(brush, p);
        }

        public static void DrawRoundedRect(this Graphics g, Pen pen, Rectangle r, int radius)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            using (GraphicsPath p = RoundedPath(r, radius)) g.DrawPath(pen, p);
        }
    }
}
