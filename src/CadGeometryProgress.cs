/*
 * Compares two captured CAD session snapshots in two ways. AreEquivalentForReadOnly decides
 * whether the session is effectively unchanged by comparing the full serialized snapshots.
 * HasProgress decides whether anything visible changed across document, sketch, topology, mass
 * properties, bounding size and feature list, checking chosen fields in a fixed order and
 * returning at the first difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    internal static class CadGeometryProgress
    {
        internal static bool AreEquivalentForReadOnly(
            CadSessionState first,
            CadSessionState second)
        {
            // The same instance counts as equivalent, except when both are null.
            if (ReferenceEquals(first, second)) return first != null;
            if (first == null || second == null) return false;
            try
            {
                // Serializing both snapshots lets every public member take part in the comparison
                // without listing them; the capture time is removed because it differs between any
                // two captures.
                var firstToken = JObject.FromObject(first);
                var secondToken = JObject.FromObject(second);
                firstToken.Remove("CapturedAtUtc");
                secondToken.Remove("CapturedAtUtc");
                // Mass properties are deterministic for unchanged geometry,
                // but their last floating-point bits can differ between calls.
                // Handle that as a measured value.
                firstToken.Remove("Volume");
                secondToken.Remove("Volume");
                // Volume is compared separately with a relative tolerance of 1e-12; e.g. 0.001 and
                // 0.001 + 1e-16 give a tolerance of 1e-15, so they match. Any serialization error
                // counts as not equivalent.
                return JToken.DeepEquals(firstToken, secondToken) &&
                       AreEquivalentReadOnlyVolume(first.Volume, second.Volume);
            }
            catch { return false; }
        }

        private static bool AreEquivalentReadOnlyVolume(double first, double second)
        {
            // Non-finite values are never treated as equivalent.
            if (double.IsNaN(first) || double.IsInfinity(first) ||
                double.IsNaN(second) || double.IsInfinity(second))
                return false;
            // Two zero volumes give a zero tolerance and still match, because their difference is
            // also zero.
            double scale = Math.Max(Math.Abs(first), Math.Abs(second));
            double tolerance = scale * 1e-12;
            return Math.Abs(first - second) <= tolerance;
        }

        internal static bool HasProgress(
            CadSessionState before,
            CadSessionState after)
        {
            // Opening a document counts as progress and closing one does not: with no earlier
            // snapshot or a changed HasActiveDocument, the result is whether a document is active
            // now.
            if (after == null) return false;
            if (before == null || before.HasActiveDocument != after.HasActiveDocument)
                return after.HasActiveDocument;
            if (!after.HasActiveDocument) return false;

            if (!string.Equals(before.DocumentTitle, after.DocumentTitle,
                               StringComparison.OrdinalIgnoreCase))
                return true;
            if (before.HasActiveSketch != after.HasActiveSketch) return true;
            if (after.HasActiveSketch &&
                (!string.Equals(before.ActiveSketchName, after.ActiveSketchName,
                                StringComparison.OrdinalIgnoreCase) ||
                 before.ActiveSketchSegmentCount != after.ActiveSketchSegmentCount ||
                 before.ActiveSketchPointCount != after.ActiveSketchPointCount ||
                 before.ActiveSketchDimensionCount != after.ActiveSketchDimensionCount ||
                 before.ActiveSketchConstraintStatus != after.ActiveSketchConstraintStatus))
                return true;

            if (before.BodyCount != after.BodyCount ||
                before.FeatureCount != after.FeatureCount ||
                before.FaceCount != after.FaceCount ||
                before.EdgeCount != after.EdgeCount)
                return true;

            // Relative tolerance of one part in ten million with a tiny floor, so numeric noise in
            // mass properties is not reported as progress; e.g. volumes near 2.0 allow a drift of
            // 2e-7.
            double volumeTolerance = Math.Max(
                1e-12,
                Math.Max(Math.Abs(before.Volume), Math.Abs(after.Volume)) * 1e-7);
            if (Math.Abs(before.Volume - after.Volume) > volumeTolerance) return true;

            double areaTolerance = Math.Max(
                1e-10,
                Math.Max(Math.Abs(before.SurfaceArea), Math.Abs(after.SurfaceArea)) * 1e-7);
            if (Math.Abs(before.SurfaceArea - after.SurfaceArea) > areaTolerance) return true;

            // The size tolerance is one millionth of the largest extent across both snapshots and
            // never below 1e-8; e.g. a largest extent of 0.5 gives 5e-7, while any extent under
            // 0.01 falls to the floor.
            double largestDimension = Math.Max(
                1e-6,
                new[] { Math.Abs(before.SizeX), Math.Abs(before.SizeY), Math.Abs(before.SizeZ),
                        Math.Abs(after.SizeX), Math.Abs(after.SizeY), Math.Abs(after.SizeZ) }.Max());
            double dimensionTolerance = Math.Max(
                1e-8,
                largestDimension * 1e-6);
            if (Math.Abs(before.SizeX - after.SizeX) > dimensionTolerance ||
                Math.Abs(before.SizeY - after.SizeY) > dimensionTolerance ||
                Math.Abs(before.SizeZ - after.SizeZ) > dimensionTolerance)
                return true;

            // Final check on the ordered Name:Type sequence, so a renamed, retyped or reordered
            // feature counts as progress even when counts and geometry agree.
            string beforeNames = string.Join("|",
                (before.Features ?? new List<CadFeatureState>()).Select(f => f.Name + ":" + f.Type));
            string afterNames = string.Join("|",
                (after.Features ?? new List<CadFeatureState>()).Select(f => f.Name + ":" + f.Type));
            return !string.Equals(beforeNames, afterNames, StringComparison.Ordinal);
        }
    }
}
