/*
 * Holds the outcome of a mass calculation for one configuration: mass, volume, area, density,
 * centre of gravity and material, plus IsValid and ErrorMsg to mark a failed result. The class
 * carries no logic; its values are filled in by callers.
 */
namespace GarsaLor
{
    // ════════════════════════════════════════════════════════════════════
    // MassData — resultado del calculo de masa
    // ════════════════════════════════════════════════════════════════════
    internal sealed class MassData
    {
        public string ConfigName  { get; set; }
        public double MassKg      { get; set; }
        public double VolumeM3    { get; set; }
        public double AreaM2      { get; set; }
        public double DensityKgM3 { get; set; }
        public double CogX        { get; set; }
        public double CogY        { get; set; }
        public double CogZ        { get; set; }
        public string Material    { get; set; }
        public bool   IsValid     { get; set; }
        public string ErrorMsg    { get; set; }
    }
}
