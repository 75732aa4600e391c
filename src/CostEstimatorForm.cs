/*
 * Declares the enums that classify a thread: external or internal, right or left hand, profile
 * shape and standard family. No member has an explicit value, so each equals its position and an
 * unset field takes the first member.
 */
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Font = System.Drawing.Font;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;

namespace GarsaLor
{
    internal enum ThreadGender
    {
        External,
        Internal
    }

    internal enum ThreadHand
    {
        Right,
        Left
    }

    internal enum ThreadProfileFamily
    {
        Triangular60,
        Whitworth55Rounded,
        Trapezoidal30,
        Acme29,
        Square,
        Buttress,
        Round
    }

    /// <summary>
    /// An unset ThreadStandardFamily is Custom, its zero member.
    /// </summary>
    internal enum ThreadStandardFamily
    {
        Custom,
        IsoMetric,
        UnifiedCoarse,
        UnifiedFine,
        UnifiedExtraFine,
        BritishStandardWhitworth,
        BritishStandardFine,
        BritishStandardPipeParallel,
        BritishStandardPipeTaper,
        NationalPipeTaper,
        IsoMetricTrapezoidal,
        Acme,
        Square,
        Buttress,
        Round
    }
}
