using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace GarsaLor
{
    /// <summary>Shared look of the tool windows: icon, header band, action buttons and card borders.</summary>
    internal static class AlredexFormTheme
    {
        private static readonly Color HeaderBack = Color.FromArgb(8, 9, 15);
        private static readonly Color Accent = Color.FromArgb(0, 210, 215);
        private static readonly Font FntBrand = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
        private static readonly Font FntSub = new Font("Segoe UI", 8.5f);

        /// <summary>Uses the add-in's icon file beside the DLL when it is there; a missing or bad file leaves the default icon.</summary>
        public static void TryApplyWindowIcon(Form form)
        {
            try
            {
                string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string file = Path.Combine(folder ?? "", "AlredexToolsIcon.ico");
                if (form != null && File.Exists(file)) form.Icon = new Icon(file);
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Theme", "TryApplyWindowIcon");
            }
        }

        /// <summary>Paints the header band: the brand name, the subtitle under it and an accent line at the bottom.</summary>
        public static void PaintHeader(Graphics g, Rectangle r, string subtitle)
        {
            if (g == null || r.Width <= 0 || r.Height <= 0) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var bg = new LinearGradientBrush(r, HeaderBack, Color.FromArgb(16, 18, 30), LinearGradientMode.Horizontal))
                g.FillRectangle(bg, r);
            using (var bar = new SolidBrush(Accent))
                g.FillRectangle(bar, r.X, r.Bottom - 2, r.Width, 2);
            int top = r.Y + Math.Max(4, (r.Height - 40) / 2);
            TextRenderer.DrawText(g, "ALREDEX TOOLS", FntBrand, new Point(r.X + 18, top), Accent);
            TextRenderer.DrawText(g, subtitle ?? "", FntSub, new Rectangle(r.X + 18, top + 22, Math.Max(0, r.Width - 36), 18),
                Color.FromArgb(150, 158, 196), TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        }

        public static Button CreateActionButton(string text, int x, int y, int w, int h, Color back, Color accent, Font font)
        {
            return new AlredexModernButton
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = back,
                AccentColor = accent,
                ForeColor = Color.FromArgb(228, 230, 244),
                Font = font,
                Cursor = Cursors.Hand
            };
        }

        public static void DrawCardBorder(Rectangle r, Graphics g)
        {
            if (g == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Color.FromArgb(35, 38, 58)))
                g.DrawRoundedRect(pen, new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), 8);
        }
    }
}
