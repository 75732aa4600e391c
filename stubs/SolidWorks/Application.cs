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
    public class SldWorksClass : SldWorks
    {
        private readonly List<ModelDocument> _documents = new List<ModelDocument>();
        private readonly HashSet<int> _hiddenTypes = new HashSet<int>();
        private ModelDocument _active;
        private readonly List<ModelDocument> _activated = new List<ModelDocument>();

        /// <summary>Task pane views created by add-ins and not yet deleted; the host shows their controls.</summary>
        public List<TaskpaneViewImpl> TaskpaneViews { get; } = new List<TaskpaneViewImpl>();
        /// <summary>The add-in object and cookie given to SetAddinCallbackInfo.</summary>
        public object AddinCallback { get; private set; }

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

        public string RevisionNumber() => "32.0.0";
        public string GetExecutablePath() => AppDomain.CurrentDomain.BaseDirectory;
    }

    public sealed class CommandManagerImpl : CommandManager { }

    public sealed class TaskpaneViewImpl : TaskpaneView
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
