namespace GarsaLor
{
    /// <summary>The BOM types in the order of FormBOM's type combo, whose index is cast to this enum.</summary>
    internal enum BomType
    {
        TopLevel = 0,
        AllLevelsFlat = 1,
        Indented = 2,
        PartsOnly = 3
    }
}
