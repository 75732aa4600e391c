/*
 * Decides which rollback strategy and certification status a tool's mutation carries. For a
 * read-only call, Resolve returns NotApplicable. Otherwise it looks the tool name up, ignoring
 * case, in three fixed tables: metric screw, sheet metal and progressive compensating. Any other
 * mutating tool falls back to an uncertified candidate profile. Every result is a new
 * CadRollbackProfile, so a caller that changes it never alters the shared table entries.
 */
using System;
using System.Collections.Generic;

namespace GarsaLor
{
    /// <summary>
    /// Strategy, status and scope for one tool; ContractValue turns the strategy into a fixed
    /// string token.
    /// </summary>
    internal sealed class CadRollbackProfile
    {
        public CadRollbackStrategy Strategy { get; set; }
        public CadRollbackCertificationStatus Status { get; set; }
        public string Scope { get; set; }

        public string ContractValue
        {
            get
            {
                switch (Strategy)
                {
                    case CadRollbackStrategy.NoRollbackNeeded:
                        return "none_required";
                    case CadRollbackStrategy.UndoGroup:
                        return "solidworks_grouped_undo";
                    case CadRollbackStrategy.SnapshotRequired:
                        return "request_snapshot";
                    case CadRollbackStrategy.CompensatingAction:
                        return "compensating_action";
                    // Uncertified, and any strategy value not listed above, falls through to this
                    // token.
                    default:
                        return "uncertified";
                }
            }
        }
    }

    internal static class CadRollbackCertification
    {
        /// <summary>
        /// Entries here take Profile's default scope of metric_screw_vertical, and this table alone
        /// decides IsMetricScrewVerticalTool, so create_new_part and rebuild_model count as metric
        /// screw tools.
        /// </summary>
        private static readonly Dictionary<string, CadRollbackProfile> MetricScrewProfiles =
            new Dictionary<string, CadRollbackProfile>(StringComparer.OrdinalIgnoreCase)
            {
                ["create_new_part"] = Profile(CadRollbackStrategy.CompensatingAction,
                    CadRollbackCertificationStatus.Certified),
                ["create_metric_screw"] = Profile(CadRollbackStrategy.UndoGroup,
                    CadRollbackCertificationStatus.Certified),
                ["convert_metric_screw_head"] = Profile(CadRollbackStrategy.UndoGroup,
                    CadRollbackCertificationStatus.Certified),
                // A rebuild does not itself change model geometry.
                ["rebuild_model"] = Profile(CadRollbackStrategy.NoRollbackNeeded,
                    CadRollbackCertificationStatus.Certified)
            };

        /// <summary>
        /// Every entry names its scope explicitly, so none of these profiles picks up the metric
        /// screw default.
        /// </summary>
        private static readonly Dictionary<string, CadRollbackProfile> SheetMetalCertifiedProfiles =
            new Dictionary<string, CadRollbackProfile>(StringComparer.OrdinalIgnoreCase)
            {
                ["sheet_metal_base_flange"] = Profile(CadRollbackStrategy.UndoGroup,
                    CadRollbackCertificationStatus.Certified,
                    "sheet_metal_vertical"),
                ["add_sheet_metal_edge_flange"] = Profile(CadRollbackStrategy.CompensatingAction,
                    CadRollbackCertificationStatus.Certified,
                    "sheet_metal_vertical"),
                ["set_sheet_metal_parameters"] = Profile(CadRollbackStrategy.CompensatingAction,
                    CadRollbackCertificationStatus.Certified,
                    "sheet_metal_vertical"),
                ["set_sheet_metal_flattened"] = Profile(CadRollbackStrategy.UndoGroup,
                    CadRollbackCertificationStatus.Certified,
                    "sheet_metal_vertical"),
                ["verify_sheet_metal_container"] = Profile(CadRollbackStrategy.CompensatingAction,
                    CadRollbackCertificationStatus.Certified,
                    "sheet_metal_vertical")
            };

        // Named dimension edits have a compensating action that is still only
        // a certification candidate.
        private static readonly Dictionary<string, CadRollbackProfile> ProgressiveCompensatingProfiles =
            new Dictionary<string, CadRollbackProfile>(StringComparer.OrdinalIgnoreCase)
            {
                ["set_named_dimension"] = Profile(CadRollbackStrategy.CompensatingAction,
                    CadRollbackCertificationStatus.Candidate,
                    "sketch_solid_vertical")
            };

        /// <summary>
        /// A blank or unknown tool name skips all three lookups and ends at the fallback profile.
        /// </summary>
        public static CadRollbackProfile Resolve(string toolName, bool mutating)
        {
            // Read-only calls never reach the tables, so even a listed tool name gets the
            // read_only profile when mutating is false.
            if (!mutating)
                return Profile(CadRollbackStrategy.NoRollbackNeeded,
                    CadRollbackCertificationStatus.NotApplicable, "read_only");

            CadRollbackProfile profile;
            // The tables are checked in this order and the first hit wins; their names are
            // distinct, so the order matters only if a name is added to more than one table.
            if (!string.IsNullOrWhiteSpace(toolName) &&
                MetricScrewProfiles.TryGetValue(toolName, out profile))
                return Clone(profile);
            if (!string.IsNullOrWhiteSpace(toolName) &&
                SheetMetalCertifiedProfiles.TryGetValue(toolName, out profile))
                return Clone(profile);
            if (!string.IsNullOrWhiteSpace(toolName) &&
                ProgressiveCompensatingProfiles.TryGetValue(toolName, out profile))
                return Clone(profile);

            // The Uncertified strategy gives a ContractValue of uncertified, paired here with
            // Candidate status.
            return Profile(CadRollbackStrategy.Uncertified,
                CadRollbackCertificationStatus.Candidate, "progressive_vertical_certification");
        }

        /// <summary>
        /// True only for the four names in the metric screw table; a blank name returns false
        /// before any lookup.
        /// </summary>
        public static bool IsMetricScrewVerticalTool(string toolName)
        {
            return !string.IsNullOrWhiteSpace(toolName) &&
                MetricScrewProfiles.ContainsKey(toolName);
        }

        /// <summary>
        /// Omitting scope gives metric_screw_vertical, which the first table relies on.
        /// </summary>
        private static CadRollbackProfile Profile(
            CadRollbackStrategy strategy,
            CadRollbackCertificationStatus status,
            string scope = "metric_screw_vertical")
        {
            return new CadRollbackProfile { Strategy = strategy, Status = status, Scope = scope };
        }

        /// <summary>
        /// Copies the three fields into a new instance, so table entries stay unchanged whatever
        /// callers do with the result.
        /// </summary>
        private static CadRollbackProfile Clone(CadRollbackProfile profile)
        {
            return Profile(profile.Strategy, profile.Status, profile.Scope);
        }
    }
}
