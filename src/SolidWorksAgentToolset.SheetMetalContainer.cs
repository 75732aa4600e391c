/*
 * Creates a native sheet-metal edge flange on the linear edges selected in the active part, and
 * holds helpers that describe feature relationships and certify a four-edge rectangular perimeter
 * on a standard plane. CreateSheetMetalEdgeFlange runs in a fixed order: it checks the document,
 * parses the arguments and validates the selection. Next it captures persistent edge references,
 * geometry signatures and a baseline of feature names, and only then creates and rebuilds the
 * feature. The committed feature and its real walls are then audited. Any failure after the
 * baseline is taken removes every feature absent from that baseline, so the part returns to its
 * earlier state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Builds a text summary of a feature's relationships: it climbs the owner chain through
        /// GetOwnerFeature for at most 32 steps, then lists the direct parents from GetParents that
        /// are Feature objects. Exceptions are swallowed, so a null feature yields "Owners=[],
        /// padres_directos=[]." For a chain A owned by B, the result starts "Owners=[A (type), B
        /// (type)]".
        /// </summary>
        private static string DescribeFeatureRelationships(Feature feature)
        {
            List<string> owners = new List<string>();
            Feature owner = null;
            // If the feature is null or the call throws, owner stays null and the loop below never
            // runs.
            try { owner = feature == null ? null : feature.GetOwnerFeature() as Feature; } catch { }
            HashSet<string> seenOwners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int ownerGuard = 0;
            // The 32-step guard bounds the walk even when each owner reports a new identity key.
            while (owner != null && ownerGuard++ < 32)
            {
                string ownerKey = FeatureIdentityKey(owner);
                // A repeated key means the chain loops back, so the walk stops there. An owner
                // whose name and type both come back empty gives a whitespace-only key and also
                // stops it.
                if (string.IsNullOrWhiteSpace(ownerKey) || !seenOwners.Add(ownerKey)) break;
                owners.Add(owner.Name + " (" + SafeFeatureType(owner) + ")");
                // A throwing owner lookup ends the walk, but the owners already collected are
                // kept.
                try { owner = owner.GetOwnerFeature() as Feature; } catch { owner = null; break; }
            }
            List<string> parents = new List<string>();
            object[] parentObjects = null;
            // If GetParents returns something other than an object array, the cast gives null and
            // the loop iterates an empty array.
            try { parentObjects = feature == null ? null : feature.GetParents() as object[]; } catch { }
            foreach (object parentObject in parentObjects ?? new object[0])
            {
                Feature parent = parentObject as Feature;
                // Parent entries that are not Feature objects are skipped without any error.
                if (parent != null) parents.Add(parent.Name + " (" + SafeFeatureType(parent) + ")");
            }
            return "Owners=[" + string.Join(", ", owners) + "], padres_directos=[" + string.Join(", ", parents) + "].";
        }


        /// <summary>
        /// Adds the identity key of root and of every nested sub-feature to allowed, walking
        /// breadth-first. When a key is already in the set, that feature's children are not
        /// enqueued. As a result, if root's own key is already present, nothing is added. Case
        /// sensitivity follows the comparer of the set the caller passes in.
        /// </summary>
        private static void AddFeatureLineage(Feature root, ISet<string> allowed)
        {
            if (root == null || allowed == null) return;
            Queue<Feature> pending = new Queue<Feature>();
            pending.Enqueue(root);
            int processed = 0;
            // Caps the walk at 10000 dequeued features, so a sub-feature graph that keeps
            // producing new entries still terminates.
            while (pending.Count > 0 && processed++ < 10000)
            {
                Feature feature = pending.Dequeue();
                // The duplicate check happens when a feature is dequeued, so the same child may
                // sit in the queue twice and is expanded only once.
                if (!allowed.Add(FeatureIdentityKey(feature))) continue;
                Feature child = null;
                // A throwing GetFirstSubFeature is treated as having no children.
                try { child = feature.GetFirstSubFeature() as Feature; } catch { }
                int childGuard = 0;
                // Siblings are followed through GetNextSubFeature, with a separate 10000 cap per
                // parent.
                while (child != null && childGuard++ < 10000)
                {
                    pending.Enqueue(child);
                    try { child = child.GetNextSubFeature() as Feature; } catch { child = null; }
                }
            }
        }

        /// <summary>
        /// The key is the name and the type name joined by a newline, so two features with the same
        /// name and type collide. A null feature gives "".
        /// </summary>
        private static string FeatureIdentityKey(Feature feature)
        {
            return feature == null ? "" : feature.Name + "\n" + SafeFeatureType(feature);
        }

        /// <summary>
        /// Returns "" for a null feature, a null type name or a throwing call, so callers can
        /// concatenate the result without checks.
        /// </summary>
        private static string SafeFeatureType(Feature feature)
        {
            try { return feature == null ? "" : feature.GetTypeName2() ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Accepts only the three standard planes, comparing case-insensitively the feature name
        /// returned by PlaneFeatureName. For example, "Front Plane" gives canonicalPlane "Front".
        /// On failure canonicalPlane stays "" and an error text is set.
        /// </summary>
        private static bool TryResolveContainerPlane(string plane, out string canonicalPlane, out string error)
        {
            canonicalPlane = "";
            error = "";
            string feature = PlaneFeatureName(plane);
            if (string.Equals(feature, "Top Plane", StringComparison.OrdinalIgnoreCase)) canonicalPlane = "Top";
            else if (string.Equals(feature, "Front Plane", StringComparison.OrdinalIgnoreCase)) canonicalPlane = "Front";
            else if (string.Equals(feature, "Right Plane", StringComparison.OrdinalIgnoreCase)) canonicalPlane = "Right";
            else
            {
                error = "La certificacion de envolvente requiere un plano estandar Top, Front o Right.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps a canonical plane to its two in-plane global axes and its normal axis. Top gives
        /// x,z with normal y; Front gives x,y with normal z; Right gives y,z with normal x. The
        /// first in-plane axis later carries the width and the second the depth.
        /// </summary>
        private static bool TryResolveContainerAxes(string plane, out string[] inPlaneAxes, out string normalAxis, out string error)
        {
            inPlaneAxes = null;
            normalAxis = "";
            error = "";
            if (string.Equals(plane, "Top", StringComparison.OrdinalIgnoreCase))
            {
                inPlaneAxes = new string[] { "x", "z" };
                normalAxis = "y";
                return true;
            }
            if (string.Equals(plane, "Front", StringComparison.OrdinalIgnoreCase))
            {
                inPlaneAxes = new string[] { "x", "y" };
                normalAxis = "z";
                return true;
            }
            if (string.Equals(plane, "Right", StringComparison.OrdinalIgnoreCase))
            {
                inPlaneAxes = new string[] { "y", "z" };
                normalAxis = "x";
                return true;
            }
            error = "No se pudo resolver el marco global del plano de la caja.";
            return false;
        }

        /// <summary>
        /// Certifies that four edges form a closed, axis-aligned rectangle on the requested
        /// standard plane whose sides match expectedWidth and expectedDepth within
        /// dimensionTolerance. On success edgeLengths holds the measured lengths in input order. On
        /// the first failing check it returns false with one explanatory error and edgeLengths left
        /// null.
        /// </summary>
        private static bool TryValidateRectangularContainerPerimeter(
            IList<EdgeGeometrySignature> edges,
            string plane,
            double expectedWidth,
            double expectedDepth,
            double[] supportNormal,
            double dimensionTolerance,
            out double[] edgeLengths,
            out string error)
        {
            edgeLengths = null;
            error = "";
            // Exactly four edges are required, so a null list, a split side or an extra edge fails
            // immediately.
            if (edges == null || edges.Count != 4)
            {
                error = "El perimetro certificado debe contener exactamente cuatro aristas.";
                return false;
            }
            string[] axes;
            string normalAxis;
            if (!TryResolveContainerAxes(plane, out axes, out normalAxis, out error)) return false;
            double[] inPlaneA = UnitAxis(axes[0]);
            double[] inPlaneB = UnitAxis(axes[1]);
            double[] normal = UnitAxis(normalAxis);
            // Note on the check below: it uses the absolute value of the dot product, so a support
            // normal pointing either way along the plane's normal axis is accepted, within 1e-6 on
            // the cosine.
            double[] actualNormal = NormalizeVector(supportNormal);
            if (Math.Abs(Math.Abs(Dot(actualNormal, normal)) - 1d) > 1e-6)
            {
                error = "La normal real del perimetro no coincide con el plano estandar solicitado.";
                return false;
            }

            // A tenth of the dimension tolerance, floored at 1e-7, is used both to merge vertices
            // and to compare lengths. For example, 0.001 gives 0.0001, and 0 gives 1e-7.
            double tolerance = Math.Max(1e-7, dimensionTolerance * 0.1);
            List<double[]> vertices = new List<double[]>();
            List<int> degrees = new List<int>();
            List<double> lengths = new List<double>();
            int horizontalSides = 0, verticalSides = 0;
            foreach (EdgeGeometrySignature edge in edges)
            {
                // Each edge must be linear with finite endpoints, because every later step works
                // from the start and end points.
                if (edge == null || !edge.IsLinear || !IsFinitePoint(edge.Start) || !IsFinitePoint(edge.End))
                {
                    error = "El perimetro contiene una arista curva o no medible.";
                    return false;
                }
                double[] vector = SubtractPoints(edge.End, edge.Start);
                double measured = VectorLength(vector);
                // The endpoint distance must exceed the merge tolerance and agree with the edge's
                // reported Length. This rejects degenerate edges and edges whose stored length
                // disagrees with their endpoints.
                if (measured <= tolerance || Math.Abs(edge.Length - measured) > tolerance)
                {
                    error = "Una arista del perimetro no conserva una longitud lineal coherente.";
                    return false;
                }
                // Since measured exceeds a positive tolerance at this point, the division gives a
                // true unit direction.
                double[] direction = new double[] { vector[0] / measured, vector[1] / measured, vector[2] / measured };
                double alignA = Math.Abs(Dot(direction, inPlaneA));
                double alignB = Math.Abs(Dot(direction, inPlaneB));
                double alignNormal = Math.Abs(Dot(direction, normal));
                // Any component along the plane normal beyond 1e-6 means the edge leaves the
                // plane.
                if (alignNormal > 1e-6)
                {
                    error = "Una arista del perimetro sale del plano solicitado.";
                    return false;
                }
                // Each edge is sorted by direction. For example, on Top an edge from (0,0,0) to
                // (0.2,0,0) has alignA 1 and alignB 0, so it counts as a width side and must
                // measure expectedWidth. A diagonal edge fails both tests.
                if (alignA >= 0.999999 && alignB <= 1e-6)
                {
                    if (Math.Abs(measured - expectedWidth) > dimensionTolerance)
                    {
                        error = "Un lado del perimetro no coincide con el ancho exterior solicitado.";
                        return false;
                    }
                    horizontalSides++;
                }
                else if (alignB >= 0.999999 && alignA <= 1e-6)
                {
                    if (Math.Abs(measured - expectedDepth) > dimensionTolerance)
                    {
                        error = "Un lado del perimetro no coincide con el fondo exterior solicitado.";
                        return false;
                    }
                    verticalSides++;
                }
                else
                {
                    error = "El perimetro no forma lados ortogonales alineados con el plano solicitado.";
                    return false;
                }
                // Endpoints closer than the tolerance are merged into shared vertex indices, and
                // every edge then adds one to the degree of each of its two vertices.
                int first = FindOrAddVertex(vertices, degrees, edge.Start, tolerance);
                int second = FindOrAddVertex(vertices, degrees, edge.End, tolerance);
                // An edge whose start and end merge into the same vertex cannot be part of a
                // four-vertex loop.
                if (first == second)
                {
                    error = "Una arista del perimetro vuelve al mismo vertice.";
                    return false;
                }
                degrees[first]++;
                degrees[second]++;
                lengths.Add(measured);
            }
            // A valid result needs two width sides, two depth sides, exactly four distinct
            // vertices, and degree two at every vertex.
            if (horizontalSides != 2 || verticalSides != 2 || vertices.Count != 4 || degrees.Any(value => value != 2))
            {
                error = "Las cuatro aristas no forman un unico loop rectangular cerrado con dos pares opuestos.";
                return false;
            }
            // The vertices are projected on each axis. For example, on Top the corners (0,0,0),
            // (0.2,0,0), (0.2,0,0.1) and (0,0,0.1) give xs {0,0.2}, ys {0,0.1} and offsets {0}, so
            // the spans are width 0.2 and depth 0.1, on a single plane offset.
            List<double> xs = UniqueProjectedCoordinates(vertices, inPlaneA, tolerance);
            List<double> ys = UniqueProjectedCoordinates(vertices, inPlaneB, tolerance);
            List<double> offsets = UniqueProjectedCoordinates(vertices, normal, tolerance);
            if (xs.Count != 2 || ys.Count != 2 || offsets.Count != 1 ||
                Math.Abs((xs.Max() - xs.Min()) - expectedWidth) > dimensionTolerance ||
                Math.Abs((ys.Max() - ys.Min()) - expectedDepth) > dimensionTolerance)
            {
                error = "Los vertices no acreditan un rectangulo coplanar con las dimensiones exteriores solicitadas.";
                return false;
            }
            edgeLengths = lengths.ToArray();
            return true;
        }

        /// <summary>
        /// Any name other than y or z, including null, falls back to the x axis.
        /// </summary>
        private static double[] UnitAxis(string axis)
        {
            if (string.Equals(axis, "y", StringComparison.OrdinalIgnoreCase)) return new double[] { 0d, 1d, 0d };
            if (string.Equals(axis, "z", StringComparison.OrdinalIgnoreCase)) return new double[] { 0d, 0d, 1d };
            return new double[] { 1d, 0d, 0d };
        }

        /// <summary>
        /// Linear search that returns the first stored vertex near the point according to
        /// PointsAreNear. Otherwise it stores a copy of the point and a zero degree, which keeps
        /// vertices and degrees index-aligned.
        /// </summary>
        private static int FindOrAddVertex(IList<double[]> vertices, IList<int> degrees, double[] point, double tolerance)
        {
            for (int i = 0; i < vertices.Count; i++)
                if (PointsAreNear(vertices[i], point, tolerance)) return i;
            vertices.Add(new double[] { point[0], point[1], point[2] });
            degrees.Add(0);
            return vertices.Count - 1;
        }

        /// <summary>
        /// Keeps each projection that is not within tolerance of a value already kept, in
        /// first-seen order. Nearby values therefore collapse, and a null point sequence returns an
        /// empty list.
        /// </summary>
        private static List<double> UniqueProjectedCoordinates(IEnumerable<double[]> points, double[] axis, double tolerance)
        {
            List<double> values = new List<double>();
            foreach (double[] point in points ?? Enumerable.Empty<double[]>())
            {
                double value = Dot(point, axis);
                if (!values.Any(existing => Math.Abs(existing - value) <= tolerance)) values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// Maps y to 1, z to 2 and anything else to 0, the same fallback as UnitAxis.
        /// </summary>
        private static int AxisIndex(string axis)
        {
            if (string.Equals(axis, "y", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(axis, "z", StringComparison.OrdinalIgnoreCase)) return 2;
            return 0;
        }

        /// <summary>
        /// Bounds count as equivalent only when both arrays have six entries and every entry
        /// differs by at most tolerance. Null or wrong-length arrays are never equivalent.
        /// </summary>
        private static bool AreBoundsEquivalent(double[] left, double[] right, double tolerance)
        {
            if (left == null || right == null || left.Length != 6 || right.Length != 6) return false;
            for (int i = 0; i < 6; i++)
                if (Math.Abs(left[i] - right[i]) > tolerance) return false;
            return true;
        }

        /// <summary>
        /// Projects an audit into an anonymous object with snake_case property names for the JSON
        /// result. A null audit yields null.
        /// </summary>
        private static object ToBodyIntegrityEvidence(SolidBodyIntegrityAudit audit)
        {
            return audit == null ? null : new
            {
                body_count = audit.BodyCount,
                face_count = audit.FaceCount,
                edge_count = audit.EdgeCount,
                check_fault_count = audit.FaultCount,
                check_fault_codes = audit.FaultErrorCodes,
                volume = audit.Volume,
                bounds = audit.Bounds
            };
        }
        /// <summary>
        /// Tool entry point. A failure before the feature-name baseline returns an error with
        /// nothing to undo. A failure after it, whether a false return or a thrown exception, rolls
        /// back the new features. The finally block clears the selection only for exits inside the
        /// try.
        /// </summary>
        private object CreateSheetMetalEdgeFlange(JObject args)
        {
            ModelDoc2 model;
            string error;
            if (!TryGetActivePart(out model, out error)) return Error(error);
            // An open sketch blocks the operation, so the edge selection and the created feature
            // cannot land inside an unrelated sketch.
            if (((IModelDoc2)model).GetActiveSketch2() != null) return Error("Cierra el croquis activo antes de crear una pestana de borde.");

            SheetMetalSnapshot before = CaptureSheetMetalSnapshot(model);
            if (!before.IsSheetMetal) return Error("La pieza activa no contiene una definicion de chapa.");

            // flange_length takes priority over length. Both default to 0, which the next check
            // rejects.
            double length = LengthArg(args, "flange_length", LengthArg(args, "length", 0d));
            if (length <= 0d) return Error("flange_length debe ser mayor que cero y usa metros en la API de SolidWorks.");
            double angleDeg = D(args, "angle_degrees", 90d);
            bool reverse = BoolArg(args, "reverse", false);
            // A negative angle is folded into a positive one and flips reverse instead. For
            // example, -45 with reverse false becomes 45 with reverse true.
            if (angleDeg < 0d)
            {
                angleDeg = Math.Abs(angleDeg);
                reverse = !reverse;
            }
            // Both 0 and 180 are excluded, so the flange always forms a real bend.
            if (angleDeg <= 0d || angleDeg >= 180d) return Error("angle_degrees debe ser mayor que 0 y menor que 180.");
            double angleRad = angleDeg * Math.PI / 180d;

            SelectionMgr selectionManager = ((IModelDoc2)model).SelectionManager as SelectionMgr;
            // A mark of -1 counts selected objects regardless of mark. A missing selection manager
            // counts as an empty selection.
            int selectedCount = selectionManager == null ? 0 : ((ISelectionMgr)selectionManager).GetSelectedObjectCount2(-1);
            if (selectedCount < 1) return Error("Selecciona una o mas aristas lineales de chapa antes de crear la pestana.");
            List<Edge> edges = new List<Edge>();
            // Selection indices here are 1-based, running from 1 to the count.
            for (int index = 1; index <= selectedCount; index++)
            {
                Edge edge = ((ISelectionMgr)selectionManager).GetSelectedObject6(index, -1) as Edge;
                // The whole call fails on the first entity that is not an edge or not a line.
                // Edges are not skipped.
                if (edge == null) return Error("La seleccion contiene una entidad que no es una arista. Selecciona solo aristas lineales de chapa.");
                Curve curve = null;
                try { curve = ((IEdge)edge).GetCurve() as Curve; } catch { }
                bool linear = false;
                try { linear = curve != null && ((ICurve)curve).IsLine(); } catch { }
                // Any exception while reading the curve or testing IsLine leaves linear false, so
                // such an edge is rejected as non-linear.
                if (!linear) return Error("Las pestanas de borde requieren aristas lineales. Inspecciona y selecciona otra arista.");
                edges.Add(edge);
            }

            FeatureManager fm = ((IModelDoc2)model).FeatureManager;
            if (fm == null) return Error("No se pudo acceder a FeatureManager.");
            // Persistent references and geometry signatures are captured while the selected edges
            // are still valid, so ResolveStableEdges can find the same edges again just before
            // creation.
            List<byte[]> persistent = edges.Select(edge => CapturePersistentReference(model, edge)).ToList();
            List<EdgeGeometrySignature> contractEdges = edges.Select(CaptureEdgeGeometrySignature).ToList();
            double[] supportNormal;
            double[] flangeDirection;
            if (!TryCaptureEdgeSupportPlane(edges, out supportNormal, out flangeDirection, out error)) return Error(error);
            // This set of feature names is the rollback baseline: RollbackFeaturesCreatedAfter
            // removes the features that are not in it.
            HashSet<string> before2 = CaptureFeatureNames(model);
            try
            {
                // When use_default_bend_radius is absent, the sheet's default radius is used
                // unless bend_radius was supplied.
                bool defaultBend = BoolArg(args, "use_default_bend_radius", !HasArg(args, "bend_radius"));
                double customBend = LengthArg(args, "bend_radius", 0d);
                if (!defaultBend && customBend <= 0d) return Error("bend_radius debe ser mayor que cero cuando use_default_bend_radius es false.");
                string positionName = S(args, "position", "material_inside");
                int dimensionOrigin;
                string dimensionOriginName;
                if (!TryResolveEdgeFlangeDimensionOrigin(S(args, "dimension_origin", "outer_virtual_sharp"), out dimensionOrigin, out dimensionOriginName))
                    return Error("dimension_origin no es valido. Usa outer_virtual_sharp, inner_virtual_sharp o bend_tangent.");
                // Presence of gap is tracked apart from its value, so an explicit 0 is handled
                // differently from an omitted gap.
                bool manualGap = HasArg(args, "gap");
                double gap = LengthArg(args, "gap", 0d);
                if (manualGap && gap < 0d) return Error("gap no puede ser negativo.");

                // Connected corners need a positive gap so the walls do not
                // interpenetrate; without an explicit gap one is computed.
                bool closedSketch = HasConnectedEdgeJunction(contractEdges);
                // With connected corners, an explicit gap of zero is refused. Negative gaps were
                // already refused just above.
                if (closedSketch && manualGap && gap <= 0d)
                    return Error("Un contorno con esquinas conectadas requiere un gap positivo para evitar que las paredes se entrecrucen.");
                string gapMode = manualGap ? "explicit" : "not_required";
                if (closedSketch && !manualGap)
                {
                    // Uses the shortest positive edge length, or 0 when there is none. Together
                    // with the sheet thickness it sizes the automatic corner gap.
                    double minimumEdgeLength = contractEdges.Where(signature => signature != null && signature.Length > 0d).Select(signature => signature.Length).DefaultIfEmpty(0d).Min();
                    gap = ComputeAutomaticEdgeFlangeCornerGap(before.Thickness, minimumEdgeLength);
                    gapMode = "automatic_corner_relief";
                }

                // A count mismatch throws, which routes through the catch block and its rollback.
                List<Edge> stableEdges = ResolveStableEdges(model, contractEdges, persistent, edges);
                if (stableEdges.Count != edges.Count) throw new InvalidOperationException("SolidWorks no pudo volver a resolver todas las aristas del contorno antes de crear las paredes.");
                Feature created = CreateNativeSheetMetalEdgeFlangeFeature(
                    model, fm, stableEdges, contractEdges, persistent, length, before.Thickness, angleRad, reverse, defaultBend, customBend, gap,
                    positionName, dimensionOrigin, BoolArg(args, "trim_side_bends", true), out error);
                // Creation can leave a sketch open, so the sketch is closed before rollback on
                // every failure path here.
                if (created == null)
                {
                    CloseActiveSketchQuietly(model);
                    RollbackFeaturesCreatedAfter(model, before2);
                    return Error("SolidWorks no pudo crear la pestana multiarista: " + error);
                }
                // Rebuild first, then audit the committed feature independently.
                if (!((IModelDoc2)model).EditRebuild3())
                {
                    CloseActiveSketchQuietly(model);
                    RollbackFeaturesCreatedAfter(model, before2);
                    return Error("SolidWorks creo la pestana multiarista, pero la reconstruccion del modelo fallo.");
                }
                // trim_side_bends is read again with the same default used for creation, so the
                // audit expects the value that was requested.
                bool trimSideBends = BoolArg(args, "trim_side_bends", true);
                EdgeFlangeAudit committedAudit;
                string auditError;
                // Checks the committed feature's parameters against the requested length,
                // thickness, angle, origin, position, gap, edge count and trim setting.
                if (!TryAuditEdgeFlangeFeature(model, created, length, before.Thickness, angleDeg, dimensionOrigin, EdgeFlangePositionTypeFromName(positionName), gap, edges.Count, trimSideBends,
                    out committedAudit, out auditError))
                {
                    CloseActiveSketchQuietly(model);
                    RollbackFeaturesCreatedAfter(model, before2);
                    return Error("La pestana fue revertida porque no supero la validacion geometrica: " + auditError);
                }

                // The expected bend radius comes from the pre-change snapshot when the default is
                // used, and from the custom value otherwise.
                double measuredBendRadius = defaultBend ? before.BendRadius : customBend;
                EdgeFlangeGeometryAudit wallGeometry;
                // The wall measurement uses the corner gap the committed audit read back, not the
                // requested gap, so an automatic or adjusted gap is measured as built.
                if (!TryAuditEdgeFlangeWallGeometry(model, created, contractEdges, length, angleDeg, before.Thickness,
                        measuredBendRadius, committedAudit.CornerGap, dimensionOrigin, EdgeFlangePositionTypeFromName(positionName),
                        supportNormal, flangeDirection, out wallGeometry, out auditError))
                {
                    CloseActiveSketchQuietly(model);
                    RollbackFeaturesCreatedAfter(model, before2);
                    return Error("La pestana fue revertida porque sus paredes reales no superaron la medicion 3D: " + auditError);
                }

                // The list holds only the created feature, so feature, entity_id and the arrays
                // all describe that one feature.
                List<Feature> features = new List<Feature> { created };
                List<string> names = new List<string>();
                List<string> ids = new List<string>();
                foreach (Feature feature in features)
                {
                    names.Add(feature.Name);
                    // Each feature is registered with the identity store. A null reference is
                    // recorded as an empty id, so the ids stay aligned with the names.
                    CadEntityRef reference = _identityStore.Track(model, feature, "feature", feature.Name, feature.GetTypeName2());
                    ids.Add(reference == null ? "" : reference.Id);
                }
                Feature primary = features.LastOrDefault();
                Dictionary<string, object> details = new Dictionary<string, object>
                {
                    ["feature"] = primary == null ? "" : primary.Name,
                    ["entity_id"] = ids.LastOrDefault() ?? "",
                    ["features"] = names.ToArray(),
                    ["entity_ids"] = ids.ToArray()
                };
                // body_integrity_validated is true only when the feature reports no error code and
                // no warning, the measured wall count equals the expected count, and every wall
                // check holds.
                details["details"] = new
                {
                    flange_length = length,
                    angle_degrees = angleDeg,
                    bend_radius = defaultBend ? before.BendRadius : customBend,
                    edge_count = edges.Count,
                    feature_count = features.Count,
                    created_method = edges.Count > 1 ? "single_native_multi_edge_feature" : "single_native_feature",
                    position = positionName,
                    position_type = committedAudit.PositionType,
                    dimension_origin = dimensionOriginName,
                    dimension_origin_type = committedAudit.DimensionOriginType,
                    dimension_origin_type_verified = committedAudit.DimensionOriginType == dimensionOrigin,
                    committed_bend_angle_radians = committedAudit.BendAngle,
                    committed_bend_radius = committedAudit.BendRadius,
                    committed_reverse_offset = committedAudit.ReverseOffset,
                    committed_uses_default_bend_radius = committedAudit.UsesDefaultBendRadius,
                    committed_uses_default_bend_allowance = committedAudit.UsesDefaultBendAllowance,
                    committed_flange_length = committedAudit.FlangeLength,
                    committed_length_normalized = committedAudit.NativeLengthNormalized,
                    corner_gap = committedAudit.CornerGap,
                    gap_mode = gapMode,
                    connected_sketch_junctions = closedSketch,
                    corner_gap_required = !closedSketch || committedAudit.CornerGap > 0d,
                    trim_side_bends = committedAudit.TrimsSideBends,
                    wall_error_code = committedAudit.ErrorCode,
                    wall_validation_warning = committedAudit.HasWarning,
                    measured_wall_count = wallGeometry.MeasuredWallCount,
                    measured_wall_rises = wallGeometry.WallRises,
                    measured_wall_minimum_rise = wallGeometry.MinimumWallRise,
                    measured_wall_maximum_rise = wallGeometry.MaximumWallRise,
                    measured_uniform_wall_rise = wallGeometry.UniformWallRise,
                    measured_common_fold_side = wallGeometry.CommonFoldSide,
                    wall_surfaces = wallGeometry.WallSurfaces.Select(surface => new
                    {
                        edge_length = surface.EdgeLength,
                        along_span = surface.AlongSpan,
                        coverage_ratio = surface.CoverageRatio,
                        normal_span = surface.NormalSpan,
                        surface_area = surface.Area,
                        occupancy_ratio = surface.OccupancyRatio,
                        inner_loop_count = surface.InnerLoopCount,
                        outer_loop_edge_count = surface.OuterLoopEdgeCount,
                        outer_loop_linear_edge_count = surface.OuterLoopLinearEdgeCount,
                        outer_loop_normalized_side_count = surface.OuterLoopNormalizedSideCount,
                        outer_loop_rectangular = surface.OuterLoopRectangular,
                        associated_broad_face_count = surface.AssociatedBroadFaceCount,
                        all_associated_broad_faces_rectangular = surface.AllAssociatedBroadFacesRectangular,
                        broad_face_loops = (surface.BroadFaceLoops ?? new SheetMetalWallLoopAudit[0]).Select(loop => new
                        {
                            along_span = loop.AlongSpan,
                            normal_span = loop.NormalSpan,
                            area = loop.Area,
                            inner_loop_count = loop.InnerLoopCount,
                            edge_count = loop.EdgeCount,
                            linear_edge_count = loop.LinearEdgeCount,
                            normalized_side_count = loop.NormalizedSideCount,
                            projected_edges = loop.ProjectedEdges,
                            rectangular = loop.Rectangular,
                            contract_validated = loop.ContractValidated
                        }).ToArray(),
                        owner_feature_name = surface.OwnerFeatureName,
                        owner_feature_type = surface.OwnerFeatureType
                    }).ToArray(),
                    wall_topology_validated = wallGeometry.WallTopologyValidated,
                    wall_outer_loops_validated = wallGeometry.WallOuterLoopsValidated,
                    wall_surface_symmetry_validated = wallGeometry.WallSurfaceSymmetryValidated,
                    measured_position_algorithm = "measured_wall_planes",
                    body_integrity_validated = committedAudit.ErrorCode == 0 && !committedAudit.HasWarning
                        && wallGeometry.MeasuredWallCount == wallGeometry.ExpectedWallCount
                        && wallGeometry.UniformWallRise && wallGeometry.CommonFoldSide
                        && wallGeometry.WallTopologyValidated && wallGeometry.WallOuterLoopsValidated
                        && wallGeometry.WallSurfaceSymmetryValidated,
                    reverse = reverse
                };
                // Sheet-metal status and the solid-body count are checked after the detailed
                // audits. Visible solid bodies only are counted.
                SheetMetalSnapshot after = CaptureSheetMetalSnapshot(model);
                PartDoc part = model as PartDoc;
                object[] bodies = part == null ? null : part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                // These late failures roll back without closing a sketch, because the rebuild and
                // audits have already finished.
                if (!after.IsSheetMetal)
                {
                    RollbackFeaturesCreatedAfter(model, before2);
                    return Error("Las pestanas se crearon, pero la pieza dejo de ser una chapa nativa verificable.");
                }
                if (bodies == null || bodies.Length != 1)
                {
                    RollbackFeaturesCreatedAfter(model, before2);
                    return Error("Las pestanas no conservaron un unico cuerpo solido de chapa.");
                }
                details["is_sheet_metal"] = true;
                details["solid_body_count"] = bodies.Length;
                details["thickness"] = after.Thickness;
                details["bend_radius"] = after.BendRadius;
                details["k_factor"] = after.KFactor;
                details["has_flat_pattern"] = after.HasFlatPattern;
                // Thickness, bend radius, K-factor and flat-pattern state are taken from the after
                // snapshot, so they describe the part as committed.
                return Ok(details);
            }
            catch (Exception ex)
            {
                // Any exception raised after the baseline was taken, including the stable-edge
                // mismatch, closes any sketch and removes the new features.
                CloseActiveSketchQuietly(model);
                RollbackFeaturesCreatedAfter(model, before2);
                return Error("SolidWorks no pudo construir la pestana de borde: " + ex.Message);

            }
            finally
            {
                // Runs on every exit from the try block, success or failure, so no edge stays
                // selected afterwards.
                try { ((IModelDoc2)model).ClearSelection2(true); } catch { }
            }
        }
    }
}
