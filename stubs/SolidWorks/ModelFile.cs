// Stand-in for SolidWorks: the model file format of the stand-in. A model file is JSON text saved under the
// real extensions (.sldprt, .sldasm, .slddrw); SI units throughout, as the SolidWorks API uses.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolidWorks.StandIn
{
    /// <summary>
    /// JSON that deserializes to null, such as the bare literal null, gives an empty part with one
    /// "Default" configuration instead of failing, whereas SolidWorks gives no document for a file
    /// it cannot read.
    /// </summary>
    public sealed class ModelFile
    {
        [JsonProperty("type")] public string Type { get; set; } = "part";
        [JsonProperty("material")] public string Material { get; set; } = "";
        [JsonProperty("properties")] public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        [JsonProperty("activeConfiguration")] public string ActiveConfiguration { get; set; } = "Default";
        [JsonProperty("configurations")] public List<ConfigurationData> Configurations { get; set; } = new List<ConfigurationData>();
        [JsonProperty("mass")] public MassData Mass { get; set; }
        [JsonProperty("box")] public double[] Box { get; set; }
        [JsonProperty("features")] public List<FeatureData> Features { get; set; } = new List<FeatureData>();
        [JsonProperty("components")] public List<ComponentData> Components { get; set; } = new List<ComponentData>();
        [JsonProperty("bodies")] public List<BodyData> Bodies { get; set; } = new List<BodyData>();
        [JsonProperty("sheets")] public List<SheetData> Sheets { get; set; } = new List<SheetData>();
        [JsonProperty("dimensions")] public List<DimensionData> Dimensions { get; set; } = new List<DimensionData>();
        [JsonProperty("units")] public int[] Units { get; set; }
        [JsonProperty("lengthUnit")] public int LengthUnit { get; set; }
        [JsonProperty("toggles")] public Dictionary<string, bool> Toggles { get; set; } = new Dictionary<string, bool>();
        [JsonProperty("toolboxPartType")] public int ToolboxPartType { get; set; }
        [JsonProperty("currentSheet")] public string CurrentSheet { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }

        public static ModelFile Load(string path)
        {
            var file = Parse(File.ReadAllText(path));
            return file;
        }

        public static ModelFile Parse(string json)
        {
            var file = JsonConvert.DeserializeObject<ModelFile>(json) ?? new ModelFile();
            if (file.Configurations.Count == 0) file.Configurations.Add(new ConfigurationData { Name = file.ActiveConfiguration ?? "Default" });
            return file;
        }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }
    }

    public sealed class ConfigurationData
    {
        [JsonProperty("name")] public string Name { get; set; } = "Default";
        [JsonProperty("description")] public string Description { get; set; } = "";
        [JsonProperty("properties")] public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        [JsonProperty("material")] public string Material { get; set; }
        [JsonProperty("mass")] public MassData Mass { get; set; }
        [JsonProperty("box")] public double[] Box { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    public sealed class MassData
    {
        [JsonProperty("mass")] public double Mass { get; set; }
        [JsonProperty("volume")] public double Volume { get; set; }
        [JsonProperty("area")] public double Area { get; set; }
        [JsonProperty("density")] public double Density { get; set; }
        [JsonProperty("centerOfMass")] public double[] CenterOfMass { get; set; } = new double[3];
    }

    public sealed class FeatureData
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("type")] public string Type { get; set; } = "";
        [JsonProperty("suppressed")] public bool Suppressed { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Parameters { get; set; } = new Dictionary<string, JToken>();
    }

    public sealed class ComponentData
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("file")] public string File { get; set; } = "";
        [JsonProperty("configuration")] public string Configuration { get; set; }
        [JsonProperty("suppressed")] public bool Suppressed { get; set; }
        [JsonProperty("excludeFromBom")] public bool ExcludeFromBom { get; set; }
        [JsonProperty("virtual")] public bool Virtual { get; set; }
        [JsonProperty("transform")] public double[] Transform { get; set; }
    }

    public sealed class BodyData
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("sheet")] public bool Sheet { get; set; }
        [JsonProperty("faces")] public List<FaceData> Faces { get; set; } = new List<FaceData>();
    }

    /// <summary>A face: "plane" (normal, origin) or "cylinder" (radius, origin, axis), with its area in m².</summary>
    public sealed class FaceData
    {
        [JsonProperty("type")] public string Type { get; set; } = "plane";
        [JsonProperty("area")] public double Area { get; set; }
        [JsonProperty("normal")] public double[] Normal { get; set; } = { 0, 0, 1 };
        [JsonProperty("origin")] public double[] Origin { get; set; } = new double[3];
        [JsonProperty("axis")] public double[] Axis { get; set; } = { 0, 0, 1 };
        [JsonProperty("radius")] public double Radius { get; set; }
        [JsonProperty("feature")] public string Feature { get; set; }
    }

    /// <summary>A drawing sheet: paper size in metres, scale as numerator and denominator, and its views.</summary>
    public sealed class SheetData
    {
        [JsonProperty("name")] public string Name { get; set; } = "Hoja1";
        [JsonProperty("template")] public string Template { get; set; } = "";
        [JsonProperty("width")] public double Width { get; set; } = 0.42;
        [JsonProperty("height")] public double Height { get; set; } = 0.297;
        [JsonProperty("scale")] public double[] Scale { get; set; } = { 1, 1 };
        [JsonProperty("views")] public List<ViewData> Views { get; set; } = new List<ViewData>();
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    /// <summary>A drawing view of a model: its file (relative to the drawing), orientation, centre on the sheet and scale.</summary>
    public sealed class ViewData
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("model")] public string Model { get; set; } = "";
        [JsonProperty("configuration")] public string Configuration { get; set; } = "";
        [JsonProperty("orientation")] public string Orientation { get; set; } = "*Front";
        [JsonProperty("x")] public double X { get; set; }
        [JsonProperty("y")] public double Y { get; set; }
        [JsonProperty("scale")] public double[] Scale { get; set; }
        [JsonProperty("dimensions")] public List<ViewDimensionData> Dimensions { get; set; } = new List<ViewDimensionData>();
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    /// <summary>A model dimension ("D1@Saliente-Extruir1"), its value in metres, and whether it is marked for drawings.</summary>
    public sealed class DimensionData
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("value")] public double Value { get; set; }
        [JsonProperty("markedForDrawing")] public bool MarkedForDrawing { get; set; } = true;
    }

    /// <summary>A model dimension shown in a drawing view; a hidden one stays in the view but is not shown.</summary>
    public sealed class ViewDimensionData
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("value")] public double Value { get; set; }
        [JsonProperty("hidden")] public bool Hidden { get; set; }
    }
}
