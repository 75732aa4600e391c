// Stand-in for SolidWorks: documents, configurations, custom properties and components over the stand-in's
// model files (see ModelFile.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn
{
    public abstract partial class ModelDocument : ModelDoc2
    {
        protected ModelDocument(SldWorksClass app, string path, ModelFile file)
        {
            App = app;
            Path = path;
            File = file;
            Extension = new ModelDocExtensionImpl(this);
            FeatureManager = new FeatureManagerImpl(this);
            ConfigurationManager = new ConfigurationManagerImpl(this);
        }

        internal SldWorksClass App { get; }
        public string Path { get; private set; }
        public ModelFile File { get; }
        private bool _dirty;
        /// <summary>Unsaved changes; each change also advances the update stamp.</summary>
        public bool Dirty { get => _dirty; set { _dirty = value; if (value) _updateStamp++; } }
        private int _updateStamp = 1;
        public int GetUpdateStamp() => _updateStamp;
        /// <summary>Opened through OpenDoc6, not only loaded as a component of an open assembly.</summary>
        internal bool OpenedByUser { get; set; }

        internal static ModelDocument Create(SldWorksClass app, string path, ModelFile file)
        {
            string type = (file.Type ?? "").ToLowerInvariant();
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (type == "assembly" || ext == ".sldasm") return new AssemblyDocument(app, path, file);
            if (type == "drawing" || ext == ".slddrw") return new DrawingDocument(app, path, file);
            return new PartDocument(app, path, file);
        }

        public string GetPathName() => Path;
        /// <summary>Title of a document that was never saved, such as "Dibujo1".</summary>
        internal string UntitledName { get; set; }
        public string GetTitle() => string.IsNullOrEmpty(Path) ? UntitledName : System.IO.Path.GetFileName(Path);
        internal void Rename(string path) => Path = path;
        public new abstract int GetType();

        public ModelDocExtension Extension { get; }
        public FeatureManager FeatureManager { get; }
        public ConfigurationManager ConfigurationManager { get; }

        internal ConfigurationData ActiveConfigurationData =>
            File.Configurations.FirstOrDefault(c => c.Name == File.ActiveConfiguration) ?? File.Configurations[0];

        internal ConfigurationData FindConfiguration(string name) =>
            string.IsNullOrEmpty(name) ? null : File.Configurations.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public object GetConfigurationNames() => File.Configurations.Select(c => c.Name).ToArray();
        public Configuration GetActiveConfiguration() => new ConfigurationImpl(this, ActiveConfigurationData);

        internal SelectionMgrImpl Selection { get; } = new SelectionMgrImpl();
        public object SelectionManager => Selection;

        internal List<FeatureImpl> Features() => File.Features.Select((f, i) => new FeatureImpl(this, i)).ToList();
        internal FeatureImpl FeatureByName(string name) =>
            string.IsNullOrEmpty(name) ? null : Features().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        public object FirstFeature() => Features().FirstOrDefault();
        public Configuration IGetActiveConfiguration() => new ConfigurationImpl(this, ActiveConfigurationData);

        public object GetConfigurationByName(string name)
        {
            var data = FindConfiguration(name);
            return data == null ? null : new ConfigurationImpl(this, data);
        }

        public bool ShowConfiguration2(string name)
        {
            var data = FindConfiguration(name);
            if (data == null) return false;
            File.ActiveConfiguration = data.Name;
            return true;
        }

        public bool GetSaveFlag() => Dirty;

        /// <summary>
        /// Save3 ignores its options argument in this stub and just writes the model file, whereas
        /// SolidWorks applies the save options passed to it.
        /// </summary>
        public bool Save3(int options, ref int errors, ref int warnings)
        {
            errors = 0;
            warnings = 0;
            try { File.Save(Path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                errors = 1;
                return false;
            }
            Dirty = false;
            return true;
        }

        /// <summary>
        /// No rebuild takes place in this stub, and both rebuild calls report success at once,
        /// whereas SolidWorks regenerates the model's features.
        /// </summary>
        public bool EditRebuild3() => true;
        public bool ForceRebuild3(bool topOnly) => true;
        public void ClearSelection2(bool all) => Selection.Clear();

        public bool SaveBMP(string fileName, int width, int height) => Export.Image(this, fileName);
        public object GetModelViewNames() => DrawingDocument.StandardViewNames.ToArray();

        /// <summary>The document's unit settings as stored in its file (length unit first).</summary>
        public object GetUnits() => (File.Units ?? new[] { File.LengthUnit, 0, 0, 2, 0 }).ToArray();

        public bool SetUnits(short unitType, short fractBase, short fractDenom, short sigDigits, bool roundToFraction)
        {
            File.Units = new int[] { unitType, fractBase, fractDenom, sigDigits, roundToFraction ? 1 : 0 };
            Dirty = true;
            return true;
        }

        public int LengthUnit
        {
            get => File.LengthUnit;
            set { File.LengthUnit = value; Dirty = true; }
        }

        public bool SetUserPreferenceToggle(int userPreferenceValue, bool onFlag)
        {
            File.Toggles[userPreferenceValue.ToString(System.Globalization.CultureInfo.InvariantCulture)] = onFlag;
            Dirty = true;
            return true;
        }

        /// <summary>The model's bounding box in its active configuration (read by reflection by the drawing generator).</summary>
        public object GetBox(short options) => (ActiveConfigurationData.Box ?? File.Box)?.ToArray();
        /// <summary>
        /// Empty in this stub, whereas SolidWorks zooms the active view to fit the model.
        /// ShowNamedView2 below likewise changes nothing here, unlike SolidWorks, which orients the
        /// view.
        /// </summary>
        public void ViewZoomtofit2() { }
        public void ShowNamedView2(string viewName, int viewId) { }

        public bool EditUnsuppress2() => SetSelectedSuppression(false);
        public bool EditSuppress2() => SetSelectedSuppression(true);

        private bool SetSelectedSuppression(bool suppressed)
        {
            var features = Enumerable.Range(1, Selection.GetSelectedObjectCount2(-1)).Select(i => Selection.GetSelectedObject6(i, -1)).OfType<FeatureImpl>().ToList();
            foreach (var feature in features) feature.Data.Suppressed = suppressed;
            if (features.Count > 0) Dirty = true;
            return features.Count > 0;
        }

        /// <summary>Name of the document as SelectByID2 names it after '@': the file name without extension.</summary>
        internal string SelectionSuffix => System.IO.Path.GetFileNameWithoutExtension(Path);

        /// <summary>Finds what SelectByID2 names: a component (by its select id or name) or a feature.</summary>
        internal object FindByID(string name, string type)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string bare = name.EndsWith("@" + SelectionSuffix, StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - SelectionSuffix.Length - 1) : name;
            if (string.Equals(type, "COMPONENT", StringComparison.OrdinalIgnoreCase))
                return this is AssemblyDocument assembly
                    ? ((object[])assembly.GetComponents(false)).Cast<ComponentImpl>().FirstOrDefault(c =>
                        string.Equals(c.GetSelectByIDString(), name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.Name2, bare, StringComparison.OrdinalIgnoreCase))
                    : null;
            return FeatureByName(bare);
        }
        /// <summary>
        /// Empty in this stub, whereas SolidWorks redraws the graphics area.
        /// </summary>
        public void GraphicsRedraw2() { }
    }

    public sealed partial class PartDocument : ModelDocument, PartDoc
    {
        internal PartDocument(SldWorksClass app, string path, ModelFile file) : base(app, path, file) { }
        public override int GetType() => (int)swDocumentTypes_e.swDocPART;

        public string GetMaterialPropertyName2(string configName, out string database)
        {
            // The database is a fixed name in this stub, whereas SolidWorks reports the database
            // the assigned material comes from.
            database = "SOLIDWORKS Materials";
            return (FindConfiguration(configName) ?? ActiveConfigurationData).Material ?? File.Material ?? "";
        }

        /// <summary>
        /// The database argument is ignored here, whereas SolidWorks takes the material from that
        /// database. The name is stored as given.
        /// </summary>
        public void SetMaterialPropertyName2(string configName, string database, string name)
        {
            var config = FindConfiguration(configName);
            if (config != null && config.Material != null) config.Material = name; else File.Material = name;
            Dirty = true;
        }

        /// <summary>The configuration's box; with the FlatPattern feature unsuppressed, the flat pattern's box.</summary>
        public object GetPartBox(bool exact)
        {
            var flat = File.Features.FirstOrDefault(f => f.Type == "FlatPattern" && !f.Suppressed);
            if (flat != null && flat.Parameters.TryGetValue("flatBox", out var flatBox)) return flatBox.ToObject<double[]>();
            return ActiveConfigurationData.Box ?? File.Box;
        }

        public bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, object alignment, bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views) =>
            Export.FlatPattern(this, filePath, sheetMetalOptions);

        /// <summary>
        /// The visibleOnly flag is ignored in this stub, so hidden bodies are returned too, whereas
        /// SolidWorks can limit the list to visible bodies.
        /// </summary>
        public object GetBodies2(int bodyType, bool visibleOnly) => File.Bodies
            .Where(b => bodyType == (int)swBodyType_e.swAllBodies || b.Sheet == (bodyType == (int)swBodyType_e.swSheetBody))
            .Select(b => (object)new BodyImpl(this, b)).ToArray();
    }

    public sealed partial class AssemblyDocument : ModelDocument, AssemblyDoc
    {
        internal AssemblyDocument(SldWorksClass app, string path, ModelFile file) : base(app, path, file) { }
        public override int GetType() => (int)swDocumentTypes_e.swDocASSEMBLY;

        internal List<ComponentImpl> TopComponents() =>
            File.Components.Select((c, i) => new ComponentImpl(this, null, c, i)).ToList();

        public object GetComponents(bool toplevelOnly)
        {
            var result = new List<ComponentImpl>();
            void Walk(IEnumerable<ComponentImpl> level)
            {
                foreach (var c in level)
                {
                    result.Add(c);
                    if (!toplevelOnly) Walk(c.Children());
                }
            }
            Walk(TopComponents());
            return result.Cast<object>().ToArray();
        }

        public object GetComponentByName(string compName) =>
            ((object[])GetComponents(false)).Cast<ComponentImpl>().FirstOrDefault(c => string.Equals(c.Name2, compName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// This stub has no lightweight state, so nothing is resolved and the call always reports
        /// success.
        /// </summary>
        public bool ResolveAllLightWeightComponents(bool warnUser) => true;
        public bool ForceRebuild2(bool topOnly) => true;
    }

    public sealed partial class DrawingDocument : ModelDocument, DrawingDoc
    {
        internal DrawingDocument(SldWorksClass app, string path, ModelFile file) : base(app, path, file) { }
        public override int GetType() => (int)swDocumentTypes_e.swDocDRAWING;
    }

    public sealed partial class ModelDocExtensionImpl : ModelDocExtension
    {
        private readonly ModelDocument _doc;
        internal ModelDocExtensionImpl(ModelDocument doc) { _doc = doc; }

        public CustomPropertyManager get_CustomPropertyManager(string configName)
        {
            if (string.IsNullOrEmpty(configName)) return new CustomPropertyManagerImpl(_doc, _doc.File.Properties);
            var config = _doc.FindConfiguration(configName);
            return config == null ? null : new CustomPropertyManagerImpl(_doc, config.Properties);
        }

        /// <summary>
        /// Writes the document under its own type, or exports it to the format the extension names. Saving
        /// under its own type without the Copy option makes the document that file, as in SolidWorks.
        /// </summary>
        public bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings)
        {
            warnings = 0;
            bool ok = Export.Write(_doc, name, exportData);
            errors = ok ? 0 : 1;
            if (ok && Export.IsNative(_doc, name) && (options & (int)swSaveAsOptions_e.swSaveAsOptions_Copy) == 0)
            {
                _doc.Rename(System.IO.Path.GetFullPath(name));
                _doc.Dirty = false;
            }
            return ok;
        }

        public object GetMBD3DPdfData() => new MBD3DPdfDataImpl();

        public bool SaveAs3(string name, int version, int options, object exportData, object advancedSaveAsOptions, ref int errors, ref int warnings) =>
            SaveAs(name, version, options, exportData, ref errors, ref warnings);

        public bool SetUserPreferenceToggle(int userPreference, int userPreferenceOption, bool value) => _doc.SetUserPreferenceToggle(userPreference, value);

        public int ToolboxPartType => _doc.File.ToolboxPartType;
        /// <summary>
        /// Always fails with the license-unavailable code in this stub, whereas SolidWorks
        /// publishes the 3D PDF when the needed license is present.
        /// </summary>
        public int PublishTo3DPDF(object data) => (int)swPublishTo3DPDFError_e.swPublishTo3DPDFError_LicenseUnavailable;

        public MassProperty CreateMassProperty() => new MassPropertyImpl(_doc);

        /// <summary>
        /// The coordinates, callout and selection option are ignored, so an empty name selects
        /// nothing here, whereas SolidWorks can pick an entity at the given point.
        /// </summary>
        public bool SelectByID2(string name, string type, double x, double y, double z, bool append, int mark, Callout callout, int selectOption)
        {
            object item = _doc.FindByID(name, type);
            if (item == null) return false;
            return _doc.Selection.Select(item, append, mark);
        }
    }

    public sealed partial class CustomPropertyManagerImpl : CustomPropertyManager
    {
        private readonly ModelDocument _doc;
        private readonly Dictionary<string, string> _props;

        internal CustomPropertyManagerImpl(ModelDocument doc, Dictionary<string, string> props)
        {
            _doc = doc;
            _props = props;
        }

        public int Count => _props.Count;

        private string Key(string name) => _props.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// fieldType is not stored in this stub, and every property is kept as text, which GetAll3
        /// also reports. SolidWorks keeps a property's type, such as number, date or yes/no.
        /// </summary>
        public int Add3(string fieldName, int fieldType, string fieldValue, int overwriteExisting)
        {
            string key = Key(fieldName);
            if (key != null && overwriteExisting == (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew) return 1;
            if (key != null) _props.Remove(key);
            _props[fieldName] = fieldValue ?? "";
            _doc.Dirty = true;
            return 0;
        }

        public int Delete2(string fieldName)
        {
            string key = Key(fieldName);
            if (key == null) return 1;
            _props.Remove(key);
            _doc.Dirty = true;
            return 0;
        }

        /// <summary>Resolves $PRP:"name" and SW-Material links the way SolidWorks evaluates them.</summary>
        private string Resolve(string value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? "";
            // Any value that mentions SW-Material resolves wholly to the material name, and a $PRP
            // link resolves only when it forms the entire value. SolidWorks also evaluates links
            // inside longer expressions.
            if (value.IndexOf("SW-Material", StringComparison.OrdinalIgnoreCase) >= 0 && _doc is PartDocument part)
                return part.GetMaterialPropertyName2(_doc.File.ActiveConfiguration, out _);
            if (value.StartsWith("$PRP:\"", StringComparison.OrdinalIgnoreCase) && value.EndsWith("\""))
            {
                string key = Key(value.Substring(6, value.Length - 7));
                return key == null ? "" : _props[key];
            }
            return value;
        }

        public int Get6(string fieldName, bool useCached, out string valOut, out string resolvedValOut, out bool wasResolved, out bool linkToProperty)
        {
            string key = Key(fieldName);
            valOut = key == null ? "" : _props[key];
            resolvedValOut = Resolve(valOut);
            wasResolved = key != null;
            linkToProperty = false;
            return key == null ? 1 : 0;
        }

        public int Get5(string fieldName, bool useCached, out string valOut, out string resolvedValOut, out bool wasResolved) =>
            Get6(fieldName, useCached, out valOut, out resolvedValOut, out wasResolved, out _);

        public bool Get4(string fieldName, bool useCached, out string valOut, out string resolvedValOut) =>
            Get6(fieldName, useCached, out valOut, out resolvedValOut, out _, out _) == 0;

        public void Get2(string fieldName, out string valOut, out string resolvedValOut) =>
            Get6(fieldName, false, out valOut, out resolvedValOut, out _, out _);

        public int GetAll3(ref object propNames, ref object propTypes, ref object propValues, ref object resolved, ref object propLink)
        {
            propNames = _props.Keys.ToArray();
            propTypes = _props.Keys.Select(k => (int)swCustomInfoType_e.swCustomInfoText).ToArray();
            propValues = _props.Values.Select(Resolve).ToArray();
            // Each property's resolve status: 2, its value was resolved.
            resolved = _props.Keys.Select(k => 2).ToArray();
            propLink = _props.Keys.Select(k => 0).ToArray();
            return _props.Count;
        }

        public object GetNames() => _props.Count == 0 ? null : _props.Keys.ToArray();
    }

    public sealed partial class ConfigurationImpl : Configuration
    {
        private readonly ModelDocument _doc;
        private readonly ConfigurationData _data;

        internal ConfigurationImpl(ModelDocument doc, ConfigurationData data)
        {
            _doc = doc;
            _data = data;
        }

        public string Name { get => _data.Name; set => _data.Name = value; }
        public string Description { get => _data.Description; set => _data.Description = value; }
        public string AlternateName { get; set; } = "";
        /// <summary>2, the document name, as SolidWorks sets it for a new configuration.</summary>
        public int BOMPartNoSource { get; set; } = 2;
        /// <summary>
        /// Always null in this stub, whereas SolidWorks returns the parent configuration of a
        /// derived configuration.
        /// </summary>
        public object GetParent() => null;

        public Component2 GetRootComponent3(bool resolve) =>
            _doc is AssemblyDocument assembly ? new ComponentImpl(assembly, null, null, 0) : null;
    }

    public sealed partial class ConfigurationManagerImpl : ConfigurationManager
    {
        private readonly ModelDocument _doc;
        internal ConfigurationManagerImpl(ModelDocument doc) { _doc = doc; }
        public Configuration ActiveConfiguration => _doc.IGetActiveConfiguration();
    }

    /// <summary>
    /// A component of an assembly. The root component of an assembly has no data: its children are the
    /// assembly's top-level components.
    /// </summary>
    public sealed partial class ComponentImpl : Component2
    {
        private readonly AssemblyDocument _owner;
        private readonly ComponentImpl _parent;
        private readonly ComponentData _data;
        private readonly int _index;

        internal ComponentImpl(AssemblyDocument owner, ComponentImpl parent, ComponentData data, int index)
        {
            _owner = owner;
            _parent = parent;
            _data = data;
            _index = index;
        }

        internal ComponentData Data => _data;

        /// <summary>Instance name as SolidWorks gives it: the file's name and its instance number among its siblings.</summary>
        private string OwnName
        {
            get
            {
                if (_data == null) return "";
                if (_data.Name != null) return _data.Name;
                string stem = System.IO.Path.GetFileNameWithoutExtension(_data.File);
                int number = 1 + _owner.File.Components.Take(_index).Count(c => string.Equals(System.IO.Path.GetFileNameWithoutExtension(c.File), stem, StringComparison.OrdinalIgnoreCase));
                return stem + "-" + number;
            }
        }

        public string Name { get => Name2; set => Name2 = value; }
        public string Name2
        {
            get => _data == null ? "" : (_parent == null || _parent._data == null ? OwnName : _parent.Name2 + "/" + OwnName);
            set { if (_data != null) _data.Name = value; }
        }

        public string ReferencedConfiguration
        {
            get => _data?.Configuration ?? (GetModelDoc2() as ModelDocument)?.File.ActiveConfiguration ?? "Default";
            set { if (_data != null) _data.Configuration = value; }
        }

        public bool ExcludeFromBOM
        {
            get => _data?.ExcludeFromBom ?? false;
            set { if (_data != null) { _data.ExcludeFromBom = value; _owner.Dirty = true; } }
        }

        public string GetPathName()
        {
            if (_data == null) return _owner.GetPathName();
            string file = _data.File ?? "";
            return System.IO.Path.IsPathRooted(file) ? file : System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_owner.GetPathName()), file));
        }

        public object GetModelDoc2()
        {
            if (_data == null) return _owner;
            return IsSuppressed() ? null : _owner.App.Load(GetPathName());
        }

        internal IEnumerable<ComponentImpl> Children()
        {
            if (_data == null) return _owner.TopComponents();
            if (IsSuppressed() || !(_owner.App.Load(GetPathName()) is AssemblyDocument sub)) return Enumerable.Empty<ComponentImpl>();
            return sub.File.Components.Select((c, i) => new ComponentImpl(sub, this, c, i));
        }

        public object GetChildren() => Children().Cast<object>().ToArray();

        public bool IsSuppressed() => _data?.Suppressed ?? false;
        public int GetSuppression() => IsSuppressed() ? (int)swComponentSuppressionState_e.swComponentSuppressed : (int)swComponentSuppressionState_e.swComponentFullyResolved;
        public int GetSuppression2() => GetSuppression();

        public int SetSuppression2(int state)
        {
            if (_data == null) return (int)swSuppressionError_e.swSuppressionBadComponent;
            _data.Suppressed = state == (int)swComponentSuppressionState_e.swComponentSuppressed;
            _owner.Dirty = true;
            return (int)swSuppressionError_e.swSuppressionChangeOk;
        }

        public bool IsVirtual => _data?.Virtual ?? false;

        /// <summary>
        /// The transform holds a 3x3 rotation (row by row), a translation and a scale; a point p becomes
        /// p·R + t. Nested components apply their parent's transform after their own.
        /// </summary>
        /// <summary>The component's transform within its assembly (identity when the file gives none).</summary>
        public MathTransform Transform2
        {
            get => new MathTransformImpl(_data?.Transform ?? MathTransformImpl.Identity);
            set { if (_data != null && value?.ArrayData is double[] data) { _data.Transform = data.ToArray(); _owner.Dirty = true; } }
        }

        /// <summary>The transform from the component to the top assembly: its own, then its parents'.</summary>
        public MathTransform GetTotalTransform(bool bReadOnly)
        {
            double[] m = _data?.Transform ?? MathTransformImpl.Identity;
            for (var parent = _parent; parent?._data != null; parent = parent._parent)
                m = MathTransformImpl.Multiply(m, parent._data.Transform ?? MathTransformImpl.Identity);
            return new MathTransformImpl(m);
        }

        internal double[] TransformPoint(double[] p)
        {
            double[] t = _data?.Transform;
            double[] result = p;
            if (t != null && t.Length >= 12)
            {
                result = new double[3];
                for (int j = 0; j < 3; j++) result[j] = p[0] * t[j] + p[1] * t[3 + j] + p[2] * t[6 + j] + t[9 + j];
            }
            return _parent == null ? result : _parent.TransformPoint(result);
        }
        public bool IsRoot() => _data == null;
        /// <summary>
        /// Only the first component in its file's list counts as fixed in this stub, whereas
        /// SolidWorks reports each component's own fixed or floating state.
        /// </summary>
        public bool IsFixed() => _index == 0;
        public string GetSelectByIDString() => Name2 + "@" + TopAssembly().SelectionSuffix;

        public Feature FirstFeature() => (GetModelDoc2() as ModelDocument)?.FirstFeature() as Feature;

        public bool Select4(bool append, object data, bool showPopup) =>
            _data != null && TopAssembly().Selection.Select(this, append, (data as SelectData)?.Mark ?? 0);

        private ModelDocument TopAssembly() => _parent == null ? (ModelDocument)_owner : _parent.TopAssembly();

        public override bool Equals(object obj) => obj is ComponentImpl other && other._data != null && ReferenceEquals(other._data, _data) && other.Name2 == Name2;
        public override int GetHashCode() => _data?.GetHashCode() ?? 0;
    }
}

namespace SolidWorks.StandIn
{
    /// <summary>A SolidWorks transform array: a 3x3 rotation (row by row), a translation and a scale.</summary>
    public sealed partial class MathTransformImpl : MathTransform
    {
        internal static readonly double[] Identity = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };

        internal MathTransformImpl(double[] data) { ArrayData = data.ToArray(); }

        public object ArrayData { get; set; }

        /// <summary>The transform of applying a, then b (points are row vectors: p·R + t).</summary>
        internal static double[] Multiply(double[] a, double[] b)
        {
            var m = new double[16];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
            for (int j = 0; j < 3; j++)
                m[9 + j] = a[9] * b[j] + a[10] * b[3 + j] + a[11] * b[6 + j] + b[9 + j];
            m[12] = 1;
            return m;
        }
    }
}
