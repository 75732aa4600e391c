/*
 * Registers the sheet metal tools that an agent can call on the active SolidWorks part. Each tool
 * is a UiTool with a name, a Spanish description, an argument schema, a flag and a handler. Most
 * handlers follow the same path: resolve the active part, check the arguments, call the SolidWorks
 * API, rebuild, and answer through Ok or Error. The parameter editor captures a snapshot before
 * and after the change and puts the earlier snapshot back when the rebuilt values differ from the
 * request. The container check audits an isolated copy and compares session state before and
 * after, so it can refuse success if the original document changed.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Adds every sheet metal tool to _tools. Tools with short handlers are written inline as
        /// lambdas, and the larger ones point at separate methods.
        /// </summary>
        private void RegisterProfessionalSheetMetalTools()
        {
            // Read-only report built from one snapshot. Millimetre fields are the metre values
            // times 1000, so a thickness of 0.002 m is reported as 2 mm.
            _tools.Add(UiTool("inspect_sheet_metal", "Inspecciona una pieza de chapa: espesor, radio, factor K, operaciones, estado plegado y patron plano. No modifica el modelo.", "{}", false, args =>
            {
                ModelDoc2 model; string error;
                if (!TryGetActivePart(out model, out error)) return Error(error);
                var info = CaptureSheetMetalSnapshot(model);
                return Ok(new {
                    info.IsSheetMetal, info.HasFlatPattern, info.IsFlattened, thickness_m = info.Thickness,
                    thickness_mm = info.Thickness * 1000.0, bend_radius_m = info.BendRadius,
                    bend_radius_mm = info.BendRadius * 1000.0, info.KFactor, info.HasVerifiedKFactor,
                    bend_allowance_type = info.BendAllowanceType, info.UsesMaterialSheetMetalParameters,
                    features = info.Features
                });
            }));

            // Arguments are checked before any model is touched, so bad input never reaches the
            // part.
            _tools.Add(UiTool("set_sheet_metal_parameters", "Actualiza espesor, radio interior y factor K de la chapa activa conservando sus operaciones y configuracion. El factor K es adimensional y debe estar estrictamente entre 0 y 1.", "{ \"thickness\": \"longitud opcional\", \"bend_radius\": \"longitud opcional\", \"k_factor\": 0.4 }", true, args =>
            {
                double thickness, bendRadius, kFactor;
                string validationError;
                if (!TryValidateSheetMetalParameterArguments(args, out thickness, out bendRadius, out kFactor, out validationError)) return Error(validationError);
                ModelDoc2 model; string error;
                if (!TryGetActivePart(out model, out error)) return Error(error);
                Feature feature = null;
                // GetTemplateSheetMetal may throw or return something that is not a Feature.
                // Either way the code falls back to the first sheet metal definition feature found
                // in the tree.
                try { feature = model.Extension.GetTemplateSheetMetal() as Feature; } catch { }
                if (feature == null) feature = FindFirstSheetMetalDefinitionFeature(model);
                if (feature == null) return Error("La pieza activa no contiene una definicion editable de chapa.");
                // Kept so that every failure path below can roll the part back to its earlier
                // parameters.
                SheetMetalSnapshot before = CaptureSheetMetalSnapshot(model);
                string applyError;
                // Each value is applied only if its key is present. The radius is accepted under
                // either "bend_radius" or "radius".
                if (!TryApplySheetMetalParameters(model, feature,
                    HasArg(args, "thickness"), thickness,
                    HasArg(args, "bend_radius") || HasArg(args, "radius"), bendRadius,
                    HasArg(args, "k_factor"), kFactor,
                    out applyError)) {
                    // Rolls back after a rejected change. The result of the restore is ignored
                    // here, and only the apply error is returned.
                    TryRestoreSheetMetalSnapshot(model, feature, before);
                    return Error(applyError);
                }
                SheetMetalSnapshot after = CaptureSheetMetalSnapshot(model);
                // The check runs only when the requested thickness is positive. The tolerance is
                // 5e-7 m: a request of 0.002 with a rebuilt value of 0.0020004 passes, while
                // 0.0020006 fails and triggers a restore.
                if (thickness > 0.0 && Math.Abs(after.Thickness - thickness) > 5e-7) {
                    bool restored = TryRestoreSheetMetalSnapshot(model, feature, before);
                    return Error("SolidWorks reconstruyo, pero no conservo el espesor solicitado." + (restored ? " Se restauro el estado anterior." : " No se pudo restaurar el estado anterior."));
                }
                if (bendRadius > 0.0 && Math.Abs(after.BendRadius - bendRadius) > 5e-7) {
                    bool restored = TryRestoreSheetMetalSnapshot(model, feature, before);
                    return Error("SolidWorks reconstruyo, pero no conservo el radio solicitado." + (restored ? " Se restauro el estado anterior." : " No se pudo restaurar el estado anterior."));
                }
                // A matching number is not enough. The snapshot must mark the K factor as verified
                // and report the K-factor bend allowance type, within 1e-6, or the change is
                // rolled back.
                if (kFactor > 0.0 && (!after.HasVerifiedKFactor || after.BendAllowanceType != (int)swBendAllowanceTypes_e.swBendAllowanceKFactor || Math.Abs(after.KFactor - kFactor) > 1e-6)) {
                    bool restored = TryRestoreSheetMetalSnapshot(model, feature, before);
                    return Error("SolidWorks reconstruyo, pero no conservo el factor K solicitado como una tolerancia K nativa verificable." + (restored ? " Se restauro el estado anterior." : " No se pudo restaurar el estado anterior."));
                }
                // Reports the rebuilt values read back from the model, not the requested ones.
                return Ok(new { feature = feature.Name, thickness_m = after.Thickness, thickness_mm = after.Thickness * 1000.0, bend_radius_m = after.BendRadius, bend_radius_mm = after.BendRadius * 1000.0, k_factor = after.KFactor, k_factor_verified = after.HasVerifiedKFactor, bend_allowance_type = after.BendAllowanceType });
            }));

            // Flattening means unsuppressing the Flat-Pattern feature, and folding means
            // suppressing it. The "flattened" argument defaults to true.
            _tools.Add(UiTool("set_sheet_metal_flattened", "Pliega o despliega una pieza de chapa usando su operacion Flat-Pattern, compatible con piezas modernas de SOLIDWORKS 2022 o posterior.", "{ \"flattened\": true }", true, args =>
            {
                ModelDoc2 model; string error;
                if (!TryGetActivePart(out model, out error)) return Error(error);
                Feature flat = FindFlatPatternFeature(model);
                if (flat == null) return Error("La pieza no contiene una operacion Flat-Pattern.");
                bool flattened = BoolArg(args, "flattened", true);
                int state = flattened ? (int)swFeatureSuppressionAction_e.swUnSuppressFeature : (int)swFeatureSuppressionAction_e.swSuppressFeature;
                bool actionAccepted = false;
                // Applies only to the current configuration. An exception counts the same as a
                // rejected action.
                try { actionAccepted = flat.SetSuppression2(state, (int)swInConfigurationOpts_e.swThisConfiguration, null); } catch { }
                if (!actionAccepted || !model.EditRebuild3()) return Error("SolidWorks no pudo cambiar el estado del patron plano.");
                bool actual = false;
                // If the suppression state cannot be read, the requested state is reported in its
                // place.
                try { actual = !flat.IsSuppressed(); } catch { actual = flattened; }
                return Ok(new { feature = flat.Name, flattened = actual });
            }));

            // Unsuppresses the flat pattern if needed, rebuilds to test it, then suppresses it
            // again so the folded or flat state stays as it was.
            _tools.Add(UiTool("verify_sheet_metal_flat_pattern", "Valida que la chapa tenga un patron plano reconstruible y restaura el estado original del modelo.", "{}", false, args =>
            {
                ModelDoc2 model; string error;
                if (!TryGetActivePart(out model, out error)) return Error(error);
                Feature flat = FindFlatPatternFeature(model);
                if (flat == null) return Error("La pieza no contiene una operacion Flat-Pattern.");
                // Defaults to true so that, if the state cannot be read, the feature is still
                // unsuppressed for the test and then re-suppressed.
                bool wasSuppressed = true;
                try { wasSuppressed = flat.IsSuppressed(); } catch { }
                bool ok = true;
                if (wasSuppressed) { try { ok = flat.SetSuppression2((int)swFeatureSuppressionAction_e.swUnSuppressFeature, (int)swInConfigurationOpts_e.swThisConfiguration, null); } catch { ok = false; } }
                // The rebuild is skipped when unsuppressing failed, because of short-circuit
                // evaluation.
                bool rebuilt = ok && model.EditRebuild3();
                // Restoring is best effort. Its errors are swallowed, and the result depends only
                // on the test rebuild above.
                if (wasSuppressed) { try { flat.SetSuppression2((int)swFeatureSuppressionAction_e.swSuppressFeature, (int)swInConfigurationOpts_e.swThisConfiguration, null); model.EditRebuild3(); } catch { } }
                return rebuilt ? Ok(new { valid = true, feature = flat.Name, restored_state = wasSuppressed }) : Error("El patron plano existe, pero no se puede reconstruir correctamente.");
            }));

            // The handler is VerifySheetMetalContainer, which works on an isolated copy of the
            // part.
            _tools.Add(UiTool("verify_sheet_metal_container", "Certifica una caja rectangular abierta de chapa contra sus cotas exteriores: relee la definicion nativa, mide base y cuatro paredes, comprueba integridad plegada y desplegada, restaura el plegado y repite toda la auditoria final.", "{ \"plane\": \"Top|Front|Right\", \"outer_width\": \"longitud exterior\", \"outer_depth\": \"longitud exterior\", \"wall_height\": \"altura hasta interseccion virtual exterior\", \"wall_count\": 4, \"thickness\": \"longitud\", \"bend_radius\": \"longitud\", \"k_factor\": 0.42, \"angle_degrees\": 90, \"position\": \"material_inside\", \"dimension_origin\": \"outer_virtual_sharp\", \"corner_gap\": \"longitud positiva opcional\", \"require_flat_pattern\": true, \"require_folded_state\": true }", true, VerifySheetMetalContainer));

            // Needs a face already selected. Thickness and radius fall back to the existing sheet
            // metal definition when they are omitted.
            _tools.Add(UiTool("convert_to_sheet_metal", "Convierte un cuerpo delgado existente en chapa. Selecciona primero la cara fija; las aristas de rasgado opcionales deben llevar marca 2. Si thickness o bend_radius se omiten, conserva los parametros de chapa ya definidos en la pieza; sin radio previo usa R=thickness.", "{ \"thickness\": \"longitud opcional\", \"bend_radius\": \"longitud opcional\", \"reverse_thickness\": false, \"keep_body\": false, \"gap\": \"longitud opcional\", \"relief_ratio\": 0.5 }", true, args =>
            {
                ModelDoc2 model; string error;
                if (!TryGetActivePart(out model, out error)) return Error(error);
                if (!HasSelectedFace(model)) return Error("Selecciona la cara plana que quedara fija antes de convertir a chapa.");
                SheetMetalSnapshot before = CaptureSheetMetalSnapshot(model);
                double thickness = LengthArg(args, "thickness", 0.0);
                // Thickness comes from the argument, or else from the part's current sheet metal
                // thickness. Radius comes from the argument, then the current radius, then the
                // thickness. For example, with thickness 0.002 and no prior definition, radius
                // becomes 0.002 and gap defaults to max(0.0001, 0.001) = 0.001.
                if (thickness <= 0.0 && before.Thickness > 0.0) thickness = before.Thickness;
                double radius = LengthArg(args, "bend_radius", 0.0);
                if (radius <= 0.0 && before.BendRadius > 0.0) radius = before.BendRadius;
                if (radius <= 0.0 && thickness > 0.0) radius = thickness;
                // The gap default is computed before thickness is checked. When thickness is still
                // 0 it evaluates to 0.0001, but the check below returns an error anyway.
                double gap = LengthArg(args, "gap", Math.Max(0.0001, thickness * 0.5));
                if (thickness <= 0.0) return Error("No se pudo resolver thickness. Indicalo o usa una pieza que ya tenga una definicion de chapa.");
                if (radius <= 0.0) return Error("No se pudo resolver bend_radius. Indicalo o usa una pieza que ya tenga una definicion de chapa.");
                FeatureManager fm = model.FeatureManager;
                if (fm == null) return Error("No se pudo acceder a FeatureManager.");
                const int flatPatternLocation = 1;
                const int outsideManualRelief = 0;
                // The relief ratio is clamped to at least 0.1. The k_factor default of 0.4 is
                // passed on without range checking here.
                bool converted = fm.InsertConvertToSheetMetal2(
                    thickness,
                    BoolArg(args, "reverse_thickness", false),
                    BoolArg(args, "keep_body", false),
                    radius,
                    gap,
                    flatPatternLocation,
                    Math.Max(0.1, D(args, "relief_ratio", 0.5)),
                    outsideManualRelief,
                    D(args, "k_factor", 0.4),
                    true);
                // The rebuild must also succeed, so a conversion that inserts but fails to rebuild
                // is reported as a failure.
                if (!converted || !model.EditRebuild3()) return Error("SolidWorks no pudo convertir el cuerpo seleccionado a chapa.");
                SheetMetalSnapshot after = CaptureSheetMetalSnapshot(model);
                // "converted" comes from the rebuilt snapshot, not from the API's return value.
                // The requested values are echoed so the caller can compare them with the actual
                // ones.
                return Ok(new { converted = after.IsSheetMetal, thickness_m = after.Thickness, bend_radius_m = after.BendRadius, flat_pattern = after.HasFlatPattern, requested_thickness_m = thickness, requested_bend_radius_m = radius });
            }));

            // The handler is CreateSheetMetalEdgeFlange.
            _tools.Add(UiTool("add_sheet_metal_edge_flange", "Crea una pestana de borde nativa de SolidWorks sobre una o mas aristas lineales seleccionadas de una chapa. La feature incluye el pliegue nativo y orienta la pared al angle_degrees indicado (90 grados por defecto). flange_length se mide desde la interseccion virtual exterior salvo que se solicite explicitamente otro origen. En contornos conectados calcula un alivio de esquina seguro cuando gap no se especifica y rechaza cualquier feature con advertencias de reconstruccion o auto-interseccion.", "{ \"flange_length\": \"longitud\", \"angle_degrees\": 90, \"bend_radius\": \"longitud opcional\", \"position\": \"material_inside|material_outside|bend_outside|centerline|bend_sharp|bend_tangent\", \"dimension_origin\": \"outer_virtual_sharp|inner_virtual_sharp|bend_tangent (predeterminado: outer_virtual_sharp)\", \"reverse\": false, \"gap\": \"longitud positiva opcional; se calcula para esquinas conectadas\", \"trim_side_bends\": true, \"use_default_bend_radius\": true }", true, CreateSheetMetalEdgeFlange));

            _tools.Add(UiTool("add_sheet_metal_hem", "Crea un dobladillo profesional sobre las aristas seleccionadas de una chapa.", "{ \"type\": \"open|closed|teardrop|rolled|double\", \"position\": \"inside|outside\", \"length\": \"longitud\", \"gap\": \"longitud opcional\", \"radius\": \"longitud opcional\", \"angle_degrees\": 180, \"reverse\": false }", true, args =>
            {
                ModelDoc2 model; string error;
                if (!TryGetActivePart(out model, out error)) return Error(error);
                if (SelectedObjectCount(model) < 1) return Error("Selecciona una o mas aristas de chapa para crear el dobladillo.");
                // S may return null, hence the fallback. Any unknown type, like a missing one,
                // maps to a closed hem, and "tear_drop" is accepted as an alias of "teardrop".
                string type = (S(args, "type", "closed") ?? "closed").Trim().ToLowerInvariant();
                int kind = type == "open" ? (int)swSmTopHemType_e.swSmTopHemOpen : type == "teardrop" || type == "tear_drop" ? (int)swSmTopHemType_e.swSmTopHemTeardrop : type == "rolled" ? (int)swSmTopHemType_e.swSmTopHemRolled : type == "double" ? (int)swSmTopHemType_e.swSmTopHemDouble : (int)swSmTopHemType_e.swSmTopHemClosed;
                // Any value other than "inside" (case-insensitive), including a misspelling,
                // produces an outside hem.
                int position = string.Equals(S(args, "position", "outside"), "inside", StringComparison.OrdinalIgnoreCase) ? (int)swSmTopHemLocation_e.swSmTopHemFromInside : (int)swSmTopHemLocation_e.swSmTopHemFromOutside;
                // The defaults are 0.01 length, 0.001 radius and 0.0002 gap, in the same length
                // unit as the other fields, which are reported as metres elsewhere.
                double length = LengthArg(args, "length", 0.01), radius = LengthArg(args, "radius", 0.001), gap = LengthArg(args, "gap", 0.0002);
                FeatureManager fm = model.FeatureManager;
                // The angle is converted from degrees to radians, so 180 becomes π. The teardrop
                // radius defaults to the hem radius. A null FeatureManager yields a null feature,
                // which FinalizeReturnedFeature reports with the given message.
                Feature feature = fm == null ? null : fm.InsertSheetMetalHem2(kind, position, BoolArg(args, "reverse", false), length, gap, radius, D(args, "angle_degrees", 180.0) * Math.PI / 180.0, LengthArg(args, "teardrop_radius", radius), null, BoolArg(args, "use_default_bend_radius", true), (int)SheetMetalLimitTypeConstants.swSmLimitTypeNone, 0, true, D(args, "k_factor", 0.4), 0.0, 0.0);
                return FinalizeReturnedFeature(model, feature, "SolidWorks no pudo crear el dobladillo.", new { hem_type = type, length_m = length, radius_m = radius, gap_m = gap });
            }));

            // Export is handed off entirely to ExportActiveSheetMetal.
            _tools.Add(UiTool("export_sheet_metal", "Exporta el patron plano de la chapa activa a DXF o DWG con lineas de pliegue y opciones profesionales.", "{ \"fileFormat\": \"dxf|dwg\", \"exportDir\": \"carpeta opcional\", \"outputTemplate\": \"nombre opcional\", \"exportBendLines\": true, \"includeHiddenEdges\": false, \"includeSketches\": false, \"mergeCoplanarFaces\": true, \"exportLibraryFeatures\": false, \"exportFormingTools\": false, \"exportBoundingBox\": false, \"skipExistingFiles\": false }", true, args => ExportActiveSheetMetal(args)));
        }

        /// <summary>
        /// Checks the arguments for an open four-wall box, then audits an isolated copy of the
        /// active part. The original document's session state must match before and after, or no
        /// success envelope is returned.
        /// </summary>
        private object VerifySheetMetalContainer(JObject args)
        {
            // Each dimension accepts an alias key, for example base_width when outer_width is
            // absent. If neither key is given the value is 0 and is rejected below.
            double outerWidth = LengthArg(args, "outer_width", LengthArg(args, "base_width", 0.0));
            double outerDepth = LengthArg(args, "outer_depth", LengthArg(args, "base_depth", 0.0));
            double wallHeight = LengthArg(args, "wall_height", LengthArg(args, "flange_length", 0.0));
            double thickness = LengthArg(args, "thickness", 0.0);
            double bendRadius = LengthArg(args, "bend_radius", LengthArg(args, "radius", 0.0));
            bool explicitKFactor = HasArg(args, "k_factor");
            double kFactor = D(args, "k_factor", 0.0);
            // The wall count is rounded, so 4.4 passes as 4 and 4.6 becomes 5 and is rejected.
            int wallCount = (int)Math.Round(D(args, "wall_count", 4.0));
            double angleDegrees = D(args, "angle_degrees", 90.0);
            double cornerGap = LengthArg(args, "corner_gap", LengthArg(args, "gap", 0.0));
            string requestedPlane = S(args, "plane", "Top");
            // Normalises spelling, so "Material-Inside" and "material inside" both become
            // "material_inside".
            string requestedPositionText = (S(args, "position", "material_inside") ?? "")
                .Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');

            if (outerWidth <= 0.0 || outerDepth <= 0.0 || wallHeight <= 0.0 || thickness <= 0.0 || bendRadius <= 0.0)
                return Error("outer_width, outer_depth, wall_height, thickness y bend_radius deben ser longitudes positivas.");
            if (wallCount != 4) return Error("La certificacion de caja rectangular requiere exactamente cuatro paredes.");
            // Only 90 degrees is accepted, within 1e-6 degrees.
            if (Math.Abs(angleDegrees - 90.0) > 1e-6) return Error("La certificacion de caja rectangular exige paredes a 90 grados.");
            if (!string.Equals(requestedPositionText, "material_inside", StringComparison.OrdinalIgnoreCase))
                return Error("La certificacion exterior de la caja requiere position=material_inside.");

            int requestedDimensionOrigin;
            string dimensionOriginText;
            // The origin text must resolve, and it must resolve to the outer virtual sharp. Any
            // other valid origin is rejected.
            if (!TryResolveEdgeFlangeDimensionOrigin(S(args, "dimension_origin", "outer_virtual_sharp"),
                    out requestedDimensionOrigin, out dimensionOriginText) ||
                requestedDimensionOrigin != (int)swSheetMetalFlangeDimensionOrigin_e.swFlangeOrigin_OuterVirtual_Sharp)
                return Error("La altura certificada debe usar dimension_origin=outer_virtual_sharp.");
            if (cornerGap < 0.0) return Error("corner_gap no puede ser negativo.");
            // The range is checked only when k_factor was given. Otherwise kFactor stays 0 and
            // explicitKFactor tells the audit that no value was requested.
            if (explicitKFactor && (double.IsNaN(kFactor) || double.IsInfinity(kFactor) || kFactor <= 0.0 || kFactor >= 1.0))
                return Error("k_factor debe ser finito y estar estrictamente entre 0 y 1.");
            // Both flags default to true. Passing false for either one makes the call fail instead
            // of skipping that part of the audit.
            if (!BoolArg(args, "require_folded_state", true) || !BoolArg(args, "require_flat_pattern", true))
                return Error("La certificacion terminal exige auditar el estado plegado y el Flat-Pattern.");

            string error;
            string internalPlaneName;
            // The plane name is resolved before any document is opened, so bad input leaves the
            // session untouched.
            if (!TryResolveContainerPlane(requestedPlane, out internalPlaneName, out error)) return Error(error);

            ModelDoc2 sourceModel;
            if (!TryGetActivePart(out sourceModel, out error)) return Error(error);

            SldWorks app = Sw();
            // Baseline state of the original document. Every later comparison is made against it.
            CadSessionState originalState = CadSessionState.Capture(app, false);
            ModelDoc2 verificationModel;
            string tempDirectory;

            // When opening the copy fails, the session is compared again to tell a clean failure
            // from one that also changed the original.
            if (!TryOpenSheetMetalVerificationCopy(app, sourceModel, out verificationModel, out tempDirectory, out error))
            {
                CadSessionState afterOpenAttempt = CadSessionState.Capture(app, false);
                if (!CadGeometryProgress.AreEquivalentForReadOnly(originalState, afterOpenAttempt))
                    return Error("No se pudo preparar la copia aislada y el documento original cambio. Error previo: " + error);
                return Error(error);
            }
            // The trace records the source model's revision against the baseline at each stage:
            // copy opened, audit finished and copy closed.
            WriteSheetMetalVerificationRevisionTrace("copy_opened", app, sourceModel, originalState.DocumentRevision);

            JObject envelope = null;
            string auditError = "";
            string closeOutcome;
            // The finally block closes the copy even if the audit throws. An audit that returns
            // false leaves envelope null and keeps its error text.
            try
            {
                if (!TryAuditSheetMetalContainerOnIsolatedModel(verificationModel, internalPlaneName,
                        outerWidth, outerDepth, wallHeight, thickness, bendRadius, explicitKFactor, kFactor,
                        wallCount, angleDegrees, requestedDimensionOrigin, dimensionOriginText, cornerGap,
                        out envelope, out auditError))
                    envelope = null;
            }
            finally
            {
                WriteSheetMetalVerificationRevisionTrace("audit_finished", app, sourceModel, originalState.DocumentRevision);
                // A non-empty closeOutcome means the copy could not be closed or the original
                // could not be restored cleanly.
                TryCloseSheetMetalVerificationCopy(app, verificationModel, tempDirectory, originalState, out closeOutcome);
                WriteSheetMetalVerificationRevisionTrace("copy_closed", app, sourceModel, originalState.DocumentRevision);
            }

            // Recaptured after closing, so the comparison covers the whole audit and cleanup.
            CadSessionState current = CadSessionState.Capture(app, false);
            bool originalIntact = CadGeometryProgress.AreEquivalentForReadOnly(originalState, current);
            // A close failure takes precedence over everything else. The message adds whether the
            // original also changed and any audit error.
            if (!string.IsNullOrWhiteSpace(closeOutcome))
            {
                return Error("La auditoria aislada no pudo restaurar el documento original: " + closeOutcome +
                    (originalIntact ? "" : " El estado original tambien cambio.") +
                    (string.IsNullOrWhiteSpace(auditError) ? "" : " Error previo: " + auditError));
            }
            if (!originalIntact)
                return Error("La copia se cerro, pero el documento original cambio durante la auditoria terminal.");
            // The audit's own error is returned only after isolation has been confirmed intact.
            if (envelope == null) return Error(auditError);

            // Adds isolation details to the audit result, including the dirty flag and selection
            // count before and after, so the caller can see the original was left as found.
            envelope["verification_isolation"] = "snapshot_copy";
            envelope["original_state_restored"] = true;
            envelope["original_dirty_before"] = originalState.IsDirty;
            envelope["original_dirty_after"] = current.IsDirty;
            envelope["original_selection_count_before"] = originalState.SelectedObjectCount;
            envelope["original_selection_count_after"] = current.SelectedObjectCount;
            return Ok(envelope);
        }
    }
}
