/*
 * Builds, finds and checks the helical thread of a metric screw part, and switches its head
 * between the original hexagon and recorded variants by suppressing features.
 * ResolveMetricScrewState finds the screw record in one of three places: the in-memory cache in
 * _lastMetricScrew, the copy saved in the document, or a new record built from a modeled thread
 * feature and the part's bounding box. InspectTrackedMetricThreadGeometry compares the live model
 * against that record. The two Try methods call it after each suppression change and rebuild, and
 * undo their own steps when the check fails. The head-variant helpers keep the variant list and
 * the record's flat head fields in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Sketches a circle on the Top plane, builds a helix of height threadLength and the given
        /// pitch on it, then sweeps a cut along that helix. Returns the cut feature, or null on bad
        /// input, on a failed selection or on any exception. The helix feature stays in the model
        /// even if the cut fails. Selection is cleared on every path after the try block.
        /// </summary>
        private static Feature ApplyExternalHelicalCutThread(ModelDoc2 model, double diameter, double threadLength, double pitch, bool rightHanded = true)
        {
            if (model == null || diameter <= 0 || threadLength <= 0 || pitch <= 0) return null;
            var ext = model.Extension;
            var sm = model.SketchManager;
            var fm = model.FeatureManager;
            if (ext == null || sm == null || fm == null) return null;

            Feature thread = null;
            Feature cut = null;
            try
            {
                model.ClearSelection2(true);
                if (!ext.SelectByID2(PlaneFeatureName("Top"), "PLANE", 0, 0, 0, false, 0, null, 0)) return null;
                sm.InsertSketch(true);
                sm.CreateCircle(0, 0, 0, diameter / 2d, 0, 0);
                sm.InsertSketch(true);

                // The sketch just closed is the profile the helix needs, so it must be selected
                // alone (append false) before InsertHelix runs.
                var profile = LastSketchFeature(model);
                if (profile == null || !profile.Select2(false, 0)) return null;
                model.InsertHelix(
                    true,
                    rightHanded,
                    false,
                    false,
                    (int)swHelixDefinedBy_e.swHelixDefinedByHeightAndPitch,
                    threadLength,
                    pitch,
                    0,
                    0,
                    0);
                thread = LastFeature(model);
                if (thread == null) return null;

                model.ClearSelection2(true);
                // Only the helix is selected before the sweep-cut call.
                if (!thread.Select2(false, 0)) return null;
                // Worked example, diameter 0.006 and pitch 0.001: depth = 0.00061343. Width =
                // max(0.00045, min(0.00122687, 0.00108)) = 0.00108. The value passed below is
                // min(0.00108, 0.00122686) = 0.00108.
                var shallowCutDepth = pitch * 0.61343;
                var axialCutWidth = Math.Max(pitch * 0.45, Math.Min(pitch * 1.22687, diameter * 0.18));
                cut = fm.InsertCutSwept5(
                    false,
                    false,
                    (int)swEndConditions_e.swEndCondBlind,
                    false,
                    false,
                    (int)swEndConditions_e.swEndCondBlind,
                    0,
                    false,
                    0,
                    0,
                    0,
                    0,
                    false,
                    true,
                    0,
                    false,
                    false,
                    false,
                    false,
                    true,
                    Math.Min(axialCutWidth, shallowCutDepth * 2),
                    0);
            }
            catch
            {
                // Any API exception is turned into a null result, so callers only see null, never
                // an exception.
                cut = null;
            }

            model.ClearSelection2(true);
            return cut;
        }

        /// <summary>
        /// Extrudes a blind cylinder of the given diameter and length from a circle sketched on the
        /// Top plane, starting at the sketch plane. Returns the new feature, or null on bad input,
        /// on a failed selection or on an exception. Selection is cleared before returning either
        /// way.
        /// </summary>
        private Feature CreateShaftCylinder(
            ModelDoc2 model,
            double diameter,
            double length)
        {
            if (model == null || diameter <= 0 || length <= 0) return null;
            var ext = model.Extension;
            var sm = model.SketchManager;
            var fm = model.FeatureManager;
            if (ext == null || sm == null || fm == null) return null;

            try
            {
                model.ClearSelection2(true);
                if (!ext.SelectByID2(PlaneFeatureName("Top"), "PLANE", 0, 0, 0, false, 0, null, 0)) return null;

                sm.InsertSketch(true);
                sm.CreateCircle(0, 0, 0, diameter / 2d, 0, 0);
                sm.InsertSketch(true);
                // The sketch is remembered before SelectLastSketch runs. The extrusion needs that
                // sketch to be the only selection.
                RememberSketch(model);
                if (!SelectLastSketch(model))
                    return null;
                var feature = fm.FeatureExtrusion3(
                    true, false, true,
                    (int)swEndConditions_e.swEndCondBlind, 0,
                    length, 0,
                    false, false, false, false,
                    0, 0,
                    false, false, false, false,
                    true, true, true,
                    (int)swStartConditions_e.swStartSketchPlane, 0, false);
                model.ClearSelection2(true);
                return feature;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Walks the feature tree and returns the first feature whose type name is SweepThread and
        /// whose definition is ThreadFeatureData. Returns null if none is found, if the model is
        /// null, or if an exception occurs.
        /// </summary>
        private static Feature FindModeledThreadFeature(ModelDoc2 model)
        {
            try
            {
                var feature = model?.FirstFeature() as Feature;
                // The guard stops the walk after 5000 features, so a tree whose next pointers
                // never end cannot loop forever.
                for (var guard = 0; feature != null && guard++ < 5000; feature = feature.GetNextFeature() as Feature)
                {
                    var typeName = feature.GetTypeName2() ?? "";
                    if (!string.Equals(typeName, "SweepThread", StringComparison.OrdinalIgnoreCase)) continue;
                    if (feature.GetDefinition() is ThreadFeatureData) return feature;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the last Helix-type feature that comes before the feature named like target,
        /// matched case-insensitively. Returns null if the walk never reaches target, if the walk
        /// hits its 5000-feature guard, or if an exception occurs. A Helix placed after target is
        /// never returned.
        /// </summary>
        private static Feature FindHelixBeforeFeature(ModelDoc2 model, Feature target)
        {
            if (model == null || target == null) return null;
            var targetName = target.Name ?? "";
            Feature latestHelix = null;
            try
            {
                var feature = model.FirstFeature() as Feature;
                for (var guard = 0; feature != null && guard++ < 5000; feature = feature.GetNextFeature() as Feature)
                {
                    // Reaching the target ends the search. latestHelix is still null here if no
                    // helix came earlier.
                    if (string.Equals(feature.Name, targetName, StringComparison.OrdinalIgnoreCase)) return latestHelix;
                    if (string.Equals(feature.GetTypeName2(), "Helix", StringComparison.OrdinalIgnoreCase))
                        latestHelix = feature;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Two cases. A modeled SolidWorks thread is handed to InspectMetricThreadGeometry. A
        /// swept-cut thread starts from the figures stored in state.ThreadAudit and is then checked
        /// against the helix that comes before it. Every failure path returns the partly filled
        /// audit with Valid left unset, instead of throwing.
        /// </summary>
        private static MetricThreadGeometryAudit InspectTrackedMetricThreadGeometry(
            ModelDoc2 model,
            Feature thread,
            MetricScrewState state)
        {
            if (state == null)
                return new MetricThreadGeometryAudit { Source = "missing_metric_screw_state" };

            // A modeled thread reuses the stored audit's HelixStartsAtTip flag, and false when
            // there is no stored audit.
            var modeledThread = thread?.GetDefinition() as ThreadFeatureData;
            if (modeledThread != null)
                return InspectMetricThreadGeometry(
                    model,
                    thread,
                    state.Diameter,
                    state.ThreadLength,
                    state.Pitch,
                    state.RightHanded,
                    state.ThreadAudit != null && state.ThreadAudit.HelixStartsAtTip);

            var audit = new MetricThreadGeometryAudit
            {
                Source = "tracked_measured_helical_v_thread",
                Profile = state.ThreadAudit == null ? "" : state.ThreadAudit.Profile,
                Size = MetricThreadCallout(state.Size, state.Pitch),
                RemovedVolume = state.ThreadAudit == null ? 0 : state.ThreadAudit.RemovedVolume,
                ExpectedSweepVolume = state.ThreadAudit == null ? 0 : state.ThreadAudit.ExpectedSweepVolume,
                RemovalRatio = state.ThreadAudit == null ? 0 : state.ThreadAudit.RemovalRatio,
                SurfaceAreaDelta = state.ThreadAudit == null ? 0 : state.ThreadAudit.SurfaceAreaDelta,
                FaceDelta = state.ThreadAudit == null ? 0 : state.ThreadAudit.FaceDelta,
                EdgeDelta = state.ThreadAudit == null ? 0 : state.ThreadAudit.EdgeDelta,
                FundamentalTriangleHeight = state.ThreadAudit == null ? 0 : state.ThreadAudit.FundamentalTriangleHeight,
                ProfileRadialDepth = state.ThreadAudit == null ? 0 : state.ThreadAudit.ProfileRadialDepth,
                ProfileCrestAxialWidth = state.ThreadAudit == null ? 0 : state.ThreadAudit.ProfileCrestAxialWidth,
                ProfileOuterAxialWidth = state.ThreadAudit == null ? 0 : state.ThreadAudit.ProfileOuterAxialWidth,
                ProfileRootAxialWidth = state.ThreadAudit == null ? 0 : state.ThreadAudit.ProfileRootAxialWidth,
                ProfileIncludedAngleDegrees = state.ThreadAudit == null ? 0 : state.ThreadAudit.ProfileIncludedAngleDegrees,
                ProfileMatchesPitch = state.ThreadAudit != null && state.ThreadAudit.ProfileMatchesPitch,
                ProfilePlane = state.ThreadAudit == null ? "" : state.ThreadAudit.ProfilePlane,
                StartingAngle = state.ThreadAudit == null ? 0 : state.ThreadAudit.StartingAngle,
                HelixStartsAtTip = state.ThreadAudit != null && state.ThreadAudit.HelixStartsAtTip,
                ThreadStartOffset = state.ThreadAudit == null ? 0 : state.ThreadAudit.ThreadStartOffset,
                ThreadEndOffset = state.ThreadAudit == null ? 0 : state.ThreadAudit.ThreadEndOffset,
                NumberOfStarts = 1
            };

            // Live helix checks run only for a SweepCut feature whose stored audit was already
            // valid, that rebuilds healthy, and whose recorded removed volume passes
            // HasMeasuredThreadSweepRemoval.
            if (thread == null || state.ThreadAudit == null || !state.ThreadAudit.Valid
                || !string.Equals(thread.GetTypeName2(), "SweepCut", StringComparison.OrdinalIgnoreCase)
                || !IsFeatureHealthy(model, thread)
                || !HasMeasuredThreadSweepRemoval(audit.RemovedVolume, audit.ExpectedSweepVolume))
                return audit;

            try
            {
                var helix = FindHelixBeforeFeature(model, thread);
                if (!(helix?.GetDefinition() is HelixFeatureData helixData) || !IsFeatureHealthy(model, helix))
                    return audit;
                audit.Pitch = helixData.Pitch;
                audit.BlindDepth = helixData.Height;
                // With Pitch > 0 and Height > 0, AxialPitch = Height / (Height / Pitch), which
                // works back to Pitch. A zero Height gives 0 revolutions, so AxialPitch is 0 and
                // the pitch test below fails.
                audit.Revolutions = helixData.Pitch > 0.0 ? helixData.Height / helixData.Pitch : 0.0;
                audit.AxialPitch = audit.Revolutions > 0.0 ? helixData.Height / audit.Revolutions : 0.0;
                audit.ReverseDirection = helixData.ReverseDirection;
                audit.Clockwise = helixData.Clockwise;
                double helixMinAxis;
                double helixMaxAxis;
                var hasAxisBounds = TryGetFeatureAxisBounds(helix, 1, out helixMinAxis, out helixMaxAxis);
                if (hasAxisBounds)
                {
                    // Offsets are measured along the negative axis. Example: axis bounds -0.018 to
                    // -0.002 give a start offset of 0.002 and an end offset of 0.018. Bounds above
                    // zero clamp to 0.
                    audit.ThreadStartOffset = Math.Max(0.0, -helixMaxAxis);
                    audit.ThreadEndOffset = Math.Max(0.0, -helixMinAxis);
                }

                // Example with pitch 0.001 and thread length 0.016: the pitch tolerance is
                // max(1e-6, 1e-5) = 1e-5. The depth tolerance is max(2e-5, 1.6e-4) = 1.6e-4. The
                // endpoint tolerance is max(2e-5, 3e-5) = 3e-5.
                var pitchToleranceMeters = Math.Max(1e-6, state.Pitch * 0.01);
                var depthToleranceMeters = Math.Max(0.00002, state.ThreadLength * 0.01);
                var endpointToleranceMeters = Math.Max(0.00002, state.Pitch * 0.03);
                // The expected end is start plus thread length. The helix must run reversed
                // exactly when it does not start at the tip. Its Clockwise flag must match
                // RightHanded, except that it is inverted for a helix that starts at the tip.
                audit.Valid =
                    audit.ProfileMatchesPitch
                    && Math.Abs(audit.Pitch - state.Pitch) <= pitchToleranceMeters
                    && Math.Abs(audit.BlindDepth - state.ThreadLength) <= depthToleranceMeters
                    && Math.Abs(audit.AxialPitch - state.Pitch) <= pitchToleranceMeters
                    && hasAxisBounds
                    && Math.Abs(audit.ThreadStartOffset - state.ThreadStartOffset) <= endpointToleranceMeters
                    && Math.Abs(audit.ThreadEndOffset - (state.ThreadStartOffset + state.ThreadLength)) <= endpointToleranceMeters
                    && audit.ReverseDirection == !state.ThreadAudit.HelixStartsAtTip
                    && audit.Clockwise == (state.ThreadAudit.HelixStartsAtTip ? !state.RightHanded : state.RightHanded);
                return audit;
            }
            catch
            {
                return audit;
            }
        }

        /// <summary>
        /// Looks in three places, in order: the cached record, the record saved in the document,
        /// and a new record built from a modeled thread feature. Each of the first two counts only
        /// if its thread feature can still be found. A record that is found gets its title, feature
        /// name and missing entity reference refreshed. Returns null if no place yields a feature.
        /// </summary>
        private MetricScrewState ResolveMetricScrewState(ModelDoc2 model)
        {
            if (model == null) return null;
            var title = model.GetTitle() ?? "";
            if (_lastMetricScrew != null)
            {
                var sameDocument = string.Equals(
                    _lastMetricScrew.DocumentTitle,
                    title,
                    StringComparison.OrdinalIgnoreCase);
                var tracked = _identityStore.Resolve(model, _lastMetricScrew.ThreadEntityRef) as Feature;
                // Falling back to the stored feature name is allowed only when the titles match.
                // Feature names are reused across documents, so a name lookup in another part
                // could return the wrong feature.
                if (tracked == null && sameDocument)
                    tracked = FindFeatureByName(model, _lastMetricScrew.ThreadFeatureName);
                if (tracked != null)
                {
                    _lastMetricScrew.DocumentTitle = title;
                    _lastMetricScrew.ThreadFeatureName = tracked.Name;
                    if (_lastMetricScrew.ThreadEntityRef == null)
                        _lastMetricScrew.ThreadEntityRef = TrackFeature(model, tracked);
                    // Only the cached path writes the refreshed record back. A record loaded from
                    // the document becomes the cache without being saved again.
                    SaveMetricScrewState(model, _lastMetricScrew);
                    return _lastMetricScrew;
                }
            }

            var persisted = LoadMetricScrewState(model);
            if (persisted != null)
            {
                var tracked = _identityStore.Resolve(model, persisted.ThreadEntityRef) as Feature;
                // A saved record belongs to this document, so it may fall back to the feature name
                // without a title check.
                if (tracked == null)
                    tracked = FindFeatureByName(model, persisted.ThreadFeatureName);
                if (tracked != null)
                {
                    persisted.DocumentTitle = title;
                    persisted.ThreadFeatureName = tracked.Name;
                    if (persisted.ThreadEntityRef == null)
                        persisted.ThreadEntityRef = TrackFeature(model, tracked);
                    _lastMetricScrew = persisted;
                    return persisted;
                }
            }

            var thread = FindModeledThreadFeature(model);
            var definition = thread?.GetDefinition() as ThreadFeatureData;
            // Building a record needs a thread with an overridden, positive pitch and a positive
            // diameter. Otherwise the screw is treated as unknown.
            if (thread == null || definition == null || !definition.PitchOverride || definition.Pitch <= 0.0 || definition.Diameter <= 0.0)
                return null;

            double[] bounds = null;
            try
            {
                bounds = (model as PartDoc)?.GetPartBox(true) as double[];
            }
            catch { }
            // GetPartBox gives min x, y, z followed by max x, y, z. Fewer than six values means
            // the part's size cannot be measured.
            if (bounds == null || bounds.Length < 6) return null;

            var callout = definition.Size ?? "";
            var xIndex = callout.IndexOf('x');
            // The size token is the text before the first lowercase 'x', for example "M6" from
            // "M6x1". A callout that starts with 'x' or has no 'x' is used whole.
            var token = xIndex > 0 ? callout.Substring(0, xIndex) : callout;
            token = NormalizeMetricSize(token, definition.Diameter);
            var defaults = GetMetricScrewDefaults(token, definition.Diameter);
            // The head is taken to lie above y = 0 and the shank below it. Example: a box with y
            // from -0.02 to 0.004 gives a length under the head of 0.02 and a head height of
            // 0.004. The head diameter is the larger of the x and z spans.
            var headDiameter = Math.Max(Math.Abs(bounds[3] - bounds[0]), Math.Abs(bounds[5] - bounds[2]));
            var headHeight = Math.Max(0, bounds[4]);
            var lengthUnderHead = Math.Max(0, -bounds[1]);
            _lastMetricScrew = new MetricScrewState
            {
                DocumentTitle = title,
                Size = token,
                Diameter = definition.Diameter,
                LengthUnderHead = lengthUnderHead,
                NominalThreadLength = definition.BlindDepth,
                ThreadLength = definition.BlindDepth,
                ThreadStartOffset = 0,
                UnthreadedGripLength = Math.Max(0, lengthUnderHead - definition.BlindDepth),
                ThreadLengthSource = "existing_solidworks_thread",
                Pitch = definition.Pitch,
                RightHanded = definition.RightHanded,
                TipChamfer = Math.Max(0, lengthUnderHead - definition.BlindDepth),
                HeadStyle = "existing",
                HeadDiameter = headDiameter,
                HeadHeight = headHeight,
                SocketAcrossFlats = defaults.SocketAcrossFlats,
                SocketDepth = defaults.SocketDepth,
                ThreadFeatureName = thread.Name,
                ThreadEntityRef = TrackFeature(model, thread),
                ThreadAudit = InspectMetricThreadGeometry(model, thread, definition.Diameter, definition.BlindDepth, definition.Pitch, definition.RightHanded, false),
                OriginalHeadStyle = "existing",
                OriginalHeadDiameter = headDiameter,
                OriginalHeadHeight = headHeight
            };
            return _lastMetricScrew;
        }
        /// <summary>
        /// Drops null variants and variants with a blank style. It then moves a converted head
        /// stored in the flat ConvertedHead* fields into the list if no variant of that style
        /// exists yet. A conversion with no recorded feature names is not moved. Feature and entity
        /// lists are copied, so the variant does not share them with the state.
        /// </summary>
        private static void EnsureMetricScrewHeadVariants(MetricScrewState state)
        {
            if (state == null) return;
            if (state.HeadVariants == null)
                state.HeadVariants = new List<MetricScrewHeadVariant>();
            state.HeadVariants = state.HeadVariants
                .Where(variant => variant != null && !string.IsNullOrWhiteSpace(variant.Style))
                .ToList();
            if (string.IsNullOrWhiteSpace(state.ConvertedHeadStyle)
                || state.HeadConversionFeatureNames == null
                || state.HeadConversionFeatureNames.Count == 0)
                return;
            var existing = state.HeadVariants.FirstOrDefault(variant =>
                string.Equals(variant.Style, state.ConvertedHeadStyle, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                existing = new MetricScrewHeadVariant
                {
                    Style = state.ConvertedHeadStyle,
                    HeadDiameter = state.ConvertedHeadDiameter > 0.0
                        ? state.ConvertedHeadDiameter
                        : state.HeadDiameter,
                    HeadHeight = state.ConvertedHeadHeight > 0.0
                        ? state.ConvertedHeadHeight
                        : state.HeadHeight,
                    SocketAcrossFlats = state.SocketAcrossFlats,
                    SocketDepth = state.SocketDepth,
                    SuppressesOriginal = state.HeadConversionSuppressesOriginal,
                    FeatureNames = new List<string>(state.HeadConversionFeatureNames),
                    EntityRefs = new List<CadEntityRef>(state.HeadConversionEntityRefs ?? new List<CadEntityRef>())
                };
                state.HeadVariants.Add(existing);
            }
        }
        /// <summary>
        /// This call can modify the state, because it first runs EnsureMetricScrewHeadVariants. A
        /// null style matches nothing, since variants with a blank style were removed.
        /// </summary>
        private static MetricScrewHeadVariant FindMetricScrewHeadVariant(MetricScrewState state, string style)
        {
            EnsureMetricScrewHeadVariants(state);
            if (state == null || state.HeadVariants == null) return null;
            return state.HeadVariants.FirstOrDefault(variant =>
                string.Equals(variant.Style, style, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Copies the variant into both the current-head fields and the converted-head fields. The
        /// lists are copied so that later edits to the state leave the variant's lists unchanged.
        /// </summary>
        private static void ApplyMetricScrewHeadVariantState(MetricScrewState state, MetricScrewHeadVariant variant)
        {
            if (state == null || variant == null) return;
            state.HeadStyle = variant.Style;
            state.HeadDiameter = variant.HeadDiameter;
            state.HeadHeight = variant.HeadHeight;
            state.SocketAcrossFlats = variant.SocketAcrossFlats;
            state.SocketDepth = variant.SocketDepth;
            state.ConvertedHeadStyle = variant.Style;
            state.ConvertedHeadDiameter = variant.HeadDiameter;
            state.ConvertedHeadHeight = variant.HeadHeight;
            state.HeadConversionSuppressesOriginal = variant.SuppressesOriginal;
            state.HeadConversionFeatureNames = new List<string>(variant.FeatureNames ?? new List<string>());
            state.HeadConversionEntityRefs = new List<CadEntityRef>(variant.EntityRefs ?? new List<CadEntityRef>());
        }
        /// <summary>
        /// Resets only the recorded fields to the original head. Feature suppression in the model
        /// is not touched. Socket sizes keep their current values.
        /// </summary>
        private static void ApplyOriginalMetricScrewHeadState(MetricScrewState state)
        {
            if (state == null) return;
            state.HeadStyle = state.OriginalHeadStyle;
            state.HeadDiameter = state.OriginalHeadDiameter;
            state.HeadHeight = state.OriginalHeadHeight;
            state.ConvertedHeadStyle = "";
            state.ConvertedHeadDiameter = 0.0;
            state.ConvertedHeadHeight = 0.0;
            state.HeadConversionSuppressesOriginal = false;
            state.HeadConversionFeatureNames = new List<string>();
            state.HeadConversionEntityRefs = new List<CadEntityRef>();
        }
        /// <summary>
        /// Replaces any variant of the same style, matched case-insensitively, so each style
        /// appears at most once. The new variant goes to the end of the list and becomes the active
        /// head in the flat fields.
        /// </summary>
        private static void RegisterMetricScrewHeadVariant(MetricScrewState state, MetricScrewHeadVariant variant)
        {
            if (state == null || variant == null || string.IsNullOrWhiteSpace(variant.Style)) return;
            EnsureMetricScrewHeadVariants(state);
            state.HeadVariants.RemoveAll(existing =>
                string.Equals(existing.Style, variant.Style, StringComparison.OrdinalIgnoreCase));
            state.HeadVariants.Add(variant);
            ApplyMetricScrewHeadVariantState(state, variant);
        }
        /// <summary>
        /// Returns the screw to its original hex head. Succeeds at once if the current style is
        /// already the original. previousVariant is set once the current variant is found, even if
        /// a later step fails, so the caller can restore that head. Each failure undoes the steps
        /// already done, in reverse order.
        /// </summary>
        private bool TryDeactivateMetricScrewHeadVariant(
            ModelDoc2 model,
            MetricScrewState state,
            Feature thread,
            out MetricScrewHeadVariant previousVariant,
            out string error)
        {
            previousVariant = null;
            error = "";
            if (model == null || state == null || thread == null)
            {
                error = "No se pudo identificar el tornillo existente.";
                return false;
            }
            var currentStyle = state.HeadStyle;
            if (string.Equals(currentStyle, state.OriginalHeadStyle, StringComparison.OrdinalIgnoreCase))
                return true;
            // Switching back is supported only when the original head was recorded as hex_head.
            if (!string.Equals(state.OriginalHeadStyle, "hex_head", StringComparison.OrdinalIgnoreCase))
            {
                error = "La pieza no conserva una cabeza hexagonal original que permita una conversion reversible.";
                return false;
            }
            previousVariant = FindMetricScrewHeadVariant(state, currentStyle);
            if (previousVariant == null)
            {
                error = "No se encontraron las operaciones registradas de la cabeza " + currentStyle + ".";
                return false;
            }
            var previousNames = ResolveTrackedFeatureNames(
                model, previousVariant.EntityRefs, previousVariant.FeatureNames);
            // The variant's features are suppressed before the original head is unsuppressed. If
            // the second step fails, the variant is turned back on.
            if (!SetFeatureSuppression(model, previousNames, true))
            {
                error = "No se pudieron desactivar de forma segura las operaciones de la cabeza " + currentStyle + ".";
                return false;
            }
            var originalNames = ResolveTrackedFeatureNames(
                model, state.OriginalHeadEntityRefs, state.OriginalHeadFeatureNames);
            if (previousVariant.SuppressesOriginal
                && !SetFeatureSuppression(model, originalNames, false))
            {
                SetFeatureSuppression(model, previousNames, false);
                error = "No se pudo reactivar de forma segura la cabeza hexagonal original.";
                return false;
            }
            model.EditRebuild3();
            var verification = InspectTrackedMetricThreadGeometry(model, thread, state);
            // Dividing by cos(30°) turns a hexagon's across-flats width into its across-corners
            // width. Example: 0.010 gives about 0.01155, which is the overall envelope checked for
            // the whole screw.
            var originalSupported = HasExpectedHexHeadEnvelope(
                model, state.OriginalHeadDiameter, state.OriginalHeadHeight)
                && HasExpectedScrewEnvelope(
                    model, state.OriginalHeadDiameter / Math.Cos(Math.PI / 6.0), state.OriginalHeadHeight, state.LengthUnderHead);
            // On a failed check the original head is suppressed again and the variant is brought
            // back, the reverse of the steps above, before the model is rebuilt.
            if (!verification.Valid || !originalSupported)
            {
                if (previousVariant.SuppressesOriginal)
                    SetFeatureSuppression(model, originalNames, true);
                SetFeatureSuppression(model, previousNames, false);
                model.EditRebuild3();
                error = "La cabeza hexagonal intermedia no supero la verificacion; se mantuvo la cabeza anterior.";
                return false;
            }
            ApplyOriginalMetricScrewHeadState(state);
            return true;
        }
        /// <summary>
        /// Turns on a recorded head variant. The original head is suppressed first when the variant
        /// requires it, then the variant's features are unsuppressed. The model is rebuilt, then
        /// the thread and the screw envelope are checked. Each failure reverses the steps already
        /// done. The flat state changes only after the check passes.
        /// </summary>
        private bool TryActivateMetricScrewHeadVariant(
            ModelDoc2 model,
            MetricScrewState state,
            Feature thread,
            MetricScrewHeadVariant variant,
            out string error)
        {
            error = "";
            if (model == null || state == null || thread == null || variant == null)
            {
                error = "No se pudo identificar la variante de cabeza solicitada.";
                return false;
            }
            var variantNames = ResolveTrackedFeatureNames(
                model, variant.EntityRefs, variant.FeatureNames);
            var originalNames = ResolveTrackedFeatureNames(
                model, state.OriginalHeadEntityRefs, state.OriginalHeadFeatureNames);
            if (variant.SuppressesOriginal
                && !SetFeatureSuppression(model, originalNames, true))
            {
                error = "No se pudo preparar la cabeza original para activar la variante " + variant.Style + ".";
                return false;
            }
            if (!SetFeatureSuppression(model, variantNames, false))
            {
                if (variant.SuppressesOriginal)
                    SetFeatureSuppression(model, originalNames, false);
                error = "No se pudieron reactivar de forma segura las operaciones de la cabeza " + variant.Style + ".";
                return false;
            }
            model.EditRebuild3();
            var verification = InspectTrackedMetricThreadGeometry(model, thread, state);
            var headSupported = HasExpectedScrewEnvelope(
                model, variant.HeadDiameter, variant.HeadHeight, state.LengthUnderHead);
            if (!verification.Valid || !headSupported)
            {
                SetFeatureSuppression(model, variantNames, true);
                if (variant.SuppressesOriginal)
                    SetFeatureSuppression(model, originalNames, false);
                model.EditRebuild3();
                error = "La variante " + variant.Style + " no supero la verificacion geometrica.";
                return false;
            }
            ApplyMetricScrewHeadVariantState(state, variant);
            return true;
        }
        /// <summary>
        /// Best-effort recovery after a head change fails. It tries to bring back the previous
        /// variant, and if that fails it records the original head instead. The state is cached and
        /// saved on both paths. The fallback changes only the recorded fields, not feature
        /// suppression.
        /// </summary>
        private void RestoreMetricScrewHeadAfterFailedTransition(
            ModelDoc2 model,
            MetricScrewState state,
            Feature thread,
            MetricScrewHeadVariant previousVariant)
        {
            if (model == null || state == null) return;
            if (previousVariant != null)
            {
                // The error message from the retry is thrown away, because the caller already has
                // the first failure to report.
                string ignored;
                if (TryActivateMetricScrewHeadVariant(model, state, thread, previousVariant, out ignored))
                {
                    _lastMetricScrew = state;
                    SaveMetricScrewState(model, state);
                    return;
                }
            }
            ApplyOriginalMetricScrewHeadState(state);
            model.EditRebuild3();
            _lastMetricScrew = state;
            SaveMetricScrewState(model, state);
        }
        /// <summary>
        /// Reads a public property named exactly "ok" by reflection, such as on new { ok = true }.
        /// Convert.ToBoolean accepts true or "true". A missing property, a null result, or a value
        /// that cannot convert, such as "yes", gives false instead of an exception.
        /// </summary>
        private static bool IsSuccessfulToolResult(object result)
        {
            if (result == null) return false;
            try
            {
                var okProperty = result.GetType().GetProperty("ok");
                return okProperty != null && Convert.ToBoolean(okProperty.GetValue(result, null));
            }
            catch
            {
                return false;
            }
        }
    }
}
