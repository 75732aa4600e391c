/*
 * Audits a SolidWorks sheet-metal part that is meant to be a rectangular folded container, in both
 * its folded state and its flat pattern, and reports the first failure as a Spanish message
 * through an out string. The folded audit rebuilds the model and checks the sheet-metal snapshot,
 * active feature errors, and single-body integrity and extents. It then checks for exactly one
 * matching edge flange, its perimeter and wall geometry, and which features own the faces. The
 * flat-pattern audit temporarily unsuppresses the Flat-Pattern feature, runs its checks, and
 * resuppresses and rebuilds in a finally block so the folded state is restored. Both audits share
 * the single-solid-body check, and each helper returns false with error set.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Runs a fail-fast chain of checks: the first failing check sets error and returns false,
        /// and audit is assigned only after every check has passed. Lengths are in meters, as the
        /// millimetre messages multiply them by 1000. Footprint and height use dimensionTolerance,
        /// while thickness and bend radius use parameterTolerance.
        /// </summary>
        private static bool TryAuditFoldedSheetMetalContainer(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            string plane,
            double outerWidth,
            double outerDepth,
            double wallHeight,
            double thickness,
            double bendRadius,
            bool hasExpectedKFactor,
            double expectedKFactor,
            int wallCount,
            double angleDegrees,
            int dimensionOriginType,
            int positionType,
            double expectedCornerGap,
            double dimensionTolerance,
            double parameterTolerance,
            out SheetMetalContainerFoldedAudit audit,
            out string error)
        {
            // Setting both outs first means every early return leaves audit null and error holding
            // the reason for that return.
            audit = null;
            error = "";
            // El modelo debe reconstruirse antes de leer la geometría de las paredes.
            if (model == null || !model.EditRebuild3())
            {
                error = "SolidWorks no pudo reconstruir el estado plegado.";
                return false;
            }

            // The snapshot is read after the rebuild so it describes the current state. The part
            // must be native sheet metal with a Flat-Pattern and must not be flattened, because
            // the following extents are read as folded geometry.
            SheetMetalSnapshot snapshot = CaptureSheetMetalSnapshot(model);
            if (!snapshot.IsSheetMetal || !snapshot.HasFlatPattern)
            {
                error = "El documento no contiene una definicion nativa de chapa y Flat-Pattern verificables.";
                return false;
            }
            if (snapshot.IsFlattened)
            {
                error = "El documento esta desplegado y no puede medirse como caja plegada.";
                return false;
            }
            // Absolute difference against the request: with thickness 0.002, an actual 0.00201 and
            // parameterTolerance 0.00005, the difference of 0.00001 passes.
            if (Math.Abs(snapshot.Thickness - thickness) > parameterTolerance)
            {
                error = "El espesor real no coincide con el solicitado.";
                return false;
            }
            if (Math.Abs(snapshot.BendRadius - bendRadius) > parameterTolerance)
            {
                error = "El radio interior real no coincide con el solicitado.";
                return false;
            }
            // The active bend allowance must be a verified K-factor type. The K value itself is
            // compared only when hasExpectedKFactor is set, and then against a fixed 0.000001
            // rather than parameterTolerance.
            if (!snapshot.HasVerifiedKFactor || snapshot.BendAllowanceType != (int)swBendAllowanceTypes_e.swBendAllowanceKFactor)
            {
                error = "La tolerancia de pliegue activa no acredita un factor K nativo.";
                return false;
            }
            if (hasExpectedKFactor && Math.Abs(snapshot.KFactor - expectedKFactor) > 0.000001)
            {
                error = "El factor K activo no coincide con el solicitado.";
                return false;
            }
            // Any unsuppressed sheet-metal feature that still carries an error code or a warning
            // stops the audit here, before any geometry is measured.
            if (!TryAuditActiveSheetMetalFeatureErrors(model, out error))
                return false;

            SolidBodyIntegrityAudit bodyAudit;
            // This yields the single checked solid body, with Spans ordered X, Y, Z that are
            // indexed below.
            if (!TryCaptureSingleSolidBodyIntegrity(model, out bodyAudit, out error))
                return false;

            string[] horizontalAxes;
            string normalAxis;
            // The plane name is resolved to two in-plane axis names and one normal axis name.
            // AxisIndex turns each name into an index into Spans, so width, depth and height are
            // each read from the matching world-axis extent.
            if (!TryResolveContainerAxes(plane, out horizontalAxes, out normalAxis, out error))
                return false;
            int xIndex = AxisIndex(horizontalAxes[0]);
            int yIndex = AxisIndex(horizontalAxes[1]);
            int zIndex = AxisIndex(normalAxis);
            // Footprint check: a measured X span of 0.2005 against outerWidth 0.2 with
            // dimensionTolerance 0.001 passes. On failure the message formats 0.2 as "200" mm.
            if (Math.Abs(bodyAudit.Spans[xIndex] - outerWidth) > dimensionTolerance ||
                Math.Abs(bodyAudit.Spans[yIndex] - outerDepth) > dimensionTolerance)
            {
                error = "La envolvente exterior de la base mide " +
                    (bodyAudit.Spans[xIndex] * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " x " +
                    (bodyAudit.Spans[yIndex] * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) +
                    " mm; se esperaban " + (outerWidth * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " x " +
                    (outerDepth * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " mm.";
                return false;
            }
            // The normal extent is compared directly with wallHeight with no thickness added, so
            // the whole folded body must measure wallHeight along the normal.
            double expectedNormalSpan = wallHeight;
            if (Math.Abs(bodyAudit.Spans[zIndex] - expectedNormalSpan) > dimensionTolerance)
            {
                error = "La extension normal plegada es " +
                    (bodyAudit.Spans[zIndex] * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) +
                    " mm; se esperaban " + (expectedNormalSpan * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " mm.";
                return false;
            }

            // Every feature, nested ones included, is probed for edge-flange data. A GetDefinition
            // failure counts as not a flange. Candidates that pass the flange contract are
            // collected, and only the most recent rejection reason is kept for the error text.
            var flangeCandidates = new List<Tuple<Feature, EdgeFlangeAudit>>();
            string flangeRejectionReason = "No existe una pestana de borde nativa.";
            foreach (Feature candidate in EnumerateFeaturesRecursive(model))
            {
                IEdgeFlangeFeatureData edgeFlangeData = null;
                try { edgeFlangeData = candidate.GetDefinition() as IEdgeFlangeFeatureData; } catch { }
                if (edgeFlangeData == null)
                    continue;

                EdgeFlangeAudit flangeAudit;
                string flangeReason;
                if (TryAuditEdgeFlangeFeature(
                        model,
                        candidate,
                        wallHeight,
                        thickness,
                        angleDegrees,
                        dimensionOriginType,
                        positionType,
                        expectedCornerGap,
                        wallCount,
                        true,
                        out flangeAudit,
                        out flangeReason))
                    flangeCandidates.Add(Tuple.Create(candidate, flangeAudit));
                else
                    flangeRejectionReason = flangeReason;
            }
            // Exactly one compatible flange is required. With none, the last rejection reason
            // explains why. With several, the container cannot be tied to a single perimeter
            // flange.
            if (flangeCandidates.Count != 1)
            {
                error = flangeCandidates.Count == 0
                    ? "No se encontro una unica pestana perimetral de cuatro aristas que cumpla el contrato: " + flangeRejectionReason
                    : "Existe mas de una pestana perimetral compatible y la caja es ambigua.";
                return false;
            }
            Feature edgeFlange = flangeCandidates[0].Item1;
            EdgeFlangeAudit flange = flangeCandidates[0].Item2;
            // These follow-up checks reject the chosen flange unless its corners keep a positive
            // gap with trimmed side bends, it has no reverse offset, and it uses both the global
            // bend allowance and the global bend radius.
            if (flange.CornerGap <= 0.0 || !flange.TrimsSideBends)
            {
                error = "Las esquinas no conservan gap positivo y recorte lateral verificables.";
                return false;
            }
            if (flange.ReverseOffset)
            {
                error = "La pestana perimetral invierte la direccion canonica de las paredes.";
                return false;
            }
            if (!flange.UsesDefaultBendAllowance)
            {
                error = "La pestana no usa la tolerancia de pliegue global certificada.";
                return false;
            }
            if (!flange.UsesDefaultBendRadius)
            {
                error = "La pestana no hereda el radio global de pliegue certificado.";
                return false;
            }
            // Because the flange must inherit the global radius, the effective radius taken here
            // is the snapshot's radius, and it is compared with the requested inner radius.
            double effectiveBendRadius = flange.UsesDefaultBendRadius ? snapshot.BendRadius : flange.BendRadius;
            if (Math.Abs(effectiveBendRadius - bendRadius) > parameterTolerance)
            {
                error = "El radio efectivo de las paredes no coincide con el radio interior solicitado.";
                return false;
            }
            // The flange must report one edge signature per wall and a finite support-plane origin
            // and normal, because the perimeter and wall checks below consume them.
            if (flange.EdgeSignatures == null || flange.EdgeSignatures.Count != wallCount ||
                !IsFinitePoint(flange.SupportPlaneOrigin) || !IsFinitePoint(flange.SupportPlaneNormal))
            {
                error = "La pestana no conserva cuatro aristas y un plano soporte medibles.";
                return false;
            }
            double[] perimeterEdgeLengths;
            // The flange edges must form a rectangle matching the outer width and depth on the
            // given plane. The measured edge lengths come back and are stored in the audit.
            if (!TryValidateRectangularContainerPerimeter(
                    flange.EdgeSignatures,
                    plane,
                    outerWidth,
                    outerDepth,
                    flange.SupportPlaneNormal,
                    dimensionTolerance,
                    out perimeterEdgeLengths,
                    out error))
            {
                return false;
            }
            EdgeFlangeGeometryAudit walls;
            // The walls are measured against the flange's own corner gap and support plane, as
            // read from the feature. The caller's expectedCornerGap was already applied in the
            // flange contract above.
            if (!TryAuditEdgeFlangeWallGeometry(
                    model,
                    edgeFlange,
                    flange.EdgeSignatures,
                    wallHeight,
                    angleDegrees,
                    thickness,
                    bendRadius,
                    flange.CornerGap,
                    dimensionOriginType,
                    positionType,
                    flange.SupportPlaneOrigin,
                    flange.SupportPlaneNormal,
                    out walls,
                    out error))
            {
                return false;
            }

            string[] ownerFeatures;
            string[] ownerTypes;
            // Face provenance runs last, after the geometry has passed. It requires every
            // face-producing active feature to belong to the flange, base or bend lineage.
            if (!TryAuditCanonicalSheetMetalContainerFaceProvenance(model, edgeFlange, out ownerFeatures, out ownerTypes, out error))
                return false;

            // Both validation flags are set to true because reaching this point means the
            // perimeter and provenance checks succeeded.
            audit = new SheetMetalContainerFoldedAudit
            {
                Snapshot = snapshot,
                Flange = flange,
                Walls = walls,
                Body = bodyAudit,
                InPlaneAxes = horizontalAxes,
                NormalAxis = normalAxis,
                ExpectedNormalSpan = expectedNormalSpan,
                FlangeFeatureName = edgeFlange.Name,
                RectangularLoopValidated = true,
                PerimeterEdgeLengths = perimeterEdgeLengths,
                FaceProvenanceValidated = true,
                FaceOwnerFeatures = ownerFeatures,
                FaceOwnerTypes = ownerTypes
            };
            return true;
        }

        /// <summary>
        /// Requires the part to start folded, with Flat-Pattern suppressed. The finally block
        /// always resuppresses the feature and rebuilds. stateRestored tells the caller whether
        /// that worked, and a restore failure takes priority over any audit failure in the message.
        /// </summary>
        private static bool TryAuditFlatPatternIntegrity(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            out FlatPatternIntegrityAudit audit,
            out bool stateRestored,
            out string error)
        {
            audit = null;
            stateRestored = false;
            error = "";
            Feature flatPatternFeature = FindFlatPatternFeature(model);
            if (flatPatternFeature == null)
            {
                error = "La caja no contiene una operacion Flat-Pattern nativa.";
                return false;
            }

            // If the initial state cannot be read, the method returns before anything changes.
            // stateRestored then stays false even though the model was not modified.
            bool initiallySuppressed;
            try { initiallySuppressed = flatPatternFeature.IsSuppressed(); }
            catch (Exception ex)
            {
                error = "SolidWorks no permitio leer el estado inicial de Flat-Pattern: " + ex.Message;
                return false;
            }
            // The finally block always suppresses Flat-Pattern again. Accepting only a model that
            // starts suppressed therefore means restoring returns it to its starting state.
            if (!initiallySuppressed)
            {
                error = "La caja debe estar plegada antes de iniciar la auditoria del patron plano.";
                return false;
            }
            var localAudit = new FlatPatternIntegrityAudit
            {
                FeatureName = flatPatternFeature.Name,
                InitiallySuppressed = initiallySuppressed
            };
            // Audit and restore failures are kept in separate strings so the finally block always
            // runs and both can appear in the final message.
            string auditError = "";
            string restoreError = "";
            try
            {
                // The return value of SetSuppression2 is not trusted on its own. nowSuppressed
                // holds the inverse of IsSuppressed, so it is true when the feature reads back as
                // active. A failed read leaves it false, which counts as not activated.
                bool activated = flatPatternFeature.SetSuppression2(
                    (int)swFeatureSuppressionAction_e.swUnSuppressFeature,
                    (int)swInConfigurationOpts_e.swThisConfiguration,
                    null);
                bool nowSuppressed = false;
                try { nowSuppressed = !flatPatternFeature.IsSuppressed(); } catch { }
                localAudit.Activated = activated && nowSuppressed;
                if (!localAudit.Activated)
                    auditError = "SolidWorks no activo realmente Flat-Pattern.";
                else
                {
                    // The rebuild runs only once activation is confirmed, so errors that come from
                    // the unfolded geometry surface here.
                    localAudit.RebuildSucceeded = model.EditRebuild3();
                    if (!localAudit.RebuildSucceeded)
                        auditError = "El patron plano activo no reconstruye sin errores.";
                }

                // Each later stage runs only while auditError is still empty, so the first failure
                // is the one reported. The finally block still runs after any of them.
                if (string.IsNullOrWhiteSpace(auditError))
                {
                    bool hasWarning;
                    // A nonzero feature error code or any warning on Flat-Pattern fails the audit,
                    // and the code is included in the message.
                    localAudit.FeatureErrorCode = flatPatternFeature.GetErrorCode2(out hasWarning);
                    localAudit.FeatureHasWarning = hasWarning;
                    if (localAudit.FeatureErrorCode != (int)swFeatureError_e.swFeatureErrorNone || localAudit.FeatureHasWarning)
                        auditError = "Flat-Pattern termino con codigo " + localAudit.FeatureErrorCode.ToString(CultureInfo.InvariantCulture) +
                            (localAudit.FeatureHasWarning ? " y una advertencia." : ".");
                }

                if (string.IsNullOrWhiteSpace(auditError))
                {
                    SolidBodyIntegrityAudit flatBody;
                    string bodyError;
                    // The unfolded result must pass the same single-solid-body integrity check as
                    // the folded part, and its body audit is kept.
                    if (!TryCaptureSingleSolidBodyIntegrity(model, out flatBody, out bodyError))
                        auditError = "El cuerpo desplegado no es integro: " + bodyError;
                    else
                        localAudit.Body = flatBody;
                }
                if (string.IsNullOrWhiteSpace(auditError))
                {
                    double largestPlanarFaceArea;
                    int largestPlanarFaceInnerLoopCount;
                    string topologyError;
                    // The largest planar face of the flat body must have no inner loops, and its
                    // area and loop count are recorded.
                    if (!TryAuditLargestPlanarFaceTopology(
                            model,
                            out largestPlanarFaceArea,
                            out largestPlanarFaceInnerLoopCount,
                            out topologyError))
                    {
                        auditError = "El cuerpo desplegado no supero la auditoria topologica: " + topologyError;
                    }
                    else
                    {
                        localAudit.LargestPlanarFaceArea = largestPlanarFaceArea;
                        localAudit.LargestPlanarFaceInnerLoopCount = largestPlanarFaceInnerLoopCount;
                        localAudit.TopologyValidated = true;
                    }
                }
                if (string.IsNullOrWhiteSpace(auditError))
                {
                    // The snapshot must now report native sheet metal, a Flat-Pattern and a
                    // flattened state, confirming that unsuppressing actually produced a flat
                    // part.
                    SheetMetalSnapshot flatSnapshot = CaptureSheetMetalSnapshot(model);
                    localAudit.IsFlattened = flatSnapshot.IsSheetMetal && flatSnapshot.HasFlatPattern && flatSnapshot.IsFlattened;
                    if (!localAudit.IsFlattened)
                        auditError = "Flat-Pattern quedo desuprimido, pero el estado nativo no acredita una chapa desplegada.";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any stage become an audit error instead of propagating, so
                // control still reaches the restore step with a message to report.
                auditError = "Fallo la auditoria real del patron plano: " + ex.Message;
            }
            finally
            {
                // Restoring suppresses Flat-Pattern, reads the suppression back, rebuilds, and
                // reads it again, since the rebuild result also counts. restoredId holds the
                // rebuild result. Any exception is captured in restoreError.
                bool restoredSuppression = false;
                bool restoredId = false;
                try
                {
                    flatPatternFeature.SetSuppression2((int)swFeatureSuppressionAction_e.swSuppressFeature, (int)swInConfigurationOpts_e.swThisConfiguration, null);
                    restoredSuppression = flatPatternFeature.IsSuppressed();
                    restoredId = model.EditRebuild3();
                    restoredSuppression = restoredSuppression && flatPatternFeature.IsSuppressed();
                }
                catch (Exception ex)
                {
                    restoreError = ex.Message;
                }
                // The state counts as restored only when the feature reads back suppressed after
                // the rebuild and the rebuild itself succeeded.
                stateRestored = restoredSuppression && restoredId;
            }

            // A failed restore is reported first, adding its cause and the earlier audit error
            // when they exist, because the model may have been left flattened.
            if (!stateRestored)
            {
                error = "La auditoria de Flat-Pattern no pudo restaurar y reconstruir el estado plegado." +
                    (string.IsNullOrWhiteSpace(restoreError) ? "" : " Causa de restauracion: " + restoreError + ".") +
                    (string.IsNullOrWhiteSpace(auditError) ? "" : " Error previo: " + auditError);
                return false;
            }
            // An audit failure after a successful restore is reported with a note that the folded
            // state was recovered.
            if (!string.IsNullOrWhiteSpace(auditError))
            {
                error = auditError + " El estado plegado fue restaurado.";
                return false;
            }
            // The out audit is assigned only on full success, so every failure path leaves it
            // null.
            audit = localAudit;
            return true;
        }

        /// <summary>
        /// Requires a part document with exactly one solid body. The body must have finite bounds,
        /// a positive volume, and zero faults from Check3. The result carries the counts, volume,
        /// bounds and per-axis spans.
        /// </summary>
        private static bool TryCaptureSingleSolidBodyIntegrity(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            out SolidBodyIntegrityAudit audit,
            out string error)
        {
            audit = null;
            error = "";
            PartDoc part = model as PartDoc;
            if (part == null)
            {
                error = "El documento activo no es una pieza.";
                return false;
            }

            object[] bodyObjects = null;
            // The visible-only flag is false, so hidden solid bodies also count toward the
            // exactly-one rule.
            try { bodyObjects = part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[]; }
            catch (Exception ex)
            {
                error = "No se pudieron enumerar los cuerpos solidos: " + ex.Message;
                return false;
            }
            // A null result becomes an empty array, and any entry that is not a Body2 is dropped
            // before counting.
            var bodies = (bodyObjects ?? new object[0]).OfType<Body2>().ToList();
            if (bodies.Count != 1)
            {
                error = "Se encontro " + bodies.Count.ToString(CultureInfo.InvariantCulture) + " cuerpos solidos; se exige exactamente uno.";
                return false;
            }

            Body2 body = bodies[0];
            double[] bounds;
            if (!TryCaptureBodyBounds(body, out bounds, out error))
                return false;

            double[] massProperties = null;
            // Index 3 of the mass properties array is read as the volume, with density 1.0. A call
            // failure leaves the array null and is reported as no measurable volume.
            try { massProperties = body.GetMassProperties(1.0) as double[]; } catch { }
            if (massProperties == null || massProperties.Length <= 3 || massProperties[3] <= 0.0)
            {
                error = "El cuerpo no devolvio un volumen positivo medible.";
                return false;
            }

            object checkerObject = null;
            // Check3 returns a fault entity whose Count is the number of faulty entities. Any
            // nonzero count rejects the body.
            try { checkerObject = body.Check3; }
            catch (Exception ex)
            {
                error = "SolidWorks no pudo ejecutar Body2.Check3: " + ex.Message;
                return false;
            }
            FaultEntity fault = checkerObject as FaultEntity;
            if (fault == null)
            {
                error = "Body2.Check3 no devolvio un resultado auditable.";
                return false;
            }

            int count = 0;
            try { count = fault.Count; }
            catch (Exception ex)
            {
                error = "SolidWorks no pudo leer el resultado de Body2.Check3: " + ex.Message;
                return false;
            }
            var errorCodes = new List<int>();
            // Each fault code is collected. A code that cannot be read is stored as int.MinValue,
            // so the list length still matches count in the message.
            for (int index = 0; index < count; index++)
            {
                try { errorCodes.Add(fault.get_ErrorCode(index)); }
                catch { errorCodes.Add(int.MinValue); }
            }
            if (count != 0)
            {
                error = "Body2.Check3 detecto " + count.ToString(CultureInfo.InvariantCulture) +
                    " entidades defectuosas; codigos: " + string.Join(",", errorCodes) + ".";
                return false;
            }

            object[] faces = null;
            object[] edges = null;
            // Face and edge counts are best effort: a failed enumeration yields a count of 0
            // rather than an error.
            try { faces = body.GetFaces() as object[]; } catch { }
            try { edges = body.GetEdges() as object[]; } catch { }
            audit = new SolidBodyIntegrityAudit
            {
                BodyCount = bodies.Count,
                FaceCount = faces == null ? 0 : faces.Length,
                EdgeCount = edges == null ? 0 : edges.Length,
                Volume = Math.Abs(massProperties[3]),
                Bounds = bounds,
                Spans = new[]
                {
                    Math.Abs(bounds[3] - bounds[0]),
                    Math.Abs(bounds[4] - bounds[1]),
                    Math.Abs(bounds[5] - bounds[2])
                },
                FaultCount = count,
                FaultErrorCodes = errorCodes.ToArray()
            };
            return true;
        }

        /// <summary>
        /// Finds the planar face with the largest area on the single solid body and requires it to
        /// have no inner loops. largestInnerLoopCount starts at -1, so it stays -1 on failures that
        /// occur before the loops are read.
        /// </summary>
        private static bool TryAuditLargestPlanarFaceTopology(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            out double largestArea,
            out int largestInnerLoopCount,
            out string error)
        {
            largestArea = 0.0;
            largestInnerLoopCount = -1;
            error = "";
            PartDoc part = model as PartDoc;
            object[] bodyObjects = null;
            // A document that is not a part yields null here. That becomes zero bodies and takes
            // the single-body error below rather than a separate message.
            try { bodyObjects = part == null ? null : part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[]; }
            catch (Exception ex)
            {
                error = "No se pudo enumerar el cuerpo plano: " + ex.Message;
                return false;
            }
            var bodies = (bodyObjects ?? new object[0]).OfType<Body2>().ToList();
            if (bodies.Count != 1)
            {
                error = "No existe un unico cuerpo para inspeccionar su cara plana principal.";
                return false;
            }

            object[] faces;
            try { faces = bodies[0].GetFaces() as object[]; }
            catch (Exception ex)
            {
                error = "No se pudieron enumerar las caras del patron plano: " + ex.Message;
                return false;
            }
            Face2 largestFace = null;
            // Only faces that TryGetPlanarFaceFrame accepts are considered. Faces whose area
            // cannot be read are skipped rather than failing the audit.
            foreach (Face2 candidate in (faces ?? new object[0]).OfType<Face2>())
            {
                double[] origin;
                double[] normal;
                if (!TryGetPlanarFaceFrame(candidate, out origin, out normal))
                    continue;
                double area;
                try { area = Math.Abs(candidate.GetArea()); }
                catch { continue; }
                // The strict comparison keeps the earlier face on equal areas. A zero-area face is
                // never chosen because largestArea starts at 0.
                if (area <= largestArea)
                    continue;
                largestArea = area;
                largestFace = candidate;
            }
            if (largestArea <= 0.0 || largestFace == null)
            {
                error = "No se encontro una cara plana principal medible.";
                return false;
            }
            int loopCount;
            if (!TryGetFaceLoopTopology(largestFace, out loopCount, out largestInnerLoopCount))
            {
                error = "La cara plana principal no devolvio loops auditables.";
                return false;
            }
            // Any inner loop in the main flat face, such as a cutout, fails the canonical
            // container check. The count is included in the message.
            if (largestInnerLoopCount != 0)
            {
                error = "La cara plana principal contiene " + largestInnerLoopCount.ToString(CultureInfo.InvariantCulture) +
                    " loops interiores no permitidos en la caja canonica.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Measures the axis-aligned envelope with six extreme-point queries, one in each positive
        /// and negative axis direction. From each query only the coordinate along its own axis is
        /// kept.
        /// </summary>
        private static bool TryCaptureBodyBounds(SolidWorks.Interop.sldworks.Body2 body, out double[] bounds, out string error)
        {
            bounds = null;
            error = "";
            if (body == null)
            {
                error = "No existe un cuerpo para medir.";
                return false;
            }
            double minXValue;
            double maxXValue;
            double minYValue;
            double maxYValue;
            double minZValue;
            double maxZValue;
            double ignoredX;
            double ignoredY;
            double ignoredZ;
            try
            {
                // The queries are chained with &&, so the first one that returns false stops the
                // remaining ones and takes the error branch.
                if (!(body.GetExtremePoint(-1.0, 0.0, 0.0, out minXValue, out ignoredY, out ignoredZ) &&
                      body.GetExtremePoint(1.0, 0.0, 0.0, out maxXValue, out ignoredY, out ignoredZ) &&
                      body.GetExtremePoint(0.0, -1.0, 0.0, out ignoredX, out minYValue, out ignoredZ) &&
                      body.GetExtremePoint(0.0, 1.0, 0.0, out ignoredX, out maxYValue, out ignoredZ) &&
                      body.GetExtremePoint(0.0, 0.0, -1.0, out ignoredX, out ignoredY, out minZValue) &&
                      body.GetExtremePoint(0.0, 0.0, 1.0, out ignoredX, out ignoredY, out maxZValue)))
                {
                    error = "SolidWorks no devolvio todos los extremos del cuerpo.";
                    return false;
                }

                bounds = new[] { minXValue, minYValue, minZValue, maxXValue, maxYValue, maxZValue };
                // Non-finite coordinates reset bounds to null, so callers never receive a
                // partially valid envelope.
                if (bounds.Any(value => double.IsNaN(value) || double.IsInfinity(value)))
                {
                    bounds = null;
                    error = "La envolvente contiene valores no finitos.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "No se pudo medir la envolvente precisa: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Veta solo errores de operaciones nativas de chapa activas.
        /// </summary>
        private static bool TryAuditActiveSheetMetalFeatureErrors(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            out string error)
        {
            // Checks only sheet-metal feature types, judged by IsSheetMetalFeatureType, and skips
            // suppressed ones. A failed type read gives an empty name, which that check decides
            // on. A failed suppression read treats the feature as active. The first error or
            // warning found is returned.
            error = "";
            foreach (Feature feature in EnumerateFeaturesRecursive(model))
            {
                string typeName = "";
                try { typeName = feature.GetTypeName2() ?? ""; } catch { }
                if (!IsSheetMetalFeatureType(typeName))
                    continue;
                bool suppressed = false;
                try { suppressed = feature.IsSuppressed(); } catch { }
                if (suppressed)
                    continue;
                try
                {
                    bool hasWarning;
                    // Both a nonzero error code and a warning alone reject the feature. An
                    // exception while reading them is also a failure, not a skip.
                    int code = feature.GetErrorCode2(out hasWarning);
                    if (code == (int)swFeatureError_e.swFeatureErrorNone && !hasWarning)
                        continue;
                    error = "La feature '" + feature.Name + "' (" + typeName + ") conserva codigo " +
                        code.ToString(CultureInfo.InvariantCulture) + (hasWarning ? " y una advertencia." : ".");
                    return false;
                }
                catch (Exception ex)
                {
                    error = "No se pudo auditar el estado de la feature '" + feature.Name + "': " + ex.Message;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Exige que toda feature activa que cree o afecte caras pertenezca al
        /// linaje de la pestana medida, de la chapa base o de los dobleces
        /// generados por esa pestana.
        /// </summary>
        private static bool TryAuditCanonicalSheetMetalContainerFaceProvenance(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            SolidWorks.Interop.sldworks.Feature edgeFlangeFeature,
            out string[] ownerFeatures,
            out string[] ownerTypes,
            out string error)
        {
            // The output arrays start empty, so every failure path returns empty owner lists.
            ownerFeatures = new string[0];
            ownerTypes = new string[0];
            error = "";
            if (model == null || edgeFlangeFeature == null)
            {
                error = "Faltan el documento o la pestana para auditar la procedencia de sus caras.";
                return false;
            }

            // The feature list is built once because it is traversed three times: for base
            // features, for bends, and for face ownership.
            var allFeatures = EnumerateFeaturesRecursive(model).ToList();
            var edgeFlangeLineage = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The flange's lineage is collected first and seeds the trusted set. It is also kept
            // separately as the reference for bend ownership.
            AddFeatureLineage(edgeFlangeFeature, edgeFlangeLineage);

            var trustedLineage = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            trustedLineage.UnionWith(edgeFlangeLineage);
            foreach (Feature feature in allFeatures)
            {
                string typeName = SafeFeatureType(feature);
                // Base features are recognised by type name: the name contains BaseFlange, equals
                // SheetMetal, or starts with SMBase. Their lineage is trusted.
                if (typeName.IndexOf("BaseFlange", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    string.Equals(typeName, "SheetMetal", StringComparison.OrdinalIgnoreCase) ||
                    typeName.StartsWith("SMBase", StringComparison.OrdinalIgnoreCase))
                    AddFeatureLineage(feature, trustedLineage);
            }
            foreach (Feature feature in allFeatures)
            {
                // Bends are matched against the flange lineage alone, not the growing trusted set.
                // A bend tied only to a base feature is therefore not added by this pass.
                if (IsCanonicalGeneratedSheetMetalBendOwnedByLineage(feature, edgeFlangeLineage))
                    AddFeatureLineage(feature, trustedLineage);
            }

            var ownerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ownerNativeTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Feature feature in allFeatures)
            {
                bool suppressed;
                // Unlike the other helpers, an unreadable suppression state here aborts the audit
                // instead of defaulting to active.
                try { suppressed = feature.IsSuppressed(); }
                catch (Exception ex)
                {
                    error = "No se pudo leer la supresion de '" + feature.Name + "' durante la auditoria de procedencia: " + ex.Message;
                    return false;
                }
                if (suppressed)
                    continue;

                Array affectedFaces;
                Array createdFaces;
                try
                {
                    createdFaces = feature.GetFaces() as Array;
                    affectedFaces = feature.GetAffectedFaces() as Array;
                }
                catch (Exception ex)
                {
                    error = "No se pudieron leer las caras creadas o afectadas por '" + feature.Name + "': " + ex.Message;
                    return false;
                }
                int createdCount = createdFaces == null ? 0 : createdFaces.Length;
                int affectedCount = affectedFaces == null ? 0 : affectedFaces.Length;
                // Features that neither create nor affect any face need no provenance and are
                // skipped.
                if (createdCount == 0 && affectedCount == 0)
                    continue;

                string key = FeatureIdentityKey(feature);
                string typeName = SafeFeatureType(feature);
                // Ownership is matched by FeatureIdentityKey, not by display name. The error
                // message includes the feature's relationships to help locate it.
                if (!trustedLineage.Contains(key))
                {
                    error = "La caja contiene caras creadas por una feature ajena a la cadena canonica: '" +
                        feature.Name + "' (" + typeName + "). " + DescribeFeatureRelationships(feature);
                    return false;
                }
                // The names and types of the owning features are gathered into case-insensitive
                // sets, so duplicates collapse, and the output is sorted case-insensitively.
                ownerNames.Add(feature.Name ?? "");
                ownerNativeTypes.Add(typeName);
            }
            // At least one active feature must own faces; otherwise the body cannot be traced to
            // the canonical chain.
            if (ownerNames.Count == 0)
            {
                error = "Ninguna feature canonica acredito la propiedad de las caras del cuerpo plegado.";
                return false;
            }
            ownerFeatures = ownerNames.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
            ownerTypes = ownerNativeTypes.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
            return true;
        }

        /// <summary>
        /// Accepts only UiBend features. It first walks the owner chain, returning true when any
        /// owner's key is in the flange lineage. If the chain ends without a match, it falls back
        /// to the feature's direct parents.
        /// </summary>
        private static bool IsCanonicalGeneratedSheetMetalBendOwnedByLineage(
            SolidWorks.Interop.sldworks.Feature feature,
            System.Collections.Generic.ISet<string> edgeFlangeLineage)
        {
            if (feature == null || edgeFlangeLineage == null ||
                !string.Equals(SafeFeatureType(feature), "UiBend", StringComparison.OrdinalIgnoreCase))
                return false;

            Feature owner = null;
            try { owner = feature.GetOwnerFeature() as Feature; } catch { }
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int guard = 0;
            // The guard caps the walk at 10000 steps, and the visited set stops cycles earlier.
            while (owner != null && guard++ < 10000)
            {
                string key = FeatureIdentityKey(owner);
                // A blank key or an already visited key returns false at once, which also skips
                // the parent fallback below.
                if (string.IsNullOrWhiteSpace(key) || !visited.Add(key))
                    return false;
                if (edgeFlangeLineage.Contains(key))
                    return true;
                try { owner = owner.GetOwnerFeature() as Feature; } catch { owner = null; }
            }

            // Si la cadena de propietarios no llega al linaje, se aceptan los
            // padres directos que pertenecen a el.
            Array parents = null;
            // A failed GetParents call leaves parents null, which is treated as having no parents.
            try { parents = feature.GetParents() as Array; }
            catch { }
            foreach (object parentObject in parents ?? new object[0])
            {
                Feature parent = parentObject as Feature;
                if (parent != null && edgeFlangeLineage.Contains(FeatureIdentityKey(parent)))
                    return true;
            }
            return false;
        }
    }
}
