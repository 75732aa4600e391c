/*
 * Turns one registered tool into a CadToolContract using the tool's CAD metadata and its resolved
 * rollback profile. Create fills the contract in a fixed order. It sets the scalar fields first,
 * then the preconditions and the generic postconditions. Next come the extra outputs and
 * postconditions for the two metric screw tools, and last the generic consumed and produced
 * tokens. Metadata is derived once per tool and stored back on it, so later calls reuse whatever
 * is already attached.
 */
using System;

namespace GarsaLor
{
    /// <summary>
    /// Builds the normalized operational contract for a concrete registered tool.
    /// </summary>
    internal static class CadToolContractFactory
    {
        public static CadToolContract Create(AgentTool tool, SolidWorksCompatibilityProfile compatibility)
        {
            // Only tool is required; a null compatibility profile just leaves
            // MaximumSolidWorksYear untouched.
            if (tool == null) throw new ArgumentNullException(nameof(tool));

            // The assignment inside ?? caches the derived metadata on the tool, so a tool that
            // already carries Metadata keeps those values and FromTool is skipped.
            var metadata = tool.Metadata ?? (tool.Metadata = CadToolMetadata.FromTool(tool));
            // Resolved from the raw tool name and mutating flag; its ContractValue is used only
            // when the metadata asks for rollback on failure.
            var rollbackProfile = CadRollbackCertification.Resolve(tool.Name, tool.Mutating);
            // Tools whose metadata turns RollbackOnFailure off, like the save/export branch of
            // FromTool, get none_required whatever the profile says; MinimumSolidWorksYear is 2022
            // for every tool.
            var contract = new CadToolContract
            {
                ToolName = tool.Name ?? "",
                Risk = tool.Mutating ? CadToolRisk.Mutating : CadToolRisk.ReadOnly,
                RollbackStrategy = metadata.RollbackOnFailure ? rollbackProfile.ContractValue : "none_required",
                IdempotencyPolicy = tool.Mutating ? "state_and_arguments" : "read_only",
                MinimumSolidWorksYear = 2022,
                SafeForAutomaticRetry = metadata.SafeForAutomaticRetry
            };

            // Exactly one of active_document or solidworks_session comes first and the rest follow
            // in this order. With FromTool metadata, create_cut_extrusion gets active_document,
            // active_part_document, closed_sketch_profile, solid_body.
            contract.Preconditions.Add(metadata.RequiresDocument ? "active_document" : "solidworks_session");
            if (metadata.RequiresPart) contract.Preconditions.Add("active_part_document");
            if (metadata.Effect == CadMutationEffect.Sketch) contract.Preconditions.Add("valid_sketch_context");
            if (metadata.OpensSketch) contract.Preconditions.Add("no_other_active_sketch");
            if (metadata.RequiresActiveSketch) contract.Preconditions.Add("active_sketch");
            if (metadata.RequiresClosedSketch) contract.Preconditions.Add("closed_sketch_profile");
            if (metadata.RequiresBody) contract.Preconditions.Add("solid_body");
            if (metadata.RequiresSelection) contract.Preconditions.Add("explicit_selection");
            if (metadata.RequiresNamedReferences) contract.Preconditions.Add("named_feature_references");
            // Runs after Risk was set from Mutating, so a File effect overrides both Mutating and
            // ReadOnly, e.g. a save tool ends as FileSystem.
            if (metadata.Effect == CadMutationEffect.File) contract.Risk = CadToolRisk.FileSystem;

            // Every contract gets exactly one baseline postcondition; mutating tools promise a
            // valid rebuild, queries only completion.
            contract.Postconditions.Add(new CadPostcondition
            {
                Code = tool.Mutating ? "solidworks_rebuild_valid" : "request_completed",
                Description = tool.Mutating
                    ? "El documento reconstruye sin errores y conserva un estado CAD valido."
                    : "La consulta finaliza sin modificar la geometria.",
                Evidence = tool.Mutating ? "CadSessionState.RebuildSucceeded" : "tool_result.ok"
            });

            // Mutating tools also promise that the change matches their declared effect, evidenced
            // by a mutation receipt.
            if (tool.Mutating)
            {
                contract.Postconditions.Add(new CadPostcondition
                {
                    Code = "declared_mutation_effect",
                    Description = "El cambio corresponde al efecto declarado por la herramienta.",
                    Evidence = "CadMutationReceipt"
                });
            }

            // These tokens join the generic ones added below. With FromTool metadata, a mutating
            // create_metric_screw produces fastener_head, head_drive, body and solid_body.
            if (string.Equals(tool.Name, "create_metric_screw", StringComparison.OrdinalIgnoreCase))
            {
                contract.Produces.Add("fastener_head");
                contract.Produces.Add("head_drive");
                contract.Postconditions.Add(new CadPostcondition
                {
                    Code = "metric_screw_dimensions_match_request",
                    Description = "Diametro, longitud, paso, longitud roscada y cabeza coinciden con la peticion explicita.",
                    Evidence = "tool_result.data plus CadVerificationService"
                });
                contract.Postconditions.Add(new CadPostcondition
                {
                    Code = "metric_thread_geometry_validated",
                    Description = "La rosca tiene perfil, avance axial, inicio en punta e identidad persistente verificados.",
                    Evidence = "thread_geometry_validated, thread_profile_matches_pitch, thread_helix_starts_at_tip"
                });
                contract.Postconditions.Add(new CadPostcondition
                {
                    Code = "single_solid_body",
                    Description = "El tornillo termina como un unico cuerpo solido reconstruible y sin croquis abierto.",
                    Evidence = "CadSessionState.BodyCount and CadSessionState.HasActiveSketch"
                });
            }
            else if (string.Equals(tool.Name, "convert_metric_screw_head", StringComparison.OrdinalIgnoreCase))
            {
                // Head conversion yields the same produced tokens, but its postconditions require
                // the existing thread identity and geometry to be preserved.
                contract.Produces.Add("fastener_head");
                contract.Produces.Add("head_drive");
                contract.Postconditions.Add(new CadPostcondition
                {
                    Code = "requested_head_style_applied",
                    Description = "La cabeza final y su accionamiento coinciden con el estilo solicitado.",
                    Evidence = "head_style, drive, socket dimensions"
                });
                contract.Postconditions.Add(new CadPostcondition
                {
                    Code = "metric_thread_identity_preserved",
                    Description = "La conversion conserva la misma referencia persistente de rosca.",
                    Evidence = "thread_entity_id"
                });
                contract.Postconditions.Add(new CadPostcondition
                {
                    Code = "metric_thread_geometry_validated",
                    Description = "La conversion conserva paso, avance axial y perfil de la rosca.",
                    Evidence = "pitch_actual_mm, axial_pitch_actual_mm, thread_profile_matches_pitch"
                });
            }

            // Consumes reflects only the document and part requirements; sketch, body and
            // selection needs appear only as preconditions.
            if (metadata.RequiresDocument) contract.Consumes.Add("active_document");
            if (metadata.RequiresPart) contract.Consumes.Add("part_document");
            // The enum name lowercased, e.g. CadMutationEffect.Body gives body; read-only tools
            // add nothing here even when their effect is not None.
            if (tool.Mutating) contract.Produces.Add(metadata.Effect.ToString().ToLowerInvariant());
            if (metadata.OpensSketch) contract.Produces.Add("active_sketch");
            if (metadata.ClosesSketch) contract.Produces.Add("closed_sketch_profile");
            if (metadata.Effect == CadMutationEffect.Body) contract.Produces.Add("solid_body");
            // A known compatibility version clears any maximum year; an unknown or missing profile
            // leaves the field as it was.
            if (compatibility != null && compatibility.IsVersionKnown) contract.MaximumSolidWorksYear = null;

            return contract;
        }
    }
}
