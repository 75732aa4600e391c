/*
 * Describes the edges of a SolidWorks part and picks edges from that description.
 * DescribePartEdges walks the solid bodies and then the sheet bodies, and DescribeEdge turns each
 * edge into an EdgeDescriptor holding its endpoints, center, length, radius and adjacent face
 * count; any API call that throws leaves its fields at defaults. SelectEdgesByCriteria filters and
 * orders those descriptors from JSON arguments, and uses OrderByExtremeCoordinate for the
 * "extreme" strategy. The planar face helpers test coplanarity. ResolveRimBoundaryEdges collapses
 * edges that describe the same wall into one edge per wall and sorts the result by angle around a
 * center.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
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
        /// Returns an empty list when the model is not a PartDoc. Index counts only the edges that
        /// were described, while bodyIndex counts every body entry returned, so body numbering
        /// follows GetBodies2 order across both groups.
        /// </summary>
        private static List<EdgeDescriptor> DescribePartEdges(ModelDoc2 model)
        {
            List<EdgeDescriptor> edges = new List<EdgeDescriptor>();
            PartDoc part = model as PartDoc;
            int index = 0;
            int bodyIndex = 0;
            // The group order puts solid bodies before sheet bodies, so solid bodies always get
            // the lower body indices; sheet bodies are labelled "surface".
            foreach (var bodyGroup in new[]
                {
                    new { Type = (int)swBodyType_e.swSolidBody, Kind = "solid" },
                    new { Type = (int)swBodyType_e.swSheetBody, Kind = "surface" }
                })
            {
                // The true argument asks GetBodies2 for visible bodies only.
                object[] bodies = part == null ? null : part.GetBodies2(bodyGroup.Type, true) as object[];
                foreach (object raw in bodies ?? new object[0])
                {
                    Body2 body = raw as Body2;
                    // The counter advances even when the entry is not a Body2, so a skipped body
                    // still uses up its index.
                    int currentBodyIndex = bodyIndex++;
                    object[] sourceEdges = body == null ? null : body.GetEdges() as object[];
                    foreach (object edgeRaw in sourceEdges ?? new object[0])
                    {
                        Edge edge = edgeRaw as Edge;
                        EdgeDescriptor descriptor = DescribeEdge(edge, index, currentBodyIndex, bodyGroup.Kind);
                        // A null result is skipped before index++, which keeps Index contiguous
                        // over the edges that were kept.
                        if (descriptor == null) continue;
                        edges.Add(descriptor);
                        index++;
                    }
                }
            }
            return edges;
        }

        /// <summary>
        /// Each SolidWorks query has its own try block, so a failing call only leaves its own field
        /// at 0 or "unknown" and the edge is still described. The method returns null only for a
        /// null edge.
        /// </summary>
        private static EdgeDescriptor DescribeEdge(Edge edge, int index, int bodyIndex, string bodyKind)
        {
            if (edge == null) return null;
            Curve curve = null;
            CurveParamData parameters = null;
            try { curve = edge.GetCurve() as Curve; } catch { }
            try { parameters = edge.GetCurveParams3() as CurveParamData; } catch { }
            // When there is no circle data, the center defaults to the midpoint of the endpoints:
            // a start of (0,0,0) and an end of (2,0,0) give a center of (1,0,0).
            double[] start = parameters == null ? null : parameters.StartPoint as double[];
            double[] end = parameters == null ? null : parameters.EndPoint as double[];
            double centerX = CoordinateAverage(start, end, 0);
            double centerY = CoordinateAverage(start, end, 1);
            double centerZ = CoordinateAverage(start, end, 2);
            double radius = 0;
            string kind = CurveKind(curve);
            // For circles the midpoint is replaced by the circle center from CircleParams, which
            // holds the center in entries 0 to 2 and the radius in entry 6; a shorter array keeps
            // radius 0.
            if (curve != null && string.Equals(kind, "circle", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    double[] circle = curve.CircleParams as double[];
                    if (circle != null && circle.Length >= 3)
                    {
                        centerX = circle[0];
                        centerY = circle[1];
                        centerZ = circle[2];
                        if (circle.Length >= 7) radius = Math.Abs(circle[6]);
                    }
                }
                catch { }
            }
            double length = 0;
            if (curve != null && parameters != null)
            {
                try
                {
                    // Measuring from UMinValue to UMaxValue gives the length of this edge's span
                    // of the curve, not of the whole underlying curve. Abs keeps the result
                    // positive if the bounds are reversed.
                    length = Math.Abs(curve.GetLength3(parameters.UMinValue, parameters.UMaxValue));
                }
                catch { }
            }
            int adjacentFaceCount = 0;
            try
            {
                object[] faces = edge.GetTwoAdjacentFaces2() as object[];
                // Only non-null slots are counted, and the count stays 0 when the call throws.
                adjacentFaceCount = faces == null ? 0 : faces.Count(item => item != null);
            }
            catch { }
            return new EdgeDescriptor
            {
                Index = index,
                BodyIndex = bodyIndex,
                Edge = edge,
                BodyKind = bodyKind,
                Kind = kind,
                Length = length,
                Radius = radius,
                CenterX = centerX,
                CenterY = centerY,
                CenterZ = centerZ,
                StartX = Coordinate(start, 0),
                StartY = Coordinate(start, 1),
                StartZ = Coordinate(start, 2),
                EndX = Coordinate(end, 0),
                EndY = Coordinate(end, 1),
                EndZ = Coordinate(end, 2),
                AdjacentFaceCount = adjacentFaceCount
            };
        }

        /// <summary>
        /// Returns 0 when the array is missing or too short, so a missing endpoint reads as the
        /// origin.
        /// </summary>
        private static double Coordinate(double[] point, int index)
        {
            return point != null && point.Length > index ? point[index] : 0;
        }

        /// <summary>
        /// PlaneParams holds the normal in entries 0 to 2 and a point on the plane in entries 3 to
        /// 5. On success the normal is scaled to unit length. A non-plane surface, a short array, a
        /// near-zero normal or an exception all return false.
        /// </summary>
        private static bool TryGetPlanarFaceFrame(Face2 face, out double[] origin, out double[] normal)
        {
            origin = null;
            normal = null;
            Surface surface = null;
            try
            {
                surface = face == null ? null : face.GetSurface() as Surface;
            }
            catch { }
            if (surface == null) return false;

            try
            {
                if (!surface.IsPlane()) return false;
                double[] parameters = ToDoubleArray(surface.PlaneParams);
                if (parameters == null || parameters.Length < 6) return false;
                normal = new[] { parameters[0], parameters[1], parameters[2] };
                origin = new[] { parameters[3], parameters[4], parameters[5] };
                double magnitude = Math.Sqrt(normal[0] * normal[0] + normal[1] * normal[1] + normal[2] * normal[2]);
                if (magnitude <= 1e-12) return false;
                normal[0] /= magnitude;
                normal[1] /= magnitude;
                normal[2] /= magnitude;
                return true;
            }
            catch
            {
                // Both outputs are reset because they may already have been assigned before the
                // exception.
                origin = null;
                normal = null;
                return false;
            }
        }

        /// <summary>
        /// A double[] is returned as it is. Any other array is converted element by element with
        /// the invariant culture, and one element that fails to convert makes the whole result
        /// null. Input that is not an array also gives null.
        /// </summary>
        private static double[] ToDoubleArray(object raw)
        {
            if (raw is double[]) return (double[])raw;
            Array values = raw as Array;
            if (values == null) return null;
            double[] result = new double[values.Length];
            try
            {
                for (int i = 0; i < values.Length; i++) result[i] = Convert.ToDouble(values.GetValue(i), CultureInfo.InvariantCulture);
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The face counts as coplanar only if it is planar, its normal is parallel to
        /// referenceNormal and its plane point lies within tolerance of the reference plane.
        /// referenceNormal must be non-null and unit length.
        /// </summary>
        private static bool AreFacesCoplanar(Face2 face, double[] referenceOrigin, double[] referenceNormal, double tolerance)
        {
            double[] origin, normal;
            if (!TryGetPlanarFaceFrame(face, out origin, out normal)) return false;
            // Abs lets opposite-facing normals match. The 0.999999 cutoff allows an angle of about
            // 0.08 degrees.
            double normalDot = Math.Abs(normal[0] * referenceNormal[0] + normal[1] * referenceNormal[1] + normal[2] * referenceNormal[2]);
            if (normalDot < 0.999999) return false;
            // Projects the origin difference onto the reference normal, which gives the distance
            // between the two planes.
            double offset = Math.Abs((origin[0] - referenceOrigin[0]) * referenceNormal[0]
                + (origin[1] - referenceOrigin[1]) * referenceNormal[1]
                + (origin[2] - referenceOrigin[2]) * referenceNormal[2]);
            return offset <= tolerance;
        }

        /// <summary>
        /// The two point keys are sorted ordinally, so an edge and its reversed copy get the same
        /// key.
        /// </summary>
        private static string EdgeGeometryKey(EdgeDescriptor edge)
        {
            string start = PointKey(edge.StartX, edge.StartY, edge.StartZ);
            string end = PointKey(edge.EndX, edge.EndY, edge.EndZ);
            return string.CompareOrdinal(start, end) <= 0 ? start + "|" + end : end + "|" + start;
        }

        /// <summary>
        /// Rounding to 9 decimals before "R" formatting makes coordinates that differ only past
        /// that digit produce the same string.
        /// </summary>
        private static string PointKey(double x, double y, double z)
        {
            return Math.Round(x, 9).ToString("R", CultureInfo.InvariantCulture) + "," +
                   Math.Round(y, 9).ToString("R", CultureInfo.InvariantCulture) + "," +
                   Math.Round(z, 9).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses greedy clustering. Each pass takes the longest remaining edge as the seed, with
        /// ties broken by geometry key, and gathers every remaining edge judged to be the same wall
        /// as the seed. From that group it keeps the edge farthest from the center in the plane
        /// (chooseOuter) or the nearest one, then removes the whole group. planeNormal must be unit
        /// length.
        /// </summary>
        private static List<EdgeDescriptor> ResolveRimBoundaryEdges(
            IList<EdgeDescriptor> candidates,
            double[] planeNormal,
            double centerX,
            double centerY,
            double centerZ,
            double thickness,
            bool chooseOuter)
        {
            List<EdgeDescriptor> boundaries = new List<EdgeDescriptor>();
            List<EdgeDescriptor> remaining = new List<EdgeDescriptor>(candidates ?? new EdgeDescriptor[0]);
            while (remaining.Count > 0)
            {
                EdgeDescriptor seed = remaining
                    .OrderByDescending(edge => edge.Length)
                    .ThenBy(edge => EdgeGeometryKey(edge), StringComparer.Ordinal)
                    .First();
                List<EdgeDescriptor> duplicates = remaining
                    .Where(edge => RimEdgesRepresentSameWall(seed, edge, planeNormal, thickness))
                    .ToList();
                // The seed always matches itself through the ReferenceEquals check, so this guard
                // only ensures the group is never empty.
                if (duplicates.Count == 0) duplicates.Add(seed);
                EdgeDescriptor selected = chooseOuter
                    ? duplicates
                        .OrderByDescending(edge => RimRadialDistanceSquared(edge, planeNormal, centerX, centerY, centerZ))
                        .First()
                    : duplicates
                        .OrderBy(edge => RimRadialDistanceSquared(edge, planeNormal, centerX, centerY, centerZ))
                        .First();
                boundaries.Add(selected);
                // Removing every group member shrinks remaining on each pass, so the loop ends.
                foreach (var duplicate in duplicates) remaining.Remove(duplicate);
            }
            double[] secondAxis;
            double[] firstAxis;
            // The kept edges are ordered by the Atan2 angle, from -π to π, of each center offset
            // measured along the two axes returned by BuildPlaneBasis.
            BuildPlaneBasis(planeNormal, out firstAxis, out secondAxis);
            return boundaries
                .OrderBy(edge =>
                {
                    double radialX = edge.CenterX - centerX;
                    double radialY = edge.CenterY - centerY;
                    double radialZ = edge.CenterZ - centerZ;
                    double coordinate1 = radialX * secondAxis[0] + radialY * secondAxis[1] + radialZ * secondAxis[2];
                    double coordinate0 = radialX * firstAxis[0] + radialY * firstAxis[1] + radialZ * firstAxis[2];
                    return Math.Atan2(coordinate1, coordinate0);
                })
                .ToList();
        }

        /// <summary>
        /// Three tests decide whether two edges are the same wall. The endpoint directions must be
        /// parallel in either sense, with the cutoff 0.999 at about 2.6 degrees. The lengths must
        /// differ by at most max(4×thickness, 12% of the first length). The centers must lie within
        /// max(4×thickness, 12% of the shorter length). Example: thickness 1 with lengths 50 and 48
        /// gives a length tolerance of max(4, 6) = 6, so they pass, and a center tolerance of
        /// max(4, 5.76) = 5.76.
        /// </summary>
        private static bool RimEdgesRepresentSameWall(
            EdgeDescriptor first,
            EdgeDescriptor second,
            double[] planeNormal,
            double thickness)
        {
            if (ReferenceEquals(first, second)) return true;
            double[] firstAxis = { first.EndX - first.StartX, first.EndY - first.StartY, first.EndZ - first.StartZ };
            double[] secondAxis = { second.EndX - second.StartX, second.EndY - second.StartY, second.EndZ - second.StartZ };
            // Clamping the lengths avoids dividing by zero for degenerate edges.
            double firstMagnitude = Math.Max(first.Length, 1e-12);
            double secondMagnitude = Math.Max(second.Length, 1e-12);
            double axisDot = Math.Abs(firstAxis[0] * secondAxis[0] + firstAxis[1] * secondAxis[1] + firstAxis[2] * secondAxis[2])
                / (firstMagnitude * secondMagnitude);
            if (axisDot < 0.999) return false;

            double lengthTolerance = Math.Max(thickness * 4d, first.Length * 0.12);
            if (Math.Abs(first.Length - second.Length) > lengthTolerance) return false;

            double planarTolerance = Math.Max(thickness * 4d, Math.Min(first.Length, second.Length) * 0.12);
            double planarDistance = Math.Sqrt(
                Math.Pow(first.CenterX - second.CenterX, 2) +
                Math.Pow(first.CenterY - second.CenterY, 2) +
                Math.Pow(first.CenterZ - second.CenterZ, 2));
            return planarDistance <= planarTolerance;
        }

        /// <summary>
        /// By Pythagoras, the in-plane squared distance is the full squared distance minus the
        /// squared component along the unit normal. Example: an offset of (3,4,5) with normal
        /// (0,0,1) gives 9+16+25−25 = 25.
        /// </summary>
        private static double RimRadialDistanceSquared(EdgeDescriptor edge, double[] planeNormal, double centerX, double centerY, double centerZ)
        {
            double x = edge.CenterX - centerX;
            double y = edge.CenterY - centerY;
            double z = edge.CenterZ - centerZ;
            double axial = x * planeNormal[0] + y * planeNormal[1] + z * planeNormal[2];
            return x * x + y * y + z * z - axial * axial;
        }

        /// <summary>
        /// Returns an ordered sequence in which the first element is the best match. The arguments
        /// are trimmed and lowercased, an unknown strategy falls back to "longest", and a negative
        /// body_index means any body. Ties are broken by Index so the order is deterministic.
        /// </summary>
        private static IEnumerable<EdgeDescriptor> SelectEdgesByCriteria(IEnumerable<EdgeDescriptor> source, JObject args)
        {
            string kind = (S(args, "kind", "any") ?? "any").Trim().ToLowerInvariant();
            string bodyKind = (S(args, "body_kind", "any") ?? "any").Trim().ToLowerInvariant();
            string strategy = (S(args, "strategy", "longest") ?? "longest").Trim().ToLowerInvariant();
            string axis = (S(args, "axis", "z") ?? "z").Trim().ToLowerInvariant();
            string side = (S(args, "side", "max") ?? "max").Trim().ToLowerInvariant();
            int bodyIndex = IntArg(args, "body_index", -1);

            IEnumerable<EdgeDescriptor> result = source ?? Enumerable.Empty<EdgeDescriptor>();
            if (bodyIndex >= 0) result = result.Where(edge => edge.BodyIndex == bodyIndex);
            if (bodyKind.Length > 0 && bodyKind != "any") result = result.Where(edge => string.Equals(edge.BodyKind, bodyKind, StringComparison.OrdinalIgnoreCase));
            if (kind.Length > 0 && kind != "any") result = result.Where(edge => string.Equals(edge.Kind, kind, StringComparison.OrdinalIgnoreCase));

            if (strategy == "shortest") return result.OrderBy(edge => edge.Length).ThenBy(edge => edge.Index);
            if (strategy == "nearest_length")
            {
                double target = Math.Max(0d, LengthArg(args, "target_length", 0d));
                return result.OrderBy(edge => Math.Abs(edge.Length - target)).ThenBy(edge => edge.Index);
            }
            if (strategy == "nearest_radius")
            {
                double target = Math.Max(0d, LengthArg(args, "target_radius", 0d));
                // Drops edges with radius 0, which covers non-circles and circles whose parameters
                // could not be read.
                return result.Where(edge => edge.Radius > 0).OrderBy(edge => Math.Abs(edge.Radius - target)).ThenBy(edge => edge.Index);
            }
            if (strategy == "extreme")
            {
                // Any axis other than "x" or "y" falls back to Z.
                Func<EdgeDescriptor, double> coordinate = axis == "x"
                    ? new Func<EdgeDescriptor, double>(edge => edge.CenterX)
                    : axis == "y"
                        ? new Func<EdgeDescriptor, double>(edge => edge.CenterY)
                        : new Func<EdgeDescriptor, double>(edge => edge.CenterZ);
                double targetLength = Math.Max(0d, LengthArg(args, "target_length", 0d));
                double targetRadius = Math.Max(0d, LengthArg(args, "target_radius", 0d));
                // The tie-breaker is sorted descending, so the negated distance puts the edge
                // nearest the target first. target_length takes priority over target_radius, and
                // with neither set the longest edge comes first.
                Func<EdgeDescriptor, double> tieBreaker = targetLength > 0
                    ? new Func<EdgeDescriptor, double>(edge => -Math.Abs(edge.Length - targetLength))
                    : targetRadius > 0
                        ? new Func<EdgeDescriptor, double>(edge => -Math.Abs(edge.Radius - targetRadius))
                        : new Func<EdgeDescriptor, double>(edge => edge.Length);
                // Any side other than "min" selects the maximum.
                return OrderByExtremeCoordinate(result, coordinate, tieBreaker, side == "min");
            }
            return result.OrderByDescending(edge => edge.Length).ThenBy(edge => edge.Index);
        }

        /// <summary>
        /// Items within tolerance of the extreme come first and are ordered among themselves by
        /// tieBreaker, descending. The rest follow by their distance from the extreme. The
        /// tolerance is 1e-8 times the largest absolute coordinate, but at least 1e-8. Example:
        /// values 100, 100.0000005 and 50 with maximum selected give a tolerance of about 1e-6, so
        /// the first two tie and tieBreaker decides. An empty source returns an empty list.
        /// </summary>
        internal static IEnumerable<T> OrderByExtremeCoordinate<T>(
            IEnumerable<T> source,
            Func<T, double> coordinate,
            Func<T, double> tieBreaker,
            bool minimum)
        {
            List<T> items = (source ?? Enumerable.Empty<T>()).ToList();
            if (items.Count == 0) return items;

            double[] coordinates = items.Select(coordinate).ToArray();
            double extreme = minimum ? coordinates.Min() : coordinates.Max();
            double scale = Math.Max(1.0, coordinates.Max(value => Math.Abs(value)));
            double tolerance = scale * 1e-08;
            return items
                .OrderBy(item => Math.Abs(coordinate(item) - extreme) <= tolerance ? 0 : 1)
                .ThenBy(item => Math.Abs(coordinate(item) - extreme) <= tolerance ? 0 : Math.Abs(coordinate(item) - extreme))
                .ThenByDescending(tieBreaker);
        }

        /// <summary>
        /// The tests run in the order line, circle, ellipse, spline, and the first true one wins. A
        /// test that throws only moves on to the next. The result is "curve" when none match and
        /// "unknown" for a null curve.
        /// </summary>
        private static string CurveKind(Curve curve)
        {
            if (curve == null) return "unknown";
            try { if (curve.IsLine()) return "line"; } catch { }
            try { if (curve.IsCircle()) return "circle"; } catch { }
            try { if (curve.IsEllipse()) return "ellipse"; } catch { }
            try { if (curve.IsBcurve()) return "spline"; } catch { }
            return "curve";
        }

        /// <summary>
        /// Gives the midpoint when both points carry the coordinate, otherwise the single available
        /// value, otherwise 0.
        /// </summary>
        private static double CoordinateAverage(double[] start, double[] end, int coordinate)
        {
            bool hasStart = start != null && start.Length > coordinate;
            bool hasEnd = end != null && end.Length > coordinate;
            if (hasStart && hasEnd) return (start[coordinate] + end[coordinate]) / 2;
            if (hasStart) return start[coordinate];
            if (hasEnd) return end[coordinate];
            return 0;
        }
    }
}
