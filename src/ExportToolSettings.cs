using System.Runtime.Serialization;

namespace GarsaLor
{
    /// <summary>
    /// Options of the batch exporter kept between sessions; the sheet-metal exporter shares the
    /// existing-file policy and the read-only unlock. Integer members hold the forms' enum values.
    /// </summary>
    [DataContract]
    public sealed class ExportToolSettings
    {
        [DataMember] public string LastOutputFolder { get; set; } = "";
        [DataMember] public string LastSourceFolder { get; set; } = "";
        /// <summary>0 the active model, 1 a folder, 2 the open documents.</summary>
        [DataMember] public int DefaultSource { get; set; } = 0;
        [DataMember] public bool IncluirPlanos { get; set; } = false;
        [DataMember] public bool SubcarpetasPorFormato { get; set; } = false;
        [DataMember] public string LastFormats { get; set; } = ".pdf";
        [DataMember] public int PdfDrawingSheetMode { get; set; } = 1;
        [DataMember] public int ExistingFilePolicy { get; set; } = 0;
        [DataMember] public bool TryUnlockReadOnly { get; set; } = false;
        [DataMember] public bool CloseEachDocumentAfterExport { get; set; } = false;
        [DataMember] public bool UseAdvancedRenameTemplate { get; set; } = false;
        [DataMember] public string RenameTemplate { get; set; } = "";
        [DataMember] public bool AutoDeduplicateNames { get; set; } = true;
        [DataMember] public string DrawingOnlyFormats { get; set; } = "";
    }
}
