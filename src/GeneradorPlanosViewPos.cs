using System.Runtime.Serialization;

namespace GarsaLor
{
    /// <summary>
    /// Where one standard view sits on the sheet preview for one sheet orientation ("H" or "V"):
    /// fractions of the sheet's width and height, measured from its lower-left corner.
    /// </summary>
    [DataContract]
    public sealed class GeneradorPlanosViewPos
    {
        [DataMember] public string SwViewName { get; set; } = "";
        [DataMember] public string Orientation { get; set; } = "";
        [DataMember] public double PosX { get; set; } = 0.5;
        [DataMember] public double PosY { get; set; } = 0.5;
        [DataMember] public bool Enabled { get; set; } = true;
    }
}
