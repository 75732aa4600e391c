/*
 * Registers agent tools that run SolidWorks surface commands and build helical threads on
 * cylindrical bodies. Each surface tool gets the active part, checks its selection and arguments,
 * and calls one SolidWorks surface method. Results are reported in one of two ways: through
 * CompleteFeatureOperation, which gets a feature-name snapshot taken before the call, or through
 * FinalizeReturnedFeature, which gets the Feature that was returned. Both thread tools turn their
 * arguments into a request with BuildThreadSpecificationRequest and resolve it with
 * ThreadStandardCatalog.TryResolve. The read-only tool only reports the resolved specification.
 * The modelling tool validates lengths and diameters, picks or creates a part, builds a host body
 * and then the helical geometry. If any of those steps fails, it rolls back every feature created
 * after its snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Net.Http;
using System.Threading.Tasks;
using SolidWorks.Interop.swpublished;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Adds the surface tools to _tools. Every tool is marked mutating and needs an active part
        /// document; otherwise it returns the error from TryGetActivePart before touching the
        /// selection.
        /// </summary>
        private void RegisterProfessionalSurfaceTools()
        {
            _tools.Add(UiTool("create_extruded_surface",
                "Crea una superficie extruida desde el croquis seleccionado o desde el ultimo croquis disponible.",
                "{ \"depth\": 0.02, \"reverse\": false, \"midplane\": false }",
                mutating: true, exec: args =>
            {
                ModelDoc2 model; string modelError;
                if (!TryGetActivePart(out model, out modelError)) return Error(modelError);
                // "depth" wins, then "distance", then 0. If both are missing the value stays 0 and
                // the next check rejects the call.
                double depth = LengthArg(args, "depth", LengthArg(args, "distance", 0d));
                if (depth <= 0d) return Error("depth debe ser mayor que cero.");
                // Uses the current selection or another sketch found by SelectSketchForFeature.
                // The extrusion needs a sketch selected before the FeatureManager call.
                if (!SelectSketchForFeature(model)) return Error("Selecciona un croquis valido para crear la superficie extruida.");
                bool midplane = BoolArg(args, "midplane", false);
                // Mid-plane splits the depth across both sides of the sketch plane; otherwise the
                // extrusion is blind in one direction.
                int direction = midplane ? (int)swEndConditions_e.swEndCondMidPlane : (int)swEndConditions_e.swEndCondBlind;
                // The feature names are captured before the call because FeatureExtruRefSurface3's
                // return value is ignored. CompleteFeatureOperation must find the new surface by
                // comparing against this snapshot.
                var baseline = CaptureFeatureNames(model);
                FeatureManager manager = model.FeatureManager;
                if (manager == null) return Error("No se pudo acceder al gestor de operaciones.");
                // Only the reverse flag, the end condition and the depth come from the arguments.
                // Every other distance, angle and flag is fixed at zero or false.
                manager.FeatureExtruRefSurface3(true, BoolArg(args, "reverse", false), 0,
                    0d, (int)direction,
                    (int)swStartConditions_e.swStartSketchPlane, depth, 0.0,
                    false, false, false, false, 0.0, 0.0,
                    false, false, false, false, false, false, false, false);
                // Clears the remembered sketch name once the sketch has been handed to a feature,
                // whatever the outcome.
                _lastSketchName = null;
                return CompleteFeatureOperation(model, baseline,
                    "SolidWorks no pudo crear la superficie extruida.",
                    feature => (object)new { feature = feature.Name, depth = depth, midplane = midplane });
            }));

            _tools.Add(UiTool("create_revolved_surface",
                "Crea una superficie de revolucion desde el perfil y el eje seleccionados.",
                "{ \"angle_degrees\": 360, \"reverse\": false, \"bidirectional_angle_degrees\": 0 }",
                mutating: true, exec: args =>
            {
                ModelDoc2 model; string modelError;
                if (!TryGetActivePart(out model, out modelError)) return Error(modelError);
                // Accepts a profile and axis the user already selected. Only when nothing is
                // selected does it try to select a sketch on its own. In that case no axis may be
                // selected, and the failure surfaces through FinalizeReturnedFeature's message.
                if (SelectedObjectCount(model) < 1 && !SelectSketchForFeature(model))
                    return Error("Selecciona el croquis y su eje de revolucion.");
                // Degrees are converted to radians because InsertRevolvedRefSurface takes radians.
                // The default of 360 gives 2π, a full revolution.
                double angle = D(args, "angle_degrees", 360d) * Math.PI / 180d;
                double bidirectional = D(args, "bidirectional_angle_degrees", 0d) * Math.PI / 180d;
                // Rejects a zero angle and anything beyond a full turn. The 1e-9 margin lets
                // exactly 360° pass despite rounding. So 360 and -180 are accepted, while 0 and
                // 370 are rejected.
                if (Math.Abs(angle) < 1e-9 || Math.Abs(angle) > Math.PI * 2d + 1e-9)
                    return Error("angle_degrees debe estar entre 0 y 360.");
                FeatureManager manager = model.FeatureManager;
                // The comparison binds tighter than ^, so this is reverse XOR (angle < 0). With
                // angle_degrees = -90 and reverse = false, reverse becomes true and the API
                // receives π/2. The reported angle_degrees keeps the sign and stays -90.
                bool reverse = BoolArg(args, "reverse", false) ^ angle < 0d;
                // A missing FeatureManager yields a null feature. FinalizeReturnedFeature then
                // reports the failure message instead of throwing.
                Feature feature = manager == null ? null : manager.InsertRevolvedRefSurface(
                    Math.Abs(angle), reverse, Math.Abs(bidirectional), 0);
                _lastSketchName = null;
                return FinalizeReturnedFeature(model, feature,
                    "SolidWorks no pudo crear la superficie de revolucion. Verifica el perfil y el eje seleccionados.",
                    new { angle_degrees = angle * 180d / Math.PI });
            }));

            _tools.Add(UiTool("create_planar_surface",
                "Crea una superficie plana a partir de uno o varios contornos cerrados coplanares seleccionados.",
                "{}",
                mutating: true, exec: args =>
            {
                ModelDoc2 model; string modelError;
                if (!TryGetActivePart(out model, out modelError)) return Error(modelError);
                // An existing selection of any kind is trusted. Only an empty selection triggers
                // the automatic sketch pick.
                if (SelectedObjectCount(model) == 0 && !SelectSketchForFeature(model))
                    return Error("Selecciona un croquis cerrado o un contorno cerrado coplanar.");
                var baseline = CaptureFeatureNames(model);
                // InsertPlanarRefSurface reports success as a bool. The snapshot taken just above
                // still identifies which feature was added.
                bool created = model.InsertPlanarRefSurface();
                // The sketch name is cleared before the success check, so a rejected contour also
                // forgets the remembered sketch.
                _lastSketchName = null;
                if (!created) return Error("SolidWorks rechazo el contorno para la superficie plana.");
                return CompleteFeatureOperation(model, baseline,
                    "SolidWorks no pudo crear la superficie plana.",
                    feature => (object)new { feature = feature.Name });
            }));

            _tools.Add(UiTool("create_offset_surface",
                "Crea una superficie equidistante desde las caras seleccionadas. Una distancia cero copia las caras.",
                "{ \"distance\": 0.002, \"reverse\": false }", mutating: true, exec: args =>
            {
                ModelDoc2 model; string modelError;
                if (!TryGetActivePart(out model, out modelError)) return Error(modelError);
                if (SelectedObjectCount(model) == 0) return Error("Selecciona una o mas caras para crear el offset.");
                // A signed value is allowed here, unlike the other length arguments. "distance"
                // wins over "offset". Zero is allowed and, per the tool description, copies the
                // faces.
                double distance = SignedLengthArg(args, "distance", SignedLengthArg(args, "offset", 0d));
                // A negative distance flips the side through XOR instead of being rejected. For
                // example, distance -0.002 with reverse false creates a 0.002 offset with reverse
                // true. The payload reports the magnitude and the effective flag.
                bool reverse = BoolArg(args, "reverse", false) ^ distance < 0d;
                var baseline = CaptureFeatureNames(model);
                // The return value is ignored; success is judged only by the feature-name
                // comparison against the snapshot.
                model.InsertOffsetSurface(Math.Abs(distance), reverse);
                return CompleteFeatureOperation(model, baseline,
                    "SolidWorks no pudo crear la superficie equidistante.",
                    feature => (object)new { feature = feature.Name, distance = Math.Abs(distance), reverse = reverse });
            }));

            _tools.Add(UiTool("create_filled_surface",
                "Rellena un limite cerrado formado por aristas, curvas o croquis seleccionados.",
                "{ \"resolution\": 1 }", mutating: true, exec: args =>
            {
                ModelDoc2 model; string modelError;
                if (!TryGetActivePart(out model, out modelError)) return Error(modelError);
                if (SelectedObjectCount(model) == 0)
                    return Error("Selecciona todas las entidades que formen el limite cerrado.");
                // Clamps the resolution to 1–10. A request of 0 becomes 1 and 15 becomes 10, so an
                // out-of-range value never reaches InsertFillSurface.
                int resolution = Math.Max(1, Math.Min(10, IntArg(args, "resolution", 1)));
                FeatureManager manager = model.FeatureManager;
                Feature feature = manager == null ? null : manager.InsertFillSurface(resolution);
                return FinalizeReturnedFeature(model, feature,
                    "SolidWorks no pudo rellenar el limite seleccionado.",
                    new { resolution = resolution });
            }));

            _tools.Add(UiTool("knit_selected_surfaces",
                "Cose los cuerpos de superficie seleccionados y opcionalmente intenta formar un solido cerrado.",
                "{ \"try_form_solid\": true, \"merge_entities\": true, \"tolerance\": 0.00001, \"maximum_gap\": 0.0001 }",
                mutating: true, exec: args =>
            {
                ModelDoc2 model; string modelError;
                if (!TryGetActivePart(out model, out modelError)) return Error(modelError);
                // Sewing needs at least two selected entities, so a single selection is rejected
                // before calling SolidWorks.
                if (SelectedObjectCount(model) < 2)
                    return Error("Selecciona al menos dos cuerpos o caras de superficie para coser.");
                double tolerance = LengthArg(args, "tolerance", 0.00001);
                // The default gap is never below the tolerance. For example, tolerance 0.0005 with
                // no maximum_gap gives a gap of 0.0005, while the default tolerance gives 0.0001.
                double maximumGap = LengthArg(args, "maximum_gap", Math.Max(tolerance, 0.0001));
                // Reached only when the caller passes a non-positive tolerance or an explicit
                // maximum_gap smaller than the tolerance.
                if (tolerance <= 0d || maximumGap < tolerance) return Error("La tolerancia debe ser positiva y maximum_gap no puede ser menor.");
                FeatureManager manager = model.FeatureManager;
                // use_gap_filters is read with default true, although the schema hint does not
                // list it.
                Feature feature = manager == null ? null : manager.InsertSewRefSurface(
                    BoolArg(args, "use_gap_filters", true),
                    BoolArg(args, "try_form_solid", true),
                    BoolArg(args, "merge_entities", true),
                    tolerance, maximumGap);
                return FinalizeReturnedFeature(model, feature,
                    "SolidWorks no pudo coser las superficies seleccionadas.",
                    new { tolerance = tolerance, maximum_gap = maximumGap });
            }));

            _tools.Add(UiTool("thicken_selected_surface",
                "Engrosa las superficies seleccionadas para crear un cuerpo solido.",
                "{ \"thickness\": 0.002, \"direction\": \"side1|side2|both\", \"merge\": true, \"fill_volume\": false }",
                mutating: true, exec: args =>
            {
                ModelDoc2 model; string modelError;
                if (!TryGetActivePart(out model, out modelError)) return Error(modelError);
                if (SelectedObjectCount(model) == 0) return Error("Selecciona una o mas caras o cuerpos de superficie.");
                double thickness = LengthArg(args, "thickness", 0d);
                if (thickness <= 0d) return Error("thickness debe ser mayor que cero.");
                // A null or blank value falls back to side1. Matching ignores case and surrounding
                // spaces.
                string direction = (S(args, "direction", "side1") ?? "side1").Trim().ToLowerInvariant();
                // both/both_sides map to 2, side2/reverse map to 1, and every other string,
                // including typos, maps to 0 (side1) without an error.
                int side = direction == "both" || direction == "both_sides" ? 2 :
                    direction == "side2" || direction == "reverse" ? 1 : 0;
                // Selection indexes are 1-based, so the loop runs from 1 to the count. A null
                // selection manager gives a count of 0 and skips the loop.
                SelectionMgr selection = model.SelectionManager as SelectionMgr;
                int selectedCount = selection == null ? 0 : selection.GetSelectedObjectCount2(-1);
                for (int index = 1; index <= selectedCount; index++)
                {
                    // Every selected object is given mark 1 before FeatureBossThicken reads the
                    // selection. If any mark fails, the tool returns an error without calling the
                    // thicken command.
                    if (!selection.SetSelectedObjectMark(index, 1, (int)swSelectOption_e.swSelectOptionDefault))
                        return Error("SolidWorks no pudo preparar la seleccion de superficie para el engrosado.");
                }
                FeatureManager manager = model.FeatureManager;
                // The side code chosen above is passed as the second argument. fill_volume
                // defaults to false and merge defaults to true.
                Feature feature = manager == null ? null : manager.FeatureBossThicken(
                    thickness, side, 0, BoolArg(args, "fill_volume", false),
                    BoolArg(args, "merge", true), true, true);
                return FinalizeReturnedFeature(model, feature,
                    "SolidWorks no pudo engrosar las superficies seleccionadas.",
                    new { thickness = thickness, direction = direction });
            }));

            _tools.Add(UiTool("extend_selected_surface",
                "Extiende las aristas seleccionadas de una superficie una distancia controlada.",
                "{ \"distance\": 0.01, \"linear\": true }", mutating: true, exec: args =>
            {
                ModelDoc2 model; string modelError;
                if (!TryGetActivePart(out model, out modelError)) return Error(modelError);
                if (SelectedObjectCount(model) == 0)
                    return Error("Selecciona las aristas de superficie que se extenderan.");
                // Extension distance must be strictly positive; zero or a missing value is
                // rejected.
                double distance = LengthArg(args, "distance", 0d);
                if (distance <= 0d) return Error("distance debe ser mayor que cero.");
                var baseline = CaptureFeatureNames(model);
                // linear defaults to true. The return value is not checked; the snapshot
                // comparison decides success.
                model.InsertExtendSurface(BoolArg(args, "linear", true), 0, distance);
                return CompleteFeatureOperation(model, baseline,
                    "SolidWorks no pudo extender la superficie seleccionada.",
                    feature => (object)new { feature = feature.Name, distance = distance });
            }));

            _tools.Add(UiTool("create_ruled_surface",
                "Crea una superficie reglada desde las aristas seleccionadas.",
                "{ \"type\": \"tangent|normal|tapered|perpendicular|sweep\", \"length\": 0.01, \"angle_degrees\": 0, \"flip_direction\": false, \"trim_and_knit\": false }",
                mutating: true, exec: args =>
            {
                ModelDoc2 model; string modelError;
                if (!TryGetActivePart(out model, out modelError)) return Error(modelError);
                if (SelectedObjectCount(model) == 0) return Error("Selecciona una o mas aristas de contorno.");
                double length = LengthArg(args, "length", 0d);
                if (length <= 0d) return Error("length debe ser mayor que cero.");
                // A null type falls back to "normal". Matching ignores case and surrounding
                // spaces.
                string type = (S(args, "type", "normal") ?? "normal").Trim().ToLowerInvariant();
                // tangent → 1, tapered → 3, perpendicular → 4, sweep → 5. "normal" and any
                // unrecognised string give 2.
                int swType = type == "tangent" ? 1 :
                    type == "tapered" ? 3 :
                    type == "perpendicular" ? 4 :
                    type == "sweep" ? 5 :
                    2;
                // The angle is converted to radians with no range check. The reported
                // angle_degrees is converted back from this value.
                double angle = D(args, "angle_degrees", 0d) * Math.PI / 180d;
                FeatureManager manager = model.FeatureManager;
                // flip_pull_direction and connect_surface are read (defaults false and true)
                // although the schema hint does not list them.
                Feature feature = manager == null ? null : manager.InsertRuledSurfaceFromEdge2(
                    swType, length, BoolArg(args, "flip_pull_direction", false), BoolArg(args, "flip_direction", false),
                    BoolArg(args, "trim_and_knit", false), angle, false, 0d, 0d, 0d, BoolArg(args, "connect_surface", true));
                return FinalizeReturnedFeature(model, feature,
                    "SolidWorks no pudo crear la superficie reglada.",
                    new { type = type, length = length, angle_degrees = angle * 180d / Math.PI });
            }));

            _tools.Add(UiTool("delete_selected_faces",
                "Elimina las caras seleccionadas y opcionalmente repara o rellena el hueco resultante.",
                "{ \"mode\": \"delete|patch|fill|tangent_fill\" }", mutating: true, exec: args =>
            {
                ModelDoc2 model; string modelError;
                if (!TryGetActivePart(out model, out modelError)) return Error(modelError);
                if (SelectedObjectCount(model) == 0) return Error("Selecciona las caras que se eliminaran.");
                // A null or blank mode falls back to "patch".
                string mode = (S(args, "mode", "patch") ?? "patch").Trim().ToLowerInvariant();
                // delete → 0, fill → 2, tangent_fill → 3. "patch" and any unrecognised string give
                // 1.
                int option = mode == "delete" ? 0 :
                    mode == "fill" ? 2 :
                    mode == "tangent_fill" ? 3 :
                    1;
                var baseline = CaptureFeatureNames(model);
                bool deleted = model.InsertDeleteFace2(option);
                // A false return stops the tool here. CompleteFeatureOperation runs only when
                // SolidWorks accepted the face deletion.
                if (!deleted) return Error("SolidWorks no pudo eliminar o reparar las caras seleccionadas.");
                return CompleteFeatureOperation(model, baseline,
                    "SolidWorks no creo la operacion Eliminar cara.",
                    feature => (object)new { feature = feature.Name, mode = mode });
            }));
        }

        /// <summary>
        /// Registers one read-only tool that resolves a thread specification and one mutating tool
        /// that models the thread. Both feed their arguments through
        /// BuildThreadSpecificationRequest, so they accept the same aliases and defaults.
        /// </summary>
        private void RegisterProfessionalThreadTools()
        {
            // Built directly as an AgentTool with Mutating false. It never touches SolidWorks and
            // only returns what the catalogue resolves.
            _tools.Add(new AgentTool
            {
                Name = "resolve_thread_specification",
                Description = "Resuelve una especificacion de rosca sin modificar SolidWorks. Interpreta designaciones metricas, " +
                    "UNC/UNF/UNEF, BSW/BSF, BSPP/BSPT, NPT y perfiles trapezoidal, ACME, cuadrado, diente de sierra o redondo. " +
                    "Devuelve diametro, paso, TPI, avance, perfil basico, conicidad, mano, entradas y fidelidad en unidades SI. " +
                    "Usala antes de modelar una rosca cuando la designacion no sea una M metrica completa o cuando existan requisitos de perfil, tuberia, mano, entradas o genero.",
                ArgsSchemaHint = "{ \"designation\": \"1/4 BSW|M20x2.5|1/4-20 UNC|G 1/4|1/4 NPT|Tr20x4\", \"standard\": \"iso_metric|unc|unf|unef|bsw|bsf|bspp|bspt|npt|acme|custom opcional\", \"profile\": \"triangular|whitworth|trapezoidal|acme|square|buttress|round opcional\", \"diameter\": <m opcional>, \"pitch\": <m opcional>, \"tpi\": <opcional>, \"gender\": \"external|internal\", \"hand\": \"right|left\", \"starts\": <entero>, \"tolerance_class\": \"opcional\" }",
                Mutating = false,
                ExecuteAsync = (args, ct) =>
                {
                    // Cancellation is checked once before resolving. The resolution itself runs
                    // synchronously and is wrapped in a completed Task.
                    ct.ThrowIfCancellationRequested();
                    ThreadSpecification specification;
                    string resolutionError;
                    return Task.FromResult(ThreadStandardCatalog.TryResolve(BuildThreadSpecificationRequest(args), out specification, out resolutionError)
                        ? (object)Ok(ThreadSpecificationPayload(specification))
                        : Error(resolutionError));
                }
            });

            // Delegates to CreateThreadedCylinder, which validates everything and rolls back on
            // any geometric failure.
            _tools.Add(UiTool("create_threaded_cylinder",
                "Crea y valida un cuerpo cilindrico o tubular roscado mediante geometria helicoidal real. Es una primitiva CAD universal, no una receta de tornillo: admite rosca exterior o interior, metrica ISO, UNC/UNF/UNEF, Whitworth BSW/BSF, BSP, NPT, trapezoidal, ACME, cuadrada, diente de sierra y redonda; mano derecha o izquierda; una o varias entradas; paso, TPI y longitudes arbitrarias. La herramienta separa el paso de la helice del perfil del filete, comprueba posicion, avance, conicidad, volumen retirado, topologia y numero de cuerpos, y revierte todo si la geometria no coincide.",
                "{ \"designation\": \"M20x2.5|1/4-20 UNC|1/4 BSW|G 1/4|Tr20x4\", \"standard\": \"opcional\", \"profile\": \"triangular|whitworth|trapezoidal|acme|square|buttress|round opcional\", \"diameter\": <m opcional>, \"pitch\": <m opcional>, \"tpi\": <opcional>, \"length\": <m>, \"thread_length\": <m opcional>, \"thread_start_offset\": <m opcional>, \"gender\": \"external|internal\", \"outer_diameter\": <m obligatorio para rosca interior>, \"hand\": \"right|left\", \"starts\": <1..32>, \"tolerance_class\": \"opcional\", \"use_active_part\": false, \"feature_name\": \"opcional\" }",
                mutating: true,
                exec: CreateThreadedCylinder));
        }

        /// <summary>
        /// Validates the thread request and lengths before any SolidWorks call. It then builds a
        /// host body and the helical thread, and rolls back every feature added after the snapshot
        /// if either step fails. Returns a detailed payload of the specification and the audit
        /// figures.
        /// </summary>
        private object CreateThreadedCylinder(JObject args)
        {
            // A null argument object becomes empty, so the helpers below read defaults instead of
            // throwing.
            args = args ?? new JObject();
            ThreadSpecification specification;
            string resolutionError;
            if (!ThreadStandardCatalog.TryResolve(BuildThreadSpecificationRequest(args), out specification, out resolutionError))
                return Error(resolutionError);

            // The first alias present wins. A missing length stays 0 and is rejected.
            double length = LengthArgAny(args, 0d, "length", "body_length", "longitud");
            if (length <= 0d) return Error("length debe ser mayor que cero y expresarse en metros en la llamada de herramienta.");
            double startOffset = LengthArgAny(args, 0d, "thread_start_offset", "start_offset", "unthreaded_length", "offset");
            if (startOffset < 0d) return Error("thread_start_offset no puede ser negativo.");
            // An explicit thread length is used when any alias is present; otherwise the thread
            // runs from the offset to the end. For example, length 0.05 with offset 0.01 gives a
            // thread length of 0.04.
            double threadLength = HasAnyArg(args, "thread_length", "threaded_length", "length_threaded", "longitud_roscada")
                ? LengthArgAny(args, 0d, "thread_length", "threaded_length", "length_threaded", "longitud_roscada")
                : length - startOffset;
            // The 1e-8 margin absorbs rounding. Offset 0.01 plus thread length 0.04 fits exactly
            // in length 0.05, but 0.0401 does not.
            if (threadLength <= 0d || startOffset + threadLength > length + 1e-8)
                return Error("La zona roscada debe quedar completamente dentro de la longitud del cuerpo.");
            // The profile sticks out by this half-extent on each side of the helix, so the helix
            // is shortened at both ends. For example, a half-extent of 0.00125 on a 0.04 thread
            // leaves 0.0375 for the helix.
            double axialProfileHalfExtent = ThreadProfileAxialHalfExtent(specification.Geometry, specification.Pitch);
            double availableHelixLength = threadLength - 2d * axialProfileHalfExtent;
            // The helix must be longer than the larger of 20 µm and a tenth of the lead. With a
            // lead of 0.0025 the limit is 0.00025. A non-positive half-extent is rejected as well.
            if (axialProfileHalfExtent <= 0d || availableHelixLength <= Math.Max(0.00002, specification.Lead * 0.1))
                return Error("La longitud roscada no permite alojar el perfil completo sin invadir sus extremos.");

            // The root is the nominal diameter minus the radial depth on both sides. A nominal of
            // 0.02 with a radial depth of 0.0015 gives 0.017.
            double rootDiameter = specification.NominalDiameter - 2d * specification.Geometry.RadialDepth;
            if (specification.Gender == ThreadGender.Internal && rootDiameter <= 0d)
                return Error("El perfil resuelto elimina por completo el diametro menor de la rosca interior.");
            // outer_diameter is used only for internal threads. There it must exceed the nominal
            // diameter so the tube wall surrounds the whole thread.
            double outerDiameter = LengthArgAny(args, 0d, "outer_diameter", "tube_outer_diameter", "outside_diameter");
            if (specification.Gender == ThreadGender.Internal && outerDiameter <= specification.NominalDiameter)
                return Error("Para una rosca interior, outer_diameter debe ser mayor que el diametro mayor nominal de la rosca.");
            // The diameter at the far end of the body is the starting diameter minus taper ×
            // length. Starting diameters are the nominal for external threads and the root for
            // internal ones. For example, a taper of 0.0625 over 0.02 removes 0.00125 from the
            // diameter. A parallel thread keeps its starting diameter.
            double lastThreadDiameter = (specification.Gender == ThreadGender.External
                    ? specification.NominalDiameter
                    : rootDiameter)
                - (specification.IsTapered ? specification.TaperOnDiameter * length : 0d);
            // The final diameter must still exceed twice the radial depth; otherwise the profile
            // would cut through the axis.
            if (lastThreadDiameter <= specification.Geometry.RadialDepth * 2d)
                return Error("La conicidad y la longitud solicitadas dejan un diametro final insuficiente para el perfil.");

            SldWorks app = Sw();
            if (app == null) return Error("No se pudo conectar con SolidWorks.");
            ModelDoc2 model = app.ActiveDoc as ModelDoc2;
            bool useActivePart = B(args, "use_active_part", false);
            // A new part is created when there is no active document, when it is not a part, or
            // when it already holds solid geometry and use_active_part is false.
            bool activeHasSolidGeometry = PartContainsSolidGeometry(model);
            bool createdNewPart = false;
            if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocPART || (activeHasSolidGeometry && !useActivePart))
            {
                string template = FindTemplate(app, ".prtdot");
                if (string.IsNullOrWhiteSpace(template)) return Error("No se encontro ninguna plantilla de pieza (.prtdot).");
                model = app.NewDocument(template, (int)swDwgPaperSizes_e.swDwgPaperA3size, 0.297, 0.210) as ModelDoc2;
                if (model == null) return Error("SolidWorks no pudo crear la pieza para el cuerpo roscado.");
                createdNewPart = true;
            }

            // The snapshot is taken on the chosen document, so a rollback removes only the
            // features this call adds. The rollback also resets both sketch hints before returning
            // the error.
            var baseline = CaptureFeatureNames(model);
            Func<string, object> rollbackAndReturn = message =>
            {
                RollbackFeaturesCreatedAfter(model, baseline);
                _lastSketchDepthHint = 0d;
                _lastSketchName = null;
                return Error(message);
            };

            Feature host = CreateGenericThreadHost(model, specification, length, outerDiameter);
            // Besides checking for null, the host must pass IsFeatureHealthy before the thread is
            // applied to it.
            if (host == null || !IsFeatureHealthy(model, host))
                return rollbackAndReturn("SolidWorks no pudo crear el cuerpo base de la rosca.");

            GenericThreadBuildResult result = ApplyGenericThreadGeometry(model, host, specification, startOffset, threadLength);
            // The thread is kept only when ApplyGenericThreadGeometry returns an audit marked
            // valid. A missing result, a missing audit or a failed audit all trigger the rollback.
            if (result == null || result.Audit == null || !result.Audit.Valid)
                return rollbackAndReturn("SolidWorks no pudo construir una rosca helicoidal que superara la validacion de paso, perfil, posicion y material retirado.");

            string featureName = S(args, "feature_name", "");
            // The optional name goes to the host body feature, not to the helical feature.
            // Surrounding spaces are trimmed first.
            if (!string.IsNullOrWhiteSpace(featureName)) TryNameFeature(host, featureName.Trim());
            // Hides the helix, profile and axis helpers. Then hides the sketches under the pattern
            // feature if one exists, otherwise under the sweep.
            HideFeatureGeometrySafe(model, result.Helix);
            HideFeatureGeometrySafe(model, result.Profile);
            HideFeatureGeometrySafe(model, result.Axis);
            HideSketchSubFeatures(model, result.Pattern ?? result.Sweep);
            _lastSketchDepthHint = 0d;
            _lastSketchName = null;
            // Rebuilds and fits the view only after the audit has passed. The rollback path never
            // reaches here.
            model.EditRebuild3();
            model.ViewZoomtofit2();
            CadEntityRef hostRef = TrackFeature(model, host);
            // Tracks the pattern when one exists, otherwise the sweep. The payload's
            // helical_thread_feature uses the same choice.
            CadEntityRef threadRef = TrackFeature(model, result.Pattern ?? result.Sweep);
            var audit = result.Audit;

            // Adds a note when the tolerance class is unresolved and another when the thread is
            // tapered, because the model then stands only for a nominal or basic profile.
            var assumptions = new List<string>();
            if (!specification.ManufacturingToleranceResolved)
                assumptions.Add("El perfil modelado es basico o nominal; clase de tolerancia, ajuste, recubrimiento y proceso deben definirse antes de liberar fabricacion.");
            if (specification.IsTapered)
                assumptions.Add("En la rosca conica, el diametro nominal se tomo en la cara inicial del cuerpo; una rosca de tuberia de fabricacion requiere tambien posicion de plano de calibre y tolerancia.");

            // complete is always true here, since every failure returned earlier. Empty strings
            // replace missing references and sketch names so the payload has no nulls.
            return Ok(new
            {
                model = model.GetTitle() ?? "",
                created_new_part = createdNewPart,
                body_feature = host.Name,
                body_feature_reference = hostRef == null ? "" : hostRef.Id,
                helical_thread_feature = (result.Pattern ?? result.Sweep).Name,
                helical_thread_reference = threadRef == null ? "" : threadRef.Id,
                helical_sweep_sketch = result.Helix == null ? "" : result.Helix.Name,
                helical_profile_sketch = result.Profile == null ? "" : result.Profile.Name,
                backup_pattern_sketch = result.Pattern == null ? "" : result.Pattern.Name,
                thread_designation = specification.Designation,
                normalized_callout = specification.Callout,
                thread_standard = specification.Standard.ToString(),
                source_standard = specification.StandardReference,
                profile = specification.Profile.ToString(),
                geometric_profile_model = specification.Geometry.Name,
                geometric_fidelity = specification.Geometry.Fidelity,
                gender = specification.Gender.ToString(),
                hand = specification.Hand.ToString(),
                nominal_diameter_m = specification.NominalDiameter,
                nominal_diameter_mm = specification.NominalDiameter * 1000d,
                pitch_m = specification.Pitch,
                pitch_mm = specification.Pitch * 1000d,
                starts = specification.Starts,
                lead_m = specification.Lead,
                lead_mm = specification.Lead * 1000d,
                body_length_m = length,
                thread_start_offset_m = startOffset,
                thread_end_offset_m = startOffset + threadLength,
                ideal_helix_start_offset_m = audit.ActualHelixStartOffset,
                ideal_helix_end_offset_m = audit.ActualHelixEndOffset,
                tapered = specification.IsTapered,
                taper_on_diameter = specification.TaperOnDiameter,
                radial_depth_m = specification.Geometry.RadialDepth,
                radial_depth_mm = specification.Geometry.RadialDepth * 1000d,
                profile_segment_count = audit.ProfileSegmentCount,
                removed_material_volume_m3 = audit.RemovedVolume,
                expected_removed_material_volume_m3 = audit.ExpectedRemovedVolume,
                volume_removal_ratio = audit.RemovalRatio,
                face_delta = audit.FaceDelta,
                edge_delta = audit.EdgeDelta,
                body_count_before = audit.BodyCountBefore,
                body_count_after = audit.BodyCountAfter,
                complete = true,
                manufacturing_tolerance_resolved = specification.ManufacturingToleranceResolved,
                assumptions = assumptions.ToArray()
            });
        }


        /// <summary>
        /// Turns loose JSON into a catalogue request. hand and gender fall back to the booleans
        /// right_handed and external when not given as text. For example, {"right_handed": false}
        /// gives hand "left".
        /// </summary>
        private static ThreadSpecificationRequest BuildThreadSpecificationRequest(JObject values)
        {
            values = values ?? new JObject();
            string hand = S(values, "hand", "");
            if (string.IsNullOrWhiteSpace(hand) && HasArg(values, "right_handed"))
                hand = B(values, "right_handed", true) ? "right" : "left";
            string gender = S(values, "gender", "");
            if (string.IsNullOrWhiteSpace(gender) && HasArg(values, "external"))
                gender = B(values, "external", true) ? "external" : "internal";
            return new ThreadSpecificationRequest
            {
                Designation = FirstNonEmpty(S(values, "designation", ""), S(values, "callout", ""), S(values, "size", "")),
                Standard = S(values, "standard", ""),
                Profile = S(values, "profile", ""),
                Diameter = LengthArgAny(values, 0d, "diameter", "nominal_diameter", "major_diameter"),
                Pitch = LengthArgAny(values, 0d, "pitch", "thread_pitch"),
                ThreadsPerInch = D(values, "tpi", D(values, "threads_per_inch", 0d)),
                Gender = gender,
                Hand = hand,
                Starts = Math.Max(1, values.Value<int?>("starts") ?? values.Value<int?>("number_of_starts") ?? 1),
                ToleranceClass = S(values, "tolerance_class", ""),
                LoadFlankAngleDegrees = D(values, "load_flank_angle_degrees", 0d),
                ClearanceFlankAngleDegrees = D(values, "clearance_flank_angle_degrees", 0d)
            };
        }

        /// <summary>
        /// Flattens a resolved specification into SI and millimetre fields plus a nested block of
        /// profile geometry. The warning text is attached whatever manufacturing_tolerance_resolved
        /// says.
        /// </summary>
        private static object ThreadSpecificationPayload(ThreadSpecification specification)
        {
            ThreadProfileGeometry geometry = specification.Geometry;
            return new
            {
                designation = specification.Designation,
                normalized_callout = specification.Callout,
                thread_standard = specification.Standard.ToString(),
                source_standard = specification.StandardReference,
                profile = specification.Profile.ToString(),
                gender = specification.Gender.ToString(),
                hand = specification.Hand.ToString(),
                nominal_diameter_m = specification.NominalDiameter,
                nominal_diameter_mm = specification.NominalDiameter * 1000d,
                pitch_m = specification.Pitch,
                pitch_mm = specification.Pitch * 1000d,
                threads_per_inch = specification.ThreadsPerInch,
                starts = specification.Starts,
                lead_m = specification.Lead,
                lead_mm = specification.Lead * 1000d,
                tapered = specification.IsTapered,
                taper_on_diameter = specification.TaperOnDiameter,
                tolerance_class = specification.ToleranceClass,
                manufacturing_tolerance_resolved = specification.ManufacturingToleranceResolved,
                resolution_source = specification.ResolutionSource,
                geometry = new
                {
                    name = geometry.Name,
                    fidelity = geometry.Fidelity,
                    basic_standard_profile = geometry.IsBasicStandardProfile,
                    included_angle_degrees = geometry.IncludedAngleDegrees,
                    load_flank_angle_degrees = geometry.LoadFlankAngleDegrees,
                    clearance_flank_angle_degrees = geometry.ClearanceFlankAngleDegrees,
                    fundamental_triangle_height_m = geometry.FundamentalTriangleHeight,
                    radial_depth_m = geometry.RadialDepth,
                    crest_flat_width_m = geometry.CrestFlatWidth,
                    root_flat_width_m = geometry.RootFlatWidth,
                    cut_outer_axial_width_m = geometry.CutOuterAxialWidth,
                    cut_root_axial_width_m = geometry.CutRootAxialWidth,
                    crest_radius_m = geometry.CrestRadius,
                    root_radius_m = geometry.RootRadius,
                    rounded_crest = geometry.UsesRoundedCrest,
                    rounded_root = geometry.UsesRoundedRoot
                },
                warning = "La geometria resuelta es un perfil basico o nominal. Para liberar fabricacion deben definirse clase de tolerancia, ajuste, recubrimiento y proceso cuando sean aplicables."
            };
        }

        /// <summary>
        /// Chooses the host body shape. A parallel external thread gets a solid shaft at the
        /// nominal diameter. A parallel internal thread gets an annulus from the outer diameter
        /// down to the root diameter. Tapered threads get a revolved body whose diameters drop by
        /// taper × length along the body.
        /// </summary>
        private Feature CreateGenericThreadHost(ModelDoc2 model, ThreadSpecification specification, double length, double outerDiameter)
        {
            bool external = specification.Gender == ThreadGender.External;
            double rootDiameter = specification.NominalDiameter - 2d * specification.Geometry.RadialDepth;
            if (!specification.IsTapered)
                return external
                    ? CreateShaftCylinder(model, specification.NominalDiameter, length)
                    : CreateAnnularThreadHost(model, outerDiameter, rootDiameter, length);

            // For example, nominal 0.02, taper 0.0625 and length 0.02 give a delta of 0.00125. An
            // external host then receives 0.02 and 0.01875 with zeros in the bore slots.
            double delta = specification.TaperOnDiameter * length;
            double smallDiameter = external ? 0d : rootDiameter;
            // For internal threads the outer diameter is passed for both ends, while the bore goes
            // from the root diameter to the root diameter minus delta.
            double innerSmallDiameter = external ? 0d : rootDiameter - delta;
            double largeDiameter = external ? specification.NominalDiameter : outerDiameter;
            double innerLargeDiameter = external ? specification.NominalDiameter - delta : outerDiameter;
            return CreateRevolvedThreadHost(model, length, largeDiameter, innerLargeDiameter, smallDiameter, innerSmallDiameter, external);
        }
    }
}
