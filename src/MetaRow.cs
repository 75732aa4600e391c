/*
 * Holds one row of file metadata: an inclusion flag, the keys for four source fields, their
 * current values and a second "Orig" copy of those values, with "—" as the default for unset text.
 */
using System.ComponentModel;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksTools;
using SolidWorksTools.File;

namespace GarsaLor
{
    /// <summary>
    /// Mutable data holder with no logic or validation.
    /// </summary>
    internal sealed class MetaRow
    {
        // Marcado de inclusión
        public bool Incluir        { get; set; } = true;

        // Claves de campos origen
        public string PartNumberKey  { get; set; }
        /// <summary>
        /// The key properties have no initializer, so they start as null, unlike the value
        /// properties.
        /// </summary>
        public string DescriptionKey { get; set; }
        public string MaterialKey    { get; set; }
        public string RevisionKey    { get; set; }

        // Valores actuales
        public string FilePath     { get; set; } = "";
        public string FileName     { get; set; } = "";
        public string Config       { get; set; } = "—";
        public string Tipo         { get; set; } = "Pieza";
        public bool   IsOpen       { get; set; } = false;
        /// <summary>
        /// No range is enforced on Level.
        /// </summary>
        public int    Level        { get; set; } = 0;
        public string PartNumber   { get; set; } = "—";
        public string Description  { get; set; } = "—";
        public string Material     { get; set; } = "—";
        public string Revision     { get; set; } = "—";

        // Valores originales
        public string OrigPartNumber  { get; set; } = "—";
        public string OrigDescription { get; set; } = "—";
        public string OrigMaterial    { get; set; } = "—";
        public string OrigRevision    { get; set; } = "—";
    }
}
