/*
 * Registers the drawing tools of the agent toolset and the helpers they share. Each tool is added
 * to _tools through UiTool with a name, a Spanish description, a JSON argument sample and a
 * handler that reads args and answers with Ok or Error. Every handler except the note tool first
 * calls TryGetActiveDrawing. Views are found through ResolveDrawingView, which walks
 * EnumerateDrawingViews. The model-view tool turns the orientation word into a model view name
 * with CanonicalDrawingView and then ResolveDrawingModelViewName, and the tools that change the
 * drawing rebuild it before reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;

using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Adds nine tools to _tools in a fixed order; each handler runs only when the tool is
        /// invoked, not at registration.
        /// </summary>
        private void RegisterProfessionalDrawingTools()
        {
            // Read-only tool: it gathers sheet names, the current sheet and its template, and one
            // record per view, and does not rebuild.
            _tools.Add(UiTool("inspect_drawing", "Inspecciona hojas, escala, vistas, modelos y configuraciones referenciadas por el dibujo activo.", "{}", false,
                args =>
                {
                    string error;
                    if (!TryGetActiveDrawing(out ModelDoc2 model, out DrawingDoc drawing, out error))
                        return Error(error);
                    // When the sheet names do not come back as an object array, an empty list
                    // stands in so the Select below still works.
                    object[] sheetNames = drawing.GetSheetNames() as object[] ?? new object[0];
                    // With no current sheet, the sheet name and template are reported as empty
                    // strings instead of failing.
                    ISheet current = drawing.GetCurrentSheet() as ISheet;
                    // The position is kept only when SolidWorks returns a double array; otherwise
                    // it is null in the output.
                    var views = EnumerateDrawingViews(drawing).Select(view => new
                    {
                        name = view.Name,
                        orientation_name = view.GetOrientationName(),
                        referenced_model = view.GetReferencedModelName(),
                        referenced_configuration = view.ReferencedConfiguration,
                        scale = view.ScaleDecimal,
                        is_flat_pattern = view.IsFlatPatternView(),
                        position = view.Position as double[]
                    }).ToArray();
                    return Ok(new
                    {
                        title = model.GetTitle(),
                        sheets = sheetNames.Select(Convert.ToString).ToArray(),
                        current_sheet = current == null ? "" : current.GetName(),
                        current_template = current == null ? "" : current.GetTemplateName(),
                        views = views.Length,
                        view_list = views
                    });
                }));

            // Creates a sheet, activates it and rebuilds; the paper text sets both the size code
            // and, without a template file, the template type.
            _tools.Add(UiTool("add_drawing_sheet", "Agrega una hoja al dibujo activo con formato, escala y tamano controlados.", "{ \"name\": \"Hoja2\", \"paper\": \"A4|A3|A2|A1|A0\", \"scale_numerator\": 1, \"scale_denominator\": 1, \"template_path\": \"opcional\" }", true,
                args =>
                {
                    string error;
                    if (!TryGetActiveDrawing(out ModelDoc2 model, out DrawingDoc drawing, out error))
                        return Error(error);
                    // The default name counts the existing sheets plus one, so a drawing with two
                    // sheets gets "Hoja3".
                    string name = S(args, "name", "Hoja" + ((drawing.GetSheetNames() as object[] ?? new object[0]).Length + 1));
                    string templatePath = S(args, "template_path", "");
                    // With no template_path, the current sheet's template is reused so the new
                    // sheet keeps the same format.
                    if (string.IsNullOrWhiteSpace(templatePath))
                    {
                        ISheet currentSheet = drawing.GetCurrentSheet() as ISheet;
                        templatePath = currentSheet == null ? "" : currentSheet.GetTemplateName();
                    }
                    // The paper text drives the size code, and the template type when there is no
                    // template file; a file makes it custom. Unknown values fall back to A4 in
                    // DrawingTemplateType.
                    int paper = DrawingPaperSize(S(args, "paper", "A4"));
                    int templateType = string.IsNullOrWhiteSpace(templatePath) ? DrawingTemplateType(S(args, "paper", "A4")) : (int)swDwgTemplates_e.swDwgTemplateCustom;
                    // Both scale parts are clamped to at least 1, so 0 or a negative value becomes
                    // 1; first_angle defaults to true although the sample omits it.
                    if (!drawing.NewSheet2(name, paper, templateType,
                        Math.Max(1, IntArg(args, "scale_numerator", 1)),
                        Math.Max(1, IntArg(args, "scale_denominator", 1)),
                        BoolArg(args, "first_angle", true), templatePath ?? "", 0.0, 0.0))
                        return Error("SolidWorks no pudo crear o activar la hoja.");
                    // The sheet is activated by name after creation, and a failed activation gives
                    // the same error as a failed creation.
                    if (!drawing.ActivateSheet(name)) return Error("SolidWorks no pudo crear o activar la hoja.");
                    model.EditRebuild3();
                    // The paper value is echoed as given, not as the normalized size.
                    return Ok(new { sheet = name, paper = S(args, "paper", "A4") });
                }));

            // Inserts one standard view of a saved part or assembly, opening the model when needed
            // and keeping the drawing active for the insertion.
            _tools.Add(UiTool("create_drawing_model_view", "Inserta una vista normalizada de una pieza o ensamblaje guardado en el dibujo activo.", "{ \"model_path\": \"ruta absoluta SLDPRT o SLDASM\", \"orientation\": \"front|back|top|bottom|left|right|isometric\", \"x\": 0.15, \"y\": 0.12, \"scale\": 0 }", true,
                args =>
                {
                    string error;
                    if (!TryGetActiveDrawing(out ModelDoc2 drawingModel, out DrawingDoc drawing, out error))
                        return Error(error);
                    // "path" is accepted as a second key when model_path is missing.
                    string modelPath = S(args, "model_path", S(args, "path", ""));
                    if (string.IsNullOrWhiteSpace(modelPath) || !System.IO.File.Exists(modelPath))
                        return Error("La ruta del modelo referenciado no existe: " + modelPath);
                    // The path is made absolute only after the existence check, so a relative path
                    // resolves against the process's current directory.
                    modelPath = System.IO.Path.GetFullPath(modelPath);
                    string extension = System.IO.Path.GetExtension(modelPath).ToLowerInvariant();
                    // Only the extension picks the document type, case-insensitively:
                    // "Bracket.SLDASM" becomes ".sldasm" and opens as an assembly; any other
                    // extension stops here.
                    int type = extension == ".sldasm" ? (int)swDocumentTypes_e.swDocASSEMBLY : extension == ".sldprt" ? (int)swDocumentTypes_e.swDocPART : -1;
                    if (type < 0) return Error("El modelo referenciado debe ser SLDPRT o SLDASM.");

                    SldWorks sw = Sw();
                    // An already open document is reused; otherwise the model is opened silently
                    // and read-only, and its load codes are reported on failure.
                    ModelDoc2 sourceModel = sw.GetOpenDocumentByName(modelPath) as ModelDoc2;
                    if (sourceModel == null)
                    {
                        int loadError = 0, loadWarnings = 0;
                        sourceModel = sw.OpenDoc6(modelPath, type,
                            (int)swOpenDocOptions_e.swOpenDocOptions_Silent | (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly,
                            "", ref loadError, ref loadWarnings);
                        if (sourceModel == null)
                            return Error("SolidWorks no pudo cargar el modelo para crear la vista. Codigo=" +
                                loadError + ", advertencias=" + loadWarnings + ".");
                    }

                    // "iso" and "isometric" both give "*Isometric", and any unknown word gives
                    // "*Front".
                    string orientation = CanonicalDrawingView(S(args, "orientation", "front"));
                    string effectiveOrientation = ResolveDrawingModelViewName(sourceModel, orientation);

                    // Opening the source model can leave it as the active document, so the drawing
                    // is activated again by title before a view is placed in it.
                    int activateError = 0;
                    ModelDoc2 activatedDrawing = sw.ActivateDoc3(drawingModel.GetTitle(), false,
                        (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activateError) as ModelDoc2;
                    if (activatedDrawing == null || activateError != 0)
                        return Error("SolidWorks no pudo reactivar el dibujo. Codigo=" + activateError + ".");
                    View view = drawing.CreateDrawViewFromModelView3(
                        modelPath,
                        effectiveOrientation,
                        SignedLengthArg(args, "x", 0.15),
                        SignedLengthArg(args, "y", 0.12),
                        0);
                    // When the name found in the model fails, the standard name is tried once at
                    // the same position, and the reported orientation follows whichever name
                    // worked.
                    if (view == null && !string.Equals(effectiveOrientation, orientation,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        view = drawing.CreateDrawViewFromModelView3(
                            modelPath,
                            orientation,
                            SignedLengthArg(args, "x", 0.15),
                            SignedLengthArg(args, "y", 0.12),
                            0);
                        effectiveOrientation = orientation;
                    }
                    if (view == null) return Error("SolidWorks no pudo crear la vista del modelo.");

                    // A scale of 0 or less keeps the scale SolidWorks chose; a positive value such
                    // as 0.5 (1:2) first turns off parent and sheet scale so the custom value
                    // holds.
                    double scale = D(args, "scale", 0);
                    if (scale > 0)
                    {
                        view.UseParentScale = false;
                        view.UseSheetScale = 0;
                        view.ScaleDecimal = scale;
                    }
                    drawingModel.EditRebuild3();
                    // The new view is recorded in _identityStore as a "drawing_view", and cad_id
                    // is empty when Track returns null.
                    CadEntityRef viewRef = _identityStore.Track(drawingModel, view, "drawing_view", view.Name, effectiveOrientation);
                    return Ok(new
                    {
                        name = view.Name,
                        cad_id = viewRef == null ? "" : viewRef.Id,
                        referenced_model = modelPath,
                        orientation = effectiveOrientation,
                        scale = view.ScaleDecimal
                    });
                }));

            // Builds a projected view from a base view; the projection works from the current
            // selection, so the base view must be the only selected item.
            _tools.Add(UiTool("create_projected_drawing_view", "Crea una vista proyectada desde una vista base seleccionada o indicada por nombre.", "{ \"base_view\": \"nombre opcional\", \"x\": 0.25, \"y\": 0.12, \"show_fold_lines\": false }", true,
                args =>
                {
                    string error;
                    if (!TryGetActiveDrawing(out ModelDoc2 model, out DrawingDoc drawing, out error))
                        return Error(error);
                    View baseView = ResolveDrawingView(drawing, S(args, "base_view", ""));
                    if (baseView == null) return Error("Selecciona una vista base o indica base_view.");
                    // Clearing the selection first keeps a leftover selection from becoming the
                    // projection source.
                    model.ClearSelection2(true);
                    bool selected = model.Extension.SelectByID2(baseView.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0);
                    if (!selected) return Error("SolidWorks no pudo seleccionar la vista base indicada.");
                    View projected = drawing.CreateUnfoldedViewAt3(SignedLengthArg(args, "x", 0.25), SignedLengthArg(args, "y", 0.12), 0, false);
                    if (projected == null) return Error("SolidWorks no pudo crear la vista proyectada.");
                    model.EditRebuild3();
                    return Ok(new { base_view = baseView.Name, view = projected.Name, scale = projected.ScaleDecimal });
                }));

            // Changes the active sheet's scale; views that follow the sheet scale change with it.
            _tools.Add(UiTool("set_drawing_sheet_scale", "Ajusta la escala de la hoja activa y, opcionalmente, actualiza las vistas que usan la escala de hoja.", "{ \"numerator\": 1, \"denominator\": 2, \"scale_annotations\": true, \"scale_text\": true }", true,
                args =>
                {
                    string error;
                    if (!TryGetActiveDrawing(out ModelDoc2 model, out DrawingDoc drawing, out error))
                        return Error(error);
                    ISheet sheet = drawing.GetCurrentSheet() as ISheet;
                    if (sheet == null) return Error("No se pudo acceder a la hoja activa.");
                    // Both parts are clamped to 0.0001 so the ratio below never divides by zero; a
                    // denominator of 0 with numerator 1 gives a scale of 10000.
                    double numerator = Math.Max(0.0001, D(args, "numerator", 1));
                    double denominator = Math.Max(0.0001, D(args, "denominator", 1));
                    if (!sheet.SetScale(numerator, denominator, BoolArg(args, "scale_annotations", true), BoolArg(args, "scale_text", true)))
                        return Error("SolidWorks no pudo cambiar la escala de la hoja.");
                    // A failed rebuild gives the same error, though the new scale may already be
                    // applied.
                    if (!model.EditRebuild3()) return Error("SolidWorks no pudo cambiar la escala de la hoja.");
                    // The reported scale is the ratio, so 1 and 2 give 0.5.
                    return Ok(new { sheet = sheet.GetName(), numerator, denominator, scale = numerator / denominator });
                }));

            // Imports model annotations into the drawing and reports how many came back.
            _tools.Add(UiTool("insert_drawing_model_dimensions", "Importa al dibujo cotas marcadas, tolerancias, simbolos y anotaciones del modelo referenciado.", "{ \"entire_model\": true, \"include_hidden\": false, \"include_hole_callouts\": true }", true,
                args =>
                {
                    string error;
                    if (!TryGetActiveDrawing(out ModelDoc2 model, out DrawingDoc drawing, out error))
                        return Error(error);
                    // A fixed option mask is sent, with one extra bit added when hole callouts are
                    // requested; the final mask is echoed in the result.
                    int options = 0x8062;
                    if (BoolArg(args, "include_hole_callouts", true))
                        options |= 0x100000;
                    // The first argument is 0 for the whole model and 1 otherwise, and
                    // include_hidden is passed in the fifth position.
                    object values = drawing.InsertModelAnnotations3(
                        BoolArg(args, "entire_model", true) ? 0 : 1,
                        options,
                        true,
                        true, BoolArg(args, "include_hidden", false), true);
                    // The count is the length of the returned array, or 0 when the result is not
                    // an object array.
                    object[] inserted = values as object[] ?? new object[0];
                    model.EditRebuild3();
                    return Ok(new { inserted = inserted.Length, options });
                }));

            // Adds automatic center marks to one view, with the size and the gap read as lengths.
            _tools.Add(UiTool("insert_drawing_center_marks", "Inserta marcas de centro automaticas en circulos y arcos de la vista seleccionada o indicada.", "{ \"view_name\": \"opcional\", \"size\": \"longitud opcional\" }", true,
                args =>
                {
                    string error;
                    if (!TryGetActiveDrawing(out ModelDoc2 model, out DrawingDoc drawing, out error))
                        return Error(error);
                    View view = ResolveDrawingView(drawing, S(args, "view_name", ""));
                    if (view == null) return Error("Selecciona una vista o indica view_name.");
                    // The view is activated before the insertion, and a failed activation stops
                    // the tool.
                    if (!drawing.ActivateView(view.Name))
                        return Error("SolidWorks no pudo activar la vista antes de insertar las marcas de centro.");
                    int marksToInsert = 7;
                    // The gap argument, default 0.001, is read although the sample omits it.
                    bool ok = view.AutoInsertCenterMarks2(
                        marksToInsert,
                        0, true, true, true,
                        LengthArg(args, "size", 0.005), LengthArg(args, "gap", 0.001), true, true, 0);
                    model.EditRebuild3();
                    // The count is read after the rebuild, so a view that already has marks
                    // succeeds even when the insertion call returns false.
                    int markCount = view.GetCenterMarkCount();
                    if (!ok && markCount == 0) return Error("La vista no contiene circulos, arcos o ranuras aptos para marcas de centro.");
                    return Ok(new { view = view.Name, applied = ok, count = markCount, options = marksToInsert });
                }));

            // Inserts a bill of materials anchored at its top-left corner on the chosen view.
            _tools.Add(UiTool("insert_drawing_bom", "Inserta una lista de materiales en una vista de ensamblaje del dibujo.", "{ \"view_name\": \"opcional\", \"x\": 0.02, \"y\": 0.02, \"type\": \"top_level|parts_only|indented\", \"configuration\": \"opcional\", \"template_path\": \"opcional\" }", true,
                args =>
                {
                    string error;
                    if (!TryGetActiveDrawing(out ModelDoc2 model, out DrawingDoc drawing, out error))
                        return Error(error);
                    View view = ResolveDrawingView(drawing, S(args, "view_name", ""));
                    if (view == null) return Error("Selecciona una vista de ensamblaje o indica view_name.");
                    // Any type other than "parts_only" or "indented", including an empty one,
                    // gives a top-level-only list.
                    string type = (S(args, "type", "top_level") ?? "top_level").Trim().ToLowerInvariant();
                    int bomType = type == "parts_only" ? (int)swBomType_e.swBomType_PartsOnly
                        : type == "indented" ? (int)swBomType_e.swBomType_Indented
                        : (int)swBomType_e.swBomType_TopLevelOnly;
                    // The configuration defaults to the view's referenced configuration, and an
                    // empty template path is passed when none is given.
                    BomTableAnnotation bom = view.InsertBomTable4(false, SignedLengthArg(args, "x", 0.02), SignedLengthArg(args, "y", 0.02),
                        (int)swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopLeft, bomType,
                        S(args, "configuration", view.ReferencedConfiguration), S(args, "template_path", ""), false,
                        0, false);
                    if (bom == null) return Error("SolidWorks no pudo insertar la lista de materiales. Verifica que la vista referencia un ensamblaje y que la plantilla sea valida.");
                    model.EditRebuild3();
                    return Ok(new { view = view.Name, type, inserted = true });
                }));

            // Works on any document type; the note attaches to whatever is selected when it is
            // inserted.
            _tools.Add(UiTool("insert_note_at_selected_surface", "Inserta una nota asociada a la seleccion actual en una pieza, ensamblaje o dibujo. Conserva la entidad seleccionada para que SolidWorks cree el enlace de anotacion.", "{ \"noteText\": \"texto\", \"hasLeader\": true, \"viewName\": \"opcional\" }", true,
                args =>
                {
                    ModelDoc2 model = Sw().ActiveDoc as ModelDoc2;
                    if (model == null) return Error("No hay documento activo.");
                    string noteText = S(args, "noteText", S(args, "text", ""));
                    if (string.IsNullOrWhiteSpace(noteText)) return Error("noteText es obligatorio.");

                    // View selection happens only in drawings; parts and assemblies keep the
                    // user's selection as it is.
                    if (model.GetType() == (int)swDocumentTypes_e.swDocDRAWING)
                    {
                        DrawingDoc drawing = model as DrawingDoc;
                        string viewName = S(args, "viewName", "");
                        // A view is selected when viewName names one, or when nothing is selected;
                        // an empty viewName then resolves to the first view.
                        View view = ResolveDrawingView(drawing, viewName);
                        if (view != null && (!string.IsNullOrWhiteSpace(viewName) || SelectedObjectCount(model) == 0))
                        {
                            // The view is selected through a late-bound "Select" call with false,
                            // and any exception is ignored, so the note may still be inserted with
                            // nothing selected.
                            model.ClearSelection2(true);
                            try { ((object)view).GetType().InvokeMember("Select", System.Reflection.BindingFlags.InvokeMethod, null, view, new object[] { false }); }
                            catch { }
                        }
                    }

                    // The note links to the current selection, so the steps above decide its
                    // anchor.
                    Note note = model.InsertNote(noteText) as Note;
                    if (note == null) return Error("SolidWorks no pudo insertar la nota en la seleccion actual.");
                    // Turning hasLeader off removes the leader after insertion rather than before.
                    if (!BoolArg(args, "hasLeader", true))
                    {
                        Annotation annotation = note.GetAnnotation() as Annotation;
                        if (annotation != null) annotation.SetLeader3(
                            (int)swLeaderStyle_e.swNO_LEADER, 0, true, false, false, false);
                    }
                    model.EditRebuild3();
                    // attached reports whether SolidWorks linked the note to a selected entity.
                    return Ok(new { name = note.GetName(), text = noteText, attached = note.IsAttached() });
                }));
        }

        /// <summary>
        /// Succeeds only when the active document exists, reports the drawing type and casts to
        /// DrawingDoc; otherwise both outputs are null and error holds the message.
        /// </summary>
        private bool TryGetActiveDrawing(out ModelDoc2 model, out DrawingDoc drawing, out string error)
        {
            model = Sw().ActiveDoc as ModelDoc2;
            drawing = model as DrawingDoc;
            if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocDRAWING || drawing == null)
            {
                error = "Se necesita un dibujo activo.";
                return false;
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Lazily yields the drawing views, starting after the first view, which SolidWorks returns
        /// as the sheet itself, and following GetNextView.
        /// </summary>
        private static IEnumerable<View> EnumerateDrawingViews(DrawingDoc drawing)
        {
            View candidate = drawing == null ? null : drawing.GetFirstView() as View;
            View view = candidate == null ? null : candidate.GetNextView() as View;
            int safety = 0;
            // The counter stops the walk after 10000 views, so a view chain that never ends cannot
            // loop forever.
            while (view != null && safety++ < 10000)
            {
                yield return view;
                view = view.GetNextView() as View;
            }
        }

        /// <summary>
        /// Finds a view by name: an exact case-insensitive match comes first, then the first view
        /// whose name contains the text, so "view1" finds "Drawing View1" exactly and "View1" alone
        /// falls back to the first view containing it.
        /// </summary>
        private static View ResolveDrawingView(DrawingDoc drawing, string name)
        {
            List<View> views = EnumerateDrawingViews(drawing).ToList();
            // In the no-name case, a selected object that is not a View becomes null, and the
            // first view is used instead.
            if (!string.IsNullOrWhiteSpace(name))
                return views.FirstOrDefault(view => string.Equals(view.Name, name,
                    StringComparison.OrdinalIgnoreCase)) ??
                    views.FirstOrDefault(view => view.Name.IndexOf(name,
                    StringComparison.OrdinalIgnoreCase) >= 0);
            // With no name, the view the user selected is used, else the first view.
            return ((drawing as ModelDoc2)?.SelectionManager as SelectionMgr)?.GetSelectedObject6(1, -1) as View ?? views.FirstOrDefault();
        }

        /// <summary>
        /// Maps an orientation word to a SolidWorks standard view name after trimming and
        /// lowercasing; null and unknown words both give "*Front".
        /// </summary>
        private static string CanonicalDrawingView(string name)
        {
            switch ((name ?? "front").Trim().ToLowerInvariant())
            {
                case "back": return "*Back";
                case "top": return "*Top";
                case "bottom": return "*Bottom";
                case "left": return "*Left";
                case "right": return "*Right";
                case "isometric":
                case "iso": return "*Isometric";
                case "trimetric": return "*Trimetric";
                case "dimetric": return "*Dimetric";
                default: return "*Front";
            }
        }

        /// <summary>
        /// Looks for a view name the model really has: each alias token is tried in order against
        /// every available name by substring, so English tokens win over Spanish ones.
        /// </summary>
        private static string ResolveDrawingModelViewName(ModelDoc2 sourceModel, string canonicalName)
        {
            if (sourceModel == null) return canonicalName;
            object[] available = null;
            // An exception while reading the view names leaves the list null, and the standard
            // name is returned.
            try { available = sourceModel.GetModelViewNames() as object[]; }
            catch { }
            if (available == null || available.Length == 0) return canonicalName;
            var aliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "*Front", new[] { "Front", "Frontal" } },
                { "*Back", new[] { "Back", "Posterior" } },
                { "*Left", new[] { "Left", "Izquierda" } },
                { "*Right", new[] { "Right", "Derecha" } },
                { "*Top", new[] { "Top", "Superior" } },
                { "*Bottom", new[] { "Bottom", "Inferior" } },
                { "*Isometric", new[] { "Isometric", "Isom" } },
                { "*Dimetric", new[] { "Dimetric", "Dimet" } },
                { "*Trimetric", new[] { "Trimetric", "Trimet" } }
            };
            // A name missing from the table comes back unchanged; every name CanonicalDrawingView
            // returns has an entry.
            if (!aliases.TryGetValue(canonicalName ?? "", out string[] tokens)) return canonicalName;
            foreach (string token in tokens)
            {
                foreach (object value in available)
                {
                    string name = Convert.ToString(value) ?? "";
                    if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return name;
                }
            }
            return canonicalName;
        }

        /// <summary>
        /// Maps paper text to a template type after trimming and uppercasing, so " a3 " gives A3,
        /// while A4 and any unknown text such as "Letter" give A4.
        /// </summary>
        private static int DrawingTemplateType(string paper)
        {
            switch ((paper ?? "A4").Trim().ToUpperInvariant())
            {
                case "A0": return (int)swDwgTemplates_e.swDwgTemplateA0size;
                case "A1": return (int)swDwgTemplates_e.swDwgTemplateA1size;
                case "A2": return (int)swDwgTemplates_e.swDwgTemplateA2size;
                case "A3": return (int)swDwgTemplates_e.swDwgTemplateA3size;
                default: return (int)swDwgTemplates_e.swDwgTemplateA4size;
            }
        }
    }
}
