/*
 * Checks that the dimension arguments proposed for a CAD step keep the measurements fixed in a
 * plan. If the step carries its own planned arguments, each dimensional argument is compared with
 * the planned value of the same name. Otherwise, each argument is matched by normalized name
 * against the plan's explicit constraints. Values above 0.5 are read as millimetres and divided by
 * 1000 before being compared with metre values, within a 0.01% relative tolerance that has a small
 * absolute floor. Names are compared lowercased and stripped to letters and digits, through
 * English and Spanish synonym groups, and qualifiers such as outer and inner are kept apart.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    internal static class CadConstraintGuard
    {
        public static bool Validate(CadTaskPlan plan, JObject arguments, out string error)
        {
            return Validate(plan, null, arguments, out error);
        }

        public static bool Validate(CadTaskPlan plan, CadPlanStep step, JObject arguments, out string error)
        {
            error = null;
            // With no plan or no arguments there is nothing to compare against, so the check
            // passes.
            if (plan == null || arguments == null) return true;
            // Planned step arguments take precedence: when present, the plan's constraints are not
            // consulted at all.
            if (step != null && step.Arguments != null)
                return ValidateAgainstPlannedStep(step, arguments, out error);

            foreach (CadPlanConstraint constraint in plan.Constraints)
            {
                if (constraint == null || !constraint.SiValue.HasValue) continue;
                // Only constraints with the source "explicit" are enforced; constraints from any
                // other source are skipped.
                if (!string.Equals(constraint.Source, "explicit", StringComparison.OrdinalIgnoreCase)) continue;
                string constraintName = NormalizeName(constraint.Name);

                foreach (JProperty property in arguments.Properties())
                {
                    // One constraint can match several arguments, and the first argument that
                    // differs ends the check with false.
                    if (!NamesMatch(constraintName, NormalizeName(property.Name))) continue;
                    double actual;
                    // Values that do not convert to a number are skipped silently rather than
                    // reported.
                    try { actual = property.Value.ToObject<double>(); }
                    catch { continue; }
                    // A value of 12 becomes 0.012, while 0.4 is left as it is, so small values are
                    // taken to be metres already.
                    if (actual > 0.5) actual /= 1000.0;
                    double expected = constraint.SiValue.Value;
                    // For an expected 0.012 the tolerance is 0.0000012; for an expected 0 the
                    // floor of 0.0000001 applies.
                    double tolerance = Math.Max(0.0000001, Math.Abs(expected) * 0.0001);
                    if (Math.Abs(actual - expected) <= tolerance) continue;

                    error = "El argumento '" + property.Name + "' debe conservar la medida explicita " +
                            (expected * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) +
                            " mm indicada por el usuario.";
                    return false;
                }
            }
            return true;
        }

        private static bool ValidateAgainstPlannedStep(CadPlanStep step, JObject arguments, out string error)
        {
            error = null;
            foreach (JProperty property in arguments.Properties())
            {
                // The lookup ignores case, and arguments absent from the planned step are not
                // checked.
                JToken plannedToken = step.Arguments.GetValue(property.Name, StringComparison.OrdinalIgnoreCase);
                // Only names containing a dimensional term are compared, so counts or angles with
                // planned values are left alone.
                if (plannedToken == null || !IsDimensionalArgument(property.Name)) continue;
                double actual;
                double planned;
                try
                {
                    actual = property.Value.ToObject<double>();
                    planned = plannedToken.ToObject<double>();
                }
                catch { continue; }

                // Both sides are normalized because either one may be given in millimetres.
                actual = NormalizeLengthValue(actual);
                planned = NormalizeLengthValue(planned);
                double tolerance = Math.Max(0.0000001, Math.Abs(planned) * 0.0001);
                if (Math.Abs(actual - planned) <= tolerance) continue;

                error = "El argumento '" + property.Name + "' debe conservar la medida planificada " +
                        (planned * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) +
                        " mm del paso '" + step.Id + "'.";
                return false;
            }
            return true;
        }

        private static bool IsDimensionalArgument(string name)
        {
            string normalized = NormalizeName(name);
            if (string.IsNullOrWhiteSpace(normalized)) return false;
            string[] dimensionalTerms = new string[] {
                "diameter", "diametro", "radius", "radio", "length", "longitud", "width", "ancho",
                "height", "altura", "alto", "depth", "profundidad", "thickness", "espesor",
                "pitch", "paso", "distance", "distancia", "offset", "separation",
                "separacion", "clearance", "holgura"
            };
            // This is a substring test, so a name like "holediameter" qualifies through
            // "diameter".
            return dimensionalTerms.Any(normalized.Contains);
        }

        private static double NormalizeLengthValue(double value)
        {
            return value > 0.5 ? value / 1000.0 : value;
        }

        /// <summary>
        /// Returns the first explicit constraint, in plan order, whose name matches. allowGeneric
        /// also lets a bare constraint name such as "diameter" satisfy any argument name that
        /// contains it.
        /// </summary>
        public static bool TryGetExplicitValue(CadTaskPlan plan, string argumentName, bool allowGeneric, out double value)
        {
            value = 0.0;
            if (plan == null || string.IsNullOrWhiteSpace(argumentName)) return false;
            string wanted = NormalizeName(argumentName);
            foreach (CadPlanConstraint constraint in plan.Constraints)
            {
                if (constraint == null || !constraint.SiValue.HasValue) continue;
                if (!string.Equals(constraint.Source, "explicit", StringComparison.OrdinalIgnoreCase)) continue;
                string actual = NormalizeName(constraint.Name);
                if (NamesMatch(actual, wanted) || (allowGeneric && IsGenericDimensionMatch(actual, wanted)))
                {
                    value = constraint.SiValue.Value;
                    return true;
                }
            }
            return false;
        }

        private static bool NamesMatch(string left, string right)
        {
            if (left == right) return true;
            // Qualifiers are checked before the synonym groups, so "outerdiameter" and
            // "innerdiameter" do not match even though both contain "diameter".
            if (HasConflictingQualifier(left, right)) return false;
            if ((left.Contains("diameter") || left.Contains("diametro")) && (right.Contains("diameter") || right.Contains("diametro"))) return true;
            if ((left.Contains("length") || left.Contains("longitud") || left.Contains("largo")) && (right.Contains("length") || right.Contains("longitud") || right.Contains("largo"))) return true;
            if ((left.Contains("width") || left.Contains("ancho")) && (right.Contains("width") || right.Contains("ancho"))) return true;
            if ((left.Contains("height") || left.Contains("alto") || left.Contains("altura")) && (right.Contains("height") || right.Contains("alto") || right.Contains("altura"))) return true;
            if ((left.Contains("depth") || left.Contains("profundidad")) && (right.Contains("depth") || right.Contains("profundidad"))) return true;
            if ((left.Contains("pitch") || left.Contains("paso")) && (right.Contains("pitch") || right.Contains("paso"))) return true;
            return false;
        }

        private static bool HasConflictingQualifier(string left, string right)
        {
            string[] qualifiers = new string[] {
                "outer", "exterior", "inner", "interior", "head", "cabeza",
                "hole", "agujero", "thread", "rosca", "slot", "ranura", "bolt", "circle", "pattern"
            };
            string leftQualifier = null;
            string rightQualifier = null;
            // Qualifiers are scanned in list order and the last hit wins, so "boltcircle" ends up
            // with "circle".
            foreach (string qualifier in qualifiers)
            {
                if (left.Contains(qualifier)) leftQualifier = CanonicalQualifier(qualifier);
                if (right.Contains(qualifier)) rightQualifier = CanonicalQualifier(qualifier);
            }
            // A qualified name never matches an unqualified one; for example, "diameter" and
            // "holediameter" conflict.
            if ((leftQualifier == null) != (rightQualifier == null)) return true;
            return leftQualifier != null && !string.Equals(leftQualifier, rightQualifier, StringComparison.Ordinal);
        }

        private static string CanonicalQualifier(string qualifier)
        {
            switch (qualifier)
            {
                case "exterior": return "outer";
                case "interior": return "inner";
                case "cabeza": return "head";
                case "agujero": return "hole";
                case "rosca": return "thread";
                case "ranura": return "slot";
                default: return qualifier;
            }
        }

        private static bool IsGenericDimensionMatch(string left, string right)
        {
            // The left name must be exactly the generic word, so the constraint "diameter" matches
            // "holediameter", which NamesMatch would reject.
            if (left == "diameter" && right.Contains("diameter")) return true;
            if (left == "length" && right.Contains("length")) return true;
            if (left == "width" && right.Contains("width")) return true;
            if (left == "depth" && right.Contains("depth")) return true;
            return false;
        }

        private static string NormalizeName(string value)
        {
            // "Hole_Diameter (mm)" becomes "holediametermm", and null becomes an empty string.
            return Regex.Replace((value ?? "").ToLowerInvariant(), "[^a-z0-9]", "");
        }
    }
}
