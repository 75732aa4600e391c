/*
 * Derives a tool's declarative CAD rules from nothing but its lowercased name and mutating flag.
 * FromTool starts from document-level defaults and marks prefixed query names as inspection. It
 * then walks a first-match chain of name patterns that sets category, capability, effect and
 * whether a part is needed. Exact-name blocks after the chain overwrite that result for tools the
 * chain classifies too broadly, and a final block recomputes the sketch, body and selection flags
 * from names alone. The rollback fields come last from CadRollbackCertification, and
 * CadToolContractFactory turns the whole object into preconditions, risk and produced tokens.
 */
using System;
using System.Collections.Generic;

namespace GarsaLor
{
    /// <summary>
    /// Declarative CAD rules attached to one registered tool.
    /// </summary>
    internal sealed class CadToolMetadata
    {
        /// <summary>
        /// Group label; it stays general when no name rule matches.
        /// </summary>
        public string Category { get; set; }
        public string Capability { get; set; }
        /// <summary>
        /// Starts as Feature for mutating tools and None otherwise; the contract factory turns it
        /// into a produced token and, for File, a FileSystem risk.
        /// </summary>
        public CadMutationEffect Effect { get; set; }
        /// <summary>
        /// Default true; when false the contract's first precondition becomes solidworks_session
        /// instead of active_document.
        /// </summary>
        public bool RequiresDocument { get; set; }
        public bool RequiresPart { get; set; }
        /// <summary>
        /// FromTool sets this only for set_named_dimension, sw_api_invoke and
        /// convert_metric_screw_head.
        /// </summary>
        public bool AllowsStableFeatureCountWithGeometryChange { get; set; }
        public bool AllowsVerifiedIdempotentNoOp { get; set; }
        /// <summary>
        /// Set for create_threaded_cylinder, the metric screw and rod tools and the three
        /// create_new_* document tools.
        /// </summary>
        public bool CreatesIndependentPrimaryObject { get; set; }
        public bool CanReuseActivePartDocument { get; set; }
        public bool OpensSketch { get; set; }
        public bool RequiresActiveSketch { get; set; }
        public bool ClosesSketch { get; set; }
        public bool RequiresClosedSketch { get; set; }
        public bool RequiresBody { get; set; }
        public bool RequiresSelection { get; set; }
        /// <summary>
        /// Null unless one of the exact names in FromTool's selection-kind block matches.
        /// </summary>
        public string RequiredSelectionKind { get; set; }
        public bool RequiresNamedReferences { get; set; }
        public bool ConsumesSelection { get; set; }
        /// <summary>
        /// Only the file branch of FromTool turns this off; the factory copies it straight into the
        /// contract.
        /// </summary>
        public bool SafeForAutomaticRetry { get; set; } = true;
        /// <summary>
        /// When false, the contract's rollback strategy becomes none_required regardless of the
        /// certification profile.
        /// </summary>
        public bool RollbackOnFailure { get; set; } = true;
        /// <summary>
        /// FromTool overwrites this and the two fields below from the resolved profile, so these
        /// defaults only stand for instances built another way.
        /// </summary>
        public CadRollbackStrategy RollbackStrategy { get; set; } = CadRollbackStrategy.Uncertified;
        public string RollbackCertificationScope { get; set; }
        public CadRollbackCertificationStatus RollbackCertificationStatus { get; set; } = CadRollbackCertificationStatus.Candidate;
        /// <summary>
        /// Get-only list that callers append to; FromTool adds add_external_metric_thread for the
        /// metric screw and rod tools.
        /// </summary>
        public List<string> SubsumesDirectTools { get; } = new List<string>();

