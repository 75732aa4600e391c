// Stand-in for SolidWorks: sketches of lines on a reference plane and boss extrusions of their closed
// rectangles. A sketch is a "ProfileFeature" keeping its plane and segments; an extrusion is an
// "Extrusion" feature keeping its sketch, depth and end condition, and adds its prism to the part's
// body and mass properties.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public abstract partial class ModelDocument
    {
        private SketchManagerImpl _sketchManager;
        dynamic IModelDoc2.SketchManager { get => _sketchManager ?? (_sketchManager = new SketchManagerImpl(this)); set { } }

        /// <summary>Adds a feature at the end of the tree, named with the next free number after the prefix.</summary>
        internal FeatureImpl AddFeature(string prefix, string type, IDictionary<string, JToken> parameters)
        {
            int n = 1;
            while (FeatureByName(prefix + n) != null) n++;
            var data = new FeatureData { Name = prefix + n, Type = type };
            foreach (var p in parameters) data.Parameters[p.Key] = p.Value;
            File.Features.Add(data);
            Dirty = true;
            return new FeatureImpl(this, File.Features.Count - 1);
        }
    }

    public sealed partial class SketchManagerImpl : SketchManager
    {
        private readonly ModelDocument _doc;
        private FeatureImpl _active;
        internal SketchManagerImpl(ModelDocument doc) { _doc = doc; }

        public bool AddToDB { get; set; }
        public bool DisplayWhenAdded { get; set; } = true;

        /// <summary>Opens a sketch on the selected plane, or closes the open one.</summary>
        public void InsertSketch(bool updateEditRebuild)
        {
            if (_active != null) { _active = null; return; }
            var plane = Enumerable.Range(1, _doc.Selection.GetSelectedObjectCount2(-1))
                .Select(i => _doc.Selection.GetSelectedObject6(i, -1)).OfType<FeatureImpl>()
                .FirstOrDefault(f => f.GetTypeName2() == "RefPlane");
            if (plane == null) return;
            _active = _doc.AddFeature("Sketch", "ProfileFeature", new Dictionary<string, JToken> { ["plane"] = plane.Name, ["segments"] = new JArray() });
            _doc.ClearSelection2(true);
        }

        /// <summary>
        /// SolidWorks' CreateLine returns a SketchSegment; this stub returns the endpoints as a
        /// double array of x1, y1, x2, y2, and both z values are dropped.
        /// </summary>
        public object CreateLine(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            if (_active == null) return null;
            var segment = new JArray(x1, y1, x2, y2);
            ((JArray)_active.Data.Parameters["segments"]).Add(segment);
            _doc.Dirty = true;
            return segment.ToObject<double[]>();
        }

        dynamic ISketchManager.AddToDB { get => AddToDB; set => AddToDB = Convert.ToBoolean(value); }
        dynamic ISketchManager.InsertSketch(object updateEditRebuild) { InsertSketch(Convert.ToBoolean(updateEditRebuild)); return null; }
        dynamic ISketchManager.CreateLine(object x1, object y1, object z1, object x2, object y2, object z2) =>
            CreateLine(Convert.ToDouble(x1), Convert.ToDouble(y1), Convert.ToDouble(z1), Convert.ToDouble(x2), Convert.ToDouble(y2), Convert.ToDouble(z2));
        // Arcs, circles, slots and converted edges are not modelled: SolidWorks is taken to refuse them.
        dynamic ISketchManager.CreateArc(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9) => null;
        dynamic ISketchManager.CreateCenterRectangle(object p0, object p1, object p2, object p3, object p4, object p5) => null;
        dynamic ISketchManager.CreateCircle(object p0, object p1, object p2, object p3, object p4, object p5) => null;
        dynamic ISketchManager.CreateSketchSlot(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13) => null;
        bool ISketchManager.SketchUseEdge(object p0) => false;

        /// <summary>
        /// SolidWorks returns the four sketch segments; here the array holds the four double arrays
        /// from CreateLine, and the z arguments are ignored.
        /// </summary>
        public object CreateCornerRectangle(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            if (_active == null || x1 == x2 || y1 == y2) return null;
            return new[]
            {
                CreateLine(x1, y1, 0, x2, y1, 0), CreateLine(x2, y1, 0, x2, y2, 0),
                CreateLine(x2, y2, 0, x1, y2, 0), CreateLine(x1, y2, 0, x1, y1, 0)
            };
        }
    }

    public sealed partial class FeatureManagerImpl
    {
        /// <summary>
        /// A boss extrusion of the selected sketch (blind or mid-plane, depth in metres); the sketch's
        /// segments must close a rectangle, whose prism is added to the part.
        /// </summary>
        dynamic IFeatureManager.FeatureExtrusion3(object sd, object flip, object dir, object t1, object t2, object d1, object d2,
            object dchk1, object dchk2, object ddir1, object ddir2, object dang1, object dang2, object offsetReverse1, object offsetReverse2,
            object translateSurface1, object translateSurface2, object merge, object useFeatScope, object useAutoSelect, object t0, object startOffset, object flipStartOffset)
        {
            var sketch = Enumerable.Range(1, _doc.Selection.GetSelectedObjectCount2(-1))
                .Select(i => _doc.Selection.GetSelectedObject6(i, -1)).OfType<FeatureImpl>()
                .FirstOrDefault(f => f.GetTypeName2() == "ProfileFeature");
            double depth = Convert.ToDouble(d1);
            if (sketch == null || depth <= 0 || !TryRectangle(sketch, out double width, out double height)) return null;
            // Of all the arguments only d1, t1 and dir are read. The end condition and direction
            // are stored, but the prism added is the same whatever they are, whereas SolidWorks
            // places a mid-plane extrusion symmetrically about the sketch plane.
            var feature = _doc.AddFeature("Boss-Extrude", "Extrusion", new Dictionary<string, JToken>
            {
                ["sketch"] = sketch.Name, ["depth"] = depth, ["endCondition"] = Convert.ToInt32(t1), ["reverse"] = Convert.ToBoolean(dir)
            });
            AddPrism(feature.Name, width * height, 2 * (width + height), depth);
            _doc.ClearSelection2(true);
            return feature;
        }

        /// <summary>The sketch's segments as a closed axis-aligned rectangle; a sketch without recorded segments is none.</summary>
        private static bool TryRectangle(FeatureImpl sketch, out double width, out double height)
        {
            width = height = 0;
            if (sketch.Data.Parameters == null || !sketch.Data.Parameters.TryGetValue("segments", out JToken segments)) return false;
            var points = ((JArray)segments).Select(s => s.ToObject<double[]>()).ToList();
            if (points.Count != 4) return false;
            var xs = points.SelectMany(p => new[] { p[0], p[2] }).ToList();
            var ys = points.SelectMany(p => new[] { p[1], p[3] }).ToList();
            bool closed = points.Select((p, i) => points[(i + 1) % 4]).Zip(points, (next, p) => next[0] == p[2] && next[1] == p[3]).All(c => c);
            width = xs.Max() - xs.Min();
            height = ys.Max() - ys.Min();
            return closed && width > 0 && height > 0;
        }

        private void AddPrism(string featureName, double area, double perimeter, double depth)
        {
            var body = _doc.File.Bodies.FirstOrDefault();
            if (body == null) _doc.File.Bodies.Add(body = new BodyData { Name = featureName });
            body.Faces.Add(new FaceData { Type = "plane", Area = area, Feature = featureName });
            body.Faces.Add(new FaceData { Type = "plane", Area = area, Normal = new double[] { 0, 0, -1 }, Feature = featureName });
            for (int i = 0; i < 4; i++) body.Faces.Add(new FaceData { Type = "plane", Area = perimeter * depth / 4, Feature = featureName });
            var mass = _doc.ActiveConfigurationData.Mass ?? _doc.File.Mass ?? (_doc.File.Mass = new MassData { Density = 1000 });
            mass.Volume += area * depth;
            mass.Area += 2 * area + perimeter * depth;
            mass.Mass = mass.Volume * mass.Density;
        }
    }

    /// <summary>An extrusion's definition as its feature keeps it.</summary>
    public sealed partial class ExtrudeFeatureDataImpl : ExtrudeFeatureData2
    {
        private readonly FeatureImpl _feature;
        internal ExtrudeFeatureDataImpl(FeatureImpl feature) { _feature = feature; }

        /// <summary>
        /// The forward argument is ignored, so both directions give the one stored depth;
        /// SolidWorks returns the depth of the direction asked for.
        /// </summary>
        public double GetDepth(object forward) => _feature.Data.Parameters.TryGetValue("depth", out var v) ? (double)v : 0;
        public int GetEndCondition(object forward) => _feature.Data.Parameters.TryGetValue("endCondition", out var v) ? (int)v : 0;
    }
}
