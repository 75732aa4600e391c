/*
 * Builds and inspects part geometry through the SolidWorks API, and handles document chores for
 * the agent's tools. The threaded-shaft builder makes a cylinder, optionally chamfers its tip,
 * then tries a modeled metric thread and falls back to a swept V cut. It accepts a thread only
 * when a geometry audit passes and leftover solid bodies can be cleaned up. The smaller helpers
 * map paper names, save a dirty document before switching, count bodies and features, measure
 * sketch circles and rectangles, and search for template files. They share no state beyond the
 * SolidWorks objects passed in.
 */
using System;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Returns null only when the cylinder itself cannot be made. Every later failure returns a
        /// result whose Thread is null, so callers can still report the shaft, chamfer state and
        /// Warnings.
        /// </summary>
        private ScrewThreadBuildResult CreateShaftWithHelicalThread(
            SldWorks sw,
            ModelDoc2 model,
            double diameter,
            double length,
            double threadLength,
            double threadStartOffset,
            string size,
            double pitch,
            bool rightHanded,
            double tipChamfer)
        {
            ScrewThreadBuildResult result = new ScrewThreadBuildResult();
            result.Shaft = CreateShaftCylinder(model, diameter, length);
            if (result.Shaft == null) return null;

            // A chamfer is made only for a positive tipChamfer. If it cannot be created or
            // measured, the method stops before any thread work and sets TipFailed.
            if (tipChamfer > 0.0)
            {
                result.TipRequired = true;
                result.Tip = ApplyChamferToCircularEdge(model, diameter, false, true, tipChamfer);
                if (result.Tip == null || !HasExpectedChamfer(model, result.Tip, tipChamfer))
                {
                    result.Tip = null;
                    result.TipFailed = true;
                    result.Warnings.Add("No se pudo crear el bisel de entrada en la punta.");
                    return result;
                }
            }

            // The modeled thread is tried only when the thread starts at the shaft end, within
            // 1e-9. A nonzero offset, or a null return from the modeled attempt, both lead to the
            // swept-cut branch below.
            result.Thread = threadStartOffset <= 1e-09
                ? ApplyExternalModeledThread(sw, model, diameter, threadLength, size, pitch, rightHanded, true, false)
                : null;
            if (result.Thread != null)
            {
                result.ThreadKind = "solidworks_modeled_metric_thread";
                // The audit's Valid flag decides below whether this thread is kept.
                result.ThreadAudit = InspectMetricThreadGeometry(model, result.Thread, diameter, threadLength, pitch, rightHanded, true);
            }
            else
            {
                double effectiveStart = threadStartOffset;
                double actualThreadLength = threadLength;
                // The cut is shrunk by one outer half width at each end, and its start moves
                // inward by one half width. If the helper returned 0.0005 for a 0.02 band, the cut
                // would be 0.019 long and start 0.0005 further along.
                double outerHalfAxialWidth = MetricBasicThreadOuterHalfAxialWidth(pitch);
                double actualRunoutLength = actualThreadLength - 2.0 * outerHalfAxialWidth;
                // The cut is skipped when the shrunk length is no more than max(0.0002,
                // 0.75·pitch). For pitch 0.0015 that limit is 0.001125. The result is then
                // returned with no thread and no warning.
                if (actualRunoutLength <= Math.Max(0.0002, pitch * 0.75)) return result;
                effectiveStart += outerHalfAxialWidth;
                actualThreadLength = actualRunoutLength;

                MetricThreadGeometryAudit audit;
                result.Thread = ApplyExternalSweptVThreadCut(model, diameter, actualThreadLength, pitch, rightHanded, effectiveStart, out audit);
                if (result.Thread != null)
                {
                    result.ThreadKind = "validated_helical_v_thread";
                    result.ThreadAudit = audit;
                    // The audit from the swept cut has no thread callout, so the size label is
                    // filled in here.
                    if (result.ThreadAudit != null) result.ThreadAudit.Size = MetricThreadCallout(size, pitch);
                }
            }

            // Both branches meet here, and a missing or invalid audit drops the thread from the
            // result.
            if (result.Thread == null || result.ThreadAudit == null || !result.ThreadAudit.Valid)
            {
                result.Thread = null;
                return result;
            }
            // The reported length and offset come from the measured audit, not from the requested
            // values.
            result.ModeledThreadLength = result.ThreadAudit.BlindDepth;
            result.ThreadStartOffset = result.ThreadAudit.ThreadStartOffset;

            Feature bodyCleanup;
            // A false return means more than one significant solid body is left. The thread is
            // then dropped along with its audit.
            if (!RemoveInsignificantSolidBodies(model, out bodyCleanup))
            {
                result.Warnings.Add("La operacion de rosca produjo mas de un cuerpo solido significativo.");
                result.Thread = null;
                result.ThreadAudit = null;
                return result;
            }
            result.BodyCleanup = bodyCleanup;
            if (bodyCleanup != null)
            {
                result.Warnings.Add("Se elimino automaticamente un residuo solido microscopico generado por esta version de SolidWorks.");
                // A cleanup feature now follows the modeled thread, so that geometry is audited
                // again. The swept-cut branch keeps the audit it already has.
                if (String.Equals(result.ThreadKind, "solidworks_modeled_metric_thread", StringComparison.OrdinalIgnoreCase))
                {
                    result.ThreadAudit = InspectMetricThreadGeometry(model, result.Thread, diameter, threadLength, pitch, rightHanded, true);
                    if (result.ThreadAudit == null || !result.ThreadAudit.Valid)
                    {
                        result.Thread = null;
                        return result;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Case and surrounding spaces are ignored, so " a3 " maps to A3. Null, blank or any other
        /// name returns 0.
        /// </summary>
        private static int DrawingPaperSize(string paper)
        {
            switch ((paper ?? "").Trim().ToUpperInvariant())
            {
                case "A0": return (int)swDwgPaperSizes_e.swDwgPaperA0size;
                case "A1": return (int)swDwgPaperSizes_e.swDwgPaperA1size;
                case "A2": return (int)swDwgPaperSizes_e.swDwgPaperA2size;
                case "A3": return (int)swDwgPaperSizes_e.swDwgPaperA3size;
                case "A4": return (int)swDwgPaperSizes_e.swDwgPaperA4size;
                default: return 0;
            }
        }

        /// <summary>
        /// Returns true when there is no document or nothing unsaved. Otherwise it saves silently
        /// and returns false with a message in error if the state cannot be confirmed.
        /// </summary>
        private static bool TryPersistDirtyDocument(ModelDoc2 model, out string error)
        {
            error = "";
            if (model == null) return true;
            bool dirty;
            try { dirty = model.GetSaveFlag(); }
            catch { error = "No se pudo comprobar si el documento activo tiene cambios pendientes."; return false; }
            if (!dirty) return true;
            string path = "";
            try { path = model.GetPathName() ?? ""; } catch { }
            // A document that has never been saved has no path to save to, so the user must run
            // save_as first.
            if (String.IsNullOrWhiteSpace(path))
            {
                error = "El documento '" + model.GetTitle() + "' tiene cambios sin guardar y aun no tiene ruta. Ejecuta save_as antes de cambiar de documento.";
                return false;
            }
            int saveErrors = 0, saveWarnings = 0;
            bool saved;
            try { saved = model.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref saveErrors, ref saveWarnings); }
            catch (Exception saveException)
            {
                error = "No se pudo guardar '" + path + "' antes de cambiar de documento: " + saveException.Message;
                return false;
            }
            bool stillDirty;
            // If the flag cannot be read after saving, the document is treated as still dirty, so
            // the method fails.
            try { stillDirty = model.GetSaveFlag(); } catch { stillDirty = true; }
            // Success needs all four checks: Save3 returned true, no save errors, the dirty flag
            // cleared, and the file exists on disk.
            if (!saved || saveErrors != 0 || stillDirty || !File.Exists(path))
            {
                error = "SolidWorks no persistio '" + path + "' antes de cambiar de documento. errors=" + saveErrors + ", warnings=" + saveWarnings + ".";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Counts solid and sheet bodies together. A null or non-part document returns 0, because
        /// the as-cast then yields null.
        /// </summary>
        private static int CountDocumentBodies(ModelDoc2 model)
        {
            PartDoc part = model as PartDoc;
            if (part == null) return 0;
            int count = 0;
            object[] solidBodies = part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
            object[] sheetBodies = part.GetBodies2((int)swBodyType_e.swSheetBody, true) as object[];
            if (solidBodies != null) count += solidBodies.Length;
            if (sheetBodies != null) count += sheetBodies.Length;
            return count;
        }

        /// <summary>
        /// Follows the GetNextFeature chain from the first feature, counting every entry. A null
        /// model gives 0.
        /// </summary>
        private static int CountDocumentFeatures(ModelDoc2 model)
        {
            int count = 0;
            Feature candidate = model == null ? null : model.FirstFeature() as Feature;
            while (candidate != null)
            {
                count++;
                candidate = candidate.GetNextFeature() as Feature;
            }
            return count;
        }

        /// <summary>
        /// Only full circles count, since IsCircle returns 0 for a partial arc. A NaN or infinite
        /// radius or centre, or a radius that is not positive, returns false.
        /// </summary>
        private static bool TryMeasureSketchCircle(SketchSegment segment, out double radius, out double centerX, out double centerY, out double centerZ)
        {
            radius = 0.0; centerX = 0.0; centerY = 0.0; centerZ = 0.0;
            try
            {
                SketchArc arc = segment as SketchArc;
                if (arc == null || arc.IsCircle() == 0) return false;
                SketchPoint center = arc.GetCenterPoint2() as SketchPoint;
                if (center == null) return false;
                radius = arc.GetRadius();
                centerX = center.X; centerY = center.Y; centerZ = center.Z;
                return radius > 0.0 && !Double.IsNaN(radius) && !Double.IsInfinity(radius)
                    && !Double.IsNaN(centerX) && !Double.IsInfinity(centerX)
                    && !Double.IsNaN(centerY) && !Double.IsInfinity(centerY)
                    && !Double.IsNaN(centerZ) && !Double.IsInfinity(centerZ);
            }
            catch { return false; }
        }

        /// <summary>
        /// Needs exactly four sketch lines. It takes the min and max X and Y over all their
        /// endpoints. A box 1e-12 or less wide or tall is rejected, and so is any exception.
        /// </summary>
        private static bool TryMeasureSketchRectangle(object[] segments, out double minimumX, out double minimumY, out double maximumX, out double maximumY)
        {
            minimumX = Double.PositiveInfinity; minimumY = Double.PositiveInfinity;
            maximumX = Double.NegativeInfinity; maximumY = Double.NegativeInfinity;
            if (segments == null || segments.Length != 4) return false;
            try
            {
                foreach (object candidate in segments)
                {
                    SketchLine line = candidate as SketchLine;
                    if (line == null) return false;
                    SketchPoint start = line.GetStartPoint2() as SketchPoint;
                    SketchPoint end = line.GetEndPoint2() as SketchPoint;
                    if (start == null || end == null) return false;
                    minimumX = Math.Min(minimumX, Math.Min(start.X, end.X));
                    minimumY = Math.Min(minimumY, Math.Min(start.Y, end.Y));
                    maximumX = Math.Max(maximumX, Math.Max(start.X, end.X));
                    maximumY = Math.Max(maximumY, Math.Max(start.Y, end.Y));
                }
                return !Double.IsInfinity(minimumX) && !Double.IsNaN(minimumX)
                    && !Double.IsInfinity(minimumY) && !Double.IsNaN(minimumY)
                    && !Double.IsInfinity(maximumX) && !Double.IsNaN(maximumX)
                    && !Double.IsInfinity(maximumY) && !Double.IsNaN(maximumY)
                    && maximumX - minimumX > 1e-12 && maximumY - minimumY > 1e-12;
            }
            catch { return false; }
        }

        /// <summary>
        /// Searches in order: the configured default template, then the semicolon-separated
        /// document template folders including subfolders, then fixed folders under the SolidWorks
        /// install directory. The first existing match wins, and null means nothing was found or an
        /// exception occurred.
        /// </summary>
        private static string FindTemplate(SldWorks sw, string extension)
        {
            try
            {
                // Any extension other than .asmdot or .drwdot falls back to the part template
                // preference.
                int preference = extension == ".asmdot"
                    ? (int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly
                    : extension == ".drwdot"
                        ? (int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing
                        : (int)swUserPreferenceStringValue_e.swDefaultTemplatePart;
                string configured = sw.GetUserPreferenceStringValue(preference);
                if (!String.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
                string folders = sw.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swFileLocationsDocumentTemplates);
                if (!String.IsNullOrWhiteSpace(folders))
                {
                    foreach (string folder in folders.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string trimmed = folder.Trim();
                        if (!Directory.Exists(trimmed)) continue;
                        // The search includes subfolders, and the first file returned is used.
                        // Which file comes first depends on the file system's enumeration order.
                        string[] found = Directory.GetFiles(trimmed, "*" + extension, SearchOption.AllDirectories);
                        if (found.Length > 0) return found[0];
                    }
                }
                string executable = sw.GetExecutablePath();
                if (!String.IsNullOrWhiteSpace(executable))
                {
                    string root = Path.GetDirectoryName(executable);
                    string[] relative = new[] {
                        "templates",
                        Path.Combine("lang", "spanish", "Tutorial"),
                        Path.Combine("lang", "english", "Tutorial"),
                        Path.Combine("lang", "spanish"),
                        Path.Combine("lang", "english")
                    };
                    foreach (string child in relative)
                    {
                        string folder = Path.Combine(root, child);
                        if (!Directory.Exists(folder)) continue;
                        // Unlike the configured folders, the install folders are searched only at
                        // the top level.
                        string[] found = Directory.GetFiles(folder, "*" + extension, SearchOption.TopDirectoryOnly);
                        if (found.Length > 0) return found[0];
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
