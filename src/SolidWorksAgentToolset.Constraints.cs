/*
 * Supplies metric screw and thread defaults, checks thread profile geometry, and drives SolidWorks
 * sketch selection and cut features for the agent toolset. Thread size strings, pitches and
 * chamfers are worked in metres, with callout text in millimetres, and the head dimension helpers
 * expect a style already passed through NormalizeHeadStyle. The sketch helpers share the
 * `_lastSketchName` field: RememberSketch or SelectSketchForFeature store a name, SelectLastSketch
 * reselects it, and the cut helpers and DeleteRememberedSketch consume it. The feature classifier
 * helpers compare normalized type names against the tool that should have produced a feature.
 * Extrusion verification rebuilds the model and compares the native definition with the request.
 */
namespace GarsaLor
{
    using System;
    using System.Globalization;
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;

    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Resolves a thread pitch in metres: an explicit positive pitch under any of the listed
        /// keys wins; otherwise a thread_type mentioning fine picks the fine-pitch default, and
        /// anything else gets the coarse default.
        /// </summary>
        private static double ThreadPitchArg(JObject args, string size, double diameter)
        {
            var pitch = LengthArgAny(args, 0, new[] { "pitch", "thread_pitch", "pitch_mm", "paso" });
            if (pitch > 0) return pitch;

            // The null coalescing guards against a null returned from S, so Trim and Contains
            // never see null.
            var threadType = (S(args, "thread_type", "") ?? "").Trim().ToLowerInvariant();
            if (threadType.Contains("fine") || threadType.Contains("fina"))
                return DefaultMetricFinePitch(size, diameter);
            return DefaultMetricPitch(size, diameter);
        }

        /// <summary>
        /// Builds the normalized size text plus "x" and the pitch in millimetres with up to three
        /// decimals and no trailing zeros; for example, 0.0015 m gives "...x1.5" and 0.001 m gives
        /// "...x1".
        /// </summary>
        private static string MetricThreadCallout(string size, double pitch)
        {
            var pitchMm = pitch * 1000;
            var pitchText = pitchMm.ToString("0.###", CultureInfo.InvariantCulture);
            return NormalizeMetricSize(size, 0) + "x" + pitchText;
        }

        private static string MetricThreadSizeName(string size, double pitch)
        {
            return MetricThreadCallout(size, pitch);
        }

        /// <summary>
        /// Differs from MetricThreadCallout only in the format "0.0##", which always keeps one
        /// decimal, so a 0.001 m pitch gives "...x1.0" here but "...x1" in the callout.
        /// </summary>
        private static string MetricThreadProfileSizeName(string size, double pitch)
        {
            var pitchMm = pitch * 1000;
            var pitchText = pitchMm.ToString("0.0##", CultureInfo.InvariantCulture);
            return NormalizeMetricSize(size, 0) + "x" + pitchText;
        }

        private static double MetricDiameterFromThreadSizeName(string threadSize)
        {
            return MetricDiameterFromSize(threadSize);
        }

        /// <summary>
        /// Reads the pitch from the first X followed by digits, so "m8x1.25" becomes "M8X1.25",
        /// captures 1.25 and returns 0.00125 m. A comma decimal such as "M8x1,25" is accepted, and
        /// a size with no such X returns 0.
        /// </summary>
        private static double MetricPitchFromThreadSizeName(string threadSize)
        {
            var match = System.Text.RegularExpressions.Regex.Match((threadSize ?? "").Trim().ToUpperInvariant(), "X(?<p>\\d+(?:[\\.,]\\d+)?)");
            if (!match.Success) return 0;
            double pitchMm;
            if (!double.TryParse(match.Groups["p"].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out pitchMm))
                return 0;
            return pitchMm / 1000;
        }

        /// <summary>
        /// Takes the smaller of half a pitch (or 5% of the diameter when pitch is unknown) and 10%
        /// of the diameter, then clamps it to 0.15–1.2 mm. For d = 0.008 and p = 0.00125:
        /// min(0.000625, 0.0008) = 0.000625 m.
        /// </summary>
        private static double DefaultScrewTipChamfer(string headStyle, double diameter, double pitch)
        {
            if (diameter <= 0) return 0;
            var pitchBased = pitch > 0 ? pitch * 0.5 : diameter * 0.05;
            var diameterBased = diameter * 0.1;
            var chamfer = Math.Min(pitchBased, diameterBased);
            if (chamfer <= 0) return 0;
            return Math.Max(0.00015, Math.Min(0.0012, chamfer));
        }

