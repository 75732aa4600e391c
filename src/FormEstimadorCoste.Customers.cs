/*
 * Manages the quote's customer catalog and quote history for the cost estimator form.
 * ResolveCurrentCustomerDetails looks up the typed customer name in a settings snapshot from
 * CaptureSettingsFromUi. EditCurrentCustomer opens the modal editor from ShowCustomerEditor,
 * rebuilds the catalog from AlredexSettings.Current, applies the delete or save, persists it and
 * pushes the customer's defaults back into the quote fields. BuildCurrentQuoteHistoryEntry
 * snapshots the quote fields, AppendCurrentQuoteHistory stores that snapshot in a capped,
 * newest-first history, and ApplyHistoryEntryToUi copies an entry back into the controls. Customer
 * names are compared trimmed and case-insensitively under the current culture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste
    {
        /// <summary>
        /// Returns null when the customer box is blank; otherwise it always returns a new object,
        /// so changes to the result never touch a catalog entry.
        /// </summary>
        private CostCustomerSettings ResolveCurrentCustomerDetails()
        {
            var customerName = (_txtQuoteCustomer?.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(customerName)) return null;

            var settings = CaptureSettingsFromUi();
            var catalog = settings.CustomerCatalog ?? new List<CostCustomerSettings>();
            // Trimmed stored names are compared with the trimmed input, so " Norte " matches
            // "norte"; if the catalog holds duplicates, the first one wins.
            var match = catalog.FirstOrDefault(c =>
                c != null &&
                string.Equals((c.Name ?? "").Trim(), customerName, StringComparison.CurrentCultureIgnoreCase));

            // A name not in the catalog still yields a record, built from the quote's current
            // discount, payment and delivery fields; the discount falls back to 0 when its control
            // is absent.
            if (match == null)
            {
                return new CostCustomerSettings
                {
                    Name = customerName,
                    DefaultDiscountPercent = _numQuoteDiscountPercent != null ? (double)_numQuoteDiscountPercent.Value : 0,
                    DefaultPaymentTerms = (_txtQuotePaymentTerms?.Text ?? "").Trim(),
                    DefaultDeliveryLeadTime = (_txtQuoteDeliveryLeadTime?.Text ?? "").Trim()
                };
            }

            // Copies the match with null strings turned into "", so callers can use the text
            // fields without null checks.
            return new CostCustomerSettings
            {
                Name = match.Name ?? "",
                TaxId = match.TaxId ?? "",
                ContactName = match.ContactName ?? "",
                Email = match.Email ?? "",
                Phone = match.Phone ?? "",
                Address = match.Address ?? "",
                DefaultDiscountPercent = match.DefaultDiscountPercent,
                DefaultPaymentTerms = match.DefaultPaymentTerms ?? "",
                DefaultDeliveryLeadTime = match.DefaultDeliveryLeadTime ?? ""
            };
        }

        private void EditCurrentCustomer()
        {
            var currentName = (_txtQuoteCustomer?.Text ?? "").Trim();
            // Reads the persisted settings directly rather than capturing them from the UI, and
            // this same object is modified and saved back below.
            var settings = AlredexSettings.Current.CostEstimator ?? new CostEstimatorSettings();
            var existing = (settings.CustomerCatalog ?? new List<CostCustomerSettings>())
                .FirstOrDefault(c =>
                    c != null &&
                    string.Equals((c.Name ?? "").Trim(), currentName, StringComparison.CurrentCultureIgnoreCase));

            // A null result means the dialog was cancelled or closed without Save or Delete, so
            // nothing is changed or saved.
            var edit = ShowCustomerEditor(existing, currentName);
            if (edit == null) return;

            // Rebuilds the catalog as fresh copies, dropping null and unnamed entries, so the list
            // can be edited without touching the loaded settings' objects.
            var updated = (settings.CustomerCatalog ?? new List<CostCustomerSettings>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Name))
                .Select(c => new CostCustomerSettings
                {
                    Name = c.Name ?? "",
                    TaxId = c.TaxId ?? "",
                    ContactName = c.ContactName ?? "",
                    Email = c.Email ?? "",
                    Phone = c.Phone ?? "",
                    Address = c.Address ?? "",
                    DefaultDiscountPercent = c.DefaultDiscountPercent,
                    DefaultPaymentTerms = c.DefaultPaymentTerms ?? "",
                    DefaultDeliveryLeadTime = c.DefaultDeliveryLeadTime ?? ""
                })
                .ToList();

            // Removes the entry under its name before editing. A rename from "Norte" to "Norte SL"
            // then leaves no stale "Norte" record. For a new customer this name matched no entry,
            // so nothing is removed.
            if (!string.IsNullOrWhiteSpace(edit.OriginalName))
            {
                updated.RemoveAll(c => string.Equals((c.Name ?? "").Trim(), edit.OriginalName.Trim(), StringComparison.CurrentCultureIgnoreCase));
            }

            // Delete is only enabled for an existing entry, and the removal above already took it
            // out. The catalog is saved in its stored order, and the customer box is cleared only
            // while it still shows the deleted name.
            if (edit.Deleted)
            {
                settings.CustomerCatalog = updated;
                AlredexSettings.Current.CostEstimator = settings;
                AlredexSettings.Save();
                LoadCustomerCatalog(updated);
                if (string.Equals(currentName, edit.OriginalName, StringComparison.CurrentCultureIgnoreCase))
                    _txtQuoteCustomer.Text = "";
                UpdateCommercialSummary();
                AlredexToast.Show(this, "Cliente eliminado del historial.", ToastType.Success, 3000);
                return;
            }

            // Stops with a warning if the edit holds no customer or an unnamed one, leaving the
            // stored catalog untouched.
            var customer = edit.Customer ?? new CostCustomerSettings();
            if (string.IsNullOrWhiteSpace(customer.Name))
            {
                AlredexToast.Show(this, "El cliente debe tener un nombre para poder guardarse.", ToastType.Warning, 3000);
                return;
            }

            // Drops any other entry with the same name, so saving under a name already in the
            // catalog replaces that entry instead of adding a duplicate.
            updated.RemoveAll(c => string.Equals((c.Name ?? "").Trim(), customer.Name.Trim(), StringComparison.CurrentCultureIgnoreCase));
            updated.Add(customer);

            // Keeps the stored catalog sorted by name, ignoring case under the current culture.
            settings.CustomerCatalog = updated
                .OrderBy(c => c.Name ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            AlredexSettings.Current.CostEstimator = settings;
            AlredexSettings.Save();

            // After the list is reloaded, the saved customer's defaults overwrite the quote's
            // discount, payment terms and delivery time, then the commercial summary is
            // recalculated from them.
            LoadCustomerCatalog(settings.CustomerCatalog);
            _txtQuoteCustomer.Text = customer.Name;
            SetNumericValue(_numQuoteDiscountPercent, customer.DefaultDiscountPercent);
            _txtQuotePaymentTerms.Text = customer.DefaultPaymentTerms ?? "";
            _txtQuoteDeliveryLeadTime.Text = customer.DefaultDeliveryLeadTime ?? "";
            UpdateCommercialSummary();
            AlredexToast.Show(this, "Ficha de cliente actualizada.", ToastType.Success, 3000);
        }

        /// <summary>
        /// Builds and shows a modal customer form. When existing is null, it edits a new record
        /// seeded with fallbackName and Delete is disabled. It returns the edit state only after
        /// Save or Delete and null otherwise.
        /// </summary>
        private CustomerEditState ShowCustomerEditor(CostCustomerSettings existing, string fallbackName)
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Ficha de cliente";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.ClientSize = new Size(496, 492);
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.BackColor = ClrBg;
                dlg.ForeColor = ClrTextPrim;
                dlg.Font = FntNormal;

                var customer = existing ?? new CostCustomerSettings { Name = fallbackName ?? "" };
                var lblTitle = new Label { Text = "Cliente y defaults comerciales", Location = new Point(COL_UNIT, 16), Size = new Size(280, 22), ForeColor = ClrTextPrim, BackColor = Color.Transparent, Font = FntSectionTitle };
                var lblSub = new Label { Text = "Guarda datos del cliente y los defaults de descuento, pago y entrega para reutilizarlos.", Location = new Point(COL_UNIT, 40), Size = new Size(460, 30), ForeColor = ClrTextSec, BackColor = Color.Transparent, Font = FntSmall };

                var grid = new TableLayoutPanel
                {
                    Location = new Point(COL_UNIT, 78),
                    Size = new Size(460, 290),
                    ColumnCount = 2,
                    RowCount = 8,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                // Labels get a fixed 126 px column and inputs fill the rest. Row 5 (address) uses
                // SummaryHeight, row 7 (payment/delivery) uses 56 px and every other row uses 29
                // px.
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (var i = 0; i < 8; i++)
                    grid.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 5 ? SummaryHeight : (i == 7 ? 56 : 29)));

                var txtName = MakeTextInput(140); txtName.Text = customer.Name ?? "";
                var txtTaxId = MakeTextInput(140); txtTaxId.Text = customer.TaxId ?? "";
                var txtContact = MakeTextInput(140); txtContact.Text = customer.ContactName ?? "";
                var txtEmail = MakeTextInput(140); txtEmail.Text = customer.Email ?? "";
                var txtPhone = MakeTextInput(140); txtPhone.Text = customer.Phone ?? "";
                var txtAddress = MakeMultilineInput(); txtAddress.Text = customer.Address ?? ""; txtAddress.Height = 58;
                // The discount accepts 0 to 1000 in steps of 0.1, with two decimals.
                var numDiscount = MakeNumeric(0m, 1000m, 0.1m, 2); SetNumericValue(numDiscount, customer.DefaultDiscountPercent);
                // Empty stored terms fall back to the quote's current field, so the first save of
                // a customer records the terms already typed in the quote; delivery time below
                // works the same way.
                var txtPayment = MakeTextInput(140); txtPayment.Text = string.IsNullOrWhiteSpace(customer.DefaultPaymentTerms) ? (_txtQuotePaymentTerms.Text ?? "").Trim() : customer.DefaultPaymentTerms;
                var txtDelivery = MakeTextInput(140); txtDelivery.Text = string.IsNullOrWhiteSpace(customer.DefaultDeliveryLeadTime) ? (_txtQuoteDeliveryLeadTime.Text ?? "").Trim() : customer.DefaultDeliveryLeadTime;

                AddSettingRow(grid, 0, "Cliente", txtName);
                AddSettingRow(grid, 1, "Id fiscal", txtTaxId);
                AddSettingRow(grid, 2, "Contacto", txtContact);
                AddSettingRow(grid, 3, "Email", txtEmail);
                AddSettingRow(grid, 4, "Telefono", txtPhone);
                AddSettingRow(grid, 5, "Direccion", txtAddress);
                AddSettingRow(grid, 6, "Desc. default %", numDiscount);

                // Row 7 holds two inputs side by side: payment at x=0 with width 160, and delivery
                // at x=168 with width 166, leaving an 8 px gap.
                var dualPanel = new Panel
                {
                    BackColor = Color.Transparent,
                    Height = 54,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                dualPanel.Controls.Add(txtPayment);
                dualPanel.Controls.Add(txtDelivery);
                txtPayment.Location = new Point(0, 0);
                txtPayment.Size = new Size(160, 28);
                txtDelivery.Location = new Point(168, 0);
                txtDelivery.Size = new Size(166, 28);
                AddSettingRow(grid, 7, "Pago / Entrega", dualPanel);

                var lblHint = new Label { Text = "Pago a la izquierda, entrega a la derecha. Estos valores se rellenan automaticamente al elegir el cliente.", Location = new Point(COL_UNIT, 376), Size = new Size(460, 34), ForeColor = ClrTextSec, BackColor = Color.Transparent, Font = FntSmall };

                var btnDelete = MakeButton("Eliminar", 94, 32, Color.FromArgb(36, COL_MARKUP, COL_CFG), ClrRed);
                btnDelete.Location = new Point(COL_UNIT, 438);
                btnDelete.Enabled = existing != null;

                var btnCancel = MakeButton("Cancelar", 94, 32, ClrCardAlt, ClrTextSec);
                btnCancel.Location = new Point(284, 438);

                var btnSave = MakeButton("Guardar", 94, 32, Color.FromArgb(10, 24, COL_UNIT), ClrGreen);
                btnSave.Location = new Point(384, 438);

                dlg.Controls.Add(lblTitle);
                dlg.Controls.Add(lblSub);
                dlg.Controls.Add(grid);
                dlg.Controls.Add(lblHint);
                dlg.Controls.Add(btnDelete);
                dlg.Controls.Add(btnCancel);
                dlg.Controls.Add(btnSave);
                // Enter runs the Save handler and Esc runs Cancel.
                dlg.AcceptButton = btnSave;
                dlg.CancelButton = btnCancel;

                // The starting name is recorded before any editing, so the caller can remove the
                // old entry after a rename or delete.
                var result = new CustomerEditState { OriginalName = customer.Name ?? "" };

                // Delete sets both flags so the return check accepts the result, and Customer
                // stays null because the caller only needs OriginalName.
                btnDelete.Click += delegate
                {
                    result.Saved = true;
                    result.Deleted = true;
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                btnCancel.Click += delegate
                {
                    dlg.DialogResult = DialogResult.Cancel;
                    dlg.Close();
                };
                // A blank name shows a warning and returns without setting DialogResult, so the
                // dialog stays open for correction.
                btnSave.Click += delegate
                {
                    var name = (txtName.Text ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        AlredexToast.Show(dlg, "El cliente necesita un nombre.", ToastType.Warning, 3000);
                        return;
                    }

                    result.Saved = true;
                    result.Customer = new CostCustomerSettings
                    {
                        Name = name,
                        TaxId = (txtTaxId.Text ?? "").Trim(),
                        ContactName = (txtContact.Text ?? "").Trim(),
                        Email = (txtEmail.Text ?? "").Trim(),
                        Phone = (txtPhone.Text ?? "").Trim(),
                        Address = (txtAddress.Text ?? "").Trim(),
                        DefaultDiscountPercent = (double)numDiscount.Value,
                        DefaultPaymentTerms = (txtPayment.Text ?? "").Trim(),
                        DefaultDeliveryLeadTime = (txtDelivery.Text ?? "").Trim()
                    };
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                // Closing with the window's close box yields Cancel. A result needs both OK and
                // Saved, so only the Save and Delete handlers can produce one.
                return dlg.ShowDialog(this) == DialogResult.OK && result.Saved ? result : null;
            }
        }

        /// <summary>
        /// Snapshots the quote as text and numbers. SavedAt is local time in round-trip "o" format,
        /// and dates use yyyy-MM-dd with the invariant culture. Status defaults to "Borrador" and
        /// currency to "USD" when blank, and FinalTotal comes from CalculateCommercialTotals.
        /// </summary>
        private CostQuoteHistoryEntrySettings BuildCurrentQuoteHistoryEntry(string source)
        {
            var totals = CalculateCommercialTotals();

            return new CostQuoteHistoryEntrySettings
            {
                SavedAt = DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                ExportKind = source ?? "",
                QuoteNumber = (_txtQuoteNumber.Text ?? "").Trim(),
                CustomerName = (_txtQuoteCustomer.Text ?? "").Trim(),
                ProjectName = (_txtQuoteProject.Text ?? "").Trim(),
                Revision = (_txtQuoteRevision.Text ?? "").Trim(),
                Status = _cbQuoteStatus.SelectedItem?.ToString() ?? "Borrador",
                ConfigName = _lastAnalyzedConfig ?? "",
                LotQuantity = ResolveCurrentLotQuantity(),
                CurrencySymbol = string.IsNullOrWhiteSpace(_txtCurrency.Text) ? "USD" : _txtCurrency.Text.Trim(),
                IssueDate = _dtQuoteIssue.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ValidUntil = _dtQuoteValidUntil.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                DeliveryLeadTime = (_txtQuoteDeliveryLeadTime.Text ?? "").Trim(),
                PaymentTerms = (_txtQuotePaymentTerms.Text ?? "").Trim(),
                DiscountPercent = (double)_numQuoteDiscountPercent.Value,
                TaxPercent = (double)_numQuoteTaxPercent.Value,
                FinalTotal = totals.FinalTotal,
                Notes = (_txtQuoteNotes.Text ?? "").Trim(),
                Terms = (_txtQuoteTerms.Text ?? "").Trim()
            };
        }

        /// <summary>
        /// Works on a clone of the UI-captured history, then puts the new entry first. Sorting
        /// newest-first by parsed SavedAt and taking 200 means that with 200 stored entries, adding
        /// one drops the oldest.
        /// </summary>
        private void AppendCurrentQuoteHistory(string source, bool toast)
        {
            var settings = CaptureSettingsFromUi();
            var history = CloneQuoteHistory(settings.QuoteHistory);
            history.Insert(0, BuildCurrentQuoteHistoryEntry(source));
            // OrderByDescending is stable, so entries with equal parsed timestamps keep their
            // relative order, with the new entry ahead of them.
            settings.QuoteHistory = history
                .OrderByDescending(h => ParseSavedTimestamp(h.SavedAt))
                .Take(200)
                .ToList();
            AlredexSettings.Current.CostEstimator = settings;
            AlredexSettings.Save();

            if (toast)
                AlredexToast.Show(this, "Presupuesto guardado en historial.", ToastType.Success, 3000);
        }

        /// <summary>
        /// Copies a history entry back into the quote controls, with a null entry ignored. Text
        /// fields, numerics, dates and status are set first, then the summaries are refreshed, and
        /// the analysis reruns only if one had already run.
        /// </summary>
        private void ApplyHistoryEntryToUi(CostQuoteHistoryEntrySettings entry)
        {
            if (entry == null) return;

            _txtQuoteCustomer.Text = entry.CustomerName ?? "";
            _txtQuoteNumber.Text = entry.QuoteNumber ?? "";
            _txtQuoteProject.Text = entry.ProjectName ?? "";
            // An entry with a blank revision comes back as "Rev. 0".
            _txtQuoteRevision.Text = string.IsNullOrWhiteSpace(entry.Revision) ? "Rev. 0" : entry.Revision;
            _txtQuoteNotes.Text = entry.Notes ?? "";
            _txtQuoteTerms.Text = entry.Terms ?? "";
            _txtQuoteDeliveryLeadTime.Text = entry.DeliveryLeadTime ?? "";
            _txtQuotePaymentTerms.Text = entry.PaymentTerms ?? "";
            // Auto-numbering is turned on only when the entry carried no quote number, so a stored
            // number is kept as typed.
            _chkQuoteAutoNumber.Checked = string.IsNullOrWhiteSpace(entry.QuoteNumber);

            SetNumericValue(_numQuoteDiscountPercent, entry.DiscountPercent);
            SetNumericValue(_numQuoteTaxPercent, entry.TaxPercent);
            // Lot quantity is raised to at least 1, so an entry stored with 0 restores as 1.
            SetNumericValue(_numLotQuantity, Math.Max(1, entry.LotQuantity));

            // Unparseable dates fall back to today for issue and today plus 15 days for validity.
            _dtQuoteIssue.Value = ParseSavedDate(entry.IssueDate, DateTime.Today);
            _dtQuoteValidUntil.Value = ParseSavedDate(entry.ValidUntil, DateTime.Today.AddDays(15));

            // Status is found by its exact item text. An unknown status selects the first item,
            // and the step is skipped when the combo is empty.
            if (_cbQuoteStatus.Items.Count > 0)
            {
                var idx = _cbQuoteStatus.Items.IndexOf((string.IsNullOrWhiteSpace(entry.Status) ? "Borrador" : entry.Status.Trim()));
                _cbQuoteStatus.SelectedIndex = idx >= 0 ? idx : 0;
            }

            UpdateCommercialSummary();
            UpdateTierSummary();

            if (_hasAnalyzed)
                RunAnalysis();
        }
    }
}
