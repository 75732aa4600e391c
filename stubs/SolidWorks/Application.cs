// Stand-in for SolidWorks: a plain in-memory application. It keeps the open documents and the active one,
// reads and writes the stand-in's model files and hosts task pane controls; it is not a CAD system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.swconst;
using SolidWorks.StandIn;

namespace SolidWorks.Interop.sldworks
{
    public partial class SldWorksClass : SldWorks
    {
        private readonly List<ModelDocument> _documents = new List<ModelDocument>();
        private readonly HashSet<int> _hiddenTypes = new HashSet<int>();
        private ModelDocument _active;
        private readonly List<ModelDocument> _activated = new List<ModelDocument>();

        /// <summary>Task pane views created by add-ins and not yet deleted; the host shows their controls.</summary>
        public List<TaskpaneViewImpl> TaskpaneViews { get; } = new List<TaskpaneViewImpl>();
        /// <summary>The add-in object and cookie given to SetAddinCallbackInfo.</summary>
        public object AddinCallback { get; private set; }

        /// <summary>
        /// User preference strings (GetUserPreferenceStringValue). The default templates are the stand-in's
        /// own, in its templates folder.
        /// </summary>
        public Dictionary<int, string> StringPreferences { get; } = new Dictionary<int, string>
        {
            [(int)swUserPreferenceStringValue_e.swDefaultTemplatePart] = TemplatePath("Pieza.prtdot"),
            [(int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly] = TemplatePath("Ensamblaje.asmdot"),
            [(int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing] = TemplatePath("Dibujo.drwdot"),
            [(int)swUserPreferenceStringValue_e.swFileLocationsDocumentTemplates] = TemplatePath("")
        };

        private static string TemplatePath(string file) =>
            Path.Combine(Path.GetDirectoryName(typeof(SldWorksClass).Assembly.Location) ?? "", "templates", file);

        private int _untitledCount;

        public object ActiveDoc => _active;
        public bool Visible { get; set; } = true;
        public bool CommandInProgress { get; set; }

        public bool DocumentVisible(bool visible, int type)
        {
            if (visible) _hiddenTypes.Remove(type); else _hiddenTypes.Add(type);
            return true;
        }

        public bool SetAddinCallbackInfo(int module, object callback, int cookie)
        {
            AddinCallback = callback;
            return true;
        }

        public CommandManager GetCommandManager(int cookie) => new CommandManagerImpl();

        public TaskpaneView CreateTaskpaneView3(object bitmaps, string toolTip)
        {
            var view = new TaskpaneViewImpl(this, toolTip);
            TaskpaneViews.Add(view);
            return view;
        }

        /// <summary>
        /// Type and options are ignored in this stub; SolidWorks uses them to choose how the file
        /// opens.
        /// </summary>
        public ModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings)
        {
            errors = 0;
            warnings = 0;
            var doc = Load(fileName);
            if (doc == null) { errors = 2; return null; }
            doc.OpenedByUser = true;
            if (!string.IsNullOrEmpty(configuration)) doc.ShowConfiguration2(configuration);
            if (!_hiddenTypes.Contains(doc.GetType())) Activate(doc);
            return doc;
        }

        /// <summary>Finds an open document by path, or reads it from disk into the open documents.</summary>
        internal ModelDocument Load(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            string full = Path.GetFullPath(fileName);
            var open = _documents.FirstOrDefault(d => string.Equals(d.GetPathName(), full, StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;
            if (!File.Exists(full)) return null;
            var doc = ModelDocument.Create(this, full, ModelFile.Load(full));
            _documents.Add(doc);
            // As in SolidWorks, opening an assembly loads its unsuppressed components into memory.
            if (doc is AssemblyDocument assembly) assembly.GetComponents(false);
            return doc;
        }

        public object GetDocuments() => _documents.Cast<object>().ToArray();
        public object GetFirstDocument() => _documents.FirstOrDefault();

        public ModelDoc2 GetOpenDocumentByName(string documentName) => Find(documentName);

        public ModelDoc2 ActivateDoc3(string name, bool useUserPreferences, int option, ref int errors)
        {
            var doc = Find(name);
            errors = doc == null ? 1 : 0;
            if (doc != null) Activate(doc);
            return doc;
        }

        public bool CloseDoc(string name)
        {
            var doc = Find(name);
            if (doc == null) return false;
            doc.OpenedByUser = false;
            _activated.Remove(doc);
            // Closing the active document brings back the one that was active before it.
            if (_active == doc) _active = _activated.LastOrDefault();
            // What is no longer open, nor a component of an open assembly, leaves memory; a closed
            // document that an open assembly uses stays loaded, as in SolidWorks.
            var kept = new HashSet<ModelDocument>(_documents.Where(d => d.OpenedByUser));
            foreach (var assembly in kept.OfType<AssemblyDocument>().ToList())
                foreach (Component2 component in (object[])assembly.GetComponents(false))
                    if (component.GetModelDoc2() is ModelDocument loaded) kept.Add(loaded);
            _documents.RemoveAll(d => !kept.Contains(d));
            return true;
        }

        private void Activate(ModelDocument doc)
        {
            _activated.Remove(doc);
            _activated.Add(doc);
            _active = doc;
        }

        private ModelDocument Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return _documents.FirstOrDefault(d =>
                string.Equals(d.GetPathName(), name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d.GetTitle(), name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFileNameWithoutExtension(d.GetPathName()), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A fixed revision in this stub; SolidWorks returns the revision of the running
        /// installation.
        /// </summary>
        public string RevisionNumber() => "32.0.0";

        public string GetUserPreferenceStringValue(int userPreference) =>
            StringPreferences.TryGetValue(userPreference, out string value) ? value : "";

        /// <summary>
        /// A new, unsaved document from a template file (a stand-in model file); a drawing's first sheet takes
        /// the paper size asked for.
        /// </summary>
        public object NewDocument(string templateName, int paperSize, double width, double height)
        {
            if (string.IsNullOrWhiteSpace(templateName) || !File.Exists(templateName)) return null;
            var file = ModelFile.Load(templateName);
            string ext = Path.GetExtension(templateName).ToLowerInvariant();
            file.Type = ext == ".drwdot" ? "drawing" : ext == ".asmdot" ? "assembly" : "part";
            var doc = ModelDocument.Create(this, "", file);
            doc.UntitledName = (file.Type == "drawing" ? "Dibujo" : file.Type == "assembly" ? "Ensamblaje" : "Pieza") + (++_untitledCount);
            if (doc is DrawingDocument drawing)
            {
                var sheet = drawing.CurrentSheetData;
                sheet.Template = templateName;
                double[] size = PaperSize(paperSize, width, height);
                sheet.Width = size[0];
                sheet.Height = size[1];
            }
            doc.OpenedByUser = true;
            _documents.Add(doc);
            Activate(doc);
            return doc;
        }

        private static double[] PaperSize(int paperSize, double width, double height)
        {
            switch ((swDwgPaperSizes_e)paperSize)
            {
                case swDwgPaperSizes_e.swDwgPaperA0size: return new[] { 1.189, 0.841 };
                case swDwgPaperSizes_e.swDwgPaperA1size: return new[] { 0.841, 0.594 };
                case swDwgPaperSizes_e.swDwgPaperA2size: return new[] { 0.594, 0.42 };
                case swDwgPaperSizes_e.swDwgPaperA3size: return new[] { 0.42, 0.297 };
                case swDwgPaperSizes_e.swDwgPaperA4size: return new[] { 0.297, 0.21 };
                case swDwgPaperSizes_e.swDwgPaperAsize: return new[] { 0.2794, 0.2159 };
                default: return width > 0 && height > 0 ? new[] { width, height } : new[] { 0.42, 0.297 };
            }
        }

        public object ActivateDoc2(string name, bool silent, ref int errors) => ActivateDoc3(name, false, 0, ref errors);
        public ModelDoc2 IActivateDoc3(string name, bool useUserPreferences, ref int errors) => ActivateDoc3(name, useUserPreferences, 0, ref errors);

        public object GetExportFileData(int fileType) =>
            fileType == (int)swExportDataFileType_e.swExportPdfData ? new ExportPdfDataImpl() : null;
        public string GetExecutablePath() => AppDomain.CurrentDomain.BaseDirectory;
    }

    public sealed partial class CommandManagerImpl : CommandManager { }

    public sealed partial class TaskpaneViewImpl : TaskpaneView
    {
        private readonly SldWorksClass _app;
        private Control _control;

        internal TaskpaneViewImpl(SldWorksClass app, string title)
        {
            _app = app;
            Title = title;
        }

        public string Title { get; }

        /// <summary>Creates the control by its type name from the loaded assemblies, as SolidWorks does by ProgId.</summary>
        public object AddControl(string progId, string licenseKey)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(progId, false))
                .FirstOrDefault(t => t != null);
            if (type == null) return null;
            _control = (Control)Activator.CreateInstance(type);
            return _control;
        }

        public object GetControl() => _control;

        public bool DeleteView()
        {
            _control?.Dispose();
            _control = null;
            return _app.TaskpaneViews.Remove(this);
        }
    }
}
