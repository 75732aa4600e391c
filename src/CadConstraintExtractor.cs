/*
 * Pulls explicit length values out of free-form CAD request text, written with English and Spanish
 * words, and returns them as named CadDimension entries. ExtractExplicitDimensions runs a fixed
 * sequence of regex passes: compound W x H x D sizes, M-designation thread length, thread pitch,
 * flange lengths, extrusion depths, radius ranges, signed profile-axis ranges, values tied to a
 * dimension word, and finally any remaining value that carries a unit. The passes share a list of
 * claimed character ranges, and the labeled and fallback passes skip any value overlapping one of
 * them, so changing the pass order changes which name a value receives. A last step may rename a
 * lone height to a flange length in sheet-metal container requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarsaLor
{
    /// <summary>
    /// Detects explicit numeric constraints in CAD requests before they can be
    /// reinterpreted as part of the semantic query, so that user-specified
    /// dimensions are kept as given.
    /// </summary>
    internal static class CadConstraintExtractor
    {
        /// <summary>
        /// One number: an optional sign, then an integer or decimal with a dot or comma, optionally
        /// followed by a fraction forming a mixed number (1-1/4 or 1 1/4). It may also be a bare
        /// fraction such as 3/4.
        /// </summary>
        private const string ScalarPattern =
            @"[-+]?(?:\d+(?:[\.,]\d+)?(?:\s*[- ]\s*\d+\s*/\s*\d+)?|\d+\s*/\s*\d+)";
        /// <summary>
        /// Inch and foot marks are included as the quote and apostrophe alternatives. Every regex
        /// that uses this list follows the unit with a lookahead for end, whitespace or
        /// punctuation, so "5 mesas" is not read as 5 m.
        /// </summary>
        private const string UnitPattern =
            @"mm|millimeters?|milimetros?|milímetros?|cm|centimeters?|centimetros?|centímetros?|" +
            @"m|meters?|metros?|in|inch|inches|pulgadas?|""|ft|foot|feet|pies?|'|yd|yards?|yardas?|" +
            @"um|µm|microns?|micrometers?|micrómetros?|nm|nanometers?|nanómetros?|" +
            @"mil|thou|thousandths?";
        // Matches 15x30x20 cm, 15 x 30 x 20.5 cm, and 1/4 x 2 x 1/8 in with
        // ASCII or Unicode multiplication signs.  A terminal unit is required.
        private static readonly Regex CompoundDimensionRegex = new Regex(
            @"(?<![A-Za-z0-9])" +
            @"(?<first>" + ScalarPattern + @")\s*[xX×]\s*" +
            @"(?<second>" + ScalarPattern + @")" +
            @"(?:\s*[xX×]\s*(?<third>" + ScalarPattern + @"))?" +
            @"\s*(?<unit>" + UnitPattern + @")" +
            @"(?=$|[\s,;\.\)\]])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Used only by the final fallback pass. Unlike the compound regex it requires a unit and
        /// has no look-behind, so it can match any number-plus-unit that no earlier pass claimed.
        /// </summary>
        private static readonly Regex MeasurementRegex = new Regex(
            @"(?<value>" + ScalarPattern + @")\s*" +
            @"(?<unit>" + UnitPattern + @")" +
            @"(?=$|[\s,;\.\)\]])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Unitless values are read as millimeters.
        /// </summary>
        public static IList<CadDimension> ExtractExplicitDimensions(string text)
        {
            return ExtractExplicitDimensions(text, CadLengthUnit.Millimeter);
        }

        /// <summary>
        /// Never returns null: empty or whitespace text gives an empty list. Entries appear in pass
        /// order, so compound sizes come first and fallback values last.
        /// </summary>
        public static IList<CadDimension> ExtractExplicitDimensions(string text, CadLengthUnit defaultUnit)
        {
            var result = new List<CadDimension>();
            if (string.IsNullOrWhiteSpace(text)) return result;

            // Each entry is a half-open [start, end) character span of text already turned into a
            // dimension. Later passes treat a value as taken when value.start < end and value.end
            // > start.
            var claimedRanges = new List<Tuple<int, int>>();
            foreach (Match match in CompoundDimensionRegex.Matches(text))
                AddCompoundDimensions(result, claimedRanges, match, text, defaultUnit);

            // Metric fastener designations such as M6x30 give the thread
            // length, in millimeters when no unit is written.
            Match threadedLength = Regex.Match(text,
                @"\bM\s*\d+(?:[\.,]\d+)?\s*[xX]\s*(?<measurement>" + ScalarPattern +
                @"\s*(?:" + UnitPattern + @")?)(?=$|[\s,;\.])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Only the first M designation is used. A unitless length such as the 30 in M6x30 is
            // parsed in millimeters whatever defaultUnit is, and the flag passed here keeps
            // UsesDocumentUnit false.
            AddClaimedLength(
                result, claimedRanges, threadedLength, "length", CadLengthUnit.Millimeter, false);

            // Matches "paso", "paso de rosca" or "rosca", an optional "de", then a value with an
            // optional unit. Only the first occurrence is used.
            Match threadPitch = Regex.Match(text,
                @"\b(?:paso(?:\s+de\s+rosca)?|rosca)\s*" +
                @"(?:de\s*)?" +
                @"(?<measurement>(?<value>" + ScalarPattern + @")" +
                @"\s*(?<unit>" + UnitPattern + @")?)" +
                @"(?=$|[\s,;\.])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // The whole request text is passed in so the pitch can be judged against any M nominal
            // diameter elsewhere in it.
            AddClaimedThreadPitch(result, claimedRanges, threadPitch, text, defaultUnit);

            // Flange phrases such as "pestañas laterales de 20 mm" or "flange: 15". Every
            // occurrence is added, and a unitless value is marked as using the document unit.
            foreach (Match flangeLengthMatch in Regex.Matches(text,
                @"\b(?:(?:longitud|largo|altura|alto)\s+(?:de\s+)?)?" +
                @"(?:pestañas?|pestanas?|flanges?|alas?)" +
                @"(?:\s+(?:perimetrales?|laterales?|de\s+borde|de\s+retorno))?" +
                @"\s*(?:de\s*)?(?:=|:)?\s*" +
                @"(?<measurement>" + ScalarPattern + @"\s*(?:" + UnitPattern + @")?)" +
                @"(?=$|[\s,;\.])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                AddClaimedLength(
                    result, claimedRanges, flangeLengthMatch, "flange_length", defaultUnit, true);
            }

            // An extrusion verb followed by a value, e.g. "extruded 20 mm",
            // gives the extrusion depth.
            foreach (Match extrusionDepthMatch in Regex.Matches(text,
                @"\b(?:extr[uú]y\w*|extruir\w*|extrud\w*|extrusi[oó]n\w*)\b" +
                @"\s*(?:(?:de|a|hasta|con|por|total|totalmente|simetricamente|simétricamente|symmetric(?:ally)?|midplane|plano\s+medio)\s*){0,4}" +
                @"(?<measurement>" + ScalarPattern + @"\s*(?:" + UnitPattern + @")?)" +
                @"(?=$|[\s,;\.\)\]])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                // As with flanges, a unitless depth is marked as using the document unit.
                AddClaimedLength(
                    result, claimedRanges, extrusionDepthMatch, "depth", defaultUnit, true);
            }

            // Only the first "desde/entre radio A hasta/a/y radio B" phrase is used. The two
            // values are reordered into inner and outer radius and made non-negative.
            Match innerAndOuterRadii = Regex.Match(text,
                @"\b(?:desde|entre)\s+(?:el\s+)?(?:radio|radius)\s+" +
                @"(?<first>" + ScalarPattern + @"\s*(?:" + UnitPattern + @")?)" +
                @"\s+(?:hasta|a|y)\s+(?:el\s+)?(?:radio|radius)\s+" +
                @"(?<second>" + ScalarPattern + @"\s*(?:" + UnitPattern + @")?)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            AddClaimedRange(
                result, claimedRanges, innerAndOuterRadii, "inner_radius", "outer_radius", defaultUnit, true);

            // The signed axis range is looked for only when the text mentions a rectangular
            // profile, a revolution cut or any "revolu..." word, because the bare desde/entre
            // wording is too generic otherwise.
            if (Regex.IsMatch(text, @"\b(?:perfil\w*\s+rectang\w*|corte\w*\s+por\s+revolu\w*|revolu\w*)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                // Signed rectangle-axis bounds, e.g. desde -12 hasta 12 mm.
                Match signedAxisRange = Regex.Match(text,
                    @"\b(?:desde|entre)\s+" +
                    @"(?<first>" + ScalarPattern + @"\s*(?:" + UnitPattern + @")?)" +
                    @"\s+(?:hasta|a|y)\s+" +
                    @"(?<second>" + ScalarPattern + @"\s*(?:" + UnitPattern + @")?)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // Signs are kept, so "desde -12 hasta 12 mm" gives profile_axis_min -12 and
                // profile_axis_max 12 in the parsed scale.
                AddClaimedRange(
                    result, claimedRanges, signedAxisRange,
                    "profile_axis_min", "profile_axis_max", defaultUnit, false);
            }

            // Value-first phrasing, "20 mm de diámetro". The label and its surrounding clause
            // decide the canonical name.
            foreach (Match labeled in Regex.Matches(text,
                @"(?<measurement>" + ScalarPattern + @"\s*(?:" + UnitPattern + @")?)\s+" +
                @"de\s+" +
                @"(?<label>diametro|diámetro|radio|longitud|largo|altura|alto|ancho|espesor|profundidad|profundo|fondo|depth|agujero|orificio|taladro|modulo|módulo)" +
                @"\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                var measurement = labeled.Groups["measurement"];
                // The overlap test uses the measurement group, not the whole match. A value
                // already consumed, for example by the flange pass, is not named a second time.
                if (claimedRanges.Any(range => measurement.Index < range.Item2 &&
                    measurement.Index + measurement.Length > range.Item1)) continue;

                // The context reaches up to 40 characters either side, cut at clause boundaries.
                // In "taladro de 8 mm de diámetro" it contains "taladro", so the name becomes
                // hole_diameter.
                string context = ClauseAround(text, labeled.Index, labeled.Length);
                string name = CanonicalDimensionName(labeled.Groups["label"].Value, context);
                AddClaimedLength(result, claimedRanges, labeled, name, defaultUnit, true);
            }

            // Label-first phrasing, "diámetro exterior = 40 mm" or "espesor: 2". It runs after the
            // value-first pass, so a value already named there is skipped.
            foreach (Match labeledWithQualifier in Regex.Matches(text,
                @"(?<label>diametro|diámetro|radio|longitud|largo|altura|alto|ancho|espesor|profundidad|profundo|fondo|depth|agujero|orificio|taladro|modulo|módulo)" +
                @"(?:\s+(?<qualifier>exterior|externo|interior|interno|central|total|util|útil|roscado|roscada|de\s+(?:la\s+|el\s+)?(?:cabeza|rosca|agujero|taladro|ranura|cuerpo|caña|cana)))?" +
                @"\s*(?:de\s*)?(?:=|:)?\s*" +
                @"(?<measurement>" + ScalarPattern + @"\s*(?:" + UnitPattern + @")?)" +
                // The value must end the current clause.
                @"(?=$|[\s,;\.])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                var measurement = labeledWithQualifier.Groups["measurement"];
                if (claimedRanges.Any(range => measurement.Index < range.Item2 &&
                    measurement.Index + measurement.Length > range.Item1)) continue;

                // The qualifier group is not read directly. It affects the name only because it
                // falls inside the clause context, as in "diámetro exterior 40 mm" giving
                // outer_diameter.
                string context = ClauseAround(text, labeledWithQualifier.Index, labeledWithQualifier.Length);
                string name = CanonicalDimensionName(labeledWithQualifier.Groups["label"].Value, context);
                AddClaimedLength(result, claimedRanges, labeledWithQualifier, name, defaultUnit, true);
            }

            // Counts every value this fallback pass adds, named or not. Numbered names therefore
            // skip numbers: after a value named height, the next unnamed one is dimension_2.
            int unlabeled = 1;
            // Ordered fallback: each remaining value with an explicit unit is
            // named after the nearest dimension noun within 36 characters in
            // the same clause, otherwise it gets a numbered dimension slot.
            Regex dimensionNoun = new Regex(
                @"diametro|diámetro|radio|longitud|largo|altura|alto|ancho|espesor|profundidad|profundo|fondo|depth|agujero|orificio|taladro|modulo|módulo|paso(?:\s+de\s+rosca)?|pitch",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            foreach (Match match in MeasurementRegex.Matches(text))
            {
                // A unit-bearing value already inside a claimed span is skipped. This pass adds no
                // claimed ranges of its own.
                if (claimedRanges.Any(range => match.Index < range.Item2 &&
                    match.Index + match.Length > range.Item1)) continue;

                double meters;
                // Text that the regex matched but CadDimension.TryParseLength rejects produces no
                // entry and does not advance the counter.
                if (!CadDimension.TryParseLength(match.Value, defaultUnit, out meters))
                    continue;

                Match nearbyNoun = null;
                int bestDistance = int.MaxValue;
                foreach (Match noun in dimensionNoun.Matches(text))
                {
                    if (!SharesDimensionClause(text, noun.Index, match.Index)) continue;

                    // The distance from the noun start to whichever end of the value is closer.
                    // For a value spanning 20–25 and a noun starting at 10, the distance is 10.
                    int distance = Math.Min(
                        Math.Abs(noun.Index - match.Index),
                        Math.Abs(noun.Index - (match.Index + match.Length)));
                    // Because the comparison is strict, the noun found first in the text wins a
                    // tie. Nouns in another clause were already excluded.
                    if (distance <= 36 && distance < bestDistance)
                    {
                        nearbyNoun = noun;
                        bestDistance = distance;
                    }
                }

                string name = nearbyNoun == null
                    ? "dimension_" + unlabeled
                    : CanonicalDimensionName(nearbyNoun.Value, ClauseAround(text, nearbyNoun.Index, nearbyNoun.Length));
                // A name already present, compared case-insensitively, gets the counter appended.
                // A second "length" found when the counter is 3 becomes length_3.
                result.Add(new CadDimension
                {
                    Name = name + (result.Exists(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) ? "_" + unlabeled : ""),
                    SiValue = meters,
                    OriginalText = match.Value,
                    Unit = match.Groups["unit"].Value,
                    Kind = CadUnitKind.Length,
                    Source = CadValueSource.Explicit,
                    UsesDocumentUnit = false
                });
                unlabeled++;
            }

            // Runs after all passes so that it sees the final set of names.
            NormalizeSheetMetalContainerDimensionRoles(result, text);

            return result;
        }

        /// <summary>
        /// Turns one compound match into width/height(/depth), or base_width/base_depth(/depth)
        /// when a base label precedes it. The single trailing unit applies to every component.
        /// </summary>
        private static void AddCompoundDimensions(
            IList<CadDimension> result,
            IList<Tuple<int, int>> claimedRanges,
            Match match,
            string sourceText,
            CadLengthUnit defaultUnit)
        {
            // "M 6x30 mm" passes the regex look-behind because of the space, so the prefix check
            // keeps it from being read as a width and height.
            if (match == null || !match.Success || HasCompactMetricPrefix(sourceText, match.Index)) return;

            string explicitUnit = match.Groups["unit"].Value;
            bool baseDimensions = DescribesBaseDimensions(sourceText, match.Index);
            var components = new List<Tuple<string, Group>>
            {
                Tuple.Create(baseDimensions ? "base_width" : "width", match.Groups["first"]),
                Tuple.Create(baseDimensions ? "base_depth" : "height", match.Groups["second"])
            };
            if (match.Groups["third"].Success)
                components.Add(Tuple.Create("depth", match.Groups["third"]));

            // Keep the whole compound dimension transactional: if any
            // component fails to parse, none of them is added.
            var parsed = new List<Tuple<string, Group, double>>();
            foreach (Tuple<string, Group> component in components)
            {
                double value;
                // The shared unit is appended to each component, so "1/4 x 2 x 1/8 in" parses "1/4
                // in", "2 in" and "1/8 in".
                if (!CadDimension.TryParseLength(component.Item2.Value + " " + explicitUnit, defaultUnit, out value))
                    return;
                parsed.Add(Tuple.Create(component.Item1, component.Item2, value));
            }

            foreach (Tuple<string, Group, double> value in parsed)
            {
                result.Add(new CadDimension
                {
                    Name = UniqueDimensionName(result, value.Item1),
                    SiValue = value.Item3,
                    OriginalText = value.Item2.Value + " " + explicitUnit,
                    Unit = explicitUnit,
                    Kind = CadUnitKind.Length,
                    Source = CadValueSource.Explicit,
                    UsesDocumentUnit = false
                });
            }

            // The whole compound span, separators included, is claimed only after all components
            // are added. A rejected compound leaves its numbers free for later passes.
            claimedRanges.Add(Tuple.Create(match.Index, match.Index + match.Length));
        }

        /// <summary>
        /// Adds a minimum/maximum pair from the "first" and "second" groups of a range match, or
        /// nothing if either side is missing or fails to parse.
        /// </summary>
        private static void AddClaimedRange(
            IList<CadDimension> result,
            IList<Tuple<int, int>> claimedRanges,
            Match match,
            string minimumName,
            string maximumName,
            CadLengthUnit defaultUnit,
            bool useAbsoluteValues)
        {
            if (match == null || !match.Success) return;

            Group firstGroup = match.Groups["first"];
            Group secondGroup = match.Groups["second"];
            double first;
            double second;
            if (!firstGroup.Success || !secondGroup.Success ||
                !CadDimension.TryParseLength(firstGroup.Value, defaultUnit, out first) ||
                !CadDimension.TryParseLength(secondGroup.Value, defaultUnit, out second))
                return;

            if (useAbsoluteValues)
            {
                first = Math.Abs(first);
                second = Math.Abs(second);
            }

            // Order in the text does not matter: "entre radio 30 y radio 12" gives a minimum of 12
            // and a maximum of 30. When both values are equal, the minimum's text comes from the
            // first group and the maximum's from the second.
            double minimum = Math.Min(first, second);
            double maximum = Math.Max(first, second);
            // Unit is the first letter run in the chosen side's text. Both entries use the
            // document unit only when neither side has a unit at its end.
            result.Add(new CadDimension
            {
                Name = minimumName,
                SiValue = minimum,
                OriginalText = minimum == first ? firstGroup.Value : secondGroup.Value,
                Unit = Regex.Match(minimum == first ? firstGroup.Value : secondGroup.Value, @"[a-zµ]+", RegexOptions.IgnoreCase).Value,
                Kind = CadUnitKind.Length,
                Source = CadValueSource.Explicit,
                UsesDocumentUnit = !HasExplicitLengthUnit(firstGroup.Value) && !HasExplicitLengthUnit(secondGroup.Value)
            });
            result.Add(new CadDimension
            {
                Name = maximumName,
                SiValue = maximum,
                OriginalText = maximum == second ? secondGroup.Value : firstGroup.Value,
                Unit = Regex.Match(maximum == second ? secondGroup.Value : firstGroup.Value, @"[a-zµ]+", RegexOptions.IgnoreCase).Value,
                Kind = CadUnitKind.Length,
                Source = CadValueSource.Explicit,
                UsesDocumentUnit = !HasExplicitLengthUnit(firstGroup.Value) && !HasExplicitLengthUnit(secondGroup.Value)
            });

            // Only the two value spans are claimed. The connecting words stay free.
            claimedRanges.Add(Tuple.Create(firstGroup.Index, firstGroup.Index + firstGroup.Length));
            claimedRanges.Add(Tuple.Create(secondGroup.Index, secondGroup.Index + secondGroup.Length));
        }

        /// <summary>
        /// Scans at most the 72 characters before the triplet. The base label may be followed by up
        /// to five words and an optional de/of/=/: and must reach the triplet, as in "base de
        /// 200x100 mm".
        /// </summary>
        private static bool DescribesBaseDimensions(string sourceText, int measurementIndex)
        {
            string text = sourceText ?? "";
            int start = Math.Max(0, measurementIndex - 72);
            string prefix = text.Substring(start, measurementIndex - start);

            // A preceding "base", "base plate" or "bottom plate" label marks
            // the numeric triplet as the dimensions of the base.
            return Regex.IsMatch(prefix,
                @"\b(base|base\s+plate|bottom\s+plate)\b(?:\s+[A-Za-z]+){0,5}\s*(?:de|of|=|:)?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Applies only when CadRequestSemantics classes the text as a sheet-metal container
        /// request, both base_width and base_depth exist and no flange_length was found.
        /// </summary>
        private static void NormalizeSheetMetalContainerDimensionRoles(
            IList<CadDimension> dimensions,
            string sourceText)
        {
            // In a sheet-metal container request with base width and base
            // depth but no flange length, a single height is the wall
            // (flange) length.
            if (dimensions == null ||
                !CadRequestSemantics.IsSheetMetalContainerRequest(sourceText) ||
                !dimensions.Any(value => string.Equals(value.Name, "base_width", StringComparison.OrdinalIgnoreCase)) ||
                !dimensions.Any(value => string.Equals(value.Name, "base_depth", StringComparison.OrdinalIgnoreCase)) ||
                dimensions.Any(value => string.Equals(value.Name, "flange_length", StringComparison.OrdinalIgnoreCase)))
                return;

            List<CadDimension> heights = dimensions
                .Where(value => value != null && string.Equals(value.Name, "height", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // With zero heights, or with two or more, the names are left unchanged because the
            // wall cannot be picked out.
            if (heights.Count == 1)
                heights[0].Name = "flange_length";
        }

        /// <summary>
        /// Checks the four characters before the value for an "M" that starts a word, optionally
        /// followed by spaces.
        /// </summary>
        private static bool HasCompactMetricPrefix(string text, int measurementIndex)
        {
            // Preserve fastener designations such as M6x30 as threaded
            // geometry rather than a width × height overall-size request.
            string source = text ?? "";
            int start = Math.Max(0, measurementIndex - 4);
            string prefix = source.Substring(start, measurementIndex - start);
            return Regex.IsMatch(prefix, @"\bM\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Returns baseName if it is free, otherwise the lowest free suffix from 2 upward,
        /// case-insensitively: width, width_2, width_3.
        /// </summary>
        private static string UniqueDimensionName(IList<CadDimension> dimensions, string baseName)
        {
            if (!dimensions.Any(value => string.Equals(value.Name, baseName, StringComparison.OrdinalIgnoreCase)))
                return baseName;

            int suffix = 2;
            while (dimensions.Any(value => string.Equals(
                value.Name, baseName + "_" + suffix, StringComparison.OrdinalIgnoreCase)))
                suffix++;
            return baseName + "_" + suffix;
        }

        /// <summary>
        /// Records the "measurement" group of a match as one named length and claims its span. A
        /// failed match, a missing group or a value that does not parse adds nothing.
        /// </summary>
        private static void AddClaimedLength(
            IList<CadDimension> result,
            IList<Tuple<int, int>> claimedRanges,
            Match match,
            string name,
            CadLengthUnit defaultUnit,
            bool unitlessUsesDocumentUnit)
        {
            if (match == null || !match.Success) return;
            Group measurement = match.Groups["measurement"];
            double meters;
            if (!measurement.Success || !CadDimension.TryParseLength(measurement.Value, defaultUnit, out meters))
                return;

            // Unit is the first ASCII letter run in the value text. UsesDocumentUnit is set only
            // when the caller allows it and no unit ends the text.
            result.Add(new CadDimension
            {
                Name = name,
                SiValue = meters,
                OriginalText = measurement.Value,
                Unit = Regex.Match(measurement.Value, @"[a-z]+", RegexOptions.IgnoreCase).Value,
                Kind = CadUnitKind.Length,
                Source = CadValueSource.Explicit,
                UsesDocumentUnit = unitlessUsesDocumentUnit && !HasExplicitLengthUnit(measurement.Value)
            });
            claimedRanges.Add(Tuple.Create(measurement.Index, measurement.Index + measurement.Length));
        }

        /// <summary>
        /// Reads the pitch value in millimeters when the request has an M nominal diameter and no
        /// unit is written, because metric pitches are conventionally in millimeters.
        /// </summary>
        private static void AddClaimedThreadPitch(
            IList<CadDimension> result,
            IList<Tuple<int, int>> claimedRanges,
            Match match,
            string request,
            CadLengthUnit defaultUnit)
        {
            if (match == null || !match.Success) return;
            Group measurement = match.Groups["measurement"];
            string explicitUnit = (match.Groups["unit"].Value ?? "").ToLowerInvariant();
            double nominalDiameter;
            bool hasMetricNominalDiameter = TryGetMetricNominalDiameter(request, out nominalDiameter);
            // An explicit unit always takes precedence. Only a unitless pitch in an M-designated
            // request is forced to millimeters, so "M8 paso 1.25" reads 1.25 mm, not 1.25 in the
            // default unit.
            CadLengthUnit unit = hasMetricNominalDiameter && string.IsNullOrWhiteSpace(explicitUnit)
                ? CadLengthUnit.Millimeter
                : defaultUnit;

            double value;
            if (!measurement.Success || !CadDimension.TryParseLength(measurement.Value, unit, out value))
                return;

            // Standard metric threads are given in millimeters.  A pitch
            // written in meters that exceeds the nominal diameter is flagged
            // as ambiguous instead of being reinterpreted.
            bool metersWouldExceedMetricDiameter =
                hasMetricNominalDiameter && explicitUnit == "m" && value > nominalDiameter;

            // UsesDocumentUnit is true only when no unit is written and no M diameter exists,
            // since in the M case millimeters were applied instead.
            result.Add(new CadDimension
            {
                Name = "pitch",
                SiValue = value,
                OriginalText = measurement.Value,
                Unit = explicitUnit,
                Kind = CadUnitKind.Length,
                Source = CadValueSource.Explicit,
                IsSemanticallyAmbiguous = metersWouldExceedMetricDiameter,
                UsesDocumentUnit = string.IsNullOrWhiteSpace(explicitUnit) && !hasMetricNominalDiameter
            });
            claimedRanges.Add(Tuple.Create(measurement.Index, measurement.Index + measurement.Length));
        }

        /// <summary>
        /// Takes the first M number in the request, in millimeters, and stores it divided by 1000.
        /// "M6x1" gives 0.006, and a zero or negative value returns false.
        /// </summary>
        private static bool TryGetMetricNominalDiameter(string request, out double diameter)
        {
            diameter = 0;
            Match metric = Regex.Match(request ?? "",
                @"\bM\s*(?<value>\d+(?:[\.,]\d+)?)(?=\s*(?:[xX]|[^a-z0-9]|$))",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            double millimeters;
            if (!metric.Success || !TryParseNumber(metric.Groups["value"].Value, out millimeters) || millimeters <= 0)
                return false;

            diameter = millimeters / 1000.0;
            return true;
        }

        /// <summary>
        /// A decimal comma is treated as a point and parsed with the invariant culture, so "1,5"
        /// gives 1.5.
        /// </summary>
        private static bool TryParseNumber(string text, out double value)
        {
            return double.TryParse((text ?? "").Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// True only when one of the unit words or marks ends the text, allowing trailing spaces.
        /// "20 mm" is true, "20" is false.
        /// </summary>
        private static bool HasExplicitLengthUnit(string text)
        {
            return Regex.IsMatch(text ?? "", @"(?:" + UnitPattern + @")\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Maps a Spanish or English dimension word to a fixed name, refined by words found in its
        /// clause. Checks run in order and the first hit wins, with "dimension" returned when
        /// nothing applies.
        /// </summary>
        private static string CanonicalDimensionName(string label, string context)
        {
            string normalized = (label ?? "").ToLowerInvariant();
            string ctx = (context ?? "").ToLowerInvariant();
            // Both spellings are tested because the lowercased accented "diámetro" does not
            // contain "diam".
            if (normalized.Contains("diam") || normalized.Contains("diám"))
            {
                if (ctx.Contains("exterior") || ctx.Contains("externo")) return "outer_diameter";
                if (ctx.Contains("interior") || ctx.Contains("interno")) return "inner_diameter";
                if (ctx.Contains("agujer") || ctx.Contains("taladro")) return "hole_diameter";
                if (ctx.Contains("cabeza")) return "head_diameter";
                if (ctx.Contains("circulo de pernos") || ctx.Contains("círculo de pernos") ||
                    ctx.Contains("circulo de tornillos") || ctx.Contains("círculo de tornillos") ||
                    ctx.Contains("bolt circle") || ctx.Contains("pcd")) return "bolt_circle_diameter";
                return "diameter";
            }
            // Hole nouns are checked after the diameter words, so "diámetro" with "agujero" in its
            // clause also ends as hole_diameter, through the branch above.
            if (normalized.Contains("agujer") || normalized.Contains("orific") || normalized.Contains("taladr")) return "hole_diameter";
            if (normalized.Contains("modulo") || normalized.Contains("módulo")) return "module";
            if (normalized.Contains("radio")) return "radius";
            if (normalized.Contains("long") || normalized.Contains("largo"))
            {
                if (ctx.Contains("ranura")) return "slot_length";
                if (ctx.Contains("rosca") || ctx.Contains("roscada")) return "thread_length";
                return "length";
            }
            if (normalized.Contains("altura") || normalized.Contains("alto")) return "height";
            if (normalized.Contains("ancho")) return ctx.Contains("ranura") ? "slot_width" : "width";
            if (normalized.Contains("espesor")) return "thickness";
            if (normalized.Contains("profund") || normalized.Contains("fondo") || normalized.Contains("depth"))
                return (ctx.Contains("allen") || ctx.Contains("socket") || ctx.Contains("cabeza")) ? "socket_depth" : "depth";
            if (normalized.Contains("paso") || normalized.Contains("pitch")) return "pitch";
            return "dimension";
        }

        /// <summary>
        /// Returns the text within 40 characters either side of the span, shortened at the nearest
        /// clause boundary on each side. The boundary characters themselves are excluded.
        /// </summary>
        private static string ClauseAround(string text, int index, int length)
        {
            string source = text ?? "";
            int start = Math.Max(0, index - 40);
            int end = Math.Min(source.Length, index + length + 40);

            for (int i = index - 1; i >= start; i--)
                if (IsDimensionClauseBoundary(source, i)) { start = i + 1; break; }
            for (int i = index + length; i < end; i++)
                if (IsDimensionClauseBoundary(source, i)) { end = i; break; }

            return end <= start ? "" : source.Substring(start, end - start);
        }

        /// <summary>
        /// True when no clause boundary lies in the half-open stretch between the two positions.
        /// The character at the larger position is not tested.
        /// </summary>
        private static bool SharesDimensionClause(string text, int leftIndex, int rightIndex)
        {
            string source = text ?? "";
            int start = Math.Max(0, Math.Min(leftIndex, rightIndex));
            int end = Math.Min(source.Length, Math.Max(leftIndex, rightIndex));
            for (int index = start; index < end; index++)
                if (IsDimensionClauseBoundary(source, index)) return false;
            return true;
        }

        /// <summary>
        /// A boundary is a comma, semicolon, newline or carriage return. A period is not a
        /// boundary.
        /// </summary>
        private static bool IsDimensionClauseBoundary(string text, int index)
        {
            if (string.IsNullOrEmpty(text) || index < 0 || index >= text.Length) return false;
            char character = text[index];
            if (character == ',' || character == ';' || character == '\n' || character == '\r') return true;
            // A "y" counts as a boundary only as a standalone word between whitespace or text
            // edges, so "10 mm y 20 mm" splits but "rayo" does not.
            if (character != 'y' && character != 'Y') return false;

            bool hasLeadingBoundary = index == 0 || char.IsWhiteSpace(text[index - 1]);
            bool hasTrailingBoundary = index + 1 >= text.Length || char.IsWhiteSpace(text[index + 1]);
            return hasLeadingBoundary && hasTrailingBoundary;
        }
    }
}
