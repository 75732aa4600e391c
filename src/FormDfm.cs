/*
 * Holds design-for-manufacturing thresholds and the record used for each finding. FromSettings
 * copies DfmRules' eight values from AlredexSettings.Current.Dfm, and SaveToSettings writes them
 * back and saves. Edits to an instance change nothing shared until SaveToSettings runs. DfmIssue
 * carries a finding's severity and descriptive text, plus document, configuration and feature
 * context.
 */
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    // =========================================================================
    // Motor DFM - Design for Manufacturing
    // =========================================================================

    internal sealed class DfmRules
    {
        /// <summary>
        /// These defaults apply only to instances created directly with new; FromSettings overrides
        /// all eight values.
        /// </summary>
        public double MinFilletRadiusMm { get; set; } = 1.0;
        public double MinHoleDiameterMm { get; set; } = 3.0;
        public double MaxDepthDiameterRatio { get; set; } = 5.0;
        public double MinWallThicknessMm { get; set; } = 1.5;
        public double MinDraftAngleDeg { get; set; } = 1.0;
        public double MinRibThicknessMm { get; set; } = 1.5;
        public double MinChamferSizeMm { get; set; } = 0.5;
        public bool CheckMissingFillets { get; set; } = true;

        /// <summary>
        /// Returns a new, detached instance; the doubles and the bool are copied by value, so later
        /// changes to either side do not affect the other.
        /// </summary>
        public static DfmRules FromSettings()
        {
            DfmSettings cfg = AlredexSettings.Current.Dfm;
            return new DfmRules
            {
                MinFilletRadiusMm = cfg.MinFilletRadiusMm,
                MinHoleDiameterMm = cfg.MinHoleDiameterMm,
                MaxDepthDiameterRatio = cfg.MaxDepthDiameterRatio,
                MinWallThicknessMm = cfg.MinWallThicknessMm,
                MinDraftAngleDeg = cfg.MinDraftAngleDeg,
                MinRibThicknessMm = cfg.MinRibThicknessMm,
                MinChamferSizeMm = cfg.MinChamferSizeMm,
                CheckMissingFillets = cfg.CheckMissingFillets
            };
        }

        /// <summary>
        /// Writes every field back to the shared settings object and saves it. Other readers of
        /// AlredexSettings.Current see the new values right away.
        /// </summary>
        public void SaveToSettings()
        {
            DfmSettings cfg = AlredexSettings.Current.Dfm;
            cfg.MinFilletRadiusMm = MinFilletRadiusMm;
            cfg.MinHoleDiameterMm = MinHoleDiameterMm;
            cfg.MaxDepthDiameterRatio = MaxDepthDiameterRatio;
            cfg.MinWallThicknessMm = MinWallThicknessMm;
            cfg.MinDraftAngleDeg = MinDraftAngleDeg;
            cfg.MinRibThicknessMm = MinRibThicknessMm;
            cfg.MinChamferSizeMm = MinChamferSizeMm;
            cfg.CheckMissingFillets = CheckMissingFillets;
            AlredexSettings.Save();
        }
    }

    /// <summary>
    /// Every string property starts as an empty string rather than null; Severity is left unset.
    /// </summary>
    internal sealed class DfmIssue
    {
        public DfmSeverity Severity { get; set; }
        public string Category { get; set; } = "";
        public string FeatureName { get; set; } = "";
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public string ComponentName { get; set; } = "";
        // Contexto para localizar y seleccionar el objeto en SolidWorks
        public string DocumentPath { get; set; } = "";
        public string ConfigurationName { get; set; } = "";
        public string FeatureType { get; set; } = "";
        public string Code { get; set; } = "";
    }
}
