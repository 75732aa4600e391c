/*
 * Builds the cost estimator window's controls and keeps their layout in step with the window size.
 * The Build methods create the commercial quote inputs, the summary and quantity-tier cards, the
 * export footer and a three-view settings area (commercial data, general rates, per-material rates
 * grid). They add these to container fields such as _commercialPanel, _tierPanel, _summaryPanel,
 * _footerPanel and _settingsContent, and wire control events to the class's recalculation, dialog
 * and export methods. BuildCommercialDataStore must run before BuildSettingsPanel, which places
 * the inputs it creates. Relayout runs the layout steps in a fixed order, and
 * ApplyStartupLayoutAndAnalyze runs layout passes around the first analysis.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste : Form
    {
        /// <summary>
        /// Creates the quote header inputs and subscribes them to recalculation. The inputs are not
        /// positioned here: BuildSettingsPanel places them in _tableQuote, and AddSettingRow would
        /// hit a null control if this method had not run first. Most edits refresh only the
        /// commercial summary. Discount and tax also refresh the cost summary and the tier cards,
        /// and quantity breaks also refresh the tier cards.
        /// </summary>
        private void BuildCommercialDataStore()
        {
            _txtQuoteCustomer = MakeEditableCombo(120);
            _btnEditCustomer = MakeButton("Cliente...", 76, 26, ClrCardAlt, ClrBlue);
            _btnEditCustomer.Click += (s, e) => EditCurrentCustomer();
            // Lets the customer combo and its edit button share one table cell. The height of 54
            // fits inside the 56-pixel rows that BuildSettingsPanel gives rows 0 and 1 of
            // _tableQuote. The children get no positions here.
            _customerHost = new Panel
            {
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Height = 54
            };
            _customerHost.Controls.Add(_txtQuoteCustomer);
            _customerHost.Controls.Add(_btnEditCustomer);
            _txtQuoteNumber = MakeTextInput(120);
            _txtQuoteProject = MakeTextInput(120);
            _txtQuoteRevision = MakeTextInput(80);
            _cbQuoteStatus = MakeCommercialStatusCombo();
            _dtQuoteIssue = MakeDateInput();
            _dtQuoteValidUntil = MakeDateInput();
            _numQuoteDiscountPercent = MakeNumeric(0m, 1000m, 0.1m, 2);
            _numQuoteTaxPercent = MakeNumeric(0m, 1000m, 0.1m, 2);
            _txtQuoteDeliveryLeadTime = MakeTextInput(120);
            _txtQuotePaymentTerms = MakeTextInput(120);
            _txtQuoteQuantityBreaks = MakeTextInput(120);
            _txtQuoteNotes = MakeMultilineInput();
            _txtQuoteTerms = MakeMultilineInput();
            _lblQuoteNotesCaption = MakeSectionSubLabel("Observaciones");
            _lblQuoteTermsCaption = MakeSectionSubLabel("Condiciones");
            _chkQuoteAutoNumber = new CheckBox
            {
                Text = "Auto",
                AutoSize = true,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                Font = FntSmall
            };
            _btnGenerateQuoteNumber = MakeButton("Generar", 84, 26, ClrCard, ClrCyan);
            // Passes true to EnsureQuoteNumber. The Auto checkbox below passes false, and only
            // when the number box is blank. The summary is refreshed afterwards so that it shows
            // the number just generated.
            _btnGenerateQuoteNumber.Click += (s, e) =>
            {
                EnsureQuoteNumber(true);
                UpdateCommercialSummary();
            };
            // Holds the number box, the Generar button and the Auto checkbox in the second
            // 56-pixel row of _tableQuote, the same way _customerHost does for the customer.
            _quoteNumberHost = new Panel
            {
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Height = 54
            };
            _quoteNumberHost.Controls.Add(_txtQuoteNumber);
            _quoteNumberHost.Controls.Add(_btnGenerateQuoteNumber);
            _quoteNumberHost.Controls.Add(_chkQuoteAutoNumber);

            // TextChanged also fires when code assigns Text, so loading a stored quote into these
            // fields refreshes the summary once per field.
            Control[] commercialControls = new Control[]
            {
                _txtQuoteCustomer,
                _txtQuoteNumber,
                _txtQuoteProject,
                _txtQuoteRevision,
                _txtQuoteDeliveryLeadTime,
                _txtQuotePaymentTerms,
                _txtQuoteQuantityBreaks,
                _txtQuoteNotes,
                _txtQuoteTerms
            };
            foreach (Control control in commercialControls)
                control.TextChanged += (s, e) => UpdateCommercialSummary();
            // The quantity-breaks box already got a commercial-summary handler in the loop above.
            // This second handler runs after it, in subscription order.
            _txtQuoteQuantityBreaks.TextChanged += (s, e) => UpdateTierSummary();
            _cbQuoteStatus.SelectedIndexChanged += (s, e) => UpdateCommercialSummary();
            _dtQuoteIssue.ValueChanged += (s, e) => UpdateCommercialSummary();
            _dtQuoteValidUntil.ValueChanged += (s, e) => UpdateCommercialSummary();
            // Discount and tax run the same three refreshes, in the same order, as the tax handler
            // below.
            _numQuoteDiscountPercent.ValueChanged += (s, e) =>
            {
                UpdateCommercialSummary();
                UpdateSummary();
                UpdateTierSummary();
            };
            _numQuoteTaxPercent.ValueChanged += (s, e) =>
            {
                UpdateCommercialSummary();
                UpdateSummary();
                UpdateTierSummary();
            };
            // Acts only when the box becomes checked and the number field is empty or whitespace,
            // so it never overwrites a number the user typed. Unchecking does nothing.
            _chkQuoteAutoNumber.CheckedChanged += (s, e) =>
            {
                if (_chkQuoteAutoNumber.Checked && string.IsNullOrWhiteSpace(_txtQuoteNumber.Text))
                    EnsureQuoteNumber(false);
            };
            // SelectionChangeCommitted is raised only when the user picks an item, not when
            // SelectedIndex or Text is set in code. Loading a quote therefore does not overwrite
            // its fields with the customer's defaults.
            _txtQuoteCustomer.SelectionChangeCommitted += (s, e) => ApplySelectedCustomerDefaults();
        }

        /// <summary>
        /// Two label lines for the commercial summary. AutoSize is off, so AutoEllipsis cuts long
        /// text with an ellipsis once the layout code sets their bounds.
        /// </summary>
        private void BuildCommercialSummaryPanel()
        {
            _lblCommercialPrimary = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                ForeColor = ClrTextPrim,
                Font = FntSmallBold,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _lblCommercialSecondary = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                ForeColor = ClrTextSec,
                Font = FntSmall,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _commercialPanel.Controls.Add(_lblCommercialPrimary);
            _commercialPanel.Controls.Add(_lblCommercialSecondary);
        }

        /// <summary>
        /// Builds exactly four tier cards. Both _tierCards and the panel's controls are cleared
        /// first, so calling this again replaces the cards instead of adding a second set. The
        /// placeholder texts stay until the tier summary writes real values into the card's labels.
        /// </summary>
        private void BuildTierSummaryPanel()
        {
            _tierCards.Clear();
            _tierPanel.Controls.Clear();
            for (int i = 0; i < 4; i++)
            {
                Panel panel = new Panel
                {
                    BackColor = ClrCard
                };
                panel.Paint += PaintSummaryCard;
                Label lblLot = new Label
                {
                    AutoSize = false,
                    BackColor = Color.Transparent,
                    ForeColor = ClrTextSec,
                    Font = FntSmall,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = "Lote -"
                };
                Label lblUnit = new Label
                {
                    AutoSize = false,
                    BackColor = Color.Transparent,
                    ForeColor = ClrTextPrim,
                    Font = FntSmallBold,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = "USD - /u"
                };
                Label lblTotal = new Label
                {
                    AutoSize = false,
                    BackColor = Color.Transparent,
                    ForeColor = ClrCyan,
                    Font = FntSmall,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = "Total -"
                };

                panel.Controls.Add(lblLot);
                panel.Controls.Add(lblUnit);
                panel.Controls.Add(lblTotal);
                _tierPanel.Controls.Add(panel);
                // Keeps references to the card's labels so the labels can be updated later without
                // searching the panel's Controls collection.
                _tierCards.Add(new QuantityTierCard
                {
                    Panel = panel,
                    LotLabel = lblLot,
                    UnitLabel = lblUnit,
                    TotalLabel = lblTotal
                });
            }
        }

        /// <summary>
        /// Builds one card per caption. The accents array is read with the same index, so both
        /// arrays must keep the same length and order: a shorter accents array would throw
        /// IndexOutOfRangeException. Only the last card, Total, gets a different background and a
        /// cyan value. Unlike BuildTierSummaryPanel, this method does not clear _summaryCards
        /// first.
        /// </summary>
        private void BuildSummaryCards()
        {
            string[] captions = { "Material", "Proceso", "Setup", "Indirectos", "Margen", "Total" };
            Color[] accents = { ClrGreen, ClrBlue, ClrAmber, ClrOrange, ClrViolet, ClrCyan };

            for (int i = 0; i < captions.Length; i++)
            {
                bool isTotal = i == captions.Length - 1;
                Panel panel = new Panel
                {
                    BackColor = isTotal ? Color.FromArgb(COL_PROC_COST, 26, 26) : ClrCard
                };
                panel.Paint += PaintSummaryCard;

                Label valueLabel = new Label
                {
                    Text = "0.00",
                    AutoSize = false,
                    Height = 22,
                    BackColor = Color.Transparent,
                    ForeColor = isTotal ? ClrCyan : ClrTextPrim,
                    Font = FntSummaryValue,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                Label captionLabel = new Label
                {
                    Text = captions[i],
                    AutoSize = false,
                    Height = 16,
                    BackColor = Color.Transparent,
                    ForeColor = ClrTextSec,
                    Font = FntSmall,
                    TextAlign = ContentAlignment.MiddleLeft
                };

                panel.Controls.Add(valueLabel);
                panel.Controls.Add(captionLabel);
                _summaryPanel.Controls.Add(panel);
                _summaryCards.Add(new SummaryCard
                {
                    Panel = panel,
                    ValueLabel = valueLabel,
                    CaptionLabel = captionLabel,
                    AccentColor = accents[i]
                });
            }
        }

        /// <summary>
        /// Export buttons start disabled, so none of the four exports can be clicked until code
        /// enables them. The two toggles are created with false.
        /// </summary>
        private void BuildFooter()
        {
            _tglOpenExported = MakeToggle("Abrir exportado", false, ClrBlue);
            _tglOpenFolder = MakeToggle("Abrir carpeta", false, ClrCyan);
            _btnExcel = MakeButton("Excel", 92, 32, Color.FromArgb(10, 24, COL_UNIT), ClrGreen);
            _btnPdf = MakeButton("PDF", 92, 32, Color.FromArgb(36, COL_MARKUP, COL_CFG), ClrRed);
            _btnHtml = MakeButton("HTML", 92, 32, Color.FromArgb(16, COL_UNIT, 30), ClrBlue);
            _btnCsv = MakeButton("CSV", 92, 32, Color.FromArgb(COL_CFG, 16, 30), ClrViolet);
            _btnClose = MakeButton("Cerrar", 96, 32, ClrCard, ClrTextSec);

            _btnExcel.Enabled = false;
            _btnPdf.Enabled = false;
            _btnHtml.Enabled = false;
            _btnCsv.Enabled = false;

            _btnExcel.Click += (s, e) => ExportExcelXml();
            _btnPdf.Click += (s, e) => ExportPdf();
            _btnHtml.Click += (s, e) => ExportHtml();
            _btnCsv.Click += (s, e) => ExportCsv();
            _btnClose.Click += (s, e) => Close();

            _footerPanel.Controls.Add(_tglOpenExported);
            _footerPanel.Controls.Add(_tglOpenFolder);
            _footerPanel.Controls.Add(_btnExcel);
            _footerPanel.Controls.Add(_btnPdf);
            _footerPanel.Controls.Add(_btnHtml);
            _footerPanel.Controls.Add(_btnCsv);
            _footerPanel.Controls.Add(_btnClose);
        }

        /// <summary>
        /// Adds three sections to _settingsContent in this order: quote data, general rates and
        /// per-material rates, with the view switch panel between the first two. The final
        /// SetSettingsView call makes General the initial view. This method needs the hosts and
        /// inputs that BuildCommercialDataStore creates.
        /// </summary>
        private void BuildSettingsPanel()
        {
            _sectionQuote = CreateSectionPanel("Datos comerciales", "Encabezado, condiciones y totales comerciales del presupuesto.");
            _settingsContent.Controls.Add(_sectionQuote);

            // Twelve rows, matching AddSettingRow indexes 0 to 11. The loop gives rows 0 and 1,
            // the customer and number hosts, 56 pixels, and the other rows 29 pixels.
            _tableQuote = new TableLayoutPanel
            {
                BackColor = Color.Transparent,
                ColumnCount = 2,
                RowCount = 12,
                AutoSize = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            _tableQuote.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138f));
            _tableQuote.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < _tableQuote.RowCount; i++)
                _tableQuote.RowStyles.Add(new RowStyle(SizeType.Absolute, i <= 1 ? 56f : 29f));

            _sectionQuote.Controls.Add(_tableQuote);
            AddSettingRow(_tableQuote, 0, "Cliente", _customerHost);
            AddSettingRow(_tableQuote, 1, "Nro presupuesto", _quoteNumberHost);
            AddSettingRow(_tableQuote, 2, "Proyecto", _txtQuoteProject);
            AddSettingRow(_tableQuote, 3, "Revision", _txtQuoteRevision);
            AddSettingRow(_tableQuote, 4, "Estado", _cbQuoteStatus);
            AddSettingRow(_tableQuote, 5, "Emitido el", _dtQuoteIssue);
            AddSettingRow(_tableQuote, 6, "Valido hasta", _dtQuoteValidUntil);
            AddSettingRow(_tableQuote, 7, "Descuento %", _numQuoteDiscountPercent);
            AddSettingRow(_tableQuote, 8, "IVA %", _numQuoteTaxPercent);
            AddSettingRow(_tableQuote, 9, "Escalones", _txtQuoteQuantityBreaks);
            AddSettingRow(_tableQuote, 10, "Entrega estimada", _txtQuoteDeliveryLeadTime);
            AddSettingRow(_tableQuote, 11, "Cond. pago", _txtQuotePaymentTerms);

            _sectionQuote.Controls.Add(_lblQuoteNotesCaption);
            _sectionQuote.Controls.Add(_txtQuoteNotes);
            _sectionQuote.Controls.Add(_lblQuoteTermsCaption);
            _sectionQuote.Controls.Add(_txtQuoteTerms);

            _btnQuoteHistory = MakeButton("Gestion...", 96, 26, ClrCardAlt, ClrBlue);
            // The lambda reads _quoteToolsMenu when the button is clicked, and the menu is only
            // created a few lines below. The null check covers that gap. The menu opens under the
            // button with a 2-pixel gap.
            _btnQuoteHistory.Click += (s, e) =>
            {
                if (_quoteToolsMenu != null)
                    _quoteToolsMenu.Show(_btnQuoteHistory, new Point(0, _btnQuoteHistory.Height + 2));
            };
            _btnQuoteScenarios = MakeButton("Escenarios...", 96, 26, ClrCardAlt, ClrViolet);
            // Stays hidden, and its Click is never wired. Scenarios are reached through the
            // Escenarios A/B item of the Gestion menu instead.
            _btnQuoteScenarios.Visible = false;
            _quoteToolsMenu = new ContextMenuStrip
            {
                BackColor = ClrCard,
                ForeColor = ClrTextPrim,
                Font = FntSmall,
                ShowImageMargin = false,
                ShowCheckMargin = false
            };
            ToolStripMenuItem miHistory = new ToolStripMenuItem("Historial de presupuestos...");
            miHistory.Click += (s, e) => ShowQuoteHistoryDialog();
            ToolStripMenuItem miScenarios = new ToolStripMenuItem("Escenarios A/B...");
            miScenarios.Click += (s, e) => ShowQuoteScenariosDialog();
            _quoteToolsMenu.Items.Add(miHistory);
            _quoteToolsMenu.Items.Add(miScenarios);
            _sectionQuote.Controls.Add(_btnQuoteHistory);
            _sectionQuote.Controls.Add(_btnQuoteScenarios);

            _sectionGeneral = CreateSectionPanel("Tarifas y reglas", "Configura costes base, margen y exportacion.");
            _settingsContent.Controls.Add(_sectionGeneral);

            _settingsModePanel = new Panel
            {
                BackColor = Color.Transparent,
                Height = 38
            };
            _btnShowQuote = MakeButton("Comercial", 88, 30, ClrCard, ClrTextSec);
            _btnShowGeneral = MakeButton("Tarifas", 78, 30, ClrCard, ClrCyan);
            _btnShowRates = MakeButton("Materiales", 88, 30, ClrCard, ClrTextSec);
            // Each button switches the settings area to one view. The buttons' initial colors show
            // Tarifas as active, which matches the General view set at the end.
            _btnShowQuote.Click += (s, e) => SetSettingsView(SettingsPaneMode.Quote);
            _btnShowGeneral.Click += (s, e) => SetSettingsView(SettingsPaneMode.General);
            _btnShowRates.Click += (s, e) => SetSettingsView(SettingsPaneMode.Rates);
            _settingsModePanel.Controls.Add(_btnShowQuote);
            _settingsModePanel.Controls.Add(_btnShowGeneral);
            _settingsModePanel.Controls.Add(_btnShowRates);
            _settingsContent.Controls.Add(_settingsModePanel);

            // Eleven 29-pixel rows, matching AddSettingRow indexes 0 to 10. The first column is
            // 154 pixels wide, wider than the 138 pixels of the quote table.
            _tableGeneral = new TableLayoutPanel
            {
                BackColor = Color.Transparent,
                ColumnCount = 2,
                RowCount = 11,
                AutoSize = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            _tableGeneral.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154f));
            _tableGeneral.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < _tableGeneral.RowCount; i++)
                _tableGeneral.RowStyles.Add(new RowStyle(SizeType.Absolute, 29f));

            _sectionGeneral.Controls.Add(_tableGeneral);

            // The cost fields share one MakeNumeric argument set. Indirectos and Margen use the
            // same percentage arguments as the discount and tax inputs.
            _txtCurrency = MakeTextInput(90);
            _numDefaultMaterialKg = MakeNumeric(0m, 999999m, 0.01m, 2);
            _numDefaultSheetM2 = MakeNumeric(0m, 999999m, 0.01m, 2);
            _numDefaultFinishM2 = MakeNumeric(0m, 999999m, 0.01m, 2);
            _numCutPerMeter = MakeNumeric(0m, 999999m, 0.01m, 2);
            _numBendCost = MakeNumeric(0m, 999999m, 0.01m, 2);
            _numSolidProcessKg = MakeNumeric(0m, 999999m, 0.01m, 2);
            _numSetupLot = MakeNumeric(0m, 999999m, 0.01m, 2);
            _numIndirectPercent = MakeNumeric(0m, 1000m, 0.1m, 2);
            _numMarkupPercent = MakeNumeric(0m, 1000m, 0.1m, 2);
            _numMinimumLeafCost = MakeNumeric(0m, 999999m, 0.01m, 2);

            AddSettingRow(_tableGeneral, 0, "Moneda", _txtCurrency);
            AddSettingRow(_tableGeneral, 1, "Material por kg", _numDefaultMaterialKg);
            AddSettingRow(_tableGeneral, 2, "Chapa por m2", _numDefaultSheetM2);
            AddSettingRow(_tableGeneral, 3, "Acabado por m2", _numDefaultFinishM2);
            AddSettingRow(_tableGeneral, 4, "Corte por metro", _numCutPerMeter);
            AddSettingRow(_tableGeneral, 5, "Plegado por doblez", _numBendCost);
            AddSettingRow(_tableGeneral, 6, "Solido por kg", _numSolidProcessKg);
            AddSettingRow(_tableGeneral, 7, "Preparacion por lote", _numSetupLot);
            AddSettingRow(_tableGeneral, 8, "Indirectos %", _numIndirectPercent);
            AddSettingRow(_tableGeneral, 9, "Margen %", _numMarkupPercent);
            AddSettingRow(_tableGeneral, 10, "Minimo unitario", _numMinimumLeafCost);

            _generalActionsPanel = new Panel
            {
                BackColor = Color.Transparent,
                Height = 34
            };
            _btnSaveSettings = MakeButton("Guardar tarifas", 132, 32, Color.FromArgb(10, 24, COL_UNIT), ClrGreen);
            _btnRestoreDefaults = MakeButton("Restaurar valores", 142, 32, ClrCardAlt, ClrAmber);
            _btnSaveSettings.Click += (s, e) => SaveSettingsFromUi(true);
            _btnRestoreDefaults.Click += (s, e) => RestoreDefaultSettings();
            _generalActionsPanel.Controls.Add(_btnSaveSettings);
            _generalActionsPanel.Controls.Add(_btnRestoreDefaults);
            _sectionGeneral.Controls.Add(_generalActionsPanel);

            _sectionRates = CreateSectionPanel("Tarifas por material", "Ajusta precios especificos por material para cotizar mejor.");
            _settingsContent.Controls.Add(_sectionRates);

            _ratesGrid = BuildRatesGrid();
            _sectionRates.Controls.Add(_ratesGrid);

            _ratesActionsPanel = new Panel
            {
                BackColor = Color.Transparent,
                Height = 34
            };
            _btnRateAdd = MakeButton("Agregar", 96, 32, Color.FromArgb(16, COL_UNIT, 30), ClrBlue);
            _btnRateRemove = MakeButton("Eliminar", 96, 32, Color.FromArgb(36, COL_MARKUP, COL_CFG), ClrRed);
            _btnRateImport = MakeButton("Importar tarifas", 128, 32, ClrCard, ClrCyan);
            // The grid does not let users add rows (AllowUserToAddRows is false), so this button
            // and the import are the ways rows get added. A new row has an empty material name and
            // zero rates, stored as strings.
            _btnRateAdd.Click += (s, e) =>
            {
                _ratesGrid.Rows.Add("", "0.00", "0.00", "0.00");
            };
            _btnRateRemove.Click += (s, e) =>
            {
                // CurrentRow is null when the grid is empty or nothing is selected. The IsNewRow
                // check avoids Rows.Remove on the uncommitted new row, which DataGridView rejects
                // with an exception.
                if (_ratesGrid.CurrentRow != null && !_ratesGrid.CurrentRow.IsNewRow)
                    _ratesGrid.Rows.Remove(_ratesGrid.CurrentRow);
            };
            _btnRateImport.Click += (s, e) => ImportRatesFromFile();
            _ratesActionsPanel.Controls.Add(_btnRateAdd);
            _ratesActionsPanel.Controls.Add(_btnRateRemove);
            _ratesActionsPanel.Controls.Add(_btnRateImport);
            _sectionRates.Controls.Add(_ratesActionsPanel);
            SetSettingsView(SettingsPaneMode.General);
        }

        /// <summary>
        /// Returns a card-style panel with its title and subtitle at fixed positions. It has a
        /// starting height of 280 and sits at the origin. Callers add the section's content below
        /// the labels and add the panel to its parent.
        /// </summary>
        private Panel CreateSectionPanel(string title, string subtitle)
        {
            Panel panel = new Panel
            {
                BackColor = ClrCard,
                Height = 280,
                Location = new Point(0, 0),
                Margin = new Padding(0)
            };
            panel.Paint += PaintSectionPanel;

            Label lblTitle = new Label
            {
                Text = title,
                AutoSize = false,
                Location = new Point(COL_PROC_COST, 10),
                Size = new Size(220, COL_UNIT),
                ForeColor = ClrTextPrim,
                BackColor = Color.Transparent,
                Font = FntSectionTitle
            };
            Label lblSubtitle = new Label
            {
                Text = subtitle,
                AutoSize = false,
                Location = new Point(COL_PROC_COST, 28),
                Size = new Size(280, 16),
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                Font = FntSectionSub
            };

            panel.Controls.Add(lblTitle);
            panel.Controls.Add(lblSubtitle);
            return panel;
        }

        /// <summary>
        /// Four text columns with fill weights 42/18/18/22, which add up to 100. Material gets
        /// about 42 % of the width at any size. Sorting is disabled, so rows keep the order in
        /// which they were added. Users cannot add or delete rows directly, so changes come only
        /// through the buttons and the import.
        /// </summary>
        private DataGridView BuildRatesGrid()
        {
            DataGridView grid = new DataGridView
            {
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
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(28, 32, TierSummaryHeight);
            grid.DefaultCellStyle.SelectionForeColor = ClrTextPrim;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(COL_UNIT, COL_CFG, 32);
            grid.AlternatingRowsDefaultCellStyle.ForeColor = ClrTextPrim;

            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Material", FillWeight = 42f, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kg", FillWeight = 18f, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "m2", FillWeight = 18f, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Acabado", FillWeight = 22f, SortMode = DataGridViewColumnSortMode.NotSortable });
            return grid;
        }

        /// <summary>
        /// Puts a caption in column 0 and the control in column 1 of the given row, and docks both
        /// to fill. It overwrites the control's Dock and Margin, replacing any values set when the
        /// control was created. The 1-pixel top and bottom margin leaves 27 pixels of height for a
        /// control in a 29-pixel row.
        /// </summary>
        private static void AddSettingRow(TableLayoutPanel table, int rowIndex, string label, Control control)
        {
            Label lblCaption = new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                Font = FntSmall
            };
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(0, 1, 0, 1);
            table.Controls.Add(lblCaption, 0, rowIndex);
            table.Controls.Add(control, 1, rowIndex);
        }

        /// <summary>
        /// Runs one full layout pass. The splitter is clamped first, and the minimum window size
        /// and the settings scroll position are handled last, after every panel and settings
        /// section has been resized.
        /// </summary>
        private void Relayout()
        {
            EnsureSafeSplitterDistance();
            LayoutToolbar();
            LayoutSummaryPanel();
            LayoutCommercialPanel();
            LayoutTierSummaryPanel();
            LayoutFooterPanel();
            RelayoutSettingsSections();
            UpdateMinimumWindowSize();
            NormalizeSettingsScroll();
        }

        /// <summary>
        /// Runs the same layout sequence before and after the first RunAnalysis. The sequence is:
        /// fit the window, Relayout, force layout and a synchronous repaint, then reset the
        /// settings scroll to the top. The config combo gets focus before the analysis runs. A
        /// third pass is queued with BeginInvoke, so it runs after the startup code returns and
        /// pending messages are processed. BeginInvoke needs the window handle to exist already.
        /// </summary>
        private void ApplyStartupLayoutAndAnalyze()
        {
            FitWindowToWorkingArea();
            Relayout();
            _toolbarPanel?.PerformLayout();
            PerformLayout();
            Refresh();
            // Resetting the scroll position is best-effort: any exception is swallowed so that
            // startup goes on.
            try { _settingsScroll.AutoScrollPosition = new Point(0, 0); }
            catch { }
            if (_cbConfig != null)
                ActiveControl = _cbConfig;
            RunAnalysis();

            FitWindowToWorkingArea();
            Relayout();
            _toolbarPanel?.PerformLayout();
            PerformLayout();
            Refresh();
            try { _settingsScroll.AutoScrollPosition = new Point(0, 0); }
            catch { }

            BeginInvoke(new Action(() =>
            {
                Relayout();
                _toolbarPanel?.PerformLayout();
                _toolbarPanel?.Invalidate();
                _toolbarPanel?.Update();
                PerformLayout();
                Invalidate(true);
                Update();
                try { _settingsScroll.AutoScrollPosition = new Point(0, 0); }
                catch { }
            }));
        }

        /// <summary>
        /// Keeps the main splitter valid for the current width. It pins the right panel at its
        /// minimum width, gives the rest to the left panel, and clamps the distance into the range
        /// the SplitContainer allows. It returns early, with nothing changed, if the splitter is
        /// missing or disposed, if it has no width, or if no valid range is left.
        /// </summary>
        private void EnsureSafeSplitterDistance()
        {
            if (_splitMain == null || _splitMain.IsDisposed) return;
            int width = _splitMain.ClientSize.Width;
            if (width <= 0) return;

            // Despite its name, splitterWidth holds the client width minus the splitter bar, which
            // is the space both panels share. With a width of 1000 and a 4-pixel bar it is 996.
            int splitterWidth = Math.Max(0, width - _splitMain.SplitterWidth);
            if (splitterWidth <= 0) return;

            int minRight = DesiredRightPanelMin;
            // The left minimum is DesiredLeftPanelMin, capped by the space left after the right
            // minimum, but not lower than RatesSectionBaseHeight.
            int minLeft = Math.Min(DesiredLeftPanelMin, Math.Max(RatesSectionBaseHeight, splitterWidth - minRight));
            // Worked case: with 500 pixels shared and a right minimum of 400, the left minimum
            // becomes max(260, 100) = 260. That still overflows, so the right minimum drops to
            // max(180, 240) = 240, and 260 + 240 fills the 500 exactly. The 260 and 180 floors can
            // still add up to more than the space left; the upper < lower check below handles
            // that.
            if (minLeft + minRight > splitterWidth)
            {
                // Ventana muy estrecha: manda el panel izquierdo.
                minLeft = Math.Max(260, splitterWidth - minRight);
                if (minLeft + minRight > splitterWidth)
                    minRight = Math.Max(180, splitterWidth - minLeft);
            }
            // Each minimum is assigned only when it differs from the current value.
            if (_splitMain.Panel1MinSize != minLeft) _splitMain.Panel1MinSize = minLeft;
            if (_splitMain.Panel2MinSize != minRight) _splitMain.Panel2MinSize = minRight;

            int lower = _splitMain.Panel1MinSize;
            int upper = width - _splitMain.Panel2MinSize - _splitMain.SplitterWidth;
            if (upper < lower)
                return;

            // Places the splitter so the right panel gets exactly minRight. For example, a width
            // of 1000, a 4-pixel bar and minRight 400 give 596. The value is then clamped into
            // [lower, upper].
            int targetLeft = width - minRight - _splitMain.SplitterWidth;
            if (targetLeft < lower) targetLeft = lower;
            if (targetLeft > upper) targetLeft = upper;

            // Any exception from setting SplitterDistance is ignored, which leaves the previous
            // distance in place.
            try
            {
                if (_splitMain.SplitterDistance != targetLeft)
                    _splitMain.SplitterDistance = targetLeft;
            }
            catch { }
        }
    }
}
