using System.Runtime.Serialization;

namespace GarsaLor
{
    /// <summary>
    /// Options of the production list kept between sessions. The defaults match the form's toggles.
    /// PieceConfigScope: 0 the active configuration, 1 every configuration, 2 the one named in
    /// PieceSpecificConfigName.
    /// </summary>
    [DataContract]
    public sealed class ListaProduccionSettings
    {
        [DataMember] public bool AgruparIguales { get; set; } = true;
        [DataMember] public bool SoloChapas { get; set; } = false;
        [DataMember] public bool IncluirSubensamblajes { get; set; } = true;
        [DataMember] public bool OmitirSuprimidos { get; set; } = true;
        [DataMember] public bool OmitirVirtuales { get; set; } = true;
        [DataMember] public bool OpenExportedDocumentAfterExport { get; set; } = false;
        [DataMember] public bool OpenExportFolderAfterExport { get; set; } = false;
        [DataMember] public int PieceConfigScope { get; set; } = 0;
        [DataMember] public string PieceSpecificConfigName { get; set; } = "";
    }
}
