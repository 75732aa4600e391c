/*
 * Handles per-row manual overrides in the cost estimator: purchased-part unit prices and line
 * discounts, stored as a list of override entries in the saved estimator settings. Overrides are
 * found first by a row's component select ids and otherwise by file path plus config, or by file
 * name, part number and config when the row has no path. Entries that share a group key are found
 * and edited together. The edit flows capture settings from the UI, create or update the target
 * entries, drop entries that no longer hold a price or discount, save, and rerun the analysis. The
 * rest syncs grid selection to the SolidWorks source document, matches rows against search text
 * and opens the export dialogs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using AppColor = System.Drawing.Color;

namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste : Form
    {
        /// <summary>
        /// Returns the first stored override that really replaces the row's price: it must be
        /// marked purchased and have a unit price above zero. Matching entries without a price,
        /// such as discount-only entries, are skipped here, unlike in FindManualOverridesInList.
        /// </summary>
        CostManualRowOverrideSettings FindManualOverrideForRow(CostEstimatorRow row)
        {
            if (row == null) return null;

            CostEstimatorSettings settings = AlredexSettings.Current.CostEstimator ?? new CostEstimatorSettings();
            List<CostManualRowOverrideSettings> overrides = settings.ManualRowOverrides ?? new List<CostManualRowOverrideSettings>();
            // Row select ids are normalized, blanks dropped and duplicates removed, so each id is
            // compared once and with the same key form used for the stored entries.
            List<string> selectIds = (row.SelectIds ?? new List<string>())
                .Select(NormalizeOverrideKey)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            string filePath = NormalizeOverrideKey(row.FilePath);
            string config = NormalizeOverrideKey(row.Config);
            string fileName = NormalizeOverrideKey(row.FileName);
            string partNumber = NormalizeOverrideKey(row.PartNumber);

            // SelectId es la clave principal: cada ocurrencia exacta de un componente lleva su propio id.
            // Eso permite que la misma referencia/config pueda ser fabricada en una instancia y comprada en otra.
            if (selectIds.Count > 0)
            {
                CostManualRowOverrideSettings bySelect = overrides
                    .FirstOrDefault(o => o != null
                        && selectIds.Contains(NormalizeOverrideKey(o.SelectId))
                        && o.IsPurchased
                        && o.ManualUnitPrice > 0);
                // A hit by select id wins outright. Only when no occurrence of the row has a
                // priced entry does the path or name fallback below run.
                if (bySelect != null) return bySelect;
            }

            // Fallback match: a row with a file path compares path and config only. A row without
            // a path compares file name, part number and config, and only if it has a file name. A
            // row with neither can match nothing here.
            return overrides.FirstOrDefault(o => o != null
                && o.IsPurchased
                && o.ManualUnitPrice > 0
                && ((!string.IsNullOrWhiteSpace(filePath)
                        && string.Equals(NormalizeOverrideKey(o.FilePath), filePath, StringComparison.Ordinal)
                        && string.Equals(NormalizeOverrideKey(o.Config), config, StringComparison.Ordinal))
                    || (string.IsNullOrWhiteSpace(filePath)
                        && !string.IsNullOrWhiteSpace(fileName)
                        && string.Equals(NormalizeOverrideKey(o.FileName), fileName, StringComparison.Ordinal)
                        && string.Equals(NormalizeOverrideKey(o.PartNumber), partNumber, StringComparison.Ordinal)
                        && string.Equals(NormalizeOverrideKey(o.Config), config, StringComparison.Ordinal))));
        }

        /// <summary>
        /// Finds the first stored entry for the row whether or not it holds a price, so the
        /// discount dialog can also prefill from discount-only entries. Reads the saved settings,
        /// not the values currently in the UI.
        /// </summary>
        CostManualRowOverrideSettings FindStoredOverrideForRow(CostEstimatorRow row)
        {
            if (row == null) return null;

            CostEstimatorSettings settings = AlredexSettings.Current.CostEstimator ?? new CostEstimatorSettings();
            return FindManualOverridesInList(settings.ManualRowOverrides, row).FirstOrDefault();
        }

        /// <summary>
        /// Finds the entries to edit for a row. If any match carries a group key, the result grows
        /// to every entry in the list with that key. For example, a row found through one of three
        /// grouped select ids still updates all three entries. Without a group key the direct
        /// matches are returned.
        /// </summary>
        IEnumerable<CostManualRowOverrideSettings> GetOverrideTargets(List<CostManualRowOverrideSettings> overrides, CostEstimatorRow row)
        {
            if (overrides == null || row == null) return Enumerable.Empty<CostManualRowOverrideSettings>();
            var matches = FindManualOverridesInList(overrides, row).ToList();
            // An empty match list is returned as is, so callers can tell that nothing is stored
            // yet.
            if (matches.Count == 0) return matches;

            // The first non-blank group key among the matches decides the group. Matches with
            // other keys are not merged in.
            string groupKey = matches.Select(m => NormalizeOverrideKey(m?.GroupKey)).FirstOrDefault(k => !string.IsNullOrWhiteSpace(k));
            if (!string.IsNullOrWhiteSpace(groupKey))
            {
                return overrides.Where(o => o != null && string.Equals(NormalizeOverrideKey(o.GroupKey), groupKey, StringComparison.Ordinal)).ToList();
            }
            return matches;
        }

        /// <summary>
        /// Returns the existing targets for the row or, when none exist, adds new entries to the
        /// given list and returns them. The new entries start with no price and no discount, so the
        /// caller must set a value before PruneEmptyOverrides runs, or they are removed again.
        /// </summary>
        IEnumerable<CostManualRowOverrideSettings> EnsureOverrideTargets(List<CostManualRowOverrideSettings> overrides, CostEstimatorRow row)
        {
            if (overrides == null) return Enumerable.Empty<CostManualRowOverrideSettings>();
            var existing = GetOverrideTargets(overrides, row).ToList();
            if (existing.Count > 0) return existing;

            // These ids are de-duplicated case-insensitively and kept as they are, not normalized.
            // One new entry is created per distinct id.
            List<string> selectIds = (row.SelectIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A group key is built only when the row stands for more than one occurrence. A single
            // occurrence gets an empty key and is later matched on its own.
            string groupKey = selectIds.Count > 1 ? BuildGroupedRowKey(row) : "";

            // A row with no select ids, such as a part document row, gets one entry keyed only by
            // path, config, file name and part number. The fallback lookup then finds it.
            if (selectIds.Count == 0)
            {
                var row0 = new CostManualRowOverrideSettings
                {
                    SelectId = "",
                    FilePath = row.FilePath ?? "",
                    Config = row.Config ?? "",
                    FileName = row.FileName ?? "",
                    PartNumber = row.PartNumber ?? "",
                    GroupKey = groupKey
                };
                overrides.Add(row0);
                existing.Add(row0);
                return existing;
            }

            // One entry per occurrence, all sharing the same group key, lets the select-id lookup
            // hit any of them and GetOverrideTargets expand back to the whole group.
            foreach (string selectId in selectIds)
            {
                var item = new CostManualRowOverrideSettings
                {
                    SelectId = selectId,
                    FilePath = row.FilePath ?? "",
                    Config = row.Config ?? "",
                    FileName = row.FileName ?? "",
                    PartNumber = row.PartNumber ?? "",
                    GroupKey = groupKey
                };
                overrides.Add(item);
                existing.Add(item);
            }

            return existing;
        }

        /// <summary>
        /// Removes null entries and entries that carry neither a valid purchase price nor a
        /// positive discount. Examples: not purchased with a 5 % discount is kept; purchased at
        /// 12.5 with no discount is kept; purchased at 0 with no discount is removed.
        /// </summary>
        static void PruneEmptyOverrides(List<CostManualRowOverrideSettings> overrides)
        {
            if (overrides == null) return;
            // The predicate reads as null OR (no valid price AND no discount), because && binds
            // tighter than ||. The matches are copied with ToList first, so the list is not
            // changed while it is being enumerated.
            foreach (var remove in overrides.Where(o => o == null || (!o.IsPurchased || o.ManualUnitPrice <= 0) && o.LineDiscountPercent <= 0).ToList())
            {
                overrides.Remove(remove);
            }
        }

        /// <summary>
        /// Clears the purchased flag and the price on every target, including the whole group, but
        /// leaves any line discount. Pruning then deletes only entries left with no discount.
        /// Returns false when nothing was stored for the row.
        /// </summary>
        bool RemoveManualOverride(List<CostManualRowOverrideSettings> overrides, CostEstimatorRow row)
        {
            var targets = GetOverrideTargets(overrides, row).ToList();
            if (targets.Count == 0) return false;

            foreach (var target in targets)
            {
                target.IsPurchased = false;
                target.ManualUnitPrice = 0;
            }
            PruneEmptyOverrides(overrides);
            return true;
        }

        /// <summary>
        /// Returns all entries matching the row, with no filter on price or discount, using the
        /// same select-id-first and then path or name rules as FindManualOverrideForRow.
        /// </summary>
        IEnumerable<CostManualRowOverrideSettings> FindManualOverridesInList(List<CostManualRowOverrideSettings> overrides, CostEstimatorRow row)
        {
            if (overrides == null || row == null) return Enumerable.Empty<CostManualRowOverrideSettings>();

            List<string> selectIds = (row.SelectIds ?? new List<string>())
                .Select(NormalizeOverrideKey)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            string filePath = NormalizeOverrideKey(row.FilePath);
            string config = NormalizeOverrideKey(row.Config);
            string fileName = NormalizeOverrideKey(row.FileName);
            string partNumber = NormalizeOverrideKey(row.PartNumber);

            if (selectIds.Count > 0)
            {
                // This query is deferred. It is returned unmaterialized after Any(), so it is only
                // evaluated when the caller enumerates it, and callers here copy it with ToList
                // before changing the list.
                var bySelect = overrides.Where(o => o != null && selectIds.Contains(NormalizeOverrideKey(o.SelectId)));
                if (bySelect.Any()) return bySelect;
            }

            return overrides.Where(o => o != null
                && ((!string.IsNullOrWhiteSpace(filePath)
                        && string.Equals(NormalizeOverrideKey(o.FilePath), filePath, StringComparison.Ordinal)
                        && string.Equals(NormalizeOverrideKey(o.Config), config, StringComparison.Ordinal))
                    || (string.IsNullOrWhiteSpace(filePath)
                        && !string.IsNullOrWhiteSpace(fileName)
                        && string.Equals(NormalizeOverrideKey(o.FileName), fileName, StringComparison.Ordinal)
                        && string.Equals(NormalizeOverrideKey(o.PartNumber), partNumber, StringComparison.Ordinal)
                        && string.Equals(NormalizeOverrideKey(o.Config), config, StringComparison.Ordinal))));
        }

        /// <summary>
        /// Shows a modal dialog to set or remove a manual unit price. Returns null on cancel or
        /// close. It returns a state with Removed set when Quitar is pressed, or with IsPurchased
        /// and a positive price when Guardar succeeds. The dialog only collects input and changes
        /// no settings itself.
        /// </summary>
        ManualPriceEditState ShowManualPriceDialog(CostEstimatorRow row, CostManualRowOverrideSettings existing)
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Precio manual por fila";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(430, 248);
                dlg.BackColor = ClrBg;
                dlg.ForeColor = ClrTextPrim;
                dlg.Font = FntNormal;

                var lblTitle = new Label
                {
                    Text = "Pieza comprada / precio manual",
                    Location = new Point(COL_UNIT, 16),
                    Size = new Size(260, 22),
                    ForeColor = ClrCyan,
                    BackColor = AppColor.Transparent,
                    Font = FntSectionTitle
                };
                var lblInfo = new Label
                {
                    Text = BuildManualPriceDialogInfo(row),
                    Location = new Point(COL_UNIT, 42),
                    Size = new Size(390, COL_UNIT),
                    ForeColor = ClrTextSec,
                    BackColor = AppColor.Transparent,
                    Font = FntSmall
                };
                var chkPurchased = new CheckBox
                {
                    Text = "Usar precio manual y tratar esta fila como comprada",
                    Location = new Point(COL_UNIT, 78),
                    Size = new Size(360, 22),
                    ForeColor = ClrTextPrim,
                    BackColor = AppColor.Transparent,
                    Checked = existing != null && existing.IsPurchased
                };
                var lblPrice = new Label
                {
                    Text = "Precio unitario",
                    Location = new Point(COL_UNIT, 112),
                    Size = new Size(120, COL_UNIT),
                    ForeColor = ClrTextSec,
                    BackColor = AppColor.Transparent,
                    Font = FntSmall
                };
                var numPrice = MakeNumeric(0, 99999999, 0.01M, 2);
                numPrice.Location = new Point(COL_UNIT, 134);
                numPrice.Size = new Size(160, 28);
                // Prefills from the stored entry when there is one, otherwise from the price
                // currently on the row.
                SetNumericValue(numPrice, existing != null ? existing.ManualUnitPrice : row.ManualUnitPrice);

                var lblHint = new Label
                {
                    Text = "Este precio reemplaza el calculo automatico de material, proceso, setup, indirectos y margen para la fila o grupo seleccionado.",
                    Location = new Point(COL_UNIT, 170),
                    Size = new Size(390, 34),
                    ForeColor = ClrTextSec,
                    BackColor = AppColor.Transparent,
                    Font = FntSmall
                };

                var btnCancel = MakeButton("Cancelar", 102, 32, ClrCard, ClrTextSec);
                btnCancel.Location = new Point(312, 206);
                // The Cancel button closes with DialogResult.Cancel, as does the window close box,
                // and both make the method return null.
                btnCancel.DialogResult = DialogResult.Cancel;
                var btnRemove = MakeButton("Quitar", 94, 32, AppColor.FromArgb(36, 17, 20), ClrRed);
                btnRemove.Location = new Point(210, 206);
                // Quitar is only possible when a stored entry exists to remove.
                btnRemove.Enabled = existing != null;
                var btnSave = MakeButton("Guardar", 94, 32, AppColor.FromArgb(10, 24, 18), ClrGreen);
                btnSave.Location = new Point(108, 206);

                dlg.Controls.Add(lblTitle);
                dlg.Controls.Add(lblInfo);
                dlg.Controls.Add(chkPurchased);
                dlg.Controls.Add(lblPrice);
                dlg.Controls.Add(numPrice);
                dlg.Controls.Add(lblHint);
                dlg.Controls.Add(btnSave);
                dlg.Controls.Add(btnRemove);
                dlg.Controls.Add(btnCancel);
                // Enter triggers Guardar and Escape triggers Cancelar.
                dlg.AcceptButton = btnSave;
                dlg.CancelButton = btnCancel;

                var result = new ManualPriceEditState();
                btnRemove.Click += (s, e) =>
                {
                    result.Saved = true;
                    result.Removed = true;
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                btnSave.Click += (s, e) =>
                {
                    // Saving requires the purchased box to be ticked. Otherwise the user is
                    // pointed to Quitar, and the dialog stays open because the handler returns
                    // without setting DialogResult.
                    if (!chkPurchased.Checked)
                    {
                        MessageBox.Show(dlg, "Marca la fila como comprada para usar precio manual, o usa Quitar para eliminar el override.", "Precio manual", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    double price = (double)numPrice.Value;
                    // A zero price is rejected, because an entry without a positive price is
                    // ignored by FindManualOverrideForRow and dropped by PruneEmptyOverrides.
                    if (price <= 0)
                    {
                        MessageBox.Show(dlg, "Introduce un precio unitario mayor que cero.", "Precio manual", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    result.Saved = true;
                    result.Removed = false;
                    result.IsPurchased = true;
                    result.ManualUnitPrice = price;
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                // The result object is filled by the click handlers during ShowDialog, and the
                // using block disposes the dialog after the value is returned.
                return dlg.ShowDialog(this) == DialogResult.OK ? result : null;
            }
        }

        /// <summary>
        /// Builds the info line shown in both dialogs: part number and file name, with "-" for
        /// missing values. When there is more than one occurrence it adds a group count. For
        /// example, ids "c-1", "C-1" and "c-2" count as 2 distinct occurrences, because the
        /// comparison ignores case.
        /// </summary>
        static string BuildManualPriceDialogInfo(CostEstimatorRow row)
        {
            if (row == null) return "-";
            string info = (row.PartNumber ?? "-") + " | " + (row.FileName ?? "-");
            int occurrences = (row.SelectIds ?? new List<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (occurrences > 1) info += " | Grupo: " + occurrences.ToString(CultureInfo.InvariantCulture) + " ocurrencias";
            return info;
        }

        /// <summary>
        /// Edits the line discount of the selected leaf row. The stored entry prefills the dialog,
        /// while the change is applied to settings captured from the UI, so other unsaved UI values
        /// are saved along with it.
        /// </summary>
        void EditLineDiscountForSelectedRow()
        {
            CostEstimatorRow row = GetSelectedEstimatorRow();
            // Assembly rows are refused. Discounts are only kept for leaf rows.
            if (row == null || row.IsAssembly)
            {
                AlredexToast.Show(this, "Selecciona una pieza hoja para editar el descuento por linea.", ToastType.Warning, 3000);
                return;
            }

            CostManualRowOverrideSettings existing = FindStoredOverrideForRow(row);
            LineDiscountEditState result = ShowLineDiscountDialog(row, existing);
            if (result == null || !result.Saved) return;

            CostEstimatorSettings settings = CaptureSettingsFromUi();
            List<CostManualRowOverrideSettings> overrides = settings.ManualRowOverrides ?? new List<CostManualRowOverrideSettings>();
            // Targets are created when missing, so a discount can exist without a manual price.
            // Every entry of a group receives the same value.
            List<CostManualRowOverrideSettings> targets = EnsureOverrideTargets(overrides, row).ToList();
            foreach (CostManualRowOverrideSettings target in targets)
            {
                // Removing sets the discount to 0. Pruning then deletes the entry unless it still
                // holds a purchased price. Saving 0 with Guardar has the same effect.
                target.LineDiscountPercent = result.Removed ? 0 : result.DiscountPercent;
            }
            PruneEmptyOverrides(overrides);
            settings.ManualRowOverrides = overrides;
            AlredexSettings.Current.CostEstimator = settings;
            AlredexSettings.Save();

            AlredexToast.Show(this, result.Removed ? "Descuento por linea eliminado." : "Descuento por linea guardado.", ToastType.Success, 3000);
            // The analysis is rerun so the grid and totals show the new discount.
            RunAnalysis();
        }

        /// <summary>
        /// Clears the line discount of the selected leaf row, and of its whole group, without
        /// opening a dialog. It keeps any manual price on the same entries.
        /// </summary>
        void ClearLineDiscountForSelectedRow()
        {
            CostEstimatorRow row = GetSelectedEstimatorRow();
            if (row == null || row.IsAssembly) return;

            CostEstimatorSettings settings = CaptureSettingsFromUi();
            List<CostManualRowOverrideSettings> overrides = settings.ManualRowOverrides ?? new List<CostManualRowOverrideSettings>();
            var targets = GetOverrideTargets(overrides, row).ToList();
            // There is something to clear only if at least one target has a positive discount.
            // Otherwise a warning is shown and nothing is saved.
            bool hadDiscount = targets.Count > 0 && !targets.All(t => t == null || t.LineDiscountPercent <= 0);
            if (!hadDiscount)
            {
                AlredexToast.Show(this, "La fila seleccionada no tiene descuento por linea.", ToastType.Warning, 3000);
                return;
            }

            foreach (CostManualRowOverrideSettings target in targets)
                target.LineDiscountPercent = 0;

            PruneEmptyOverrides(settings.ManualRowOverrides);
            AlredexSettings.Current.CostEstimator = settings;
            AlredexSettings.Save();
            AlredexToast.Show(this, "Descuento por linea eliminado.", ToastType.Success, 3000);
            RunAnalysis();
        }

        /// <summary>
        /// Shows a modal dialog for the line discount percentage. Returns null on cancel. Otherwise
        /// it returns a state with Removed set, for Quitar, or with the chosen percentage, for
        /// Guardar.
        /// </summary>
        LineDiscountEditState ShowLineDiscountDialog(CostEstimatorRow row, CostManualRowOverrideSettings existing)
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Descuento por linea";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(430, 224);
                dlg.BackColor = ClrBg;
                dlg.ForeColor = ClrTextPrim;
                dlg.Font = FntNormal;

                var lblTitle = new Label
                {
                    Text = "Descuento comercial por linea",
                    Location = new Point(COL_UNIT, 16),
                    Size = new Size(280, 22),
                    ForeColor = ClrCyan,
                    BackColor = AppColor.Transparent,
                    Font = FntSectionTitle
                };
                var lblInfo = new Label
                {
                    Text = BuildManualPriceDialogInfo(row),
                    Location = new Point(COL_UNIT, 42),
                    Size = new Size(390, COL_UNIT),
                    ForeColor = ClrTextSec,
                    BackColor = AppColor.Transparent,
                    Font = FntSmall
                };
                var lblPct = new Label
                {
                    Text = "Descuento %",
                    Location = new Point(COL_UNIT, 88),
                    Size = new Size(120, COL_UNIT),
                    ForeColor = ClrTextSec,
                    BackColor = AppColor.Transparent,
                    Font = FntSmall
                };
                var numPct = MakeNumeric(0, 100, 0.1M, 2);
                numPct.Location = new Point(COL_UNIT, 110);
                numPct.Size = new Size(160, 28);
                // Prefills from the stored entry when there is one, otherwise from the row's
                // current discount.
                SetNumericValue(numPct, existing != null ? existing.LineDiscountPercent : row.LineDiscountPercent);

                var lblHint = new Label
                {
                    Text = "Se aplica despues del calculo unitario de la fila y antes de sumar el total de linea.",
                    Location = new Point(COL_UNIT, 146),
                    Size = new Size(390, COL_UNIT),
                    ForeColor = ClrTextSec,
                    BackColor = AppColor.Transparent,
                    Font = FntSmall
                };

                var btnCancel = MakeButton("Cancelar", 102, 32, ClrCard, ClrTextSec);
                btnCancel.Location = new Point(312, 176);
                btnCancel.DialogResult = DialogResult.Cancel;
                var btnRemove = MakeButton("Quitar", 94, 32, AppColor.FromArgb(36, 17, 20), ClrRed);
                btnRemove.Location = new Point(210, 176);
                // Quitar is only enabled when a positive discount is already stored.
                btnRemove.Enabled = existing != null && existing.LineDiscountPercent > 0;
                var btnSave = MakeButton("Guardar", 94, 32, AppColor.FromArgb(10, 24, 18), ClrGreen);
                btnSave.Location = new Point(108, 176);

                dlg.Controls.Add(lblTitle);
                dlg.Controls.Add(lblInfo);
                dlg.Controls.Add(lblPct);
                dlg.Controls.Add(numPct);
                dlg.Controls.Add(lblHint);
                dlg.Controls.Add(btnSave);
                dlg.Controls.Add(btnRemove);
                dlg.Controls.Add(btnCancel);
                dlg.AcceptButton = btnSave;
                dlg.CancelButton = btnCancel;

                var result = new LineDiscountEditState();
                btnRemove.Click += (s, e) =>
                {
                    result.Saved = true;
                    result.Removed = true;
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                // Guardar accepts any value the control allows, including zero. Removed keeps its
                // default of false on this path.
                btnSave.Click += (s, e) =>
                {
                    result.Saved = true;
                    result.DiscountPercent = (double)numPct.Value;
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                return dlg.ShowDialog(this) == DialogResult.OK ? result : null;
            }
        }

        /// <summary>
        /// Mirrors the grid selection into SolidWorks. It is skipped while selection sync is
        /// suspended or an analysis is running, and when the selected grid row has no estimator row
        /// in its Tag.
        /// </summary>
        void Grid_SelectionChanged(object sender, EventArgs e)
        {
            if (_suspendSelectionSync || _computing) return;
            if (_grid.SelectedRows.Count == 0) return;

            var row = _grid.SelectedRows[0].Tag as CostEstimatorRow;
            if (row == null) return;

            SelectRowInSolidWorks(row);
        }

        /// <summary>
        /// Selects the row in the source document. All SolidWorks errors are swallowed, so a failed
        /// selection never breaks the grid interaction.
        /// </summary>
        void SelectRowInSolidWorks(CostEstimatorRow row)
        {
            if (row == null || _swApp == null) return;
            try
            {
                var model = ActivateSourceDocument();
                if (model == null) return;

                model.ClearSelection2(true);

                // In a part document, rows stand for configurations: the row's config is shown and
                // rebuilt, and "-" is treated as no config. Nothing is selected.
                if (_isPart)
                {
                    if (!string.IsNullOrWhiteSpace(row.Config) && row.Config != "-")
                    {
                        try
                        {
                            model.ShowConfiguration2(row.Config);
                            model.EditRebuild3();
                        }
                        catch { }
                    }
                    return;
                }

                if (row.SelectIds == null || row.SelectIds.Count == 0) return;

                ModelDocExtension ext = model.Extension;
                if (ext == null) return;

                // The first successful SelectByID2 call replaces the selection and later ones
                // append to it. append only turns true after a call succeeds, so if the first id
                // fails, the next still starts a fresh selection.
                bool append = false;
                foreach (string selectId in row.SelectIds)
                {
                    if (string.IsNullOrWhiteSpace(selectId)) continue;
                    try
                    {
                        ext.SelectByID2(selectId, "COMPONENT", 0, 0, 0, append, 0, null, 0);
                        append = true;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Gets the estimator's source document in three steps: the active document if it is the
        /// source, then activation by its activation name without rebuild, then a lookup of the
        /// open document by path. Returns null if all three fail.
        /// </summary>
        ModelDoc2 ActivateSourceDocument()
        {
            ModelDoc2 active = _swApp.ActiveDoc as ModelDoc2;
            if (IsSameDocument(active, _sourceDocPath, _sourceDocActivationName)) return active;

            int errors = 0;
            try
            {
                var activeByTitle = _swApp.ActivateDoc3(_sourceDocActivationName, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors) as ModelDoc2;
                if (activeByTitle != null) return activeByTitle;
            }
            catch { }

            try
            {
                if (!string.IsNullOrWhiteSpace(_sourceDocPath))
                    return _swApp.GetOpenDocumentByName(_sourceDocPath) as ModelDoc2;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Reports whether the source document can still be reached. Any exception counts as
        /// unavailable.
        /// </summary>
        bool EnsureSourceDocumentAvailable()
        {
            try
            {
                return ActivateSourceDocument() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Path comparison takes precedence when both the document and the expected path are
        /// non-blank. If both paths exist but differ, the result is false without a title check.
        /// The title is compared only when no path pair is available, for example for a document
        /// without a path. Both comparisons ignore case.
        /// </summary>
        static bool IsSameDocument(ModelDoc2 model, string expectedPath, string expectedActivationName)
        {
            if (model == null) return false;
            try
            {
                string path = model.GetPathName() ?? "";
                if (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(expectedPath))
                    return string.Equals(path, expectedPath, StringComparison.OrdinalIgnoreCase);
            }
            catch { }

            try
            {
                string title = model.GetTitle() ?? "";
                if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(expectedActivationName))
                    return string.Equals(title, expectedActivationName, StringComparison.OrdinalIgnoreCase);
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Folds text for searching: it decomposes to FormD, drops non-spacing marks, lowercases
        /// with invariant rules, recomposes and trims. For example, " Ángulo " becomes "angulo".
        /// </summary>
        static string NormalizeSearchTerm(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string normalized = value.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString().Normalize(NormalizationForm.FormC).Trim();
        }

        /// <summary>
        /// Only the candidate is normalized here, so the term must already be folded with
        /// NormalizeSearchTerm. An empty term matches every row, and an empty field never matches a
        /// non-empty term.
        /// </summary>
        static bool ContainsNormalized(string candidate, string term)
        {
            if (string.IsNullOrWhiteSpace(term)) return true;
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            return NormalizeSearchTerm(candidate).Contains(term);
        }

        /// <summary>
        /// A row matches if any listed field contains the term, including the item number and the
        /// weight and area formatted as the grid shows them.
        /// </summary>
        static bool RowMatchesSearch(CostEstimatorRow row, string term)
        {
            string[] candidates = new[]
            {
                row.Item.ToString(CultureInfo.InvariantCulture),
                row.FileName,
                row.PartNumber,
                row.Description,
                row.Material,
                row.Thickness,
                row.Type,
                row.Process,
                row.Config,
                row.FilePath,
                row.FlatDimensions,
                row.MaterialBasis,
                FormatWeight(row.WeightKg),
                FormatArea(row.FlatAreaM2)
            };
            return candidates.Any(f => ContainsNormalized(f, term));
        }

        /// <summary>
        /// Each export passes a file filter, an extension, a default name built from the document
        /// name and the writer to call with the chosen path to ExportWithDialog.
        /// </summary>
        void ExportCsv()
        {
            ExportWithDialog("CSV - Estimador de Coste (*.csv)|*.csv", "csv", "AlredexTools_EstimadorCoste_" + _docName,
                filePath => ExportCsvFile(filePath));
        }

        void ExportHtml()
        {
            ExportWithDialog("HTML - Estimador de Coste (*.html)|*.html", "html", "AlredexTools_EstimadorCoste_" + _docName,
                filePath => ExportHtmlFile(filePath));
        }

        void ExportExcelXml()
        {
            ExportWithDialog("Excel XML 2003 (*.xml)|*.xml", "xml", "AlredexTools_EstimadorCoste_" + _docName,
                filePath => ExportExcelXmlFile(filePath));
        }

        void ExportPdf()
        {
            ExportWithDialog("PDF - Presupuesto comercial (*.pdf)|*.pdf", "pdf", "AlredexTools_EstimadorCoste_" + _docName,
                filePath => ExportPdfFile(filePath));
        }
    }
}
