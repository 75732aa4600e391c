/*
 * Provides the quote history dialog, the A/B scenario dialog and the analysis runner for the cost
 * estimator form. Both dialogs read their persisted lists from
 * AlredexSettings.Current.CostEstimator and write back by capturing the whole current UI settings,
 * swapping in the edited list and saving. RunAnalysis captures a model snapshot and estimates it
 * off the UI thread, storing both in _lastSnapshot and _currentResult. Scenario totals are
 * recomputed from that cached snapshot only, and ApplySearchFilter turns _currentResult into the
 * visible rows. The scenario dialog therefore gives empty totals until an analysis has succeeded.
 */
#region

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

#endregion

namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste : Form
    {
        /// <summary>
        /// Builds a modal dialog in code on each call; the using block disposes it and all its
        /// child controls once ShowDialog returns.
        /// </summary>
        private void ShowQuoteHistoryDialog()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Historial de presupuestos";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.ClientSize = new Size(980, 560);
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.BackColor = ClrBg;
                dlg.ForeColor = ClrTextPrim;
                dlg.Font = FntNormal;

                var lblTitle = new Label
                {
                    Text = "Historial por cliente y proyecto",
                    Location = new Point(18, 16),
                    Size = new Size(360, 22),
                    ForeColor = ClrTextPrim,
                    BackColor = Color.Transparent,
                    Font = FntSectionTitle
                };
                var lblHint = new Label
                {
                    Text = "Guarda snapshots comerciales del presupuesto actual, filtra por cliente o proyecto y recupera una version anterior.",
                    Location = new Point(18, 40),
                    Size = new Size(940, 32),
                    ForeColor = ClrTextSec,
                    BackColor = Color.Transparent,
                    Font = FntSmall
                };

                var lblCustomer = MakeLabel("Cliente", 18, 86);
                lblCustomer.Size = new Size(64, 18);
                var txtCustomer = MakeTextInput(180);
                txtCustomer.Location = new Point(18, 106);
                txtCustomer.Size = new Size(240, 28);

                var lblProject = MakeLabel("Proyecto", 274, 86);
                lblProject.Size = new Size(64, 18);
                var txtProject = MakeTextInput(180);
                txtProject.Location = new Point(274, 106);
                txtProject.Size = new Size(260, 28);

                var lblStatus = MakeLabel("Estado", 550, 86);
                lblStatus.Size = new Size(64, 18);
                var cbStatus = MakeCommercialStatusCombo();
                cbStatus.DropDownStyle = ComboBoxStyle.DropDownList;
                cbStatus.Location = new Point(550, 106);
                cbStatus.Size = new Size(160, 28);
                cbStatus.Items.Insert(0, "Todos");
                // Selecting index 0 happens before SelectedIndexChanged is wired, so it does not
                // trigger refresh; the first fill comes from the explicit refresh call at the end.
                cbStatus.SelectedIndex = 0;

                var lblCounts = new Label
                {
                    Location = new Point(726, 108),
                    Size = new Size(232, 24),
                    ForeColor = ClrTextSec,
                    BackColor = Color.Transparent,
                    Font = FntSmall,
                    TextAlign = ContentAlignment.MiddleRight
                };

                var grid = new DataGridView
                {
                    Location = new Point(18, 146),
                    Size = new Size(940, 344),
                    BackgroundColor = ClrCardAlt,
                    GridColor = ClrBorder,
                    BorderStyle = BorderStyle.None,
                    RowHeadersVisible = false,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AllowUserToResizeRows = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = false,
                    Font = FntSmall,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                    ColumnHeadersHeight = 34,
                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                    EnableHeadersVisualStyles = false
                };
                grid.RowTemplate.Height = 28;
                grid.ColumnHeadersDefaultCellStyle.BackColor = ClrCard;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = ClrTextSec;
                grid.ColumnHeadersDefaultCellStyle.Font = FntSmallBold;
                grid.DefaultCellStyle.BackColor = ClrCardAlt;
                grid.DefaultCellStyle.ForeColor = ClrTextPrim;
                grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(28, 32, 52);
                grid.DefaultCellStyle.SelectionForeColor = ClrTextPrim;
                grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(18, 20, 32);
                grid.AlternatingRowsDefaultCellStyle.ForeColor = ClrTextPrim;
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Guardado", FillWeight = 18, SortMode = DataGridViewColumnSortMode.NotSortable });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Presupuesto", FillWeight = 16, SortMode = DataGridViewColumnSortMode.NotSortable });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Cliente", FillWeight = 18, SortMode = DataGridViewColumnSortMode.NotSortable });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Proyecto", FillWeight = 18, SortMode = DataGridViewColumnSortMode.NotSortable });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Estado", FillWeight = 12, SortMode = DataGridViewColumnSortMode.NotSortable });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Lote", FillWeight = 8, SortMode = DataGridViewColumnSortMode.NotSortable });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total", FillWeight = 12, SortMode = DataGridViewColumnSortMode.NotSortable });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Config.", FillWeight = 10, SortMode = DataGridViewColumnSortMode.NotSortable });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Origen", FillWeight = 8, SortMode = DataGridViewColumnSortMode.NotSortable });

                var btnSaveNew = MakeButton("Guardar actual", 126, 32,
                    Color.FromArgb(10, 24, 18), ClrGreen);
                btnSaveNew.Location = new Point(18, 510);
                var btnLoad = MakeButton("Cargar seleccionado", 152, 32,
                    ClrCardAlt, ClrBlue);
                btnLoad.Location = new Point(152, 510);
                var btnDelete = MakeButton("Eliminar", 96, 32,
                    Color.FromArgb(36, 17, 20), ClrRed);
                btnDelete.Location = new Point(314, 510);
                var btnClose = MakeButton("Cerrar", 96, 32,
                    ClrCard, ClrTextSec);
                btnClose.Location = new Point(862, 510);

                dlg.Controls.Add(lblTitle);
                dlg.Controls.Add(lblHint);
                dlg.Controls.Add(lblCustomer);
                dlg.Controls.Add(txtCustomer);
                dlg.Controls.Add(lblProject);
                dlg.Controls.Add(txtProject);
                dlg.Controls.Add(lblStatus);
                dlg.Controls.Add(cbStatus);
                dlg.Controls.Add(lblCounts);
                dlg.Controls.Add(grid);
                dlg.Controls.Add(btnSaveNew);
                dlg.Controls.Add(btnLoad);
                dlg.Controls.Add(btnDelete);
                dlg.Controls.Add(btnClose);

                // Rebuilds the grid from persisted settings each time rather than from a cached
                // list, so saves and deletes made by the buttons show up as soon as it runs.
                Action refresh = () =>
                {
                    // Entries are sorted newest first by parsed SavedAt, and the grid order
                    // follows this list because every column is NotSortable.
                    var items = CloneQuoteHistory((AlredexSettings.Current.CostEstimator ?? new CostEstimatorSettings()).QuoteHistory)
                        .OrderByDescending(h => ParseSavedTimestamp(h.SavedAt))
                        .ToList();
                    var customerTerm = NormalizeSearchTerm(txtCustomer.Text);
                    var projectTerm = NormalizeSearchTerm(txtProject.Text);
                    var statusTerm = cbStatus.SelectedItem != null ? cbStatus.SelectedItem.ToString() : "Todos";
                    var filtered = items
                        .Where(h => ContainsNormalized(h.CustomerName, customerTerm))
                        .Where(h => ContainsNormalized(h.ProjectName, projectTerm))
                        .Where(h => string.Equals(statusTerm, "Todos", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals((h.Status ?? "").Trim(), statusTerm, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    grid.Rows.Clear();
                    foreach (var entry in filtered)
                    {
                        // Empty text fields show "-" and an empty ExportKind shows "Manual", so a
                        // blank cell never appears in the grid.
                        var rowIndex = grid.Rows.Add(
                            ParseSavedTimestamp(entry.SavedAt).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                            string.IsNullOrWhiteSpace(entry.QuoteNumber) ? "-" : entry.QuoteNumber,
                            string.IsNullOrWhiteSpace(entry.CustomerName) ? "-" : entry.CustomerName,
                            string.IsNullOrWhiteSpace(entry.ProjectName) ? "-" : entry.ProjectName,
                            string.IsNullOrWhiteSpace(entry.Status) ? "-" : entry.Status,
                            entry.LotQuantity.ToString(CultureInfo.InvariantCulture),
                            FormatMoney(entry.FinalTotal),
                            string.IsNullOrWhiteSpace(entry.ConfigName) ? "-" : entry.ConfigName,
                            string.IsNullOrWhiteSpace(entry.ExportKind) ? "Manual" : entry.ExportKind
                        );
                        // The row keeps the entry object in Tag, and the Load and Delete handlers
                        // read it back from the current row.
                        grid.Rows[rowIndex].Tag = entry;
                    }

                    // Counts only the fixed states listed here, taken from the filtered list. For
                    // example, filtered statuses "Oficial", "oficial " and "Borrador" give
                    // "Borrador: 1  |  Oficial: 2  |  Enviado: 0 ..."; any status outside this
                    // list is shown in the grid but counted nowhere.
                    var counters = new[] { "Borrador", "Oficial", "Enviado", "Aprobado", "Rechazado", "Vencido" };
                    lblCounts.Text = string.Join("  |  ", counters.Select(state => state + ": " +
                        filtered.Count(h => string.Equals((h.Status ?? "").Trim(), state, StringComparison.OrdinalIgnoreCase)).ToString(CultureInfo.InvariantCulture)));
                };

                txtCustomer.TextChanged += (s, e) => refresh();
                txtProject.TextChanged += (s, e) => refresh();
                cbStatus.SelectedIndexChanged += (s, e) => refresh();

                btnSaveNew.Click += (s, e) =>
                {
                    // Saves the current estimator state as a "Manual" entry, then refreshes so the
                    // new row appears at the top of the list.
                    AppendCurrentQuoteHistory("Manual", false);
                    refresh();
                    AlredexToast.Show(dlg, "Snapshot comercial guardado en historial.", ToastType.Success, 3000);
                };
                btnLoad.Click += (s, e) =>
                {
                    // CurrentRow can be null when the filter leaves the grid empty; the Tag cast
                    // then yields null and the warning path runs.
                    var entry = grid.CurrentRow != null ? grid.CurrentRow.Tag as CostQuoteHistoryEntrySettings : null;
                    if (entry == null)
                    {
                        AlredexToast.Show(dlg, "Selecciona un presupuesto del historial para cargarlo.", ToastType.Warning, 3000);
                        return;
                    }
                    // The entry is applied to the main form before the dialog closes, and OK is
                    // returned to the caller of ShowDialog.
                    ApplyHistoryEntryToUi(entry);
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                btnDelete.Click += (s, e) =>
                {
                    var entry = grid.CurrentRow != null ? grid.CurrentRow.Tag as CostQuoteHistoryEntrySettings : null;
                    if (entry == null)
                    {
                        AlredexToast.Show(dlg, "Selecciona una fila del historial para eliminarla.", ToastType.Warning, 3000);
                        return;
                    }
                    // Starts from the whole current UI state, so saving after a delete also
                    // persists any unsaved edits in the main form, not just the shortened history.
                    var settings = CaptureSettingsFromUi();
                    // Keeps an entry if either SavedAt or QuoteNumber differs (case-insensitively,
                    // null read as empty). Every entry that matches the selected one on both
                    // fields is therefore removed, including duplicates.
                    settings.QuoteHistory = CloneQuoteHistory(settings.QuoteHistory)
                        .Where(h => !string.Equals(h.SavedAt ?? "", entry.SavedAt ?? "", StringComparison.OrdinalIgnoreCase) ||
                                    !string.Equals(h.QuoteNumber ?? "", entry.QuoteNumber ?? "", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    AlredexSettings.Current.CostEstimator = settings;
                    AlredexSettings.Save();
                    refresh();
                };
                btnClose.Click += (s, e) =>
                {
                    dlg.DialogResult = DialogResult.Cancel;
                    dlg.Close();
                };

                // Fills the grid and counters once before the dialog is shown, because no handler
                // fires during setup.
                refresh();
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Builds a scenario from the current main-form controls. Defaults fill blanks: name
        /// "Escenario", status "Borrador" and quantity breaks "1,5,10,50".
        /// </summary>
        private CostQuoteScenarioSettings BuildCurrentScenario(string key, string fallbackName)
        {
            return new CostQuoteScenarioSettings
            {
                Key = key ?? "",
                Name = string.IsNullOrWhiteSpace(fallbackName) ? "Escenario" : fallbackName,
                LotQuantity = ResolveCurrentLotQuantity(),
                DiscountPercent = (double)_numQuoteDiscountPercent.Value,
                TaxPercent = (double)_numQuoteTaxPercent.Value,
                Status = _cbQuoteStatus.SelectedItem != null ? (_cbQuoteStatus.SelectedItem.ToString() ?? "Borrador") : "Borrador",
                DeliveryLeadTime = (_txtQuoteDeliveryLeadTime.Text ?? "").Trim(),
                PaymentTerms = (_txtQuotePaymentTerms.Text ?? "").Trim(),
                QuantityBreaksCsv = string.IsNullOrWhiteSpace(_txtQuoteQuantityBreaks.Text) ? "1,5,10,50" : (_txtQuoteQuantityBreaks.Text ?? "").Trim()
            };
        }

        private CostQuoteScenarioSettings ResolveStoredScenario(string key)
        {
            var settings = AlredexSettings.Current.CostEstimator ?? new CostEstimatorSettings();
            var scenarios = CloneQuoteScenarios(settings.QuoteScenarios);
            // Keys are matched trimmed and case-insensitively, so " b" finds "B". With no stored
            // match it falls back to the current UI values under the name "Escenario B" or
            // "Escenario A".
            return scenarios.FirstOrDefault(s => string.Equals((s.Key ?? "").Trim(), (key ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                ?? BuildCurrentScenario(key, string.Equals(key, "B", StringComparison.OrdinalIgnoreCase) ? "Escenario B" : "Escenario A");
        }

        /// <summary>
        /// Pushes a scenario into the main form's commercial controls and refreshes the summaries;
        /// a null scenario leaves the form untouched.
        /// </summary>
        private void ApplyScenarioToUi(CostQuoteScenarioSettings scenario)
        {
            if (scenario == null)
                return;

            // The lot quantity is clamped to at least 1, so a stored 0 or a negative value loads
            // as 1.
            SetNumericValue(_numLotQuantity, Math.Max(1, scenario.LotQuantity));
            SetNumericValue(_numQuoteDiscountPercent, scenario.DiscountPercent);
            SetNumericValue(_numQuoteTaxPercent, scenario.TaxPercent);
            _txtQuoteDeliveryLeadTime.Text = scenario.DeliveryLeadTime ?? "";
            _txtQuotePaymentTerms.Text = scenario.PaymentTerms ?? "";
            _txtQuoteQuantityBreaks.Text = string.IsNullOrWhiteSpace(scenario.QuantityBreaksCsv) ? "1,5,10,50" : scenario.QuantityBreaksCsv;
            if (_cbQuoteStatus.Items.Count > 0)
            {
                // Looks up the status text in the combo's own items; an unknown status falls back
                // to the first item instead of leaving the selection unchanged.
                var statusIndex = _cbQuoteStatus.Items.IndexOf(string.IsNullOrWhiteSpace(scenario.Status) ? "Borrador" : scenario.Status.Trim());
                _cbQuoteStatus.SelectedIndex = statusIndex >= 0 ? statusIndex : 0;
            }
            UpdateCommercialSummary();
            UpdateTierSummary();
            // Analysis is rerun only after a first successful run, because before that there is no
            // result for the new lot quantity or terms to update.
            if (_hasAnalyzed)
                RunAnalysis();
        }

        /// <summary>
        /// Returns totals for a scenario without touching the form. lotQuantity comes back at least
        /// 1 even when no snapshot exists, and a null scenario uses the current lot quantity and
        /// the UI's commercial terms.
        /// </summary>
        private CommercialTotals CalculateScenarioTotals(CostQuoteScenarioSettings scenario, out int lotQuantity)
        {
            lotQuantity = Math.Max(1, scenario != null ? scenario.LotQuantity : ResolveCurrentLotQuantity());
            // With no cached snapshot (no analysis yet, or the last one failed) a default
            // CommercialTotals is returned instead of estimating.
            if (_lastSnapshot == null)
                return new CommercialTotals();

            // Settings are cloned for the scenario's lot quantity and then overwritten with its
            // commercial terms, so the main form's own discount and tax are not used for the
            // scenario.
            var settings = CloneSettingsForTier(CaptureSettingsFromUi(), lotQuantity);
            if (scenario != null)
            {
                settings.QuoteDiscountPercent = scenario.DiscountPercent;
                settings.QuoteTaxPercent = scenario.TaxPercent;
                settings.QuoteStatus = string.IsNullOrWhiteSpace(scenario.Status) ? "Borrador" : scenario.Status;
                settings.QuoteDeliveryLeadTime = scenario.DeliveryLeadTime ?? "";
                settings.QuotePaymentTerms = scenario.PaymentTerms ?? "";
                settings.QuoteQuantityBreaksCsv = string.IsNullOrWhiteSpace(scenario.QuantityBreaksCsv) ? "1,5,10,50" : scenario.QuantityBreaksCsv;
            }

            // Runs the estimate synchronously on the calling thread against the cached snapshot;
            // the model is not read again.
            var result = _engine.EstimateFromSnapshot(_lastSnapshot, settings);
            return CalculateCommercialTotals(result.Rows, settings.QuoteDiscountPercent, settings.QuoteTaxPercent);
        }

        private void ShowQuoteScenariosDialog()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Escenarios A/B";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.ClientSize = new Size(948, 516);
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.BackColor = ClrBg;
                dlg.ForeColor = ClrTextPrim;
                dlg.Font = FntNormal;

                var lblTitle = new Label
                {
                    Text = "Escenarios A/B de cotizacion",
                    Location = new Point(18, 16),
                    Size = new Size(300, 22),
                    ForeColor = ClrTextPrim,
                    BackColor = Color.Transparent,
                    Font = FntSectionTitle
                };
                var lblHint = new Label
                {
                    Text = "Compara dos escenarios comerciales sobre el snapshot actual sin volver a leer SolidWorks. Puedes guardar los presets y aplicar A o B al estimador.",
                    Location = new Point(18, 40),
                    Size = new Size(912, 32),
                    ForeColor = ClrTextSec,
                    BackColor = Color.Transparent,
                    Font = FntSmall
                };

                // Editor A sits at x = 18 and editor B at x = 492, each with its own accent
                // colour. The stored or fallback scenarios below fill them.
                ScenarioEditorState editorA = BuildScenarioEditor("A", 18, ClrCyan);
                ScenarioEditorState editorB = BuildScenarioEditor("B", 492, ClrViolet);
                var scenarioA = ResolveStoredScenario("A");
                var scenarioB = ResolveStoredScenario("B");

                // Copies lot, discount, tax and status into an editor. A missing status becomes
                // "Borrador", and unknown text falls back to the first item.
                Action<ScenarioEditorState, CostQuoteScenarioSettings> applyScenarioToEditor = (editor, scenario) =>
                {
                    if (editor == null || scenario == null)
                        return;
                    SetNumericValue(editor.LotBox, Math.Max(1, scenario.LotQuantity));
                    SetNumericValue(editor.DiscountBox, scenario.DiscountPercent);
                    SetNumericValue(editor.TaxBox, scenario.TaxPercent);
                    if (editor.StatusBox.Items.Count > 0)
                    {
                        var idx = editor.StatusBox.Items.IndexOf(string.IsNullOrWhiteSpace(scenario.Status) ? "Borrador" : scenario.Status.Trim());
                        editor.StatusBox.SelectedIndex = idx >= 0 ? idx : 0;
                    }
                };

                // Starts from the stored (or current-UI) scenario, so fields the editor does not
                // expose, such as delivery time, payment terms and quantity breaks, are carried
                // over unchanged.
                Func<ScenarioEditorState, CostQuoteScenarioSettings> readScenarioFromEditor = editor =>
                {
                    var current = ResolveStoredScenario(editor.Key);
                    current.Name = editor.NameBox.Text.Trim();
                    if (string.IsNullOrWhiteSpace(current.Name))
                        current.Name = string.Equals(editor.Key, "B", StringComparison.OrdinalIgnoreCase) ? "Escenario B" : "Escenario A";
                    // The decimal lot value is cast to int and clamped, so the scenario quantity
                    // is never below 1.
                    current.LotQuantity = Math.Max(1, (int)editor.LotBox.Value);
                    current.DiscountPercent = (double)editor.DiscountBox.Value;
                    current.TaxPercent = (double)editor.TaxBox.Value;
                    current.Status = editor.StatusBox.SelectedItem != null ? editor.StatusBox.SelectedItem.ToString() : "Borrador";
                    return current;
                };

                // Initial values are set before the ValueChanged handlers are attached, so loading
                // the editors does not trigger any estimate.
                applyScenarioToEditor(editorA, scenarioA);
                applyScenarioToEditor(editorB, scenarioB);

                // Any change in either editor recomputes both sides, so the two summaries always
                // reflect the same snapshot. Each call runs a full synchronous estimate per
                // scenario.
                EventHandler updateHandler = (s, e) =>
                {
                    UpdateScenarioSummaryBox(editorA, CalculateScenarioTotals(readScenarioFromEditor(editorA), out _));
                    UpdateScenarioSummaryBox(editorB, CalculateScenarioTotals(readScenarioFromEditor(editorB), out _));
                    UpdateScenarioForecastBox(editorA, readScenarioFromEditor(editorA));
                    UpdateScenarioForecastBox(editorB, readScenarioFromEditor(editorB));
                };
                foreach (var editor in new[] { editorA, editorB })
                {
                    editor.LotBox.ValueChanged += updateHandler;
                    editor.DiscountBox.ValueChanged += updateHandler;
                    editor.TaxBox.ValueChanged += updateHandler;
                    editor.StatusBox.SelectedIndexChanged += updateHandler;
                }

                var btnSaveScenarios = MakeButton("Guardar escenarios", 148, 32,
                    Color.FromArgb(10, 24, 18), ClrGreen);
                btnSaveScenarios.Location = new Point(18, 470);
                var btnApplyA = MakeButton("Aplicar A", 104, 32,
                    ClrCardAlt, ClrCyan);
                btnApplyA.Location = new Point(626, 470);
                var btnApplyB = MakeButton("Aplicar B", 104, 32,
                    ClrCardAlt, ClrViolet);
                btnApplyB.Location = new Point(740, 470);
                var btnClose = MakeButton("Cerrar", 96, 32,
                    ClrCard, ClrTextSec);
                btnClose.Location = new Point(834, 470);

                // Persists exactly two scenarios, A then B, replacing whatever list was stored;
                // the rest of the saved settings comes from the current UI.
                btnSaveScenarios.Click += (s, e) =>
                {
                    var settings = CaptureSettingsFromUi();
                    settings.QuoteScenarios = new List<CostQuoteScenarioSettings>
                    {
                        readScenarioFromEditor(editorA),
                        readScenarioFromEditor(editorB)
                    };
                    AlredexSettings.Current.CostEstimator = settings;
                    AlredexSettings.Save();
                    AlredexToast.Show(dlg, "Escenarios comerciales guardados.", ToastType.Success, 3000);
                };
                // Applying a scenario writes its values into the main form, which may rerun the
                // analysis, then closes the dialog with OK without saving the presets.
                btnApplyA.Click += (s, e) =>
                {
                    var scenario = readScenarioFromEditor(editorA);
                    ApplyScenarioToUi(scenario);
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                btnApplyB.Click += (s, e) =>
                {
                    var scenario = readScenarioFromEditor(editorB);
                    ApplyScenarioToUi(scenario);
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                btnClose.Click += (s, e) =>
                {
                    dlg.DialogResult = DialogResult.Cancel;
                    dlg.Close();
                };

                dlg.Controls.Add(lblTitle);
                dlg.Controls.Add(lblHint);
                dlg.Controls.Add(btnSaveScenarios);
                dlg.Controls.Add(btnApplyA);
                dlg.Controls.Add(btnApplyB);
                dlg.Controls.Add(btnClose);
                // Each editor's controls live in a container reached through NameBox.Parent;
                // adding that container to the dialog shows the whole editor.
                dlg.Controls.Add(editorA.NameBox.Parent);
                dlg.Controls.Add(editorB.NameBox.Parent);
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Trims and upper-cases with invariant rules; null becomes an empty string. For example "
        /// ab " becomes "AB".
        /// </summary>
        private static string NormalizeOverrideKey(string value)
        {
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        // ── Runner con reporte de progreso ────────────────────────────
        private async void RunAnalysis()
        {
            // The _computing flag stops a second run from starting while one is in progress.
            // Because the method is async void, callers cannot await it, and it returns at its
            // first await.
            if (_computing) return;
            _computing = true;
            _btnAnalyze.Enabled = false;
            _grid.Enabled = false;
            _lblStatus.Text = "Leyendo modelo y preparando snapshot del lote...";
            Cursor = Cursors.WaitCursor;

            try
            {
                // Capturar settings en el UI thread antes de ceder
                var settings     = CaptureSettingsFromUi();
                // Uses the configuration chosen in the combo, or the model's active configuration
                // when nothing is selected.
                var targetConfig = _cbConfig.SelectedItem != null ? _cbConfig.SelectedItem.ToString() : GetActiveConfigurationName(_model);

                // Ceder control al loop de mensajes
                await Task.Yield();

                // The snapshot is captured on the UI thread after the yield; only the estimate
                // below is moved to the thread pool.
                var snapshot = _engine.CaptureSnapshot(_model, targetConfig, settings);
                _lastSnapshot = snapshot;

                // The suffix makes the unit word plural: 1 gives "1 unidad", 5 gives "5 unidades".
                _lblStatus.Text = string.Format(CultureInfo.InvariantCulture,
                    "Calculando costes del lote ({0} unidad{1})...",
                    settings.LotQuantity,
                    settings.LotQuantity == 1 ? "" : "es");

                // The estimate runs on a background thread, and the await resumes on the UI thread
                // so the controls below can be updated.
                _currentResult = await Task.Run(() => _engine.EstimateFromSnapshot(snapshot, settings));

                // The form may have been closed while the estimate ran; in that case no results
                // are applied.
                if (IsDisposed) return;

                _lastAnalyzedConfig = _currentResult.SourceConfig;
                _hasAnalyzed        = true;

                // Settings are saved only after a successful estimate, and before the grid is
                // rebuilt from the new result.
                SaveSettingsFromUi(false);
                ApplySearchFilter();
                UpdateTierSummary();
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "EstimadorCoste.RunAnalysis", "RunAnalysis");
                // Clearing both the result and the snapshot makes later scenario totals come back
                // empty instead of using stale data.
                _currentResult = null;
                _lastSnapshot  = null;
                _viewRows.Clear();
                FillGrid(_viewRows);
                UpdateSummary();
                UpdateTierSummary();
                _lblStatus.Text = "No se pudo completar el analisis.";
                AlredexToast.Show(this, "Error al calcular costes: " + ex.Message, ToastType.Error, 3000);
            }
            finally
            {
                // Runs on success, failure and the early return, so the analyse button, the grid
                // and the cursor are always restored.
                _computing          = false;
                _btnAnalyze.Enabled = true;
                _grid.Enabled       = true;
                Cursor              = Cursors.Default;
                UpdateExportButtonsState();
                UpdateStatusFromVisibleRows();
            }
        }

        // ── Filtro de búsqueda ────────────────────────────────────────
        private void ApplySearchFilter()
        {
            // With no result, every view is cleared, so the grid and summaries never show rows
            // from an earlier analysis.
            if (_currentResult == null)
            {
                _viewRows.Clear();
                FillGrid(_viewRows);
                UpdateSummary();
                UpdateCommercialSummary();
                UpdateStatusFromVisibleRows();
                return;
            }

            // While the placeholder is showing, its text is not used as a search term.
            var term = _searchPlaceholderActive ? "" : NormalizeSearchTerm(_txtSearch.Text);

            IEnumerable<CostEstimatorRow> rows = _currentResult.Rows ?? Enumerable.Empty<CostEstimatorRow>();
            // Grouping takes precedence over the subassembly toggle: grouped rows always exclude
            // assemblies, whatever the toggle says.
            if (_tglGroupRepeated.Checked)
            {
                rows = BuildGroupedRows(rows);
            }
            else if (!_tglIncludeSubassemblies.Checked)
            {
                rows = rows.Where(r => !r.IsAssembly);
            }

            // The search is applied after grouping, so it matches grouped rows rather than the
            // individual source rows.
            if (!string.IsNullOrWhiteSpace(term))
                rows = rows.Where(r => RowMatchesSearch(r, term));

            // _viewRows is refilled in place, and the grid and every summary are refreshed from
            // that same list.
            _viewRows.Clear();
            _viewRows.AddRange(rows);
            FillGrid(_viewRows);
            UpdateSummary();
            UpdateCommercialSummary();
            UpdateTierSummary();
            UpdateStatusFromVisibleRows();
            UpdateExportButtonsState();
        }

        private IEnumerable<CostEstimatorRow> BuildGroupedRows(IEnumerable<CostEstimatorRow> rows)
        {
            // Null rows and assemblies are dropped before grouping, so only parts are grouped.
            var source = (rows ?? Enumerable.Empty<CostEstimatorRow>())
                .Where(r => r != null && !r.IsAssembly)
                .ToList();
            // An empty input returns the empty filtered list as it is.
            if (source.Count == 0)
                return source;

            var grouped = new List<CostEstimatorRow>();
            // Rows are grouped by their built key with ordinal comparison, so keys that differ
            // only in case form separate groups. Each group gets a 1-based index in order of first
            // appearance; for example, three distinct keys give indices 1, 2 and 3.
            foreach (var group in source.GroupBy(BuildGroupedRowKey, StringComparer.Ordinal))
                grouped.Add(CreateGroupedRow(grouped.Count + 1, group));
            return grouped;
        }
    }
}
