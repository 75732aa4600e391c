namespace GarsaLor
{
    /// <summary>Severity of a DFM finding, from a note to a rule that the part breaks.</summary>
    internal enum DfmSeverity
    {
        Info,
        Warning,
        Error
    }
}
