/*
 * Adds solid-modeling tools to the agent's tool list, each working on the active SolidWorks part
 * and on whatever the user has already selected. Every tool delegate checks that a part is active,
 * reads its JSON arguments and range-checks them, then calls one SolidWorks feature API. Some APIs
 * (InsertFeatureShell, InsertDome, InsertRib2) return nothing useful. For these, the tool saves
 * the feature names first, and CompleteFeatureOperation later finds the new feature by walking the
 * tree. Tools that get a Feature back pass it to FinalizeReturnedFeature, which rebuilds the part,
 * registers the feature with the identity store and returns an Ok payload. Pattern and body tools
 * re-mark the current selection before the call: mark 4 for seeds, and mark 1 or 2 for the
 * direction references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Each Add call registers one named tool with its description, an example argument JSON
        /// and its handler delegate.
        /// </summary>
        private void RegisterProfessionalSolidTools()
        {
            this._tools.Add(
                UiTool(
                    "create_shell",
                    "Crea un vaciado en el solido activo. Las caras seleccionadas se eliminan para formar las aberturas.",
                    "{ \"thickness\": 0.002, \"outward\": false }",
                    true,
                    delegate(JObject args)
                    {
                        SolidWorks.Interop.sldworks.ModelDoc2 model; string error;
                        if (!this.TryGetActivePart(out model, out error)) return Error(error);
                        // A missing thickness defaults to 0, so the positive check on the next
                        // line rejects it.
                        double thickness = LengthArg(args, "thickness", 0);
                        if (thickness <= 0) return Error("thickness debe ser mayor que cero.");
                        // InsertFeatureShell works on the current selection, so the faces to open
                        // must already be selected before the tool runs.
                        if (SelectedObjectCount(model) == 0) return Error("Selecciona una o mas caras que se abriran en el vaciado.");
                        // The names are captured right before the insert, so any name missing from
                        // this set afterwards belongs to a feature created by the call.
                        HashSet<string> baseline = CaptureFeatureNames(model);
                        // The return value is ignored. Success is judged only by whether
                        // CompleteFeatureOperation finds a new feature after the rebuild.
                        model.InsertFeatureShell(thickness, BoolArg(args, "outward", false));
                        return CompleteFeatureOperation(
                            model,
                            baseline,
                            "SolidWorks no pudo crear el vaciado.",
                            delegate(SolidWorks.Interop.sldworks.Feature feature) { return new { feature = feature.Name, thickness = thickness, outward = BoolArg(args, "outward", false) }; });
                    }));

            this._tools.Add(
                UiTool(
                    "create_dome",
                    "Crea una cupula sobre una o varias caras seleccionadas.",
                    "{ \"height\": 0.005, \"reverse\": false, \"elliptical\": true }",
                    true,
                    delegate(JObject args)
                    {
                        SolidWorks.Interop.sldworks.ModelDoc2 model; string error;
                        if (!this.TryGetActivePart(out model, out error)) return Error(error);
                        // A missing height defaults to 0 and is rejected by the check below.
                        // Negative heights are also rejected, so the direction can only be flipped
                        // through reverse.
                        double height = LengthArg(args, "height", 0);
                        if (height <= 0) return Error("height debe ser mayor que cero.");
                        if (SelectedObjectCount(model) == 0) return Error("Selecciona las caras que recibiran la cupula.");
                        bool reverse = BoolArg(args, "reverse", false);
                        // elliptical defaults to true, unlike the other flags, which default to
                        // false.
                        bool elliptical = BoolArg(args, "elliptical", true);
                        HashSet<string> baseline = CaptureFeatureNames(model);
                        model.InsertDome(height, reverse, elliptical);
                        return CompleteFeatureOperation(
                            model,
                            baseline,
                            "SolidWorks no pudo crear la cupula.",
                            delegate(SolidWorks.Interop.sldworks.Feature feature) { return new { feature = feature.Name, height = height, reverse = reverse, elliptical = elliptical }; });
                    }));

            this._tools.Add(
                UiTool(
                    "create_rib",
                    "Crea un nervio desde un croquis abierto seleccionado.",
                    "{ \"thickness\": 0.003, \"both_sides\": true, \"reverse_thickness\": false, \"reverse_material\": false, \"draft_degrees\": 0, \"normal_to_sketch\": true }",
                    true,
                    delegate(JObject args)
                    {
                        SolidWorks.Interop.sldworks.ModelDoc2 model; string error;
                        if (!this.TryGetActivePart(out model, out error)) return Error(error);
                        // An open sketch in edit mode makes the tool fail at once. The sketch has
                        // to be closed and then selected as a finished feature.
                        if (model.GetActiveSketch2() != null) return Error("Cierra el croquis antes de crear el nervio.");
                        double thickness = LengthArg(args, "thickness", 0);
                        if (thickness <= 0) return Error("thickness debe ser mayor que cero.");
                        // If nothing is selected, SelectSketchForFeature gets a chance to pick the
                        // sketch. The error is returned only when that also fails.
                        if (SelectedObjectCount(model) == 0 && !SelectSketchForFeature(model)) return Error("Selecciona un croquis abierto para crear el nervio.");
                        // Converts degrees to radians, keeping the sign. For example, -3° becomes
                        // about -0.05236 rad, which then drives the two draft flags below.
                        double draft = D(args, "draft_degrees", 0) * Math.PI / 180.0;
                        HashSet<string> baseline = CaptureFeatureNames(model);
                        // The draft is switched on only when its magnitude exceeds 1e-12. The sign
                        // becomes the separate boolean (draft < 0), and only the absolute angle is
                        // passed.
                        model.InsertRib2(
                            BoolArg(args, "both_sides", true),
                            BoolArg(args, "reverse_thickness", false),
                            thickness,
                            0,
                            BoolArg(args, "reverse_material", false),
                            Math.Abs(draft) > 1e-12,
                            draft < 0,
                            Math.Abs(draft),
                            BoolArg(args, "normal_to_sketch", true));
                        // The remembered sketch name is cleared after the rib call, whether or not
                        // the rib was created.
                        this._lastSketchName = null;
                        return CompleteFeatureOperation(
                            model,
                            baseline,
                            "SolidWorks no pudo crear el nervio.",
                            delegate(SolidWorks.Interop.sldworks.Feature feature) { return new { feature = feature.Name, thickness = thickness, draft_degrees = draft * 180.0 / Math.PI }; });
                    }));

            this._tools.Add(
                UiTool(
                    "create_draft",
                    "Aplica desmoldeo a las caras seleccionadas respecto a la referencia seleccionada.",
                    "{ \"angle_degrees\": 2, \"flip\": false, \"edge_draft\": false, \"step_draft\": false }",
                    true,
                    delegate(JObject args)
                    {
                        SolidWorks.Interop.sldworks.ModelDoc2 model; string error;
                        if (!this.TryGetActivePart(out model, out error)) return Error(error);
                        // The draft needs at least two selections, the neutral reference and at
                        // least one face. A single selection is rejected before any angle is read.
                        if (SelectedObjectCount(model) < 2) return Error("Selecciona la referencia neutra y al menos una cara para el desmoldeo.");
                        double angle = D(args, "angle_degrees", 0) * Math.PI / 180.0;
                        // The allowed magnitude is the open interval (0°, 90°). For example, -2°
                        // passes as -0.0349 rad, while 0° and 90° are rejected.
                        if (Math.Abs(angle) < 1e-9 || Math.Abs(angle) >= Math.PI / 2.0) return Error("angle_degrees debe estar entre 0 y 90 grados.");
                        SolidWorks.Interop.sldworks.FeatureManager featureManager = model.FeatureManager;
                        // The flip flag is XORed with the angle's sign, and relational < binds
                        // tighter than ^. So flip=false with -2° gives true, and flip=true with
                        // -2° gives false. The API always receives the positive magnitude.
                        SolidWorks.Interop.sldworks.Feature feature = featureManager == null ? null : featureManager.InsertMultiFaceDraft(
                            Math.Abs(angle),
                            BoolArg(args, "flip", false) ^ angle < 0,
                            BoolArg(args, "edge_draft", false),
                            0,
                            BoolArg(args, "step_draft", false),
                            false);
                        // The reported angle_degrees keeps the sign the caller gave.
                        return FinalizeReturnedFeature(model, feature, "SolidWorks no pudo crear el desmoldeo.", new { angle_degrees = angle * 180.0 / Math.PI });
                    }));

            this._tools.Add(
                UiTool(
                    "create_linear_feature_pattern",
                    "Crea una matriz lineal de las features o cuerpos seleccionados usando nombres de aristas, ejes o cotas de direccion.",
                    "{ \"count1\": 4, \"spacing1\": 0.01, \"direction1\": \"Arista1\", \"reverse1\": false, \"count2\": 1, \"spacing2\": 0, \"direction2\": \"\", \"geometry_pattern\": true }",
                    true,
                    delegate(JObject args)
                    {
                        SolidWorks.Interop.sldworks.ModelDoc2 model; string error;
                        if (!this.TryGetActivePart(out model, out error)) return Error(error);
                        if (SelectedObjectCount(model) == 0) return Error("Selecciona las features o cuerpos semilla de la matriz.");
                        int count1 = IntArg(args, "count1", IntArg(args, "count", 0));
                        int count2 = IntArg(args, "count2", 1);
                        double spacing1 = LengthArg(args, "spacing1", LengthArg(args, "spacing", 0));
                        double spacing2 = LengthArg(args, "spacing2", 0);
                        string direction1 = S(args, "direction1", "");
                        string direction2 = S(args, "direction2", "");
                        // count1 must be 2–1000. count2 defaults to 1, which means a
                        // single-direction pattern.
                        if (count1 < 2 || count1 > 1000) return Error("count1 debe estar entre 2 y 1000.");
                        if (spacing1 <= 0) return Error("spacing1 debe ser mayor que cero.");
                        if (string.IsNullOrWhiteSpace(direction1)) return Error("direction1 es obligatorio.");
                        if (count2 < 1 || count2 > 1000) return Error("count2 debe estar entre 1 y 1000.");
                        // The second direction's spacing and name are required only when count2 is
                        // above 1. With count2 = 1 they are passed through unchecked.
                        if (count2 > 1 && (spacing2 <= 0 || string.IsNullOrWhiteSpace(direction2))) return Error("Para una segunda direccion se requieren spacing2 y direction2.");
                        // The existing selection is re-marked with 4 so the seeds stay apart from
                        // the direction references appended next with marks 1 and 2.
                        if (!SetAllSelectionMarks(model, 4)) return Error("No se pudo marcar la feature semilla para la matriz lineal.");
                        if (!SelectPatternReference(model, direction1, 1)) return Error("No se pudo seleccionar direction1='" + direction1 + "' como referencia de la matriz lineal.");
                        // direction2 is selected only for a two-direction pattern, so a
                        // single-direction call never fails on an empty direction2.
                        if (count2 > 1 && !SelectPatternReference(model, direction2, 2)) return Error("No se pudo seleccionar direction2='" + direction2 + "' como referencia de la matriz lineal.");
                        SolidWorks.Interop.sldworks.FeatureManager featureManager = model.FeatureManager;
                        // The direction names are also passed as strings alongside the marked
                        // selections. All the remaining options after geometry_pattern are fixed
                        // to false or 0.
                        SolidWorks.Interop.sldworks.Feature feature = featureManager == null ? null : featureManager.FeatureLinearPattern5(
                            count1,
                            spacing1,
                            count2,
                            spacing2,
                            BoolArg(args, "reverse1", false),
                            BoolArg(args, "reverse2", false),
                            direction1,
                            direction2,
                            BoolArg(args, "geometry_pattern", true),
                            false,
                            false,
                            false,
                            false,
                            false,
                            false,
                            false,
                            false,
                            false,
                            0,
                            0,
                            false,
                            false);
                        return FinalizeReturnedFeature(model, feature, "SolidWorks no pudo crear la matriz lineal.", new { count1 = count1, spacing1 = spacing1, direction1 = direction1, count2 = count2, spacing2 = spacing2, direction2 = direction2 });
                    }));

            this._tools.Add(
                UiTool(
                    "create_circular_feature_pattern",
                    "Crea una matriz circular de las features o cuerpos seleccionados alrededor de un eje o referencia nombrada.",
                    "{ \"count\": 6, \"total_angle_degrees\": 360, \"axis_name\": \"Eje1\", \"equal_spacing\": true, \"reverse\": false, \"geometry_pattern\": true }",
                    true,
                    delegate(JObject args)
                    {
                        SolidWorks.Interop.sldworks.ModelDoc2 model; string error;
                        if (!this.TryGetActivePart(out model, out error)) return Error(error);
                        if (SelectedObjectCount(model) == 0) return Error("Selecciona las features o cuerpos semilla de la matriz.");
                        int count = IntArg(args, "count", 0);
                        // total_angle_degrees defaults to 360, which is 2π rad, a full circle.
                        double angle = D(args, "total_angle_degrees", 360) * Math.PI / 180.0;
                        // axis_name falls back to a "direction" argument when it is absent.
                        string axis = S(args, "axis_name", S(args, "direction", ""));
                        if (count < 2 || count > 1000) return Error("count debe estar entre 2 y 1000.");
                        // The magnitude must lie in (0, 2π]. 360° passes, while 0° and 361° fail.
                        // Negative angles are allowed and become a reverse flag.
                        if (Math.Abs(angle) < 1e-9 || Math.Abs(angle) > 2.0 * Math.PI) return Error("total_angle_degrees debe estar entre 0 y 360.");
                        if (string.IsNullOrWhiteSpace(axis)) return Error("axis_name es obligatorio.");

                        // The seed features are captured before the selection changes, because
                        // every creation attempt clears the selection and rebuilds it from this
                        // list.
                        IList<SolidWorks.Interop.sldworks.Feature> seedFeatures = CaptureSelectedPatternFeatures(model);
                        // Only selected Feature objects count as seeds. A selection made of faces
                        // or bodies alone ends the tool here.
                        if (seedFeatures.Count == 0) return Error("La seleccion de matriz no contiene ninguna feature semilla valida.");
                        if (!SetAllSelectionMarks(model, 4)) return Error("No se pudo marcar la feature semilla para la matriz circular.");
                        // These marks are set now, but TryCreateCircularPattern clears and
                        // re-selects seeds and axis again on each attempt.
                        if (!SelectPatternReference(model, axis, 1)) return Error("No se pudo seleccionar axis_name='" + axis + "' como eje de la matriz circular.");

                        SolidWorks.Interop.sldworks.FeatureManager featureManager = model.FeatureManager;
                        // Same sign handling as the draft tool: reverse=false with -90° gives
                        // true.
                        bool reverse = BoolArg(args, "reverse", false) ^ (angle < 0);
                        bool geometryPattern = BoolArg(args, "geometry_pattern", true);
                        bool appliedGeometryPattern = geometryPattern;
                        SolidWorks.Interop.sldworks.Feature feature = TryCreateCircularPattern(
                            model,
                            featureManager,
                            seedFeatures,
                            axis,
                            count,
                            Math.Abs(angle),
                            reverse,
                            geometryPattern,
                            BoolArg(args, "equal_spacing", true),
                            BoolArg(args, "symmetric", false));
                        // If the geometry-pattern attempt returns null, one retry runs with
                        // geometry pattern off. appliedGeometryPattern records which variant
                        // produced the feature.
                        if (feature == null && geometryPattern)
                        {
                            appliedGeometryPattern = false;
                            feature = TryCreateCircularPattern(
                                model,
                                featureManager,
                                seedFeatures,
                                axis,
                                count,
                                Math.Abs(angle),
                                reverse,
                                false,
                                BoolArg(args, "equal_spacing", true),
                                BoolArg(args, "symmetric", false));
                        }

                        if (feature == null)
                        {
                            // Builds a diagnostic list of the seeds as Name:TypeName pairs for the
                            // error text.
                            string seedNames = string.Join(", ", seedFeatures.Select(delegate(SolidWorks.Interop.sldworks.Feature item) { return item.Name + ":" + item.GetTypeName2(); }));
                            // The angle uses G17 with the invariant culture, so the radian value
                            // prints in full precision with a dot decimal separator whatever the
                            // machine locale.
                            return Error("SolidWorks no pudo crear la matriz circular con DName=NULL. Semillas=[" + seedNames + "], eje='" + axis + "', count=" + count + ", angle_rad=" + Math.Abs(angle).ToString("G17", System.Globalization.CultureInfo.InvariantCulture) + ", geometry_pattern=" + geometryPattern + ".");
                        }

                        return FinalizeReturnedFeature(
                            model,
                            feature,
                            "SolidWorks no pudo crear la matriz circular.",
                            new { count = count, total_angle_degrees = angle * 180.0 / Math.PI, axis_name = axis, geometry_pattern = geometryPattern, geometry_pattern_applied = appliedGeometryPattern });
                    }));

            this._tools.Add(
                UiTool(
                    "move_or_copy_selected_bodies",
                    "Mueve o copia los cuerpos solidos seleccionados mediante traslacion y rotacion.",
                    "{ \"translation_x\": 0, \"translation_y\": 0, \"translation_z\": 0.02, \"rotation_x_degrees\": 0, \"rotation_y_degrees\": 0, \"rotation_z_degrees\": 0, \"copy\": false, \"copies\": 1 }",
                    true,
                    delegate(JObject args)
                    {
                        SolidWorks.Interop.sldworks.ModelDoc2 model; string error;
                        if (!this.TryGetActivePart(out model, out error)) return Error(error);
                        if (SelectedObjectCount(model) == 0) return Error("Selecciona uno o mas cuerpos solidos.");
                        // All selected bodies are re-marked with 1 before the move/copy call.
                        if (!SetAllSelectionMarks(model, 1)) return Error("No se pudo preparar la seleccion de cuerpos para mover o copiar.");

                        // SignedLengthArg allows negative offsets, unlike the LengthArg values
                        // that the other tools check to be positive.
                        double x = SignedLengthArg(args, "translation_x", 0);
                        double y = SignedLengthArg(args, "translation_y", 0);
                        double z = SignedLengthArg(args, "translation_z", 0);
                        // The translation length is used only to detect a non-zero move. For
                        // example, (0.003, 0.004, 0) gives 0.005.
                        double distance = Math.Sqrt(x * x + y * y + z * z);
                        double rotationX = D(args, "rotation_x_degrees", 0) * Math.PI / 180.0;
                        double rotationY = D(args, "rotation_y_degrees", 0) * Math.PI / 180.0;
                        double rotationZ = D(args, "rotation_z_degrees", 0) * Math.PI / 180.0;
                        bool hasTranslation = distance >= 1e-12;
                        bool hasRotation = Math.Abs(rotationX) >= 1e-12 || Math.Abs(rotationY) >= 1e-12 || Math.Abs(rotationZ) >= 1e-12;
                        bool copy = BoolArg(args, "copy", false);
                        // copies is clamped to 1–1000 only when copy is true, and is otherwise 0.
                        // For example, 5000 becomes 1000 and 0 becomes 1.
                        int copies = copy ? Math.Max(1, Math.Min(1000, IntArg(args, "copies", 1))) : 0;
                        if (!hasTranslation && !hasRotation) return Error("Indica una traslacion o rotacion distinta de cero.");
                        // Translation and rotation are mutually exclusive, so a combined transform
                        // must be sent as two tool calls.
                        if (hasTranslation && hasRotation) return Error("SolidWorks requiere crear la traslacion y la rotacion en operaciones separadas.");

                        SolidWorks.Interop.sldworks.FeatureManager featureManager = model.FeatureManager;
                        // Because exactly one of hasTranslation and hasRotation is true here, the
                        // other group of values is sent as zeros. The rotation point is read from
                        // its own arguments and defaults to the origin.
                        SolidWorks.Interop.sldworks.Feature feature = featureManager == null ? null : featureManager.InsertMoveCopyBody2(
                            hasTranslation ? x : 0,
                            hasTranslation ? y : 0,
                            hasTranslation ? z : 0,
                            0,
                            SignedLengthArg(args, "rotation_point_x", 0),
                            SignedLengthArg(args, "rotation_point_y", 0),
                            SignedLengthArg(args, "rotation_point_z", 0),
                            hasRotation ? rotationX : 0,
                            hasRotation ? rotationY : 0,
                            hasRotation ? rotationZ : 0,
                            copy,
                            copies);
                        // The reported translation values are the raw inputs. Rotation values are
                        // not echoed back.
                        return FinalizeReturnedFeature(model, feature, "SolidWorks no pudo mover o copiar los cuerpos seleccionados.", new { translation_x = x, translation_y = y, translation_z = z, copy = copy, copies = copies });
                    }));

            this._tools.Add(
                UiTool(
                    "split_bodies_with_selected_tool",
                    "Divide los cuerpos intersectados por los planos, caras, superficies o croquis seleccionados. Conserva todos los cuerpos resultantes y verifica que la division haya creado geometria independiente real.",
                    "{ \"name\": \"SplitBodies\" }",
                    true,
                    delegate(JObject args)
                    {
                        SolidWorks.Interop.sldworks.ModelDoc2 model; string error;
                        if (!this.TryGetActivePart(out model, out error)) return Error(error);
                        // The splitting sketch has to be closed first, just as for the rib tool.
                        if (model.GetActiveSketch2() != null) return Error("Cierra el croquis antes de usarlo como herramienta de division.");
                        if (SelectedObjectCount(model) == 0) return Error("Selecciona al menos un plano, cara, superficie o croquis como herramienta de division.");

                        SolidWorks.Interop.sldworks.FeatureManager featureManager = model.FeatureManager;
                        if (featureManager == null) return Error("No se pudo acceder al administrador de operaciones de SolidWorks.");
                        // The body count before the split is the reference for the check after the
                        // rebuild.
                        int originalBodyCount = DescribePartBodies(model).Count;

                        // PreSplitBody2 returns the preview bodies the selected tool would
                        // produce. Fewer than two, or a non-array result, means nothing would be
                        // split.
                        Array preview = featureManager.PreSplitBody2() as Array;
                        if (preview == null || preview.Length < 2) return Error("La herramienta seleccionada no divide ningun cuerpo en dos o mas cuerpos independientes.");
                        // Null preview entries are dropped and the count is checked again, since
                        // the raw array length can include them.
                        object[] previewBodies = preview.Cast<object>().Where(delegate(object item) { return item != null; }).ToArray();
                        if (previewBodies.Length < 2) return Error("SolidWorks no produjo suficientes cuerpos en la vista previa de la division.");
                        // Each preview body is wrapped in a DispatchWrapper so COM interop
                        // marshals it as an IDispatch reference.
                        DispatchWrapper[] bodyInputs = previewBodies.Select(delegate(object item) { return new DispatchWrapper(item); }).ToArray();
                        // The sketch inputs and the empty decision strings are built to the same
                        // length as the bodies, one entry per preview body.
                        DispatchWrapper[] sketchInputs = previewBodies.Select(delegate(object item) { return new DispatchWrapper(null); }).ToArray();
                        string[] decisions = Enumerable.Repeat<string>("", previewBodies.Length).ToArray();

                        // The selection is cleared before PostSplitBody2, so the call sees only
                        // the arrays passed to it.
                        model.ClearSelection2(true);
                        SolidWorks.Interop.sldworks.Feature feature = featureManager.PostSplitBody2(
                            bodyInputs,
                            false,
                            sketchInputs,
                            decisions,
                            "") as SolidWorks.Interop.sldworks.Feature;
                        if (feature == null) return Error("SolidWorks no pudo crear la operacion de division con la herramienta seleccionada.");

                        string requestedName = S(args, "name", "");
                        if (!string.IsNullOrWhiteSpace(requestedName))
                        {
                            // A rename that throws is ignored, and the feature keeps the name
                            // SolidWorks gave it. Surrounding spaces are trimmed from the
                            // requested name.
                            try { feature.Name = requestedName.Trim(); }
                            catch { }
                        }

                        // An inserted split that fails to rebuild is reported as an error, even
                        // though the feature stays in the tree.
                        if (!model.EditRebuild3()) return Error("La operacion de division fue insertada, pero el modelo no pudo reconstruirse.");
                        List<BodyDescriptor> finalBodies = DescribePartBodies(model);
                        // The split counts as done only if the number of bodies went up. For
                        // example, going from 1 body to 2 passes, while staying at 1 fails.
                        if (finalBodies.Count <= originalBodyCount) return Error("SolidWorks creo una operacion, pero no aumento el numero de cuerpos independientes.");

                        // The new feature and every body in the part, not just the new ones, are
                        // registered with the identity store and listed in the result.
                        CadEntityRef featureRef = this._identityStore.Track(model, feature, "feature", feature.Name, feature.GetTypeName2());
                        List<object> bodyResults = new List<object>();
                        foreach (BodyDescriptor body in finalBodies)
                        {
                            CadEntityRef bodyRef = this._identityStore.Track(model, body.Body, "body", body.Name, body.BodyKind);
                            bodyResults.Add(BodyResult(body, bodyRef, false, 0));
                        }
                        return Ok(new
                        {
                            feature = feature.Name,
                            feature_id = featureRef == null ? "" : featureRef.Id,
                            preview_bodies = previewBodies.Length,
                            original_bodies = originalBodyCount,
                            resulting_bodies = finalBodies.Count,
                            bodies = bodyResults
                        });
                    }));

            this._tools.Add(
                UiTool(
                    "combine_selected_bodies",
                    "Combina los cuerpos seleccionados mediante suma, resta o interseccion. El primer cuerpo seleccionado es el principal.",
                    "{ \"operation\": \"add|subtract|intersect\" }",
                    true,
                    delegate(JObject args)
                    {
                        SolidWorks.Interop.sldworks.ModelDoc2 model; string error;
                        if (!this.TryGetActivePart(out model, out error)) return Error(error);
                        SolidWorks.Interop.sldworks.SelectionMgr selectionManager = model.SelectionManager as SolidWorks.Interop.sldworks.SelectionMgr;
                        if (selectionManager == null) return Error("No se pudo leer la seleccion.");
                        List<SolidWorks.Interop.sldworks.Body2> bodies = new List<SolidWorks.Interop.sldworks.Body2>();
                        // Mark -1 counts and reads selections whatever their mark. The indices
                        // that follow are 1-based, as the loop bounds show.
                        int count = selectionManager.GetSelectedObjectCount2(-1);
                        for (int i = 1; i <= count; i++)
                        {
                            SolidWorks.Interop.sldworks.Body2 body = selectionManager.GetSelectedObject6(i, -1) as SolidWorks.Interop.sldworks.Body2;
                            // Selections that are not bodies are skipped, and duplicates are
                            // dropped with List.Contains, so the first selected body stays at
                            // index 0.
                            if (body != null && !bodies.Contains(body)) bodies.Add(body);
                        }
                        if (bodies.Count < 2) return Error("Selecciona al menos dos cuerpos solidos; el primero sera el cuerpo principal.");
                        // The operation is trimmed and lowercased, with Spanish aliases also
                        // accepted. Any unknown word falls back to add: "union" ends up as
                        // SWBODYADD.
                        string operation = (S(args, "operation", "add") ?? "add").Trim().ToLowerInvariant();
                        int swOperation = operation == "subtract" || operation == "restar"
                            ? (int)swBodyOperationType_e.SWBODYCUT
                            : operation == "intersect" || operation == "interseccion"
                                ? (int)swBodyOperationType_e.SWBODYINTERSECT
                                : (int)swBodyOperationType_e.SWBODYADD;
                        bool subtract = swOperation == (int)swBodyOperationType_e.SWBODYCUT;
                        // Only subtraction uses a main body, the first one selected, with the rest
                        // as tools. Add and intersect pass no main body and every body as a tool.
                        SolidWorks.Interop.sldworks.Body2 baseBody = subtract ? bodies[0] : null;
                        object tools = subtract ? (object)bodies.Skip(1).ToArray() : bodies.ToArray();
                        SolidWorks.Interop.sldworks.FeatureManager featureManager = model.FeatureManager;
                        SolidWorks.Interop.sldworks.Feature feature = featureManager == null ? null : featureManager.InsertCombineFeature(
                            swOperation,
                            baseBody,
                            tools);
                        // The reported operation is the normalized input text, not the chosen
                        // type, so "union" is echoed even though add was applied.
                        return FinalizeReturnedFeature(model, feature, "SolidWorks no pudo combinar los cuerpos seleccionados.", new { operation = operation, bodies = bodies.Count });
                    }));
        }

        /// <summary>
        /// Succeeds only when the active document is a ModelDoc2 of part type. Assemblies, drawings
        /// and a missing document all yield the same message.
        /// </summary>
        private bool TryGetActivePart(out SolidWorks.Interop.sldworks.ModelDoc2 model, out string error)
        {
            model = this.Sw().ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            // GetType here is the SolidWorks document-type call returning an int, not
            // object.GetType.
            if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocPART)
            {
                error = "Se necesita una pieza activa.";
                return false;
            }

            error = "";
            return true;
        }

        /// <summary>
        /// Completes tools whose API call gave no feature back. It rebuilds, finds the newest
        /// feature that is not in the baseline, tracks it, and wraps the factory payload with the
        /// entity id.
        /// </summary>
        private object CompleteFeatureOperation(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            HashSet<string> baseline,
            string failureMessage,
            Func<SolidWorks.Interop.sldworks.Feature, object> dataFactory)
        {
            // The rebuild result is not checked here. Failure is detected only by the absence of a
            // new feature.
            model.EditRebuild3();
            SolidWorks.Interop.sldworks.Feature feature = FindLastNewFeature(model, baseline);
            if (feature == null) return Error(failureMessage);
            CadEntityRef featureRef = this._identityStore.Track(model, feature, "feature", feature.Name, feature.GetTypeName2());
            // Without a factory the payload holds just the feature name.
            object payload = dataFactory == null ? new { feature = feature.Name } : dataFactory(feature);
            JObjectWithEntity result = new JObjectWithEntity
            {
                Payload = payload,
                EntityId = featureRef == null ? "" : featureRef.Id
            };
            return Ok(result.ToDictionary());
        }

        /// <summary>
        /// Completes tools that receive the Feature directly. A null feature or a failed rebuild
        /// returns the failure message, with a rebuild note added in the second case.
        /// </summary>
        private object FinalizeReturnedFeature(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            SolidWorks.Interop.sldworks.Feature feature,
            string failureMessage,
            object details)
        {
            if (feature == null) return Error(failureMessage);
            bool rebuilt = model.EditRebuild3();
            if (!rebuilt) return Error(failureMessage + " La reconstruccion del modelo fallo.");
            CadEntityRef featureRef = this._identityStore.Track(model, feature, "feature", feature.Name, feature.GetTypeName2());
            // The payload always has feature, entity_id (empty when tracking gives no reference)
            // and the caller's details object.
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                ["feature"] = feature.Name,
                ["entity_id"] = featureRef == null ? "" : featureRef.Id,
                ["details"] = details
            };
            return Ok(result);
        }

        /// <summary>
        /// Walks the feature tree from the first feature and keeps the last one whose name is not
        /// in the baseline. For example, with baseline {Origen, Extruir1} and tree Origen,
        /// Extruir1, Vaciado1, it returns Vaciado1.
        /// </summary>
        private static SolidWorks.Interop.sldworks.Feature FindLastNewFeature(SolidWorks.Interop.sldworks.ModelDoc2 model, HashSet<string> baseline)
        {
            SolidWorks.Interop.sldworks.Feature last = null;
            SolidWorks.Interop.sldworks.Feature current = model == null ? null : model.FirstFeature() as SolidWorks.Interop.sldworks.Feature;
            int guard = 0;
            // The guard stops the walk after 10000 features. A null baseline makes every feature
            // count as new, so the last feature in the tree is returned.
            while (current != null && guard++ < 10000)
            {
                if (baseline == null || !baseline.Contains(current.Name)) last = current;
                current = current.GetNextFeature() as SolidWorks.Interop.sldworks.Feature;
            }
            return last;
        }

        /// <summary>
        /// Appends the named reference to the selection with the given mark. It tries the
        /// path-based helper first, then SelectByID2 with each listed entity type in turn, and
        /// stops at the first success.
        /// </summary>
        private static bool SelectPatternReference(SolidWorks.Interop.sldworks.ModelDoc2 model, string referenceName, int mark)
        {
            if (model == null || string.IsNullOrWhiteSpace(referenceName)) return false;
            string selectError;
            if (SelectByPathInternal(model, referenceName, true, mark, out selectError)) return true;
            SolidWorks.Interop.sldworks.ModelDocExtension extension = model.Extension;
            if (extension == null) return false;
            // The final empty type string makes one last untyped attempt by name alone.
            // Coordinates are all zero, so selection relies on the name.
            foreach (string type in new[] { "AXIS", "DATUMAXIS", "EDGE", "EXTSKETCHSEGMENT", "SKETCHSEGMENT", "DIMENSION", "BODYFEATURE", "" })
            {
                try
                {
                    // Exceptions from one type attempt are swallowed so the loop moves on to the
                    // next type.
                    if (extension.SelectByID2(referenceName, type, 0, 0, 0, true, mark, null, 0)) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Collects only the selected objects that are Feature instances, in selection order.
        /// Duplicates are removed by reference identity.
        /// </summary>
        private static IList<SolidWorks.Interop.sldworks.Feature> CaptureSelectedPatternFeatures(SolidWorks.Interop.sldworks.ModelDoc2 model)
        {
            List<SolidWorks.Interop.sldworks.Feature> features = new List<SolidWorks.Interop.sldworks.Feature>();
            SolidWorks.Interop.sldworks.SelectionMgr selectionManager = model == null ? null : model.SelectionManager as SolidWorks.Interop.sldworks.SelectionMgr;
            int count = selectionManager == null ? 0 : selectionManager.GetSelectedObjectCount2(-1);
            for (int i = 1; i <= count; i++)
            {
                SolidWorks.Interop.sldworks.Feature feature = selectionManager.GetSelectedObject6(i, -1) as SolidWorks.Interop.sldworks.Feature;
                if (feature != null && !features.Any(delegate(SolidWorks.Interop.sldworks.Feature item) { return ReferenceEquals(item, feature); })) features.Add(feature);
            }
            return features;
        }

        /// <summary>
        /// Clears the selection, selects every seed with mark 4 and then the axis with mark 1. The
        /// first seed replaces the selection and later seeds are appended.
        /// </summary>
        private static bool RestoreCircularPatternSelection(SolidWorks.Interop.sldworks.ModelDoc2 model, IEnumerable<SolidWorks.Interop.sldworks.Feature> seedFeatures, string axis)
        {
            if (model == null) return false;
            model.ClearSelection2(true);
            bool selected = false;
            foreach (SolidWorks.Interop.sldworks.Feature seed in seedFeatures ?? Enumerable.Empty<SolidWorks.Interop.sldworks.Feature>())
            {
                // Any null seed or failed Select2 returns false at once, leaving the selection
                // partly rebuilt. An empty seed list also returns false through the selected flag.
                if (seed == null || !seed.Select2(selected, 4)) return false;
                selected = true;
            }
            return selected && SelectPatternReference(model, axis, 1);
        }

        /// <summary>
        /// Makes one attempt at a circular pattern. It returns null when there is no manager, when
        /// the selection cannot be rebuilt, or when the API throws, so the caller can retry with
        /// other settings.
        /// </summary>
        private static SolidWorks.Interop.sldworks.Feature TryCreateCircularPattern(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            SolidWorks.Interop.sldworks.FeatureManager featureManager,
            IList<SolidWorks.Interop.sldworks.Feature> seedFeatures,
            string axis,
            int count,
            double angle,
            bool reverse,
            bool geometryPattern,
            bool equalSpacing,
            bool symmetric)
        {
            if (featureManager == null || !RestoreCircularPatternSelection(model, seedFeatures, axis)) return null;
            try
            {
                // "NULL" is passed as the direction name, which the caller's error text reports as
                // DName=NULL. The axis is supplied only through the mark-1 selection made just
                // before.
                return featureManager.FeatureCircularPattern5(count, angle, reverse, "NULL", geometryPattern, equalSpacing, false, false, false, symmetric, 1, 0, "", true);
            }
            catch
            {
                return null;
            }
        }
    }
}
