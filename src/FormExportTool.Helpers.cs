/*
 * Supplies the painting and control-building helpers behind the export form's dark UI, plus a few
 * small supporting types. LayoutHelper holds shared colors, a font and a back-reference to the
 * owning form, all public fields the caller must set before use. Its paint handlers draw borders
 * and header lines, and its factory methods build radios, checks and toolbar buttons with fixed
 * sizes. Its change handlers send source-tab and option changes to the form, which first updates
 * plan-format visibility and then reloads the document. A column comparer sorts list view rows,
 * WinApiHelper sets native placeholder text, and ViewDefinition carries per-view settings with
 * defaults.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace GarsaLor
{
    public partial class FormExportTool : System.Windows.Forms.Form
    {
        private sealed partial class ListViewSubItemComparer : System.Collections.IComparer
        {
            /// <summary>
            /// Sorts rows by the text of subitem _column, ignoring case under the current culture.
            /// Descending order flips the sign of the result, and arguments that are not
            /// ListViewItem compare as equal.
            /// </summary>
            public int Compare(object x, object y)
            {
                var a = x as ListViewItem;
                var b = y as ListViewItem;
                if (a == null || b == null) return 0;

                // A row too short for the column compares as an empty string. For example, sorting
                // on column 2 when a row has only subitems 0 and 1 puts that row among the blanks,
                // which come first in ascending order.
                string va = a.SubItems.Count > _column ? a.SubItems[_column].Text : string.Empty;
                string vb = b.SubItems.Count > _column ? b.SubItems[_column].Text : string.Empty;
                int result = string.Compare(va, vb, StringComparison.CurrentCultureIgnoreCase);
                return _order == SortOrder.Descending ? -result : result;
            }
        }
        /// <summary>
        /// The On* and Paint*Border members read controls through owner, so owner must be assigned
        /// before these handlers are attached.
        /// </summary>
        private sealed class LayoutHelper {
            public Color clrBorder;
            public Color clrTextSec;
            public Color clrCheck;
            public Font fontCheck;
            public FormExportTool owner;
            public Color clrTextPrim;
            public LayoutHelper() { }
            /// <summary>
            /// ClientRectangle.Right is exclusive, so Right - 1 places the line on the last visible
            /// pixel column.
            /// </summary>
            internal void PaintRightBorder(object s, PaintEventArgs pe)
                {
                    var p = (Panel)s;
                    var r = p.ClientRectangle;
                    using (var pen = new Pen(clrBorder))
                        pe.Graphics.DrawLine(pen, r.Right - 1, 0, r.Right - 1, r.Bottom);
                }
            /// <summary>
            /// Builds a fixed 220x20 panel at x 6 that draws itself on each paint. The accent and
            /// text are captured by the lambda, but clrTextSec and clrBorder are read at paint
            /// time, so later color changes still show.
            /// </summary>
            internal Panel CreateSectionHeader(string text, int top, Color accent)
            {
                var panel = new Panel
                {
                    Location = new Point(6, top), Size = new Size(220, 20),
                    BackColor = Color.Transparent
                };
                panel.Paint += (s2, pe2) =>
                {
                    var g = pe2.Graphics;
                    var r = ((Panel)s2).ClientRectangle;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    using (var dot = new SolidBrush(accent))
                        g.FillEllipse(dot, 0, r.Height / 2 - 3, 5, 5);
                    using (var font = new Font("Segoe UI", 8f, FontStyle.Bold))
                    using (var brush = new SolidBrush(clrTextSec))
                        g.DrawString(text, font, brush, 10f, 2f);
                    using (var font = new Font("Segoe UI", 8f, FontStyle.Bold))
                    {
                        // The text is drawn at x 10, so adding 14 leaves a 4-pixel gap after it.
                        // For example, text 60 wide ends at 70 and the rule starts at 74.
                        float lineStart = g.MeasureString(text, font).Width + 14f;
                        float middle = r.Height / 2f;
                        // The gradient runs from the border color at alpha 55 to fully transparent
                        // at the right edge, so the rule fades out.
                        using (var grad = new LinearGradientBrush(new PointF(lineStart, middle), new PointF(r.Width, middle),
                            Color.FromArgb(55, clrBorder), Color.Transparent))
                        using (var pen = new Pen(grad, 1f))
                            g.DrawLine(pen, lineStart, middle, r.Width, middle);
                    }
                };
                return panel;
            }
            /// <summary>
            /// Radios and checks share an 18-pixel height and a default width of 108, so rows of
            /// options line up.
            /// </summary>
            internal RadioButton CreateRadio(string text, int left, int top, int width = 108) => new RadioButton
                {
                    Text = text, Location = new Point(left, top), Size = new Size(width, 18),
                    ForeColor = clrCheck, Font = fontCheck,
                    BackColor = Color.Transparent
                };
            internal CheckBox CreateCheck(string text, int left, int top, int width = 108) => new CheckBox
                {
                    Text = text, Location = new Point(left, top), Size = new Size(width, 18),
                    ForeColor = clrCheck, Font = fontCheck,
                    BackColor = Color.Transparent
                };
            /// <summary>
            /// Keeps the mode radios in step with the tab: index 0 selects the current model, 1
            /// selects the folder, and any other index selects open documents.
            /// </summary>
            internal void OnTabOrigenChanged(object s, EventArgs ev) { if (owner.tabOrigenSource.SelectedIndex == 0) owner.rdnModeloActual.Checked = true; else if (owner.tabOrigenSource.SelectedIndex == 1) owner.rdnCarpeta.Checked = true; else owner.rdnDocsAbiertos.Checked = true; }
            /// <summary>
            /// DrawRectangle with a pen covers width + 1 pixels, so Width - 1 and Height - 1 keep
            /// the outline inside the panel.
            /// </summary>
            internal void PaintCarpetaOpcionesBorder(object s, PaintEventArgs pe) { using (var pen = new Pen(Color.FromArgb(38, 42, 62))) pe.Graphics.DrawRectangle(pen, 0, 0, owner.panelCarpetaOpciones.Width - 1, owner.panelCarpetaOpciones.Height - 1); }
            /// <summary>
            /// CheckedChanged fires on both the radio losing its check and the one gaining it.
            /// Testing Checked runs the refresh once per switch, and only while folder mode is
            /// active.
            /// </summary>
            internal void OnCarpetaOpcion1Changed(object s, EventArgs ev) { if (((RadioButton)s).Checked && owner.rdnCarpeta.Checked) { owner.ActualizarVisibilidadFormatosPlano(); owner.CargarDocumento(); } }
            internal void OnCarpetaOpcion2Changed(object s, EventArgs ev) { if (((RadioButton)s).Checked && owner.rdnCarpeta.Checked) { owner.ActualizarVisibilidadFormatosPlano(); owner.CargarDocumento(); } }
            internal void OnCarpetaOpcion3Changed(object s, EventArgs ev) { if (((RadioButton)s).Checked && owner.rdnCarpeta.Checked) { owner.ActualizarVisibilidadFormatosPlano(); owner.CargarDocumento(); } }
            internal void OnCarpetaOpcion4Changed(object s, EventArgs ev) { if (((RadioButton)s).Checked && owner.rdnCarpeta.Checked) { owner.ActualizarVisibilidadFormatosPlano(); owner.CargarDocumento(); } }
            internal void PaintSoloPlanosBorder(object s, PaintEventArgs pe) { using (var pen = new Pen(Color.FromArgb(38, 42, 62))) pe.Graphics.DrawRectangle(pen, 0, 0, owner._panelSoloPlanos.Width - 1, owner._panelSoloPlanos.Height - 1); }
            /// <summary>
            /// Unlike the radio handlers, this one refreshes on every change, whichever state the
            /// control has and whichever mode is selected.
            /// </summary>
            internal void OnSoloPlanosChanged(object s, EventArgs ev) { owner.ActualizarVisibilidadFormatosPlano(); owner.CargarDocumento(); }
            /// <summary>
            /// Same pattern as the folder options, gated on open-documents mode.
            /// </summary>
            internal void OnDocsAbiertosOpcion1Changed(object s, EventArgs ev) { if (((RadioButton)s).Checked && owner.rdnDocsAbiertos.Checked) { owner.ActualizarVisibilidadFormatosPlano(); owner.CargarDocumento(); } }
            internal void OnDocsAbiertosOpcion2Changed(object s, EventArgs ev) { if (((RadioButton)s).Checked && owner.rdnDocsAbiertos.Checked) { owner.ActualizarVisibilidadFormatosPlano(); owner.CargarDocumento(); } }
            internal void OnDocsAbiertosOpcion3Changed(object s, EventArgs ev) { if (((RadioButton)s).Checked && owner.rdnDocsAbiertos.Checked) { owner.ActualizarVisibilidadFormatosPlano(); owner.CargarDocumento(); } }
            internal void OnDocsAbiertosOpcion4Changed(object s, EventArgs ev) { if (((RadioButton)s).Checked && owner.rdnDocsAbiertos.Checked) { owner.ActualizarVisibilidadFormatosPlano(); owner.CargarDocumento(); } }
            internal void PaintFormatosModeloBorder(object s, PaintEventArgs pe) { using (var pen = new Pen(Color.FromArgb(38, 42, 62))) pe.Graphics.DrawRectangle(pen, 0, 0, owner.panelFormatosModelo.Width - 1, owner.panelFormatosModelo.Height - 1); }
            internal void PaintToolbarBorder(object s, PaintEventArgs pe) { using (var pen = new Pen(clrBorder)) pe.Graphics.DrawLine(pen, 0, owner.panelToolbar.Height - 1, owner.panelToolbar.Width, owner.panelToolbar.Height - 1); }
            /// <summary>
            /// Every toolbar button sits at y 4 at 118x40. The caller supplies x to place the
            /// buttons side by side.
            /// </summary>
            internal AlredexButton CreateToolbarButton(string icon, string main, string sub, Color accent, int x) => new AlredexButton
                {
                    IconText = icon, MainText = main, SubText = sub, AccentColor = accent,
                    BaseColor = Color.FromArgb(16, 18, 28), HoverColor = Color.FromArgb(24, 28, 44),
                    TextPrimary = clrTextPrim, TextSec = clrTextSec,
                    Location = new Point(x, 4), Size = new Size(118, 40)
                };
            /// <summary>
            /// Owner-draws a column header: a dark fill, a right-edge separator, bold text inset 4
            /// pixels with an ellipsis when it does not fit, and a faint teal bottom line.
            /// </summary>
            internal void DrawListHeader(object s, DrawListViewColumnHeaderEventArgs de)
            {
                de.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(14, 15, 24)), de.Bounds);
                using (var pen = new Pen(clrBorder))
                    de.Graphics.DrawLine(pen, de.Bounds.Right - 1, de.Bounds.Top, de.Bounds.Right - 1, de.Bounds.Bottom);
                TextRenderer.DrawText(de.Graphics, de.Header.Text, new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    new Rectangle(de.Bounds.X + 4, de.Bounds.Y + 1, de.Bounds.Width - 8, de.Bounds.Height - 2),
                    clrTextSec, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                using (var pen = new Pen(Color.FromArgb(40, 0, 210, 215), 1))
                    de.Graphics.DrawLine(pen, de.Bounds.Left, de.Bounds.Bottom - 1, de.Bounds.Right, de.Bounds.Bottom - 1);
            }
            internal void PaintStatusBarBorder(object s, PaintEventArgs pe) { using (var pen = new Pen(clrBorder)) pe.Graphics.DrawLine(pen, 0, 0, owner.panelStatusBar.Width, 0); }
        }
        /// <summary>
        /// Tells the export what to do when a target file already exists.
        /// </summary>
        private enum ExistingFilePolicy
        {
            AskBeforeOverwrite = 0,
            OverwriteAlways = 1,
            SkipExisting = 2
        }

        /// <summary>
        /// Tells the export which drawing sheets go into a PDF and whether they share one file or
        /// get one file per sheet.
        /// </summary>
        private enum PdfDrawingSheetMode
        {
            CurrentOrListed = 0,
            AllSheetsSinglePdf = 1,
            OnePdfPerSheet = 2
        }
    }

    internal static class WinApiHelper
    {
        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, [MarshalAs(UnmanagedType.LPWStr)] string lParam);

        /// <summary>
        /// EM_SETCUEBANNER needs a window handle. If the handle does not exist yet, the message is
        /// deferred to HandleCreated, and because that handler stays subscribed it is sent again
        /// whenever the handle is recreated.
        /// </summary>
        public static void SetPlaceholder(TextBox tb, string text)
        {
            // A wParam of 0 asks Windows to hide the cue text once the box has focus.
            if (tb.IsHandleCreated) SendMessage(tb.Handle, EM_SETCUEBANNER, 0, text);
            else tb.HandleCreated += (s, e) => SendMessage(((TextBox)s).Handle, EM_SETCUEBANNER, 0, text);
        }
    }

    /// <summary>
    /// Defaults to a scale of 1.0, position values of 0.5 and the same teal accent used elsewhere
    /// in the UI, so only changed values need to be set.
    /// </summary>
    internal sealed class ViewDefinition
    {
        public string Name { get; set; }
        public string SwViewName { get; set; }
        public bool Enabled { get; set; }
        public double Scale { get; set; } = 1.0;
        public string Icon { get; set; } = "[□]";
        public Color Accent { get; set; } = Color.FromArgb(0, 210, 215);
        public double PosX { get; set; } = 0.5;
        public double PosY { get; set; } = 0.5;
    }
}
