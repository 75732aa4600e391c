/*
 * Registers UI-bound tools that build advanced features in the active SolidWorks part: revolved
 * cuts, sweeps, lofts, mirrors, direct face moves, face replacement and simple holes. Each handler
 * gets the active part and validates its JSON arguments. It then arranges the selection with the
 * marks that the matching FeatureManager call reads, calls that API, and passes the result and a
 * summary object to FinalizeReturnedFeature or CompleteFeatureOperation. Sweep and loft variants
 * share one builder each, chosen by cut and surface flags. Named references are selected through
 * SelectPathsWithMark and SelectByPathInternal, and list and vector arguments are parsed by
 * StringListArg and VectorArg.
 */
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        private readonly System.Windows.Forms.Control _uiSync;
        private readonly Func<SldWorks> _swProvider;
        private readonly SolidWorksApiBridge _apiBridge;
        private readonly CadToolRegistry _registry;
        private readonly SolidWorksCompatibilityProfile _compatibility;
        private double _lastSketchDepthHint;
        /// <summary>
        /// Set to null by the revolved-cut handler and by CreateSweepFeature right after their
        /// feature call, whether or not a feature was returned.
        /// </summary>
        private string _lastSketchName;
        private AnnularDiscState _lastAnnularDisc;
        private MetricScrewState _lastMetricScrew;
        private CadTransactionCheckpoint _activeTaskCheckpoint;
        private CadTransactionCheckpoint _activeToolCheckpoint;
        private const string MetricScrewStatePropertyName = "AlredexTools.Agent.MetricScrewState";
        private SheetMetalVerificationSnapshotCache _sheetMetalVerificationSnapshotCache;

        /// <summary>
        /// Each UiTool entry takes a tool name, a Spanish description, an example argument object
        /// in JSON and a handler lambda over the parsed JObject arguments.
        /// </summary>
        private void RegisterProfessionalAdvancedSolidTools()
        {
            _tools.Add(UiTool("create_revolved_cut", "Crea un corte por revolucion desde el croquis y el eje seleccionados.",
                "{ \"angle_degrees\": 360, \"reverse\": false }", true, args =>
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    // An existing selection is used as is and is not checked for an axis.
                    // SelectSketchForFeature is tried only when nothing is selected, and the error
                    // is returned only if that fallback also fails.
                    if (SelectedObjectCount(model) == 0 && !SelectSketchForFeature(model))
                        return Error("Selecciona el croquis y su eje de revolucion.");
                    // Degrees become radians here, so the default of 360 becomes 2π.
                    double angle = D(args, "angle_degrees", 360.0) * Math.PI / 180.0;
                    // Zero and magnitudes above 360 degrees (with a 1e-9 tolerance) are rejected,
                    // but negative values are accepted. For example, -90 passes this check.
                    if (Math.Abs(angle) < 1e-9 || Math.Abs(angle) > Math.PI * 2.0 + 1e-9)
                        return Error("angle_degrees debe estar entre 0 y 360.");
                    // A negative angle flips the reverse flag by XOR, and only the magnitude is
                    // passed. For angle_degrees=-90 with reverse=false, the call gets reverse=true
                    // and π/2. A null FeatureManager yields a null feature, which still goes to
                    // FinalizeReturnedFeature.
                    Feature feature = model.FeatureManager?.FeatureRevolve2(true, true, false, true,
                        BoolArg(args, "reverse", false) ^ angle < 0, false, 0, 0, Math.Abs(angle), 0,
                        false, false, 0, 0, 0, 0, 0, true, true, true);
                    _lastSketchName = null;
                    // The summary converts back to degrees and keeps the sign, so -90 is reported
                    // as -90.
                    return FinalizeReturnedFeature(model, feature, "SolidWorks no pudo crear el corte por revolucion.",
                        new { angle_degrees = angle * 180.0 / Math.PI });
                }));

            // The three sweep tools share CreateSweepFeature. The flags (false,false) give a boss,
            // (true,false) a cut and (false,true) a surface.
            _tools.Add(UiTool("create_sweep", "Crea un saliente barrido. Los nombres permiten seleccionar perfil, trayectoria y guias sin depender de clics manuales.",
                "{ \"profile\": \"Croquis1\", \"path\": \"Croquis2\", \"guide_curves\": [], \"merge\": true, \"twist_degrees\": 0 }", true,
                args => CreateSweepFeature(args, false, false)));
            _tools.Add(UiTool("create_sweep_cut", "Crea un corte barrido desde un perfil y una trayectoria.",
                "{ \"profile\": \"Croquis1\", \"path\": \"Croquis2\", \"guide_curves\": [], \"twist_degrees\": 0 }", true,
                args => CreateSweepFeature(args, true, false)));
            _tools.Add(UiTool("create_swept_surface", "Crea una superficie barrida desde un perfil y una trayectoria.",
                "{ \"profile\": \"Croquis1\", \"path\": \"Croquis2\", \"guide_curves\": [], \"twist_degrees\": 0 }", true,
                args => CreateSweepFeature(args, false, true)));

            // The loft tools map to CreateLoftFeature with the same cut and surface flag pattern
            // as the sweeps.
            _tools.Add(UiTool("create_loft", "Crea un saliente por loft entre perfiles ordenados, con guias y linea central opcionales.",
                "{ \"profiles\": [\"Croquis1\", \"Croquis2\"], \"guide_curves\": [], \"centerline\": \"\", \"closed\": false, \"merge\": true }", true,
                args => CreateLoftFeature(args, false, false)));
            _tools.Add(UiTool("create_loft_cut", "Crea un corte por loft entre perfiles cerrados ordenados.",
                "{ \"profiles\": [\"Croquis1\", \"Croquis2\"], \"guide_curves\": [], \"centerline\": \"\", \"closed\": false }", true,
                args => CreateLoftFeature(args, true, false)));
            _tools.Add(UiTool("create_lofted_surface", "Crea una superficie por loft entre perfiles ordenados.",
                "{ \"profiles\": [\"Croquis1\", \"Croquis2\"], \"guide_curves\": [], \"centerline\": \"\", \"closed\": false }", true,
                args => CreateLoftFeature(args, false, true)));

            _tools.Add(UiTool("mirror_named_features", "Crea una simetria de features respecto a un plano o cara plana. Los nombres evitan selecciones ambiguas.",
                "{ \"feature_names\": [\"Saliente-Extruir1\"], \"mirror_plane\": \"Right Plane\", \"geometry_pattern\": true }", true,
                args =>
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    IList<string> names = StringListArg(args, "feature_names");
                    // The plane name comes from mirror_plane, then from plane, and otherwise
                    // defaults to empty, which is rejected below.
                    string plane = S(args, "mirror_plane", S(args, "plane", ""));
                    if (names.Count == 0) return Error("feature_names debe contener al menos una feature.");
                    if (string.IsNullOrWhiteSpace(plane)) return Error("mirror_plane es obligatorio.");
                    // The selection is cleared so that only the named features carry mark 1 before
                    // the plane is appended with mark 2.
                    model.ClearSelection2(true);
                    // Every name must be selectable. The first failure aborts and can leave the
                    // earlier features selected.
                    if (!SelectPathsWithMark(model, names, 1, false)) return Error("No se pudieron seleccionar todas las features de la simetria.");
                    string selectedPlane;
                    if (!SelectByPathInternal(model, plane, true, 2, out selectedPlane))
                        return Error("No se pudo seleccionar el plano de simetria.");
                    // The first argument is false here, so features are mirrored rather than
                    // bodies. merge and knit both default to true, unlike mirror_selected_geometry
                    // where merge defaults to false.
                    Feature feature = model.FeatureManager?.InsertMirrorFeature2(false, BoolArg(args, "geometry_pattern", true),
                        BoolArg(args, "merge", true), BoolArg(args, "knit", true), 0);
                    return FinalizeReturnedFeature(model, feature, "SolidWorks no pudo crear la simetria de features.",
                        new { feature_names = names.ToArray(), mirror_plane = plane });
                }));

            _tools.Add(UiTool("mirror_selected_geometry", "Crea una simetria de las features, caras o cuerpos seleccionados respecto a un plano o cara plana. Conserva el tipo de entidad mediante las marcas oficiales de SolidWorks.",
                "{ \"mode\": \"feature|face|body\", \"mirror_plane\": \"Right Plane\", \"geometry_pattern\": true, \"merge\": false, \"knit\": true }", true,
                args =>
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    // A missing mode defaults to body, and the value is trimmed and lowercased, so
                    // " Face " is accepted.
                    string mode = (S(args, "mode", "body") ?? "body").Trim().ToLowerInvariant();
                    // Each mode maps to the selection mark the mirror call reads: face 128,
                    // feature 1, body 256. Any other text yields -1 and is rejected.
                    int mark = mode == "face" ? 128 :
                               mode == "feature" ? 1 :
                               mode == "body" ? 256 : -1;
                    if (mark < 0) return Error("mode debe ser feature, face o body.");
                    SelectionMgr selection = model.SelectionManager as SelectionMgr;
                    int count = selection == null ? 0 : selection.GetSelectedObjectCount2(-1);
                    if (count == 0) return Error("Selecciona al menos una feature, cara o cuerpo para la simetria.");
                    int accepted = 0;
                    // Selection indices are 1-based, so the loop runs from 1 to count inclusive.
                    for (int index = 1; index <= count; index++)
                    {
                        object entity = selection.GetSelectedObject6(index, -1);
                        // Entities that do not match the mode are skipped and keep whatever mark
                        // they had. For example, with two faces and one body selected and
                        // mode=face, accepted ends at 2.
                        bool compatible = mode == "body" ? entity is Body2 :
                                          mode == "face" ? entity is Face2 :
                                          entity is Feature;
                        if (!compatible) continue;
                        // A failed mark change aborts the whole tool even if earlier entities were
                        // already marked.
                        if (!selection.SetSelectedObjectMark(index, mark, 0))
                            return Error("No se pudo preparar la seleccion para la simetria.");
                        accepted++;
                    }
                    if (accepted == 0) return Error("La seleccion actual no contiene entidades compatibles con mode=" + mode + ".");
                    // The plane is read after marking and is appended with mark 2, so the marked
                    // entities stay selected.
                    string plane = S(args, "mirror_plane", S(args, "plane", ""));
                    if (string.IsNullOrWhiteSpace(plane)) return Error("mirror_plane es obligatorio.");
                    if (!SelectByPathInternal(model, plane, true, 2, out string selectedPlane))
                        return Error("No se pudo seleccionar el plano de simetria.");
                    // Only body mode passes true as the first argument. merge defaults to false
                    // here.
                    Feature feature = model.FeatureManager?.InsertMirrorFeature2(mode == "body",
                        BoolArg(args, "geometry_pattern", true), BoolArg(args, "merge", false),
                        BoolArg(args, "knit", true), 0);
                    return FinalizeReturnedFeature(model, feature, "SolidWorks no pudo crear la simetria de " + mode + ".",
                        new { mode, selected_entities = accepted, mirror_plane = plane, merge_result = BoolArg(args, "merge", false) });
                }));

            _tools.Add(UiTool("move_selected_faces", "Edita directamente las caras seleccionadas mediante offset, traslacion o rotacion.",
                "{ \"mode\": \"offset|translate|rotate\", \"distance\": 0.002, \"reverse\": false, \"translation\": [0,0,0.002], \"rotation_axis\": [0,0,1], \"rotation_origin\": [0,0,0], \"angle_degrees\": 5 }", true,
                args =>
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    // Every selected object gets mark 1 without any type check, so non-face
                    // selections also reach InsertMoveFace3.
                    if (SelectedObjectCount(model) == 0) return Error("Selecciona una o mas caras para editar.");
                    if (!SetAllSelectionMarks(model, 1))
                        return Error("No se pudo preparar la seleccion de caras.");
                    string mode = (S(args, "mode", "offset") ?? "offset").Trim().ToLowerInvariant();
                    // Missing or non-array vectors come back as three zeros from VectorArg.
                    double[] translation = VectorArg(args, "translation", 3);
                    double[] rotationAxis = VectorArg(args, "rotation_axis", 3);
                    double[] rotationOrigin = VectorArg(args, "rotation_origin", 3);
                    int option; object trans = null; object rotation = null;
                    // The distance is read from distance, then from offset, then defaults to 0.
                    double distance = SignedLengthArg(args, "distance", SignedLengthArg(args, "offset", 0.0));
                    double rotationAngle = D(args, "angle_degrees", 0.0) * Math.PI / 180.0;
                    // translate and translation are aliases. Any unrecognized mode, for example
                    // "scale", falls through to the offset branch.
                    if (mode == "translate" || mode == "translation")
                    {
                        option = 1;
                        trans = translation;
                        // The translation is rejected only when all three components are below
                        // 1e-12 in magnitude.
                        if (translation.All(value => Math.Abs(value) < 1e-12))
                            return Error("translation debe contener un desplazamiento distinto de cero.");
                    }
                    else if (mode == "rotate" || mode == "rotation")
                    {
                        option = 2;
                        // The rotation array holds six values, the origin followed by the axis.
                        // The axis is not checked for zero length.
                        rotation = new double[] {
                            rotationOrigin[0], rotationOrigin[1], rotationOrigin[2],
                            rotationAxis[0], rotationAxis[1], rotationAxis[2]
                        };
                        if (Math.Abs(rotationAngle) < 1e-9)
                            return Error("angle_degrees debe ser distinto de cero.");
                    }
                    else
                    {
                        // Offset needs a non-zero distance; its sign is folded into the reverse
                        // flag in the call below.
                        option = 0;
                        if (Math.Abs(distance) < 1e-12)
                            return Error("distance debe ser distinto de cero.");
                    }
                    // The sign of the distance (of the angle in rotate mode) goes into the reverse flag, and only magnitudes are
                    // passed. For example, distance -0.002 with reverse=false gives reverse=true
                    // and 0.002. In rotate mode the distance is still passed and the angle is
                    // always given as a positive value.
                    Feature feature = model.FeatureManager?.InsertMoveFace3(option,
                        BoolArg(args, "reverse", false) ^ (option == 2 ? rotationAngle < 0 : distance < 0), Math.Abs(rotationAngle),
                        Math.Abs(distance), trans, rotation, 0, 0);
                    // The summary reports the signed distance and the angle in degrees as given,
                    // not the magnitudes passed to the API.
                    return FinalizeReturnedFeature(model, feature, "SolidWorks no pudo mover las caras seleccionadas.",
                        new { mode, distance, angle_degrees = rotationAngle * 180.0 / Math.PI });
                }));

            _tools.Add(UiTool("replace_selected_faces", "Reemplaza las caras objetivo seleccionadas por una cara o superficie de reemplazo seleccionada.",
                "{}", true,
                args =>
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    // Only the count is checked. The handler relies on the selection order:
                    // targets first and the replacement face or surface last.
                    if (SelectedObjectCount(model) < 2)
                        return Error("Selecciona primero las caras objetivo y al final la superficie de reemplazo.");
                    // InsertFeatureReplaceFace returns no feature. The feature names from before
                    // the call are captured and passed to CompleteFeatureOperation along with a
                    // projection that reports the resulting feature's name.
                    HashSet<string> before = CaptureFeatureNames(model);
                    model.InsertFeatureReplaceFace();
                    return CompleteFeatureOperation(model, before, "SolidWorks no pudo reemplazar las caras seleccionadas.",
                        feature => new { feature_name = feature.Name });
                }));

            _tools.Add(UiTool("create_simple_hole", "Crea un agujero simple en la cara o los puntos de croquis seleccionados.",
                "{ \"diameter\": 0.006, \"depth\": 0.02, \"through_all\": false, \"reverse\": false }", true,
                args =>
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    if (SelectedObjectCount(model) == 0) return Error("Selecciona una cara plana o puntos de croquis para el agujero.");
                    // Both lengths default to 0, so omitting diameter always fails the check
                    // below.
                    double diameter = LengthArg(args, "diameter", 0.0);
                    double depth = LengthArg(args, "depth", 0.0);
                    bool throughAll = BoolArg(args, "through_all", false);
                    if (diameter <= 0) return Error("diameter debe ser mayor que cero.");
                    // depth is only required for a blind hole. through_all=true with depth 0
                    // passes.
                    if (!throughAll && depth <= 0) return Error("depth debe ser mayor que cero si no es pasante.");
                    // The end condition switches between ThroughAll and Blind. When through_all is
                    // set, 0.001 is passed in the depth slot instead of the user depth.
                    Feature feature = model.FeatureManager?.SimpleHole2(diameter, true, false,
                        BoolArg(args, "reverse", false), throughAll ? (int)SolidWorks.Interop.swconst.swEndConditions_e.swEndCondThroughAll : (int)SolidWorks.Interop.swconst.swEndConditions_e.swEndCondBlind,
                        0, throughAll ? 0.001 : depth, 0, false, false, false, false, 0, 0, false, false, false, false, true,
                        true, false, true, false);
                    return FinalizeReturnedFeature(model, feature, "SolidWorks no pudo crear el agujero simple.",
                        new { diameter, depth, through_all = throughAll });
                }));
        }

        /// <summary>
        /// Builds a boss, cut or surface sweep after PrepareSweepSelection has arranged the profile
        /// (mark 1), path (mark 4) and guide (mark 2) selection. The surface flag is tested before
        /// cut, so passing both gives a surface.
        /// </summary>
        private object CreateSweepFeature(JObject args, bool cut, bool surface)
        {
            ModelDoc2 model; string error;
            if (!TryGetActivePart(out model, out error)) return Error(error);
            if (!PrepareSweepSelection(model, args, out error)) return Error(error);
            double twist = D(args, "twist_degrees", 0.0) * Math.PI / 180.0;
            // A twist above 1e-12 radians switches the twist control value from 0 to 8, and the
            // radian value is passed as the twist angle. For example, twist_degrees=90 gives
            // control 8 and π/2.
            int twistControl = Math.Abs(twist) > 1e-12 ? 8 : 0;
            Feature feature;
            if (surface)
            {
                feature = model.FeatureManager?.InsertSweepSurface3(
                    true, twistControl, true, true, 0, 0, 0, true, true, twist, true, false, 0, 0);
            }
            else if (cut)
            {
                feature = model.FeatureManager?.InsertCutSwept5(
                    true, false, twistControl, true, true, 0, 0, false, 0, 0, 0, 0, true, true,
                    twist, true, false, true, false, false, 0, 0);
            }
            else
            {
                // Only the boss variant reads merge, which defaults to true. The cut and surface
                // calls ignore it.
                feature = model.FeatureManager?.InsertProtrusionSwept4(
                    true, false, twistControl, true, true, 0, 0, false, 0, 0, 0, 0,
                    BoolArg(args, "merge", true), true, true, twist, true, false, 0, 0);
            }
            // Cleared even when the feature call returned null.
            _lastSketchName = null;
            return FinalizeReturnedFeature(model, feature,
                surface ? "SolidWorks no pudo crear la superficie barrida." :
                cut ? "SolidWorks no pudo crear el corte barrido." : "SolidWorks no pudo crear el saliente barrido.",
                new { cut, surface, twist_degrees = twist * 180.0 / Math.PI });
        }

        /// <summary>
        /// Builds a loft boss, cut or surface from ordered named profiles, with optional guide
        /// curves and a centerline. The surface flag takes precedence over cut.
        /// </summary>
        private object CreateLoftFeature(JObject args, bool cut, bool surface)
        {
            ModelDoc2 model; string error;
            if (!TryGetActivePart(out model, out error)) return Error(error);
            IList<string> profiles = StringListArg(args, "profiles");
            // The count is taken after StringListArg removes duplicates that differ only in case,
            // so ["Croquis1","croquis1"] counts as one profile and is rejected.
            if (profiles.Count < 2) return Error("profiles debe contener al menos dos perfiles ordenados.");
            model.ClearSelection2(true);
            // Profiles get mark 1 in list order. The first replaces the (already cleared)
            // selection and the rest are appended.
            if (!SelectPathsWithMark(model, profiles, 1, false)) return Error("No se pudieron seleccionar todos los perfiles del loft.");
            IList<string> guides = StringListArg(args, "guide_curves");
            // Guides are appended with mark 2 only when some are given. This check matters because
            // SelectPathsWithMark returns false for an empty list.
            if (guides.Count > 0 && !SelectPathsWithMark(model, guides, 2, true)) return Error("No se pudieron seleccionar todas las curvas guia.");
            string centerline = S(args, "centerline", "");
            // A non-blank centerline is appended with mark 4. A blank one is skipped.
            if (!string.IsNullOrWhiteSpace(centerline) && !SelectByPathInternal(model, centerline, true, 4, out _))
                return Error("No se pudo seleccionar la linea central del loft.");
            // closed is passed to the cut and boss calls only. The surface call does not receive
            // it.
            bool closed = BoolArg(args, "closed", false);
            Feature feature;
            if (surface)
            {
                // The profile count is passed as a short, and a flag tells the call whether a
                // centerline was supplied.
                feature = model.FeatureManager?.InsertNetBlend2((short)0, (short)profiles.Count, (short)0,
                    !string.IsNullOrWhiteSpace(centerline), 1, false, false, true, true, false, 0, 0, false,
                    0, false, false, 0, false, 0, false, false);
            }
            else if (cut)
            {
                feature = model.FeatureManager?.InsertCutBlend(closed, true, false, 1, 0, 0, false, 0, 0,
                    0, true, true);
            }
            else
            {
                feature = model.FeatureManager?.InsertProtrusionBlend2(closed, true, false, 1, 0, 0, 1, 1,
                    true, true, false, 0, 0, 0, BoolArg(args, "merge", true), true, true, 0);
            }
            return FinalizeReturnedFeature(model, feature,
                surface ? "SolidWorks no pudo crear la superficie por loft." :
                cut ? "SolidWorks no pudo crear el corte por loft." : "SolidWorks no pudo crear el saliente por loft.",
                new { profiles = profiles.ToArray(), guides = guides.ToArray(), cut, surface, closed });
        }

        /// <summary>
        /// Two ways to supply the inputs. With profile and path names, the selection is rebuilt
        /// from those names. Without names, the first two existing selections are re-marked as
        /// profile and path. error is an empty string on success.
        /// </summary>
        private bool PrepareSweepSelection(ModelDoc2 model, JObject args, out string error)
        {
            string profile = S(args, "profile", "");
            string path = S(args, "path", "");
            // Naming either profile or path switches to named mode, and then both become
            // mandatory.
            bool hasNames = !string.IsNullOrWhiteSpace(profile) || !string.IsNullOrWhiteSpace(path);
            if (hasNames)
            {
                if (string.IsNullOrWhiteSpace(profile) || string.IsNullOrWhiteSpace(path))
                {
                    error = "profile y path son obligatorios cuando se usan referencias por nombre.";
                    return false;
                }
                model.ClearSelection2(true);
                // The profile replaces the selection with mark 1. The path is appended with mark 4
                // and the guides with mark 2, keeping all three sets selected together.
                if (!SelectByPathInternal(model, profile, false, 1, out _)) { error = "No se pudo seleccionar el perfil del barrido."; return false; }
                if (!SelectByPathInternal(model, path, true, 4, out _)) { error = "No se pudo seleccionar la trayectoria del barrido."; return false; }
                IList<string> guides = StringListArg(args, "guide_curves");
                if (guides.Count > 0 && !SelectPathsWithMark(model, guides, 2, true)) { error = "No se pudieron seleccionar todas las curvas guia del barrido."; return false; }
                error = "";
                return true;
            }
            // With no names given, at least two objects must already be selected.
            SelectionMgr selection = model.SelectionManager as SelectionMgr;
            int count = selection == null ? 0 : selection.GetSelectedObjectCount2(-1);
            if (count < 2)
            {
                error = "Selecciona el perfil y la trayectoria, o indica profile y path por nombre.";
                return false;
            }
            // Selection order decides roles: the first object becomes the profile (mark 1) and the
            // second the path (mark 4). Any further selected objects keep their existing marks.
            bool first = selection.SetSelectedObjectMark(1, 1, 0);
            bool second = selection.SetSelectedObjectMark(2, 4, 0);
            error = first && second ? "" : "No se pudo preparar el orden de seleccion del barrido.";
            return first && second;
        }

        /// <summary>
        /// Reads a string list under a case-insensitive key. A JSON array or a comma- or
        /// semicolon-separated string both work, and a missing key gives an empty list.
        /// </summary>
        private static IList<string> StringListArg(JObject args, string key)
        {
            var result = new List<string>();
            JToken token;
            if (args == null || !args.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out token) || token == null)
                return result;
            if (token.Type == JTokenType.Array)
            {
                foreach (JToken child in token.Children())
                {
                    // Non-string array items use their JSON text, so a number 5 becomes "5". Blank
                    // items are dropped and the rest are trimmed.
                    string item = child.Type == JTokenType.String ? child.Value<string>() : child.ToString();
                    if (!string.IsNullOrWhiteSpace(item)) result.Add(item.Trim());
                }
            }
            else
            {
                string text = token.Type == JTokenType.String ? token.Value<string>() : token.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                    result.AddRange(text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(item => item.Trim()));
            }
            // Entries that differ only in letter case collapse to one.
            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Selects each path with the given mark. Only the first selection honors append; later
        /// ones always append so earlier paths stay selected. Returns false on the first failure,
        /// leaving earlier selections in place, and also returns false for an empty list.
        /// </summary>
        private static bool SelectPathsWithMark(ModelDoc2 model, IEnumerable<string> paths, int mark, bool append)
        {
            bool any = false;
            foreach (string path in paths ?? Enumerable.Empty<string>())
            {
                if (!SelectByPathInternal(model, path, append || any, mark, out _)) return false;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Assigns one mark to every selected object. Returns false for a null model, an empty
        /// selection or the first failed mark change, and stops at that failure.
        /// </summary>
        private static bool SetAllSelectionMarks(ModelDoc2 model, int mark)
        {
            SelectionMgr selection = model == null ? null : model.SelectionManager as SelectionMgr;
            int count = selection == null ? 0 : selection.GetSelectedObjectCount2(-1);
            if (count == 0) return false;
            for (int i = 1; i <= count; i++)
                if (!selection.SetSelectedObjectMark(i, mark, 0)) return false;
            return true;
        }

        /// <summary>
        /// Parses a fixed-size numeric vector. The result length is at least 1, and missing, null
        /// or non-array values give all zeros.
        /// </summary>
        private static double[] VectorArg(JObject args, string key, int size)
        {
            var result = new double[Math.Max(1, size)];
            JToken token;
            if (args == null || !args.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out token) || token == null ||
                token.Type != JTokenType.Array) return result;
            int index = 0;
            foreach (JToken child in token.Children())
            {
                // Extra array elements beyond size are ignored.
                if (index >= result.Length) break;
                double value;
                string text = child.Type == JTokenType.String ? child.ToString() : child.ToString(Newtonsoft.Json.Formatting.None);
                // Parsing uses the invariant culture, so "0.002" works regardless of locale. An
                // unparsable entry leaves 0 but still uses its position, so [1,"x",3] gives
                // [1,0,3].
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    result[index] = value;
                index++;
            }
            return result;
        }
    }
}
