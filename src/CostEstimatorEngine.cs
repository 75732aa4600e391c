/*
 * Estimates manufacturing and purchase cost for a SolidWorks part or assembly in two stages: a
 * capture stage that reads the model through the SolidWorks API, and a pricing stage that works
 * only on the captured data. Capture walks the assembly tree depth-first into a flat list of
 * occurrences. It analyzes each distinct file and configuration once, temporarily switching
 * configurations and opening files read-only where needed, then restoring them. Pricing filters
 * occurrences by the settings, builds one row per occurrence priced for the whole lot, and lets
 * manual overrides replace computed costs. It then rolls leaf totals up into subassembly rows and
 * the summary, which depends on rows staying in capture order.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace GarsaLor
{
    /// <summary>
    /// The only field is the SolidWorks application handle. All other working state lives in
    /// locals, snapshots and results, so one instance can capture and price any number of
    /// documents.
    /// </summary>
    internal sealed class CostEstimatorEngine
    {
        private readonly SldWorks _swApp;

        /// <summary>
        /// Rejects a null application up front because opening, hiding and closing part documents
        /// later all go through this handle without further checks.
        /// </summary>
        public CostEstimatorEngine(SldWorks swApp)
        {
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
        }

        /// <summary>
        /// One-shot path that captures and prices with the same settings. Those settings therefore
        /// decide both which occurrences are captured (virtual and suppressed filtering) and how
        /// the captured ones are priced.
        /// </summary>
        public CostEstimatorResult Estimate(ModelDoc2 model, string targetConfig, CostEstimatorSettings settings)
        {
            var snapshot = CaptureSnapshot(model, targetConfig, settings);
            return EstimateFromSnapshot(snapshot, settings);
        }

        /// <summary>
        /// Null settings fall back to defaults. A blank target configuration resolves to the
        /// model's active one, and that resolved name is what the capture methods switch to. Only
        /// parts and assemblies are accepted; any other document type throws
        /// InvalidOperationException before anything is read.
        /// </summary>
        public CostEstimatorSnapshot CaptureSnapshot(ModelDoc2 model, string targetConfig, CostEstimatorSettings settings)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            settings = settings ?? new CostEstimatorSettings();

            var snapshot = new CostEstimatorSnapshot
            {
                SourceDocumentName = SafeModelTitle(model),
                SourceDocumentPath = SafeModelPath(model),
                SourceConfig = string.IsNullOrWhiteSpace(targetConfig) ? (GetModelActiveConfig(model) ?? "") : targetConfig
            };

            // The cast to IModelDoc2 reaches the API's document-type method instead of the managed
            // GetType, so the switch compares against the swDocumentTypes_e values.
            switch (((IModelDoc2)model).GetType())
            {
                case (int)swDocumentTypes_e.swDocASSEMBLY:
                    CaptureAssemblySnapshot(model, snapshot, snapshot.SourceConfig, settings);
                    break;
                case (int)swDocumentTypes_e.swDocPART:
                    CapturePartSnapshot(model, snapshot, snapshot.SourceConfig, settings);
                    break;
                default:
                    throw new InvalidOperationException("El Estimador de Coste solo esta disponible para piezas y ensamblajes.");
            }

            return snapshot;
        }

        /// <summary>
        /// Reads no SolidWorks state. It can be rerun on the same snapshot with different settings,
        /// for example another lot size or discount, without touching the model again. Null
        /// settings fall back to defaults, as in capture.
        /// </summary>
        public CostEstimatorResult EstimateFromSnapshot(CostEstimatorSnapshot snapshot, CostEstimatorSettings settings)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            settings = settings ?? new CostEstimatorSettings();

            // Lot sizes of zero or below become 1, so a lot of 0 or -5 prices one unit.
            int lotQty = NormalizeLotQuantity(settings.LotQuantity);

            var result = new CostEstimatorResult
            {
                SourceDocumentName = snapshot.SourceDocumentName ?? "Documento",
                SourceDocumentPath = snapshot.SourceDocumentPath ?? "",
                SourceConfig = snapshot.SourceConfig ?? ""
            };

            result.Summary.LotQuantity = lotQty;

            // Occurrences without analyzed Info are dropped here, and the subassembly filter now
            // applies because Info is known.
            var includedOccurrences = (snapshot.Occurrences ?? new List<CostEstimatorSnapshotOccurrence>())
                .Where(o => ShouldIncludeOccurrence(o, settings) && o.Info != null)
                .ToList();

            // Counts leaf units in the lot so the per-lot setup cost can be spread over them. For
            // example, 4 included parts with a lot of 10 give 40 units. When only assemblies
            // remain, or nothing remains, the floor of 1 keeps the later division defined.
            int totalLeafUnitsInLot = includedOccurrences.Count(o => !o.Info.IsAssembly) * lotQty;
            if (totalLeafUnitsInLot <= 0)
                totalLeafUnitsInLot = 1;

            // Each occurrence becomes its own row with Quantity equal to the lot size. Repeated
            // instances of the same part are separate rows rather than one row with a higher
            // count.
            foreach (var occurrence in includedOccurrences)
            {
                var row = BuildRow(
                    occurrence.Info,
                    occurrence.Config,
                    occurrence.FilePath,
                    occurrence.Level,
                    lotQty,
                    settings,
                    totalLeafUnitsInLot,
                    occurrence.SelectId);

                // Item numbers are 1-based and follow row order, which is the depth-first capture
                // order.
                row.Item = result.Rows.Count + 1;
                result.Rows.Add(row);
            }

            // Rollups need every row built first, because each subassembly sums the rows after it.
            // The summary then reads the finished rows.
            ComputeAssemblyRollups(result.Rows);
            FinalizeSummary(result);
            return result;
        }

        /// <summary>
        /// Switches the assembly to the requested configuration and walks its component tree. It
        /// analyzes each distinct file and configuration once and appends the retained occurrences
        /// to the snapshot in tree order. The original configuration is restored in the finally
        /// block even if the walk throws.
        /// </summary>
        private void CaptureAssemblySnapshot(ModelDoc2 model, CostEstimatorSnapshot snapshot, string asmConfig, CostEstimatorSettings settings)
        {
            string originalConfig = GetModelActiveConfig(model) ?? "";
            bool switchedConfig = false;

            try
            {
                // Switches only when a configuration was requested and differs from the active
                // one, ignoring case. The rebuild makes the component tree reflect that
                // configuration before it is walked.
                if (!string.IsNullOrWhiteSpace(asmConfig) &&
                    !string.Equals(asmConfig, originalConfig, StringComparison.OrdinalIgnoreCase))
                {
                    ((IModelDoc2)model).ShowConfiguration2(asmConfig);
                    ((IModelDoc2)model).EditRebuild3();
                    switchedConfig = true;
                }

                var topNodes = GetTopLevelNodesInTreeOrder(model);
                var allOccurrences = new List<CostOccurrence>();
                // Flattens the tree depth-first, starting at level 0 for top-level components.
                CollectAllLevelsFlat(topNodes, allOccurrences, 0);

                // The cache lives for one capture only. Keys are compared without regard to case,
                // matching the upper-cased keys built by BuildInfoKey.
                var infoCacheByInstanceKey = new Dictionary<string, CostEstimatorDocSnapshot>(StringComparer.OrdinalIgnoreCase);

                foreach (var occurrence in allOccurrences)
                {
                    // Info is still null at this point, so only the virtual and suppressed or
                    // BOM-excluded rules apply. Subassemblies are still analyzed. Occurrences
                    // skipped here never reach the snapshot, so a later EstimateFromSnapshot
                    // cannot bring them back with looser settings.
                    if (!ShouldIncludeOccurrence(occurrence, settings))
                        continue;

                    // Importante:
                    // usar ruta + configuracion referenciada,
                    // para no mezclar varias instancias del mismo path
                    // cuando coexisten configuraciones simple y multicuerpo.
                    string infoKey = BuildInfoKey(
                        occurrence.FilePath,
                        occurrence.Config,
                        occurrence.IsVirtual,
                        occurrence.Component);

                    // The first occurrence of a key pays for the analysis, and later ones share
                    // the same info object. For example, twelve instances of one bracket in one
                    // configuration are analyzed once.
                    if (!infoCacheByInstanceKey.TryGetValue(infoKey, out var info))
                    {
                        var loadedDoc = SafeComponentModel(occurrence.Component);
                        // An occurrence counts as an assembly when its loaded document is an
                        // assembly. If nothing is loaded, a path ending in .sldasm is used
                        // instead.
                        bool isAssemblyDoc = loadedDoc is IAssemblyDoc ||
                            (loadedDoc == null && (occurrence.FilePath ?? "").EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase));

                        info = AnalyzeComponentDocument(
                            path: occurrence.FilePath,
                            configName: occurrence.Config,
                            loadedDoc: loadedDoc,
                            isVirtual: occurrence.IsVirtual,
                            isAssembly: isAssemblyDoc,
                            sourceComponent: occurrence.Component);

                        infoCacheByInstanceKey[infoKey] = info;
                    }

                    occurrence.Info = info;
                }

                // Only occurrences that passed the filter carry Info, so this copies exactly the
                // retained ones in their original order.
                foreach (var occurrence in allOccurrences.Where(o => o.Info != null))
                {
                    snapshot.Occurrences.Add(new CostEstimatorSnapshotOccurrence
                    {
                        Level = occurrence.Level,
                        IsSuppressed = occurrence.IsSuppressed,
                        ExcludeFromBom = occurrence.ExcludeFromBom,
                        IsVirtual = occurrence.IsVirtual,
                        FilePath = occurrence.FilePath,
                        Config = occurrence.Config,
                        SelectId = occurrence.SelectId,
                        Info = occurrence.Info
                    });
                }
            }
            finally
            {
                // Restores only when this method switched and an original name was known. Restore
                // failures are swallowed so they cannot replace an exception already in flight or
                // discard a finished snapshot.
                if (switchedConfig && !string.IsNullOrWhiteSpace(originalConfig))
                {
                    try
                    {
                        ((IModelDoc2)model).ShowConfiguration2(originalConfig);
                        ((IModelDoc2)model).EditRebuild3();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Treats the part itself as a single level-0 occurrence with no selection ID. It uses the
        /// same switch-and-restore pattern as the assembly capture.
        /// </summary>
        private void CapturePartSnapshot(ModelDoc2 model, CostEstimatorSnapshot snapshot, string configName, CostEstimatorSettings settings)
        {
            string originalConfig = GetModelActiveConfig(model) ?? "";
            bool switchedConfig = false;

            try
            {
                if (!string.IsNullOrWhiteSpace(configName) &&
                    !string.Equals(configName, originalConfig, StringComparison.OrdinalIgnoreCase))
                {
                    ((IModelDoc2)model).ShowConfiguration2(configName);
                    ((IModelDoc2)model).EditRebuild3();
                    switchedConfig = true;
                }

                // The model is passed as the loaded document and its own path as the path.
                // AnalyzeComponentDocument then looks the part up again by path, reusing it if
                // already open and leaving it open.
                var info = AnalyzeComponentDocument(
                    path: SafeModelPath(model),
                    configName: configName,
                    loadedDoc: model,
                    isVirtual: false,
                    isAssembly: false,
                    sourceComponent: null);

                snapshot.Occurrences.Add(new CostEstimatorSnapshotOccurrence
                {
                    Level = 0,
                    IsSuppressed = false,
                    ExcludeFromBom = false,
                    IsVirtual = false,
                    FilePath = SafeModelPath(model),
                    Config = configName ?? "",
                    SelectId = "",
                    Info = info
                });
            }
            finally
            {
                if (switchedConfig && !string.IsNullOrWhiteSpace(originalConfig))
                {
                    try
                    {
                        ((IModelDoc2)model).ShowConfiguration2(originalConfig);
                        ((IModelDoc2)model).EditRebuild3();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Filter for live occurrences during capture. The snapshot overload below applies the same
        /// rules in the same order, so a rule changed in one should be changed in the other.
        /// </summary>
        private static bool ShouldIncludeOccurrence(CostOccurrence occurrence, CostEstimatorSettings settings)
        {
            if (occurrence == null)
                return false;

            if (settings.OmitVirtual && occurrence.IsVirtual)
                return false;

            // A single setting drops both suppressed components and components excluded from the
            // BOM.
            if (settings.OmitSuppressed && (occurrence.IsSuppressed || occurrence.ExcludeFromBom))
                return false;

            // Regla operativa consensuada:
            // el subensamblaje intermedio participa como agrupador para el rollup,
            // pero no es una unidad fabricable/comprable por si mismo.
            // Solo entra como fila si se piden subensamblajes, y nunca suma al total.
            if (occurrence.Info != null && occurrence.Info.IsAssembly && !settings.IncludeSubassemblies)
                return false;

            return true;
        }

        /// <summary>
        /// Builds one priced row for an occurrence. Assembly rows carry only descriptive data. A
        /// valid manual override makes the row a direct purchase at the given price. Otherwise the
        /// unit price is material plus process plus a share of setup, then the indirect percentage,
        /// a minimum floor and the markup. Every priced row goes through ApplyLineDiscount for its
        /// line total.
        /// </summary>
        private CostEstimatorRow BuildRow(
            CostEstimatorDocSnapshot info,
            string configName,
            string filePath,
            int level,
            int quantity,
            CostEstimatorSettings settings,
            int totalLeafUnitsInLot,
            string selectId = "")
        {
            var row = new CostEstimatorRow
            {
                Level = level,
                Quantity = quantity,
                FileName = info.FileName,
                PartNumber = info.PartNumber,
                Description = info.Description,
                Material = info.Material,
                Thickness = info.Thickness,
                Type = ResolveType(info),
                Process = ResolveProcess(info),
                Config = string.IsNullOrWhiteSpace(configName) ? "-" : configName,
                FilePath = string.IsNullOrWhiteSpace(filePath) ? "-" : filePath,
                FlatDimensions = info.FlatDimensions,
                IsAssembly = info.IsAssembly,
                IsVirtual = info.IsVirtual,
                IsSheetMetal = info.IsSheetMetal,
                IsBent = info.IsBent,
                WeightKg = info.WeightKg,
                FlatAreaM2 = GetFlatAreaSquareMeters(info),
                BendCount = info.BendCount,
                EstimatedCutLengthM = EstimateCutLengthMeters(info)
            };

            // The selection ID is kept on the row, and override lookup prefers it over path
            // matching.
            if (!string.IsNullOrWhiteSpace(selectId))
                row.SelectIds.Add(selectId);

            // Assembly rows are left unpriced here; ComputeAssemblyRollups later fills their
            // totals from the rows beneath them. Because they never count toward the grand total,
            // their subtotal is never added twice.
            if (info.IsAssembly)
            {
                row.MaterialBasis = "-";
                row.CountsTowardGrandTotal = false;
                return row;
            }

            // The basis label is set from the rate before overrides are checked. A manual override
            // replaces it with "Manual".
            var matRate = ResolveMaterialRate(settings, info.Material);
            bool useAreaPricing = ShouldUseAreaPricing(info, settings, matRate, out _);
            row.MaterialBasis = useAreaPricing ? "m2" : "kg";

            var rowOverride = ResolveRowOverride(settings, info, configName, filePath, selectId);
            if (rowOverride != null && IsValidManualOverride(rowOverride))
            {
                // Manual path: the price is floored at zero and rounded, and all other cost
                // components are zeroed so the summary reports the purchase price as material. For
                // example, 12.50 with a 10% discount and a lot of 5 gives 11.25 per unit and 56.25
                // for the line.
                double manualUnit = RoundCurrency(Math.Max(0, rowOverride.ManualUnitPrice));

                row.IsPurchased = true;
                row.ManualUnitPrice = manualUnit;
                row.MaterialBasis = "Manual";
                row.Process = "Compra directa";

                row.MaterialCostUnit = manualUnit;
                row.ProcessCostUnit = 0;
                row.SetupCostUnit = 0;
                row.IndirectCostUnit = 0;
                row.MarkupCostUnit = 0;

                row.TotalUnit = manualUnit;

                ApplyLineDiscount(row, rowOverride);

                row.RollupTotal = row.TotalLine;
                row.CountsTowardGrandTotal = true;
                return row;
            }

            // Computed path. For example, material 10, process 5 and a setup of 200 over 40 lot
            // units (5) give 20 before indirect. With 10% indirect that becomes 22, a 25 minimum
            // raises it to 25, and 20% markup makes the unit 30.
            double materialCost = CalculateMaterialCost(info, settings, matRate);
            double processCost = CalculateProcessCost(info, settings, matRate);
            double setupCost = totalLeafUnitsInLot > 0 ? (settings.SetupCostPerLot / totalLeafUnitsInLot) : 0.0;

            double costBeforeIndirect = materialCost + processCost + setupCost;
            double indirectCost = costBeforeIndirect * (settings.IndirectPercent / 100.0);

            double baseCost = costBeforeIndirect + indirectCost;
            // The minimum floor is applied before markup, so markup is calculated on the raised
            // base.
            if (baseCost < settings.MinimumLeafCost)
                baseCost = settings.MinimumLeafCost;

            double markupCost = baseCost * (settings.MarkupPercent / 100.0);
            double totalUnit = baseCost + markupCost;

            // Each component and the total are rounded separately from unrounded values. The
            // rounded components can therefore differ from TotalUnit by a cent.
            row.MaterialCostUnit = RoundCurrency(materialCost);
            row.ProcessCostUnit = RoundCurrency(processCost);
            row.SetupCostUnit = RoundCurrency(setupCost);
            row.IndirectCostUnit = RoundCurrency(indirectCost);
            row.MarkupCostUnit = RoundCurrency(markupCost);
            row.TotalUnit = RoundCurrency(totalUnit);
            // The override, if any, is passed even on the computed path, so a matching override
            // that is not a valid purchase can still supply a line discount.
            ApplyLineDiscount(row, rowOverride);
            row.RollupTotal = row.TotalLine;
            row.CountsTowardGrandTotal = true;
            return row;
        }

        /// <summary>
        /// Same rules as the CostOccurrence overload, applied to snapshot occurrences at pricing
        /// time when Info is always known.
        /// </summary>
        private static bool ShouldIncludeOccurrence(CostEstimatorSnapshotOccurrence occurrence, CostEstimatorSettings settings)
        {
            if (occurrence == null)
                return false;

            if (settings.OmitVirtual && occurrence.IsVirtual)
                return false;

            if (settings.OmitSuppressed && (occurrence.IsSuppressed || occurrence.ExcludeFromBom))
                return false;

            // Regla operativa consensuada:
            // el subensamblaje intermedio participa como agrupador para el rollup,
            // pero no es una unidad fabricable/comprable por si mismo.
            // Solo entra como fila si se piden subensamblajes, y nunca suma al total.
            if (occurrence.Info != null && occurrence.Info.IsAssembly && !settings.IncludeSubassemblies)
                return false;

            return true;
        }

        /// <summary>
        /// Fills each subassembly row with the sum of the leaf line totals nested below it. It
        /// relies on rows being in depth-first order, where a subassembly is followed by all its
        /// descendants at higher levels. Leaf rows just copy their own line total.
        /// </summary>
        private static void ComputeAssemblyRollups(List<CostEstimatorRow> rows)
        {
            if (rows == null || rows.Count == 0)
                return;

            for (int i = 0; i < rows.Count; i++)
            {
                var current = rows[i];

                // Los subensamblajes siguen visibles para trazabilidad y estructura,
                // pero el rollup del TOTAL parte de las piezas/leaf rows.
                if (!current.IsAssembly)
                {
                    current.RollupTotal = current.TotalLine;
                    continue;
                }

                double childSum = 0.0;
                for (int j = i + 1; j < rows.Count; j++)
                {
                    var child = rows[j];

                    // The first row at the same or a shallower level is a sibling or belongs to
                    // another branch, so it ends this subassembly's range.
                    if (child.Level <= current.Level)
                        break;

                    // Nested subassembly rows are skipped because their own leaf rows lie inside
                    // the same range and are counted directly. Example: levels 0 asm, 1 asm, 2
                    // part 30, 1 part 20 give 50 for the top and 30 for the nested one.
                    if (!child.CountsTowardGrandTotal)
                        continue;

                    childSum += child.TotalLine;
                }

                current.RollupTotal = RoundCurrency(childSum);
                // Line and unit columns both show the rolled-up lot subtotal, which keeps the
                // table readable. These rows stay out of the grand total.
                current.TotalLine = current.RollupTotal;
                current.TotalUnit = current.RollupTotal;
            }
        }

        /// <summary>
        /// Counts rows and sums costs over rows that count toward the grand total, which are all
        /// priced leaf rows. Assembly rows are counted but never summed.
        /// </summary>
        private static void FinalizeSummary(CostEstimatorResult result)
        {
            if (result == null)
                return;

            var contributingRows = result.Rows
                .Where(r => r.CountsTowardGrandTotal)
                .ToList();

            result.Summary.RowCount = result.Rows.Count;
            result.Summary.LeafCount = contributingRows.Count;
            result.Summary.AssemblyCount = result.Rows.Count(r => r.IsAssembly);

            // El resumen lateral de UI solo recibe el acumulado agregado.
            result.Summary.QuotedUnitCount = contributingRows.Sum(r => Math.Max(1, r.Quantity));

            // Component totals use per-unit rounded values times quantity, taken before the line
            // discount. When a discount applies or the minimum floor lifted the base, they do not
            // add up to GrandTotal.
            result.Summary.MaterialTotal = RoundCurrency(contributingRows.Sum(r => r.MaterialCostUnit * r.Quantity));
            result.Summary.ProcessTotal = RoundCurrency(contributingRows.Sum(r => r.ProcessCostUnit * r.Quantity));
            result.Summary.SetupTotal = RoundCurrency(contributingRows.Sum(r => r.SetupCostUnit * r.Quantity));
            result.Summary.IndirectTotal = RoundCurrency(contributingRows.Sum(r => r.IndirectCostUnit * r.Quantity));
            result.Summary.MarkupTotal = RoundCurrency(contributingRows.Sum(r => r.MarkupCostUnit * r.Quantity));

            // TOTAL = suma de piezas/leaf rows ya multiplicadas por cantidad en lote.
            result.Summary.GrandTotal = RoundCurrency(contributingRows.Sum(r => r.TotalLine));
        }

        /// <summary>
        /// Lot quantities of zero or below become one unit, so 0 becomes 1 while 7 stays 7.
        /// </summary>
        private static int NormalizeLotQuantity(int lotQuantity)
        {
            return lotQuantity <= 0 ? 1 : lotQuantity;
        }

        /// <summary>
        /// Picks the configured rate whose key best matches the material after NormalizeMatchKey.
        /// An exact match scores its length plus 100, and a key contained in the material scores
        /// its length. With no match it returns a default rate built from the settings' default
        /// prices.
        /// </summary>
        private static CostMaterialRateSettings ResolveMaterialRate(CostEstimatorSettings settings, string material)
        {
            string matKey = NormalizeMatchKey(material);
            CostMaterialRateSettings best = null;
            int bestScore = -1;

            foreach (var candidate in settings.MaterialRates ?? new List<CostMaterialRateSettings>())
            {
                if (candidate == null || string.IsNullOrWhiteSpace(candidate.MaterialKey))
                    continue;

                string candidateKey = NormalizeMatchKey(candidate.MaterialKey);
                if (string.IsNullOrWhiteSpace(candidateKey))
                    continue;

                int score = -1;

                // Example: for the material "Acero inoxidable AISI 304", the key "ACERO" scores 5
                // and "AISI 304" scores 8, so "AISI 304" wins. An exact "ACERO INOXIDABLE AISI
                // 304" would score 125 and beat both.
                if (string.Equals(matKey, candidateKey, StringComparison.Ordinal))
                    score = candidateKey.Length + 100;
                else if (!string.IsNullOrWhiteSpace(matKey) && matKey.Contains(candidateKey))
                    score = candidateKey.Length;

                // Non-matching candidates score -1 and never beat the initial -1. Because the
                // comparison is strict, the first of two equal scores is kept.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best ?? new CostMaterialRateSettings
            {
                MaterialKey = "DEFAULT",
                CostPerKg = settings.DefaultMaterialCostPerKg,
                CostPerSquareMeter = settings.DefaultSheetCostPerSquareMeter,
                FinishCostPerSquareMeter = settings.DefaultFinishCostPerSquareMeter
            };
        }

        /// <summary>
        /// Finds the manual override for a row. A non-empty selection ID is matched first.
        /// Otherwise path and configuration are matched, and only when the row has no path is the
        /// match made on file name, part number and configuration. All comparisons use
        /// NormalizeOverrideKey, and the first matching entry wins.
        /// </summary>
        private static CostManualRowOverrideSettings ResolveRowOverride(
            CostEstimatorSettings settings,
            CostEstimatorDocSnapshot info,
            string configName,
            string filePath,
            string selectId)
        {
            var overrides = settings?.ManualRowOverrides;
            if (overrides == null || overrides.Count == 0)
                return null;

            // A selection ID names one occurrence, so an override keyed this way applies to that
            // instance only. Path-based overrides apply to every instance of the same file and
            // configuration.
            string normalizedSelectId = NormalizeOverrideKey(selectId);
            if (!string.IsNullOrWhiteSpace(normalizedSelectId))
            {
                var bySelect = overrides.FirstOrDefault(o =>
                    o != null &&
                    string.Equals(
                        NormalizeOverrideKey(o.SelectId),
                        normalizedSelectId,
                        StringComparison.Ordinal));

                if (bySelect != null)
                    return bySelect;
            }

            string normalizedPath = NormalizeOverrideKey(filePath);
            string normalizedConfig = NormalizeOverrideKey(configName);
            string normalizedPartNumber = NormalizeOverrideKey(info?.PartNumber);
            string normalizedFileName = NormalizeOverrideKey(info?.FileName);

            // The configuration must match exactly after trimming and upper-casing, so an override
            // saved with a blank configuration only matches rows whose configuration is also
            // blank. A row with a path never falls back to the file-name rule.
            return overrides.FirstOrDefault(o =>
                o != null &&
                (
                    (
                        !string.IsNullOrWhiteSpace(normalizedPath) &&
                        string.Equals(
                            NormalizeOverrideKey(o.FilePath),
                            normalizedPath,
                            StringComparison.Ordinal) &&
                        string.Equals(
                            NormalizeOverrideKey(o.Config),
                            normalizedConfig,
                            StringComparison.Ordinal)
                    ) ||
                    (
                        string.IsNullOrWhiteSpace(normalizedPath) &&
                        !string.IsNullOrWhiteSpace(normalizedFileName) &&
                        string.Equals(
                            NormalizeOverrideKey(o.FileName),
                            normalizedFileName,
                            StringComparison.Ordinal) &&
                        string.Equals(
                            NormalizeOverrideKey(o.PartNumber),
                            normalizedPartNumber,
                            StringComparison.Ordinal) &&
                        string.Equals(
                            NormalizeOverrideKey(o.Config),
                            normalizedConfig,
                            StringComparison.Ordinal)
                    )
                ));
        }

        /// <summary>
        /// An override replaces computed pricing only when it is marked purchased and has a
        /// positive price. Other overrides can still carry a line discount.
        /// </summary>
        private static bool IsValidManualOverride(CostManualRowOverrideSettings value)
        {
            return value != null &&
                   value.IsPurchased &&
                   value.ManualUnitPrice > 0;
        }

        /// <summary>
        /// Clamps the override's discount to 0–100 (no override means 0) and applies it to the unit
        /// total, then multiplies by quantity for the line. Example: 30.00 with 15% gives a 4.50
        /// discount, 25.50 per unit and 255.00 for a lot of 10. Negative unit totals are treated as
        /// zero.
        /// </summary>
        private static void ApplyLineDiscount(CostEstimatorRow row, CostManualRowOverrideSettings rowOverride)
        {
            if (row == null) return;

            double beforeDiscount = Math.Max(0, row.TotalUnit);
            double discountPercent = 0.0;

            if (rowOverride != null)
                discountPercent = Math.Max(0, Math.Min(100, rowOverride.LineDiscountPercent));

            row.LineDiscountPercent = discountPercent;
            row.LineDiscountUnit = RoundCurrency(beforeDiscount * (discountPercent / 100.0));

            double afterDiscount = Math.Max(0, beforeDiscount - row.LineDiscountUnit);
            row.TotalUnit = RoundCurrency(afterDiscount);
            row.TotalLine = RoundCurrency(row.TotalUnit * row.Quantity);
        }

        /// <summary>
        /// Trims and upper-cases invariantly, with null becoming empty, so " c:\a.sldprt " and
        /// "C:\A.SLDPRT" compare equal.
        /// </summary>
        private static string NormalizeOverrideKey(string value)
        {
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Area pricing multiplies flat area by the rate's square-metre price, for example 0.96 m²
        /// at 40 per m² gives 38.40. Otherwise mass is priced per kilogram, using the rate's price
        /// when positive and the settings default otherwise. For example, 2.5 kg at 3 per kg gives
        /// 7.50. Negative mass or price counts as zero.
        /// </summary>
        private static double CalculateMaterialCost(
            CostEstimatorDocSnapshot info,
            CostEstimatorSettings settings,
            CostMaterialRateSettings rate)
        {
            bool useAreaPricing = ShouldUseAreaPricing(info, settings, rate, out _);
            if (useAreaPricing)
            {
                double areaM2 = GetFlatAreaSquareMeters(info);
                var computed = areaM2 * rate.CostPerSquareMeter;

                return computed;
            }

            var costPerKg = (rate != null && rate.CostPerKg > 0) ? rate.CostPerKg : settings.DefaultMaterialCostPerKg;
            double mass = Math.Max(0, info.WeightKg);
            var massComputed = mass * Math.Max(0, costPerKg);

            return massComputed;
        }

        /// <summary>
        /// Sheet metal is charged for cut length, bends and finish area. The finish uses the rate's
        /// price when positive and the settings default otherwise. Solid parts are charged per
        /// kilogram.
        /// </summary>
        private static double CalculateProcessCost(
            CostEstimatorDocSnapshot info,
            CostEstimatorSettings settings,
            CostMaterialRateSettings rate)
        {
            if (info.IsAssembly)
                return 0.0;

            double areaM2 = GetFlatAreaSquareMeters(info);

            double process = 0.0;

            if (info.IsSheetMetal)
            {
                // Example: a 1200 x 800 mm blank has a 4 m cut length. At 2 per metre plus 3 bends
                // at 1.5 that is 12.50, before any finish cost.
                process += EstimateCutLengthMeters(info) * settings.SheetCutCostPerMeter;
                process += info.BendCount * settings.BendCostPerBend;

                double finishM2 = (rate != null && rate.FinishCostPerSquareMeter > 0)
                    ? rate.FinishCostPerSquareMeter
                    : settings.DefaultFinishCostPerSquareMeter;

                if (areaM2 > 0 && finishM2 > 0)
                    process += areaM2 * finishM2;

                return process;
            }

            // Very light parts are billed as at least 0.05 kg, so a 0.01 kg part costs the same
            // process amount as a 0.05 kg one.
            process += Math.Max(info.WeightKg, 0.05) * settings.SolidProcessCostPerKg;
            return process;
        }

        /// <summary>
        /// Area pricing needs all of these: a sheet-metal part, the preference turned on, a
        /// positive flat area, and a rate with a positive square-metre price. Failing any one falls
        /// back to mass pricing.
        /// </summary>
        private static bool ShouldUseAreaPricing(
            CostEstimatorDocSnapshot info,
            CostEstimatorSettings settings,
            CostMaterialRateSettings rate,
            out double areaM2)
        {
            areaM2 = GetFlatAreaSquareMeters(info);

            return info != null &&
                   info.IsSheetMetal &&
                   settings != null &&
                   settings.PreferSheetAreaPricing &&
                   areaM2 > 0.0 &&
                   rate != null &&
                   rate.CostPerSquareMeter > 0.0;
        }

        /// <summary>
        /// Area of the flat blank rectangle in square metres from the millimetre dimensions, for
        /// example 1200 x 800 mm gives 0.96 m². It is zero when either dimension is missing, which
        /// is always so for non-sheet-metal parts because only sheet metal gets flat dimensions.
        /// </summary>
        private static double GetFlatAreaSquareMeters(CostEstimatorDocSnapshot info)
        {
            if (info == null)
                return 0.0;

            if (info.FlatLengthMm > 0 && info.FlatWidthMm > 0)
                return (info.FlatLengthMm / 1000.0) * (info.FlatWidthMm / 1000.0);

            return 0.0;
        }

        /// <summary>
        /// Approximates the cut length as the perimeter of the flat bounding rectangle, (1200 +
        /// 800) x 2 = 4000 mm, which is 4 m. Inner cut-outs and non-rectangular outlines are not
        /// measured.
        /// </summary>
        private static double EstimateCutLengthMeters(CostEstimatorDocSnapshot info)
        {
            if (info == null || info.FlatLengthMm <= 0 || info.FlatWidthMm <= 0)
                return 0.0;

            double perimeterMm = (info.FlatLengthMm + info.FlatWidthMm) * 2.0;
            return perimeterMm / 1000.0;
        }

        /// <summary>
        /// Rounds to two decimals with midpoints away from zero, so 0.125 becomes 0.13 and -0.125
        /// becomes -0.13.
        /// </summary>
        private static double RoundCurrency(double value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Builds the cached description of one file and configuration. Properties are read first
        /// from whatever document is already loaded. Assemblies stop there. Parts are then measured
        /// either on that loaded document, when there is no path or the file cannot be obtained, or
        /// on a document acquired by path and switched to the occurrence's configuration. That
        /// switch is undone, and the document closed if it was opened here.
        /// </summary>
        private CostEstimatorDocSnapshot AnalyzeComponentDocument(
            string path,
            string configName,
            ModelDoc2 loadedDoc,
            bool isVirtual,
            bool isAssembly,
            IComponent2 sourceComponent)
        {
            var info = new CostEstimatorDocSnapshot
            {
                IsAssembly = isAssembly,
                IsVirtual = isVirtual,
                FileName = ResolveFileName(path, loadedDoc, sourceComponent)
            };

            // First property pass on the loaded document. A later pass on the acquired part only
            // fills fields still "-", except native material, which it replaces whenever one is
            // found.
            PopulateDescriptionPartNumberAndMaterial(info, loadedDoc, configName);

            if (isAssembly)
            {
                // El rolling padre ya suma los leaf components.
                // No tiene sentido calcular masa/bbox/plano del ensamblaje en la misma lectura.
                return info;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                // Sin ruta no hay nada fiable que releer luego; nos quedamos con lo que ya tenemos.
                PopulatePartMetrics(info, loadedDoc);
                return info;
            }

            bool closeAfterUse;
            // Reuses an already-open document when possible. closeAfterUse is true only when this
            // call opened the file.
            var partModel = AcquirePartModel(path, out closeAfterUse);
            if (partModel == null)
            {
                PopulatePartMetrics(info, loadedDoc);
                return info;
            }

            string originalConfig = GetModelActiveConfig(partModel) ?? "";
            bool switchedConfig = false;

            try
            {
                if (!string.IsNullOrWhiteSpace(configName) &&
                    !string.Equals(configName, originalConfig, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed switch leaves switchedConfig false, so properties and metrics come
                    // from whatever configuration is active and nothing is restored.
                    try
                    {
                        ((IModelDoc2)partModel).ShowConfiguration2(configName);
                        ((IModelDoc2)partModel).EditRebuild3();
                        switchedConfig = true;
                    }
                    catch
                    {
                    }
                }

                // Repetimos la extraccion ya sobre la configuracion usada por la ocurrencia.
                // Asi Description / Number / Material no dependen de la config activa original.
                PopulateDescriptionPartNumberAndMaterial(info, partModel, configName);

                // Mass, thickness, bend detection and flat size are all measured in the
                // occurrence's configuration, because the switch above happened first.
                PopulatePartMetrics(info, partModel);
            }
            finally
            {
                if (switchedConfig && !string.IsNullOrWhiteSpace(originalConfig))
                {
                    try
                    {
                        ((IModelDoc2)partModel).ShowConfiguration2(originalConfig);
                        ((IModelDoc2)partModel).EditRebuild3();
                    }
                    catch
                    {
                    }
                }

                // Only documents opened by this method are closed, looked up by title. Documents
                // the user already had open stay open.
                if (closeAfterUse)
                {
                    try
                    {
                        _swApp.CloseDoc(((IModelDoc2)partModel).GetTitle());
                    }
                    catch
                    {
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Fills physical measurements for a part. A part counts as sheet metal only when a
        /// SheetMetal feature gives a positive thickness. Bend detection and bend counting run only
        /// for sheet metal. The flat dimensions string is parsed back into length and width for
        /// area and cut-length pricing.
        /// </summary>
        private static void PopulatePartMetrics(CostEstimatorDocSnapshot info, ModelDoc2 doc)
        {
            if (info == null || doc == null)
                return;

            info.WeightKg = GetMassKg(doc);
            info.SurfaceAreaM2 = GetSurfaceAreaM2(doc);
            info.ThicknessMm = GetNativeThickness(doc);
            info.IsSheetMetal = info.ThicknessMm > 0;
            info.IsBent = info.IsSheetMetal && DetectBentSheetMetal(doc);
            info.BendCount = info.IsBent ? CountBends(doc) : 0;

            info.Thickness = info.IsSheetMetal
                ? FormatMm(info.ThicknessMm)
                : "-";

            if (info.IsSheetMetal)
            {
                info.FlatDimensions = CalculateSheetFlatDimensions(
                    doc,
                    info.IsBent,
                    info.ThicknessMm / 1000.0);

                // A flat size of "N/D" or any unparsable text leaves both dimensions at zero,
                // which turns off area pricing and cut-length cost for the part.
                if (!TryParseFlatDimensions(info.FlatDimensions, out var lengthMm, out var widthMm))
                {
                    lengthMm = 0;
                    widthMm = 0;
                }

                info.FlatLengthMm = lengthMm;
                info.FlatWidthMm = widthMm;
            }
        }

        /// <summary>
        /// Fills material, part number and description. The part's native material comes first and
        /// overwrites Material when non-empty. Custom properties then fill only fields still equal
        /// to "-", reading the configuration-specific set before the document-level set. File-name
        /// fallback for part number comes last. Failures at each stage are swallowed.
        /// </summary>
        private static void PopulateDescriptionPartNumberAndMaterial(CostEstimatorDocSnapshot info, ModelDoc2 doc, string configName)
        {
            if (info == null || doc == null)
                return;

            // Material nativo primero: es mucho mas fiable que depender solo de propiedades custom.
            try
            {
                if (doc is IPartDoc part)
                {
                    string dbName = "";
                    // Tries the configuration-specific material first and then the document-level
                    // name, so parts whose material is set only at document level still get one.
                    string nativeMaterial = part.GetMaterialPropertyName2(configName ?? "", out dbName);

                    if (string.IsNullOrWhiteSpace(nativeMaterial))
                        nativeMaterial = part.GetMaterialPropertyName2("", out dbName);

                    if (!string.IsNullOrWhiteSpace(nativeMaterial))
                        info.Material = nativeMaterial.Trim();
                }
            }
            catch
            {
            }

            // SOLO se extraen tres campos distintos del mismo documento:
            // Description, PartNumber y Material.
            // No se agrupa ni se reutiliza uno como fallback de otro.
            try
            {
                // The configuration's properties come before the document-level ones, so a
                // configuration-specific value wins when both exist.
                string[] configCandidates = new[]
                {
                    configName ?? "",
                    ""
                };

                foreach (string cfg in configCandidates)
                {
                    var cpm = ((IModelDocExtension)((IModelDoc2)doc).Extension).get_CustomPropertyManager(cfg);
                    if (cpm == null)
                        continue;

                    var allProps = ReadAllProperties(cpm);

                    if (info.PartNumber == "-")
                    {
                        // Candidates are tried in the order listed, so "partnumber" beats "codigo"
                        // when a document has both. Names are compared after NormalizeMatchKey, so
                        // "Part_Number" and "partnumber" both match.
                        var pn = FindPropWithKey(
                            allProps,
                            "partnumber",
                            "part number",
                            "part_number",
                            "numero de pieza",
                            "no. pieza",
                            "no pieza",
                            "pn",
                            "p/n",
                            "item",
                            "item number",
                            "codigo",
                            "reference",
                            "referencia");

                        if (!string.IsNullOrWhiteSpace(pn.value))
                            info.PartNumber = pn.value;
                    }

                    if (info.Description == "-")
                    {
                        var desc = FindPropWithKey(
                            allProps,
                            "description",
                            "descripcion",
                            "descripcion corta",
                            "nombre",
                            "name",
                            "title");

                        if (!string.IsNullOrWhiteSpace(desc.value))
                            info.Description = desc.value;
                    }

                    // Material solo se rellena si todavia sigue vacio tras el propertyName2 nativo.
                    if (info.Material == "-")
                    {
                        var mat = FindPropWithKey(
                            allProps,
                            "material",
                            "mat",
                            "materiales");

                        if (!string.IsNullOrWhiteSpace(mat.value))
                            info.Material = mat.value;
                    }

                    // Stops before reading the document-level properties once all three fields are
                    // filled from the configuration.
                    if (info.PartNumber != "-" &&
                        info.Description != "-" &&
                        info.Material != "-")
                    {
                        break;
                    }
                }
            }
            catch
            {
            }

            // Ultimo fallback superficial:
            // si no existe ninguna propiedad PartNumber se usa el nombre del archivo.
            if (info.PartNumber == "-" && !string.IsNullOrWhiteSpace(info.FileName))
                info.PartNumber = info.FileName;
        }

        /// <summary>
        /// Type label used for display, checked in order: assembly, bent sheet, flat sheet,
        /// otherwise solid part.
        /// </summary>
        private static string ResolveType(CostEstimatorDocSnapshot info)
        {
            if (info.IsAssembly)
                return "Subensamblaje";

            if (info.IsSheetMetal && info.IsBent)
                return "Chapa plegada";

            if (info.IsSheetMetal)
                return "Chapa plana";

            return "Pieza solida";
        }

        /// <summary>
        /// Process label with the same precedence as ResolveType. Manual-override rows replace it
        /// in BuildRow.
        /// </summary>
        private static string ResolveProcess(CostEstimatorDocSnapshot info)
        {
            if (info.IsAssembly)
                return "Subtotal";

            if (info.IsSheetMetal && info.IsBent)
                return "Corte + plegado";

            if (info.IsSheetMetal)
                return "Corte";

            return "Mecanizado";
        }

        /// <summary>
        /// File name without extension, taken from the path, then from the document title with
        /// asterisks removed, then from the component name. "[Virtual]" is returned when none of
        /// these is available.
        /// </summary>
        private static string ResolveFileName(string path, ModelDoc2 doc, IComponent2 comp)
        {
            if (!string.IsNullOrWhiteSpace(path))
                return Path.GetFileNameWithoutExtension(path);

            try
            {
                string title = doc?.GetTitle();
                if (!string.IsNullOrWhiteSpace(title))
                    return Path.GetFileNameWithoutExtension(title.Replace("*", ""));
            }
            catch
            {
            }

            try
            {
                string name = comp?.Name2;
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }
            catch
            {
            }

            return "[Virtual]";
        }

        /// <summary>
        /// Cache key for one analyzed file and configuration, upper-cased. For example,
        /// "bracket.sldprt" with "Default" becomes "BRACKET.SLDPRT|DEFAULT". Components without a
        /// path are keyed by component name under a "__VIRTUAL__" prefix, so two differently named
        /// virtual parts are analyzed separately.
        /// </summary>
        private static string BuildInfoKey(string path, string configName, bool isVirtual, IComponent2 comp)
        {
            if (!string.IsNullOrWhiteSpace(path))
                return (path + "|" + configName).ToUpperInvariant();

            string virtualKey = "VIRTUAL";
            try
            {
                virtualKey = comp?.Name2 ?? virtualKey;
            }
            catch
            {
            }

            return ("__VIRTUAL__|" + virtualKey + "|" + configName).ToUpperInvariant();
        }

        /// <summary>
        /// Returns the document for a part path, preferring one that is already open. Otherwise it
        /// opens the file read-only, and closeAfterUse tells the caller whether it must close it.
        /// An empty path or a failed open returns null.
        /// </summary>
        private ModelDoc2 AcquirePartModel(string path, out bool closeAfterUse)
        {
            closeAfterUse = false;

            if (string.IsNullOrWhiteSpace(path))
                return null;

            try
            {
                if (_swApp.GetOpenDocumentByName(path) is ModelDoc2 openDoc)
                    return openDoc;
            }
            catch
            {
            }

            int err;
            int warn;
            var opened = OpenPartWithRetries(path, true, out err, out warn);
            if (opened != null)
                closeAfterUse = true;

            return opened;
        }

        /// <summary>
        /// Opens a part silently, read-only when asked, trying up to three times. err and warn
        /// report the codes of the attempt that succeeded or, on failure, of the last attempt.
        /// </summary>
        private ModelDoc2 OpenPartWithRetries(string path, bool readOnly, out int err, out int warn)
        {
            err = 0;
            warn = 0;

            int type = (int)swDocumentTypes_e.swDocPART;
            int options = (int)swOpenDocOptions_e.swOpenDocOptions_Silent;
            if (readOnly)
                options |= (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly;

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                int e = 0;
                int w = 0;
                ModelDoc2 doc = null;

                try
                {
                    try
                    {
                        // For read-only opens, new part windows are hidden during the open.
                        // Visibility is restored in the finally block even when the open throws.
                        if (readOnly)
                            _swApp.DocumentVisible(false, (int)swDocTemplateTypes_e.swDocTemplateTypePART);

                        doc = _swApp.OpenDoc6(path, type, options, "", ref e, ref w);
                    }
                    catch
                    {
                        doc = null;
                    }
                }
                finally
                {
                    if (readOnly)
                    {
                        try
                        {
                            _swApp.DocumentVisible(true, (int)swDocTemplateTypes_e.swDocTemplateTypePART);
                        }
                        catch
                        {
                        }
                    }
                }

                if (doc != null)
                {
                    err = e;
                    warn = w;
                    return doc;
                }

                err = e;
                warn = w;
                // The pause follows every failed attempt, including the last, so a file that never
                // opens costs three attempts and 420 ms of waiting.
                Thread.Sleep(140);
            }

            return null;
        }

        /// <summary>
        /// Returns the thickness in millimetres from the first SheetMetal feature's definition,
        /// which reports metres, so 0.0015 becomes 1.5. Zero means no such feature, a non-positive
        /// thickness, or an API failure.
        /// </summary>
        private static double GetNativeThickness(ModelDoc2 doc)
        {
            try
            {
                var feat = ((IModelDoc2)doc).FirstFeature() as IFeature;

                while (feat != null)
                {
                    try
                    {
                        if (feat.GetTypeName2() == "SheetMetal")
                        {
                            var data = feat.GetDefinition() as ISheetMetalFeatureData;
                            if (data != null && data.Thickness > 0)
                                return data.Thickness * 1000.0;

                            // The walk stops at the first SheetMetal feature even when its
                            // thickness is unusable; later SheetMetal features are not examined.
                            break;
                        }

                        feat = feat.GetNextFeature() as IFeature;
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            catch
            {
            }

            return 0.0;
        }

        /// <summary>
        /// Mass from a fresh mass-property object, treated as kilograms. Non-positive values and
        /// any failure give zero.
        /// </summary>
        private static double GetMassKg(ModelDoc2 doc)
        {
            try
            {
                var mp = doc?.Extension?.CreateMassProperty();
                if (mp != null)
                {
                    double mass = mp.Mass;
                    if (mass > 0)
                        return mass;
                }
            }
            catch
            {
            }

            return 0.0;
        }

        /// <summary>
        /// Surface area from a fresh mass-property object, treated as square metres. Non-positive
        /// values and any failure give zero.
        /// </summary>
        private static double GetSurfaceAreaM2(ModelDoc2 doc)
        {
            try
            {
                var mp = doc?.Extension?.CreateMassProperty();
                if (mp != null)
                {
                    double area = mp.SurfaceArea;
                    if (area > 0)
                        return area;
                }
            }
            catch
            {
            }

            return 0.0;
        }

        /// <summary>
        /// Invariant culture with up to three decimals and no trailing zeros: 1.5 stays "1.5", 2.0
        /// becomes "2", 1.23456 becomes "1.235".
        /// </summary>
        private static string FormatMm(double valueMm)
        {
            return valueMm.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the flat blank size as "length x width x thickness mm", or "N/D". Bent parts are
        /// first shown flattened, either by switching to a configuration whose name suggests a flat
        /// state or by unsuppressing the FlatPattern feature. The part bounding box is then
        /// measured. Flat parts are measured as they are. Every change is undone in the finally
        /// block, including when measuring fails.
        /// </summary>
        private static string CalculateSheetFlatDimensions(ModelDoc2 model, bool isBent, double thickM)
        {
            var swPart = model as PartDoc;
            if (swPart == null)
                return "N/D";

            string originalConfig = GetModelActiveConfig(model) ?? "";
            string activeConfig = string.Empty;
            Feature flatFeature = null;
            bool switchedConfig = false;
            bool restoredSuppression = false;

            try
            {
                if (isBent)
                {
                    activeConfig = FindFlatConfiguration(model);

                    if (!string.IsNullOrWhiteSpace(activeConfig) &&
                        !string.Equals(activeConfig, originalConfig, StringComparison.OrdinalIgnoreCase))
                    {
                        model.ShowConfiguration2(activeConfig);
                        switchedConfig = true;
                    }

                    flatFeature = FindFlatPatternFeature(model);
                    // A bent part with neither a flat-looking configuration nor a FlatPattern
                    // feature cannot be flattened, so it reports "N/D".
                    if (flatFeature == null && string.IsNullOrWhiteSpace(activeConfig))
                        return "N/D";

                    if (flatFeature != null)
                    {
                        try
                        {
                            // EditUnsuppress2 acts on the current selection, so the feature is
                            // selected alone first.
                            flatFeature.Select2(false, 0);
                            model.EditUnsuppress2();
                            // When a flat configuration is in use, the unsuppressed state is left
                            // there. Otherwise this flag makes the finally block suppress the
                            // feature again in the working configuration.
                            restoredSuppression = string.IsNullOrWhiteSpace(activeConfig);
                        }
                        catch
                        {
                            if (string.IsNullOrWhiteSpace(activeConfig))
                                return "N/D";
                        }
                    }

                    // Rebuilds so the bounding box reflects the flattened geometry.
                    model.EditRebuild3();
                }

                double[] box = swPart.GetPartBox(true) as double[];
                if (!TryGetOrderedPartBoxDimensions(box, out double boxThicknessM, out double widthM, out double lengthM))
                    return "N/D";

                // The feature thickness is preferred. The smallest box dimension is used only when
                // no thickness was passed in.
                double thicknessMm = thickM > 0 ? (thickM * 1000.0) : (boxThicknessM * 1000.0);

                string lengthStr = FormatDimensionMm(lengthM * 1000.0);
                string widthStr = FormatDimensionMm(widthM * 1000.0);
                string thicknessStr = FormatDimensionMm(thicknessMm);

                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} x {1} x {2} mm",
                    lengthStr,
                    widthStr,
                    thicknessStr);
            }
            catch
            {
                return "N/D";
            }
            finally
            {
                if (flatFeature != null && restoredSuppression)
                {
                    try
                    {
                        flatFeature.SetSuppression2((int)swFeatureSuppressionAction_e.swSuppressFeature, (int)swInConfigurationOpts_e.swThisConfiguration, null);
                    }
                    catch
                    {
                    }
                }

                if (switchedConfig && !string.IsNullOrWhiteSpace(originalConfig))
                {
                    try
                    {
                        model.ShowConfiguration2(originalConfig);
                        model.EditRebuild3();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Turns a bounding box into dimensions sorted ascending: the smallest is taken as
        /// thickness, then width, then length. Fewer than six values, or any dimension that is
        /// zero, fails.
        /// </summary>
        private static bool TryGetOrderedPartBoxDimensions(double[] box, out double thicknessM, out double widthM, out double lengthM)
        {
            thicknessM = 0;
            widthM = 0;
            lengthM = 0;

            if (box == null || box.Length < 6)
                return false;

            // The first three values are one corner and the last three the opposite corner. For
            // example, spans of 1.2, 0.0015 and 0.8 m sort to thickness 0.0015, width 0.8, length
            // 1.2.
            var dims = new List<double>
            {
                Math.Abs(box[3] - box[0]),
                Math.Abs(box[4] - box[1]),
                Math.Abs(box[5] - box[2])
            };

            if (dims.Any(d => d <= 0))
                return false;

            dims.Sort();

            thicknessM = dims[0];
            widthM = dims[1];
            lengthM = dims[2];
            return true;
        }

        /// <summary>
        /// Same invariant three-decimal format as FormatMm, used for the flat-size string that
        /// TryParseFlatDimensions reads back.
        /// </summary>
        private static string FormatDimensionMm(double valueMm)
        {
            return valueMm.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks for a configuration whose name suggests a flat state. The first pass accepts names
        /// containing FLAT or DESPLEGADO. A second pass accepts names containing DESPLEG, which
        /// also catches forms such as DESPLEGADA. Returns empty when nothing matches or the names
        /// cannot be read.
        /// </summary>
        private static string FindFlatConfiguration(ModelDoc2 model)
        {
            try
            {
                if (!(model?.GetConfigurationNames() is object[] configs))
                    return string.Empty;

                foreach (var item in configs)
                {
                    var name = item?.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    string upper = name.ToUpperInvariant();
                    if (upper.Contains("FLAT") || upper.Contains("DESPLEGADO"))
                        return name;
                }

                foreach (var item in configs)
                {
                    var name = item?.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    string upper = name.ToUpperInvariant();
                    if (upper.Contains("DESPLEG") || upper.Contains("SM-FLAT"))
                        return name;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first feature of type FlatPattern, ignoring case, or null when the walk ends
        /// or an API call fails.
        /// </summary>
        private static Feature FindFlatPatternFeature(ModelDoc2 model)
        {
            try
            {
                var feat = model?.FirstFeature() as Feature;

                while (feat != null)
                {
                    string type = "";
                    try { type = feat.GetTypeName2() ?? ""; }
                    catch { type = ""; }

                    if (string.Equals(type, "FlatPattern", StringComparison.OrdinalIgnoreCase))
                        return feat;

                    try
                    {
                        feat = feat.GetNextFeature() as Feature;
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Decides whether a sheet-metal part has bends from its geometry. It takes the normal of
        /// the largest planar face as the sheet's normal. Any cylindrical face whose axis lies
        /// roughly in the sheet plane is then taken as a bend. Parts without a SheetMetal feature,
        /// bodies or faces return false.
        /// </summary>
        private static bool DetectBentSheetMetal(ModelDoc2 doc)
        {
            try
            {
                var part = doc as IPartDoc;
                if (part == null)
                    return false;

                bool hasSheetMetalFeature = false;
                var feat = ((IModelDoc2)doc).FirstFeature() as IFeature;

                while (feat != null)
                {
                    try
                    {
                        if (string.Equals(feat.GetTypeName2(), "SheetMetal", StringComparison.OrdinalIgnoreCase))
                        {
                            hasSheetMetalFeature = true;
                            break;
                        }

                        feat = feat.GetNextFeature() as IFeature;
                    }
                    catch
                    {
                        break;
                    }
                }

                if (!hasSheetMetalFeature)
                    return false;

                var allFaces = new List<Face2>();
                var bodies = part.GetBodies2((int)swBodyType_e.swAllBodies, true) as object[];

                if (bodies == null || bodies.Length == 0)
                    return false;

                foreach (var bItem in bodies)
                {
                    var body = bItem as Body2;
                    if (body == null)
                        continue;

                    var faces = body.GetFaces() as object[];
                    if (faces == null)
                        continue;

                    foreach (var fItem in faces)
                    {
                        var face = fItem as Face2;
                        if (face != null)
                            allFaces.Add(face);
                    }
                }

                if (allFaces.Count == 0)
                    return false;

                // The largest planar face is assumed to be one side of the sheet, so its normal
                // defines the sheet plane.
                double[] mainNormal = null;
                double maxPlaneArea = 0;

                foreach (var face in allFaces)
                {
                    var surf = face.GetSurface() as Surface;
                    if (surf == null || !surf.IsPlane())
                        continue;

                    double area = face.GetArea();
                    if (area <= maxPlaneArea)
                        continue;

                    maxPlaneArea = area;
                    mainNormal = face.Normal as double[];
                }

                if (mainNormal == null || mainNormal.Length < 3)
                    return false;

                foreach (var face in allFaces)
                {
                    var surf = face.GetSurface() as Surface;
                    if (surf == null || !surf.IsCylinder())
                        continue;

                    // The cylinder parameters hold an origin, an axis and the radius. Faces with
                    // missing data or a radius under 1e-6 are skipped.
                    var cp = surf.CylinderParams as double[];
                    if (cp == null || cp.Length < 7 || cp[6] < 0.000001)
                        continue;

                    double dot =
                        Math.Abs(
                            cp[3] * mainNormal[0] +
                            cp[4] * mainNormal[1] +
                            cp[5] * mainNormal[2]);

                    // For unit vectors the dot product is the cosine of the angle, so below 0.2
                    // means the axis is more than about 78° from the sheet normal. Bend faces have
                    // axes in the sheet plane (about 0), while holes through the sheet have axes
                    // along the normal (about 1) and are ignored.
                    if (dot < 0.2)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Counts features whose type name contains Bend, Flange, Hem or Jog, ignoring case. Each
        /// matching feature adds one, however much geometry it creates, and an API failure ends the
        /// walk with the count so far.
        /// </summary>
        private static int CountBends(ModelDoc2 doc)
        {
            int count = 0;

            try
            {
                var feat = (doc?.FirstFeature()) as IFeature;

                while (feat != null)
                {
                    string type = "";
                    try { type = feat.GetTypeName2() ?? ""; }
                    catch { type = ""; }

                    if (type.IndexOf("Bend", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        type.IndexOf("Flange", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        type.IndexOf("Hem", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        type.IndexOf("Jog", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        count++;
                    }

                    try
                    {
                        feat = feat.GetNextFeature() as IFeature;
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Reads length and width back from the flat-size string. For example, "1200 x 800 x 1.5
        /// mm" loses "mm", splits on x into "1200", "800" and "1.5", and gives 1200 and 800. "N/D",
        /// "-", blank text, fewer than two parts, unparsable numbers or non-positive values return
        /// false.
        /// </summary>
        private static bool TryParseFlatDimensions(string flatDimensions, out double lengthMm, out double widthMm)
        {
            lengthMm = 0;
            widthMm = 0;

            if (string.IsNullOrWhiteSpace(flatDimensions) || flatDimensions == "N/D" || flatDimensions == "-")
                return false;

            string normalized = flatDimensions
                .Replace("mm", "")
                .Trim();

            string[] parts = normalized.Split(new[] { 'x', 'X' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return false;

            if (!double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lengthMm))
                return false;

            if (!double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out widthMm))
                return false;

            return lengthMm > 0 && widthMm > 0;
        }

        /// <summary>
        /// Makes text comparable regardless of accents, case and punctuation. Accents are split off
        /// and dropped, letters and digits are upper-cased, whitespace becomes single spaces and
        /// every other character is removed. For example, "Número de pieza" becomes "NUMERO DE
        /// PIEZA", "P/N" becomes "PN" and "part_number" becomes "PARTNUMBER".
        /// </summary>
        private static string NormalizeMatchKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = value.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(normalized.Length);

            foreach (char ch in normalized)
            {
                var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category == System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;

                if (char.IsLetterOrDigit(ch))
                    sb.Append(char.ToUpperInvariant(ch));
                else if (char.IsWhiteSpace(ch))
                    sb.Append(' ');
            }

            return string.Join(" ", sb
                .ToString()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Reads every custom property of one manager into a dictionary keyed case-insensitively.
        /// Blank names and blank values are skipped, and an API failure returns whatever was read
        /// so far.
        /// </summary>
        private static Dictionary<string, string> ReadAllProperties(ICustomPropertyManager cpm)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                object names = null, types = null, vals = null, resVals = null, resolved = null;
                cpm.GetAll3(ref names, ref types, ref vals, ref resVals, ref resolved);

                var namesA = names as object[];
                var valsA = vals as object[];

                if (namesA == null)
                    return dict;

                for (int i = 0; i < namesA.Length; i++)
                {
                    string name = namesA[i]?.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    string value = null;

                    // The values array already holds the evaluated text of expressions and links.
                    // The fourth array holds resolve-status codes, not property text.
                    if (valsA != null && i < valsA.Length)
                        value = valsA[i]?.ToString();

                    if (!string.IsNullOrWhiteSpace(value))
                        dict[name] = value;
                }
            }
            catch
            {
            }

            return dict;
        }

        /// <summary>
        /// Returns the first property whose normalized name equals a normalized candidate.
        /// Candidates are tried in the order given, so earlier candidates take priority over
        /// dictionary order. Blank keys or values never match, and (null, null) means no match.
        /// </summary>
        private static (string key, string value) FindPropWithKey(
            Dictionary<string, string> props,
            params string[] candidates)
        {
            if (props == null || props.Count == 0 || candidates == null || candidates.Length == 0)
                return (null, null);

            foreach (var candidate in candidates)
            {
                string wanted = NormalizeMatchKey(candidate);

                foreach (var kvp in props)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Key) ||
                        string.IsNullOrWhiteSpace(kvp.Value))
                        continue;

                    string actual = NormalizeMatchKey(kvp.Key);

                    if (string.Equals(actual, wanted, StringComparison.Ordinal))
                        return (kvp.Key, kvp.Value);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Component path, or empty when the component is null or the call throws.
        /// </summary>
        private static string SafeComponentPath(IComponent2 comp)
        {
            try
            {
                return comp?.GetPathName() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The configuration the component references. If that is blank or unreadable, the active
        /// configuration of its loaded model is used, then empty.
        /// </summary>
        private static string SafeComponentConfig(IComponent2 comp)
        {
            try
            {
                string cfg = comp?.ReferencedConfiguration;
                if (!string.IsNullOrWhiteSpace(cfg))
                    return cfg;
            }
            catch
            {
            }

            try
            {
                var model = comp?.GetModelDoc2() as ModelDoc2;
                return model == null ? "" : (GetModelActiveConfig(model) ?? "");
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// The component's loaded model, or null when it is not loaded or the call throws.
        /// </summary>
        private static ModelDoc2 SafeComponentModel(IComponent2 comp)
        {
            try
            {
                return comp?.GetModelDoc2() as ModelDoc2;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Full path of the document, or empty when it is null, unsaved or the call throws.
        /// </summary>
        private static string SafeModelPath(ModelDoc2 model)
        {
            try
            {
                return model?.GetPathName() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Title with asterisks removed. A null model gives empty text, while an exception gives
        /// "Documento".
        /// </summary>
        private static string SafeModelTitle(ModelDoc2 model)
        {
            try
            {
                return (model?.GetTitle() ?? "").Replace("*", "");
            }
            catch
            {
                return "Documento";
            }
        }

        /// <summary>
        /// Name of the active configuration, or empty when any link in the chain is null or the
        /// call throws.
        /// </summary>
        private static string GetModelActiveConfig(ModelDoc2 model)
        {
            try
            {
                return model?.ConfigurationManager?.ActiveConfiguration?.Name ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// One component in the captured tree, with its children in tree order.
        /// </summary>
        private sealed class ComponentTreeNode
        {
            public IComponent2 Comp { get; set; }
            public List<ComponentTreeNode> Children { get; } = new List<ComponentTreeNode>();
        }

        /// <summary>
        /// One component occurrence found during capture, holding the values later copied into a
        /// snapshot occurrence. Info is filled in after analysis, and only occurrences that get it
        /// are copied.
        /// </summary>
        private sealed class CostOccurrence
        {
            public IComponent2 Component { get; set; }
            public int Level { get; set; }
            public bool IsSuppressed { get; set; }
            public bool ExcludeFromBom { get; set; }
            public bool IsVirtual { get; set; }
            public string FilePath { get; set; } = "";
            public string Config { get; set; } = "";
            public string SelectId { get; set; } = "";
            public CostEstimatorDocSnapshot Info { get; set; }
        }

        /// <summary>
        /// Builds the component tree in the order the FeatureManager displays it. The walk of the
        /// feature list is used only when the displayed tree cannot be read or yields no
        /// components.
        /// </summary>
        private static List<ComponentTreeNode> GetTopLevelNodesInTreeOrder(ModelDoc2 doc)
        {
            var topNodes = new List<ComponentTreeNode>();

            if (doc == null)
                return topNodes;

            if (TryBuildComponentTreeFromVisual(doc, topNodes) && topNodes.Count > 0)
                return topNodes;

            BuildComponentTreeFromFeatureWalk(doc, topNodes);
            return topNodes;
        }

        /// <summary>
        /// Reads the displayed tree from the bottom pane, falling back to the top pane. It returns
        /// true only when at least one component was added. The visited set lives for this one
        /// traversal.
        /// </summary>
        private static bool TryBuildComponentTreeFromVisual(ModelDoc2 doc, List<ComponentTreeNode> topNodes)
        {
            ITreeControlItem rootItem = null;

            try
            {
                var fm = ((IModelDoc2)doc).FeatureManager;
                if (fm != null)
                {
                    try
                    {
                        rootItem = fm.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneBottom);
                    }
                    catch
                    {
                    }

                    if (rootItem == null)
                    {
                        try
                        {
                            rootItem = fm.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneTop);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            if (rootItem == null)
                return false;

            bool foundAny = false;
            var visitedInstances = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            TraverseVisualTreeComponents(rootItem, 0, null, topNodes, visitedInstances, ref foundAny);
            return foundAny;
        }

        /// <summary>
        /// Depth-first walk of displayed tree items. Each component becomes a node under the
        /// current parent, and its own items are walked at the next depth. Non-component items are
        /// descended into only at depth 0 and only when their text passes ShouldTraverseRootNode.
        /// Components already seen by instance key are skipped along with their subtrees.
        /// </summary>
        private static void TraverseVisualTreeComponents(
            ITreeControlItem parent,
            int depth,
            ComponentTreeNode parentNode,
            List<ComponentTreeNode> topNodes,
            HashSet<string> visited,
            ref bool foundAny)
        {
            ITreeControlItem child = null;

            try
            {
                child = parent?.GetFirstChild();
            }
            catch
            {
                child = null;
            }

            while (child != null)
            {
                bool isComponent = false;
                IComponent2 comp = null;

                try
                {
                    isComponent = child.ObjectType == (int)swTreeControlItemType_e.swFeatureManagerItem_Component;
                }
                catch
                {
                }

                if (isComponent)
                {
                    try
                    {
                        comp = child.Object as IComponent2;
                    }
                    catch
                    {
                        comp = null;
                    }

                    if (comp != null && !comp.IsRoot())
                    {
                        string instanceKey = BuildComponentInstanceKey(comp);
                        // Components without an instance key cannot be deduplicated, so they are
                        // always added.
                        if (string.IsNullOrWhiteSpace(instanceKey) || visited.Add(instanceKey))
                        {
                            var node = new ComponentTreeNode { Comp = comp };

                            if (parentNode == null)
                                topNodes.Add(node);
                            else
                                parentNode.Children.Add(node);

                            foundAny = true;

                            TraverseVisualTreeComponents(
                                child,
                                depth + 1,
                                node,
                                topNodes,
                                visited,
                                ref foundAny);
                        }
                    }
                }
                else
                {
                    // Importante:
                    // si el root del FeatureManager no es un componente,
                    // nadie lo va a meter por ObjectType == Component.
                    // Entonces filtramos los nodos de arbol por NOMBRE,
                    // no por "si es root/componente".
                    if (depth == 0 && ShouldTraverseRootNode(child))
                    {
                        // Same depth and same parent, so components inside an accepted top-level
                        // item become top-level nodes as if that item were not there.
                        TraverseVisualTreeComponents(
                            child,
                            depth,
                            parentNode,
                            topNodes,
                            visited,
                            ref foundAny);
                    }
                }

                try
                {
                    child = child.GetNext();
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Fallback tree builder. Each feature that is a non-root component becomes a top-level
        /// node, and its children come from the component's own child list. Failures on one feature
        /// are swallowed so the walk can continue.
        /// </summary>
        private static void BuildComponentTreeFromFeatureWalk(ModelDoc2 doc, List<ComponentTreeNode> topNodes)
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var feat = ((IModelDoc2)doc).FirstFeature() as IFeature;

                while (feat != null)
                {
                    try
                    {
                        var comp = feat.GetSpecificFeature2() as IComponent2;
                        if (comp != null && !comp.IsRoot())
                        {
                            string instanceKey = BuildComponentInstanceKey(comp);
                            if (string.IsNullOrWhiteSpace(instanceKey) || visited.Add(instanceKey))
                            {
                                var node = new ComponentTreeNode { Comp = comp };
                                topNodes.Add(node);
                                BuildChildrenFallback(node, visited);
                            }

                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        feat = feat.GetNextFeature() as IFeature;
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds a component's children recursively in the order the API returns them. It skips root
        /// components and any whose instance key was already visited, together with their subtrees.
        /// </summary>
        private static void BuildChildrenFallback(ComponentTreeNode parentNode, HashSet<string> visited)
        {
            if (parentNode?.Comp == null)
                return;

            object[] children = null;

            try
            {
                children = parentNode.Comp.GetChildren() as object[];
            }
            catch
            {
                children = null;
            }

            if (children == null || children.Length == 0)
                return;

            foreach (var item in children)
            {
                var child = item as IComponent2;
                if (child == null || child.IsRoot())
                    continue;

                string instanceKey = BuildComponentInstanceKey(child);
                if (!string.IsNullOrWhiteSpace(instanceKey) && !visited.Add(instanceKey))
                    continue;

                var node = new ComponentTreeNode { Comp = child };
                parentNode.Children.Add(node);
                BuildChildrenFallback(node, visited);
            }
        }

        /// <summary>
        /// Identifies one component instance by its select-by-ID string, falling back to its name,
        /// then to empty. The same key serves as the occurrence's SelectId for override matching.
        /// </summary>
        private static string BuildComponentInstanceKey(IComponent2 comp)
        {
            if (comp == null)
                return string.Empty;

            try
            {
                string selectKey = comp.GetSelectByIDString();
                if (!string.IsNullOrWhiteSpace(selectKey))
                    return selectKey;
            }
            catch
            {
            }

            try
            {
                string name = comp.Name2;
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Decides whether a non-component top-level tree item should be searched for components.
        /// Items with blank or unreadable text are searched. Items whose normalized text contains
        /// any blocked word, in Spanish or English, are not.
        /// </summary>
        private static bool ShouldTraverseRootNode(ITreeControlItem node)
        {
            string txt = "";

            try
            {
                txt = NormalizeMatchKey(node.Text ?? "");
            }
            catch
            {
                txt = "";
            }

            if (string.IsNullOrWhiteSpace(txt))
                return true;

            string[] blocked =
            {
                "RELACIONES DE POSICION", "MATES",
                "historial", "history",
                "sensores", "sensors",
                "anotaciones", "annotations",
                "origen", "origin",
                "ecuaciones", "equations",
                "CAMARA", "CAMERA",
                "luces", "lights",
                "escenas", "scenes"
            };

            // Both sides go through NormalizeMatchKey, so case and accents do not matter. Matching
            // is by containment, so any item whose text merely contains "ORIGEN" is also skipped.
            return !blocked.Any(b => txt.Contains(NormalizeMatchKey(b)));
        }

        /// <summary>
        /// Flattens the tree in pre-order: a node is added before its children, and children get
        /// level + 1. ComputeAssemblyRollups depends on this order, where each subassembly is
        /// followed by all its descendants. Root components and null nodes are skipped, and
        /// unreadable flags default to false.
        /// </summary>
        private static void CollectAllLevelsFlat(
            List<ComponentTreeNode> nodes,
            List<CostOccurrence> result,
            int level)
        {
            foreach (var node in nodes)
            {
                var comp = node?.Comp;
                if (comp == null || comp.IsRoot())
                    continue;

                bool excludeFromBom = false;
                try
                {
                    excludeFromBom = comp.ExcludeFromBOM;
                }
                catch
                {
                }

                bool isVirtual = false;
                try
                {
                    isVirtual = comp.IsVirtual;
                }
                catch
                {
                }

                result.Add(new CostOccurrence
                {
                    Component = comp,
                    Level = level,
                    IsSuppressed = IsComponentSuppressed(comp),
                    ExcludeFromBom = excludeFromBom,
                    IsVirtual = isVirtual,
                    FilePath = SafeComponentPath(comp),
                    Config = SafeComponentConfig(comp),
                    SelectId = BuildComponentInstanceKey(comp)
                });

                if (node.Children.Count > 0)
                    CollectAllLevelsFlat(node.Children, result, level + 1);
            }
        }

        /// <summary>
        /// Uses the component's suppression state and falls back to its IsSuppressed call if that
        /// throws. Any further failure counts as not suppressed.
        /// </summary>
        private static bool IsComponentSuppressed(IComponent2 comp)
        {
            if (comp == null)
                return false;

            try
            {
                int suppression = comp.GetSuppression();
                return suppression == (int)swComponentSuppressionState_e.swComponentSuppressed;
            }
            catch
            {
            }

            try
            {
                return comp.IsSuppressed();
            }
            catch
            {
                return false;
            }
        }
    }
}
