/*
 * Helpers for agent tools that drive a SolidWorks model: loose JSON argument readers, feature
 * lookup by name or tracked reference, selection by name, standard view orientation with a check
 * of the resulting rotation, and searches for planar faces and circular edges. Selection helpers
 * clear the model's selection first unless asked to append, and the hide helpers clear it again in
 * finally blocks, so callers should not expect an earlier selection to survive. Geometry searches
 * read solid bodies only, treat bounding boxes as [minX, minY, minZ, maxX, maxY, maxZ] in meters,
 * and return null or false instead of throwing when the API fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor {
    internal sealed partial class SolidWorksAgentToolset {
        /// <summary>
        /// Wraps a synchronous executor as an AgentTool whose ExecuteAsync runs it through RunOnUi;
        /// a null argument object becomes an empty JObject, so executors never see null, and the
        /// cancellation token is not passed on.
        /// </summary>
        AgentTool UiTool(string name, string description, string schema, bool mutating, Func<JObject, object> exec) {
            return new AgentTool {
                Name = name, Description = description, ArgsSchemaHint = schema, Mutating = mutating,
                ExecuteAsync = (args, ct) => RunOnUi(() => exec(args ?? new JObject()))
            };
        }
        /// <summary>
        /// Accepts real JSON booleans plus the strings true/1/yes/si/s and false/0/no/n, compared
        /// after trimming and lower-casing; missing, null or unrecognized values give the fallback.
        /// </summary>
        static bool BoolArg(JObject args, string key, bool fallback = false) {
            JToken token; if (args == null || !args.TryGetValue(key, out token) || token == null || token.Type == JTokenType.Null) return fallback;
            if (token.Type == JTokenType.Boolean) return token.Value<bool>();
            string s = (token.Value<string>() ?? "").Trim().ToLowerInvariant();
            if (s == "true" || s == "1" || s == "yes" || s == "si" || s == "s") return true;
            if (s == "false" || s == "0" || s == "no" || s == "n") return false;
            return fallback;
        }
        static int IntArg(JObject args, string key, int fallback) {
            JToken token; if (args == null || !args.TryGetValue(key, out token) || token == null || token.Type == JTokenType.Null) return fallback;
            // Any conversion failure, such as a non-numeric string, yields the fallback instead of
            // an exception.
            try { return token.Value<int>(); } catch { return fallback; }
        }
        /// <summary>
        /// Reads a length given in millimeters and returns meters, with a heuristic for values that
        /// already look like meters.
        /// </summary>
        static double LengthInMetersFromMillimeters(JObject args, string key, double fallbackMeters) {
            JToken token; if (args == null || !args.TryGetValue(key, out token) || token == null || token.Type == JTokenType.Null) return fallbackMeters;
            double mm; try { mm = token.Value<double>(); } catch { return fallbackMeters; }
            // Zero and negative inputs are returned unchanged and unscaled, so a caller can test
            // them with its own sign check.
            if (mm <= 0) return mm;
            // Values up to 0.005 are taken as already in meters; for example 25 becomes 0.025,
            // while 0.003 stays 0.003.
            return mm <= 0.005 ? mm : mm / 1000.0;
        }
        /// <summary>
        /// Reduces a selection path to a bare name by trimming spaces and quotes, then cutting at
        /// the first '/' and then the first '@'; for example "Sketch1@Part/x" becomes "Sketch1".
        /// </summary>
        static string CleanFeaturePath(string path) {
            string p = (path ?? "").Trim().Trim('"');
            int slash = p.IndexOf('/'); if (slash >= 0) p = p.Substring(0, slash);
            int at = p.IndexOf('@'); if (at >= 0) p = p.Substring(0, at);
            return p.Trim();
        }
        /// <summary>
        /// Linear, case-insensitive walk of the top-level feature list returning the first match;
        /// the 5000-step guard stops the loop on very long or cyclic lists, so later features are
        /// never found.
        /// </summary>
        static Feature FindFeatureByName(ModelDoc2 model, string name) {
            if (model == null || string.IsNullOrWhiteSpace(name)) return null;
            Feature f = model.FirstFeature() as Feature;
            for (int i = 0; f != null && i++ < 5000; f = f.GetNextFeature() as Feature)
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }
        /// <summary>
        /// Prefers the identity store's resolution of the tracked reference and only falls back to
        /// a name search when that is not a Feature.
        /// </summary>
        Feature ResolveTrackedFeature(ModelDoc2 model, CadEntityRef reference, string fallbackName) {
            Feature resolved = _identityStore.Resolve(model, reference) as Feature;
            return resolved ?? FindFeatureByName(model, fallbackName);
        }
        /// <summary>
        /// References are resolved first, then plain fallback names; results keep first-seen order
        /// and drop case-insensitive duplicates, and names that resolve to nothing are silently
        /// skipped.
        /// </summary>
        List<string> ResolveTrackedFeatureNames(ModelDoc2 model, IEnumerable<CadEntityRef> references, IEnumerable<string> fallbackNames) {
            var names = new List<string>();
            foreach (CadEntityRef reference in references ?? Enumerable.Empty<CadEntityRef>()) {
                Feature feature = ResolveTrackedFeature(model, reference, reference == null ? "" : reference.FallbackName);
                if (feature != null && !names.Contains(feature.Name, StringComparer.OrdinalIgnoreCase)) names.Add(feature.Name);
            }
            foreach (string fallback in fallbackNames ?? Enumerable.Empty<string>()) {
                Feature feature = FindFeatureByName(model, fallback);
                if (feature != null && !names.Contains(feature.Name, StringComparer.OrdinalIgnoreCase)) names.Add(feature.Name);
            }
            return names;
        }
        /// <summary>
        /// Registers the feature with the identity store under kind "feature" with its current name
        /// and type name; a null feature yields null, which TrackFeatures filters out.
        /// </summary>
        CadEntityRef TrackFeature(ModelDoc2 model, Feature feature) {
            return feature == null ? null : _identityStore.Track(model, feature, "feature", feature.Name, feature.GetTypeName2() ?? "");
        }
        List<CadEntityRef> TrackFeatures(ModelDoc2 model, IEnumerable<Feature> features) {
            return (features ?? Enumerable.Empty<Feature>()).Select(feature => TrackFeature(model, feature)).Where(reference => reference != null).ToList();
        }
        /// <summary>
        /// Selects an entity by cleaned name, trying a list of SelectByID2 type strings in order
        /// and reporting which one succeeded through selectedType.
        /// </summary>
        static bool SelectByPathInternal(ModelDoc2 model, string path, bool append, int mark, out string selectedType) {
            selectedType = "";
            if (model == null) return false;
            string id = CleanFeaturePath(path);
            if (string.IsNullOrWhiteSpace(id)) return false;
            ModelDocExtension ext = model.Extension;
            if (ext == null) return false;
            // When not appending, the selection is cleared first so only the new entity ends up
            // selected.
            if (!append) model.ClearSelection2(true);
            string[] types;
            // If a feature with that name exists, its type name decides which selection types are
            // tried first: sketch or profile features, planes, axes, or the body-feature order for
            // everything else.
            Feature feature = FindFeatureByName(model, id);
            if (feature != null) {
                string ft = feature.GetTypeName2() ?? "";
                if (ft.IndexOf("Sketch", StringComparison.OrdinalIgnoreCase) >= 0 || ft.IndexOf("ProfileFeature", StringComparison.OrdinalIgnoreCase) >= 0) types = new[] { "SKETCH", "BODYFEATURE", "" };
                else if (ft.IndexOf("RefPlane", StringComparison.OrdinalIgnoreCase) >= 0 || ft.IndexOf("Plane", StringComparison.OrdinalIgnoreCase) >= 0) types = new[] { "PLANE", "DATUMPLANE", "BODYFEATURE", "" };
                else if (ft.IndexOf("Axis", StringComparison.OrdinalIgnoreCase) >= 0) types = new[] { "AXIS", "DATUMAXIS", "BODYFEATURE", "" };
                else types = new[] { "BODYFEATURE", "SKETCH", "PLANE", "AXIS", "" };
            } else {
                // For names that are not features, the id is mapped through PlaneFeatureName; a
                // result of "Front Plane" from anything other than "front" or "frontal" keeps the
                // original id and tries broad types including faces and edges, otherwise the
                // mapped plane name is tried as a plane only.
                string canonicalPlane = PlaneFeatureName(id);
                if (string.Equals(canonicalPlane, "Front Plane", StringComparison.OrdinalIgnoreCase) && !string.Equals(id, "front", StringComparison.OrdinalIgnoreCase) && !string.Equals(id, "frontal", StringComparison.OrdinalIgnoreCase))
                    types = new[] { "BODYFEATURE", "SKETCH", "PLANE", "AXIS", "FACE", "EDGE", "" };
                else { id = canonicalPlane; types = new[] { "PLANE", "DATUMPLANE", "" }; }
            }
            // The empty type string, always last in each list, lets SelectByID2 try the name
            // without a type filter; an exception on one type just moves on to the next.
            foreach (string t in types) {
                try {
                    if (ext.SelectByID2(id, t, 0.0, 0.0, 0.0, append, mark, null, 0)) {
                        selectedType = t;
                        return true;
                    }
                } catch { }
            }
            return false;
        }
        /// <summary>
        /// Maps English names and a few aliases to a canonical name and the API's standard view;
        /// null defaults to isometric, and unknown names return false with a front view placeholder
        /// that callers must ignore.
        /// </summary>
        static bool TryResolveStandardView(string viewName, out string canonicalName, out swStandardViews_e standardView) {
            string v = (viewName ?? "isometric").Trim().ToLowerInvariant();
            switch (v) {
                case "front": case "frontal": canonicalName = "front"; standardView = swStandardViews_e.swFrontView; return true;
                case "back": case "posterior": canonicalName = "back"; standardView = swStandardViews_e.swBackView; return true;
                case "top": case "superior": canonicalName = "top"; standardView = swStandardViews_e.swTopView; return true;
                case "bottom": case "inferior": canonicalName = "bottom"; standardView = swStandardViews_e.swBottomView; return true;
                case "right": case "derecha": canonicalName = "right"; standardView = swStandardViews_e.swRightView; return true;
                case "left": case "izquierda": canonicalName = "left"; standardView = swStandardViews_e.swLeftView; return true;
                case "trimetric": canonicalName = "trimetric"; standardView = swStandardViews_e.swTrimetricView; return true;
                case "dimetric": canonicalName = "dimetric"; standardView = swStandardViews_e.swDimetricView; return true;
                case "iso": case "isometric": case "isometrica": canonicalName = "isometric"; standardView = swStandardViews_e.swIsometricView; return true;
                default: canonicalName = ""; standardView = swStandardViews_e.swFrontView; return false;
            }
        }
        /// <summary>
        /// Copies an orientation array into doubles using invariant culture; arrays shorter than
        /// nine entries are rejected and at most sixteen entries are kept, so a full 4x4 transform
        /// array is truncated to its first sixteen values.
        /// </summary>
        static double[] ConvertOrientationValues(object value) {
            if (value == null) return new double[0];
            try {
                Array arr = value as Array;
                if (arr == null || arr.Length < 9) return new double[0];
                int take = Math.Min(arr.Length, 16);
                double[] floats = new double[take];
                for (int i = 0; i < take; i++) floats[i] = Convert.ToDouble(arr.GetValue(i), CultureInfo.InvariantCulture);
                return floats;
            } catch { return new double[0]; }
        }
        /// <summary>
        /// Accepts either a raw array or a transform object, trying the array form first, then
        /// MathTransform.ArrayData, then any ArrayData property found by reflection; every failure
        /// ends as an empty array.
        /// </summary>
        static double[] GetOrientationMatrix(object transformOrValues) {
            if (transformOrValues == null) return new double[0];
            double[] values = ConvertOrientationValues(transformOrValues);
            if (values.Length >= 9) return values;
            try {
                MathTransform transform = transformOrValues as MathTransform;
                if (transform != null) return ConvertOrientationValues(transform.ArrayData);
                System.Reflection.PropertyInfo property = transformOrValues.GetType().GetProperty("ArrayData");
                if (property != null) return ConvertOrientationValues(property.GetValue(transformOrValues, null));
            } catch { }
            return new double[0];
        }
        /// <summary>
        /// Compares the leading nine values as a row-major 3x3 rotation with an absolute tolerance
        /// of 1e-6 per entry; with transposeSecond the second matrix is read column by column.
        /// </summary>
        static bool MatricesMatch(double[] first, double[] second, bool transposeSecond = false) {
            if (first == null || second == null || first.Length < 9 || second.Length < 9) return false;
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++) {
                    int a = row * 3 + col;
                    int b = transposeSecond ? col * 3 + row : a;
                    if (Math.Abs(first[a] - second[b]) > 1e-6) return false;
                }
            return true;
        }
        /// <summary>
        /// Accepts a match in either orientation so matrices stored row-major and column-major
        /// still compare equal.
        /// </summary>
        static bool RotationMatricesMatch(double[] first, double[] second) {
            return MatricesMatch(first, second, false) || MatricesMatch(first, second, true);
        }
        /// <summary>
        /// Shows a standard view, zooms to fit and then verifies the active view's rotation against
        /// the model's own rotation for that view.
        /// </summary>
        static StandardViewApplication ApplyStandardView(ModelDoc2 model, string viewName) {
            // The result starts failed with empty matrices, so every early return and the catch
            // below report Success false with whatever fields were filled so far.
            var result = new StandardViewApplication { Success = false, CanonicalName = "", OrientationMatrix = new double[0], ExpectedOrientationMatrix = new double[0] };
            if (model == null) return result;
            string canonical; swStandardViews_e standardView;
            if (!TryResolveStandardView(viewName, out canonical, out standardView)) return result;
            result.CanonicalName = canonical;
            result.StandardViewId = (int)standardView;
            try {
                ModelView before = model.ActiveView as ModelView;
                // The orientation before the change is captured only to compute OrientationChanged
                // later.
                double[] beforeMatrix = GetOrientationMatrix(before == null ? null : before.Orientation3);
                object targetTransform = model.GetStandardViewRotation((int)standardView);
                MathTransform targetMathTransform = targetTransform as MathTransform;
                result.ExpectedOrientationMatrix = GetOrientationMatrix(targetTransform);
                model.ShowNamedView2("", (int)standardView);
                model.ViewZoomtofit2();
                model.GraphicsRedraw2();
                ModelView after = model.ActiveView as ModelView;
                result.OrientationMatrix = GetOrientationMatrix(after == null ? null : after.Orientation3);
                result.OrientationMatchesRequested = RotationMatricesMatch(result.OrientationMatrix, result.ExpectedOrientationMatrix);
                // If the named view did not produce the expected rotation, the target transform is
                // assigned directly to the active view, redrawn and refitted, then compared again.
                if (!result.OrientationMatchesRequested && after != null && targetMathTransform != null) {
                    after.Orientation3 = targetMathTransform;
                    after.GraphicsRedraw(null);
                    model.ViewZoomtofit2();
                    model.GraphicsRedraw2();
                    result.UsedDirectOrientationFallback = true;
                    result.OrientationMatrix = GetOrientationMatrix(after.Orientation3);
                    result.OrientationMatchesRequested = RotationMatricesMatch(result.OrientationMatrix, result.ExpectedOrientationMatrix);
                }
                // When the starting orientation could not be read, OrientationChanged stays false
                // even if the view did move.
                result.OrientationChanged = beforeMatrix.Length >= 9 && !RotationMatricesMatch(beforeMatrix, result.OrientationMatrix);
                // Success needs both matrices to be readable and to match; an unreadable expected
                // matrix means failure even when the view changed.
                result.Success = result.OrientationMatrix.Length >= 9 && result.ExpectedOrientationMatrix.Length >= 9 && result.OrientationMatchesRequested;
                return result;
            } catch { return result; }
        }
        static bool SetStandardView(ModelDoc2 model, string viewName) {
            return ApplyStandardView(model, viewName).Success;
        }
        /// <summary>
        /// Parses text with meters as the default unit through CadUnitService and returns the
        /// fallback whenever parsing fails.
        /// </summary>
        static double ParseDimensionValueToMeters(string text, double fallback) {
            double value; bool isMeters; return CadUnitService.TryParseLength(text, CadLengthUnit.Meter, out value, out isMeters) ? value : fallback;
        }
        /// <summary>
        /// Finds the largest planar face of the solid bodies lying at height y that also crosses
        /// the Y axis.
        /// </summary>
        static Face2 FindPlanarFaceAtY(PartDoc part, double y, double tolerance) {
            try {
                object[] bodies = part == null ? null : part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                if (bodies == null) return null;
                Face2 best = null; double bestArea = 0;
                foreach (object bodyObj in bodies) {
                    Body2 body = bodyObj as Body2;
                    object[] faces = body == null ? null : body.GetFaces() as object[];
                    if (faces == null) continue;
                    foreach (object faceObj in faces) {
                        Face2 face = faceObj as Face2;
                        Surface surface = face == null ? null : face.GetSurface() as Surface;
                        if (surface == null || !surface.IsPlane()) continue;
                        double[] box = face.GetBox() as double[];
                        if (box == null || box.Length < 6) continue;
                        double faceMinY = Math.Min(box[1], box[4]);
                        double faceMaxY = Math.Max(box[1], box[4]);
                        double faceCenterY = (faceMinY + faceMaxY) / 2.0;
                        double faceThickness = faceMaxY - faceMinY;
                        // A face passes the height test if its box center is within tolerance of y
                        // or its Y span, widened by tolerance, contains y.
                        if (Math.Abs(faceCenterY - y) > tolerance && !(faceMinY <= y + tolerance && faceMaxY >= y - tolerance)) continue;
                        // Faces thicker than six tolerances in Y are skipped, which keeps only
                        // faces close to horizontal; with the default 0.00025 the limit is 0.0015.
                        if (faceThickness > tolerance * 6.0) continue;
                        double minX = Math.Min(box[0], box[3]), maxX = Math.Max(box[0], box[3]);
                        double minZ = Math.Min(box[2], box[5]), maxZ = Math.Max(box[2], box[5]);
                        // The face's X and Z extents must straddle zero within tolerance, so only
                        // faces that reach the Y axis qualify.
                        if (minX > tolerance || maxX < -tolerance || minZ > tolerance || maxZ < -tolerance) continue;
                        double area = 0;
                        try { area = face.GetArea(); } catch { area = 0; }
                        // Largest area wins; a face whose area cannot be read counts as zero and
                        // is kept only if nothing else qualifies first.
                        if (best == null || area > bestArea) { best = face; bestArea = area; }
                    }
                }
                return best;
            } catch {
                return null;
            }
        }
        /// <summary>
        /// True only for part documents with at least one solid body; assemblies, drawings and API
        /// failures give false.
        /// </summary>
        static bool PartContainsSolidGeometry(ModelDoc2 model) {
            if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocPART) return false;
            try {
                PartDoc part = model as PartDoc;
                object[] bodies = part == null ? null : part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                return bodies != null && bodies.Length > 0;
            } catch { return false; }
        }
        static bool SelectPlanarFaceAtY(ModelDoc2 model, double y) {
            return SelectPlanarFaceAtY(model, y, 0.00025);
        }
        /// <summary>
        /// Tolerance is floored at 0.00002; the chosen face replaces the current selection.
        /// </summary>
        static bool SelectPlanarFaceAtY(ModelDoc2 model, double y, double tolerance) {
            PartDoc part = model as PartDoc;
            Face2 face = FindPlanarFaceAtY(part, y, Math.Max(0.00002, tolerance));
            Entity entity = face as Entity;
            if (entity != null) {
                model.ClearSelection2(true);
                return entity.Select4(false, null);
            }
            return false;
        }
        /// <summary>
        /// Fires a ray straight down the Y axis from above the body and selects the face it hits.
        /// </summary>
        static bool SelectTopFaceByRay(ModelDoc2 model, double y, double bodyDiameter) {
            ModelDocExtension ext = model == null ? null : model.Extension;
            if (ext == null) return false;
            try {
                model.ClearSelection2(true);
                // The start height clears the target by at least 0.02; for y = 0.05 and diameter
                // 0.03 it is 0.05 + max(0.02, 0.08) = 0.13.
                double rayY = y + Math.Max(0.02, Math.Abs(y) + Math.Max(bodyDiameter, 0.01));
                // Ray radius is 3% of the diameter clamped to [0.00005, 0.0005]; for diameter
                // 0.03, 0.0009 is clamped to 0.0005.
                double tolerance = Math.Max(0.00005, Math.Min(Math.Max(bodyDiameter, 0.001) * 0.03, 0.0005));
                int selectType = (int)swSelectType_e.swSelFACES;
                return ext.SelectByRay(0, rayY, 0, 0, -1, 0, tolerance, selectType, false, 0, 0);
            } catch {
                if (model != null) model.ClearSelection2(true);
                return false;
            }
        }
        /// <summary>
        /// Finds a circular edge of the given diameter, optionally preferring the one whose center
        /// lies furthest along the part's longest axis (preferMaxY) or nearest its start
        /// (preferMinY).
        /// </summary>
        static Edge FindCircularEdge(PartDoc part, double targetDiameter, bool preferMaxY = false, bool preferMinY = false) {
            try {
                object[] bodies = part == null ? null : part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                if (bodies == null) return null;
                Edge first = null, best = null;
                double bestY = preferMinY ? double.MaxValue : double.MinValue;
                // Despite the Y names, the compared coordinate is the center component on the
                // part's longest box axis.
                int longitudinalAxis = GetLongitudinalAxis(part);
                double targetRadius = targetDiameter > 0 ? targetDiameter / 2.0 : 0;
                foreach (object bodyObj in bodies) {
                    Body2 body = bodyObj as Body2;
                    object[] edges = body == null ? null : body.GetEdges() as object[];
                    if (edges == null) continue;
                    foreach (object edgeObj in edges) {
                        Edge edge = edgeObj as Edge;
                        Curve curve = edge == null ? null : edge.GetCurve() as Curve;
                        if (curve == null || !curve.IsCircle()) continue;
                        if (first == null) first = edge;
                        double radius = 0;
                        double centerY = 0;
                        try {
                            double[] p = curve.CircleParams as double[];
                            // CircleParams holds the center in entries 0-2 and the radius in entry
                            // 6; when unreadable, radius and center stay zero, so such edges match
                            // only when no diameter is requested.
                            if (p != null && p.Length >= 7) { centerY = p[longitudinalAxis]; radius = p[6]; }
                        } catch { }
                        // A non-positive target diameter accepts any circle; otherwise the radius
                        // must be within 5% of the target, but never tighter than 0.00001.
                        bool matches = targetRadius <= 0 || (radius > 0 && Math.Abs(radius - targetRadius) <= Math.Max(0.00001, targetRadius * 0.05));
                        if (!matches) continue;
                        // With no end preference the first matching edge in body and edge order is
                        // returned.
                        if (!preferMaxY && !preferMinY) return edge;
                        if (best == null || (preferMaxY && centerY > bestY) || (preferMinY && centerY < bestY)) {
                            best = edge;
                            bestY = centerY;
                        }
                    }
                }
                if (best != null) return best;
                // With a target diameter and no match the result is null; with no target the first
                // circular edge seen is returned.
                return targetRadius <= 0 ? first : null;
            } catch { return null; }
        }
        /// <summary>
        /// Returns 0, 1 or 2 for the X, Y or Z axis with the largest part box extent; ties favor X,
        /// then Y, and a missing box defaults to Z.
        /// </summary>
        static int GetLongitudinalAxis(PartDoc part) {
            try {
                double[] box = part == null ? null : part.GetPartBox(true) as double[];
                if (box == null || box.Length < 6) return 2;
                double dx = Math.Abs(box[3] - box[0]);
                double dy = Math.Abs(box[4] - box[1]);
                double dz = Math.Abs(box[5] - box[2]);
                if (dx >= dy && dx >= dz) return 0;
                if (dy >= dz) return 1;
            } catch { }
            return 2;
        }
        /// <summary>
        /// Adds an equal-distance 45 degree chamfer of the given width to one circular edge; a
        /// non-positive width or non-part document returns null.
        /// </summary>
        static Feature ApplyChamferToCircularEdge(ModelDoc2 model, double targetDiameter, bool preferMaxY, bool preferMinY, double width) {
            if (width <= 0) return null;
            PartDoc part = model as PartDoc;
            if (part == null) return null;
            Edge edge = FindCircularEdge(part, targetDiameter, preferMaxY, preferMinY);
            // When an end is preferred and no edge has the requested diameter, the search is
            // repeated accepting any circular edge at that end.
            if (edge == null && (preferMaxY || preferMinY)) {
                edge = FindCircularEdge(part, 0, preferMaxY, preferMinY);
            }
            Entity entity = edge as Entity;
            if (entity == null) return null;
            try {
                model.ClearSelection2(true);
                if (!entity.Select4(false, null)) return null;
                FeatureManager fm = model.FeatureManager;
                if (fm == null) return null;
                // Requires the edge to be the only selection; the selection is cleared afterwards
                // whether or not a feature was created.
                Feature chamfer = fm.InsertFeatureChamfer(0, (int)swFeatureChamferType_e.swFeatureChamferAngleDistance, width, Math.PI / 4.0, 0, 0, 0, 0);
                model.ClearSelection2(true);
                return chamfer;
            } catch {
                model.ClearSelection2(true);
                return null;
            }
        }
        /// <summary>
        /// Hides dimensions and blanks each sketch or profile sub-feature of a feature, visiting at
        /// most 100 sub-features.
        /// </summary>
        static void HideSketchSubFeatures(ModelDoc2 model, Feature feature) {
            if (model == null || feature == null) return;
            try {
                Feature sub = feature.GetFirstSubFeature() as Feature;
                for (int guard = 0; sub != null && guard++ < 100; sub = sub.GetNextSubFeature() as Feature) {
                    string type = sub.GetTypeName2() ?? "";
                    if (type.IndexOf("Sketch", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("ProfileFeature", StringComparison.OrdinalIgnoreCase) >= 0) {
                        model.ClearSelection2(true);
                        if (sub.Select2(false, 0)) {
                            // Each hide call is wrapped on its own so a failure in one still lets
                            // the other run.
                            try { model.HideFeatureDimensions(); } catch { }
                            try { model.BlankSketch(); } catch { }
                        }
                    }
                }
            } catch { } finally {
                try { model.ClearSelection2(true); } catch { }
            }
        }
        /// <summary>
        /// Hides only the dimensions of the feature itself and leaves the selection empty
        /// afterwards.
        /// </summary>
        static void HideFeatureDimensionsSafe(ModelDoc2 model, Feature feature) {
            if (model == null || feature == null) return;
            try {
                model.ClearSelection2(true);
                if (feature.Select2(false, 0)) model.HideFeatureDimensions();
            } catch { } finally {
                try { model.ClearSelection2(true); } catch { }
            }
        }
        /// <summary>
        /// Hides the feature's dimensions, blanks it as a sketch and as reference geometry; each
        /// call is independent, so whichever applies to the feature's type can take effect while
        /// the others fail quietly.
        /// </summary>
        static void HideFeatureGeometrySafe(ModelDoc2 model, Feature feature) {
            if (model == null || feature == null) return;
            try {
                model.ClearSelection2(true);
                if (feature.Select2(false, 0)) {
                    try { model.HideFeatureDimensions(); } catch { }
                    try { model.BlankSketch(); } catch { }
                    try { model.BlankRefGeom(); } catch { }
                }
            } catch { } finally {
                try { model.ClearSelection2(true); } catch { }
            }
        }
        /// <summary>
        /// Collects the top-level feature names into a case-insensitive set, up to the same
        /// 5000-feature guard as the name search; on any API failure the names gathered so far are
        /// returned.
        /// </summary>
        static HashSet<string> CaptureFeatureNames(ModelDoc2 model) {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                Feature feature = model == null ? null : model.FirstFeature() as Feature;
                for (int guard = 0; feature != null && guard++ < 5000; feature = feature.GetNextFeature() as Feature) {
                    if (!string.IsNullOrWhiteSpace(feature.Name)) names.Add(feature.Name);
                }
            } catch { }
            return names;
        }
    }
}