        /// <summary>
        /// Uses a quarter pitch or 4% of the diameter, whichever is smaller, clamped to 0.1–0.6 mm.
        /// When both inputs are zero, the 0.25 mm fallback applies. For d = 0.008 and p = 0.00125:
        /// min(0.0003125, 0.00032) = 0.0003125 m.
        /// </summary>
        private static double DefaultExplicitTipChamfer(double diameter, double pitch)
        {
            var pitchBased = pitch > 0 ? pitch * 0.25 : diameter * 0.025;
            var diameterBased = diameter > 0 ? diameter * 0.04 : pitchBased;
            var chamfer = Math.Min(pitchBased, diameterBased);
            if (chamfer <= 0) chamfer = 0.00025;
            return Math.Max(0.0001, Math.Min(0.0006, chamfer));
        }

        /// <summary>
        /// Gives an upper limit for a tip chamfer: three quarters of a pitch or 12% of the
        /// diameter, whichever is smaller, clamped to 0.15–1.5 mm. For d = 0.008 and p = 0.00125
        /// the limit is 0.0009375 m.
        /// </summary>
        private static double MaxReasonableTipChamfer(double diameter, double pitch)
        {
            var pitchBased = pitch > 0 ? pitch * 0.75 : diameter * 0.08;
            var diameterBased = diameter > 0 ? diameter * 0.12 : pitchBased;
            var chamfer = Math.Min(pitchBased, diameterBased);
            if (chamfer <= 0) chamfer = 0.00025;
            return Math.Max(0.00015, Math.Min(0.0015, chamfer));
        }

        /// <summary>
        /// Pan heads thread their full length. Other styles get 2·d plus an allowance that steps
        /// with length at 125 mm and 200 mm, smaller for hex heads, and are capped at the screw
        /// length. For example, d = 0.006 and L = 0.05 on a socket cap gives min(0.05, 0.012 +
        /// 0.012) = 0.024 m.
        /// </summary>
        private static double DefaultNominalThreadLengthForStyle(string headStyle, double diameter, double length)
        {
            if (diameter <= 0 || length <= 0) return 0;
            if (String.Equals(headStyle, "pan_head", StringComparison.OrdinalIgnoreCase)) return length;

            var isHex = String.Equals(headStyle, "hex_head", StringComparison.OrdinalIgnoreCase);
            double extra;
            if (length <= 0.125)
                extra = isHex ? 0.006 : 0.012;
            else if (length <= 0.2)
                extra = isHex ? 0.012 : 0.018;
            else
                extra = isHex ? 0.025 : 0.031;
            return Math.Min(length, 2 * diameter + extra);
        }

        /// <summary>
        /// H = p·√3/2 is the height of the sharp 60° triangle; a 1 mm pitch gives about 0.866 mm. A
        /// non-positive pitch yields 0.
        /// </summary>
        private static double MetricThreadFundamentalTriangleHeight(double pitch)
        {
            return pitch > 0 ? pitch * Math.Sqrt(3) / 2 : 0;
        }

        /// <summary>
        /// Basic external depth is 5H/8, about 0.541 mm for a 1 mm pitch.
        /// </summary>
        private static double MetricBasicExternalThreadDepth(double pitch)
        {
            return MetricThreadFundamentalTriangleHeight(pitch) * 5 / 8;
        }

        /// <summary>
        /// Half the axial width at the major diameter is 7p/16. Leaving p/8 of each pitch as flat
        /// crest follows from that: p − 2·7p/16 = p/8.
        /// </summary>
        private static double MetricBasicThreadOuterHalfAxialWidth(double pitch)
        {
            return pitch > 0 ? pitch * 7 / 16 : 0;
        }

        private static double MetricBasicThreadCrestAxialWidth(double pitch)
        {
            return pitch > 0 ? pitch / 8 : 0;
        }

        private static double MetricBasicThreadRootHalfAxialWidth(double pitch)
        {
            return pitch > 0 ? pitch / 8 : 0;
        }

