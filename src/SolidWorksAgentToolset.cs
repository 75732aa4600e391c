/*
 * Works on the active SolidWorks assembly. It flattens the component tree into indexed descriptors
 * and resolves one component from JSON arguments by index, name, file name or path fragment. A
 * component is renamed either as an instance or by saving its document under a new file name and
 * swapping the assembly reference. Part faces and edges are mapped into assembly context, with
 * their points and normals carried through each component's total transform, then filtered and
 * turned into result objects registered with _identityStore. Descriptor Index values follow the
 * order of a depth-first walk, so index lookups only agree with a list built the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Looks the component up across the whole tree by a case-sensitive exact match on either
        /// the descriptor name or Component.Name, taking the first hit in depth-first order. With
        /// updateReferences on and the referenced file present on disk, it saves a renamed copy and
        /// replaces the reference. In every other case it renames only the instance, even when
        /// updateReferences was requested. Both branches end in a rebuild.
        /// </summary>
        private object RenameAssemblyComponent(JObject args)
        {
            ModelDoc2 model; AssemblyDoc assembly; string err;
            if (!TryGetActiveAssembly(out model, out assembly, out err)) return Error(err);
            string currentName = S(args, "componentName", "");
            // The name is sanitized before the blank check, so a name that sanitizes to nothing is
            // rejected here.
            string newName = SanitizeFileName(S(args, "newName", ""));
            if (string.IsNullOrWhiteSpace(currentName) || string.IsNullOrWhiteSpace(newName)) return Error("componentName y newName son obligatorios.");
            Component2 component = DescribeAssemblyComponents(assembly, false).Where(x => string.Equals(x.Name, currentName, StringComparison.Ordinal) || string.Equals(x.Component.Name, currentName, StringComparison.Ordinal)).Select(x => x.Component).FirstOrDefault();
            if (component == null) return Error("No existe el componente exacto: " + currentName);
            // "updateReferences" wins, and "update_references" is read only as its default.
            bool updateReferences = BoolArg(args, "updateReferences", BoolArg(args, "update_references", false));
            string oldPath = component.GetPathName(); string newPath = "";
            if (updateReferences && !string.IsNullOrWhiteSpace(oldPath) && File.Exists(oldPath))
            {
                // The new file keeps the old folder and extension, e.g. C:\parts\Bracket.sldprt
                // with newName "Bracket2" becomes C:\parts\Bracket2.sldprt.
                newPath = Path.Combine(Path.GetDirectoryName(oldPath) ?? "", newName + Path.GetExtension(oldPath));
                ModelDoc2 componentDoc = component.GetModelDoc2() as ModelDoc2;
                int status = 0, warnings = 0;
                if (componentDoc == null || !componentDoc.Extension.SaveAs(newPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref status, ref warnings))
                    return Error("No se pudo guardar el componente con el nuevo nombre. Codigo=" + status);
                // ReplaceComponents2 acts on the current selection, so the selection is cleared
                // and only this component is selected before the call.
                model.ClearSelection2(true); component.Select2(false, 0);
                // The replacement keeps the component's current referenced configuration.
                if (!assembly.ReplaceComponents2(newPath, component.ReferencedConfiguration, false, 1, false))
                    return Error("Se guardo la copia, pero el ensamblaje no pudo actualizar la referencia.");
            }
            else
            {
                SldWorks app = Sw(); bool oldPrompt = true;
                try
                {
                    // The prior toggle value is saved so the finally block can restore it,
                    // including when the method returns early from inside the try.
                    oldPrompt = app.GetUserPreferenceToggle(18);
                    app.SetUserPreferenceToggle(18, false);
                    model.ClearSelection2(true);
                    if (!component.Select2(false, 0)) return Error("SolidWorks no pudo seleccionar el componente antes de renombrarlo.");
                    component.Name2 = newName;
                }
                catch { return Error("SolidWorks no pudo renombrar la instancia del componente."); }
                finally { try { app.SetUserPreferenceToggle(18, oldPrompt); } catch { } }
                // The read-back check passes whenever the actual name contains newName, ignoring
                // case. For example, "Bracket2-1" is accepted for "Bracket2".
                string actual = component.Name2 ?? "";
                if (actual.IndexOf(newName, StringComparison.OrdinalIgnoreCase) < 0) return Error("SolidWorks no conservo el nuevo nombre de la instancia.");
            }
            model.EditRebuild3();
            return Ok(new { previousName = currentName, newName, path = oldPath, newPath, pathUpdated = updateReferences });
        }
        /// <summary>
        /// Succeeds only when the active document reports the assembly type and also casts to
        /// AssemblyDoc. On success, error is set to an empty string.
        /// </summary>
        private bool TryGetActiveAssembly(out ModelDoc2 model, out AssemblyDoc assembly, out string error)
        {
            model = Sw().ActiveDoc as ModelDoc2; assembly = model as AssemblyDoc;
            if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY || assembly == null) { error = "Se necesita un ensamblaje activo."; return false; }
            error = ""; return true;
        }
        /// <summary>
        /// Starts from the top-level components. A null assembly or a null component array gives an
        /// empty list rather than an error.
        /// </summary>
        private List<AssemblyComponentDescriptor> DescribeAssemblyComponents(AssemblyDoc assembly, bool topLevelOnly)
        {
            var result = new List<AssemblyComponentDescriptor>();
            object[] components = assembly == null ? null : assembly.GetComponents(true) as object[];
            foreach (object raw in components ?? new object[0])
                AddAssemblyComponent(result, raw as Component2, 0, topLevelOnly);
            return result;
        }
        /// <summary>
        /// Adds the component before its children, so Index is the pre-order position in the flat
        /// list and Depth counts levels below the top. If querying suppression fails it is recorded
        /// as -1, and if querying the fixed state fails it is recorded as false. Name prefers Name2
        /// over Name.
        /// </summary>
        private static void AddAssemblyComponent(List<AssemblyComponentDescriptor> result, Component2 component, int depth, bool topLevelOnly)
        {
            if (component == null) return;
            int suppression = -1; bool isFixed = false;
            try { suppression = component.GetSuppression2(); } catch { }
            try { isFixed = component.IsFixed(); } catch { }
            result.Add(new AssemblyComponentDescriptor
            {
                Index = result.Count, Depth = depth, Component = component, Name = component.Name2 ?? component.Name ?? "",
                Path = component.GetPathName() ?? "", Configuration = component.ReferencedConfiguration ?? "",
                Suppression = suppression, Fixed = isFixed
            });
            // When topLevelOnly is set, recursion stops after the top-level entry.
            if (topLevelOnly) return;
            object[] children = null;
            try { children = component.GetChildren() as object[]; } catch { }
            foreach (object rawChild in children ?? new object[0]) AddAssemblyComponent(result, rawChild as Component2, depth + 1, false);
        }
        /// <summary>
        /// Tries the lookups in this order: index, then name, then path fragment. A non-negative
        /// index is decisive, and if no item has that index it returns null instead of trying the
        /// name. A non-blank name also ends the search with null on failure, so path_contains is
        /// read only when no name is given.
        /// </summary>
        private static AssemblyComponentDescriptor ResolveAssemblyComponent(IEnumerable<AssemblyComponentDescriptor> components, JObject args)
        {
            var allAssemblyComponents = (components ?? Enumerable.Empty<AssemblyComponentDescriptor>()).ToList();
            // "component_index" wins over "index", and -1 stands for "not given".
            int requestedIndex = IntArg(args, "component_index", IntArg(args, "index", -1));
            if (requestedIndex >= 0)
                return allAssemblyComponents.FirstOrDefault(item => item.Index == requestedIndex);

            string requestedName = S(args, "component_name", S(args, "name", S(args, "componentName", "")));
            if (!string.IsNullOrWhiteSpace(requestedName))
            {
                requestedName = requestedName.Trim();
                // Name tiers run from strict to loose: exact name, then name substring, then exact
                // file name of the path, then file stem. For example, "Bracket.sldprt" fails the
                // first two against "Bracket-1" but then matches a path ending in Bracket.SLDPRT.
                AssemblyComponentDescriptor exact = allAssemblyComponents.FirstOrDefault(item =>
                    string.Equals(item.Name, requestedName, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact;

                AssemblyComponentDescriptor displayName = allAssemblyComponents.FirstOrDefault(item =>
                    (item.Name ?? "").IndexOf(requestedName, StringComparison.OrdinalIgnoreCase) >= 0);
                if (displayName != null) return displayName;

                string requestedFileName = SafeFileName(requestedName);
                string requestedStem = SafeFileStem(requestedFileName);
                if (!string.IsNullOrWhiteSpace(requestedFileName))
                {
                    AssemblyComponentDescriptor exactPath = allAssemblyComponents.FirstOrDefault(item =>
                        string.Equals(SafeFileName(item.Path), requestedFileName, StringComparison.OrdinalIgnoreCase));
                    if (exactPath != null) return exactPath;
                }
                // The stem tier lets a name given with an extension reach instance names. For
                // example, "Bracket.sldprt" becomes the stem "Bracket", which matches the name
                // "Bracket-1" through the "Bracket-" prefix test.
                if (!string.IsNullOrWhiteSpace(requestedStem))
                {
                    AssemblyComponentDescriptor stemMatch = allAssemblyComponents.FirstOrDefault(item =>
                        string.Equals(SafeFileStem(item.Path), requestedStem, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(item.Name, requestedStem, StringComparison.OrdinalIgnoreCase) ||
                        (item.Name ?? "").StartsWith(requestedStem + "-", StringComparison.OrdinalIgnoreCase));
                    if (stemMatch != null) return stemMatch;
                }
                return null;
            }

            // Path is never null here because AddAssemblyComponent stores an empty string in its
            // place.
            string pathContains = S(args, "path_contains", "");
            return string.IsNullOrWhiteSpace(pathContains)
                ? null
                : allAssemblyComponents.FirstOrDefault(item => item.Path.IndexOf(pathContains, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Returns "" for blank input or for any path that Path.GetFileName throws on, so callers
        /// can compare results without catching.
        /// </summary>
        private static string SafeFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            try { return Path.GetFileName(path.Trim()) ?? ""; } catch { return ""; }
        }
        private static string SafeFileStem(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            try { return Path.GetFileNameWithoutExtension(path.Trim()) ?? ""; } catch { return ""; }
        }
        /// <summary>
        /// Handles only part components; any other document type, or a model that fails to load,
        /// gives an empty list. Part faces that cannot be mapped into the assembly are skipped.
        /// Index keeps the part's numbering, so skipped faces leave gaps. Center and plane origin
        /// go through the point transform, and the normal goes through the vector transform.
        /// </summary>
        private List<AssemblyFaceDescriptor> DescribeAssemblyComponentFaces(AssemblyComponentDescriptor component)
        {
            var result = new List<AssemblyFaceDescriptor>();
            if (component == null || component.Component == null) return result;
            ModelDoc2 componentModel = null;
            try { componentModel = component.Component.GetModelDoc2() as ModelDoc2; } catch { }
            if (componentModel == null || componentModel.GetType() != (int)swDocumentTypes_e.swDocPART) return result;

            foreach (FaceDescriptor partFace in DescribePartFaces(componentModel))
            {
                Face2 mapped = GetCorrespondingAssemblyEntity(component.Component, partFace.Face) as Face2;
                if (mapped == null) continue;
                double[] center = TransformComponentPoint(component.Component, partFace.CenterX, partFace.CenterY, partFace.CenterZ);
                double[] origin = TransformComponentPoint(component.Component, partFace.PlaneOriginX, partFace.PlaneOriginY, partFace.PlaneOriginZ);
                double[] normal = TransformComponentVector(component.Component, partFace.NormalX, partFace.NormalY, partFace.NormalZ);
                result.Add(new AssemblyFaceDescriptor
                {
                    Component = component,
                    Geometry = new FaceDescriptor
                    {
                        Index = partFace.Index, BodyIndex = partFace.BodyIndex, Face = mapped,
                        BodyKind = partFace.BodyKind, Kind = partFace.Kind, Area = partFace.Area,
                        CenterX = center[0], CenterY = center[1], CenterZ = center[2],
                        PlaneOriginX = origin[0], PlaneOriginY = origin[1], PlaneOriginZ = origin[2],
                        NormalX = normal[0], NormalY = normal[1], NormalZ = normal[2]
                    }
                });
            }
            return result;
        }
        /// <summary>
        /// Works like the face version: only part components are handled and unmapped edges are
        /// skipped. Center, start and end points are transformed, while Length, Radius and
        /// AdjacentFaceCount are copied from the part unchanged.
        /// </summary>
        private List<AssemblyEdgeDescriptor> DescribeAssemblyComponentEdges(AssemblyComponentDescriptor component)
        {
            var result = new List<AssemblyEdgeDescriptor>();
            if (component == null || component.Component == null) return result;
            ModelDoc2 componentModel = null;
            try { componentModel = component.Component.GetModelDoc2() as ModelDoc2; } catch { }
            if (componentModel == null || componentModel.GetType() != (int)swDocumentTypes_e.swDocPART) return result;

            foreach (EdgeDescriptor partEdge in DescribePartEdges(componentModel))
            {
                Edge mapped = GetCorrespondingAssemblyEntity(component.Component, partEdge.Edge) as Edge;
                if (mapped == null) continue;
                double[] center = TransformComponentPoint(component.Component, partEdge.CenterX, partEdge.CenterY, partEdge.CenterZ);
                double[] start = TransformComponentPoint(component.Component, partEdge.StartX, partEdge.StartY, partEdge.StartZ);
                double[] end = TransformComponentPoint(component.Component, partEdge.EndX, partEdge.EndY, partEdge.EndZ);
                result.Add(new AssemblyEdgeDescriptor
                {
                    Component = component,
                    Geometry = new EdgeDescriptor
                    {
                        Index = partEdge.Index, BodyIndex = partEdge.BodyIndex, Edge = mapped,
                        BodyKind = partEdge.BodyKind, Kind = partEdge.Kind, Length = partEdge.Length, Radius = partEdge.Radius,
                        CenterX = center[0], CenterY = center[1], CenterZ = center[2],
                        StartX = start[0], StartY = start[1], StartZ = start[2],
                        EndX = end[0], EndY = end[1], EndZ = end[2],
                        AdjacentFaceCount = partEdge.AdjacentFaceCount
                    }
                });
            }
            return result;
        }
        private static AssemblyFaceDescriptor SelectAssemblyFaceByCriteria(IEnumerable<AssemblyFaceDescriptor> source, JObject args)
        {
            var list = (source ?? Enumerable.Empty<AssemblyFaceDescriptor>()).ToList();
            // The face chosen from the projected geometries is mapped back to its wrapper by
            // reference identity. This works because each wrapper holds its own FaceDescriptor
            // instance.
            var selected = SelectFaceByCriteria(list.Select(candidate => candidate.Geometry), args);
            return selected == null ? null : list.FirstOrDefault(candidate => ReferenceEquals(candidate.Geometry, selected));
        }
        private static IEnumerable<AssemblyEdgeDescriptor> SelectAssemblyEdgesByCriteria(IEnumerable<AssemblyEdgeDescriptor> source, JObject args)
        {
            var list = (source ?? Enumerable.Empty<AssemblyEdgeDescriptor>()).ToList();
            // The selection keeps the order SelectEdgesByCriteria returns and drops any geometry
            // that is not a key in the source map. The returned sequence is lazy and is evaluated
            // when the caller enumerates it.
            var geometrySelection = SelectEdgesByCriteria(list.Select(candidate => candidate.Geometry), args);
            var byGeometry = list.ToDictionary(candidate => candidate.Geometry);
            return geometrySelection.Where(byGeometry.ContainsKey).Select(geometry => byGeometry[geometry]);
        }
        private object AssemblyFaceResult(ModelDoc2 assemblyModel, AssemblyFaceDescriptor face)
        {
            FaceDescriptor geometry = face.Geometry;
            // The tracking key joins the component name and the part face index, e.g.
            // "Bracket-1/face:3". The kind is prefixed with "assembly_component_", e.g.
            // "assembly_component_planar".
            CadEntityRef cadRef = _identityStore.Track(assemblyModel, geometry.Face, "face", face.Component.Name + "/face:" + geometry.Index, "assembly_component_" + geometry.Kind);
            // plane_origin and normal are returned only for planar faces and are null for every
            // other kind.
            bool planar = string.Equals(geometry.Kind, "planar", StringComparison.OrdinalIgnoreCase);
            return new {
                component_index = face.Component.Index, component_name = face.Component.Name,
                face_index = geometry.Index, cad_ref_id = cadRef == null ? "" : cadRef.Id, body_index = geometry.BodyIndex,
                body_kind = geometry.BodyKind, kind = geometry.Kind, area = geometry.Area,
                center = new[] { geometry.CenterX, geometry.CenterY, geometry.CenterZ },
                plane_origin = planar ? new[] { geometry.PlaneOriginX, geometry.PlaneOriginY, geometry.PlaneOriginZ } : null,
                normal = planar ? new[] { geometry.NormalX, geometry.NormalY, geometry.NormalZ } : null
            };
        }
        private object AssemblyEdgeResult(ModelDoc2 assemblyModel, AssemblyEdgeDescriptor edge)
        {
            EdgeDescriptor geometry = edge.Geometry;
            // Uses the same key scheme as faces with "/edge:", and reports an empty cad_ref_id
            // when Track returns null.
            CadEntityRef cadRef = _identityStore.Track(assemblyModel, geometry.Edge, "edge", edge.Component.Name + "/edge:" + geometry.Index, "assembly_component_" + geometry.Kind);
            return new {
                component_index = edge.Component.Index, component_name = edge.Component.Name,
                edge_index = geometry.Index, cad_ref_id = cadRef == null ? "" : cadRef.Id, body_index = geometry.BodyIndex,
                body_kind = geometry.BodyKind, kind = geometry.Kind, length = geometry.Length, radius = geometry.Radius,
                center = new[] { geometry.CenterX, geometry.CenterY, geometry.CenterZ },
                start = new[] { geometry.StartX, geometry.StartY, geometry.StartZ },
                end = new[] { geometry.EndX, geometry.EndY, geometry.EndZ },
                adjacent_face_count = geometry.AdjacentFaceCount
            };
        }
        private static object GetCorrespondingAssemblyEntity(Component2 component, object source)
        {
            if (component == null || source == null) return null;
            // GetCorresponding is tried only if GetCorrespondingEntity throws. If both throw, the
            // result is null and the descriptor builders skip that entity.
            try { return component.GetCorrespondingEntity(source); }
            catch
            {
                try { return component.GetCorresponding(source); }
                catch { return null; }
            }
        }
        /// <summary>
        /// Any missing transform, missing math object, short array or exception returns the input
        /// coordinates unchanged instead of failing.
        /// </summary>
        private double[] TransformComponentPoint(Component2 component, double x, double y, double z)
        {
            MathTransform transform = ComponentTotalTransform(component);
            if (transform == null) return new[] { x, y, z };
            try
            {
                MathUtility math = Sw().GetMathUtility() as MathUtility;
                MathPoint point = math == null ? null : math.CreatePoint(new[] { x, y, z }) as MathPoint;
                MathPoint transformed = point == null ? null : point.MultiplyTransform(transform) as MathPoint;
                double[] data = transformed == null ? null : transformed.ArrayData as double[];
                return data != null && data.Length >= 3 ? new[] { data[0], data[1], data[2] } : new[] { x, y, z };
            }
            catch { return new[] { x, y, z }; }
        }
        private double[] TransformComponentVector(Component2 component, double x, double y, double z)
        {
            // A near-zero input returns the zero vector. Otherwise the result is always unit
            // length, e.g. (0, 0, 2) with no transform gives (0, 0, 1).
            double originalLength = Math.Sqrt(x * x + y * y + z * z);
            if (originalLength <= 1e-12) return new[] { 0.0, 0.0, 0.0 };
            MathTransform transform = ComponentTotalTransform(component);
            if (transform == null) return new[] { x / originalLength, y / originalLength, z / originalLength };
            try
            {
                MathUtility math = Sw().GetMathUtility() as MathUtility;
                MathVector vector = math == null ? null : math.CreateVector(new[] { x, y, z }) as MathVector;
                MathVector transformed = vector == null ? null : vector.MultiplyTransform(transform) as MathVector;
                double[] data = transformed == null ? null : transformed.ArrayData as double[];
                if (data == null || data.Length < 3) return new[] { x / originalLength, y / originalLength, z / originalLength };
                double length = Math.Sqrt(data[0] * data[0] + data[1] * data[1] + data[2] * data[2]);
                // The transformed vector is renormalized. If it collapses to near zero, the
                // normalized input is returned instead.
                return length <= 1e-12 ? new[] { x / originalLength, y / originalLength, z / originalLength } : new[] { data[0] / length, data[1] / length, data[2] / length };
            }
            catch { return new[] { x / originalLength, y / originalLength, z / originalLength }; }
        }
        private static MathTransform ComponentTotalTransform(Component2 component)
        {
            if (component == null) return null;
            try
            {
                // Transform2 is used only when GetTotalTransform returns null or throws. Null here
                // makes both transform helpers fall back to part coordinates.
                MathTransform total = component.GetTotalTransform(true);
                if (total != null) return total;
            }
            catch { }
            try { return component.Transform2; } catch { return null; }
        }
        private static bool SelectAssemblyContextEntity(ModelDoc2 model, object entity, bool append, int mark)
        {
            if (model == null || entity == null) return false;
            try
            {
                SelectionMgr selection = model.SelectionManager as SelectionMgr;
                SelectData data = selection == null ? null : selection.CreateSelectData();
                if (data != null) data.Mark = Math.Max(0, mark);
                // Calls Select4 late-bound, so any entity type exposing Select4(append, data) can
                // be selected without a typed cast. The mark is clamped to at least 0. A non-bool
                // return counts as false, and an exception falls back to SelectComObject.
                object result = entity.GetType().InvokeMember("Select4", BindingFlags.InvokeMethod, null, entity, new object[] { append, data });
                return result is bool && (bool)result;
            }
            catch { return SelectComObject(entity, append); }
        }
        private static List<Component2> GetSelectedComponents(ModelDoc2 model)
        {
            var result = new List<Component2>();
            SelectionMgr selection = model == null ? null : model.SelectionManager as SelectionMgr;
            int count = selection == null ? 0 : selection.GetSelectedObjectCount2(-1);
            // Selection indices run from 1 to count inclusive. Duplicates are dropped, so two
            // selected faces of one component give a single entry.
            for (int selectedIndex = 1; selectedIndex <= count; selectedIndex++)
            {
                Component2 component = selection.GetSelectedObjectsComponent4(selectedIndex, -1) as Component2;
                if (component != null && !result.Contains(component)) result.Add(component);
            }
            return result;
        }
        private static int MateTypeFromName(string name)
        {
            // Input is trimmed and lower-cased before matching. Null and any unlisted name return
            // 0.
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "concentric": return (int)swMateType_e.swMateCONCENTRIC;
                case "parallel": return (int)swMateType_e.swMatePARALLEL;
                case "perpendicular": return (int)swMateType_e.swMatePERPENDICULAR;
                case "tangent": return (int)swMateType_e.swMateTANGENT;
                case "distance": return (int)swMateType_e.swMateDISTANCE;
                case "angle": return (int)swMateType_e.swMateANGLE;
                case "lock": return (int)swMateType_e.swMateLOCK;
                default: return 0;
            }
        }
        /// <summary>
        /// Returns false both for a null feature and when the suppression query throws.
        /// </summary>
        private static bool SafeIsSuppressed(Feature feature) { try { return feature != null && feature.IsSuppressed(); } catch { return false; } }
    }
}
