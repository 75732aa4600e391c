/*
 * Builds the agent's SolidWorks tool list. RegisterAll appends one AgentTool per action to _tools,
 * and each pairs a name, a Spanish description and an argument hint with an ExecuteAsync delegate.
 * It then calls the grouped Register* methods and appends finish_task after them. Nearly every
 * delegate hands its body to RunOnUi, takes ActiveDoc from the object Sw() returns, and replies
 * through Ok, Error or an anonymous object. The tools share mutable fields. _lastSketchDepthHint,
 * set by the sketch tools, becomes extrude_boss's default depth. _lastMetricScrew, also saved into
 * the part, links create_metric_screw to convert_metric_screw_head.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    /// <summary>Herramientas accionables del agente para SolidWorks.</summary>
    internal sealed partial class SolidWorksAgentToolset
    {
        // ------------------------------ REGISTRO ------------------------------
        private void RegisterAll()
        {
            // The first three tools expose the generic API bridge. Each forwards its untouched
            // args to _apiBridge inside RunOnUi, so the rules in their descriptions are applied
            // inside the bridge and not here. Those rules include the one-use catalog token and
            // the undo when the declared effect is not shown. sw_api_targets takes no arguments
            // and only lists the root targets and the object handles returned so far.
            _tools.Add(new AgentTool
            {
                Name = "sw_api_targets",
                Description = "Lista los targets raiz disponibles para llamadas genericas de la API de SolidWorks y los handles de objetos devueltos.",
                ArgsSchemaHint = "{}",
                ExecuteAsync = (args, _) => RunOnUi(() => _apiBridge.GetTargets())
            });
            // sw_api_catalog is the lookup step that its own description makes a precondition for
            // sw_api_invoke. Supplying both type and query yields the evidence that the following
            // invoke depends on. The args object passes through unchanged, so the schema hint is
            // the only argument contract visible in this file.
            _tools.Add(new AgentTool
            {
                Name = "sw_api_catalog",
                Description = "Busca tipos, metodos, propiedades y enums en las DLL Interop de SolidWorks. Con type y query devuelve evidencia temporal obligatoria para sw_api_invoke.",
                ArgsSchemaHint = "{ \"query\": \"Nombre exacto\", \"type\": \"IFeatureManager|IModelDoc2|otra interfaz exacta\", \"kind\": \"methods|properties\", \"limit\": 30 }",
                ExecuteAsync = (args, _) => RunOnUi(() => _apiBridge.Catalog(args))
            });
            // This is the only bridge tool flagged Mutating, because it can call setters and
            // methods that change the model. The hint limits sw/app targets to get, and handle
            // targets to get or to query methods with expected_effect none. Applying those limits,
            // injecting the token and reverting an unproven effect all happen inside
            // _apiBridge.Invoke.
            _tools.Add(new AgentTool
            {
                Name = "sw_api_invoke",
                Description = "Invoca una unica firma de la API nativa acreditada por el paso sw_api_catalog directamente dependiente. El motor enlaza su token de un solo uso y revierte la llamada si SolidWorks no demuestra el efecto declarado.",
                ArgsSchemaHint = "{ \"target\": \"model|extension|featureManager|sketchManager|selectionManager|part|assembly|drawing|handle:h1; sw/app solo para get y handles solo para get o metodos de consulta con efecto none\", \"member\": \"Nombre exacto\", \"mode\": \"method|get|set\", \"signature\": \"firma exacta opcional si hay ambiguedad\", \"args\": [ ... ] o \"named_args\": { ... }, \"expected_effect\": \"none|document|sketch|selection|feature|body\" }. No inventes catalog_token: lo inyecta el motor.",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() => _apiBridge.Invoke(args))
            });

            // --- introspeccion ---
            _tools.Add(new AgentTool
            {
                Name = "get_active_doc_info",
                Description = "Devuelve titulo, ruta, tipo y unidades del documento activo en SolidWorks.",
                ArgsSchemaHint = "{} (sin argumentos)",
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    // ActiveDoc is cast with as, so having no document and having an object that
                    // is not a ModelDoc2 both give null and take the early return below.
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    // With no active document the tool still reports ok=true and returns the
                    // compatibility fields. A caller can therefore learn the SolidWorks version
                    // and support status before any document exists. Only has_active_doc tells the
                    // two cases apart.
                    if (doc == null) return new { ok = true, result = new { has_active_doc = false, sw_enabled = _compatibility.ToDisplayString(), sw_version_year = _compatibility.SolidWorksYear, sw_supported = _compatibility.IsSupported } };
                    // GetType here is the SolidWorks ModelDoc2 method that returns the document
                    // type as an int, not System.Object.GetType. That is why it can be compared
                    // with swDocumentTypes_e values. Any type code other than part, assembly or
                    // drawing becomes "Unknown" rather than an error.
                    string type = doc.GetType() == (int)swDocumentTypes_e.swDocPART ? "Part"
                                : doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY ? "Assembly"
                                : doc.GetType() == (int)swDocumentTypes_e.swDocDRAWING ? "Drawing" : "Unknown";
                    // The unit read here is the document's display unit. The reply pairs it with
                    // its suffix, the meter value of one such unit and a fixed
                    // model_internal_length_unit of "meter". A caller can then tell that the
                    // lengths passed to and returned by these tools stay in meters whatever unit
                    // the user sees.
                    var lengthUnit = CadUnitService.GetDocumentLengthUnit(doc);
                    // The lookup calls run in declaration order inside this object initializer. A
                    // failure in any of them, such as GetTitle or the selection helpers, escapes
                    // the lambda instead of producing a partial reply.
                    return new
                    {
                        ok = true,
                        result = new
                        {
                            has_active_doc = true,
                            title = doc.GetTitle(),
                            path = doc.GetPathName() ?? "",
                            doc_type = type,
                            dirty = doc.GetSaveFlag(),
                            sw_enabled = _compatibility.ToDisplayString(),
                            sw_version_year = _compatibility.SolidWorksYear,
                            sw_supported = _compatibility.IsSupported,
                            length_unit = lengthUnit.ToString(),
                            length_unit_suffix = CadUnitService.UnitSuffix(lengthUnit),
                            meters_per_document_length_unit = CadUnitService.ToMeters(1.0, lengthUnit),
                            model_internal_length_unit = "meter",
                            selected_object_count = SelectedObjectCount(doc),
                            has_selected_face = HasSelectedFace(doc)
                        }
                    };
                })
            });
            _tools.Add(new AgentTool
            {
                Name = "set_document_units",
                Description = "Cambia la unidad lineal de presentacion del documento activo sin alterar su geometria SI interna. Usala solo si el usuario pide cambiar MMGS, IPS u otra unidad del documento.",
                ArgsSchemaHint = "{ \"length\": \"mm|cm|m|in|ft|ft-in|um|nm|mil\" }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    // Unit changes apply only to the active document. With none open the tool
                    // fails before any argument is read.
                    var doc = Sw().ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay documento activo para cambiar sus unidades.");
                    string requested = S(args, "length");
                    CadLengthUnit unit;
                    // TryParseLengthUnit can produce CadLengthUnit.Yard, but this tool rejects it
                    // explicitly so that only the listed units reach SolidWorks. An unparsable
                    // string and a yard request get the same error text. For example, "yd" would
                    // be refused here even if the parser accepts it, while "mm" continues to the
                    // setter.
                    if (!CadUnitService.TryParseLengthUnit(requested, out unit) || unit == CadLengthUnit.Yard)
                        return Error("Unidad lineal no compatible con SolidWorks. Usa mm, cm, m, in, ft, ft-in, um, nm o mil.");
                    // Only the display unit is changed and the internal geometry remains in
                    // meters, so no rebuild is issued. A false return from the setter becomes an
                    // error and the document keeps its previous unit as far as this code is
                    // concerned.
                    if (!CadUnitService.TrySetDocumentLengthUnit(doc, unit))
                        return Error("SolidWorks no pudo aplicar la unidad lineal solicitada.");
                    // The reply reports the unit that was actually applied, together with its
                    // suffix and meter factor. These match the fields get_active_doc_info returns,
                    // so the two tools can be compared directly.
                    return Ok(new { length_unit = unit.ToString(), length_unit_suffix = CadUnitService.UnitSuffix(unit), meters_per_document_length_unit = CadUnitService.ToMeters(1.0, unit), model_internal_length_unit = "meter" });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "list_features",
                Description = "Lista los features del FeatureManager del documento activo.",
                ArgsSchemaHint = "{} (sin argumentos)",
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay documento activo.");
                    var list = new List<object>();
                    // The walk starts at FirstFeature and follows GetNextFeature, so entries come
                    // out in FeatureManager tree order. This includes the reference items at the
                    // top of the tree, not only modelling features.
                    var f = doc.FirstFeature() as Feature;
                    // guard caps the walk at 5000 entries. The post-increment compares the values
                    // 0 through 4999 against the limit, so at most 5000 features are read. count
                    // is then the capped length rather than the real total, and a chain that never
                    // ends in null cannot loop forever.
                    int guard = 0;
                    while (f != null && guard++ < 5000)
                    {
                        // Each entry keeps only the tree name and the GetTypeName2 type string. No
                        // COM object is placed in the result.
                        list.Add(new { name = f.Name, type = f.GetTypeName2() });
                        f = f.GetNextFeature() as Feature;
                    }
                    return Ok(new { count = list.Count, features = list });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "get_agent_document_entities",
                Description = "Lista las entidades persistentes que el agente ha rastreado en el documento activo. Devuelve identificadores estables sin exponer la referencia binaria interna de SolidWorks.",
                ArgsSchemaHint = "{} (sin argumentos)",
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var doc = Sw().ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay documento activo.");
                    // Metadata is loaded from _identityStore for this document on every call. The
                    // list therefore shows whatever earlier tools registered, for example the
                    // TrackFeature calls in create_metric_screw, and nothing cached from another
                    // document.
                    CadDocumentAgentMetadata metadata = _identityStore.Load(doc);
                    return Ok(new
                    {
                        document_id = metadata.DocumentId,
                        schema_version = metadata.SchemaVersion,
                        count = metadata.Entities.Count,
                        entities = metadata.Entities.Select(reference => new
                        {
                            id = reference.Id,
                            kind = reference.Kind,
                            fallback_name = reference.FallbackName,
                            fallback_type = reference.FallbackType,
                            configuration = reference.Configuration,
                            has_persistent_reference = reference.HasPersistentReference
                        }).ToArray()
                    });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "resolve_agent_entity",
                Description = "Resuelve un identificador persistente devuelto por get_agent_document_entities a la entidad actual de SolidWorks, aunque haya cambiado de nombre.",
                ArgsSchemaHint = "{ \"entity_id\": \"identificador estable\" }",
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    ModelDoc2 doc = Sw().ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay documento activo.");
                    string entityId = S(args, "entity_id");
                    if (string.IsNullOrWhiteSpace(entityId)) return Error("Falta entity_id.");
                    CadDocumentAgentMetadata metadata = _identityStore.Load(doc);
                    // The id is matched case-insensitively and only against entities stored in the
                    // active document's metadata. An id taken from another document gets the "does
                    // not belong" error before any resolve is attempted.
                    CadEntityRef reference = metadata.Entities.FirstOrDefault(item => string.Equals(item.Id, entityId, StringComparison.OrdinalIgnoreCase));
                    if (reference == null) return Error("El identificador no pertenece al documento activo.");
                    // Resolve may return any SolidWorks object. Only a Feature supplies a live
                    // name and type. For anything else the stored fallback name and type are
                    // echoed. The Feature cast happens before the null test, which is harmless
                    // because as on null yields null.
                    object resolved = _identityStore.Resolve(doc, reference);
                    var feature = resolved as Feature;
                    // A null from Resolve means the tracked object cannot be found in the current
                    // model. The tool reports that instead of returning stale fallback data as if
                    // it were live.
                    if (resolved == null) return Error("La entidad ya no existe o su referencia persistente dejo de ser valida.");
                    return Ok(new
                    {
                        id = reference.Id,
                        kind = reference.Kind,
                        name = feature == null ? reference.FallbackName : feature.Name,
                        type = feature == null ? reference.FallbackType : feature.GetTypeName2(),
                        has_persistent_reference = reference.HasPersistentReference
                    });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "get_mass_properties",
                Description = "Devuelve masa (kg), volumen (m^3) y centro de masas de la pieza activa.",
                ArgsSchemaHint = "{} (sin argumentos)",
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay documento activo.");
                    var ext = doc.Extension;
                    if (ext == null) return Error("No se pudo acceder a Extension.");
                    // The mass property object is created from the document's extension, and
                    // SolidWorks reports it in SI. Mass is therefore in kg, volume in m^3, surface
                    // area in m^2 and the centre of mass in meters, which matches the units named
                    // in the description.
                    var mp = ext.CreateMassProperty();
                    if (mp == null) return Error("No se pudo crear MassProperty.");
                    double mass = mp.Mass;
                    double volume = mp.Volume;
                    double surfaceArea = mp.SurfaceArea;
                    object cog = mp.CenterOfMass;
                    // CenterOfMass arrives as a variant holding a double array. If it is not a
                    // double[] with at least three elements, center_of_mass is returned as null
                    // instead of failing the call. surface_area is returned in addition to the
                    // three values the description lists.
                    double[] cogArr = cog as double[];
                    object centerOfMass = cogArr != null && cogArr.Length >= 3 ? (object)new { x = cogArr[0], y = cogArr[1], z = cogArr[2] } : null;
                    return Ok(new { mass = mass, volume = volume, surface_area = surfaceArea, center_of_mass = centerOfMass });
                })
            });

            // --- documentos ---
            _tools.Add(new AgentTool
            {
                Name = "create_new_part",
                Description = "Crea una pieza nueva (.SLDPRT) usando la plantilla por defecto y la activa.",
                ArgsSchemaHint = "{} (sin argumentos)",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    // Before a new document takes focus, the current active document, which may be
                    // null, goes through TryPersistDirtyDocument. If that fails, the tool stops
                    // with the helper's message and no document is created.
                    if (!TryPersistDirtyDocument(swApp.ActiveDoc as ModelDoc2, out string dirtyError))
                        return Error(dirtyError);
                    // Clearing the sketch memory stops a later extrude_boss from defaulting to a
                    // depth left by a sketch in the previous document. _lastAnnularDisc is reset
                    // alongside. The assembly, drawing and open tools below leave these three
                    // fields untouched.
                    _lastSketchDepthHint = 0.0;
                    _lastSketchName = null;
                    _lastAnnularDisc = null;
                    // FindTemplate is asked for a template with the part-template extension. An
                    // empty or blank result stops the tool with instructions on where the default
                    // templates are configured.
                    string template = FindTemplate(swApp, ".prtdot");
                    if (string.IsNullOrWhiteSpace(template))
                        return Error("No se encontro ninguna plantilla de pieza (.prtdot). Configura las plantillas por defecto en SolidWorks > Opciones > Ubicaciones de archivos > Plantillas de documentos.");
                    // The same A3 paper code and 0.297 by 0.210 sheet size are passed by every
                    // part- and assembly-creating call in this file, including the ones inside
                    // create_metric_screw and create_metric_threaded_rod. A null return is the
                    // only failure signal checked.
                    var doc = swApp.NewDocument(template, (int)swDwgPaperSizes_e.swDwgPaperA3size, 0.297, 0.210) as ModelDoc2;
                    if (doc == null) return Error("No se pudo crear la pieza.");
                    return Ok(new { title = doc.GetTitle() });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "create_new_assembly",
                Description = "Crea un ensamblaje nuevo (.SLDASM) usando la plantilla por defecto.",
                ArgsSchemaHint = "{} (sin argumentos)",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    // The dirty-document gate is the same as for parts. Unlike create_new_part,
                    // the last-sketch fields are left as they were after the new assembly opens.
                    if (!TryPersistDirtyDocument(swApp.ActiveDoc as ModelDoc2, out string dirtyError))
                        return Error(dirtyError);
                    string template = FindTemplate(swApp, ".asmdot");
                    if (string.IsNullOrWhiteSpace(template))
                        return Error("No se encontro ninguna plantilla de ensamblaje (.asmdot). Configura las plantillas por defecto en SolidWorks > Opciones > Ubicaciones de archivos > Plantillas de documentos.");
                    var doc = swApp.NewDocument(template, (int)swDwgPaperSizes_e.swDwgPaperA3size, 0.297, 0.210) as ModelDoc2;
                    if (doc == null) return Error("No se pudo crear el ensamblaje.");
                    return Ok(new { title = doc.GetTitle() });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "create_new_drawing",
                Description = "Crea un dibujo/plano nuevo (.SLDDRW) usando la plantilla por defecto.",
                ArgsSchemaHint = "{ \"paper\": \"A4|A3|A2|A1|A0 opcional\" }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    if (!TryPersistDirtyDocument(swApp.ActiveDoc as ModelDoc2, out string dirtyError))
                        return Error(dirtyError);
                    string template = FindTemplate(swApp, ".drwdot");
                    if (string.IsNullOrWhiteSpace(template))
                        return Error("No se encontro ninguna plantilla de dibujo (.drwdot). Configura las plantillas por defecto en SolidWorks > Opciones > Ubicaciones de archivos > Plantillas de documentos.");
                    // DrawingPaperSize turns the optional paper name into a SolidWorks paper code.
                    // Width and height go in as 0.0, so the sheet size comes from that code and
                    // the template rather than from explicit dimensions.
                    int paper = DrawingPaperSize(S(args, "paper"));
                    var doc = swApp.NewDocument(template, paper, 0.0, 0.0) as ModelDoc2;
                    if (doc == null) return Error("No se pudo crear el dibujo.");
                    // paper in the reply is the raw argument and not the mapped code, so it shows
                    // what the caller asked for even when a default size was used.
                    return Ok(new { title = doc.GetTitle(), paper = S(args, "paper") });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "open_file",
                Description = "Abre un archivo SolidWorks (.SLDPRT/.SLDASM/.SLDDRW) por ruta absoluta o por una ruta devuelta previamente por save_as.",
                ArgsSchemaHint = "{ \"path\": \"C:\\\\ruta\\\\archivo.SLDPRT o archivo guardado por save_as\" }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    // Opening a file replaces the active document, so the same dirty-document gate
                    // as the create tools runs first. A failure stops the tool before the path is
                    // even examined.
                    if (!TryPersistDirtyDocument(swApp.ActiveDoc as ModelDoc2, out string dirtyError))
                        return Error(dirtyError);
                    string path = S(args, "path");
                    string resolvedPath;
                    // The path goes through TryResolveKnownAgentDocumentPath, the lookup side of
                    // the RememberAgentDocumentPath call in save_as. This lets a name the caller
                    // used with save_as be opened later. On failure the error shows the argument
                    // as given, not any resolved form.
                    if (!TryResolveKnownAgentDocumentPath(path, out resolvedPath))
                        return Error("Ruta inexistente: " + path);
                    int type;
                    // The extension is lower-cased with the invariant culture, so ".SLDPRT" and
                    // ".sldprt" both map to swDocPART. Any other extension, including template
                    // files, is refused before OpenDoc6 is called.
                    string ext = Path.GetExtension(resolvedPath).ToLowerInvariant();
                    if (ext == ".sldprt") type = (int)swDocumentTypes_e.swDocPART;
                    else if (ext == ".sldasm") type = (int)swDocumentTypes_e.swDocASSEMBLY;
                    else if (ext == ".slddrw") type = (int)swDocumentTypes_e.swDocDRAWING;
                    else return Error("Extension no soportada: " + ext);
                    int errors = 0, warnings = 0;
                    // The silent option suppresses SolidWorks dialogs, so problems come back only
                    // through the ref error and warning ints. Only the error code reaches the
                    // failure message, and only as the raw number.
                    var doc = swApp.OpenDoc6(resolvedPath, type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
                    if (doc == null) return Error("OpenDoc6 fallo. errors=" + errors);
                    // The reply gives the resolved path rather than the argument, so a follow-up
                    // call can use the exact file that was opened.
                    return Ok(new { opened = doc.GetTitle(), path = resolvedPath });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "save_as",
                Description = "Guarda el documento activo. Acepta ruta absoluta o nombre relativo; las rutas relativas se guardan en Documentos\\DranoNor\\AgentOutput y las carpetas necesarias se crean automaticamente.",
                ArgsSchemaHint = "{ \"path\": \"C:\\\\ruta\\\\salida.SLDPRT o salida.SLDPRT\" }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay documento activo.");
                    string requestedPath = S(args, "path");
                    // The file name is rebuilt from the title without its extension plus the
                    // native extension of the document type. For example, a part titled
                    // "Bracket.SLDPRT" becomes "Bracket" plus the part extension. The result is
                    // passed with the native extension to the path resolver, which also reports
                    // whether it corrected the requested extension.
                    string nativeExtension = NativeDocumentExtension(doc);
                    string currentFileName = Path.GetFileNameWithoutExtension(doc.GetTitle()) + nativeExtension;
                    string savePath; bool correctedExtension; string pathError;
                    // Any resolver failure, such as an unusable path, returns its message before
                    // SolidWorks is asked to write anything.
                    if (!TryResolveAgentDocumentPath(requestedPath, currentFileName, nativeExtension, true, out savePath, out correctedExtension, out pathError))
                        return Error(pathError);

                    int errors = 0, warnings = 0;
                    bool saved = doc.Extension.SaveAs(savePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings);
                    // When the first SaveAs fails, only the file name of the resolved path is
                    // resolved again, as a relative name. A second SaveAs is tried only if that
                    // gives a different path. For example, a failed "D:\out\part.SLDPRT" is
                    // retried as "part.SLDPRT" under the resolver's default location. A successful
                    // retry adopts the new path and is reported as extension_corrected=true.
                    if (!saved)
                    {
                        string securedFileName = Path.GetFileName(savePath);
                        string securedPath; bool securedExtension; string securedError;
                        if (TryResolveAgentDocumentPath(securedFileName, currentFileName, nativeExtension, true, out securedPath, out securedExtension, out securedError)
                            && !string.Equals(savePath, securedPath, StringComparison.OrdinalIgnoreCase))
                        {
                            // The counters are reset so the retry's codes are not mixed with those
                            // of the failed first attempt.
                            errors = 0; warnings = 0;
                            saved = doc.Extension.SaveAs(securedPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings);
                            if (saved) { savePath = securedPath; correctedExtension = true; }
                        }
                    }
                    // After a failed retry, errors holds the second attempt's code, but savePath
                    // still names the first path because it is replaced only on success.
                    if (!saved) return Error("SaveAs fallo. errors=" + errors + ", path='" + savePath + "'.");
                    // A true return from SaveAs is not taken as proof on its own. The file must
                    // actually exist at the reported path before the tool goes on.
                    if (!File.Exists(savePath)) return Error("SaveAs indico exito, pero el archivo no existe en '" + savePath + "'.");
                    // If SolidWorks still flags unsaved changes after SaveAs, a silent Save3
                    // follows. The tool fails unless Save3 returns true, reports no errors and
                    // clears the flag. In that case the file stays on disk but the call is
                    // reported as an error.
                    if (doc.GetSaveFlag())
                    {
                        errors = 0; warnings = 0;
                        bool persisted = doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
                        if (!persisted || errors != 0 || doc.GetSaveFlag())
                            return Error("El archivo se creo, pero conserva cambios sin persistir. errors=" + errors + ", path='" + savePath + "'.");
                    }
                    // The requested-to-final path pairing is recorded only after every check has
                    // passed. A failed save therefore never becomes a name that open_file can
                    // resolve.
                    RememberAgentDocumentPath(requestedPath, savePath);
                    // warnings holds the codes from the last save call made, which is Save3 when
                    // it ran. The body count, feature count and on-disk size let a caller confirm
                    // that what was written matches the model.
                    return Ok(new
                    {
                        requested_path = requestedPath,
                        path = savePath,
                        extension_corrected = correctedExtension,
                        warnings,
                        title = doc.GetTitle(),
                        extension = NativeDocumentExtension(doc),
                        dirty = doc.GetSaveFlag(),
                        final_body_count = CountDocumentBodies(doc),
                        final_feature_count = CountDocumentFeatures(doc),
                        file_size_bytes = new FileInfo(savePath).Length
                    });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "rebuild_model",
                Description = "Reconstruye el modelo activo (equivalente a F5).",
                ArgsSchemaHint = "{} (sin argumentos)",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay documento activo.");
                    // The boolean from EditRebuild3 is not used. Once a document exists, the reply
                    // is Ok(null) in every case.
                    doc.EditRebuild3();
                    return Ok(null);
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "set_material",
                Description = "Asigna material a la pieza activa por nombre (ej: '1060 Alloy', 'AISI 304').",
                ArgsSchemaHint = "{ \"name\": \"<material>\", \"db\": \"<opcional, ruta DB>\" }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    // The cast is to PartDoc, so an active assembly or drawing yields null and the
                    // "no active part" error, just as having no document does.
                    var doc = swApp.ActiveDoc as PartDoc;
                    if (doc == null) return Error("No hay pieza activa.");
                    string matName = S(args, "name");
                    string matDb = S(args, "db");
                    if (string.IsNullOrWhiteSpace(matName)) return Error("Argumento 'name' obligatorio.");
                    // The database argument may be blank when db is omitted. The reply echoes the
                    // requested name and does not read back the material actually applied.
                    doc.SetMaterialPropertyName2("", matDb, matName);
                    return Ok(new { material = matName });
                })
            });

            // --- features (croquis + extruir) ---
            _tools.Add(new AgentTool
            {
                Name = "add_external_metric_thread",
                Description = "Aplica una rosca metrica externa real de SolidWorks sobre el cilindro activo. Intenta primero rosca modelada y usa rosca cosmetica solo como respaldo. Usala si el usuario pide roscar una pieza ya creada. Si length se omite, usa la longitud estimada de la pieza activa.",
                ArgsSchemaHint = "{ \"size\": \"M<size>\", \"diameter\": <m opcional>, \"pitch\": <m opcional>, \"thread_type\": \"coarse|fine opcional\", \"length\": <m opcional; omitir para todo el largo> }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay pieza activa.");
                    // GetType is again the SolidWorks document-type method. The thread tool
                    // refuses assemblies and drawings before any argument is parsed.
                    if (doc.GetType() != (int)swDocumentTypes_e.swDocPART) return Error("La rosca externa solo puede aplicarse en una pieza.");
                    PartDoc pdoc = doc as PartDoc;

                    string size = NormalizeMetricSize(S(args, "size"), LengthArg(args, "diameter", 0.0));
                    double diameter = LengthArg(args, "diameter", MetricDiameterFromSize(size));
                    if (diameter <= 0) return Error("No se pudo determinar el diametro nominal de la rosca. Usa size=\"M<size>\" o diameter en metros.");
                    size = NormalizeMetricSize(size, diameter);
                    // The pitch comes from ThreadPitchArg, which receives the args together with
                    // the resolved size and diameter, so an explicit pitch or a coarse/fine choice
                    // is weighed against the nominal size.
                    double pitch = ThreadPitchArg(args, size, diameter);
                    double length = LengthArg(args, "length", 0.0);
                    bool lengthAssumed = false;
                    // The length falls back in three steps. An explicit length above zero comes
                    // first. Next is EstimatePartLength of the part, when positive, which also
                    // sets length_assumed. Last is a fixed 0.030 m (30 mm), which is not flagged
                    // as assumed.
                    if (length <= 0)
                    {
                        double estimated = EstimatePartLength(pdoc);
                        if (estimated > 0)
                        {
                            length = estimated;
                            lengthAssumed = true;
                        }
                    }
                    if (length <= 0) length = 0.030;

                    // A modeled thread is tried first and a cosmetic thread only if that returns
                    // null. mode in the reply tells which one was made.
                    bool modeled = true;
                    var feat = ApplyExternalModeledThread(swApp, doc, diameter, length, size, pitch);
                    if (feat == null)
                    {
                        modeled = false;
                        feat = ApplyExternalCosmeticThread(doc, diameter, length, size, pitch);
                    }
                    // When both attempts fail, the diameter is shown in millimetres with up to
                    // three decimals in invariant culture. For example, 0.008 prints as "8" and
                    // 0.0125 as "12.5", so the user can look for a circular edge of that size.
                    if (feat == null)
                        return Error("No se pudo crear la rosca externa. Verifica que exista una arista circular de diametro " + (diameter * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " mm.");

                    // A single rebuild follows whichever thread succeeded. Its result is not
                    // checked before the reply.
                    doc.EditRebuild3();
                    return Ok(new { feature = feat.Name, mode = modeled ? "modeled" : "cosmetic", size = size, diameter = diameter, pitch = pitch, length = length, length_assumed = lengthAssumed, thread_callout = MetricThreadCallout(size, pitch) });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "create_metric_screw",
                Description = "Crea un tornillo/perno metrico completo con cabeza, cana, rosca externa y terminacion de punta. Usala para cualquier tornillo metrico con cabeza. Mapea cabeza plana/bicelada/avellanada a flat_socket, Allen/cilindrica/socket a socket_cap, hexagonal/sextavada a hex_head y redonda/boton a pan_head. Si no se especifica cabeza, usa hex_head. Un tornillo generico se rosca sobre toda la cana util; usa standard_partial_thread cuando el usuario pida un perno o una longitud parcial normalizada, o thread_length cuando indique la longitud exacta.",
                ArgsSchemaHint = "{ \"size\": \"M<size>\", \"length\": <m bajo cabeza>, \"head_style\": \"flat_socket|socket_cap|hex_head|pan_head\", \"head_diameter\": <m opcional>, \"head_height\": <m opcional>, \"thread_length\": <m nominal desde la punta opcional>, \"fully_threaded\": <bool opcional>, \"standard_partial_thread\": <bool opcional>, \"pitch\": <m opcional>, \"thread_type\": \"coarse|fine opcional\", \"right_handed\": true, \"tip_chamfer\": <m opcional SOLO si el usuario da una medida concreta>, \"socket_across_flats\": <m opcional>, \"socket_depth\": <m opcional>, \"use_active_part\": false por defecto }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var model = swApp.ActiveDoc as ModelDoc2;
                    bool useActivePart = B(args, "use_active_part");
                    // A fresh part is created when there is no document, when the active document
                    // is not a part, or when the part already holds solid geometry and
                    // use_active_part was not set. By default the screw is therefore never merged
                    // into existing geometry.
                    bool activeHasSolid = PartContainsSolidGeometry(model);
                    if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocPART || (activeHasSolid && !useActivePart))
                    {
                        string template = FindTemplate(swApp, ".prtdot");
                        if (string.IsNullOrWhiteSpace(template))
                            return Error("No se encontro ninguna plantilla de pieza (.prtdot).");
                        model = swApp.NewDocument(template, (int)swDwgPaperSizes_e.swDwgPaperA3size, 0.297, 0.210) as ModelDoc2;
                        if (model == null) return Error("No se pudo crear la pieza.");
                    }

                    // Diameter and length each accept several alias keys, with 0.0 when none is
                    // present. An explicit diameter always takes precedence over the one derived
                    // from the size string.
                    double diameter = LengthArgAny(args, 0.0, "diameter", "nominal_diameter", "thread_diameter");
                    string size = NormalizeMetricSize(S(args, "size"), diameter);
                    double metricDiameter = diameter > 0.0 ? diameter : MetricDiameterFromSize(size);
                    double length = LengthArgAny(args, 0.0, "length", "length_under_head", "longitud", "longitud_bajo_cabeza");
                    if (metricDiameter <= 0.0)
                        return Error("No se pudo determinar el diametro nominal. Usa size=\"M<size>\" o diameter en metros.");
                    // Length is the length under the head in meters. The error's example, 30 mm =
                    // 0.03, is the conversion callers most often miss.
                    if (length <= 0.0) return Error("length debe ser > 0 en metros. Ejemplo: 30 mm = 0.03.");
                    size = NormalizeMetricSize(size, metricDiameter);
                    // The defaults looked up from size and diameter supply head and socket
                    // dimensions whenever the caller gives none or gives unusable ones.
                    var defaults = GetMetricScrewDefaults(size, metricDiameter);
                    // A missing or blank head_style becomes hex_head, and a warning recording that
                    // choice is added to the reply further down.
                    bool headTypeMissing = !HasArg(args, "head_style") || string.IsNullOrWhiteSpace(S(args, "head_style"));
                    string requestedHead = S(args, "head_style");
                    string head = NormalizeHeadStyle(headTypeMissing ? "hex_head" : requestedHead);
                    // NormalizeHeadStyle maps user wording to a canonical name. Anything outside
                    // the four supported heads is rejected before any geometry is created.
                    if (head != "socket_cap" && head != "hex_head" && head != "flat_socket" && head != "pan_head")
                        return Error("head_style debe identificar una cabeza Allen, hexagonal, avellanada o redonda compatible.");
                    double pitch = ThreadPitchArg(args, size, metricDiameter);
                    bool rightHanded = B(args, "right_handed", true);
                    // The default chamfer depends on whether tip_chamfer was present. If the key
                    // exists, the fallback is DefaultExplicitTipChamfer. Otherwise
                    // DefaultScrewTipChamfer picks a value that depends on the head style.
                    bool tipChamferWasRequested = HasArg(args, "tip_chamfer");
                    double tipChamfer = SmallLengthArg(args, "tip_chamfer", tipChamferWasRequested
                        ? DefaultExplicitTipChamfer(metricDiameter, pitch)
                        : DefaultScrewTipChamfer(head, metricDiameter, pitch));
                    // Negative chamfers become zero, then the value is capped at
                    // MaxReasonableTipChamfer for this diameter and pitch. A warning is recorded
                    // only when the caller asked for the oversized chamfer, not when a default was
                    // capped.
                    if (tipChamfer < 0.0) tipChamfer = 0.0;
                    double maxTipChamfer = MaxReasonableTipChamfer(metricDiameter, pitch);
                    string chamferAdjustmentWarning = null;
                    if (tipChamfer > maxTipChamfer)
                    {
                        tipChamfer = maxTipChamfer;
                        if (tipChamferWasRequested)
                            chamferAdjustmentWarning = "El chaflan solicitado era demasiado grande para el paso de rosca; se limito a " + (tipChamfer * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " mm.";
                    }
                    // Head dimensions go from style defaults, to argument overrides, to sanity
                    // resets. A non-positive height returns to the default. A diameter not larger
                    // than the shank becomes 1.6 times the shank, so an M8 with d=0.008 gets
                    // 0.0128 m.
                    double headHeight = DefaultHeadHeightForStyle(defaults, head, metricDiameter);
                    double headDiameter = DefaultHeadDiameterForStyle(defaults, head, metricDiameter);
                    headHeight = LengthArg(args, "head_height", headHeight);
                    headDiameter = LengthArg(args, "head_diameter", headDiameter);
                    if (headHeight <= 0) headHeight = DefaultHeadHeightForStyle(defaults, head, metricDiameter);
                    if (headDiameter <= metricDiameter) headDiameter = metricDiameter * 1.6;
                    double socketAcrossFlats = LengthArg(args, "socket_across_flats", defaults.SocketAcrossFlats);
                    double socketDepth = LengthArg(args, "socket_depth", defaults.SocketDepth);
                    // The socket depth is capped at 80 % of the head height, so a 0.005 m head
                    // allows at most 0.004 m of socket. This keeps the cut from reaching through
                    // the head.
                    if (socketDepth > headHeight * 0.8) socketDepth = headHeight * 0.8;

                    // The thread length is chosen in order. An explicit length under any alias
                    // wins. Otherwise the whole shank is threaded unless standard_partial_thread
                    // was asked for without fully_threaded. Only then is the style proportion
                    // used. Each flag also accepts two alias keys, chained as nested defaults.
                    string[] partialLengthAliases = new string[] { "thread_length", "threaded_length", "length_threaded", "longitud_roscada" };
                    bool hasExplicitDimension = HasAnyArg(args, partialLengthAliases);
                    bool requestedFullThread = B(args, "fully_threaded", B(args, "full_thread", B(args, "rosca_completa", false)));
                    bool requestedStandardPartialThread = B(args, "standard_partial_thread", B(args, "partial_thread", B(args, "rosca_parcial_normalizada", false)));
                    double nominalThreadLength;
                    string threadLengthSource;
                    if (hasExplicitDimension)
                    {
                        nominalThreadLength = LengthArgAny(args, 0.0, partialLengthAliases);
                        threadLengthSource = "explicit";
                    }
                    else if (requestedFullThread || !requestedStandardPartialThread)
                    {
                        // Sin rosca parcial normalizada pedida, se rosca toda la cana.
                        nominalThreadLength = length;
                        // threadLengthSource records which rule chose the length, distinguishing a
                        // requested full thread from the plain default.
                        threadLengthSource = requestedFullThread ? "explicit_full_thread" : "generic_full_shank_default";
                    }
                    else
                    {
                        nominalThreadLength = DefaultNominalThreadLengthForStyle(head, metricDiameter, length);
                        // For the standard partial case the source label follows the head style.
                        // Hex heads use the bolt proportion, pan heads fall back to a full-shank
                        // default, and socket heads use the socket-screw proportion.
                        threadLengthSource = head == "hex_head" ? "standard_hex_bolt_proportion"
                            : head == "pan_head" ? "full_shank_pan_head_default"
                            : "standard_socket_screw_proportion";
                    }
                    string threadLengthWarning = null;
                    // A non-positive result is an error. A length longer than the shank is clamped
                    // to the shank, with a warning only if the caller gave it explicitly.
                    if (nominalThreadLength <= 0.0)
                        return Error("La longitud roscada calculada no es valida para la geometria solicitada.");
                    if (nominalThreadLength > length)
                    {
                        nominalThreadLength = length;
                        if (hasExplicitDimension)
                            threadLengthWarning = "La longitud roscada solicitada superaba la longitud bajo cabeza y se limito a la cana disponible.";
                    }
                    // Worked case: length 0.030, thread_length 0.020 and chamfer 0.0005 give 0.010
                    // of unthreaded grip. That grip is also the thread start offset, leaving
                    // 0.0195 of modeled thread. The check 0.010 + 0.0195 ≤ 0.030 − 0.0005 + 1e-8
                    // passes, and the 1e-8 slack keeps an exact fit from failing on rounding.
                    double unthreadedLength = Math.Max(0.0, length - nominalThreadLength);
                    double threadStartOffset = unthreadedLength;
                    double modeledThreadLength = Math.Max(0.0, nominalThreadLength - tipChamfer);
                    // The minimum modeled length is the larger of 0.1 mm and half a pitch. A
                    // 0.00125 pitch therefore requires more than 0.000625 m of thread.
                    if (modeledThreadLength <= Math.Max(0.0001, pitch * 0.5) || threadStartOffset + modeledThreadLength > length - tipChamfer + 0.00000001)
                        return Error("La zona roscada es demasiado corta o queda fuera de la cana disponible.");

                    var ext = model.Extension;
                    var sketchMgr = model.SketchManager;
                    var featureMgr = model.FeatureManager;
                    if (ext == null || sketchMgr == null || featureMgr == null) return Error("No se pudo acceder a SketchManager/FeatureManager.");
                    // The feature-name baseline is captured before the first sketch. Any exit
                    // through fail can then delete exactly the features this call added and leave
                    // earlier ones alone.
                    HashSet<string> screwRollbackBaseline = CaptureFeatureNames(model);
                    // fail is used for every error after geometry creation begins. It removes
                    // features newer than the baseline, clears the remembered sketch and returns
                    // the error. A part created at the start of this tool remains open.
                    Func<string, object> fail = message =>
                    {
                        RollbackFeaturesCreatedAfter(model, screwRollbackBaseline);
                        _lastSketchDepthHint = 0.0;
                        _lastSketchName = null;
                        return Error(message);
                    };
                    var warnings = new List<string>();
                    if (headTypeMissing) warnings.Add("No se especifico tipo de cabeza; se uso cabeza hexagonal por defecto.");
                    if (!string.IsNullOrWhiteSpace(chamferAdjustmentWarning)) warnings.Add(chamferAdjustmentWarning);
                    if (!string.IsNullOrWhiteSpace(threadLengthWarning)) warnings.Add(threadLengthWarning);

                    // headExtrudeDepth equals headHeight throughout this method. It is the value
                    // handed to the socket cuts and stored as the state's HeadHeight.
                    Feature headFeature = null;
                    double headExtrudeDepth = headHeight;
                    // The countersunk head is revolved from a Front-plane half profile. The closed
                    // outline runs from the axis out to the shank radius, slopes up to the head
                    // radius, rises as a short cylindrical band, and returns along the top and
                    // down the axis. The separate centerline below the origin serves as the
                    // revolve axis without touching the profile.
                    if (head == "flat_socket")
                    {
                        model.ClearSelection2(true);
                        if (!ext.SelectByID2(PlaneFeatureName("Front"), "PLANE", 0, 0, 0, false, 0, null, 0))
                            return fail("No se pudo seleccionar el plano Front para la cabeza plana.");
                        sketchMgr.InsertSketch(true);
                        double outerRadius = metricDiameter / 2.0;
                        double headTopRadius = headDiameter / 2.0;
                        // Worked M6 case with head diameter 0.012 and head height 0.0033:
                        // shoulderRadius is min(max(0.00048, 0.00035), 0.000726) = 0.00048, so the
                        // cone ends at 0.00282. axisMargin is max(0.00066, 0.001) = 0.001, which
                        // puts the centerline from y = −0.002 to −0.001.
                        double shoulderRadius = Math.Min(Math.Max(metricDiameter * 0.08, 0.00035), headHeight * 0.22);
                        double cylinderTopHeight = Math.Max(0.00035, headHeight - shoulderRadius);
                        double axisMargin = Math.Max(headHeight * 0.2, 0.001);
                        sketchMgr.CreateCenterLine(0, -2.0 * axisMargin, 0, 0, -axisMargin, 0);
                        sketchMgr.CreateLine(0, 0, 0, outerRadius, 0, 0);
                        sketchMgr.CreateLine(outerRadius, 0, 0, headTopRadius, cylinderTopHeight, 0);
                        sketchMgr.CreateLine(headTopRadius, cylinderTopHeight, 0, headTopRadius, headHeight, 0);
                        sketchMgr.CreateLine(headTopRadius, headHeight, 0, 0, headHeight, 0);
                        sketchMgr.CreateLine(0, headHeight, 0, 0, 0, 0);
                        sketchMgr.InsertSketch(true);
                        RememberSketch(model);
                        if (!SelectLastSketch(model))
                            return fail("No se pudo seleccionar el croquis de la cabeza plana.");
                        // FeatureRevolve2 is given a full 2π angle, so the profile sweeps a
                        // complete solid of revolution. A null return goes through fail and rolls
                        // back the sketch.
                        headFeature = featureMgr.FeatureRevolve2(true, true, false, false, false, false, 0, 0, 2.0 * Math.PI, 0, false, false, 0, 0, 0, 0, 0, true, true, true);
                        if (headFeature == null)
                            return fail("No se pudo crear la cabeza plana del tornillo.");
                    }
                    else
                    {
                        model.ClearSelection2(true);
                        // Every other head is a Top-plane sketch extruded upward by headHeight.
                        // The shank created later is built relative to this head.
                        if (!ext.SelectByID2(PlaneFeatureName("Top"), "PLANE", 0, 0, 0, false, 0, null, 0))
                            return fail("No se pudo seleccionar el plano Top para la cabeza.");
                        sketchMgr.InsertSketch(true);
                        if (head == "hex_head")
                        {
                            // The polygon is given its circumradius. For across flats of 0.013,
                            // 0.013 / √3 ≈ 0.007506 m, which is the corner radius of a hexagon
                            // whose flats are 13 mm apart.
                            double externalRadius = headDiameter / Math.Sqrt(3.0);
                            // The final false argument puts the polygon corners on that radius,
                            // so the flats land at the requested width.
                            sketchMgr.CreatePolygon(0, 0, 0, externalRadius, 0, 0, 6, false);
                        }
                        else
                        {
                            // Socket-cap and pan heads are plain circles of headDiameter. Their
                            // drive recess is cut in a separate feature below.
                            sketchMgr.CreateCircle(0, 0, 0, headDiameter / 2.0, 0, 0);
                        }
                        sketchMgr.InsertSketch(true);
                        RememberSketch(model);
                        if (!SelectLastSketch(model))
                            return fail("No se pudo seleccionar el croquis de la cabeza.");
                        // A null extrusion goes through fail, so the head sketch is rolled back
                        // with it.
                        headFeature = featureMgr.FeatureExtrusion3(true, false, false, 0, 0, headHeight, 0.0, false, false, false, false, 0.0, 0.0, false, false, false, false, true, true, true, 0, 0.0, false);
                        if (headFeature == null)
                            return fail("No se pudo crear la cabeza del tornillo.");
                    }

                    Feature socketFeature = null;
                    // Only hex heads skip the recess cut, since they are driven externally. Every
                    // other style must get a drive cut or the whole screw is rolled back.
                    bool needsDrive = head == "socket_cap" || head == "flat_socket" || head == "pan_head";
                    if (needsDrive)
                    {
                        bool panHeadRequested = head == "pan_head";
                        // Fallback drive sizes apply when both defaults and arguments gave nothing
                        // usable. An M6 gets max(0.00252, 0.0008) = 0.00252 across flats, and its
                        // depth is min(0.45 × head, max(0.0015, 0.0005)), then capped at 80 % of
                        // the head.
                        if (socketAcrossFlats <= 0.0) socketAcrossFlats = Math.Max(metricDiameter * 0.42, 0.0008);
                        if (socketDepth <= 0.0) socketDepth = Math.Min(headExtrudeDepth * 0.45,
                            Math.Max(metricDiameter * 0.25, 0.0005));
                        if (socketDepth > headExtrudeDepth * 0.8)
                            socketDepth = headExtrudeDepth * 0.8;

                        // The socket heads try a hex cut on an offset top plane first and on the
                        // top face second. The pan head tries a slot on the top face, then a slot
                        // through the head, with its depth limited to 45 % of the head height.
                        if (head == "socket_cap" || head == "flat_socket")
                            socketFeature = CreateHexSocketCutOnOffsetTopPlane(model, headExtrudeDepth, socketAcrossFlats, socketDepth);
                        if (socketFeature == null && (head == "socket_cap" || head == "flat_socket"))
                            socketFeature = CreateHexSocketCutOnTopFace(model, headExtrudeDepth, headDiameter, socketAcrossFlats, socketDepth);
                        if (socketFeature == null && panHeadRequested)
                            socketFeature = CreateSlottedDriveCutOnTopFace(model, headExtrudeDepth, headDiameter, Math.Min(socketDepth, headHeight * 0.45));
                        if (socketFeature == null && panHeadRequested)
                            socketFeature = CreateSlottedDriveCutThroughHead(model, headExtrudeDepth, headDiameter, headHeight, Math.Min(socketDepth, headHeight * 0.45));
                        if (socketFeature == null)
                            return fail("No se pudo cortar el alojamiento de agarre en la cabeza. Se cancelo para no entregar un tornillo incompleto.");
                        if (panHeadRequested) warnings.Add("Se creo una ranura recta de destornillador en la cabeza redonda.");
                    }

                    // CreateShaftWithHelicalThread builds the shank, the helical thread and the
                    // tip chamfer in one call. It returns the features, the modeled lengths, any
                    // warnings and a geometry audit that the checks below rely on.
                    var tipGeometry = CreateShaftWithHelicalThread(swApp, model, metricDiameter, length,
                        modeledThreadLength, unthreadedLength, size, pitch, rightHanded, tipChamfer);
                    if (tipGeometry == null || tipGeometry.Shaft == null)
                        return fail("Se creo la cabeza, pero no se pudo crear la cana del tornillo.");
                    warnings.AddRange(tipGeometry.Warnings);

                    // The screw is rejected and rolled back when the thread is missing, when no
                    // audit exists, when the audit is invalid, or when a required tip chamfer
                    // failed.
                    if (tipGeometry.Thread == null || tipGeometry.ThreadAudit == null || !tipGeometry.ThreadAudit.Valid)
                        return fail("Se creo la cabeza y la cana, pero no se pudo crear una rosca helicoidal valida para " + MetricThreadCallout(size, pitch) + ".");
                    if (tipGeometry.TipRequired && tipGeometry.TipFailed)
                        return fail("Se creo la cabeza y la rosca, pero no se pudo crear el bisel tecnico de entrada en la punta.");

                    // The thread's sketch sub-features and the thread and tip dimensions are
                    // hidden. The remembered sketch is then cleared, and the part is rebuilt and
                    // zoomed.
                    HideSketchSubFeatures(model, tipGeometry.Thread);
                    HideFeatureDimensionsSafe(model, tipGeometry.Thread);
                    if (tipGeometry.Tip != null) HideFeatureDimensionsSafe(model, tipGeometry.Tip);
                    _lastSketchDepthHint = 0.0;
                    _lastSketchName = null;
                    model.EditRebuild3();
                    model.ViewZoomtofit2();

                    // socketName is "external_hex" for hex heads and otherwise the recess cut's
                    // feature name.
                    string socketName = head == "hex_head" ? "external_hex" : (socketFeature == null ? "" : socketFeature.Name);
                    // The thread, the head and the recess are registered with the identity store
                    // so they can later be found by id even if renamed. A null recess reference is
                    // filtered out of OriginalHeadEntityRefs.
                    CadEntityRef screwThreadReference = TrackFeature(model, tipGeometry.Thread);
                    CadEntityRef originalHeadReference = TrackFeature(model, headFeature);
                    CadEntityRef headOperationReference = TrackFeature(model, socketFeature);
                    // The Original* fields record the hex or other head as first built.
                    // convert_metric_screw_head requires OriginalHeadStyle to be hex_head and uses
                    // OriginalHeadDiameter to size its trim. HeadHeight and OriginalHeadHeight
                    // hold equal values at this point.
                    _lastMetricScrew = new MetricScrewState
                    {
                        DocumentTitle = model.GetTitle() ?? "",
                        Size = size,
                        Diameter = metricDiameter,
                        LengthUnderHead = length,
                        NominalThreadLength = nominalThreadLength,
                        ThreadLength = tipGeometry.ModeledThreadLength,
                        ThreadStartOffset = tipGeometry.ThreadStartOffset,
                        UnthreadedGripLength = unthreadedLength,
                        ThreadLengthSource = threadLengthSource,
                        Pitch = pitch,
                        RightHanded = rightHanded,
                        TipChamfer = tipChamfer,
                        HeadStyle = head,
                        HeadDiameter = headDiameter,
                        HeadHeight = headExtrudeDepth,
                        SocketAcrossFlats = socketAcrossFlats,
                        SocketDepth = socketDepth,
                        ThreadFeatureName = tipGeometry.Thread.Name,
                        ThreadEntityRef = screwThreadReference,
                        ThreadAudit = tipGeometry.ThreadAudit,
                        OriginalHeadStyle = head,
                        OriginalHeadDiameter = headDiameter,
                        OriginalHeadHeight = headHeight,
                        OriginalHeadFeatureNames = new List<string>(socketFeature == null
                            ? new[] { headFeature.Name }
                            : new[] { headFeature.Name, socketFeature.Name }),
                        OriginalHeadEntityRefs = new[] { originalHeadReference, headOperationReference }.Where(reference => reference != null).ToList()
                    };
                    // The state is kept in _lastMetricScrew and also written into the part, which
                    // gives convert_metric_screw_head a stored record to resolve later.
                    SaveMetricScrewState(model, _lastMetricScrew);

                    // The audit figures are reported in millimetres by multiplying meters by 1000.
                    // The null guards on ThreadAudit are redundant here, since an invalid or
                    // missing audit already failed above.
                    return Ok(new
                    {
                        head_feature = headFeature.Name,
                        shaft_feature = tipGeometry.Shaft.Name,
                        extension_feature = socketName,
                        helper_compatibility_feature = socketFeature == null ? "" : socketFeature.Name,
                        tip_feature = tipGeometry.Tip == null ? "" : tipGeometry.Tip.Name,
                        thread_feature = tipGeometry.Thread.Name,
                        thread_entity_id = screwThreadReference == null ? "" : screwThreadReference.Id,
                        thread_head_entity_id = originalHeadReference == null ? "" : originalHeadReference.Id,
                        thread_kind = tipGeometry.ThreadKind,
                        body_cleanup = tipGeometry.BodyCleanup == null ? "" : tipGeometry.BodyCleanup.Name,
                        size = size,
                        diameter = metricDiameter,
                        length_under_head = length,
                        head_style = head,
                        head_diameter = headDiameter,
                        head_height = headExtrudeDepth,
                        thread_length = nominalThreadLength,
                        modeled_thread_length = tipGeometry.ModeledThreadLength,
                        thread_start_offset = tipGeometry.ThreadStartOffset,
                        unthreaded_grip_length = unthreadedLength,
                        thread_length_source = threadLengthSource,
                        pitch = pitch,
                        pitch_mm = pitch * 1000.0,
                        audited_tip_pitch_mm = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.Pitch * 1000.0,
                        audited_axial_pitch_mm = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.AxialPitch * 1000.0,
                        audited_revolutions = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.Revolutions,
                        audited_thread_start_mm = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.ThreadStartOffset * 1000.0,
                        audited_thread_end_mm = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.ThreadEndOffset * 1000.0,
                        audited_helix_starts_at_tip = tipGeometry.ThreadAudit != null && tipGeometry.ThreadAudit.HelixStartsAtTip,
                        thread_standard = tipGeometry.ThreadAudit == null ? "" : tipGeometry.ThreadAudit.Size,
                        thread_profile = tipGeometry.ThreadAudit == null ? "" : tipGeometry.ThreadAudit.Profile,
                        thread_profile_source = tipGeometry.ThreadAudit == null ? "" : tipGeometry.ThreadAudit.Source,
                        basic_triangle_height_mm = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.FundamentalTriangleHeight * 1000.0,
                        profile_radial_depth_mm = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.ProfileRadialDepth * 1000.0,
                        profile_crest_axial_width_mm = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.ProfileCrestAxialWidth * 1000.0,
                        profile_outer_axial_width_mm = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.ProfileOuterAxialWidth * 1000.0,
                        profile_root_axial_width_mm = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.ProfileRootAxialWidth * 1000.0,
                        profile_included_angle_degrees = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.ProfileIncludedAngleDegrees,
                        profile_matches_pitch = tipGeometry.ThreadAudit != null && tipGeometry.ThreadAudit.ProfileMatchesPitch,
                        profile_measured_from_sketch = tipGeometry.ThreadAudit != null && tipGeometry.ThreadAudit.ProfileMeasuredFromSketch,
                        removed_volume_m3 = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.RemovedVolume,
                        expected_envelope_volume_m3 = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.ExpectedSweepVolume,
                        removed_volume_ratio = tipGeometry.ThreadAudit == null ? 0.0 : tipGeometry.ThreadAudit.RemovalRatio,
                        thread_audited_valid = tipGeometry.ThreadAudit != null && tipGeometry.ThreadAudit.Valid,
                        right_handed = rightHanded,
                        tip_chamfer = tipChamfer,
                        warnings = warnings.ToArray(),
                        thread_callout = MetricThreadCallout(size, pitch)
                    });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "convert_metric_screw_head",
                Description = "Cambia de forma reversible la cabeza del tornillo metrico existente entre Allen cilindrica, hexagonal y plana avellanada con Allen, sin recrear ni alterar la cana, la longitud, el paso, la rosca o el chaflan de punta. Usala para peticiones contextuales como convertirlo, volver a dejarlo o cambiarlo de cabeza.",
                ArgsSchemaHint = "{ \"target_head_style\": \"socket_cap|hex_head|flat_socket\", \"head_diameter\": <m opcional>, \"head_height\": <m opcional>, \"socket_across_flats\": <m opcional>, \"socket_depth\": <m opcional> }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var model = Sw().ActiveDoc as ModelDoc2;
                    if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocPART)
                        return Error("Abre la pieza del tornillo que deseas convertir.");
                    // Conversion needs the stored screw state. Without it the part is not treated
                    // as a screw and nothing is changed.
                    var state = ResolveMetricScrewState(model);
                    if (state == null) return Error("No se encontro en la pieza una rosca metrica modelada que permita identificar el tornillo existente.");
                    // The target falls back from target_head_style to head_style and then to
                    // socket_cap. pan_head is not an accepted target.
                    string targetHead = S(args, "target_head_style", S(args, "head_style", "socket_cap"));
                    string canonicalTarget = NormalizeHeadStyle(targetHead);
                    if (canonicalTarget != "socket_cap" && canonicalTarget != "hex_head" && canonicalTarget != "flat_socket")
                        return Error("target_head_style debe ser socket_cap para Allen, hex_head para hexagonal o flat_socket para avellanada.");

                    // The thread is located through the tracked entity and stored name first, and
                    // through a scan for a modeled thread second. When found, its current name is
                    // written back and a tracking reference is created if none existed.
                    Feature thread = ResolveTrackedFeature(model, state.ThreadEntityRef, state.ThreadFeatureName) ?? FindModeledThreadFeature(model);
                    if (thread != null)
                    {
                        state.ThreadFeatureName = thread.Name;
                        state.ThreadEntityRef = state.ThreadEntityRef ?? TrackFeature(model, thread);
                    }
                    // The existing thread must pass the geometry audit before anything is touched.
                    // A failing screw is left exactly as it was.
                    MetricThreadGeometryAudit baselineAudit = InspectTrackedMetricThreadGeometry(model, thread, state);
                    if (!baselineAudit.Valid)
                        return Error("La rosca existente no supera la validacion geometrica y la cabeza no se modifico.");

                    // Asking for the current style is a no-op success with changed=false.
                    // socket_type is derived from the target style.
                    if (string.Equals(state.HeadStyle, canonicalTarget, StringComparison.OrdinalIgnoreCase))
                    {
                        return Ok(new
                        {
                            changed = false,
                            completed_in_existing_active_part = true,
                            head_style = state.HeadStyle,
                            size = state.Size,
                            length = state.LengthUnderHead,
                            pitch = state.Pitch,
                            pitch_mm = state.Pitch * 1000.0,
                            audited_pitch_mm = baselineAudit.Pitch * 1000.0,
                            audited_axial_pitch_mm = baselineAudit.AxialPitch * 1000.0,
                            thread_feature = thread.Name,
                            thread_entity_id = state.ThreadEntityRef == null ? "" : state.ThreadEntityRef.Id,
                            profile_matches_pitch = baselineAudit.ProfileMatchesPitch,
                            thread_standard = baselineAudit.Source,
                            thread_audited_valid = baselineAudit.Valid,
                            head_diameter = state.HeadDiameter,
                            head_height = state.HeadHeight,
                            socket_across_flats = state.SocketAcrossFlats,
                            socket_depth = state.SocketDepth,
                            socket_type = canonicalTarget == "hex_head" ? "external_hex" : "internal_hex"
                        });
                    }

                    // Every real conversion requires a screw originally built with a hex head. A
                    // screw first created as socket cap or countersunk cannot be converted here.
                    if (!string.Equals(state.OriginalHeadStyle, "hex_head", StringComparison.OrdinalIgnoreCase))
                        return Error("La conversion reversible entre estas cabezas requiere un tornillo creado originalmente con cabeza hexagonal.");
                    EnsureMetricScrewHeadVariants(state);
                    string oldHeadStyle = state.HeadStyle;
                    // The current head variant is deactivated first. previousVariant keeps what
                    // was active so that any later failure can restore it.
                    if (!TryDeactivateMetricScrewHeadVariant(model, state, thread, out MetricScrewHeadVariant previousVariant, out string transitionError))
                    {
                        return Error(transitionError);
                    }

                    // Deactivating the other variants leaves the original hex head in place. The
                    // hex target therefore only re-audits the thread, restoring the previous head
                    // if the audit fails.
                    if (canonicalTarget == "hex_head")
                    {
                        MetricThreadGeometryAudit restored = InspectTrackedMetricThreadGeometry(model, thread, state);
                        if (!restored.Valid)
                        {
                            RestoreMetricScrewHeadAfterFailedTransition(model, state, thread, previousVariant);
                            return Error("La restauracion hexagonal altero la rosca; se restauro la cabeza anterior.");
                        }
                        // The state is saved only after the audit passes. The reply reports zero
                        // socket sizes because a hex head has no internal recess.
                        _lastMetricScrew = state;
                        SaveMetricScrewState(model, state);
                        model.ClearSelection2(true);
                        model.ViewZoomtofit2();
                        return Ok(new
                        {
                            changed = true,
                            completed_in_existing_active_part = true,
                            head_style = oldHeadStyle,
                            converted_head_style = state.HeadStyle,
                            socket_type = "external_hex",
                            size = state.Size,
                            length = state.LengthUnderHead,
                            pitch = state.Pitch,
                            pitch_mm = state.Pitch * 1000.0,
                            audited_pitch_mm = restored.Pitch * 1000.0,
                            audited_axial_pitch_mm = restored.AxialPitch * 1000.0,
                            thread_feature = thread.Name,
                            thread_entity_id = state.ThreadEntityRef == null ? "" : state.ThreadEntityRef.Id,
                            profile_matches_pitch = restored.ProfileMatchesPitch,
                            thread_standard = restored.Source,
                            thread_audited_valid = restored.Valid,
                            head_diameter = state.HeadDiameter,
                            restored_head_diameter = state.HeadDiameter,
                            head_height = state.HeadHeight,
                            socket_across_flats = 0.0,
                            socket_depth = 0.0
                        });
                    }

                    // A variant built in an earlier conversion is reactivated instead of rebuilt.
                    // This makes toggling between heads reversible without adding new features.
                    MetricScrewHeadVariant existingVariant = FindMetricScrewHeadVariant(state, canonicalTarget);
                    if (existingVariant != null)
                    {
                        if (!TryActivateMetricScrewHeadVariant(model, state, thread, existingVariant, out transitionError))
                        {
                            RestoreMetricScrewHeadAfterFailedTransition(model, state, thread, previousVariant);
                            return Error(transitionError + " Se restauro la cabeza anterior.");
                        }
                        _lastMetricScrew = state;
                        // The state is saved before the reactivation audit. If the audit then
                        // fails, the restore call runs afterwards to bring back the previous head.
                        SaveMetricScrewState(model, state);
                        MetricThreadGeometryAudit reactivated = InspectTrackedMetricThreadGeometry(model, thread, state);
                        if (!reactivated.Valid)
                        {
                            RestoreMetricScrewHeadAfterFailedTransition(model, state, thread, previousVariant);
                            return Error("La reactivacion de la cabeza altero la rosca; se restauro la cabeza anterior.");
                        }
                        model.ClearSelection2(true);
                        model.ViewZoomtofit2();
                        return Ok(new
                        {
                            changed = true,
                            completed_in_existing_active_part = true,
                            head_style = oldHeadStyle,
                            converted_head_style = state.HeadStyle,
                            size = state.Size,
                            length = state.LengthUnderHead,
                            pitch = state.Pitch,
                            pitch_mm = state.Pitch * 1000.0,
                            audited_pitch_mm = reactivated.Pitch * 1000.0,
                            audited_axial_pitch_mm = reactivated.AxialPitch * 1000.0,
                            thread_feature = thread.Name,
                            thread_entity_id = state.ThreadEntityRef == null ? "" : state.ThreadEntityRef.Id,
                            profile_matches_pitch = reactivated.ProfileMatchesPitch,
                            thread_standard = reactivated.Source,
                            thread_audited_valid = reactivated.Valid,
                            socket_type = "internal_hex",
                            head_diameter = state.HeadDiameter,
                            head_height = state.HeadHeight,
                            socket_across_flats = state.SocketAcrossFlats,
                            socket_depth = state.SocketDepth
                        });
                    }
                    if (canonicalTarget == "flat_socket")
                    {
                        // The countersunk conversion is delegated whole. If its result is not
                        // successful, the previous variant is restored here and the delegate's
                        // result is returned unchanged.
                        object flatResult = ConvertMetricScrewToFlatSocket(model, state, thread, args, oldHeadStyle);
                        if (!IsSuccessfulToolResult(flatResult)) RestoreMetricScrewHeadAfterFailedTransition(model, state, thread, previousVariant);
                        return flatResult;
                    }

                    // A new socket-cap variant takes its dimensions from size defaults, then
                    // argument overrides, then resets for invalid values. The depth is capped at
                    // 80 % of the height, so a 0.006 head with a requested 0.006 depth gets
                    // 0.0048.
                    MetricScrewDefaults previousDefaults = GetMetricScrewDefaults(state.Size, state.Diameter);
                    double requestedHeadDiameter = LengthArg(args, "head_diameter", previousDefaults.HeadDiameter);
                    double requestedHeadHeight = LengthArg(args, "head_height", previousDefaults.HeadHeight);
                    double requestedAcross = LengthArg(args, "socket_across_flats", previousDefaults.SocketAcrossFlats);
                    double requestedSocketDepth = LengthArg(args, "socket_depth", previousDefaults.SocketDepth);
                    if (requestedHeadDiameter <= state.Diameter) requestedHeadDiameter = previousDefaults.HeadDiameter;
                    if (requestedHeadHeight <= 0.0) requestedHeadHeight = previousDefaults.HeadHeight;
                    if (requestedAcross <= 0.0) requestedAcross = previousDefaults.SocketAcrossFlats;
                    if (requestedSocketDepth <= 0.0) requestedSocketDepth = previousDefaults.SocketDepth;
                    requestedSocketDepth = Math.Min(requestedSocketDepth, requestedHeadHeight * 0.8);

                    // The hex across-flats width is turned into its corner-to-corner diameter. For
                    // 0.013, 0.013 / cos 30° ≈ 0.01501 m. The trim uses the larger of that and the
                    // new head diameter so that every hex corner outside the cylinder is cut away.
                    double hexagonCircumcircleDiameter = state.OriginalHeadDiameter / Math.Cos(Math.PI / 6.0);
                    hexagonCircumcircleDiameter = Math.Max(hexagonCircumcircleDiameter, requestedHeadDiameter);
                    // The baseline is taken after deactivation. This fail variant removes the new
                    // features and also restores the previous head before returning.
                    HashSet<string> baseline = CaptureFeatureNames(model);
                    Func<string, object> fail = message =>
                    {
                        RollbackFeaturesCreatedAfter(model, baseline);
                        _lastSketchDepthHint = 0.0;
                        _lastSketchName = null;
                        RestoreMetricScrewHeadAfterFailedTransition(model, state, thread, previousVariant);
                        return Error(message + " Se restauro la cabeza anterior.");
                    };

                    // The new head is built in order: a cylindrical boss over the hex, a trim of
                    // the hex corners down to that cylinder, then the socket. The socket again
                    // tries the offset plane before the top face and must also report healthy.
                    Feature cylinderHead = CreateCircularHeadBoss(model, requestedHeadDiameter, requestedHeadHeight);
                    if (cylinderHead == null) return fail("No se pudo formar el volumen cilindrico de la cabeza Allen.");
                    Feature thinnedHead = TrimHeadToCylinder(model, requestedHeadDiameter, hexagonCircumcircleDiameter, requestedHeadHeight);
                    if (thinnedHead == null) return fail("No se pudieron retirar los vertices de la cabeza anterior.");
                    Feature cylinderSocket = CreateHexSocketCutOnOffsetTopPlane(model, requestedHeadHeight, requestedAcross, requestedSocketDepth);
                    if (cylinderSocket == null)
                        cylinderSocket = CreateHexSocketCutOnTopFace(model, requestedHeadHeight, requestedHeadDiameter, requestedAcross, requestedSocketDepth);
                    if (cylinderSocket == null || !IsFeatureHealthy(model, cylinderSocket))
                        return fail("No se pudo crear un alojamiento Allen valido en la cara superior.");

                    // After the rebuild, the thread audit and the overall envelope check must both
                    // pass. Otherwise the new features are rolled back.
                    model.EditRebuild3();
                    MetricThreadGeometryAudit audit = InspectTrackedMetricThreadGeometry(model, thread, state);
                    if (!audit.Valid) return fail("La conversion altero la definicion de la rosca.");
                    if (!HasExpectedScrewEnvelope(model, requestedHeadDiameter, requestedHeadHeight, state.LengthUnderHead))
                        return fail("La envolvente final de la cabeza Allen no coincide con las dimensiones metricas esperadas.");

                    HideFeatureDimensionsSafe(model, cylinderHead);
                    HideFeatureDimensionsSafe(model, thinnedHead);
                    HideFeatureDimensionsSafe(model, cylinderSocket);
                    model.ClearSelection2(true);
                    model.ViewZoomtofit2();

                    state.ThreadFeatureName = thread.Name;
                    // The variant is registered with SuppressesOriginal=false because it is built
                    // on top of the hex head rather than replacing it. Its feature names and
                    // tracked references are stored so later conversions can switch it off or back
                    // on.
                    RegisterMetricScrewHeadVariant(state, new MetricScrewHeadVariant
                    {
                        Style = "socket_cap",
                        HeadDiameter = requestedHeadDiameter,
                        HeadHeight = requestedHeadHeight,
                        SocketAcrossFlats = requestedAcross,
                        SocketDepth = requestedSocketDepth,
                        SuppressesOriginal = false,
                        FeatureNames = new List<string> { cylinderHead.Name, thinnedHead.Name, cylinderSocket.Name },
                        EntityRefs = TrackFeatures(model, new[] { cylinderHead, thinnedHead, cylinderSocket })
                    });
                    _lastMetricScrew = state;
                    SaveMetricScrewState(model, state);
                    return Ok(new
                    {
                        changed = true,
                        head_style = oldHeadStyle,
                        converted_head_style = state.HeadStyle,
                        cylinder_head_feature = cylinderHead.Name,
                        entry_final_feature = thinnedHead.Name,
                        convert_feature = cylinderSocket.Name,
                        size = state.Size,
                        length = state.LengthUnderHead,
                        pitch = state.Pitch,
                        pitch_mm = state.Pitch * 1000.0,
                        audited_pitch_mm = audit.Pitch * 1000.0,
                        audited_axial_pitch_mm = audit.AxialPitch * 1000.0,
                        thread_feature = thread.Name,
                        thread_entity_id = state.ThreadEntityRef == null ? "" : state.ThreadEntityRef.Id,
                        profile_matches_pitch = audit.ProfileMatchesPitch,
                        thread_standard = audit.Source,
                        thread_audited_valid = audit.Valid,
                        socket_type = "internal_hex",
                        head_diameter = requestedHeadDiameter,
                        head_height = requestedHeadHeight,
                        socket_across_flats = requestedAcross,
                        socket_depth = requestedSocketDepth
                    });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "create_metric_threaded_rod",
                Description = "Crea una varilla roscada/prisionero metrico sin cabeza. Usala para varilla roscada, esparrago, prisionero o tornillo sin cabeza. Para tornillo/perno con cabeza usa create_metric_screw.",
                ArgsSchemaHint = "{ \"size\": \"M<size>\", \"diameter\": <m opcional>, \"length\": <m>, \"pitch\": <m opcional>, \"thread_type\": \"coarse|fine opcional\", \"thread_length\": <m opcional>, \"use_active_part\": false por defecto }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var model = swApp.ActiveDoc as ModelDoc2;
                    bool useActivePart = B(args, "use_active_part");
                    bool activeHasSolid = PartContainsSolidGeometry(model);
                    // The new-part rule is the same as for create_metric_screw: a fresh part
                    // unless a part without solids is active or use_active_part is set.
                    if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocPART || (activeHasSolid && !useActivePart))
                    {
                        string template = FindTemplate(swApp, ".prtdot");
                        if (string.IsNullOrWhiteSpace(template))
                            return Error("No se encontro ninguna plantilla de pieza (.prtdot).");
                        model = swApp.NewDocument(template, (int)swDwgPaperSizes_e.swDwgPaperA3size, 0.297, 0.210) as ModelDoc2;
                        if (model == null) return Error("No se pudo crear la pieza.");
                    }

                    string size = NormalizeMetricSize(S(args, "size"), LengthArg(args, "diameter", 0.0));
                    double diameter = LengthArg(args, "diameter", MetricDiameterFromSize(size));
                    double length = LengthArg(args, "length", 0.0);
                    if (diameter <= 0.0) return Error("No se pudo determinar el diametro nominal. Usa size=\"M<size>\" o diameter en metros.");
                    if (length <= 0.0) return Error("length debe ser > 0 en metros. Ejemplo: 30 mm = 0.03.");
                    size = NormalizeMetricSize(size, diameter);
                    double pitch = ThreadPitchArg(args, size, diameter);
                    // The thread length defaults to the full rod. A non-positive value or one
                    // longer than the rod is reset to the full length, so 0.05 on a 0.03 rod
                    // becomes 0.03.
                    double threadLength = LengthArg(args, "thread_length", length);
                    if (threadLength <= 0.0 || threadLength > length) threadLength = length;

                    model.ClearSelection2(true);
                    var ext = model.Extension;
                    // The rod is a Top-plane circle of the nominal diameter extruded by the full
                    // length.
                    if (ext == null || !ext.SelectByID2(PlaneFeatureName("Top"), "PLANE", 0, 0, 0, false, 0, null, 0))
                        return Error("No se pudo seleccionar el plano Top.");

                    var sketchMgr = model.SketchManager;
                    sketchMgr.InsertSketch(true);
                    sketchMgr.CreateCircle(0, 0, 0, diameter / 2.0, 0, 0);
                    sketchMgr.InsertSketch(true);
                    RememberSketch(model);

                    if (!SelectLastSketch(model))
                        return Error("No se pudo seleccionar el croquis base del tornillo.");

                    var featureMgr = model.FeatureManager;
                    var boss = featureMgr.FeatureExtrusion3(true, false, false, 0, 0, length, 0.0, false, false, false, false, 0.0, 0.0,
                        false, false, false, false, true, true, true, 0, 0.0, false);
                    if (boss == null) return Error("No se pudo crear el cilindro base del tornillo.");
                    // The sketch is consumed by the boss, so the remembered sketch and its depth
                    // hint are cleared.
                    _lastSketchDepthHint = 0.0;
                    _lastSketchName = null;

                    bool modeled = true;
                    // The modeled thread is tried first with the cosmetic thread as fallback, the
                    // same as add_external_metric_thread. If both fail, the boss remains and the
                    // error says so.
                    var thread = ApplyExternalModeledThread(swApp, model, diameter, threadLength, size, pitch);
                    if (thread == null)
                    {
                        modeled = false;
                        thread = ApplyExternalCosmeticThread(model, diameter, threadLength, size, pitch);
                    }
                    if (thread == null)
                        return Error("Se creo el cilindro base, pero no se pudo agregar la rosca metrica externa.");

                    model.EditRebuild3();
                    model.ViewZoomtofit2();
                    return Ok(new
                    {
                        boss_feature = boss.Name,
                        thread_feature = thread.Name,
                        thread_mode = modeled ? "modeled" : "cosmetic",
                        size = size,
                        diameter = diameter,
                        length = length,
                        pitch = pitch,
                        thread_length = threadLength,
                        thread_callout = MetricThreadCallout(size, pitch)
                    });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "sketch_rectangle",
                Description = "Crea un sketch en un plano estandar y dibuja un rectangulo. Deja el sketch CERRADO.",
                ArgsSchemaHint = "{ \"plane\": \"Front|Top|Right\", \"width\": <m>, \"height\": <m>, \"centered\": true|false }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay pieza activa. Crea una con create_new_part.");
                    // The plane defaults to Front. SelectSketchReference turns the name into a
                    // selected plane or face and reports which reference it actually used.
                    string plane = S(args, "plane", "Front");
                    double width = D(args, "width", 0.0);
                    double height = D(args, "height", 0.0);
                    bool centered = B(args, "centered", true);
                    if (width <= 0 || height <= 0) return Error("width y height deben ser > 0 (en metros).");
                    string selectedReference;
                    bool selected = SelectSketchReference(doc, plane, out selectedReference);
                    if (!selected)
                        return Error("No se pudo seleccionar la cara o el plano " + plane + ".");
                    var sketchMgr = doc.SketchManager;
                    sketchMgr.InsertSketch(true);
                    double x1, y1, x2, y2;
                    // A centered rectangle of 0.04 × 0.02 gets corners (−0.02, −0.01) and (0.02,
                    // 0.01). An uncentered one runs from the sketch origin to (0.04, 0.02).
                    if (centered)
                    {
                        x1 = -width / 2.0; y1 = -height / 2.0;
                        x2 = width / 2.0; y2 = height / 2.0;
                    }
                    else
                    {
                        x1 = 0.0; y1 = 0.0;
                        x2 = width; y2 = height;
                    }
                    sketchMgr.CreateCornerRectangle(x1, y1, 0, x2, y2, 0);
                    // The second InsertSketch leaves sketch edit mode, so the sketch is closed as
                    // the description promises. It is then recorded as the last sketch.
                    sketchMgr.InsertSketch(true);
                    RememberSketch(doc);
                    // The shorter side becomes the default depth for a following extrude_boss. For
                    // 0.04 × 0.02 an omitted depth extrudes 0.02.
                    _lastSketchDepthHint = Math.Min(width, height);
                    return Ok(new { plane = selectedReference, sketch_name = _lastSketchName, width = width, height = height });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "sheet_metal_base_flange",
                Description = "Crea una pieza de CHAPA (sheet metal) a partir de un perfil rectangular. Usa esta herramienta cuando el usuario pida 'chapa', 'lamina', 'plancha', 'placa de chapa' o 'sheet metal'. NO uses sketch_rectangle+extrude_boss para chapas; esta herramienta crea un verdadero feature de Sheet Metal. Marco global de SolidWorks: Front usa X/Y y normal Z; Top usa X/Z y normal Y; Right usa Y/Z y normal X. Al seleccionar lados opuestos usa solo los dos ejes dentro del plano, nunca su eje normal que representa el espesor.",
                ArgsSchemaHint = "{ \"plane\": \"Front|Top|Right|nombre de plano de referencia existente\", \"width\": <m>, \"height\": <m>, \"thickness\": <m>, \"bend_radius\": <m opcional; omitir si el usuario no lo especifica> }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay pieza activa. Crea una con create_new_part.");
                    // The baseline is captured before the sketch exists, so every rollback below
                    // removes the sketch as well as any flange feature.
                    HashSet<string> rollbackBaseline = CaptureFeatureNames(doc);

                    string plane = S(args, "plane", "Top");
                    double width = D(args, "width", 0.0);
                    double height = D(args, "height", 0.0);
                    // Defaults are 1 mm thickness and a bend radius equal to the thickness.
                    double thickness = D(args, "thickness", 0.001);
                    double bendRadius = D(args, "bend_radius", thickness);
                    if (width <= 0 || height <= 0) return Error("width y height deben ser > 0 (en metros).");
                    if (thickness <= 0) return Error("thickness debe ser > 0 (en metros). Ej: 2mm = 0.002");
                    if (bendRadius <= 0) return Error("bend_radius debe ser > 0 (en metros).");

                    var ext = doc.Extension;
                    // PlaneFeatureName maps the plane argument to a feature name. Besides the
                    // standard planes, the name of an existing reference plane is accepted.
                    bool sel = ext.SelectByID2(PlaneFeatureName(plane), "PLANE", 0, 0, 0, false, 0, null, 0);
                    if (!sel) return Error("No se pudo seleccionar el plano " + plane + ".");

                    var sketchMgr = doc.SketchManager;
                    sketchMgr.InsertSketch(true);
                    // The rectangle is centered on the sketch origin, so width and height are
                    // split equally about it.
                    double x1 = -width / 2.0; double y1 = -height / 2.0;
                    double x2 = width / 2.0; double y2 = height / 2.0;
                    sketchMgr.CreateCornerRectangle(x1, y1, 0, x2, y2, 0);
                    // The sketch feature is captured while the sketch is still active. It is then
                    // selected after exit because the base flange is built from the selected
                    // sketch.
                    Feature sketchFeat = doc.GetActiveSketch2() as Feature;
                    sketchMgr.InsertSketch(true);
                    if (sketchFeat != null) sketchFeat.Select2(false, 0);

                    var fm = doc.FeatureManager;
                    // The arguments are passed positionally to InsertSheetMetalBaseFlange2. Only
                    // thickness and bend radius come from the request.
                    Feature feat = fm.InsertSheetMetalBaseFlange2(
                        thickness,
                        false,
                        bendRadius,
                        0.0,
                        0.0,
                        false,
                        0,
                        0,
                        0,
                        null,
                        true,
                        0,
                        0.0,
                        0.0,
                        0.5,
                        true,
                        false,
                        false,
                        false);

                    if (feat == null)
                    {
                        // A null flange closes any sketch still open before rolling back, so the
                        // document is not left in sketch mode.
                        CloseActiveSketchQuietly(doc);
                        RollbackFeaturesCreatedAfter(doc, rollbackBaseline);
                        return Error("InsertSheetMetalBaseFlange2 devolvio null. Verifica que SolidWorks tiene Sheet Metal habilitado.");
                    }

                    // The rebuild must succeed, otherwise the new flange is rolled back.
                    if (!doc.EditRebuild3())
                    {
                        RollbackFeaturesCreatedAfter(doc, rollbackBaseline);
                        return Error("SolidWorks creo la base de chapa, pero no pudo reconstruirla sin errores.");
                    }
                    // The snapshot must confirm native sheet metal, and thickness and bend radius
                    // must each lie within 0.0000005 m of the request. A requested 0.002 accepts
                    // 0.0020004 but rolls back 0.0020006.
                    SheetMetalSnapshot sheetMetal = CaptureSheetMetalSnapshot(doc);
                    if (!sheetMetal.IsSheetMetal)
                    {
                        RollbackFeaturesCreatedAfter(doc, rollbackBaseline);
                        return Error("SolidWorks creo geometria, pero no una definicion nativa de chapa verificable.");
                    }
                    if (Math.Abs(sheetMetal.Thickness - thickness) > 0.0000005)
                    {
                        RollbackFeaturesCreatedAfter(doc, rollbackBaseline);
                        return Error("La base de chapa no conservo el espesor solicitado.");
                    }
                    if (Math.Abs(sheetMetal.BendRadius - bendRadius) > 0.0000005)
                    {
                        RollbackFeaturesCreatedAfter(doc, rollbackBaseline);
                        return Error("La base de chapa no conservo el radio de pliegue solicitado.");
                    }
                    // The reply uses the measured thickness and radius rather than the request,
                    // adds the K-factor, flat-pattern and body count, and gives the plane's
                    // coordinate frame.
                    return Ok(new
                    {
                        feature = feat.Name,
                        plane = plane,
                        width = width,
                        height = height,
                        thickness = sheetMetal.Thickness,
                        bend_radius = sheetMetal.BendRadius,
                        k_factor = sheetMetal.KFactor,
                        is_sheet_metal = sheetMetal.IsSheetMetal,
                        has_flat_pattern = sheetMetal.HasFlatPattern,
                        body_count = CountDocumentBodies(doc),
                        coordinate_frame = PlaneCoordinateFrame(plane)
                    });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "sheet_metal_two_side_flanges",
                Description = "Crea una chapa tipo canal/U con base rectangular y dos pliegues laterales en los lados largos. Usala cuando el usuario pida una chapa con pliegues, dobleces, pestanas o alas en los lados largos.",
                ArgsSchemaHint = "{ \"base_width\": <m>, \"length\": <m>, \"flange_height\": <m>, \"thickness\": <m opcional, default 0.001>, \"bend_radius\": <m opcional; omitir si el usuario no lo especifica>, \"plane\": \"Front|Top|Right|nombre de plano de referencia existente\" }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay pieza activa. Crea una con create_new_part.");
                    if (doc.GetType() != (int)swDocumentTypes_e.swDocPART)
                        return Error("La herramienta sheet_metal_two_side_flanges solo puede ejecutarse en una pieza.");

                    string plane = S(args, "plane", "Front");
                    // Missing base_width and flange_height fall back to width and height.
                    double baseWidth = D(args, "base_width", D(args, "width", 0.0));
                    double length = D(args, "length", 0.0);
                    double flangeHeight = D(args, "flange_height", D(args, "height", 0.0));
                    double thickness = D(args, "thickness", 0.001);
                    // The default bend radius is never below 0.5 mm. A thickness of 0.0003 gives
                    // 0.0005, while 0.002 gives 0.002.
                    double bendRadius = D(args, "bend_radius", Math.Max(0.0005, thickness));

                    if (baseWidth <= 0) return Error("base_width debe ser > 0 (en metros).");
                    if (length <= 0) return Error("length debe ser > 0 (en metros).");
                    if (flangeHeight <= 0) return Error("flange_height debe ser > 0 (en metros).");
                    if (thickness <= 0) return Error("thickness debe ser > 0 (en metros).");
                    if (bendRadius <= 0) return Error("bend_radius debe ser > 0 (en metros).");

                    doc.ClearSelection2(true);
                    var ext = doc.Extension;
                    bool sel = ext.SelectByID2(PlaneFeatureName(plane), "PLANE", 0, 0, 0, false, 0, null, 0);
                    if (!sel) return Error("No se pudo seleccionar el plano " + plane + ".");

                    var sketchMgr = doc.SketchManager;
                    sketchMgr.InsertSketch(true);
                    // The profile is an open U with three lines: the left wall down, the base
                    // across, and the right wall up. For base 0.1 and flange 0.02 the points are
                    // (−0.05, 0.02), (−0.05, 0), (0.05, 0) and (0.05, 0.02).
                    double leftX = -baseWidth / 2.0;
                    double rightX = baseWidth / 2.0;
                    double baseY = 0.0;
                    double topY = flangeHeight;
                    // With AddToDB on, the lines go straight into the sketch at the exact
                    // coordinates without snapping to nearby geometry. It is switched back off
                    // before leaving the sketch.
                    sketchMgr.AddToDB = true;
                    sketchMgr.CreateLine(leftX, topY, 0, leftX, baseY, 0);
                    sketchMgr.CreateLine(leftX, baseY, 0, rightX, baseY, 0);
                    sketchMgr.CreateLine(rightX, baseY, 0, rightX, topY, 0);
                    sketchMgr.AddToDB = false;
                    Feature sketchFeat = doc.GetActiveSketch2() as Feature;
                    sketchMgr.InsertSketch(true);
                    if (sketchFeat != null) sketchFeat.Select2(false, 0);

                    var fm = doc.FeatureManager;
                    // length goes in the position where sheet_metal_base_flange passes 0.0, and a
                    // different integer option follows the null. These are the only differences
                    // between the two flange calls.
                    Feature feat = fm.InsertSheetMetalBaseFlange2(
                        thickness,
                        false,
                        bendRadius,
                        length,
                        0.0,
                        false,
                        0,
                        0,
                        0,
                        null,
                        true,
                        1,
                        0.0,
                        0.0,
                        0.5,
                        true,
                        false,
                        false,
                        false);

                    // A null flange ends the call. The rebuild result is not checked, and the
                    // reply echoes the requested values rather than measured ones.
                    if (feat == null) return Error("InsertSheetMetalBaseFlange2 devolvio null al crear la chapa con pliegues. Verifica que SolidWorks tiene Sheet Metal habilitado.");
                    doc.EditRebuild3();

                    return Ok(new
                    {
                        feature = feat.Name,
                        plane = plane,
                        base_width = baseWidth,
                        length = length,
                        flange_height = flangeHeight,
                        thickness = thickness,
                        bend_radius = bendRadius
                    });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "sketch_circle",
                Description = "Crea y cierra un croquis circular autocontenido. Usa Front, Top o Right de forma explicita; plane=selected exige una cara plana ya seleccionada.",
                ArgsSchemaHint = "{ \"plane\": \"Front|Top|Right|selected\", \"radius\": <m>, \"cx\": <m>, \"cy\": <m> }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay pieza activa.");
                    // The tool always makes its own sketch, so an already active sketch is refused
                    // rather than drawn into.
                    if (doc.GetActiveSketch2() != null)
                        return Error("sketch_circle crea un croquis autocontenido y no puede ejecutarse con otro croquis activo. Usa create_sketch_circle para dibujar en el croquis actual.");
                    string plane = S(args, "plane", "Front");
                    double radius = D(args, "radius", 0.0);
                    double cx = D(args, "cx", 0.0);
                    double cy = D(args, "cy", 0.0);
                    if (radius <= 0) return Error("radius debe ser > 0 (en metros).");
                    string selectedReference;
                    bool selected = SelectSketchReference(doc, plane, out selectedReference);
                    if (!selected)
                        return Error("No se pudo seleccionar la cara o el plano " + plane + ".");
                    var sketchMgr = doc.SketchManager;
                    sketchMgr.InsertSketch(true);
                    // The circle is given by its center and one point on it, (cx + radius, cy).
                    var segment = sketchMgr.CreateCircle(cx, cy, 0, cx + radius, cy, 0);
                    double actualRadius = 0, actualCx = 0, actualCy = 0, actualZ = 0;
                    // The geometry is measured while the sketch is still open. A null segment or a
                    // failed measurement counts as unverified.
                    bool geometryVerified = segment != null && TryMeasureSketchCircle(segment, out actualRadius, out actualCx, out actualCy, out actualZ);
                    // The sketch is closed and remembered before the verdict. On a mismatch, a
                    // closed sketch therefore remains and is the one remembered.
                    sketchMgr.InsertSketch(true);
                    RememberSketch(doc);
                    if (!geometryVerified) return Error("SolidWorks creo el circulo, pero no permitio verificar su geometria nativa.");
                    // The tolerance is the larger of 1e-9 m and 1e-8 times the radius. A radius of
                    // 0.01 uses 1e-9, and only radii above 0.1 m loosen it, with 1 m giving 1e-8.
                    double geometryTolerance = Math.Max(0.000000001, radius * 0.00000001);
                    if (Math.Abs(actualRadius - radius) > geometryTolerance || Math.Abs(actualCx - cx) > geometryTolerance
                        || Math.Abs(actualCy - cy) > geometryTolerance || Math.Abs(actualZ) > geometryTolerance)
                        return Error("La geometria nativa del circulo no coincide con el radio o el centro solicitados.");
                    // The diameter becomes the default extrusion depth, so a 0.01 radius gives
                    // 0.02.
                    _lastSketchDepthHint = radius * 2.0;
                    return Ok(new { plane = selectedReference, sketch_name = _lastSketchName, radius = radius, cx = cx, cy = cy,
                        actual_radius = actualRadius, actual_cx = actualCx, actual_cy = actualCy, actual_z = actualZ, geometry_verified = true });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "extrude_boss",
                Description = "Extruye el ULTIMO sketch como saliente (boss). depth es siempre la profundidad total; midplane la reparte por igual a ambos lados y no requiere dividir depth.",
                ArgsSchemaHint = "{ \"depth\": <m>, \"reverse\": false, \"midplane\": false }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay pieza activa.");
                    // An omitted depth uses the last sketch's hint. After sketch_circle with
                    // radius 0.01 that is 0.02. After any feature tool the hint is 0, and an
                    // omitted depth is an error.
                    double depth = D(args, "depth", _lastSketchDepthHint);
                    bool reverse = B(args, "reverse", false);
                    bool midplane = B(args, "midplane", false);
                    if (depth <= 0) return Error("depth debe ser > 0 (en metros).");
                    if (!SelectSketchForFeature(doc)) return Error("No hay un croquis cerrado seleccionado para la extrusion.");

                    // With midplane, depth is the total and is split equally, so 0.01 extends
                    // 0.005 each side. Otherwise the extrusion is blind in one direction, flipped
                    // by reverse.
                    int endType = midplane ? (int)swEndConditions_e.swEndCondMidPlane : (int)swEndConditions_e.swEndCondBlind;
                    var fm = doc.FeatureManager;
                    var boss = fm.FeatureExtrusion3(true, false, reverse, endType, 0,
                        depth, 0.0, false, false, false, false, 0.0, 0.0,
                        false, false, false, false, true, true, true, 0, 0.0, false);
                    if (boss == null) return Error("FeatureExtrusion3 devolvio null.");
                    double actualDepth;
                    int actualAnalysis;
                    string verificationError;
                    // The definition is read back and compared with the requested depth and end
                    // condition. A mismatch deletes the feature so that no unverified boss
                    // remains.
                    if (!TryVerifyExtrusionDefinition(doc, boss, depth, endType, out actualDepth, out actualAnalysis, out verificationError))
                    {
                        DeleteUnverifiedFeature(doc, boss);
                        return Error(verificationError);
                    }
                    // The sketch is consumed, so the hint and the remembered name are cleared. A
                    // second extrude cannot silently reuse them.
                    _lastSketchDepthHint = 0.0;
                    _lastSketchName = null;
                    return Ok(new { feature = boss.Name, depth = actualDepth, requested_depth = depth,
                        actual_depth = actualDepth, midplane = midplane, end_condition = midplane ? "midplane" : "blind",
                        end_condition_value = actualAnalysis, verified = true, definition_verified = true, end_condition_verified = true, visible_after_rebuild = true });
                })
            });

            // --- extruir corte ---
            _tools.Add(new AgentTool
            {
                Name = "extrude_cut",
                Description = "Crea un corte por extrusion usando el ultimo sketch creado o seleccionado. Usala despues de sketch_circle/sketch_rectangle cuando el usuario pida agujero o corte.",
                ArgsSchemaHint = "{ \"depth\": <m>, \"through_all\": false, \"reverse\": false }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay pieza activa.");
                    double depth = D(args, "depth", 0.0);
                    bool throughAll = B(args, "through_all", false);
                    bool reverse = B(args, "reverse", false);
                    // through_all makes depth irrelevant, so only a blind cut requires a positive
                    // depth. The reply echoes the depth argument either way.
                    if (!throughAll && depth <= 0) return Error("depth debe ser > 0 cuando through_all=false.");
                    if (!SelectSketchForFeature(doc)) return Error("No hay un croquis cerrado seleccionado para el corte por extrusion.");

                    // CutSelectedSketch makes the cut from the sketch chosen by
                    // SelectSketchForFeature. A null return means no cut was made.
                    var cut = CutSelectedSketch(doc, depth, throughAll, reverse);
                    if (cut == null) return Error("No se pudo crear el corte en ninguna direccion. Verifica que el croquis contenga al menos un perfil cerrado que cruce el solido.");
                    _lastSketchDepthHint = 0.0;
                    _lastSketchName = null;
                    return Ok(new { feature = cut.Name, depth = depth, through_all = throughAll });
                })
            });

            // --- redondeo (fillet) ---
            _tools.Add(new AgentTool
            {
                Name = "fillet_all_edges",
                Description = "Aplica un redondeo (fillet) constante a TODAS las aristas visibles.",
                ArgsSchemaHint = "{ \"radius\": <m> }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay pieza activa.");
                    double radius = D(args, "radius", 0.0);
                    if (radius <= 0) return Error("radius debe ser > 0 (en metros).");

                    // The selection is cleared first so that only the edges gathered below feed
                    // the fillet.
                    doc.ClearSelection2(true);
                    var partDoc = doc as PartDoc;
                    if (partDoc == null) return Error("Solo aplicable a piezas.");
                    // Only solid bodies are gathered, with the visible-only flag set, so hidden
                    // bodies keep their edges.
                    object[] bodies = partDoc.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                    if (bodies == null || bodies.Length == 0) return Error("No hay solidos.");
                    foreach (var bObj in bodies)
                    {
                        var body = bObj as Body2;
                        if (body == null) continue;
                        object[] edges = body.GetEdges() as object[];
                        if (edges == null) continue;
                        foreach (var e in edges)
                        {
                            var entity = e as Entity;
                            if (entity == null) continue;
                            // Select4 with append true adds every edge of every body to one
                            // selection, and the single FeatureFillet3 call below consumes it.
                            entity.Select4(true, null);
                        }
                    }

                    var fm = doc.FeatureManager;
                    // FeatureFillet3 uses that accumulated selection with the requested constant
                    // radius. A null result usually means some edge could not take that radius.
                    var feat = fm.FeatureFillet3(
                        0,
                        radius,
                        0.0,
                        0.0,
                        1,
                        0,
                        1,
                        null, null, null, null, null, null, null) as Feature;
                    if (feat == null) return Error("FeatureFillet3 devolvio null.");
                    return Ok(new { feature = feat.Name, radius = radius });
                })
            });

            // --- vista ---
            _tools.Add(new AgentTool
            {
                Name = "zoom_to_fit",
                Description = "Encuadra la vista al modelo (equivalente a F).",
                ArgsSchemaHint = "{} (sin argumentos)",
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay documento activo.");
                    doc.ViewZoomtofit2();
                    return Ok(null);
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "view_orientation",
                Description = "Cambia la orientacion de vista. front|back|top|bottom|right|left|isometric|trimetric|dimetric",
                ArgsSchemaHint = "{ \"name\": \"isometric\" }",
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay documento activo.");
                    // The name is trimmed and lower-cased so "Isometric " matches. The null
                    // fallback repeats the isometric default.
                    string name = (S(args, "name", "isometric") ?? "isometric").Trim().ToLowerInvariant();
                    var result = ApplyStandardView(doc, name);
                    // A failed view reports ok=false but still returns the full diagnostic:
                    // canonical name, view id, whether the orientation changed, whether it
                    // matches, and both matrices.
                    if (!result.Success)
                        return new { ok = false, error = "Vista desconocida, no disponible o no verificable: " + name, result = new { name = result.CanonicalName, standard_view = result.StandardViewId, changed = result.OrientationChanged, matches_requested = result.OrientationMatchesRequested, used_direct_fallback = result.UsedDirectOrientationFallback, orientation = result.OrientationMatrix, expected = result.ExpectedOrientationMatrix } };
                    return Ok(new { name = result.CanonicalName, standard_view = result.StandardViewId, changed = result.OrientationChanged, matches_requested = result.OrientationMatchesRequested, used_direct_fallback = result.UsedDirectOrientationFallback, orientation = result.OrientationMatrix, expected = result.ExpectedOrientationMatrix });
                })
            });

            _tools.Add(new AgentTool
            {
                Name = "close_active_doc",
                Description = "Cierra el documento activo. Por defecto guarda antes (use saveBefore=false para descartar).",
                ArgsSchemaHint = "{ \"saveBefore\": true }",
                Mutating = true,
                ExecuteAsync = (args, _) => RunOnUi(() =>
                {
                    var swApp = Sw();
                    var doc = swApp.ActiveDoc as ModelDoc2;
                    if (doc == null) return Error("No hay documento activo.");
                    bool saveBefore = B(args, "saveBefore", true);
                    // The title is read before closing because CloseDoc identifies the document by
                    // title.
                    string title = doc.GetTitle();
                    // The save happens only when the document already has a path. A document that
                    // was never saved is closed without saving even when saveBefore is true.
                    if (saveBefore && !string.IsNullOrWhiteSpace(doc.GetPathName()))
                    {
                        int errors = 0, warnings = 0;
                        bool saved = doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
                        if (!saved || errors != 0)
                            return Error("No se pudo guardar el documento antes de cerrarlo; no se cerro. errors=" + errors);
                    }
                    // Closing is done by title. This happens after the optional save, and only if
                    // that save succeeded.
                    swApp.CloseDoc(title);
                    return Ok(new { closed = title });
                })
            });

            // --- herramientas profesionales genericas ---
            RegisterProfessionalSketchTools();
            RegisterProfessionalReferenceTools();
            RegisterProfessionalThreadTools();
            RegisterProfessionalSolidTools();
            RegisterProfessionalAdvancedSolidTools();
            RegisterProfessionalSurfaceTools();
            RegisterProfessionalSelectionTools();
            RegisterProfessionalSheetMetalTools();
            RegisterProfessionalAssemblyTools();
            RegisterProfessionalDrawingTools();
            RegisterMcpAdapterTools();
            // The grouped registrations run after the core tools, so finish_task is appended after
            // all of them. finish_task neither touches SolidWorks nor goes through RunOnUi. It
            // returns an already completed task with a fixed message and ignores its message
            // argument.
            RegisterMcpCompatibleTools();

            // --- terminar ---
            _tools.Add(new AgentTool
            {
                Name = "finish_task",
                Description = "Indica que has completado TODA la solicitud del usuario con exito.",
                ArgsSchemaHint = "{ \"message\": \"Mensaje final resumiendo lo que hiciste\" }",
                ExecuteAsync = (args, _) => System.Threading.Tasks.Task.FromResult<object>(new { ok = true, message = "tarea finalizada" })
            });
        }
    }
}
