/*
 * Ranks the tool catalog against a task plan and the live session state so that only a short list
 * of relevant tools is offered. Select gathers capabilities and preferred tools from the
 * uncompleted plan steps and from the next required step. It drops tools ruled out by the
 * operation mode, the raw API setting, step eligibility, the readiness gate or the document state.
 * It then adds fixed bonuses and token-overlap scores from the request and plan text.
 * IsEligibleForCurrentStep and IsUniversalGeometryTool decide eligibility, while Tokenize,
 * AreSemanticallyClose and RemoveDiacritics feed ScoreSemanticRelevance, which IsDirectlyRelevant
 * also uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GarsaLor
{
    /// <summary>
    /// Applies the current CAD context to the tool catalog.
    /// </summary>
    internal sealed class CadToolSelector
    {
        /// <summary>
        /// Reports whether the tool's semantic relevance to the plan request
        /// reaches the fixed relevance threshold.
        /// </summary>
        internal bool IsDirectlyRelevant(CadTaskPlan plan, AgentTool tool)
        {
            if (plan == null || tool == null)
                return false;

            string semanticRequest = BuildSemanticRequest(plan);
            // A single matching token scores at most 50, so reaching 100 takes at least two
            // matches, which also earn the 90 pair bonus: two exact matches give 190.
            return ScoreSemanticRelevance(semanticRequest, tool) >= 100;
        }

        public IList<AgentTool> Select(IEnumerable<AgentTool> tools, CadTaskPlan plan, CadSessionState state, bool allowRawApi, int maximum)
        {
            // A null tool sequence becomes empty, and null entries are dropped before any scoring.
            List<AgentTool> all = (tools ?? Enumerable.Empty<AgentTool>()).Where(t => t != null).ToList();
            // Capabilities and preferred tools of every uncompleted step earn smaller bonuses; the
            // next-step sets below earn larger ones.
            HashSet<string> capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> preferredTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> nextStepCapabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> nextStepPreferredTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string semanticRequest = BuildSemanticRequest(plan);
            string semanticPlan = BuildSemanticPlan(plan);
            bool requiresGeometricWork = false;
            CadPlanStep nextRequiredStep = null;

            // finish_task is proposed only after all mandatory work can pass
            // the deterministic gate.
            bool taskResolutionReady = plan == null || plan.IsReadyForDeterministicVerification(state);

            // Without a plan there is no step filter and no plan bonus, and finish_task stays
            // eligible because taskResolutionReady is true.
            if (plan != null)
            {
                foreach (CadPlanStep step in plan.Steps.Where(s => s.Status != CadPlanStepStatus.Completed))
                {
                    if (!string.IsNullOrWhiteSpace(step.Capability)) capabilities.Add(step.Capability);
                    if (!string.IsNullOrWhiteSpace(step.PreferredTool)) preferredTools.Add(step.PreferredTool);
                }

                // Keep the active document category visible.
                capabilities.Add(plan.DocumentType ?? "part");
                nextRequiredStep = plan.NextPendingRequiredStep;
                if (nextRequiredStep != null)
                {
                    if (!string.IsNullOrWhiteSpace(nextRequiredStep.Capability))
                        nextStepCapabilities.Add(nextRequiredStep.Capability);
                    if (!string.IsNullOrWhiteSpace(nextRequiredStep.PreferredTool))
                        nextStepPreferredTools.Add(nextRequiredStep.PreferredTool);
                    // Only the exact capability names model, feature and geometry set this flag.
                    requiresGeometricWork =
                        string.Equals(nextRequiredStep.Capability, "model", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(nextRequiredStep.Capability, "feature", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(nextRequiredStep.Capability, "geometry", StringComparison.OrdinalIgnoreCase);
                }
            }

            if (state != null && state.HasSelectedFace)
            {
                // A selected face can open a sketch or directly receive a cut
                // or an extrusion.
                capabilities.Add("sketch");
                capabilities.Add("cut");
                capabilities.Add("extrusion");
            }

            List<Tuple<AgentTool, int>> ranked = new List<Tuple<AgentTool, int>>();
            bool hasActiveDocument = state != null && state.HasActiveDocument;
            foreach (AgentTool tool in all)
            {
                // Missing metadata is built once and stored on the tool, so later calls and the
                // semantic scoring see the same metadata.
                CadToolMetadata metadata = tool.Metadata ?? (tool.Metadata = CadToolMetadata.FromTool(tool));
                // Measure and Inspect plans never see mutating tools.
                if (plan != null &&
                    (plan.OperationMode == CadTaskOperationMode.Measure ||
                     plan.OperationMode == CadTaskOperationMode.Inspect) &&
                    tool.Mutating)
                    continue;
                // Modify plans exclude any tool whose metadata says it creates an independent
                // primary object.
                if (plan != null && plan.OperationMode == CadTaskOperationMode.Modify &&
                    metadata.CreatesIndependentPrimaryObject)
                    continue;

                bool isRawApi = string.Equals(metadata.Category, "api", StringComparison.OrdinalIgnoreCase);
                if (isRawApi && !allowRawApi) continue;

                // When a next required step exists, a tool must pass IsEligibleForCurrentStep
                // before it is scored at all.
                if (nextRequiredStep != null && !IsEligibleForCurrentStep(tool, metadata, nextRequiredStep, state))
                    continue;

                // Tools whose capability is verify are held back by the same readiness gate as
                // finish_task.
                if (!taskResolutionReady && (
                        string.Equals(tool.Name, "finish_task", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(metadata.Capability, "verify", StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Document-category tools are exempt, so they remain offered when no document is
                // active; any other tool that needs a document is skipped then.
                if (metadata.RequiresDocument && (state == null || !state.HasActiveDocument) &&
                    !string.Equals(metadata.Category, "document", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Skipped only when an active document is known not to be a part; with null state
                // or no active document, the tool passes this check.
                if (metadata.RequiresPart && state != null && state.HasActiveDocument &&
                    !string.Equals(state.DocumentType, "part", StringComparison.OrdinalIgnoreCase))
                    continue;

                // With an active document, document lifecycle tools are
                // offered only when the plan prefers them.
                if (hasActiveDocument &&
                    string.Equals(metadata.Category, "document", StringComparison.OrdinalIgnoreCase) &&
                    !preferredTools.Contains(tool.Name))
                    continue;

                // Only the first matching branch of this chain adds points: finish_task 100,
                // get_active_doc_info 120 without a document or 15 with one, document tools 80
                // without a document, and rebuild, zoom and view orientation 35 with one.
                int score = 0;
                if (string.Equals(tool.Name, "finish_task", StringComparison.OrdinalIgnoreCase)) score += 100;
                else if (string.Equals(tool.Name, "get_active_doc_info", StringComparison.OrdinalIgnoreCase))
                    score += hasActiveDocument ? 15 : 120;
                else if (!hasActiveDocument && string.Equals(metadata.Category, "document",
                    StringComparison.OrdinalIgnoreCase))
                    score += 80;
                else if (hasActiveDocument && (
                    string.Equals(tool.Name, "rebuild_model", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tool.Name, "zoom_to_fit", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tool.Name, "view_orientation", StringComparison.OrdinalIgnoreCase)))
                    score += 35;
                // The following bonuses add up: a tool in both preferred sets, whose capability is
                // in both capability sets, gets 90 + 140 + 60 + 90 = 380 before any semantic
                // score.
                if (preferredTools.Contains(tool.Name)) score += 90;
                if (nextStepPreferredTools.Contains(tool.Name)) score += 140;
                if (capabilities.Contains(metadata.Capability)) score += 60;
                if (nextStepCapabilities.Contains(metadata.Capability)) score += 90;
                // The category is also matched against capability names, such as the sketch, cut
                // and extrusion entries added for a selected face.
                if (capabilities.Contains(metadata.Category)) score += 45;
                if (metadata.Capability == "inspect" && state != null && state.HasActiveDocument) score += 15;
                // The 5 points keep an allowed raw API tool above zero, so the score check never
                // drops it for lack of other signals.
                if (isRawApi) score += 5;

                // A geometric next step favors the universal geometry tools,
                // then any other geometry capability.
                if (requiresGeometricWork && IsUniversalGeometryTool(tool.Name, state))
                    score += 105;
                else if (requiresGeometricWork && CadTaskPlan.IsGeometryCapability(metadata.Capability))
                    score += 35;

                // The wording of the request adds a semantic signal.
                score += ScoreSemanticRelevance(semanticRequest, tool) * 2;
                // Plan vocabulary is deliberately discounted: it disambiguates
                // tools inside an already relevant capability bucket, but must
                // never outrank contradictory final user wording.
                score += ScoreSemanticRelevance(semanticPlan, tool) / 3;

                // Request wording can add up to 600 points (300 doubled) and plan wording at most
                // 100, with integer division turning a plan score of 50 into 16; tools ending at
                // zero are not offered.
                if (score > 0) ranked.Add(Tuple.Create(tool, score));
            }

            // maximum is clamped to the range 8 to 32, so 0 gives 8, 12 gives 12 and 50 gives 32;
            // equal scores are ordered by name ignoring case, which keeps the result
            // deterministic.
            int capacity = Math.Max(8, Math.Min(32, maximum));
            return ranked.OrderByDescending(x => x.Item2)
                         .ThenBy(x => x.Item1.Name, StringComparer.OrdinalIgnoreCase)
                         .Take(capacity)
                         .Select(x => x.Item1)
                         .ToList();
        }

        /// <summary>
        /// Keeps the tools that serve the next pending required step: its
        /// preferred tool, read-only inspection, selection and view tools,
        /// clearing the selection, geometry tools for a geometric step, and
        /// compatible alternatives once the step allows them.
        /// </summary>
        private static bool IsEligibleForCurrentStep(
            AgentTool tool,
            CadToolMetadata metadata,
            CadPlanStep nextStep,
            CadSessionState state)
        {
            if (tool == null || metadata == null || nextStep == null)
                return false;

            // The step's own preferred tool passes regardless of its category or whether it
            // mutates.
            if (string.Equals(tool.Name, nextStep.PreferredTool, StringComparison.OrdinalIgnoreCase))
                return true;

            // Read-only inspection, selection and view tools pass for any step; a mutating tool in
            // these categories does not pass here.
            if (!tool.Mutating && (
                    string.Equals(metadata.Category, "inspection", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(metadata.Category, "selection", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(metadata.Category, "view", StringComparison.OrdinalIgnoreCase)))
                return true;

            // clear_selection passes by name even when it is marked mutating.
            if (string.Equals(tool.Name, "clear_selection", StringComparison.OrdinalIgnoreCase))
                return true;

            // Uses the same three names as requiresGeometricWork in Select, so the filter and the
            // bonus agree on which steps are geometric.
            bool geometricStep =
                string.Equals(nextStep.Capability, "model", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(nextStep.Capability, "feature", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(nextStep.Capability, "geometry", StringComparison.OrdinalIgnoreCase);

            // A geometric step returns here, so AllowAlternativeTool and AttemptCount never limit
            // it.
            if (geometricStep)
            {
                // A geometric step admits the universal geometry tools and
                // any tool with a geometry capability.
                return IsUniversalGeometryTool(tool.Name, state) ||
                       CadTaskPlan.IsGeometryCapability(metadata.Capability);
            }

            // For other steps, an alternative needs AllowAlternativeTool, plus either no preferred
            // tool or at least one prior attempt, plus a compatible capability; with a preferred
            // tool and AttemptCount 0, only the cases above pass.
            return nextStep.AllowAlternativeTool &&
                   (string.IsNullOrWhiteSpace(nextStep.PreferredTool) || nextStep.AttemptCount > 0) &&
                   CadTaskPlan.CapabilitiesAreCompatible(nextStep.Capability, metadata.Capability);
        }

        /// <summary>
        /// The set is built anew on every call and compares names without regard to case.
        /// </summary>
        private static bool IsUniversalGeometryTool(string name, CadSessionState state)
        {
            // This is deliberately a fixed list, not a semantic score.
            HashSet<string> universal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                // Part target inspection and selection.
                "inspect_part_bodies", "inspect_part_faces", "inspect_part_edges", "list_features",
                "get_textual_feature_tree", "select_part_body", "select_part_face", "select_part_edge",
                "select_face_outer_edge_loop", "select_sheet_metal_rim_edges", "select_last_feature",
                "select_by_path", "clear_selection",
                // Assembly target inspection and selection.
                "inspect_assembly_components", "inspect_assembly_component_faces",
                "inspect_assembly_component_edges", "select_assembly_component",
                "select_assembly_component_face", "select_assembly_component_edge",
                "create_new_sketch", "edit_existing_sketch", "create_3d_sketch", "exit_sketch", "exit_3d_sketch",
                "create_sketch_line", "create_sketch_polyline", "create_sketch_rectangle",
                "create_sketch_circle", "create_sketch_arc", "create_sketch_ellipse",
                "create_sketch_polygon", "create_sketch_slot", "create_sketch_spline",
                "add_sketch_dimension", "set_named_dimension", "add_sketch_relation",
                "project_selected_entities_to_sketch", "create_extrusion",
                "create_cut_extrusion", "extrude_boss", "extrude_cut", "create_revolve",
                "create_revolved_cut", "create_sweep", "create_sweep_cut", "create_loft",
                "create_loft_cut", "create_shell", "create_rib", "create_draft", "create_dome",
                "create_fillet", "create_chamfer", "create_linear_feature_pattern",
                "create_circular_feature_pattern", "mirror_named_features",
                "create_offset_reference_plane", "create_helix_spiral", "create_threaded_cylinder",
                "move_or_copy_selected_bodies", "split_bodies_with_selected_tool",
                "combine_selected_bodies", "create_hole_wizard"
            };

            // A null name is compared as an empty string, which is never in the set.
            if (!universal.Contains(name ?? ""))
                return false;

            // Inside an open sketch only sketch tools, named dimensions and
            // the sketch exits remain.
            bool sketchOpen = state != null && state.HasActiveSketch;
            // With a sketch open, create_sketch_circle and add_sketch_dimension stay because their
            // names contain sketch, while create_extrusion, select_part_face and clear_selection
            // drop out.
            if (sketchOpen)
                return (name ?? "").IndexOf("sketch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       string.Equals(name, "set_named_dimension", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(name, "exit_sketch", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(name, "exit_3d_sketch", StringComparison.OrdinalIgnoreCase);

            return true;
        }

        /// <summary>
        /// Final user wording: the request plus the acceptance criteria, with blanks removed and
        /// the rest joined by spaces; a null plan yields an empty string, which scores zero.
        /// </summary>
        private static string BuildSemanticRequest(CadTaskPlan plan)
        {
            if (plan == null) return "";
            List<string> request = new List<string> { plan.Request };
            request.AddRange(plan.AcceptanceCriteria ?? new List<string>());
            return string.Join(" ", request.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        /// <summary>
        /// Plan wording comes from the objective, intent and document type, plus each uncompleted
        /// step's description, expected outcome, capability and preferred tool; null steps and a
        /// null step list are skipped.
        /// </summary>
        private static string BuildSemanticPlan(CadTaskPlan plan)
        {
            if (plan == null) return "";
            List<string> values = new List<string>
            {
                plan.Objective,
                plan.Intent,
                plan.DocumentType
            };
            foreach (CadPlanStep step in plan.Steps ?? new List<CadPlanStep>())
            {
                if (step == null || step.Status == CadPlanStepStatus.Completed)
                    continue;
                values.Add(step.Description);
                values.Add(step.ExpectedOutcome);
                values.Add(step.Capability);
                values.Add(step.PreferredTool);
            }
            return string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        /// <summary>
        /// Compares distinct request tokens against tokens drawn from the tool's name, description,
        /// argument hint, category and capability.
        /// </summary>
        private static int ScoreSemanticRelevance(string request, AgentTool tool)
        {
            if (string.IsNullOrWhiteSpace(request) || tool == null)
                return 0;

            HashSet<string> requestTokens = Tokenize(request);
            HashSet<string> toolTokens = Tokenize(string.Join(" ", new[]
            {
                tool.Name,
                tool.Description,
                tool.ArgsSchemaHint,
                tool.Metadata == null ? null : tool.Metadata.Category,
                tool.Metadata == null ? null : tool.Metadata.Capability
            }.Where(value => !string.IsNullOrWhiteSpace(value))));
            if (requestTokens.Count == 0 || toolTokens.Count == 0)
                return 0;

            int score = 0;
            int matches = 0;
            // Each distinct token scores once, 50 for an exact hit or 35 for a close one; against
            // a tool whose only tokens are create and extrusion, request tokens extrude and circle
            // give 35 and no pair bonus.
            foreach (string requestToken in requestTokens)
            {
                if (toolTokens.Contains(requestToken))
                {
                    score += 50;
                    matches++;
                    continue;
                }

                // Related word forms that share a long common prefix count
                // as weaker matches.
                if (toolTokens.Any(toolToken => AreSemanticallyClose(requestToken, toolToken)))
                {
                    score += 35;
                    matches++;
                }
            }
            // Two or more matches add 90, and the cap then applies: four exact matches give 200 +
            // 90 = 290, while five give 340, which is cut to 300.
            if (matches >= 2)
                score += 90;
            return Math.Min(300, score);
        }

        /// <summary>
        /// Splits on every character that is not a letter or digit, underscores included, so
        /// create_sketch_arc yields create and sketch; runs shorter than five characters, such as
        /// arc, are dropped.
        /// </summary>
        private static HashSet<string> Tokenize(string text)
        {
            string normalized = RemoveDiacritics(text).ToLowerInvariant();
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            StringBuilder token = new StringBuilder();
            Action commit = () =>
            {
                if (token.Length >= 5)
                    result.Add(token.ToString());
                token.Clear();
            };
            foreach (char value in normalized)
            {
                if (char.IsLetterOrDigit(value))
                    token.Append(value);
                else
                    commit();
            }
            // This final commit flushes a token that runs to the end of the text.
            commit();
            return result;
        }

        private static bool AreSemanticallyClose(string left, string right)
        {
            // Two-sided prefixes catch pluralization, endings, and one-word
            // derivations without a brittle per-suffix dictionary.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;

            int prefix = 0;
            int maximum = Math.Min(left.Length, right.Length);
            while (prefix < maximum && left[prefix] == right[prefix])
                prefix++;
            // Needs a shared prefix of at least five characters that also covers all but at most
            // two characters of the shorter word: flange and flanges match (6 of 6), extrude and
            // extrusion match (5 of 7), but extruded and extrusion do not (5 of 8).
            return prefix >= 5 && prefix >= Math.Min(left.Length, right.Length) - 2;
        }

        private static string RemoveDiacritics(string text)
        {
            // Decomposes to FormD, drops nonspacing marks and recomposes, so an accented letter
            // becomes its plain letter; null text becomes empty.
            string normalized = (text ?? "").Normalize(NormalizationForm.FormD);
            StringBuilder builder = new StringBuilder(normalized.Length);
            foreach (char value in normalized)
                if (CharUnicodeInfo.GetUnicodeCategory(value) != UnicodeCategory.NonSpacingMark)
                    builder.Append(value);
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
