// Stand-in for SolidWorks: bodies, faces, surfaces, mass properties and the selection, read from the model
// file's data. It is not a geometry kernel: areas, normals and masses are the ones the model file holds.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn
{
    public sealed partial class BodyImpl : Body2
    {
        internal BodyImpl(ModelDocument doc, BodyData data)
        {
            Doc = doc;
            Data = data;
        }

        internal ModelDocument Doc { get; }
        internal BodyData Data { get; }
        public string Name { get => Data.Name; set => Data.Name = value; }
        public object GetFaces() => Data.Faces.Select(f => (object)new FaceImpl(this, f)).ToArray();
        public int GetFaceCount() => Data.Faces.Count;
        public object GetBodyBox() => Doc.ActiveConfigurationData.Box ?? Doc.File.Box;
        public bool Select(bool append, int mark) => Doc.Selection.Select(this, append, mark);
    }

    public sealed partial class FaceImpl : Face2, Entity, Surface
    {
        private readonly BodyImpl _body;
        internal FaceImpl(BodyImpl body, FaceData data)
        {
            _body = body;
            Data = data;
        }

        internal FaceData Data { get; }
        public double GetArea() => Data.Area;
        public object Normal => IsPlane() ? Data.Normal : new double[3];
        public object GetSurface() => this;
        public object GetBody() => _body;
        public object GetFeature() => _body.Doc.FeatureByName(Data.Feature);
        public object GetBox() => _body.GetBodyBox();

        public bool IsPlane() => string.Equals(Data.Type, "plane", StringComparison.OrdinalIgnoreCase);
        public bool IsCylinder() => string.Equals(Data.Type, "cylinder", StringComparison.OrdinalIgnoreCase);
        public bool IsCone() => string.Equals(Data.Type, "cone", StringComparison.OrdinalIgnoreCase);
        public bool IsSphere() => string.Equals(Data.Type, "sphere", StringComparison.OrdinalIgnoreCase);
        public bool IsTorus() => string.Equals(Data.Type, "torus", StringComparison.OrdinalIgnoreCase);
        /// <summary>Normal then root point.</summary>
        public object PlaneParams => Data.Normal.Concat(Data.Origin).ToArray();
        /// <summary>Origin, axis, then radius.</summary>
        public object CylinderParams => Data.Origin.Concat(Data.Axis).Concat(new[] { Data.Radius }).ToArray();

        public bool Select4(bool append, SelectData data) => _body.Doc.Selection.Select(this, append, data?.Mark ?? 0);

        public override bool Equals(object obj) => obj is FaceImpl other && ReferenceEquals(other.Data, Data);
        public override int GetHashCode() => Data.GetHashCode();
    }

    public sealed partial class SelectDataImpl : SelectData
    {
        public int Mark { get; set; }
    }

    /// <summary>The selection of one document: objects in the order they were selected, each with its mark.</summary>
    public sealed partial class SelectionMgrImpl : SelectionMgr
    {
        private readonly List<KeyValuePair<object, int>> _items = new List<KeyValuePair<object, int>>();

        internal bool Select(object item, bool append, int mark)
        {
            if (!append) _items.Clear();
            if (!_items.Any(i => Equals(i.Key, item))) _items.Add(new KeyValuePair<object, int>(item, mark));
            return true;
        }

        internal void Clear() => _items.Clear();

        private List<object> Marked(int mark) => _items.Where(i => mark == -1 || i.Value == mark).Select(i => i.Key).ToList();

        public int GetSelectedObjectCount2(int mark) => Marked(mark).Count;

        public object GetSelectedObject6(int index, int mark)
        {
            var items = Marked(mark);
            return index >= 1 && index <= items.Count ? items[index - 1] : null;
        }

        public int GetSelectedObjectType3(int index, int mark)
        {
            switch (GetSelectedObject6(index, mark))
            {
                case FaceImpl _: return (int)swSelectType_e.swSelFACES;
                case ComponentImpl _: return (int)swSelectType_e.swSelCOMPONENTS;
                case FeatureImpl _: return (int)swSelectType_e.swSelBODYFEATURES;
                case null: return (int)swSelectType_e.swSelNOTHING;
                default: return -1;
            }
        }

        public object GetSelectedObjectsComponent4(int index, int mark) => GetSelectedObject6(index, mark) as ComponentImpl;
    }

    /// <summary>
    /// Mass properties of the active configuration. A part, or an assembly whose file gives them, reports
    /// the file's figures; otherwise an assembly adds up its unsuppressed components, moving each centre
    /// of mass by the component's transform.
    /// </summary>
    public sealed partial class MassPropertyImpl : MassProperty
    {
        private readonly MassData _data;
        internal MassPropertyImpl(ModelDocument doc) { _data = Compute(doc, 0); }

        public bool UseSystemUnits { get; set; } = true;
        public double Mass => _data.Mass;
        public double Volume => _data.Volume;
        public double SurfaceArea => _data.Area;
        public double Density => _data.Density;
        public object CenterOfMass => _data.CenterOfMass.ToArray();

        internal static MassData Compute(ModelDocument doc, int depth)
        {
            var own = doc.ActiveConfigurationData.Mass ?? doc.File.Mass;
            if (own != null || !(doc is AssemblyDocument assembly) || depth > 16) return own ?? new MassData();

            var total = new MassData();
            double[] moment = new double[3];
            foreach (ComponentImpl component in (object[])assembly.GetComponents(true))
            {
                if (component.IsSuppressed() || !(component.GetModelDoc2() is ModelDocument child)) continue;
                string previous = child.File.ActiveConfiguration;
                child.ShowConfiguration2(component.ReferencedConfiguration);
                MassData m = Compute(child, depth + 1);
                child.File.ActiveConfiguration = previous;
                double[] c = component.TransformPoint(m.CenterOfMass ?? new double[3]);
                total.Mass += m.Mass;
                total.Volume += m.Volume;
                total.Area += m.Area;
                for (int i = 0; i < 3; i++) moment[i] += c[i] * m.Mass;
            }
            total.Density = total.Volume > 0 ? total.Mass / total.Volume : 0;
            total.CenterOfMass = total.Mass > 0 ? moment.Select(v => v / total.Mass).ToArray() : new double[3];
            return total;
        }
    }
}
