/*
 * Exports the estimator's current view rows to a user-chosen file as CSV, HTML or an Excel 2003
 * XML spreadsheet. ExportWithDialog is the shared entry point. It stops when there are no rows,
 * refreshes the quote number and commercial summary, and asks for a path. It then runs one of the
 * three Export*File writers through a delegate, and only after a successful write does it record
 * quote history, save the output folder and run the optional open actions. All writers take their
 * column titles from GetExportHeaders. CSV and HTML take row text from GetRowValues, while the
 * Excel writer takes typed cells from GetExcelRowValues, so the three lists must keep the same 24
 * columns in the same order. Each writer builds the whole document in a StringBuilder and writes
 * it in one call as UTF-8 with a byte order mark.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste : Form
    {
        /// <summary>
        /// Shared export flow. The writer receives the chosen path. If the writer throws, the
        /// exception is reported and shown as an error toast, and no history entry, settings save
        /// or post-export action happens. The ext argument sets both the dialog default extension
        /// and the history format label.
        /// </summary>
        private void ExportWithDialog(string filter, string ext, string fileName, Action<string> writer)
        {
            // An empty view warns and returns before the quote number is touched or a dialog is
            // shown.
            if (_viewRows.Count == 0)
            {
                AlredexToast.Show(this, "No hay filas para exportar.", ToastType.Warning, 3000);
                return;
            }

            // Runs before the dialog so the quote number and totals the writers read are current.
            // These updates stay in place even if the user then cancels.
            EnsureQuoteNumber(false);
            UpdateCommercialSummary();

            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = filter;
                sfd.DefaultExt = ext;
                sfd.FileName = fileName;
                sfd.InitialDirectory = ResolveExportInitialDirectory();
                // AddExtension appends DefaultExt when the typed name has no extension.
                // OverwritePrompt makes the dialog confirm before an existing file is replaced.
                sfd.AddExtension = true;
                sfd.OverwritePrompt = true;

                // Cancelling returns without writing anything.
                if (sfd.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    writer(sfd.FileName);
                    // Format label for the history entry. "xml" is recorded as EXCEL, and any
                    // other extension is upper-cased, for example "csv" becomes "CSV" and "html"
                    // becomes "HTML".
                    string format = ext.Equals("xml", StringComparison.OrdinalIgnoreCase)
                        ? "EXCEL"
                        : ext.ToUpperInvariant();
                    // Reached only when the writer returned without throwing, so history lists
                    // only files that were actually written.
                    AppendCurrentQuoteHistory(format, false);
                    // GetDirectoryName can return null, for instance for a root path. The ""
                    // fallback lets the blank check skip the settings save in that case.
                    string outputDir = Path.GetDirectoryName(sfd.FileName) ?? "";
                    if (!string.IsNullOrWhiteSpace(outputDir))
                    {
                        // The whole estimator settings object is rebuilt from the UI and saved, so
                        // current UI values are persisted together with the folder.
                        // ResolveExportInitialDirectory prefers this folder on the next export.
                        var cfg = CaptureSettingsFromUi();
                        cfg.LastOutputFolder = outputDir;
                        AlredexSettings.Current.CostEstimator = cfg;
                        AlredexSettings.Save();
                    }
                    AlredexToast.Show(this, "Estimador de Coste exportado correctamente.", ToastType.Success, 3000);
                    // Runs after the success toast. Its own failures are swallowed, so they never
                    // turn a finished export into an error message.
                    HandlePostExportActions(sfd.FileName);
                }
                catch (Exception ex)
                {
                    // The two strings tag the exception with this area and method for telemetry.
                    PluginTelemetry.ReportException(ex, "EstimadorCoste.Export", "ExportWithDialog");
                    AlredexToast.Show(this, "Error al exportar: " + ex.Message, ToastType.Error, 3000);
                }
            }
        }

        /// <summary>
        /// Optional follow-ups after an export. They run only when the path is non-blank and the
        /// file exists on disk. The two toggles are checked independently, so both actions can run.
        /// Each Process.Start is wrapped in an empty catch, so a missing viewer or a failed launch
        /// is silently ignored. A null toggle counts as unchecked.
        /// </summary>
        private void HandlePostExportActions(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;

            if (_tglOpenExported != null && _tglOpenExported.Checked)
            {
                try { Process.Start(filePath); }
                catch { }
            }

            if (_tglOpenFolder != null && _tglOpenFolder.Checked)
            {
                // The /select, switch tells Explorer to open the containing folder with the file
                // highlighted. The path is quoted so that spaces in it survive as one argument.
                try { Process.Start("explorer.exe", "/select,\"" + filePath + "\""); }
                catch { }
            }
        }

        /// <summary>
        /// Picks the folder the save dialog starts in. The order is: the saved last output folder
        /// if it still exists, then the source document's folder if it exists, then the user's
        /// Personal (Documents) folder. A folder that has since been deleted is skipped rather than
        /// passed to the dialog.
        /// </summary>
        private string ResolveExportInitialDirectory()
        {
            var settings = AlredexSettings.Current.CostEstimator;
            if (settings != null &&
                !string.IsNullOrWhiteSpace(settings.LastOutputFolder) &&
                Directory.Exists(settings.LastOutputFolder))
                return settings.LastOutputFolder;

            if (!string.IsNullOrWhiteSpace(_sourceDocPath))
            {
                // Exceptions from deriving the folder of a malformed source path are swallowed so
                // the code falls through to the Documents default.
                try
                {
                    string dir = Path.GetDirectoryName(_sourceDocPath);
                    if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                        return dir;
                }
                catch { }
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// The 24 column titles shared by all three formats. GetRowValues and GetExcelRowValues
        /// must return values in this exact order. The HTML writer also passes the column index to
        /// its cell helpers, so inserting or moving a column shifts how every later column is
        /// treated.
        /// </summary>
        private List<string> GetExportHeaders()
        {
            return new List<string>
            {
                "Item","Archivo","Nro pieza","Descripcion","Cantidad","Material",
                "Espesor (mm)","Tipo","Proceso","Peso (kg)","Plano","Area m2",
                "Base material","Costo material","Costo proceso","Setup","Indirectos","Margen","Desc. linea %","Desc. linea","Unitario","Total","Config","Ruta"
            };
        }

        /// <summary>
        /// String form of one row for CSV and HTML. Item and quantity use invariant culture. For
        /// assembly rows, every per-unit cost, weight, area and discount column shows "-". The
        /// Total column still shows a value: RollupTotal for assemblies, TotalLine for parts.
        /// </summary>
        private List<string> GetRowValues(CostEstimatorRow row)
        {
            return new List<string>
            {
                row.Item.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.FileName,
                row.PartNumber,
                row.Description,
                row.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.Material,
                row.Thickness,
                row.Type,
                row.Process,
                row.IsAssembly ? "-" : FormatWeight(row.WeightKg),
                row.IsAssembly ? "-" : row.FlatDimensions,
                row.IsAssembly ? "-" : FormatArea(row.FlatAreaM2),
                row.IsAssembly ? "-" : row.MaterialBasis,
                row.IsAssembly ? "-" : FormatMoney(row.MaterialCostUnit),
                row.IsAssembly ? "-" : FormatMoney(row.ProcessCostUnit),
                row.IsAssembly ? "-" : FormatMoney(row.SetupCostUnit),
                row.IsAssembly ? "-" : FormatMoney(row.IndirectCostUnit),
                row.IsAssembly ? "-" : FormatMoney(row.MarkupCostUnit),
                (row.IsAssembly || row.LineDiscountPercent <= 0d)
                    ? "-"
                    : row.LineDiscountPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                (row.IsAssembly || row.LineDiscountUnit <= 0d)
                    ? "-"
                    : FormatMoney(row.LineDiscountUnit),
                row.IsAssembly ? "-" : FormatMoney(row.TotalUnit),
                FormatMoney(row.IsAssembly ? row.RollupTotal : row.TotalLine),
                row.Config,
                row.FilePath
            };
        }

        /// <summary>
        /// Typed version of GetRowValues for the Excel export. Numeric fields become number cells
        /// so the spreadsheet can calculate with them. The "-" placeholders and the 24-column order
        /// match the string version.
        /// </summary>
        private List<ExcelCellValue> GetExcelRowValues(CostEstimatorRow row)
        {
            double thickness = 0.0;
            // The && short-circuits, so assemblies are never parsed. In that case thickness stays
            // 0.0 and is not used.
            bool hasThicknessNumber = !row.IsAssembly && TryParseInvariantDoubleText(row.Thickness, out thickness);

            return new List<ExcelCellValue>
            {
                MakeExcelNumberCell(row.Item),
                MakeExcelStringCell(row.FileName),
                MakeExcelStringCell(row.PartNumber),
                MakeExcelStringCell(row.Description),
                MakeExcelNumberCell(row.Quantity),
                MakeExcelMaterialCell(row.Material),
                row.IsAssembly
                    ? MakeExcelStringCell("-")
                    : (hasThicknessNumber ? MakeExcelNumberCell(thickness) : MakeExcelStringCell(row.Thickness)),
                MakeExcelStringCell(row.Type),
                MakeExcelStringCell(row.Process),
                row.IsAssembly ? MakeExcelStringCell("-") : MakeExcelNumberCell(row.WeightKg),
                MakeExcelStringCell(row.IsAssembly ? "-" : row.FlatDimensions),
                row.IsAssembly ? MakeExcelStringCell("-") : MakeExcelNumberCell(row.FlatAreaM2),
                MakeExcelStringCell(row.IsAssembly ? "-" : row.MaterialBasis),
                row.IsAssembly ? MakeExcelStringCell("-") : MakeExcelNumberCell(row.MaterialCostUnit),
                row.IsAssembly ? MakeExcelStringCell("-") : MakeExcelNumberCell(row.ProcessCostUnit),
                row.IsAssembly ? MakeExcelStringCell("-") : MakeExcelNumberCell(row.SetupCostUnit),
                row.IsAssembly ? MakeExcelStringCell("-") : MakeExcelNumberCell(row.IndirectCostUnit),
                row.IsAssembly ? MakeExcelStringCell("-") : MakeExcelNumberCell(row.MarkupCostUnit),
                (row.IsAssembly || row.LineDiscountPercent <= 0d) ? MakeExcelStringCell("-") : MakeExcelNumberCell(row.LineDiscountPercent),
                (row.IsAssembly || row.LineDiscountUnit <= 0d) ? MakeExcelStringCell("-") : MakeExcelNumberCell(row.LineDiscountUnit),
                row.IsAssembly ? MakeExcelStringCell("-") : MakeExcelNumberCell(row.TotalUnit),
                MakeExcelNumberCell(row.IsAssembly ? row.RollupTotal : row.TotalLine),
                MakeExcelStringCell(row.Config),
                MakeExcelStringCell(row.FilePath)
            };
        }

        /// <summary>
        /// Writes a semicolon-separated file: one header line, then one line per view row in view
        /// order. Every field goes through CsvField with the same ';' separator used to join the
        /// line, and null values become empty fields first.
        /// </summary>
        private void ExportCsvFile(string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", GetExportHeaders().Select(h => CsvField(h, ';'))));
            foreach (var row in _viewRows)
                sb.AppendLine(string.Join(";", GetRowValues(row).Select(v => CsvField(v ?? "", ';'))));
            // new UTF8Encoding(true) writes a byte order mark, which helps spreadsheet programs
            // recognise the file as UTF-8.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Builds a standalone HTML quote with inline CSS. In order it contains: the title, a meta
        /// line, a grid of quote and customer details, two rows of total cards, an optional
        /// quantity-tier grid, the cost table and a footer. Totals, tiers, customer details and lot
        /// size are read once at the start, and the form fields are trimmed.
        /// </summary>
        private void ExportHtmlFile(string path)
        {
            var totals = CalculateCommercialTotals();
            var tierQuotes = BuildQuantityTierQuotes();

            var sb = new StringBuilder();
            var customerDetails = ResolveCurrentCustomerDetails();
            int quoteLot = ResolveCurrentLotQuantity();
            string quoteCustomer = (_txtQuoteCustomer.Text ?? "").Trim();
            string quoteNumber = (_txtQuoteNumber.Text ?? "").Trim();
            string quoteProject = (_txtQuoteProject.Text ?? "").Trim();
            string quoteNotes = (_txtQuoteNotes.Text ?? "").Trim();
            string quoteTerms = (_txtQuoteTerms.Text ?? "").Trim();
            string quoteRevision = (_txtQuoteRevision.Text ?? "").Trim();
            // When no status is selected in the combo box, the status defaults to "Borrador".
            string quoteStatus = _cbQuoteStatus.SelectedItem == null ? "Borrador" : _cbQuoteStatus.SelectedItem.ToString();
            string quoteDelivery = (_txtQuoteDeliveryLeadTime.Text ?? "").Trim();
            string quotePayment = (_txtQuotePaymentTerms.Text ?? "").Trim();
            sb.AppendLine("<!DOCTYPE html><html lang=\"es\"><head><meta charset=\"UTF-8\">");
            sb.AppendLine("<title>Estimador de Coste - " + HtmlEnc(_docName) + "</title>");
            sb.AppendLine("<style>\nbody{font-family:'Segoe UI',sans-serif;background:#0e0f17;color:#e4e6f4;padding:28px;}\nh1{font-size:20px;margin:0 0 4px;color:#00d2d7;}\np.meta{font-size:12px;color:#6e739b;margin:0 0 18px;}\n.cards{display:grid;grid-template-columns:repeat(6,minmax(120px,1fr));gap:10px;margin:0 0 18px;}\n.card{background:#141624;border:1px solid #202336;padding:12px 14px;}\n.card .cap{font-size:11px;color:#6e739b;margin-bottom:6px;}\n.card .val{font-size:18px;font-weight:700;color:#e4e6f4;}\n.meta-grid{display:grid;grid-template-columns:repeat(2,minmax(240px,1fr));gap:10px;margin:0 0 18px;}\n.meta-card{background:#12141f;border:1px solid #202336;padding:12px 14px;}\n.meta-card .cap{font-size:11px;color:#6e739b;margin-bottom:4px;}\n.meta-card .val{font-size:13px;font-weight:600;color:#e4e6f4;white-space:pre-wrap;}\n.table-wrap{overflow-x:auto;border:1px solid #202336;background:#10121c;}\ntable{border-collapse:collapse;width:100%;min-width:1900px;font-size:12px;table-layout:auto;}\nth{background:#161824;color:#6e739b;padding:10px 14px;text-align:left;border-bottom:2px solid #2a2d45;white-space:nowrap;}\ntd{padding:9px 14px;border-bottom:1px solid #1e2236;vertical-align:top;white-space:normal;word-break:normal;overflow-wrap:normal;}\ntr:nth-child(even) td{background:#12141f;}\ntr:hover td{background:#1c1f30;}\n.asm td{background:#161326;color:#d2c0ff;font-weight:600;}\n.qty{text-align:center;font-weight:700;color:#00d2d7;white-space:nowrap;}\n.money{text-align:right;white-space:nowrap;}\n.soft-wrap{overflow-wrap:anywhere;}\n.path-wrap{overflow-wrap:anywhere;}\n.footer{margin-top:24px;font-size:11px;color:#3b3f60;}\n.tier-grid{display:grid;grid-template-columns:repeat(4,minmax(140px,1fr));gap:10px;margin:0 0 18px;}\n.tier-card{background:#12141f;border:1px solid #202336;padding:12px 14px;}\n.tier-card .cap{font-size:11px;color:#6e739b;margin-bottom:4px;}\n.tier-card .val{font-size:14px;font-weight:700;color:#e4e6f4;}\n.tier-card .sub{font-size:11px;color:#8ea0d9;margin-top:4px;}\n</style></head><body>");

            sb.AppendLine("<h1>Estimador de Coste - " + HtmlEnc(_docName) + "</h1>");
            // string.Format without a provider uses the current culture. In this custom date
            // pattern the slashes become the culture's date separator, unlike the issue and
            // validity dates below, which use invariant culture.
            sb.AppendLine(string.Format(
                "<p class=\"meta\">Configuracion: <strong>{0}</strong> | Lote: <strong>{1}</strong> | Exportado: {2:dd/MM/yyyy HH:mm} | {3} | {4} filas</p>",
                HtmlEnc(_lastAnalyzedConfig), quoteLot, DateTime.Now,
                HtmlEnc(_txtCurrency.Text.Trim()), _viewRows.Count));

            sb.AppendLine("<div class=\"meta-grid\">");
            AppendHtmlMeta(sb, "Cliente", quoteCustomer);
            AppendHtmlMeta(sb, "Nro presupuesto", quoteNumber);
            // A blank revision or status is shown as "-", so the pair always reads as "x / y".
            AppendHtmlMeta(sb, "Revision / Estado", (string.IsNullOrWhiteSpace(quoteRevision) ? "-" : quoteRevision) + " / " + (string.IsNullOrWhiteSpace(quoteStatus) ? "-" : quoteStatus));
            AppendHtmlMeta(sb, "Proyecto", quoteProject);
            AppendHtmlMeta(sb, "Emitido el / Valido hasta",
                _dtQuoteIssue.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) +
                " - " +
                _dtQuoteValidUntil.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));
            AppendHtmlMeta(sb, "Entrega / Pago",
                (string.IsNullOrWhiteSpace(quoteDelivery) ? "-" : quoteDelivery) + " / " +
                (string.IsNullOrWhiteSpace(quotePayment) ? "-" : quotePayment));
            // Customer rows are added only when details were resolved and the field is non-blank.
            // Email and phone share one entry, and a missing half shows "-", so an email alone
            // gives "email / -".
            if (customerDetails != null)
            {
                if (!string.IsNullOrWhiteSpace(customerDetails.ContactName))
                    AppendHtmlMeta(sb, "Contacto", customerDetails.ContactName);
                if (!string.IsNullOrWhiteSpace(customerDetails.Email) || !string.IsNullOrWhiteSpace(customerDetails.Phone))
                    AppendHtmlMeta(sb, "Email / Telefono",
                        (string.IsNullOrWhiteSpace(customerDetails.Email) ? "-" : customerDetails.Email) + " / " +
                        (string.IsNullOrWhiteSpace(customerDetails.Phone) ? "-" : customerDetails.Phone));
                if (!string.IsNullOrWhiteSpace(customerDetails.TaxId))
                    AppendHtmlMeta(sb, "Id fiscal", customerDetails.TaxId);
                if (!string.IsNullOrWhiteSpace(customerDetails.Address))
                    AppendHtmlMeta(sb, "Direccion", customerDetails.Address);
            }
            if (!string.IsNullOrWhiteSpace(quoteNotes))
                AppendHtmlMeta(sb, "Observaciones", quoteNotes);
            if (!string.IsNullOrWhiteSpace(quoteTerms))
                AppendHtmlMeta(sb, "Condiciones", quoteTerms);
            sb.AppendLine("</div>");

            // The first card row holds six cost components, which matches the six-column .cards
            // grid. The second row holds the discount, net, tax and final amounts.
            sb.AppendLine("<div class=\"cards\">");
            AppendHtmlCard(sb, "Material", FormatMoney(totals.Material));
            AppendHtmlCard(sb, "Proceso", FormatMoney(totals.Process));
            AppendHtmlCard(sb, "Setup", FormatMoney(totals.Setup));
            AppendHtmlCard(sb, "Indirectos", FormatMoney(totals.Indirect));
            AppendHtmlCard(sb, "Margen", FormatMoney(totals.Markup));
            AppendHtmlCard(sb, "Subtotal", FormatMoney(totals.Subtotal));
            sb.AppendLine("</div>");
            sb.AppendLine("<div class=\"cards\">");
            // The percent uses "0.##" with the current culture, so a discount of 7.5 shows as
            // "7.5% (amount)" and 10 shows as "10% (amount)".
            AppendHtmlCard(sb, "Descuento", string.Format("{0:0.##}% ({1})", totals.DiscountPercent, FormatMoney(totals.DiscountAmount)));
            AppendHtmlCard(sb, "Neto", FormatMoney(totals.NetBeforeTax));
            AppendHtmlCard(sb, "IVA", string.Format("{0:0.##}% ({1})", totals.TaxPercent, FormatMoney(totals.TaxAmount)));
            AppendHtmlCard(sb, "Total final", FormatMoney(totals.FinalTotal));
            sb.AppendLine("</div>");

            // The tier grid is written only when BuildQuantityTierQuotes returned at least one
            // tier. Each card shows the tier's lot size, its unit price and its final total.
            if (tierQuotes.Count > 0)
            {
                sb.AppendLine("<div class=\"tier-grid\">");
                foreach (var tier in tierQuotes)
                {
                    sb.AppendLine("<div class=\"tier-card\">");
                    sb.AppendLine(string.Format("<div class=\"cap\">Escalon lote {0}</div>", tier.LotQuantity));
                    sb.AppendLine("<div class=\"val\">" + HtmlEnc(FormatMoney(tier.UnitPrice)) + " /u</div>");
                    sb.AppendLine("<div class=\"sub\">Total " + HtmlEnc(FormatMoney(tier.FinalTotal)) + "</div>");
                    sb.AppendLine("</div>");
                }
                sb.AppendLine("</div>");
            }

            sb.AppendLine("<div class=\"table-wrap\"><table><thead><tr>");
            foreach (var h in GetExportHeaders())
                sb.Append("<th>" + HtmlEnc(h) + "</th>");
            sb.AppendLine("</tr></thead><tbody>");

            foreach (var row in _viewRows)
            {
                // Assembly rows get the "asm" class, which the stylesheet highlights. Other rows
                // get an empty class attribute.
                sb.Append("<tr class=\"" + (row.IsAssembly ? "asm" : "") + "\">");
                var vals = GetRowValues(row);
                for (int i = 0; i < vals.Count; i++)
                {
                    // The column index picks the cell class and how the value is rendered. This is
                    // why GetRowValues must follow the header order.
                    string cls = GetHtmlCellClass(i);
                    sb.Append("<td" + cls + ">" + HtmlCellValue(vals[i], i) + "</td>");
                }
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</tbody></table></div>");
            sb.AppendLine("<div class=\"footer\">Generado con AlredexTools | Documento: " + HtmlEnc(_docName) + "</div>");
            sb.AppendLine("</body></html>");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Writes an Excel 2003 XML (SpreadsheetML) workbook with two sheets. "Resumen" holds one
        /// label/value row per quote field and total. "Costes" holds the header row and one typed
        /// row per view row. The "hdr" and "title" style IDs used by the rows are declared once in
        /// the Styles block. Text goes through XmlEscape and money amounts through XmlNumber before
        /// being placed in Data elements.
        /// </summary>
        private void ExportExcelXmlFile(string path)
        {
            var headers = GetExportHeaders();
            var sb = new StringBuilder();
            var totals = CalculateCommercialTotals();
            var tierQuotes = BuildQuantityTierQuotes();
            var customerDetails = ResolveCurrentCustomerDetails();
            int quoteLot = ResolveCurrentLotQuantity();
            string quoteCustomer = (_txtQuoteCustomer.Text ?? "").Trim();
            string quoteNumber = (_txtQuoteNumber.Text ?? "").Trim();
            string quoteProject = (_txtQuoteProject.Text ?? "").Trim();
            string quoteNotes = (_txtQuoteNotes.Text ?? "").Trim();
            string quoteTerms = (_txtQuoteTerms.Text ?? "").Trim();
            string quoteRevision = (_txtQuoteRevision.Text ?? "").Trim();
            string quoteStatus = _cbQuoteStatus.SelectedItem == null ? "Borrador" : _cbQuoteStatus.SelectedItem.ToString();
            string quoteDelivery = (_txtQuoteDeliveryLeadTime.Text ?? "").Trim();
            string quotePayment = (_txtQuotePaymentTerms.Text ?? "").Trim();
            sb.AppendLine("<?xml version=\"1.0\"?>");
            // This processing instruction tells Windows to hand the .xml file to Excel instead of
            // a generic XML viewer.
            sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
            sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
            sb.AppendLine("  <Styles>");
            sb.AppendLine("    <Style ss:ID=\"hdr\"><Font ss:Bold=\"1\"/></Style>");
            sb.AppendLine("    <Style ss:ID=\"title\"><Font ss:Bold=\"1\" ss:Size=\"12\"/></Style>");
            sb.AppendLine("  </Styles>");
            sb.AppendLine("  <Worksheet ss:Name=\"Resumen\"><Table>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"title\"><Data ss:Type=\"String\">Estimador de Coste</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Documento</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(_docName) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Cliente</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(quoteCustomer) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Nro presupuesto</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(quoteNumber) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Proyecto</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(quoteProject) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Revision</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(string.IsNullOrWhiteSpace(quoteRevision) ? "-" : quoteRevision) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Estado</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(string.IsNullOrWhiteSpace(quoteStatus) ? "-" : quoteStatus) + "</Data></Cell></Row>");
            // Each contact field gets its own row and appears only when non-blank. Unlike the HTML
            // export, email and phone are separate rows here.
            if (customerDetails != null)
            {
                if (!string.IsNullOrWhiteSpace(customerDetails.ContactName))
                    sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Contacto</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(customerDetails.ContactName) + "</Data></Cell></Row>");
                if (!string.IsNullOrWhiteSpace(customerDetails.Email))
                    sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Email</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(customerDetails.Email) + "</Data></Cell></Row>");
                if (!string.IsNullOrWhiteSpace(customerDetails.Phone))
                    sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Telefono</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(customerDetails.Phone) + "</Data></Cell></Row>");
                if (!string.IsNullOrWhiteSpace(customerDetails.TaxId))
                    sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Id fiscal</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(customerDetails.TaxId) + "</Data></Cell></Row>");
                if (!string.IsNullOrWhiteSpace(customerDetails.Address))
                    sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Direccion</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(customerDetails.Address) + "</Data></Cell></Row>");
            }
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Configuracion</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(_lastAnalyzedConfig) + "</Data></Cell></Row>");
            // Dates are written as String cells formatted with the current culture, so Excel shows
            // them as text rather than date values.
            sb.AppendLine(string.Format(
                "    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Emitido el</Data></Cell><Cell><Data ss:Type=\"String\">{0:dd/MM/yyyy}</Data></Cell></Row>",
                _dtQuoteIssue.Value));
            sb.AppendLine(string.Format(
                "    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Valido hasta</Data></Cell><Cell><Data ss:Type=\"String\">{0:dd/MM/yyyy}</Data></Cell></Row>",
                _dtQuoteValidUntil.Value));
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Entrega estimada</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(string.IsNullOrWhiteSpace(quoteDelivery) ? "-" : quoteDelivery) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Cond. pago</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(string.IsNullOrWhiteSpace(quotePayment) ? "-" : quotePayment) + "</Data></Cell></Row>");
            // The lot size and row count are integers and are written straight into Number cells.
            sb.AppendLine(string.Format("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Lote</Data></Cell><Cell><Data ss:Type=\"Number\">{0}</Data></Cell></Row>", quoteLot));
            sb.AppendLine(string.Format("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Filas</Data></Cell><Cell><Data ss:Type=\"Number\">{0}</Data></Cell></Row>", _viewRows.Count));
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Subtotal</Data></Cell><Cell><Data ss:Type=\"Number\">" + XmlNumber(totals.Subtotal) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Descuento %</Data></Cell><Cell><Data ss:Type=\"Number\">" + XmlNumber(totals.DiscountPercent) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Descuento</Data></Cell><Cell><Data ss:Type=\"Number\">" + XmlNumber(totals.DiscountAmount) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Neto</Data></Cell><Cell><Data ss:Type=\"Number\">" + XmlNumber(totals.NetBeforeTax) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">IVA %</Data></Cell><Cell><Data ss:Type=\"Number\">" + XmlNumber(totals.TaxPercent) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">IVA</Data></Cell><Cell><Data ss:Type=\"Number\">" + XmlNumber(totals.TaxAmount) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Total final</Data></Cell><Cell><Data ss:Type=\"Number\">" + XmlNumber(totals.FinalTotal) + "</Data></Cell></Row>");
            // One row per quantity tier, labelled with its lot size. The value is a text summary
            // such as "price /u | Total amount", escaped because FormatMoney output is placed
            // inside XML.
            foreach (var tier in tierQuotes)
            {
                var tierSummary = string.Format(
                    "{0} /u | Total {1}",
                    FormatMoney(tier.UnitPrice),
                    FormatMoney(tier.FinalTotal));
                sb.AppendLine(string.Format(
                    "    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Escalon lote {0}</Data></Cell><Cell><Data ss:Type=\"String\">{1}</Data></Cell></Row>",
                    tier.LotQuantity,
                    XmlEscape(tierSummary)));
            }
            // Notes and terms are written only when non-blank, after the tier rows.
            if (!string.IsNullOrWhiteSpace(quoteNotes))
                sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Observaciones</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(quoteNotes) + "</Data></Cell></Row>");
            if (!string.IsNullOrWhiteSpace(quoteTerms))
                sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Condiciones</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(quoteTerms) + "</Data></Cell></Row>");
            sb.AppendLine("  </Table></Worksheet>");

            sb.AppendLine("  <Worksheet ss:Name=\"Costes\"><Table>");
            // The hdr style is applied to the whole header row, and each title is escaped.
            sb.AppendLine("    <Row ss:StyleID=\"hdr\">" + string.Join("", headers.Select(h => "<Cell><Data ss:Type=\"String\">" + XmlEscape(h) + "</Data></Cell>")) + "</Row>");

            foreach (var row in _viewRows)
            {
                var values = GetExcelRowValues(row);
                // Each cell's ss:Type comes from the ExcelCellValue built in GetExcelRowValues.
                // Null values are written as empty Data.
                sb.AppendLine("    <Row>" + string.Join("", values.Select(v => "<Cell><Data ss:Type=\"" + v.Type + "\">" + XmlEscape(v.Value ?? "") + "</Data></Cell>")) + "</Row>");
            }

            sb.AppendLine("  </Table></Worksheet>");
            sb.AppendLine("</Workbook>");

            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }
    }
}
