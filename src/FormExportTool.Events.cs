/*
 * Handles the export form's events and the helpers those events use. A background worker reports
 * progress and completion. Those reports change progressBar and lblStatus, and the panel paint
 * handler draws both of them on the bottom panel. InitializeRuntimeEnhancements builds a status
 * bar with a quick-search box, a next-match button, a clear button and a report button. Quick
 * search dims the rows of lvExport that don't match and moves the selection through the matches
 * using _searchCursor. Run results in _lastRunReport are read under _resultsLock and saved as CSV
 * or JSON. The radio buttons for source, naming and output either reload the list through
 * CargarDocumento or switch related controls on and off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GarsaLor
{
    public partial class FormExportTool : Form
    {
        /// <summary>
        /// Fires when the worker reports progress and keeps the status text and metrics in step
        /// with it.
        /// </summary>
        private void Worker_ProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            // Clamps the percentage to the range 0..Maximum, because ProgressBar.Value throws
            // outside its range. With Maximum 100, a report of 120 becomes 100 and a report of -5
            // becomes 0.
            int safeProgress = Math.Min(Math.Max(e.ProgressPercentage, 0), progressBar.Maximum);
            progressBar.Value = safeProgress;
            // A null UserState gives the plain text "-> ".
            SetStatus("-> " + e.UserState?.ToString());
            // The visible bar is drawn by PanelBottomProgress_Paint from progressBar.Value and
            // lblStatus.Text, so the panel has to be redrawn after either one changes.
            if (panelBottomProgress != null) panelBottomProgress.Invalidate(); // redibuja barra animada
            UpdateQueueMetrics();
        }

        /// <summary>
        /// Returns the form to idle, stamps the end time and builds one of three summaries:
        /// cancelled, failed or completed.
        /// </summary>
        private void Worker_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            SetUIExportando(false);
            // GuardarReporteJson writes this value as endedAt.
            _runEndedAt = DateTime.Now;
            // A cancelled run shows _processed out of _totalItems, since not every item was
            // reached.
            if (e.Cancelled) SetStatus($"Proceso cancelado. Item(s): {_processed}/{_totalItems} | OK: {_okCount} | Error: {_errorCount} | Omitido: {_skipCount}");
            else if (e.Error != null) SetStatus("Error global: " + e.Error.Message);
            else
            {
                string done = $"Completado. Item(s): {_totalItems} | OK: {_okCount} | Error: {_errorCount} | Omitido: {_skipCount}";
                // Counts are appended only when non-zero, for example "... | Omitido: 0 |
                // Renombrados: 2".
                if (_renamedCount > 0) done += $" | Renombrados: {_renamedCount}";
                if (_overwriteCandidates > 0) done += $" | Sobrescritos: {_overwriteCandidates}";
                SetStatus(done);
                // Preferences are saved only after a successful run. Any exception from saving is
                // swallowed, so the completion message stays on screen.
                try { GuardarPreferenciasExportTool(); } catch { }
            }
            // Reset after the summary is set. While progressBar is hidden, the paint handler draws
            // an empty bar in any case.
            progressBar.Value = 0;
            if (panelBottomProgress != null) panelBottomProgress.Invalidate();
            UpdateQueueMetrics();
            // Runs last so the report button reflects the rows that this run left behind.
            UpdateReportButtonState();
        }

        /// <summary>
        /// The worker thread also calls this, so it must cope with being off the UI thread.
        /// </summary>
        private void SetStatus(string msg)
        {
            // Off the UI thread, this calls SetStatus again through Invoke so the label is set on
            // the UI thread, and the caller waits until that is done.
            if (lblStatus.InvokeRequired) lblStatus.Invoke(new Action<string>(SetStatus), msg);
            else lblStatus.Text = msg;
            // The bottom panel paints lblStatus.Text itself, so it must be redrawn after every
            // status change.
            if (panelBottomProgress != null) panelBottomProgress.Invalidate();
        }

        /// <summary>
        /// Switches the controls between the running and idle states. True disables loading, the
        /// left panel and search, and enables Cancel.
        /// </summary>
        private void SetUIExportando(bool exportando)
        {
            btnCargar.Enabled = !exportando;
            // When idle, Start needs at least one checked row.
            btnIniciar.Enabled = !exportando && lvExport.Items.Cast<ListViewItem>().Any(i => i.Checked);
            btnCancelar.Enabled = exportando;
            progressBar.Visible = exportando;
            // Disabling the panel also disables every control inside it.
            panelLeft.Enabled = !exportando;
            
            if (panelBottomProgress != null) panelBottomProgress.Invalidate();
            // The search and report controls are null until InitializeRuntimeEnhancements runs, so
            // each one is checked before use.
            if (_txtBuscar != null) _txtBuscar.Enabled = !exportando;
            if (_btnBuscarSiguiente != null) _btnBuscarSiguiente.Enabled = !exportando;
            if (_btnLimpiarBusqueda != null) _btnLimpiarBusqueda.Enabled = !exportando;
            // The report can be exported only when idle and when the last run left rows.
            if (_btnExportarReporte != null) _btnExportarReporte.Enabled = !exportando && HasReportRows();
        }

        private bool HasReportRows()
        {
            // The worker fills _lastRunReport, so its count is read under the same lock.
            lock (_resultsLock) return _lastRunReport.Count > 0;
        }

        private void UpdateReportButtonState()
        {
            if (_btnExportarReporte == null) return;
            // This reads the worker's own IsBusy; a null worker counts as idle.
            _btnExportarReporte.Enabled = (_worker == null || !_worker.IsBusy) && HasReportRows();
        }

        /// <summary>
        /// Counts all rows and the checked rows, then sets the Start button and the metrics label
        /// from those counts.
        /// </summary>
        private void UpdateQueueMetrics()
        {
            int total = lvExport.Items.Count;
            int checkedCount = lvExport.Items.Cast<ListViewItem>().Count(i => i.Checked);
            // Skipped during bulk check changes and while the worker is busy, so Start is not
            // re-enabled in the middle of an export.
            if (!_suppressItemEvents && (_worker == null || !_worker.IsBusy))
                btnIniciar.Enabled = total > 0 && checkedCount > 0;
            if (_lblQueueMetrics != null)
            {
                string query = _txtBuscar?.Text?.Trim() ?? string.Empty;
                // With a query the label adds a match count, for example "Total: 10 | Marcados: 4
                // | Coincidencias: 3". With an empty query that part is left out.
                int visible = string.IsNullOrWhiteSpace(query) ? total : ContarCoincidencias(query);
                _lblQueueMetrics.Text = $"Total: {total} | Marcados: {checkedCount}" +
                    (string.IsNullOrWhiteSpace(query) ? string.Empty : $" | Coincidencias: {visible}");
            }
        }

        // ── Runtime enhancements: inicializa búsqueda + export report ───────────
        private void InitializeRuntimeEnhancements()
        {
            // _txtBuscar is created first and serves as the marker, so calling this again does
            // nothing.
            if (_txtBuscar != null) return; // ya inicializado

            _txtBuscar = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(16, 19, 30),
                ForeColor = Color.FromArgb(210, 214, 232),
                Font = new Font("Segoe UI", 8f),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Size = new Size(190, 22)
            };
            WinApiHelper.SetPlaceholder(_txtBuscar, "Buscar en lista...");
            // Any edit sets _searchCursor back to -1, so the next search starts at row 0. Rows are
            // then recoloured and the counts refreshed.
            _txtBuscar.TextChanged += (_, _) => { _searchCursor = -1; ApplyQuickSearchVisual(); UpdateQueueMetrics(); };
            _txtBuscar.KeyDown += (_, e) =>
            {
                // Enter jumps to the next match. SuppressKeyPress stops the box from processing
                // the key any further.
                if (e.KeyCode == Keys.Return) { BuscarSiguienteCoincidencia(); e.Handled = true; e.SuppressKeyPress = true; }
            };

            _btnBuscarSiguiente = CreateStatusButton("Ir");
            _btnBuscarSiguiente.Click += (_, _) => BuscarSiguienteCoincidencia();

            _btnLimpiarBusqueda = CreateStatusButton("X");
            // Emptying the text raises TextChanged, which resets the cursor and restores normal
            // colours on every row.
            _btnLimpiarBusqueda.Click += (_, _) => { if (_txtBuscar != null) { _txtBuscar.Text = string.Empty; _txtBuscar.Focus(); } };

            _btnExportarReporte = CreateStatusButton("Reporte");
            // Wider than the factory's 42 px. LayoutRuntimeStatusControls uses the same 92.
            _btnExportarReporte.Width = 92;
            _btnExportarReporte.Click += BtnExportarReporte_Click;

            _lblQueueMetrics = new Label
            {
                ForeColor = Color.FromArgb(108, 114, 152),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "Total: 0 | Marcados: 0"
            };
            panelStatusBar.Controls.Add(_lblQueueMetrics);
            panelStatusBar.Controls.Add(_txtBuscar);
            panelStatusBar.Controls.Add(_btnBuscarSiguiente);
            panelStatusBar.Controls.Add(_btnLimpiarBusqueda);
            panelStatusBar.Controls.Add(_btnExportarReporte);
            // Positions are computed from the panel's right edge, so they are recomputed whenever
            // the panel resizes.
            panelStatusBar.Resize += (_, _) => LayoutRuntimeStatusControls();
            // Lays out the controls and sets the button state once now, without waiting for a
            // resize.
            LayoutRuntimeStatusControls();
            UpdateReportButtonState();
        }

        /// <summary>
        /// Factory for the flat status-bar buttons. Callers set the width and handlers afterwards.
        /// TabStop false keeps the buttons out of the tab order.
        /// </summary>
        private Button CreateStatusButton(string text)
        {
            var btn = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(20, 24, 36),
                ForeColor = Color.FromArgb(172, 180, 218),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Height = 24,
                Width = 42,
                TabStop = false,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = Color.FromArgb(48, 52, 74);
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 34, 52);
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(16, 20, 32);
            return btn;
        }

        /// <summary>
        /// Places the controls from right to left with 4 px gaps: report (92), clear (30), next
        /// (42), then the search box (190). The label sits top-left. With a panel 800 px wide:
        /// report at x=700, clear at 666, next at 620, box at 426; maxX is 418 and the label width
        /// is min(320, 410) = 320.
        /// </summary>
        private void LayoutRuntimeStatusControls()
        {
            // Returns until the runtime controls exist. The other three are created together with
            // _txtBuscar, which is why the null-forgiving operators below hold.
            if (_txtBuscar == null || panelStatusBar == null) return;
            int rightX = panelStatusBar.Width - 8;
            _btnExportarReporte!.SetBounds(rightX - 92, 19, 92, 24);
            rightX = _btnExportarReporte.Left - 4;
            _btnLimpiarBusqueda!.SetBounds(rightX - 30, 19, 30, 24);
            rightX = _btnLimpiarBusqueda.Left - 4;
            _btnBuscarSiguiente!.SetBounds(rightX - 42, 19, 42, 24);
            rightX = _btnBuscarSiguiente.Left - 4;
            _txtBuscar.SetBounds(rightX - 190, 20, 190, 22);
            int maxX = _txtBuscar.Left - 8;
            // maxX never goes below 120.
            if (maxX < 120) maxX = 120;
            int labelW = Math.Min(320, maxX - 8);
            // Label width stays within 120..320. If the box starts at x=50, then maxX becomes 120
            // and the label width becomes 120.
            if (labelW < 120) labelW = 120;
            _lblQueueMetrics!.SetBounds(8, 5, labelW, 16);
        }

        /// <summary>
        /// Draws the whole bottom panel by hand: background, top border, rounded track, gradient
        /// fill, status text and, while running, a percentage. progressBar and lblStatus only hold
        /// the state that is drawn here.
        /// </summary>
        private void PanelBottomProgress_Paint(object? sender, PaintEventArgs e)
        {
            if (panelBottomProgress == null || progressBar == null || lblStatus == null) return;

            var g = e.Graphics;
            var bounds = panelBottomProgress.ClientRectangle;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Color borderColor = Color.FromArgb(30, 33, 52);
            Color accent = Color.FromArgb(0, 210, 215);    // cian
            Color textColor = Color.FromArgb(110, 115, 155);

            // ── Fondo del panel ──
            using (var bg = new SolidBrush(Color.FromArgb(10, 11, 18)))
                g.FillRectangle(bg, bounds);

            // ── Borde superior sutil ──
            using (var borderPen = new Pen(borderColor))
                g.DrawLine(borderPen, 0, 0, bounds.Width, 0);

            // Datos de estado
            bool isBusy = progressBar.Visible;
            // Maximum is forced to at least 1 to avoid dividing by zero, and pct is capped at 1.
            int maximum = progressBar.Maximum > 0 ? progressBar.Maximum : 1;
            // isBusy is progressBar.Visible, which SetUIExportando sets. When idle the bar is
            // drawn empty. For example, Value 37 with Maximum 100 gives pct 0.37.
            int progress = isBusy ? Math.Max(0, progressBar.Value) : 0;
            float pct = Math.Min(1f, (float)progress / maximum);

            // ── Barra de progreso personalizada ──
            int barX = 20;
            int barH = 10;
            // Centred, then moved down 4 px to leave room for the status text drawn 16 px above
            // the bar.
            int barY = (bounds.Height - barH) / 2 + 4;
            // Keeps 160 px on the right for the percentage, with a minimum width of 120. A panel
            // 600 px wide gives barW 440.
            int barW = Math.Max(120, bounds.Width - 160);

            var barTrack = new Rectangle(barX, barY, barW, barH);

            // Track de fondo
            using (var track = new SolidBrush(Color.FromArgb(30, 33, 52)))
            using (var trackPath = CreateRoundedRectPath(barTrack, barH / 2))
                g.FillPath(track, trackPath);

            // Fill con gradiente
            int fillW = (int)(barW * pct);
            // Fills of 4 px or less are skipped. With barW 440, 1% gives 4 px and draws nothing,
            // while 2% gives 8 px and shows the fill.
            if (fillW > 4)
            {
                var fillRect = new Rectangle(barX, barY, fillW, barH);
                using var fillBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    fillRect,
                    Color.FromArgb( 0, 180, 160),
                    accent, 0f);
                using var fillPath = CreateRoundedRectPath(fillRect, barH / 2);
                g.FillPath(fillBrush, fillPath);

                // Brillo superior en la barra
                using var shine = new SolidBrush(Color.FromArgb(60, 255, 255, 255));
                // The shine covers the top half of the fill, starting half a bar height in and
                // ending half a bar height early. With fillW 100 it is 90 px wide, starting at
                // barX+5.
                g.FillRectangle(shine, barX + barH / 2, barY, Math.Max(0, fillW - barH), barH / 2);
            }

            // ── Texto de estado (izquierda, sobre la barra) ──
            string statusText = string.IsNullOrWhiteSpace(lblStatus.Text) ? "Listo." : lblStatus.Text;
            using (var statusFont = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (var textBrush = new SolidBrush(isBusy ? textColor : accent))
                g.DrawString(statusText, statusFont, textBrush, barX, barY - 16);

            // ── Porcentaje (derecha de la barra) ──
            if (isBusy)
            {
                using var pctFont = new Font("Segoe UI", 9f, FontStyle.Bold);
                using var pctBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(barX + barW + 8, barY - 6, 60, 18),
                    Color.FromArgb( 0, 180, 160), accent, 0f);
                using var sf = new System.Drawing.StringFormat { LineAlignment = System.Drawing.StringAlignment.Center };
                // The percentage is truncated, not rounded: pct 0.999 shows 99%.
                g.DrawString($"{(int)(pct * 100)}%", pctFont, pctBrush,
                    new RectangleF(barX + barW + 8, barY - 2, 60, 14), sf);
            }
        }

        // ── Busqueda rapida ────────────────────────────────────────────────────
        private void ApplyQuickSearchVisual()
        {
            // Recolours rows instead of hiding them. Matching rows get the normal colours and the
            // rest are dimmed. An empty query restores every row.
            string query = _txtBuscar?.Text?.Trim() ?? string.Empty;
            bool hasQuery = !string.IsNullOrWhiteSpace(query);
            // BeginUpdate batches the repaint, and the finally block makes sure EndUpdate runs
            // even if recolouring throws.
            lvExport.BeginUpdate();
            try
            {
                foreach (ListViewItem item in lvExport.Items)
                {
                    bool match = !hasQuery || MatchesQuickSearch(item, query);
                    item.BackColor = match ? RowColorNormal : RowColorDim;
                    item.ForeColor = match ? RowTextNormal : RowTextDim;
                }
            }
            finally { lvExport.EndUpdate(); }
        }

        /// <summary>
        /// Case-insensitive substring test over every subitem, including the first column. A null
        /// item or a blank query counts as a match.
        /// </summary>
        private bool MatchesQuickSearch(ListViewItem? item, string query)
        {
            if (item == null || string.IsNullOrWhiteSpace(query)) return true;
            // Empty subitems are skipped.
            foreach (ListViewItem.ListViewSubItem sub in item.SubItems)
                if (!string.IsNullOrEmpty(sub.Text) &&
                    sub.Text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private int ContarCoincidencias(string query)
        {
            // A blank query counts every row, matching the rule in MatchesQuickSearch.
            if (string.IsNullOrWhiteSpace(query)) return lvExport.Items.Count;
            int n = 0;
            foreach (ListViewItem rw in lvExport.Items) if (MatchesQuickSearch(rw, query)) n++;
            return n;
        }

        private void BuscarSiguienteCoincidencia()
        {
            string query = _txtBuscar?.Text?.Trim() ?? string.Empty;
            // Each early return leaves the selection and _searchCursor unchanged and only sets a
            // status message.
            if (string.IsNullOrWhiteSpace(query)) { SetStatus("Escribe un texto para buscar."); return; }
            int total = lvExport.Items.Count;
            if (total == 0) { SetStatus("La lista esta vacia."); return; }
            int matches = ContarCoincidencias(query);
            if (matches == 0) { SetStatus("Sin coincidencias para: " + query); return; }

            // Searches forward from the last match and wraps around. A cursor of -1 starts at
            // index 0. With 5 rows and the cursor at 3, rows are checked in the order 4, 0, 1, 2,
            // 3, so a single match is reselected on each press.
            int start = _searchCursor;
            for (int offset = 1; offset <= total; offset++)
            {
                // The modulo wraps the index back to row 0 past the end.
                int idx = (start + offset) % total;
                var item = lvExport.Items[idx];
                if (!MatchesQuickSearch(item, query)) continue;
                // Clears the previous selection so that only the match stays selected.
                lvExport.SelectedIndices.Clear();
                item.Selected = true; item.Focused = true;
                lvExport.EnsureVisible(idx);
                // Stores the row index, so the next press continues after this row.
                _searchCursor = idx;
                SetStatus($"Coincidencia: {item.Text}");
                return;
            }
        }

        private void BtnCargar_Click(object? sender, EventArgs e) => CargarDocumento();
        private void BtnIniciar_Click(object? sender, EventArgs e) => IniciarExportacion();
        /// <summary>
        /// Cancel only requests cancellation; the worker has to notice it, and the completion
        /// handler reports the cancelled state. The button is disabled at once so it can't be
        /// clicked again.
        /// </summary>
        private void BtnCancelar_Click(object? sender, EventArgs e)
        { _worker?.CancelAsync(); btnCancelar.Enabled = false; SetStatus("Cancelando..."); }
        /// <summary>
        /// ItemChecked work is suppressed during the bulk change, then the metrics are updated
        /// once.
        /// </summary>
        private void BtnSelTodos_Click(object? sender, EventArgs e)
        { _suppressItemEvents = true; foreach (ListViewItem item in lvExport.Items) item.Checked = true; _suppressItemEvents = false; UpdateQueueMetrics(); }
        /// <summary>
        /// Same bulk pattern as BtnSelTodos_Click, clearing every check.
        /// </summary>
        private void BtnNinguno_Click(object? sender, EventArgs e)
        { _suppressItemEvents = true; foreach (ListViewItem item in lvExport.Items) item.Checked = false; _suppressItemEvents = false; UpdateQueueMetrics(); }
        /// <summary>
        /// Opens Explorer on the folder in subitem 6. If that is blank, it uses the directory of
        /// the path in subitem 5.
        /// </summary>
        private void BtnAbrirUbi_Click(object? sender, EventArgs e)
        {
            if (lvExport.SelectedItems.Count == 0) return;
            var sel = lvExport.SelectedItems[0];
            string path = sel.SubItems[6].Text;
            if (string.IsNullOrWhiteSpace(path)) path = System.IO.Path.GetDirectoryName(sel.SubItems[5].Text);
            // Nothing opens unless the folder exists. The path is quoted so that spaces survive.
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) Process.Start("explorer.exe", $"\"{path}\"");
        }
        /// <summary>
        /// Returns at once during bulk changes, which update the metrics themselves.
        /// </summary>
        private void LvExport_ItemChecked(object? sender, ItemCheckedEventArgs e)
        { if (_suppressItemEvents) return; UpdateQueueMetrics(); }

        private void LvExport_ColumnClick(object? sender, ColumnClickEventArgs e)
        {
            // Clicking the same column again reverses the order. A different column starts
            // ascending.
            if (e.Column == _sortColumn) _sortOrder = _sortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            else { _sortColumn = e.Column; _sortOrder = SortOrder.Ascending; }
            lvExport.ListViewItemSorter = new ListViewSubItemComparer(_sortColumn, _sortOrder);
            lvExport.Sort();
            // The search colouring is reapplied after the reorder.
            ApplyQuickSearchVisual();
        }

        /// <summary>
        /// Makes sure by hand that only one of the three source radios stays checked. Unchecking
        /// the other buttons raises this handler with Checked false, and those calls return early.
        /// </summary>
        private void RdnOrigen_CheckedChanged(object? sender, EventArgs e)
        {
            if (sender is not RadioButton src || !src.Checked) return;
            if (!ReferenceEquals(src, rdnModeloActual) && rdnModeloActual != null && rdnModeloActual.Checked) rdnModeloActual.Checked = false;
            if (!ReferenceEquals(src, rdnCarpeta)        && rdnCarpeta != null        && rdnCarpeta.Checked)        rdnCarpeta.Checked = false;
            if (!ReferenceEquals(src, rdnDocsAbiertos)    && rdnDocsAbiertos != null    && rdnDocsAbiertos.Checked)    rdnDocsAbiertos.Checked = false;
            // The three option panels are left visible whichever source is chosen.
            if (panelCarpetaOpciones != null) panelCarpetaOpciones.Visible = true;  // siempre visible (tiene ubicacion)
            if (panelComponentes != null)     panelComponentes.Visible     = true;
            if (panelComponentesDA != null)   panelComponentesDA.Visible   = true;
            if (tabOrigenSource != null)
            {
                // The folder source maps to tab 1 and open documents to tab 2. Anything else,
                // meaning the current model, maps to tab 0.
                int targetTab = ReferenceEquals(src, rdnCarpeta) ? 1
                    : ReferenceEquals(src, rdnDocsAbiertos) ? 2 : 0;
                // Set only when different, so the tab change event is not raised for nothing.
                if (tabOrigenSource.SelectedIndex != targetTab) tabOrigenSource.SelectedIndex = targetTab;
            }
            UpdateSourceTabState();
            ActualizarVisibilidadFormatosPlano();
            // Every change of source reloads the list.
            CargarDocumento();
        }

        private void RdnComponentes_CheckedChanged(object? sender, EventArgs e)
        { if (((RadioButton)sender!).Checked && rdnModeloActual.Checked) CargarDocumento(); }

        private void RdnRuta_CheckedChanged(object? sender, EventArgs e)
        {
            // Only the custom output path enables the text box and its browse button.
            bool isCustom = rdnRutaPersonalizada.Checked;
            txtRutaSalida.Enabled = isCustom;
            btnBrowseSalida.Enabled = isCustom;
        }

        private void RdnNombre_CheckedChanged(object? sender, EventArgs e)
        { panelPropiedad.Visible = rdnPersonalizado.Checked; CargarDocumento(); }

        private void BtnBrowseCarpeta_Click(object? sender, EventArgs e)
        {
            using var dlg = new FolderBrowserDialog { Description = "Seleccionar carpeta con archivos SolidWorks" };
            // The dialog opens at the current folder if that folder exists.
            if (Directory.Exists(txtCarpeta.Text)) dlg.SelectedPath = txtCarpeta.Text;
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                txtCarpeta.Text = dlg.SelectedPath;
                // If the folder source was not already selected, this raises
                // RdnOrigen_CheckedChanged, which also calls CargarDocumento.
                rdnCarpeta.Checked = true;
                // The last folder is saved to settings. Failures are ignored, so the chosen folder
                // is still used.
                try { AlredexSettings.Current.ExportTool.LastSourceFolder = dlg.SelectedPath; AlredexSettings.Save(); } catch { }
                CargarDocumento();
            }
        }

        private void BtnBrowseSalida_Click(object? sender, EventArgs e)
        {
            using var dlg = new FolderBrowserDialog { Description = "Seleccionar carpeta de destino" };
            // The dialog opens at the current output folder if that folder exists.
            if (Directory.Exists(txtRutaSalida.Text)) dlg.SelectedPath = txtRutaSalida.Text;
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                txtRutaSalida.Text = dlg.SelectedPath;
                // Selecting the custom path raises RdnRuta_CheckedChanged, which enables the path
                // controls.
                rdnRutaPersonalizada.Checked = true;
                // Failures to save settings are ignored here as well.
                try { AlredexSettings.Current.ExportTool.LastOutputFolder = dlg.SelectedPath; AlredexSettings.Save(); } catch { }
            }
        }

        /// <summary>
        /// Edits subitem 4 in place, using a TextBox placed over its bounds inside the list view.
        /// Enter commits, Escape cancels, and losing focus commits.
        /// </summary>
        private void LvExport_DoubleClick(object? sender, EventArgs e)
        {
            if (lvExport.SelectedItems.Count == 0) return;
            var item = lvExport.SelectedItems[0];
            var subItem = item.SubItems[4];
            var bounds = subItem.Bounds;

            TextBox tb = new TextBox
            {
                Text = subItem.Text,
                Bounds = bounds,
                BackColor = Color.FromArgb(28, 31, 48),
                ForeColor = Color.FromArgb(228, 230, 244),
                BorderStyle = BorderStyle.FixedSingle
            };
            lvExport.Controls.Add(tb);
            tb.Focus();
            tb.SelectAll();

            // The flag makes the commit and the removal happen once only. Removing the box after
            // Enter or Escape can raise LostFocus, which then returns early.
            bool finished = false;
            Action commit = () =>
            {
                // The new name is sanitized, with the file name of subitem 0 (without extension)
                // passed as the second argument.
                string source = System.IO.Path.GetFileNameWithoutExtension(item.SubItems[0].Text);
                string corrected = SanitizarNombreArchivo(tb.Text, source);
                subItem.Text = corrected;
                // The ordinal comparison tells the user when sanitizing changed what they typed.
                if (!string.Equals(tb.Text, corrected, StringComparison.Ordinal))
                    SetStatus("Nombre ajustado para ser compatible con archivo.");
                UpdateQueueMetrics();
                ApplyQuickSearchVisual();
            };

            tb.KeyDown += (s, ke) =>
            {
                if (ke.KeyCode == Keys.Return || ke.KeyCode == Keys.Escape)
                {
                    finished = true;
                    if (ke.KeyCode == Keys.Return) commit();
                    // The Contains check avoids removing a box that is no longer in the list view.
                    if (lvExport.Controls.Contains(tb)) lvExport.Controls.Remove(tb);
                    tb.Dispose();
                    ke.Handled = true;
                    ke.SuppressKeyPress = true;
                }
            };
            tb.LostFocus += (s, le) =>
            {
                if (finished) return;
                finished = true;
                commit();
                if (lvExport.Controls.Contains(tb)) lvExport.Controls.Remove(tb);
                tb.Dispose();
            };
        }

        /// <summary>
        /// Copies the rows under the lock, so the lock is not held while the dialog is open or the
        /// file is written. An empty copy only shows a message.
        /// </summary>
        private void BtnExportarReporte_Click(object? sender, EventArgs e)
        {
            List<ExportReportRow> rows;
            lock (_resultsLock) rows = _lastRunReport.ToList();
            if (rows.Count == 0)
            {
                MessageBox.Show(this, "No hay datos de ejecucion para exportar.", "Export Tool",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dlg = new SaveFileDialog
            {
                Title = "Guardar reporte de exportacion",
                Filter = "Reporte CSV (*.csv)|*.csv|Reporte JSON (*.json)|*.json",
                FileName = "ExportReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv"
            };
            // The last report folder is used only if it still exists.
            if (!string.IsNullOrWhiteSpace(_lastReportDirectory) && Directory.Exists(_lastReportDirectory))
                dlg.InitialDirectory = _lastReportDirectory;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // The format follows the extension that was saved. Lowercasing makes ".JSON" count
                // as JSON, and any other extension is written as CSV.
                string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                if (ext == ".json") GuardarReporteJson(dlg.FileName, rows);
                else GuardarReporteCsv(dlg.FileName, rows);
                // The folder is remembered only after a successful write.
                _lastReportDirectory = Path.GetDirectoryName(dlg.FileName) ?? string.Empty;
                SetStatus("Reporte exportado: " + dlg.FileName);
            }
            catch (Exception ex)
            {
                // Failures go to telemetry and a message box, and nothing is rethrown.
                PluginTelemetry.ReportException(ex, "ExportTool", "BtnExportarReporte_Click");
                MessageBox.Show(this, "No se pudo guardar el reporte: " + ex.Message, "Export Tool",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes an 11-column file separated by semicolons, in the header's order, with every
        /// field quoted by EscapeCsv.
        /// </summary>
        private void GuardarReporteCsv(string path, List<ExportReportRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("FechaHora;ArchivoOrigen;Configuracion;NumeroPieza;Formato;Destino;Estado;Intentos;Detalle;CodigoError;CodigoAviso");
            foreach (ExportReportRow row in rows)
            {
                sb.AppendLine(string.Join(";", new[]
                {
                    EscapeCsv(row.Timestamp.ToString("yyyy-MM-dd HH:mm:ss")),
                    EscapeCsv(row.SourceFile), EscapeCsv(row.ConfigName), EscapeCsv(row.PartNumber),
                    EscapeCsv(row.FormatToken), EscapeCsv(row.DestinationPath), EscapeCsv(row.Status),
                    EscapeCsv(row.Attempts.ToString()), EscapeCsv(row.Detail),
                    EscapeCsv(row.ErrorCode.ToString()), EscapeCsv(row.WarningCode.ToString())
                }));
            }
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Builds the JSON text by hand. The summary comes from the form's current run counters,
        /// not from the rows passed in, and the rows follow the order of the snapshot.
        /// </summary>
        private void GuardarReporteJson(string path, List<ExportReportRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"generatedAt\": \"" + EscapeJson(DateTime.Now.ToString("O")) + "\",");
            sb.AppendLine("  \"startedAt\": \"" + EscapeJson(_runStartedAt.ToString("O")) + "\",");
            // An end time of DateTime.MinValue means no run has ended, and it is written as an
            // empty string.
            sb.AppendLine("  \"endedAt\": \"" + EscapeJson(_runEndedAt == DateTime.MinValue ? string.Empty : _runEndedAt.ToString("O")) + "\",");
            sb.AppendLine("  \"summary\": {");
            sb.AppendLine("    \"ok\": " + _okCount + ",");
            sb.AppendLine("    \"error\": " + _errorCount + ",");
            sb.AppendLine("    \"skipped\": " + _skipCount + ",");
            sb.AppendLine("    \"renamed\": " + _renamedCount + ",");
            sb.AppendLine("    \"overwriteCandidates\": " + _overwriteCandidates);
            sb.AppendLine("  },");
            sb.AppendLine("  \"rows\": [");
            for (int i = 0; i < rows.Count; i++)
            {
                ExportReportRow row = rows[i];
                sb.AppendLine("    {");
                sb.AppendLine("      \"timestamp\": \"" + EscapeJson(row.Timestamp.ToString("O")) + "\",");
                sb.AppendLine("      \"sourceFile\": \"" + EscapeJson(row.SourceFile) + "\",");
                sb.AppendLine("      \"configName\": \"" + EscapeJson(row.ConfigName) + "\",");
                sb.AppendLine("      \"partNumber\": \"" + EscapeJson(row.PartNumber) + "\",");
                sb.AppendLine("      \"format\": \"" + EscapeJson(row.FormatToken) + "\",");
                sb.AppendLine("      \"destination\": \"" + EscapeJson(row.DestinationPath) + "\",");
                sb.AppendLine("      \"status\": \"" + EscapeJson(row.Status) + "\",");
                sb.AppendLine("      \"attempts\": " + row.Attempts + ",");
                sb.AppendLine("      \"detail\": \"" + EscapeJson(row.Detail) + "\",");
                // The numeric codes are written without quotes, as JSON numbers.
                sb.AppendLine("      \"errorCode\": " + row.ErrorCode + ",");
                sb.AppendLine("      \"warningCode\": " + row.WarningCode);
                sb.Append("    }");
                // Commas go only between objects, so the last row has none.
                if (i < rows.Count - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Wraps every value in quotes and doubles the quotes inside it, so a"b becomes "a""b".
        /// Semicolons inside a quoted value are then kept as text. Null becomes "".
        /// </summary>
        private string EscapeCsv(string value)
        {
            if (value == null) return "\"\"";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Backslashes are replaced first so that later replacements are not escaped twice. For
        /// example, C:\a"b becomes C:\\a\"b. Null becomes an empty string, which callers wrap in
        /// quotes.
        /// </summary>
        private string EscapeJson(string value)
        {
            if (value == null) return string.Empty;
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }

        /// <summary>
        /// Disposes the designer components when disposing, then lets the base Form dispose its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
    }
}
