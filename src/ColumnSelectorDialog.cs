/*
 * Builds a fixed-size, themed modal dialog that shows each available name in a checked list, ticks
 * in advance the names found in the current selection, and reports the ticked names through
 * SelectedColumns. The OK and Cancel buttons only set DialogResult, so the caller checks that
 * result before it reads the selection.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GarsaLor
{
    /// <summary>
    /// Lets the user tick which custom properties become extra BOM columns. SelectedColumns keeps the
    /// order of the available list.
    /// </summary>
    internal sealed class ColumnSelectorDialog : Form
    {
        /// <summary>
        /// The list's check states are the only record of what is ticked.
        /// </summary>
        private readonly CheckedListBox _list;

        /// <summary>
        /// Built again on each read from CheckedItems, so it gives a new list that matches the
        /// ticks at that moment. The cast holds because only strings are added.
        /// </summary>
        public List<string> SelectedColumns => _list.CheckedItems.Cast<string>().ToList();

        public ColumnSelectorDialog(IList<string> available, IList<string> selected)
        {
            Text = "Columnas de propiedades";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(14, 15, 23);
            ClientSize = new Size(340, 420);
            AlredexFormTheme.TryApplyWindowIcon(this);

            var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(8, 9, 15) };
            header.Paint += (s, e) => AlredexFormTheme.PaintHeader(e.Graphics, header.ClientRectangle, "Marca las propiedades que se muestran como columnas.");

            _list = new CheckedListBox
            {
                Location = new Point(14, 72),
                Size = new Size(312, 286),
                CheckOnClick = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(20, 22, 36),
                ForeColor = Color.FromArgb(228, 230, 244),
                Font = new Font("Segoe UI", 9f)
            };
            // Matching ignores case, so a selected "Material" ticks an available "MATERIAL". A
            // null list counts as empty, and selected names that are not available are dropped.
            var chosen = new HashSet<string>(selected ?? new List<string>(), System.StringComparer.OrdinalIgnoreCase);
            foreach (string name in available ?? new List<string>())
                _list.Items.Add(name, chosen.Contains(name));

            var font = new Font("Segoe UI", 9f, FontStyle.Bold);
            var btnOk = AlredexFormTheme.CreateActionButton("Aplicar", 126, 372, 96, 32, Color.FromArgb(16, 36, 34), Color.FromArgb(0, 180, 160), font);
            btnOk.DialogResult = DialogResult.OK;
            var btnCancel = AlredexFormTheme.CreateActionButton("Cancelar", 230, 372, 96, 32, Color.FromArgb(20, 22, 36), Color.FromArgb(122, 162, 247), font);
            btnCancel.DialogResult = DialogResult.Cancel;

            // The list starts at y 72, just below the 60-pixel docked header, so the header does
            // not cover it.
            Controls.AddRange(new Control[] { _list, btnOk, btnCancel, header });
            // Enter and Escape then press OK and Cancel, which closes the dialog with that
            // button's DialogResult.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }
}
