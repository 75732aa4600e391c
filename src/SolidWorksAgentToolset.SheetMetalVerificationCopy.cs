/*
 * Checks a sheet-metal container part on a temporary copy so the user's open document is not
 * touched. TryOpenSheetMetalVerificationCopy records the active session, then writes a uniquely
 * named .SLDPRT in a fixed verification folder. The copy comes from a cached byte snapshot of the
 * same revision, a plain file copy of an unmodified saved file, or a silent SaveAs copy. It then
 * confirms the original's revision did not change and opens the copy in the original
 * configuration. TryAuditSheetMetalContainerOnIsolatedModel audits the folded body, its flat
 * pattern and a refolded re-audit, and builds JSON evidence. Cleanup reactivates the original,
 * closes the copy only if its path matches, reactivates the original again and deletes the file
 * only inside the verification folder; _sheetMetalVerificationSnapshotCache is the state shared
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        // Audita la caja plegada, su patron plano y la restauracion exacta del estado plegado
        private static bool TryAuditSheetMetalContainerOnIsolatedModel(ModelDoc2 model, string canonicalPlane, double outerWidth, double outerDepth, double wallHeight, double thickness, double bendRadius, bool hasExpectedKFactor, double kFactor, int wallCount, double angleDegrees, int dimensionOriginType, string dimensionOriginName, double cornerGap, out JObject evidence, out string error)
        {
            // Both outputs are set first so that every early return leaves evidence null and error
            // defined.
            evidence = null;
            error = "";
            // Spans and the flat height reduction are checked against geometryTolerance, and the
            // flat body's normal span against the far tighter thicknessTolerance.
            const double geometryTolerance = 5e-05;
            const double thicknessTolerance = 5e-07;

            SheetMetalContainerFoldedAudit folded;
            // This first folded audit is the baseline that the restored state is compared against
            // after the flat pattern has been exercised.
            if (!TryAuditFoldedSheetMetalContainer(model, canonicalPlane, outerWidth, outerDepth, wallHeight, thickness, bendRadius, hasExpectedKFactor, kFactor, wallCount, angleDegrees, dimensionOriginType, 1, cornerGap, geometryTolerance, thicknessTolerance, out folded, out error))
            {
                error = "La caja plegada no supero la auditoria: " + error;
                return false;
            }
            // The part must start folded, because a flattened baseline would make the later
            // folded-state restore comparison meaningless.
            if (folded.Snapshot.IsFlattened)
            {
                error = "La caja debe comenzar plegada para certificar y restaurar exactamente su estado.";
                return false;
            }

            // flatPatternRestored is only reported here. A failed restore does not stop this step;
            // it is rejected at the final comparison together with bounds and volume.
            FlatPatternIntegrityAudit flat = null;
            bool flatPatternRestored = true;
            if (!TryAuditFlatPatternIntegrity(model, out flat, out flatPatternRestored, out error))
            {
                // The flat-pattern audit's own error text is returned unchanged, with no prefix.
                return false;
            }

            double minimumDelta, maximumDelta;
            // The flat minus folded volume must fall inside a range derived from thickness, bend
            // angle, K-factor and the perimeter edge lengths. The range bounds are echoed into the
            // message so a mismatch can be diagnosed.
            if (!IsFlatPatternVolumeDeltaConsistent(folded.Body.Volume, flat.Body.Volume, folded.Snapshot.Thickness, folded.Flange.BendAngle, folded.Snapshot.KFactor, folded.PerimeterEdgeLengths, out minimumDelta, out maximumDelta))
            {
                error = "La variacion volumetrica del patron plano no coincide con el factor K y las longitudes de pliegue: delta="
                    + (flat.Body.Volume - folded.Body.Volume).ToString("G17", CultureInfo.InvariantCulture)
                    + ", minimo=" + minimumDelta.ToString("G17", CultureInfo.InvariantCulture)
                    + ", maximo=" + maximumDelta.ToString("G17", CultureInfo.InvariantCulture) + ".";
                return false;
            }

            // The normal axis found by the folded audit is used for both bodies, so the same
            // coordinate is compared before and after flattening.
            int normalIndex = AxisIndex(folded.NormalAxis);
            flat.NormalSpan = flat.Body.Spans[normalIndex];
            // Example: a folded normal span of 0.05 and a flat span of 0.002 give a reduction of
            // 0.048. With wallHeight 0.05 and thickness 0.002 the expected reduction is also
            // 0.048, so this passes within geometryTolerance.
            double heightReduction = folded.Body.Spans[normalIndex] - flat.NormalSpan;
            double expectedReduction = wallHeight - thickness;
            // If wallHeight is not greater than thickness, expectedReduction is zero or negative
            // and the check fails, even when the body is flat.
            if (!flat.IsFlattened || Math.Abs(flat.NormalSpan - thickness) > thicknessTolerance || expectedReduction <= 0d || Math.Abs(heightReduction - expectedReduction) > geometryTolerance)
            {
                error = "Flat-Pattern se activo, pero el cuerpo no quedo geometricamente plano con un espesor verificable.";
                return false;
            }

            SheetMetalContainerFoldedAudit restored;
            // The same arguments are passed again, so the refolded body must satisfy the exact
            // same folded contract as the baseline.
            if (!TryAuditFoldedSheetMetalContainer(model, canonicalPlane, outerWidth, outerDepth, wallHeight, thickness, bendRadius, hasExpectedKFactor, kFactor, wallCount, angleDegrees, dimensionOriginType, 1, cornerGap, geometryTolerance, thicknessTolerance, out restored, out error))
            {
                error = "La reauditoria plegada final fallo despues de restaurar el patron plano: " + error;
                return false;
            }

            // Bounds must match within 1e-07, a tighter limit than geometryTolerance.
            bool boundsRestored = AreBoundsEquivalent(folded.Body.Bounds, restored.Body.Bounds, 1e-07);
            // The volume tolerance is relative, at 1e-05 of the folded volume. Example: a volume
            // of 2e-05 allows a difference of 2e-10. The 1e-15 floor keeps the tolerance positive
            // for a zero or tiny volume.
            double volumeTolerance = Math.Max(1e-15, folded.Body.Volume * 1e-05);
            bool volumeRestored = Math.Abs(folded.Body.Volume - restored.Body.Volume) <= volumeTolerance;
            // Restored bounds and volume alone are not enough: the refolded snapshot must also
            // report that it is no longer flattened.
            if (!flatPatternRestored || !boundsRestored || !volumeRestored || restored.Snapshot.IsFlattened)
            {
                error = "El patron plano se audito, pero el estado plegado no se restauro con la misma geometria.";
                return false;
            }

            // Projects wall surface audits into anonymous objects with snake_case keys for the
            // JSON evidence. It is used for both the baseline and the restored walls, so their
            // entries line up.
            object[] DescribeWallSurfaces(IEnumerable<SheetMetalWallSurfaceAudit> surfaces)
            {
                // A null BroadFaceLoops becomes an empty array, so every wall entry serialises an
                // array rather than null.
                return surfaces.Select(surface => (object)new
                {
                    edge_length = surface.EdgeLength,
                    along_span = surface.AlongSpan,
                    coverage_ratio = surface.CoverageRatio,
                    normal_span = surface.NormalSpan,
                    area = surface.Area,
                    occupancy_ratio = surface.OccupancyRatio,
                    inner_loop_count = surface.InnerLoopCount,
                    outer_loop_edge_count = surface.OuterLoopEdgeCount,
                    outer_loop_linear_edge_count = surface.OuterLoopLinearEdgeCount,
                    outer_loop_normalized_side_count = surface.OuterLoopNormalizedSideCount,
                    outer_loop_rectangular = surface.OuterLoopRectangular,
                    associated_broad_face_count = surface.AssociatedBroadFaceCount,
                    all_associated_broad_faces_rectangular = surface.AllAssociatedBroadFacesRectangular,
                    broad_face_loops = (surface.BroadFaceLoops ?? new SheetMetalWallLoopAudit[0]).Select(loop => new
                    {
                        along_span = loop.AlongSpan,
                        normal_span = loop.NormalSpan,
                        area = loop.Area,
                        inner_loop_count = loop.InnerLoopCount,
                        edge_count = loop.EdgeCount,
                        linear_edge_count = loop.LinearEdgeCount,
                        normalized_side_count = loop.NormalizedSideCount,
                        projected_edges = loop.ProjectedEdges,
                        rectangular = loop.Rectangular,
                        contract_validated = loop.ContractValidated
                    }).ToArray(),
                    owner_feature_name = surface.OwnerFeatureName,
                    owner_feature_type = surface.OwnerFeatureType
                }).ToArray();
            }

            // The first in-plane axis is reported as width and the second as depth.
            int widthIndex = AxisIndex(folded.InPlaneAxes[0]);
            int depthIndex = AxisIndex(folded.InPlaneAxes[1]);
            // verified and folded_state_restored are literal true because every failing check has
            // already returned. The record carries both baseline and restored measurements so the
            // restore can be compared offline.
            evidence = JObject.FromObject(new
            {
                verified = true,
                canonical_plane = canonicalPlane,
                in_plane_axes = folded.InPlaneAxes,
                normal_axis = folded.NormalAxis,
                bounds = folded.Body.Bounds,
                spans = folded.Body.Spans,
                measured_width = folded.Body.Spans[widthIndex],
                measured_depth = folded.Body.Spans[depthIndex],
                measured_height = folded.Body.Spans[normalIndex],
                expected_outer_width = outerWidth,
                expected_outer_depth = outerDepth,
                expected_wall_height = wallHeight,
                expected_normal_span = folded.ExpectedNormalSpan,
                tolerance = geometryTolerance,
                wall_rises = folded.Walls.WallRises,
                minimum_wall_rise = folded.Walls.MinimumWallRise,
                maximum_wall_rise = folded.Walls.MaximumWallRise,
                wall_rise_variation = folded.Walls.MaximumWallRise - folded.Walls.MinimumWallRise,
                wall_surfaces = DescribeWallSurfaces(folded.Walls.WallSurfaces),
                wall_topology_validated = folded.Walls.WallTopologyValidated,
                wall_outer_loops_validated = folded.Walls.WallOuterLoopsValidated,
                wall_surface_symmetry_validated = folded.Walls.WallSurfaceSymmetryValidated,
                face_provenance_validated = folded.FaceProvenanceValidated,
                face_owner_features = folded.FaceOwnerFeatures,
                face_owner_types = folded.FaceOwnerTypes,
                rectangular_loop_validated = folded.RectangularLoopValidated,
                perimeter_edge_lengths = folded.PerimeterEdgeLengths,
                flange_feature_name = folded.FlangeFeatureName,
                flange_edge_count = folded.Flange.EdgeCount,
                flange_position_type = folded.Flange.PositionType,
                dimension_origin_name = dimensionOriginName,
                dimension_origin_type = folded.Flange.DimensionOriginType,
                bend_angle = folded.Flange.BendAngle,
                reverse_offset = folded.Flange.ReverseOffset,
                bend_radius = folded.Snapshot.BendRadius,
                thickness = folded.Snapshot.Thickness,
                bend_allowance_type = folded.Snapshot.BendAllowanceType,
                k_factor = folded.Snapshot.KFactor,
                has_verified_k_factor = folded.Snapshot.HasVerifiedKFactor,
                corner_gap = folded.Flange.CornerGap,
                trims_side_bends = folded.Flange.TrimsSideBends,
                uses_default_bend_radius = folded.Flange.UsesDefaultBendRadius,
                uses_default_bend_allowance = folded.Flange.UsesDefaultBendAllowance,
                body_integrity = ToBodyIntegrityEvidence(folded.Body),
                flat_pattern = flat == null ? null : new
                {
                    feature_name = flat.FeatureName,
                    initially_suppressed = flat.InitiallySuppressed,
                    activated = flat.Activated,
                    rebuild_succeeded = flat.RebuildSucceeded,
                    feature_error_code = flat.FeatureErrorCode,
                    feature_has_warning = flat.FeatureHasWarning,
                    body_count = flat.Body.BodyCount,
                    fault_count = flat.Body.FaultCount,
                    fault_error_codes = flat.Body.FaultErrorCodes,
                    volume = flat.Body.Volume,
                    volume_delta = Math.Abs(flat.Body.Volume - folded.Body.Volume),
                    is_flattened = flat.IsFlattened,
                    normal_span = flat.NormalSpan,
                    expected_thickness = thickness,
                    height_reduction = heightReduction,
                    largest_planar_face_area = flat.LargestPlanarFaceArea,
                    largest_planar_face_inner_loop_count = flat.LargestPlanarFaceInnerLoopCount,
                    topology_validated = flat.TopologyValidated,
                    bounds = flat.Body.Bounds
                },
                flat_pattern_restored = flatPatternRestored,
                restored_bounds = restored.Body.Bounds,
                restored_volume = restored.Body.Volume,
                restored_body_integrity = ToBodyIntegrityEvidence(restored.Body),
                restored_wall_surfaces = DescribeWallSurfaces(restored.Walls.WallSurfaces),
                restored_wall_topology_validated = restored.Walls.WallTopologyValidated,
                restored_wall_outer_loops_validated = restored.Walls.WallOuterLoopsValidated,
                restored_wall_surface_symmetry_validated = restored.Walls.WallSurfaceSymmetryValidated,
                restored_face_provenance_validated = restored.FaceProvenanceValidated,
                folded_state_restored = true
            });
            // evidence is only non-null on this success path.
            return true;
        }

        // Crea y abre una copia aislada de la pieza activa para verificarla sin tocar el original
        private bool TryOpenSheetMetalVerificationCopy(SldWorks sw, ModelDoc2 originalModel, out ModelDoc2 isolatedModel, out string isolatedPath, out string error)
        {
            // The outputs are cleared so the failure paths never expose a half-built model or
            // path.
            isolatedModel = null;
            isolatedPath = "";
            error = "";
            // Without a session and an original model there is no source to copy and nothing to
            // restore.
            if (sw == null || originalModel == null)
            {
                error = "No existe una sesion y pieza activas para crear la copia de verificacion.";
                return false;
            }

            // The captured state is the reference identity. It is used both to prove the original
            // was untouched and to reactivate it during cleanup.
            CadSessionState state = CadSessionState.Capture(sw, false);
            // An unavailable revision token means later identity comparisons could not be trusted,
            // so the run stops before any file is written.
            if (!state.HasActiveDocument || state.DocumentRevision == null || !state.DocumentRevision.Available)
            {
                error = "SolidWorks no devolvio una identidad nativa estable para aislar la verificacion.";
                return false;
            }
            // The configuration name is required because the copy is opened in that configuration
            // and checked against it.
            if (string.IsNullOrWhiteSpace(state.DocumentRevision.ConfigurationName))
            {
                error = "SolidWorks no devolvio el nombre de la configuracion activa para aislar la verificacion.";
                return false;
            }

            // Runs the full cleanup sequence with the captured sw and state. It returns a suffix
            // for the error message, which is empty when cleanup reported no problems.
            string CleanupAfterFailure(ModelDoc2 model, string path)
            {
                string cleanupError;
                TryCleanupFailedSheetMetalVerificationCopy(sw, state, model, path, out cleanupError);
                return string.IsNullOrWhiteSpace(cleanupError) ? "" : " Limpieza: " + cleanupError + ".";
            }

            // A trace is written at each stage, so a change to the original's revision can be
            // located to a specific step.
            WriteSheetMetalVerificationRevisionTrace("before_copy", sw, originalModel, state.DocumentRevision);
            try
            {
                // CreateDirectory does nothing if the folder already exists.
                string verificationFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlredexTools", "Agent", "Verification");
                Directory.CreateDirectory(verificationFolder);
                // The GUID in "N" format is 32 hex digits without hyphens. This gives a fresh file
                // name on every call, so the non-overwriting File.Copy below does not collide.
                isolatedPath = Path.Combine(verificationFolder, "sheet-metal-container-" + Guid.NewGuid().ToString("N") + ".SLDPRT");

                int saveErrors = 0;
                int saveWarnings = 0;
                string sourcePath = state.DocumentPath ?? "";
                // A file copy is used only for a saved document with no unsaved edits. A dirty
                // document's file on disk would not contain its current geometry.
                bool canCopyFile = !state.IsDirty && !string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath);
                // The cached bytes are reused only when the cached revision equals the current one
                // and the byte array is non-empty. Otherwise the cache is discarded.
                bool reuseSnapshot = CanReuseSheetMetalVerificationSnapshot(_sheetMetalVerificationSnapshotCache == null ? null : _sheetMetalVerificationSnapshotCache.SourceRevision, state.DocumentRevision)
                    && _sheetMetalVerificationSnapshotCache.FileBytes != null
                    && _sheetMetalVerificationSnapshotCache.FileBytes.Length != 0;
                if (!reuseSnapshot)
                {
                    _sheetMetalVerificationSnapshotCache = null;
                }

                bool copyCreated;
                string copyMethod;
                if (reuseSnapshot)
                {
                    // The written file is accepted only if its length on disk equals the cached
                    // byte count.
                    File.WriteAllBytes(isolatedPath, _sheetMetalVerificationSnapshotCache.FileBytes);
                    copyCreated = File.Exists(isolatedPath) && new FileInfo(isolatedPath).Length == _sheetMetalVerificationSnapshotCache.FileBytes.Length;
                    copyMethod = "memory_snapshot";
                }
                else if (canCopyFile)
                {
                    // overwrite is false, so an existing file at the new path raises an exception
                    // and is handled in the catch block.
                    File.Copy(sourcePath, isolatedPath, false);
                    FileAttributes attributes = File.GetAttributes(isolatedPath);
                    // The read-only attribute copied from the source is cleared because
                    // File.Delete refuses read-only files, and the copy must be deletable later.
                    if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(isolatedPath, attributes & ~FileAttributes.ReadOnly);
                    }
                    copyCreated = File.Exists(isolatedPath);
                    copyMethod = "file_copy";
                }
                else
                {
                    // This branch is used for dirty or unsaved documents. The Copy option writes
                    // the file without making the original adopt the new path. Only this branch
                    // fills saveErrors and saveWarnings; the other branches leave them at zero.
                    ModelDocExtension extension = originalModel.Extension;
                    copyCreated = extension != null && extension.SaveAs2(isolatedPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy), null, "", false, ref saveErrors, ref saveWarnings);
                    copyMethod = "save_as_copy";
                }
                // The stage name includes the copy method, for example "after_file_copy".
                WriteSheetMetalVerificationRevisionTrace("after_" + copyMethod, sw, originalModel, state.DocumentRevision);

                // Any save warning counts as a failure, not just an error.
                if (!copyCreated || saveErrors != 0 || saveWarnings != 0 || !File.Exists(isolatedPath))
                {
                    error = "No se pudo crear una copia limpia de verificacion (metodo=" + copyMethod
                        + ", errores=" + saveErrors.ToString(CultureInfo.InvariantCulture)
                        + ", advertencias=" + saveWarnings.ToString(CultureInfo.InvariantCulture) + ").";
                    // isolatedModel is still null here, so the cleanup close step succeeds without
                    // doing anything. Cleanup still reactivates the original and deletes the
                    // partial file.
                    error += CleanupAfterFailure(isolatedModel, isolatedPath);
                    isolatedPath = "";
                    return false;
                }

                // The original is captured again. The copy step must leave its revision identical,
                // otherwise the verification would no longer be isolated.
                CadDocumentRevisionToken originalAfterCopy = CadDocumentRevisionToken.Capture(originalModel);
                if (!state.DocumentRevision.IsSameAs(originalAfterCopy))
                {
                    error = "La creacion de la copia de verificacion cambio la revision nativa del documento original (metodo=" + copyMethod + ").";
                    error += CleanupAfterFailure(isolatedModel, isolatedPath);
                    isolatedPath = "";
                    return false;
                }

                // After a fresh copy, its bytes are read back and cached under a cloned revision.
                // A later call on the same unchanged revision can then write from memory.
                if (!reuseSnapshot)
                {
                    byte[] fileBytes = File.ReadAllBytes(isolatedPath);
                    // An empty file cannot be a valid part and would also poison the cache, so it
                    // is rejected before caching.
                    if (fileBytes.Length == 0)
                    {
                        error = "La copia inmutable de verificacion quedo vacia.";
                        error += CleanupAfterFailure(isolatedModel, isolatedPath);
                        isolatedPath = "";
                        return false;
                    }
                    // The revision is cloned into a new token, so the cache key does not share an
                    // instance with this call's session state.
                    _sheetMetalVerificationSnapshotCache = new SheetMetalVerificationSnapshotCache
                    {
                        SourceRevision = CloneSheetMetalVerificationRevision(state.DocumentRevision),
                        FileBytes = fileBytes
                    };
                }

                int openErrors = 0;
                int openWarnings = 0;
                // This is non-empty because of the earlier configuration check; the null fallback
                // only guards the call.
                string configurationName = state.DocumentRevision.ConfigurationName ?? "";
                // Opening is silent, and any open warning is treated as a failure, just as the
                // save warnings are.
                isolatedModel = sw.OpenDoc6(isolatedPath, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, configurationName, ref openErrors, ref openWarnings);
                WriteSheetMetalVerificationRevisionTrace("after_open_copy", sw, originalModel, state.DocumentRevision);
                if (isolatedModel == null || openErrors != 0 || openWarnings != 0)
                {
                    error = "SolidWorks no pudo abrir la copia aislada (errores=" + openErrors.ToString(CultureInfo.InvariantCulture)
                        + ", advertencias=" + openWarnings.ToString(CultureInfo.InvariantCulture) + ").";
                    // isolatedModel may be non-null here, so cleanup tries to close it by path
                    // before deleting the file.
                    error += CleanupAfterFailure(isolatedModel, isolatedPath);
                    isolatedPath = "";
                    isolatedModel = null;
                    return false;
                }

                // This confirms the session actually opened the temporary path, as a part of the
                // original's type, in the requested configuration.
                CadDocumentRevisionToken isolatedRevision = CadDocumentRevisionToken.Capture(isolatedModel);
                if (!MatchesSheetMetalVerificationCopy(isolatedRevision, state.DocumentRevision, isolatedPath))
                {
                    error = "SolidWorks no abrio la ruta, el tipo y la configuracion esperados para la copia de verificacion (revision disponible=" + isolatedRevision.Available.ToString()
                        + ", ruta esperada='" + isolatedPath + "', ruta actual='" + isolatedRevision.DocumentPath
                        + "', tipo esperado=" + state.DocumentRevision.DocumentType.ToString(CultureInfo.InvariantCulture)
                        + ", tipo actual=" + isolatedRevision.DocumentType.ToString(CultureInfo.InvariantCulture)
                        + ", configuracion esperada='" + configurationName + "', configuracion actual='" + isolatedRevision.ConfigurationName + "').";
                    error += CleanupAfterFailure(isolatedModel, isolatedPath);
                    isolatedModel = null;
                    isolatedPath = "";
                    return false;
                }

                // A reused snapshot is discarded after one successful use. The next call makes a
                // fresh copy through the file-copy or SaveAs branch and caches again.
                if (reuseSnapshot)
                {
                    _sheetMetalVerificationSnapshotCache = null;
                }
                return true;
            }
            catch (Exception ex)
            {
                // The exception message is kept, and cleanup works with whatever model and path
                // exist at that moment.
                error = "No se pudo preparar la copia aislada de verificacion: " + ex.Message;
                error += CleanupAfterFailure(isolatedModel, isolatedPath);
                isolatedModel = null;
                isolatedPath = "";
                return false;
            }
        }

        /// <summary>
        /// Forces the next verification copy to be made from the document or its file rather than
        /// from memory.
        /// </summary>
        internal void ClearSheetMetalVerificationSnapshotCache()
        {
            _sheetMetalVerificationSnapshotCache = null;
        }

        /// <summary>
        /// With no cache there is nothing to reuse. Otherwise reuse depends on IsSameAs between the
        /// cached and current revisions.
        /// </summary>
        internal static bool CanReuseSheetMetalVerificationSnapshot(CadDocumentRevisionToken cachedRevision, CadDocumentRevisionToken currentRevision)
        {
            return cachedRevision != null && cachedRevision.IsSameAs(currentRevision);
        }

        /// <summary>
        /// Null string fields become empty strings in the clone, while Available, UpdateStamp and
        /// DocumentType are copied as they are.
        /// </summary>
        private static CadDocumentRevisionToken CloneSheetMetalVerificationRevision(CadDocumentRevisionToken source)
        {
            if (source == null)
            {
                return null;
            }
            return new CadDocumentRevisionToken
            {
                Available = source.Available,
                UpdateStamp = source.UpdateStamp,
                DocumentTitle = source.DocumentTitle ?? "",
                DocumentPath = source.DocumentPath ?? "",
                DocumentType = source.DocumentType,
                ConfigurationName = source.ConfigurationName ?? ""
            };
        }

        /// <summary>
        /// Both tokens must be available and carry a configuration name. Type must match exactly,
        /// while configuration names are compared ignoring case.
        /// </summary>
        internal static bool MatchesSheetMetalVerificationCopy(CadDocumentRevisionToken isolatedRevision, CadDocumentRevisionToken sourceRevision, string isolatedPath)
        {
            if (isolatedRevision == null || !isolatedRevision.Available
                || sourceRevision == null || !sourceRevision.Available
                || string.IsNullOrWhiteSpace(isolatedRevision.ConfigurationName)
                || string.IsNullOrWhiteSpace(sourceRevision.ConfigurationName))
            {
                return false;
            }
            return isolatedRevision.DocumentType == sourceRevision.DocumentType
                && string.Equals(isolatedRevision.ConfigurationName, sourceRevision.ConfigurationName, StringComparison.OrdinalIgnoreCase)
                && MatchesSheetMetalVerificationCopyPath(isolatedRevision, isolatedPath);
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath and compared ignoring case, so relative forms
        /// of the same path still match.
        /// </summary>
        internal static bool MatchesSheetMetalVerificationCopyPath(CadDocumentRevisionToken isolatedRevision, string isolatedPath)
        {
            if (isolatedRevision == null || !isolatedRevision.Available
                || string.IsNullOrWhiteSpace(isolatedPath)
                || string.IsNullOrWhiteSpace(isolatedRevision.DocumentPath))
            {
                return false;
            }
            try
            {
                return string.Equals(Path.GetFullPath(isolatedRevision.DocumentPath), Path.GetFullPath(isolatedPath), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A path that GetFullPath rejects throws, and is treated as no match instead.
                return false;
            }
        }

        // Reactiva el documento original sin reconstruirlo
        private static bool TryRestoreSheetMetalVerificationSource(SldWorks sw, CadSessionState originalState, out string error)
        {
            // A title is required because reactivation is done by document title.
            error = "";
            if (sw == null || originalState == null || originalState.DocumentRevision == null
                || !originalState.DocumentRevision.Available
                || string.IsNullOrWhiteSpace(originalState.DocumentTitle))
            {
                error = "no existe identidad nativa suficiente para restaurar el documento original";
                return false;
            }
            try
            {
                // If the original is already active, no activation call is made, which avoids any
                // side effect of activating it.
                ModelDoc2 activeModel = sw.ActiveDoc as ModelDoc2;
                if (!MatchesSheetMetalVerificationSource(activeModel, originalState))
                {
                    int activationErrors = 0;
                    // Activation asks SolidWorks not to rebuild, and any non-zero activation error
                    // counts as a failure.
                    activeModel = sw.ActivateDoc3(originalState.DocumentTitle, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activationErrors) as ModelDoc2;
                    if (activeModel == null || activationErrors != 0)
                    {
                        error = "SolidWorks no reactivo el documento original sin reconstruirlo";
                        return false;
                    }
                }
                // The identity is checked again, because the title lookup could return a different
                // document than the one recorded.
                if (!MatchesSheetMetalVerificationSource(activeModel, originalState))
                {
                    error = "el documento reactivado no coincide con la ruta, tipo o configuracion original";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "no se pudo restaurar el documento original: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Logs the expected revision beside the current revisions of the original and the active
        /// document for one named stage.
        /// </summary>
        private static void WriteSheetMetalVerificationRevisionTrace(string stage, SldWorks sw, ModelDoc2 originalModel, CadDocumentRevisionToken expectedRevision)
        {
            ModelDoc2 activeModel = null;
            string activeDocumentError = "";
            try
            {
                // ActiveDoc is read inside a try, so a failure is recorded as text in the trace
                // instead of interrupting the verification.
                activeModel = sw == null ? null : sw.ActiveDoc as ModelDoc2;
            }
            catch (Exception ex)
            {
                activeDocumentError = ex.Message;
            }
            CadAgentDiagnostics.Write("sheet_metal.verification_revision_trace", new
            {
                stage = stage,
                expected_revision = expectedRevision,
                original_revision = CadDocumentRevisionToken.Capture(originalModel),
                active_revision = CadDocumentRevisionToken.Capture(activeModel),
                active_document_error = activeDocumentError
            });
        }

        /// <summary>
        /// A candidate matches only if its type, title, path and configuration all equal the
        /// recorded ones. Text is compared ignoring case, and null is treated as empty.
        /// </summary>
        private static bool MatchesSheetMetalVerificationSource(ModelDoc2 candidate, CadSessionState originalState)
        {
            if (candidate == null || originalState == null || originalState.DocumentRevision == null || !originalState.DocumentRevision.Available)
            {
                return false;
            }
            CadDocumentRevisionToken expected = originalState.DocumentRevision;
            CadDocumentRevisionToken actual = CadDocumentRevisionToken.Capture(candidate);
            return actual.Available
                && actual.DocumentType == expected.DocumentType
                && string.Equals(actual.DocumentTitle ?? "", expected.DocumentTitle ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.DocumentPath ?? "", expected.DocumentPath ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.ConfigurationName ?? "", expected.ConfigurationName ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each step runs even if an earlier one failed, and all messages are joined with "; ". The
        /// original is reactivated before the close and again after it, in case closing the copy
        /// changed which document is active. The file is deleted last, after the copy is closed.
        /// </summary>
        private static bool TryCleanupFailedSheetMetalVerificationCopy(SldWorks sw, CadSessionState originalState, ModelDoc2 isolatedModel, string isolatedPath, out string error)
        {
            List<string> problems = new List<string>();
            string restoreBeforeError;
            if (!TryRestoreSheetMetalVerificationSource(sw, originalState, out restoreBeforeError)) problems.Add(restoreBeforeError);
            string closeError;
            if (!TryCloseVerifiedSheetMetalVerificationCopy(sw, isolatedModel, isolatedPath, out closeError)) problems.Add(closeError);
            string restoreAfterError;
            if (!TryRestoreSheetMetalVerificationSource(sw, originalState, out restoreAfterError)) problems.Add(restoreAfterError);
            string deleteError;
            if (!TryDeleteSheetMetalVerificationCopy(isolatedPath, out deleteError)) problems.Add(deleteError);
            error = string.Join("; ", problems);
            // Success means no step reported a problem.
            return problems.Count == 0;
        }

        /// <summary>
        /// This uses the same four-step sequence as the failure cleanup, for the normal end of a
        /// verification.
        /// </summary>
        private static bool TryCloseSheetMetalVerificationCopy(SldWorks sw, ModelDoc2 isolatedModel, string isolatedPath, CadSessionState originalState, out string error)
        {
            error = "";
            List<string> problems = new List<string>();
            string restoreBeforeError;
            if (!TryRestoreSheetMetalVerificationSource(sw, originalState, out restoreBeforeError)) problems.Add(restoreBeforeError);
            string closeError;
            if (!TryCloseVerifiedSheetMetalVerificationCopy(sw, isolatedModel, isolatedPath, out closeError)) problems.Add(closeError);
            string restoreAfterError;
            if (!TryRestoreSheetMetalVerificationSource(sw, originalState, out restoreAfterError)) problems.Add(restoreAfterError);
            string deleteError;
            if (!TryDeleteSheetMetalVerificationCopy(isolatedPath, out deleteError)) problems.Add(deleteError);
            error = string.Join("; ", problems);
            return problems.Count == 0;
        }

        // Cierra la copia solo si su ruta coincide con la ruta temporal de verificacion
        private static bool TryCloseVerifiedSheetMetalVerificationCopy(SldWorks sw, ModelDoc2 isolatedModel, string isolatedPath, out string error)
        {
            error = "";
            // With no opened model there is nothing to close. Returning true lets cleanup continue
            // to the restore and delete steps.
            if (isolatedModel == null)
            {
                return true;
            }
            if (sw == null)
            {
                error = "no existe una sesion para cerrar la copia de verificacion";
                return false;
            }
            CadDocumentRevisionToken isolatedRevision = CadDocumentRevisionToken.Capture(isolatedModel);
            // The document is only closed if its path is the temporary path, so a mix-up can never
            // close the user's own document.
            if (!MatchesSheetMetalVerificationCopyPath(isolatedRevision, isolatedPath))
            {
                error = "se rechazo cerrar un documento que no coincide con la ruta temporal de verificacion";
                return false;
            }
            // CloseDoc works by title, so a copy without a title cannot be closed.
            if (string.IsNullOrWhiteSpace(isolatedRevision.DocumentTitle))
            {
                error = "la copia de verificacion no tiene un titulo nativo para cerrarla";
                return false;
            }
            try
            {
                sw.CloseDoc(isolatedRevision.DocumentTitle);
                return true;
            }
            catch (Exception ex)
            {
                error = "no se pudo cerrar la copia de verificacion: " + ex.Message;
                return false;
            }
        }

        // Borra la copia temporal solo dentro del directorio de verificacion
        private static bool TryDeleteSheetMetalVerificationCopy(string path, out string error)
        {
            error = "";
            // An empty path means no file was created, so there is nothing to delete.
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }
            try
            {
                // The folder is rebuilt the same way it was when the copy was created, then
                // normalised for the prefix test.
                string verificationFolder = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlredexTools", "Agent", "Verification"));
                string fullPath = Path.GetFullPath(path);
                // The trailing separator stops a sibling folder from matching. For example, a file
                // in "...\Verification2\" fails the prefix "...\Verification\".
                string folderPrefix = verificationFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar.ToString();
                // Only .SLDPRT files directly or deeper under the verification folder may be
                // deleted.
                if (!fullPath.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Path.GetExtension(fullPath), ".SLDPRT", StringComparison.OrdinalIgnoreCase))
                {
                    error = "se rechazo una ruta temporal fuera del directorio de verificacion";
                    return false;
                }
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
                // The existence check is repeated so a delete that did not take effect is reported
                // rather than assumed.
                if (File.Exists(fullPath))
                {
                    error = "la copia temporal continua en disco";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "no se pudo eliminar la copia temporal: " + ex.Message;
                return false;
            }
        }
    }
}
