namespace GarsaLor
{
    /// <summary>
    /// Input to resolution; plain strings and numbers, so it can hold values that don't yet match
    /// any known standard, profile, gender or hand.
    /// </summary>
    internal sealed class ThreadSpecificationRequest
    {
        public string Designation { get; set; }
        public string Standard { get; set; }
        public string Profile { get; set; }
        public double Diameter { get; set; }
        public double Pitch { get; set; }
        /// <summary>
        /// Inch-series alternative to Pitch; both describe the same spacing, so a request may carry
        /// either.
        /// </summary>
        public double ThreadsPerInch { get; set; }
        public string Gender { get; set; }
        public string Hand { get; set; }
        public int Starts { get; set; }
        public string ToleranceClass { get; set; }
        public double LoadFlankAngleDegrees { get; set; }
        public double ClearanceFlankAngleDegrees { get; set; }
    }

    /// <summary>
    /// Cross-section of one thread tooth, used to build the 2D sketch.
    /// </summary>
    internal sealed class ThreadProfileGeometry
    {
        public string Name;
        public double IncludedAngleDegrees;
        public double LoadFlankAngleDegrees;
        public double ClearanceFlankAngleDegrees;
        public double FundamentalTriangleHeight;
        public double RadialDepth;
        public double CrestFlatWidth;
        public double RootFlatWidth;
        public double CutOuterAxialWidth;
        public double CutRootAxialWidth;
        public double CrestRadius;
        public double RootRadius;
        public bool UsesRoundedCrest;
        public bool UsesRoundedRoot;
        public bool IsBasicStandardProfile;
        public string Fidelity;
    }

    /// <summary>
    /// Resolved thread; unlike the request, standard, profile, gender and hand are enums here.
    /// </summary>
    internal sealed class ThreadSpecification
    {
        public string Designation;
        public string Callout;
        public ThreadStandardFamily Standard;
        public ThreadProfileFamily Profile;
        public ThreadGender Gender;
        public ThreadHand Hand;
        public double NominalDiameter;
        public double Pitch;
        public double ThreadsPerInch;
        public int Starts;
        /// <summary>
        /// Axial advance per turn: Pitch times Starts, e.g. 1.5 pitch with 2 starts gives 3.0.
        /// </summary>
        public double Lead;
        public bool IsTapered;
        public double TaperOnDiameter;
        public string ToleranceClass;
        /// <summary>
        /// Record whether pitch and diameter came from the request or were filled in from a
        /// standard.
        /// </summary>
        public bool PitchWasExplicit;
        public bool DiameterWasExplicit;
        public bool ManufacturingToleranceResolved;
        public string StandardReference;
        public string ResolutionSource;
        public ThreadProfileGeometry Geometry;
    }
}
