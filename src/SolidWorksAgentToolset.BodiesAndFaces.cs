/*
 * Describes the bodies and faces of a SolidWorks part as descriptor objects and picks one by
 * criteria read from JSON arguments. It also chooses a plane whose straight outer edges outline a
 * sheet metal body's open border. DescribePartBodies and DescribePartFaces walk solid bodies first
 * and then sheet bodies, so body numbering is the same in both lists.
 * TryResolveAutomaticSheetMetalRim picks a body from that list and groups its planar faces by
 * plane. It collects each group's straight outer-loop edges and scores each group on coverage,
 * connectivity and area ratio, using the vector helpers at the end of the file. EdgeResult and
 * BodyResult turn descriptors into anonymous records for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using MathUtility = SolidWorks.Interop.sldworks.MathUtility;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Returns true with resolved set to the best-scoring coplanar face group, or false with a
        /// Spanish message in error. planeTolerance decides which faces share a plane,
        /// minimumLength drops short edges, and thickness scales the endpoint-matching tolerance
        /// and is passed on to ResolveRimBoundaryEdges.
        /// </summary>
        private static bool TryResolveAutomaticSheetMetalRim(
            ModelDoc2 model,
            JObject args,
            double thickness,
            double planeTolerance,
            double minimumLength,
            out RimPlaneCandidate resolved,
            out string error)
        {
            resolved = null;
            error = "";

            var bodies = DescribePartBodies(model);
            // A body_index of 0 or more picks the descriptor with that Index and does not check
            // its kind, so it may name a surface body. Otherwise the solid with the largest volume
            // is used, with area breaking ties.
            int requestedBodyIndex = IntArg(args, "body_index", -1);
            var body = requestedBodyIndex >= 0
                ? bodies.FirstOrDefault(candidate => candidate.Index == requestedBodyIndex)
                : bodies
                    .Where(candidate => string.Equals(candidate.BodyKind, "solid", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(candidate => candidate.Volume)
                    .ThenByDescending(candidate => candidate.Area)
                    .FirstOrDefault();
            // Null means either the requested index does not exist or the part has no solid body.
            if (body == null)
            {
                error = requestedBodyIndex >= 0
                    ? "No existe el cuerpo solicitado para resolver el borde abierto de chapa."
                    : "No se encontro un cuerpo solido para resolver el borde abierto de chapa.";
                return false;
            }

            object[] faceObjects = null;
            // If GetFaces throws, the body is treated as having no faces, no candidates are built,
            // and the method ends with the failure message.
            try { faceObjects = ((IBody2)body.Body).GetFaces() as object[]; }
            catch { }
            var candidates = new List<RimPlaneCandidate>();
            foreach (var item in faceObjects ?? new object[0])
            {
                var face = item as Face2;
                // Faces that TryGetPlanarFaceFrame rejects, including failed casts, are skipped. A
                // face joins the first existing group whose plane it matches within
                // planeTolerance, so grouping depends on face order. Each group keeps the plane of
                // its first face as its reference.
                if (!TryGetPlanarFaceFrame(face, out var origin, out var normal)) continue;

                var planeCandidate = candidates.FirstOrDefault(candidate =>
                    AreFacesCoplanar(face, candidate.Origin, candidate.Normal, planeTolerance));
                if (planeCandidate == null)
                {
                    planeCandidate = new RimPlaneCandidate
                    {
                        Body = body.Body,
                        BodyIndex = body.Index,
                        ReferenceFace = face,
                        Origin = origin,
                        Normal = normal
                    };
                    candidates.Add(planeCandidate);
                }

                planeCandidate.Faces.Add(face);
                // The absolute value guards against signed areas; if GetArea throws, the face
                // stays in the group but adds no area.
                try { planeCandidate.FaceArea += Math.Abs(((IFace2)face).GetArea()); }
                catch { }
            }

            double[] bodyBox = null;
            try { bodyBox = ((IBody2)body.Body).GetBodyBox() as double[]; }
            catch { }
            // The body center is the midpoint of the box, read as min x, y, z followed by max x,
            // y, z. A box of (0,0,0)-(100,50,2) gives (50,25,1). If no box is available, the
            // center falls back to the origin.
            double cx = bodyBox != null && bodyBox.Length >= 6 ? (bodyBox[0] + bodyBox[3]) / 2.0 : 0.0;
            double cy = bodyBox != null && bodyBox.Length >= 6 ? (bodyBox[1] + bodyBox[4]) / 2.0 : 0.0;
            double cz = bodyBox != null && bodyBox.Length >= 6 ? (bodyBox[2] + bodyBox[5]) / 2.0 : 0.0;
            // Endpoints count as touching within four sheet thicknesses, with a floor of 1e-7. A
            // thickness of 0.002 gives 0.008.
            double connectivityTolerance = Math.Max(1e-7, thickness * 4.0);
            foreach (var candidate in candidates)
            {
                candidate.CandidateEdges = DescribeFaceOuterLineEdges(candidate.Faces, minimumLength);
                candidate.ResolvedOuterEdges = ResolveRimBoundaryEdges(
                    candidate.CandidateEdges, candidate.Normal, cx, cy, cz, thickness, chooseOuter: true);
                // Fewer than three edges cannot enclose a region, so scoring is skipped. The
                // filter below drops such groups regardless of their default Score.
                if (candidate.ResolvedOuterEdges.Count < 3) continue;
                double projectedArea;
                candidate.BoundaryCoverage = CalculateRimBoundaryCoverage(
                    candidate.ResolvedOuterEdges, bodyBox, candidate.Normal, out projectedArea);
                candidate.BoundaryConnectivity = CalculateRimBoundaryConnectivity(
                    candidate.ResolvedOuterEdges, connectivityTolerance);
                // Compares the group's face area with the rectangle spanned by its edges. A thin
                // rim covers little of that rectangle and gets a small ratio, while a full flat
                // face gets a ratio near 1. A zero rectangle yields MaxValue, so the penalty below
                // reaches its cap.
                candidate.AreaRatio = projectedArea <= 1e-12
                    ? double.MaxValue
                    : candidate.FaceArea / projectedArea;
                // These thresholds repeat the ones in the final filter and must change together
                // with them.
                if (candidate.BoundaryCoverage < 0.45 || candidate.BoundaryConnectivity < 0.5) continue;
                // Coverage is weighted 4 and connectivity 2, edge count adds up to 1 once there
                // are four edges, and three times the area ratio is subtracted, up to 3. A closed
                // rim with full coverage and ratio 0.1 scores 4+2+1-0.3=6.7. A full face with
                // ratio 1 scores 4.
                candidate.Score = candidate.BoundaryCoverage * 4.0 +
                                  candidate.BoundaryConnectivity * 2.0 +
                                  Math.Min(1.0, candidate.ResolvedOuterEdges.Count / 4.0) -
                                  Math.Min(3.0, candidate.AreaRatio * 3.0);
            }

            // Groups with equal scores go to the one with the smaller face area.
            resolved = candidates
                .Where(candidate => candidate.ResolvedOuterEdges.Count >= 3 &&
                                    candidate.BoundaryCoverage >= 0.45 &&
                                    candidate.BoundaryConnectivity >= 0.5)
                .OrderByDescending(candidate => candidate.Score)
                .ThenBy(candidate => candidate.FaceArea)
                .FirstOrDefault();
            if (resolved != null) return true;

            error = "No se encontro automaticamente un borde abierto coplanar, continuo y representativo del cuerpo de chapa.";
            return false;
        }

        /// <summary>
        /// Gathers straight edges of at least minimumLength (with 1e-9 slack) from the first outer
        /// loop of each face. Edges are keyed by EdgeGeometryKey, so an edge shared by two faces of
        /// the group appears once and the first copy is kept. Inner loops such as holes are never
        /// read.
        /// </summary>
        private static List<EdgeDescriptor> DescribeFaceOuterLineEdges(
            IEnumerable<Face2> faces,
            double minimumLength)
        {
            var edgesByKey = new Dictionary<string, EdgeDescriptor>(StringComparer.Ordinal);
            foreach (var face in faces ?? Enumerable.Empty<Face2>())
            {
                Loop2 loop = null;
                try
                {
                    // If walking the loops throws, the face adds no edges unless an outer loop was
                    // already found.
                    for (Loop2 candidate = ((IFace2)face).GetFirstLoop() as Loop2;
                         candidate != null;
                         candidate = ((ILoop2)candidate).GetNext() as Loop2)
                    {
                        if (((ILoop2)candidate).IsOuter())
                        {
                            loop = candidate;
                            break;
                        }
                    }
                }
                catch { }

                var loopEdges = loop == null ? null : ((ILoop2)loop).GetEdges() as object[];
                foreach (var item in loopEdges ?? new object[0])
                {
                    // The index, body index and kind passed here are fixed values; the callers of
                    // this method read only the kind, length and endpoints of each edge.
                    var edge = DescribeEdge(item as Edge, 0, 0, "solid");
                    if (edge == null ||
                        !string.Equals(edge.Kind, "line", StringComparison.OrdinalIgnoreCase) ||
                        edge.Length + 1e-9 < minimumLength) continue;
                    string key = EdgeGeometryKey(edge);
                    if (!edgesByKey.ContainsKey(key)) edgesByKey[key] = edge;
                }
            }
            return edgesByKey.Values.ToList();
        }

        /// <summary>
        /// Projects the eight corners of the body box and every edge endpoint onto two axes lying
        /// in the plane. It returns the smaller of the two ratios of edge span to body span, each
        /// capped at 1. If the body spans 100 by 50 in the plane and the edges span 100 by 25, the
        /// result is min(1, 0.5) = 0.5.
        /// </summary>
        private static double CalculateRimBoundaryCoverage(
            IList<EdgeDescriptor> edges,
            double[] bodyBox,
            double[] planeNormal,
            out double projectedArea)
        {
            projectedArea = 0.0;
            // With no edges or no usable box, both the coverage and projectedArea are 0.
            if (edges == null || edges.Count == 0 || bodyBox == null || bodyBox.Length < 6)
                return 0.0;

            BuildPlaneBasis(planeNormal, out var firstAxis, out var secondAxis);
            var bodyPoints = new List<double[]>();
            foreach (double x in new[] { bodyBox[0], bodyBox[3] })
            foreach (double y in new[] { bodyBox[1], bodyBox[4] })
            foreach (double z in new[] { bodyBox[2], bodyBox[5] })
                bodyPoints.Add(new[] { x, y, z });

            var rimPoints = new List<double[]>();
            foreach (var edge in edges)
            {
                rimPoints.Add(new[] { edge.StartX, edge.StartY, edge.StartZ });
                rimPoints.Add(new[] { edge.EndX, edge.EndY, edge.EndZ });
            }

            double bodySpanA = ProjectionSpan(bodyPoints, firstAxis);
            double bodySpanB = ProjectionSpan(bodyPoints, secondAxis);
            double rimSpanA = ProjectionSpan(rimPoints, firstAxis);
            double rimSpanB = ProjectionSpan(rimPoints, secondAxis);
            // projectedArea is set before the degenerate-body check, so callers still get the edge
            // rectangle when coverage is 0.
            projectedArea = rimSpanA * rimSpanB;
            // A body flat along either in-plane axis would make the ratios divide by zero, so
            // coverage is reported as 0 instead.
            if (bodySpanA <= 1e-12 || bodySpanB <= 1e-12) return 0.0;

            double coverageA = Math.Min(1.0, rimSpanA / bodySpanA);
            double coverageB = Math.Min(1.0, rimSpanB / bodySpanB);
            return Math.Min(coverageA, coverageB);
        }

        /// <summary>
        /// Returns the share of edge endpoints that lie within tolerance of an endpoint of some
        /// other edge. A closed rectangle of four edges gives 8/8 = 1.0. An open U of three edges
        /// gives 4/6, about 0.67. The pairwise search grows with the square of the edge count.
        /// </summary>
        private static double CalculateRimBoundaryConnectivity(IList<EdgeDescriptor> edges, double tolerance)
        {
            if (edges == null || edges.Count == 0) return 0.0;
            var points = new List<double[]>();
            foreach (var edge in edges)
            {
                points.Add(new[] { edge.StartX, edge.StartY, edge.StartZ });
                points.Add(new[] { edge.EndX, edge.EndY, edge.EndZ });
            }

            int connectedEndpoints = 0;
            for (int index = 0; index < points.Count; index++)
            {
                bool connected = false;
                for (int candidateIndex = 0; candidateIndex < points.Count; candidateIndex++)
                {
                    // Endpoints are stored in pairs, so index / 2 identifies the edge. This test
                    // skips both the point itself and the other end of the same edge.
                    if (candidateIndex == index || candidateIndex / 2 == index / 2) continue;
                    double[] first = points[index];
                    double[] second = points[candidateIndex];
                    double distance = Math.Sqrt(
                        Math.Pow(first[0] - second[0], 2.0) +
                        Math.Pow(first[1] - second[1], 2.0) +
                        Math.Pow(first[2] - second[2], 2.0));
                    if (distance > tolerance) continue;
                    connected = true;
                    break;
                }
                if (connected) connectedEndpoints++;
            }
            return points.Count == 0 ? 0.0 : (double)connectedEndpoints / points.Count;
        }

        /// <summary>
        /// Builds two unit axes at right angles to each other and to the normal. The reference is z
        /// unless the normal is within about 25 degrees of z, where y is used so the cross product
        /// does not shrink toward zero. A normal of (0,0,1) uses y and gives axes (1,0,0) and
        /// (0,1,0).
        /// </summary>
        private static void BuildPlaneBasis(double[] normal, out double[] firstAxis, out double[] secondAxis)
        {
            var unitNormal = NormalizeVector(normal);
            var reference = Math.Abs(unitNormal[2]) < 0.9
                ? new[] { 0.0, 0.0, 1.0 }
                : new[] { 0.0, 1.0, 0.0 };
            firstAxis = NormalizeVector(CrossProduct(reference, unitNormal));
            secondAxis = NormalizeVector(CrossProduct(unitNormal, firstAxis));
        }

        /// <summary>
        /// Missing components count as 0. A null or near-zero vector becomes (0,0,1), so later
        /// steps never divide by zero length.
        /// </summary>
        private static double[] NormalizeVector(double[] vector)
        {
            double x = vector != null && vector.Length > 0 ? vector[0] : 0.0;
            double y = vector != null && vector.Length > 1 ? vector[1] : 0.0;
            double z = vector != null && vector.Length > 2 ? vector[2] : 0.0;
            double length = Math.Sqrt(x * x + y * y + z * z);
            return length <= 1e-12 ? new[] { 0.0, 0.0, 1.0 } : new[] { x / length, y / length, z / length };
        }

        /// <summary>
        /// Both arrays must hold at least three elements.
        /// </summary>
        private static double[] CrossProduct(double[] first, double[] second)
        {
            return new[]
            {
                first[1] * second[2] - first[2] * second[1],
                first[2] * second[0] - first[0] * second[2],
                first[0] * second[1] - first[1] * second[0]
            };
        }

        /// <summary>
        /// The span is the spread of dot products along the axis. With a unit axis from
        /// BuildPlaneBasis, it is a length in model units.
        /// </summary>
        private static double ProjectionSpan(IEnumerable<double[]> points, double[] axis)
        {
            var values = (points ?? Enumerable.Empty<double[]>())
                .Select(point => point[0] * axis[0] + point[1] * axis[1] + point[2] * axis[2])
                .ToList();
            return values.Count == 0 ? 0.0 : values.Max() - values.Min();
        }

        /// <summary>
        /// entity_id is empty when no entity reference is given; the other fields copy the
        /// descriptor unchanged.
        /// </summary>
        private static object EdgeResult(EdgeDescriptor edge, CadEntityRef entity)
        {
            return new
            {
                edge_index = edge.Index,
                entity_id = entity == null ? "" : entity.Id,
                body_index = edge.BodyIndex,
                body_kind = edge.BodyKind,
                kind = edge.Kind,
                length = edge.Length,
                radius = edge.Radius,
                center = new[] { edge.CenterX, edge.CenterY, edge.CenterZ },
                adjacent_face_count = edge.AdjacentFaceCount
            };
        }

        /// <summary>
        /// A null fault code array is reported as an empty array, and append and mark are echoed as
        /// given.
        /// </summary>
        private static object BodyResult(BodyDescriptor body, CadEntityRef entity, bool append, int mark)
        {
            return new
            {
                body_index = body.Index,
                entity_id = entity == null ? "" : entity.Id,
                body_kind = body.BodyKind,
                name = body.Name,
                volume = body.Volume,
                area = body.Area,
                face_count = body.FaceCount,
                integrity_checked = body.IntegrityChecked,
                fault_count = body.FaultCount,
                fault_error_codes = body.FaultErrorCodes ?? new int[0],
                bounding_box = new[] { body.MinX, body.MinY, body.MinZ, body.MaxX, body.MaxY, body.MaxZ },
                center = new[] { body.CenterX, body.CenterY, body.CenterZ },
                size = new[] { body.SizeX, body.SizeY, body.SizeZ },
                append,
                mark
            };
        }

        /// <summary>
        /// A model that is not a part yields an empty list. Index runs on from solid bodies into
        /// sheet bodies, so solids always get the lower numbers.
        /// </summary>
        private static List<BodyDescriptor> DescribePartBodies(ModelDoc2 model)
        {
            var result = new List<BodyDescriptor>();
            var part = model as PartDoc;
            int order = 0;
            foreach (var bodyType in new[]
            {
                new { Type = (int)swBodyType_e.swSolidBody, Kind = "solid" },
                new { Type = (int)swBodyType_e.swSheetBody, Kind = "surface" }
            })
            {
                var bodies = part == null ? null : ((IPartDoc)part).GetBodies2(bodyType.Type, true) as object[];
                foreach (var item in bodies ?? new object[0])
                {
                    var body = item as Body2;
                    if (body == null) continue;
                    var bodyBox = ((IBody2)body).GetBodyBox() as double[] ?? new double[0];
                    // With density 1.0 the result array is read with volume at position 3 and area
                    // at position 4. Absolute values are taken, and a short array leaves both at
                    // 0.
                    var massProps = ((IBody2)body).GetMassProperties(1.0) as double[] ?? new double[0];
                    bool integrityChecked = false;
                    int faultCount = -1;
                    int[] faultCodes = new int[0];
                    // A null fault list or an exception leaves integrityChecked false and
                    // faultCount -1, so "not checked" can be told apart from "checked, zero
                    // faults".
                    try
                    {
                        var faults = ((IBody2)body).Check3;
                        if (faults != null)
                        {
                            integrityChecked = true;
                            faultCount = faults.Count;
                            var codes = new List<int>();
                            for (int fault = 0; fault < faultCount; fault++)
                                codes.Add(faults.get_ErrorCode(fault));
                            faultCodes = codes.ToArray();
                        }
                    }
                    catch
                    {
                        integrityChecked = false;
                        faultCount = -1;
                    }
                    result.Add(new BodyDescriptor
                    {
                        Index = order++,
                        Body = body,
                        BodyKind = bodyType.Kind,
                        Name = string.IsNullOrWhiteSpace(((IBody2)body).Name)
                            ? bodyType.Kind + "_body_" + order
                            : ((IBody2)body).Name,
                        Volume = massProps.Length > 3 ? Math.Abs(massProps[3]) : 0.0,
                        Area = massProps.Length > 4 ? Math.Abs(massProps[4]) : 0.0,
                        FaceCount = ((IBody2)body).GetFaceCount(),
                        IntegrityChecked = integrityChecked,
                        FaultCount = faultCount,
                        FaultErrorCodes = faultCodes,
                        MinX = bodyBox.Length >= 6 ? bodyBox[0] : 0.0,
                        MinY = bodyBox.Length >= 6 ? bodyBox[1] : 0.0,
                        MinZ = bodyBox.Length >= 6 ? bodyBox[2] : 0.0,
                        MaxX = bodyBox.Length >= 6 ? bodyBox[3] : 0.0,
                        MaxY = bodyBox.Length >= 6 ? bodyBox[4] : 0.0,
                        MaxZ = bodyBox.Length >= 6 ? bodyBox[5] : 0.0
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Filters by body_kind, then either takes the body whose center lies furthest toward one
        /// side along an axis, or ranks by a measure. Measures are area, size along the axis, or
        /// volume with area used when volume is 0, as it is for surface bodies. Ties go to the
        /// lower Index. Any strategy other than extreme or smallest acts as largest.
        /// </summary>
        private static BodyDescriptor SelectBodyByCriteria(IEnumerable<BodyDescriptor> source, JObject args)
        {
            string bodyKind = (S(args, "body_kind", "any") ?? "any").Trim().ToLowerInvariant();
            string strategy = (S(args, "strategy", "largest") ?? "largest").Trim().ToLowerInvariant();
            string measure = (S(args, "measure", "volume") ?? "volume").Trim().ToLowerInvariant();
            string axis = (S(args, "axis", "z") ?? "z").Trim().ToLowerInvariant();
            string side = (S(args, "side", "max") ?? "max").Trim().ToLowerInvariant();
            IEnumerable<BodyDescriptor> bodies = source ?? Enumerable.Empty<BodyDescriptor>();
            if (bodyKind.Length > 0 && bodyKind != "any")
                bodies = bodies.Where(body => string.Equals(body.BodyKind, bodyKind, StringComparison.OrdinalIgnoreCase));
            // Returns null when the filter leaves no body, including for an unknown body_kind.
            if (!bodies.Any()) return null;

            Func<BodyDescriptor, double> coordinate = axis == "x" ? (Func<BodyDescriptor, double>)(body => body.CenterX) :
                axis == "y" ? (Func<BodyDescriptor, double>)(body => body.CenterY) : body => body.CenterZ;
            if (strategy == "extreme") return OrderByExtremeCoordinate(bodies, coordinate,
                body => body.Volume > 0.0 ? body.Volume : body.Area, side == "min").FirstOrDefault();

            Func<BodyDescriptor, double> size = axis == "x" ? (Func<BodyDescriptor, double>)(body => body.SizeX) :
                axis == "y" ? (Func<BodyDescriptor, double>)(body => body.SizeY) : body => body.SizeZ;
            Func<BodyDescriptor, double> metric = measure == "area" ? (Func<BodyDescriptor, double>)(body => body.Area) :
                measure == "size" ? size :
                (Func<BodyDescriptor, double>)(body => body.Volume > 0.0 ? body.Volume : body.Area);
            return strategy == "smallest"
                ? bodies.OrderBy(metric).ThenBy(body => body.Index).FirstOrDefault()
                : bodies.OrderByDescending(metric).ThenBy(body => body.Index).FirstOrDefault();
        }

        /// <summary>
        /// Lists every face of solid bodies and then of sheet bodies. bodyOrder advances even when
        /// a body cast fails, so BodyIndex follows the same numbering as DescribePartBodies under
        /// the same enumeration.
        /// </summary>
        private static List<FaceDescriptor> DescribePartFaces(ModelDoc2 model)
        {
            var result = new List<FaceDescriptor>();
            var part = model as PartDoc;
            int order = 0;
            int bodyOrder = 0;
            foreach (var bodyType in new[]
            {
                new { Type = (int)swBodyType_e.swSolidBody, Kind = "solid" },
                new { Type = (int)swBodyType_e.swSheetBody, Kind = "surface" }
            })
            {
                var bodies = part == null ? null : ((IPartDoc)part).GetBodies2(bodyType.Type, true) as object[];
                foreach (var bodyItem in bodies ?? new object[0])
                {
                    var body = bodyItem as Body2;
                    int currentBodyIndex = bodyOrder++;
                    var faces = (object)body == null ? null : ((IBody2)body).GetFaces() as object[];
                    foreach (var faceItem in faces ?? new object[0])
                    {
                        var face = faceItem as Face2;
                        if (face == null) continue;
                        // The face center is the midpoint of its box, and plane origin and normal
                        // stay 0 when the face is not planar.
                        double[] box = ((IFace2)face).GetBox() as double[] ?? new double[0];
                        var surface = ((IFace2)face).GetSurface() as Surface;
                        double[] planeOrigin;
                        double[] planeNormal;
                        bool framesResolved = TryGetPlanarFaceFrame(face, out planeOrigin, out planeNormal);
                        result.Add(new FaceDescriptor
                        {
                            Index = order++,
                            BodyIndex = currentBodyIndex,
                            Face = face,
                            BodyKind = bodyType.Kind,
                            Kind = SurfaceKind(surface),
                            Area = ((IFace2)face).GetArea(),
                            CenterX = box.Length >= 6 ? (box[0] + box[3]) / 2 : 0.0,
                            CenterY = box.Length >= 6 ? (box[1] + box[4]) / 2 : 0.0,
                            CenterZ = box.Length >= 6 ? (box[2] + box[5]) / 2 : 0.0,
                            PlaneOriginX = framesResolved ? planeOrigin[0] : 0.0,
                            PlaneOriginY = framesResolved ? planeOrigin[1] : 0.0,
                            PlaneOriginZ = framesResolved ? planeOrigin[2] : 0.0,
                            NormalX = framesResolved ? planeNormal[0] : 0.0,
                            NormalY = framesResolved ? planeNormal[1] : 0.0,
                            NormalZ = framesResolved ? planeNormal[2] : 0.0
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The first test that succeeds names the surface. Each query is wrapped so that one that
        /// throws falls through to the next, and a surface that passes none is called freeform.
        /// </summary>
        private static string SurfaceKind(Surface surface)
        {
            if (surface == null) return "unknown";
            try { if (((ISurface)surface).IsPlane()) return "planar"; } catch { }
            try { if (((ISurface)surface).IsCylinder()) return "cylindrical"; } catch { }
            try { if (((ISurface)surface).IsCone()) return "conical"; } catch { }
            try { if (((ISurface)surface).IsSphere()) return "spherical"; } catch { }
            try { if (((ISurface)surface).IsTorus()) return "toroidal"; } catch { }
            return "freeform";
        }

        /// <summary>
        /// Narrows faces by body_index, body_kind and surface kind, where kind uses the names
        /// SurfaceKind returns, such as "planar". It then takes the smallest face, the extreme face
        /// along an axis, or by default the largest. OrderBy is stable, so faces of equal area keep
        /// their listing order.
        /// </summary>
        private static FaceDescriptor SelectFaceByCriteria(IEnumerable<FaceDescriptor> source, JObject args)
        {
            string kind = (S(args, "kind", "any") ?? "any").Trim().ToLowerInvariant();
            string bodyKind = (S(args, "body_kind", "any") ?? "any").Trim().ToLowerInvariant();
            string strategy = (S(args, "strategy", "largest") ?? "largest").Trim().ToLowerInvariant();
            int bodyIndex = IntArg(args, "body_index", -1);
            IEnumerable<FaceDescriptor> faces = source ?? Enumerable.Empty<FaceDescriptor>();
            if (bodyIndex >= 0) faces = faces.Where(face => face.BodyIndex == bodyIndex);
            if (bodyKind.Length > 0 && bodyKind != "any")
                faces = faces.Where(face => string.Equals(face.BodyKind, bodyKind, StringComparison.OrdinalIgnoreCase));
            if (kind.Length > 0 && kind != "any") faces = faces.Where(face => string.Equals(face.Kind, kind, StringComparison.OrdinalIgnoreCase));
            if (!faces.Any()) return null;
            if (strategy == "smallest") return faces.OrderBy(face => face.Area).FirstOrDefault();
            if (strategy == "extreme")
            {
                string axis = (S(args, "axis", "z") ?? "z").Trim().ToLowerInvariant();
                string side = (S(args, "side", "max") ?? "max").Trim().ToLowerInvariant();
                Func<FaceDescriptor, double> coordinate = axis == "x" ? (Func<FaceDescriptor, double>)(face => face.CenterX) :
                    axis == "y" ? (Func<FaceDescriptor, double>)(face => face.CenterY) : face => face.CenterZ;
                return OrderByExtremeCoordinate(faces, coordinate, face => face.Area, side == "min").FirstOrDefault();
            }
            return faces.OrderByDescending(face => face.Area).FirstOrDefault();
        }
    }
}