        /// <summary>
        /// Accepts a profile only when depth, half widths, crest, root and flank angle all match
        /// the basic 60° form for this pitch. Absolute checks use a tolerance of max(1e-9, p·1e-6),
        /// and the ratio checks use 1e-6. For matching inputs, atan((7p/16 − p/8) / (5√3p/16)) =
        /// atan(1/√3) = 30°, so the included angle is 60°.
        /// </summary>
        private static bool MetricBasicExternalThreadProfileMatchesPitch(double pitch, double radialDepth, double outerHalfAxialWidth, double rootHalfAxialWidth)
        {
            // Rejects non-positive sizes and any profile whose flanks do not widen outward, since
            // the angle calculation below needs a positive depth and a positive width difference.
            if (pitch <= 0 || radialDepth <= 0 || outerHalfAxialWidth <= rootHalfAxialWidth || rootHalfAxialWidth <= 0)
                return false;

            var tolerance = Math.Max(1e-9, pitch * 1e-6);
            var expectedDepth = MetricBasicExternalThreadDepth(pitch);
            var expectedOuterHalf = MetricBasicThreadOuterHalfAxialWidth(pitch);
            var expectedCrest = MetricBasicThreadCrestAxialWidth(pitch);
            var expectedRootHalf = MetricBasicThreadRootHalfAxialWidth(pitch);
            var crestWidth = pitch - 2 * outerHalfAxialWidth;
            var rootWidth = 2 * rootHalfAxialWidth;
            var halfAngle = Math.Atan((outerHalfAxialWidth - rootHalfAxialWidth) / radialDepth);

            return Math.Abs(radialDepth - expectedDepth) <= tolerance
                && Math.Abs(outerHalfAxialWidth - expectedOuterHalf) <= tolerance
                && Math.Abs(rootHalfAxialWidth - expectedRootHalf) <= tolerance
                && Math.Abs(radialDepth / pitch - 5 * Math.Sqrt(3) / 16) <= 1e-6
                && Math.Abs(crestWidth / pitch - 0.125) <= 1e-6
                && Math.Abs(rootWidth / pitch - 0.25) <= 1e-6
                && Math.Abs(crestWidth - expectedCrest) <= tolerance
                && Math.Abs(2 * halfAngle * 180 / Math.PI - 60) <= 0.001
                && 2 * outerHalfAxialWidth < pitch;
        }

        /// <summary>
        /// Uses exact string comparison, so headStyle must already be normalized. Hex heads use the
        /// table's across-flats size or 1.6·d, flat socket and pan heads are never narrower than
        /// 2·d and 1.9·d, and other styles keep the table value.
        /// </summary>
        private static double DefaultHeadDiameterForStyle(MetricScrewDefaults defaults, string headStyle, double diameter)
        {
            if (headStyle == "hex_head") return defaults.HexHeadAcrossFlats > 0 ? defaults.HexHeadAcrossFlats : diameter * 1.6;
            if (headStyle == "flat_socket") return Math.Max(defaults.HeadDiameter, diameter * 2);
            if (headStyle == "pan_head") return Math.Max(defaults.HeadDiameter, diameter * 1.9);
            return defaults.HeadDiameter;
        }

        /// <summary>
        /// For the three known styles, clamps the table height between a lower and an upper
        /// fraction of the diameter. For example, a hex head at d = 0.01 with a 0.01 table height
        /// gives max(0.0055, min(0.01, 0.007)) = 0.007 m.
        /// </summary>
        private static double DefaultHeadHeightForStyle(MetricScrewDefaults defaults, string headStyle, double diameter)
        {
            if (headStyle == "hex_head") return Math.Max(diameter * 0.55, Math.Min(defaults.HeadHeight, diameter * 0.7));
            if (headStyle == "flat_socket") return Math.Max(diameter * 0.45, Math.Min(defaults.HeadHeight, diameter * 0.58));
            if (headStyle == "pan_head") return Math.Max(diameter * 0.35, Math.Min(defaults.HeadHeight, diameter * 0.5));
            return defaults.HeadHeight;
        }

        /// <summary>
        /// Lowercases the text and turns spaces and dashes into underscores, then tests keyword
        /// groups in a fixed order, so "hex socket" becomes hex_head because hex is tested before
        /// socket. Text matching no group is returned in its normalized form.
        /// </summary>
        private static string NormalizeHeadStyle(string headStyle)
        {
            var style = (headStyle ?? "").Trim().ToLowerInvariant().Replace(" ", "_").Replace("-", "_");
            if (ContainsAny(style, "flat", "plana", "avellan", "countersunk", "bisel", "bicel")) return "flat_socket";
            if (ContainsAny(style, "hex", "sextav", "seis")) return "hex_head";
            if (ContainsAny(style, "allen", "socket", "cilind")) return "socket_cap";
            if (ContainsAny(style, "pan", "redond", "boton", "button")) return "pan_head";
            return style;
        }

