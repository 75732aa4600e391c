/*
 * Provides the edge and sheet-metal geometry helpers of the SolidWorks agent toolset. Edges are
 * captured as geometry signatures (endpoints, curve length, linearity) and persistent references.
 * After the model changes they are found again by trying, in order, the persistent reference, an
 * exact endpoint match, and the best-scoring collinear linear edge. Other helpers check face
 * loops, check that a projected wall outline is an axis-aligned rectangle and that wall surfaces
 * pair up, and build edge-flange sketch profiles and length corrections. SolidWorks exceptions are
 * caught and turned into null or false, and user-facing errors are Spanish strings.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Management;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ModelDoc2 = SolidWorks.Interop.sldworks.ModelDoc2;
using Newtonsoft.Json;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Integer codes for flange position types, produced by EdgeFlangePositionTypeFromName and
        /// compared by the length and offset calculations below.
        /// </summary>
        private const int FlangePositionMaterialInside = 1;
        private const int FlangePositionMaterialOutside = 2;
        private const int FlangePositionBendOutside = 3;
        private const int FlangePositionBendCenterLine = 4;
        private const int FlangePositionBendSharp = 5;
        private const int FlangePositionBendTangent = 6;
        /// <summary>
        /// Dimension-origin code; only this value enables the outer virtual sharp corrections.
        /// </summary>
        private const int FlangeOriginOuterVirtualSharp = 1;

        /// <summary>
        /// Returns true only for exactly four non-null surfaces that split into matching groups of
        /// two or four. Each group needs areas within 2% of its largest area and along-spans within
        /// max(0.0001, 1% of the seed edge length).
        /// </summary>
        private static bool ValidateSheetMetalWallSurfaceSymmetry(IList<SheetMetalWallSurfaceAudit> surfaces, double lengthTolerance)
        {
            if (surfaces == null || surfaces.Count != 4 || surfaces.Any(surface => surface == null))
                return false;

            var remaining = new List<SheetMetalWallSurfaceAudit>(surfaces);
            while (remaining.Count > 0)
            {
                var seed = remaining[0];
                // Grouping is relative to the current seed rather than transitive. If a pair is
                // removed first, the last two surfaces must match each other on the next pass.
                var related = remaining.Where(surface => Math.Abs(surface.EdgeLength - seed.EdgeLength) <= lengthTolerance).ToList();
                if (related.Count != 2 && related.Count != 4)
                    return false;

                var minimumArea = related.Min(surface => surface.Area);
                var maximumArea = related.Max(surface => surface.Area);
                // This is always the larger area, so the ratio is the spread over the maximum.
                // Example: areas 100 and 101.5 give 1.5 / 101.5 ≈ 0.0148, which passes the 0.02
                // limit.
                var areaBase = Math.Max(minimumArea, maximumArea);
                if (areaBase <= 0d || (maximumArea - minimumArea) / areaBase > 0.02d)
                    return false;

                var minimumAlongSpan = related.Min(surface => surface.AlongSpan);
                var maximumAlongSpan = related.Max(surface => surface.AlongSpan);
                // Example: a seed edge length of 0.05 gives a span tolerance of 0.0005. Very short
                // edges use the 0.0001 floor.
                var spanTolerance = Math.Max(0.0001d, seed.EdgeLength * 0.01d);
                if (maximumAlongSpan - minimumAlongSpan > spanTolerance)
                    return false;

                // Removing the matched group shrinks the list, so the loop ends after at most two
                // passes for four surfaces.
                foreach (var surface in related)
                    remaining.Remove(surface);
            }

            return true;
        }

        /// <summary>
        /// Collects the distinct start and end points of every edge in every loop of the face,
        /// deduplicated through AddUniquePoint. If SolidWorks throws partway through, the points
        /// gathered so far are returned.
        /// </summary>
        private static List<double[]> GetFaceBoundaryPoints(Face2 face)
        {
            var points = new List<double[]>();
            try
            {
                for (var loop = face?.GetFirstLoop() as Loop2; loop != null; loop = loop.GetNext() as Loop2)
                {
                    var loopEdges = loop.GetEdges() as object[];
                    foreach (var rawEdge in loopEdges ?? new object[0])
                    {
                        var signature = CaptureEdgeGeometrySignature(rawEdge as Edge);
                        AddUniquePoint(points, signature?.Start);
                        AddUniquePoint(points, signature?.End);
                    }
                }
            }
            catch
            {
            }
            return points;
        }

        /// <summary>
        /// Convenience wrapper that discards the outer-loop edge list and keeps only the validity
        /// result and the loop counts.
        /// </summary>
        private static bool TryGetFaceLoopTopology(Face2 face, out int loopCount, out int innerLoopCount)
        {
            List<EdgeGeometrySignature> outerLoopEdges;
            return TryGetFaceLoopGeometry(face, out loopCount, out innerLoopCount, out outerLoopEdges);
        }

        /// <summary>
        /// Walks the loops of a face and collects a signature for each outer-loop edge. It succeeds
        /// only if the walk matches GetLoopCount, finds exactly one outer loop with at least three
        /// edges, and every outer edge has finite endpoints.
        /// </summary>
        private static bool TryGetFaceLoopGeometry(Face2 face, out int loopCount, out int innerLoopCount, out List<EdgeGeometrySignature> outerLoopEdges)
        {
            loopCount = 0;
            innerLoopCount = 0;
            outerLoopEdges = new List<EdgeGeometrySignature>();
            if (face == null)
                return false;
            try
            {
                var declaredLoops = face.GetLoopCount();
                var outerCount = 0;
                var loop = face.GetFirstLoop() as Loop2;
                var iterations = 0;
                // Guards against a loop chain that never ends. Because of the post-increment, a
                // walk that reaches 10000 loops fails the check in the return statement.
                while (loop != null && iterations++ < 10000)
                {
                    loopCount++;
                    if (loop.IsOuter())
                    {
                        outerCount++;
                        var rawEdges = loop.GetEdges() as Array;
                        // An early false leaves loopCount and the edge list holding what was
                        // gathered up to this point. Only the catch path resets them.
                        if (rawEdges == null || rawEdges.Length == 0)
                            return false;
                        foreach (var rawEdge in rawEdges)
                        {
                            var signature = CaptureEdgeGeometrySignature(rawEdge as Edge);
                            if (signature == null || !IsFinitePoint(signature.Start) || !IsFinitePoint(signature.End))
                                return false;
                            outerLoopEdges.Add(signature);
                        }
                    }
                    else
                    {
                        innerLoopCount++;
                    }
                    loop = loop.GetNext() as Loop2;
                }

                return iterations < 10000
                    && declaredLoops == loopCount
                    && loopCount > 0
                    && outerCount == 1
                    && outerLoopEdges.Count >= 3;
            }
            catch
            {
                loopCount = 0;
                innerLoopCount = 0;
                outerLoopEdges.Clear();
                return false;
            }
        }

        /// <summary>
        /// Each projected edge is [x1, y1, x2, y2], and all of them must be linear. The check
        /// passes only when the edges form the outline of an axis-aligned rectangle. Each edge must
        /// lie flat on exactly one side of the bounding box, and the edges on each side must cover
        /// that side end to end without gaps or overlaps.
        /// </summary>
        internal static bool MeetsSheetMetalWallOuterLoopContract(
            IList<double[]> projectedEdges,
            int linearEdgeCount)
        {
            if (projectedEdges == null
                || projectedEdges.Count < 4
                || projectedEdges.Count > 10000
                || linearEdgeCount != projectedEdges.Count
                || projectedEdges.Any(edge => edge == null || edge.Length < 4 || edge.Any(value => double.IsNaN(value) || double.IsInfinity(value))))
            {
                return false;
            }

            var minX = projectedEdges.Min(edge => Math.Min(edge[0], edge[2]));
            var maxX = projectedEdges.Max(edge => Math.Max(edge[0], edge[2]));
            var minY = projectedEdges.Min(edge => Math.Min(edge[1], edge[3]));
            var maxY = projectedEdges.Max(edge => Math.Max(edge[1], edge[3]));
            var spanX = maxX - minX;
            var spanY = maxY - minY;
            var maximumSpan = Math.Max(spanX, spanY);
            // The tolerance scales with the part: a largest span of 0.2 gives max(1e-8, 2e-7) =
            // 2e-7.
            var tolerance = Math.Max(1e-8, maximumSpan * 1e-6);
            if (!IsFiniteSheetMetalNumber(spanX)
                || !IsFiniteSheetMetalNumber(spanY)
                || !IsFiniteSheetMetalNumber(maximumSpan)
                || !IsFiniteSheetMetalNumber(tolerance)
                || spanX <= tolerance
                || spanY <= tolerance)
            {
                return false;
            }

            var leftEdges = new List<double[]>();
            var rightEdges = new List<double[]>();
            var bottomEdges = new List<double[]>();
            var topEdges = new List<double[]>();
            foreach (var edge in projectedEdges)
            {
                var vertical = Math.Abs(edge[0] - edge[2]) <= tolerance;
                var horizontal = Math.Abs(edge[1] - edge[3]) <= tolerance;
                var atMinimumX = Math.Abs(edge[0] - minX) <= tolerance && Math.Abs(edge[2] - minX) <= tolerance;
                var atMaximumX = Math.Abs(edge[0] - maxX) <= tolerance && Math.Abs(edge[2] - maxX) <= tolerance;
                var atMinimumY = Math.Abs(edge[1] - minY) <= tolerance && Math.Abs(edge[3] - minY) <= tolerance;
                var atMaximumY = Math.Abs(edge[1] - maxY) <= tolerance && Math.Abs(edge[3] - maxY) <= tolerance;
                // A vertical edge must lie on exactly one of the two x extremes. Its y range
                // becomes an interval on that side.
                if (vertical && !horizontal && atMinimumX != atMaximumX)
                {
                    var interval = new[] { Math.Min(edge[1], edge[3]), Math.Max(edge[1], edge[3]) };
                    if (atMinimumX) leftEdges.Add(interval);
                    else rightEdges.Add(interval);
                }
                else if (horizontal && !vertical && atMinimumY != atMaximumY)
                {
                    var interval = new[] { Math.Min(edge[0], edge[2]), Math.Max(edge[0], edge[2]) };
                    if (atMinimumY) bottomEdges.Add(interval);
                    else topEdges.Add(interval);
                }
                else
                {
                    // Any diagonal edge, or one inside the box rather than on a side, breaks the
                    // rectangle contract.
                    return false;
                }
            }

            return IntervalsTileBoundary(leftEdges, minY, maxY, tolerance)
                && IntervalsTileBoundary(rightEdges, minY, maxY, tolerance)
                && IntervalsTileBoundary(bottomEdges, minX, maxX, tolerance)
                && IntervalsTileBoundary(topEdges, minX, maxX, tolerance);
        }

        /// <summary>
        /// Checks that the intervals chain from minimum to maximum. Each interval must start within
        /// tolerance of where the previous one ended and have a length above tolerance. Example:
        /// [0, 0.05] and [0.05, 0.1] tile the range 0 to 0.1, but [0, 0.04] and [0.05, 0.1] leave a
        /// gap and fail.
        /// </summary>
        private static bool IntervalsTileBoundary(
            IList<double[]> intervals,
            double minimum,
            double maximum,
            double tolerance)
        {
            if (intervals == null || intervals.Count == 0)
                return false;
            var sorted = intervals
                .Where(interval => interval != null && interval.Length >= 2)
                .OrderBy(interval => interval[0])
                .ThenBy(interval => interval[1])
                .ToList();
            // Null or short entries are filtered out of the sorted list, so the count drops and
            // the whole side fails.
            if (sorted.Count != intervals.Count || Math.Abs(sorted[0][0] - minimum) > tolerance)
                return false;
            var cursor = sorted[0][1];
            if (cursor - sorted[0][0] <= tolerance || cursor > maximum + tolerance)
                return false;
            for (var index = 1; index < sorted.Count; index++)
            {
                var start = sorted[index][0];
                var end = sorted[index][1];
                if (end - start <= tolerance || start < cursor - tolerance || start > cursor + tolerance || end > maximum + tolerance)
                    return false;
                cursor = end;
            }
            return Math.Abs(cursor - maximum) <= tolerance;
        }

        /// <summary>
        /// Adds a copy of the first three coordinates, so changes to the caller's array later do
        /// not alter the stored point. Points within 1e-8 on every axis of an existing entry are
        /// skipped.
        /// </summary>
        private static void AddUniquePoint(ICollection<double[]> points, double[] candidate)
        {
            if (points == null || !IsFinitePoint(candidate))
                return;

            if (points.Any(existing => PointsAreNear(existing, candidate, 1e-8)))
                return;

            points.Add(new[] { candidate[0], candidate[1], candidate[2] });
        }

        /// <summary>
        /// Returns the SolidWorks persistent reference bytes for an entity. Returns null if either
        /// argument is null or the call fails.
        /// </summary>
        private static byte[] CapturePersistentReference(ModelDoc2 model, object entity)
        {
            try
            {
                if (model == null || entity == null)
                    return null;
                return model.Extension.GetPersistReference3(entity) as byte[];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a signature from the edge's curve parameters. The length is measured over the
        /// parameter range, with its sign dropped. Returns null when the curve or its parameters
        /// are unavailable, or when SolidWorks throws.
        /// </summary>
        private static EdgeGeometrySignature CaptureEdgeGeometrySignature(Edge edge)
        {
            if (edge == null)
                return null;

            try
            {
                var curveValue = edge.GetCurve();
                var paramsValue = edge.GetCurveParams3();
                var curve = curveValue as Curve;
                var curveParams = paramsValue as CurveParamData;
                if (curve == null || curveParams == null)
                    return null;

                return new EdgeGeometrySignature
                {
                    Start = curveParams.StartPoint as double[],
                    End = curveParams.EndPoint as double[],
                    Length = Math.Abs(curve.GetLength3(curveParams.UMinValue, curveParams.UMaxValue)),
                    IsLinear = curve.IsLine()
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries three lookups in order and returns the first hit: the persistent reference, an
        /// exact endpoint match, then the best collinear match. The caller's fallback is used only
        /// when all three find nothing.
        /// </summary>
        private static Edge ResolveStableEdge(ModelDoc2 model, EdgeGeometrySignature signature, byte[] reference, Edge fallback)
        {
            // Null is passed as the fallback so that an unresolved reference falls through to the
            // geometric searches instead of returning early.
            var persistentEdge = ResolvePersistentEdge(model, reference, null);
            if (persistentEdge != null)
                return persistentEdge;

            var geometricEdge = ResolveEdgeByGeometry(model, signature);
            if (geometricEdge != null)
                return geometricEdge;

            var collinearEdge = ResolveCollinearEdgeByGeometry(model, signature);
            return collinearEdge ?? fallback;
        }

        /// <summary>
        /// Scans every edge of the part's solid bodies. It returns the first edge whose length is
        /// within 1e-7 of the signature and whose endpoints match within 1e-7 in either direction.
        /// A model that is not a part yields no bodies, so the result is null.
        /// </summary>
        private static Edge ResolveEdgeByGeometry(ModelDoc2 model, EdgeGeometrySignature signature)
        {
            if (model == null || signature == null || signature.Start == null || signature.Start.Length < 3 || signature.End == null || signature.End.Length < 3)
                return null;

            var part = model as PartDoc;
            var bodies = part?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
            foreach (var rawBody in bodies ?? new object[0])
            {
                var body = rawBody as Body2;
                var edges = body?.GetEdges() as object[];
                foreach (var rawEdge in edges ?? new object[0])
                {
                    var edge = rawEdge as Edge;
                    var candidate = CaptureEdgeGeometrySignature(edge);
                    if (candidate == null || Math.Abs(candidate.Length - signature.Length) > 0.0000001d)
                        continue;

                    var sameOrientation = PointsAreNear(candidate.Start, signature.Start, 0.0000001d) && PointsAreNear(candidate.End, signature.End, 0.0000001d);
                    var inverseOrientation = PointsAreNear(candidate.Start, signature.End, 0.0000001d) && PointsAreNear(candidate.End, signature.Start, 0.0000001d);
                    if (sameOrientation || inverseOrientation)
                        return edge;
                }
            }
            return null;
        }

        /// <summary>
        /// Used when a linear edge has been split, trimmed or shifted slightly. Among the linear
        /// edges that pass TryScoreCollinearEdgeMatch, it keeps the one with the lowest score. On a
        /// tie, the first edge found wins.
        /// </summary>
        private static Edge ResolveCollinearEdgeByGeometry(ModelDoc2 model, EdgeGeometrySignature signature)
        {
            if (model == null || signature == null || !signature.IsLinear || signature.Start == null || signature.Start.Length < 3 || signature.End == null || signature.End.Length < 3)
                return null;

            var part = model as PartDoc;
            var bodies = part?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
            Edge bestEdge = null;
            var bestScore = double.MaxValue;
            // Line tolerance is 0.25% of the signature length, clamped between 1e-6 and 0.00025.
            // Example: a 0.04 edge gives 0.0001, and a 0.2 edge would give 0.0005 but is capped at
            // 0.00025.
            var lineTolerance = Math.Max(0.000001d, Math.Min(Math.Max(signature.Length, 0.000001d) * 0.0025d, 0.00025d));
            foreach (var rawBody in bodies ?? new object[0])
            {
                var body = rawBody as Body2;
                var edges = body?.GetEdges() as object[];
                foreach (var rawEdge in edges ?? new object[0])
                {
                    var edge = rawEdge as Edge;
                    var candidate = CaptureEdgeGeometrySignature(edge);
                    if (candidate == null || !candidate.IsLinear || !TryScoreCollinearEdgeMatch(signature.Start, signature.End, candidate.Start, candidate.End, lineTolerance, out var score) || score >= bestScore)
                        continue;

                    bestEdge = edge;
                    bestScore = score;
                }
            }
            return bestEdge;
        }

        private static bool PointsAreNear(double[] first, double[] second, double tolerance)
        {
            if (first == null || first.Length < 3 || second == null || second.Length < 3)
                return false;
            return Math.Abs(first[0] - second[0]) <= tolerance && Math.Abs(first[1] - second[1]) <= tolerance && Math.Abs(first[2] - second[2]) <= tolerance;
        }

        /// <summary>
        /// Accepts a candidate that is nearly parallel, lies close to the original's infinite line,
        /// and overlaps it by at least a quarter of the shorter edge. The score mostly reflects
        /// misalignment, then distance, length difference and midpoint offset. Example: original
        /// (0,0,0) to (0.1,0,0) and candidate (0.02,0,0) to (0.1,0,0) give a length mismatch of 0.2
        /// and a midpoint offset of 0.1, for a score of 0.3.
        /// </summary>
        internal static bool TryScoreCollinearEdgeMatch(double[] originalStart, double[] originalEnd, double[] candidateStart, double[] candidateEnd, double lineTolerance, out double score)
        {
            score = double.MaxValue;
            if (!IsFinitePoint(originalStart) || !IsFinitePoint(originalEnd) || !IsFinitePoint(candidateStart) || !IsFinitePoint(candidateEnd) || double.IsNaN(lineTolerance) || double.IsInfinity(lineTolerance) || lineTolerance <= 0d)
                return false;

            var originalVector = SubtractPoints(originalEnd, originalStart);
            var candidateVector = SubtractPoints(candidateEnd, candidateStart);
            var originalLength = VectorLength(originalVector);
            var candidateLength = VectorLength(candidateVector);
            if (originalLength <= 1e-9 || candidateLength <= 1e-9)
                return false;

            // The absolute cosine accepts either direction. 0.9995 allows roughly 1.8 degrees of
            // tilt.
            var directionAlignment = Math.Abs(Dot(originalVector, candidateVector) / (originalLength * candidateLength));
            if (directionAlignment < 0.9995d)
                return false;

            var startDistance = DistanceToInfiniteLine(candidateStart, originalStart, originalVector, originalLength);
            var endDistance = DistanceToInfiniteLine(candidateEnd, originalStart, originalVector, originalLength);
            var maximumPointDistance = Math.Max(startDistance, endDistance);
            if (maximumPointDistance > lineTolerance)
                return false;

            // Candidate endpoints are projected onto the original as distances from its start, so
            // the original covers the range 0 to originalLength.
            var candidateStartParameter = Dot(SubtractPoints(candidateStart, originalStart), originalVector) / originalLength;
            var candidateEndParameter = Dot(SubtractPoints(candidateEnd, originalStart), originalVector) / originalLength;
            var candidateMinimum = Math.Min(candidateStartParameter, candidateEndParameter);
            var candidateMaximum = Math.Max(candidateStartParameter, candidateEndParameter);
            var overlap = Math.Min(originalLength, candidateMaximum) - Math.Max(0d, candidateMinimum);
            var minimumOverlap = Math.Max(0.0000001d, Math.Min(originalLength, candidateLength) * 0.25d);
            if (overlap < minimumOverlap)
                return false;

            var lengthMismatch = Math.Abs(candidateLength - originalLength) / Math.Max(originalLength, candidateLength);
            var candidateMidpoint = (candidateMinimum + candidateMaximum) * 0.5d;
            var midpointDelta = Math.Abs(candidateMidpoint - originalLength * 0.5d) / originalLength;
            // Misalignment is weighted 1000 times so that direction dominates. The other three
            // terms are each ratios near the 0 to 1 range.
            score = (1d - directionAlignment) * 1000d
                + maximumPointDistance / lineTolerance
                + lengthMismatch
                + midpointDelta;
            return true;
        }

        private static bool IsFinitePoint(double[] point)
        {
            return point != null
                && point.Length >= 3
                && !double.IsNaN(point[0]) && !double.IsInfinity(point[0])
                && !double.IsNaN(point[1]) && !double.IsInfinity(point[1])
                && !double.IsNaN(point[2]) && !double.IsInfinity(point[2]);
        }

        private static double[] SubtractPoints(double[] first, double[] second)
        {
            return new[] { first[0] - second[0], first[1] - second[1], first[2] - second[2] };
        }

        private static double Dot(double[] first, double[] second)
        {
            return first[0] * second[0] + first[1] * second[1] + first[2] * second[2];
        }

        private static double VectorLength(double[] vector)
        {
            return Math.Sqrt(Dot(vector, vector));
        }

        /// <summary>
        /// Takes the component along the line (dot product over the squared length) away from the
        /// point's offset, and returns the length of what is left.
        /// </summary>
        private static double DistanceToInfiniteLine(double[] point, double[] lineStart, double[] lineVector, double lineLength)
        {
            var pointVector = SubtractPoints(point, lineStart);
            var projectedLength = Dot(pointVector, lineVector) / (lineLength * lineLength);
            var perpendicular = new[]
            {
                pointVector[0] - projectedLength * lineVector[0],
                pointVector[1] - projectedLength * lineVector[1],
                pointVector[2] - projectedLength * lineVector[2]
            };
            return VectorLength(perpendicular);
        }

        /// <summary>
        /// InsertSketch2(true) toggles sketch mode, so it is called only while a sketch is active,
        /// to exit it and rebuild. Errors are ignored.
        /// </summary>
        private static void CloseActiveSketchQuietly(ModelDoc2 model)
        {
            try
            {
                if (model != null && model.GetActiveSketch2() != null)
                    model.InsertSketch2(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the fallback when the reference is empty, lookup throws, or the resolved object
        /// is not an Edge.
        /// </summary>
        private static Edge ResolvePersistentEdge(ModelDoc2 model, byte[] reference, Edge fallback)
        {
            if (model != null && reference != null && reference.Length > 0)
            {
                try
                {
                    int status;
                    var resolved = model.Extension.GetObjectByPersistReference3(reference, out status) as Edge;
                    if (resolved != null)
                        return resolved;
                }
                catch
                {
                }
            }
            return fallback;
        }

        /// <summary>
        /// Only walks as far as the shortest of the three lists. Unresolved entries are dropped, so
        /// the output indices may not line up with the inputs.
        /// </summary>
        private static List<Edge> ResolveStableEdges(ModelDoc2 model, IList<EdgeGeometrySignature> signatures, IList<byte[]> references, IList<Edge> fallbacks)
        {
            var resolvedEdges = new List<Edge>();
            var count = Math.Min(signatures == null ? 0 : signatures.Count, Math.Min(references == null ? 0 : references.Count, fallbacks == null ? 0 : fallbacks.Count));
            for (var index = 0; index < count; index++)
            {
                var resolved = ResolveStableEdge(model, signatures[index], references[index], fallbacks[index]);
                if (resolved != null)
                    resolvedEdges.Add(resolved);
            }
            return resolvedEdges;
        }

        /// <summary>
        /// The "R" format with invariant culture writes each coordinate so it round-trips exactly,
        /// independent of the machine's locale.
        /// </summary>
        private static string FormatPoint(double[] point)
        {
            if (point == null || point.Length < 3)
                return "desconocido";
            return "[" + point[0].ToString("R", CultureInfo.InvariantCulture) + "," +
                   point[1].ToString("R", CultureInfo.InvariantCulture) + "," +
                   point[2].ToString("R", CultureInfo.InvariantCulture) + "]";
        }

        private static string FormatEdgeSignature(EdgeGeometrySignature signature)
        {
            if (signature == null)
                return "desconocida";
            return "{longitud=" + signature.Length.ToString("R", CultureInfo.InvariantCulture) + ", inicio=" + FormatPoint(signature.Start) + ", fin=" + FormatPoint(signature.End) + "}";
        }

        /// <summary>
        /// Takes the first sketch line as the projected edge and adds three lines that close it
        /// into a flange profile. Each failure sets a Spanish error message and returns false.
        /// </summary>
        private static bool TryCompleteEdgeFlangeProfile(SketchManager sketchManager, Sketch sketch, double flangeLength, out string error)
        {
            error = "";
            if (sketchManager == null || sketch == null)
            {
                error = "SolidWorks no devolvio el croquis necesario para definir la pestana.";
                return false;
            }

            object[] sketchSegments = null;
            try
            {
                sketchSegments = sketch.GetSketchSegments() as object[];
            }
            catch
            {
            }

            var sketchLine = sketchSegments?.OfType<SketchLine>().FirstOrDefault();
            if (sketchLine == null)
            {
                error = "El croquis de la pestana no contiene la arista proyectada.";
                return false;
            }

            SketchPoint startPoint = null;
            SketchPoint endPoint = null;
            try
            {
                startPoint = sketchLine.GetStartPoint2() as SketchPoint;
                endPoint = sketchLine.GetEndPoint2() as SketchPoint;
            }
            catch
            {
            }

            if (startPoint == null || endPoint == null)
            {
                error = "SolidWorks no permitio leer los extremos de la arista proyectada.";
                return false;
            }

            double[] points;
            if (!TryComputeEdgeFlangeProfilePoints(startPoint.X, startPoint.Y, endPoint.X, endPoint.Y, flangeLength, out points, out error))
                return false;

            // AddToDB is turned on so lines go straight into the sketch without snapping or
            // inference. The caller's setting is restored in the finally block even if creation
            // fails.
            var addToDatabase = sketchManager.AddToDB;
            try
            {
                sketchManager.AddToDB = true;
                var firstSegment = sketchManager.CreateLine(points[0], points[1], 0d, points[2], points[3], 0d);
                var mainSegment = sketchManager.CreateLine(points[2], points[3], 0d, points[4], points[5], 0d);
                // Drawn from the shifted point back toward the end point, so it meets the top
                // segment and closes the outline together with the projected edge.
                var closingSegment = sketchManager.CreateLine(points[6], points[7], 0d, points[4], points[5], 0d);
                if (firstSegment == null || mainSegment == null || closingSegment == null)
                {
                    error = "SolidWorks no pudo cerrar el perfil nativo de la pestana.";
                    return false;
                }
            }
            finally
            {
                sketchManager.AddToDB = addToDatabase;
            }

            return true;
        }

        /// <summary>
        /// Returns eight values holding four 2D corners: start, start shifted by flangeLength in
        /// +Y, end shifted the same way, and end. Example: start (0,0), end (0.1,0) and length 0.02
        /// give (0,0), (0,0.02), (0.1,0.02), (0.1,0).
        /// </summary>
        internal static bool TryComputeEdgeFlangeProfilePoints(double startX, double startY, double endX, double endY, double flangeLength, out double[] points, out string error)
        {
            points = null;
            error = "";
            if (double.IsNaN(startX) || double.IsInfinity(startX) || double.IsNaN(startY) || double.IsInfinity(startY)
                || double.IsNaN(endX) || double.IsInfinity(endX) || double.IsNaN(endY) || double.IsInfinity(endY)
                || double.IsNaN(flangeLength) || double.IsInfinity(flangeLength) || flangeLength <= 0d)
            {
                error = "La geometria de la pestana contiene coordenadas o una longitud no validas.";
                return false;
            }

            var directionX = endX - startX;
            var directionY = endY - startY;
            var edgeLength = Math.Sqrt(directionX * directionX + directionY * directionY);
            // Coincident endpoints, closer than 1e-9, would give a zero-width profile, so they are
            // rejected.
            if (edgeLength <= 0.000000001d)
            {
                error = "La arista proyectada de la pestana tiene longitud nula.";
                return false;
            }

            points = new[]
            {
                startX, startY,
                startX, startY + flangeLength,
                endX, endY + flangeLength,
                endX, endY
            };
            return true;
        }

        /// <summary>
        /// Normalizes case, hyphens and spaces before matching. Example: "Bend-Sharp" becomes
        /// "bend_sharp". Null and any unrecognized name map to material inside.
        /// </summary>
        private static int EdgeFlangePositionTypeFromName(string value)
        {
            var normalized = (value ?? "material_inside").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
            if (normalized == "material_outside" || normalized == "outside")
                return FlangePositionMaterialOutside;
            if (normalized == "bend_outside")
                return FlangePositionBendOutside;
            if (normalized == "centerline" || normalized == "bend_centerline" || normalized == "bend_center_line")
                return FlangePositionBendCenterLine;
            if (normalized == "bend_sharp" || normalized == "sharp")
                return FlangePositionBendSharp;
            if (normalized == "bend_tangent" || normalized == "tangent")
                return FlangePositionBendTangent;
            return FlangePositionMaterialInside;
        }

        /// <summary>
        /// Non-zero only for a positive thickness with an outer virtual sharp origin and material
        /// inside. The result is thickness × tan(angle / 2). Example: thickness 0.002 at 90° gives
        /// 0.002.
        /// </summary>
        internal static double ComputeOuterVirtualSharpMaterialInsideCorrection(
          double thickness,
          double angleDegrees,
          int dimensionOriginType,
          int positionType)
        {
            if (thickness <= 0 ||
                dimensionOriginType != FlangeOriginOuterVirtualSharp ||
                positionType != FlangePositionMaterialInside)
                return 0;

            var angle = Math.Abs(angleDegrees) * Math.PI / 180.0;
            // An angle within 1e-9 radians of 0 or of 180 degrees or beyond returns 0. The sign of
            // the input angle is dropped first.
            if (angle <= 0.000000001 || angle >= Math.PI - 0.000000001)
                return 0;

            return thickness * Math.Tan(angle / 2.0);
        }

        internal static double ComputeEdgeFlangeProfileLength(
          double requestedLength,
          double thickness,
          double angleDegrees,
          int dimensionOriginType,
          int positionType,
          int profileIndex)
        {
            // Non-positive lengths are returned unchanged, with no correction applied.
            if (requestedLength <= 0) return requestedLength;

            var projection = ComputeOuterVirtualSharpThicknessProjection(
              thickness,
              angleDegrees,
              dimensionOriginType);
            if (projection <= 0) return requestedLength;

            // Only material inside is shortened by the thickness projection. Every other position
            // keeps the requested length.
            if (positionType == FlangePositionMaterialInside)
                return requestedLength - projection;
            return requestedLength;
        }

        internal static double ComputeEdgeFlangeNativeOffsetDistance(
          double requestedLength,
          double thickness,
          double angleDegrees,
          int dimensionOriginType,
          int positionType)
        {
            if (requestedLength <= 0) return requestedLength;

            var projection = ComputeOuterVirtualSharpThicknessProjection(
              thickness,
              angleDegrees,
              dimensionOriginType);
            // Only material outside grows by the projection, and the projection's sign is not
            // checked here. All other positions return the requested length.
            if (positionType == FlangePositionMaterialOutside)
                return requestedLength + projection;
            return requestedLength;
        }
    }
}
