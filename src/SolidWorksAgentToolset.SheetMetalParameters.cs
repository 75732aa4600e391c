/*
 * Reads, validates, changes and restores the sheet-metal state of the active SolidWorks part, and
 * exports its flat pattern to DXF or DWG. CaptureSheetMetalSnapshot reads the template sheet-metal
 * feature and then every sheet-metal feature in the tree to build a SheetMetalSnapshot.
 * PopulateSheetMetalSessionState copies that snapshot into a CadSessionState, and the restore
 * methods use a snapshot as their target. Every write follows one pattern: get the
 * SheetMetalFeatureData definition, open AccessSelections, set values, call ModifyDefinition,
 * release access in a finally block, then rebuild. Restores are checked by capturing a fresh
 * snapshot and comparing it with SheetMetalSnapshotsMatch, while a few static helpers compute
 * edge-flange geometry values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Dimension-origin codes produced by TryResolveEdgeFlangeDimensionOrigin. Zero is what it
        /// reports when the name is not recognised, and only the outside virtual sharp code gives a
        /// nonzero thickness projection.
        /// </summary>
        private const int UnknownDimensionOrigin = 0;
        private const int OutsideVirtualSharpOrigin = 1;
        private const int InsideVirtualSharpOrigin = 2;
        private const int BendTangentOrigin = 3;

        /// <summary>
        /// Bend-allowance mode codes written to and compared against CustomBendAllowance.Type. The
        /// restore and match switches use them to pick which allowance field carries the value, and
        /// the bend-table and calculation modes both carry it in BendTableFile.
        /// </summary>
        private const int BendAllowanceTypeBendTable = 1;
        private const int BendAllowanceTypeKFactor = 2;
        private const int BendAllowanceTypeDirect = 3;
        private const int BendAllowanceTypeDeduction = 4;
        private const int BendAllowanceTypeCalculation = 5;

        /// <summary>
        /// Zero serves both as the parameter selector passed to the get/set override calls and as
        /// the result code treated as success, so any nonzero result means the override was not
        /// read or not applied.
        /// </summary>
        private const int SheetMetalOverrideAllParameters = 0;
        private const int SheetMetalOverrideSuccess = 0;

        /// <summary>
        /// Returns thickness times tan(angle/2), the extra horizontal offset when a flange is
        /// dimensioned to the outer virtual sharp, and zero for any other origin. The sign of the
        /// angle is ignored. Example: thickness 0.002 at 90 degrees gives 0.002 * tan(45°) = 0.002,
        /// and at 60 degrees it gives about 0.00115.
        /// </summary>
        private static double ComputeOuterVirtualSharpThicknessProjection(double thickness, double angleDegrees, int dimensionOriginType)
        {
            // A non-positive thickness or any other origin type contributes no projection.
            if (thickness <= 0 || dimensionOriginType != OutsideVirtualSharpOrigin)
                return 0.0;

            double radians = Math.Abs(angleDegrees) * Math.PI / 180.0;
            // Near 0 degrees the offset vanishes, and near 180 degrees tan(angle/2) grows without
            // bound, so both ends return zero.
            if (radians <= 1e-9 || radians >= Math.PI - 1e-9)
                return 0.0;

            // Horizontal distance from the outside edge of the flange to the external virtual sharp vertex.
            return thickness * Math.Tan(radians / 2.0);
        }

        /// <summary>
        /// Maps a caller-supplied origin name to an origin code and a canonical name, and returns
        /// false with code 0 and an empty name when nothing matches. The input is trimmed,
        /// lower-cased, and has hyphens and spaces turned into underscores, so "Bend-Tangent" and
        /// "bend tangent" both become bend_tangent.
        /// </summary>
        internal static bool TryResolveEdgeFlangeDimensionOrigin(string value, out int dimensionType, out string canonicalName)
        {
            string key = (value ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
            // A null, empty or blank value falls into this branch, so outer_virtual_sharp is the
            // default origin when the caller gives none. Spanish and alternate spellings are
            // accepted as aliases.
            if (string.IsNullOrWhiteSpace(key)
                || key == "outer_virtual_sharp"
                || key == "outer"
                || key == "external_virtual_sharp"
                || key == "external_virtual_intersection"
                || key == "interseccion_virtual_exterior"
                || key == "edge_of_material")
            {
                dimensionType = OutsideVirtualSharpOrigin;
                canonicalName = "outer_virtual_sharp";
                return true;
            }

            if (key == "inner_virtual_sharp"
                || key == "inner"
                || key == "internal_virtual_sharp"
                || key == "internal_virtual_intersection"
                || key == "interseccion_virtual_interior")
            {
                dimensionType = InsideVirtualSharpOrigin;
                canonicalName = "inner_virtual_sharp";
                return true;
            }

            if (key == "bend_tangent" || key == "bend_tangent_arc" || key == "tangent")
            {
                dimensionType = BendTangentOrigin;
                canonicalName = "bend_tangent";
                return true;
            }

            dimensionType = UnknownDimensionOrigin;
            canonicalName = "";
            return false;
        }

        /// <summary>
        /// Returns true when any two non-null edge signatures share an endpoint within a tolerance,
        /// checking all four start/end pairings. Fewer than two signatures means no junction. The
        /// tolerance scales with the shortest positive edge length: a shortest edge of 0.05 gives
        /// max(1e-7, 5e-8) = 1e-7, and 0.5 gives 5e-7.
        /// </summary>
        private static bool HasConnectedEdgeJunction(IList<EdgeGeometrySignature> signatures)
        {
            if (signatures == null || signatures.Count < 2) return false;

            // Takes the smallest positive length among the non-null signatures. If none remain the
            // value is 0, and the tolerance falls to its 1e-7 floor.
            double maxLength = signatures.Where(signature => signature != null && signature.Length > 0.0)
                .Select(signature => signature.Length)
                .DefaultIfEmpty(0.0)
                .Min();
            double tolerance = Math.Max(1e-7, maxLength * 1e-6);

            // The inner loop starts at i + 1, so each unordered pair is compared once, and the
            // first matching pair ends the search.
            for (int i = 0; i < signatures.Count; i++)
            {
                EdgeGeometrySignature first = signatures[i];
                if (first == null) continue;
                for (int j = i + 1; j < signatures.Count; j++)
                {
                    EdgeGeometrySignature second = signatures[j];
                    if (second == null) continue;
                    if (PointsAreNear(first.Start, second.Start, tolerance)
                        || PointsAreNear(first.Start, second.End, tolerance)
                        || PointsAreNear(first.End, second.Start, tolerance)
                        || PointsAreNear(first.End, second.End, tolerance))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the smaller of half the sheet thickness and 5% of the shortest edge, then clamps
        /// the result to [1e-5, 0.001]. A non-positive input uses 0.001 for its term. Example:
        /// thickness 0.0015 and edge 0.01 give min(0.00075, 0.0005) = 0.0005. Thickness 0.004 and
        /// edge 0.1 give min(0.002, 0.005) = 0.002, which is clamped to 0.001.
        /// </summary>
        internal static double ComputeAutomaticEdgeFlangeCornerGap(double sheetThickness, double shortestEdgeLength)
        {
            double thicknessGap = sheetThickness > 0.0 ? sheetThickness * 0.5 : 0.001;
            double lengthGap = shortestEdgeLength > 0.0 ? shortestEdgeLength * 0.05 : 0.001;
            return Math.Max(1e-5, Math.Min(0.0010, Math.Min(thicknessGap, lengthGap)));
        }
        /// <summary>
        /// Exports the active part's flat pattern and returns the output path, format, option bits
        /// and file size. It needs a saved sheet-metal part with a flat pattern. A suppressed
        /// flat-pattern feature is unsuppressed for the export and suppressed again afterwards. The
        /// application's CommandInProgress flag is raised during the work and set back to its
        /// earlier value in the finally block.
        /// </summary>
        private object ExportActiveSheetMetal(JObject args)
        {
            ModelDoc2 model; string error;
            if (!TryGetActivePart(out model, out error))
                return Error(error);

            SheetMetalSnapshot snapshot = CaptureSheetMetalSnapshot(model);
            // The snapshot decides eligibility before anything is changed: a part with no
            // sheet-metal features, or with sheet metal but no flat pattern, is refused.
            if (!snapshot.IsSheetMetal || !snapshot.HasFlatPattern)
                return Error("La pieza activa no es una chapa con patron plano exportable.");

            PartDoc part = model as PartDoc;
            if (part == null)
                return Error("No se pudo acceder al documento de pieza.");

            // A leading dot and any letter case are accepted, so ".DWG" becomes dwg; every other
            // format is refused.
            string fileFormat = (S(args, "fileFormat", "dxf") ?? "dxf").Trim().TrimStart('.').ToLowerInvariant();
            if (fileFormat != "dxf" && fileFormat != "dwg")
                return Error("fileFormat debe ser dxf o dwg.");

            string exportDir = S(args, "exportDir", "");
            if (string.IsNullOrWhiteSpace(exportDir))
                exportDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            // The export folder is created if it is missing, and the desktop is used when no
            // folder is given.
            Directory.CreateDirectory(exportDir);

            string outputTemplate = S(args, "outputTemplate", "");
            if (string.IsNullOrWhiteSpace(outputTemplate))
                outputTemplate = Path.GetFileNameWithoutExtension(model.GetTitle());
            // The output name defaults to the document title without its extension and passes
            // through SanitizeFileName before the path is built.
            outputTemplate = SanitizeFileName(outputTemplate);
            string outputPath = Path.Combine(exportDir, outputTemplate + "." + fileFormat);
            // With skipExistingFiles set, an existing target returns success with skipped = true
            // and no export is attempted.
            if (File.Exists(outputPath) && BoolArg(args, "skipExistingFiles", false))
                return Ok(new { outputPath = outputPath, skipped = true });

            // Sheet-metal export bits: 1 geometry, 2 hidden edges, 4 bend lines, 8 sketches,
            // 16 merge coplanar faces, 32 library features, 64 forming tools, 2048 bounding box.
            int options = 1;
            if (BoolArg(args, "includeHiddenEdges", false)) options |= 2;
            if (BoolArg(args, "exportBendLines", true)) options |= 4;
            if (BoolArg(args, "includeSketches", false)) options |= 8;
            if (BoolArg(args, "mergeCoplanarFaces", true)) options |= 16;
            if (BoolArg(args, "exportLibraryFeatures", false)) options |= 32;
            if (BoolArg(args, "exportFormingTools", false)) options |= 64;
            if (BoolArg(args, "exportBoundingBox", false)) options |= 2048;

            // The export call receives this path as its source, so a part whose file does not
            // exist on disk is refused. For an untitled part the candidate is a .SLDPRT in the
            // export folder, accepted only if such a file already exists there.
            string path = model.GetPathName();
            if (string.IsNullOrWhiteSpace(path))
                path = Path.Combine(exportDir, outputTemplate + ".SLDPRT");
            if (!File.Exists(path))
                return Error("Guarda la pieza antes de exportar el patron plano.");

            // The first flat-pattern feature in the tree is the one toggled. If none is found, the
            // export runs on the current state without unsuppressing anything.
            Feature flatFeature = FindFlatPatternFeature(model);
            bool wasSuppressed = false;
            bool ok = false;
            // The stage name tracks the step in progress, so an exception message reports where it
            // failed.
            string stage = "preparacion";
            error = "";
            SldWorks swApp = Sw();
            bool previousCommandInProgress = false;
            try
            {
                // Activation and the CommandInProgress change are best effort. If they throw, the
                // export still proceeds and previousCommandInProgress stays false.
                try
                {
                    int errors = 0;
                    swApp.ActivateDoc3(model.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
                    previousCommandInProgress = swApp.CommandInProgress;
                    swApp.CommandInProgress = true;
                }
                catch { }

                if (flatFeature != null)
                {
                    stage = "lectura del estado Flat-Pattern";
                    wasSuppressed = flatFeature.IsSuppressed();
                    // Only a suppressed flat pattern is touched, and wasSuppressed tells the
                    // finally block to suppress it again.
                    if (wasSuppressed)
                    {
                        stage = "activacion del Flat-Pattern";
                        model.ClearSelection2(true);
                        flatFeature.Select2(false, 0);
                        // A failed unsuppress sets error, which skips the rebuild and export below
                        // while the finally block still runs.
                        if (!model.EditUnsuppress2())
                            error = "No se pudo activar temporalmente el patron plano para exportarlo.";
                    }
                }

                if (string.IsNullOrWhiteSpace(error))
                {
                    stage = "reconstruccion desplegada";
                    // The rebuild lets the unsuppressed flat pattern take effect before the export
                    // call.
                    model.EditRebuild3();

                    // ExportToDWG2 es la API moderna. Si el COM enlazado solo expone la firma historica
                    // de ExportToDWG, conservamos el mismo motor nativo como compatibilidad.
                    stage = "ExportToDWG2";
                    try
                    {
                        // The geometry bit (1) is always set. The other bits come from the
                        // caller's flags. Example: the defaults give 1 | 4 | 16 = 21.
                        ok = part.ExportToDWG2(outputPath, path, (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal,
                                               true, null, false, false, options, null);
                    }
                    catch
                    {
                        // If ExportToDWG2 throws, ExportToDWG is tried with the same arguments. An
                        // exception from that call reaches the outer handler and is reported with
                        // this stage name.
                        stage = "ExportToDWG compatible";
                        ok = part.ExportToDWG(outputPath, path, (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal,
                                              true, null, false, false, options, null);
                    }
                }
            }
            catch (Exception ex)
            {
                error = "Fallo en " + stage + ": " + ex.Message;
            }
            finally
            {
                // Each restore step swallows its own exception, so a failure here cannot replace
                // the export result or the earlier error.
                try { swApp.CommandInProgress = previousCommandInProgress; } catch { }
                if (wasSuppressed && flatFeature != null)
                {
                    try
                    {
                        // Suppression is set back in the active configuration only, and a rebuild
                        // follows to return the model to its state from before the export.
                        flatFeature.SetSuppression2((int)swFeatureSuppressionAction_e.swSuppressFeature,
                            (int)swInConfigurationOpts_e.swThisConfiguration, null);
                        model.EditRebuild3();
                    }
                    catch { }
                }
            }
            // An error from any stage takes priority over the export result.
            if (!string.IsNullOrWhiteSpace(error))
                return Error(error);

            // The export counts as done only when the call returned true and the file exists on
            // disk.
            if (!ok || !File.Exists(outputPath))
                return Error("SolidWorks no pudo exportar el patron plano.");

            return Ok(new
            {
                outputPath = outputPath,
                fileFormat = fileFormat,
                exportOptions = options,
                mergeCoplanarFaces = BoolArg(args, "mergeCoplanarFaces", true),
                bytes = new FileInfo(outputPath).Length
            });
        }

        // ----- Validacion de parametros de chapa -----

        /// <summary>
        /// Validates numeric sheet-metal parameters before a single COM transaction changes the global
        /// definition. K is adimensional and therefore must remain inside (0, 1).
        /// </summary>
        internal static bool TryValidateSheetMetalParameterArguments(
            JObject args,
            out double thickness,
            out double bendRadius,
            out double kFactor,
            out string error)
        {
            // Outputs start at zero, so an absent parameter reads as 0.0 even when the method
            // returns true. No presence flag is returned for it.
            thickness = 0.0;
            bendRadius = 0.0;
            kFactor = 0.0;
            error = "";

            bool hasThickness = HasArg(args, "thickness");
            // Either bend_radius or radius counts as a bend radius. When both are present,
            // bend_radius is read and radius is ignored.
            bool hasBendRadius = HasArg(args, "bend_radius") || HasArg(args, "radius");
            bool hasKFactor = HasArg(args, "k_factor");
            // At least one of the three parameters must be present.
            if (!hasThickness && !hasBendRadius && !hasKFactor)
            {
                error = "No se indico ningun parametro de chapa para modificar.";
                return false;
            }

            // Every present value is first checked to be a finite number, and ranges are checked
            // only after all three pass. So a malformed k_factor is reported before a zero
            // thickness.
            if (hasThickness && !TryReadFiniteSheetMetalNumber(args["thickness"], out thickness))
            {
                error = "thickness debe ser una longitud numerica finita en metros.";
                return false;
            }

            JToken radiusToken = HasArg(args, "bend_radius") ? args["bend_radius"] : args["radius"];
            if (hasBendRadius && !TryReadFiniteSheetMetalNumber(radiusToken, out bendRadius))
            {
                error = "bend_radius debe ser una longitud numerica finita en metros.";
                return false;
            }

            if (hasKFactor && !TryReadFiniteSheetMetalNumber(args["k_factor"], out kFactor))
            {
                error = "k_factor debe ser un numero finito y adimensional.";
                return false;
            }

            if (hasThickness && thickness <= 0.0)
            {
                error = "thickness debe ser mayor que cero.";
                return false;
            }

            if (hasBendRadius && bendRadius <= 0.0)
            {
                error = "bend_radius debe ser mayor que cero.";
                return false;
            }

            // K must lie strictly between 0 and 1. A percentage such as 36 fails here, and the
            // message prints it with round-trip formatting and suggests 0.36.
            if (hasKFactor && (kFactor <= 0.0 || kFactor >= 1.0))
            {
                error = "El factor K es adimensional y debe ser mayor que 0 y menor que 1. El valor "
                    + kFactor.ToString("R", CultureInfo.InvariantCulture)
                    + " no es valido; verifica si querias escribir 0.36.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects a missing token, a JSON null, anything ToObject&lt;double&gt; cannot convert,
        /// and NaN or infinity.
        /// </summary>
        private static bool TryReadFiniteSheetMetalNumber(JToken token, out double value)
        {
            value = 0.0;
            if (token == null || token.Type == JTokenType.Null) return false;
            try { value = token.ToObject<double>(); }
            catch { return false; }
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Applies all requested sheet-metal values to the global definition, sets the K-factor
        /// bend allowance when requested and rebuilds once.
        /// </summary>
        private static bool TryApplySheetMetalParameters(
            ModelDoc2 model,
            Feature feature,
            bool setThickness,
            double thickness,
            bool setBendRadius,
            double bendRadius,
            bool setKFactor,
            double kFactor,
            out string error)
        {
            error = "";
            // Without a model or a feature, nothing is attempted.
            if (model == null || feature == null)
            {
                error = "No existe una definicion global de chapa que se pueda modificar.";
                return false;
            }

            SheetMetalFeatureData definition = null;
            // A GetDefinition exception and a definition that is not SheetMetalFeatureData both
            // end in the same error.
            try { definition = feature.GetDefinition() as SheetMetalFeatureData; }
            catch { }
            if (definition == null)
            {
                error = "SolidWorks no devolvio la definicion global de la chapa.";
                return false;
            }

            bool selectionOpen = false;
            bool modified = false;
            try
            {
                // AccessSelections must succeed before the definition is changed. selectionOpen
                // records the result, so the finally block releases access only when it was
                // granted, including after the early returns inside this try.
                selectionOpen = definition.AccessSelections(model, null);
                if (!selectionOpen)
                {
                    error = "SolidWorks no permitio acceder a la definicion global de chapa.";
                    return false;
                }

                // Desactivamos el uso de parametros del material y activamos el override antes de
                // establecer los valores propios de la definicion.
                try { definition.UseMaterialSheetMetalParameters = false; } catch { }
                // Both switches are best effort: an exception from either is ignored, and the
                // requested values are still written.
                try { definition.SetOverrideDefaultParameter2(SheetMetalOverrideAllParameters, true); }
                catch { }
                if (setThickness) definition.Thickness = thickness;
                if (setBendRadius) definition.BendRadius = bendRadius;
                if (setKFactor)
                {
                    // The K-factor is written through the definition's custom bend allowance,
                    // which is switched to K-factor mode. If no allowance object is returned, the
                    // whole change is abandoned before ModifyDefinition.
                    CustomBendAllowance customBendAllowance = definition.GetCustomBendAllowance();
                    if (customBendAllowance == null)
                    {
                        error = "SolidWorks no expone una tolerancia de pliegue nativa que permita verificar el factor K.";
                        return false;
                    }

                    customBendAllowance.Type = BendAllowanceTypeKFactor;
                    customBendAllowance.KFactor = kFactor;
                    definition.SetCustomBendAllowance(customBendAllowance);
                }

                // Every requested value reaches the model through this single ModifyDefinition
                // call.
                modified = feature.ModifyDefinition(definition, model, null);
            }
            catch (Exception ex)
            {
                error = "SolidWorks rechazo los parametros de chapa: " + ex.Message;
                return false;
            }
            finally
            {
                if (selectionOpen)
                {
                    try { definition.ReleaseSelectionAccess(); } catch { }
                }
            }

            // Success needs ModifyDefinition and the following rebuild both to report true, and a
            // false from either gives one combined error. The rebuild runs only when
            // ModifyDefinition returned true.
            if (!modified || !model.EditRebuild3())
            {
                error = "SolidWorks no pudo aplicar los parametros de chapa sin errores de reconstruccion.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Restores the complete captured numeric sheet-metal state and verifies the immediate readback.
        /// </summary>
        private static bool TryRestoreSheetMetalSnapshot(ModelDoc2 model, Feature feature, SheetMetalSnapshot baseline)
        {
            // Returns false on missing inputs or a failed write, discarding the error text.
            // Otherwise it returns true only if a fresh capture of the model matches the baseline
            // within SheetMetalSnapshotsMatch tolerances.
            if (model == null || feature == null || baseline == null) return false;
            string error;
            if (!TryRestoreSheetMetalDefinitionContract(model, feature, baseline, out error)) return false;
            return SheetMetalSnapshotsMatch(baseline, CaptureSheetMetalSnapshot(model));
        }

        /// <summary>
        /// Writes the complete sheet-metal definition contract captured by CaptureSheetMetalSnapshot.
        /// This intentionally includes the bend-allowance mode and override flag, not only thickness
        /// and radius, so a rollback cannot silently change the native bend contract.
        /// </summary>
        private static bool TryRestoreSheetMetalDefinitionContract(
            ModelDoc2 model,
            Feature feature,
            SheetMetalSnapshot baseline,
            out string error)
        {
            error = "";
            if (model == null || feature == null || baseline == null)
            {
                error = "Falta el documento, la feature o el estado de chapa que se debe restaurar.";
                return false;
            }

            SheetMetalFeatureData definition = null;
            // A GetDefinition exception is reported here together with its message.
            try { definition = feature.GetDefinition() as SheetMetalFeatureData; }
            catch (Exception ex)
            {
                error = "No se pudo leer la definicion de chapa para restaurarla: " + ex.Message;
                return false;
            }
            if (definition == null)
            {
                error = "SolidWorks no devolvio una definicion global de chapa restaurable.";
                return false;
            }

            bool selectionOpen = false;
            bool modified = false;
            try
            {
                selectionOpen = definition.AccessSelections(model, null);
                if (!selectionOpen)
                {
                    error = "SolidWorks no permitio acceder a la definicion de chapa para restaurarla.";
                    return false;
                }

                // Material parameters are switched off first, so that the feature's own thickness
                // and radius are accepted.
                definition.UseMaterialSheetMetalParameters = false;
                // A zero or negative captured value means it was never read, so that field is left
                // as it is.
                if (baseline.Thickness > 0.0) definition.Thickness = baseline.Thickness;
                if (baseline.BendRadius > 0.0) definition.BendRadius = baseline.BendRadius;

                // The allowance is rewritten only if one was captured. Type is always set from the
                // baseline, and the switch copies the one field that mode uses. A type outside the
                // known codes restores Type alone.
                if (baseline.HasCustomBendAllowance)
                {
                    CustomBendAllowance customBendAllowance = definition.GetCustomBendAllowance();
                    if (customBendAllowance == null)
                    {
                        error = "SolidWorks no expone la tolerancia de pliegue original para restaurarla.";
                        return false;
                    }

                    customBendAllowance.Type = baseline.BendAllowanceType;
                    switch (baseline.BendAllowanceType)
                    {
                        case BendAllowanceTypeKFactor:
                            customBendAllowance.KFactor = baseline.KFactor;
                            break;
                        case BendAllowanceTypeDirect:
                            customBendAllowance.BendAllowance = baseline.BendAllowance;
                            break;
                        case BendAllowanceTypeDeduction:
                            customBendAllowance.BendDeduction = baseline.BendDeduction;
                            break;
                        case BendAllowanceTypeBendTable:
                        case BendAllowanceTypeCalculation:
                            // Both table-driven modes store their source as a file name, and a
                            // null captured name is written as empty.
                            customBendAllowance.BendTableFile = baseline.BendTableFile ?? "";
                            break;
                    }
                    definition.SetCustomBendAllowance(customBendAllowance);
                }

                // The override flag is restored only when it was read successfully at capture, and
                // a nonzero result code aborts the restore.
                if (baseline.HasBendParameterOverride)
                {
                    int overrideResult = definition.SetOverrideDefaultParameter2(
                        SheetMetalOverrideAllParameters,
                        baseline.OverridesBendParameters);
                    if (overrideResult != SheetMetalOverrideSuccess)
                    {
                        error = "SolidWorks rechazo restaurar el override de parametros de pliegue "
                            + "(codigo " + overrideResult.ToString(CultureInfo.InvariantCulture) + ").";
                        return false;
                    }
                }

                // Kept last so the captured material-driven source choice remains the final authority
                // after all captured per-feature overrides are restored.
                definition.UseMaterialSheetMetalParameters = baseline.UsesMaterialSheetMetalParameters;

                // All restored fields reach the model in this one ModifyDefinition call.
                modified = feature.ModifyDefinition(definition, model, null);
            }
            catch (Exception ex)
            {
                error = "SolidWorks rechazo restaurar el contrato completo de chapa: " + ex.Message;
                return false;
            }
            finally
            {
                if (selectionOpen)
                {
                    try { definition.ReleaseSelectionAccess(); }
                    catch (Exception ex)
                    {
                        // A release failure is recorded only if no earlier error exists. It makes
                        // the method fail below even when ModifyDefinition succeeded.
                        if (string.IsNullOrWhiteSpace(error))
                            error = "No se pudo liberar la definicion restaurada de chapa: " + ex.Message;
                    }
                }
            }

            // The rebuild runs only when ModifyDefinition succeeded and no error was recorded. A
            // rebuild returning false gets a generic message.
            if (!modified || !string.IsNullOrWhiteSpace(error) || !model.EditRebuild3())
            {
                if (string.IsNullOrWhiteSpace(error))
                    error = "SolidWorks no reconstruyo el contrato restaurado de chapa.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares a target snapshot with a fresh capture. Lengths must agree within 5e-7, which
        /// is half a micrometre for values in metres, and K within 1e-6. A non-positive expected
        /// thickness or radius is not compared. Flags and the allowance type must match exactly,
        /// and the override value counts only when the override was readable. Example: expected
        /// thickness 0.002 matches 0.0020004 but not 0.0020006.
        /// </summary>
        private static bool SheetMetalSnapshotsMatch(SheetMetalSnapshot expected, SheetMetalSnapshot actual)
        {
            if (expected == null || actual == null || !actual.IsSheetMetal) return false;
            if (expected.Thickness > 0.0
                && Math.Abs(actual.Thickness - expected.Thickness) > 0.0000005)
                return false;
            if (expected.BendRadius > 0.0
                && Math.Abs(actual.BendRadius - expected.BendRadius) > 0.0000005)
                return false;
            if (actual.UsesMaterialSheetMetalParameters != expected.UsesMaterialSheetMetalParameters
                || actual.HasCustomBendAllowance != expected.HasCustomBendAllowance
                || actual.BendAllowanceType != expected.BendAllowanceType
                || actual.HasBendParameterOverride != expected.HasBendParameterOverride)
                return false;
            if (expected.HasBendParameterOverride
                && actual.OverridesBendParameters != expected.OverridesBendParameters)
                return false;

            // Only the field that belongs to the allowance mode is compared. A K-factor match
            // needs both snapshots to hold a verified K, so a K outside (0, 1) never matches, even
            // against itself. Bend-table file names are compared ignoring case.
            switch (expected.BendAllowanceType)
            {
                case BendAllowanceTypeKFactor:
                    return actual.HasVerifiedKFactor
                        && expected.HasVerifiedKFactor
                        && Math.Abs(actual.KFactor - expected.KFactor) <= 0.000001;
                case BendAllowanceTypeDirect:
                    return Math.Abs(actual.BendAllowance - expected.BendAllowance) <= 0.0000005;
                case BendAllowanceTypeDeduction:
                    return Math.Abs(actual.BendDeduction - expected.BendDeduction) <= 0.0000005;
                case BendAllowanceTypeBendTable:
                case BendAllowanceTypeCalculation:
                    return string.Equals(actual.BendTableFile ?? "", expected.BendTableFile ?? "",
                        StringComparison.OrdinalIgnoreCase);
            }

            // For any other type, the match holds only when no custom allowance was captured, as
            // with type 0 from a snapshot that never read one.
            return !expected.HasCustomBendAllowance;
        }

        // ----- Sheet metal (Feature_Sheetmetal_*) -----
        private static SheetMetalSnapshot CaptureSheetMetalSnapshot(ModelDoc2 model)
        {
            // Builds the snapshot in two passes: first from the template sheet-metal feature, then
            // from every feature that IsSheetMetalFeatureType accepts. Later features only fill
            // values that are still missing: thickness and radius when they are zero or less, and
            // the bend contract when K is unverified and no allowance has been captured. Read
            // failures are swallowed and leave the defaults in place.
            SheetMetalSnapshot snapshot = new SheetMetalSnapshot();
            Feature baseFeature = null;
            try { baseFeature = model == null ? null : model.Extension.GetTemplateSheetMetal() as Feature; }
            catch { }

            if (baseFeature != null)
            {
                object definition = null;
                try { definition = baseFeature.GetDefinition(); } catch { }
                double value;
                // Thickness and radius are read through TryGetComDouble from the raw definition
                // object, before and independent of the cast below.
                if (TryGetComDouble(definition, "Thickness", out value)) snapshot.Thickness = value;
                if (TryGetComDouble(definition, "BendRadius", out value)) snapshot.BendRadius = value;
                SheetMetalFeatureData baseDefinition = definition as SheetMetalFeatureData;
                if (baseDefinition != null)
                {
                    try { snapshot.UsesMaterialSheetMetalParameters = baseDefinition.UseMaterialSheetMetalParameters; }
                    catch { }
                    CaptureSheetMetalBendContract(baseDefinition, snapshot);
                }
                // A K read this way is stored as a plain value while HasVerifiedKFactor stays
                // false, so it is reported but is not enough for a K-factor match.
                if (!snapshot.HasVerifiedKFactor
                    && TryGetComDouble(definition, "KFactor", out value))
                    snapshot.KFactor = value;
            }

            foreach (Feature feature in EnumerateFeaturesRecursive(model))
            {
                string type = feature.GetTypeName2() ?? "";
                if (!IsSheetMetalFeatureType(type))
                    continue;

                // One sheet-metal feature is enough to mark the whole part as sheet metal.
                snapshot.IsSheetMetal = true;
                bool isFlatPattern = type.IndexOf("FlatPattern", StringComparison.OrdinalIgnoreCase) >= 0;
                bool suppressed = false;
                try { suppressed = feature.IsSuppressed(); }
                catch { }
                // IsFlattened follows the flat-pattern feature's suppression, so unsuppressed
                // means flattened. With several flat-pattern features, the last one visited
                // decides.
                if (isFlatPattern)
                {
                    snapshot.HasFlatPattern = true;
                    snapshot.IsFlattened = !suppressed;
                }

                object definition = null;
                try { definition = feature.GetDefinition(); } catch { }
                double value;
                if (snapshot.Thickness <= 0.0
                    && TryGetComDouble(definition, "Thickness", out value))
                    snapshot.Thickness = value;
                if (snapshot.BendRadius <= 0.0
                    && TryGetComDouble(definition, "BendRadius", out value))
                    snapshot.BendRadius = value;
                if (!snapshot.HasVerifiedKFactor)
                {
                    SheetMetalFeatureData sheetMetalDefinition = definition as SheetMetalFeatureData;
                    // The bend contract comes from the first definition that yields an allowance.
                    // Once one is captured, later features no longer overwrite the material flag
                    // or the contract.
                    if (sheetMetalDefinition != null && !snapshot.HasCustomBendAllowance)
                    {
                        try { snapshot.UsesMaterialSheetMetalParameters = sheetMetalDefinition.UseMaterialSheetMetalParameters; }
                        catch { }
                        CaptureSheetMetalBendContract(sheetMetalDefinition, snapshot);
                    }
                    // The fallback K is read only while no positive value has been stored, so the
                    // first positive value wins.
                    if (!snapshot.HasVerifiedKFactor
                        && snapshot.KFactor <= 0.0
                        && TryGetComDouble(definition, "KFactor", out value))
                    {
                        snapshot.KFactor = value;
                    }
                }
                // Every sheet-metal feature is listed with its name, type and suppression, whether
                // or not its values were used.
                snapshot.Features.Add(new { name = feature.Name, typeName = type, suppressed = suppressed });
            }
            return snapshot;
        }

        /// <summary>
        /// Reads the non-destructive SheetMetalFeatureData bend-allowance contract.
        /// GetCustomBendAllowance and GetOverrideDefaultParameter2 do not modify the model.
        /// K_Factor is verified only when SolidWorks exposes a value in (0,1).
        /// </summary>
        private static void CaptureSheetMetalBendContract(SheetMetalFeatureData definition, SheetMetalSnapshot snapshot)
        {
            // Each property is read in its own try, so one failing getter does not lose the
            // others.
            if (definition == null || snapshot == null) return;

            try
            {
                bool overrideValue;
                int overrideResult = definition.GetOverrideDefaultParameter2(
                    SheetMetalOverrideAllParameters,
                    out overrideValue);
                // HasBendParameterOverride is true only when the read returned the success code.
                // OverridesBendParameters is copied either way, so it carries meaning only
                // together with that flag.
                snapshot.HasBendParameterOverride = overrideResult == SheetMetalOverrideSuccess;
                snapshot.OverridesBendParameters = overrideValue;
            }
            catch { }

            CustomBendAllowance customBendAllowance = null;
            try { customBendAllowance = definition.GetCustomBendAllowance(); }
            catch { }
            // Without an allowance object, the snapshot keeps HasCustomBendAllowance false and its
            // default type.
            if (customBendAllowance == null) return;

            snapshot.HasCustomBendAllowance = true;
            try { snapshot.BendAllowanceType = customBendAllowance.Type; } catch { }
            try { snapshot.BendTableFile = customBendAllowance.BendTableFile ?? ""; } catch { }
            try { snapshot.BendAllowance = customBendAllowance.BendAllowance; } catch { }
            try { snapshot.BendDeduction = customBendAllowance.BendDeduction; } catch { }
            // K is read only in K-factor mode; other modes leave KFactor and HasVerifiedKFactor
            // untouched. Example: K 0.44 is verified, while 0 or 1.2 is stored but not verified.
            if (snapshot.BendAllowanceType != BendAllowanceTypeKFactor) return;

            try
            {
                snapshot.KFactor = customBendAllowance.KFactor;
                snapshot.HasVerifiedKFactor = snapshot.KFactor > 0.0 && snapshot.KFactor < 1.0;
            }
            catch { }
        }

        /// <summary>
        /// Copies a fresh capture into the session state field by field. The per-feature list and
        /// HasCustomBendAllowance are not copied, and the restore infers the latter from the stored
        /// type.
        /// </summary>
        internal static void PopulateSheetMetalSessionState(ModelDoc2 model, CadSessionState state)
        {
            if (model == null || state == null) return;

            SheetMetalSnapshot snapshot = CaptureSheetMetalSnapshot(model);
            state.IsSheetMetal = snapshot.IsSheetMetal;
            state.HasFlatPattern = snapshot.HasFlatPattern;
            state.IsSheetMetalFlattened = snapshot.IsFlattened;
            state.SheetMetalThickness = snapshot.Thickness;
            state.SheetMetalBendRadius = snapshot.BendRadius;
            state.SheetMetalKFactor = snapshot.KFactor;
            state.SheetMetalKFactorVerified = snapshot.HasVerifiedKFactor;
            state.SheetMetalBendAllowanceType = snapshot.BendAllowanceType;
            state.SheetMetalBendAllowance = snapshot.BendAllowance;
            state.SheetMetalBendDeduction = snapshot.BendDeduction;
            state.SheetMetalBendTableFile = snapshot.BendTableFile;
            state.SheetMetalUsesMaterialParameters = snapshot.UsesMaterialSheetMetalParameters;
            state.SheetMetalHasBendParameterOverride = snapshot.HasBendParameterOverride;
            state.SheetMetalOverridesBendParameters = snapshot.OverridesBendParameters;
        }

        /// <summary>
        /// Rebuilds a target snapshot from the saved session state, writes it with
        /// TryRestoreSheetMetalDefinitionContract, and confirms it by capturing again. A missing
        /// model or baseline, or a baseline that was not sheet metal, counts as nothing to restore
        /// and returns true.
        /// </summary>
        private static bool RestoreSheetMetalSessionState(ModelDoc2 model, CadSessionState baseline)
        {
            if (model == null || baseline == null || !baseline.IsSheetMetal) return true;

            Feature feature = null;
            try { feature = model.Extension.GetTemplateSheetMetal() as Feature; } catch { }
            // The template sheet-metal feature is preferred. Otherwise the first feature whose
            // type name mentions SheetMetal or BaseFlange is used, and when neither is found the
            // restore fails.
            if (feature == null) feature = FindFirstSheetMetalDefinitionFeature(model);
            if (feature == null) return false;

            // Session state holds no allowance flag, so a stored type of 1 or more is taken as a
            // captured custom allowance and 0 as none.
            SheetMetalSnapshot expected = new SheetMetalSnapshot
            {
                IsSheetMetal = true,
                Thickness = baseline.SheetMetalThickness,
                BendRadius = baseline.SheetMetalBendRadius,
                KFactor = baseline.SheetMetalKFactor,
                HasVerifiedKFactor = baseline.SheetMetalKFactorVerified,
                BendAllowanceType = baseline.SheetMetalBendAllowanceType,
                HasCustomBendAllowance = baseline.SheetMetalBendAllowanceType >= 1,
                BendAllowance = baseline.SheetMetalBendAllowance,
                BendDeduction = baseline.SheetMetalBendDeduction,
                BendTableFile = baseline.SheetMetalBendTableFile ?? "",
                UsesMaterialSheetMetalParameters = baseline.SheetMetalUsesMaterialParameters,
                HasBendParameterOverride = baseline.SheetMetalHasBendParameterOverride,
                OverridesBendParameters = baseline.SheetMetalOverridesBendParameters
            };

            string error;
            if (!TryRestoreSheetMetalDefinitionContract(model, feature, expected, out error))
                return false;

            return SheetMetalSnapshotsMatch(expected, CaptureSheetMetalSnapshot(model));
        }

        /// <summary>
        /// Returns the first feature in EnumerateFeaturesRecursive order whose type name contains
        /// SheetMetal or BaseFlange, ignoring case, or null when none does.
        /// </summary>
        private static Feature FindFirstSheetMetalDefinitionFeature(ModelDoc2 model)
        {
            return EnumerateFeaturesRecursive(model).FirstOrDefault(delegate (Feature feature)
            {
                string type = feature.GetTypeName2() ?? "";
                return type.IndexOf("SheetMetal", StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf("BaseFlange", StringComparison.OrdinalIgnoreCase) >= 0;
            });
        }

        /// <summary>
        /// Returns the first feature in tree order whose type name contains FlatPattern, ignoring
        /// case, or null. ExportActiveSheetMetal toggles only this feature.
        /// </summary>
        private static Feature FindFlatPatternFeature(ModelDoc2 model)
        {
            foreach (Feature feature in EnumerateFeaturesRecursive(model))
            {
                string type = feature.GetTypeName2() ?? "";
                if (type.IndexOf("FlatPattern", StringComparison.OrdinalIgnoreCase) >= 0)
                    return feature;
            }
            return null;
        }
    }
}