        /// <summary>
        /// Looks up head and socket dimensions, in metres, for a nominal size in millimetres, taken
        /// from the size string or else from the diameter. A row matches when it is within 0.01 mm.
        /// </summary>
        private static MetricScrewDefaults GetMetricScrewDefaults(string size, double diameter)
        {
            var sizeMm = MetricDiameterFromSize(size) * 1000;
            if (sizeMm <= 0 && diameter > 0) sizeMm = diameter * 1000;

            var defaults = new MetricScrewDefaults();
            // nominal mm, head diameter, head height, hex across flats, socket across flats, socket depth
            var table = new[]
            {
                new[] { 2.0, 0.0038, 0.002, 0.004, 0.0015, 0.001 },
                new[] { 2.5, 0.0045, 0.0025, 0.005, 0.002, 0.00125 },
                new[] { 3.0, 0.0055, 0.003, 0.0055, 0.0025, 0.0015 },
                new[] { 4.0, 0.007, 0.004, 0.007, 0.003, 0.002 },
                new[] { 5.0, 0.0085, 0.005, 0.008, 0.004, 0.0025 },
                new[] { 6.0, 0.01, 0.006, 0.01, 0.005, 0.003 },
                new[] { 8.0, 0.013, 0.008, 0.013, 0.006, 0.004 },
                new[] { 10.0, 0.016, 0.01, 0.016, 0.008, 0.005 },
                new[] { 12.0, 0.018, 0.012, 0.018, 0.01, 0.006 },
                new[] { 14.0, 0.021, 0.014, 0.021, 0.012, 0.007 },
                new[] { 16.0, 0.024, 0.016, 0.024, 0.014, 0.008 },
                new[] { 20.0, 0.03, 0.02, 0.03, 0.017, 0.01 },
            };
            foreach (var row in table)
            {
                if (Math.Abs(sizeMm - row[0]) < 0.01)
                {
                    defaults.HeadDiameter = row[1];
                    defaults.HeadHeight = row[2];
                    defaults.HexHeadAcrossFlats = row[3];
                    defaults.SocketAcrossFlats = row[4];
                    defaults.SocketDepth = row[5];
                    return defaults;
                }
            }

            // The fallback scales from the diameter, or from 5 mm when the diameter is not
            // positive, even if the size string parsed. For example, d = 0.007 gives a head of
            // 0.0119, a height of 0.007, hex flats of 0.0112, socket flats of 0.0056 and a depth
            // of 0.0035.
            var nominal = diameter > 0 ? diameter : 0.005;
            defaults.HeadDiameter = nominal * 1.7;
            defaults.HeadHeight = nominal;
            defaults.HexHeadAcrossFlats = nominal * 1.6;
            defaults.SocketAcrossFlats = nominal * 0.8;
            defaults.SocketDepth = nominal * 0.5;
            return defaults;
        }

