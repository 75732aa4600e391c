/*
 * Turns a thread request into a resolved specification, with all lengths held in metres. The
 * request can be a designation such as M20, 1/4-20 UNC, G 1/4 or Tr20x4, or explicit diameter and
 * pitch. TryResolve normalizes the designation and tries the patterns in a fixed order, filling
 * missing pitches from the static size tables. Positive explicit request values then override what
 * was parsed. It then picks a profile from the standard unless one is named, derives hand, starts,
 * lead and taper, and calls BuildGeometry for the tooth shape. Each rejection returns false with a
 * message in error and a null specification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GarsaLor
{
    /// <summary>
    /// Caller input: numeric members at zero or below count as not given, and Diameter and Pitch
    /// are taken as metres because they directly replace the metre values parsed from designations.
    /// </summary>
    internal sealed class ThreadSpecificationRequest
    {
        public string Designation { get; set; }
        public string Standard { get; set; }
        public string Profile { get; set; }
        public double Diameter { get; set; }
        public double Pitch { get; set; }
        /// <summary>
        /// Used only when Pitch is not positive, and converted to a pitch as 0.0254 /
        /// ThreadsPerInch.
        /// </summary>
        public double ThreadsPerInch { get; set; }
        public string Gender { get; set; }
        public string Hand { get; set; }
        /// <summary>
        /// Values below 1 are raised to 1.
        /// </summary>
        public int Starts { get; set; }
        public string ToleranceClass { get; set; }
        /// <summary>
        /// Both flank angles are read only for the Buttress profile; zero or negative values fall
        /// back to 3 degrees load and 30 degrees clearance.
        /// </summary>
        public double LoadFlankAngleDegrees { get; set; }
        public double ClearanceFlankAngleDegrees { get; set; }
    }

    /// <summary>
    /// Basic tooth shape produced by BuildGeometry; lengths share the pitch's unit and flank angles
    /// are measured from the normal to the axis.
    /// </summary>
    internal sealed class ThreadProfileGeometry
    {
        public string Name;
        public double IncludedAngleDegrees;
        public double LoadFlankAngleDegrees;
        public double ClearanceFlankAngleDegrees;
        /// <summary>
        /// Pitch divided by the sum of the flank tangents; zero for the square profile, whose
        /// tangents sum to zero.
        /// </summary>
        public double FundamentalTriangleHeight;
        public double RadialDepth;
        /// <summary>
        /// Zero when the profile is rounded, though the flat still drives the depth and the cut
        /// widths.
        /// </summary>
        public double CrestFlatWidth;
        public double RootFlatWidth;
        /// <summary>
        /// Pitch minus the crest flat; the next field is the root flat.
        /// </summary>
        public double CutOuterAxialWidth;
        public double CutRootAxialWidth;
        public double CrestRadius;
        public double RootRadius;
        public bool UsesRoundedCrest;
        public bool UsesRoundedRoot;
        public bool IsBasicStandardProfile;
        public string Fidelity;
    }

    /// <summary>
    /// Resolved output of TryResolve; NominalDiameter, Pitch and Lead are in metres.
    /// </summary>
    internal sealed class ThreadSpecification
    {
        public string Designation;
        public string Callout;
        public ThreadStandardFamily Standard;
        public ThreadProfileFamily Profile;
        public ThreadGender Gender;
        public ThreadHand Hand;
        public double NominalDiameter;
        public double Pitch;
        /// <summary>
        /// Positive after resolution: the tabulated or given count, or 0.0254 / Pitch when only a
        /// pitch was known, e.g. 10.16 for a 2.5 mm pitch.
        /// </summary>
        public double ThreadsPerInch;
        public int Starts;
        /// <summary>
        /// Pitch times Starts, so a two-start Tr20x4 advances 8 mm per turn.
        /// </summary>
        public double Lead;
        public bool IsTapered;
        /// <summary>
        /// 1/16 for NPT and BSPT standards, zero otherwise.
        /// </summary>
        public double TaperOnDiameter;
        public string ToleranceClass;
        public bool PitchWasExplicit;
        public bool DiameterWasExplicit;
        public bool ManufacturingToleranceResolved;
        public string StandardReference;
        /// <summary>
        /// "explicit" when the designation was empty, otherwise "designation" even if explicit
        /// values overrode the parsed ones.
        /// </summary>
        public string ResolutionSource;
        public ThreadProfileGeometry Geometry;
    }

    /// <summary>
    /// Resolves a thread request (designation and/or explicit values) against the usual standards'
    /// size tables and builds the basic profile of the tooth.
    /// </summary>
    internal static class ThreadStandardCatalog
    {
        /// <summary>
        /// Metres per inch; lengths are kept in metres, so millimetre values from designations are
        /// divided by 1000 and inch sizes multiplied by this.
        /// </summary>
        const double Inch = 0.0254;

        // ISO 261 coarse pitches, nominal diameter in mm -> pitch in mm.
        static readonly Dictionary<double, double> MetricCoarse = new Dictionary<double, double>
        {
            { 1, 0.25 }, { 1.2, 0.25 }, { 1.6, 0.35 }, { 2, 0.4 }, { 2.5, 0.45 }, { 3, 0.5 }, { 4, 0.7 }, { 5, 0.8 },
            { 6, 1 }, { 8, 1.25 }, { 10, 1.5 }, { 12, 1.75 }, { 14, 2 }, { 16, 2 }, { 18, 2.5 }, { 20, 2.5 },
            { 22, 2.5 }, { 24, 3 }, { 27, 3 }, { 30, 3.5 }, { 33, 3.5 }, { 36, 4 }, { 42, 4.5 }, { 48, 5 }, { 56, 5.5 }, { 64, 6 }
        };

        // Threads per inch by nominal size in inches.
        static readonly Dictionary<ThreadStandardFamily, Dictionary<double, double>> InchTpi = new Dictionary<ThreadStandardFamily, Dictionary<double, double>>
        {
            { ThreadStandardFamily.UnifiedCoarse, new Dictionary<double, double> { { 0.25, 20 }, { 0.3125, 18 }, { 0.375, 16 }, { 0.4375, 14 }, { 0.5, 13 }, { 0.5625, 12 }, { 0.625, 11 }, { 0.75, 10 }, { 0.875, 9 }, { 1, 8 } } },
            { ThreadStandardFamily.UnifiedFine, new Dictionary<double, double> { { 0.25, 28 }, { 0.3125, 24 }, { 0.375, 24 }, { 0.4375, 20 }, { 0.5, 20 }, { 0.5625, 18 }, { 0.625, 18 }, { 0.75, 16 }, { 0.875, 14 }, { 1, 12 } } },
            { ThreadStandardFamily.UnifiedExtraFine, new Dictionary<double, double> { { 0.25, 32 }, { 0.3125, 32 }, { 0.375, 32 }, { 0.5, 28 }, { 0.625, 24 }, { 0.75, 20 }, { 1, 20 } } },
            { ThreadStandardFamily.BritishStandardWhitworth, new Dictionary<double, double> { { 0.25, 20 }, { 0.3125, 18 }, { 0.375, 16 }, { 0.5, 12 }, { 0.625, 11 }, { 0.75, 10 }, { 1, 8 } } },
            { ThreadStandardFamily.BritishStandardFine, new Dictionary<double, double> { { 0.25, 26 }, { 0.3125, 22 }, { 0.375, 20 }, { 0.5, 16 }, { 0.625, 14 }, { 0.75, 12 }, { 1, 10 } } },
        };

        // Pipe threads: nominal size in inches -> (major diameter in mm, threads per inch).
        static readonly Dictionary<double, double[]> BritishPipe = new Dictionary<double, double[]>
        {
            { 0.125, new[] { 9.728, 28 } }, { 0.25, new[] { 13.157, 19 } }, { 0.375, new[] { 16.662, 19 } },
            { 0.5, new[] { 20.955, 14 } }, { 0.75, new[] { 26.441, 14 } }, { 1, new[] { 33.249, 11 } }
        };
        /// <summary>
        /// Same layout as BritishPipe and used only for NPT; the tpi column can be fractional, as
        /// 11.5 for size 1.
        /// </summary>
        static readonly Dictionary<double, double[]> NationalPipe = new Dictionary<double, double[]>
        {
            { 0.125, new[] { 10.287, 27 } }, { 0.25, new[] { 13.716, 18 } }, { 0.375, new[] { 17.145, 18 } },
            { 0.5, new[] { 21.336, 14 } }, { 0.75, new[] { 26.67, 14 } }, { 1, new[] { 33.401, 11.5 } }
        };

        /// <summary>
        /// Designation patterns are tried first and explicit request values override afterwards, so
        /// "M20" with Pitch 0.0015 yields a 1.5 mm pitch on a 20 mm diameter.
        /// </summary>
        public static bool TryResolve(ThreadSpecificationRequest request, out ThreadSpecification specification, out string error)
        {
            specification = null;
            error = null;
            if (request == null) { error = "Falta la especificacion de la rosca."; return false; }
            string designation = (request.Designation ?? "").Trim();
            // Uppercasing and mapping comma to dot and the multiplication sign to X lets "m20×2,5"
            // match the same patterns as "M20X2.5".
            string text = designation.ToUpperInvariant().Replace(",", ".").Replace("×", "X");
            ThreadStandardFamily standard;
            // A standard named in the request survives only when no pattern below matches; any
            // matched pattern replaces it.
            bool known = TryParseStandard(request.Standard, out standard);
            double diameter = 0, pitch = 0, tpi = 0;
            string source = "designation";
            Match m;

            // The patterns are not anchored at the end, so suffixes such as " LH" still match and
            // are read later for the hand.
            if ((m = Regex.Match(text, @"^TR\s*(\d+(?:\.\d+)?)\s*X\s*(\d+(?:\.\d+)?)")).Success)
            {
                standard = ThreadStandardFamily.IsoMetricTrapezoidal; known = true;
                diameter = Num(m.Groups[1].Value) / 1000; pitch = Num(m.Groups[2].Value) / 1000;
            }
            else if ((m = Regex.Match(text, @"^M\s*(\d+(?:\.\d+)?)(?:\s*X\s*(\d+(?:\.\d+)?))?")).Success)
            {
                // Without an "x" part the pitch comes from the ISO 261 table: M20 gives 20 and
                // 2.5, stored as 0.02 and 0.0025 m.
                standard = ThreadStandardFamily.IsoMetric; known = true;
                double d = Num(m.Groups[1].Value), p;
                if (m.Groups[2].Success) p = Num(m.Groups[2].Value);
                else if (!MetricCoarse.TryGetValue(d, out p)) { error = "M" + d.ToString(CultureInfo.InvariantCulture) + " no tiene paso grueso ISO 261 tabulado: indica el paso (por ejemplo M" + d.ToString(CultureInfo.InvariantCulture) + "x1.5)."; return false; }
                diameter = d / 1000; pitch = p / 1000;
            }
            else if ((m = Regex.Match(text, @"^(G|R|RP|RC)\s*(\d+(?:/\d+)?(?:\.\d+)?)$")).Success
                  || (m = Regex.Match(text, @"^()(\d+(?:/\d+)?(?:\.\d+)?)\s*(NPT|BSPP|BSPT)$")).Success)
            {
                // The second pipe pattern has an empty first group, so its kind sits in group 3
                // while the size is group 2 in both patterns.
                string kind = m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : m.Groups[3].Value;
                // NPT maps to the national taper, G and BSPP to British parallel, and every other
                // matched kind to British taper.
                standard = kind == "NPT" ? ThreadStandardFamily.NationalPipeTaper
                    : kind == "G" || kind == "BSPP" ? ThreadStandardFamily.BritishStandardPipeParallel : ThreadStandardFamily.BritishStandardPipeTaper;
                known = true;
                double[] row;
                var table = standard == ThreadStandardFamily.NationalPipeTaper ? NationalPipe : BritishPipe;
                // Sizes must match a table key exactly, e.g. "1/4 NPT" gives Inches 0.25 and the
                // row 13.716 mm, 18 tpi, so the diameter is 0.013716 m.
                if (!table.TryGetValue(Inches(m.Groups[2].Value), out row)) { error = "Tamano de rosca de tuberia no tabulado: " + designation; return false; }
                diameter = row[0] / 1000; tpi = row[1];
            }
            else if ((m = Regex.Match(text, @"^#?(\d+(?:/\d+)?(?:\.\d+)?)(?:\s*-\s*(\d+(?:\.\d+)?))?\s*(UNC|UNF|UNEF|BSW|BSF|ACME)\b")).Success)
            {
                // The tpi is kept as a count here and converted to a pitch only after the
                // overrides below.
                string kind = m.Groups[3].Value;
                standard = kind == "UNC" ? ThreadStandardFamily.UnifiedCoarse : kind == "UNF" ? ThreadStandardFamily.UnifiedFine
                    : kind == "UNEF" ? ThreadStandardFamily.UnifiedExtraFine : kind == "BSW" ? ThreadStandardFamily.BritishStandardWhitworth
                    : kind == "BSF" ? ThreadStandardFamily.BritishStandardFine : ThreadStandardFamily.Acme;
                known = true;
                // "1/4-20 UNC" gives size 0.25, diameter 0.00635 m and tpi 20; without "-20" the
                // tpi is looked up per family, and Acme has no table, so it needs an explicit
                // count.
                double size = Inches(m.Groups[1].Value);
                diameter = size * Inch;
                Dictionary<double, double> tpiTable;
                if (m.Groups[2].Success) tpi = Num(m.Groups[2].Value);
                else if (!InchTpi.TryGetValue(standard, out tpiTable) || !tpiTable.TryGetValue(size, out tpi))
                { error = "No hay TPI tabulado para " + designation + ": indica los hilos por pulgada (por ejemplo 1/4-20 UNC)."; return false; }
            }
            else if (designation.Length > 0 && (request.Diameter <= 0 || (request.Pitch <= 0 && request.ThreadsPerInch <= 0)))
            {
                // Reached only when a non-empty designation matched nothing and the explicit
                // values can't stand in for it; with a positive diameter and a positive pitch or
                // tpi, an unmatched designation is accepted and its text kept.
                error = "No se reconoce la designacion de rosca '" + designation + "'. Usa M20x2.5, 1/4-20 UNC, 1/4 BSW, G 1/4, 1/4 NPT o Tr20x4, o da diameter y pitch.";
                return false;
            }

            // Explicit values win over parsed ones.
            bool diameterExplicit = request.Diameter > 0, pitchExplicit = request.Pitch > 0 || request.ThreadsPerInch > 0;
            if (diameterExplicit) diameter = request.Diameter;
            // Zeroing tpi makes an explicit pitch beat both a parsed and a requested tpi, so
            // ThreadsPerInch is later derived from the pitch.
            if (request.Pitch > 0) { pitch = request.Pitch; tpi = 0; }
            else if (request.ThreadsPerInch > 0) tpi = request.ThreadsPerInch;
            // Converts any tpi, parsed or requested: 20 tpi gives 0.0254 / 20 = 0.00127 m.
            if (tpi > 0 && request.Pitch <= 0) pitch = Inch / tpi;
            if (designation.Length == 0) source = "explicit";
            if (diameter <= 0 || pitch <= 0)
            {
                error = "La rosca necesita una designacion reconocible o diameter y pitch (o tpi) positivos.";
                return false;
            }
            // With no recognized standard and no matched pattern the thread becomes Custom, which
            // marks the geometry as non-basic and gives a "D..xP.." callout.
            if (!known) standard = ThreadStandardFamily.Custom;

            // An explicit profile overrides the standard's default; the blank check must come
            // first because TryParseProfile trims without a null check.
            ThreadProfileFamily profile = DefaultProfile(standard);
            if (!string.IsNullOrWhiteSpace(request.Profile) && !TryParseProfile(request.Profile, out profile))
            {
                error = "Perfil de rosca desconocido: " + request.Profile;
                return false;
            }

            string gender = (request.Gender ?? "").Trim().ToLowerInvariant();
            string hand = (request.Hand ?? "").Trim().ToLowerInvariant();
            // Left hand comes from the Hand field or from a designation ending in " LH" or "-LH";
            // anything else is right hand.
            bool left = hand == "left" || hand == "lh" || hand == "izquierda" || text.EndsWith(" LH") || text.EndsWith("-LH");
            int starts = Math.Max(1, request.Starts);
            bool tapered = standard == ThreadStandardFamily.NationalPipeTaper || standard == ThreadStandardFamily.BritishStandardPipeTaper;

            // Designation keeps the caller's text when given, while Callout is rebuilt from the
            // resolved values: "m20" yields "M20x2.5", plus " (2 entradas)" for two starts and "
            // LH" for left hand.
            specification = new ThreadSpecification
            {
                Designation = designation.Length > 0 ? designation : Callout(standard, diameter, pitch, tpi),
                Callout = Callout(standard, diameter, pitch, tpi) + (starts > 1 ? " (" + starts + " entradas)" : "") + (left ? " LH" : ""),
                Standard = standard,
                Profile = profile,
                Gender = gender == "internal" || gender == "interior" || gender == "hembra" ? ThreadGender.Internal : ThreadGender.External,
                Hand = left ? ThreadHand.Left : ThreadHand.Right,
                NominalDiameter = diameter,
                Pitch = pitch,
                ThreadsPerInch = tpi > 0 ? tpi : Inch / pitch,
                Starts = starts,
                Lead = pitch * starts,
                IsTapered = tapered,
                TaperOnDiameter = tapered ? 1d / 16d : 0d,
                ToleranceClass = request.ToleranceClass ?? "",
                PitchWasExplicit = pitchExplicit,
                DiameterWasExplicit = diameterExplicit,
                ManufacturingToleranceResolved = !string.IsNullOrWhiteSpace(request.ToleranceClass),
                StandardReference = Reference(standard),
                ResolutionSource = source,
                Geometry = BuildGeometry(profile, pitch, request, standard != ThreadStandardFamily.Custom)
            };
            return true;
        }

        /// <summary>
        /// Chooses flank angles and crest and root flats per profile, then derives height and depth
        /// from them; basic only sets the flags.
        /// </summary>
        static ThreadProfileGeometry BuildGeometry(ThreadProfileFamily profile, double p, ThreadSpecificationRequest request, bool basic)
        {
            // Flank angles from the axis normal and crest/root flats as fractions of the pitch;
            // the depth follows from them: (P - crest - root) / (tan load + tan clearance).
            double load, clearance, crest, root, radius = 0;
            switch (profile)
            {
                // Whitworth: tan 27.5 taken twice is 1.0412, so H = 0.9605P and depth = (P - P/3)
                // / 1.0412 = 0.6403P; the radius makes the profile rounded.
                case ThreadProfileFamily.Whitworth55Rounded: load = clearance = 27.5; crest = root = p / 6; radius = 0.137329 * p; break;
                case ThreadProfileFamily.Trapezoidal30: load = clearance = 15; crest = root = 0.366 * p; break;
                case ThreadProfileFamily.Acme29: load = clearance = 14.5; crest = root = 0.3707 * p; break;
                // Square flanks have a tangent sum of zero, so the height falls back to 0 and the
                // depth to half the pitch.
                case ThreadProfileFamily.Square: load = clearance = 0; crest = root = 0.5 * p; break;
                case ThreadProfileFamily.Buttress:
                    // Buttress is the only profile that reads the request's angles.
                    load = request.LoadFlankAngleDegrees > 0 ? request.LoadFlankAngleDegrees : 3;
                    clearance = request.ClearanceFlankAngleDegrees > 0 ? request.ClearanceFlankAngleDegrees : 30;
                    crest = root = 0.227 * p; break;
                case ThreadProfileFamily.Round: load = clearance = 15; crest = root = 0.366 * p; radius = 0.238 * p; break;
                // The 60-degree triangular form with crest P/8 and root P/4 gives tanSum = 2 tan
                // 30 = 1.1547, so H = 0.866P and depth = 0.625P / 1.1547 = 0.5413P.
                default: load = clearance = 30; crest = p / 8; root = p / 4; break;
            }
            double tanSum = Math.Tan(load * Math.PI / 180) + Math.Tan(clearance * Math.PI / 180);
            // The rounded profiles, Whitworth and Round, report zero flat widths but keep crest
            // and root in the depth and cut widths.
            bool rounded = radius > 0;
            return new ThreadProfileGeometry
            {
                Name = profile.ToString(),
                IncludedAngleDegrees = load + clearance,
                LoadFlankAngleDegrees = load,
                ClearanceFlankAngleDegrees = clearance,
                FundamentalTriangleHeight = tanSum > 0 ? p / tanSum : 0,
                RadialDepth = tanSum > 0 ? (p - crest - root) / tanSum : 0.5 * p,
                CrestFlatWidth = rounded ? 0 : crest,
                RootFlatWidth = rounded ? 0 : root,
                CutOuterAxialWidth = p - crest,
                CutRootAxialWidth = root,
                CrestRadius = radius,
                RootRadius = radius,
                UsesRoundedCrest = rounded,
                UsesRoundedRoot = rounded,
                IsBasicStandardProfile = basic,
                Fidelity = basic ? "basic_standard_profile" : "nominal_custom_profile"
            };
        }

        /// <summary>
        /// Unlisted standards, including metric, Unified, NPT and Custom, fall back to the
        /// 60-degree triangular profile.
        /// </summary>
        static ThreadProfileFamily DefaultProfile(ThreadStandardFamily s)
        {
            switch (s)
            {
                case ThreadStandardFamily.BritishStandardWhitworth:
                case ThreadStandardFamily.BritishStandardFine:
                case ThreadStandardFamily.BritishStandardPipeParallel:
                case ThreadStandardFamily.BritishStandardPipeTaper: return ThreadProfileFamily.Whitworth55Rounded;
                case ThreadStandardFamily.IsoMetricTrapezoidal: return ThreadProfileFamily.Trapezoidal30;
                case ThreadStandardFamily.Acme: return ThreadProfileFamily.Acme29;
                case ThreadStandardFamily.Square: return ThreadProfileFamily.Square;
                case ThreadStandardFamily.Buttress: return ThreadProfileFamily.Buttress;
                case ThreadStandardFamily.Round: return ThreadProfileFamily.Round;
                default: return ThreadProfileFamily.Triangular60;
            }
        }

        static bool TryParseStandard(string value, out ThreadStandardFamily standard)
        {
            // The position in names sets the enum value as index + 1, so this order must follow
            // ThreadStandardFamily's declaration; an unknown or null value gives Custom and false.
            string[] names = { "iso_metric", "unc", "unf", "unef", "bsw", "bsf", "bspp", "bspt", "npt", "trapezoidal", "acme", "square", "buttress", "round" };
            int i = Array.IndexOf(names, (value ?? "").Trim().ToLowerInvariant());
            standard = i < 0 ? ThreadStandardFamily.Custom : (ThreadStandardFamily)(i + 1);
            return i >= 0;
        }

        static bool TryParseProfile(string value, out ThreadProfileFamily profile)
        {
            // The index is cast directly to the enum, so this order must match
            // ThreadProfileFamily's declaration; an unknown name returns false with Triangular60.
            string[] names = { "triangular", "whitworth", "trapezoidal", "acme", "square", "buttress", "round" };
            int i = Array.IndexOf(names, value.Trim().ToLowerInvariant());
            profile = i < 0 ? ThreadProfileFamily.Triangular60 : (ThreadProfileFamily)i;
            return i >= 0;
        }

        static string Callout(ThreadStandardFamily s, double d, double p, double tpi)
        {
            // Diameter and pitch are printed in millimetres and the diameter also in inches, up to
            // three decimals, with invariant culture so the separator is always a dot.
            string mm = (d * 1000).ToString("0.###", CultureInfo.InvariantCulture), pmm = (p * 1000).ToString("0.###", CultureInfo.InvariantCulture);
            string inch = (d / Inch).ToString("0.###", CultureInfo.InvariantCulture), t = tpi.ToString("0.#", CultureInfo.InvariantCulture);
            switch (s)
            {
                case ThreadStandardFamily.IsoMetric: return "M" + mm + "x" + pmm;
                case ThreadStandardFamily.IsoMetricTrapezoidal: return "Tr" + mm + "x" + pmm;
                case ThreadStandardFamily.UnifiedCoarse: return inch + "-" + t + " UNC";
                case ThreadStandardFamily.UnifiedFine: return inch + "-" + t + " UNF";
                case ThreadStandardFamily.UnifiedExtraFine: return inch + "-" + t + " UNEF";
                case ThreadStandardFamily.Custom: return "D" + mm + "xP" + pmm;
                // Other families print the enum name, e.g. G 1/4 becomes
                // "BritishStandardPipeParallel 13.157 mm x 19 TPI".
                default: return s + " " + mm + " mm x " + t + " TPI";
            }
        }

        /// <summary>
        /// Standards not listed, such as square, buttress, round and Custom, report "custom".
        /// </summary>
        static string Reference(ThreadStandardFamily s)
        {
            switch (s)
            {
                case ThreadStandardFamily.IsoMetric: return "ISO 68-1 / ISO 261";
                case ThreadStandardFamily.UnifiedCoarse: case ThreadStandardFamily.UnifiedFine: case ThreadStandardFamily.UnifiedExtraFine: return "ASME B1.1";
                case ThreadStandardFamily.BritishStandardWhitworth: case ThreadStandardFamily.BritishStandardFine: return "BS 84";
                case ThreadStandardFamily.BritishStandardPipeParallel: return "ISO 228-1";
                case ThreadStandardFamily.BritishStandardPipeTaper: return "ISO 7-1";
                case ThreadStandardFamily.NationalPipeTaper: return "ASME B1.20.1";
                case ThreadStandardFamily.IsoMetricTrapezoidal: return "ISO 2904";
                case ThreadStandardFamily.Acme: return "ASME B1.5";
                default: return "custom";
            }
        }

        /// <summary>
        /// Invariant culture reads only a dot separator, which matches the comma-to-dot
        /// normalization in TryResolve.
        /// </summary>
        static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Accepts a plain number or one fraction: "3/8" gives 0.375, which matches the table keys
        /// exactly because such fractions are exact in binary.
        /// </summary>
        static double Inches(string s)
        {
            int slash = s.IndexOf('/');
            return slash < 0 ? Num(s) : Num(s.Substring(0, slash)) / Num(s.Substring(slash + 1));
        }
    }
}
