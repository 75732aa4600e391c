/*
 * Registers the tools an agent can call on the active SolidWorks assembly. They list, select and
 * inspect components, faces and edges in assembly context; insert, fix, suppress and replace
 * components; create and list mates; analyze interferences; and rename parts. Each inline handler
 * first calls TryGetActiveAssembly and returns Error with its message when it fails, then works on
 * the ModelDoc2 and AssemblyDoc it yields. Component-targeting handlers rebuild the descriptor
 * list on every call and pick one entry through ResolveAssemblyComponent. The fix, suppression,
 * replace and mate tools act on the current selection, so a selection tool has to run before them.
 */
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Adds one entry to _tools per UiTool call. Each call passes the tool name, a Spanish
        /// description, an example argument JSON and a flag. The flag is true for the insert, fix,
        /// suppression, replace, mate and rename tools and false for the inspection, selection and
        /// interference tools. Each handler receives the parsed args and returns the result of Ok
        /// or Error.
        /// </summary>
        private void RegisterProfessionalAssemblyTools()
        {
            // top_level_only defaults to false, so children of subassemblies are listed along with
            // top-level components. Every listed component is also registered with _identityStore,
            // which gives it an id that later calls can reuse.
            _tools.Add(UiTool(
                "inspect_assembly_components",
                "Inspecciona todos los componentes del ensamblaje, incluidos subensamblajes, con ruta, configuracion, supresion, fijacion e identidad persistente.",
                "{ \"top_level_only\": false }",
                false,
                args =>
                {
                    ModelDoc2 model;
                    AssemblyDoc assembly;
                    string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);

                    var components = DescribeAssemblyComponents(assembly, BoolArg(args, "top_level_only", false));
                    // The projection is materialized with ToArray inside the Ok payload, so every
                    // Track call has run before the response is returned.
                    return Ok(new
                    {
                        count = components.Count,
                        components = components.Select(component =>
                        {
                            // Registering the identity is a side effect of building each entry. A
                            // null result from Track gives an empty id instead of failing the
                            // whole listing.
                            CadEntityRef identity = _identityStore.Track(model, component.Component, "component", component.Name, "assembly_component");
                            return new
                            {
                                index = component.Index,
                                depth = component.Depth,
                                id = identity == null ? "" : identity.Id,
                                name = component.Name,
                                path = component.Path,
                                configuration = component.Configuration,
                                suppression = component.Suppression,
                                @fixed = component.Fixed
                            };
                        }).ToArray()
                    });
                }));

            // Resolves one component instance and reports its faces as resolved in assembly
            // context. Mate references can then be picked from measured geometry rather than
            // guessed indices.
            _tools.Add(UiTool(
                "inspect_assembly_component_faces",
                "Inspecciona las caras reales de una instancia de pieza dentro del ensamblaje. Resuelve la geometria al contexto del ensamblaje y devuelve tipo, area, centro, plano y normal para elegir referencias de mate sin asumir indices.",
                "{ \"component_index\": -1, \"component_name\": \"nombre opcional\", \"path_contains\": \"texto opcional\", \"body_index\": -1 }",
                false,
                args =>
                {
                    ModelDoc2 model;
                    AssemblyDoc assembly;
                    string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);

                    // Uses the full list, nested components included, so a part inside a
                    // subassembly can be targeted. A null from ResolveAssemblyComponent means no
                    // identifying argument matched.
                    List<AssemblyComponentDescriptor> components = DescribeAssemblyComponents(assembly, false);
                    AssemblyComponentDescriptor component = ResolveAssemblyComponent(components, args);
                    if (component == null) return Error("Declara component_index, component_name o path_contains para identificar una instancia real.");

                    // The default of -1, or any negative value, turns the body filter off. For
                    // example, body_index 1 keeps only faces whose Geometry.BodyIndex is 1.
                    int bodyIndex = IntArg(args, "body_index", -1);
                    List<AssemblyFaceDescriptor> faces = DescribeAssemblyComponentFaces(component)
                        .Where(face => bodyIndex < 0 || face.Geometry.BodyIndex == bodyIndex)
                        .ToList();
                    // An empty result is an error whether the component exposes no resolvable
                    // faces or only the body filter removed them all.
                    if (faces.Count == 0) return Error("El componente no expone caras resolubles en el contexto del ensamblaje. Comprueba que sea una pieza resuelta y no suprimida.");
                    return Ok(new
                    {
                        component_index = component.Index,
                        component_name = component.Name,
                        path = component.Path,
                        count = faces.Count,
                        faces = faces.Select(face => AssemblyFaceResult(model, face)).ToArray()
                    });
                }));

            // Selects one face of a resolved component. The face comes either from an explicit
            // face_index or from the geometric criteria in args.
            _tools.Add(UiTool(
                "select_assembly_component_face",
                "Selecciona una cara de una instancia concreta en el contexto del ensamblaje. Usa face_index solo despues de inspect_assembly_component_faces o criterios geometricos verificables.",
                "{ \"component_index\": -1, \"component_name\": \"nombre opcional\", \"path_contains\": \"texto opcional\", \"face_index\": -1, \"body_index\": -1, \"body_kind\": \"solid|surface|any\", \"kind\": \"planar|cylindrical|conical|spherical|any\", \"strategy\": \"largest|smallest|extreme\", \"axis\": \"x|y|z\", \"side\": \"max|min\", \"append\": false, \"mark\": 0 }",
                false,
                args =>
                {
                    ModelDoc2 model;
                    AssemblyDoc assembly;
                    string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);

                    List<AssemblyComponentDescriptor> components = DescribeAssemblyComponents(assembly, false);
                    AssemblyComponentDescriptor component = ResolveAssemblyComponent(components, args);
                    if (component == null) return Error("Declara component_index, component_name o path_contains para identificar una instancia real.");

                    // Faces are not filtered by body_index here. When no face_index is given,
                    // args, including any body filter, go unchanged to
                    // SelectAssemblyFaceByCriteria.
                    List<AssemblyFaceDescriptor> faces = DescribeAssemblyComponentFaces(component);
                    int requestedIndex = IntArg(args, "face_index", -1);
                    // A non-negative face_index wins and is matched against Geometry.Index, the
                    // same index the inspect tool reports. Criteria such as kind, strategy, axis
                    // and side are consulted only when face_index is negative.
                    AssemblyFaceDescriptor selected = requestedIndex >= 0
                        ? faces.FirstOrDefault(face => face.Geometry.Index == requestedIndex)
                        : SelectAssemblyFaceByCriteria(faces, args);
                    if (selected == null) return Error("No existe una cara de ese componente que cumpla los criterios indicados.");

                    bool append = BoolArg(args, "append", false);
                    // append false replaces the current selection. mark is floored at 0, so mark
                    // -3 selects with mark 0.
                    int mark = Math.Max(0, IntArg(args, "mark", 0));
                    // A failed selection returns an error at once, with no retry or fallback.
                    if (!SelectAssemblyContextEntity(model, selected.Geometry.Face, append, mark))
                        return Error("SolidWorks no pudo seleccionar la cara correspondiente en el ensamblaje.");

                    return Ok(new
                    {
                        component_index = component.Index,
                        component_name = component.Name,
                        selected = AssemblyFaceResult(model, selected),
                        appended = append,
                        mark = mark
                    });
                }));

            // Same component resolution and body filtering as the face inspection tool, applied to
            // the edges of the component instance.
            _tools.Add(UiTool(
                "inspect_assembly_component_edges",
                "Inspecciona las aristas reales de una instancia de pieza dentro del ensamblaje. Devuelve curva, longitud, radio, centro y extremos en coordenadas del ensamblaje para preparar mates concentricos, coincidentes o tangentes.",
                "{ \"component_index\": -1, \"component_name\": \"nombre opcional\", \"path_contains\": \"texto opcional\", \"body_index\": -1 }",
                false,
                args =>
                {
                    ModelDoc2 model;
                    AssemblyDoc assembly;
                    string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);
                    List<AssemblyComponentDescriptor> components = DescribeAssemblyComponents(assembly, false);
                    AssemblyComponentDescriptor component = ResolveAssemblyComponent(components, args);
                    if (component == null) return Error("Declara component_index, component_name o path_contains para identificar una instancia real.");
                    // A negative body_index keeps every edge. A non-negative one keeps only edges
                    // whose Geometry.BodyIndex equals it.
                    int bodyIndex = IntArg(args, "body_index", -1);
                    List<AssemblyEdgeDescriptor> edges = DescribeAssemblyComponentEdges(component)
                        .Where(edge => bodyIndex < 0 || edge.Geometry.BodyIndex == bodyIndex)
                        .ToList();
                    if (edges.Count == 0) return Error("El componente no expone aristas resolubles en el contexto del ensamblaje. Comprueba que sea una pieza resuelta y no suprimida.");
                    return Ok(new
                    {
                        component_index = component.Index,
                        component_name = component.Name,
                        path = component.Path,
                        count = edges.Count,
                        edges = edges.Select(edge => AssemblyEdgeResult(model, edge)).ToArray()
                    });
                }));

            // Selects one edge by index, or several by criteria. The edges are added one after
            // another under a shared mark.
            _tools.Add(UiTool(
                "select_assembly_component_edge",
                "Selecciona una o varias aristas de una instancia concreta en el contexto del ensamblaje. Usa edge_index solo despues de inspeccionar o criterios geometricos verificables.",
                "{ \"component_index\": -1, \"component_name\": \"nombre opcional\", \"path_contains\": \"texto opcional\", \"edge_index\": -1, \"body_index\": -1, \"body_kind\": \"solid|surface|any\", \"kind\": \"line|circle|ellipse|spline|any\", \"strategy\": \"longest|shortest|extreme|nearest_length|nearest_radius\", \"axis\": \"x|y|z\", \"side\": \"max|min\", \"target_length\": 0.01, \"target_radius\": 0.005, \"count\": 1, \"append\": false, \"mark\": 0 }",
                false,
                args =>
                {
                    ModelDoc2 model;
                    AssemblyDoc assembly;
                    string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);
                    List<AssemblyComponentDescriptor> components = DescribeAssemblyComponents(assembly, false);
                    AssemblyComponentDescriptor component = ResolveAssemblyComponent(components, args);
                    if (component == null) return Error("Declara component_index, component_name o path_contains para identificar una instancia real.");

                    List<AssemblyEdgeDescriptor> edges = DescribeAssemblyComponentEdges(component);
                    int requestedIndex = IntArg(args, "edge_index", -1);
                    // count is clamped to 1..128, so 0 becomes 1 and 500 becomes 128. It only
                    // matters for criteria-based selection.
                    int requestedCount = Math.Max(1, Math.Min(128, IntArg(args, "count", 1)));
                    // An explicit edge_index yields at most one edge whatever count is. Otherwise
                    // the first requestedCount edges, in the order SelectAssemblyEdgesByCriteria
                    // returns them, are taken, so that order decides which edges are chosen.
                    List<AssemblyEdgeDescriptor> selected = requestedIndex >= 0
                        ? edges.Where(edge => edge.Geometry.Index == requestedIndex).Take(1).ToList()
                        : SelectAssemblyEdgesByCriteria(edges, args).Take(requestedCount).ToList();
                    if (selected.Count == 0) return Error("No existe una arista de ese componente que cumpla los criterios indicados.");

                    bool append = BoolArg(args, "append", false);
                    int mark = Math.Max(0, IntArg(args, "mark", 0));
                    var selectedResults = new List<object>();
                    // Each edge in the loop is selected with the same mark, in the order given by
                    // the selected list.
                    for (int i = 0; i < selected.Count; i++)
                    {
                        AssemblyEdgeDescriptor edge = selected[i];
                        // From the second edge on, append is forced true so each edge adds to the
                        // first. With append false, only the first edge clears the earlier
                        // selection. A failure returns at once, and edges already selected in this
                        // loop stay selected.
                        if (!SelectAssemblyContextEntity(model, edge.Geometry.Edge, append || i > 0, mark))
                            return Error("SolidWorks no pudo seleccionar la arista correspondiente " + edge.Geometry.Index + " en el ensamblaje.");
                        selectedResults.Add(AssemblyEdgeResult(model, edge));
                    }
                    return Ok(new
                    {
                        component_index = component.Index,
                        component_name = component.Name,
                        count = selectedResults.Count,
                        selected = selectedResults,
                        appended = append,
                        mark = mark
                    });
                }));

            // Selects the component object itself through Select2, not one of its faces or edges.
            // The fix and suppression tools read that selection.
            _tools.Add(UiTool(
                "select_assembly_component",
                "Selecciona un componente por indice, nombre exacto o fragmento de nombre/ruta y asigna la marca requerida por un mate u otra operacion.",
                "{ \"index\": -1, \"name\": \"nombre opcional\", \"path_contains\": \"texto opcional\", \"append\": false, \"mark\": 0 }",
                false,
                args =>
                {
                    ModelDoc2 model;
                    AssemblyDoc assembly;
                    string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);
                    List<AssemblyComponentDescriptor> components = DescribeAssemblyComponents(assembly, false);
                    AssemblyComponentDescriptor component = ResolveAssemblyComponent(components, args);
                    if (component == null) return Error("No se encontro un componente que cumpla los criterios indicados.");

                    bool append = BoolArg(args, "append", false);
                    int mark = Math.Max(0, IntArg(args, "mark", 0));
                    // append and mark follow the same rules as the face and edge tools: mark is
                    // floored at 0.
                    if (!component.Component.Select2(append, mark)) return Error("SolidWorks no pudo seleccionar el componente.");
                    // The identity is tracked only after the selection succeeded, so a failed
                    // selection registers nothing.
                    CadEntityRef identity = _identityStore.Track(model, component.Component, "component", component.Name, "assembly_component");
                    return Ok(new
                    {
                        index = component.Index,
                        id = identity == null ? "" : identity.Id,
                        name = component.Name,
                        path = component.Path,
                        append = append,
                        mark = mark
                    });
                }));

            // Validates the file, makes sure it is loaded and has no pending changes, reactivates
            // the target assembly and then adds the component at the requested position.
            _tools.Add(UiTool(
                "insert_assembly_component",
                "Inserta una pieza o subensamblaje guardado en el ensamblaje activo, en una posicion expresada en unidades del documento o metros.",
                "{ \"path\": \"ruta absoluta SLDPRT o SLDASM\", \"configuration\": \"opcional\", \"x\": 0, \"y\": 0, \"z\": 0, \"fixed\": false }",
                true,
                args =>
                {
                    ModelDoc2 model;
                    AssemblyDoc assembly;
                    string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);
                    string requestedPath = S(args, "path");
                    string path;
                    // The error echoes the raw requested text. GetFullPath then normalizes the
                    // resolved path, so the extension check and the open-document lookup both use
                    // one absolute form.
                    if (!TryResolveKnownAgentDocumentPath(requestedPath, out path)) return Error("La ruta del componente no existe: " + requestedPath);
                    path = Path.GetFullPath(path);
                    // Lower-casing makes the check case-insensitive, so Bracket.SLDPRT passes as
                    // .sldprt. Any other extension is rejected before SolidWorks is called.
                    string extension = Path.GetExtension(path).ToLowerInvariant();
                    if (extension != ".sldprt" && extension != ".sldasm") return Error("Solo se pueden insertar archivos SLDPRT o SLDASM.");
                    string configuration = S(args, "configuration");
                    SldWorks app = Sw();
                    // The document type passed to OpenDoc6 and DocumentVisible follows the
                    // extension: .sldasm means assembly, anything else that got this far means
                    // part.
                    int docType = extension == ".sldasm"
                        ? (int)swDocumentTypes_e.swDocASSEMBLY
                        : (int)swDocumentTypes_e.swDocPART;

                    // A document already open in SolidWorks is reused as it is. Only files that
                    // are not open go through OpenDoc6.
                    ModelDoc2 loaded = app.GetOpenDocumentByName(path) as ModelDoc2;
                    if (loaded == null)
                    {
                        int openErrors = 0, openWarnings = 0;
                        // Documents of this type are made invisible around the silent open, and
                        // the finally block restores visibility even if OpenDoc6 throws.
                        // Exceptions from either toggle are swallowed so they cannot stop the
                        // insert.
                        try { app.DocumentVisible(false, docType); } catch { }
                        try
                        {
                            loaded = app.OpenDoc6(path, docType, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, configuration, ref openErrors, ref openWarnings);
                        }
                        finally
                        {
                            try { app.DocumentVisible(true, docType); } catch { }
                        }
                        // openErrors and openWarnings are filled by OpenDoc6 by reference and are
                        // echoed in the message.
                        if (loaded == null) return Error("SolidWorks no pudo cargar el componente. Codigo de apertura=" + openErrors + ", advertencias=" + openWarnings + ".");
                    }
                    string dirtyDocument;
                    // A false return from TryPersistDirtyDocument stops the insert. Its out text
                    // is appended to the message about unpersisted changes.
                    if (!TryPersistDirtyDocument(loaded, out dirtyDocument))
                        return Error("No se puede insertar un componente con cambios no persistidos. " + dirtyDocument);

                    int activationErrors = 0;
                    // Opening the component can change the active document, so the assembly is
                    // reactivated by its title, without a rebuild, before AddComponent5. A null
                    // result or any nonzero activation code aborts the insert.
                    ModelDoc2 activeBeforeInsert = app.ActivateDoc3(model.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activationErrors) as ModelDoc2;
                    if (activeBeforeInsert == null || activationErrors != 0) return Error("SolidWorks no pudo reactivar el ensamblaje antes de insertar. Codigo=" + activationErrors + ".");

                    // Each coordinate defaults to 0, so a missing x, y or z places the component
                    // at the origin on that axis.
                    double x = SignedLengthArg(args, "x", 0), y = SignedLengthArg(args, "y", 0), z = SignedLengthArg(args, "z", 0);
                    // The configuration argument is passed as the configuration name, with the
                    // CurrentSelectedConfig option. A null return means the file was loaded but
                    // not added.
                    Component2 inserted = assembly.AddComponent5(path, (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig, configuration, false, "", x, y, z);
                    if (inserted == null) return Error("SolidWorks cargo el archivo, pero AddComponent5 no pudo insertarlo en el ensamblaje activo.");
                    // FixComponent acts on the current selection. The selection is therefore
                    // cleared and only the new component selected first, so nothing else the user
                    // had selected gets fixed.
                    if (BoolArg(args, "fixed", false))
                    {
                        model.ClearSelection2(true);
                        inserted.Select2(false, 0);
                        assembly.FixComponent();
                    }
                    // A failed rebuild is reported as an error even though the component stays in
                    // the assembly.
                    if (!model.EditRebuild3()) return Error("El componente se inserto, pero el ensamblaje no reconstruyo correctamente.");
                    // The response reads name, path, configuration and fixed state back from the
                    // inserted component rather than echoing the arguments.
                    CadEntityRef componentIdentity = _identityStore.Track(model, inserted, "component", inserted.Name2, "assembly_component");
                    return Ok(new
                    {
                        name = inserted.Name2,
                        id = componentIdentity == null ? "" : componentIdentity.Id,
                        path = inserted.GetPathName(),
                        configuration = inserted.ReferencedConfiguration,
                        fixed_component = inserted.IsFixed()
                    });
                }));

            // Works only on what is already selected. fixed defaults to true, so a call with no
            // arguments fixes the selection.
            _tools.Add(UiTool(
                "set_assembly_component_fixed",
                "Fija o libera los componentes seleccionados del ensamblaje activo.",
                "{ \"fixed\": true }",
                true,
                args =>
                {
                    ModelDoc2 model; AssemblyDoc assembly; string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);
                    // Only the count of selected objects is checked here. FixComponent or
                    // UnfixComponent then applies to that selection.
                    if (SelectedObjectCount(model) < 1) return Error("Selecciona al menos un componente.");
                    bool fixedComponent = BoolArg(args, "fixed", true);
                    if (fixedComponent) assembly.FixComponent(); else assembly.UnfixComponent();
                    if (!model.EditRebuild3()) return Error("SolidWorks no pudo reconstruir el ensamblaje tras cambiar la fijacion.");
                    return Ok(new { fixed_component = fixedComponent });
                }));

            // Applies one suppression state to every component in the current selection.
            _tools.Add(UiTool(
                "set_assembly_component_suppression",
                "Resuelve, aligera o suprime uno o varios componentes seleccionados sin cambiar sus referencias.",
                "{ \"state\": \"resolved|lightweight|suppressed\" }",
                true,
                args =>
                {
                    ModelDoc2 model; AssemblyDoc assembly; string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);
                    List<Component2> selected = GetSelectedComponents(model);
                    if (selected.Count == 0) return Error("Selecciona al menos un componente.");
                    // state is trimmed and lower-cased. Anything other than suppressed or
                    // lightweight, null included, maps to fully resolved: "Suppressed "
                    // suppresses, but "suppress" resolves.
                    string state = (S(args, "state", "resolved") ?? "resolved").Trim().ToLowerInvariant();
                    int option = state == "suppressed" ? (int)swComponentSuppressionState_e.swComponentSuppressed
                        : state == "lightweight" ? (int)swComponentSuppressionState_e.swComponentLightweight
                        : (int)swComponentSuppressionState_e.swComponentFullyResolved;
                    var failures = new List<string>();
                    // Every selected component is tried even after a failure. Components that
                    // changed keep their new state, and the rebuild is skipped when any name lands
                    // in failures.
                    foreach (Component2 component in selected)
                    {
                        int result = component.SetSuppression2(option);
                        // Any return from SetSuppression2 other than ChangeOk counts as a failure
                        // for that component.
                        if (result != (int)swSuppressionError_e.swSuppressionChangeOk) failures.Add(component.Name2);
                    }
                    if (failures.Count > 0) return Error("No se pudo cambiar la supresion de: " + string.Join(", ", failures));
                    model.EditRebuild3();
                    // changed is the number of selected components. On this path every one of them
                    // returned ChangeOk.
                    return Ok(new { changed = selected.Count, state });
                }));

            // Replaces the selected component with another file through ReplaceComponents2. The
            // replacement can apply to all instances and can reattach mates.
            _tools.Add(UiTool(
                "replace_assembly_component",
                "Sustituye el componente seleccionado por otro archivo conservando mates cuando SolidWorks puede resolverlos.",
                "{ \"path\": \"ruta absoluta\", \"configuration\": \"opcional\", \"replace_all_instances\": false, \"update_mates\": true }",
                true,
                args =>
                {
                    ModelDoc2 model; AssemblyDoc assembly; string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);
                    string path = S(args, "path");
                    // Unlike the insert tool, the path is checked as given with File.Exists,
                    // without resolution or normalization. A relative path is therefore checked
                    // against the process's current directory.
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return Error("La ruta de sustitucion no existe: " + path);
                    if (GetSelectedComponents(model).Count == 0) return Error("Selecciona el componente que se va a sustituir.");
                    // Because of short-circuit evaluation, the rebuild runs only when the
                    // replacement succeeded. update_mates controls mate reattachment.
                    string replacementConfiguration = S(args, "configuration");
                    // With no configuration, the replacement matches configurations by name. With
                    // one, ManuallySelect is used, so configuration "Long" asks for the "Long"
                    // configuration.
                    int configChoice = string.IsNullOrWhiteSpace(replacementConfiguration)
                        ? (int)swReplaceComponentsConfiguration_e.swReplaceComponentsConfiguration_MatchName
                        : (int)swReplaceComponentsConfiguration_e.swReplaceComponentsConfiguration_ManuallySelect;
                    // replace_all_instances defaults to false and update_mates to true.
                    if (!assembly.ReplaceComponents2(path, replacementConfiguration, BoolArg(args, "replace_all_instances", false), configChoice, BoolArg(args, "update_mates", true)) || !model.EditRebuild3())
                        return Error("SolidWorks no pudo sustituir el componente.");
                    return Ok(new { replacement = path, replaced = true });
                }));

            // Creates a mate from exactly two entities already in the selection, with type and
            // alignment chosen by name.
            _tools.Add(UiTool(
                "create_assembly_mate",
                "Crea un mate entre dos entidades previamente seleccionadas. Admite coincidente, concentrico, paralelo, perpendicular, tangente, distancia, angulo y bloqueo.",
                "{ \"type\": \"coincident|concentric|parallel|perpendicular|tangent|distance|angle|lock\", \"alignment\": \"aligned|anti_aligned|closest\", \"distance\": \"longitud opcional\", \"angle_degrees\": 0, \"flip\": false, \"lock_rotation\": false }",
                true,
                args =>
                {
                    ModelDoc2 model; AssemblyDoc assembly; string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);
                    // Exactly two selected objects are required. SetAllSelectionMarks then gives
                    // both mark 1, replacing any mark set by the selection tools.
                    if (SelectedObjectCount(model) != 2) return Error("Selecciona exactamente las dos entidades que participaran en el mate.");
                    if (!SetAllSelectionMarks(model, 1)) return Error("No se pudo preparar la seleccion para el mate.");

                    // The type name is trimmed and lower-cased before MateTypeFromName maps it. A
                    // missing type means coincident.
                    string mateName = (S(args, "type", "coincident") ?? "coincident").Trim().ToLowerInvariant();
                    int mateType = MateTypeFromName(mateName);
                    string alignmentName = (S(args, "alignment", "closest") ?? "closest").Trim().ToLowerInvariant();
                    // aligned and anti_aligned, also written anti-aligned, are recognized. Any
                    // other value, the default included, becomes closest.
                    int alignment = alignmentName == "aligned" ? (int)swMateAlign_e.swMateAlignALIGNED
                        : (alignmentName == "anti_aligned" || alignmentName == "anti-aligned") ? (int)swMateAlign_e.swMateAlignANTI_ALIGNED
                        : (int)swMateAlign_e.swMateAlignCLOSEST;
                    int errors = 0;
                    // angle_degrees is converted to radians, so 90 becomes about 1.5708. The
                    // distance and angle limits are 0, the gear ratio is 1:1 and positioning-only
                    // is false.
                    Mate2 mate = assembly.AddMate5(
                        mateType,
                        alignment,
                        BoolArg(args, "flip"),
                        SignedLengthArg(args, "distance", 0),
                        0,
                        0,
                        1,
                        1,
                        D(args, "angle_degrees", 0) * Math.PI / 180.0,
                        0,
                        0,
                        false,
                        BoolArg(args, "lock_rotation"),
                        (int)swMateWidthOptions_e.swMateWidth_Centered,
                        out errors);
                    // A null mate and any nonzero error code both abort. error_code in a success
                    // response therefore always holds the no-error value.
                    if (mate == null || errors != (int)swAddMateError_e.swAddMateError_NoError)
                        return Error("SolidWorks no pudo crear el mate. Codigo=" + errors);
                    if (!model.EditRebuild3()) return Error("El mate se creo, pero el ensamblaje no reconstruyo correctamente.");
                    return Ok(new { type = mateName, alignment = alignmentName, error_code = errors });
                }));

            // Lists mate-like features with their suppression state, without changing the model.
            _tools.Add(UiTool(
                "inspect_assembly_mates",
                "Lista los mates del ensamblaje y su estado de supresion para diagnosticar relaciones faltantes o redundantes.",
                "{}",
                false,
                args =>
                {
                    ModelDoc2 model; AssemblyDoc assembly; string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);
                    // Features are kept when their type name contains "Mate", ignoring case,
                    // anywhere in the recursive feature walk. A null type name is treated as empty
                    // and never matches.
                    var mates = EnumerateFeaturesRecursive(model)
                        .Where(feature => (feature.GetTypeName2() ?? "").IndexOf("Mate", StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(feature => new { name = feature.Name, type = feature.GetTypeName2(), suppressed = SafeIsSuppressed(feature) })
                        .ToArray();
                    return Ok(new { count = mates.Length, mates });
                }));

            // Runs interference detection with two options and reports the count, how many entries
            // were returned and whether any exist.
            _tools.Add(UiTool(
                "analyze_assembly_interferences",
                "Calcula interferencias fisicas del ensamblaje activo y devuelve el numero de conflictos detectados.",
                "{ \"treat_coincidence_as_interference\": false, \"include_multibody_parts\": true }",
                false,
                args =>
                {
                    ModelDoc2 model; AssemblyDoc assembly; string error;
                    if (!TryGetActiveAssembly(out model, out assembly, out error)) return Error(error);
                    InterferenceDetectionMgr mgr = assembly.InterferenceDetectionManager;
                    if (mgr == null) return Error("SolidWorks no pudo iniciar el analisis de interferencias.");
                    // Coincidence is not counted as interference unless requested. Multibody part
                    // interferences are included unless include_multibody_parts is false.
                    mgr.TreatCoincidenceAsInterference = BoolArg(args, "treat_coincidence_as_interference");
                    mgr.IncludeMultibodyPartInterferences = BoolArg(args, "include_multibody_parts", true);
                    // A null from GetInterferences becomes an empty array. count comes separately
                    // from GetInterferenceCount, and both are reported.
                    var interferences = mgr.GetInterferences() as object[] ?? new object[0];
                    int count = mgr.GetInterferenceCount();
                    // Done is called after both reads. Any exception from it is ignored so the
                    // computed result is still returned.
                    try { mgr.Done(); } catch { }
                    return Ok(new { count, returned = interferences.Length, has_interferences = count > 0 });
                }));

            // Delegates everything to RenameAssemblyComponent, with no active-assembly check in
            // this handler. Its argument names are camelCase, unlike the snake_case names of the
            // other tools.
            _tools.Add(UiTool(
                "rename_part_in_assembly",
                "Renombra una instancia de componente y, opcionalmente, guarda una copia con el nuevo nombre y actualiza esa referencia en el ensamblaje activo.",
                "{ \"componentName\": \"nombre exacto\", \"newName\": \"nuevo nombre\", \"updateReferences\": true, \"searchFolders\": \"opcional\" }",
                true,
                args => RenameAssemblyComponent(args)));
        }
    }
}