        /// <summary>
        /// Returns a fresh instance on every call; CadToolContractFactory stores the first result
        /// on the tool.
        /// </summary>
        public static CadToolMetadata FromTool(AgentTool tool)
        {
            // A null tool or name becomes an empty string, which matches no prefix, substring or
            // exact name below. The defaults then survive, and the chain never reaches its
            // tool.Mutating reads.
            var name = tool != null ? tool.Name ?? "" : "";
            // Invariant lowercasing makes every later ordinal comparison case-insensitive without
            // depending on the current culture.
            var lowered = name.ToLowerInvariant();
            // Baseline for unmatched names: a general model tool that needs an open document but
            // not specifically a part.
            var metadata = new CadToolMetadata
            {
                Category = "general",
                Capability = "model",
                Effect = tool != null && tool.Mutating ? CadMutationEffect.Feature : CadMutationEffect.None,
                RequiresDocument = true,
                RequiresPart = false
            };

            // Separate from the chain below, so a prefixed name can still be reclassified.
            // resolve_thread_specification becomes inspection here, then the thread branch changes
            // it, then its exact-name block.
            if (lowered.StartsWith("get_", StringComparison.Ordinal) ||
                lowered.StartsWith("list_", StringComparison.Ordinal) ||
                lowered.StartsWith("resolve_", StringComparison.Ordinal) ||
                lowered.StartsWith("measure_", StringComparison.Ordinal) ||
                lowered.StartsWith("analyze_", StringComparison.Ordinal) ||
                lowered.StartsWith("inspect_", StringComparison.Ordinal))
            {
                metadata.Category = "inspection";
                metadata.Capability = "inspect";
                metadata.Effect = CadMutationEffect.None;
            }
            // The only inspection tool allowed to run with no document open.
            if (lowered == "get_active_doc_info") metadata.RequiresDocument = false;

            // From here the first matching branch wins, so order settles overlaps.
            // create_cut_extrusion reaches the extrud branch first, and the exact sheet-metal
            // names are checked before the generic sheet_metal substring.
            if (lowered.Contains("new_part"))
            {
                metadata.Category = "document"; metadata.Capability = "part";
                metadata.Effect = CadMutationEffect.Document; metadata.RequiresDocument = false;
            }
            else if (lowered.Contains("new_assembly"))
            {
                metadata.Category = "document"; metadata.Capability = "assembly";
                metadata.Effect = CadMutationEffect.Document; metadata.RequiresDocument = false;
            }
            else if (lowered.Contains("new_drawing"))
            {
                metadata.Category = "document"; metadata.Capability = "drawing";
                metadata.Effect = CadMutationEffect.Document; metadata.RequiresDocument = false;
            }
            else if (lowered.Contains("sketch"))
            {
                metadata.Category = "sketch";
                metadata.Capability = "sketch";
                // Read-only sketch queries keep Effect None and need no part.
                metadata.Effect = tool.Mutating ? CadMutationEffect.Sketch : CadMutationEffect.None;
                metadata.RequiresPart = tool.Mutating;
            }
            else if (lowered.Contains("extrud") || lowered.Contains("extrus"))
            {
                metadata.Category = "feature";
                // Boss and cut extrusions share this branch; only the substring cut separates the
                // capability.
                metadata.Capability = lowered.Contains("cut") ? "cut" : "extrusion";
                metadata.Effect = CadMutationEffect.Body;
                metadata.RequiresPart = true;
            }
            else if (lowered.Contains("revolve"))
            {
                metadata.Category = "feature";
                metadata.Capability = "revolve";
                metadata.Effect = CadMutationEffect.Body;
                metadata.RequiresPart = true;
            }
            else if (lowered == "set_named_dimension")
            {
                metadata.Category = "sketch";
                metadata.Capability = "modification";
                // Dimension edits count as body changes though the feature count may not move,
                // hence the stable-count allowance.
                metadata.Effect = CadMutationEffect.Body;
                metadata.RequiresPart = true;
                metadata.AllowsStableFeatureCountWithGeometryChange = true;
            }
            else if (lowered.Contains("pattern"))
            {
                metadata.Category = "pattern";
                metadata.Capability = "pattern";
                // Only names starting with cut count as body-changing, e.g. cut_linear_pattern
                // gives Body while create_linear_feature_pattern gives Feature.
                metadata.Effect = lowered.StartsWith("cut", StringComparison.Ordinal)
                    ? CadMutationEffect.Body
                    : CadMutationEffect.Feature;
                metadata.RequiresPart = true;
            }
            else if (lowered.Contains("annular_disc"))
            {
                metadata.Category = "primitive";
                metadata.Capability = "annular_disc";
                metadata.Effect = CadMutationEffect.Body;
                metadata.RequiresPart = true;
            }
            else if (lowered.Contains("screw"))
            {
                metadata.Category = "fastener";
                metadata.Capability = "fastener";
                // RequiresPart stays false here; for the two metric creation tools the exact-name
                // block below also clears RequiresDocument.
                metadata.Effect = CadMutationEffect.Body;
            }
            else if (lowered.Contains("thread"))
            {
                metadata.Category = "thread";
                metadata.Capability = "thread";
                metadata.Effect = CadMutationEffect.Feature;
                metadata.RequiresPart = true;
            }
            else if (lowered == "export_sheet_metal")
            {
                // Matched before the generic save/export branch, so this export keeps the default
                // rollback and retry flags.
                metadata.Category = "file";
                metadata.Capability = "sheet_metal";
                metadata.Effect = CadMutationEffect.File;
                metadata.RequiresPart = true;
            }
            else if (lowered == "set_sheet_metal_parameters" || lowered == "set_sheet_metal_flattened")
            {
                metadata.Category = "sheet_metal"; metadata.Capability = "sheet_metal";
                metadata.Effect = CadMutationEffect.Feature;
                metadata.RequiresPart = true;
            }
            else if (lowered == "verify_sheet_metal_container")
            {
                metadata.Category = "sheet_metal"; metadata.Capability = "sheet_metal";
                metadata.Effect = CadMutationEffect.None;
                metadata.RequiresPart = true;
            }
            else if (lowered.Contains("sheet_metal") || lowered.Contains("flange") ||
                     lowered.Contains("flat_pattern"))
            {
                metadata.Category = "sheet_metal";
                metadata.Capability = "sheet_metal";
                // Mutating sheet-metal tools count as body changes, read-only ones as no change.
                metadata.Effect = tool.Mutating ? CadMutationEffect.Body : CadMutationEffect.None;
                metadata.RequiresPart = true;
            }
            else if (lowered.Contains("reference_plane") || lowered.Contains("reference_point") ||
                     lowered == "insert_axis")
            {
                metadata.Category = "reference";
                metadata.Capability = "reference";
                metadata.Effect = CadMutationEffect.Feature;
                metadata.RequiresPart = true;
            }
            else if (lowered == "create_helix_spiral")
            {
                metadata.Category = "curve";
                metadata.Capability = "curve";
                metadata.Effect = CadMutationEffect.Feature;
                metadata.RequiresPart = true;
            }
            else if (lowered == "create_shell")
            {
                metadata.Category = "feature";
                metadata.Capability = "shell";
                metadata.Effect = CadMutationEffect.Body;
                metadata.RequiresPart = true;
            }
            else if (lowered == "create_dome")
            {
                metadata.Category = "feature";
                metadata.Capability = "dome";
                metadata.Effect = CadMutationEffect.Feature;
                metadata.RequiresPart = true;
            }
            else if (lowered == "create_rib")
            {
                metadata.Category = "feature";
                metadata.Capability = "rib";
                metadata.Effect = CadMutationEffect.Body;
                metadata.RequiresPart = true;
            }
            else if (lowered == "create_draft")
            {
                metadata.Category = "feature";
                metadata.Capability = "draft";
                metadata.Effect = CadMutationEffect.Feature;
                metadata.RequiresPart = true;
            }
            else if (lowered.Contains("move_or_copy_selected_bodies"))
            {
                metadata.Category = "multibody"; metadata.Capability = "body_transform";
                metadata.Effect = CadMutationEffect.Body; metadata.RequiresPart = true;
            }
            else if (lowered == "split_bodies_with_selected_tool")
            {
                metadata.Category = "multibody"; metadata.Capability = "split";
                metadata.Effect = CadMutationEffect.Body; metadata.RequiresPart = true;
            }
            else if (lowered.Contains("combine_selected_bodies"))
            {
                metadata.Category = "multibody"; metadata.Capability = "boolean";
                metadata.Effect = CadMutationEffect.Body; metadata.RequiresPart = true;
            }
            else if (lowered == "select_part_body" || lowered == "select_part_face" ||
                     lowered == "select_part_edge" || lowered == "select_face_outer_edge_loop" ||
                     lowered == "select_sheet_metal_rim_edges" || lowered == "select_last_feature")
            {
                metadata.Category = "selection"; metadata.Capability = "select";
                metadata.Effect = CadMutationEffect.None; metadata.RequiresPart = true;
            }
            else if (lowered == "select_assembly_component" || lowered == "select_assembly_component_face" ||
                     lowered == "select_assembly_component_edge")
            {
                metadata.Category = "selection"; metadata.Capability = "select";
                metadata.Effect = CadMutationEffect.None; metadata.RequiresPart = false;
            }
            else if (lowered == "inspect_part_bodies" || lowered == "inspect_part_faces" ||
                     lowered == "inspect_part_edges" || lowered == "list_features" ||
                     lowered == "get_textual_feature_tree")
            {
                metadata.Category = "inspection"; metadata.Capability = "inspect";
                metadata.Effect = CadMutationEffect.None; metadata.RequiresPart = true;
            }
            else if (lowered == "inspect_assembly_components" || lowered == "inspect_assembly_component_faces" ||
                     lowered == "inspect_assembly_component_edges")
            {
                metadata.Category = "inspection"; metadata.Capability = "inspect";
                metadata.Effect = CadMutationEffect.None; metadata.RequiresPart = false;
            }
            else if (lowered.Contains("sweep") || lowered.Contains("loft") || lowered.Contains("revolved_cut"))
            {
                metadata.Category = "feature";
                // cut wins over surface: create_sweep_cut gives cut, a name with surface but no
                // cut gives surface, and create_loft gives model.
                metadata.Capability = lowered.Contains("cut") ? "cut" : lowered.Contains("surface") ? "surface" : "model";
                metadata.Effect = CadMutationEffect.Body; metadata.RequiresPart = true;
            }
            else if (lowered.Contains("mirror_named") || lowered.Contains("mirror_selected_geometry") ||
                     lowered.Contains("move_selected_faces") || lowered.Contains("replace_selected_faces"))
            {
                metadata.Category = "direct_edit";
                metadata.Capability = "modify";
                metadata.Effect = CadMutationEffect.Body;
                metadata.RequiresPart = true;
            }
            else if (lowered == "create_simple_hole" || lowered == "create_hole_wizard")
            {
                metadata.Category = "hole"; metadata.Capability = "cut";
                metadata.Effect = CadMutationEffect.Body; metadata.RequiresPart = true;
            }
            else if (lowered.Contains("surface") || lowered.Contains("surfaces") ||
                     lowered == "delete_selected_faces")
            {
                metadata.Category = "surface";
                metadata.Capability = "surface";
                // Only thicken_selected_surface changes bodies; every other tool here,
                // delete_selected_faces included, is Feature.
                metadata.Effect = lowered == "thicken_selected_surface"
                    ? CadMutationEffect.Body
                    : CadMutationEffect.Feature;
                metadata.RequiresPart = true;
            }
            else if (lowered.Contains("fillet"))
            {
                metadata.Category = "finish"; metadata.Capability = "fillet";
                metadata.Effect = CadMutationEffect.Feature; metadata.RequiresPart = true;
            }
            else if (lowered.Contains("chamfer"))
            {
                metadata.Category = "finish"; metadata.Capability = "chamfer";
                metadata.Effect = CadMutationEffect.Feature; metadata.RequiresPart = true;
            }
            else if (lowered.Contains("material"))
            {
                metadata.Category = "material"; metadata.Capability = "material";
                metadata.Effect = tool.Mutating ? CadMutationEffect.Feature : CadMutationEffect.None;
            }
            else if (lowered.Contains("drawing") || lowered.Contains("note_at_selected"))
            {
                metadata.Category = "drawing"; metadata.Capability = "drawing";
                metadata.Effect = tool.Mutating ? CadMutationEffect.Feature : CadMutationEffect.None;
            }
            else if (lowered.Contains("view") || lowered == "zoom_to_fit" || lowered == "navigate")
            {
                metadata.Category = "view"; metadata.Capability = "view";
                // View effect is set whatever the mutating flag, and RequiresDocument stays true.
                metadata.Effect = CadMutationEffect.View;
            }
            else if (lowered.Contains("save") || lowered.Contains("export") || lowered.Contains("open_file") ||
                     lowered.Contains("close_active_doc") || lowered == "rename_document")
            {
                metadata.Category = "file"; metadata.Capability = "file";
                // In the contract this yields rollback none_required, and the next line makes
                // SafeForAutomaticRetry false.
                metadata.Effect = CadMutationEffect.File; metadata.RollbackOnFailure = false;
                metadata.SafeForAutomaticRetry = false;
            }
            else if (lowered.Contains("assembly") || lowered.Contains("component") ||
                     lowered.Contains("mate") || lowered.Contains("interference"))
            {
                metadata.Category = "assembly"; metadata.Capability = "assembly";
                metadata.Effect = tool.Mutating ? CadMutationEffect.Feature : CadMutationEffect.None;
            }
            else if (lowered == "sw_api_targets" || lowered == "sw_api_catalog")
            {
                metadata.Category = "api"; metadata.Capability = "api_discovery";
                // Catalog queries need neither document nor part.
                metadata.Effect = CadMutationEffect.None; metadata.RequiresDocument = false;
                metadata.RequiresPart = false;
            }
            else if (lowered == "sw_api_invoke")
            {
                metadata.Category = "api"; metadata.Capability = "api_invoke";
                metadata.Effect = CadMutationEffect.Feature; metadata.RequiresDocument = false;
                metadata.RequiresPart = false;
                // Generic API invocation needs no document yet is classed as a Feature change that
                // may leave the feature count unchanged.
                metadata.AllowsStableFeatureCountWithGeometryChange = true;
            }
            else if (lowered == "rebuild_model")
            {
                metadata.Category = "verification"; metadata.Capability = "verify";
                // Feature effect is set whatever the mutating flag; the factory only turns it into
                // a produced token for mutating tools.
                metadata.Effect = CadMutationEffect.Feature;
            }
            else if (lowered == "finish_task")
            {
                metadata.Category = "control"; metadata.Capability = "finish";
                metadata.Effect = CadMutationEffect.None; metadata.RequiresDocument = false;
            }

            // These exact-name blocks run after the chain and overwrite it; without this,
            // resolve_thread_specification would keep the thread branch's Feature effect and part
            // requirement.
            if (lowered == "resolve_thread_specification")
            {
                metadata.Category = "thread"; metadata.Capability = "thread_specification";
                metadata.Effect = CadMutationEffect.None; metadata.RequiresDocument = false;
                metadata.RequiresPart = false;
            }
            // The thread branch gave this tool Feature and a part requirement; here it becomes a
            // Body change that can start without any document.
            if (lowered == "create_threaded_cylinder")
            {
                metadata.Category = "thread"; metadata.Capability = "thread";
                metadata.Effect = CadMutationEffect.Body;
                metadata.RequiresDocument = false; metadata.RequiresPart = false;
                metadata.CreatesIndependentPrimaryObject = true;
                metadata.CanReuseActivePartDocument = true;
            }
            if (lowered == "create_metric_screw" || lowered == "create_metric_threaded_rod")
            {
                // These high-level tools may start from the SolidWorks session
                // and create their own Part document.
                metadata.RequiresDocument = false;
                metadata.RequiresPart = false;
                metadata.CreatesIndependentPrimaryObject = true;
                metadata.CanReuseActivePartDocument = true;
                // Records the lower-level thread tool as covered by these composite tools.
                metadata.SubsumesDirectTools.Add("add_external_metric_thread");
            }
            if (lowered == "create_new_part" || lowered == "create_new_assembly" ||
                lowered == "create_new_drawing")
            {
                // The chain already gave these a Document effect; only the independent-object flag
                // is added.
                metadata.CreatesIndependentPrimaryObject = true;
            }
            if (lowered == "convert_metric_screw_head")
            {
                // Head conversion may leave the feature count unchanged and may be a verified
                // no-op when the head already matches.
                metadata.AllowsStableFeatureCountWithGeometryChange = true;
                metadata.AllowsVerifiedIdempotentNoOp = true;
            }

            // Unlike the chain, these assignments always overwrite, so every tool gets an explicit
            // value for each sketch, body and selection flag from its name alone.
            metadata.OpensSketch = lowered == "create_new_sketch" || lowered == "create_3d_sketch" ||
                                   lowered == "edit_existing_sketch";
            metadata.ClosesSketch = lowered == "exit_sketch" || lowered == "exit_3d_sketch";
            // Closing a sketch implies one must be active; the create_sketch_ and add_sketch_
            // prefixes cover the entity-drawing tools.
            metadata.RequiresActiveSketch = metadata.ClosesSketch || lowered.StartsWith("create_sketch_", StringComparison.Ordinal) ||
                                           lowered.StartsWith("add_sketch_", StringComparison.Ordinal) ||
                                           lowered == "project_selected_entities_to_sketch" ||
                                           lowered == "delete_all_entities_in_current_sketch";
            // Only these exact names demand a closed profile, which the factory turns into the
            // closed_sketch_profile precondition.
            metadata.RequiresClosedSketch = lowered == "create_extrusion" ||
                                            lowered == "create_cut_extrusion" ||
                                            lowered == "extrude_boss" ||
                                            lowered == "extrude_cut" ||
                                            lowered == "create_revolve" ||
                                            lowered == "create_revolved_cut" ||
                                            lowered == "create_rib";
            metadata.RequiresNamedReferences = lowered == "create_sweep" ||
                                               lowered == "create_sweep_cut" ||
                                               lowered == "create_loft" ||
                                               lowered == "create_loft_cut" ||
                                               lowered == "mirror_named_features";
            // The substring tests make every fillet, chamfer, pattern or mirror name require a
            // body, mirror_named_features included.
            metadata.RequiresBody = lowered == "create_cut_extrusion" ||
                                   lowered == "extrude_cut" ||
                                   lowered == "create_revolved_cut" ||
                                   lowered == "create_sweep_cut" ||
                                   lowered == "create_loft_cut" ||
                                   lowered == "create_shell" ||
                                   lowered == "create_rib" ||
                                   lowered == "create_draft" ||
                                   lowered == "create_dome" ||
                                   lowered.Contains("fillet") ||
                                   lowered.Contains("chamfer") ||
                                   lowered.Contains("pattern") ||
                                   lowered.Contains("mirror") ||
                                   lowered == "create_hole_wizard" ||
                                   lowered == "add_sheet_metal_edge_flange" ||
                                   lowered == "convert_to_sheet_metal" ||
                                   lowered == "move_or_copy_selected_bodies" ||
                                   lowered == "split_bodies_with_selected_tool" ||
                                   lowered == "combine_selected_bodies";
            // Narrower than RequiresBody because only exact names count, e.g. create_fillet needs
            // a selection while another fillet-named tool does not.
            metadata.RequiresSelection = lowered == "create_shell" ||
                                        lowered == "create_draft" ||
                                        lowered == "create_dome" ||
                                        lowered == "create_fillet" ||
                                        lowered == "create_chamfer" ||
                                        lowered == "create_hole_wizard" ||
                                        lowered == "select_face_outer_edge_loop" ||
                                        lowered == "add_sheet_metal_edge_flange" ||
                                        lowered == "convert_to_sheet_metal" ||
                                        lowered == "create_linear_feature_pattern" ||
                                        lowered == "create_circular_feature_pattern" ||
                                        lowered == "insert_axis" ||
                                        lowered == "create_assembly_mate" ||
                                        lowered == "move_or_copy_selected_bodies" ||
                                        lowered == "split_bodies_with_selected_tool" ||
                                        lowered == "combine_selected_bodies";
            // Each of the sixteen selection-requiring names gets exactly one kind here; every
            // other tool leaves RequiredSelectionKind null.
            if (lowered == "create_shell" || lowered == "create_dome" || lowered == "convert_to_sheet_metal") metadata.RequiredSelectionKind = "face";
            else if (lowered == "select_face_outer_edge_loop") metadata.RequiredSelectionKind = "face";
            else if (lowered == "create_fillet" || lowered == "create_chamfer" || lowered == "add_sheet_metal_edge_flange") metadata.RequiredSelectionKind = "edge";
            else if (lowered == "create_hole_wizard" || lowered == "create_draft") metadata.RequiredSelectionKind = "face_or_plane";
            else if (lowered == "insert_axis") metadata.RequiredSelectionKind = "axis_source";
            else if (lowered == "create_assembly_mate") metadata.RequiredSelectionKind = "mate_entity";
            else if (lowered == "move_or_copy_selected_bodies" ||
                     lowered == "combine_selected_bodies") metadata.RequiredSelectionKind = "body";
            else if (lowered == "split_bodies_with_selected_tool") metadata.RequiredSelectionKind = "split_tool";
            else if (lowered == "create_linear_feature_pattern" ||
                     lowered == "create_circular_feature_pattern") metadata.RequiredSelectionKind = "feature_or_body";
            // Every tool that requires a selection is also marked as consuming it, and no other
            // tool is.
            metadata.ConsumesSelection = metadata.RequiresSelection;
            // Runs after all other classification, so any select_ name or clear_selection ends as
            // selection with Effect None even if an earlier branch matched; RequiresPart from that
            // branch is kept.
            if (lowered.StartsWith("select_", StringComparison.Ordinal) || lowered == "clear_selection")
            {
                metadata.Category = "selection";
                metadata.Capability = "select";
                metadata.Effect = CadMutationEffect.None;
            }

            // Resolved from the lowercased name and mutating flag; its strategy, status and scope
            // replace the property defaults.
            var rollbackProfile = CadRollbackCertification.Resolve(lowered, tool != null && tool.Mutating);
            metadata.RollbackStrategy = rollbackProfile.Strategy;
            metadata.RollbackCertificationStatus = rollbackProfile.Status;
            metadata.RollbackCertificationScope = rollbackProfile.Scope;
            return metadata;
        }
    }
}
