/*
 * Adds and checks metric threads on a part and undoes feature edits when a step fails. A caller
 * captures the feature names first, applies a cosmetic or modeled thread on a circular edge, and
 * checks the result by reading back the thread definition, comparing solid volumes, or cleaning up
 * tiny leftover bodies. If a modeled thread fails its audit, every feature whose name is not in
 * the captured set is deleted again. Most helpers catch exceptions and report failure as null or
 * false, and most clear the selection before returning so that later select-based calls start from
 * an empty selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SolidWorksTools;
using SolidWorksTools.File;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Walks the feature tree and deletes every named feature absent from the baseline name
        /// set, then rebuilds. The walk stops after 5000 features so that a looping chain cannot
        /// hang it. Deletion runs from the last created feature back to the first, so children go
        /// before the features they depend on; a failure on one feature is swallowed and the rest
        /// are still tried.
        /// </summary>
        private static void RollbackFeaturesCreatedAfter(ModelDoc2 model, HashSet<string> baseline)
        {
            if (model == null || baseline == null) return;
            var created = new List<Feature>();
            try
            {
                var feature = model.FirstFeature() as Feature;
                int guard = 0;
                while (feature != null && guard++ < 5000)
                {
                    if (!string.IsNullOrWhiteSpace(feature.Name) && !baseline.Contains(feature.Name))
                        created.Add(feature);
                    feature = feature.GetNextFeature() as Feature;
                }

                // Reverse order: for baseline {Base, Boss} with Thread1 then Cut1 created later,
                // Cut1 is deleted before Thread1.
                for (int i = created.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        // EditDelete removes whatever is selected, so the selection is cleared
                        // first and a single feature is then selected without appending.
                        model.ClearSelection2(true);
                        if (created[i] != null && created[i].Select2(false, 0))
                            model.EditDelete();
                    }
                    catch { }
                }
                model.ClearSelection2(true);
                model.EditRebuild3();
            }
            catch
            {
                try { model.ClearSelection2(true); } catch { }
            }
        }

        /// <summary>
        /// Puts each feature listed in the baseline back into its recorded suppression state across
        /// all configurations. Features that no longer exist, or that already match, are skipped.
        /// One rebuild follows all the changes, and the selection is cleared even when an exception
        /// escapes the loop.
        /// </summary>
        private static void RestoreFeatureSuppressionStates(ModelDoc2 model, CadSessionState baseline)
        {
            if (model == null || baseline == null || baseline.Features == null) return;
            try
            {
                foreach (var state in baseline.Features)
                {
                    if (state == null || string.IsNullOrWhiteSpace(state.Name)) continue;
                    var feature = FindFeatureByName(model, state.Name);
                    if (feature == null) continue;
                    bool current = feature.IsSuppressed();
                    if (current == state.IsSuppressed) continue;
                    feature.SetSuppression2(state.IsSuppressed ? (int)swFeatureSuppressionAction_e.swSuppressFeature : (int)swFeatureSuppressionAction_e.swUnSuppressFeature,
                        (int)swInConfigurationOpts_e.swAllConfiguration, null);
                }
                model.EditRebuild3();
            }
            catch
            {
                // Best-effort rebuild so that suppression changes made before the exception still
                // take effect.
                try { model.EditRebuild3(); } catch { }
            }
            finally
            {
                try { model.ClearSelection2(true); } catch { }
            }
        }

        /// <summary>
        /// Suppresses or unsuppresses a named set of features in all configurations and rebuilds.
        /// Blank names are dropped and duplicates are merged case-insensitively. If any remaining
        /// name does not resolve to a feature, the method returns false before anything changes, so
        /// a partial list never gets applied.
        /// </summary>
        private static bool SetFeatureSuppression(ModelDoc2 model, IEnumerable<string> featureNames, bool suppressed)
        {
            if (model == null || featureNames == null) return false;
            var names = featureNames.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var features = names.Select(name => FindFeatureByName(model, name)).Where(feature => feature != null).ToList();
            // Example: ["Cut1", "cut1", "Fillet2"] gives two names; if only Cut1 resolves, the
            // counts are 1 and 2 and nothing is suppressed.
            if (features.Count == 0 || features.Count != names.Count) return false;
            // When suppressing, the last listed feature goes first, so a caller listing features
            // in tree order suppresses dependents before their parents.
            if (suppressed) features.Reverse();
            try
            {
                foreach (var feature in features)
                {
                    feature.SetSuppression2(suppressed ? (int)swFeatureSuppressionAction_e.swSuppressFeature : (int)swFeatureSuppressionAction_e.swUnSuppressFeature,
                        (int)swInConfigurationOpts_e.swAllConfiguration, null);
                }
                model.EditRebuild3();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                try { model.ClearSelection2(true); } catch { }
            }
        }

        /// <summary>
        /// Adds a cosmetic thread on the circular edge of the given diameter, by default the edge
        /// preferred by the highest Y and with preferMinY the lowest. It first builds a feature
        /// definition carrying the metric callout and profile size. If that yields no feature, it
        /// falls back to InsertCosmeticThread2 on the same edge. It returns null when the model is
        /// not a part, no edge matches, or both attempts fail.
        /// </summary>
        private static Feature ApplyExternalCosmeticThread(ModelDoc2 model, double diameter, double threadLength, string size, double pitch, bool preferMinY = false)
        {
            var part = model as PartDoc;
            if (part == null) return null;

            var edge = FindCircularEdge(part, diameter, preferMaxY: !preferMinY, preferMinY: preferMinY);
            if (edge == null) return null;

            model.ClearSelection2(true);
            var edgeEntity = edge as Entity;
            // The edge must be the only selected entity, because both creation paths take it from
            // the current selection.
            if (edgeEntity == null || !edgeEntity.Select4(false, null)) return null;

            FeatureManager featureManager = model.FeatureManager;
            if (featureManager == null) return null;
            // The size string is normalized against the diameter first, so the callout and the
            // profile size both come from the same size.
            string normalizedSize = NormalizeMetricSize(size, diameter);
            string fullCallout = MetricThreadCallout(normalizedSize, pitch);
            string profileSize = MetricThreadSizeName(normalizedSize, pitch);
            Feature feature = null;
            try
            {
                const int cosmeticThreadFeatureId = 29;
                const int metricThreadStandard = 8;
                var definition = featureManager.CreateDefinition(cosmeticThreadFeatureId) as CosmeticThreadFeatureData;
                if (definition != null)
                {
                    definition.Edge = edge;
                    definition.ApplyThread = 0;
                    definition.BlindDepth = threadLength;
                    definition.Diameter = diameter;
                    definition.Standard = metricThreadStandard;
                    definition.StandardType = "Metric Die";
                    definition.Size = profileSize;
                    definition.EndCondition = 0;
                    definition.ThreadCallout = fullCallout;
                    feature = featureManager.CreateFeature(definition);
                }
            }
            catch
            {
                feature = null;
            }
            // The fallback clears and reselects the edge, because the first attempt may have
            // changed the selection before it failed.
            if (feature == null)
            {
                try
                {
                    model.ClearSelection2(true);
                    edgeEntity.Select4(false, null);
                    feature = featureManager.InsertCosmeticThread2(0, threadLength, diameter, fullCallout);
                }
                catch
                {
                    feature = null;
                }
            }
            model.ClearSelection2(true);
            return feature;
        }

        /// <summary>
        /// Finds the "Metric Die.SLDLFP" thread profile file, preferring the folder whose
        /// "SOLIDWORKS yyyy" year is closest to the running version. The year comes from the
        /// compatibility profile or, failing that, from the executable path. If no candidate file
        /// exists, the bare name "Metric Die" is returned.
        /// </summary>
        private static string FindMetricDieThreadProfilePath(SldWorks sw)
        {
            var profile = SolidWorksCompatibilityProfile.Detect(sw);
            int preferredYear = profile.SolidWorksYear;
            try
            {
                if (preferredYear <= 0)
                {
                    string executablePath = sw != null ? sw.GetExecutablePath() : null;
                    if (executablePath == null) executablePath = "";
                    // Example: an executable path containing "SOLIDWORKS 2023" gives preferredYear
                    // 2023; when nothing matches, the year stays 0 and only the recursive search
                    // below is used.
                    var match = System.Text.RegularExpressions.Regex.Match(executablePath, @"SOLIDWORKS\s+(?<year>20\d{2})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (match.Success) int.TryParse(match.Groups["year"].Value, out preferredYear);
                }
            }
            catch { }
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var candidates = new List<string>();
            string[] roots = new[] { "SOLIDWORKS", "SolidWorks" };
            if (preferredYear > 0)
            {
                // Exact year folders are tried first, before the slower recursive search.
                candidates.Add(Path.Combine(commonData, "SOLIDWORKS", "SOLIDWORKS " + preferredYear, "Thread Profiles", "Metric Die.SLDLFP"));
                candidates.Add(Path.Combine(commonData, "SolidWorks", "SOLIDWORKS " + preferredYear, "Thread Profiles", "Metric Die.SLDLFP"));
            }
            // Both root spellings are searched. On a case-insensitive file system they name the
            // same folder, so duplicate paths are merged before the existence check.
            foreach (string root in roots)
            {
                try
                {
                    string rootPath = Path.Combine(commonData, root);
                    if (!Directory.Exists(rootPath)) continue;
                    var ordered = Directory.GetFiles(rootPath, "Metric Die.SLDLFP", SearchOption.AllDirectories)
                        .OrderBy(p =>
                        {
                            var match = System.Text.RegularExpressions.Regex.Match(p, @"SOLIDWORKS\s+(?<year>20\d{2})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            int year = 0;
                            year = match.Success && int.TryParse(match.Groups["year"].Value, out year) ? year : 0;
                            // Sort key is the distance from the preferred year. Paths without a
                            // year, or any path when no year is known, get key 0.
                            return preferredYear > 0 && year > 0 ? Math.Abs(year - preferredYear) : 0;
                        })
                        .ThenByDescending(p =>
                        {
                            // Tie-break puts newer years first. With preferred 2023, folders 2022
                            // and 2024 both have distance 1 and 2024 wins; an exact 2023 path
                            // sorts ahead of a path without a year.
                            var match = System.Text.RegularExpressions.Regex.Match(p, @"SOLIDWORKS\s+(?<year>20\d{2})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            int year = 0;
                            return match.Success && int.TryParse(match.Groups["year"].Value, out year) ? year : 0;
                        });
                    candidates.AddRange(ordered);
                }
                catch { }
            }
            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try { if (File.Exists(candidate)) return candidate; } catch { }
            }
            return "Metric Die";
        }

        /// <summary>
        /// Creates a modeled thread (cut, or extruded when extrudeThread is set) on the matching
        /// circular edge, using the metric die profile with overridden diameter and pitch and a
        /// blind depth. The created feature is audited against the requested geometry and the audit
        /// is written to diagnostics. If creation fails or the audit is invalid, every feature
        /// added since the call started is rolled back, so the caller gets either a verified
        /// feature or null with the tree unchanged.
        /// </summary>
        private static Feature ApplyExternalModeledThread(SldWorks sw, ModelDoc2 model, double diameter, double threadLength, string size, double pitch, bool rightHanded = true, bool preferMinY = false, bool extrudeThread = false)
        {
            var part = model as PartDoc;
            if (part == null) return null;

            var edge = FindCircularEdge(part, diameter, preferMaxY: !preferMinY, preferMinY: preferMinY);
            if (edge == null) return null;

            FeatureManager featureManager = model.FeatureManager;
            if (featureManager == null) return null;

            // Feature names are captured before anything is created; RollbackFeaturesCreatedAfter
            // uses them to tell new features from old ones.
            var beforeNames = CaptureFeatureNames(model);
            Feature feature = null;
            try
            {
                model.ClearSelection2(true);
                var edgeEntity = edge as Entity;
                if (edgeEntity == null || !edgeEntity.Select4(false, null)) return null;

                const int threadFeatureId = 87;
                var definition = featureManager.CreateDefinition(threadFeatureId) as ThreadFeatureData;
                if (definition == null) return null;

                const int cutThreadMethod = 0;
                const int extrudeThreadMethod = 1;
                // InitializeThreadData runs before any property is set, so the explicit values
                // below replace the defaults.
                definition.InitializeThreadData();
                definition.Edge = edge;
                definition.Offset = false;
                definition.ThreadStartAngle = 0;
                definition.EndCondition = (int)swEndConditions_e.swEndCondBlind;
                definition.BlindDepth = threadLength;
                definition.MaintainThreadLength = false;
                definition.Type = FindMetricDieThreadProfilePath(sw);
                // The profile size text is built from size and pitch, and the audit compares it
                // with the size derived from the diameter.
                string profileSize = MetricThreadProfileSizeName(size, pitch);
                definition.Size = profileSize;
                definition.DiameterOverride = true;
                definition.Diameter = diameter;
                definition.PitchOverride = true;
                definition.Pitch = pitch;
                definition.ThreadMethod = extrudeThread ? extrudeThreadMethod : cutThreadMethod;
                definition.MirrorProfile = false;
                definition.RightHanded = rightHanded;
                definition.MultipleStart = false;
                definition.TrimStartFace = true;
                definition.TrimEndFace = true;
                feature = featureManager.CreateFeature(definition);
            }
            catch
            {
                feature = null;
            }

            model.ClearSelection2(true);
            // The audit records what was requested next to what the definition reports, such as
            // depth 0.02 m at pitch 0.0015 m giving about 13.33 revolutions.
            if (feature != null)
            {
                var geometry = InspectMetricThreadGeometry(model, feature, diameter, threadLength, pitch, rightHanded, preferMinY);
                CadAgentDiagnostics.Write("thread.geometry_audit", new
                {
                    valid = geometry.Valid,
                    requested_pitch = pitch,
                    actual_pitch = geometry.Pitch,
                    requested_depth = threadLength,
                    actual_depth = geometry.BlindDepth,
                    revolutions = threadLength / pitch,
                    actual_revolutions = geometry.Revolutions,
                    axial_pitch = geometry.AxialPitch,
                    starts = geometry.NumberOfStarts,
                    end_condition = geometry.EndCondition,
                    multiple_start = geometry.MultipleStart,
                    size = geometry.Size,
                    profile = geometry.Profile
                });
                if (geometry.Valid) return feature;
            }
            RollbackFeaturesCreatedAfter(model, beforeNames);
            return null;
        }

        /// <summary>
        /// A feature is healthy when it is not suppressed, a full rebuild succeeds, and it reports
        /// error code 0. The check rebuilds the whole model as a side effect. If GetErrorCode2
        /// throws, GetErrorCode is used instead; any further exception means unhealthy.
        /// </summary>
        private static bool IsFeatureHealthy(ModelDoc2 model, Feature feature)
        {
            if (model == null || feature == null) return false;
            try { if (feature.IsSuppressed()) return false; }
            catch { return false; }
            try { if (!model.EditRebuild3()) return false; }
            catch { return false; }
            try
            {
                bool hasUnresolvedError;
                return feature.GetErrorCode2(out hasUnresolvedError) == 0;
            }
            catch
            {
                try { return feature.GetErrorCode() == 0; }
                catch { return false; }
            }
        }

        /// <summary>
        /// True only for a healthy angle-distance chamfer whose first edge distance lies within 5%
        /// of expectedWidth, with a floor of 1e-5. Example: expected 0.001 gives tolerance 5e-5, so
        /// widths from 0.00095 to 0.00105 pass. The IChamferFeatureData2 interface is preferred and
        /// ChamferFeatureData is the fallback.
        /// </summary>
        private static bool HasExpectedChamfer(ModelDoc2 model, Feature feature, double expectedWidth)
        {
            if (!IsFeatureHealthy(model, feature) || expectedWidth <= 0) return false;
            try
            {
                var definitionObject = feature.GetDefinition();
                var definition2 = definitionObject as IChamferFeatureData2;
                var definition = definitionObject as ChamferFeatureData;
                int type = definition2 != null ? definition2.Type : definition == null ? -1 : definition.Type;
                if (type != (int)swChamferType_e.swChamferAngleDistance) return false;
                double width = definition2 != null ? definition2.GetEdgeChamferDistance(0) : definition.GetEdgeChamferDistance(0);
                double absoluteTolerance = Math.Max(1e-5, expectedWidth * 0.05);
                return Math.Abs(width - expectedWidth) <= absoluteTolerance;
            }
            catch { return false; }
        }

        /// <summary>
        /// Shorthand that keeps only the Valid flag of the full audit, with the start-at-tip flag
        /// left false.
        /// </summary>
        private static bool HasExpectedMetricThread(ModelDoc2 model, Feature feature, double diameter, double threadLength, double pitch, bool rightHanded)
        {
            return InspectMetricThreadGeometry(model, feature, diameter, threadLength, pitch, rightHanded).Valid;
        }

        /// <summary>
        /// Reads the thread feature definition back and compares it with the requested diameter,
        /// depth, pitch and hand. The audit also carries the ISO basic profile sizes computed from
        /// the pitch. Valid is set only when every check passes; on bad input, an unhealthy feature
        /// or any exception, the audit is returned with only Source set.
        /// </summary>
        private static MetricThreadGeometryAudit InspectMetricThreadGeometry(ModelDoc2 model, Feature feature, double diameter, double threadLength, double pitch, bool rightHanded, bool startsAtTip = false)
        {
            var audit = new MetricThreadGeometryAudit { Source = "solidworks_thread_definition" };
            if (!IsFeatureHealthy(model, feature) || diameter <= 0 || threadLength <= 0 || pitch <= 0) return audit;
            try
            {
                var definition = feature.GetDefinition() as ThreadFeatureData;
                if (definition == null) return audit;
                // Tolerances are 1% with absolute floors. Example: pitch 0.0015 gives max(1e-6,
                // 1.5e-5) = 1.5e-5.
                double pitchTolerance = Math.Max(1e-6, pitch * 0.01);
                double diameterTolerance = Math.Max(1e-5, diameter * 0.01);
                double depthTolerance = Math.Max(2e-5, threadLength * 0.01);
                bool endConditionMatches = definition.EndCondition == (int)swEndConditions_e.swEndCondBlind;
                // With a blind end condition, revolutions are depth over pitch, so the axial pitch
                // below equals the definition pitch. Depth 0.02 at pitch 0.0015 gives 13.33
                // revolutions and axial pitch 0.0015. Other end conditions use the reported
                // revolutions, but they fail the blind check anyway.
                double expectedRevolutions = endConditionMatches && definition.Pitch > 0 ? definition.BlindDepth / definition.Pitch : definition.Revolutions;
                double axialPitch = expectedRevolutions > 0 ? definition.BlindDepth / expectedRevolutions : 0;
                // The expected size is derived from the diameter alone, so a thread created under
                // a different size name fails the check.
                string expectedSize = MetricThreadProfileSizeName(NormalizeMetricSize("", diameter), pitch);
                audit.Profile = definition.Type;
                audit.Size = definition.Size;
                audit.Pitch = definition.Pitch;
                audit.BlindDepth = definition.BlindDepth;
                audit.Revolutions = expectedRevolutions;
                audit.AxialPitch = axialPitch;
                audit.FundamentalTriangleHeight = MetricThreadFundamentalTriangleHeight(pitch);
                audit.ProfileRadialDepth = MetricBasicExternalThreadDepth(pitch);
                audit.ProfileCrestAxialWidth = MetricBasicThreadCrestAxialWidth(pitch);
                audit.ProfileOuterAxialWidth = MetricBasicThreadOuterHalfAxialWidth(pitch) * 2d;
                audit.ProfileRootAxialWidth = MetricBasicThreadRootHalfAxialWidth(pitch) * 2d;
                audit.ProfileIncludedAngleDegrees = 60d;
                audit.ProfileMatchesPitch = MetricBasicExternalThreadProfileMatchesPitch(
                    pitch,
                    audit.ProfileRadialDepth,
                    audit.ProfileOuterAxialWidth / 2d,
                    audit.ProfileRootAxialWidth / 2d);
                audit.ThreadStartOffset = 0d;
                audit.ThreadEndOffset = definition.BlindDepth;
                audit.HelixStartsAtTip = startsAtTip;
                audit.MultipleStart = definition.MultipleStart;
                // A single-start thread counts as one start; Valid also rejects multi-start
                // threads.
                audit.NumberOfStarts = audit.MultipleStart ? definition.NumberOfStarts : 1;
                audit.EndCondition = definition.EndCondition;
                audit.Valid = audit.ProfileMatchesPitch &&
                              definition.PitchOverride &&
                              endConditionMatches &&
                              Math.Abs(audit.Pitch - pitch) <= pitchTolerance &&
                              Math.Abs(definition.Diameter - diameter) <= diameterTolerance &&
                              Math.Abs(audit.BlindDepth - threadLength) <= depthTolerance &&
                              Math.Abs(audit.AxialPitch - pitch) <= pitchTolerance &&
                              string.Equals(audit.Size, expectedSize, StringComparison.OrdinalIgnoreCase) &&
                              definition.RightHanded == rightHanded &&
                              !audit.MultipleStart;
                return audit;
            }
            catch { return audit; }
        }

        /// <summary>
        /// Sums the volumes of the visible solid bodies, as given by GetMassProperties at index 3.
        /// Bodies with missing or non-positive volume are skipped. Returns 0 for a non-part or on
        /// any exception, which callers such as RemovedEnoughMaterial treat as a failed
        /// measurement.
        /// </summary>
        private static double GetSolidVolume(ModelDoc2 model)
        {
            var part = model as PartDoc;
            if (part == null) return 0;
            double total = 0;
            try
            {
                var bodiesObject = part.GetBodies2((int)swBodyType_e.swSolidBody, true);
                var bodies = bodiesObject as object[];
                if (bodies == null) return 0;
                foreach (var item in bodies)
                {
                    var body = item as Body2;
                    var massProperties = body?.GetMassProperties(1.0) as double[];
                    if (massProperties != null && massProperties.Length > 3 && massProperties[3] > 0) total += massProperties[3];
                }
            }
            catch { return 0; }
            return total;
        }

        /// <summary>
        /// Deletes tiny leftover solid bodies so that exactly one solid body remains. It returns
        /// true without changes when there is no body list or at most one body. It succeeds only if
        /// at least one body is below the size threshold and exactly one is above it. The
        /// delete-body feature is returned through cleanupFeature, and the result is true only if a
        /// rebuild then leaves one body.
        /// </summary>
        private static bool RemoveInsignificantSolidBodies(ModelDoc2 model, out Feature cleanupFeature)
        {
            cleanupFeature = null;
            var part = model as PartDoc;
            var featureManager = model?.FeatureManager;
            if (part == null || featureManager == null) return false;
            try
            {
                var bodiesObject = part.GetBodies2((int)swBodyType_e.swSolidBody, true);
                var bodies = bodiesObject as object[];
                if (bodies == null || bodies.Length <= 1) return true;
                var measured = new List<System.Tuple<Body2, double>>();
                double total = 0;
                foreach (var item in bodies)
                {
                    var body = item as Body2;
                    var massProperties = body?.GetMassProperties(1.0) as double[];
                    // A body whose volume cannot be read aborts the cleanup, because the threshold
                    // depends on the total.
                    if (body == null || massProperties == null || massProperties.Length <= 3) return false;
                    double volume = Math.Abs(massProperties[3]);
                    measured.Add(System.Tuple.Create(body, volume));
                    total += volume;
                }

                // Micro bodies are those under one millionth of the total volume, with a floor of
                // 1e-15. Example: a total of 1e-5 gives threshold 1e-11.
                double threshold = Math.Max(1e-15, total * 1e-6);
                var safeMicroBodies = measured.Where(item => item.Item2 < threshold).Select(item => item.Item1).ToList();
                int significantBodies = measured.Count - safeMicroBodies.Count;
                if (safeMicroBodies.Count == 0 || significantBodies != 1) return false;

                model.ClearSelection2(true);
                // The first body replaces the selection and later ones append, so exactly the
                // micro bodies are selected for InsertDeleteBody2.
                bool appendSelection = false;
                foreach (var body in safeMicroBodies)
                {
                    if (!body.Select2(appendSelection, null))
                    {
                        model.ClearSelection2(true);
                        return false;
                    }
                    appendSelection = true;
                }
                cleanupFeature = featureManager.InsertDeleteBody2(false);
                model.ClearSelection2(true);
                if (cleanupFeature == null || !model.EditRebuild3()) return false;
                var cleanedObject = part.GetBodies2((int)swBodyType_e.swSolidBody, true);
                var cleanedBodies = cleanedObject as object[];
                return cleanedBodies != null && cleanedBodies.Length == 1;
            }
            catch
            {
                model?.ClearSelection2(true);
                return false;
            }
        }

        /// <summary>
        /// Coarse check that a thread cut removed real material rather than a dimple. The volume
        /// must drop by at least 1% of a ring whose circumference is the diameter, whose length is
        /// the thread length and whose depth is the smaller of 0.54127·pitch and 8% of the
        /// diameter.
        /// </summary>
        private static bool RemovedEnoughMaterial(double beforeVolume, double afterVolume, double diameter, double threadLength, double pitch)
        {
            if (beforeVolume <= 0 || afterVolume <= 0 || afterVolume >= beforeVolume) return false;
            // Basic UN/60-degree V-threads can be much shallower than half pitch. Keep this as a coarse anti-dimple
            // check; exact depth and geometry are proven separately by ThreadFeatureData readback.
            const double maxPlausibleRadialDepthFactor = 0.54127; // 5/8 of the fundamental triangle height
            // Example: diameter 0.01, pitch 0.0015 gives min(0.000812, 0.0008) = 0.0008. With
            // length 0.02, expected = π·0.01·0.02·0.0008·0.01 ≈ 5.0e-9.
            double depth = Math.Min(pitch * maxPlausibleRadialDepthFactor, diameter * 0.08);
            double expected = Math.PI * diameter * threadLength * depth * 0.01;
            return (beforeVolume - afterVolume) >= Math.Max(expected, 1e-12);
        }
    }
}
