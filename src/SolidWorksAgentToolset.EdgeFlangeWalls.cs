/*
 * Audits an edge flange that SolidWorks has just built, and checks its flat-pattern volume.
 * TryAuditEdgeFlangeWallGeometry takes the planar faces the feature reports and matches one wall
 * to each original edge by orientation, by distance from the edge and by size. It fills an
 * EdgeFlangeGeometryAudit and stops with a Spanish message at the first failed check.
 * MeetsSheetMetalWallCoverageContract is the size test, run on spans from boundary points and
 * again on spans from outer loops. IsFlatPatternVolumeDeltaConsistent checks whether flat minus
 * folded volume lies in a band built from thickness, bend angle, K-factor and bend lengths.
 * Lengths are in metres, since messages multiply by 1000 and print mm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Needs one edge signature per expected wall and a support plane (origin and normal) from
        /// which wall heights are measured. The out audit is set on every return. On failure it
        /// keeps the fields filled before the failing check, and error explains the failure.
        /// Returns true only after every count, side, height, topology, loop and symmetry check
        /// passes.
        /// </summary>
        private static bool TryAuditEdgeFlangeWallGeometry(ModelDoc2 model, Feature feature, IList<EdgeGeometrySignature> edgeSignatures, double expectedLength, double angleDegrees, double thickness, double bendRadius, double cornerGap, int dimensionOriginType, int positionType, double[] supportPlaneOrigin, double[] supportPlaneNormal, out EdgeFlangeGeometryAudit audit, out string error)
        {
            // The audit is built before any guard, so early returns still report ExpectedWallCount
            // and an empty, non-null WallRises.
            audit = new EdgeFlangeGeometryAudit
            {
                ExpectedWallCount = edgeSignatures == null ? 0 : edgeSignatures.Count,
                WallRises = new double[0]
            };
            error = "";
            // A missing feature, no edges, a non-positive length or a non-finite plane makes the
            // measurement meaningless, so it stops here.
            if (feature == null || audit.ExpectedWallCount == 0 || expectedLength <= 0.0 ||
                !IsFinitePoint(supportPlaneOrigin) || !IsFinitePoint(supportPlaneNormal))
            {
                error = "Faltan la feature, las aristas o el plano soporte necesarios para medir las paredes.";
                return false;
            }

            // Heights are dot products with this normal, so it must be unit length. A degenerate
            // normal shows up as a near-zero length after normalizing.
            double[] unitSupportNormal = NormalizeVector(supportPlaneNormal);
            if (VectorLength(unitSupportNormal) <= 0.000000001)
            {
                error = "La normal del plano soporte no es valida.";
                return false;
            }

            var createdFaceCandidates = new List<object>();
            try
            {
                // The faces come through COM as an untyped array. A COM exception is turned into
                // an error instead of escaping the audit.
                var values = ((IFeature)feature).GetFaces() as Array;
                if (values != null)
                    createdFaceCandidates.AddRange(values.Cast<object>());
            }
            catch (Exception ex)
            {
                error = "SolidWorks no permitio enumerar las caras creadas por la pestana: " + ex.Message;
                return false;
            }

            if (createdFaceCandidates.Count == 0)
            {
                error = "La pestana no devolvio caras propias para medir sus paredes.";
                return false;
            }

            var planarFaces = new List<PlanarFaceMeasurement>();
            foreach (object candidate in createdFaceCandidates)
            {
                var face = candidate as Face2;
                // Faces without a planar frame, with fewer than three boundary points, or with
                // unreadable loop geometry are skipped silently. Only the remaining faces can
                // become walls.
                if (!TryGetPlanarFaceFrame(face, out _, out double[] normal))
                    continue;

                List<double[]> points = GetFaceBoundaryPoints(face);
                if (points.Count < 3)
                    continue;

                if (!TryGetFaceLoopGeometry(face,
                        out int loopCount,
                        out int innerLoopCount,
                        out List<EdgeGeometrySignature> outerLoopEdges))
                    continue;

                double area = 0.0;
                // If the area call throws, area stays 0. The coverage contract rejects area <= 0,
                // so such a face can never be chosen as a wall.
                try { area = Math.Abs(((IFace2)face).GetArea()); }
                catch { }

                // When a face reports no owner feature, its name and type fall back to those of
                // the audited feature.
                Feature ownerFeature = null;
                try { ownerFeature = ((IFace2)face).GetFeature() as Feature; }
                catch { }

                planarFaces.Add(new PlanarFaceMeasurement
                {
                    Area = area,
                    Normal = NormalizeVector(normal),
                    Points = points,
                    LoopCount = loopCount,
                    InnerLoopCount = innerLoopCount,
                    OuterLoopEdges = outerLoopEdges,
                    OwnerFeatureName = ownerFeature == null
                        ? (((IFeature)feature).Name ?? "")
                        : (((IFeature)ownerFeature).Name ?? ""),
                    OwnerFeatureType = ownerFeature == null
                        ? SafeFeatureType(feature)
                        : SafeFeatureType(ownerFeature),
                });
            }

            if (planarFaces.Count == 0)
            {
                error = "La feature no devolvio caras planas medibles para sus paredes.";
                return false;
            }

            // Vertical height a wall of this length reaches at the bend angle. Example: 0.02 m at
            // 90° gives 0.02, and at 30° it gives 0.01.
            double expectedRise = expectedLength *
                Math.Abs(Math.Sin(angleDegrees * Math.PI / 180.0));
            // Correction added to every measured height, scaled by the same sine so that it points
            // in the height direction.
            double outerVirtualSharpMaterialCorrection =
                ComputeOuterVirtualSharpMaterialInsideCorrection(thickness,
                    angleDegrees,
                    dimensionOriginType,
                    positionType) *
                Math.Abs(Math.Sin(angleDegrees * Math.PI / 180.0));
            // Minimum height a candidate must reach: 35% of the expected rise, never below
            // 0.000025. Example: 0.02 expected gives 0.007, which filters out faces lying at base
            // level.
            double expectedRiseTolerance = Math.Max(0.000025, expectedRise * 0.35);
            // How far a wall's footprint may lie from the edge line. Example: thickness 0.001,
            // radius 0.001, length 0.02 gives max(0.0005, max(0.004, 0.003)) = 0.004. A negative
            // radius counts as 0.
            double edgePlaneTolerance = Math.Max(0.0005,
                Math.Max(2.0 * (thickness + Math.Max(0.0, bendRadius)),
                    expectedLength * 0.15));

            var rises = new List<double>();
            var riseSigns = new List<int>();
            // Shared across edges: faces claimed by an earlier edge are hidden from later edges,
            // so the order of edgeSignatures decides which edge gets a contested face.
            var consumedFaceIndices = new HashSet<int>();
            var localCandidateDiagnostics = new List<string>();
            var wallSurfaces = new List<SheetMetalWallSurfaceAudit>();
            // Each edge either produces exactly one wall measurement or ends the audit with an
            // error. The per-edge lists and counters below feed the best pick and the failure
            // message.
            foreach (EdgeGeometrySignature edge in edgeSignatures)
            {
                if (edge == null || !IsFinitePoint(edge.Start) || !IsFinitePoint(edge.End))
                {
                    error = "Una arista original no conserva una firma geometrica medible.";
                    return false;
                }

                double[] edgeDelta = SubtractPoints(edge.End, edge.Start);
                double edgeLength = VectorLength(edgeDelta);
                if (edgeLength <= 0.000000001)
                {
                    error = "Una arista original tiene longitud nula.";
                    return false;
                }
                double[] edgeDirection = new double[]
                {
                    edgeDelta[0] / edgeLength,
                    edgeDelta[1] / edgeLength,
                    edgeDelta[2] / edgeLength
                };

                int bestFaceIndex = -1;
                double bestScore = double.MaxValue;
                double bestRise = 0.0;
                SheetMetalWallSurfaceAudit bestWallSurface = null;
                var associatedBroadFaceRises = new List<double>();
                var associatedBroadFaceIndices = new List<int>();
                var associatedBroadFaceLoops = new List<SheetMetalWallLoopAudit>();
                var localRejectionExamples = new List<string>();
                // These counters form a funnel: available, then oriented, then local, then with
                // coverage. They only appear in the message when no wall is found.
                int localAvailableCount = 0;
                int localOrientationCount = 0;
                int localGeometryCount = 0;
                int localCoverageCount = 0;
                for (int faceIndex = 0; faceIndex < planarFaces.Count; faceIndex++)
                {
                    if (consumedFaceIndices.Contains(faceIndex))
                        continue;
                    localAvailableCount++;

                    PlanarFaceMeasurement candidate = planarFaces[faceIndex];

                    // A wall face's normal must be perpendicular to the edge and tilted from the
                    // support normal by the bend angle. This rejects base faces, end caps and faces
                    // that sit along the edge.
                    double alongDot = Math.Abs(Dot(candidate.Normal, edgeDirection));
                    // A tolerance of 0.001 on |cos| allows about 0.06° off perpendicular to the
                    // edge direction.
                    if (alongDot > 0.001)
                        continue;
                    double supportNormalDot = Math.Abs(Dot(candidate.Normal, unitSupportNormal));
                    // Example: a 90° bend expects 0, a wall normal lying in the base plane.
                    // Because absolute values are used, 60° and 120° bends accept the same faces.
                    double expectedSupportNormalDot = Math.Abs(Math.Cos(angleDegrees * Math.PI / 180.0));
                    if (Math.Abs(supportNormalDot - expectedSupportNormalDot) > 0.001)
                        continue;
                    localOrientationCount++;

                    double along0 = double.MaxValue;
                    double along1 = double.MinValue;
                    double baseDistance = double.MaxValue;
                    double rise = 0.0;
                    double normalSpanMinimum = double.MaxValue;
                    double normalSpanMaximum = double.MinValue;
                    // For each boundary point: its extent along the edge, its signed height above
                    // the support plane, and how far its shadow on the plane lies from the edge
                    // line.
                    foreach (double[] point in candidate.Points)
                    {
                        double[] relative = SubtractPoints(point, edge.Start);
                        double axialProjection = Dot(relative, edgeDirection);
                        along0 = Math.Min(along0, axialProjection);
                        along1 = Math.Max(along1, axialProjection);

                        double[] supportRelative = SubtractPoints(point, supportPlaneOrigin);
                        double supportProjection = Dot(supportRelative, unitSupportNormal);
                        normalSpanMinimum = Math.Min(normalSpanMinimum, supportProjection);
                        normalSpanMaximum = Math.Max(normalSpanMaximum, supportProjection);
                        // Keeps the signed height with the largest magnitude. Its sign later shows
                        // which side of the base the wall folded to.
                        if (Math.Abs(supportProjection) > Math.Abs(rise))
                            rise = supportProjection;
                        // Dropping the height component projects the point onto the support plane.
                        // The distance is then measured in that plane, so height alone cannot push
                        // a face away from its edge.
                        double[] axiallyProjected = new double[]
                        {
                            point[0] - supportProjection * unitSupportNormal[0],
                            point[1] - supportProjection * unitSupportNormal[1],
                            point[2] - supportProjection * unitSupportNormal[2]
                        };
                        double lineDistance = DistanceToInfiniteLine(
                            axiallyProjected, edge.Start, edgeDelta, edgeLength);
                        baseDistance = Math.Min(baseDistance, lineDistance);
                    }

                    // Overlap is clipped to the edge interval [0, edgeLength]. Example: edge 0.1
                    // and face from -0.002 to 0.098 gives 0.098. With no overlap it goes negative,
                    // and the contract rejects it.
                    double alongOverlap =
                        Math.Min(edgeLength, along1) -
                        Math.Max(0.0, along0);
                    double normalSpan = normalSpanMaximum - normalSpanMinimum;
                    double absRise = Math.Abs(rise) + outerVirtualSharpMaterialCorrection;
                    // Faces too far from the edge line or too low (after correction) are not walls
                    // of this edge.
                    if (baseDistance > edgePlaneTolerance ||
                        absRise < expectedRiseTolerance)
                    {
                        continue;
                    }
                    localGeometryCount++;

                    if (!MeetsSheetMetalWallCoverageContract(
                            edgeLength, alongOverlap, normalSpan, candidate.Area,
                            expectedRise, thickness, bendRadius, cornerGap,
                            candidate.InnerLoopCount,
                            out double coverageRatio, out double occupancyRatio))
                    {
                        // At most eight rejected candidates are described, which keeps the error
                        // message bounded.
                        if (localRejectionExamples.Count < 8)
                        {
                            localRejectionExamples.Add(
                                "along=" + alongOverlap.ToString("G17", CultureInfo.InvariantCulture) +
                                ", normal=" + normalSpan.ToString("G17", CultureInfo.InvariantCulture) +
                                ", area=" + candidate.Area.ToString("G17", CultureInfo.InvariantCulture) +
                                ", base_distance=" + baseDistance.ToString("G17", CultureInfo.InvariantCulture) +
                                ", rise=" + absRise.ToString("G17", CultureInfo.InvariantCulture) +
                                ", inner_loops=" + candidate.InnerLoopCount.ToString(CultureInfo.InvariantCulture));
                        }
                        continue;
                    }
                    localCoverageCount++;

                    // Each outer-loop edge becomes [startAlong, startHeight, endAlong, endHeight]
                    // in the frame of the edge and the support plane. Signatures with non-finite
                    // ends are left out.
                    List<double[]> outerLoopProjections = candidate.OuterLoopEdges
                        .Where(signature => signature != null &&
                            IsFinitePoint(signature.Start) &&
                            IsFinitePoint(signature.End))
                        .Select(signature => new double[]
                        {
                            Dot(SubtractPoints(signature.Start, edge.Start), edgeDirection),
                            Dot(SubtractPoints(signature.Start, supportPlaneOrigin), unitSupportNormal),
                            Dot(SubtractPoints(signature.End, edge.Start), edgeDirection),
                            Dot(SubtractPoints(signature.End, supportPlaneOrigin), unitSupportNormal)
                        })
                        .ToList();
                    int linearOuterEdgeCount = candidate.OuterLoopEdges.Count(signature =>
                        signature != null && signature.IsLinear);
                    bool outerLoopNormalized = MeetsSheetMetalWallOuterLoopContract(
                        outerLoopProjections, linearOuterEdgeCount);
                    // Spans of the outer loop itself, as opposed to the boundary-point spans
                    // above. An empty list gives 0, which fails the contract.
                    double alongOuterSpan = outerLoopProjections.Count == 0
                        ? 0.0
                        : outerLoopProjections.Max(values => Math.Max(values[0], values[2])) -
                          outerLoopProjections.Min(values => Math.Min(values[0], values[2]));
                    double normalOuterSpan = outerLoopProjections.Count == 0
                        ? 0.0
                        : outerLoopProjections.Max(values => Math.Max(values[1], values[3])) -
                          outerLoopProjections.Min(values => Math.Min(values[1], values[3]));
                    // A loop counts as validated only when it is rectangular and passes the same
                    // coverage contract using the loop spans.
                    bool contractValidated =
                        outerLoopNormalized &&
                        MeetsSheetMetalWallCoverageContract(
                            edgeLength, alongOuterSpan, normalOuterSpan, candidate.Area,
                            expectedRise, thickness, bendRadius, cornerGap,
                            candidate.InnerLoopCount, out _, out _);
                    // Every face that passes coverage is recorded for this edge, not only the best
                    // one. Normally these are the two broad faces of the sheet, and all of them
                    // are consumed below.
                    associatedBroadFaceIndices.Add(faceIndex);
                    associatedBroadFaceLoops.Add(new SheetMetalWallLoopAudit
                    {
                        AlongSpan = alongOuterSpan,
                        NormalSpan = normalOuterSpan,
                        Area = candidate.Area,
                        InnerLoopCount = candidate.InnerLoopCount,
                        EdgeCount = candidate.OuterLoopEdges.Count,
                        LinearEdgeCount = linearOuterEdgeCount,
                        NormalizedSideCount = outerLoopNormalized ? 4 : 0,
                        ProjectedEdges = outerLoopProjections
                            .Select(values => values.ToArray())
                            .ToArray(),
                        Rectangular = outerLoopNormalized,
                        ContractValidated = contractValidated,
                    });
                    associatedBroadFaceRises.Add(absRise);

                    // Lower scores are better. The score is the height error plus a quarter of the
                    // base distance, with a tiny area bonus capped at 1 as a tie-breaker, and a
                    // 1000 penalty so any rectangular loop beats a non-rectangular one. Example
                    // with expected height 0.02: height 0.020 at distance 0 scores 0, height 0.021
                    // at distance 0.001 scores 0.00125.
                    double geometryScore =
                        Math.Abs(absRise - expectedRise) +
                        baseDistance * 0.25 -
                        Math.Min(candidate.Area, 1.0) * 0.000001 +
                        (outerLoopNormalized ? 0.0 : 1000.0);
                    // With >=, the earlier face wins a tie.
                    if (geometryScore >= bestScore)
                        continue;

                    bestFaceIndex = faceIndex;
                    bestScore = geometryScore;
                    bestRise = rise;
                    bestWallSurface = new SheetMetalWallSurfaceAudit
                    {
                        EdgeLength = edgeLength,
                        AlongSpan = alongOverlap,
                        CoverageRatio = coverageRatio,
                        NormalSpan = normalSpan,
                        Area = candidate.Area,
                        OccupancyRatio = occupancyRatio,
                        InnerLoopCount = candidate.InnerLoopCount,
                        OuterLoopEdgeCount = candidate.OuterLoopEdges.Count,
                        OuterLoopLinearEdgeCount = linearOuterEdgeCount,
                        OuterLoopNormalizedSideCount = outerLoopNormalized ? 4 : 0,
                        OuterLoopRectangular = outerLoopNormalized,
                        OwnerFeatureName = candidate.OwnerFeatureName,
                        OwnerFeatureType = candidate.OwnerFeatureType,
                    };
                }

                // No face survived every filter. The message gives the funnel counts, so it shows
                // at which stage the candidates dropped out.
                if (bestFaceIndex < 0)
                {
                    error = "No se encontro una pared plana asociada a la arista " +
                        FormatEdgeSignature(edge) +
                        ". Caras planas=" + planarFaces.Count.ToString(CultureInfo.InvariantCulture) +
                        ", disponibles=" + localAvailableCount.ToString(CultureInfo.InvariantCulture) +
                        ", orientadas=" + localOrientationCount.ToString(CultureInfo.InvariantCulture) +
                        ", locales=" + localGeometryCount.ToString(CultureInfo.InvariantCulture) +
                        ", con_cobertura=" + localCoverageCount.ToString(CultureInfo.InvariantCulture) +
                        (localRejectionExamples.Count == 0
                            ? "."
                            : ". Candidatas rechazadas: " + string.Join("; ", localRejectionExamples) + ".");
                    return false;
                }

                bestWallSurface.AssociatedBroadFaceCount = associatedBroadFaceLoops.Count;
                // True only with exactly two associated faces (both sides of the sheet), each
                // rectangular and contract-validated.
                bestWallSurface.AllAssociatedBroadFacesRectangular =
                    associatedBroadFaceLoops.Count == 2 &&
                    associatedBroadFaceLoops.All(loop =>
                        loop != null && loop.Rectangular && loop.ContractValidated);
                bestWallSurface.BroadFaceLoops = associatedBroadFaceLoops.ToArray();
                localCandidateDiagnostics.Add(
                    (edgeLength * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) +
                    " mm edge -> [" + string.Join(", ",
                        associatedBroadFaceRises
                            .OrderBy(value => value)
                            .Select(value => (value * 1000.0).ToString("0.###", CultureInfo.InvariantCulture))) +
                    "] mm");
                // Faces are consumed only after the edge is done, so every candidate stays visible
                // while this edge is scored.
                foreach (int consumedIndex in associatedBroadFaceIndices)
                    consumedFaceIndices.Add(consumedIndex);

                // The height is stored as a positive value with the correction added. Its sign is
                // kept separately to test the fold side.
                rises.Add(Math.Abs(bestRise) + outerVirtualSharpMaterialCorrection);
                riseSigns.Add(bestRise >= 0.0 ? 1 : -1);
                wallSurfaces.Add(bestWallSurface);
            }

            audit.MeasuredWallCount = rises.Count;
            audit.WallRises = rises.ToArray();
            audit.MinimumWallRise = rises.Count == 0 ? 0.0 : rises.Min();
            audit.MaximumWallRise = rises.Count == 0 ? 0.0 : rises.Max();
            // Uniform means every edge was measured and the heights differ by at most 0.00005
            // (0.05 mm).
            audit.UniformWallRise = rises.Count == audit.ExpectedWallCount &&
                audit.MaximumWallRise - audit.MinimumWallRise <= 0.00005;
            audit.CommonFoldSide = riseSigns.Count == audit.ExpectedWallCount &&
                riseSigns.All(sign => sign == riseSigns[0]);
            audit.WallSurfaces = wallSurfaces.ToArray();
            // Topology passes when no chosen wall and none of its associated faces has inner
            // loops, such as holes or cut-outs.
            audit.WallTopologyValidated = wallSurfaces.Count == audit.ExpectedWallCount &&
                wallSurfaces.All(surface =>
                    surface != null &&
                    surface.InnerLoopCount == 0 &&
                    surface.BroadFaceLoops != null &&
                    surface.BroadFaceLoops.All(loop => loop != null && loop.InnerLoopCount == 0));
            audit.WallOuterLoopsValidated = wallSurfaces.Count == audit.ExpectedWallCount &&
                wallSurfaces.All(surface =>
                    surface != null &&
                    surface.OuterLoopRectangular &&
                    surface.AssociatedBroadFaceCount == 2 &&
                    surface.AllAssociatedBroadFacesRectangular);
            // Symmetry is tested only when there are exactly four walls. Any other count passes by
            // default.
            audit.WallSurfaceSymmetryValidated =
                wallSurfaces.Count != 4 ||
                ValidateSheetMetalWallSurfaceSymmetry(wallSurfaces, 0.00005);
            // Each corrected height must be within 0.00005 of the requested rise.
            bool heightOk = rises.All(rise =>
                Math.Abs(rise - expectedRise) <= 0.00005);

            // The checks run in a fixed order (count, fold side, uniformity, height, topology,
            // outer loops, symmetry), and the first one that fails decides the message.
            if (audit.MeasuredWallCount != audit.ExpectedWallCount)
            {
                error = "Se midieron " + audit.MeasuredWallCount.ToString(CultureInfo.InvariantCulture) +
                    " paredes y se esperaban " + audit.ExpectedWallCount.ToString(CultureInfo.InvariantCulture) + ".";
                return false;
            }
            if (!audit.CommonFoldSide)
            {
                error = "Las paredes no quedaron plegadas hacia un mismo lado de la base.";
                return false;
            }
            if (!audit.UniformWallRise)
            {
                error = "Las alturas reales no son uniformes: minimo " +
                    (audit.MinimumWallRise * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) +
                    " mm y maximo " +
                    (audit.MaximumWallRise * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) +
                    " mm. Mediciones: [" + string.Join(", ",
                        audit.WallRises.Select(value => (value * 1000.0).ToString("0.###", CultureInfo.InvariantCulture))) +
                    "] mm.";
                // The per-edge list of candidate heights in mm helps show which faces made the
                // heights uneven.
                error += " Candidatos por arista: " + string.Join("; ", localCandidateDiagnostics) + ".";
                return false;
            }
            if (!heightOk)
            {
                error = "Las paredes no alcanzan la altura solicitada de " +
                    (expectedRise * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) +
                    " mm dentro de la tolerancia geometrica.";
                return false;
            }
            if (!audit.WallTopologyValidated)
            {
                error = "Las paredes contienen loops interiores o no devolvieron una topologia superficial completa.";
                return false;
            }
            if (!audit.WallOuterLoopsValidated)
            {
                error = "El contorno exterior de una pared no forma un rectangulo lineal completo y contiene un recorte o perfil no canonico.";
                return false;
            }
            if (!audit.WallSurfaceSymmetryValidated)
            {
                error = "Las paredes opuestas no conservan cobertura longitudinal y area superficial simetricas.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Size test for a wall face. The span along the edge must cover the edge minus allowed
        /// setbacks without overshooting too far, the height span must reach most of the rise, and
        /// the area must fill its bounding rectangle. The ratios come out once they are computed,
        /// even if the range test then fails.
        /// </summary>
        internal static bool MeetsSheetMetalWallCoverageContract(
            double edgeLength,
            double alongSpan,
            double normalSpan,
            double area,
            double expectedRise,
            double thickness,
            double bendRadius,
            double cornerGap,
            int innerLoopCount,
            out double coverageRatio,
            out double occupancyRatio)
        {
            coverageRatio = 0.0;
            occupancyRatio = 0.0;
            // Rejects non-finite values, non-positive sizes, a negative radius or gap, and any
            // inner loop before any ratio is computed.
            if (!IsFiniteSheetMetalNumber(edgeLength) ||
                !IsFiniteSheetMetalNumber(alongSpan) ||
                !IsFiniteSheetMetalNumber(normalSpan) ||
                !IsFiniteSheetMetalNumber(area) ||
                !IsFiniteSheetMetalNumber(expectedRise) ||
                !IsFiniteSheetMetalNumber(thickness) ||
                !IsFiniteSheetMetalNumber(bendRadius) ||
                !IsFiniteSheetMetalNumber(cornerGap) ||
                edgeLength <= 0.0 || alongSpan <= 0.0 ||
                normalSpan <= 0.0 || area <= 0.0 ||
                expectedRise <= 0.0 || thickness <= 0.0 ||
                bendRadius < 0.0 || cornerGap < 0.0 ||
                innerLoopCount != 0)
            {
                return false;
            }

            // The bounding rectangle of the spans. A flat rectangular wall gives an occupancy
            // close to 1.
            double boundingArea = alongSpan * normalSpan;
            if (!IsFiniteSheetMetalNumber(boundingArea) || boundingArea <= 0.0)
                return false;
            coverageRatio = alongSpan / edgeLength;
            occupancyRatio = area / boundingArea;
            if (!IsFiniteSheetMetalNumber(coverageRatio) ||
                !IsFiniteSheetMetalNumber(occupancyRatio))
            {
                coverageRatio = 0.0;
                occupancyRatio = 0.0;
                return false;
            }

            // Each terminal remains recessed by cornerGap + thickness. The
            // selected contour edge is still expected to be covered almost
            // completely by the real wall surface.
            double maximumTerminalSetback =
                cornerGap + thickness + 0.00005;
            double maximumEdgeOvershoot = cornerGap + 0.00005;
            double expectedAlongMinimum = Math.Max(
                edgeLength * 0.8,
                edgeLength - 2.0 * maximumTerminalSetback);
            double expectedAlongMaximum = edgeLength + 2.0 * maximumEdgeOvershoot;
            // Example: rise 0.02, radius 0.001, thickness 0.001 gives max(0.012, 0.02 - 0.0041) =
            // 0.0159 as the minimum height span.
            double expectedNormalMinimum = Math.Max(
                expectedRise * 0.6,
                expectedRise - 2.0 * (bendRadius + thickness + 0.00005));
            if (!IsFiniteSheetMetalNumber(maximumTerminalSetback) ||
                !IsFiniteSheetMetalNumber(maximumEdgeOvershoot) ||
                !IsFiniteSheetMetalNumber(expectedAlongMinimum) ||
                !IsFiniteSheetMetalNumber(expectedAlongMaximum) ||
                !IsFiniteSheetMetalNumber(expectedNormalMinimum))
            {
                return false;
            }

            // An occupancy between 0.85 and 1.02 accepts a face that nearly fills its rectangle.
            // It rejects notched or triangular faces, whose area is well below that.
            return alongSpan + 0.00005 >= expectedAlongMinimum &&
                   alongSpan <= expectedAlongMaximum + 0.00005 &&
                   normalSpan + 0.00005 >= expectedNormalMinimum &&
                   occupancyRatio >= 0.85 && occupancyRatio <= 1.02;
        }

        /// <summary>
        /// Tests whether flat volume minus folded volume lies in an expected band. The bend term
        /// t²·angle·(K − 0.5) is multiplied by the total bend length, and the band is widened by
        /// 2t³ per bend. The bounds stay 0 when an input guard fails.
        /// </summary>
        internal static bool IsFlatPatternVolumeDeltaConsistent(
            double foldedVolume,
            double flatVolume,
            double thickness,
            double bendAngleRadians,
            double kFactor,
            IEnumerable<double> maximumBendLengths,
            out double expectedSignedDeltaMinimum,
            out double expectedSignedDeltaMaximum)
        {
            expectedSignedDeltaMinimum = 0.0;
            expectedSignedDeltaMaximum = 0.0;
            if (!IsFiniteSheetMetalNumber(foldedVolume) ||
                !IsFiniteSheetMetalNumber(flatVolume) ||
                !IsFiniteSheetMetalNumber(thickness) ||
                !IsFiniteSheetMetalNumber(bendAngleRadians) ||
                !IsFiniteSheetMetalNumber(kFactor) ||
                foldedVolume <= 0.0 || flatVolume <= 0.0 ||
                thickness <= 0.0 || bendAngleRadians <= 0.0 ||
                kFactor <= 0.0 || kFactor >= 1.0 || maximumBendLengths == null)
            {
                return false;
            }

            // Each entry is one bend's length. An empty list, or any non-finite or non-positive
            // length, fails.
            double[] intervalLengths = maximumBendLengths.ToArray();
            if (intervalLengths.Length == 0 ||
                intervalLengths.Any(value => !IsFiniteSheetMetalNumber(value) || value <= 0.0))
            {
                return false;
            }
            double totalBendLength = intervalLengths.Sum();
            if (!IsFiniteSheetMetalNumber(totalBendLength))
                return false;

            double neutralFiberMetric =
                bendAngleRadians * thickness * thickness * (kFactor - 0.5);
            const double zeroNeutralMetric = 0.0;
            // Example: t = 0.001, angle π/2, K = 0.4, two bends of 0.1 each. This gives -1.5708e-7
            // × 0.2 = -3.1416e-8, with a widening of 4e-9, so the band is [-3.5416e-8, 4e-9].
            double expectedNeutralMinimum = neutralFiberMetric * totalBendLength;
            double bendGeometryMetric =
                thickness * thickness * thickness * intervalLengths.Length * 2.0;
            // The band always contains 0, so an unchanged volume passes. K below 0.5 stretches the
            // band to negative deltas, and K above 0.5 to positive deltas.
            expectedSignedDeltaMinimum = Math.Min(zeroNeutralMetric, expectedNeutralMinimum) -
                                         bendGeometryMetric;
            expectedSignedDeltaMaximum = Math.Max(zeroNeutralMetric, expectedNeutralMinimum) +
                                         bendGeometryMetric;

            double signedDelta = flatVolume - foldedVolume;
            // Relative tolerance of 1e-5 of the largest magnitude involved, never below 1e-15.
            // Example: a folded volume of 2e-5 gives 2e-10.
            double tolerance = Math.Max(
                1e-15,
                Math.Max(Math.Abs(foldedVolume),
                    Math.Max(Math.Abs(zeroNeutralMetric),
                        Math.Abs(expectedNeutralMinimum))) * 1e-5);
            return IsFiniteSheetMetalNumber(signedDelta) &&
                   signedDelta >= expectedSignedDeltaMinimum - tolerance &&
                   signedDelta <= expectedSignedDeltaMaximum + tolerance;
        }

        /// <summary>
        /// Rejects NaN and both infinities. Every numeric input and every intermediate ratio in
        /// these checks passes through it.
        /// </summary>
        private static bool IsFiniteSheetMetalNumber(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