        /// <summary>
        /// Returns the longest edge of the part's bounding box, read as min xyz followed by max
        /// xyz. Extents at or below 1e-6, a missing box or any COM failure all return 0.
        /// </summary>
        private static double EstimatePartLength(PartDoc part)
        {
            try
            {
                var box = part?.GetPartBox(true) as double[];
                if (box == null || box.Length < 6) return 0;
                var sizeX = Math.Abs(box[3] - box[0]);
                var sizeY = Math.Abs(box[4] - box[1]);
                var sizeZ = Math.Abs(box[5] - box[2]);
                var longest = Math.Max(sizeX, Math.Max(sizeY, sizeZ));
                return longest > 1e-6 ? longest : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Selection indices are 1-based and mark −1 matches any mark; this returns true as soon as
        /// any selected object is a face, and false on failure.
        /// </summary>
        private static bool HasSelectedFace(ModelDoc2 model)
        {
            try
            {
                var selectionMgr = model?.SelectionManager as SelectionMgr;
                if (selectionMgr == null) return false;
                int count = selectionMgr.GetSelectedObjectCount2(-1);
                for (int i = 1; i <= count; i++)
                {
                    if (selectionMgr.GetSelectedObject6(i, -1) is Face2) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private static int SelectedObjectCount(ModelDoc2 model)
        {
            try
            {
                var selectionMgr = model?.SelectionManager as SelectionMgr;
                return selectionMgr == null ? 0 : selectionMgr.GetSelectedObjectCount2(-1);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// For the selected-face keywords, nothing new is selected and success just means a face is
        /// already selected. Otherwise the named plane, or Top when blank, replaces the current
        /// selection. The out name lets callers report which reference was used.
        /// </summary>
        private static bool SelectSketchReference(ModelDoc2 model, string plane, out string referenceName)
        {
            if (UsesSelectedSketchReference(plane))
            {
                referenceName = "selected face";
                return HasSelectedFace(model);
            }

            referenceName = String.IsNullOrWhiteSpace(plane) ? "Top" : plane;
            model.ClearSelection2(true);
            var extension = model.Extension;
            return extension != null && extension.SelectByID2(PlaneFeatureName(referenceName), "PLANE", 0, 0, 0, false, 0, null, 0);
        }

        /// <summary>
        /// Recognizes the English and Spanish words for using the current face selection, ignoring
        /// case and surrounding spaces.
        /// </summary>
        internal static bool UsesSelectedSketchReference(string plane)
        {
            var normalized = (plane ?? "").Trim().ToLowerInvariant();
            return normalized == "selected" || normalized == "selected face" || normalized == "selected_face" || normalized == "cara seleccionada";
        }
        /// <summary>
        /// Walks the whole feature tree, capped at 5000 steps, and keeps the last feature whose
        /// type name mentions Sketch or ProfileFeature. If an exception occurs, the last match
        /// found so far is still returned.
        /// </summary>
        private static Feature LastSketchFeature(ModelDoc2 model)
        {
            Feature latest = null;
            try
            {
                var feature = model?.FirstFeature() as Feature;
                int guard = 0;
                while (feature != null && guard++ < 5000)
                {
                    var typeName = feature.GetTypeName2() ?? "";
                    if (typeName.IndexOf("Sketch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("ProfileFeature", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        latest = feature;
                    }

                    feature = feature.GetNextFeature() as Feature;
                }
            }
            catch
            {
            }
            return latest;
        }

        /// <summary>
        /// Returns the final feature in tree order under the same 5000-step cap, or null for a
        /// model with no features.
        /// </summary>
        private static Feature LastFeature(ModelDoc2 model)
        {
            Feature latest = null;
            try
            {
                var feature = model?.FirstFeature() as Feature;
                int guard = 0;
                while (feature != null && guard++ < 5000)
                {
                    latest = feature;
                    feature = feature.GetNextFeature() as Feature;
                }
            }
            catch
            {
            }
            return latest;
        }

        /// <summary>
        /// Stores the newest sketch's name for the later select, cut and delete helpers. A missing
        /// or blank name leaves the previous value in place.
        /// </summary>
        private void RememberSketch(ModelDoc2 model)
        {
            var feature = LastSketchFeature(model);
            if (feature != null && !String.IsNullOrWhiteSpace(feature.Name))
                _lastSketchName = feature.Name;
        }

        /// <summary>
        /// Tries the stored name first. If the by-name selection fails, it falls back to the newest
        /// sketch only when that sketch has the same name, ignoring case, so an unrelated sketch is
        /// never picked.
        /// </summary>
        private bool SelectLastSketch(ModelDoc2 model)
        {
            if (model == null || String.IsNullOrWhiteSpace(_lastSketchName)) return false;
            try
            {
                model.ClearSelection2(true);
                if (model.Extension?.SelectByID2(_lastSketchName, "SKETCH", 0, 0, 0, false, 0, null, (int)swSelectOption_e.swSelectOptionDefault) == true)
                    return true;

                var feature = LastSketchFeature(model);
                if (feature != null && String.Equals(feature.Name, _lastSketchName, StringComparison.OrdinalIgnoreCase))
                    return feature.Select2(false, 0);
            }
            catch
            {
            }
            return false;
        }

        private static bool IsSketchFeature(Feature feature)
        {
            if (feature == null) return false;
            try
            {
                var typeName = feature.GetTypeName2() ?? "";
                return typeName.IndexOf("Sketch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("ProfileFeature", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false for empty or administrative types and true for an empty or unrecognized
        /// tool. Otherwise each tool family requires matching keywords, and boss, revolve, sweep
        /// and loft tools also exclude "cut". For example, "Extrusion Cut" normalizes to
        /// "extrusioncut" and fails create_extrusion but passes extrude_cut.
        /// </summary>
        internal static bool IsFeatureTypeCompatibleWithProducerTool(string featureType, string producerTool)
        {
            var type = NormalizeFeatureClassifierToken(featureType);
            var tool = (producerTool ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(type) || IsAdministrativeFeatureType(type)) return false;
            if (string.IsNullOrWhiteSpace(tool)) return true;

            if (tool == "create_cut_extrusion" || tool == "extrude_cut")
                return ContainsAny(type, "cut", "cutthin", "extrusioncut");
            if (tool == "create_extrusion" || tool == "extrude_boss")
                return ContainsAny(type, "boss", "bossthin", "extrusion", "basebody") && !type.Contains("cut");
            if (tool == "create_revolved_cut") return ContainsAny(type, "revcut", "revolvedcut") || (type.Contains("revol") && type.Contains("cut"));
            if (tool == "create_revolve") return type.Contains("revol") && !type.Contains("cut");
            if (tool == "create_sweep_cut") return type.Contains("sweep") && type.Contains("cut");
            if (tool == "create_sweep") return type.Contains("sweep") && !type.Contains("cut");
            if (tool == "create_loft_cut") return type.Contains("loft") && type.Contains("cut");
            if (tool == "create_loft") return type.Contains("loft") && !type.Contains("cut");
            if (tool == "create_hole_wizard" || tool == "create_simple_hole") return type.Contains("hole");
            if (tool.Contains("fillet")) return ContainsAny(type, "fillet", "round");
            if (tool.Contains("chamfer")) return type.Contains("chamfer");
            if (tool == "create_shell") return type.Contains("shell");
            if (tool == "create_rib") return type.Contains("rib");
            if (tool == "create_draft") return type.Contains("draft");
            if (tool == "create_dome") return type.Contains("dome");
            if (tool == "create_linear_feature_pattern") return ContainsAny(type, "lpattern", "linearpattern");
            if (tool == "create_circular_feature_pattern") return ContainsAny(type, "cirpattern", "circularpattern");
            if (tool.Contains("mirror")) return type.Contains("mirror");
            if (tool == "sheet_metal_base_flange") return ContainsAny(type, "baseflange", "smbaseflange");
            if (tool == "add_sheet_metal_edge_flange") return ContainsAny(type, "edgeflange", "smedgeflange");
            // This is tested after the mirror check, so a tool name containing both words is
            // judged as a mirror.
            if (tool.Contains("thread")) return ContainsAny(type, "thread", "sweepcut");
            return true;
        }

        /// <summary>
        /// Joins the two type names with "|". If either call throws, that part is left empty, and
        /// the separator disappears once the value passes through NormalizeFeatureClassifierToken.
        /// </summary>
        private static string FeatureClassifierToken(Feature feature)
        {
            if (feature == null) return "";
            string kind = "";
            string body = "";
            try { kind = feature.GetTypeName2() ?? ""; } catch { }
            try { body = feature.GetTypeName() ?? ""; } catch { }
            return kind + "|" + body;
        }

        /// <summary>
        /// Lowercases the text and removes everything except ASCII letters and digits, so "Sketch-1
        /// | Profile" becomes "sketch1profile".
        /// </summary>
        private static string NormalizeFeatureClassifierToken(string value)
        {
            return System.Text.RegularExpressions.Regex.Replace((value ?? "").Trim().ToLowerInvariant(), "[^a-z0-9]", "");
        }

        /// <summary>
        /// Sketches count as administrative here through "sketch" and "profilefeature", so
        /// IsFeatureTypeCompatibleWithProducerTool never credits a sketch to any tool.
        /// </summary>
        private static bool IsAdministrativeFeatureType(string normalizedType)
        {
            if (normalizedType.Contains("folder")) return true;
            return ContainsAny(
                normalizedType,
                "profilefeature", "sketch", "refplane", "refaxis", "refpoint", "flatpattern",
                "historyfolder", "sensorfolder", "materialfolder", "solidbodyfolder",
                "surfacebodyfolder", "equationfolder", "commentsfolder", "lightingfolder", "origin");
        }

        /// <summary>
        /// Uses a case-insensitive substring test; value must not be null, which is why callers
        /// normalize it first.
        /// </summary>
        private static bool ContainsAny(string value, params string[] candidates)
        {
            return candidates.Any(candidate => value.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Rebuilds before reading the definition so the native depth and end condition reflect the
        /// finished feature. It reports a Spanish error message when the rebuild, the definition,
        /// the depth or the end condition does not match.
        /// </summary>
        private static bool TryVerifyExtrusionDefinition(
            ModelDoc2 model,
            Feature feature,
            double requestedDepth,
            int requestedEndCondition,
            out double actualDepth,
            out int actualEndCondition,
            out string error)
        {
            actualDepth = 0;
            actualEndCondition = -1;
            error = "";
            if (model == null || feature == null)
            {
                error = "No existe una feature de extrusion para verificar.";
                return false;
            }

            try
            {
                if (!model.EditRebuild3())
                {
                    error = "SolidWorks no pudo reconstruir la extrusion creada.";
                    return false;
                }

                var definition = feature.GetDefinition() as ExtrudeFeatureData2;
                if (definition == null)
                {
                    error = "SolidWorks no devolvio la definicion nativa de la extrusion creada.";
                    return false;
                }

                actualDepth = definition.GetDepth(true);
                actualEndCondition = definition.GetEndCondition(true);
                // The relative tolerance of 1e-8 only exceeds the 1e-9 floor for depths above 0.1
                // m; a 0.01 m request must match to within 1e-9 m.
                var tolerance = Math.Max(1e-9, Math.Abs(requestedDepth) * 1e-8);
                if (actualDepth <= 0 || Math.Abs(actualDepth - requestedDepth) > tolerance)
                {
                    error = "La profundidad nativa de la extrusion no coincide con la solicitada.";
                    return false;
                }
                if (actualEndCondition != requestedEndCondition)
                {
                    error = "La condicion final nativa de la extrusion no coincide con la solicitada.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "No se pudo verificar la definicion nativa de la extrusion: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Selects only this feature, deletes it, and rebuilds, so a failed verification does not
        /// leave a half-valid feature in the tree.
        /// </summary>
        private static void DeleteUnverifiedFeature(ModelDoc2 model, Feature feature)
        {
            if (model == null || feature == null) return;
            try
            {
                model.ClearSelection2(true);
                if (feature.Select2(false, 0))
                    model.EditDelete();
                model.ClearSelection2(true);
                model.EditRebuild3();
            }
            catch
            {
                // Cleanup is best effort.
            }
        }

        /// <summary>
        /// Finds a sketch to feed a feature in three stages: a sketch feature already in the
        /// selection, the remembered sketch by name, then the newest sketch in the tree. Each
        /// success updates `_lastSketchName`.
        /// </summary>
        private bool SelectSketchForFeature(ModelDoc2 model)
        {
            if (model == null) return false;
            try
            {
                var selectionMgr = model.SelectionManager as SelectionMgr;
                int count = selectionMgr?.GetSelectedObjectCount2(-1) ?? 0;
                for (int i = 1; i <= count; i++)
                {
                    var selected = selectionMgr?.GetSelectedObject6(i, -1) as Feature;
                    if (IsSketchFeature(selected))
                    {
                        _lastSketchName = selected.Name;
                        return true;
                    }
                    // When the selection is a sketch but does not come back as a Feature, the
                    // newest sketch in the tree is recorded instead of the selected object itself,
                    // and the selection is left as it is.
                    if (selectionMgr.GetSelectedObjectType3(i, -1) == (int)swSelectType_e.swSelSKETCHES)
                    {
                        var selectedSketch = LastSketchFeature(model);
                        if (selectedSketch != null)
                        {
                            _lastSketchName = selectedSketch.Name;
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            if (SelectLastSketch(model)) return true;
            var fallback = LastSketchFeature(model);
            if (fallback == null) return false;
            try
            {
                model.ClearSelection2(true);
                if (!fallback.Select2(false, 0)) return false;
                _lastSketchName = fallback.Name;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Refuses a slot whose centre distance is not more than half its width; for example, width
        /// 0.006 with centres 0.002 apart fails because 0.002 ≤ 0.003.
        /// </summary>
        private static bool CreateClosedSketchSlot(SketchManager sketchManager, double startX, double startY, double endX, double endY, double width)
        {
            if (sketchManager == null || width <= 0) return false;
            var dx = endX - startX;
            var dy = endY - startY;
            var centerDistance = Math.Sqrt(dx * dx + dy * dy);
            if (centerDistance <= width / 2) return false;
            var skSlot = sketchManager.CreateSketchSlot(0, 0, width, startX, startY, 0, endX, endY, 0, 0, 0, 0, 1, false);
            return skSlot != null;
        }

        /// <summary>
        /// Cuts blind from the sketch plane, trying forward and then reversed direction unless the
        /// caller supplies the attempts. The sketch is selected again before each attempt, and the
        /// first feature created is returned.
        /// </summary>
        private Feature CutRememberedSketchBlind(ModelDoc2 model, double depth, params bool[] reverseAttempts)
        {
            if (model == null || depth <= 0) return null;
            var fm = model.FeatureManager;
            if (fm == null) return null;
            bool[] attempts = reverseAttempts == null || reverseAttempts.Length == 0 ? new[] { false, true } : reverseAttempts;
            foreach (var reverse in attempts)
            {
                if (!SelectSketchForFeature(model)) continue;
                var feature = fm.FeatureCut4(
                    true, // Sd
                    false, // Flip side of cut
                    reverse, // Dir
                    (int)swEndConditions_e.swEndCondBlind, // T1
                    (int)swEndConditions_e.swEndCondBlind, // T2
                    depth, // D1
                    0, // D2
                    false, false, false, false, 0, 0, // draft flags and angles
                    false, false, false, false, false, // offset reverse, translate surface, normal cut
                    true, true, true, true, false, // feature scope, auto select, assembly scope, auto select components, propagate to parts
                    (int)swStartConditions_e.swStartSketchPlane,
                    0.0,
                    false,
                    false);
                if (feature != null) return feature;
            }
            return null;
        }

        /// <summary>
        /// Makes one mid-plane cut attempt with no direction retry, and returns null when no sketch
        /// can be selected.
        /// </summary>
        private Feature CutRememberedSketchMidPlane(ModelDoc2 model, double depth)
        {
            if (model == null || depth <= 0) return null;
            var fm = model.FeatureManager;
            if (fm == null || !SelectSketchForFeature(model)) return null;
            return fm.FeatureCut4(
                true, // Sd
                false, // Flip side of cut
                false, // Dir
                (int)swEndConditions_e.swEndCondMidPlane, // T1
                (int)swEndConditions_e.swEndCondBlind, // T2
                depth, // D1
                0, // D2
                false, false, false, false, 0, 0, // draft flags and angles
                false, false, false, false, false, // offset reverse, translate surface, normal cut
                true, true, true, true, false, // feature scope, auto select, assembly scope, auto select components, propagate to parts
                (int)swStartConditions_e.swStartSketchPlane,
                0.0,
                false,
                false);
        }

        /// <summary>
        /// Through-all cuts ignore depth, so a zero depth is allowed there. Otherwise the requested
        /// direction is tried first and then the opposite one, since the two values are always
        /// different.
        /// </summary>
        private Feature CutSelectedSketch(ModelDoc2 model, double depth, bool throughAll, bool requestedReverse)
        {
            if (model == null || (!throughAll && depth <= 0)) return null;
            var fm = model.FeatureManager;
            if (fm == null) return null;
            int endCond = throughAll ? (int)swEndConditions_e.swEndCondThroughAll : (int)swEndConditions_e.swEndCondBlind;
            var reverseAttempts = new[] { requestedReverse, !requestedReverse };
            foreach (var reverse in reverseAttempts.Distinct())
            {
                if (!SelectSketchForFeature(model)) continue;
                var feature = fm.FeatureCut4(
                    true, // Sd
                    false, // Flip side of cut
                    reverse, // Dir
                    endCond, // T1
                    (int)swEndConditions_e.swEndCondBlind, // T2
                    depth, // D1
                    0, // D2
                    false, false, false, false, 0, 0, // draft flags and angles
                    false, false, false, false, false, // offset reverse, translate surface, normal cut
                    true, true, true, true, false, // feature scope, auto select, assembly scope, auto select components, propagate to parts
                    (int)swStartConditions_e.swStartSketchPlane,
                    0.0,
                    false,
                    false);
                if (feature != null) return feature;
            }
            return null;
        }

        /// <summary>
        /// Deletes the remembered sketch only if it can be selected by name. The selection is
        /// cleared afterwards even when the delete throws, and `_lastSketchName` keeps its value.
        /// </summary>
        private void DeleteRememberedSketch(ModelDoc2 model)
        {
            if (model == null || String.IsNullOrWhiteSpace(_lastSketchName)) return;
            try
            {
                if (SelectLastSketch(model))
                    model.EditDelete();
            }
            catch
            {
            }
            finally
            {
                model.ClearSelection2(true);
            }
        }
    }
}
