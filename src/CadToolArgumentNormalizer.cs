/*
 * Rewrites the JSON arguments of CAD tool calls so they agree with values fixed in a task plan and
 * stay geometrically consistent. The public Normalize entry works on a copy of the caller's
 * arguments and picks a per-tool routine by lowercased tool name; an unknown tool gets the copy
 * back unchanged. Two internal entry points instead edit plan step arguments in place, one for
 * fastener steps and one for a single revolved rectangle. Every routine reads plan values through
 * CadConstraintGuard.TryGetExplicitValue, and a plan value wins over the argument. Defaults
 * derived from disc or model size fill values that are missing or out of range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    internal static class CadToolArgumentNormalizer
    {
        /// <summary>
        /// Shortcut for callers that know no disc diameters; the slot and hole routines then fall
        /// back to the plan, the arguments or the model size.
        /// </summary>
        public static JObject Normalize(
            AgentTool tool,
            JObject source,
            CadTaskPlan plan,
            CadSessionState state)
        {
            return Normalize(tool, source, plan, state, null, null);
        }

        public static JObject Normalize(
            AgentTool tool,
            JObject source,
            CadTaskPlan plan,
            CadSessionState state,
            double? knownOuterDiameter,
            double? knownInnerDiameter)
        {
            // Copying the source means the caller's JObject is never edited; a null source yields
            // an empty object that is still normalized.
            var normalized = source == null ? new JObject() : new JObject(source);
            if (tool == null) return normalized;

            // Matching ignores case because the name is lowercased first; a null name becomes
            // empty and matches no branch.
            var name = (tool.Name ?? "").ToLowerInvariant();
            if (name == "create_annular_disc")
                NormalizeDisc(normalized, plan);
            else if (name == "cut_radial_slot_pattern")
                NormalizeRadialSlots(
                    normalized, plan, state, knownOuterDiameter, knownInnerDiameter);
            else if (name == "cut_circular_hole_pattern")
                NormalizeHolePattern(
                    normalized, plan, state, knownOuterDiameter, knownInnerDiameter);
            else if (name == "create_metric_screw" ||
                     name == "create_metric_threaded_rod" ||
                     name == "add_external_metric_thread")
                NormalizeMetricThread(normalized, plan, name);
            else if (name == "convert_metric_screw_head")
                NormalizeMetricHeadConversion(normalized, plan);
            else if (name == "create_extrusion" || name == "extrude_boss")
                NormalizeSinglePrimaryExtrusion(normalized, plan, name);
            else if (name == "create_sketch_circle" || name == "sketch_circle")
                NormalizeSingleExplicitCircle(normalized, plan, name);
            else if (name == "create_sketch_rectangle")
                NormalizeSingleExplicitRevolvedRectangle(normalized, plan);

            return normalized;
        }

        /// <summary>
        /// Edits the plan's own step arguments rather than a copy, so later reads of the plan see
        /// the fixed values. The head style is read once from the request text. A screw step gets
        /// head_style whenever a style is found. A conversion step is touched only when the style
        /// is not pan_head.
        /// </summary>
        internal static void NormalizeExplicitFastenerRequestArguments(CadTaskPlan plan)
        {
            if (plan == null || plan.Steps == null) return;
            string requestedHead;
            var hasHead = TryGetRequestedHeadStyle(plan.Request, out requestedHead);
            foreach (var step in plan.Steps)
            {
                if (step == null) continue;
                // A step without arguments receives an empty object so the routines below can
                // write into it.
                if (step.Arguments == null) step.Arguments = new JObject();
                if (string.Equals(step.PreferredTool, "create_metric_screw",
                        StringComparison.OrdinalIgnoreCase))
                {
                    NormalizeMetricThread(
                        step.Arguments, plan, "create_metric_screw");
                    if (hasHead) step.Arguments["head_style"] = requestedHead;
                }
                else if (string.Equals(step.PreferredTool, "convert_metric_screw_head",
                             StringComparison.OrdinalIgnoreCase) &&
                         hasHead &&
                         !string.Equals(requestedHead, "pan_head",
                             StringComparison.OrdinalIgnoreCase))
                {
                    step.Arguments["target_head_style"] = requestedHead;
                    RemoveUnrequestedHeadDimensions(step.Arguments, plan);
                }
            }
        }

        /// <summary>
        /// Plan values for length and pitch overwrite argument values; a zero or negative plan
        /// value is ignored, and the argument keeps what it had.
        /// </summary>
        private static void NormalizeMetricThread(
            JObject args, CadTaskPlan plan, string toolName)
        {
            double explicitLength;
            if (CadConstraintGuard.TryGetExplicitValue(
                    plan, "length", false, out explicitLength) && explicitLength > 0)
                args["length"] = explicitLength;

            double explicitPitch;
            if (CadConstraintGuard.TryGetExplicitValue(
                    plan, "pitch", false, out explicitPitch) && explicitPitch > 0)
                args["pitch"] = explicitPitch;

            // A positive plan thread length wins. Without one, the screw and rod tools lose every
            // thread-length key; add_external_metric_thread keeps its keys.
            double explicitThreadLength;
            if (CadConstraintGuard.TryGetExplicitValue(
                    plan, "thread_length", false, out explicitThreadLength) &&
                explicitThreadLength > 0)
            {
                args["thread_length"] = explicitThreadLength;
            }
            else if (string.Equals(
                         toolName, "create_metric_screw",
                         StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(
                         toolName, "create_metric_threaded_rod",
                         StringComparison.OrdinalIgnoreCase))
            {
                // All four spellings of the thread length are removed, so none of them reaches the
                // tool.
                args.Remove("thread_length");
                args.Remove("threaded_length");
                args.Remove("length_threaded");
                args.Remove("longitud_roscada");
            }
        }

        /// <summary>
        /// Sets the target head from the request text, except when the style is pan_head or no
        /// style is recognized. It then drops head dimensions the plan does not give.
        /// </summary>
        private static void NormalizeMetricHeadConversion(
            JObject args, CadTaskPlan plan)
        {
            string requestedHead;
            if (TryGetRequestedHeadStyle(
                    plan == null ? null : plan.Request, out requestedHead) &&
                !string.Equals(
                    requestedHead, "pan_head", StringComparison.OrdinalIgnoreCase))
                args["target_head_style"] = requestedHead;
            RemoveUnrequestedHeadDimensions(args, plan);
        }

        /// <summary>
        /// Acts only when the plan holds exactly one create_extrusion or extrude_boss step and a
        /// positive plan depth; with zero or several such steps the arguments stay as they are.
        /// </summary>
        private static void NormalizeSinglePrimaryExtrusion(
            JObject args, CadTaskPlan plan, string toolName)
        {
            if (plan == null || plan.Steps == null) return;
            var primaryExtrusionSteps = 0;
            foreach (var step in plan.Steps)
            {
                if (step == null) continue;
                if (string.Equals(
                        step.PreferredTool, "create_extrusion",
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        step.PreferredTool, "extrude_boss",
                        StringComparison.OrdinalIgnoreCase))
                    primaryExtrusionSteps++;
            }
            double explicitDepth;
            if (primaryExtrusionSteps != 1 ||
                !CadConstraintGuard.TryGetExplicitValue(plan, "depth", false, out explicitDepth) ||
                explicitDepth <= 0) return;

            // The two tools take the same value under different keys: create_extrusion takes
            // distance and extrude_boss takes depth. The other key is removed, so only one length
            // remains. For example, plan depth 0.01 on create_extrusion gives distance 0.01 and no
            // depth key.
            if (string.Equals(toolName, "create_extrusion", StringComparison.OrdinalIgnoreCase))
            {
                args.Remove("depth");
                args["distance"] = explicitDepth;
            }
            else
            {
                args.Remove("distance");
                args["depth"] = explicitDepth;
            }
        }

        /// <summary>
        /// Works only with exactly one circle step in the plan and a positive plan diameter. The
        /// radius becomes half of it, so a diameter of 0.05 gives radius 0.025 whatever radius the
        /// call carried.
        /// </summary>
        private static void NormalizeSingleExplicitCircle(
            JObject args, CadTaskPlan plan, string toolName)
        {
            if (plan == null || plan.Steps == null) return;
            var circleSteps = 0;
            foreach (var step in plan.Steps)
            {
                if (step == null) continue;
                if (string.Equals(
                        step.PreferredTool, "create_sketch_circle",
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        step.PreferredTool, "sketch_circle",
                        StringComparison.OrdinalIgnoreCase))
                    circleSteps++;
            }
            double explicitDiameter;
            if (circleSteps != 1 ||
                !CadConstraintGuard.TryGetExplicitValue(
                    plan, "diameter", false, out explicitDiameter) ||
                explicitDiameter <= 0) return;

            args["radius"] = explicitDiameter / 2.0;

            if (!string.Equals(
                    toolName, "create_sketch_circle", StringComparison.OrdinalIgnoreCase))
                return;
            // Only create_sketch_circle loses its pointX, pointY and pointZ keys; sketch_circle
            // returns before this point and keeps them.
            args.Remove("pointX");
            args.Remove("pointY");
            args.Remove("pointZ");
        }

        /// <summary>
        /// Plan-level entry that finds the lone create_sketch_rectangle step and rewrites its
        /// arguments in place; with zero or several rectangle steps nothing changes.
        /// </summary>
        internal static void NormalizeExplicitRevolvedRectangleProfile(CadTaskPlan plan)
        {
            if (plan == null || plan.Steps == null) return;
            CadPlanStep rectangleStep = null;
            var rectangleCount = 0;
            foreach (var step in plan.Steps)
            {
                if (step == null ||
                    !string.Equals(
                        step.PreferredTool, "create_sketch_rectangle",
                        StringComparison.OrdinalIgnoreCase)) continue;
                rectangleStep = step;
                rectangleCount++;
            }
            if (rectangleCount != 1 || rectangleStep == null) return;
            if (rectangleStep.Arguments == null) rectangleStep.Arguments = new JObject();
            NormalizeSingleExplicitRevolvedRectangle(rectangleStep.Arguments, plan);
        }

        /// <summary>
        /// Replaces the rectangle corners with the profile from the plan. One side sits at the
        /// inner radius and the other at the outer radius, both measured from the axis, and the
        /// rectangle spans axisMinimum to axisMaximum along the axis. The existing corners only
        /// decide which side of the axis the profile lies on. Both corners get Z 0, and width and
        /// height are removed, leaving the corners as the only size keys.
        /// </summary>
        private static void NormalizeSingleExplicitRevolvedRectangle(
            JObject args, CadTaskPlan plan)
        {
            bool verticalAxis;
            double axisCoordinate;
            double innerRadius;
            double outerRadius;
            double axisMinimum;
            double axisMaximum;
            if (!TryResolveExplicitRevolvedRectangleProfile(
                    plan, out verticalAxis, out axisCoordinate,
                    out innerRadius, out outerRadius,
                    out axisMinimum, out axisMaximum)) return;

            bool profileIsBeforeAxis;
            if (verticalAxis)
            {
                // A missing or unreadable corner defaults to the axis plus the inner or outer
                // radius, so it counts as lying after the axis.
                var coordinateA = ReadFinite(args, "corner1X", axisCoordinate + innerRadius);
                var coordinateB = ReadFinite(args, "corner2X", axisCoordinate + outerRadius);
                // The profile counts as before the axis only when both corners sit at or below the
                // axis coordinate, within 1e-9. Example: axis x=0, inner 0.01, outer 0.02, limits
                // 0 and 0.05. Corners -0.03 and -0.005 give corner1X -0.02 and corner2X -0.01.
                // Corners 0.004 and 0.03 give 0.01 and 0.02. Y runs from 0 to 0.05 in both cases.
                profileIsBeforeAxis = Math.Max(coordinateA, coordinateB) <=
                                      axisCoordinate + 1e-9;
                args["corner1X"] = profileIsBeforeAxis
                    ? axisCoordinate - outerRadius
                    : axisCoordinate + innerRadius;
                args["corner2X"] = profileIsBeforeAxis
                    ? axisCoordinate - innerRadius
                    : axisCoordinate + outerRadius;
                args["corner1Y"] = axisMinimum;
                args["corner2Y"] = axisMaximum;
            }
            else
            {
                // Same rule for a horizontal axis: the radii are measured along Y and the axis
                // limits go to X.
                var coordinateA = ReadFinite(args, "corner1Y", axisCoordinate + innerRadius);
                var coordinateB = ReadFinite(args, "corner2Y", axisCoordinate + outerRadius);
                profileIsBeforeAxis = Math.Max(coordinateA, coordinateB) <=
                                      axisCoordinate + 1e-9;
                args["corner1X"] = axisMinimum;
                args["corner2X"] = axisMaximum;
                args["corner1Y"] = profileIsBeforeAxis
                    ? axisCoordinate - outerRadius
                    : axisCoordinate + innerRadius;
                args["corner2Y"] = profileIsBeforeAxis
                    ? axisCoordinate - innerRadius
                    : axisCoordinate + outerRadius;
            }
            args["corner1Z"] = 0;
            args["corner2Z"] = 0;
            args.Remove("width");
            args.Remove("height");
        }

        /// <summary>
        /// Lee el perfil explícito de una pieza de revolución: ambos radios, los límites a lo largo
        /// del eje y la construction line que fija el eje de giro. Devuelve false si el prompt no
        /// define un perfil rectangular suficientemente completo.
        /// </summary>
        internal static bool TryResolveExplicitRevolvedRectangleProfile(
            CadTaskPlan plan,
            out bool verticalAxis,
            out double axisCoordinate,
            out double innerRadius,
            out double outerRadius,
            out double axisMinimum,
            out double axisMaximum)
        {
            // All outputs are zeroed first because out parameters must be assigned before any
            // early false return.
            verticalAxis = false;
            axisCoordinate = 0;
            innerRadius = 0;
            outerRadius = 0;
            axisMinimum = 0;
            axisMaximum = 0;
            // Needs all four plan values, an inner radius of zero or more that is strictly below
            // the outer radius, and a maximum strictly above the minimum. For example, inner 0.02
            // with outer 0.02 fails.
            if (plan == null || plan.Steps == null ||
                !CadConstraintGuard.TryGetExplicitValue(
                    plan, "inner_radius", false, out innerRadius) ||
                !CadConstraintGuard.TryGetExplicitValue(
                    plan, "outer_radius", false, out outerRadius) ||
                !CadConstraintGuard.TryGetExplicitValue(
                    plan, "profile_axis_min", false, out axisMinimum) ||
                !CadConstraintGuard.TryGetExplicitValue(
                    plan, "profile_axis_max", false, out axisMaximum) ||
                innerRadius < 0 || outerRadius <= innerRadius ||
                axisMaximum <= axisMinimum) return false;

            // Counts steps across the whole plan. The profile applies only with exactly one
            // rectangle, exactly one revolve or revolved cut, and exactly one create_sketch_line
            // with construction true; that line is taken as the axis.
            var rectangleSteps = 0;
            var revolveSteps = 0;
            CadPlanStep axisStep = null;
            var axisLines = 0;
            foreach (var step in plan.Steps)
            {
                if (step == null) continue;
                var tool = step.PreferredTool ?? "";
                if (string.Equals(
                        tool, "create_sketch_rectangle", StringComparison.OrdinalIgnoreCase))
                    rectangleSteps++;
                if (string.Equals(
                        tool, "create_revolve", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        tool, "create_revolved_cut", StringComparison.OrdinalIgnoreCase))
                    revolveSteps++;
                if (string.Equals(
                        tool, "create_sketch_line", StringComparison.OrdinalIgnoreCase) &&
                    step.Arguments != null &&
                    step.Arguments.Value<bool?>("construction") == true)
                {
                    axisStep = step;
                    axisLines++;
                }
            }
            if (rectangleSteps != 1 || revolveSteps != 1 ||
                axisLines != 1 || axisStep == null || axisStep.Arguments == null) return false;

            // A missing or non-finite endpoint reads as 0.
            var startX = ReadFinite(axisStep.Arguments, "startX", 0);
            var startY = ReadFinite(axisStep.Arguments, "startY", 0);
            var endX = ReadFinite(axisStep.Arguments, "endX", 0);
            var endY = ReadFinite(axisStep.Arguments, "endY", 0);
            var horizontalDelta = Math.Abs(endX - startX);
            var verticalDelta = Math.Abs(endY - startY);
            // A zero-length axis line has no direction and is rejected.
            if (horizontalDelta <= 1e-12 && verticalDelta <= 1e-12) return false;
            // The larger delta sets the direction. A line from (0,0) to (0.001,0.1) is vertical,
            // with axisCoordinate 0.0005, the midpoint of its X values. Equal deltas, as on a 45
            // degree line, fall through to false.
            if (verticalDelta > horizontalDelta + 1e-12)
            {
                verticalAxis = true;
                axisCoordinate = (startX + endX) / 2.0;
                return true;
            }
            if (horizontalDelta > verticalDelta + 1e-12)
            {
                verticalAxis = false;
                axisCoordinate = (startY + endY) / 2.0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns fallback for a missing key, a value that fails conversion to double, NaN and
        /// infinity, so the corner and axis maths never sees a non-finite number.
        /// </summary>
        private static double ReadFinite(JObject args, string name, double fallback)
        {
            if (args == null || args[name] == null) return fallback;
            try
            {
                var value = args.Value<double>(name);
                return double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Keeps each of the four head dimensions only when the plan carries a positive value for
        /// it; otherwise the key is removed, whatever it held.
        /// </summary>
        private static void RemoveUnrequestedHeadDimensions(
            JObject args, CadTaskPlan plan)
        {
            foreach (var name in new[] {
                    "head_diameter", "head_height", "socket_across_flats", "socket_depth"
                })
            {
                double explicitValue;
                if (!CadConstraintGuard.TryGetExplicitValue(
                        plan, name, false, out explicitValue) || explicitValue <= 0)
                    args.Remove(name);
            }
        }

        /// <summary>
        /// Maps free request text to one head style. The patterns are tried in a fixed order and
        /// the first match wins, so text with both allen and avellanado yields flat_socket. Accents
        /// are stripped and the text is lowercased first, so cilíndrica matches cilindric. Returns
        /// false, with a null style, when nothing matches.
        /// </summary>
        internal static bool TryGetRequestedHeadStyle(string request, out string style)
        {
            style = null;
            var text = RemoveDiacritics(request ?? "").ToLowerInvariant();
            if (System.Text.RegularExpressions.Regex.IsMatch(
                    text,
                    @"\b(avellan\w*|countersunk|plana\s+bicelad\w*)\b",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                style = "flat_socket";
            else if (System.Text.RegularExpressions.Regex.IsMatch(
                         text,
                         @"\b(allen|socket(?:\s+cap)?|cabeza\s+cilindric\w*)\b",
                         System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                style = "socket_cap";
            else if (System.Text.RegularExpressions.Regex.IsMatch(
                         text,
                         @"\b(hexagonal\w*|sextavad\w*|hex\s+head)\b",
                         System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                style = "hex_head";
            else if (System.Text.RegularExpressions.Regex.IsMatch(
                         text,
                         @"\b(cabeza\s+redond\w*|cabeza\s+boton\w*|pan\s+head)\b",
                         System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                style = "pan_head";
            return style != null;
        }

        /// <summary>
        /// Decomposes to FormD, drops combining marks, then recomposes to FormC. For example, é
        /// splits into e plus a combining accent, and only the e survives.
        /// </summary>
        private static string RemoveDiacritics(string text)
        {
            var normalized = (text ?? "").Normalize(NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder(normalized.Length);
            foreach (var character in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) !=
                    UnicodeCategory.NonSpacingMark)
                    builder.Append(character);
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Plan values override arguments. Otherwise the defaults of 0.18 for outer diameter and
        /// 0.002 for thickness fill only missing or non-positive argument values. Outer diameter is
        /// the one lookup here made with allowGeneric true.
        /// </summary>
        private static void NormalizeDisc(JObject args, CadTaskPlan plan)
        {
            double explicitOuter;
            if (CadConstraintGuard.TryGetExplicitValue(
                    plan, "outer_diameter", true, out explicitOuter) && explicitOuter > 0)
                args["outer_diameter"] = explicitOuter;
            else
                SetMissingOrInvalidLength(args, "outer_diameter", 0.18);

            double explicitThickness;
            if (CadConstraintGuard.TryGetExplicitValue(
                    plan, "thickness", false, out explicitThickness) && explicitThickness > 0)
                args["thickness"] = explicitThickness;
            else
                SetMissingOrInvalidLength(args, "thickness", 0.002);

            // Unlike the other two values, the inner diameter accepts a plan value of 0. Without a
            // plan value, a missing or non-positive argument becomes 0.
            double explicitInner;
            if (CadConstraintGuard.TryGetExplicitValue(
                    plan, "inner_diameter", false, out explicitInner) && explicitInner >= 0)
                args["inner_diameter"] = explicitInner;
            else if (!HasPositive(args, "inner_diameter"))
                args["inner_diameter"] = 0d;
        }

        /// <summary>
        /// Fits slot width, length and center radius inside the annulus. An argument value that is
        /// out of range is replaced by its default, unless the plan states that value.
        /// </summary>
        private static void NormalizeRadialSlots(
            JObject args,
            CadTaskPlan plan,
            CadSessionState state,
            double? knownOuterDiameter,
            double? knownInnerDiameter)
        {
            // A known diameter is used unless the plan states one. After that comes the argument,
            // then the largest model extent, then 0.18.
            var outerDiameter = knownOuterDiameter.HasValue && !HasExplicit(plan, "outer_diameter")
                ? knownOuterDiameter.Value
                : Positive(args, "outer_diameter", ModelDiameter(state, 0.18));
            var innerDiameter = knownInnerDiameter.HasValue && !HasExplicit(plan, "inner_diameter")
                ? knownInnerDiameter.Value
                : Math.Max(0.0, Positive(args, "inner_diameter", 0.0));
            var outerRadius = outerDiameter / 2.0;
            // The inner radius is capped at three quarters of the outer radius.
            var innerRadius = Math.Min(innerDiameter / 2.0, outerRadius * 0.75);

            var count = Integer(args, "count", 6);
            // A count outside 2 to 64 falls back to 6, as does a value that fails integer
            // conversion.
            if (count < 2 || count > 64) count = 6;
            args["count"] = count;

            var centerRadius = (innerRadius + outerRadius) / 2.0;
            // This is the arc length between slot centers along the mid radius; the 1e-3 floor
            // keeps it positive. Example: outer 0.18, inner 0 and count 6 give outerRadius 0.09,
            // mid radius 0.045 and arcStep about 0.0471. The default width is then min(0.0099,
            // 0.0165) = 0.0099.
            var arcStep = (2.0 * Math.PI * Math.Max(centerRadius, 1e-3)) / count;
            var defaultSlotWidth = Math.Min(outerDiameter * 0.055, arcStep * 0.35);
            var slotWidth = Positive(args, "slot_width", defaultSlotWidth);
            // A width the plan does not state resets to the default when it exceeds 45% of arcStep
            // or 15% of the ring depth. In the example, 0.02 passes the 0.0212 arc limit but fails
            // the 0.0135 depth limit, so it becomes 0.0099.
            if (!HasExplicit(plan, "slot_width") &&
                (slotWidth > arcStep * 0.45 || slotWidth > (outerRadius - innerRadius) * 0.15))
                slotWidth = defaultSlotWidth;

            // Continuing the example: clearance is max(0.0074, 0.00135) = 0.0074, maxSlotLength is
            // 0.09 - 0.0149 ≈ 0.0752, and the default length is ≈ 0.0436. A length the plan does
            // not state resets to the default when it is at or above the maximum.
            var edgeClearance = Math.Max(slotWidth * 0.75, outerRadius * 0.015);
            var maxSlotLength = Math.Max(
                0.001, outerRadius - innerRadius - 2.0 * edgeClearance);
            var defaultSlotLength = maxSlotLength * 0.58;
            var slotLength = Positive(args, "slot_length", defaultSlotLength);
            if (!HasExplicit(plan, "slot_length") && slotLength >= maxSlotLength)
                slotLength = defaultSlotLength;

            // The default centers the longest possible slot in the ring: 0.0074 + 0.0376 = 0.045
            // in the example. A center radius the plan does not state is reset to this default
            // when it would push the slot past either clearance.
            var defaultCenterRadius = innerRadius + edgeClearance + maxSlotLength / 2.0;
            var minCenterRadius = innerRadius + edgeClearance + slotLength / 2.0;
            var maxCenterRadius = outerRadius - edgeClearance - slotLength / 2.0;
            var requestedCenterRadius = Positive(args, "center_radius", defaultCenterRadius);
            if (!HasExplicit(plan, "center_radius") &&
                (requestedCenterRadius < minCenterRadius ||
                 requestedCenterRadius > maxCenterRadius))
                requestedCenterRadius = defaultCenterRadius;

            // All five values are written back, so the tool receives resolved numbers even where
            // defaults were used.
            args["outer_diameter"] = outerDiameter;
            args["inner_diameter"] = innerDiameter;
            args["slot_width"] = slotWidth;
            args["slot_length"] = slotLength;
            args["center_radius"] = requestedCenterRadius;
        }

        /// <summary>
        /// Sizes a bolt-hole circle from the known disc diameters or the model size; unlike the
        /// slot routine, it does not read the outer_diameter or inner_diameter arguments.
        /// </summary>
        private static void NormalizeHolePattern(
            JObject args,
            CadTaskPlan plan,
            CadSessionState state,
            double? knownOuterDiameter,
            double? knownInnerDiameter)
        {
            var outer = knownOuterDiameter ?? ModelDiameter(state, 0.18);
            var inner = Math.Max(0.0, knownInnerDiameter ?? 0.0);
            var count = Integer(args, "count", 6);
            if (count < 2 || count > 64) count = 6;
            args["count"] = count;

            // Example with outer 0.18, inner 0 and count 6: hole is max(0.003, 0.0055) = 0.0055
            // and clearance is 0.0027. The bolt circle is max(0.044, 0.0109) = 0.044, under its
            // cap of 0.1618. The offset is 30 degrees.
            var defaultHole = Math.Max(0.003, outer * 0.030555556);
            // Hole diameter comes from a positive argument first, then the plan value, then the
            // default.
            var hole = Positive(args, "hole_diameter", ExplicitOr(plan, "hole_diameter", false, defaultHole));
            var minClearance = Math.Max(0.00075, outer * 0.015);
            var defaultBolt = Math.Max(outer * 0.244444444, inner + hole + minClearance * 2.0);
            defaultBolt = Math.Min(defaultBolt, outer - hole * 2.0 - outer * 0.04);
            // Without a plan bolt circle, the computed default replaces any argument value. With
            // one, a positive argument still wins over the plan value.
            var bolt = HasExplicit(plan, "bolt_circle_diameter")
                ? Positive(args, "bolt_circle_diameter", ExplicitOr(plan, "bolt_circle_diameter", false, defaultBolt))
                : defaultBolt;
            args["hole_diameter"] = hole;
            args["bolt_circle_diameter"] = bolt;
            // Only a missing or JSON-null offset is filled, with half the angle between holes.
            if (!HasToken(args, "angular_offset_degrees"))
                args["angular_offset_degrees"] = 180.0 / count;
        }

        /// <summary>
        /// Returns the plan value when one is reported, else the fallback, with no positivity
        /// check.
        /// </summary>
        private static double ExplicitOr(
            CadTaskPlan plan, string name, bool allowGeneric, double fallback)
        {
            double value;
            return CadConstraintGuard.TryGetExplicitValue(
                plan, name, allowGeneric, out value) ? value : fallback;
        }

        private static bool HasExplicit(CadTaskPlan plan, string name)
        {
            double value;
            return CadConstraintGuard.TryGetExplicitValue(
                plan, name, false, out value);
        }

        /// <summary>
        /// Uses the largest of the three model sizes as the diameter. Falls back when state is null
        /// or every size is zero or below.
        /// </summary>
        private static double ModelDiameter(CadSessionState state, double fallback)
        {
            if (state == null) return fallback;
            var value = Math.Max(state.SizeX, Math.Max(state.SizeY, state.SizeZ));
            return value > 0 ? value : fallback;
        }

        private static void SetMissingOrInvalidLength(
            JObject args, string name, double value)
        {
            if (!HasPositive(args, name)) args[name] = value;
        }

        private static bool HasPositive(JObject args, string name)
        {
            return Positive(args, name, 0) > 0;
        }

        /// <summary>
        /// Tells a present value apart from a missing key or an explicit JSON null; zero and every
        /// other value count as present.
        /// </summary>
        private static bool HasToken(JObject args, string name)
        {
            JToken value;
            return args != null &&
                   args.TryGetValue(name, out value) &&
                   value != null &&
                   value.Type != JTokenType.Null;
        }

        /// <summary>
        /// A missing key, a failed conversion and a value of zero or less all give the fallback, so
        /// the result is positive whenever the fallback is.
        /// </summary>
        private static double Positive(JObject args, string name, double fallback)
        {
            try
            {
                JToken value;
                if (args == null || !args.TryGetValue(name, out value) || value == null)
                    return fallback;
                var parsed = value.ToObject<double>();
                return parsed > 0 ? parsed : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns the fallback for a missing key or a failed conversion; callers do their own
        /// range checks.
        /// </summary>
        private static int Integer(JObject args, string name, int fallback)
        {
            try
            {
                JToken value;
                return args != null && args.TryGetValue(name, out value) && value != null
                    ? value.ToObject<int>()
                    : fallback;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
