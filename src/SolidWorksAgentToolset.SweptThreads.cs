/*
 * Builds SolidWorks part features for screw models: slotted drive cuts in a head, helixes, and
 * helical thread cuts swept along them, plus a geometry audit that decides whether a swept
 * V-thread really formed. ApplyExternalSweptVThreadCut drives the main path. It snapshots feature
 * names and solid metrics, then for each combination of starting angle, sketch plane and sweep
 * flag it rolls the model back, builds a helix through CreateHelixOnTopPlane, sketches a trapezoid
 * at the helix's tip end, sweeps it as a cut and passes the result to InspectSweptThreadGeometry.
 * That audit rereads the profile sketch, the helix definition and its bounding box, and compares
 * volume, face and edge counts with the snapshot. The model's selection is shared state: the
 * builders clear it before selecting planes or features and clear it again before returning a
 * built feature, and lengths are in metres, so 0.00045 is 0.45 mm.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksTools;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Cuts a straight slot into the face at height headTopY and returns the cut feature, or
        /// null when an argument is not positive, no face can be selected, or an API call throws.
        /// </summary>
        private Feature CreateSlottedDriveCutOnTopFace(ModelDoc2 model, double headTopY, double headDiameter, double depth)
        {
            if (model == null || headTopY <= 0 || headDiameter <= 0 || depth <= 0)
            {
                return null;
            }

            SketchManager sketchManager = model.SketchManager;
            if (sketchManager == null)
            {
                return null;
            }

            try
            {
                model.ClearSelection2(true);
                // First tries to pick a planar face lying at headTopY, with a Y tolerance of 35%
                // of the depth but never below 0.25 mm; depth 2 mm gives 0.7 mm. If that fails, a
                // ray-based pick that also takes the head diameter is tried, and the method gives
                // up only when both fail.
                if (!SelectPlanarFaceAtY(model, headTopY, Math.Max(0.00025, depth * 0.35)))
                {
                    if (!SelectTopFaceByRay(model, headTopY, headDiameter))
                    {
                        return null;
                    }
                }

                // The sketch opens on the selected face, so the slot geometry below is in that
                // face's sketch coordinates.
                sketchManager.InsertSketch(true);
                // The slot is 62% of the head diameter long and 10% wide, with the width floored
                // at 0.45 mm. An 8 mm head gives a 4.96 mm by 0.8 mm slot, and a 3 mm head gives a
                // 1.86 mm by 0.45 mm one.
                double slotLength = headDiameter * 0.62;
                double slotWidth = Math.Max(headDiameter * 0.1, 0.00045);
                // Center rectangle around the sketch origin; the second point is a corner, so half
                // sizes are passed.
                sketchManager.CreateCenterRectangle(0, 0, 0, slotLength / 2.0, slotWidth / 2.0, 0);
                // The second InsertSketch call closes the sketch, which must be closed before it
                // can be cut from.
                sketchManager.InsertSketch(true);
                RememberSketch(model);

                // Blind cut of the requested depth from the closed sketch; the cut feature,
                // possibly null, is returned as is.
                Feature cut = CutRememberedSketchBlind(model, depth, new bool[] { false, true });
                HideFeatureGeometrySafe(model, cut);
                HideSketchSubFeatures(model, cut);
                model.ClearSelection2(true);
                return cut;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Cuts a slot across the head by sketching a rectangle on the Front plane and extruding it
        /// equally to both sides. Returns the cut feature, or null on bad input, a missing Front
        /// plane, or an exception.
        /// </summary>
        private Feature CreateSlottedDriveCutThroughHead(ModelDoc2 model, double headTopY, double headDiameter, double headHeight, double depth)
        {
            if (model == null || headTopY <= 0 || headDiameter <= 0 || headHeight <= 0 || depth <= 0)
            {
                return null;
            }

            ModelDocExtension extension = model.Extension;
            SketchManager sketchManager = model.SketchManager;
            if (extension == null || sketchManager == null)
            {
                return null;
            }

            try
            {
                model.ClearSelection2(true);
                // The Front plane must be found under the name PlaneFeatureName builds; without it
                // nothing is sketched.
                if (!extension.SelectByID2(PlaneFeatureName("Front"), "PLANE", 0, 0, 0, false, 0, null, 0))
                {
                    return null;
                }

                // Slot length is the head diameter less a margin of 18% (at least 0.4 mm), but
                // never below 58% of the diameter. An 8 mm head gives 8 − 1.44 = 6.56 mm; the 58%
                // floor only wins for heads under about 0.95 mm.
                double slotLength = Math.Max(headDiameter * 0.58, headDiameter - Math.Max(headDiameter * 0.18, 0.00040));
                // Slot depth below the top is the requested depth capped at 38% of head height,
                // raised to at least min(25% of height, 0.45 mm), then capped at 60% of height.
                // With head height 3 mm and depth 2 mm this gives 1.14 mm, unchanged by the 0.45
                // mm floor and the 1.8 mm cap.
                double upwardOverCut = Math.Min(depth, headHeight * 0.38);
                upwardOverCut = Math.Max(upwardOverCut, Math.Min(headHeight * 0.25, 0.00045));
                upwardOverCut = Math.Min(upwardOverCut, headHeight * 0.60);
                // The top edge of the rectangle sits above the head top by min(max(20% of depth,
                // 0.05 mm), 8% of height), so the cut breaks through the top face instead of
                // stopping flush with it. The 3 mm / 2 mm case gives 0.24 mm.
                double topOverCut = headTopY + Math.Min(Math.Max(depth * 0.20, 0.00005), headHeight * 0.08);
                // The bottom edge is floored at 0.02 mm so it stays above Y = 0. With the top at
                // 10 mm and the case above, the bottom lands at 8.86 mm.
                double lowestY = Math.Max(0.00002, headTopY - upwardOverCut);
                double halfLength = slotLength / 2.0;
                sketchManager.InsertSketch(true);
                // Four lines trace a closed rectangle (top, right, bottom, left), each starting
                // where the previous one ended, because the cut needs a closed profile.
                sketchManager.CreateLine(-halfLength, topOverCut, 0, halfLength, topOverCut, 0);
                sketchManager.CreateLine(halfLength, topOverCut, 0, halfLength, lowestY, 0);
                sketchManager.CreateLine(halfLength, lowestY, 0, -halfLength, lowestY, 0);
                sketchManager.CreateLine(-halfLength, lowestY, 0, -halfLength, topOverCut, 0);
                sketchManager.InsertSketch(true);
                RememberSketch(model);

                // The mid-plane cut spans 2.5 head diameters in total, 1.25 on each side of the
                // Front plane. A head of that diameter around the Y axis is therefore cut across
                // its full width.
                Feature cut = CutRememberedSketchMidPlane(model, headDiameter * 2.5);
                HideFeatureGeometrySafe(model, cut);
                HideSketchSubFeatures(model, cut);
                model.ClearSelection2(true);
                return cut;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Sketches a circle of the given diameter on the Top plane, or on an offset plane below
        /// it, and builds a helix from it. Returns the helix feature or null. Angles are in
        /// radians, and taperAngle must lie in [0, π/2).
        /// </summary>
        private Feature CreateHelixOnTopPlane(
            ModelDoc2 model,
            double diameter,
            double height,
            double pitch,
            bool rightHanded,
            double startingAngle = 0,
            double threadStartOffset = 0,
            bool startFromTip = false,
            bool tapered = false,
            bool taperOutward = false,
            double taperAngle = 0)
        {
            if (model == null || diameter <= 0 || height <= 0 || pitch <= 0 || threadStartOffset < 0 || taperAngle < 0 || taperAngle >= Math.PI / 2.0)
            {
                return null;
            }

            ModelDocExtension extension = model.Extension;
            SketchManager sketchManager = model.SketchManager;
            if (extension == null || sketchManager == null)
            {
                return null;
            }

            try
            {
                model.ClearSelection2(true);
                Feature helixSupportPlane = null;
                // The helix circle sits threadStartOffset below Top. When starting from the tip it
                // sits a further full height below, so the helix grows back up toward the start
                // offset. An offset of 2 mm and a height of 10 mm from the tip place the circle 12
                // mm down.
                double supportPlaneOffset = startFromTip ? (threadStartOffset + height) : threadStartOffset;
                // Offsets under 1e-9 m count as zero and reuse the Top plane instead of creating a
                // new plane.
                if (supportPlaneOffset > 0.000000001)
                {
                    // The negative sign puts the plane below Top; the plane feature is kept and
                    // hidden after the helix is built.
                    helixSupportPlane = CreateSignedOffsetTopPlane(model, -supportPlaneOffset);
                    if (helixSupportPlane == null || !SelectFeatureAsPlane(model, helixSupportPlane))
                    {
                        return null;
                    }
                }
                else if (!extension.SelectByID2(PlaneFeatureName("Top"), "PLANE", 0, 0, 0, false, 0, null, 0))
                {
                    return null;
                }

                sketchManager.InsertSketch(true);
                sketchManager.CreateCircle(0, 0, 0, diameter / 2.0, 0, 0);
                sketchManager.InsertSketch(true);

                // InsertHelix works from the selected sketch, so the just-closed circle sketch is
                // found and selected first.
                Feature sketch = LastSketchFeature(model);
                if (sketch == null || !sketch.Select2(false, 0))
                {
                    return null;
                }

                // Reverse is set unless the helix starts from the tip, and in that same case the
                // clockwise flag is inverted, so rightHanded maps to opposite flags for the two
                // growth directions. InspectSweptThreadGeometry expects exactly this mapping.
                // Revolutions are passed as zero because height and pitch define the helix.
                model.InsertHelix(
                    !startFromTip,
                    startFromTip ? !rightHanded : rightHanded,
                    tapered,
                    taperOutward,
                    (int)swHelixDefinedBy_e.swHelixDefinedByHeightAndPitch,
                    height,
                    pitch,
                    0,
                    taperAngle,
                    startingAngle);

                // The helix is taken as the newest feature in the tree.
                Feature helix = LastFeature(model);
                HideFeatureGeometrySafe(model, helixSupportPlane);
                model.ClearSelection2(true);
                return helix;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Sums face and edge counts, volume and surface area over the visible solid bodies of a
        /// part; documents that are not parts give all-zero metrics.
        /// </summary>
        private static SolidGeometryMetrics CaptureSolidGeometryMetrics(ModelDoc2 model)
        {
            SolidGeometryMetrics metrics = new SolidGeometryMetrics();
            PartDoc part = model as PartDoc;
            if (part == null)
            {
                return metrics;
            }
            try
            {
                object bodiesObject = part.GetBodies2((int)swBodyType_e.swSolidBody, true);
                object[] bodies = bodiesObject as object[];
                if (bodies == null)
                {
                    return metrics;
                }
                foreach (object rawBody in bodies)
                {
                    Body2 body = rawBody as Body2;
                    if (body == null)
                    {
                        continue;
                    }
                    object[] faces = body.GetFaces() as object[];
                    object[] edges = body.GetEdges() as object[];
                    metrics.FaceCount += faces == null ? 0 : faces.Length;
                    metrics.EdgeCount += edges == null ? 0 : edges.Length;
                    // Mass properties at density 1.0 put volume at index 3 and surface area at
                    // index 4. A body without them still adds its face and edge counts.
                    double[] massProperties = body.GetMassProperties(1.0) as double[];
                    if (massProperties == null || massProperties.Length <= 4)
                    {
                        continue;
                    }
                    metrics.Volume += Math.Abs(massProperties[3]);
                    metrics.SurfaceArea += Math.Abs(massProperties[4]);
                }
            }
            catch
            {
                return new SolidGeometryMetrics();
            }
            return metrics;
        }

        /// <summary>
        /// Estimates the volume a trapezoid profile removes when swept along a helix: profile area
        /// times helix length, using the circumference of the given diameter. Returns 0 unless
        /// every length is positive and the outer half-width exceeds the root half-width.
        /// </summary>
        private static double ExpectedTruncatedMetricThreadSweepVolume(
            double diameter,
            double threadLength,
            double pitch,
            double radialDepth,
            double outerHalfAxialWidth,
            double rootHalfAxialWidth)
        {
            if (diameter <= 0 || threadLength <= 0 || pitch <= 0 || radialDepth <= 0 || outerHalfAxialWidth <= rootHalfAxialWidth || rootHalfAxialWidth <= 0)
            {
                return 0;
            }

            double revolutions = threadLength / pitch;
            double meanHelixCircumference = Math.PI * diameter;
            // Each turn unrolls to the hypotenuse of the circumference and the pitch. With d = 6
            // mm, p = 1 mm and a 10 mm length: 10 turns × √(18.85² + 1²) mm ≈ 188.76 mm.
            double helixLength = revolutions * Math.Sqrt(meanHelixCircumference * meanHelixCircumference + pitch * pitch);
            // A trapezoid with parallel sides 2·outer and 2·root and height radialDepth has area
            // depth·(outer + root). A depth of 0.5 mm with half-widths of 0.3 and 0.1 mm gives 0.2
            // mm², so about 37.75 mm³ for the helix above.
            double profileArea = radialDepth * (outerHalfAxialWidth + rootHalfAxialWidth);
            return profileArea * helixLength;
        }

        /// <summary>
        /// Accepts a removed volume between 35% and 185% of the estimate; 30 mm³ against 37.75 mm³
        /// is a ratio of 0.79 and passes. Non-positive inputs fail.
        /// </summary>
        private static bool HasMeasuredThreadSweepRemoval(double removedVolume, double expectedSweepVolume)
        {
            if (removedVolume <= 0 || expectedSweepVolume <= 0)
            {
                return false;
            }

            double ratio = removedVolume / expectedSweepVolume;
            return ratio >= 0.35 && ratio <= 1.85;
        }

        /// <summary>
        /// Reads the profile sketch back and derives its radial depth, axial widths and included
        /// angle. Returns true only when the sketch has exactly four positive-length lines and the
        /// two flanks match. Outputs stay zero when it fails before the lengths are measured, and
        /// each failure writes a diagnostics record with its reason.
        /// </summary>
        private static bool TryMeasureTruncatedThreadProfile(
            Feature profile,
            double pitch,
            out double radialDepth,
            out double outerAxialWidth,
            out double rootAxialWidth,
            out double includedAngleDegrees)
        {
            radialDepth = 0;
            outerAxialWidth = 0;
            rootAxialWidth = 0;
            includedAngleDegrees = 0;
            if (profile == null || pitch <= 0)
            {
                return false;
            }
            try
            {
                // The sketch is reached through the feature's specific object; a feature that is
                // not a sketch gives null and fails the segment-count check.
                Sketch sketch = profile.GetSpecificFeature2() as Sketch;
                object[] segmentValues = sketch == null ? null : sketch.GetSketchSegments() as object[];
                if (segmentValues == null || segmentValues.Length != 4)
                {
                    CadAgentDiagnostics.Write("thread.profile_measurement_failed", new
                    {
                        reason = "segment_count",
                        sketch_exported = sketch != null,
                        segment_count = segmentValues == null ? 0 : segmentValues.Length
                    });
                    return false;
                }

                List<double> lengths = new List<double>();
                foreach (object rawSegment in segmentValues)
                {
                    ISketchSegment segment = rawSegment as ISketchSegment;
                    // Every segment must be both a sketch segment and a sketch line, so any
                    // segment that is not a line ends the measurement.
                    ISketchLine line = rawSegment as ISketchLine;
                    if (segment == null || line == null)
                    {
                        CadAgentDiagnostics.Write("thread.profile_measurement_failed", new
                        {
                            reason = "segment_interface",
                            segment_type = rawSegment == null ? "null" : rawSegment.GetType().FullName,
                            segment_found = segment != null,
                            line_interface_found = line != null
                        });
                        return false;
                    }

                    double length = segment.GetLength();
                    if (length <= 0)
                    {
                        CadAgentDiagnostics.Write("thread.profile_measurement_failed", new { reason = "zero_length_segment" });
                        return false;
                    }
                    lengths.Add(length);
                }

                // After sorting, the shortest line is taken as the root width, the longest as the
                // crest-side width, and the middle two as flanks. This holds while each flank is
                // longer than the root line and shorter than the crest line.
                lengths.Sort();
                rootAxialWidth = lengths[0];
                outerAxialWidth = lengths[3];
                // The middle two lengths are averaged as the flank length, and depth follows from
                // Pythagoras with half the width difference. For outer 0.6 mm, root 0.2 mm and
                // flanks 0.4 mm: half difference 0.2, depth √(0.16 − 0.04) ≈ 0.346 mm, included
                // angle 2·atan(0.2/0.346) = 60°.
                double chordTimesTwo = (lengths[1] + lengths[2]) / 2.0;
                double axialHalfDifference = (outerAxialWidth - rootAxialWidth) / 2.0;
                double depthSquared = chordTimesTwo * chordTimesTwo - axialHalfDifference * axialHalfDifference;
                // Flanks no longer than half the width difference cannot close the trapezoid, so
                // the measurement fails here.
                if (depthSquared <= 0)
                {
                    CadAgentDiagnostics.Write("thread.profile_measurement_failed", new { reason = "invalid_profile_geometry", segment_lengths = lengths.ToArray(), depth_squared = depthSquared });
                    return false;
                }

                radialDepth = Math.Sqrt(depthSquared);
                includedAngleDegrees = 2.0 * Math.Atan(axialHalfDifference / radialDepth) * 180.0 / Math.PI;
                // Flanks must agree within pitch × 1e-5, floored at 1e-9 m, so a 1 mm pitch allows
                // 10 nm. Depth, widths and angle are still written to the outputs when this check
                // fails.
                double tolerance = Math.Max(0.000000001, pitch * 0.00001);
                double equalSideDelta = Math.Abs(lengths[1] - lengths[2]);
                bool equalSides = equalSideDelta <= tolerance;
                CadAgentDiagnostics.Write("thread.profile_measurement", new { segment_lengths = lengths.ToArray(), radial_depth = radialDepth, outer_axial_width = outerAxialWidth, root_axial_width = rootAxialWidth, included_angle_degrees = includedAngleDegrees, equal_side_delta = equalSideDelta, match_tolerance = tolerance, matches_pitch = equalSides });
                return equalSides;
            }
            catch (Exception ex)
            {
                CadAgentDiagnostics.Write("thread.profile_measurement_failed", new { reason = "exception", exception_type = ex.GetType().FullName, exception_message = ex.Message });
                return false;
            }
        }

        /// <summary>
        /// Reads a feature's bounding box, laid out as three minimums then three maximums, and
        /// returns one axis (0 = X, 1 = Y, 2 = Z). Returns false on a bad axis, no box, a short
        /// array, an inverted range or an exception.
        /// </summary>
        private static bool TryGetFeatureAxisBounds(Feature feature, int axis, out double minimum, out double maximum)
        {
            minimum = 0;
            maximum = 0;
            if (feature == null || axis < 0 || axis > 2)
            {
                return false;
            }
            try
            {
                object box = null;
                if (!feature.GetBox(ref box))
                {
                    return false;
                }
                double[] values = box as double[];
                if (values == null || values.Length < 6)
                {
                    return false;
                }
                minimum = values[axis];
                maximum = values[axis + 3];
                return maximum >= minimum;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the audit for one swept-thread attempt. Profile fields are filled from the sketch
        /// or from the nominal inputs. Helix, volume and topology fields, and Valid, are set only
        /// when both features are healthy, the before snapshot exists and the helix definition can
        /// be read.
        /// </summary>
        private static MetricThreadGeometryAudit InspectSweptThreadGeometry(
            ModelDoc2 model,
            Feature cut,
            Feature helix,
            Feature profile,
            SolidGeometryMetrics before,
            double diameter,
            double threadLength,
            double pitch,
            bool rightHanded,
            double expectedThreadStartOffset,
            double radialDepth,
            double outerHalfAxialWidth,
            double rootHalfAxialWidth,
            string profilePlane,
            double startingAngle,
            bool helixStartsAtTip)
        {
            double measuredRadialDepth;
            double measuredOuterAxialWidth;
            double measuredRootAxialWidth;
            double measuredIncludedAngleDegrees;
            bool measuredProfile = TryMeasureTruncatedThreadProfile(
                profile,
                pitch,
                out measuredRadialDepth,
                out measuredOuterAxialWidth,
                out measuredRootAxialWidth,
                out measuredIncludedAngleDegrees);
            // A successful measurement replaces the nominal profile, so the volume estimate and
            // the pitch match below use what was actually sketched. Measured widths are full
            // widths, hence the halving.
            if (measuredProfile)
            {
                radialDepth = measuredRadialDepth;
                outerHalfAxialWidth = measuredOuterAxialWidth / 2.0;
                rootHalfAxialWidth = measuredRootAxialWidth / 2.0;
            }
            // This is half of the included angle, in radians; it is doubled and converted to
            // degrees only when no measurement is available.
            double expectedIncludedAngle = radialDepth > 0
                ? Math.Atan((outerHalfAxialWidth - rootHalfAxialWidth) / radialDepth)
                : 0;
            // Helix fields start at zero with one start, so an audit returned early reports no
            // helix.
            MetricThreadGeometryAudit audit = new MetricThreadGeometryAudit
            {
                Source = "measured_helical_v_thread",
                Profile = "iso_basic_external_60_degree_truncated_profile",
                Size = MetricThreadCallout(NormalizeMetricSize(string.Empty, diameter), pitch),
                ProfilePlane = profilePlane,
                StartingAngle = startingAngle,
                HelixStartsAtTip = helixStartsAtTip,
                FundamentalTriangleHeight = MetricThreadFundamentalTriangleHeight(pitch),
                ProfileRadialDepth = radialDepth,
                ProfileCrestAxialWidth = MetricBasicThreadCrestAxialWidth(pitch),
                ProfileOuterAxialWidth = outerHalfAxialWidth * 2.0,
                ProfileRootAxialWidth = rootHalfAxialWidth * 2.0,
                ProfileIncludedAngleDegrees = measuredProfile ? measuredIncludedAngleDegrees : expectedIncludedAngle * 2.0 * 180.0 / Math.PI,
                ProfileMatchesPitch = MetricBasicExternalThreadProfileMatchesPitch(pitch, radialDepth, outerHalfAxialWidth, rootHalfAxialWidth),
                ProfileMeasuredFromSketch = measuredProfile,
                Pitch = 0,
                BlindDepth = 0,
                Revolutions = 0,
                AxialPitch = 0,
                NumberOfStarts = 1
            };
            if (!IsFeatureHealthy(model, cut) || !IsFeatureHealthy(model, helix) || before == null)
            {
                return audit;
            }
            try
            {
                HelixFeatureData definition = helix.GetDefinition() as HelixFeatureData;
                if (definition == null)
                {
                    return audit;
                }
                // The after snapshot is compared with the caller's snapshot, which was taken
                // before any attempt; the caller's rollbacks between attempts keep that baseline
                // valid.
                SolidGeometryMetrics after = CaptureSolidGeometryMetrics(model);
                audit.Pitch = definition.Pitch;
                audit.BlindDepth = definition.Height;
                // Revolutions come from height over pitch, and axial pitch from height over
                // revolutions. A 10 mm helix at 1 mm pitch gives 10 turns and a 1 mm axial pitch;
                // both are zero when the pitch is not positive.
                audit.Revolutions = definition.Pitch > 0 ? definition.Height / definition.Pitch : 0;
                audit.AxialPitch = audit.Revolutions > 0 ? definition.Height / audit.Revolutions : 0;
                audit.ReverseDirection = definition.ReverseDirection;
                audit.Clockwise = definition.Clockwise;
                double helixMinimumY;
                double helixMaximumY;
                bool helixBoundsAvailable = TryGetFeatureAxisBounds(helix, 1, out helixMinimumY, out helixMaximumY);
                if (helixBoundsAvailable)
                {
                    // The thread runs below Y = 0, so the highest helix point gives the start
                    // offset and the lowest gives the end offset, both negated and clamped at
                    // zero. A helix spanning Y −2 mm to −12 mm gives 2 mm and 12 mm, matching an
                    // offset of 2 mm plus a length of 10 mm.
                    audit.ThreadStartOffset = Math.Max(0, -helixMaximumY);
                    audit.ThreadEndOffset = Math.Max(0, -helixMinimumY);
                }
                // Removed volume is clamped at zero so that added material does not count as
                // removal.
                audit.RemovedVolume = Math.Max(0, before.Volume - after.Volume);
                audit.ExpectedSweepVolume = ExpectedTruncatedMetricThreadSweepVolume(
                    diameter,
                    threadLength,
                    pitch,
                    radialDepth,
                    outerHalfAxialWidth,
                    rootHalfAxialWidth);
                audit.RemovalRatio = audit.ExpectedSweepVolume > 0 ? audit.RemovedVolume / audit.ExpectedSweepVolume : 0;
                audit.SurfaceAreaDelta = after.SurfaceArea - before.SurfaceArea;
                audit.FaceDelta = after.FaceCount - before.FaceCount;
                audit.EdgeDelta = after.EdgeCount - before.EdgeCount;
                // Tolerances: pitch within 1% (at least 1 µm), height within 1% of thread length
                // (at least 20 µm), and offsets within 3% of pitch (at least 20 µm). For a 1 mm
                // pitch and a 10 mm length these are 10 µm, 100 µm and 30 µm.
                double pitchTolerance = Math.Max(0.000001, pitch * 0.01);
                double lengthTolerance = Math.Max(0.00002, threadLength * 0.01);
                double offsetTolerance = Math.Max(0.00002, pitch * 0.03);
                double expectedEndOffset = expectedThreadStartOffset + threadLength;
                // The direction checks mirror CreateHelixOnTopPlane: reverse is set exactly when
                // the helix does not start at the tip, and the clockwise flag is inverted from
                // rightHanded when it does.
                bool metricHelix =
                    Math.Abs(audit.Pitch - pitch) <= pitchTolerance &&
                    Math.Abs(audit.BlindDepth - threadLength) <= lengthTolerance &&
                    Math.Abs(audit.AxialPitch - pitch) <= pitchTolerance &&
                    helixBoundsAvailable &&
                    Math.Abs(audit.ThreadStartOffset - expectedThreadStartOffset) <= offsetTolerance &&
                    Math.Abs(audit.ThreadEndOffset - expectedEndOffset) <= offsetTolerance &&
                    audit.ReverseDirection == !helixStartsAtTip &&
                    audit.Clockwise == (helixStartsAtTip ? !rightHanded : rightHanded);
                bool materialRemovalMeasured = HasMeasuredThreadSweepRemoval(audit.RemovedVolume, audit.ExpectedSweepVolume);
                // The cut must add at least two faces and two edges to the measured bodies.
                bool surfaceChangeMeaningful = audit.FaceDelta >= 2 && audit.EdgeDelta >= 2;
                // Valid needs all five checks; an audit returned from the exception path below
                // keeps whatever fields were set before the throw.
                audit.Valid = audit.ProfileMeasuredFromSketch && audit.ProfileMatchesPitch && metricHelix && materialRemovalMeasured && surfaceChangeMeaningful;
                return audit;
            }
            catch
            {
                return audit;
            }
        }

        /// <summary>
        /// Cuts an external V-thread by sweeping a trapezoid along a helix, trying up to eight
        /// setups and keeping the first one whose audit is Valid. Returns that cut with its audit,
        /// or returns null with acceptedAudit null after rolling back the features the attempts
        /// created.
        /// </summary>
        private Feature ApplyExternalSweptVThreadCut(
            ModelDoc2 model,
            double diameter,
            double threadLength,
            double pitch,
            bool rightHanded,
            double threadStartOffset,
            out MetricThreadGeometryAudit acceptedAudit)
        {
            acceptedAudit = null;
            if (model == null || diameter <= 0 || threadLength <= 0 || pitch <= 0 || threadStartOffset < 0)
            {
                return null;
            }

            ModelDocExtension extension = model.Extension;
            SketchManager sketchManager = model.SketchManager;
            FeatureManager featureManager = model.FeatureManager;
            if (extension == null || sketchManager == null || featureManager == null)
            {
                return null;
            }

            // Both snapshots are taken before the try block, so the rollbacks and the audit share
            // one baseline of the unthreaded part.
            HashSet<string> preexistingFeatureNames = CaptureFeatureNames(model);
            SolidGeometryMetrics before = CaptureSolidGeometryMetrics(model);
            try
            {
                double cylinderRadius = diameter / 2.0;
                // The nominal profile comes from the basic metric thread helpers: the crest side
                // sits on the cylinder surface and the root side one thread depth inside it.
                double radialDepth = MetricBasicExternalThreadDepth(pitch);
                double outerHalfAxialWidth = MetricBasicThreadOuterHalfAxialWidth(pitch);
                double rootHalfAxialWidth = MetricBasicThreadRootHalfAxialWidth(pitch);
                double profileRootRadius = cylinderRadius - radialDepth;
                double profileCrestRadius = cylinderRadius;
                // A thread depth that reaches the axis, or a nominal profile that fails its own
                // pitch check, stops the method before any feature is made.
                if (profileRootRadius <= 0 ||
                    !MetricBasicExternalThreadProfileMatchesPitch(pitch, radialDepth, outerHalfAxialWidth, rootHalfAxialWidth))
                {
                    return null;
                }
                // Eight attempts: the starting angle varies outermost (π/2, then 0), then the
                // Front and Right planes, then the sweep flag (true, then false).
                string[] planeNames = { "Front", "Right" };
                double[] profileRotations = { Math.PI / 2.0, 0.0 };
                bool[] directions = { true, false };
                foreach (double profileRotation in profileRotations)
                {
                    foreach (string planeName in planeNames)
                    {
                        foreach (bool clockwise in directions)
                        {
                            // Each attempt first removes whatever the previous one left, including
                            // a rejected cut, so every attempt starts from the snapshot state.
                            RollbackFeaturesCreatedAfter(model, preexistingFeatureNames);
                            // The helix starts from the tip, with a starting angle equal to the
                            // current rotation; a failed helix skips to the next combination.
                            Feature helixFeature = CreateHelixOnTopPlane(
                                model,
                                diameter,
                                threadLength,
                                pitch,
                                rightHanded,
                                profileRotation,
                                threadStartOffset,
                                true);
                            if (helixFeature == null)
                            {
                                continue;
                            }

                            model.ClearSelection2(true);
                            if (!extension.SelectByID2(PlaneFeatureName(planeName), "PLANE", 0, 0, 0, false, 0, null, 0))
                            {
                                continue;
                            }

                            sketchManager.InsertSketch(true);
                            // The profile centre lies at −(offset + length), the tip end where the
                            // helix circle was placed, and the plane's local X is used as the
                            // radius.
                            double planeLocalProfileY = -(threadStartOffset + threadLength);
                            // Sketch entities go straight to the database without being displayed,
                            // so their points are not snapped to nearby geometry. The previous
                            // settings are restored in the finally block even if a line call
                            // throws.
                            bool oldAddToDb = sketchManager.AddToDB;
                            bool oldDisplayWhenAdded = sketchManager.DisplayWhenAdded;
                            try
                            {
                                sketchManager.AddToDB = true;
                                sketchManager.DisplayWhenAdded = false;
                                // Closed trapezoid: a flank from crest to root, a root line of
                                // width 2·root, a flank back to the crest, then a crest line of
                                // width 2·outer. This is the four-line shape
                                // TryMeasureTruncatedThreadProfile reads back.
                                sketchManager.CreateLine(profileCrestRadius, planeLocalProfileY + outerHalfAxialWidth, 0, profileRootRadius, planeLocalProfileY + rootHalfAxialWidth, 0);
                                sketchManager.CreateLine(profileRootRadius, planeLocalProfileY + rootHalfAxialWidth, 0, profileRootRadius, planeLocalProfileY - rootHalfAxialWidth, 0);
                                sketchManager.CreateLine(profileRootRadius, planeLocalProfileY - rootHalfAxialWidth, 0, profileCrestRadius, planeLocalProfileY - outerHalfAxialWidth, 0);
                                sketchManager.CreateLine(profileCrestRadius, planeLocalProfileY - outerHalfAxialWidth, 0, profileCrestRadius, planeLocalProfileY + outerHalfAxialWidth, 0);
                            }
                            finally
                            {
                                sketchManager.DisplayWhenAdded = oldDisplayWhenAdded;
                                sketchManager.AddToDB = oldAddToDb;
                            }
                            sketchManager.InsertSketch(true);
                            RememberSketch(model);

                            // The profile is found as the newest sketch feature.
                            Feature profileFeature = LastSketchFeature(model);
                            if (profileFeature == null)
                            {
                                continue;
                            }
                            model.ClearSelection2(true);
                            // The profile is selected with mark 1 and the helix appended with mark
                            // 4; the swept cut reads these marks as profile and path.
                            if (!profileFeature.Select2(false, 1) || !helixFeature.Select2(true, 4))
                            {
                                continue;
                            }

                            // Only the second argument varies between attempts, taking the current
                            // clockwise value; the audit decides which setting produced a real
                            // thread.
                            Feature threadCut = featureManager.InsertCutSwept5(
                                false,
                                clockwise,
                                0,
                                false,
                                false,
                                0,
                                0,
                                false,
                                0,
                                0,
                                0,
                                0,
                                true,
                                true,
                                0,
                                true,
                                false,
                                true,
                                false,
                                false,
                                0,
                                0);
                            // helixStartsAtTip is passed as true to match the helix built above.
                            MetricThreadGeometryAudit audit = InspectSweptThreadGeometry(
                                model,
                                threadCut,
                                helixFeature,
                                profileFeature,
                                before,
                                diameter,
                                threadLength,
                                pitch,
                                rightHanded,
                                threadStartOffset,
                                radialDepth,
                                outerHalfAxialWidth,
                                rootHalfAxialWidth,
                                planeName,
                                profileRotation,
                                true);
                            // Each attempt logs its audit, rejected ones included, along with the
                            // sweep flag it tried.
                            CadAgentDiagnostics.Write("thread.swept_geometry_audit", new
                            {
                                valid = audit.Valid,
                                nominal_pitch = pitch,
                                feature_pitch = audit.Pitch,
                                threaded_length = threadLength,
                                feature_blind_depth = audit.BlindDepth,
                                requested_offset = threadStartOffset,
                                thread_start_offset = audit.ThreadStartOffset,
                                thread_end_offset = audit.ThreadEndOffset,
                                profile_plane = audit.ProfilePlane,
                                starting_angle = audit.StartingAngle,
                                helix_starts_at_tip = audit.HelixStartsAtTip,
                                reverse_direction = audit.ReverseDirection,
                                clockwise = audit.Clockwise,
                                removed_volume = audit.RemovedVolume,
                                expected_sweep_volume = audit.ExpectedSweepVolume,
                                removal_ratio = audit.RemovalRatio,
                                surface_area_delta = audit.SurfaceAreaDelta,
                                face_delta = audit.FaceDelta,
                                edge_delta = audit.EdgeDelta,
                                fundamental_triangle_height = audit.FundamentalTriangleHeight,
                                radial_depth = audit.ProfileRadialDepth,
                                crest_axial_width = audit.ProfileCrestAxialWidth,
                                outer_axial_width = audit.ProfileOuterAxialWidth,
                                root_axial_width = audit.ProfileRootAxialWidth,
                                included_angle_degrees = audit.ProfileIncludedAngleDegrees,
                                profile_matches_pitch = audit.ProfileMatchesPitch,
                                profile_measured_from_sketch = audit.ProfileMeasuredFromSketch,
                                clockwise_attempt = clockwise
                            });
                            // A rejected attempt is left in place; the rollback at the start of
                            // the next attempt, or the one after the loops, removes it.
                            if (!audit.Valid)
                            {
                                continue;
                            }

                            // On success the construction features are hidden and the thread cut
                            // is kept.
                            acceptedAudit = audit;
                            HideFeatureGeometrySafe(model, threadCut);
                            HideSketchSubFeatures(model, threadCut);
                            HideFeatureGeometrySafe(model, helixFeature);
                            HideFeatureGeometrySafe(model, profileFeature);
                            model.ClearSelection2(true);
                            return threadCut;
                        }
                    }
                }
                // Every combination failed or was skipped, so the part is restored to its snapshot
                // state.
                RollbackFeaturesCreatedAfter(model, preexistingFeatureNames);
                model.ClearSelection2(true);
                return null;
            }
            catch
            {
                // An exception also restores the snapshot state before null is returned.
                RollbackFeaturesCreatedAfter(model, preexistingFeatureNames);
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Cuts a thread along a helix built from the Top plane with no offset, selecting only the
        /// helix as the sweep path and no sketched profile. Returns the cut, or null on bad input,
        /// a failed helix or selection, or an exception.
        /// </summary>
        private Feature ApplyExternalSweptCircularThreadCut(ModelDoc2 model, double diameter, double threadLength, double pitch, bool rightHanded)
        {
            if (model == null || diameter <= 0 || threadLength <= 0 || pitch <= 0)
            {
                return null;
            }

            FeatureManager featureManager = model.FeatureManager;
            if (featureManager == null)
            {
                return null;
            }

            try
            {
                Feature helixFeature = CreateHelixOnTopPlane(model, diameter, threadLength, pitch, rightHanded);
                if (helixFeature == null)
                {
                    return null;
                }

                model.ClearSelection2(true);
                if (!helixFeature.Select2(false, 4))
                {
                    return null;
                }

                // This derived value is 70% of the pitch capped by 10% of the diameter, floored at
                // 45% of the pitch. A 1 mm pitch and a 6 mm diameter give max(0.45, min(0.7, 0.6))
                // = 0.6 mm; at a 3 mm diameter the floor gives 0.45 mm.
                double thickness = Math.Max(pitch * 0.45, Math.Min(pitch * 0.7, diameter * 0.1));
                // This call differs from the V-thread sweep in its fixed second argument, two
                // later flags, and this value passed where that call passes zero.
                Feature threadCut = featureManager.InsertCutSwept5(
                    false,
                    true,
                    0,
                    false,
                    false,
                    0,
                    0,
                    false,
                    0,
                    0,
                    0,
                    0,
                    true,
                    true,
                    0,
                    true,
                    true,
                    true,
                    false,
                    true,
                    thickness,
                    0);
                // Construction features are hidden only when the cut was created.
                if (threadCut != null)
                {
                    HideFeatureGeometrySafe(model, threadCut);
                    HideSketchSubFeatures(model, threadCut);
                    HideFeatureGeometrySafe(model, helixFeature);
                }
                model.ClearSelection2(true);
                return threadCut;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }
    }
}
