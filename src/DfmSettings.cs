using System.Runtime.Serialization;

namespace GarsaLor
{
    /// <summary>
    /// DFM thresholds kept in the settings file; the defaults are those of DfmRules. Lengths are in
    /// millimetres and the draft angle in degrees.
    /// </summary>
    [DataContract]
    public sealed class DfmSettings
    {
        [DataMember] public double MinFilletRadiusMm { get; set; } = 1.0;
        [DataMember] public double MinHoleDiameterMm { get; set; } = 3.0;
        [DataMember] public double MaxDepthDiameterRatio { get; set; } = 5.0;
        [DataMember] public double MinWallThicknessMm { get; set; } = 1.5;
        [DataMember] public double MinDraftAngleDeg { get; set; } = 1.0;
        [DataMember] public double MinRibThicknessMm { get; set; } = 1.5;
        [DataMember] public double MinChamferSizeMm { get; set; } = 0.5;
        [DataMember] public bool CheckMissingFillets { get; set; } = true;
    }
}
