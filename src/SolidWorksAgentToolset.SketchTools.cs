/*
 * Registers sketch-editing tools that the agent can call on the active SolidWorks document, along
 * with the helpers they share. Each tool delegate takes a JObject of arguments and gets the active
 * model, and usually its open sketch, from TryGetActiveSketch, TryGetActivePart or the active
 * document. It then checks the arguments, calls the SolidWorks API and returns Ok with a result
 * object or Error with a Spanish message. Entities are addressed by their position in the sketch's
 * current segment or point array. Selection-based operations first clear the selection and
 * reselect through SelectSketchEntitySpecs, SelectSketchSegmentIndices or SelectComObject. New
 * geometry is detected by comparing segment counts before and after the API call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor {
    internal sealed partial class SolidWorksAgentToolset {
        /// <summary>
        /// Every tool is added to _tools through UiTool as a name, a Spanish description, an
        /// example argument object, a flag and a delegate. The flag is true for every tool here
        /// except diagnose_active_sketch. The order of the Add calls is the order in which the
        /// tools are registered.
        /// </summary>
        private void RegisterProfessionalSketchTools() {
            // Draws one straight line per consecutive pair of points. When closed is set, it draws
            // one more line from the last point back to the first.
            _tools.Add(UiTool("create_sketch_polyline", "Crea una polilinea abierta o cerrada en el croquis activo a partir de puntos 2D o 3D. Devuelve identificadores persistentes de cada segmento.", "{ \"points\": [[0,0,0],[0.02,0,0],[0.02,0.01,0]], \"closed\": false }", true, delegate(JObject args) {
                ModelDoc2 model;
                Sketch sketch;
                string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                // A JSON "points" array takes precedence. The "pointCoordinates" text is only
                // parsed when "points" is not an array.
                List<double[]> points = ParseSketchPoints(args["points"], S(args, "pointCoordinates", ""));
                bool closed = BoolArg(args, "closed", false);
                if (points.Count < 2) return Error("Se necesitan al menos dos puntos para crear una polilinea.");
                if (closed && points.Count < 3) return Error("Una polilinea cerrada necesita al menos tres puntos.");
                var created = new List<object>();
                // Worked example: three points give two segments when open and three when closed.
                // When closed, the modulo in the loop below sends segment 2 from points[2] back to
                // points[0].
                int segmentCount = closed ? points.Count : points.Count - 1;
                for (int i = 0; i < segmentCount; i++) {
                    var start = points[i]; var end = points[(i + 1) % points.Count];
                    SketchSegment segment = model.SketchManager.CreateLine(start[0], start[1], start[2], end[0], end[1], end[2]);
                    // If a line fails midway, the segments already drawn stay in the sketch. The
                    // error only reports which segment index failed.
                    if (segment == null) return Error("SolidWorks no pudo crear el segmento " + i + " de la polilinea.");
                    var tracked = TrackSketchEntity(model, segment, "line");
                    // The index is the segment's position in a fresh GetSketchSegments list, or -1
                    // if it is not found there. When tracking fails, entity_ref is an empty string
                    // rather than null.
                    created.Add(new { index = GetSketchSegmentIndex(sketch, segment), entity_ref = tracked == null ? "" : tracked.Id });
                }
                return Ok(new { closed, point_count = points.Count, segments = created });
            }));

            // Defines the ellipse by three points: the center, the end of the major semi-axis and
            // a point on the minor semi-axis. Both are given as absolute coordinates rather than
            // lengths.
            _tools.Add(UiTool("create_sketch_ellipse", "Crea una elipse parametrica en el croquis activo mediante centro, extremo del semieje mayor y punto que define el semieje menor.", "{ \"centerX\": 0, \"centerY\": 0, \"majorX\": 0.02, \"majorY\": 0, \"minorX\": 0, \"minorY\": 0.01 }", true, delegate(JObject args) {
                ModelDoc2 model;
                Sketch sketch;
                string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                double cx = D(args, "centerX", 0), cy = D(args, "centerY", 0), cz = D(args, "centerZ", 0);
                // When majorX is absent, the major point sits majorRadius along +X from the
                // center. Likewise, a missing minorY puts the minor point minorRadius along +Y.
                // Example: a center at (0,0,0) with majorRadius 0.02 and minorRadius 0.01 gives a
                // major point of (0.02,0,0) and a minor point of (0,0.01,0).
                double mx = D(args, "majorX", cx + LengthArg(args, "majorRadius", 0));
                double my = D(args, "majorY", cy), mz = D(args, "majorZ", cz);
                double nx = D(args, "minorX", cx), ny = D(args, "minorY", cy + LengthArg(args, "minorRadius", 0)), nz = D(args, "minorZ", cz);
                // The check rejects either semi-axis point lying within 1e-9 of the center. This
                // also catches the case where neither coordinates nor radii were supplied, because
                // the defaults then collapse onto the center.
                if (Distance3(cx, cy, cz, mx, my, mz) < 1e-9 || Distance3(cx, cy, cz, nx, ny, nz) < 1e-9) return Error("Los semiejes de la elipse deben ser mayores que cero.");
                SketchSegment segment = model.SketchManager.CreateEllipse(cx, cy, cz, mx, my, mz, nx, ny, nz);
                if (segment == null) return Error("CreateEllipse devolvio null.");
                var tracked = TrackSketchEntity(model, segment, "ellipse");
                // The reported radii are the straight-line distances from the center to the two
                // defining points, not values read back from SolidWorks.
                return Ok(new { index = GetSketchSegmentIndex(sketch, segment), entity_ref = tracked == null ? "" : tracked.Id, major_radius = Distance3(cx, cy, cz, mx, my, mz), minor_radius = Distance3(cx, cy, cz, nx, ny, nz) });
            }));

            _tools.Add(UiTool("create_sketch_polygon", "Crea un poligono regular parametrico en el croquis activo.", "{ \"centerX\": 0, \"centerY\": 0, \"radius\": 0.01, \"sides\": 6, \"inscribed\": true, \"rotation_degrees\": 0 }", true, delegate(JObject args) {
                ModelDoc2 model;
                Sketch sketch;
                string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                int sides = IntArg(args, "sides", 6);
                double radius = LengthArg(args, "radius", 0);
                double cx = D(args, "centerX", 0), cy = D(args, "centerY", 0), cz = D(args, "centerZ", 0);
                // The rotation is converted from degrees to radians. It positions the second point
                // passed to CreatePolygon on a circle of the given radius around the center.
                // Example: radius 0.01 and rotation_degrees 90 give the point (cx, cy + 0.01).
                double angle = D(args, "rotation_degrees", 0) * Math.PI / 180.0;
                bool inscribed = BoolArg(args, "inscribed", true);
                // Sides must be between 3 and 128 inclusive. Anything outside that range is
                // rejected before SolidWorks is called.
                if (sides < 3 || sides > 128) return Error("sides debe estar entre 3 y 128.");
                if (radius <= 0) return Error("radius debe ser mayor que cero.");
                // The segment count is taken before creation because CreatePolygon's return value
                // is used only as a null check. The new edges are found by count difference
                // instead.
                int before = GetSketchSegments(sketch).Length;
                object polygon = model.SketchManager.CreatePolygon(cx, cy, cz, cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle), cz, sides, inscribed);
                var after = GetSketchSegments(sketch);
                // Success requires at least "sides" new segments. The loop below then treats every
                // segment from the old count to the end of the array as belonging to the polygon.
                if (polygon == null || after.Length < before + sides) return Error("SolidWorks no pudo crear el poligono completo.");
                
                var segments = new List<object>();
                for (int i = before; i < after.Length; i++) {
                    var t = TrackSketchEntity(model, after[i], "polygon_line");
                    segments.Add(new { index = i, entity_ref = t == null ? "" : t.Id });
                }
                return Ok(new { sides, radius, inscribed, segments });
            }));

            // Sets or clears the ConstructionGeometry property on each listed segment;
            // "construction" defaults to true.
            _tools.Add(UiTool("set_sketch_entities_construction", "Convierte entidades del croquis activo en geometria de construccion o geometria normal usando sus indices.", "{ \"segment_indices\": [0,1], \"construction\": true }", true, delegate(JObject args) {
                ModelDoc2 model; Sketch sketch; string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                var segments = GetSketchSegments(sketch);
                var indices = ParseIndices(args, "segment_indices", "segmentIndices");
                if (indices.Count == 0) return Error("segment_indices debe contener al menos un indice.");
                bool construction = BoolArg(args, "construction", true);
                // Indices are checked one at a time inside the loop. Segments before an
                // out-of-range index have already been changed when the error is returned. A
                // repeated index is simply set again.
                foreach (var i in indices) {
                    if (i < 0 || i >= segments.Length) return Error("Indice de segmento fuera de rango: " + i + ".");
                    SetComProperty(segments[i], "ConstructionGeometry", construction);
                }
                return Ok(new { segment_indices = indices, construction });
            }));
            // Selects the referenced entities in list order, then asks SolidWorks to add the
            // relation to the whole selection. The response reports the sketch's constrained
            // status afterwards, not a success flag from SketchAddConstraints.
            _tools.Add(UiTool("add_sketch_relation", "Aplica una relacion geometrica a segmentos o puntos del croquis activo. Usa referencias como segment:0, start:1, end:1, center:2, major:3, minor:3 o point:0.", "{ \"relation\": \"horizontal|vertical|coincident|tangent|concentric|equal|parallel|perpendicular|fixed|midpoint|collinear|coradial\", \"entities\": [\"segment:0\",\"segment:1\"] }", true, delegate(JObject args) {
                ModelDoc2 model; Sketch sketch; string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                // The "relation" key wins over "type". Names are mapped to SolidWorks relation ids
                // in English or Spanish, and an empty result means the name is unknown.
                string relation = NormalizeSketchRelation(S(args, "relation", S(args, "type", "")));
                if (string.IsNullOrWhiteSpace(relation)) return Error("Tipo de relacion no soportado.");
                var specs = ParseEntitySpecs(args["entities"], S(args, "entity_refs", ""));
                if (specs.Count == 0) return Error("entities debe contener al menos una referencia de entidad.");
                if (!SelectSketchEntitySpecs(model, sketch, specs, out error)) return Error(error);
                model.SketchAddConstraints(relation);
                model.ClearSelection2(true);
                int status = sketch.GetConstrainedStatus();
                return Ok(new { relation, entities = specs, constrained_status = SketchStatusName(status) });
            }));
            // Creates a dimension on the selected entities and then drives it to the requested
            // value. Creating first and setting afterwards means the value does not depend on what
            // SolidWorks measured at creation time.
            _tools.Add(UiTool("add_sketch_dimension", "Crea una cota conductora en las entidades indicadas del croquis activo. value usa metros; para angulos usa value_degrees.", "{ \"dimension_type\": \"length|horizontal|vertical|diameter|radius|angle\", \"entities\": [\"segment:0\"], \"value\": 0.02, \"value_degrees\": 45, \"positionX\": 0.03, \"positionY\": 0.02 }", true, delegate(JObject args) {
                ModelDoc2 model; Sketch sketch; string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                // The "dimension_type" key wins over "type", and the default is "length". Only
                // diameter, radius/radial, horizontal and vertical get their own API call below.
                // Every other type, including length and angle, goes to AddDimension2.
                string type = (S(args, "dimension_type", S(args, "type", "length")) ?? "length").Trim().ToLowerInvariant();
                bool isAngle = type == "angle" || type == "angular";
                // For angles, value_degrees is used, falling back to value, and the result is
                // converted to radians. Example: 45 becomes about 0.7854. Lengths go through
                // LengthArg.
                double value = isAngle ? D(args, "value_degrees", D(args, "value", 0)) * Math.PI / 180.0 : LengthArg(args, "value", 0);
                if (value <= 0) return Error(isAngle ? "value_degrees debe ser mayor que cero." : "value debe ser mayor que cero.");
                var specs = ParseEntitySpecs(args["entities"], S(args, "entity_refs", ""));
                if (specs.Count == 0) return Error("entities debe contener las entidades que definen la cota.");
                if (!SelectSketchEntitySpecs(model, sketch, specs, out error)) return Error(error);
                // The dimension text is placed at the given position. When no position is given,
                // it defaults to (0.02, 0.02, 0).
                double x = D(args, "positionX", D(args, "x", 0.02)), y = D(args, "positionY", D(args, "y", 0.02)), z = D(args, "positionZ", D(args, "z", 0));
                DisplayDimension display = null;
                SldWorks app = Sw();
                const int displayDimensionAfterTool = 10;
                bool previousDisplayDimension = false;
                bool displayDimensionChanged = false;
                // User preference toggle 10 is read, switched off for the creation call and then
                // put back in the finally block. displayDimensionChanged ensures the old value is
                // restored only if it was actually read. A failure while restoring is swallowed so
                // that it cannot replace the result.
                try {
                    previousDisplayDimension = app.GetUserPreferenceToggle(displayDimensionAfterTool);
                    displayDimensionChanged = true;
                    app.SetUserPreferenceToggle(displayDimensionAfterTool, false);
                    if (type == "diameter") display = model.AddDiameterDimension2(x, y, z) as DisplayDimension;
                    else if (type == "radius" || type == "radial") display = model.AddRadialDimension2(x, y, z) as DisplayDimension;
                    else if (type == "horizontal") display = model.AddHorizontalDimension2(x, y, z) as DisplayDimension;
                    else if (type == "vertical") display = model.AddVerticalDimension2(x, y, z) as DisplayDimension;
                    else display = model.AddDimension2(x, y, z) as DisplayDimension;
                } finally {
                    if (displayDimensionChanged) {
                        try { app.SetUserPreferenceToggle(displayDimensionAfterTool, previousDisplayDimension); } catch { }
                    }
                }
                // The selection is cleared whether or not creation worked, so the entities
                // selected for this call do not stay selected.
                model.ClearSelection2(true);
                if (display == null) return Error("SolidWorks no pudo crear la cota para las entidades seleccionadas.");
                Dimension dimension = display.GetDimension2(0);
                if (dimension == null) return Error("No se pudo acceder a la dimension creada.");
                // SetSystemValue3 takes the value in system units: metres, or radians for angles.
                // A negative return is treated as rejection.
                int setResult = dimension.SetSystemValue3(value, 1, null);
                if (setResult < 0) return Error("SolidWorks rechazo el valor de la cota.");
                string rebuildError;
                // After rebuilding, the sketch is reopened if the rebuild closed it, so later
                // sketch tools still find an active sketch.
                if (!RebuildAndRestoreActiveSketch(model, out rebuildError)) return Error(rebuildError);
                string dimensionName = dimension.GetNameForSelection();
                string referenceType = type;
                double dimensionValue = value;
                double? dimensionValueDegrees = isAngle ? (double?)(value * 180.0 / Math.PI) : null;
                return Ok(new { dimension_name = dimensionName, dimension_type = referenceType, value = dimensionValue, value_degrees = dimensionValueDegrees, entities = specs });
            }));
            // Changes an existing dimension found by its full SolidWorks name, rebuilds, and
            // checks that the rebuilt value matches. On any failure after the value was written,
            // it tries to restore the old value.
            _tools.Add(UiTool("set_named_dimension", "Modifica una cota conductora por su nombre exacto de SolidWorks y verifica el valor reconstruido. Usa value en metros o value_degrees para cotas angulares.", "{ \"dimension_name\": \"D1@Croquis1\", \"value\": 0.025, \"value_degrees\": 45 }", true, delegate(JObject args) {
                ModelDoc2 model; string error;
                if (!TryGetActivePart(out model, out error)) return Error(error);
                string name = S(args, "dimension_name", S(args, "name", ""));
                if (string.IsNullOrWhiteSpace(name)) return Error("dimension_name es obligatorio.");
                Dimension dimension;
                // The name is trimmed before lookup. model.Parameter either returns an object that
                // is not a Dimension or throws; both cases end in an error.
                try { dimension = model.Parameter(name.Trim()) as Dimension; }
                catch (Exception ex) { return Error("No se pudo resolver la cota '" + name + "': " + ex.Message); }
                if (dimension == null) return Error("No existe una cota conductora con el nombre exacto '" + name + "'.");
                // The value is treated as an angle whenever the value_degrees key is present, even
                // if value is also supplied.
                bool isAngle = args["value_degrees"] != null;
                double value = isAngle ? D(args, "value_degrees", 0) * Math.PI / 180.0 : LengthArg(args, "value", 0);
                if (value <= 0) return Error(isAngle ? "value_degrees debe ser mayor que cero." : "value debe ser mayor que cero.");
                double previous;
                // The current system value is captured before writing, so that
                // RestoreDimensionValue has something to roll back to.
                try { previous = dimension.SystemValue; }
                catch (Exception ex) { return Error("No se pudo leer el valor actual de la cota: " + ex.Message); }
                int setResult = dimension.SetSystemValue3(value, 1, null);
                if (setResult < 0) return Error("SolidWorks rechazo el nuevo valor de la cota.");
                // A failed rebuild triggers restoration of the previous value. The error message
                // reports whether that restoration itself succeeded.
                if (!model.EditRebuild3()) {
                    bool restored = RestoreDimensionValue(model, dimension, previous);
                    return Error("La pieza no se reconstruyo despues de modificar la cota." + (restored ? " Se restauro el valor anterior." : " No se pudo restaurar el valor anterior."));
                }
                double actual;
                try { actual = dimension.SystemValue; }
                catch (Exception ex) {
                    bool restored = RestoreDimensionValue(model, dimension, previous);
                    return Error("No se pudo verificar el valor reconstruido de la cota: " + ex.Message + (restored ? " Se restauro el valor anterior." : " No se pudo restaurar el valor anterior."));
                }
                // The tolerance is relative to the value, with a floor of 1e-9. Example: for
                // 0.025, 0.025 × 1e-8 = 2.5e-10, so the floor of 1e-9 applies. For 1000 the
                // tolerance becomes 1e-5.
                double tolerance = Math.Max(1e-9, Math.Abs(value) * 1e-8);
                if (Math.Abs(actual - value) > tolerance) {
                    bool restored = RestoreDimensionValue(model, dimension, previous);
                    return Error("SolidWorks no conservo el valor solicitado para la cota." + (restored ? " Se restauro el valor anterior." : " No se pudo restaurar el valor anterior."));
                }
                string updatedName = name.Trim();
                double updatedPrevious = previous;
                double updatedActual = actual;
                double? updatedActualDegrees = isAngle ? (double?)(actual * 180.0 / Math.PI) : null;
                return Ok(new { dimension_name = updatedName, previous_value = updatedPrevious, value = updatedActual, value_degrees = updatedActualDegrees, rebuilt = true });
            }));
            // Lets SolidWorks add the relations and dimensions needed to fully define the open
            // sketch. Optionally it fixes whatever is still free, and it succeeds only if the
            // final status is fully defined.
            _tools.Add(UiTool("fully_define_active_sketch", "Define completamente el croquis activo usando relaciones y cotas calculadas por SolidWorks. No debe usarse sobre un croquis ya sobredefinido.", "{ \"add_relations\": true, \"add_dimensions\": true, \"fix_remaining\": false }", true, delegate(JObject args) {
                ModelDoc2 model; Sketch sketch; string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                int before = sketch.GetConstrainedStatus();
                // Status codes follow SketchStatusName. An over-defined (4) or unsolvable (5)
                // sketch is refused. An already fully defined sketch (3) returns success without
                // calling FullyDefineSketch.
                if (before == 4 || before == 5) return Error("El croquis esta sobredefinido o no tiene solucion. Usa diagnose_active_sketch antes de definirlo.");
                if (before == 3) return Ok(new { api_result = 0, before = SketchStatusName(before), after = SketchStatusName(before), defined = true, fix_applied = false, already_defined = true });
                bool addRelations = BoolArg(args, "add_relations", true);
                bool addDimensions = BoolArg(args, "add_dimensions", true);
                // The numeric arguments are passed to FullyDefineSketch as they stand. Its return
                // value is only echoed back as api_result and does not decide success.
                int result = model.SketchManager.FullyDefineSketch(true, addRelations, 1023, addDimensions, 1, null, 1, null, -1, 1);
                string rebuildError;
                if (!RebuildAndRestoreActiveSketch(model, out rebuildError)) return Error(rebuildError);
                int status = sketch.GetConstrainedStatus();
                bool fixApplied = false;
                // ConstrainAll runs only when the sketch is still under defined (2) and
                // fix_remaining is true. A second rebuild-and-restore follows so that the status
                // is read from the updated sketch.
                if (status == 2 && BoolArg(args, "fix_remaining", false)) {
                    sketch.ConstrainAll();
                    if (!RebuildAndRestoreActiveSketch(model, out rebuildError)) return Error(rebuildError);
                    status = sketch.GetConstrainedStatus();
                    fixApplied = true;
                }
                if (status != 3) return Error("SolidWorks no logro definir completamente el croquis. Estado final: " + SketchStatusName(status) + ".");
                return Ok(new { api_result = result, before = SketchStatusName(before), after = SketchStatusName(status), defined = true, fix_applied = fixApplied });
            }));
            // A read-only audit of the open sketch, except that TrackSketchEntity may register
            // each segment with the identity store. It reports each segment's index, kind,
            // construction flag, relation count, status and native id.
            _tools.Add(UiTool("diagnose_active_sketch", "Audita el croquis activo: estado de restriccion, segmentos, relaciones, geometria de construccion e identificadores persistentes. Usala antes de modificar o cerrar un croquis complejo.", "{}", false, delegate(JObject args) {
                ModelDoc2 model; Sketch sketch; string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                var segments = GetSketchSegments(sketch);
                var summaries = new List<object>();
                for (int i = 0; i < segments.Length; i++) {
                    object segment = segments[i];
                    var tracked = TrackSketchEntity(model, segment, SegmentKind(segment));
                    summaries.Add(new {
                        index = i,
                        entity_ref = tracked == null ? "" : tracked.Id,
                        kind = SegmentKind(segment),
                        construction = GetComBooleanProperty(segment, "ConstructionGeometry"),
                        relations_count = InvokeComInt(segment, "GetRelationsCount"),
                        status = InvokeComInt(segment, "Status"),
                        native_id = SketchEntityNativeId(segment)
                    });
                }
                int constrained = sketch.GetConstrainedStatus();
                return Ok(new { constrained_status = SketchStatusName(constrained), fully_defined = constrained == 3, over_defined = constrained == 4, segment_count = segments.Length, point_count = GetSketchPoints(sketch).Length, segments = summaries });
            }));
            // Trims at a point in sketch coordinates using the chosen mode. Any mode string other
            // than corner, outside or inside falls back to closest.
            _tools.Add(UiTool("trim_sketch_entity", "Recorta la entidad de croquis mas cercana a un punto indicado.", "{ \"x\": 0.01, \"y\": 0, \"z\": 0, \"mode\": \"closest|corner|outside|inside\" }", true, delegate(JObject args) {
                ModelDoc2 model; Sketch sketch; string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                string mode = (S(args, "mode", "closest") ?? "closest").Trim().ToLowerInvariant();
                int option = mode == "corner" ? (int)swSketchTrimChoice_e.swSketchTrimCorner : mode == "outside" ? (int)swSketchTrimChoice_e.swSketchTrimOutside : mode == "inside" ? (int)swSketchTrimChoice_e.swSketchTrimInside : (int)swSketchTrimChoice_e.swSketchTrimClosest;
                int before = GetSketchSegments(sketch).Length;
                bool ok = model.SketchManager.SketchTrim(option, D(args, "x", 0), D(args, "y", 0), D(args, "z", 0));
                int after = GetSketchSegments(sketch).Length;
                // Success depends only on SketchTrim's boolean result. The before and after
                // segment counts are reported but not compared.
                return ok ? Ok(new { mode, before, after }) : Error("SolidWorks no pudo recortar una entidad en el punto indicado.");
            }));
            // Offsets the segments listed by index by a positive distance. reverse defaults to
            // false and cap_ends to true.
            _tools.Add(UiTool("offset_sketch_entities", "Crea un offset de entidades seleccionadas por indice en el croquis activo.", "{ \"segment_indices\": [0,1,2,3], \"distance\": 0.002, \"reverse\": false, \"cap_ends\": true }", true, delegate(JObject args) {
                ModelDoc2 model; Sketch sketch; string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                var indices = ParseIndices(args, "segment_indices", "segmentIndices");
                if (indices.Count == 0) return Error("segment_indices debe contener las entidades a desplazar.");
                double distance = LengthArg(args, "distance", 0);
                if (distance <= 0) return Error("distance debe ser mayor que cero.");
                // The segments must be selected before the call because SketchOffsetEntities2
                // works on the current selection.
                if (!SelectSketchSegmentIndices(model, sketch, indices, out error)) return Error(error);
                int before = GetSketchSegments(sketch).Length;
                bool ok = model.SketchOffsetEntities2(distance, BoolArg(args, "reverse", false), BoolArg(args, "cap_ends", true));
                model.ClearSelection2(true);
                int after = GetSketchSegments(sketch).Length;
                // Success needs both the API's true result and at least one new segment.
                // created_count is the difference in segment counts.
                return ok && after > before ? Ok(new { distance, source_indices = indices, created_count = after - before }) : Error("SolidWorks no creo geometria de offset verificable.");
            }));
            // Mirrors the listed segments about the segment at mirror_line_index. That segment is
            // made construction geometry before mirroring.
            _tools.Add(UiTool("mirror_sketch_entities", "Refleja entidades del croquis activo respecto a una linea central indicada por indice.", "{ \"mirror_line_index\": 0, \"segment_indices\": [1,2,3] }", true, delegate(JObject args) {
                ModelDoc2 model; Sketch sketch; string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                int mirror = IntArg(args, "mirror_line_index", -1);
                var indices = ParseIndices(args, "segment_indices", "segmentIndices");
                var segments = GetSketchSegments(sketch);
                if (mirror < 0 || mirror >= segments.Length) return Error("mirror_line_index esta fuera de rango.");
                if (indices.Count == 0) return Error("segment_indices debe contener las entidades que se reflejaran.");
                // The mirror line is selected first with append false, which replaces any
                // selection. The listed segments are then appended, and an index equal to the
                // mirror line is skipped.
                SetComProperty(segments[mirror], "ConstructionGeometry", true);
                model.ClearSelection2(true);
                if (!SelectComObject(segments[mirror], false)) return Error("No se pudo seleccionar la linea de simetria.");
                foreach (var i in indices) {
                    if (i < 0 || i >= segments.Length) return Error("Indice de segmento fuera de rango: " + i + ".");
                    if (i == mirror) continue;
                    if (!SelectComObject(segments[i], true)) return Error("No se pudo seleccionar el segmento " + i + ".");
                }
                // The before count comes from the snapshot taken above. New segments are detected
                // by comparing it with a fresh count after SketchMirror.
                int before = segments.Length;
                model.SketchMirror();
                model.ClearSelection2(true);
                int after = GetSketchSegments(sketch).Length;
                return after > before ? Ok(new { mirror_line_index = mirror, source_indices = indices, created_count = after - before }) : Error("La operacion de simetria no creo entidades nuevas.");
            }));

            // Starts a new 3D sketch. It requires the active document to be a part with no sketch
            // already open.
            _tools.Add(UiTool("create_3d_sketch", "Abre un croquis 3D nuevo para crear trayectorias y geometria espacial.", "{}", true,
            delegate(JObject args) {
                ModelDoc2 model = Sw().ActiveDoc as ModelDoc2;
                // GetType here is the ModelDoc2 method returning the document type, which is
                // compared with swDocPART. It is not the .NET Object.GetType.
                if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocPART) return Error("Se necesita una pieza activa para crear un croquis 3D.");
                if (model.GetActiveSketch2() != null) return Error("Ya existe un croquis activo. Sal de el antes de crear el croquis 3D.");
                // Insert3DSketch is used both to open a 3D sketch here and to leave it in
                // exit_3d_sketch. Whether a sketch is actually open afterwards is checked with
                // GetActiveSketch2.
                model.SketchManager.Insert3DSketch(true);
                return model.GetActiveSketch2() != null ? Ok(new { active = true, mode = "3D" }) : Error("SolidWorks no abrio el croquis 3D.");
            }));

            _tools.Add(UiTool("exit_3d_sketch", "Cierra el croquis 3D activo y conserva su geometria.", "{}", true,
            delegate(JObject args) {
                ModelDoc2 model = Sw().ActiveDoc as ModelDoc2;
                if (model == null) return Error("No hay documento activo.");
                // With no open sketch, the tool returns success with active false and leaves the
                // document unchanged.
                if (model.GetActiveSketch2() == null) return Ok(new { active = false, message = "No habia croquis activo." });
                model.SketchManager.Insert3DSketch(true);
                // RememberSketch is called after leaving the sketch. The response then reports
                // _lastSketchName and whether any sketch is still active.
                RememberSketch(model);
                return Ok(new { closed = model.GetActiveSketch2() == null, last_sketch_name = _lastSketchName });
            }));

            // Converts model edges, curves or entities that the user has already selected into
            // sketch geometry. Nothing is selected by this tool.
            _tools.Add(UiTool("project_selected_entities_to_sketch", "Proyecta en el croquis activo las aristas, curvas o entidades de modelo que ya esten seleccionadas.", "{}", true,
            delegate(JObject args) {
                ModelDoc2 model; Sketch sketch; string error;
                if (!TryGetActiveSketch(out model, out sketch, out error)) return Error(error);
                SelectionMgr selection = model.SelectionManager as SelectionMgr;
                // The -1 mark argument counts all selected objects. A missing selection manager
                // counts as zero selections.
                int selectedBefore = selection == null ? 0 : selection.GetSelectedObjectCount2(-1);
                if (selectedBefore == 0) return Error("Selecciona primero las aristas o entidades que deseas proyectar.");
                int before = GetSketchSegments(sketch).Length;
                model.SketchManager.ConvertEntities();
                int after = GetSketchSegments(sketch).Length;
                return after > before ? Ok(new { selected_before = selectedBefore, created_count = after - before }) : Error("ConvertEntities no creo geometria proyectada.");
            }));
        }
        /// <summary>
        /// Sets all three out values on every path. On success, error is an empty string and both
        /// model and sketch are non-null.
        /// </summary>
        private bool TryGetActiveSketch(out ModelDoc2 model, out Sketch sketch, out string error) {
            model = Sw().ActiveDoc as ModelDoc2;
            sketch = model == null ? null : model.GetActiveSketch2() as Sketch;
            if (model == null) { error = "No hay documento activo."; return false; }
            if (sketch == null) { error = "No hay croquis activo."; return false; }
            error = "";
            return true;
        }
    
        // ── Sketch entity helpers ────────────────────────────────────────
        private static object[] GetSketchSegments(Sketch sketch)
        {
            // A null sketch, a result that is not an object array, or a COM exception all give an
            // empty array. Callers can therefore take Length and index the result without a null
            // check.
            try { return sketch?.GetSketchSegments() as object[] ?? new object[0]; }
            catch { return new object[0]; }
        }

        private static object[] GetSketchPoints(Sketch sketch)
        {
            // Behaves like GetSketchSegments, but for sketch points. Positions in this array are
            // what "point:N" entity references refer to.
            try { return sketch?.GetSketchPoints2() as object[] ?? new object[0]; }
            catch { return new object[0]; }
        }

        /// <summary>Position of a segment in the sketch's segment list, or -1.</summary>
        private static int GetSketchSegmentIndex(Sketch sketch, object segment) => Array.IndexOf(GetSketchSegments(sketch), segment);

        /// <summary>
        /// Returns null for a null model or segment, or when the identity store throws. Callers
        /// turn that null into an empty entity_ref.
        /// </summary>
        private CadEntityRef TrackSketchEntity(ModelDoc2 model, object segment, string kind)
        {
            if (model == null || segment == null) return null;
            try { return _identityStore.Track(model, segment, "sketch_segment", kind, kind); }
            catch { return null; }
        }

        /// <summary>
        /// Straight-line distance between two 3D points. Example: (0,0,0) to (0.02,0,0) gives 0.02.
        /// </summary>
        private static double Distance3(double x1, double y1, double z1, double x2, double y2, double z2) =>
            Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1) + (z2 - z1) * (z2 - z1));

        /// <summary>
        /// Points as a JSON array of [x, y] / [x, y, z] arrays or {x, y, z} objects, or else as text
        /// "x,y[,z];x,y[,z]". Coordinates are in metres; a missing Z is 0.
        /// </summary>
        private static List<double[]> ParseSketchPoints(JToken points, string coordinates)
        {
            // If points is a JSON array, only that array is used and the text is ignored, even if
            // the array yields no points.
            var result = new List<double[]>();
            if (points is JArray array)
            {
                foreach (JToken item in array)
                {
                    // Array items with fewer than two numbers, and objects lacking x or y, are
                    // skipped silently rather than reported.
                    if (item is JArray xyz && xyz.Count >= 2)
                        result.Add(new[] { xyz[0].Value<double>(), xyz[1].Value<double>(), xyz.Count > 2 ? xyz[2].Value<double>() : 0.0 });
                    else if (item is JObject p && p["x"] != null && p["y"] != null)
                        result.Add(new[] { p["x"].Value<double>(), p["y"].Value<double>(), p["z"]?.Value<double>() ?? 0.0 });
                }
                return result;
            }
            // In the text form, points are separated by ';' or '|'. Example: "0,0;0.02,0,0.01"
            // gives (0,0,0) and (0.02,0,0.01).
            foreach (string pair in (coordinates ?? "").Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var values = new List<double>();
                foreach (string part in pair.Split(','))
                    if (double.TryParse(part.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)) values.Add(v);
                if (values.Count >= 2) result.Add(new[] { values[0], values[1], values.Count > 2 ? values[2] : 0.0 });
            }
            return result;
        }

        /// <summary>Integer indices from the first of the given keys present: a JSON array or text "0,1,2".</summary>
        private static List<int> ParseIndices(JObject args, params string[] keys)
        {
            // Keys are tried in order, and the loop stops at the first key that is present and not
            // null, even if none of its entries parse. Duplicates and negative numbers are kept
            // for the caller to check.
            var result = new List<int>();
            foreach (string key in keys)
            {
                JToken token = args?[key];
                if (token == null || token.Type == JTokenType.Null) continue;
                // Array elements are turned into text and parsed as integers, so an element such
                // as 1.5 is skipped. The text form accepts comma, semicolon or space as
                // separators.
                IEnumerable<string> items = token is JArray array ? (IEnumerable<string>)array.Select(t => t.ToString()) : token.ToString().Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in items)
                    if (int.TryParse(item.Trim(), out int index)) result.Add(index);
                break;
            }
            return result;
        }

        /// <summary>The SolidWorks relation id (for SketchAddConstraints) of a relation name in English or Spanish; empty when unknown.</summary>
        private static string NormalizeSketchRelation(string relation)
        {
            // Matching ignores case and surrounding spaces. Spanish synonyms include the spaced
            // "punto medio" and "concéntrico" written both with and without its accent.
            switch ((relation ?? "").Trim().ToLowerInvariant())
            {
                case "horizontal": return "sgHORIZONTAL2D";
                case "vertical": return "sgVERTICAL2D";
                case "coincident": case "coincidente": return "sgCOINCIDENT";
                case "tangent": case "tangente": return "sgTANGENT";
                case "concentric": case "concentrico": case "concéntrico": return "sgCONCENTRIC";
                case "equal": case "igual": return "sgSAMELENGTH";
                case "parallel": case "paralelo": return "sgPARALLEL";
                case "perpendicular": return "sgPERPENDICULAR";
                case "fixed": case "fijo": return "sgFIXED";
                case "midpoint": case "punto medio": return "sgATMIDDLE";
                case "collinear": case "colineal": return "sgCOLINEAR";
                case "coradial": return "sgCORADIAL";
                default: return "";
            }
        }

        /// <summary>Entity references ("segment:0", "start:1", "point:2", ...) from a JSON array or comma-separated text.</summary>
        private static List<string> ParseEntitySpecs(JToken entities, string refs)
        {
            // A non-array "entities" value is used as text. The "entity_refs" text is only used
            // when entities is null.
            IEnumerable<string> items = entities is JArray array
                ? array.Select(t => t.ToString())
                : (entities?.ToString() ?? refs ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Entries are lowercased, and any entry without a colon is dropped here rather than
            // reported as invalid.
            return items.Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Contains(":")).ToList();
        }

        /// <summary>Selects each referenced entity: a segment, one of its points (start, end, center, major, minor) or a sketch point.</summary>
        private static bool SelectSketchEntitySpecs(ModelDoc2 model, Sketch sketch, List<string> specs, out string error)
        {
            var segments = GetSketchSegments(sketch);
            var points = GetSketchPoints(sketch);
            // The selection is cleared first. Then the first entity is selected with append false
            // and each later one with append true, so only the listed entities end up selected, in
            // list order.
            model.ClearSelection2(true);
            for (int n = 0; n < specs.Count; n++)
            {
                string[] parts = specs[n].Split(':');
                // A reference must have exactly one colon and an integer after it. Example:
                // "end:1" splits into "end" and 1.
                if (parts.Length != 2 || !int.TryParse(parts[1], out int index)) { error = "Referencia de entidad no valida: " + specs[n] + "."; return false; }
                object target;
                if (parts[0] == "point") target = index >= 0 && index < points.Length ? points[index] : null;
                else
                {
                    object segment = index >= 0 && index < segments.Length ? segments[index] : null;
                    // Prefixes start, end, center, major and minor name the point-getter called on
                    // segment N. Any other prefix, such as "segment", selects segment N itself.
                    // Example: "end:1" selects whatever GetEndPoint2 returns for segments[1].
                    string member = parts[0] == "start" ? "GetStartPoint2" : parts[0] == "end" ? "GetEndPoint2" : parts[0] == "center" ? "GetCenterPoint2"
                        : parts[0] == "major" ? "GetMajorPoint2" : parts[0] == "minor" ? "GetMinorPoint2" : null;
                    target = segment;
                    if (member != null && segment != null) target = TryInvokeCom(segment, member, null, out object point) ? point : null;
                }
                // Returning early on a bad reference leaves earlier entities selected. Callers
                // only clear the selection on their own success paths.
                if (target == null) { error = "No existe la entidad " + specs[n] + " en el croquis activo."; return false; }
                if (!SelectComObject(target, n > 0)) { error = "No se pudo seleccionar " + specs[n] + "."; return false; }
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Clears the selection and selects the given segments in order, replacing on the first and
        /// appending on the rest. It stops with an error at the first out-of-range index or
        /// selection failure.
        /// </summary>
        private static bool SelectSketchSegmentIndices(ModelDoc2 model, Sketch sketch, List<int> indices, out string error)
        {
            var segments = GetSketchSegments(sketch);
            model.ClearSelection2(true);
            for (int n = 0; n < indices.Count; n++)
            {
                int i = indices[n];
                if (i < 0 || i >= segments.Length) { error = "Indice de segmento fuera de rango: " + i + "."; return false; }
                if (!SelectComObject(segments[i], n > 0)) { error = "No se pudo seleccionar el segmento " + i + "."; return false; }
            }
            error = "";
            return true;
        }

        /// <summary>Name of a sketch's constrained status: 2 under, 3 fully, 4 over defined.</summary>
        private static string SketchStatusName(int status)
        {
            // Codes outside 2 through 7 all map to "unknown".
            switch (status)
            {
                case 2: return "under_defined";
                case 3: return "fully_defined";
                case 4: return "over_defined";
                case 5: return "no_solution";
                case 6: return "invalid_solution";
                case 7: return "autosolve_off";
                default: return "unknown";
            }
        }

        private static string SegmentKind(object segment)
        {
            // The SketchLine and SketchArc casts are tried before the late-bound GetType call.
            // Because of that, a full circle is reported as "circle" rather than "arc".
            if (segment is SketchLine) return "line";
            if (segment is SketchArc arc) return arc.IsCircle() != 0 ? "circle" : "arc";
            // The late-bound GetType result is mapped as 0 line, 1 arc, 2 ellipse, 3 spline, 4
            // text and 5 parabola. Any other number, or a failed call, gives "segment".
            if (TryInvokeCom(segment, "GetType", null, out object type) && type is int kind)
                return kind == 0 ? "line" : kind == 1 ? "arc" : kind == 2 ? "ellipse" : kind == 3 ? "spline" : kind == 4 ? "text" : kind == 5 ? "parabola" : "segment";
            return "segment";
        }

        /// <summary>
        /// The int[] from GetID is joined with '-'. Example: [3, 7] becomes "3-7". Any other
        /// result, or a failed call, gives an empty string.
        /// </summary>
        private static string SketchEntityNativeId(object segment) =>
            TryInvokeCom(segment, "GetID", null, out object id) && id is int[] parts ? string.Join("-", parts) : "";

        /// <summary>
        /// Whether the property was actually set is not reported to the caller.
        /// </summary>
        private static void SetComProperty(object target, string property, object value) => TrySetComProperty(target, property, value);

        private static bool GetComBooleanProperty(object target, string property)
        {
            if (target == null) return false;
            // Reads the property through late-bound reflection. A null target, a missing property
            // or a conversion failure all give false, which cannot be told apart from a genuine
            // false.
            try { return Convert.ToBoolean(target.GetType().InvokeMember(property, System.Reflection.BindingFlags.GetProperty, null, target, new object[0])); }
            catch { return false; }
        }

        /// <summary>An integer from a method or, failing that, a property of the same name; -1 when neither answers.</summary>
        private static int InvokeComInt(object target, string member)
        {
            // The method form is tried first. If it answers but its result cannot be converted to
            // int, the property form is tried instead.
            if (TryInvokeCom(target, member, null, out object result)) { try { return Convert.ToInt32(result); } catch { } }
            try { return Convert.ToInt32(target.GetType().InvokeMember(member, System.Reflection.BindingFlags.GetProperty, null, target, new object[0])); }
            catch { return -1; }
        }

        /// <summary>Rebuilds the model and, if the rebuild closed the sketch being edited, opens it again.</summary>
        private static bool RebuildAndRestoreActiveSketch(ModelDoc2 model, out string error)
        {
            // The sketch name is read before rebuilding because the rebuild can close the sketch.
            // The name is needed afterwards to reopen it.
            error = "";
            Feature active = model.GetActiveSketch2() as Feature;
            string name = active?.Name;
            model.EditRebuild3();
            // The boolean from EditRebuild3 is not checked. If nothing was open, or the active
            // sketch was not a Feature so no name was found, or the sketch is still open after the
            // rebuild, the method reports success.
            if (name == null || model.GetActiveSketch2() != null) return true;
            // Reopens the sketch by selecting its feature by name and calling EditSketch. The
            // selection is then cleared so that it does not leak into the next tool.
            if (!model.Extension.SelectByID2(name, "SKETCH", 0, 0, 0, false, 0, null, 0)) { error = "No se pudo volver a seleccionar el croquis " + name + "."; return false; }
            model.EditSketch();
            model.ClearSelection2(true);
            if (model.GetActiveSketch2() != null) return true;
            error = "No se pudo reabrir el croquis " + name + " tras reconstruir.";
            return false;
        }

        /// <summary>Puts a dimension back to its previous value and rebuilds.</summary>
        private static bool RestoreDimensionValue(ModelDoc2 model, Dimension dimension, double previous)
        {
            // Writes the saved value back, rebuilds, and counts the restore as successful only if
            // the read-back is within an absolute 1e-9. Any exception counts as failure.
            try
            {
                dimension.SetSystemValue3(previous, 1, null);
                model.EditRebuild3();
                return Math.Abs(dimension.SystemValue - previous) < 1e-9;
            }
            catch { return false; }
        }

        /// <summary>Selects an entity late-bound: Select4(append, null), then Select2(append, 0), then Select(append, 0).</summary>
        private static bool SelectComObject(object entity, bool append)
        {
            if (entity == null) return false;
            object result;
            // The fallbacks are chained with || on TryInvokeCom itself. The first overload that
            // can be invoked decides the result, and its return must be a boolean true. If Select4
            // runs but returns false, Select2 and Select are not tried.
            if (TryInvokeCom(entity, "Select4", new object[] { append, null }, out result)
                || TryInvokeCom(entity, "Select2", new object[] { append, 0 }, out result)
                || TryInvokeCom(entity, "Select", new object[] { append, 0 }, out result))
                return result is bool selected && selected;
            return false;
        }
    }
}
