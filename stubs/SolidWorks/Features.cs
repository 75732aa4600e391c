// Stand-in for SolidWorks: the feature tree of a model, in the order of the model file's "features" list.
using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn
{
    public sealed partial class FeatureImpl : Feature
    {
        private readonly ModelDocument _doc;
        private readonly int _index;

        internal FeatureImpl(ModelDocument doc, int index)
        {
            _doc = doc;
            _index = index;
        }

        internal FeatureData Data => _doc.File.Features[_index];

        public string Name { get => Data.Name; set { Data.Name = value; _doc.Dirty = true; } }
        public string GetTypeName() => Data.Type;
        public string GetTypeName2() => Data.Type;
        public object GetNextFeature() => _index + 1 < _doc.File.Features.Count ? new FeatureImpl(_doc, _index + 1) : null;
        /// <summary>
        /// Sub-features are always null in this stub, while SolidWorks returns a feature's
        /// children, such as its sketch.
        /// </summary>
        public object GetFirstSubFeature() => null;
        public object GetNextSubFeature() => null;
        /// <summary>
        /// Display dimensions are always null here, whereas SolidWorks walks the dimensions the
        /// feature owns.
        /// </summary>
        public object GetFirstDisplayDimension() => null;
        public object GetNextDisplayDimension(object displayDimension) => null;
        public object GetDefinition() =>
            string.Equals(Data.Type, "SheetMetal", StringComparison.OrdinalIgnoreCase) ? new SheetMetalFeatureDataImpl(this)
            : string.Equals(Data.Type, "Extrusion", StringComparison.OrdinalIgnoreCase) ? new ExtrudeFeatureDataImpl(this) : (object)null;
        public object GetSpecificFeature2() => null;
        /// <summary>
        /// This ignores its arguments and gives false, unlike SolidWorks, which applies the changed
        /// definition to the feature.
        /// </summary>
        public bool ModifyDefinition(object data, object topDoc, object component) => false;
        public bool IsSuppressed() => Data.Suppressed;
        /// <summary>
        /// The configuration arguments are ignored, and one suppression state serves all
        /// configurations, where SolidWorks keeps a state per configuration and returns one entry
        /// for each configuration asked for.
        /// </summary>
        public object IsSuppressed2(int config, object configNames) => new[] { Data.Suppressed };

        public bool SetSuppression2(int suppressState, int config, object configNames)
        {
            Data.Suppressed = suppressState == (int)swFeatureSuppressionAction_e.swSuppressFeature;
            _doc.Dirty = true;
            return true;
        }

        public bool Select2(bool append, int mark) => _doc.Selection.Select(this, append, mark);
        public int GetErrorCode() => 0;

        public object GetFaces() => _doc.File.Bodies
            .SelectMany(b => b.Faces.Where(f => string.Equals(f.Feature, Data.Name, StringComparison.OrdinalIgnoreCase))
                .Select(f => (object)new FaceImpl(new BodyImpl(_doc, b), f)))
            .ToArray();

        public override bool Equals(object obj) => obj is FeatureImpl other && ReferenceEquals(other._doc, _doc) && other._index == _index;
        public override int GetHashCode() => _index;
    }
}

namespace SolidWorks.StandIn
{
    /// <summary>Sheet-metal parameters kept on the SheetMetal feature: "thickness" and "bendRadius", in metres.</summary>
    public sealed partial class SheetMetalFeatureDataImpl : SheetMetalFeatureData
    {
        private readonly FeatureImpl _feature;
        internal SheetMetalFeatureDataImpl(FeatureImpl feature) { _feature = feature; }

        private double Get(string key) => _feature.Data.Parameters.TryGetValue(key, out var v) ? (double)v : 0.0;
        /// <summary>
        /// A set writes straight into the feature here, while in SolidWorks a changed definition
        /// reaches the feature only through ModifyDefinition.
        /// </summary>
        private void Set(string key, double value) => _feature.Data.Parameters[key] = value;

        public double Thickness { get => Get("thickness"); set => Set("thickness", value); }
        public double BendRadius { get => Get("bendRadius"); set => Set("bendRadius", value); }
    }

    public sealed partial class FeatureManagerImpl : FeatureManager
    {
        private readonly ModelDocument _doc;
        internal FeatureManagerImpl(ModelDocument doc) { _doc = doc; }

        /// <summary>
        /// The FeatureManager tree as it is shown: the document node, then its folders and features, and
        /// for an assembly a node per component (with its sub-components under it) before the mates folder.
        /// Both panes show the same tree.
        /// </summary>
        public TreeControlItem GetFeatureTreeRootItem2(int whichPane)
        {
            var root = new TreeItemImpl(_doc.GetTitle(), null, (int)swTreeControlItemType_e.swFeatureManagerItem_Unsupported);
            root.Children.Add(new TreeItemImpl("Anotaciones", null, (int)swTreeControlItemType_e.swFeatureManagerItem_Unsupported));
            root.Children.Add(new TreeItemImpl("Origen", null, (int)swTreeControlItemType_e.swFeatureManagerItem_Unsupported));
            foreach (FeatureImpl feature in _doc.Features())
                root.Children.Add(new TreeItemImpl(feature.Name, feature, (int)swTreeControlItemType_e.swFeatureManagerItem_Feature));
            if (_doc is AssemblyDocument assembly)
            {
                foreach (ComponentImpl component in assembly.TopComponents()) root.Children.Add(ComponentNode(component));
                root.Children.Add(new TreeItemImpl("Relaciones de posición", null, (int)swTreeControlItemType_e.swFeatureManagerItem_Unsupported));
            }
            return root;
        }

        private static TreeItemImpl ComponentNode(ComponentImpl component)
        {
            var node = new TreeItemImpl(component.Name2, component, (int)swTreeControlItemType_e.swFeatureManagerItem_Component);
            foreach (ComponentImpl child in component.Children()) node.Children.Add(ComponentNode(child));
            return node;
        }
    }

    public sealed partial class TreeItemImpl : TreeControlItem
    {
        private TreeItemImpl _parent;
        internal TreeItemImpl(string text, object item, int type)
        {
            Text = text;
            Object = item;
            ObjectType = type;
            Children = new ChildList(this);
        }

        public int ObjectType { get; }
        public object Object { get; }
        public string Text { get; }
        internal ChildList Children { get; }

        public TreeControlItem GetFirstChild() => Children.Count > 0 ? Children[0] : null;

        public TreeControlItem GetNext()
        {
            if (_parent == null) return null;
            int index = _parent.Children.IndexOf(this);
            return index + 1 < _parent.Children.Count ? _parent.Children[index + 1] : null;
        }

        internal sealed class ChildList : System.Collections.ObjectModel.Collection<TreeItemImpl>
        {
            private readonly TreeItemImpl _owner;
            internal ChildList(TreeItemImpl owner) { _owner = owner; }
            protected override void InsertItem(int index, TreeItemImpl item)
            {
                item._parent = _owner;
                base.InsertItem(index, item);
            }
        }
    }
}
