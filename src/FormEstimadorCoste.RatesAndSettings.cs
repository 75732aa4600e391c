/*
 * Persists the cost-estimator settings, builds the quote header and totals, and imports material
 * rates from Excel XML 2003 or CSV files. An import runs through LoadRatesFromFile, which
 * dispatches on the file extension to a parser that turns the file into rows of strings.
 * ParseImportedRatesRows then maps those rows to rates by their header names, LoadRatesGrid shows
 * them, and SaveSettingsFromUi stores them. Shared state lives in
 * AlredexSettings.Current.CostEstimator: SaveSettingsFromUi replaces it, while EnsureQuoteNumber
 * edits it in place and saves it. The Clone helpers copy settings lists into new objects, drop
 * null items and turn null strings into defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste : System.Windows.Forms.Form
    {
        /// <summary>
        /// Captures the whole UI into a new settings object, replaces the stored one, and writes it
        /// with AlredexSettings.Save. Pass toast = false when the caller shows its own message, as
        /// ImportRatesFromFile does.
        /// </summary>
        private void SaveSettingsFromUi(bool toast)
        {
            try
            {
                CostEstimatorSettings settings = CaptureSettingsFromUi();
                // The stored output folder wins over whatever the capture holds, unless the stored
                // folder is blank; then the captured value is kept.
                string existingFolder = (AlredexSettings.Current.CostEstimator ?? new CostEstimatorSettings()).LastOutputFolder;
                if (!string.IsNullOrWhiteSpace(existingFolder))
                    settings.LastOutputFolder = existingFolder;
                AlredexSettings.Current.CostEstimator = settings;
                AlredexSettings.Save();
                if (toast) AlredexToast.Show(this, "Tarifas guardadas correctamente.", ToastType.Success, 3000);
            }
            catch (System.Exception ex)
            {
                // When toast is false, a failure is only reported to telemetry and the user sees
                // nothing.
                PluginTelemetry.ReportException(ex, "EstimadorCoste.SaveSettings", "SaveSettingsFromUi");
                if (toast) AlredexToast.Show(this, "No se pudieron guardar las tarifas: " + ex.Message, ToastType.Error, 3000);
            }
        }

        /// <summary>
        /// Only the UI is reset here; the defaults reach storage when SaveSettingsFromUi next runs.
        /// </summary>
        private void RestoreDefaultSettings()
        {
            ApplySettingsToUi(new CostEstimatorSettings());
            _dtQuoteIssue.Value = System.DateTime.Today;
            // A reset quote is valid for 15 days from its issue date.
            _dtQuoteValidUntil.Value = System.DateTime.Today.AddDays(15);
            UpdateCommercialSummary();
            AlredexToast.Show(this, "Se restauraron los valores por defecto.", ToastType.Success, 3000);
        }

        /// <summary>
        /// Records the active pane and highlights its button: tinted background with cyan text when
        /// active, card colour with secondary text otherwise. Each button is null-checked, so this
        /// can run before the buttons exist.
        /// </summary>
        private void SetSettingsView(SettingsPaneMode mode)
        {
            _settingsPaneMode = mode;
            if (_btnShowQuote != null)
            {
                bool active = mode == SettingsPaneMode.Quote;
                _btnShowQuote.BackColor = active ? Color.FromArgb(12, COL_UNIT, 28) : ClrCard;
                _btnShowQuote.ForeColor = active ? ClrCyan : ClrTextSec;
            }
            if (_btnShowGeneral != null)
            {
                bool active = mode == SettingsPaneMode.General;
                _btnShowGeneral.BackColor = active ? Color.FromArgb(12, COL_UNIT, 28) : ClrCard;
                _btnShowGeneral.ForeColor = active ? ClrCyan : ClrTextSec;
            }
            if (_btnShowRates != null)
            {
                bool active = mode == SettingsPaneMode.Rates;
                _btnShowRates.BackColor = active ? Color.FromArgb(12, COL_UNIT, 28) : ClrCard;
                _btnShowRates.ForeColor = active ? ClrCyan : ClrTextSec;
            }
            // The sections are laid out before the scroll is normalized, so the scroll position is
            // adjusted against the new layout of the chosen pane.
            RelayoutSettingsSections();
            NormalizeSettingsScroll();
            _settingsScroll?.Invalidate();
            _settingsContent?.Invalidate();
        }

        /// <summary>
        /// Rebuilds both summary labels from the quote fields and the current totals; it does
        /// nothing until both labels exist.
        /// </summary>
        private void UpdateCommercialSummary()
        {
            if (_lblCommercialPrimary == null || _lblCommercialSecondary == null)
                return;

            string customer = (_txtQuoteCustomer.Text ?? "").Trim();
            string quoteNumber = (_txtQuoteNumber.Text ?? "").Trim();
            string project = (_txtQuoteProject.Text ?? "").Trim();
            string revision = (_txtQuoteRevision.Text ?? "").Trim();
            // With no status selected, the summary shows "Borrador".
            string status = _cbQuoteStatus?.SelectedItem != null ? _cbQuoteStatus.SelectedItem.ToString() : "Borrador";
            string leadTime = (_txtQuoteDeliveryLeadTime.Text ?? "").Trim();
            string paymentTerms = (_txtQuotePaymentTerms.Text ?? "").Trim();
            // Totals are computed even when the first line shows the placeholder, because the
            // second line always shows the final amount.
            CommercialTotals totals = CalculateCommercialTotals();

            // The placeholder appears only when customer, number and project are all blank;
            // otherwise each blank field shows "-".
            if (string.IsNullOrWhiteSpace(customer) &&
                string.IsNullOrWhiteSpace(quoteNumber) &&
                string.IsNullOrWhiteSpace(project))
            {
                _lblCommercialPrimary.Text = "Sin datos comerciales configurados.";
            }
            else
            {
                _lblCommercialPrimary.Text = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Cliente: {0}   |   Presupuesto: {1} {2}   |   Proyecto: {3}   |   Estado: {4}",
                    string.IsNullOrWhiteSpace(customer) ? "-" : customer,
                    string.IsNullOrWhiteSpace(quoteNumber) ? "-" : quoteNumber,
                    string.IsNullOrWhiteSpace(revision) ? "" : revision,
                    string.IsNullOrWhiteSpace(project) ? "-" : project,
                    string.IsNullOrWhiteSpace(status) ? "-" : status);
            }

            _lblCommercialSecondary.Text = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Emitido: {0:dd/MM/yyyy}   |   Valido hasta: {1:dd/MM/yyyy}   |   Entrega: {2}   |   Pago: {3}   |   Final: {4}",
                _dtQuoteIssue.Value,
                _dtQuoteValidUntil.Value,
                string.IsNullOrWhiteSpace(leadTime) ? "-" : leadTime,
                string.IsNullOrWhiteSpace(paymentTerms) ? "-" : paymentTerms,
                FormatMoney(totals.FinalTotal));
        }

        /// <summary>
        /// Issues the next yearly sequential number when forceNew is set, or when the box is empty
        /// and auto-numbering is checked. The counter is saved before the box is filled, so every
        /// generated number is used up even if the quote is never kept.
        /// </summary>
        private void EnsureQuoteNumber(bool forceNew)
        {
            try
            {
                if (_txtQuoteNumber == null || _chkQuoteAutoNumber == null)
                    return;
                bool shouldGenerate = forceNew || (string.IsNullOrWhiteSpace(_txtQuoteNumber.Text) && _chkQuoteAutoNumber.Checked);
                if (!shouldGenerate)
                    return;

                CostEstimatorSettings settings = AlredexSettings.Current.CostEstimator ?? new CostEstimatorSettings();
                int year = System.DateTime.Today.Year;
                // A change of year restarts the sequence at zero before the increment, so the
                // first number of a new year ends in 0001.
                if (settings.QuoteSequenceYear != year)
                {
                    settings.QuoteSequenceYear = year;
                    settings.QuoteSequenceCounter = 0;
                }
                // Max(0, …) turns a negative stored counter into 0 before the increment, so -3
                // becomes 1; a stored 41 becomes 42 and is formatted as "{year}-0042".
                settings.QuoteSequenceCounter = System.Math.Max(0, settings.QuoteSequenceCounter) + 1;
                settings.QuoteNumber = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}-{1:0000}", year, settings.QuoteSequenceCounter);
                settings.QuoteAutoNumberEnabled = _chkQuoteAutoNumber.Checked;
                AlredexSettings.Current.CostEstimator = settings;
                AlredexSettings.Save();
                _txtQuoteNumber.Text = settings.QuoteNumber;
            }
            catch (System.Exception ex)
            {
                PluginTelemetry.ReportException(ex, "EstimadorCoste.EnsureQuoteNumber", "EnsureQuoteNumber");
            }
        }

        /// <summary>
        /// Reads discount and tax from their numeric controls, using 0 when a control does not
        /// exist, and totals the rows currently shown.
        /// </summary>
        private CommercialTotals CalculateCommercialTotals()
        {
            double discountPercent = _numQuoteDiscountPercent != null ? (double)_numQuoteDiscountPercent.Value : 0.0;
            double taxPercent = _numQuoteTaxPercent != null ? (double)_numQuoteTaxPercent.Value : 0.0;
            return CalculateCommercialTotals(_viewRows, discountPercent, taxPercent);
        }

        /// <summary>
        /// Only non-null rows that count toward the grand total are summed. Each cost part is its
        /// unit cost times quantity, while the subtotal sums TotalLine. The discount is taken from
        /// the subtotal before tax: subtotal 1000, 10% discount gives 100 off and net 900, 21% tax
        /// on 900 gives 189, final 1089.
        /// </summary>
        private static CommercialTotals CalculateCommercialTotals(IEnumerable<CostEstimatorRow> rows, double discountPercent, double taxPercent)
        {
            // A null rows sequence gives all sums as zero.
            List<CostEstimatorRow> summaryRows = (rows ?? Enumerable.Empty<CostEstimatorRow>())
                .Where(r => r != null && r.CountsTowardGrandTotal)
                .ToList();

            double material = summaryRows.Sum(r => r.MaterialCostUnit * r.Quantity);
            double process = summaryRows.Sum(r => r.ProcessCostUnit * r.Quantity);
            double setup = summaryRows.Sum(r => r.SetupCostUnit * r.Quantity);
            double indirect = summaryRows.Sum(r => r.IndirectCostUnit * r.Quantity);
            double markup = summaryRows.Sum(r => r.MarkupCostUnit * r.Quantity);
            double subtotal = summaryRows.Sum(r => r.TotalLine);
            double discountAmount = subtotal * (discountPercent / 100.0);
            double netBeforeTax = subtotal - discountAmount;
            double taxAmount = netBeforeTax * (taxPercent / 100.0);
            double finalTotal = netBeforeTax + taxAmount;

            return new CommercialTotals
            {
                Material = material,
                Process = process,
                Setup = setup,
                Indirect = indirect,
                Markup = markup,
                Subtotal = subtotal,
                DiscountPercent = discountPercent,
                DiscountAmount = discountAmount,
                NetBeforeTax = netBeforeTax,
                TaxPercent = taxPercent,
                TaxAmount = taxAmount,
                FinalTotal = finalTotal
            };
        }

        /// <summary>
        /// Replaces the grid contents with the given rates, or with the default rates when null.
        /// Rows are sorted by key, case-insensitively, and numbers are written with two decimals in
        /// invariant culture. The column order key, kg, m2, finish must match the cell indices that
        /// CaptureRatesFromGrid reads.
        /// </summary>
        private void LoadRatesGrid(IEnumerable<CostMaterialRateSettings> rates)
        {
            _ratesGrid.Rows.Clear();
            foreach (CostMaterialRateSettings rate in (rates ?? CostEstimatorSettings.CreateDefaultMaterialRates()).OrderBy(r => r.MaterialKey ?? "", StringComparer.OrdinalIgnoreCase))
            {
                _ratesGrid.Rows.Add(
                    rate.MaterialKey ?? "",
                    rate.CostPerKg.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    rate.CostPerSquareMeter.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    rate.FinishCostPerSquareMeter.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Reads the grid back into rate objects. The editor's placeholder new row and rows with a
        /// blank key are skipped, and duplicate keys are kept as entered.
        /// </summary>
        private List<CostMaterialRateSettings> CaptureRatesFromGrid()
        {
            List<CostMaterialRateSettings> rates = new List<CostMaterialRateSettings>();
            foreach (System.Windows.Forms.DataGridViewRow row in _ratesGrid.Rows)
            {
                if (row.IsNewRow) continue;

                string key = System.Convert.ToString(row.Cells[0].Value)?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                rates.Add(new CostMaterialRateSettings
                {
                    MaterialKey = key,
                    CostPerKg = ParseDoubleCell(row.Cells[1].Value),
                    CostPerSquareMeter = ParseDoubleCell(row.Cells[2].Value),
                    FinishCostPerSquareMeter = ParseDoubleCell(row.Cells[3].Value)
                });
            }

            // An empty grid is stored as the default rates, so the captured list is never empty.
            if (rates.Count == 0)
                rates = CostEstimatorSettings.CreateDefaultMaterialRates();

            return rates;
        }

        /// <summary>
        /// Asks for a file and loads its rates into the grid. An empty result leaves the grid
        /// untouched and only warns. A successful import is saved without its own toast, reported
        /// with the count of rates, and re-runs the analysis if one has already been done, so costs
        /// use the new rates.
        /// </summary>
        private void ImportRatesFromFile()
        {
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Importar tarifas de material";
                dialog.Filter = "Excel XML 2003 (*.xml)|*.xml|CSV (*.csv)|*.csv";
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                    return;

                try
                {
                    List<CostMaterialRateSettings> imported = LoadRatesFromFile(dialog.FileName);
                    if (imported.Count == 0)
                    {
                        AlredexToast.Show(this, "No se encontraron filas validas de tarifas en el archivo seleccionado.", ToastType.Warning, 3000);
                        return;
                    }

                    LoadRatesGrid(imported);
                    SaveSettingsFromUi(false);
                    AlredexToast.Show(this, imported.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " tarifas importadas desde " + System.IO.Path.GetFileName(dialog.FileName) + ".", ToastType.Success, 3000);
                    if (_hasAnalyzed)
                        RunAnalysis();
                }
                catch (System.Exception ex)
                {
                    PluginTelemetry.ReportException(ex, "EstimadorCoste.ImportRates", "ImportRatesFromFile");
                    AlredexToast.Show(this, "No se pudieron importar las tarifas: " + ex.Message, ToastType.Error, 3000);
                }
            }
        }

        /// <summary>
        /// Dispatches on the lowercased extension. A path whose extension is neither .xml nor .csv,
        /// such as a name typed into the dialog, throws.
        /// </summary>
        private List<CostMaterialRateSettings> LoadRatesFromFile(string path)
        {
            string extension = (System.IO.Path.GetExtension(path ?? "") ?? "").Trim().ToLowerInvariant();
            if (extension == ".xml")
                return LoadRatesFromSpreadsheetXml(path);
            if (extension == ".csv")
                return LoadRatesFromCsv(path);
            throw new System.InvalidOperationException("Formato no soportado. Usa Excel XML 2003 (.xml) o CSV.");
        }

        private List<CostMaterialRateSettings> LoadRatesFromSpreadsheetXml(string path)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // Clearing the resolver keeps the load from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(path);

            System.Xml.XmlNamespaceManager ns = new System.Xml.XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");

            List<List<string>> rows = new List<List<string>>();
            // Matches rows in every worksheet, in document order, so all the sheets form one list
            // of rows.
            System.Xml.XmlNodeList rowNodes = doc.SelectNodes("//ss:Worksheet/ss:Table/ss:Row", ns);
            foreach (System.Xml.XmlNode rowNode in rowNodes)
            {
                List<string> cells = new List<string>();
                // The column position is 1-based. A cell without ss:Index takes the position right
                // after the previous cell.
                int nextIndex = 1;
                System.Xml.XmlNodeList cellNodes = rowNode.SelectNodes("ss:Cell", ns);
                foreach (System.Xml.XmlNode cellNode in cellNodes)
                {
                    int cellIndex = nextIndex;
                    // Looks up the attribute by its "ss" prefix first and then by local name and
                    // namespace, so other prefixes for the same namespace also work. Indexes that
                    // are non-numeric or below 1 are ignored.
                    System.Xml.XmlAttribute indexAttr = cellNode.Attributes?["ss:Index"] ?? cellNode.Attributes?["Index", "urn:schemas-microsoft-com:office:spreadsheet"];
                    if (indexAttr != null && int.TryParse(indexAttr.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsedIndex) && parsedIndex > 0)
                        cellIndex = parsedIndex;

                    // Pads the skipped columns with empty strings. For a cell in column 1 followed
                    // by one with Index 4, two blanks are added, giving [A, "", "", D].
                    while (cells.Count < cellIndex - 1)
                        cells.Add("");

                    System.Xml.XmlNode dataNode = cellNode.SelectSingleNode("ss:Data", ns);
                    string value = dataNode?.InnerText ?? "";
                    cells.Add((value ?? "").Trim());
                    nextIndex = cellIndex + 1;
                }

                // Rows whose cells are all blank are dropped here, before the header search.
                if (cells.Any(v => !string.IsNullOrWhiteSpace(v)))
                    rows.Add(cells);
            }

            return ParseImportedRatesRows(rows);
        }

        /// <summary>
        /// Reads the file as UTF-8, skips blank lines, and picks the separator separately for each
        /// line.
        /// </summary>
        private List<CostMaterialRateSettings> LoadRatesFromCsv(string path)
        {
            var rows = new List<List<string>>();
            foreach (string rawLine in System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8))
            {
                string line = rawLine ?? "";
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                char separator = DetectCsvSeparator(line);
                rows.Add(SplitCsvLine(line, separator));
            }
            return ParseImportedRatesRows(rows);
        }

        /// <summary>
        /// The header is the first row with any non-blank cell. Material is the only required
        /// column; missing optional columns have index -1 and read as empty cells.
        /// </summary>
        private List<CostMaterialRateSettings> ParseImportedRatesRows(List<List<string>> rows)
        {
            if (rows == null || rows.Count == 0)
                return new List<CostMaterialRateSettings>();

            int headerIdx = rows.FindIndex(r => r != null && r.Any(v => !string.IsNullOrWhiteSpace(v)));
            if (headerIdx < 0)
                return new List<CostMaterialRateSettings>();

            List<string> headers = rows[headerIdx].Select(NormalizeImportedRateHeader).ToList();
            int materialIdx = FindImportedHeaderIndex(headers, "material");
            // Aliases are compared, ignoring case, with the normalized headers, so "Costo / kg"
            // becomes "COSTOKG" and matches "costokg".
            int kgIdx = FindImportedHeaderIndex(headers, "kg", "costokg", "costoperkg", "costoporkg", "costperkg");
            int m2Idx = FindImportedHeaderIndex(headers, "m2", "m²", "costom2", "costoporm2", "costpersquaremeter");
            // "Acabado x m²" normalizes to "ACABADOXM2" and matches "acabadoxm2".
            int finishIdx = FindImportedHeaderIndex(headers, "acabado", "finish", "acabadox m2", "acabadoxm2");

            if (materialIdx < 0)
                throw new System.InvalidOperationException("No se encontro una columna Material en el archivo de tarifas.");

            var parsed = new List<CostMaterialRateSettings>();
            for (int i = headerIdx + 1; i < rows.Count; i++)
            {
                List<string> row = rows[i];
                // Rows after the header with a blank material cell are skipped.
                if (row == null) continue;
                string materialKey = GetImportedCell(row, materialIdx);
                if (string.IsNullOrWhiteSpace(materialKey))
                    continue;

                parsed.Add(new CostMaterialRateSettings
                {
                    MaterialKey = materialKey,
                    CostPerKg = ParseDoubleCell(GetImportedCell(row, kgIdx)),
                    CostPerSquareMeter = ParseDoubleCell(GetImportedCell(row, m2Idx)),
                    FinishCostPerSquareMeter = ParseDoubleCell(GetImportedCell(row, finishIdx))
                });
            }

            // Duplicate keys are grouped after trimming, ignoring case, and the last row wins: if
            // "Acero" appears on two rows, the later row's values are kept. The result is sorted
            // by key.
            return parsed
                .GroupBy(r => (r.MaterialKey ?? "").Trim(), StringComparer.CurrentCultureIgnoreCase)
                .Select(g => g.Last())
                .OrderBy(r => r.MaterialKey ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Scans from left to right and returns the first column whose header equals any key,
        /// ignoring case, or -1 if none does.
        /// </summary>
        private static int FindImportedHeaderIndex(List<string> headers, params string[] keys)
        {
            for (int i = 0; i < headers.Count; i++)
            {
                string header = headers[i];
                if (keys.Any(k => string.Equals(header, k, StringComparison.OrdinalIgnoreCase)))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// A negative or out-of-range index gives "", so short rows and missing columns read as
        /// empty cells.
        /// </summary>
        private static string GetImportedCell(List<string> row, int index)
        {
            if (row == null || index < 0 || index >= row.Count)
                return "";
            return (row[index] ?? "").Trim();
        }

        /// <summary>
        /// Uppercases first, so only the uppercase accented vowels need replacing. It then removes
        /// spaces, slashes, dots and underscores and turns "²" into "2": "Costo por m²" becomes
        /// "COSTOPORM2".
        /// </summary>
        private static string NormalizeImportedRateHeader(string value)
        {
            string normalized = (value ?? "").Trim().ToUpperInvariant();
            normalized = normalized.Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U");
            normalized = normalized.Replace("²", "2").Replace("/", "").Replace("\\", "").Replace(" ", "").Replace(".", "").Replace("_", "");
            return normalized;
        }

        /// <summary>
        /// Semicolon wins ties, including lines with neither character. Quoted separators are
        /// counted too, so "Acero;1,50;2" has two semicolons against one comma and splits on ';'.
        /// </summary>
        private static char DetectCsvSeparator(string line)
        {
            int commaCount = line.Count(c => c == ',');
            int semicolonCount = line.Count(c => c == ';');
            return semicolonCount >= commaCount ? ';' : ',';
        }

        /// <summary>
        /// A doubled quote inside quotes adds one literal quote; any other quote toggles quoted
        /// mode and is not kept. Outside quotes, the separator ends a cell, and every cell is
        /// trimmed.
        /// </summary>
        private static List<string> SplitCsvLine(string line, char separator)
        {
            List<string> cells = new List<string>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                    continue;
                }

                // With ';', the line "\"Acero, inox\";3" gives ["Acero, inox", "3"]. A trailing
                // separator leaves a final empty cell.
                if (c == separator && !inQuotes)
                {
                    cells.Add(sb.ToString().Trim());
                    sb.Clear();
                    continue;
                }

                sb.Append(c);
            }
            // The last cell is added after the loop, so even an empty line gives one cell.
            cells.Add(sb.ToString().Trim());
            return cells;
        }

        /// <summary>
        /// Builds new override objects, so later edits to the copy leave the source untouched; null
        /// items are dropped and null strings become "".
        /// </summary>
        private static List<CostManualRowOverrideSettings> CloneManualOverrides(IEnumerable<CostManualRowOverrideSettings> overrides)
        {
            List<CostManualRowOverrideSettings> clone = new List<CostManualRowOverrideSettings>();
            foreach (CostManualRowOverrideSettings item in (overrides ?? Enumerable.Empty<CostManualRowOverrideSettings>()))
            {
                if (item == null) continue;
                clone.Add(new CostManualRowOverrideSettings
                {
                    SelectId = item.SelectId ?? "",
                    FilePath = item.FilePath ?? "",
                    Config = item.Config ?? "",
                    FileName = item.FileName ?? "",
                    PartNumber = item.PartNumber ?? "",
                    IsPurchased = item.IsPurchased,
                    ManualUnitPrice = item.ManualUnitPrice,
                    GroupKey = item.GroupKey ?? "",
                    LineDiscountPercent = item.LineDiscountPercent
                });
            }
            return clone;
        }

        /// <summary>
        /// A missing status becomes "Borrador", a missing currency becomes "USD", and a lot
        /// quantity below 1 is raised to 1.
        /// </summary>
        private static List<CostQuoteHistoryEntrySettings> CloneQuoteHistory(IEnumerable<CostQuoteHistoryEntrySettings> history)
        {
            return (history ?? Enumerable.Empty<CostQuoteHistoryEntrySettings>())
                .Where(item => item != null)
                .Select(item => new CostQuoteHistoryEntrySettings
                {
                    SavedAt = item.SavedAt ?? "",
                    ExportKind = item.ExportKind ?? "",
                    QuoteNumber = item.QuoteNumber ?? "",
                    CustomerName = item.CustomerName ?? "",
                    ProjectName = item.ProjectName ?? "",
                    Revision = item.Revision ?? "",
                    Status = item.Status ?? "Borrador",
                    ConfigName = item.ConfigName ?? "",
                    LotQuantity = System.Math.Max(1, item.LotQuantity),
                    CurrencySymbol = item.CurrencySymbol ?? "USD",
                    IssueDate = item.IssueDate ?? "",
                    ValidUntil = item.ValidUntil ?? "",
                    DeliveryLeadTime = item.DeliveryLeadTime ?? "",
                    PaymentTerms = item.PaymentTerms ?? "",
                    DiscountPercent = item.DiscountPercent,
                    TaxPercent = item.TaxPercent,
                    FinalTotal = item.FinalTotal,
                    Notes = item.Notes ?? "",
                    Terms = item.Terms ?? ""
                })
                .ToList();
        }

        /// <summary>
        /// Blank quantity breaks default to "1,5,10,50". If no scenario remains, the default
        /// scenarios are returned, so the result is never empty.
        /// </summary>
        private static List<CostQuoteScenarioSettings> CloneQuoteScenarios(IEnumerable<CostQuoteScenarioSettings> scenarios)
        {
            List<CostQuoteScenarioSettings> clone = (scenarios ?? Enumerable.Empty<CostQuoteScenarioSettings>())
                .Where(item => item != null)
                .Select(item => new CostQuoteScenarioSettings
                {
                    Key = item.Key ?? "",
                    Name = item.Name ?? "",
                    LotQuantity = System.Math.Max(1, item.LotQuantity),
                    DiscountPercent = item.DiscountPercent,
                    TaxPercent = item.TaxPercent,
                    Status = item.Status ?? "Borrador",
                    DeliveryLeadTime = item.DeliveryLeadTime ?? "",
                    PaymentTerms = item.PaymentTerms ?? "",
                    QuantityBreaksCsv = string.IsNullOrWhiteSpace(item.QuantityBreaksCsv) ? "1,5,10,50" : item.QuantityBreaksCsv
                })
                .ToList();
            if (clone.Count == 0)
                clone = CostEstimatorSettings.CreateDefaultQuoteScenarios();
            return clone;
        }

        /// <summary>
        /// Rebuilds the customer list from the catalog, with trimmed names in sorted order and
        /// blank names skipped. The typed text is saved first and put back in the finally block,
        /// because clearing the items can change it.
        /// </summary>
        private void LoadCustomerCatalog(IEnumerable<CostCustomerSettings> customers)
        {
            if (_txtQuoteCustomer == null) return;
            string currentText = _txtQuoteCustomer.Text ?? "";
            _txtQuoteCustomer.BeginUpdate();
            try
            {
                _txtQuoteCustomer.Items.Clear();
                foreach (CostCustomerSettings item in (customers ?? Enumerable.Empty<CostCustomerSettings>()).Where(c => c != null && !string.IsNullOrWhiteSpace(c.Name)).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    _txtQuoteCustomer.Items.Add(item.Name.Trim());
                }
            }
            finally
            {
                _txtQuoteCustomer.EndUpdate();
                _txtQuoteCustomer.Text = currentText;
            }
        }

        /// <summary>
        /// Copies the stored catalog and drops customers without a name. If a customer name is
        /// typed, the matching entry, found by trimmed name ignoring case, or a new entry, takes
        /// the current discount, payment terms and lead time, so the last values used become that
        /// customer's defaults.
        /// </summary>
        private List<CostCustomerSettings> SyncCustomerCatalog(IEnumerable<CostCustomerSettings> existing)
        {
            List<CostCustomerSettings> customers = (existing ?? Enumerable.Empty<CostCustomerSettings>())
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
            string currentName = (_txtQuoteCustomer?.Text ?? "").Trim();
            // With no current name, the copy comes back in its input order, unsorted.
            if (string.IsNullOrWhiteSpace(currentName))
                return customers;

            CostCustomerSettings item = customers.FirstOrDefault(c => string.Equals((c.Name ?? "").Trim(), currentName, StringComparison.CurrentCultureIgnoreCase));
            if (item == null)
            {
                item = new CostCustomerSettings();
                customers.Add(item);
            }

            item.Name = currentName;
            item.DefaultDiscountPercent = _numQuoteDiscountPercent != null ? (double)_numQuoteDiscountPercent.Value : 0.0;
            item.DefaultPaymentTerms = (_txtQuotePaymentTerms?.Text ?? "").Trim();
            item.DefaultDeliveryLeadTime = (_txtQuoteDeliveryLeadTime?.Text ?? "").Trim();
            return customers.OrderBy(c => c.Name ?? "", StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Looks the typed name up in the stored catalog, not in the list items, and does nothing
        /// when it is not found.
        /// </summary>
        private void ApplySelectedCustomerDefaults()
        {
            string customerName = (_txtQuoteCustomer?.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(customerName)) return;
            CostEstimatorSettings settings = AlredexSettings.Current.CostEstimator ?? new CostEstimatorSettings();
            CostCustomerSettings customer = (settings.CustomerCatalog ?? new List<CostCustomerSettings>())
                .FirstOrDefault(c => c != null && string.Equals((c.Name ?? "").Trim(), customerName, StringComparison.CurrentCultureIgnoreCase));
            if (customer == null) return;

            // The stored discount is always applied, even 0. Terms and lead time only replace the
            // current text when they are not blank.
            SetNumericValue(_numQuoteDiscountPercent, customer.DefaultDiscountPercent);
            if (!string.IsNullOrWhiteSpace(customer.DefaultPaymentTerms))
                _txtQuotePaymentTerms.Text = customer.DefaultPaymentTerms;
            if (!string.IsNullOrWhiteSpace(customer.DefaultDeliveryLeadTime))
                _txtQuoteDeliveryLeadTime.Text = customer.DefaultDeliveryLeadTime;
        }
    }
}
