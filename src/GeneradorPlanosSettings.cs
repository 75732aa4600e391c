/*
 * Holds the drawing generator's stored choices as a data contract. Integer indexes stand for list
 * selections, strings hold template and folder paths, switches hold output and dimensioning
 * choices, and two lists hold the last picked component keys and the view positions on the sheet.
 * Both lists start empty rather than null, so a new instance can be enumerated at once.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GarsaLor
{
    /// <summary>
    /// Options of the drawing generator kept between sessions. PaperSizeIndex holds the preview's
    /// sheet orientation (0 horizontal, 1 vertical); NamingMode 0 document name, 1 configuration,
    /// 2 part number; AssemblyScopeMode 0 everything, 1 top level, 2 parts only.
    /// </summary>
    [DataContract]
    public sealed class GeneradorPlanosSettings
    {
        [DataMember] public int PaperSizeIndex { get; set; } = 0;
        [DataMember] public int ProjectionIndex { get; set; } = 0;
        [DataMember] public int ScaleIndex { get; set; } = 0;
        [DataMember] public string ScaleText { get; set; } = "";
        [DataMember] public string LastModelConfigName { get; set; } = "";
        [DataMember] public string LastTemplate { get; set; } = "";
        [DataMember] public string LastOutputFolder { get; set; } = "";
        /// <summary>
        /// SaveSlddrw, ExportPdf and OpenAfter start on, while DXF, DWG and the log start off.
        /// </summary>
        [DataMember] public bool SaveSlddrw { get; set; } = true;
        [DataMember] public bool ExportPdf { get; set; } = true;
        [DataMember] public bool ExportDxf { get; set; } = false;
        [DataMember] public bool ExportDwg { get; set; } = false;
        [DataMember] public bool GenerateExportLog { get; set; } = false;
        [DataMember] public bool OpenAfter { get; set; } = true;
        /// <summary>
        /// Of the dimension and hole switches that follow, a new instance has only
        /// DimMarkedForDrawing and UseSketchDimPlacement on.
        /// </summary>
        [DataMember] public bool DimMarkedForDrawing { get; set; } = true;
        [DataMember] public bool DimNotMarkedForDrawing { get; set; } = false;
        [DataMember] public bool DimInstanceCounts { get; set; } = false;
        [DataMember] public bool DimToleranced { get; set; } = false;
        [DataMember] public bool HoleWizardProfileDimensions { get; set; } = false;
        [DataMember] public bool HoleWizardLocationDimensions { get; set; } = false;
        [DataMember] public bool HoleCallouts { get; set; } = false;
        [DataMember] public bool UseSketchDimPlacement { get; set; } = true;
        [DataMember] public bool OverwriteExisting { get; set; } = false;
        /// <summary>
        /// The default 2 picks part-number naming.
        /// </summary>
        [DataMember] public int NamingMode { get; set; } = 2;
        [DataMember] public bool UseSameTemplate { get; set; } = true;
        [DataMember] public string TemplateAssembly { get; set; } = "";
        [DataMember] public string TemplatePart { get; set; } = "";
        /// <summary>
        /// The default 0 takes everything in an assembly.
        /// </summary>
        [DataMember] public int AssemblyScopeMode { get; set; } = 0;
        [DataMember] public bool IncludeToolBox { get; set; } = false;
        [DataMember] public List<string> SelectedComponentKeys { get; set; } = new List<string>();
        /// <summary>
        /// Each entry carries its own view name and orientation, so one view can keep separate H
        /// and V placements.
        /// </summary>
        [DataMember] public List<GeneradorPlanosViewPos> ViewPositions { get; set; } = new List<GeneradorPlanosViewPos>();
    }
}
