/*
 * Helpers for a drawing-generation form that work on live SolidWorks documents: they copy unit
 * settings between models, hide repeated display dimensions in a drawing, map standard view names
 * onto a model's own view names, pick and apply a sheet scale, save documents and write a batch
 * log. Scale selection reads the model's bounding box and the sheet size from
 * GetDrawingSheetMetrics, and ApplySheetScale writes a chosen ratio back into the current sheet's
 * properties. Dimension cleanup walks every view and dimension and builds a key for each through
 * BuildDisplayDimensionKey and its hole-callout helper. It then hides each later dimension whose
 * key was already seen. Calls into SolidWorks objects sit in try blocks that swallow errors, so a
 * failure falls back to a default or leaves the document as it was instead of stopping the caller.
 */
#nullable disable
#pragma warning disable 0168

using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using View = SolidWorks.Interop.sldworks.View;

namespace GarsaLor
{
    public partial class FormGeneradorPlanos : Form
    {
        private static void CopyUnitsFromSourceDocument(ModelDoc2 sourceDoc, ModelDoc2 targetDoc)
        {
            // Either document being null makes the whole copy a no-op, with no error raised.
            if (sourceDoc == null || targetDoc == null) return;

            try
            {
                object rawUnits = sourceDoc.GetUnits();
                // The source array must hold at least five entries. Each entry is read separately,
                // so one unreadable entry becomes 0 or false instead of dropping the whole copy.
                if (rawUnits is Array srcUnits && srcUnits.Length >= 5)
                {
                    int massValue = TryReadUnitArrayValue(srcUnits, 0, 0);
                    int lengthUnit = TryReadUnitArrayValue(srcUnits, 1, 0);
                    int angularUnit = TryReadUnitArrayValue(srcUnits, 2, 0);
                    int decimals = TryReadUnitArrayValue(srcUnits, 3, 0);
                    bool basePerDoc = TryReadUnitArrayBool(srcUnits, 4, false);

                    // The five values go to SetUnits in the same order they were read. Casting to
                    // short keeps only the low 16 bits of a large int.
                    targetDoc.SetUnits(
                        (short)massValue,
                        (short)lengthUnit,
                        (short)angularUnit,
                        (short)decimals,
                        basePerDoc);
                }
            }
            catch { }

            // This step has its own try block, so LengthUnit is still copied when GetUnits
            // returned no usable array or when SetUnits threw.
            try
            {
                targetDoc.LengthUnit = sourceDoc.LengthUnit;
            }
            catch { }
        }
        /// <summary>
        /// Reads one entry as an int. Both an out-of-range index and an unconvertible value are
        /// caught, and the caller's fallback is returned, as it is for null.
        /// </summary>
        private static int TryReadUnitArrayValue(Array srcUnits, int index, int fallback)
        {
            try
            {
                object raw = srcUnits.GetValue(index);
                if (raw != null) return Convert.ToInt32(raw);
            }
            catch { }

            return fallback;
        }
        /// <summary>
        /// A boxed bool is returned as is. Other values count as true when they convert to a
        /// nonzero int. A string such as "true" fails Convert.ToInt32 and yields the fallback.
        /// </summary>
        private static bool TryReadUnitArrayBool(Array srcUnits, int index, bool fallback)
        {
            try
            {
                object raw = srcUnits.GetValue(index);
                if (raw != null)
                {
                    if (raw is bool b) return b;
                    return Convert.ToInt32(raw) != 0;
                }
            }
            catch { }

            return fallback;
        }
        private static void NormalizeImportedDisplayDimensions(DrawingDoc? drawingDoc)
        {
            if (drawingDoc == null) return;
            // Keys are compared case-insensitively, so two dimensions whose names differ only in
            // case count as duplicates.
            var uniqueKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var duplicates = new List<DisplayDimension>();

            View? view = null;
            try { view = drawingDoc.GetFirstView() as View; } catch { }
            while (view != null)
            {
                DisplayDimension? dim = null;
                try { dim = view.GetFirstDisplayDimension5(); } catch { }

                while (dim != null)
                {
                    // Every dimension is reset with the same fixed SetUnits arguments before its
                    // key is taken, whether or not it later turns out to be a duplicate.
                    try { dim.SetUnits(true, 0, 0, 0, false); } catch { }

                    string key = BuildDisplayDimensionKey(dim);
                    // Dimensions with a blank key are never compared, so none of them is ever
                    // hidden.
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        // The first dimension seen with a key, in view order and then dimension
                        // order, stays visible. Only later ones with the same key are queued.
                        if (!uniqueKeys.Add(key))
                            duplicates.Add(dim);
                    }

                    DisplayDimension? next = null;
                    try { next = dim.GetNext5() as DisplayDimension; } catch { }
                    dim = next;
                }

                View? nextView = null;
                try { nextView = view.GetNextView() as View; } catch { }
                view = nextView;
            }

