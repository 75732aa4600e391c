/*
 * Holds the estimator form's dark theme colours and fonts, small holder classes for dialog
 * results, tier cards and commercial totals, and the helpers that format, escape and parse values
 * for the HTML, Excel XML, CSV and PDF exports. ExportPdfFile gathers the commercial totals, tier
 * quotes, customer details and quote fields from the form into a CostEstimatePdfDocument and
 * passes it to CostEstimatePdfExporter. The scenario editor methods work as a cycle:
 * BuildScenarioEditor creates a column of controls, LoadScenarioIntoDialog fills it from stored
 * settings, and the preview, summary and forecast labels are recomputed through
 * CalculateScenarioTotals. SaveScenariosFromDialog reads both columns back and persists them.
 * Money text everywhere follows the currency box, and every price preview stays blank or shows a
 * notice while _lastSnapshot is null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Button = System.Windows.Forms.Button;
namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste : Form
    {
        // ---- UNIVERSAL DARK THEME ----
        static readonly Color ClrBg = Color.FromArgb(14, 15, 23);
        /// <summary>
        /// Header and panel backgrounds are darker than ClrBg, while the card shades are lighter,
        /// so cards stand out from the page behind them.
        /// </summary>
        static readonly Color ClrHeader = Color.FromArgb(8, 9, 15);
        static readonly Color ClrPanel = Color.FromArgb(12, 13, 20);
        static readonly Color ClrCard = Color.FromArgb(20, 22, 36);
        static readonly Color ClrCardAlt = Color.FromArgb(17, 19, 30);
        static readonly Color ClrBorder = Color.FromArgb(32, 35, 54);
        static readonly Color ClrCyan = Color.FromArgb(0, 210, 215);
        static readonly Color ClrBlue = Color.FromArgb(122, 162, 247);
        static readonly Color ClrGreen = Color.FromArgb(48, 196, 119);
        static readonly Color ClrAmber = Color.FromArgb(255, 193, 37);
        static readonly Color ClrOrange = Color.FromArgb(255, 107, 53);
        static readonly Color ClrViolet = Color.FromArgb(160, 110, 255);
        static readonly Color ClrRed = Color.FromArgb(232, 78, 78);
        static readonly Color ClrTextPrim = Color.FromArgb(228, 230, 244);
        static readonly Color ClrTextSec = Color.FromArgb(110, 115, 155);
        static readonly Color ClrPlaceholder = Color.FromArgb(88, 94, 126);
        /// <summary>
        /// The fonts are static, so every instance of the form shares the same Font objects instead
        /// of creating its own.
        /// </summary>
        static readonly Font FntNormal = new Font("Segoe UI", 9F, FontStyle.Regular);
        static readonly Font FntSmall = new Font("Segoe UI", 8.5F, FontStyle.Regular);
        static readonly Font FntSmallBold = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        static readonly Font FntSummaryValue = new Font("Segoe UI", 11F, FontStyle.Bold);
        static readonly Font FntSectionTitle = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        static readonly Font FntSectionSub = new Font("Segoe UI", 8F, FontStyle.Regular);

        /// <summary>
        /// Groups the panel and the two labels of one summary tile with the accent colour used to
        /// draw it.
        /// </summary>
        private sealed class SummaryCard
        {
            public Panel Panel { get; set; }
            public Label ValueLabel { get; set; }
            public Label CaptionLabel { get; set; }
            public Color AccentColor { get; set; }
        }

        /// <summary>
        /// A new instance is an empty "String" cell; the Make helpers below set Type to "String" or
        /// "Number" and always store numbers as invariant-culture text.
        /// </summary>
        private sealed class ExcelCellValue
        {
            public string Type { get; set; } = "String";
            public string Value { get; set; } = "";
        }

        /// <summary>
        /// Carries the Saved and Removed flags for a manual price edit together with the edited
        /// purchase flag and unit price.
        /// </summary>
        private sealed class ManualPriceEditState
        {
            public bool Saved { get; set; }
            public bool Removed { get; set; }
            public bool IsPurchased { get; set; }
            public double ManualUnitPrice { get; set; }
        }

        private sealed class LineDiscountEditState
        {
            public bool Saved { get; set; }
            public bool Removed { get; set; }
            public double DiscountPercent { get; set; }
        }

        private sealed class CustomerEditState
        {
            public bool Saved { get; set; }
            public bool Deleted { get; set; }
            public string OriginalName { get; set; }
            public CostCustomerSettings Customer { get; set; }
        }

        /// <summary>
        /// Key is used both for the default name "Escenario " + Key and for finding the stored
        /// scenario; the remaining members are the controls and labels of one column built by
        /// BuildScenarioEditor.
        /// </summary>
        private sealed class ScenarioEditorState
        {
            public string Key { get; set; }
            public TextBox NameBox { get; set; }
            public NumericUpDown LotBox { get; set; }
            public NumericUpDown DiscountBox { get; set; }
            public NumericUpDown TaxBox { get; set; }
            public ComboBox StatusBox { get; set; }
            public TextBox DeliveryBox { get; set; }
            public TextBox PaymentBox { get; set; }
            public TextBox BreaksBox { get; set; }
            public Label PreviewLabel { get; set; }
            public Label SummaryLabel { get; set; }
            public Label ForecastLabel { get; set; }
        }

        private sealed class QuantityTierCard
        {
            public Panel Panel { get; set; }
            public Label LotLabel { get; set; }
            public Label UnitLabel { get; set; }
            public Label TotalLabel { get; set; }
        }

        /// <summary>
        /// The unit price and total for one lot quantity; ExportPdfFile copies each of these into
        /// the PDF document's own tier quote type.
        /// </summary>
        private sealed class QuantityTierQuote
        {
            public int LotQuantity { get; set; }
            public double UnitPrice { get; set; }
            public double FinalTotal { get; set; }
        }

        /// <summary>
        /// Filled by CalculateCommercialTotals and CalculateScenarioTotals;
        /// UpdateScenarioSummaryBox shows Subtotal, the discount and tax percentages with their
        /// amounts, and FinalTotal from it.
        /// </summary>
        private sealed class CommercialTotals
        {
            public double Material { get; set; }
            public double Process { get; set; }
            public double Setup { get; set; }
            public double Indirect { get; set; }
            public double Markup { get; set; }
            public double Subtotal { get; set; }
            public double DiscountPercent { get; set; }
            public double DiscountAmount { get; set; }
            public double NetBeforeTax { get; set; }
            public double TaxPercent { get; set; }
            public double TaxAmount { get; set; }
            public double FinalTotal { get; set; }
        }

        /// <summary>
        /// Every value is read from the form at call time, and ExportedAt is the moment of export.
        /// A blank currency becomes "USD", as in FormatMoney, and a missing status selection
        /// becomes "Borrador". The customer name comes from the quote text box, while tax id,
        /// contact, email, phone and address come from ResolveCurrentCustomerDetails and turn into
        /// empty strings when it returns null.
        /// </summary>
        private void ExportPdfFile(string path)
        {
            CommercialTotals totals = CalculateCommercialTotals();
            List<QuantityTierQuote> tierQuotes = BuildQuantityTierQuotes();
            CostCustomerSettings customer = ResolveCurrentCustomerDetails();
            // Rows is a new list built with ToList, so later changes to the membership of
            // _viewRows leave the document's list unchanged; the row objects themselves are the
            // same instances.
            var document = new CostEstimatePdfDocument
            {
                DocumentName = _docName,
                SourceConfig = _lastAnalyzedConfig,
                Currency = string.IsNullOrWhiteSpace(_txtCurrency.Text) ? "USD" : _txtCurrency.Text.Trim(),
                Customer = (_txtQuoteCustomer.Text ?? "").Trim(),
                CustomerTaxId = customer == null ? "" : (customer.TaxId ?? ""),
                CustomerContactName = customer == null ? "" : (customer.ContactName ?? ""),
                CustomerEmail = customer == null ? "" : (customer.Email ?? ""),
                CustomerPhone = customer == null ? "" : (customer.Phone ?? ""),
                CustomerAddress = customer == null ? "" : (customer.Address ?? ""),
                QuoteNumber = (_txtQuoteNumber.Text ?? "").Trim(),
                Project = (_txtQuoteProject.Text ?? "").Trim(),
                Revision = (_txtQuoteRevision.Text ?? "").Trim(),
                Status = _cbQuoteStatus.SelectedItem != null ? _cbQuoteStatus.SelectedItem.ToString() : "Borrador",
                Notes = (_txtQuoteNotes.Text ?? "").Trim(),
                Terms = (_txtQuoteTerms.Text ?? "").Trim(),
                DeliveryLeadTime = (_txtQuoteDeliveryLeadTime.Text ?? "").Trim(),
                PaymentTerms = (_txtQuotePaymentTerms.Text ?? "").Trim(),
                IssueDate = _dtQuoteIssue.Value,
                ValidUntil = _dtQuoteValidUntil.Value,
                ExportedAt = DateTime.Now,
                LotQuantity = ResolveCurrentLotQuantity(),
                MaterialTotal = totals.Material,
                ProcessTotal = totals.Process,
                SetupTotal = totals.Setup,
                IndirectTotal = totals.Indirect,
                MarkupTotal = totals.Markup,
                Subtotal = totals.Subtotal,
                DiscountPercent = totals.DiscountPercent,
                DiscountAmount = totals.DiscountAmount,
                NetBeforeTax = totals.NetBeforeTax,
                TaxPercent = totals.TaxPercent,
                TaxAmount = totals.TaxAmount,
                FinalTotal = totals.FinalTotal,
                Rows = _viewRows.ToList(),
                TierQuotes = tierQuotes.Select(t => new CostEstimatePdfDocument.CostEstimateTierQuote
                {
                    LotQuantity = t.LotQuantity,
                    UnitPrice = t.UnitPrice,
                    FinalTotal = t.FinalTotal
                }).ToList()
            };

            // No exception is caught here, so a failure inside Export reaches the caller.
            CostEstimatePdfExporter.Export(path, document);
        }

        /// <summary>
        /// Both caption and value pass through HtmlEnc, so markup characters in either one appear
        /// as text rather than as tags.
        /// </summary>
        private static void AppendHtmlCard(StringBuilder sb, string caption, string value)
        {
            sb.AppendLine("<div class=\"card\"><div class=\"cap\">" + HtmlEnc(caption) + "</div><div class=\"val\">" + HtmlEnc(value) + "</div></div>");
        }

        /// <summary>
        /// A null, empty or whitespace-only value is shown as "-", so the meta card never renders
        /// empty.
        /// </summary>
        private static void AppendHtmlMeta(StringBuilder sb, string caption, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                value = "-";

            sb.AppendLine("<div class=\"meta-card\"><div class=\"cap\">" + HtmlEnc(caption) + "</div><div class=\"val\">" + HtmlEnc(value) + "</div></div>");
        }

        /// <summary>
        /// The checks run in order, so a column that is 4 or lies within COL_MAT_COST..COL_PATH
        /// gets that class even if it also equals 10 or 23. The result starts with a space so it
        /// can follow a tag name directly, and an empty string means no class.
        /// </summary>
        private static string GetHtmlCellClass(int columnIndex)
        {
            if (columnIndex == 4)
                return " class=\"qty\"";

            if (columnIndex >= COL_MAT_COST && columnIndex <= COL_PATH)
                return " class=\"money\"";

            if (columnIndex == 10)
                return " class=\"soft-wrap\"";

            if (columnIndex == 23)
                return " class=\"path-wrap\"";

            return string.Empty;
        }

        /// <summary>
        /// Encoding happens first and the &lt;wbr&gt; tags are added afterwards, so the inserted
        /// tags stay real markup instead of becoming escaped text.
        /// </summary>
        private static string HtmlCellValue(string value, int columnIndex)
        {
            string encoded = HtmlEnc(value ?? string.Empty);

            // Break points are placed after " x " separators and before units; for example, "100 x
            // 50 mm" becomes "100 x <wbr>50<wbr> mm".
            if (columnIndex == 10)
            {
                return encoded
                    .Replace(" x ", " x <wbr>")
                    .Replace(" X ", " X <wbr>")
                    .Replace(" mm", "<wbr> mm");
            }

            // Export column 23 is "Ruta" (GetExportHeaders); the grid's COL_PATH is another position.
            if (columnIndex == 23)
            {
                // Permite cortes de línea seguros dentro de las rutas.
                return encoded
                    .Replace("\\", "\\<wbr>")
                    .Replace("/", "/<wbr>")
                    .Replace("_", "_<wbr>");
            }

            return encoded;
        }

        /// <summary>
        /// A null value becomes an empty string cell.
        /// </summary>
        private static ExcelCellValue MakeExcelStringCell(string value)
        {
            return new ExcelCellValue
            {
                Type = "String",
                Value = value ?? ""
            };
        }

        /// <summary>
        /// Text is only stored as a number when it is wholly numeric: "7075" becomes a Number cell,
        /// while "AISI 304" or "-" stays a String.
        /// </summary>
        private static ExcelCellValue MakeExcelMaterialCell(string value)
        {
            double parsed;
            if (TryParsePureNumericExcelText(value, out parsed))
                return MakeExcelNumberCell(parsed);

            return MakeExcelStringCell(value);
        }

        /// <summary>
        /// The integer is written with the invariant culture, so the cell text has no group
        /// separators in any locale.
        /// </summary>
        private static ExcelCellValue MakeExcelNumberCell(int value)
        {
            return new ExcelCellValue
            {
                Type = "Number",
                Value = value.ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Uses XmlNumber, so up to eight decimals are kept and trailing zeros are dropped.
        /// </summary>
        private static ExcelCellValue MakeExcelNumberCell(double value)
        {
            return new ExcelCellValue
            {
                Type = "Number",
                Value = XmlNumber(value)
            };
        }

        /// <summary>
        /// Always two decimals with a point and no thousands separator: 1234.5 with currency "EUR"
        /// gives "EUR 1234.50", and a blank currency box gives "USD 1234.50".
        /// </summary>
        private string FormatMoney(double value)
        {
            string currency = string.IsNullOrWhiteSpace(_txtCurrency.Text) ? "USD" : _txtCurrency.Text.Trim();
            return currency + " " + value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Negative weights are clamped to 0, and up to three decimals are kept without trailing
        /// zeros: 2.5 gives "2.5" and 1.23456 gives "1.235".
        /// </summary>
        private static string FormatWeight(double value)
        {
            return Math.Max(0.0, value).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Zero or negative areas are shown as "-" rather than a number.
        /// </summary>
        private static string FormatArea(double value)
        {
            return value > 0 ? value.ToString("0.###", CultureInfo.InvariantCulture) : "-";
        }

        /// <summary>
        /// The ampersand is replaced first, so the entities made by the later replacements are not
        /// escaped twice. The apostrophe is left as it is, unlike in XmlEscape.
        /// </summary>
        private static string HtmlEnc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// As in HtmlEnc, "&amp;" is handled first; the apostrophe is also escaped, so the result
        /// can sit inside single- or double-quoted XML attributes.
        /// </summary>
        private static string XmlEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        /// <summary>
        /// A field is quoted only if it contains the separator, a double quote or a line break, and
        /// any inner quotes are doubled. With ';', "a;b" becomes "\"a;b\"" and say "hi" becomes
        /// "\"say \"\"hi\"\"\"". A null value becomes an empty field.
        /// </summary>
        private static string CsvField(string value, char separator)
        {
            if (value == null) return "";
            bool needsQuote = value.Contains(separator.ToString()) || value.Contains("\"") || value.Contains("\r") || value.Contains("\n");
            if (!needsQuote) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Up to eight decimals are kept with no trailing zeros, so 12 gives "12" and 0.1 + 0.2
        /// gives "0.3" rather than the full binary tail.
        /// </summary>
        private static string XmlNumber(double value)
        {
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The "-" placeholder used for empty cells counts as no value. On false, result is 0.
        /// </summary>
        private static bool TryParseInvariantDoubleText(string value, out double result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(value) || value.Trim() == "-") return false;
            return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Only digits, '.', '+' and '-' pass the filter, so "1e5" and "1,5" stay text even though
        /// NumberStyles.Float would read the first. Text that passes the filter but does not parse,
        /// such as "1.2.3" or "--", still returns false.
        /// </summary>
        private static bool TryParsePureNumericExcelText(string value, out double result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(value)) return false;

            string trimmed = value.Trim();
            if (trimmed == "-") return false;

            // Solo se convierte cuando el texto entero es numérico.
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                if (char.IsDigit(ch) || ch == '.' || ch == '+' || ch == '-')
                    continue;

                return false;
            }

            return double.TryParse(
                trimmed,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
        }

        /// <summary>
        /// The lot stored in the last result wins when it is positive. Otherwise the lot box value
        /// is truncated to an int and raised to at least 1, and any exception while reading it also
        /// gives 1.
        /// </summary>
        private int ResolveCurrentLotQuantity()
        {
            if (_currentResult?.Summary != null && _currentResult.Summary.LotQuantity > 0)
                return _currentResult.Summary.LotQuantity;

            try { return Math.Max(1, (int)_numLotQuantity.Value); }
            catch { return 1; }
        }

        /// <summary>
        /// Only the exact "yyyy-MM-dd" form is accepted; any other layout, or a time part, returns
        /// the fallback.
        /// </summary>
        private static DateTime ParseSavedDate(string value, DateTime fallback)
        {
            DateTime parsed;
            if (!string.IsNullOrWhiteSpace(value)
                && DateTime.TryParseExact(
                    value.Trim(),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// RoundtripKind keeps the UTC or local kind that the text states. DateTime.MinValue stands
        /// for a missing or unparsable timestamp.
        /// </summary>
        private static DateTime ParseSavedTimestamp(string value)
        {
            DateTime parsed;
            if (!string.IsNullOrWhiteSpace(value)
                && DateTime.TryParse(
                    value.Trim(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out parsed))
            {
                return parsed;
            }

            return DateTime.MinValue;
        }

        private static double ParseDoubleCell(object value)
        {
            // A null value or blank text reads as 0, not as a failure.
            if (value == null) return 0;
            string raw = (Convert.ToString(value) ?? "").Trim();
            if (string.IsNullOrWhiteSpace(raw)) return 0;

            double parsed;
            // A comma with no point is a decimal comma, as the ';' CSV form writes it: "1,95" reads
            // as 1.95. Then the invariant culture is tried before the current one, so "2.5" reads
            // as 2.5 on any machine. Text that fails both parses returns 0.
            if (raw.IndexOf(',') >= 0 && raw.IndexOf('.') < 0) raw = raw.Replace(',', '.');
            // When a point is present the commas stay, and NumberStyles.Any reads them as
            // thousands separators under the invariant culture, so "1,234.5" gives 1234.5.
            if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
                return parsed;
            if (double.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
                return parsed;
            return 0;
        }

        /// <summary>
        /// Clamps to the control's Minimum and Maximum before assigning, because
        /// NumericUpDown.Value throws ArgumentOutOfRangeException for values outside that range. A
        /// null control is ignored.
        /// </summary>
        private static void SetNumericValue(NumericUpDown control, double value)
        {
            if (control == null) return;
            decimal dec = Convert.ToDecimal(value);
            if (dec < control.Minimum) dec = control.Minimum;
            if (dec > control.Maximum) dec = control.Maximum;
            control.Value = dec;
        }

        /// <summary>
        /// Linear blend with amount clamped to 0..1; channels are truncated and alpha is always
        /// 255. For example, ClrBg to ClrCyan at 0.5 gives (7, 112, 119).
        /// </summary>
        private static Color Blend(Color from, Color to, float amount)
        {
            float keep = Math.Max(0F, Math.Min(1F, amount));
            int r = (int)(from.R + ((to.R - from.R) * keep));
            int g = (int)(from.G + ((to.G - from.G) * keep));
            int b = (int)(from.B + ((to.B - from.B) * keep));
            return Color.FromArgb(255, r, g, b);
        }

        /// <summary>
        /// A null model or an exception from the COM call gives an empty path.
        /// </summary>
        private static string SafeModelPath(ModelDoc2 model)
        {
            try { return (model?.GetPathName()) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Keeps only the text before the first '|', so "Pieza|Extra" gives "Pieza". A blank title,
        /// a null model or a COM failure gives "Documento".
        /// </summary>
        private static string SafeModelTitle(ModelDoc2 model)
        {
            try
            {
                string title = (model?.GetTitle()) ?? "Documento";
                int split = title.IndexOf('|');
                if (split >= 0) title = title.Substring(0, split);
                return string.IsNullOrWhiteSpace(title) ? "Documento" : title.Trim();
            }
            catch { return "Documento"; }
        }

        /// <summary>
        /// Names are trimmed and de-duplicated without regard to case, and their order is kept. A
        /// failure part-way keeps the names already collected. The active configuration is put
        /// first only when it is missing from the list; if it is already present, its position does
        /// not change. An empty result becomes the single name "Default".
        /// </summary>
        private static string[] GetVisibleConfigurationNames(ModelDoc2 model)
        {
            List<string> names = new List<string>();
            try
            {
                object raw = model?.GetConfigurationNames();
                if (raw is object[])
                {
                    foreach (object item in (object[])raw)
                    {
                        string cfg = Convert.ToString(item)?.Trim();
                        if (!string.IsNullOrWhiteSpace(cfg) && !names.Contains(cfg, StringComparer.OrdinalIgnoreCase))
                            names.Add(cfg);
                    }
                }
            }
            catch { }

            string active = GetActiveConfigurationName(model);
            if (!string.IsNullOrWhiteSpace(active) && !names.Contains(active, StringComparer.OrdinalIgnoreCase))
                names.Insert(0, active);
            if (names.Count == 0)
                names.Add("Default");

            return names.ToArray();
        }

        /// <summary>
        /// A null model, no active configuration or a COM exception all give an empty string.
        /// </summary>
        private static string GetActiveConfigurationName(ModelDoc2 model)
        {
            try
            {
                Configuration cfg = model?.IGetActiveConfiguration();
                if (cfg != null)
                    return cfg.Name ?? "";
            }
            catch { }

            return "";
        }

        /// <summary>
        /// The same defaults as LoadScenarioIntoDialog apply: a blank name becomes "Escenario " +
        /// Key, no status becomes "Borrador" and blank breaks become "1,5,10,50". The lot is
        /// truncated to an int and kept at least 1.
        /// </summary>
        private static CostQuoteScenarioSettings ReadScenario(ScenarioEditorState editor)
        {
            return new CostQuoteScenarioSettings
            {
                Key = editor.Key ?? "",
                Name = string.IsNullOrWhiteSpace(editor.NameBox.Text) ? ("Escenario " + editor.Key) : editor.NameBox.Text.Trim(),
                LotQuantity = Math.Max(1, (int)editor.LotBox.Value),
                DiscountPercent = (double)editor.DiscountBox.Value,
                TaxPercent = (double)editor.TaxBox.Value,
                Status = editor.StatusBox.SelectedItem == null ? "Borrador" : (editor.StatusBox.SelectedItem.ToString() ?? "Borrador"),
                DeliveryLeadTime = (editor.DeliveryBox.Text ?? "").Trim(),
                PaymentTerms = (editor.PaymentBox.Text ?? "").Trim(),
                QuantityBreaksCsv = string.IsNullOrWhiteSpace(editor.BreaksBox.Text) ? "1,5,10,50" : editor.BreaksBox.Text.Trim()
            };
        }

        /// <summary>
        /// The unit price is the total divided by the lot that CalculateScenarioTotals reports, and
        /// the lot &gt; 0 guard avoids a division by zero. For example, a total of 1200 for lot 10
        /// gives "Lote 10 | USD 120.00 /u | Total USD 1200.00".
        /// </summary>
        private void UpdateScenarioPreview(ScenarioEditorState editor)
        {
            CostQuoteScenarioSettings scenario = ReadScenario(editor);
            int lot;
            CommercialTotals totals = CalculateScenarioTotals(scenario, out lot);
            if (_lastSnapshot == null)
            {
                editor.PreviewLabel.Text = "Sin analisis base. Abre o actualiza el estimador para comparar escenarios.";
                return;
            }

            double unit = lot > 0 ? totals.FinalTotal / lot : totals.FinalTotal;
            editor.PreviewLabel.Text = "Lote " + lot.ToString(CultureInfo.InvariantCulture) + " | " + FormatMoney(unit) + " /u | Total " + FormatMoney(totals.FinalTotal);
        }

        /// <summary>
        /// Starts from the main form's current settings and then replaces QuoteScenarios with
        /// exactly the two scenarios read from the dialog. The result becomes the current settings
        /// before Save persists them.
        /// </summary>
        private void SaveScenariosFromDialog(ScenarioEditorState scenarioA, ScenarioEditorState scenarioB)
        {
            CostEstimatorSettings settings = CaptureSettingsFromUi();
            settings.QuoteScenarios = new List<CostQuoteScenarioSettings>
            {
                ReadScenario(scenarioA),
                ReadScenario(scenarioB)
            };
            AlredexSettings.Current.CostEstimator = settings;
            AlredexSettings.Save();
        }

        /// <summary>
        /// The numeric values are clamped through SetNumericValue. The status is found by an exact,
        /// case-sensitive match in Items; an unknown status selects the first item, and an empty
        /// list leaves the combo as it is. The preview is refreshed last so it reflects the loaded
        /// values.
        /// </summary>
        private void LoadScenarioIntoDialog(ScenarioEditorState editor, CostQuoteScenarioSettings stored)
        {
            editor.NameBox.Text = string.IsNullOrWhiteSpace(stored.Name) ? ("Escenario " + editor.Key) : stored.Name;
            SetNumericValue(editor.LotBox, stored.LotQuantity);
            SetNumericValue(editor.DiscountBox, stored.DiscountPercent);
            SetNumericValue(editor.TaxBox, stored.TaxPercent);
            editor.DeliveryBox.Text = stored.DeliveryLeadTime ?? "";
            editor.PaymentBox.Text = stored.PaymentTerms ?? "";
            editor.BreaksBox.Text = string.IsNullOrWhiteSpace(stored.QuantityBreaksCsv) ? "1,5,10,50" : stored.QuantityBreaksCsv;
            if (editor.StatusBox.Items.Count > 0)
            {
                int idx = editor.StatusBox.Items.IndexOf(string.IsNullOrWhiteSpace(stored.Status) ? "Borrador" : stored.Status.Trim());
                editor.StatusBox.SelectedIndex = idx >= 0 ? idx : 0;
            }
            UpdateScenarioPreview(editor);
        }

        /// <summary>
        /// One column of the A/B dialog: the scenario's fields, its price at the chosen lot, the
        /// commercial breakdown and the price at each quantity break. The controls sit on a panel
        /// (NameBox.Parent) that the dialog adds. Delivery, payment and breaks are shown read-only,
        /// since the dialog keeps their stored values.
        /// </summary>
        private ScenarioEditorState BuildScenarioEditor(string key, int x, Color accent)
        {
            // The vertical position is fixed at 80 and only x comes from the caller, so the two
            // columns sit side by side.
            var panel = new Panel { Location = new Point(x, 80), Size = new Size(438, 380), BackColor = ClrCard };
            // Draws a 3-pixel strip in the scenario's accent colour along the panel's left edge.
            panel.Paint += (s, e) =>
            {
                using (var br = new SolidBrush(accent)) e.Graphics.FillRectangle(br, 0, 0, 3, panel.Height);
            };

            var editor = new ScenarioEditorState
            {
                Key = key,
                NameBox = MakeTextInput(200),
                LotBox = MakeNumeric(1, 1000000, 1, 0),
                DiscountBox = MakeNumeric(0, 100, 0.5m, 2),
                TaxBox = MakeNumeric(0, 100, 0.5m, 2),
                StatusBox = MakeCommercialStatusCombo(),
                DeliveryBox = MakeTextInput(200),
                PaymentBox = MakeTextInput(200),
                BreaksBox = MakeTextInput(200),
                PreviewLabel = new Label { ForeColor = accent, Font = FntSmallBold },
                SummaryLabel = new Label { ForeColor = ClrTextSec, Font = FntSmall },
                ForecastLabel = new Label { ForeColor = ClrTextPrim, Font = FntSmall }
            };

            var rows = new Control[] { editor.NameBox, editor.LotBox, editor.DiscountBox, editor.TaxBox, editor.StatusBox, editor.DeliveryBox, editor.PaymentBox, editor.BreaksBox };
            var captions = new[] { "Escenario " + key, "Lote", "Descuento %", "Impuesto %", "Estado", "Entrega", "Pago", "Escalones" };
            // Rows are 30 pixels apart, and each caption sits 2 pixels below its control to line
            // up with the text. For example, the tax row (i = 3) has its control at y 98 and its
            // caption at y 100.
            for (int i = 0; i < rows.Length; i++)
            {
                panel.Controls.Add(MakeLabel(captions[i], 14, 10 + i * 30));
                rows[i].Location = new Point(130, 8 + i * 30);
                rows[i].Width = 290;
                panel.Controls.Add(rows[i]);
            }
            foreach (var box in new[] { editor.DeliveryBox, editor.PaymentBox, editor.BreaksBox }) box.ReadOnly = true;

            // The last input row starts at y 218, so the three result labels stack below it from y
            // 252.
            editor.PreviewLabel.SetBounds(14, 252, 410, 20);
            editor.SummaryLabel.SetBounds(14, 274, 410, 36);
            editor.ForecastLabel.SetBounds(14, 312, 410, 60);
            panel.Controls.AddRange(new Control[] { editor.PreviewLabel, editor.SummaryLabel, editor.ForecastLabel });

            // Loading already refreshes the preview; the summary and forecast are then computed
            // from the values just loaded into the controls.
            LoadScenarioIntoDialog(editor, ResolveStoredScenario(key));
            var scenario = ReadScenario(editor);
            UpdateScenarioSummaryBox(editor, CalculateScenarioTotals(scenario, out _));
            UpdateScenarioForecastBox(editor, scenario);
            return editor;
        }

        /// <summary>Refreshes the price line and shows how the total is made up.</summary>
        private void UpdateScenarioSummaryBox(ScenarioEditorState editor, CommercialTotals totals)
        {
            // The preview line is refreshed first. The summary stays empty when there is no
            // snapshot or no totals.
            UpdateScenarioPreview(editor);
            editor.SummaryLabel.Text = _lastSnapshot == null || totals == null
                ? ""
                : "Subtotal " + FormatMoney(totals.Subtotal)
                  + " | Desc. " + totals.DiscountPercent.ToString("0.##", CultureInfo.InvariantCulture) + "% -" + FormatMoney(totals.DiscountAmount)
                  + " | Imp. " + totals.TaxPercent.ToString("0.##", CultureInfo.InvariantCulture) + "% +" + FormatMoney(totals.TaxAmount)
                  + " | Total " + FormatMoney(totals.FinalTotal);
        }

        /// <summary>Prices the scenario at each of its quantity breaks (at most four, as the tier cards).</summary>
        private void UpdateScenarioForecastBox(ScenarioEditorState editor, CostQuoteScenarioSettings scenario)
        {
            if (_lastSnapshot == null || scenario == null)
            {
                editor.ForecastLabel.Text = "";
                return;
            }

            // LotQuantity is replaced for each break and restored in the finally block, so the
            // caller's scenario keeps its own lot even if a calculation throws.
            int lot = scenario.LotQuantity;
            var lines = new List<string>();
            try
            {
                // The breaks are parsed by ResolveQuantityBreaks through a temporary settings
                // object that holds only this scenario's CSV.
                foreach (int breakQty in ResolveQuantityBreaks(new CostEstimatorSettings { QuoteQuantityBreaksCsv = scenario.QuantityBreaksCsv }))
                {
                    scenario.LotQuantity = breakQty;
                    CommercialTotals totals = CalculateScenarioTotals(scenario, out int qty);
                    lines.Add("Lote " + qty.ToString(CultureInfo.InvariantCulture) + ": " + FormatMoney(totals.FinalTotal / qty) + " /u");
                }
            }
            finally
            {
                scenario.LotQuantity = lot;
            }
            // Entries are joined by three spaces, for example "Lote 1: USD 50.00 /u   Lote 5: USD
            // 42.00 /u".
            editor.ForecastLabel.Text = string.Join("   ", lines);
        }
    }
}
