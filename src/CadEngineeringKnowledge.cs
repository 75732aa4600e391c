/*
 * Turns a free-text CAD request into engineering guidance and, for spur gears, checks and corrects
 * a generated plan. BuildPlanningContext scores the static reference entries against the request's
 * word stems and appends computed gear data when the request names a spur gear with a tooth count
 * and a module. NormalizeDerivedConstraints writes the derived pitch, outer and root diameters
 * into the plan as standard constraints and overwrites matching tooth polylines with a computed
 * involute outline. TryValidatePlanEngineeringConsistency re-reads the same request and reports
 * every mismatch between the plan and those derived values. The three public methods share no
 * state beyond the read-only entry table; each one parses the request again through
 * TryReadSpurGearSpecification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    /// <summary>
    /// Engineering reference corpus injected into the CAD planning context. Entries marked as always
    /// included are added first; of the rest, only the best-scoring entries for the request are added.
    /// </summary>
    internal static class CadEngineeringKnowledge
    {
        /// <summary>
        /// Ten entries, of which only engineering_fundamentals has AlwaysInclude set. Keywords are
        /// plain space-separated words; they are stemmed with the same Tokens routine as the
        /// request each time Score runs, so a keyword such as "dientes" matches a request word
        /// "dientes" through the shared stem "dient".
        /// </summary>
        private static readonly ReferenceEntry[] Entries = new[]
        {
            new ReferenceEntry
            {
                // Id is printed in square brackets before the guidance and also breaks score ties
                // by ordinal order, so changing an Id can change which entries win when scores are
                // equal.
                Id = "engineering_fundamentals",
                AlwaysInclude = true,
                Keywords = "cad solidworks pieza parte modelo diseno design",
                Guidance = "Razonamiento dimensional: separa entradas explicitas, supuestos inferidos y valores derivados. Toda dimension derivada debe mostrar ecuacion y sustitucion numerica en constraints con source=standard. La API recibe longitudes en metros, pero una magnitud fisica no cambia por la unidad visible del documento. Comprueba envolvente, interfaces, simetria, espesores minimos, colisiones, continuidad de perfiles y que cada requisito tenga una feature real. Un ok de la API solo demuestra que se creo una feature; la aceptacion exige ademas evidencia geometrica y dimensional del resultado solicitado."
            },
            new ReferenceEntry
            {
                Id = "periodic_rotational_geometry",
                Keywords = "circular radial repetido repetida patron pattern dientes alabes radios spokes agujeros ranuras ventilacion rotor rueda wheel",
                Guidance = "Geometria periodica alrededor de un eje: crea una referencia axial estable, modela una sola semilla local y aplica un patron circular de 360 grados con count igual a la cardinalidad solicitada. La semilla no puede contener ya todas las repeticiones. Los agujeros, ranuras y vacios deben ser cortes reales, no lineas de croquis sin consumir."
            },
            new ReferenceEntry
            {
                Id = "spur_gear_geometry",
                Keywords = "engranaje engrane pinon pinion gear spur involuta involute diente dientes teeth modulo module presion pressure",
                Guidance = "Engranaje recto exterior estandar sin desplazamiento: con modulo m y numero de dientes z, diametro primitivo d=m*z, diametro exterior da=m*(z+2), diametro de raiz aproximado df=m*(z-2.5) y diametro base db=d*cos(alpha). Si el usuario no fija alpha, 20 grados puede usarse solo como supuesto inferido y debe declararse. El agujero central es un corte independiente con su diametro explicito. Para geometria exacta usa flancos de involuta; un diente trapezoidal o radial solo es aceptable si el usuario permite una aproximacion. Crea un diente semilla y patron circular count=z, total_angle_degrees=360. No uses la circunferencia pi*d como radio ni como diametro."
            },
            new ReferenceEntry
            {
                Id = "brake_rotor_geometry",
                Keywords = "disco freno rotor brake bicicleta bike ventilado ranuras perforado montaje bolt pcd",
                Guidance = "Rotor de freno: define diametro exterior, espesor, diametro interior o zona de fijacion, agujero central y circulo de pernos antes de detallar ventilacion. El anillo de friccion debe ser una region material continua. Los agujeros de montaje y las ranuras de ventilacion son cortes pasantes reales. Construye una sola ranura o agujero semilla, verifica que quede dentro del anillo y despues aplica el patron circular solicitado."
            },
            new ReferenceEntry
            {
                Id = "wheel_and_rim_geometry",
                Keywords = "llanta rueda wheel rim rin neumatico tyre tire radio radios spoke spokes buje hub pernos lug",
                Guidance = "Rueda o llanta: genera la seccion axial del aro mediante revolucion, conserva espesores y asientos funcionales, y modela el buje como interfaz coaxial. Crea un solo radio o ventana estructural y repitelo con patron circular. Los agujeros de pernos deben usar el PCD explicito y no confundirse con el diametro exterior."
            },
            new ReferenceEntry
            {
                Id = "pulley_geometry",
                Keywords = "polea pulley correa belt canal canales groove grooves garganta chaveta keyway",
                Guidance = "Polea: modela por revolucion una seccion axial que incluya cubo, alma, llanta y canales. El agujero del eje y la chaveta son cortes funcionales independientes. Separa diametro primitivo, exterior y de fondo de canal; no uses uno como sustituto de otro."
            },
            new ReferenceEntry
            {
                Id = "shell_enclosure_geometry",
                Keywords = "carcasa enclosure housing cubierta cover mouse botella bottle pomo tapa cap caja shell hueca ergonomica ergonomic",
                Guidance = "Carcasa o producto hueco: fija planos de simetria y envolvente, construye primero la forma exterior continua mediante loft, revolucion o superficies, y aplica espesor con shell o knit/thicken. Separa tapa y cuerpo solo cuando exista una interfaz real; agrega despues nervios, postes, clips, alojamientos y cortes. Conserva radios y espesores fabricables."
            },
            new ReferenceEntry
            {
                Id = "sheet_metal_engineering",
                Keywords = "chapa sheet metal lamina plancha plegado pliegue bend pestana flange desplegado flat pattern",
                Guidance = "Chapa: usa features nativas de Sheet Metal, un espesor uniforme, radio de pliegue y regla de desplegado coherentes. Modela base flange, pestanas y cortes normales al espesor; verifica que el flat pattern sea valido y que no existan solapes. No sustituyas una pieza de chapa por extrusiones solidas independientes."
            },
            new ReferenceEntry
            {
                Id = "thread_engineering",
                Keywords = "rosca thread threaded iso metrica metric unc unf unef bsw bsf whitworth bsp bspt npt acme trapezoidal cuadrada buttress sierra redonda multientrada izquierda derecha interior exterior",
                Guidance = "Roscas: conserva por separado norma, perfil, diametro nominal, paso o TPI, ajuste, sentido, numero de entradas y condicion exterior/interior. Resuelve primero la especificacion normativa y despues crea la geometria. No conviertas BSW, UNC, BSP o NPT en una rosca metrica. El avance por vuelta es pitch*starts; el sentido izquierdo invierte la helice. La validacion debe medir el paso axial de la helice, no el ancho del croquis de perfil."
            },
            new ReferenceEntry
            {
                Id = "fastener_identity",
                Keywords = "tornillo tornillos perno pernos screw screws bolt bolts allen hexagonal avellanada socket cabeza",
                Guidance = "Elementos de fijacion: conserva la identidad funcional completa del objeto. Un tornillo o perno incluye cabeza, cana, terminacion y rosca salvo que el usuario pida explicitamente una varilla roscada, esparrago, prisionero o elemento sin cabeza. La cabeza debe aportar el accionamiento solicitado o uno normalizado coherente cuando no se especifique. No sustituyas un tornillo completo por un cilindro roscado y no inventes una segunda pieza para completar sus rasgos."
            }
        };

        /// <summary>
        /// Builds the planning text in two parts: the selected guidance entries, one per line, then
        /// a block of computed gear values if the request parses as a spur gear. For example,
        /// "engranaje de 20 dientes modulo 2" yields the stems engranaje, dient and modulo;
        /// spur_gear_geometry matches all three (score 35) and periodic_rotational_geometry matches
        /// only dient (score 10), so both follow the fundamentals entry in that order.
        /// </summary>
        public static string BuildPlanningContext(string request)
        {
            // Request words are stemmed and filtered exactly like keywords, so numbers and words
            // shorter than three characters (such as "de", "20" or "mm") never take part in
            // scoring.
            var requestTokens = Tokens(request);
            // Always-included entries are listed first and never scored, so they lead the output
            // whatever the request says.
            var selected = Entries.Where(entry => entry.AlwaysInclude).ToList();
            // Only entries with a positive score are eligible; higher scores come first, equal
            // scores fall back to ordinal Id order, and at most three scored entries are added.
            selected.AddRange(Entries
                .Where(entry => !entry.AlwaysInclude)
                .Select(entry => new { Entry = entry, Score = Score(entry, requestTokens) })
                .Where(value => value.Score > 0)
                .OrderByDescending(value => value.Score)
                .ThenBy(value => value.Entry.Id, StringComparer.Ordinal)
                .Take(3)
                .Select(value => value.Entry));

            // The header line tells the planning model that the entries are knowledge and not a
            // tool recipe.
            var builder = new StringBuilder();
            builder.AppendLine("REFERENCIAS DE INGENIERIA RECUPERADAS (conocimiento, no receta de herramientas):");
            foreach (var entry in selected.Distinct())
            {
                // Each entry is written as "[id] guidance" on its own line.
                builder.Append('[').Append(entry.Id).Append("] ").AppendLine(entry.Guidance);
            }

            // The gear block is added only when the request holds a gear word, no bevel, helical,
            // worm or crown-gear word, a tooth count of at least three and a positive module.
            SpurGearSpecification gear;
            if (TryReadSpurGearSpecification(request, out gear))
            {
                builder.AppendLine("[resolved_spur_gear_parameters] Calculo determinista para los parametros explicitos:");
                // Each diameter appears twice: in metres through Si (up to nine decimals,
                // invariant culture) and in millimetres through Millimeters. With ModuleMeters
                // 0.002 and z=20 the line reads d=0.04 m (40 mm), da=0.044 m (44 mm) and df=0.035
                // m (35 mm).
                builder.Append("m=").Append(Si(gear.ModuleMeters))
                    .Append(" m; z=").Append(gear.ToothCount.ToString(CultureInfo.InvariantCulture))
                    .Append("; d=m*z=").Append(Si(gear.PitchDiameterMeters)).Append(" m (")
                    .Append(Millimeters(gear.PitchDiameterMeters)).Append(" mm); da=m*(z+2)=")
                    .Append(Si(gear.AddendumDiameterMeters)).Append(" m (")
                    .Append(Millimeters(gear.AddendumDiameterMeters)).Append(" mm); df=m*(z-2.5)=")
                    .Append(Si(gear.RootDiameterMeters)).Append(" m (")
                    .Append(Millimeters(gear.RootDiameterMeters)).AppendLine(" mm).");
                // The 20 degree angle stated here matches the constant inside
                // BuildInvoluteToothProfile, so the text and the listed points agree.
                builder.AppendLine("Angulo de presion inferido: 20 grados. Perfil de involuta discretizado y cerrado en coordenadas SI:");
                // Eight flank segments give nine points per flank. The outline then holds 21
                // points when the root circle lies inside the base circle (z=20: 0.0175 < 0.01879)
                // and 19 points from about z=42 upward, where the root radius exceeds the base
                // radius and no extra radial points are added.
                builder.Append("involute_profile_points_si=")
                    .AppendLine(FormatPointList(BuildInvoluteToothProfile(gear, 8)));
                builder.AppendLine("Los puntos anteriores son datos geometricos calculados, no una receta de herramientas. Conserva da/2 y df/2 en la geometria y ambos flancos completos.");
                // Spells out the additive and subtractive construction rules that
                // ValidateSpurGearFeatureStrategy later checks: an additive seed needs a blank of
                // radius df/2, a subtractive seed a blank of radius da/2.
                builder.AppendLine("Contrato de estrategia: en construccion aditiva el blank cilindrico termina en df/2 y una unica feature local de diente alcanza da/2, es coplanar con el perfil del blank, usa el mismo ancho axial, depende del blank y se fusiona con el. En construccion sustractiva el blank termina en da/2 y la semilla local es un corte de espacio entre dientes. No combines blank exterior da/2 con una semilla aditiva contenida dentro de ese mismo radio.");
            }
            // Trim drops the final line break left by AppendLine.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Mutates the plan in place and does nothing unless the request parses as a spur gear.
        /// After it runs, the three diameter constraints exist with Source "standard" and exact
        /// values, which is what HasConstraint in the validator requires; calling it again only
        /// rewrites the same constraints and polylines.
        /// </summary>
        public static void NormalizeDerivedConstraints(CadTaskPlan plan)
        {
            SpurGearSpecification gear;
            if (plan == null || !TryReadSpurGearSpecification(plan.Request, out gear)) return;
            // Creates the list so UpsertStandardConstraint always has a non-null collection to add
            // to.
            if (plan.Constraints == null) plan.Constraints = new List<CadPlanConstraint>();

            // The alias list includes the canonical name, so an existing "primitive_diameter" is
            // renamed to "pitch_diameter" and a second call finds it again instead of adding a
            // duplicate. The equation text for z=20, m=0.002 reads "d=m*z=0.002*20=0.04m".
            UpsertStandardConstraint(plan.Constraints, new[] { "pitch_diameter", "primitive_diameter", "diametro_primitivo" }, "pitch_diameter", gear.PitchDiameterMeters,
                "d=m*z=" + Si(gear.ModuleMeters) + "*" + gear.ToothCount.ToString(CultureInfo.InvariantCulture) + "=" + Si(gear.PitchDiameterMeters) + "m");
            UpsertStandardConstraint(plan.Constraints, new[] { "outer_diameter", "addendum_diameter", "diametro_exterior" }, "outer_diameter", gear.AddendumDiameterMeters,
                "da=m*(z+2)=" + Si(gear.ModuleMeters) + "*(" + gear.ToothCount.ToString(CultureInfo.InvariantCulture) + "+2)=" + Si(gear.AddendumDiameterMeters) + "m");
            UpsertStandardConstraint(plan.Constraints, new[] { "root_diameter", "dedendum_diameter", "diametro_raiz" }, "root_diameter", gear.RootDiameterMeters,
                "df=m*(z-2.5)=" + Si(gear.ModuleMeters) + "*(" + gear.ToothCount.ToString(CultureInfo.InvariantCulture) + "-2.5)=" + Si(gear.RootDiameterMeters) + "m");
            MaterializeCalculatedInvoluteProfile(plan, gear);
        }


        /// <summary>
        /// Replaces the points of tooth outline polylines with the computed involute outline, but
        /// only when the plan already has a circular pattern step whose count equals the tooth
        /// count. A plan whose pattern count is wrong is left untouched so the validator can still
        /// report it.
        /// </summary>
        private static void MaterializeCalculatedInvoluteProfile(CadTaskPlan plan, SpurGearSpecification gear)
        {
            if (plan == null || gear == null || plan.Steps == null) return;
            // ReadInteger returns 0 for a missing or non-integer count, and 0 never equals a
            // parsed tooth count because parsing requires at least three teeth.
            var pattern = plan.Steps.FirstOrDefault(step => step != null
                && string.Equals(step.PreferredTool, "create_circular_feature_pattern", StringComparison.OrdinalIgnoreCase)
                && ReadInteger(step.Arguments == null ? null : step.Arguments["count"]) == gear.ToothCount);
            if (pattern == null) return;
            var root = gear.RootDiameterMeters / 2.0;
            var outer = gear.AddendumDiameterMeters / 2.0;
            // The tolerance is 0.4% of the outer radius, twice the 0.2% used by
            // HasDiscretizedToothProfile, so a rough hand-made outline is still recognised here.
            // For da=0.044 the outer radius is 0.022 and the tolerance 0.000088.
            var tolerance = Math.Max(1e-7, outer * 0.004);
            foreach (var step in plan.Steps.Where(item => item != null && string.Equals(item.PreferredTool, "create_sketch_polyline", StringComparison.OrdinalIgnoreCase)))
            {
                // Descriptions are stripped of accents and lower-cased so "diente", "dientes",
                // "tooth", "teeth" and "involuta" all match the word-bounded pattern below.
                var text = RemoveDiacritics((step.Description ?? "") + " " + (step.ExpectedOutcome ?? "")).ToLowerInvariant();
                bool tooth = Regex.IsMatch(text, @"\b(diente\w*|tooth|teeth|involut\w*)\b", RegexOptions.CultureInvariant);
                // A step qualifies either by its wording or by having polyline points that reach
                // both the root and the outer radius; either is enough.
                bool spansRadii = PolylineSpansRadii(step.Arguments == null ? null : step.Arguments["points"] as JArray, root, outer, tolerance);
                if (!tooth && !spansRadii) continue;
                var points = new JArray();
                // Every replaced polyline gets the same outline centred on the +x axis, with z
                // fixed at 0, and is marked closed so the last point joins back to the first.
                foreach (var point in BuildInvoluteToothProfile(gear, 8))
                    points.Add(new JArray(point[0], point[1], point[2]));
                if (step.Arguments == null) step.Arguments = new JObject();
                step.Arguments["points"] = points;
                step.Arguments["closed"] = true;
            }
        }

        /// <summary>
        /// Distances are measured from the sketch origin, so a profile drawn around another centre
        /// does not match. Entries that are not arrays, have fewer than two values or hold
        /// non-numeric values are skipped rather than failing the whole check.
        /// </summary>
        private static bool PolylineSpansRadii(JArray points, double root, double outer, double tolerance)
        {
            // Fewer than three points cannot form a closed tooth outline, so such a polyline is
            // never treated as one.
            if (points == null || points.Count < 3) return false;
            var radii = new List<double>();
            foreach (var point in points.OfType<JArray>())
            {
                double x, y;
                if (point.Count < 2 || !TryReadDouble(point[0], out x) || !TryReadDouble(point[1], out y)) continue;
                radii.Add(Math.Sqrt(x * x + y * y));
            }
            return radii.Any(radius => Math.Abs(radius - root) <= tolerance)
                && radii.Any(radius => Math.Abs(radius - outer) <= tolerance);
        }

        /// <summary>
        /// Returns true with an empty failure when there is no plan or the request is not a spur
        /// gear, because then nothing can be derived to check. Otherwise every rule is checked and
        /// all failures are gathered, so the caller sees the full list at once instead of only the
        /// first problem.
        /// </summary>
        public static bool TryValidatePlanEngineeringConsistency(CadTaskPlan plan, out string failure)
        {
            // Set up front so every return path leaves the out value defined.
            failure = "";
            if (plan == null) return true;
            SpurGearSpecification gear;
            if (!TryReadSpurGearSpecification(plan.Request, out gear)) return true;

            var problems = new List<string>();
            // A constraint counts only when one of the alias names matches, its SiValue is within
            // 0.1% of the derived value and its Source is "standard"; a correct number with
            // another source still fails.
            if (!HasConstraint(plan, new[] { "pitch_diameter", "primitive_diameter", "diametro_primitivo" }, gear.PitchDiameterMeters))
                problems.Add("El plan del engranaje no declara el diametro primitivo derivado d=m*z con su valor correcto (" + Millimeters(gear.PitchDiameterMeters) + " mm).");
            if (!HasConstraint(plan, new[] { "outer_diameter", "addendum_diameter", "diametro_exterior" }, gear.AddendumDiameterMeters))
                problems.Add("El plan del engranaje no declara el diametro exterior derivado da=m*(z+2) con su valor correcto (" + Millimeters(gear.AddendumDiameterMeters) + " mm).");
            if (!HasConstraint(plan, new[] { "root_diameter", "dedendum_diameter", "diametro_raiz" }, gear.RootDiameterMeters))
                problems.Add("El plan del engranaje no declara el diametro de raiz derivado df=m*(z-2.5) con su valor correcto (" + Millimeters(gear.RootDiameterMeters) + " mm).");

            // Only the first circular pattern step is checked. If none exists, the count reads as
            // 0 and the mismatch message is added.
            var patternStep = (plan.Steps ?? new List<CadPlanStep>()).FirstOrDefault(step => step != null
                && string.Equals(step.PreferredTool, "create_circular_feature_pattern", StringComparison.OrdinalIgnoreCase));
            var patternCount = ReadInteger(patternStep != null && patternStep.Arguments != null ? patternStep.Arguments["count"] : null);
            if (patternCount != gear.ToothCount)
                problems.Add("El patron de dientes debe usar count=" + gear.ToothCount.ToString(CultureInfo.InvariantCulture) + ", igual al numero explicito de dientes.");
            // Flags any size argument equal to pi times the pitch diameter, since that value is
            // the circumference and not a radial dimension.
            if (ContainsSuspiciousCircumferenceAsSize(plan, gear))
                problems.Add("El plan usa pi*d como radio o diametro del engranaje. La circunferencia no es una dimension radial; usa d=m*z y da=m*(z+2).");
            if (UsesUnapprovedSimplifiedToothProfile(plan))
                problems.Add("El plan sustituye el perfil de involuta por un diente simplificado. Usa flancos de involuta o declara una aproximacion solo cuando el usuario la autorice.");
            if ((plan.Steps ?? new List<CadPlanStep>()).Any(step => step != null && string.Equals(step.PreferredTool, "create_threaded_cylinder", StringComparison.OrdinalIgnoreCase)))
                problems.Add("Un engranaje recto no puede usar create_threaded_cylinder como blank: esa primitiva agrega una rosca helicoidal ajena al dentado. Usa un blank cilindrico liso y construye los dientes con la estrategia radial elegida.");
            // Both the outer and the root radius must appear somewhere in the plan's arguments;
            // either check can be met by a circle, a diameter argument or a polyline point.
            if (!HasRadialGeometryEvidence(plan, gear.AddendumDiameterMeters / 2.0))
                problems.Add("La geometria del engranaje no materializa el radio exterior da/2=" + Millimeters(gear.AddendumDiameterMeters / 2.0) + " mm calculado desde modulo y dientes.");
            if (!HasRadialGeometryEvidence(plan, gear.RootDiameterMeters / 2.0))
                problems.Add("La geometria del engranaje no materializa el radio de raiz df/2=" + Millimeters(gear.RootDiameterMeters / 2.0) + " mm calculado desde modulo y dientes.");
            // When the request allows an approximation, the involute check is skipped entirely.
            if (!RequestAllowsApproximation(plan.Request) && !HasPlausibleInvoluteProfile(plan, gear))
                problems.Add("El perfil del diente no contiene flancos de involuta verificables: usa una spline calculada o una discretizacion suficiente de ambos flancos.");
            // Strategy checks add their messages to the same list, so they are part of the single
            // joined failure string.
            ValidateSpurGearFeatureStrategy(plan, gear, patternStep, problems);

            // Distinct removes repeated messages before they are joined with " | ".
            failure = string.Join(" | ", problems.Distinct());
            return problems.Count == 0;
        }
        /// <summary>
        /// Finds the tooth seed feature behind the circular pattern and the blank it should grow
        /// from, then checks radius, dependency, sketch plane, merge flag and axial width. Whenever
        /// the seed or the blank cannot be identified it returns without adding anything, so those
        /// checks apply only to plans with a clear dependency chain.
        /// </summary>
        private static void ValidateSpurGearFeatureStrategy(CadTaskPlan plan, SpurGearSpecification gear, CadPlanStep pattern, IList<string> problems)
        {
            // Steps without an Id cannot be reached through DependsOn, so they are left out of
            // every lookup below.
            var steps = (plan.Steps ?? new List<CadPlanStep>()).Where(step => step != null && !string.IsNullOrWhiteSpace(step.Id)).ToList();
            if (pattern == null || steps.Count == 0) return;
            // When two steps share an Id, ignoring case, the first one in plan order is the one
            // that dependency lookups resolve to.
            var byId = steps.GroupBy(step => step.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // The selection step feeding the pattern is the first step that selects a feature and
            // on which the pattern depends directly or indirectly; each candidate gets a new
            // visited set so earlier searches do not hide later paths.
            var sourceSelection = steps.FirstOrDefault(step => IsFeatureSelection(step) && DependsTransitivelyOn(pattern, step.Id, byId, new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
            // Walks outward from that selection and takes the nearest solid feature recognised as
            // a tooth seed, by its own wording, its dependencies' wording or a discretized profile
            // among them.
            var sourceFeature = FindNearestDependency(sourceSelection, byId,
                candidate => IsSolidFeatureCandidate(candidate) && IsToothSeedCandidate(candidate, byId, gear));
            if (sourceFeature == null) return;

            // A subtractive seed cuts the gaps between teeth, so the blank must start at the outer
            // radius; an additive seed adds a tooth, so the blank must stop at the root radius.
            // For z=20, m=0.002 that is 0.022 or 0.0175.
            bool subtractive = IsSubtractiveFeature(sourceFeature);
            var sourceIndex = steps.IndexOf(sourceFeature);
            var expectedBlank = subtractive ? gear.AddendumDiameterMeters / 2.0 : gear.RootDiameterMeters / 2.0;
            // Only solid, non-cut features placed before the seed and backed by at least one
            // sketch circle can be the blank. Wording such as "blank", "base", "disco" or "cuerpo
            // raiz" ranks first, and among equals the latest step wins.
            var blank = steps.Take(Math.Max(0, sourceIndex))
                .Where(candidate => IsSolidFeatureCandidate(candidate) && !IsSubtractiveFeature(candidate)
                    && ReadDependencyCircleRadii(candidate, byId).Count > 0)
                .OrderByDescending(HasBlankSemantics)
                .ThenByDescending(candidate => steps.IndexOf(candidate))
                .FirstOrDefault();
            if (blank == null) return;
            var blankRadii = ReadDependencyCircleRadii(blank, byId);
            // The tolerance is 0.2% of the expected radius; for 0.0175 that is 0.000035.
            var tolerance = Math.Max(1e-7, expectedBlank * 0.002);
            if (!blankRadii.Any(radius => Math.Abs(radius - expectedBlank) <= tolerance))
            {
                problems.Add(subtractive
                    ? "La estrategia sustractiva del engranaje debe partir de un blank con radio exterior da/2=" + Millimeters(expectedBlank) + " mm antes de cortar los espacios entre dientes."
                    : "La estrategia aditiva del engranaje debe partir de un cuerpo raiz con radio df/2=" + Millimeters(expectedBlank) + " mm; un blank de da/2 absorbe la semilla del diente y la matriz no agrega geometria.");
            }
            // The seed must reach the blank through its DependsOn chain; being placed later in the
            // list is not enough.
            if (!DependsTransitivelyOn(sourceFeature, blank.Id, byId, new HashSet<string>(StringComparer.OrdinalIgnoreCase)))
                problems.Add("La feature semilla del diente debe depender explicitamente del cuerpo raiz para garantizar el orden de construccion y la union topologica.");
            // Both planes are compared only when both resolve to Top, Front or Right; an unknown
            // or custom plane name skips this check.
            var blankPlane = ReadPrimarySketchPlane(blank, byId);
            var toothPlane = ReadPrimarySketchPlane(sourceFeature, byId);
            if (!string.IsNullOrWhiteSpace(blankPlane) && !string.IsNullOrWhiteSpace(toothPlane) && !string.Equals(blankPlane, toothPlane, StringComparison.OrdinalIgnoreCase))
                problems.Add("El perfil del blank y la semilla del diente usan planos principales ortogonales ('" + blankPlane + "' y '" + toothPlane + "'). Para una extrusion axial coherente deben ser coplanares o paralelos.");
            // Only an explicit merge=false fails; a missing merge argument is accepted.
            if (!subtractive && sourceFeature.Arguments != null && sourceFeature.Arguments.Value<bool?>("merge") == false)
                problems.Add("La feature aditiva del diente debe usar merge=true para unirse al cuerpo raiz antes de crear la matriz.");
            // Axial width is checked only when the request states a face width.
            if (gear.FaceWidthMeters.HasValue)
            {
                ValidateFeatureAxialWidth(blank, gear.FaceWidthMeters.Value, "blank", problems);
                ValidateFeatureAxialWidth(sourceFeature, gear.FaceWidthMeters.Value, "semilla del diente", problems);
            }
        }
        /// <summary>
        /// The three selection tools, compared without regard to case, are the ones treated as the
        /// pattern's feature selection; a null step returns false.
        /// </summary>
        private static bool IsFeatureSelection(CadPlanStep step)
        {
            var tool = step == null ? "" : step.PreferredTool ?? "";
            return string.Equals(tool, "select_last_feature", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tool, "select_by_path", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tool, "select_part_body", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rules out selection, inspection, query, sketch, new-document, axis, rebuild and any
        /// pattern tools first, then accepts any other "create_" tool or a name mentioning extrude,
        /// revolve, sweep or loft. For example create_extrusion passes, while create_sketch_circle
        /// and create_circular_feature_pattern do not.
        /// </summary>
        private static bool IsSolidFeatureCandidate(CadPlanStep step)
        {
            var tool = step == null ? "" : (step.PreferredTool ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(tool) || tool.StartsWith("select_") || tool.StartsWith("inspect_") || tool.StartsWith("get_")
                || tool.StartsWith("list_") || tool.StartsWith("create_sketch_") || tool.StartsWith("create_new_") || tool == "exit_sketch"
                || tool == "insert_axis" || tool == "rebuild_model" || tool.Contains("pattern")) return false;
            return tool.StartsWith("create_") || tool.Contains("extrud") || tool.Contains("revolve") || tool.Contains("sweep") || tool.Contains("loft");
        }

        /// <summary>
        /// Three tests in order: the step's own wording, the wording of any step in its dependency
        /// closure, then a polyline in that closure whose points span the root and outer radii.
        /// </summary>
        private static bool IsToothSeedCandidate(CadPlanStep step, IDictionary<string, CadPlanStep> byId, SpurGearSpecification gear)
        {
            var text = RemoveDiacritics((step.Description ?? "") + " " + (step.ExpectedOutcome ?? "")).ToLowerInvariant();
            if (Regex.IsMatch(text, @"\b(diente\w*|tooth|teeth|involut\w*)\b", RegexOptions.CultureInvariant)) return true;
            // The closure includes the step itself, so its own points also count in the last test.
            var dependencies = DependencyClosure(step, byId).ToList();
            if (dependencies.Any(candidate =>
            {
                var dependencyText = RemoveDiacritics((candidate.Description ?? "") + " " + (candidate.ExpectedOutcome ?? "")).ToLowerInvariant();
                return Regex.IsMatch(dependencyText, @"\b(diente\w*|tooth|teeth|involut\w*)\b", RegexOptions.CultureInvariant);
            })) return true;
            return dependencies.Any(candidate => HasDiscretizedToothProfile(candidate, gear));
        }

        /// <summary>
        /// Recognises a drawn tooth outline by its shape alone: a polyline of at least twelve
        /// points with one point on the root circle and one on the outer circle, each within 0.2%
        /// of the outer radius.
        /// </summary>
        private static bool HasDiscretizedToothProfile(CadPlanStep step, SpurGearSpecification gear)
        {
            if (step == null || gear == null || step.Arguments == null
                || !string.Equals(step.PreferredTool, "create_sketch_polyline", StringComparison.OrdinalIgnoreCase))
                return false;
            var points = step.Arguments["points"] as JArray;
            if (points == null || points.Count < 12) return false;
            var root = gear.RootDiameterMeters / 2.0;
            var outer = gear.AddendumDiameterMeters / 2.0;
            var tolerance = Math.Max(1e-7, outer * 0.002);
            var radii = new List<double>();
            foreach (var item in points.OfType<JArray>())
            {
                double x, y;
                if (item.Count < 2 || !TryReadDouble(item[0], out x) || !TryReadDouble(item[1], out y)) continue;
                radii.Add(Math.Sqrt(x * x + y * y));
            }
            return radii.Any(radius => Math.Abs(radius - root) <= tolerance)
                && radii.Any(radius => Math.Abs(radius - outer) <= tolerance);
        }

        /// <summary>
        /// A feature counts as a cut when its tool name contains "cut" or "cortar", ignoring
        /// accents and case, or when its arguments set isCut to true.
        /// </summary>
        private static bool IsSubtractiveFeature(CadPlanStep step)
        {
            var tool = step == null ? "" : RemoveDiacritics(step.PreferredTool ?? "").ToLowerInvariant();
            return tool.Contains("cut") || tool.Contains("cortar")
                || (step.Arguments != null && step.Arguments.Value<bool?>("isCut") == true);
        }

        /// <summary>
        /// Word-bounded match on the step's own description and expected outcome; this only ranks
        /// blank candidates and never disqualifies one.
        /// </summary>
        private static bool HasBlankSemantics(CadPlanStep step)
        {
            var text = RemoveDiacritics((step.Description ?? "") + " " + (step.ExpectedOutcome ?? "")).ToLowerInvariant();
            return Regex.IsMatch(text, @"\b(blank|base|disco|cuerpo raiz|root body)\b", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Breadth-first search over DependsOn starting from the start step's direct dependencies,
        /// so the start step itself is never tested and the match found is the one with the fewest
        /// hops. The visited set stops cycles, and ids with no matching step are skipped.
        /// </summary>
        private static CadPlanStep FindNearestDependency(CadPlanStep start, IDictionary<string, CadPlanStep> byId, Func<CadPlanStep, bool> predicate)
        {
            if (start == null || byId == null || predicate == null) return null;
            var pending = new Queue<string>(start.DependsOn ?? new List<string>());
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pending.Count > 0)
            {
                var id = pending.Dequeue();
                CadPlanStep candidate;
                if (string.IsNullOrWhiteSpace(id) || !visited.Add(id) || !byId.TryGetValue(id, out candidate)) continue;
                if (predicate(candidate)) return candidate;
                foreach (var next in candidate.DependsOn ?? new List<string>()) pending.Enqueue(next);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that checks each direct dependency id against the target before
        /// recursing. The caller provides the visited set and it is shared across the whole
        /// recursion, so a cycle ends the search instead of looping.
        /// </summary>
        private static bool DependsTransitivelyOn(CadPlanStep step, string dependencyId, IDictionary<string, CadPlanStep> byId, ISet<string> visited)
        {
            if (step == null || string.IsNullOrWhiteSpace(dependencyId)) return false;
            foreach (var id in step.DependsOn ?? new List<string>())
            {
                if (string.Equals(id, dependencyId, StringComparison.OrdinalIgnoreCase)) return true;
                CadPlanStep dependency;
                if (string.IsNullOrWhiteSpace(id) || !visited.Add(id) || byId == null || !byId.TryGetValue(id, out dependency)) continue;
                if (DependsTransitivelyOn(dependency, dependencyId, byId, visited)) return true;
            }
            return false;
        }

        /// <summary>
        /// Lazily yields the start step and everything reachable through DependsOn, each Id once,
        /// in depth-first order. A step with a blank Id is not yielded and its dependencies are not
        /// followed, which includes the start step itself.
        /// </summary>
        private static IEnumerable<CadPlanStep> DependencyClosure(CadPlanStep start, IDictionary<string, CadPlanStep> byId)
        {
            if (start == null) yield break;
            var pending = new Stack<CadPlanStep>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            pending.Push(start);
            while (pending.Count > 0)
            {
                var step = pending.Pop();
                if (step == null || string.IsNullOrWhiteSpace(step.Id) || !visited.Add(step.Id)) continue;
                yield return step;
                foreach (var id in step.DependsOn ?? new List<string>())
                {
                    CadPlanStep dependency;
                    if (byId != null && byId.TryGetValue(id, out dependency)) pending.Push(dependency);
                }
            }
        }

        /// <summary>
        /// Collects every sketch circle radius in the feature's dependency closure, including the
        /// feature itself, so a blank is linked to its circle through any chain of sketch steps.
        /// </summary>
        private static List<double> ReadDependencyCircleRadii(CadPlanStep feature, IDictionary<string, CadPlanStep> byId)
        {
            var radii = new List<double>();
            foreach (var step in DependencyClosure(feature, byId).Where(step => string.Equals(step.PreferredTool, "create_sketch_circle", StringComparison.OrdinalIgnoreCase)))
            {
                double radius;
                if (TryReadCircleRadius(step.Arguments, out radius)) radii.Add(radius);
            }
            return radii;
        }

        /// <summary>
        /// Reads a radius in order of preference: a positive radius, then half a positive diameter,
        /// then the distance from a point on the circle to its centre. For example, pointX=0.02
        /// with no centre or pointY gives 0.02.
        /// </summary>
        private static bool TryReadCircleRadius(JObject arguments, out double radius)
        {
            radius = 0;
            if (arguments == null) return false;
            if (TryReadDouble(arguments["radius"], out radius) && radius > 0) return true;
            double diameter;
            if (TryReadDouble(arguments["diameter"], out diameter) && diameter > 0)
            {
                radius = diameter / 2.0;
                return true;
            }
            // Missing pointY and centre values read as 0, because TryReadDouble sets its output to
            // 0 when it fails; only pointX (or px) is required.
            double px, py, cx = 0, cy = 0;
            if (!TryReadDouble(arguments["pointX"] ?? arguments["px"], out px)) return false;
            TryReadDouble(arguments["pointY"] ?? arguments["py"], out py);
            TryReadDouble(arguments["centerX"] ?? arguments["cx"], out cx);
            TryReadDouble(arguments["centerY"] ?? arguments["cy"], out cy);
            radius = Math.Sqrt(Math.Pow(px - cx, 2) + Math.Pow(py - cy, 2));
            return radius > 0;
        }

        /// <summary>
        /// Adds a message only when a width can be read and differs from the requested face width
        /// by more than 0.2%; a requested 0.01 m allows 0.00002 m either way.
        /// </summary>
        private static void ValidateFeatureAxialWidth(CadPlanStep feature, double expectedWidth, string label, IList<string> problems)
        {
            double width;
            if (feature == null || !TryReadFeatureAxialWidth(feature.Arguments, out width)) return;
            var tolerance = Math.Max(1e-7, expectedWidth * 0.002);
            if (Math.Abs(width - expectedWidth) > tolerance)
                problems.Add("El ancho axial de " + label + " es " + Millimeters(width) + " mm, pero la solicitud exige " + Millimeters(expectedWidth) + " mm.");
        }

        /// <summary>
        /// Takes the first positive value among distance, depth, length and thickness, in that
        /// order, as the feature's axial width.
        /// </summary>
        private static bool TryReadFeatureAxialWidth(JObject arguments, out double width)
        {
            width = 0;
            if (arguments == null) return false;
            foreach (var name in new[] { "distance", "depth", "length", "thickness" })
            {
                if (TryReadDouble(arguments[name], out width) && width > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the nearest create_new_sketch step behind the feature and maps its plane name to
        /// Top, Front or Right. planeName is preferred over plane; "top plane", "planta" or "Plano
        /// Superior" reversed word orders differ, since only the plane word first with an optional
        /// trailing "plane"/"plano" matches, so "front plano" gives Front but "plano frontal" gives
        /// an empty string.
        /// </summary>
        private static string ReadPrimarySketchPlane(CadPlanStep feature, IDictionary<string, CadPlanStep> byId)
        {
            var sketch = FindNearestDependency(feature, byId, candidate => string.Equals(candidate.PreferredTool, "create_new_sketch", StringComparison.OrdinalIgnoreCase));
            var raw = sketch == null || sketch.Arguments == null ? "" : sketch.Arguments.Value<string>("planeName") ?? sketch.Arguments.Value<string>("plane") ?? "";
            var plane = RemoveDiacritics(raw).Trim().ToLowerInvariant();
            if (Regex.IsMatch(plane, @"^(top|superior|planta)( plane| plano)?$")) return "Top";
            if (Regex.IsMatch(plane, @"^(front|frontal|alzado)( plane| plano)?$")) return "Front";
            if (Regex.IsMatch(plane, @"^(right|derecho|lateral)( plane| plano)?$")) return "Right";
            return "";
        }

        /// <summary>
        /// Looks only at the plan's design strategy, reference strategy and assumptions, not at
        /// step descriptions. A profile word within 40 characters of a simplification word matches
        /// in either order, for example "diente trapezoidal" or "simplificado ... perfil"; "radial"
        /// only matches when it comes after the profile word.
        /// </summary>
        private static bool UsesUnapprovedSimplifiedToothProfile(CadTaskPlan plan)
        {
            if (RequestAllowsApproximation(plan == null ? "" : plan.Request)) return false;
            var text = string.Join(" ", new[] { plan == null ? "" : plan.DesignStrategy, plan == null ? "" : plan.ReferenceStrategy,
                plan != null && plan.Assumptions != null ? string.Join(" ", plan.Assumptions) : "" });
            text = RemoveDiacritics(text).ToLowerInvariant();
            return Regex.IsMatch(text, @"\b(perfil|diente|flanco)\w*\b.{0,40}\b(simplific\w*|trapezoid\w*|rectangular\w*|radial\w*)\b|\b(simplific\w*|trapezoid\w*|rectangular\w*)\b.{0,40}\b(perfil|diente|flanco)\w*\b", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Any of these words anywhere in the request, after removing accents, counts as permission
        /// for a simplified tooth.
        /// </summary>
        private static bool RequestAllowsApproximation(string request)
        {
            var text = RemoveDiacritics(request ?? "").ToLowerInvariant();
            return Regex.IsMatch(text, @"\b(aproxim\w*|simplific\w*|conceptual|borrador|draft)\b", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Accepts the first step that shows a real involute: a tooth-worded spline, a polyline of
        /// at least twelve points that is tooth-worded or spans the root and outer radii, or a
        /// tooth-worded sw_api_invoke step whose text also contains "involut".
        /// </summary>
        private static bool HasPlausibleInvoluteProfile(CadTaskPlan plan, SpurGearSpecification gear)
        {
            foreach (var step in plan == null || plan.Steps == null ? Enumerable.Empty<CadPlanStep>() : plan.Steps)
            {
                if (step == null) continue;
                var raw = RemoveDiacritics((step.Description ?? "") + " " + (step.ExpectedOutcome ?? "")).ToLowerInvariant();
                var tooth = Regex.IsMatch(raw, @"\b(diente\w*|tooth|teeth|involut\w*)\b", RegexOptions.CultureInvariant);
                if (tooth && string.Equals(step.PreferredTool, "create_sketch_spline", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(step.PreferredTool, "create_sketch_polyline", StringComparison.OrdinalIgnoreCase) && step.Arguments != null)
                {
                    var points = step.Arguments["points"] as JArray;
                    if ((points != null && points.Count >= 12) && (tooth || HasDiscretizedToothProfile(step, gear))) return true;
                }
                if (tooth && string.Equals(step.PreferredTool, "sw_api_invoke", StringComparison.OrdinalIgnoreCase)
                    && raw.Contains("involut")) return true;
            }
            return false;
        }

        /// <summary>
        /// Scans every step's arguments for a value that places geometry at the expected radius
        /// within 0.2%. It looks at top-level properties whose normalised name contains "radius" or
        /// "diameter" (a diameter of 0.044 matches 0.022), at a point-to-centre distance, and at
        /// each polyline point's distance from the origin.
        /// </summary>
        private static bool HasRadialGeometryEvidence(CadTaskPlan plan, double expectedRadius)
        {
            var tolerance = Math.Max(1e-7, Math.Abs(expectedRadius) * 0.002);
            foreach (var step in plan == null || plan.Steps == null ? Enumerable.Empty<CadPlanStep>() : plan.Steps)
            {
                var arguments = step == null ? null : step.Arguments;
                if (arguments == null) continue;
                // Only direct properties of each step's argument object are inspected; values
                // nested inside other objects are not.
                foreach (var property in arguments.Properties())
                {
                    var normalizedName = NormalizeName(property.Name);
                    double value;
                    if (!TryReadDouble(property.Value, out value)) continue;
                    if (normalizedName.Contains("radius") && Math.Abs(Math.Abs(value) - expectedRadius) <= tolerance) return true;
                    if (normalizedName.Contains("diameter") && Math.Abs(Math.Abs(value) / 2.0 - expectedRadius) <= tolerance) return true;
                }
                double px;
                // Same point-minus-centre rule as TryReadCircleRadius, with missing pointY and
                // centre values read as 0.
                if (TryReadDouble(arguments["pointX"] ?? arguments["px"], out px))
                {
                    double py;
                    double cx = 0, cy = 0;
                    TryReadDouble(arguments["pointY"] ?? arguments["py"], out py);
                    TryReadDouble(arguments["centerX"] ?? arguments["cx"], out cx);
                    TryReadDouble(arguments["centerY"] ?? arguments["cy"], out cy);
                    var distance = Math.Sqrt(Math.Pow(px - cx, 2) + Math.Pow(py - cy, 2));
                    if (Math.Abs(distance - expectedRadius) <= tolerance) return true;
                }
                var points = arguments["points"] as JArray;
                if (points == null) continue;
                foreach (var point in points.OfType<JArray>())
                {
                    double x, y;
                    if (point.Count < 2 || !TryReadDouble(point[0], out x) || !TryReadDouble(point[1], out y)) continue;
                    var radius = Math.Sqrt(x * x + y * y);
                    if (Math.Abs(radius - expectedRadius) <= tolerance) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any conversion error, and any NaN or infinite result, is reported as false so callers
        /// can skip the value.
        /// </summary>
        private static bool TryReadDouble(JToken token, out double value)
        {
            value = 0;
            if (token == null) return false;
            try { value = token.ToObject<double>(); return !double.IsNaN(value) && !double.IsInfinity(value); }
            catch { return false; }
        }

        /// <summary>
        /// Each request stem that also appears among the entry's keyword stems adds 10, and two or
        /// more matches add a bonus of 5: one match scores 10, two score 25 and three score 35. An
        /// empty request scores 0 for every entry.
        /// </summary>
        private static int Score(ReferenceEntry entry, HashSet<string> requestTokens)
        {
            if (entry == null || requestTokens == null || requestTokens.Count == 0) return 0;
            var keywords = Tokens(entry.Keywords);
            int matches = requestTokens.Count(keywords.Contains);
            return matches == 0 ? 0 : (matches * 10) + (matches > 1 ? 5 : 0);
        }

        /// <summary>
        /// After removing accents and lower-casing, splits on anything other than ASCII letters and
        /// digits, stems each run and keeps stems of three or more characters. "Piñón" becomes
        /// "pinon", which matches the keyword of the same spelling.
        /// </summary>
        private static HashSet<string> Tokens(string text)
        {
            var normalized = RemoveDiacritics(text ?? "").ToLowerInvariant();
            return new HashSet<string>(
                Regex.Matches(normalized, "[a-z0-9]+").Cast<Match>().Select(match => Stem(match.Value)).Where(value => value.Length >= 3),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Crude plural stripping: words longer than six characters lose a final "es", and words
        /// longer than five lose a final "s". "dientes" becomes "dient", "tornillos" becomes
        /// "tornillo", "spokes" becomes "spoke" and "gears" stays as it is.
        /// </summary>
        private static string Stem(string token)
        {
            var value = token ?? "";
            if (value.Length > 6 && value.EndsWith("es", StringComparison.Ordinal)) return value.Substring(0, value.Length - 2);
            if (value.Length > 5 && value.EndsWith("s", StringComparison.Ordinal)) return value.Substring(0, value.Length - 1);
            return value;
        }

        /// <summary>
        /// Succeeds only when all four conditions hold: a gear word, no bevel, helical, worm or
        /// crown-gear word, a tooth count of at least three and a positive module. Face width is
        /// optional and is filled in only when it parses to a positive length. For "engranaje de 24
        /// dientes, modulo 1.5" the count is 24 and the module text is "1.5", read with millimetres
        /// as the default unit.
        /// </summary>
        private static bool TryReadSpurGearSpecification(string request, out SpurGearSpecification specification)
        {
            specification = null;
            var text = RemoveDiacritics(request ?? "").ToLowerInvariant();
            var isGear = Regex.IsMatch(text, @"\b(engranaj\w*|engran\w*|pinon\w*|gear\w*)\b", RegexOptions.CultureInvariant);
            var isSpur = !Regex.IsMatch(text, @"\b(conic\w*|bevel\w*|helicoidal\w*|helical\w*|sinfin\w*|worm\w*|corona\w*)\b", RegexOptions.CultureInvariant);
            // Two forms are accepted: a number followed by a tooth word ("24 dientes") or z
            // followed by an optional "=" or "de" ("z=24", "z de 24"); the earliest match in the
            // text wins.
            var toothMatch = Regex.Match(text, @"\b(?<count>\d+)\s*(?:dient\w*|teeth|tooth)\b|\bz\s*(?:=|de)?\s*(?<z>\d+)\b", RegexOptions.CultureInvariant);
            int toothCount;
            // int.TryParse fails on a digit run too long for an int, so such a request is simply
            // not treated as a gear.
            if (!isGear || !isSpur || !toothMatch.Success || !int.TryParse(toothMatch.Groups["count"].Success ? toothMatch.Groups["count"].Value : toothMatch.Groups["z"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out toothCount) || toothCount < 3) return false;
            // The unit after the module number is optional; without one the measurement is passed
            // on with Millimeter as the default unit.
            var moduleMatch = Regex.Match(text, @"\b(?:modulo|module)\s*(?:=|de)?\s*(?<measurement>\d+(?:[\.,]\d+)?\s*(?:(?:mm|cm|m|in|inch|inches|pulgadas?)\b|"")?)", RegexOptions.CultureInvariant);
            double modulus;
            if (!moduleMatch.Success || !CadDimension.TryParseLength(moduleMatch.Groups["measurement"].Value, CadLengthUnit.Millimeter, out modulus) || modulus <= 0) return false;
            specification = new SpurGearSpecification { ToothCount = toothCount, ModuleMeters = modulus };
            var widthMatch = Regex.Match(text, @"\b(?:ancho|width|espesor|thickness)\s*(?:=|de)?\s*(?<measurement>\d+(?:[\.,]\d+)?\s*(?:(?:mm|cm|m|in|inch|inches|pulgadas?)\b|"")?)", RegexOptions.CultureInvariant);
            double width;
            if (widthMatch.Success && CadDimension.TryParseLength(widthMatch.Groups["measurement"].Value, CadLengthUnit.Millimeter, out width) && width > 0)
                specification.FaceWidthMeters = width;
            return true;
        }

        /// <summary>
        /// The three diameters are computed on every read from ModuleMeters and ToothCount, so they
        /// always stay consistent with the two stored values. The root diameter is clamped at zero.
        /// </summary>
        private sealed class SpurGearSpecification
        {
            public int ToothCount { get; set; }
            public double ModuleMeters { get; set; }
            public double? FaceWidthMeters { get; set; }
            public double PitchDiameterMeters { get { return ModuleMeters * ToothCount; } }
            public double AddendumDiameterMeters { get { return ModuleMeters * (ToothCount + 2); } }
            public double RootDiameterMeters { get { return Math.Max(0, ModuleMeters * (ToothCount - 2.5)); } }
        }

        /// <summary>
        /// Overwrites the first constraint whose normalised name matches any alias, or appends a
        /// new one when none does. Name, value, equation text, Source "standard" and
        /// UsesDocumentUnit=false are always reset, so an earlier wrong value is replaced. The
        /// constraints list must not be null.
        /// </summary>
        private static void UpsertStandardConstraint(IList<CadPlanConstraint> constraints, IEnumerable<string> aliases, string canonicalName, double siValue, string equation)
        {
            var accepted = new HashSet<string>((aliases ?? Enumerable.Empty<string>()).Select(NormalizeName), StringComparer.OrdinalIgnoreCase);
            var constraint = constraints.FirstOrDefault(item => item != null && accepted.Contains(NormalizeName(item.Name)));
            if (constraint == null)
            {
                constraint = new CadPlanConstraint();
                constraints.Add(constraint);
            }
            constraint.Name = canonicalName;
            constraint.SiValue = siValue;
            constraint.TextValue = equation;
            constraint.Source = "standard";
            constraint.UsesDocumentUnit = false;
        }

        /// <summary>
        /// Builds one closed tooth outline in the XY plane, centred on the +x axis, with a fixed 20
        /// degree pressure angle. Flank points run from the root (or base) circle out to the tip,
        /// then a tip point on the axis, then the mirrored flank back down.
        /// </summary>
        private static List<double[]> BuildInvoluteToothProfile(SpurGearSpecification gear, int flankSegments)
        {
            const double pressureAngle = 20 * Math.PI / 180.0;
            var pitchRadius = gear.PitchDiameterMeters / 2.0;
            var addendumRadius = gear.AddendumDiameterMeters / 2.0;
            var rootRadius = gear.RootDiameterMeters / 2.0;
            // Base radius rb = r·cos(20°); for r=0.02 this is about 0.018794.
            var baseRadius = pitchRadius * Math.Cos(pressureAngle);
            // An involute point at parameter t lies at radius rb·sqrt(1+t²), so sqrt(R²/rb²−1) is
            // the parameter that reaches radius R. At the pitch circle this equals tan α, and tan
            // α − atan(tan α) is the involute function inv α (about 0.01490 for 20°). Max(0, …)
            // keeps rounding from producing a negative square root.
            var pitchPressure = Math.Sqrt(Math.Max(0, (pitchRadius * pitchRadius) / (baseRadius * baseRadius) - 1));
            var pitchInvolute = pitchPressure - Math.Atan(pitchPressure);
            // π/(2z) is half of the tooth's angular thickness at the pitch circle, where a tooth
            // takes half of the 2π/z circular pitch; for z=20 that is about 0.0785 rad.
            var halfThickness = Math.PI / (2.0 * gear.ToothCount);
            // The flank's polar angle at parameter t is −(t − atan t), so rotating by
            // halfThickness + inv α makes it cross the pitch circle exactly at +π/(2z); the mirror
            // crosses at −π/(2z).
            var rotation = halfThickness + pitchInvolute;
            // When the root circle lies outside the base circle the flank starts at the root
            // radius; otherwise it starts on the base circle at t=0, and radial points at the root
            // are added below.
            var baseParameter = rootRadius > baseRadius
                ? Math.Sqrt(Math.Max(0, (rootRadius * rootRadius) / (baseRadius * baseRadius) - 1))
                : 0.0;
            var addendumParameter = Math.Sqrt(Math.Max(0, (addendumRadius * addendumRadius) / (baseRadius * baseRadius) - 1));
            // At least six segments are used even when fewer are requested.
            int segments = Math.Max(6, flankSegments);
            var right = new List<double[]>();
            for (int index = 0; index <= segments; index++)
            {
                var t = baseParameter + (addendumParameter - baseParameter) * (index / (double)segments);
                var x = baseRadius * (Math.Cos(t) + t * Math.Sin(t));
                var y = -baseRadius * (Math.Sin(t) - t * Math.Cos(t));
                right.Add(Rotate(x, y, rotation));
            }
            var profile = new List<double[]>();
            // The angle of the first flank point, used to extend the flank straight down to the
            // root circle.
            var rootAngle = Math.Atan2(right[0][1], right[0][0]);
            if (rootRadius < baseRadius) profile.Add(Polar(rootRadius, rootAngle));
            profile.AddRange(right);
            // Tip point on the +x axis at the outer radius, between the two flanks.
            profile.Add(new[] { addendumRadius, 0.0, 0.0 });
            // Walking the flank in reverse with y negated keeps the outline's point order
            // continuous around the tooth.
            for (int index = right.Count - 1; index >= 0; index--) profile.Add(new[] { right[index][0], -right[index][1], 0.0 });
            if (rootRadius < baseRadius) profile.Add(Polar(rootRadius, -rootAngle));
            return profile;
        }

        /// <summary>
        /// Counter-clockwise rotation about the origin; z is always 0.
        /// </summary>
        private static double[] Rotate(double x, double y, double angle)
        {
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            return new[] { x * cos - y * sin, x * sin + y * cos, 0.0 };
        }

        private static double[] Polar(double radius, double angle)
        {
            return new[] { radius * Math.Cos(angle), radius * Math.Sin(angle), 0.0 };
        }

        /// <summary>
        /// Writes the points as JSON-style nested arrays using Si formatting, always writing the
        /// third value as a literal 0.
        /// </summary>
        private static string FormatPointList(IEnumerable<double[]> points)
        {
            return "[" + string.Join(",", (points ?? Enumerable.Empty<double[]>()).Select(point => "[" + Si(point[0]) + "," + Si(point[1]) + ",0]")) + "]";
        }

        /// <summary>
        /// Invariant culture with up to nine decimals and no trailing zeros: 0.0175 becomes
        /// "0.0175" and 2.0 becomes "2".
        /// </summary>
        private static string Si(double value) { return value.ToString("0.#########", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The tolerance is 0.1% of the expected value, at least 1e-8; for d=0.04 a stored value
        /// from 0.03996 to 0.04004 passes.
        /// </summary>
        private static bool HasConstraint(CadTaskPlan plan, IEnumerable<string> names, double expected)
        {
            var accepted = new HashSet<string>((names ?? Enumerable.Empty<string>()).Select(NormalizeName), StringComparer.OrdinalIgnoreCase);
            double tolerance = Math.Max(1e-8, Math.Abs(expected) * 0.001);
            return (plan.Constraints ?? new List<CadPlanConstraint>()).Any(constraint => constraint != null && constraint.SiValue.HasValue
                && accepted.Contains(NormalizeName(constraint.Name)) && Math.Abs(constraint.SiValue.Value - expected) <= tolerance
                && string.Equals(constraint.Source, "standard", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// π·d is the pitch circumference (about 0.125664 for d=0.04). Any nested argument whose
        /// normalised name contains radius, diameter, pointx or pointy and whose absolute value
        /// equals it within 0.1% flags the plan; values that fail to convert are skipped.
        /// </summary>
        private static bool ContainsSuspiciousCircumferenceAsSize(CadTaskPlan plan, SpurGearSpecification gear)
        {
            double circumference = Math.PI * gear.PitchDiameterMeters;
            double tolerance = Math.Max(1e-8, circumference * 0.001);
            foreach (var step in plan.Steps ?? new List<CadPlanStep>())
            {
                if (step == null || step.Arguments == null) continue;
                foreach (var property in CadJsonCompatibility.DescendantProperties(step.Arguments))
                {
                    var name = NormalizeName(property.Name);
                    if (!Regex.IsMatch(name, "radius|diameter|pointx|pointy", RegexOptions.CultureInvariant)) continue;
                    double value;
                    try { value = property.Value.ToObject<double>(); } catch { continue; }
                    if (Math.Abs(Math.Abs(value) - circumference) <= tolerance) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 0 for null, non-numeric values, values below 1 and values further than 1e-6 from
        /// a whole number; 24.0000001 reads as 24. Callers treat 0 as "no count".
        /// </summary>
        private static int ReadInteger(JToken token)
        {
            if (token == null) return 0;
            double value;
            try { value = token.ToObject<double>(); }
            catch { return 0; }
            if (value < 1 || Math.Abs(value - Math.Round(value)) > 0.000001) return 0;
            return (int)Math.Round(value);
        }

        /// <summary>
        /// Keeps only ASCII letters and digits after removing accents and lower-casing, so "Pitch
        /// Diameter", "pitch_diameter" and "pitch-diameter" all become "pitchdiameter".
        /// </summary>
        private static string NormalizeName(string value)
        {
            return Regex.Replace(RemoveDiacritics(value ?? "").ToLowerInvariant(), "[^a-z0-9]", "");
        }

        /// <summary>
        /// Converts metres to millimetres with up to three decimals; 0.0175 becomes "17.5".
        /// </summary>
        private static string Millimeters(double meters)
        {
            return (meters * 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decomposes each character, drops combining marks and recomposes, so "módulo" becomes
        /// "modulo" and "ñ" becomes "n". Every text comparison in this class passes through this
        /// step before regex matching.
        /// </summary>
        private static string RemoveDiacritics(string value)
        {
            var normalized = (value ?? "").Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(normalized.Length);
            foreach (var character in normalized)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(character);
                if (category != UnicodeCategory.NonSpacingMark) builder.Append(character);
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// One guidance snippet. AlwaysInclude bypasses scoring, Keywords feed Score, and Id and
        /// Guidance are written into the planning text.
        /// </summary>
        private sealed class ReferenceEntry
        {
            public string Id { get; set; }
            public string Keywords { get; set; }
            public string Guidance { get; set; }
            public bool AlwaysInclude { get; set; }
        }
    }
}
