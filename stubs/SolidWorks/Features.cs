// Stand-in for SolidWorks: the feature tree of a model, in the order of the model file's "features" list.
using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn
{
    public sealed class FeatureImpl : Feature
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
        public object GetFirstSubFeature() => null;
        public object GetNextSubFeature() => null;
        public object GetFirstDisplayDimension() => null;
        public object GetNextDisplayDimension(object displayDimension) => null;
        public object GetDefinition() => null;
        public object GetSpecificFeature2() => null;
        public bool ModifyDefinition(object data, object topDoc, object component) => false;
        public bool IsSuppressed() => Data.Suppressed;
        public object IsSuppressed2(int config, object configNames) => new[] { Data.Suppressed };

        public bool SetSuppression2(int suppressState, int config, object configNames)
        {
            Data.Suppressed = suppressState == 0;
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
