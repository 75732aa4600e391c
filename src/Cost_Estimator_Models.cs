/*
 * Plain data holders for a cost estimate, with no logic of their own. CostEstimatorSnapshot
 * records a source document's name, path and configuration, plus a list of occurrences; each
 * occurrence has a level, suppression, BOM and virtual flags, and a CostEstimatorDocSnapshot of
 * properties and measurements. CostEstimatorResult carries the same three source fields along with
 * a list of CostEstimatorRow lines and one CostEstimatorSummary. The lists and the summary are
 * get-only and created with their owner, so callers fill them in place rather than replace them.
 */
using System;
using System.Collections.Generic;

namespace GarsaLor
{
    /// <summary>
    /// One estimate line. It holds per-unit cost components next to unit, line and rollup totals,
    /// but nothing in this class computes or checks how those figures relate.
    /// </summary>
    internal sealed class CostEstimatorRow
    {
        public int Item { get; set; }
        /// <summary>
        /// Defaults to 1, so a row built without setting Quantity counts as one unit rather than
        /// zero.
        /// </summary>
        public int Quantity { get; set; } = 1;
        public int Level { get; set; }
        public bool IsAssembly { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsSheetMetal { get; set; }
        public bool IsBent { get; set; }
        public bool IsPurchased { get; set; }
        public double WeightKg { get; set; }
        public double FlatAreaM2 { get; set; }
        public double EstimatedCutLengthM { get; set; }
        public int BendCount { get; set; }
        public double ManualUnitPrice { get; set; }

        /// <summary>
        /// The five unit cost components are independent settable values; TotalUnit is not derived
        /// from them here.
        /// </summary>
        public double MaterialCostUnit { get; set; }
        public double ProcessCostUnit { get; set; }
        public double SetupCostUnit { get; set; }
        public double IndirectCostUnit { get; set; }
        public double MarkupCostUnit { get; set; }

        public double LineDiscountPercent { get; set; }
        public double LineDiscountUnit { get; set; }
        public double TotalUnit { get; set; }
        public double TotalLine { get; set; }
        public double RollupTotal { get; set; }

        /// <summary>
        /// Text fields default to a dash, so a property never read out shows as "-" rather than
        /// empty or null.
        /// </summary>
        public string FileName { get; set; } = "-";
        public string PartNumber { get; set; } = "-";
        public string Description { get; set; } = "-";
        public string Material { get; set; } = "-";
        public string Thickness { get; set; } = "-";
        public string Type { get; set; } = "Pieza";
        public string Process { get; set; } = "Fabricacion";
        public string Config { get; set; } = "-";
        public string FilePath { get; set; } = "-";
        public string FlatDimensions { get; set; } = "-";
        public string MaterialBasis { get; set; } = "-";

        /// <summary>
        /// Starts empty and cannot be reassigned, so it is never null; a single row can hold
        /// several ids.
        /// </summary>
        public List<string> SelectIds { get; } = new List<string>();

        /// <summary>
        /// Defaults to false, so a row is left out of that total until a caller sets this flag.
        /// </summary>
        public bool CountsTowardGrandTotal { get; set; }
    }

    internal sealed class CostEstimatorSummary
    {
        /// <summary>
        /// Defaults to 1, like a row's Quantity.
        /// </summary>
        public int LotQuantity { get; set; } = 1;
        public double MaterialTotal { get; set; }
        public double ProcessTotal { get; set; }
        public double SetupTotal { get; set; }
        public double IndirectTotal { get; set; }
        public double MarkupTotal { get; set; }
        public double GrandTotal { get; set; }
        public int QuotedUnitCount { get; set; }
        public int RowCount { get; set; }
        public int LeafCount { get; set; }
        public int AssemblyCount { get; set; }
    }

    internal sealed class CostEstimatorResult
    {
        /// <summary>
        /// Created with the result, so Rows and Summary are never null.
        /// </summary>
        public List<CostEstimatorRow> Rows { get; } = new List<CostEstimatorRow>();
        public CostEstimatorSummary Summary { get; } = new CostEstimatorSummary();
        public string SourceDocumentName { get; set; } = "Documento";
        public string SourceDocumentPath { get; set; } = "";
        public string SourceConfig { get; set; } = "";
    }

    internal sealed class CostEstimatorDocSnapshot
    {
        public string FileName { get; set; } = "-";
        public string PartNumber { get; set; } = "-";
        public string Description { get; set; } = "-";
        public string Material { get; set; } = "-";
        public string Thickness { get; set; } = "-";
        public bool IsAssembly { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsSheetMetal { get; set; }
        public bool IsBent { get; set; }
        /// <summary>
        /// Numeric thickness stored alongside the Thickness text.
        /// </summary>
        public double ThicknessMm { get; set; }
        public double WeightKg { get; set; }
        public double SurfaceAreaM2 { get; set; }
        public double FlatLengthMm { get; set; }
        public double FlatWidthMm { get; set; }
        public int BendCount { get; set; }
        public string FlatDimensions { get; set; } = "-";
    }

    internal sealed class CostEstimatorSnapshotOccurrence
    {
        public string FilePath { get; set; } = "";
        public string Config { get; set; } = "";
        public string SelectId { get; set; } = "";
        public int Level { get; set; }
        public bool IsSuppressed { get; set; }
        public bool ExcludeFromBom { get; set; }
        public bool IsVirtual { get; set; }
        /// <summary>
        /// The only reference member with no initializer, so it is null until assigned and must be
        /// checked before use.
        /// </summary>
        public CostEstimatorDocSnapshot Info { get; set; }
    }

    internal sealed class CostEstimatorSnapshot
    {
        public string SourceDocumentName { get; set; } = "Documento";
        public string SourceDocumentPath { get; set; } = "";
        public string SourceConfig { get; set; } = "";
        public List<CostEstimatorSnapshotOccurrence> Occurrences { get; } = new List<CostEstimatorSnapshotOccurrence>();
    }
}
