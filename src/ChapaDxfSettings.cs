/*
 * Holds the sheet-metal exporter's stored choices as a data contract, so only the members marked
 * DataMember are written and read back.
 */
using System.Runtime.Serialization;

namespace GarsaLor
{
    /// <summary>Options of the sheet-metal DXF/DWG exporter kept between sessions.</summary>
    [DataContract]
    public sealed class ChapaDxfSettings
    {
        /// <summary>
        /// An empty string, not null, until a folder is stored.
        /// </summary>
        [DataMember] public string LastOutputFolder { get; set; } = "";
        /// <summary>
        /// A new instance starts with ExportFlatPattern, IncluirLineasDoblez and GenerateExportLog
        /// on and IncluirAnotaciones off.
        /// </summary>
        [DataMember] public bool ExportFlatPattern { get; set; } = true;
        [DataMember] public bool IncluirLineasDoblez { get; set; } = true;
        [DataMember] public bool IncluirAnotaciones { get; set; } = false;
        [DataMember] public bool GenerateExportLog { get; set; } = true;
    }
}
