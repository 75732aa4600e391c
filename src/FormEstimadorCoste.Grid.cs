/*
 * Turns cost estimator rows into the grid, the summary cards, the quantity-tier cards, the status
 * line and the export-button state, and runs the right-click manual-price flow. When grouping is
 * used, BuildGroupedRowKey gives rows that should merge a shared key, and CreateGroupedRow folds
 * each group into one level-0 row with quantity-weighted unit costs. Tier quotes rerun _engine on
 * _lastSnapshot once per lot quantity, each time with a separate settings object whose LotQuantity
 * differs. FillGrid stores each CostEstimatorRow in its grid row's Tag, and
 * GetSelectedEstimatorRow and the menu handlers read it back from there. Manual-price edits change
 * settings captured from the UI, save them and then call RunAnalysis again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste : Form
    {
        // ======================================================================
        //  Static helpers
        // ======================================================================
        private static string BuildGroupedRowKey(CostEstimatorRow row)
        {
            // A null row gets the empty key. No real row can produce that key, because every other
            // key joins thirteen values with twelve "|" separators.
            if (row == null) return string.Empty;

            // Each text field is trimmed and upper-cased, so "Acero " and "acero" fall into the
            // same group.
            var filePath = NormalizeGroupValue(row.FilePath);
            var config = NormalizeGroupValue(row.Config);
            var file = NormalizeGroupValue(row.FileName);
            var part = NormalizeGroupValue(row.PartNumber);
            var material = NormalizeGroupValue(row.Material);
            var thickness = NormalizeGroupValue(row.Thickness);
            var type = NormalizeGroupValue(row.Type);
            var process = NormalizeGroupValue(row.Process);
            var flatDims = NormalizeGroupValue(row.FlatDimensions);
            var matBasis = NormalizeGroupValue(row.MaterialBasis);
            // Prices and discounts use the invariant culture with at most four decimals, so the
            // key does not change with the user's locale. For example, 3.14159 becomes "3.1416",
            // and zero or negative values become "0".
            var manualPrice = row.ManualUnitPrice > 0d ? row.ManualUnitPrice.ToString("0.####", CultureInfo.InvariantCulture) : "0";
            var lineDiscount = row.LineDiscountPercent > 0d ? row.LineDiscountPercent.ToString("0.####", CultureInfo.InvariantCulture) : "0";

            // The purchased flag, manual price and line discount are part of the key. Rows that
            // match geometrically but are priced differently therefore stay apart.
            return string.Join("|",
                filePath,
                config,
                file,
                part,
                material,
                thickness,
                type,
                process,
                flatDims,
                matBasis,
                row.IsPurchased ? "1" : "0",
                manualPrice,
                lineDiscount);
        }

        private static string NormalizeGroupValue(string value)
        {
            // A null value becomes empty before trimming. For example, "  s275 " becomes "S275".
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Merges one group into a single level-0 leaf row numbered item. Text, geometry and weight
        /// come from the first non-null member, so that member's original casing is what gets
        /// displayed.
        /// </summary>
        private static CostEstimatorRow CreateGroupedRow(int item, System.Linq.IGrouping<string, CostEstimatorRow> group)
        {
            // Null members are dropped. If none remain, a bare row carrying only Item is returned.
            var members = group.Where(r => r != null).ToList();
            var first = members.FirstOrDefault();
            if (first == null)
                return new CostEstimatorRow { Item = item };

            // Negative quantities add nothing to the total. If the sum is not positive, the first
            // member's quantity is used, with a floor of 1. For example, members with quantities 0
            // and 0 give totalQty = 1.
            var totalQty = members.Sum(r => Math.Max(0, r.Quantity));
            if (totalQty <= 0) totalQty = Math.Max(1, first.Quantity);
            // Each unit cost is weighted by its member's own Quantity and later divided by
            // totalQty. For example, 2 units at 10 plus 3 units at 20 give 80 / 5 = 16 per unit.
            var sumWeightedMat = members.Sum(r => r.MaterialCostUnit * r.Quantity);
            var sumWeightedProc = members.Sum(r => r.ProcessCostUnit * r.Quantity);
            var sumWeightedSetup = members.Sum(r => r.SetupCostUnit * r.Quantity);
            var sumWeightedIndirect = members.Sum(r => r.IndirectCostUnit * r.Quantity);
            var sumWeightedMarkup = members.Sum(r => r.MarkupCostUnit * r.Quantity);
            // Line totals are already per line, so they are summed directly and also become
            // TotalLine and RollupTotal of the merged row.
            var sumWeightedTotal = members.Sum(r => r.TotalLine);

            // IsVirtual and CountsTowardGrandTotal are true if any member has them set. The other
            // flags follow the first member.
            var merged = new CostEstimatorRow
            {
                Item = item,
                Level = 0,
                Quantity = totalQty,
                FileName = first.FileName,
                PartNumber = first.PartNumber,
                Description = first.Description,
                Material = first.Material,
                Thickness = first.Thickness,
                Type = first.Type,
                Process = first.Process,
                Config = first.Config,
                FilePath = first.FilePath,
                FlatDimensions = first.FlatDimensions,
                MaterialBasis = first.MaterialBasis,
                IsAssembly = false,
                IsVirtual = members.Any(r => r.IsVirtual),
                IsSheetMetal = first.IsSheetMetal,
                IsBent = first.IsBent,
                IsPurchased = first.IsPurchased,
                WeightKg = first.WeightKg,
                FlatAreaM2 = first.FlatAreaM2,
                EstimatedCutLengthM = first.EstimatedCutLengthM,
                BendCount = first.BendCount,
                ManualUnitPrice = first.ManualUnitPrice,
                LineDiscountPercent = first.LineDiscountPercent,
                LineDiscountUnit = totalQty > 0 ? members.Sum(r => r.LineDiscountUnit * r.Quantity) / totalQty : first.LineDiscountUnit,
                MaterialCostUnit = totalQty > 0 ? sumWeightedMat / totalQty : first.MaterialCostUnit,
                ProcessCostUnit = totalQty > 0 ? sumWeightedProc / totalQty : first.ProcessCostUnit,
                SetupCostUnit = totalQty > 0 ? sumWeightedSetup / totalQty : first.SetupCostUnit,
                IndirectCostUnit = totalQty > 0 ? sumWeightedIndirect / totalQty : first.IndirectCostUnit,
                MarkupCostUnit = totalQty > 0 ? sumWeightedMarkup / totalQty : first.MarkupCostUnit,
                TotalUnit = totalQty > 0 ? sumWeightedTotal / totalQty : first.TotalUnit,
                TotalLine = sumWeightedTotal,
                RollupTotal = sumWeightedTotal,
                CountsTowardGrandTotal = members.Any(r => r.CountsTowardGrandTotal)
            };

            // Selection ids from all members are merged. Blank ids are skipped, and duplicates
            // that differ only in case are kept once, using the first casing seen.
            foreach (var id in members
                .SelectMany(r => r.SelectIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                merged.SelectIds.Add(id);
            }

            return merged;
        }


        // ======================================================================
        //  Export buttons state
        // ======================================================================
        private void UpdateExportButtonsState()
        {
            // Exports need a finished analysis and at least one visible row, and they stay
            // disabled while a computation runs.
            var enabled = _hasAnalyzed && _viewRows.Count > 0 && !_computing;
            _btnExcel.Enabled = enabled;
            _btnPdf.Enabled = enabled;
            _btnHtml.Enabled = enabled;
            _btnCsv.Enabled = enabled;
        }

        // ======================================================================
        //  Status updater
        // ======================================================================
        private void UpdateStatusFromVisibleRows()
        {
            // Does nothing when the status label does not exist.
            if (_lblStatus == null) return;

            // While computing, the progress message replaces the summary.
            if (_computing)
            {
                _lblStatus.Text = "Actualizando costes del lote...";
                return;
            }

            // Before any result exists, the label shows a hint to use Actualizar instead of
            // counts.
            if (!_hasAnalyzed || _currentResult == null)
            {
                _lblStatus.Text = "La cotizacion del lote se genera al abrir. Usa Actualizar si cambias lote, configuracion o tarifas.";
                return;
            }

            var lotQty   = ResolveCurrentLotQuantity();
            // Assembly rows are excluded, and each leaf counts at least one unit. For example,
            // leaves with quantities 0 and 3 report 4 units.
            var totalQty = _viewRows.Where(r => !r.IsAssembly).Sum(r => Math.Max(1, r.Quantity));
            var total    = CalculateCommercialTotals().FinalTotal;
            // Placeholder {4} places " | Agrupado" right after the visible-row count when the
            // grouping toggle is checked.
            var grouped  = _tglGroupRepeated != null && _tglGroupRepeated.Checked ? " | Agrupado" : "";

            _lblStatus.Text = string.Format(CultureInfo.InvariantCulture,
                "Analisis completo. {0} filas visibles{4} | Lote {1} | {2} unidades | Total {3}",
                _viewRows.Count, lotQty, totalQty, FormatMoney(total), grouped);
        }

        // ======================================================================
        //  Summary refresh
        // ======================================================================
        private void UpdateSummary()
        {
            // Values are assigned to cards by position: material, process, setup, indirect,
            // markup, final total. Cards beyond the sixth are left untouched.
            var totals = CalculateCommercialTotals();
            var vals = new[] { FormatMoney(totals.Material), FormatMoney(totals.Process),
                               FormatMoney(totals.Setup),    FormatMoney(totals.Indirect),
                               FormatMoney(totals.Markup),   FormatMoney(totals.FinalTotal) };
            for (int i = 0; i < _summaryCards.Count && i < vals.Length; i++)
            {
                _summaryCards[i].ValueLabel.Text = vals[i];
                // The card at the last index is painted cyan when the loop reaches it, which marks
                // the final total when there are exactly six cards.
                if (i == _summaryCards.Count - 1)
                    _summaryCards[i].ValueLabel.ForeColor = ClrCyan;
            }
        }

        private void UpdateTierSummary()
        {
            // With no tier cards, this returns before BuildQuantityTierQuotes, so no engine reruns
            // happen.
            if (_tierCards.Count == 0) return;

            var tierQuotes = BuildQuantityTierQuotes();
            for (int i = 0; i < _tierCards.Count; i++)
            {
                var card = _tierCards[i];
                // Cards without a matching quote show dashes and a zero unit price.
                // ResolveQuantityBreaks never yields more than four quotes.
                if (i < tierQuotes.Count)
                {
                    var tq = tierQuotes[i];
                    card.LotLabel.Text = "Lote " + tq.LotQuantity.ToString(CultureInfo.InvariantCulture);
                    card.UnitLabel.Text = FormatMoney(tq.UnitPrice) + " /u";
                    card.TotalLabel.Text = "Total " + FormatMoney(tq.FinalTotal);
                }
                else
                {
                    card.LotLabel.Text = "Lote -";
                    card.UnitLabel.Text = FormatMoney(0d) + " /u";
                    card.TotalLabel.Text = "Total -";
                }
            }
        }

        // ======================================================================
        //  Quote tiers
        // ======================================================================
        private List<QuantityTierQuote> BuildQuantityTierQuotes()
        {
            var quotes = new List<QuantityTierQuote>();
            // Without a snapshot there is nothing to re-estimate, so an empty list comes back and
            // every tier card shows dashes.
            if (_lastSnapshot == null) return quotes;

            var current = CaptureSettingsFromUi();
            var breaks = ResolveQuantityBreaks(current);
            foreach (var breakQty in breaks)
            {
                var tierSettings = CloneSettingsForTier(current, breakQty);
                // Each break reruns the full estimate on the same snapshot. The quote-level
                // discount and tax from the current settings then apply to each tier's rows.
                var tierResult = _engine.EstimateFromSnapshot(_lastSnapshot, tierSettings);
                var tierTotals = CalculateCommercialTotals(
                    tierResult.Rows,
                    current.QuoteDiscountPercent,
                    current.QuoteTaxPercent);
                quotes.Add(new QuantityTierQuote
                {
                    LotQuantity = breakQty,
                    UnitPrice = breakQty > 0 ? tierTotals.FinalTotal / breakQty : tierTotals.FinalTotal,
                    FinalTotal = tierTotals.FinalTotal
                });
            }
            return quotes;
        }

        private static List<int> ResolveQuantityBreaks(CostEstimatorSettings settings)
        {
            // Tokens may be separated by ",", ";" or "|". Non-integers and values of zero or less
            // are skipped. For example, "10; 5,x,-2,5" gives 10, 5, 5, which becomes 5, 10.
            var raw = settings != null ? settings.QuoteQuantityBreaksCsv : "";
            var values = new List<int>();
            foreach (var token in (raw ?? "").Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int q;
                if (int.TryParse(token.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out q) && q > 0)
                    values.Add(q);
            }
            // If nothing valid remains, including for null settings, the defaults 1, 5, 10 and 50
            // are used.
            if (values.Count == 0)
                values.AddRange(new[] { 1, 5, 10, 50 });
            // Duplicates are removed and the values sorted, and only the four smallest are kept.
            // For example, "1,2,3,4,100" drops 100.
            return values.Distinct().OrderBy(v => v).Take(4).ToList();
        }

        private static CostEstimatorSettings CloneSettingsForTier(CostEstimatorSettings settings, int lotQuantity)
        {
            // Null settings are treated as a fresh default settings object.
            var current = settings ?? new CostEstimatorSettings();
            // Copies every listed property and replaces only LotQuantity. Any setting not named
            // here takes CostEstimatorSettings' default in tier estimates, so a newly added
            // setting must also be copied here.
            return new CostEstimatorSettings
            {
                LastOutputFolder = current.LastOutputFolder,
                CurrencySymbol = current.CurrencySymbol,
                IncludeSubassemblies = current.IncludeSubassemblies,
                OmitSuppressed = current.OmitSuppressed,
                OmitVirtual = current.OmitVirtual,
                PreferSheetAreaPricing = current.PreferSheetAreaPricing,
                GroupRepeatedItems = current.GroupRepeatedItems,
                LotQuantity = lotQuantity,
                QuoteCustomerName = current.QuoteCustomerName,
                QuoteQuantityBreaksCsv = current.QuoteQuantityBreaksCsv,
                QuoteNumber = current.QuoteNumber,
                QuoteAutoNumberEnabled = current.QuoteAutoNumberEnabled,
                QuoteSequenceYear = current.QuoteSequenceYear,
                QuoteSequenceCounter = current.QuoteSequenceCounter,
                QuoteProjectName = current.QuoteProjectName,
                QuoteIssueDate = current.QuoteIssueDate,
                QuoteValidUntil = current.QuoteValidUntil,
                QuoteNotes = current.QuoteNotes,
                QuoteRevision = current.QuoteRevision,
                QuoteStatus = current.QuoteStatus,
                QuoteDiscountPercent = current.QuoteDiscountPercent,
                QuoteTaxPercent = current.QuoteTaxPercent,
                QuoteDeliveryLeadTime = current.QuoteDeliveryLeadTime,
                QuotePaymentTerms = current.QuotePaymentTerms,
                QuoteCommercialTerms = current.QuoteCommercialTerms,
                DefaultMaterialCostPerKg = current.DefaultMaterialCostPerKg,
                DefaultSheetCostPerSquareMeter = current.DefaultSheetCostPerSquareMeter,
                DefaultFinishCostPerSquareMeter = current.DefaultFinishCostPerSquareMeter,
                SheetCutCostPerMeter = current.SheetCutCostPerMeter,
                BendCostPerBend = current.BendCostPerBend,
                SolidProcessCostPerKg = current.SolidProcessCostPerKg,
                SetupCostPerLot = current.SetupCostPerLot,
                IndirectPercent = current.IndirectPercent,
                MarkupPercent = current.MarkupPercent,
                MinimumLeafCost = current.MinimumLeafCost,
                OpenExportedDocumentAfterExport = current.OpenExportedDocumentAfterExport,
                OpenExportFolderAfterExport = current.OpenExportFolderAfterExport,
                MaterialRates = current.MaterialRates != null
                    ? current.MaterialRates.Select(r => new CostMaterialRateSettings
                    {
                        MaterialKey = r.MaterialKey ?? "",
                        CostPerKg = r.CostPerKg,
                        CostPerSquareMeter = r.CostPerSquareMeter,
                        FinishCostPerSquareMeter = r.FinishCostPerSquareMeter
                    }).ToList()
                    : CostEstimatorSettings.CreateDefaultMaterialRates(),
                ManualRowOverrides = CloneManualOverrides(current.ManualRowOverrides),
                CustomerCatalog = current.CustomerCatalog != null
                    ? current.CustomerCatalog.Select(c => new CostCustomerSettings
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
                    }).ToList()
                    : new List<CostCustomerSettings>(),
                QuoteHistory = CloneQuoteHistory(current.QuoteHistory),
                QuoteScenarios = CloneQuoteScenarios(current.QuoteScenarios)
            };
        }

        // ======================================================================
        //  Grid population
        // ======================================================================
        private void FillGrid(List<CostEstimatorRow> rows)
        {
            // The flag stays set while Clear and Add change the grid's rows and selection, and is
            // cleared only after the last row is styled.
            _suspendSelectionSync = true;
            _grid.Rows.Clear();

            foreach (var r in rows)
            {
                // Cell values must follow the grid's column order, because the styling below
                // addresses cells by index. Assemblies show "-" for geometry and unit costs, and
                // their line cell shows RollupTotal instead of TotalLine.
                var idx = _grid.Rows.Add(
                    r.Item.ToString(CultureInfo.InvariantCulture),
                    r.FileName,
                    r.PartNumber,
                    r.Description,
                    r.Quantity.ToString(CultureInfo.InvariantCulture),
                    r.Material,
                    r.Thickness,
                    r.Type,
                    r.Process,
                    r.IsAssembly ? "-" : FormatWeight(r.WeightKg),
                    r.IsAssembly ? "-" : r.FlatDimensions,
                    r.IsAssembly ? "-" : FormatArea(r.FlatAreaM2),
                    r.IsAssembly ? "-" : r.MaterialBasis,
                    r.IsAssembly ? "-" : FormatMoney(r.MaterialCostUnit),
                    r.IsAssembly ? "-" : FormatMoney(r.ProcessCostUnit),
                    r.IsAssembly ? "-" : FormatMoney(r.SetupCostUnit),
                    r.IsAssembly ? "-" : FormatMoney(r.IndirectCostUnit),
                    r.IsAssembly ? "-" : FormatMoney(r.MarkupCostUnit),
                    r.IsAssembly ? "-" : FormatMoney(r.TotalUnit),
                    FormatMoney(r.IsAssembly ? r.RollupTotal : r.TotalLine),
                    r.Config,
                    r.FilePath);

                var row = _grid.Rows[idx];
                // The source row kept in Tag is what GetSelectedEstimatorRow returns later.
                row.Tag = r;
                row.Height = 28;

                // Indentation grows by 18 px per level. Level 0 gives 10 px for the name and 8 px
                // for the part number, and level 2 gives 46 px and 42 px.
                var indentPx = 10 + r.Level * 18;

                // Code: level-indented (shifted like Name)
                row.Cells[1].Style.Padding = new Padding(indentPx, 0, 0, 0);
                row.Cells[2].Style.Padding = new Padding(Math.Max(8, indentPx - 4), 0, 0, 0);

                // Assemblies get a violet-tinted row with an amber total. Leaves only recolor the
                // type and process cells according to the sheet-metal and bent flags.
                if (r.IsAssembly)
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(22, 20, 36);
                    row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(36, 32, 52);
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(210, 192, 255);
                    row.Cells[19].Style.ForeColor = ClrAmber;
                }
                else if (r.IsSheetMetal && r.IsBent)
                {
                    row.Cells[7].Style.ForeColor = ClrBlue;
                    row.Cells[8].Style.ForeColor = ClrGreen;
                }
                else if (r.IsSheetMetal)
                {
                    row.Cells[7].Style.ForeColor = ClrGreen;
                    row.Cells[8].Style.ForeColor = ClrCyan;
                }

                // The purchased styling runs after the type styling, so its amber process colour
                // and background replace the earlier choices.
                if (r.IsPurchased)
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(32, 24, 14);
                    row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(50, 38, 20);
                    row.Cells[12].Style.ForeColor = ClrAmber;   // Material basis
                    row.Cells[8].Style.ForeColor = ClrAmber;    // Process
                    row.Cells[13].Style.ForeColor = ClrAmber;   // Mat./u
                }

                // Cost colors via field index
                row.Cells[4].Style.ForeColor = ClrCyan;       // Ctd
                // The material-cost cell turns green only when the purchased branch has not
                // already made it amber.
                if (!r.IsPurchased) row.Cells[13].Style.ForeColor = ClrGreen; // Mat./u
                row.Cells[14].Style.ForeColor = ClrBlue;      // Proc./u
                row.Cells[19].Style.Font = FntSmallBold;      // Total lin

                // The line-discount tooltip and amber total appear only on leaf rows with a
                // positive discount. This assignment runs last, so it replaces the assembly total
                // colour.
                if (!r.IsAssembly && r.LineDiscountPercent > 0d)
                {
                    var discountNote = string.Format(CultureInfo.InvariantCulture,
                        "Incluye descuento por linea de {0:0.##}% ({1}).",
                        r.LineDiscountPercent, FormatMoney(r.LineDiscountUnit));
                    row.Cells[18].ToolTipText = discountNote;
                    row.Cells[19].ToolTipText = discountNote;
                    row.Cells[19].Style.ForeColor = ClrAmber;
                }
            }

            _suspendSelectionSync = false;
        }

        // ======================================================================
        //  Grid events
        // ======================================================================
        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Header cells (row -1) keep default painting.
            if (e.RowIndex < 0) return;

            // Assembly code bar
            if (e.ColumnIndex == 1 && e.RowIndex < _viewRows.Count && _viewRows[e.RowIndex].IsAssembly)
            {
                e.PaintBackground(e.ClipBounds, true);
                e.PaintContent(e.ClipBounds);
                using (var accentBrush = new SolidBrush(ClrViolet))
                    e.Graphics.FillRectangle(accentBrush, e.CellBounds.X, e.CellBounds.Y, 3, e.CellBounds.Height);
                // Setting Handled stops the grid from painting the cell again over the custom
                // drawing.
                e.Handled = true;
                return;
            }

            // Type badge pill (col 7)
            if (e.ColumnIndex == 7)
            {
                var val = e.Value as string;
                // An empty or "-" type cell is painted normally, with no pill.
                if (string.IsNullOrWhiteSpace(val) || val == "-")
                {
                    e.PaintBackground(e.ClipBounds, true);
                    e.PaintContent(e.ClipBounds);
                    e.Handled = true;
                    return;
                }
                e.PaintBackground(e.ClipBounds, true);
                Color bgP, fgP;
                // The pill colour comes from the first case-insensitive match: "Subens" gives
                // green, "solid" gives amber, and anything else gives blue.
                if (val.IndexOf("Subens", StringComparison.OrdinalIgnoreCase) >= 0)
                { bgP = Color.FromArgb(12, 36, 20);  fgP = ClrGreen; }
                else if (val.IndexOf("solid", StringComparison.OrdinalIgnoreCase) >= 0)
                { bgP = Color.FromArgb(36, 24, 10);   fgP = ClrAmber; }
                else
                { bgP = Color.FromArgb(10, 26, 50);   fgP = ClrBlue;  }

                var g = e.Graphics;
                var prev = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var textSz = TextRenderer.MeasureText(val, FntSmall);
                // The pill is 14 px wider than the text but capped at the cell width minus 10, and
                // 6 px taller, centred vertically. For example, 60 px of text in a 50 px cell
                // gives a 40 px pill.
                int pw = Math.Min(textSz.Width + 14, e.CellBounds.Width - 10), ph = textSz.Height + 6;
                int px = e.CellBounds.X + 4, py = e.CellBounds.Y + (e.CellBounds.Height - ph) / 2;
                using (var pillPath = MakeRoundedPath(new RectangleF(px, py, pw, ph), 4f))
                {
                    using (var pBg = new SolidBrush(bgP)) g.FillPath(pBg, pillPath);
                    using (var pBorder = new Pen(Color.FromArgb(90, fgP), 1f)) g.DrawPath(pBorder, pillPath);
                }
                // The text is inset 7 px from each side of the pill and ellipsized when it does
                // not fit. NoPrefix keeps "&" literal.
                TextRenderer.DrawText(g, val, FntSmall, new Rectangle(px + 7, py + 3, pw - 14, textSz.Height),
                    fgP, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                // The grid's Graphics object is shared, so the previous smoothing mode is put back
                // after anti-aliased drawing.
                g.SmoothingMode = prev;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds a rounded rectangle from four quarter-circle arcs, starting at the top-left
        /// corner and going clockwise. Each corner uses a 2*rad square, for example 8x8 for rad 4.
        /// </summary>
        private static GraphicsPath MakeRoundedPath(RectangleF r, float rad)
        {
            var p = new GraphicsPath();
            p.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
            p.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
            p.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
            p.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
            p.CloseFigure();
            return p;
        }

        private void Grid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Reacts only to right-clicks on data rows.
            if (e.RowIndex < 0 || e.Button != MouseButtons.Right) return;
            if (e.RowIndex < _grid.Rows.Count)
            {
                // Selecting the clicked row first makes GetSelectedEstimatorRow and the menu state
                // refer to the row under the cursor.
                _grid.ClearSelection();
                _grid.Rows[e.RowIndex].Selected = true;
                if (e.ColumnIndex >= 0 && e.ColumnIndex < _grid.Columns.Count)
                    _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            }
            UpdateGridMenuState();
            _gridMenu?.Show(_grid, e.Location);
        }

        private void UpdateGridMenuState()
        {
            // Pricing items are enabled only for leaf rows. Clearing a manual price needs an
            // override found for the row, and clearing a discount needs a stored override with a
            // positive discount.
            var selected = GetSelectedEstimatorRow();
            var isLeaf = selected != null && !selected.IsAssembly;
            var current = isLeaf ? FindManualOverrideForRow(selected) : null;
            var stored = isLeaf ? FindStoredOverrideForRow(selected) : null;
            if (_miManualPrice != null) _miManualPrice.Enabled = isLeaf;
            if (_miClearManualPrice != null) _miClearManualPrice.Enabled = isLeaf && current != null;
            if (_miLineDiscount != null) _miLineDiscount.Enabled = isLeaf;
            if (_miClearLineDiscount != null) _miClearLineDiscount.Enabled = isLeaf && stored != null && stored.LineDiscountPercent > 0d;
        }

        private CostEstimatorRow GetSelectedEstimatorRow()
        {
            if (_grid == null || _grid.SelectedRows.Count == 0) return null;
            // Uses the first selected row. The result is null when that row's Tag is not a
            // CostEstimatorRow.
            return _grid.SelectedRows[0].Tag as CostEstimatorRow;
        }

        private void EditManualPricingForSelectedRow()
        {
            var row = GetSelectedEstimatorRow();
            if (row == null || row.IsAssembly)
            {
                AlredexToast.Show(this, "Selecciona una pieza hoja para editar el precio manual.", ToastType.Warning, 3000);
                return;
            }

            // The dialog starts from the row's existing override. A cancelled or unsaved dialog
            // changes nothing.
            var initial = FindManualOverrideForRow(row);
            var state = ShowManualPriceDialog(row, initial);
            if (state == null || !state.Saved) return;

            // Settings are captured from the current UI, so any other unsaved edits in the form
            // are saved together with the override.
            var current = CaptureSettingsFromUi();
            var overrides = current.ManualRowOverrides ?? new List<CostManualRowOverrideSettings>();
            // Every override entry returned for this row gets the same values, so all matching
            // entries stay consistent.
            var targets = EnsureOverrideTargets(overrides, row).ToList();

            if (!state.Removed)
            {
                foreach (var existing in targets)
                {
                    existing.IsPurchased = state.IsPurchased;
                    existing.ManualUnitPrice = state.ManualUnitPrice;
                }
            }
            else
            {
                // Removal resets only the purchased flag and the manual price. Other fields, such
                // as a line discount, stay on the entry.
                foreach (var existing in targets)
                {
                    existing.IsPurchased = false;
                    existing.ManualUnitPrice = 0d;
                }
            }

            // The pruned list is stored back before saving, so entries emptied above are handled
            // by PruneEmptyOverrides.
            PruneEmptyOverrides(overrides);
            current.ManualRowOverrides = overrides;

            AlredexSettings.Current.CostEstimator = current;
            AlredexSettings.Save();

            AlredexToast.Show(this, state.Removed ? "Precio manual eliminado para la fila seleccionada." : "Precio manual guardado para la fila seleccionada.", ToastType.Success, 3000);
            // Reruns the analysis so the grid and totals reflect the saved override.
            RunAnalysis();
        }

        private void ClearManualPricingForSelectedRow()
        {
            var row = GetSelectedEstimatorRow();
            if (row == null || row.IsAssembly) return;

            var current = CaptureSettingsFromUi();
            // Only existing entries are looked up, so clearing never creates an override. If none
            // exist, a warning is shown instead.
            var targets = GetOverrideTargets(current.ManualRowOverrides, row).ToList();
            if (targets.Count == 0)
            {
                AlredexToast.Show(this, "La fila seleccionada no tiene precio manual guardado.", ToastType.Warning, 3000);
                return;
            }

            foreach (var target in targets)
            {
                target.IsPurchased = false;
                target.ManualUnitPrice = 0d;
            }

            // The entries are reset in place, the list pruned, and the settings saved and
            // re-analyzed, as in the edit path.
            PruneEmptyOverrides(current.ManualRowOverrides);
            AlredexSettings.Current.CostEstimator = current;
            AlredexSettings.Save();
            AlredexToast.Show(this, "Precio manual eliminado para la fila seleccionada.", ToastType.Success, 3000);
            RunAnalysis();
        }

    }
}
