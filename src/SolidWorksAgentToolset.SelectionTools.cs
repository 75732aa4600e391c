/*
 * Exposes tools that let an agent inspect and select the bodies, faces and edges of the active
 * part document. Every tool first requires an active part, builds descriptor lists from the model,
 * and picks either by an explicit index or by geometric criteria. It then selects the picked
 * entities through SolidWorks, registers each one with the shared _identityStore, and returns an
 * Ok or Error result. The sheet metal rim handler works in stages. It resolves a reference plane,
 * either from a selected face or automatically. It then gathers linear outer-loop edges of the
 * faces coplanar with that plane, keeps the inner or outer boundary, and selects those edges only
 * if they cover enough of the body and connect well enough.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Adds each tool to _tools in this order. The last tool passes the named method
        /// SelectSheetMetalRimEdges instead of an inline delegate.
        /// </summary>
        private void RegisterProfessionalSelectionTools()
        {
            // Only reads the model and selects nothing, so BodyResult is given append false and
            // mark 0.
            _tools.Add(UiTool("inspect_part_bodies",
                "Inspecciona todos los cuerpos solidos y de superficie. Devuelve identidad persistente, tipo, volumen, area, caras, caja, centro y dimensiones para razonar sin selecciones ambiguas.",
                "{}", false, delegate(JObject args)
                {
                    ModelDoc2 model; string error;
                    // Each tool stops here with the error text from TryGetActivePart when no
                    // active part is available.
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    List<BodyDescriptor> bodies = DescribePartBodies(model);
                    List<object> result = new List<object>();
                    foreach (BodyDescriptor body in bodies)
                    {
                        // Each body is tracked during inspection so its persistent id can be
                        // reported alongside the geometric data.
                        CadEntityRef reference = _identityStore.Track(model, body.Body, "body", body.Name, body.BodyKind);
                        result.Add(BodyResult(body, reference, false, 0));
                    }
                    // solid_count and surface_count match BodyKind exactly. Bodies of any other
                    // kind appear only in body_count.
                    return Ok(new {
                        body_count = result.Count,
                        solid_count = bodies.Count(body => body.BodyKind == "solid"),
                        surface_count = bodies.Count(body => body.BodyKind == "surface"),
                        bodies = result
                    });
                }));

            _tools.Add(UiTool("select_part_body",
                "Selecciona un cuerpo por indice o por criterios geometricos. Puede elegir el mayor, menor o el cuerpo extremo en X, Y o Z y asignar la marca de seleccion requerida por otra operacion.",
                "{ \"index\": -1, \"body_kind\": \"solid|surface|any\", \"strategy\": \"largest|smallest|extreme\", \"measure\": \"volume|area|size\", \"axis\": \"x|y|z\", \"side\": \"max|min\", \"append\": false, \"mark\": 0 }", false, delegate(JObject args)
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    List<BodyDescriptor> bodies = DescribePartBodies(model);
                    // The default of -1 sends the request to the criteria path. A non-negative
                    // index is matched against each descriptor's Index, not its position in the
                    // list. For example, index 2 with no descriptor whose Index is 2 gives the "no
                    // body" error.
                    int requestedIndex = IntArg(args, "index", -1);
                    BodyDescriptor selected = requestedIndex >= 0
                        ? bodies.FirstOrDefault(body => body.Index == requestedIndex)
                        : SelectBodyByCriteria(bodies, args);
                    if (selected == null) return Error("No existe un cuerpo que cumpla los criterios indicados.");
                    bool append = BoolArg(args, "append", false);
                    // A negative mark is clamped to 0, so a mark of -3 selects with mark 0.
                    int mark = Math.Max(0, IntArg(args, "mark", 0));
                    // The body is tracked only after SolidWorks accepts the selection, so a failed
                    // selection registers nothing.
                    if (!((IBody2)selected.Body).Select(append, mark)) return Error("SolidWorks no pudo seleccionar el cuerpo elegido.");
                    CadEntityRef reference = _identityStore.Track(model, selected.Body, "body", selected.Name, selected.BodyKind);
                    return Ok(BodyResult(selected, reference, append, mark));
                }));

            _tools.Add(UiTool("inspect_part_faces",
                "Inspecciona las caras de todos los cuerpos solidos o de un body_index concreto y devuelve indice estable para la sesion, cuerpo propietario, tipo geometrico, area, centro de caja, origen y normal de cada cara plana e identificador persistente. Usa normal y origen para razonar la orientacion real; no supongas que Z siempre es vertical.",
                "{ \"body_index\": -1 }", false, delegate(JObject args)
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    // A negative body_index, including the default, keeps the faces of all bodies.
                    int bodyIndex = IntArg(args, "body_index", -1);
                    List<FaceDescriptor> faces = DescribePartFaces(model)
                        .Where(face => bodyIndex < 0 || face.BodyIndex == bodyIndex)
                        .ToList();
                    List<object> result = new List<object>();
                    foreach (FaceDescriptor face in faces)
                    {
                        // The tracking name combines "face:" with the face's global index, so the
                        // same face is tracked under the same name in the inspect and select
                        // tools.
                        CadEntityRef reference = _identityStore.Track(model, face.Face, "face", "face:" + face.Index, face.Kind);
                        result.Add(new {
                            index = face.Index,
                            id = reference == null ? "" : reference.Id,
                            body_index = face.BodyIndex,
                            body_kind = face.BodyKind,
                            kind = face.Kind,
                            area = face.Area,
                            center = new[] { face.CenterX, face.CenterY, face.CenterZ },
                            plane_origin = string.Equals(face.Kind, "planar", StringComparison.OrdinalIgnoreCase)
                                ? new[] { face.PlaneOriginX, face.PlaneOriginY, face.PlaneOriginZ }
                                : null,
                            normal = string.Equals(face.Kind, "planar", StringComparison.OrdinalIgnoreCase)
                                ? new[] { face.NormalX, face.NormalY, face.NormalZ }
                                : null
                        });
                    }
                    return Ok(new { face_count = result.Count, faces = result });
                }));

            _tools.Add(UiTool("select_part_face",
                "Selecciona una cara por indice global o por criterios geometricos dentro de un body_index opcional. Permite elegir la mayor/menor o la cara extrema en X, Y o Z.",
                "{ \"index\": -1, \"body_index\": -1, \"body_kind\": \"solid|surface|any\", \"kind\": \"planar|cylindrical|conical|spherical|any\", \"strategy\": \"largest|smallest|extreme\", \"axis\": \"x|y|z\", \"side\": \"max|min\", \"append\": false }", false, delegate(JObject args)
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    List<FaceDescriptor> faces = DescribePartFaces(model);
                    int requestedIndex = IntArg(args, "index", -1);
                    // An explicit index ignores body_index, kind and strategy, and matches the
                    // descriptor's global Index.
                    FaceDescriptor selected = requestedIndex >= 0
                        ? faces.FirstOrDefault(face => face.Index == requestedIndex)
                        : SelectFaceByCriteria(faces, args);
                    if (selected == null) return Error("No existe una cara que cumpla los criterios indicados.");
                    bool append = BoolArg(args, "append", false);
                    // SelectComObject receives the caller's append flag, so append false replaces
                    // the current selection with this face.
                    if (!SelectComObject(selected.Face, append)) return Error("SolidWorks no pudo seleccionar la cara elegida.");
                    CadEntityRef reference = _identityStore.Track(model, selected.Face, "face", "face:" + selected.Index, selected.Kind);
                    return Ok(new {
                        index = selected.Index,
                        id = reference == null ? "" : reference.Id,
                        body_index = selected.BodyIndex,
                        body_kind = selected.BodyKind,
                        kind = selected.Kind,
                        area = selected.Area,
                        center = new[] { selected.CenterX, selected.CenterY, selected.CenterZ },
                        plane_origin = string.Equals(selected.Kind, "planar", StringComparison.OrdinalIgnoreCase) ? new[] { selected.PlaneOriginX, selected.PlaneOriginY, selected.PlaneOriginZ } : null,
                        normal = string.Equals(selected.Kind, "planar", StringComparison.OrdinalIgnoreCase) ? new[] { selected.NormalX, selected.NormalY, selected.NormalZ } : null,
                        append = append
                    });
                }));

            _tools.Add(UiTool("inspect_part_edges",
                "Inspecciona las aristas de todos los cuerpos o de un body_index concreto. Devuelve indice, cuerpo propietario, identidad persistente, tipo de curva, longitud, radio, posicion y caras adyacentes para seleccionar bordes reales sin ambiguedad.",
                "{ \"body_index\": -1 }", false, delegate(JObject args)
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    int bodyIndex = IntArg(args, "body_index", -1);
                    List<EdgeDescriptor> edges = DescribePartEdges(model)
                        .Where(edge => bodyIndex < 0 || edge.BodyIndex == bodyIndex)
                        .ToList();
                    List<object> result = new List<object>();
                    foreach (EdgeDescriptor edge in edges)
                    {
                        CadEntityRef reference = _identityStore.Track(model, edge.Edge, "edge", "edge:" + edge.Index, edge.Kind);
                        result.Add(EdgeResult(edge, reference));
                    }
                    return Ok(new { edge_count = result.Count, edges = result });
                }));

            _tools.Add(UiTool("select_part_edge",
                "Selecciona una o varias aristas reales por indice global o por criterios geometricos dentro de un body_index opcional. Las comparaciones extremas agrupan coordenadas geometricamente coincidentes con tolerancia numerica y usan longitud o radio objetivo como desempate opcional. count selecciona las N coincidencias distintas mejor clasificadas; es util cuando la inspeccion demuestra su cardinalidad.",
                "{ \"index\": -1, \"body_index\": -1, \"body_kind\": \"solid|surface|any\", \"kind\": \"line|circle|ellipse|spline|any\", \"strategy\": \"longest|shortest|extreme|nearest_length|nearest_radius\", \"axis\": \"x|y|z\", \"side\": \"max|min\", \"target_length\": 0.01, \"target_radius\": 0.005, \"count\": 1, \"append\": false }", false, delegate(JObject args)
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    List<EdgeDescriptor> edges = DescribePartEdges(model);
                    int requestedIndex = IntArg(args, "index", -1);
                    // count is clamped to the range 1..128, so 0 becomes 1 and 500 becomes 128.
                    // The index path ignores count and yields at most one edge.
                    int requestedCount = Math.Max(1, Math.Min(128, IntArg(args, "count", 1)));
                    // On the criteria path, SelectEdgesByCriteria supplies the ranked order and
                    // Take keeps the first requestedCount entries.
                    List<EdgeDescriptor> selected = requestedIndex >= 0
                        ? edges.Where(edge => edge.Index == requestedIndex).Take(1).ToList()
                        : SelectEdgesByCriteria(edges, args).Take(requestedCount).ToList();
                    if (selected.Count == 0) return Error("No existe una arista que cumpla los criterios indicados.");
                    bool append = BoolArg(args, "append", false);
                    List<object> result = new List<object>();
                    for (int position = 0; position < selected.Count; position++)
                    {
                        EdgeDescriptor selectedEdge = selected[position];
                        // Only the first edge uses the caller's append flag; every later edge
                        // appends. With append false and three edges, the first replaces the
                        // selection and the second and third are added to it.
                        if (!SelectComObject(selectedEdge.Edge, append || position > 0))
                            return Error("SolidWorks no pudo seleccionar la arista " + selectedEdge.Index + ".");
                        CadEntityRef selectedReference = _identityStore.Track(model, selectedEdge.Edge, "edge", "edge:" + selectedEdge.Index, selectedEdge.Kind);
                        result.Add(EdgeResult(selectedEdge, selectedReference));
                    }
                    return Ok(new
                    {
                        selected_count = result.Count,
                        selected_edges = result,
                        append = append
                    });
                }));

            _tools.Add(UiTool("select_face_outer_edge_loop",
                "Sustituye una cara actualmente seleccionada por todas las aristas distintas de su contorno exterior real. Usa esta herramienta para el contorno de una cara individual, por ejemplo una base plana. Para el borde abierto completo de una pieza de chapa ya plegada usa select_sheet_metal_rim_edges.",
                "{ \"append\": false }", false, delegate(JObject args)
                {
                    ModelDoc2 model; string error;
                    if (!TryGetActivePart(out model, out error)) return Error(error);
                    // Reads the first selected object, at index 1 with mark -1, and requires it to
                    // be a Face2.
                    SelectionMgr selectionManager = ((IModelDoc2)model).SelectionManager as SelectionMgr;
                    Face2 face = selectionManager == null ? null : selectionManager.GetSelectedObject6(1, -1) as Face2;
                    if (face == null) return Error("Selecciona primero una cara real para resolver su contorno exterior.");
                    Loop2 outerLoop = null;
                    try
                    {
                        // Walks the face's loops until IsOuter reports true. An exception during
                        // the walk is swallowed and leaves outerLoop null, which leads to the
                        // error below.
                        for (Loop2 loop = ((IFace2)face).GetFirstLoop() as Loop2; loop != null; loop = ((ILoop2)loop).GetNext() as Loop2)
                        {
                            if (((ILoop2)loop).IsOuter()) { outerLoop = loop; break; }
                        }
                    }
                    catch { }
                    object[] loopEdges = outerLoop == null ? null : ((ILoop2)outerLoop).GetEdges() as object[];
                    if (loopEdges == null || loopEdges.Length == 0) return Error("La cara seleccionada no contiene un contorno exterior resoluble.");
                    bool append = BoolArg(args, "append", false);
                    // Without append, the selection is cleared so the source face is replaced by
                    // its edges. The face reference is already held, so clearing does not lose it.
                    // With append, the face stays selected next to its edges.
                    if (!append) ((IModelDoc2)model).ClearSelection2(true);
                    List<object> selected = new List<object>();
                    int count = 0;
                    foreach (object loopItem in loopEdges)
                    {
                        Edge loopEdge = loopItem as Edge;
                        // An item that is not an Edge aborts the tool just as a failed selection
                        // does. count > 0 forces append after the first edge.
                        if (loopEdge == null || !SelectComObject(loopEdge, append || count > 0))
                            return Error("SolidWorks no pudo seleccionar una arista del contorno exterior.");
                        // Tracked under a positional name, "outer_loop_edge:" plus its loop
                        // position. Its kind comes from the edge's curve through CurveKind.
                        CadEntityRef loopReference = _identityStore.Track(model, loopEdge, "edge", "outer_loop_edge:" + count, CurveKind(((IEdge)loopEdge).GetCurve() as Curve));
                        selected.Add(new { index = count, id = loopReference == null ? "" : loopReference.Id });
                        count++;
                    }
                    return Ok(new { selected_count = count, selected_edges = selected, append = append, boundary = "outer" });
                }));

            _tools.Add(UiTool("select_sheet_metal_rim_edges",
                "Resuelve y selecciona todas las aristas lineales aptas de un borde abierto coplanar completo de chapa. En modo auto descubre el plano del rim mediante topologia, cobertura del cuerpo y continuidad del contorno, sin asumir ejes globales ni signos. Tambien puede usar explicitamente una cara plana seleccionada. Separa por geometria los bordes exterior e interior para pestañas perimetrales de cajas, tapas, bandejas y perfiles plegados.",
                "{ \"reference\": \"auto|selected\", \"body_index\": -1, \"boundary\": \"outer|inner\", \"append\": false, \"minimum_length\": \"longitud opcional\" }", false, SelectSheetMetalRimEdges));
        }

        /// <summary>
        /// Handler for select_sheet_metal_rim_edges. It takes the sheet metal thickness from
        /// CaptureSheetMetalSnapshot and derives every tolerance and length limit from it.
        /// </summary>
        private object SelectSheetMetalRimEdges(JObject args)
        {
            ModelDoc2 model; string error;
            if (!TryGetActivePart(out model, out error)) return Error(error);
            SheetMetalSnapshot source = CaptureSheetMetalSnapshot(model);
            // A non-positive thickness falls back to 0.001, so the derived tolerances never
            // collapse to zero.
            double thickness = source.Thickness > 0 ? source.Thickness : 0.001;
            // The coplanarity tolerance is 20% of the thickness, with a floor of 1e-7. For
            // thickness 0.002, tolerance is 0.0004 and the default minimum length is 0.005.
            double tolerance = Math.Max(1e-7, thickness * 0.2);
            double requestedMinimumLength = LengthArg(args, "minimum_length", thickness * 2.5);
            // A zero or negative minimum_length is replaced by the 2.5 × thickness default.
            if (requestedMinimumLength <= 0) requestedMinimumLength = thickness * 2.5;
            // Trimmed and lowercased, with null treated as "auto". Only "selected" or "selection"
            // choose the selected-face path; any other value runs automatic resolution.
            string reference = (S(args, "reference", "auto") ?? "auto").Trim().ToLowerInvariant();
            Face2 referenceFace = null;
            Body2 body = null;
            int bodyIndex = IntArg(args, "body_index", -1);
            string referenceMode = "auto_open_rim";
            RimPlaneCandidate autoCandidate = null;
            double[] origin, normal;
            if (reference == "selected" || reference == "selection")
            {
                SelectionMgr selectionManager = ((IModelDoc2)model).SelectionManager as SelectionMgr;
                referenceFace = selectionManager == null ? null : selectionManager.GetSelectedObject6(1, -1) as Face2;
                if (referenceFace == null) return Error("reference=selected exige una cara plana seleccionada del borde abierto.");
                if (!TryGetPlanarFaceFrame(referenceFace, out origin, out normal)) return Error("La cara seleccionada no es plana o SolidWorks no devolvio su plano.");
                // An exception from GetBody is swallowed, and the resulting null body returns the
                // error below.
                try { body = ((IFace2)referenceFace).GetBody() as Body2; } catch { }
                if (body == null) return Error("SolidWorks no devolvio el cuerpo propietario de la cara seleccionada.");
                // In this mode bodyIndex keeps the caller's body_index. It is only echoed in the
                // result and does not choose the body.
                referenceMode = "selected_face";
            }
            else
            {
                // Automatic mode takes the reference face, plane origin, normal, body and body
                // index from the winning candidate. This overrides any body_index argument.
                if (!TryResolveAutomaticSheetMetalRim(model, args, thickness, tolerance, requestedMinimumLength, out autoCandidate, out error))
                    return Error(error);
                referenceFace = autoCandidate.ReferenceFace;
                origin = autoCandidate.Origin;
                normal = autoCandidate.Normal;
                body = autoCandidate.Body;
                bodyIndex = autoCandidate.BodyIndex;
            }
            // Keyed by EdgeGeometryKey with ordinal comparison, and only the first descriptor per
            // key is kept. An edge shared by two coplanar faces is therefore counted once.
            Dictionary<string, EdgeDescriptor> uniqueEdges = new Dictionary<string, EdgeDescriptor>(StringComparer.Ordinal);
            int coplanarFaces = 0;
            object[] bodyFaces = null;
            // If GetFaces throws or returns null, the loop runs over an empty array. No candidates
            // are found and the tool returns the "no linear edges" error.
            try { bodyFaces = ((IBody2)body).GetFaces() as object[]; } catch { }
            foreach (object faceItem in bodyFaces ?? new object[0])
            {
                Face2 candidateFace = faceItem as Face2;
                // Only faces lying in the reference plane within tolerance contribute edges. The
                // reference face itself qualifies as long as AreFacesCoplanar accepts it.
                if (candidateFace == null || !AreFacesCoplanar(candidateFace, origin, normal, tolerance))
                    continue;
                // Counted before its loops are read, so the reported coplanar_face_count includes
                // faces that yield no edges.
                coplanarFaces++;
                Loop2 outerLoop = null;
                try
                {
                    for (Loop2 loop = ((IFace2)candidateFace).GetFirstLoop() as Loop2; loop != null; loop = ((ILoop2)loop).GetNext() as Loop2)
                    {
                        if (((ILoop2)loop).IsOuter()) { outerLoop = loop; break; }
                    }
                }
                catch { }
                object[] loopEdges = outerLoop == null ? null : ((ILoop2)outerLoop).GetEdges() as object[];
                foreach (object edgeItem in loopEdges ?? new object[0])
                {
                    Edge loopEdge = edgeItem as Edge;
                    // DescribeEdge is called with the fixed arguments 0, 0 and "solid", not with
                    // the edge's real index or body.
                    EdgeDescriptor descriptor = DescribeEdge(loopEdge, 0, 0, "solid");
                    // Only straight lines are kept. The 1e-9 slack lets an edge exactly at the
                    // minimum pass: with a minimum of 0.005, length 0.005 is kept and 0.0049 is
                    // dropped.
                    if (descriptor == null || !string.Equals(descriptor.Kind, "line", StringComparison.OrdinalIgnoreCase) || descriptor.Length + 1e-9 < requestedMinimumLength)
                        continue;
                    // The geometry key lets the same physical edge reached through different faces
                    // collapse into one entry.
                    string geometricKey = EdgeGeometryKey(descriptor);
                    if (!uniqueEdges.ContainsKey(geometricKey)) uniqueEdges[geometricKey] = descriptor;
                }
            }
            List<EdgeDescriptor> candidates = uniqueEdges.Values.ToList();
            if (candidates.Count == 0) return Error("No se encontraron aristas lineales aptas en el borde coplanar seleccionado.");
            // A missing or short body box leaves the centre at 0,0,0, which
            // ResolveRimBoundaryEdges then uses as the reference point.
            double[] bodyBox = null; try { bodyBox = ((IBody2)body).GetBodyBox() as double[]; } catch { }
            double centerX = bodyBox != null && bodyBox.Length >= 6 ? (bodyBox[0] + bodyBox[3]) / 2.0 : 0;
            double centerY = bodyBox != null && bodyBox.Length >= 6 ? (bodyBox[1] + bodyBox[4]) / 2.0 : 0;
            double centerZ = bodyBox != null && bodyBox.Length >= 6 ? (bodyBox[2] + bodyBox[5]) / 2.0 : 0;
            // Any boundary value other than "inner", compared case-insensitively, means outer.
            bool outer = !string.Equals(S(args, "boundary", "outer"), "inner", StringComparison.OrdinalIgnoreCase);
            // ResolveRimBoundaryEdges narrows the deduplicated candidates to one boundary, using
            // the plane normal, the body centre and the thickness.
            List<EdgeDescriptor> resolvedEdges = ResolveRimBoundaryEdges(
                candidates, normal, centerX, centerY, centerZ, thickness, outer);
            // At least three edges are required before coverage and connectivity are measured.
            if (resolvedEdges.Count < 3)
                return Error("No se pudo resolver un perimetro de chapa verificable con al menos tres lados.");
            // Coverage is computed against the body box projected along the normal. Connectivity
            // allows gaps up to 4 × thickness, which is 0.008 for thickness 0.002.
            double boundaryCoverage = CalculateRimBoundaryCoverage(resolvedEdges, bodyBox, normal, out double bodyProjectedArea);
            double boundaryConnectivity = CalculateRimBoundaryConnectivity(resolvedEdges, Math.Max(1e-7, thickness * 4.0));
            // Both thresholds must pass. For example, coverage 0.6 with connectivity 0.4 is
            // rejected.
            if (boundaryCoverage < 0.45 || boundaryConnectivity < 0.5)
                return Error("Las aristas resueltas no forman un borde abierto continuo con cobertura suficiente del cuerpo.");
            bool append = BoolArg(args, "append", false);
            // The selection is cleared only after every check has passed, so a rejected rim leaves
            // the existing selection untouched.
            if (!append) ((IModelDoc2)model).ClearSelection2(true);
            List<object> selected = new List<object>();
            for (int position = 0; position < resolvedEdges.Count; position++)
            {
                EdgeDescriptor descriptor = resolvedEdges[position];
                // The first edge honours append, and every later edge appends so the whole rim
                // ends up selected together.
                if (!SelectComObject(descriptor.Edge, append || position > 0)) return Error("SolidWorks no pudo seleccionar una arista resuelta del borde de chapa.");
                // Each rim edge is tracked under a name that combines its position in the resolved
                // list.
                CadEntityRef identity = _identityStore.Track(model, descriptor.Edge, "edge", "sheet_metal_rim_edge:" + position, descriptor.Kind);
                selected.Add(new { index = position, id = identity == null ? "" : identity.Id, length = descriptor.Length, center = new[] { descriptor.CenterX, descriptor.CenterY, descriptor.CenterZ } });
            }
            // plane_score is 0 in selected-face mode, because autoCandidate is only set by
            // automatic resolution.
            return Ok(new
            {
                selected_count = selected.Count,
                selected_edges = selected,
                append = append,
                boundary = outer ? "outer" : "inner",
                selection_mode = referenceMode,
                body_index = bodyIndex,
                coplanar_face_count = coplanarFaces,
                raw_candidate_count = candidates.Count,
                minimum_length = requestedMinimumLength,
                body_boundary_coverage = boundaryCoverage,
                topological_connectivity = boundaryConnectivity,
                plane_score = autoCandidate == null ? 0 : autoCandidate.Score
            });
        }
    }
}
