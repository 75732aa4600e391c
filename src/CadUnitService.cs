/*
 * Converts lengths between meters and the length unit of a SolidWorks document, reads and writes
 * that unit through the document's integer user preference, formats lengths in it, and parses user
 * text such as "4 ft 3 in", "10 cm" or "1 1/2" into meters. Every conversion goes through
 * ToMeters, whose per-unit factor FromMeters inverts. TryParseLength normalizes the text and tries
 * a feet-and-inches pattern before a single value-plus-unit pattern. It hands numbers to
 * TryParseScalar and unit words to TryParseLengthUnit. CadVerificationResult, declared alongside,
 * is a plain holder for errors, warnings and a summary.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    /// <summary>
    /// Servicio de unidades CAD: convierte entre metros (unidad interna de la IA) 
    /// y las unidades configuradas en el documento SolidWorks activo.
    /// </summary>
    internal static class CadUnitService
    {
        /// <summary>
        /// Multiplies or divides by the meters-per-unit factor. FootInch shares the foot factor, so
        /// a bare number in that unit counts as feet. Any unlisted value, Meter included, passes
        /// through unchanged.
        /// </summary>
        public static double ToMeters(double value, CadLengthUnit unit)
        {
            switch (unit)
            {
                case CadLengthUnit.Millimeter: return value / 1000.0;
                case CadLengthUnit.Centimeter: return value / 100.0;
                case CadLengthUnit.Inch: return value * 0.0254;
                case CadLengthUnit.Foot: return value * 0.3048;
                case CadLengthUnit.FootInch: return value * 0.3048;
                case CadLengthUnit.Yard: return value * 0.9144;
                case CadLengthUnit.Micron: return value * 0.000001;
                case CadLengthUnit.Nanometer: return value * 0.000000001;
                case CadLengthUnit.Mil: return value * 0.0000254;
                default: return value; // meters
            }
        }

        public static double FromMeters(double meters, CadLengthUnit unit)
        {
            // The factor is how many meters one unit spans, so dividing by it inverts ToMeters:
            // 0.0254 m in inches is 0.0254 / 0.0254 = 1.
            double factor = ToMeters(1.0, unit);
            return factor == 0 ? meters : meters / factor;
        }

        /// <summary>
        /// Lee la unidad de longitud configurada en el documento SolidWorks activo.
        /// SolidWorks API: preferencia swUnitsLinear (id 47) devuelve swLengthUnit_e.
        /// </summary>
        public static CadLengthUnit GetDocumentLengthUnit(ModelDoc2 model)
        {
            // Millimeter is the fallback for a null model, for an exception from the COM call, and
            // for any preference value not listed below, including the millimeter id itself.
            if (model == null) return CadLengthUnit.Millimeter;
            try
            {
                int idx = ((IModelDoc2)model).GetUserPreferenceIntegerValue(47);
                switch (idx)
                {
                    case (int)swLengthUnit_e.swCM: return CadLengthUnit.Centimeter;
                    case (int)swLengthUnit_e.swMETER: return CadLengthUnit.Meter;
                    case (int)swLengthUnit_e.swINCHES: return CadLengthUnit.Inch;
                    case (int)swLengthUnit_e.swFEET: return CadLengthUnit.Foot;
                    case (int)swLengthUnit_e.swFEETINCHES: return CadLengthUnit.FootInch;
                    case (int)swLengthUnit_e.swMICRON: return CadLengthUnit.Micron;
                    case 7: return CadLengthUnit.Nanometer; // swNANOMETER
                    case (int)swLengthUnit_e.swMIL: return CadLengthUnit.Mil;
                }
            }
            catch { }
            return CadLengthUnit.Millimeter;
        }

        public static bool TrySetDocumentLengthUnit(ModelDoc2 model, CadLengthUnit unit)
        {
            // Yard is refused up front because the read-back check below could never confirm it:
            // GetDocumentLengthUnit has no case that returns Yard.
            if (model == null || unit == CadLengthUnit.Yard) return false;
            int unitId;
            switch (unit)
            {
                case CadLengthUnit.Centimeter: unitId = (int)swLengthUnit_e.swCM; break;
                case CadLengthUnit.Meter: unitId = (int)swLengthUnit_e.swMETER; break;
                case CadLengthUnit.Inch: unitId = (int)swLengthUnit_e.swINCHES; break;
                case CadLengthUnit.Foot: unitId = (int)swLengthUnit_e.swFEET; break;
                case CadLengthUnit.FootInch: unitId = (int)swLengthUnit_e.swFEETINCHES; break;
                case CadLengthUnit.Micron: unitId = (int)swLengthUnit_e.swMICRON; break;
                case CadLengthUnit.Nanometer: unitId = 7; break;
                case CadLengthUnit.Mil: unitId = (int)swLengthUnit_e.swMIL; break;
                // Millimeter and any unit without its own case are written as the millimeter id.
                default: unitId = (int)swLengthUnit_e.swMM; break;
            }
            try
            {
                ((IModelDoc2)model).SetUserPreferenceIntegerValue(47, unitId);
                // Success is judged by reading the preference back, so a value the document does
                // not keep returns false even though the write itself did not throw.
                return GetDocumentLengthUnit(model) == unit;
            }
            catch
            {
                return false;
            }
        }

        public static string FormatLength(double meters, ModelDoc2 model, int decimals = 3)
        {
            CadLengthUnit unit = GetDocumentLengthUnit(model);
            string suffix = UnitSuffix(unit);
            // Feet-and-inches output is built from total inches: 1.3 m is about 51.181 in, giving
            // 4 whole feet and 3.181 in, printed as "4 ft 3.181 in" with the default 3 decimals.
            // The sign is taken once, and both parts use the magnitude.
            if (unit == CadLengthUnit.FootInch)
            {
                double inches = FromMeters(meters, CadLengthUnit.Inch);
                int wholeFeet = (int)Math.Floor(Math.Abs(inches) / 12.0);
                double remainderInches = Math.Abs(inches) - wholeFeet * 12.0;
                string sign = inches < 0 ? "-" : "";
                return sign + wholeFeet.ToString(CultureInfo.InvariantCulture) + " ft " +
                    remainderInches.ToString("F" + Math.Max(0, decimals).ToString(), CultureInfo.InvariantCulture) + " in";
            }
            double value = FromMeters(meters, unit);
            // Negative decimal counts are clamped to 0, and invariant culture keeps a dot as the
            // decimal separator.
            return value.ToString("F" + Math.Max(0, decimals).ToString(), CultureInfo.InvariantCulture) + " " + suffix;
        }

        /// <summary>
        /// Parsea un texto con medida y unidad opcional.
        /// Ejemplos: "100", "100mm", "10 cm", "0.1m", "4 in", "4in", "4 pulgadas",
        /// "120 um", "120um", "120 micrones", "2 mil", "2 thou", "0.002 in".
        /// Si no se indica unidad, usa la unidad por defecto indicada.
        /// </summary>
        public static bool TryParseLength(string text, CadLengthUnit defaultUnit,
            out double meters, out bool hasExplicitUnit)
        {
            meters = 0;
            hasExplicitUnit = false;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Normalizing first lower-cases the text, strips accents and turns typographic quotes
            // into ASCII ones, so the patterns below only need plain spellings.
            string t = Normalize(text);

            // 4 ft. 3 in / 4 ft 3" / 4'3. / 4 ft 1/2 in
            Match feetInches = Regex.Match(t,
                @"^(?<feet>[-+]?(?:\d+(?:[\.,]\d+)?(?:\s*[- ]\s*\d+\s*/\s*\d+)?|\d+\s*/\s*\d+))" +
                @"\s*(?:ft|foot|feet|pie|pies|\x27)" +
                @"\s*(?:(?<inches>[-+]?(?:\d+(?:[\.,]\d+)?(?:\s*[- ]\s*\d+\s*/\s*\d+)?|\d+\s*/\s*\d+))\s*" +
                @"(?:in|inch|inches|pulgada|pulgadas|\x22))?$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // This pattern is tried first because it also accepts a lone feet value, so "4 ft" and
            // "4'" are handled here as well as "4 ft 3 in".
            if (feetInches.Success)
            {
                double feet;
                double inches = 0;
                if (!TryParseScalar(feetInches.Groups["feet"].Value, out feet))
                    return false;
                if (feetInches.Groups["inches"].Success &&
                    !TryParseScalar(feetInches.Groups["inches"].Value, out inches))
                    return false;
                // The feet sign applies to the inches, whose own sign is dropped: "-4 ft 3 in"
                // gives -1.2192 - 0.0762 = -1.2954 m.
                double sign = feet < 0 ? -1 : 1;
                meters = ToMeters(feet, CadLengthUnit.Foot) +
                    sign * ToMeters(Math.Abs(inches), CadLengthUnit.Inch);
                hasExplicitUnit = true;
                return true;
            }

            Match m = Regex.Match(t,
                @"^(?<value>[-+]?(?:\d+(?:[\.,]\d+)?(?:\s*[- ]\s*\d+\s*/\s*\d+)?|\d+\s*/\s*\d+))" +
                @"\s*(?<unit>mm|millimeters?|milimetros?|cm|centimeters?|centimetros?|m|meters?|metros?|" +
                @"in|inch|inches|pulgadas?|\x22|ft|foot|feet|pies?|\x27|yd|yards?|yardas?|" +
                @"um|microns?|micrometers?|micrometros?|nm|nanometers?|nanometros?|mil|thou|thousandths?)?$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!m.Success) return false;

            double value;
            if (!TryParseScalar(m.Groups["value"].Value, out value))
                return false;
            // An empty unit group means no suffix was typed, so the caller's default unit applies
            // and hasExplicitUnit stays false. "100" with Millimeter gives 0.1 m, while "10 cm"
            // also gives 0.1 m and sets the flag.
            string unit = (m.Groups["unit"].Value ?? "").ToLowerInvariant();
            CadLengthUnit effective;
            if (string.IsNullOrWhiteSpace(unit))
            {
                effective = defaultUnit;
            }
            else
            {
                // Every spelling the pattern above accepts is also a key of TryParseLengthUnit.
                if (!TryParseLengthUnit(unit, out effective))
                    return false;
                hasExplicitUnit = true;
            }
            meters = ToMeters(value, effective);
            return true;
        }

        public static bool TryParseLengthUnit(string text, out CadLengthUnit unit)
        {
            // The text is normalized here too, so accented or upper-case spellings match. A null
            // argument becomes empty and falls to the default case.
            string t = Normalize(text).Trim();
            switch (t)
            {
                case "mm": case "millimeter": case "millimeters": case "milimetro": case "milimetros":
                    unit = CadLengthUnit.Millimeter;
                    return true;
                case "cm": case "centimeter": case "centimeters": case "centimetro": case "centimetros":
                    unit = CadLengthUnit.Centimeter;
                    return true;
                case "m": case "meter": case "meters": case "metro": case "metros":
                    unit = CadLengthUnit.Meter;
                    return true;
                case "in": case "inch": case "inches": case "pulgada": case "pulgadas": case "\"":
                    unit = CadLengthUnit.Inch;
                    return true;
                case "ft": case "foot": case "feet": case "pie": case "pies": case "'":
                    unit = CadLengthUnit.Foot;
                    return true;
                // The combined feet-inches names are accepted only here; TryParseLength's patterns
                // have no such suffix. They match the "ft-in" that UnitSuffix returns for
                // FootInch.
                case "ft-in": case "feet-inches": case "pies-pulgadas":
                    unit = CadLengthUnit.FootInch;
                    return true;
                case "yd": case "yard": case "yards": case "yarda": case "yardas":
                    unit = CadLengthUnit.Yard;
                    return true;
                case "um": case "micron": case "microns": case "micrometer": case "micrometers":
                case "micrometro": case "micrometros":
                    unit = CadLengthUnit.Micron;
                    return true;
                case "nm": case "nanometer": case "nanometers": case "nanometro": case "nanometros":
                    unit = CadLengthUnit.Nanometer;
                    return true;
                case "mil": case "thou": case "thousandth": case "thousandths":
                    unit = CadLengthUnit.Mil;
                    return true;
                default:
                    // The out value must be assigned, so a failure also reports Millimeter;
                    // callers go by the return value.
                    unit = CadLengthUnit.Millimeter;
                    return false;
            }
        }

        private static bool TryParseScalar(string text, out double value)
        {
            value = 0;
            // A comma becomes a decimal point, so "2,5" reads as 2.5; a comma is never treated as
            // a thousands separator.
            string compact = (text ?? "").Trim().Replace(',', '.');
            Match mixed = Regex.Match(compact,
                @"^(?<whole>[-+]?\d+)\s*[- ]\s*(?<numerator>\d+)\s*/\s*(?<denominator>\d+)$",
                RegexOptions.CultureInvariant);
            if (mixed.Success)
            {
                double whole;
                double numerator;
                double denominator;
                // A zero denominator makes the parse fail instead of producing infinity.
                if (!double.TryParse(mixed.Groups["whole"].Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out whole) ||
                    !double.TryParse(mixed.Groups["numerator"].Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out numerator) ||
                    !double.TryParse(mixed.Groups["denominator"].Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out denominator) ||
                    denominator == 0)
                    return false;
                // The fraction takes the sign of the whole part: "-1 1/2" is -1 - 0.5 = -1.5, not
                // -0.5.
                value = whole < 0 ? whole - (numerator / denominator) : whole + (numerator / denominator);
                return true;
            }

            Match fraction = Regex.Match(compact,
                @"^(?<numerator>[-+]?\d+)\s*/\s*(?<denominator>\d+)$",
                RegexOptions.CultureInvariant);
            if (fraction.Success)
            {
                double numerator;
                double denominator;
                if (!double.TryParse(fraction.Groups["numerator"].Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out numerator) ||
                    !double.TryParse(fraction.Groups["denominator"].Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out denominator) ||
                    denominator == 0)
                    return false;
                // A plain fraction carries its own sign: "3/4" is 0.75 and "-3/4" is -0.75.
                value = numerator / denominator;
                return true;
            }

            // Anything else is read as a decimal number. NumberStyles.Float also admits leading
            // and trailing spaces, a sign and an exponent such as "1e-3".
            return double.TryParse(compact, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value);
        }

        // Normaliza texto: caracteres inteligentes -> ASCII, quita tildes, minusculas.
        private static string Normalize(string text)
        {
            string t = (text ?? "").Trim().ToLowerInvariant()
                .Replace('′', '\'').Replace('’', '\'')
                .Replace('″', '"').Replace('”', '"')
                .Replace("µ", "u");
            // Decomposition splits accented letters into a base letter plus combining marks, which
            // the loop drops, so "milímetros" becomes "milimetros". The result is then recomposed.
            string decomposed = t.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        public static string UnitSuffix(CadLengthUnit unit)
        {
            switch (unit)
            {
                case CadLengthUnit.Centimeter: return "cm";
                case CadLengthUnit.Meter: return "m";
                case CadLengthUnit.Inch: return "in";
                case CadLengthUnit.Foot: return "ft";
                case CadLengthUnit.FootInch: return "ft-in";
                case CadLengthUnit.Yard: return "yd";
                case CadLengthUnit.Micron: return "um";
                case CadLengthUnit.Nanometer: return "nm";
                case CadLengthUnit.Mil: return "mil";
                // Millimeter and any unlisted unit fall to "mm".
                default: return "mm";
            }
        }
    }

    /// <summary>
    /// Resultado de una verificacion CAD.
    /// </summary>
    internal sealed class CadVerificationResult
    {
        /// <summary>
        /// Success is set on its own; nothing here ties it to Errors being empty.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// Both lists start empty instead of null, so messages can be added without creating them
        /// first.
        /// </summary>
        public System.Collections.Generic.List<string> Errors { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Warnings { get; set; } = new System.Collections.Generic.List<string>();
        public string Summary { get; set; }
    }
}
