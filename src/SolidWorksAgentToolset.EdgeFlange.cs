/*
 * Builds a native SolidWorks sheet-metal edge flange over one or more contour edges, audits the
 * finished feature against the requested values, and finds the common planar face those edges lie
 * on. CreateNativeSheetMetalEdgeFlangeFeature draws one profile sketch per edge, then hands all
 * edges and sketches to a single feature definition, with a direct-insert call as fallback and a
 * later edit to apply the corner gap. Edges are looked up again from their geometry signatures and
 * persistent references at each step, because adding sketches changes the model.
 * TryAuditEdgeFlangeFeature reads the built feature back and compares it field by field, and
 * TryCaptureEdgeSupportPlane supplies the support plane it records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        private static Feature CreateNativeSheetMetalEdgeFlangeFeature(ModelDoc2 model,
            FeatureManager featureManager,
            IList<Edge> edges,
            IList<EdgeGeometrySignature> edgeSignatures,
            IList<byte[]> persistentEdgeReferences,
            double flangeLength,
            double sheetThickness,
            double bendAngle,
            bool reverse,
            bool useDefaultBendRadius,
            double bendRadius,
            double gap,
            string positionName,
            int dimensionOriginType,
            bool trimSideBends,
            out string error)
        {
            error = "";
            // The three edge lists are parallel and matched by index, so they must all be non-null
            // and the same non-zero length before any sketching starts.
            if (model == null || featureManager == null || edges == null || edges.Count == 0 ||
                edgeSignatures == null || edgeSignatures.Count != edges.Count || persistentEdgeReferences == null ||
                persistentEdgeReferences.Count != edges.Count)
            {
                error = "Falta el documento, FeatureManager o una arista del contorno.";
                return null;
            }

            int positionType = EdgeFlangePositionTypeFromName(positionName);
            // bendAngle is taken as radians: it is converted to degrees only for the length
            // helpers and is passed to SolidWorks unchanged, so π/2 becomes 90 here. The native
            // offset is computed once and shared by every edge.
            double nativeOffset = ComputeEdgeFlangeNativeOffsetDistance(flangeLength,
                sheetThickness, bendAngle * 180.0 / Math.PI, dimensionOriginType, positionType);
            List<Edge> selectedEdges = new List<Edge>();
            List<Sketch> profileSketches = new List<Sketch>();
            IEdgeFlangeFeatureData definition;
            int defineResult;
            Feature edgeFlange;

            for (int index = 0; index < edges.Count; index++)
            {
                // Each edge gets its own profile length, because the index is passed to the
                // helper. A length at or below 1e-7 m aborts the whole build before anything is
                // drawn for that edge.
                double profileLength = ComputeEdgeFlangeProfileLength(flangeLength,
                    sheetThickness, bendAngle * 180.0 / Math.PI, dimensionOriginType,
                    positionType, index);
                if (profileLength <= 1e-7)
                {
                    error = "La longitud solicitada es demasiado pequena para la referencia virtual exterior y el espesor de la chapa.";
                    return null;
                }

                // The edge is fetched again from its signature and persistent reference instead of
                // being taken from edges, since sketches added in earlier iterations change the
                // model. This first lookup passes no hint edge.
                Edge sourceEdge = ResolveStableEdge(model, edgeSignatures[index],
                    persistentEdgeReferences[index], null);
                if (sourceEdge == null)
                {
                    error = "SolidWorks no pudo volver a localizar la arista " +
                        (index + 1).ToString(CultureInfo.InvariantCulture) + " de " +
                        edges.Count.ToString(CultureInfo.InvariantCulture) + " " +
                        FormatEdgeSignature(edgeSignatures[index]) + ".";
                    return null;
                }

                // Selection is cleared so that nothing left over from the previous iteration is
                // picked up when the edge-flange sketch plane is inserted.
                model.ClearSelection2(true);
                Feature profilePlane = model.InsertSketchForEdgeFlange(sourceEdge,
                    bendAngle, reverse) as Feature;
                // The inserted plane feature has to be selected for EditSketch to open a sketch on
                // it.
                if (profilePlane == null || !profilePlane.Select2(false, 0))
                {
                    error = "SolidWorks no pudo preparar el croquis de la pestana para la arista " +
                        (index + 1).ToString(CultureInfo.InvariantCulture) + " de " +
                        edges.Count.ToString(CultureInfo.InvariantCulture) + " " +
                        FormatEdgeSignature(edgeSignatures[index]) + ".";
                    return null;
                }

                model.EditSketch();
                Sketch profileSketch = model.GetActiveSketch2() as Sketch;
                if (profileSketch == null)
                {
                    error = "SolidWorks no activo el croquis de perfil de la pestana " +
                        (index + 1).ToString(CultureInfo.InvariantCulture) + ".";
                    return null;
                }

                // With the sketch now open, the edge is resolved once more, using the earlier
                // result as a hint. Selecting it and calling SketchUseEdge then projects the edge
                // into the profile, which TryCompleteEdgeFlangeProfile builds on.
                Edge profiledEdge = ResolveStableEdge(model, edgeSignatures[index],
                    persistentEdgeReferences[index], sourceEdge);
                Entity profiledEntity = profiledEdge as Entity;
                SketchManager sketchManager = model.SketchManager;
                if (profiledEntity == null || !profiledEntity.Select4(false, null) ||
                    sketchManager == null || !sketchManager.SketchUseEdge(false))
                {
                    error = "SolidWorks no pudo proyectar la arista " +
                        (index + 1).ToString(CultureInfo.InvariantCulture) +
                        " en el perfil de la pestana.";
                    return null;
                }

                string profileError;
                if (!TryCompleteEdgeFlangeProfile(sketchManager, profileSketch,
                    profileLength, out profileError))
                {
                    error = "Perfil " + (index + 1).ToString(CultureInfo.InvariantCulture) + ": " + profileError;
                    return null;
                }
                // InsertSketch2(true) toggles the open sketch closed. If a sketch is still active
                // afterwards, the next iteration would draw inside it, so that case is treated as
                // a failure.
                model.InsertSketch2(true);
                if (model.GetActiveSketch2() != null)
                {
                    error = "SolidWorks no pudo cerrar el croquis de perfil de la pestana " +
                        (index + 1).ToString(CultureInfo.InvariantCulture) + ".";
                    return null;
                }

                profileSketches.Add(profileSketch);
            }

            // After all sketches exist, every edge is resolved one final time, with the caller's
            // edges as hints. Any edge that cannot be found shortens the list, and the count check
            // below then rejects the build, keeping edges and sketches paired by position.
            selectedEdges.AddRange(ResolveStableEdges(model, edgeSignatures,
                persistentEdgeReferences, edges));
            if (selectedEdges.Count != profileSketches.Count)
            {
                error = "SolidWorks no pudo volver a localizar todas las aristas al asociarlas con sus perfiles.";
                return null;
            }

            definition = featureManager.CreateDefinition(37) as IEdgeFlangeFeatureData;
            if (definition == null)
            {
                error = "SolidWorks no devolvio la definicion nativa de pestana de borde.";
                return null;
            }

            // AddEdges pairs each edge with the sketch at the same array position. Any non-zero
            // result is returned to the caller inside the error message.
            defineResult = definition.AddEdges(selectedEdges.ToArray(), profileSketches.ToArray());
            if (defineResult != 0)
            {
                error = "SolidWorks rechazo la arista. Codigo swEdgeFlangeError_e: " +
                    defineResult.ToString(CultureInfo.InvariantCulture) + ".";
                return null;
            }

            // A custom bend radius is written only when the default radius is not used. The gap is
            // set only when it is positive, which leaves the definition's own value in place
            // otherwise.
            definition.UseDefaultBendRadius = useDefaultBendRadius;
            if (!useDefaultBendRadius) definition.BendRadius = bendRadius;
            definition.BendAngle = bendAngle;
            definition.LockAngle = true;
            definition.OffsetType = 1;
            definition.OffsetDistance = nativeOffset;
            definition.ReverseOffset = reverse;
            definition.OffsetDimType = dimensionOriginType;
            definition.PositionType = positionType;
            definition.UsePositionOffset = false;
            definition.UsePositionTrimSideBends = trimSideBends;
            definition.UseDefaultBendAllowance = true;
            definition.UseDefaultBendRelief = true;
            if (gap > 0.0) definition.GapDistance = gap;

            // When CreateFeature returns null, InsertSheetMetalEdgeFlange2 is tried with an
            // options mask built from 128 plus flags. For example, default radius plus trim side
            // bends without reverse gives 128 | 1 | 32 = 161. This call takes no gap argument, so
            // the gap is applied afterwards.
            edgeFlange = featureManager.CreateFeature(definition);
            if (edgeFlange == null)
            {
                int options = 128;
                if (useDefaultBendRadius) options |= 1;
                if (reverse) options |= 2;
                if (trimSideBends) options |= 32;
                edgeFlange = featureManager.InsertSheetMetalEdgeFlange2(
                    selectedEdges.Cast<object>().ToArray(),
                    profileSketches.Cast<object>().ToArray(),
                    options,
                    bendAngle,
                    useDefaultBendRadius ? 0.0 : bendRadius,
                    positionType,
                    nativeOffset,
                    4,
                    0.0,
                    0.0,
                    0.0,
                    dimensionOriginType,
                    null) as Feature;
            }
            if (edgeFlange == null)
            {
                error = "SolidWorks no pudo crear la feature nativa.";
                return null;
            }

            // The gap is written again through ModifyDefinition on the finished feature, whichever
            // of the two creation paths succeeded. When the gap is rejected, the error says the
            // flange was created but the method still returns null.
            if (gap > 0.0)
            {
                IEdgeFlangeFeatureData cornerData = edgeFlange.GetDefinition() as IEdgeFlangeFeatureData;
                bool cornerDataLocked = false;
                try
                {
                    // AccessSelections must succeed before the definition is edited. The flag
                    // records that it did, so the finally block releases access only when it was
                    // actually taken.
                    cornerDataLocked = cornerData != null && cornerData.AccessSelections(model, null);
                    if (!cornerDataLocked)
                    {
                        error = "SolidWorks creo la pestana, pero no permitio aplicar el gap solicitado.";
                        return null;
                    }

                    cornerData.GapDistance = gap;
                    if (!edgeFlange.ModifyDefinition(cornerData, model, null))
                    {
                        error = "SolidWorks creo la pestana, pero rechazo el gap solicitado.";
                        return null;
                    }
                }
                finally
                {
                    if (cornerDataLocked)
                    {
                        // Exceptions from the release are swallowed so they cannot replace the
                        // result or error already set in the try block.
                        try { cornerData.ReleaseSelectionAccess(); }
                        catch { }
                    }
                }
            }
            return edgeFlange;
        }

        /// <summary>
        /// Validates a built flange by reading back its native definition. The audit object is
        /// filled in before any comparison, so a caller that gets false after a mismatch still
        /// receives the values SolidWorks actually kept.
        /// </summary>
        private static bool TryAuditEdgeFlangeFeature(ModelDoc2 model,
            Feature feature,
            double expectedLength,
            double sheetThickness,
            double angleDegrees,
            int expectedDimensionOriginType,
            int expectedPositionType,
            double expectedGap,
            int expectedEdgeCount,
            bool expectedTrimSideBends,
            out EdgeFlangeAudit audit,
            out string error)
        {
            audit = null;
            error = "";
            if (model == null || feature == null)
            {
                error = "No existe una feature de pestana que se pueda auditar.";
                return false;
            }

            bool warning = false;
            int errorCode;
            try
            {
                errorCode = feature.GetErrorCode2(out warning);
            }
            catch (Exception ex)
            {
                error = "SolidWorks no permitio leer el estado de reconstruccion: " + ex.Message;
                return false;
            }
            // A rebuild warning fails the audit even when the error code reports no error.
            if (errorCode != (int)swFeatureError_e.swFeatureErrorNone || warning)
            {
                error = "SolidWorks marco la feature con codigo " +
                    errorCode.ToString(CultureInfo.InvariantCulture) +
                    (warning ? " y una advertencia activa (posible auto-interseccion o alivio invalido)." : ".");
                return false;
            }

            IEdgeFlangeFeatureData data = feature.GetDefinition() as IEdgeFlangeFeatureData;
            if (data == null)
            {
                error = "La feature creada no expone una definicion nativa de pestana de borde.";
                return false;
            }
            bool definitionLocked = false;
            try
            {
                // Selection access must be granted before the edges and other fields can be read,
                // and the finally block below releases it on every path once it is held.
                definitionLocked = data.AccessSelections(model, null);
                if (!definitionLocked)
                {
                    error = "SolidWorks no permitio inspeccionar la definicion final de la pestana.";
                    return false;
                }

                audit = new EdgeFlangeAudit
                {
                    ErrorCode = errorCode,
                    HasWarning = warning,
                    EdgeCount = data.GetEdgeCount(),
                    FlangeLength = data.OffsetDistance,
                    DimensionOriginType = data.OffsetDimType,
                    CornerGap = data.GapDistance,
                    TrimsSideBends = data.UsePositionTrimSideBends,
                    BendAngle = data.BendAngle,
                    BendRadius = data.BendRadius,
                    PositionType = data.PositionType,
                    ReverseOffset = data.ReverseOffset,
                    UsesDefaultBendRadius = data.UseDefaultBendRadius,
                    UsesDefaultBendAllowance = data.UseDefaultBendAllowance
                };
                List<Edge> rawEdges = new List<Edge>();
                // Edges may come back either as an array or as a single Edge object, so both forms
                // are collected. Signatures that cannot be captured are dropped.
                object dataEdges = data.Edges;
                Array dataEdgeArray = dataEdges as Array;
                if (dataEdgeArray != null) rawEdges.AddRange(dataEdgeArray.Cast<object>().OfType<Edge>());
                else
                {
                    Edge dataEdge = dataEdges as Edge;
                    if (dataEdge != null) rawEdges.Add(dataEdge);
                }
                audit.EdgeSignatures = rawEdges.Select(CaptureEdgeGeometrySignature)
                    .Where(signature => signature != null).ToList();
                string planeError;
                double[] supportPlaneOrigin;
                double[] supportPlaneNormal;
                // The support plane is optional here: if no common plane is found, the origin and
                // normal stay unset and the audit continues.
                if (TryCaptureEdgeSupportPlane(rawEdges, out supportPlaneOrigin,
                    out supportPlaneNormal, out planeError))
                {
                    audit.SupportPlaneOrigin = supportPlaneOrigin;
                    audit.SupportPlaneNormal = supportPlaneNormal;
                }
                // The length tolerance is relative to the requested length, with a floor of 1e-7
                // m. A 0.05 m flange gets max(1e-7, 5e-8) = 1e-7, and a 0.5 m flange gets 5e-7.
                double tolerance = Math.Max(1e-7, expectedLength * 1e-6);
                if (audit.EdgeCount != expectedEdgeCount)
                {
                    error = "La feature final consume " + audit.EdgeCount.ToString(CultureInfo.InvariantCulture) +
                        " aristas, pero se solicitaron " + expectedEdgeCount.ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }
                double expectedNativeOffset = ComputeEdgeFlangeNativeOffsetDistance(
                    expectedLength, sheetThickness, angleDegrees,
                    expectedDimensionOriginType, expectedPositionType);
                bool directLengthMatches = Math.Abs(audit.FlangeLength - expectedLength) <= tolerance;
                // The stored offset may equal either the requested length or its native
                // outer-reference form. The native match counts only when the two values differ by
                // more than the tolerance, so NativeLengthNormalized is true only when the
                // distinction matters.
                bool nativeLengthMatches = Math.Abs(expectedNativeOffset - expectedLength) > tolerance &&
                    Math.Abs(audit.FlangeLength - expectedNativeOffset) <= tolerance;
                audit.NativeLengthNormalized = nativeLengthMatches;
                if (!directLengthMatches && !nativeLengthMatches)
                {
                    error = "La longitud final de la pestana es " +
                        audit.FlangeLength.ToString("R", CultureInfo.InvariantCulture) +
                        " m; se esperaba la cota solicitada " +
                        expectedLength.ToString("R", CultureInfo.InvariantCulture) +
                        " m o su representacion nativa exterior " +
                        expectedNativeOffset.ToString("R", CultureInfo.InvariantCulture) + " m.";
                    return false;
                }
                if (audit.DimensionOriginType != expectedDimensionOriginType)
                {
                    error = "SolidWorks no conservo el origen de cota solicitado para la pestana.";
                    return false;
                }
                if (audit.PositionType != expectedPositionType)
                {
                    error = "SolidWorks no conservo la posicion de material solicitada para la pestana.";
                    return false;
                }
                // The expected angle is given in degrees and compared in radians within 1e-6, so
                // 90 must read back as about 1.5707963.
                double expectedAngle = angleDegrees * Math.PI / 180.0;
                if (Math.Abs(audit.BendAngle - expectedAngle) > 1e-6)
                {
                    error = "El angulo nativo de la pestana no coincide con el solicitado.";
                    return false;
                }
                // Gap checks run only when a positive gap was requested. The tolerance is
                // max(1e-7, gap × 1e-5), so a 0.0002 m gap must match within 1e-7 m.
                if (expectedGap > 0.0 && audit.CornerGap <= 0.0)
                {
                    error = "SolidWorks no conservo el alivio positivo requerido en las esquinas.";
                    return false;
                }
                if (expectedGap > 0.0 && Math.Abs(audit.CornerGap - expectedGap) >
                    Math.Max(1e-7, expectedGap * 1e-5))
                {
                    error = "El gap real de esquina no coincide con el valor calculado o solicitado.";
                    return false;
                }
                // Only a requested trim is enforced: a feature that trims side bends when this was
                // not asked for still passes.
                if (expectedTrimSideBends && !audit.TrimsSideBends)
                {
                    error = "SolidWorks no conservo el recorte de pliegues laterales requerido.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "No se pudo validar la definicion final de la pestana: " + ex.Message;
                return false;
            }
            finally
            {
                if (definitionLocked)
                {
                    try { data.ReleaseSelectionAccess(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Chooses the largest planar face adjacent to any of the edges as the support plane, then
        /// requires both endpoints of every edge to lie on that plane.
        /// </summary>
        private static bool TryCaptureEdgeSupportPlane(IEnumerable<Edge> edges,
            out double[] origin, out double[] normal, out string error)
        {
            origin = null;
            normal = null;
            error = "";
            double largestArea = 0.0;
            // Null or empty input produces no candidate face, so the finite-point check below
            // fails and false is returned.
            foreach (Edge edge in edges ?? Enumerable.Empty<Edge>())
            {
                object[] adjacentFaces = null;
                // A null edge, or one whose adjacent-face query throws, simply contributes no
                // faces.
                try { adjacentFaces = edge == null ? null :
                    edge.GetTwoAdjacentFaces2() as object[]; }
                catch { }
                foreach (object faceObject in adjacentFaces ?? new object[0])
                {
                    Face2 face = faceObject as Face2;
                    double[] faceOrigin;
                    double[] faceNormal;
                    if (!TryGetPlanarFaceFrame(face, out faceOrigin, out faceNormal))
                    {
                        continue;
                    }
                    double area = 0.0;
                    // If reading the area throws, the area stays 0 and the face can never win,
                    // because the comparison is strict. For the same reason, of two faces with
                    // equal area the first one seen is kept.
                    try { area = Math.Abs(face.GetArea()); }
                    catch { }
                    if (area <= largestArea)
                    {
                        continue;
                    }
                    largestArea = area;
                    origin = faceOrigin;
                    normal = faceNormal;
                }
            }
            if (!IsFinitePoint(origin) || !IsFinitePoint(normal) || largestArea <= 0.0)
            {
                error = "No se pudo identificar el plano soporte comun de las aristas seleccionadas.";
                return false;
            }

            // Each endpoint's distance along the chosen normal from the plane origin must stay
            // within 2.5e-6. With origin (0,0,0) and normal (0,0,1), an endpoint at z = 1e-6
            // passes and one at z = 3e-6 fails. Only the start and end points are tested.
            double tolerance = 2.5e-6;
            foreach (Edge edge in edges ?? Enumerable.Empty<Edge>())
            {
                EdgeGeometrySignature signature = CaptureEdgeGeometrySignature(edge);
                // An edge whose signature or endpoints cannot be measured fails the whole check,
                // not just that edge.
                if (signature == null || !IsFinitePoint(signature.Start) || !IsFinitePoint(signature.End))
                {
                    error = "No se pudo medir una de las aristas del contorno antes de plegarla.";
                    return false;
                }
                double startDistance = Math.Abs(Dot(SubtractPoints(signature.Start, origin), normal));
                double endDistance = Math.Abs(Dot(SubtractPoints(signature.End, origin), normal));
                if (startDistance > tolerance || endDistance > tolerance)
                {
                    error = "Las aristas seleccionadas no pertenecen a un mismo plano soporte verificable.";
                    return false;
                }
            }
            return true;
        }
    }
}
