/*
 * Shows a modal dialog that previews a list of paths before they are copied and hands the chosen
 * text back to the caller. The constructor builds the whole layout by hand and ends with
 * RefreshPreview. RefreshPreview asks the supplied provider for paths and drops blank entries and
 * case-insensitive duplicates. The optional toggle runs the provider again through RefreshPreview
 * whenever it changes. After the dialog closes with OK, the caller reads SelectedRoutesText and
 * IncludeInternals; the Copy button closes the dialog only when the preview holds non-blank text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GarsaLor
{
    internal sealed class FormCopiarRutaConfirm : Form
    {
        /// <summary>
        /// Called with the current IncludeInternals value each time the preview is rebuilt; a null
        /// result is treated as an empty list.
        /// </summary>
        private readonly Func<bool, IReadOnlyList<string>> _pathsProvider;
        private readonly bool _showIncludeInternals;
        /// <summary>
        /// Created even when it is hidden, so RefreshPreview and IncludeInternals can read it
        /// without a null check.
        /// </summary>
        private readonly AlredexToggleChip _tglIncludeInternals;
        private readonly TextBox _txtPreview;
        private readonly Label _lblCount;
        private readonly AlredexModernButton _btnCopy;

        /// <summary>
        /// Holds the trimmed preview text captured when Copy is clicked; before that it holds the
        /// newline-joined list from the last refresh, and Cancel leaves that value in place, so
        /// check DialogResult first.
        /// </summary>
        public string SelectedRoutesText
        {
            get { return _selectedRoutesText; }
        }

        /// <summary>
        /// Returns false whenever the toggle was not offered, so the provider never receives true
        /// for a hidden option.
        /// </summary>
        public bool IncludeInternals
        {
            get { return _showIncludeInternals && _tglIncludeInternals.Checked; }
        }

        private string _selectedRoutesText = string.Empty;

        public FormCopiarRutaConfirm(Func<bool, IReadOnlyList<string>> pathsProvider, bool showIncludeInternals)
        {
            _pathsProvider = pathsProvider ?? throw new ArgumentNullException("pathsProvider");
            _showIncludeInternals = showIncludeInternals;

            Text = "Copiar Ruta";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(14, 15, 23);
            ClientSize = new Size(590, 412);

            AlredexFormTheme.TryApplyWindowIcon(this);

            Panel root = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(14, 15, 23),
                Padding = new Padding(18, 10, 5, 12)
            };

            Controls.Add(root);

            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 74,
                BackColor = Color.FromArgb(8, 9, 15)
            };

            // Uses the constructor argument, so the header subtitle matches whether the internals
            // option is shown.
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                AlredexFormTheme.PaintHeader(e.Graphics, ((Panel)s).ClientRectangle, showIncludeInternals
                    ? "Selecciona si deseas incluir tambien los componentes internos."
                    : "Confirma las rutas que se copiaran al portapapeles.");
            };

            Controls.Add(header);

            // Width available inside root's padding: 590 - 18 - 5 = 567, used to size the preview
            // and right-align the buttons.
            int rootClientW = ClientSize.Width - root.Padding.Left - root.Padding.Right;
            int contentY = 8;

            // Positioned from the initial contentY of 8, so it sits at y 30, below the section
            // title at y 8.
            _tglIncludeInternals = new AlredexToggleChip
            {
                Location = new Point(12, contentY + 22),
                Size = new Size(112, 20),
                Text = "Incluir internos",
                TextColor = Color.FromArgb(228, 230, 244),
                CheckedTextColor = Color.FromArgb(236, 247, 245),
                FillColor = Color.FromArgb(12, 30, 30),
                FillHoverColor = Color.FromArgb(0, 72, 66),
                FillCheckedColor = Color.FromArgb(0, 82, 74),
                BorderColor = Color.FromArgb(42, 90, 86),
                AccentColor = Color.FromArgb(0, 180, 160),
                Visible = showIncludeInternals
            };

            // Each toggle change calls the provider again with the new IncludeInternals value and
            // rebuilds the preview, the count and the Copy button state.
            _tglIncludeInternals.CheckedChanged += delegate { RefreshPreview(); };
            root.Controls.Add(_tglIncludeInternals);

            if (showIncludeInternals)
            {
                Label lblIncludeTitle = new Label
                {
                    AutoSize = false,
                    Location = new Point(12, contentY),
                    Size = new Size(rootClientW - 12, 18),
                    ForeColor = Color.FromArgb(0, 210, 215),
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold, GraphicsUnit.Point),
                    Text = "Opciones de copia"
                };

                root.Controls.Add(lblIncludeTitle);

                // Starts 14 pixels right of the toggle (12 + 112 + 14 = 138) and takes the
                // remaining 567 - 138 = 429 pixels of width.
                Label lblIncludeBody = new Label
                {
                    AutoSize = false,
                    Location = new Point(_tglIncludeInternals.Right + 14, _tglIncludeInternals.Top + 1),
                    Size = new Size(rootClientW - (_tglIncludeInternals.Right + 14), 18),
                    ForeColor = Color.FromArgb(120, 132, 170),
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Regular, GraphicsUnit.Point),
                    Text = "Copia tambien piezas y subensamblajes contenidos, sin duplicados."
                };

                root.Controls.Add(lblIncludeBody);

                // Moves the preview below the toggle: 30 + 20 + 12 = 62 instead of the default 8.
                contentY = _tglIncludeInternals.Bottom + 12;
            }

            // Height left below the header and inside root's vertical padding: 412 - 74 - 10 - 12
            // = 316.
            int clientH = ClientSize.Height - header.Height - root.Padding.Top - root.Padding.Bottom;
            int previewX = 0;
            int previewY = contentY;
            int previewW = rootClientW;
            // Reserves 46 pixels under the preview for the count label and buttons; with the
            // toggle shown this gives 316 - 62 - 46 = 208, without it 262.
            int previewH = clientH - contentY - 46;

            // With the current sizes neither case falls below this floor.
            if (previewH < 180) previewH = 180;

            Panel previewHost = new Panel
            {
                Location = new Point(previewX, previewY),
                Size = new Size(previewW, previewH),
                BackColor = Color.FromArgb(15, 18, 29)
            };

            // Draws a rounded background, a border and a 3-pixel accent bar down the left edge,
            // inset 10 pixels from top and bottom but never shorter than 18.
            previewHost.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                Panel panel = (Panel)s;
                Rectangle r = panel.ClientRectangle;

                using (SolidBrush bg = new SolidBrush(Color.FromArgb(15, 18, 29)))
                {
                    g.FillRoundedRect(bg, new Rectangle(0, 0, r.Width - 1, r.Height - 1), 8);
                }

                using (Pen border = new Pen(Color.FromArgb(34, 40, 64)))
                {
                    g.DrawRoundedRect(border, new Rectangle(0, 0, r.Width - 1, r.Height - 1), 8);
                }

                using (SolidBrush accent = new SolidBrush(Color.FromArgb(0, 180, 160)))
                {
                    g.FillRoundedRect(accent, new Rectangle(0, 10, 3, Math.Max(18, r.Height - 20)), 2);
                }
            };

            root.Controls.Add(previewHost);

            // Read-only, so the user cannot edit the text that Copy returns; inset 14 by 16 inside
            // the host so it stays clear of the rounded border and accent bar.
            _txtPreview = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(15, 18, 29),
                ForeColor = Color.FromArgb(220, 224, 242),
                Font = new Font("Consolas", 9f, FontStyle.Regular, GraphicsUnit.Point),
                Location = new Point(14, 16),
                Size = new Size(previewW - 28, previewH - 30),
                TabStop = false
            };

            previewHost.Controls.Add(_txtPreview);

            // With the toggle shown this is 62 + 208 + 10 = 280, so the 34-pixel buttons end at
            // 314, inside the 316 available.
            int bottomY = previewHost.Bottom + 10;

            _lblCount = new Label
            {
                AutoSize = false,
                Location = new Point(12, bottomY + 8),
                Size = new Size(260, 18),
                ForeColor = Color.FromArgb(0, 210, 215),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold, GraphicsUnit.Point),
                Text = string.Empty
            };

            root.Controls.Add(_lblCount);

            // Placed at 567 - 176 = 391 and ending at 475, which leaves an 8-pixel gap before
            // Cancel at 483.
            _btnCopy = new AlredexModernButton
            {
                Text = "Copiar",
                AccentColor = Color.FromArgb(0, 180, 160),
                BackColor = Color.FromArgb(16, 36, 34),
                ForeColor = Color.FromArgb(230, 245, 242),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point),
                Location = new Point(rootClientW - 176, bottomY),
                Size = new Size(84, 34),
                Cursor = Cursors.Hand
            };

            _btnCopy.Click += delegate
            {
                // Reads the text back from the preview box and trims surrounding whitespace.
                _selectedRoutesText = _txtPreview.Text != null ? _txtPreview.Text.Trim() : string.Empty;

                // Blank text leaves the dialog open with no result set.
                if (string.IsNullOrWhiteSpace(_selectedRoutesText))
                {
                    return;
                }

                DialogResult = DialogResult.OK;
                Close();
            };

            root.Controls.Add(_btnCopy);

            AlredexModernButton btnCancel = new AlredexModernButton
            {
                Text = "Cancelar",
                AccentColor = Color.FromArgb(122, 162, 247),
                BackColor = Color.FromArgb(20, 22, 36),
                ForeColor = Color.FromArgb(200, 210, 234),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point),
                Location = new Point(rootClientW - 84, bottomY),
                Size = new Size(84, 34),
                Cursor = Cursors.Hand
            };

            btnCancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            root.Controls.Add(btnCancel);

            // Enter maps to Copy and Escape to Cancel.
            AcceptButton = _btnCopy;
            CancelButton = btnCancel;

            // Must run last, because it writes to the preview box, the count label and the Copy
            // button, and all three must already exist.
            RefreshPreview();
        }

        private void RefreshPreview()
        {
            IReadOnlyList<string> paths = _pathsProvider(IncludeInternals) ?? Array.Empty<string>();

            // Example: "A.sldprt", "a.SLDPRT", a blank entry and "B" give two lines, "A.sldprt"
            // then "B"; Distinct keeps the first spelling it meets and the original order.
            List<string> distinctPaths = paths
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            _selectedRoutesText = string.Join(Environment.NewLine, distinctPaths);
            // The placeholder message goes only into the text box; _selectedRoutesText stays empty
            // and Copy is disabled in that case.
            _txtPreview.Text = distinctPaths.Count == 0
                ? "No se encontraron rutas validas para copiar."
                : _selectedRoutesText;

            // Clears any selection and puts the caret at the start after the text is replaced.
            _txtPreview.SelectionStart = 0;
            _txtPreview.SelectionLength = 0;
            // Zero also takes the plural wording.
            _lblCount.Text = distinctPaths.Count == 1
                ? "1 ruta lista para copiar"
                : distinctPaths.Count.ToString() + " rutas listas para copiar";
            _btnCopy.Enabled = distinctPaths.Count > 0;
        }
    }
}