            // Hiding happens only after the full walk over views and dimensions has finished.
            foreach (DisplayDimension dup in duplicates)
            {
                try
                {
                    Annotation ann = dup.GetAnnotation() as Annotation;
                    if (ann != null) ann.Visible = (int)swAnnotationVisibilityState_e.swAnnotationHidden;
                }
                catch { }
            }
        }
        /// <summary>
        /// Keys are tried in priority order: hole callout text, then the dimension's FullName, then
        /// its Name, then its selection name. An empty string is returned when all of these are
        /// blank or throw.
        /// </summary>
        private static string BuildDisplayDimensionKey(DisplayDimension displayDim)
        {
            if (displayDim == null) return string.Empty;

            try
            {
                if (displayDim.IsHoleCallout())
                {
                    // The "HC|" prefix keeps callout text keys apart from name-based keys.
                    string holeTextKey = BuildHoleCalloutTextKey(displayDim);
                    if (!string.IsNullOrWhiteSpace(holeTextKey))
                        return "HC|" + holeTextKey;
                }
            }
            catch { }

            try
            {
                // Only the first linked dimension (index 0) is used to build a name key.
                Dimension? dim = displayDim.GetDimension2(0) as Dimension;
                if (dim != null)
                {
                    string full = dim.FullName;
                    if (!string.IsNullOrWhiteSpace(full)) return full.Trim();

                    string name = dim.Name;
                    if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
                }
            }
            catch { }

            try
            {
                string fallback = displayDim.GetNameForSelection();
                if (!string.IsNullOrWhiteSpace(fallback)) return fallback.Trim();
            }
            catch { }

            return string.Empty;
        }
        /// <summary>
        /// Collects up to five text sources through AppendText. Each read has its own try block, so
        /// a throwing source is skipped and the others are still gathered.
        /// </summary>
        private static string BuildHoleCalloutTextKey(DisplayDimension displayDim)
        {
            if (displayDim == null) return string.Empty;

            var parts = new List<string>();

            try { AppendText(displayDim.GetText(0), ref parts); } catch { }
            try { AppendText(displayDim.GetText(3), ref parts); } catch { }
            try { AppendText(displayDim.GetText(4), ref parts); } catch { }
            try { AppendText(displayDim.GetLinkedText(), ref parts); } catch { }
            try { AppendText(displayDim.GetLowerText(), ref parts); } catch { }

            if (parts.Count == 0) return string.Empty;
            // Repeated pieces are dropped case-insensitively, keeping the first spelling in its
            // first position. For example, pieces "M6" and "m6" give "M6".
            return string.Join("|", parts.Distinct(StringComparer.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Line breaks become spaces, runs of spaces collapse to one and the result is upper-cased.
        /// For example, "a\r\n  b" becomes "a    b", then "a  b", then "a b", and finally "A B".
        /// </summary>
        private static string NormalizeDimensionTextKey(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            string cleaned = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (cleaned.Contains("  "))
                cleaned = cleaned.Replace("  ", " ");

            return cleaned.ToUpperInvariant();
        }
        /// <summary>
        /// Returns the model's own view name when one contains a keyword for the requested standard
        /// view. Otherwise it returns the standard "*Name" key, or the desired text unchanged when
        /// it is not a standard view.
        /// </summary>
        private static string ResolveViewNameFromModel(string desired, string[] modelViewNames)
        {
            var aliasMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["*Front"] = new[] { "Front", "Frontal" },
                ["*Back"] = new[] { "Back", "Posterior" },
                ["*Left"] = new[] { "Left", "Izquierda" },
                ["*Right"] = new[] { "Right", "Derecha" },
                ["*Top"] = new[] { "Top", "Superior" },
                ["*Bottom"] = new[] { "Bottom", "Inferior" },
                ["*Isometric"] = new[] { "Isometric", "Isom" },
                ["*Dimetric"] = new[] { "Dimetric", "Dimet" },
                ["*Trimetric"] = new[] { "Trimetric", "Trimet" },
                ["*Current"] = new[] { "Current", "Actual" },
            };

            // Both English and Spanish names, with or without a leading asterisk, reduce to one
            // key such as "*Front".
            string normalized = StdViewKey(desired) ?? desired;

            if (modelViewNames != null && modelViewNames.Length > 0 && aliasMap.TryGetValue(normalized, out string[] keywords))
            {
                // Keywords are tried in order, English first. Matching is a case-insensitive
                // substring test. For example, desired "Frontal" with model views { "Vista
                // Frontal" } gives "*Front", and "Front" is found inside "Vista Frontal", so that
                // name is returned.
                foreach (string kw in keywords)
                {
                    string? found = Array.Find(modelViewNames,
                        n => n != null && n.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (found != null) return found;
                }
            }

            return normalized;
        }
        /// <summary>
        /// Leading asterisks are stripped before matching. The axis views need an exact match,
        /// while the pictorial views match on a prefix, so "Isometrica" also gives "*Isometric".
        /// Blank or unrecognized names give null.
        /// </summary>
        private static string? StdViewKey(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string n = name.Trim().TrimStart('*');

            if (n.Equals("Front", StringComparison.OrdinalIgnoreCase) || n.Equals("Frontal", StringComparison.OrdinalIgnoreCase)) return "*Front";
            if (n.Equals("Back", StringComparison.OrdinalIgnoreCase) || n.Equals("Posterior", StringComparison.OrdinalIgnoreCase)) return "*Back";
            if (n.Equals("Left", StringComparison.OrdinalIgnoreCase) || n.Equals("Izquierda", StringComparison.OrdinalIgnoreCase)) return "*Left";
            if (n.Equals("Right", StringComparison.OrdinalIgnoreCase) || n.Equals("Derecha", StringComparison.OrdinalIgnoreCase)) return "*Right";
            if (n.Equals("Top", StringComparison.OrdinalIgnoreCase) || n.Equals("Superior", StringComparison.OrdinalIgnoreCase)) return "*Top";
            if (n.Equals("Bottom", StringComparison.OrdinalIgnoreCase) || n.Equals("Inferior", StringComparison.OrdinalIgnoreCase)) return "*Bottom";
            if (n.StartsWith("Isom", StringComparison.OrdinalIgnoreCase)) return "*Isometric";
            if (n.StartsWith("Dimet", StringComparison.OrdinalIgnoreCase)) return "*Dimetric";
            if (n.StartsWith("Trimet", StringComparison.OrdinalIgnoreCase)) return "*Trimetric";
            if (n.Equals("Current", StringComparison.OrdinalIgnoreCase) || n.Equals("Actual", StringComparison.OrdinalIgnoreCase)) return "*Current";

            return null;
        }

        private (double num, double den) CalcularEscalaAutomatica(
            ModelDoc2 model,
            int viewCount,
            DrawingDoc? drawingDoc = null)
        {
            // Each entry here is the numeric value of the standardScales tuple at the same index,
            // so both arrays must keep the same length and order.
            double[] standardNums = { 5, 4, 2.5, 2, 1, 0.8, 0.6666666666666666, 0.5, 0.4, 0.25, 0.2, 0.1, 0.05, 0.04, 0.02, 0.01, 0.005 };
            var standardScales = new[]
            {
                (num:5d,    den:1d),
                (num:4d,    den:1d),
                (num:2.5d,  den:1d),
                (num:2d,    den:1d),
                (num:1d,    den:1d),
                (num:1d,    den:1.25d),
                (num:1d,    den:1.5d),
                (num:1d,    den:2d),
                (num:1d,    den:2.5d),
                (num:1d,    den:4d),
                (num:1d,    den:5d),
                (num:1d,    den:10d),
                (num:1d,    den:20d),
                (num:1d,    den:25d),
                (num:1d,    den:50d),
                (num:1d,    den:100d),
                (num:1d,    den:200d),
            };

            // A 0.05 side is used when GetBox fails or returns too few values. It also replaces
            // any box side thinner than 1e-5.
            double w = 0.05, h = 0.05, d = 0.05;
            try
            {
                // GetBox is called by late binding through reflection with a short argument. Its
                // six values are read as two opposite corners.
                object? boxObj = ((object)model).GetType().InvokeMember(
                    "GetBox", System.Reflection.BindingFlags.InvokeMethod,
                    null, model, new object[] { (short)0 });
                if (boxObj is double[] box && box.Length >= 6)
                {
                    w = Math.Abs(box[3] - box[0]);
                    h = Math.Abs(box[4] - box[1]);
                    d = Math.Abs(box[5] - box[2]);
                    if (w < 1e-5) w = 0.05;
                    if (h < 1e-5) h = 0.05;
                    if (d < 1e-5) d = 0.05;
                }
            }
            catch { }

            double maxDim = Math.Max(w, Math.Max(h, d));
            if (maxDim < 1e-5) maxDim = 0.05;

            var (pageW, pageH) = GetDrawingSheetMetrics(drawingDoc, GetSheetMetrics());
            const double usageW = 0.78;
            const double usageH = 0.82;
            double availW = pageW * usageW;
            double availH = pageH * usageH;

            // One view uses a single column, two to four views use two, and more use three. With
            // zero views, rows is 0, slotH becomes infinite and only the width limits the scale.
            int cols = viewCount <= 1 ? 1 : (viewCount <= 4 ? 2 : 3);
            int rows = (int)Math.Ceiling(viewCount / (double)cols);
            // Each slot keeps 90% of its share of the usable sheet, which is 78% of the width and
            // 82% of the height.
            double slotW = availW / cols * 0.9;
            double slotH = availH / rows * 0.9;
            double maxPhysical = Math.Min(slotW, slotH);
            // Worked example: a 0.42 x 0.297 sheet with 3 views gives 2 columns and 2 rows. slotW
            // is 0.3276/2*0.9 = 0.14742 and slotH is 0.24354/2*0.9 ≈ 0.1096. With maxDim 0.5, the
            // target is ≈ 0.2192.
            double targetScale = maxPhysical / maxDim;

            double selectedNum = standardNums[standardNums.Length - 1];
            var selectedScale = standardScales[standardScales.Length - 1];
            // The first value not above 105% of the target wins, so a scale up to 5% too large is
            // accepted. In the example, 0.2192*1.05 ≈ 0.2301, so 0.25 is skipped and 0.2 gives
            // 1:5. If every value is too large, 1:200 is kept.
            for (int i = 0; i < standardNums.Length; i++)
            {
                if (standardNums[i] <= targetScale * 1.05)
                {
                    selectedNum = standardNums[i];
                    selectedScale = standardScales[i];
                    break;
                }
            }

            return selectedScale;
        }

        private static (double width, double height) GetDrawingSheetMetrics(
            DrawingDoc? drawingDoc,
            (double width, double height) fallback)
        {
            if (drawingDoc == null) return fallback;

            try
            {
                // The sheet is reached through late-bound reflection calls, so any missing member
                // or failed call falls back to the caller's size.
                object? sheet = drawingDoc.GetCurrentSheet();
                if (sheet == null) return fallback;

                object? raw = sheet.GetType().InvokeMember(
                    "GetProperties",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, sheet, null);

                // The properties array needs at least seven values. Entries 5 and 6 are taken as
                // width and height, and each must exceed 0.01 or the fallback is used.
                if (raw is double[] props && props.Length >= 7)
                {
                    double w = props[5];
                    double h = props[6];
                    if (w > 0.01 && h > 0.01)
                        return (w, h);
                }
            }
            catch { }

            return fallback;
        }

        private void ApplySheetScale(DrawingDoc drawingDoc, double scaleNum, double scaleDen)
        {
            try
            {
                object? sheet = drawingDoc.GetCurrentSheet();
                if (sheet == null) return;
                object? raw = sheet.GetType().InvokeMember(
                    "GetProperties", System.Reflection.BindingFlags.InvokeMethod,
                    null, sheet, null);
                // At least eight properties are required. Only entries 2 and 3 are changed, and
                // all eight are written back in their original order through SetProperties.
                if (raw is not double[] props || props.Length < 8) return;
                props[2] = scaleNum;
                props[3] = scaleDen;
                sheet.GetType().InvokeMember(
                    "SetProperties", System.Reflection.BindingFlags.InvokeMethod,
                    null, sheet,
                    new object[] { props[0], props[1], props[2], props[3], props[4], props[5], props[6], props[7] });
            }
            catch { }
        }

        private bool SaveOrExport(ModelDoc2 doc, string path, bool saveAsCopy = true)
        {
            try
            {
                int err = 0, warn = 0;
                // The silent flag is always set. The copy flag is added only when saveAsCopy is
                // true.
                int options = (int)swSaveAsOptions_e.swSaveAsOptions_Silent;
                if (saveAsCopy) options |= (int)swSaveAsOptions_e.swSaveAsOptions_Copy;
                // The error and warning codes are discarded. The caller sees only SaveAs3's
                // boolean result, or false when the call throws.
                return doc.Extension.SaveAs3(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, options, null, null, ref err, ref warn);
            }
            catch { return false; }
        }

        private void WriteExportBatchLog(
            string outputDir,
            IReadOnlyList<ExportBatchLogEntry>? entries,
            int modelsOk,
            int modelsErr,
            int skippedExisting,
            int totalFilesSaved,
            int totalViews,
            bool stoppedByGuard,
            string? stopDetail)
        {
            // No log is written when the folder is blank or does not exist.
            if (string.IsNullOrWhiteSpace(outputDir) || !Directory.Exists(outputDir))
                return;

            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("AlredexTools - Generador de Planos");
                sb.AppendLine("Log de exportación");
                sb.AppendLine($"Fecha: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"Documento origen: {_docName}");
                sb.AppendLine($"Carpeta de salida: {outputDir}");
                sb.AppendLine();
                sb.AppendLine("Resumen");
                sb.AppendLine($"OK: {modelsOk}");
                sb.AppendLine($"Error: {modelsErr}");
                sb.AppendLine($"Omitidos: {skippedExisting}");
                sb.AppendLine($"Archivos generados: {totalFilesSaved}");
                sb.AppendLine($"Vistas creadas: {totalViews}");
                sb.AppendLine($"Protección de recursos activada: {(stoppedByGuard ? "Sí" : "No")}");
                // The guard detail line appears only when the guard stopped the batch and a detail
                // text was given.
                if (stoppedByGuard && !string.IsNullOrWhiteSpace(stopDetail))
                    sb.AppendLine($"Detalle de protección: {stopDetail}");
                sb.AppendLine();
                sb.AppendLine("Resultados por elemento");

                if (entries == null || entries.Count == 0)
                {
                    sb.AppendLine("Sin registros de exportación.");
                }
                else
                {
                    foreach (var entry in entries)
                    {
                        // Null entries are skipped. Blank status, name or detail fields get fixed
                        // Spanish placeholders, so each line keeps three pipe-separated fields.
                        if (entry == null) continue;

                        sb.AppendLine(
                            $"{(string.IsNullOrWhiteSpace(entry.Status) ? "N/D" : entry.Status)} | " +
                            $"{(string.IsNullOrWhiteSpace(entry.SaveName) ? "(sin nombre)" : entry.SaveName)} | " +
                            $"{(string.IsNullOrWhiteSpace(entry.Detail) ? "Sin detalle." : entry.Detail)}");

                        if (!string.IsNullOrWhiteSpace(entry.ModelPath))
                            sb.AppendLine("Ruta: " + entry.ModelPath);
                    }
                }

                // The name is stamped to the second, so a second log written to the same folder in
                // the same second overwrites the first.
                string fileName = "GeneradorPlanos_ExportLog_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                string logPath = Path.Combine(outputDir, fileName);
                // The text is written as UTF-8 without a byte-order mark.
                File.WriteAllText(logPath, sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        private static bool IsAutomaticScaleText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            // FormD splits accented letters into base letters plus combining marks. The loop then
            // drops those marks and all whitespace.
            string normalized = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var filtered = new char[normalized.Length];
            int idx = 0;
            foreach (char c in normalized)
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
                if (char.IsWhiteSpace(c)) continue;
                filtered[idx++] = c;
            }

            string ascii = new string(filtered, 0, idx).Normalize(NormalizationForm.FormC);
            // For example, " Automática " and "A U T O" both match. "automatico" does not.
            return ascii == "automatica" || ascii == "auto";
        }

        /// <summary>
        /// Blank text counts as success with 1:1. "a:b" needs both parts positive. A plain number v
        /// gives v:1. A decimal comma is read as a decimal point, so "2,5" is read as 2.5. It returns
        /// false otherwise, with num and den left at 1.
        /// </summary>
        private static bool ParseScale(string text, out double num, out double den)
        {
            num = 1;
            den = 1;

            if (string.IsNullOrWhiteSpace(text)) return true;
            // Commas are turned into points before splitting, so "1:2,5" parses as 1 and 2.5.
            text = text.Trim().Replace(',', '.');

            // When a ratio has a non-positive or unparsable part, the whole text is tried as one
            // number. That parse fails on the colon, so "0:5" returns false. "1:2:3" splits into
            // three parts and also returns false.
            var ratioParts = text.Split(':');
            if (ratioParts.Length == 2)
            {
                if (double.TryParse(ratioParts[0].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double a) &&
                    double.TryParse(ratioParts[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double b) &&
                    a > 0 && b > 0)
                {
                    num = a;
                    den = b;
                    return true;
                }
            }

            // NumberStyles.Any with the invariant culture also accepts signs and exponents, such
            // as "5e-1". Zero and negative values still fail the check.
            if (double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
            {
                num = v;
                den = 1;
                return true;
            }

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            // The form's designer component container is disposed only on an explicit Dispose and
            // not during finalization.
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }
    }
}
