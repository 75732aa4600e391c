/*
 * Registers SolidWorks tools that the agent calls by name with a JSON argument object: renaming
 * the active document, Hole Wizard holes, helices, offset reference planes and reference points.
 * Each handler reads the active document through Sw(), checks its type and sketch state, and reads
 * loosely typed arguments through helpers such as S, D, LengthArg and BoolArg. Handlers either
 * work from the user's current selection or select a standard plane themselves before calling the
 * FeatureManager or SketchManager API. Results are wrapped in Ok or Error. Created features are
 * tracked in _identityStore so their returned entity ids can be referred to later.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Management;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Adds two tools to _tools; each lambda runs only when the tool is called, not while it is
        /// being registered.
        /// </summary>
        private void RegisterMcpAdapterTools()
        {
            _tools.Add(UiTool("rename_document",
                "Guarda el documento activo con un nuevo nombre manteniendo su extension y activa la nueva referencia. No elimina el archivo original.",
                "{ \"newName\": \"nombre sin extension\", \"searchFolders\": \"carpeta de destino opcional\" }", true, args =>
            {
                // Works on whatever document is active, of any type, and fails with no change when
                // nothing is open.
                var doc = Sw().ActiveDoc as ModelDoc2;
                if (doc == null) return Error("No hay documento activo.");
                // "newName" wins over "new_name"; the name is passed through SanitizeFileName
                // before the empty check, so a name made only of removed characters is rejected
                // here.
                var requestedName = SanitizeFileName(S(args, "newName", S(args, "new_name", "")));
                if (string.IsNullOrWhiteSpace(requestedName)) return Error("newName es obligatorio.");
                var oldPath = doc.GetPathName();
                // A saved document keeps its own extension. An unsaved one has an empty path, so
                // the extension comes from its type, with parts as the default for any type that
                // is neither an assembly nor a drawing.
                var extension = !string.IsNullOrWhiteSpace(oldPath)
                    ? System.IO.Path.GetExtension(oldPath)
                    : doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY ? ".SLDASM"
                    : doc.GetType() == (int)swDocumentTypes_e.swDocDRAWING ? ".SLDDRW" : ".SLDPRT";
                var folder = S(args, "searchFolders", S(args, "folder", ""));
                // The folder falls back to the document's own folder, or to the desktop when the
                // document has never been saved.
                if (string.IsNullOrWhiteSpace(folder)) folder = string.IsNullOrWhiteSpace(oldPath)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                    : System.IO.Path.GetDirectoryName(oldPath);
                if (string.IsNullOrWhiteSpace(folder)) return Error("No se pudo determinar la carpeta de destino.");
                // Creates the target folder if it is missing, so SaveAs is not given a path inside
                // a folder that does not exist.
                System.IO.Directory.CreateDirectory(folder);
                // Any extension the caller typed is dropped and the document's extension is
                // applied, so "bracket.step" on a part becomes "bracket.SLDPRT".
                var targetPath = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(requestedName) + extension);
                int errors = 0, warnings = 0;
                // SaveAs re-points the open document to the new file; the old file is left on disk
                // untouched.
                var saved = doc.Extension.SaveAs(targetPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                    null, ref errors, ref warnings);
                // The errors value filled in by SaveAs is reported as the failure code; on success
                // only the warnings count is returned.
                if (!saved) return Error("SolidWorks no pudo guardar el documento con el nuevo nombre. Codigo=" + errors);
                return Ok(new { oldPath = oldPath, newPath = targetPath, saveWarnings = warnings });
            }));

            _tools.Add(UiTool("create_hole_wizard",
                "Crea una operacion Hole Wizard real sobre la cara/plano y puntos seleccionados. Admite agujero simple, avellanado, escariado y roscado metrico.",
                "{ \"holeType\": \"simple|counterbore|countersink|tapped\", \"standard\": \"ansi_metric|iso|din\", \"fastenerType\": 0, \"size\": \"M6\", \"diameter\": \"longitud opcional\", \"endCondition\": \"blind|through_all|through_next|up_to_next\", \"depth\": \"longitud\", \"reverse\": false }",
                true, args =>
                {
                    ModelDoc2 doc; string error;
                    if (!TryGetActivePart(out doc, out error)) return Error(error);
                    // Hole Wizard positions come from the current selection, so the tool refuses
                    // to run with nothing selected.
                    if (SelectedObjectCount(doc) < 1) return Error("Selecciona una cara/plano y los puntos de posicion antes de usar Hole Wizard.");
                    var holeType = (S(args, "holeType", S(args, "hole_type", "simple")) ?? "simple").Trim().ToLowerInvariant();
                    var endName = (S(args, "endCondition", S(args, "end_condition", "blind")) ?? "blind").Trim().ToLowerInvariant();
                    // Three spellings count as through-all; "through" decides both the hole-type
                    // code chosen below and the end-condition code.
                    var through = endName == "through_all" || endName == "through-all" || endName == "through";
                    short fastenerType;
                    // Each hole type has one code for blind holes and another for through holes.
                    // Any unrecognised holeType, including "simple", falls to the last branch.
                    if (holeType == "counterbore") fastenerType = through ? (short)14 : (short)10;
                    else if (holeType == "countersink") fastenerType = through ? (short)29 : (short)24;
                    else if (holeType == "tapped" || holeType == "tap" || holeType == "threaded") fastenerType = through ? (short)33 : (short)31;
                    else fastenerType = through ? (short)25 : (short)22;
                    // The standard name is converted to the integer the API expects; see
                    // HoleStandardFromName.
                    var standard = HoleStandardFromName(S(args, "standard", "ansi_metric"));
                    var size = (S(args, "size", "M6") ?? "M6").Trim().ToUpperInvariant();
                    // An explicit "diameter" overrides the one derived from the size string; a
                    // non-positive result stops the tool before any feature is attempted.
                    var diameter = LengthArg(args, "diameter", MetricDiameterFromSize(size));
                    if (diameter <= 0) return Error("No se pudo determinar el diametro del agujero.");
                    // The default depth is three diameters, but never under 0.01, so a 0.006
                    // diameter gives 0.018 while a 0.002 diameter gives 0.01.
                    var depth = LengthArg(args, "depth", Math.Max(0.01, diameter * 3.0));
                    // through_next maps to 2, up_to_next to 11, through-all to 1, and blind or any
                    // unknown name to 0.
                    short endCondition = (short)(endName == "through_next" || endName == "through-next" ? 2 :
                        endName == "up_to_next" || endName == "up-to-next" ? 11 : through ? 1 : 0);
                    var fm = doc.FeatureManager;
                    // The computed hole-type code goes first and the caller's "fastenerType"
                    // third, clamped to zero or more. The remaining sizes are scaled from the
                    // diameter, for example 1.8 and 0.25 times it, and the angle is a right angle.
                    var feature = fm == null ? null : fm.HoleWizard5((int)fastenerType, standard,
                        Math.Max(0, IntArg(args, "fastenerType", IntArg(args, "fastener_type", 0))),
                        size, endCondition, diameter, depth, depth, diameter * 1.8, diameter * 0.25, Math.PI / 2.0,
                        diameter, diameter, depth, 0, 0, 0, 0, 0, 0, "6H", BoolArg(args, "reverse", false), true, true, false, true, false) as Feature;
                    // FinalizeReturnedFeature handles both a null feature, reporting the message
                    // given, and a created one, attaching the summary object.
                    return FinalizeReturnedFeature(doc, feature, "SolidWorks no pudo crear la operacion Hole Wizard con la seleccion actual.",
                        new { holeType = holeType, standard = standard, size = size, diameter = diameter, depth = depth, endCondition = endName });
                }));
        }

        /// <summary>
        /// Maps a standard name to the integer code passed to HoleWizard5.
        /// </summary>
        private static int HoleStandardFromName(string name)
        {
            // Null becomes "ansi_metric", and the comparison ignores case and surrounding spaces.
            name = (name ?? "ansi_metric").Trim().ToLowerInvariant();
            if (name == "iso") return 8;
            if (name == "din") return 4;
            if (name == "bsi") return 2;
            if (name == "jis") return 9;
            if (name == "ansi_inch") return 0;
            // "ansi_metric" and any unlisted name both return 1.
            return 1;
        }


        /// <summary>
        /// Registers the helix, offset plane and reference point tools. All three need an active
        /// part with no open sketch.
        /// </summary>
        private void RegisterProfessionalReferenceTools()
        {
            _tools.Add(UiTool("create_helix_spiral",
                "Crea una helice parametrica reutilizable como trayectoria de barrido. No crea una rosca por si sola: el modelo decide el perfil y la operacion posterior para resortes, roscas, sinfines u otras formas helicoidales.",
                "{ \"plane\": \"Top|Front|Right|selected\", \"base_diameter\": 0.02, \"height\": 0.05, \"pitch\": 0.002, \"revolutions\": 25, \"direction\": \"right|left\", \"reverse_axis\": false, \"taper_angle\": 0.0, \"taper_outward\": false, \"start_angle\": 0.0, \"name\": \"HelixPath\" }",
                true, args =>
                {
                    var doc = Sw().ActiveDoc as ModelDoc2;
                    // Helices are only built in parts, and only outside sketch editing, because
                    // the tool opens and closes its own sketch.
                    if (doc == null || doc.GetType() != (int)swDocumentTypes_e.swDocPART) return Error("Se necesita una pieza activa para crear una helice.");
                    if (doc.GetActiveSketch2() != null) return Error("Sal del croquis activo antes de crear una helice.");
                    var diameter = LengthArg(args, "base_diameter", LengthArg(args, "diameter", 0));
                    var height = LengthArg(args, "height", 0);
                    var pitch = LengthArg(args, "pitch", 0);
                    var revolutions = D(args, "revolutions", 0);
                    // Any two of height, pitch and revolutions are enough: pitch 0.002 with 25
                    // revolutions gives height 0.05, and height 0.05 with 25 revolutions gives
                    // pitch 0.002.
                    if (height <= 0 && pitch > 0 && revolutions > 0) height = pitch * revolutions;
                    if (pitch <= 0 && height > 0 && revolutions > 0) pitch = height / revolutions;
                    // Revolutions are not stored; the reported count is recomputed as height /
                    // pitch, so it can differ from an input that did not match height and pitch.
                    if (diameter <= 0 || height <= 0 || pitch <= 0) return Error("base_diameter, height y pitch deben ser mayores que cero; revolutions puede sustituir height o pitch.");
                    var plane = S(args, "plane", "Top");
                    var ext = doc.Extension;
                    var sm = doc.SketchManager;
                    if (ext == null || sm == null) return Error("No se pudo acceder a las operaciones de croquis de SolidWorks.");
                    // For a named plane the selection is cleared first, so the new sketch is
                    // placed on exactly that plane.
                    if (!string.Equals(plane, "selected", StringComparison.OrdinalIgnoreCase))
                    {
                        doc.ClearSelection2(true);
                        if (!ext.SelectByID2(PlaneFeatureName(plane), "PLANE", 0, 0, 0, false, 0, null, 0))
                            return Error("No se pudo seleccionar el plano " + plane + " para la helice.");
                    }
                    else
                    {
                        // With plane=selected the caller's selection is used as-is, and exactly
                        // one selected object is required.
                        var sel = doc.SelectionManager as SelectionMgr;
                        if (sel == null || sel.GetSelectedObjectCount2(-1) != 1)
                            return Error("Para plane=selected debe haber exactamente un plano o una cara plana seleccionada.");
                    }
                    // The first InsertSketch opens a sketch on the selected plane, the circle
                    // centred at the origin is drawn, and the second call closes the sketch.
                    sm.InsertSketch(true);
                    sm.CreateCircle(0, 0, 0, diameter / 2.0, 0, 0);
                    sm.InsertSketch(true);
                    // The closed sketch must be the only selection, because InsertHelix builds
                    // from the selected circular sketch.
                    var sketch = LastSketchFeature(doc);
                    if (sketch == null || !sketch.Select2(false, 0))
                        return Error("No se pudo crear o seleccionar el croquis circular base de la helice.");
                    var direction = (S(args, "direction", "right") ?? "right").Trim().ToLowerInvariant();
                    // Only "left", "izquierda" and "left_handed" give a left-hand helix; every
                    // other value is right-handed.
                    var rightHanded = !(direction == "left" || direction == "izquierda" || direction == "left_handed");
                    var reverseAxis = BoolArg(args, "reverse_axis", false);
                    var taper = D(args, "taper_angle", 0);
                    // A taper below 1e-12 in magnitude counts as no taper.
                    var useTaper = Math.Abs(taper) > 1e-12;
                    var taperOutward = BoolArg(args, "taper_outward", false);
                    var startAngle = D(args, "start_angle", 0);
                    // The outward-taper flag is only passed when a non-zero taper angle was
                    // requested. With no taper it has no effect, so taper_outward alone is
                    // ignored. The helix is built reversed unless reverse_axis asks otherwise.
                    doc.InsertHelix(!reverseAxis, rightHanded, useTaper, useTaper && taperOutward,
                        (int)swHelixDefinedBy_e.swHelixDefinedByHeightAndPitch,
                        height, pitch, 0, taper, startAngle);
                    // The helix is taken to be the newest feature in the tree, since InsertHelix
                    // returns no feature.
                    var helix = LastFeature(doc);
                    if (helix == null) return Error("SolidWorks no pudo crear la helice con los parametros solicitados.");
                    var requestedName = S(args, "name", "");
                    if (!string.IsNullOrWhiteSpace(requestedName))
                    {
                        // A rename that SolidWorks rejects, such as a duplicate name, is ignored
                        // and the default name is kept.
                        try { helix.Name = requestedName.Trim(); } catch { }
                    }
                    // If the rebuild fails, the helix and sketch stay in the model even though an
                    // error is returned.
                    if (!doc.EditRebuild3()) return Error("La helice fue insertada, pero el modelo no pudo reconstruirse.");
                    // Both the base sketch and the helix are tracked, and their ids are returned
                    // for later sweeps or edits.
                    var sketchRef = _identityStore.Track(doc, sketch, "feature", sketch.Name, sketch.GetTypeName2());
                    var helixRef = _identityStore.Track(doc, helix, "feature", helix.Name, helix.GetTypeName2());
                    doc.ClearSelection2(true);
                    return Ok(new
                    {
                        helixFeature = helix.Name,
                        helixEntityId = helixRef == null ? "" : helixRef.Id,
                        baseSketchFeature = sketch.Name,
                        baseSketchEntityId = sketchRef == null ? "" : sketchRef.Id,
                        plane = plane,
                        baseDiameter = diameter,
                        height = height,
                        pitch = pitch,
                        revolutions = height / pitch,
                        direction = rightHanded ? "right" : "left",
                        reverseAxis = reverseAxis,
                        taperAngle = taper,
                        startAngle = startAngle
                    });
                }));

            // Builds a parallel plane from a standard plane or a single selected face or plane.
            _tools.Add(UiTool("create_offset_reference_plane",
                "Crea un plano de referencia paralelo a un plano estandar o a una cara/plano seleccionado, con offset firmado.",
                "{ \"reference\": \"Front|Top|Right|selected\", \"offset\": 0.01, \"flip\": false, \"name\": \"SplitPlane\" }",
                true, args =>
                {
                    var doc = Sw().ActiveDoc as ModelDoc2;
                    if (doc == null || doc.GetType() != (int)swDocumentTypes_e.swDocPART) return Error("Se necesita una pieza activa para crear un plano de referencia.");
                    if (doc.GetActiveSketch2() != null) return Error("Sal del croquis activo antes de crear un plano de referencia.");
                    var reference = S(args, "reference", S(args, "plane", "Front"));
                    var sel = doc.SelectionManager as SelectionMgr;
                    // The count is read before any clearing and is only checked in the "selected"
                    // branch.
                    int selected = sel == null ? 0 : sel.GetSelectedObjectCount2(-1);
                    if (!string.Equals(reference, "selected", StringComparison.OrdinalIgnoreCase))
                    {
                        doc.ClearSelection2(true);
                        var ext = doc.Extension;
                        if (ext == null || !ext.SelectByID2(PlaneFeatureName(reference), "PLANE", 0, 0, 0, false, 0, null, 0))
                            return Error("No se pudo seleccionar el plano de referencia " + reference + ".");
                    }
                    else if (selected != 1)
                    {
                        return Error("Para reference=selected debe haber exactamente una cara plana o un plano seleccionado.");
                    }
                    // Offsets above 0.5 in magnitude are taken as millimetres; see
                    // SignedLengthArg.
                    var offset = SignedLengthArg(args, "offset", 0);
                    // A negative offset flips the side, and flip=true with a negative offset
                    // cancels out, leaving the plane on the unflipped side.
                    var flip = BoolArg(args, "flip", false) ^ (offset < 0);
                    // Zero offset and non-zero offset use different constraint codes; the flip bit
                    // 256 is added on top of either.
                    int constraints = Math.Abs(offset) < 1e-12 ? 4 : 8;
                    if (flip) constraints |= 256;
                    var fm = doc.FeatureManager;
                    // Only the magnitude is passed; the sign is already encoded in the flip bit.
                    var feature = fm == null ? null : fm.InsertRefPlane(constraints, Math.Abs(offset), 0, 0, 0, 0) as Feature;
                    // The selection is cleared whether or not the plane was created.
                    doc.ClearSelection2(true);
                    if (feature == null) return Error("SolidWorks no pudo crear el plano de referencia.");
                    var requestedName = S(args, "name", "");
                    if (!string.IsNullOrWhiteSpace(requestedName))
                    {
                        // A rejected rename is ignored, as for the helix.
                        try { feature.Name = requestedName.Trim(); } catch { }
                    }
                    // The returned offset keeps the caller's sign, in metres.
                    var planeRef = _identityStore.Track(doc, feature, "feature", feature.Name, feature.GetTypeName2());
                    return Ok(new { feature = feature.Name, entityId = planeRef == null ? "" : planeRef.Id,
                        reference = reference, offset = offset, flip = flip });
                }));

            // Places reference points on geometry the caller has already selected; the mode
            // chooses the construction type.
            _tools.Add(UiTool("create_reference_point_from_selection",
                "Crea uno o varios puntos de referencia desde geometria seleccionada: punto de croquis, centro de arista, centro de cara, interseccion o posicion sobre curva.",
                "{ \"mode\": \"sketch_point|edge_center|face_center|intersection|along_curve\", \"distance\": 0.01, \"percentage\": 50, \"count\": 1 }",
                true, args =>
                {
                    var doc = Sw().ActiveDoc as ModelDoc2;
                    if (doc == null || doc.GetType() != (int)swDocumentTypes_e.swDocPART) return Error("Se necesita una pieza activa para crear puntos de referencia.");
                    if (doc.GetActiveSketch2() != null) return Error("Sal del croquis activo antes de crear el punto de referencia.");
                    var sel = doc.SelectionManager as SelectionMgr;
                    int selected = sel == null ? 0 : sel.GetSelectedObjectCount2(-1);
                    // All modes need a selection; whether it suits the chosen mode is left to
                    // SolidWorks.
                    if (selected == 0) return Error("Selecciona primero la geometria que define el punto de referencia.");
                    var mode = (S(args, "mode", "sketch_point") ?? "sketch_point").Trim().ToLowerInvariant();
                    int type;
                    int options = 0;
                    double percentage = 0;
                    // Count is clamped to 1 to 100, so 0 becomes 1 and 500 becomes 100.
                    var count = Math.Max(1, Math.Min(100, IntArg(args, "count", 1)));
                    switch (mode)
                    {
                        case "sketch_point": type = 7; break;
                        case "edge_center": type = 3; break;
                        case "face_center": type = 4; break;
                        case "intersection": type = 6; break;
                        // along_curve places points along a selected curve, either by percentage
                        // (option 1) or by a distance (option 0).
                        case "along_curve":
                            type = 2;
                            // The presence of "percentage" alone chooses percentage mode; its
                            // value is passed raw, with 50 as the default.
                            if (HasArg(args, "percentage")) { options = 1; percentage = D(args, "percentage", 50); }
                            else
                            {
                                // The distance goes into the same variable as the percentage, so
                                // the "percentage" field in the result holds the distance in this
                                // case.
                                percentage = LengthArg(args, "distance", 0);
                                if (percentage <= 0) return Error("distance debe ser mayor que cero para mode=along_curve.");
                            }
                            break;
                        default:
                            // Unknown modes are rejected before the FeatureManager is touched.
                            return Error("mode no soportado. Usa sketch_point, edge_center, face_center, intersection o along_curve.");
                    }
                    var fm = doc.FeatureManager;
                    // The count argument asks for that many points in one feature.
                    var feature = fm == null ? null : fm.InsertReferencePoint(type, options, percentage, count) as Feature;
                    doc.ClearSelection2(true);
                    if (feature == null) return Error("SolidWorks no pudo crear el punto de referencia con la seleccion actual.");
                    var pointRef = _identityStore.Track(doc, feature, "feature", feature.Name, feature.GetTypeName2());
                    return Ok(new { feature = feature.Name, entityId = pointRef == null ? "" : pointRef.Id, mode = mode, count = count, percentage = percentage });
                }));
        }

        /// <summary>
        /// Reads a length that may be negative. A magnitude above 0.5 is treated as millimetres and
        /// anything smaller as metres.
        /// </summary>
        private static double SignedLengthArg(JObject args, string key, double fallback)
        {
            var value = D(args, key, fallback);
            // 10 becomes 0.01, -20 becomes -0.02, 0.01 stays 0.01, and exactly 0.5 stays 0.5
            // metres.
            return Math.Abs(value) > 0.5 ? value / 1000.0 : value;
        }
    }
}
