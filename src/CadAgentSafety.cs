/*
 * Screens agent tool calls against CAD file rules and takes snapshots of the active SolidWorks
 * document. CadSafetyPolicy.Validate checks for missing tools, oversized arguments and raw API
 * calls that are not allowed. It then passes each nested argument whose name looks path-like
 * through ValidatePath, and for the generic API category it also scans every string value for
 * anything that resembles a path, URL or file name. CadSessionState.Capture reads document,
 * selection, sketch, feature-tree, body and sheet-metal facts; each block is guarded, so a failing
 * interop call leaves its defaults, and ToPromptSummary serializes a subset as JSON.
 * CadDocumentRevisionToken records a document's identity and update stamp so a later Matches call
 * can tell whether the same document is still unchanged.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarsaLor
{
    /// <summary>
    /// Outcome of a safety check; Error is only set by Reject, so an allowed result carries a null
    /// Error.
    /// </summary>
    internal sealed class CadSafetyResult
    {
        public bool Allowed { get; set; }
        public string Error { get; set; }
    }

    internal sealed class CadSafetyPolicy
    {
        /// <summary>
        /// Extensions that ValidatePath accepts for path-like arguments, compared ignoring case, so
        /// ".SLDPRT" passes. LooksLikeExternalLocation also treats any string ending in one of
        /// these as a file reference.
        /// </summary>
        private static readonly HashSet<string> AllowedFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".sldprt", ".sldasm", ".slddrw", ".step", ".stp", ".iges", ".igs", ".x_t", ".x_b", ".stl", ".3mf", ".dxf", ".dwg", ".pdf", ".png", ".jpg", ".jpeg", ".bmp"
        };

        /// <summary>
        /// Used only by LooksLikeExternalLocation: a generic-API string ending in one of these
        /// counts as an external file reference even without any path separator.
        /// </summary>
        private static readonly HashSet<string> ExecutableFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".dll", ".exe", ".com", ".msi", ".ps1", ".bat", ".cmd", ".vbs", ".js", ".jar", ".scr"
        };

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned; a call that passes them
        /// all gets Allowed true and no Error. A null args is treated as an empty object
        /// throughout.
        /// </summary>
        public CadSafetyResult Validate(AgentTool tool, JObject args, bool rawApiAllowed)
        {
            if (tool == null) return Reject("La herramienta solicitada no existe.");
            // Limit on the serialized JSON length: 32 * 1024 = 32768 characters, so arguments
            // serializing to 40000 characters are rejected before any path is examined.
            string serializedArgs = Newtonsoft.Json.JsonConvert.SerializeObject(args ?? new JObject());
            if (serializedArgs.Length > 32 * 1024)
                return Reject("Los argumentos de la herramienta exceden el limite seguro.");
            // Falls back to metadata built from the tool itself when none is attached, so the
            // category checks always have an object to read.
            CadToolMetadata metadataForCategory = tool.Metadata ?? CadToolMetadata.FromTool(tool);
            // This check ignores case like the flag below, so a category such as "API" is
            // rejected here too when raw API access is not allowed.
            if (string.Equals(metadataForCategory.Category, "api", StringComparison.OrdinalIgnoreCase) && !rawApiAllowed)
                return Reject("El acceso generico a la API de SolidWorks no esta autorizado para esta tarea.");
            // When the category is api and raw access is allowed, this flag makes every path-like
            // argument fail in ValidatePath and turns on the extra string scan after the loop.
            bool genericApiTool = string.Equals(metadataForCategory.Category, "api", StringComparison.OrdinalIgnoreCase);

            // EnumerateProperties descends into nested objects and arrays, so a property such as
            // options.outputFile deep in the arguments is checked too.
            foreach (JProperty property in EnumerateProperties(args ?? new JObject()))
            {
                string name = property.Name.ToLowerInvariant();
                // Matching is by lowercased substring, so names like "targetPath", "FileName" or
                // "profile" (which contains "file") all qualify.
                if (!(name.Contains("path") || name.Contains("file") || name.Contains("destination")))
                    continue;
                // Non-string values under a path-like name are skipped here, but properties nested
                // inside them are still produced by the enumeration.
                string path = property.Value.Type == JTokenType.String ? property.Value.Value<string>() : null;
                if (string.IsNullOrWhiteSpace(path)) continue;
                CadSafetyResult pathResult = ValidatePath(tool, path, genericApiTool);
                if (!pathResult.Allowed) return pathResult;
                // For open_file each path-like value must be absolute and exist on disk, so
                // "part.sldprt" is rejected as relative. These checks run after ValidatePath, so
                // the extension rule applies first.
                if (string.Equals(tool.Name, "open_file", StringComparison.OrdinalIgnoreCase) && !Path.IsPathRooted(path))
                    return Reject("open_file requiere una ruta absoluta.");
                if (string.Equals(tool.Name, "open_file", StringComparison.OrdinalIgnoreCase) && !File.Exists(path))
                    return Reject("El archivo solicitado no existe.");
            }
            if (genericApiTool)
            {
                // Scans every string value at any depth, not only path-like names; the first one
                // that looks like a path, URL or file name rejects the call. Example:
                // {"method":"OpenDoc","name":"bracket.step"} fails on the .step extension.
                string externalReference = EnumerateStringValues(args ?? new JObject()).FirstOrDefault(LooksLikeExternalLocation);
                if (!string.IsNullOrWhiteSpace(externalReference))
                    return Reject("Las rutas, URL y archivos externos no se permiten en el puente generico. Usa una herramienta tipada con contrato de archivo.");
            }
            return new CadSafetyResult { Allowed = true };
        }

        /// <summary>
        /// Checks one path-like value: embedded NUL, CR or LF characters are rejected first, then
        /// any path at all when the tool belongs to the generic API category.
        /// </summary>
        private static CadSafetyResult ValidatePath(AgentTool tool, string path, bool apiTool)
        {
            if (path.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0) return Reject("La ruta contiene caracteres no validos.");
            if (apiTool) return Reject("Las rutas de archivo no se permiten dentro de sw_api_invoke. Usa una herramienta tipada y verificable.");
            // A path with no extension, such as "C:\\out\\result", passes; only an extension that
            // is present and not in AllowedFileExtensions is rejected, so "model.exe" fails with
            // ".exe" in the message.
            string extension = Path.GetExtension(path);
            if (!string.IsNullOrWhiteSpace(extension) && !AllowedFileExtensions.Contains(extension))
                return Reject("El tipo de archivo no esta permitido para operaciones CAD: " + extension);
            return new CadSafetyResult { Allowed = true };
        }

        /// <summary>
        /// Depth-first: each property is yielded before the properties nested in its value, and
        /// array elements are descended into, so every property at every depth appears once.
        /// Scalars yield nothing.
        /// </summary>
        private static IEnumerable<JProperty> EnumerateProperties(JToken token)
        {
            if (token is JObject obj)
                foreach (JProperty property in obj.Properties())
                {
                    yield return property;
                    foreach (JProperty nested in EnumerateProperties(property.Value))
                        yield return nested;
                }
            else if (token is JArray array)
                foreach (JToken item in array)
                    foreach (JProperty nested in EnumerateProperties(item))
                        yield return nested;
        }

        /// <summary>
        /// Yields every string-typed token beneath the given one in document order; property names
        /// are never yielded, only values, because a JProperty's child is its value.
        /// </summary>
        private static IEnumerable<string> EnumerateStringValues(JToken token)
        {
            if (token == null) yield break;
            if (token.Type == JTokenType.String)
            {
                yield return token.Value<string>();
                yield break;
            }
            foreach (JToken child in token.Children())
                foreach (string value in EnumerateStringValues(child))
                    yield return value;
        }

        private static bool LooksLikeExternalLocation(string value)
        {
            string text = (value ?? "").Trim();
            if (text.Length == 0) return false;
            if (text.Length >= 2 && char.IsLetter(text[0]) && text[1] == ':') return true;
            if (Path.IsPathRooted(text) || text.StartsWith("\\\\", StringComparison.Ordinal) || text.IndexOf('/') >= 0 || text.IndexOf('\\') >= 0)
                return true;
            Uri uri;
            if (Uri.TryCreate(text, UriKind.Absolute, out uri) && !string.IsNullOrWhiteSpace(uri.Scheme)) return true;
            string extension = Path.GetExtension(text);
            return AllowedFileExtensions.Contains(extension) || ExecutableFileExtensions.Contains(extension);
        }

        /// <summary>
        /// Builds every failure result, so Allowed false always comes with a message.
        /// </summary>
        private static CadSafetyResult Reject(string error) => new CadSafetyResult { Allowed = false, Error = error };
    }

    /// <summary>
    /// Name, type name and suppression flag of one feature-tree entry, as read during
    /// CadSessionState.Capture.
    /// </summary>
    internal sealed class CadFeatureState
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsSuppressed { get; set; }
    }

    /// <summary>
    /// Identity plus update stamp of a document at one moment; two tokens match only when both were
    /// captured successfully and their stamp, type, title, path and configuration name all agree.
    /// </summary>
    internal sealed class CadDocumentRevisionToken
    {
        public bool Available { get; set; }
        public int UpdateStamp { get; set; }
        public string DocumentTitle { get; set; }
        public string DocumentPath { get; set; }
        public int DocumentType { get; set; }
        public string ConfigurationName { get; set; }

        /// <summary>
        /// Returns a token with Available false when model is null or any interop read throws; a
        /// null title, path or configuration name is stored as an empty string.
        /// </summary>
        public static CadDocumentRevisionToken Capture(SolidWorks.Interop.sldworks.ModelDoc2 model)
        {
            CadDocumentRevisionToken token = new CadDocumentRevisionToken();
            if (model == null) return token;
            try
            {
                SolidWorks.Interop.sldworks.Configuration configuration = model.ConfigurationManager == null ? null : model.ConfigurationManager.ActiveConfiguration;
                token.DocumentTitle = model.GetTitle() ?? "";
                token.DocumentPath = model.GetPathName() ?? "";
                token.DocumentType = model.GetType();
                token.ConfigurationName = configuration == null ? "" : configuration.Name ?? "";
                token.UpdateStamp = model.GetUpdateStamp();
                token.Available = true;
            }
            catch { token.Available = false; }
            return token;
        }

        /// <summary>
        /// Captures the model again now and compares it with this token; returns false when this
        /// token was unavailable or model is null, so an unreadable document never counts as
        /// unchanged.
        /// </summary>
        public bool Matches(SolidWorks.Interop.sldworks.ModelDoc2 model)
        {
            if (!Available || model == null) return false;
            CadDocumentRevisionToken current = Capture(model);
            return IsSameAs(current);
        }

        /// <summary>
        /// Strings compare ignoring case, with null equal to empty; the numbers must match exactly.
        /// Example: a token with UpdateStamp 41 does not match a new capture reading 42 after the
        /// model was edited.
        /// </summary>
        public bool IsSameAs(CadDocumentRevisionToken current)
        {
            return Available && current != null && current.Available && current.UpdateStamp == UpdateStamp &&
                current.DocumentType == DocumentType &&
                string.Equals(current.DocumentTitle ?? "", DocumentTitle ?? "", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(current.DocumentPath ?? "", DocumentPath ?? "", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(current.ConfigurationName ?? "", ConfigurationName ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Snapshot of the active document for prompts. The defaults describe a state where nothing was
    /// read: no document, rebuild succeeded, constraint status and bend allowance type -1,
    /// millimeters at 0.001 meters per unit.
    /// </summary>
    internal sealed class CadSessionState
    {
        /// <summary>
        /// Set when the object is constructed and not included in ToPromptSummary.
        /// </summary>
        public DateTime CapturedAtUtc { get; set; } = DateTime.UtcNow;
        public bool HasActiveDocument { get; set; }
        public string DocumentTitle { get; set; }
        public string DocumentPath { get; set; }
        public string DocumentType { get; set; }
        public bool IsDirty { get; set; }
        public bool RebuildSucceeded { get; set; } = true;
        public CadDocumentRevisionToken DocumentRevision { get; set; }
        public int BodyCount { get; set; }
        public int FaceCount { get; set; }
        public int EdgeCount { get; set; }
        public double Volume { get; set; }
        public double SurfaceArea { get; set; }
        public int FeatureCount { get; set; }
        public int SketchCount { get; set; }
        public int SelectedObjectCount { get; set; }
        public bool HasSelectedFace { get; set; }
        public List<string> SelectedObjectKinds { get; set; } = new List<string>();
        public bool HasActiveSketch { get; set; }
        public string ActiveSketchName { get; set; }
        public int ActiveSketchSegmentCount { get; set; }
        public int ActiveSketchPointCount { get; set; }
        public int ActiveSketchDimensionCount { get; set; }
        /// <summary>
        /// Stays -1 when there is no active sketch or reading it fails; otherwise holds the value
        /// from GetConstrainedStatus.
        /// </summary>
        public int ActiveSketchConstraintStatus { get; set; } = -1;
        public CadLengthUnit LengthUnit { get; set; } = CadLengthUnit.Millimeter;
        public string LengthUnitSymbol { get; set; } = "mm";
        /// <summary>
        /// Meters per document length unit; Capture sets it from CadUnitService.ToMeters(1,
        /// LengthUnit).
        /// </summary>
        public double DocumentUnitInMeters { get; set; } = 0.001;
        public double SizeX { get; set; }
        public double SizeY { get; set; }
        public double SizeZ { get; set; }
        public bool IsSheetMetal { get; set; }
        public bool HasFlatPattern { get; set; }
        public bool IsSheetMetalFlattened { get; set; }
        public double SheetMetalThickness { get; set; }
        public double SheetMetalBendRadius { get; set; }
        public double SheetMetalKFactor { get; set; }
        public bool SheetMetalKFactorVerified { get; set; }
        public int SheetMetalBendAllowanceType { get; set; } = -1;
        public double SheetMetalBendAllowance { get; set; }
        public double SheetMetalBendDeduction { get; set; }
        public string SheetMetalBendTableFile { get; set; }
        public bool SheetMetalUsesMaterialParameters { get; set; }
        public bool SheetMetalHasBendParameterOverride { get; set; }
        public bool SheetMetalOverridesBendParameters { get; set; }
        public List<CadFeatureState> Features { get; set; } = new List<CadFeatureState>();

        /// <summary>
        /// Serializes a subset: DocumentPath, SketchCount, DocumentRevision and CapturedAtUtc are
        /// left out. Only the last 12 features are kept, so with 20 features GetRange(8, 12)
        /// returns entries 8 to 19.
        /// </summary>
        public string ToPromptSummary()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                hasActiveDocument = HasActiveDocument,
                documentTitle = DocumentTitle,
                documentType = DocumentType,
                isDirty = IsDirty,
                rebuildSucceeded = RebuildSucceeded,
                bodyCount = BodyCount,
                faceCount = FaceCount,
                edgeCount = EdgeCount,
                volume = Volume,
                surfaceArea = SurfaceArea,
                featureCount = FeatureCount,
                selectedObjectCount = SelectedObjectCount,
                hasSelectedFace = HasSelectedFace,
                selectedObjectKinds = SelectedObjectKinds,
                hasActiveSketch = HasActiveSketch,
                activeSketchName = ActiveSketchName,
                activeSketchSegmentCount = ActiveSketchSegmentCount,
                activeSketchPointCount = ActiveSketchPointCount,
                activeSketchDimensionCount = ActiveSketchDimensionCount,
                activeSketchConstraintStatus = ActiveSketchConstraintStatus,
                documentUnit = new { type = LengthUnit.ToString(), symbol = LengthUnitSymbol, meters = DocumentUnitInMeters, modelLengthMetersEquivalent = "meter" },
                actualModelSize = new { width = SizeX, height = SizeY, depth = SizeZ },
                sheetMetal = new
                {
                    isSheetMetal = IsSheetMetal,
                    hasFlatPattern = HasFlatPattern,
                    isFlattened = IsSheetMetalFlattened,
                    thickness = SheetMetalThickness,
                    bendRadius = SheetMetalBendRadius,
                    kFactor = SheetMetalKFactor,
                    kFactorVerified = SheetMetalKFactorVerified,
                    bendAllowanceType = SheetMetalBendAllowanceType,
                    bendAllowance = SheetMetalBendAllowance,
                    bendDeduction = SheetMetalBendDeduction,
                    bendTableFile = SheetMetalBendTableFile,
                    usesMaterialParameters = SheetMetalUsesMaterialParameters,
                    hasBendParameterOverride = SheetMetalHasBendParameterOverride,
                    overridesBendParameters = SheetMetalOverridesBendParameters
                },
                features = Features.Count <= 12 ? Features : Features.GetRange(Features.Count - 12, 12)
            });
        }

        /// <summary>
        /// Builds state from sw.ActiveDoc; with no active ModelDoc2 it returns the defaults with
        /// HasActiveDocument false. Each section has its own try block or Safe call, so one failing
        /// interop call leaves that section at its defaults while the rest still fills in.
        /// </summary>
        public static CadSessionState Capture(SolidWorks.Interop.sldworks.SldWorks sw, bool rebuild)
        {
            CadSessionState state = new CadSessionState();
            SolidWorks.Interop.sldworks.ModelDoc2 model = sw == null ? null : sw.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            if (model == null) return state;
            state.HasActiveDocument = true;
            state.DocumentTitle = Safe(() => model.GetTitle(), "");
            state.DocumentPath = Safe(() => model.GetPathName(), "");
            state.LengthUnit = CadUnitService.GetDocumentLengthUnit(model);
            state.LengthUnitSymbol = CadUnitService.UnitSuffix(state.LengthUnit);
            state.DocumentUnitInMeters = CadUnitService.ToMeters(1d, state.LengthUnit);
            int documentType = Safe(() => model.GetType(), 0);
            // Maps the numeric document type to "part", "assembly" or "drawing"; any other value
            // gives "unknown".
            state.DocumentType = documentType == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART ? "part" : documentType == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY ? "assembly" : documentType == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING ? "drawing" : "unknown";
            state.IsDirty = Safe(() => model.GetSaveFlag(), false);
            // The rebuild runs before the revision token is captured, so the token's update stamp
            // reflects the rebuilt model; without a rebuild RebuildSucceeded keeps its default of
            // true.
            if (rebuild) state.RebuildSucceeded = Safe(() => model.EditRebuild3(), false);
            state.DocumentRevision = CadDocumentRevisionToken.Capture(model);
            try
            {
                SolidWorks.Interop.sldworks.SelectionMgr selectionManager = model.SelectionManager as SolidWorks.Interop.sldworks.SelectionMgr;
                state.SelectedObjectCount = selectionManager == null ? 0 : selectionManager.GetSelectedObjectCount2(-1);
                // Selected objects are read by 1-based index up to the count and each is
                // classified by SelectionKind; any face sets HasSelectedFace.
                for (int selectedIndex = 1; selectionManager != null && selectedIndex <= state.SelectedObjectCount; selectedIndex++)
                {
                    object selected = selectionManager.GetSelectedObject6(selectedIndex, -1);
                    string kind = SelectionKind(selected);
                    state.SelectedObjectKinds.Add(kind);
                    if (string.Equals(kind, "face", StringComparison.OrdinalIgnoreCase)) state.HasSelectedFace = true;
                }
            }
            catch { }
            try
            {
                SolidWorks.Interop.sldworks.Sketch activeSketch = model.GetActiveSketch2() as SolidWorks.Interop.sldworks.Sketch;
                state.HasActiveSketch = activeSketch != null;
                if (activeSketch != null)
                {
                    object[] segments = activeSketch.GetSketchSegments() as object[];
                    object[] points = activeSketch.GetSketchPoints2() as object[];
                    state.ActiveSketchSegmentCount = segments == null ? 0 : segments.Length;
                    state.ActiveSketchPointCount = points == null ? 0 : points.Length;
                    state.ActiveSketchConstraintStatus = activeSketch.GetConstrainedStatus();
                }
            }
            catch { }
            try
            {
                SolidWorks.Interop.sldworks.Feature feature = model.FirstFeature() as SolidWorks.Interop.sldworks.Feature;
                SolidWorks.Interop.sldworks.Feature activeProfileFeature = null;
                // The guard caps the walk at 1000 features so a looping or very long chain cannot
                // stall capture; FeatureCount then equals the number actually read.
                for (int guard = 0; feature != null && guard++ < 1000; feature = feature.GetNextFeature() as SolidWorks.Interop.sldworks.Feature)
                {
                    string type = feature.GetTypeName2() ?? "";
                    bool suppressed = Safe(() => feature.IsSuppressed(), false);
                    state.Features.Add(new CadFeatureState { Name = feature.Name, Type = type, IsSuppressed = suppressed });
                    // Any feature whose type name contains Sketch or ProfileFeature counts toward
                    // SketchCount. activeProfileFeature ends as the last such feature in tree
                    // order, and its name and dimension count are what get reported for the active
                    // sketch.
                    if (type.IndexOf("Sketch", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("ProfileFeature", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        activeProfileFeature = feature;
                        state.SketchCount++;
                    }
                }
                state.FeatureCount = state.Features.Count;
                if (state.HasActiveSketch)
                {
                    state.ActiveSketchName = activeProfileFeature == null ? "" : activeProfileFeature.Name;
                    state.ActiveSketchDimensionCount = CountDisplayDimensions(activeProfileFeature);
                }
            }
            catch { }
            // Body counts, mass figures, size and sheet-metal data are gathered only for parts.
            if (documentType == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART)
            {
                try
                {
                    SolidWorks.Interop.sldworks.PartDoc part = model as SolidWorks.Interop.sldworks.PartDoc;
                    object[] bodies = part == null ? null : part.GetBodies2((int)SolidWorks.Interop.swconst.swBodyType_e.swSolidBody, true) as object[];
                    state.BodyCount = bodies == null ? 0 : bodies.Length;
                    if (bodies != null)
                    {
                        foreach (object item in bodies)
                        {
                            SolidWorks.Interop.sldworks.Body2 body = item as SolidWorks.Interop.sldworks.Body2;
                            if (body == null) continue;
                            object[] faces = body.GetFaces() as object[];
                            object[] edges = body.GetEdges() as object[];
                            state.FaceCount += faces == null ? 0 : faces.Length;
                            state.EdgeCount += edges == null ? 0 : edges.Length;
                            double[] mass = body.GetMassProperties(1.0) as double[];
                            // Entries 3 and 4 of the mass-property array are summed over bodies as
                            // volume and surface area, as absolute values; arrays with fewer than
                            // five items are skipped.
                            if (mass != null && mass.Length > 4) { state.Volume += Math.Abs(mass[3]); state.SurfaceArea += Math.Abs(mass[4]); }
                        }
                    }
                    double[] box = part == null ? null : part.GetPartBox(true) as double[];
                    // The first three and last three values are taken as opposite corners and
                    // sizes are absolute differences, so [0,0,0,0.1,0.05,0.02] gives 0.1, 0.05 and
                    // 0.02.
                    if (box != null && box.Length >= 6) { state.SizeX = Math.Abs(box[3] - box[0]); state.SizeY = Math.Abs(box[4] - box[1]); state.SizeZ = Math.Abs(box[5] - box[2]); }
                    // A throw from the sheet-metal fill is swallowed along with this block, and
                    // values already set stay.
                    SolidWorksAgentToolset.PopulateSheetMetalSessionState(model, state);
                }
                catch { }
            }
            return state;
        }

        /// <summary>
        /// Walks the display-dimension chain from the feature's first dimension; it stops on null,
        /// a self-link or after 1000 steps, and a throw from the API ends the walk with the count
        /// so far.
        /// </summary>
        private static int CountDisplayDimensions(SolidWorks.Interop.sldworks.Feature feature)
        {
            if (feature == null) return 0;
            SolidWorks.Interop.sldworks.DisplayDimension dimension = null;
            try { dimension = feature.GetFirstDisplayDimension() as SolidWorks.Interop.sldworks.DisplayDimension; } catch { }
            int count = 0, guard = 0;
            while (dimension != null && guard++ < 1000)
            {
                count++;
                SolidWorks.Interop.sldworks.DisplayDimension next = null;
                try { next = dimension.GetNext5() as SolidWorks.Interop.sldworks.DisplayDimension; } catch { }
                if (next == null || ReferenceEquals(next, dimension)) break;
                dimension = next;
            }
            return count;
        }

        /// <summary>
        /// Runs the getter and returns fallback on any exception, so interop failures become
        /// default values.
        /// </summary>
        private static T Safe<T>(Func<T> getter, T fallback) { try { return getter(); } catch { return fallback; } }

        /// <summary>
        /// Checks types in a fixed order, where the first match wins; anything else, including
        /// null, is "unknown".
        /// </summary>
        private static string SelectionKind(object selected)
        {
            if (selected is SolidWorks.Interop.sldworks.Face2) return "face";
            if (selected is SolidWorks.Interop.sldworks.Edge) return "edge";
            if (selected is SolidWorks.Interop.sldworks.Body2) return "body";
            if (selected is SolidWorks.Interop.sldworks.Feature) return "feature";
            if (selected is SolidWorks.Interop.sldworks.Sketch) return "sketch";
            if (selected is SolidWorks.Interop.sldworks.RefPlane) return "plane";
            if (selected is SolidWorks.Interop.sldworks.RefAxis) return "axis";
            return "unknown";
        }
    }
}
