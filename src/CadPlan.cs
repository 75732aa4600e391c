/*
 * Keeps a CAD task plan whose ordered Steps list also holds progress, since each step's Status
 * acts as the execution pointer. Tool results come back through MarkCapabilityCompleted and
 * RegisterStepFailure. Both look for a step by its preferred tool first and then by a compatible
 * capability, and both consider only steps whose dependencies are Completed or Skipped.
 * NextPendingRequiredStep and the readiness checks read that status to decide what runs next, and
 * the reset methods reopen completed dependency steps so a failed tool can be retried. Factory
 * methods build a generic inspect, model and verify plan or an empty conversation plan, and
 * ToPromptSummary serializes the plan to JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    /// <summary>
    /// Plan explicito que la GUI debe seguir antes y durante la ejecucion.  La
    /// coleccion Steps es la fuente de verdad; el puntero queda incorporado en
    /// el status de cada paso.  Asi evitamos complejidad artificial mientras se
    /// mantiene una trazabilidad clara por cada uso de herramienta.
    /// </summary>
    internal sealed class CadTaskPlan
    {
        public string Request { get; set; }
        public string Objective { get; set; }
        public string Intent { get; set; }
        /// <summary>
        /// Defaults to Modify; CreateFallback overrides it with CadRequestSemantics.Classify, and
        /// CreateConversation sets Conversation.
        /// </summary>
        public CadTaskOperationMode OperationMode { get; set; } = CadTaskOperationMode.Modify;
        public string DocumentType { get; set; } = "part";
        public string DesignStrategy { get; set; }
        public string ReferenceStrategy { get; set; }
        /// <summary>
        /// CreateConversation is the only place in this class that sets this to false.
        /// </summary>
        public bool RequiresCadAction { get; set; } = true;
        public bool RequiresNewDocument { get; set; }
        public bool IsComplex { get; set; }
        public bool RequiresClarification { get; set; }
        public string ClarificationQuestion { get; set; }
        public string PlanningError { get; set; }
        public int MaxRetriesPerStep { get; set; } = 2;
        /// <summary>
        /// Step lookups use FirstOrDefault, so when several steps qualify, the earliest one in this
        /// list wins.
        /// </summary>
        public List<CadPlanStep> Steps { get; set; } = new List<CadPlanStep>();
        public List<CadPlanConstraint> Constraints { get; set; } = new List<CadPlanConstraint>();
        public List<string> Assumptions { get; set; } = new List<string>();
        public List<string> Risks { get; set; } = new List<string>();
        public List<string> AcceptanceCriteria { get; set; } = new List<string>();

        /// <summary>
        /// The derived properties are excluded from JSON because they are recomputed from Steps
        /// each time they are read.
        /// </summary>
        [JsonIgnore]
        public int RequiredStepCount => Steps.Count(s => s.Required);
        /// <summary>
        /// Skipped required steps are not counted, so a plan with one skipped required step never
        /// reaches RequiredStepCount.
        /// </summary>
        [JsonIgnore]
        public int CompletedRequiredStepCount => Steps.Count(s => s.Required && s.Status == CadPlanStepStatus.Completed);
        [JsonIgnore]
        public bool HasRequiredGeometryStep => Steps.Any(s => s.Required && IsGeometryCapability(s.Capability));

        /// <summary>
        /// Returns the first actionable required step in list order: not Completed or Skipped, with
        /// all dependencies done. A verify step qualifies only if another pending required step
        /// depends on it, and a finish step never does. In the fallback plan, step_3 (verify) has
        /// no dependents, so once step_2 completes this returns null.
        /// </summary>
        [JsonIgnore]
        public CadPlanStep NextPendingRequiredStep
        {
            get
            {
                return Steps.FirstOrDefault(step =>
                    step.Required &&
                    step.Status != CadPlanStepStatus.Completed &&
                    step.Status != CadPlanStepStatus.Skipped &&
                    DependenciesAreCompleted(step) &&
                    (!string.Equals(step.Capability, "verify", StringComparison.OrdinalIgnoreCase) || IsVerificationPrerequisite(step)) &&
                    !string.Equals(step.Capability, "finish", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Unlike NextPendingRequiredStep, this ignores dependencies and still lists Skipped steps,
        /// because it only excludes Completed ones. Each entry reads "tool: description", or just
        /// the description when no tool is set, and blank results are dropped.
        /// </summary>
        public string[] GetPendingRequiredStepSummaries()
        {
            return Steps
                .Where(step => step.Required && step.Status != CadPlanStepStatus.Completed)
                .Where(step => (!string.Equals(step.Capability, "verify", StringComparison.OrdinalIgnoreCase) || IsVerificationPrerequisite(step)) && !string.Equals(step.Capability, "finish", StringComparison.OrdinalIgnoreCase))
                .Select(step => string.IsNullOrWhiteSpace(step.PreferredTool) ? step.Description : step.PreferredTool + ": " + step.Description)
                .Where(summary => !string.IsNullOrWhiteSpace(summary))
                .ToArray();
        }

        /// <summary>
        /// A step without an Id can never be a prerequisite. The reference check keeps a step from
        /// counting itself, and Id matching ignores case.
        /// </summary>
        private bool IsVerificationPrerequisite(CadPlanStep verificationStep)
        {
            if (verificationStep == null || string.IsNullOrWhiteSpace(verificationStep.Id)) return false;
            return Steps.Any(step =>
                step != null &&
                step.Required &&
                step.Status != CadPlanStepStatus.Completed &&
                !object.ReferenceEquals(step, verificationStep) &&
                (step.DependsOn ?? new List<string>()).Contains(
                    verificationStep.Id,
                    StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Decide si los pasos requeridos pendientes son solo de verificacion, de cierre o
        /// inspecciones que ya cubre el estado capturado de la sesion.
        /// </summary>
        public bool IsReadyForDeterministicVerification(CadSessionState state)
        {
            foreach (CadPlanStep step in Steps.Where(s => s.Required))
            {
                // Finished steps, whether completed or skipped, never block readiness.
                if (step.Status == CadPlanStepStatus.Completed || step.Status == CadPlanStepStatus.Skipped) continue;
                // Verify and finish steps are what deterministic verification performs, so they
                // are not waited on.
                if (string.Equals(step.Capability, "verify", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(step.Capability, "finish", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Inspect steps that the captured session state already answers do not block
                // either.
                if (CanCompleteInspectionFromState(step, state))
                    continue;

                // Any other pending required step, such as a geometry step, means the plan is not
                // ready.
                return false;
            }
            // A plan with no required steps, like the conversation plan, is always ready.
            return true;
        }

        internal static bool CanCompleteInspectionFromState(CadPlanStep step, CadSessionState state)
        {
            // Only inspect steps qualify, and only when the state has an active document.
            if (step == null || state == null || !state.HasActiveDocument || !string.Equals(step.Capability, "inspect", StringComparison.OrdinalIgnoreCase)) return false;
            // A null tool becomes an empty string, which matches none of the tools below and so
            // returns false.
            string toolName = step.PreferredTool ?? "";
            if (string.Equals(toolName, "get_active_doc_info", StringComparison.OrdinalIgnoreCase)) return true;
            // Body inspection counts as covered only when the captured document type is "part",
            // compared ignoring case.
            if (string.Equals(toolName, "inspect_part_bodies", StringComparison.OrdinalIgnoreCase)) return string.Equals(state.DocumentType, "part", StringComparison.OrdinalIgnoreCase);
            // The feature tree counts as covered once a feature list has been captured, even an
            // empty one.
            if (string.Equals(toolName, "get_textual_feature_tree", StringComparison.OrdinalIgnoreCase)) return state.Features != null;
            return false;
        }

        public int MarkStateBackedInspectionsCompleted(CadSessionState state)
        {
            int changed = 0;
            // Where is evaluated lazily, so a step completed earlier in this loop can satisfy the
            // DependsOn of a later step in the same pass. A qualifying Skipped step is also turned
            // to Completed.
            foreach (CadPlanStep step in Steps.Where(value => value != null && value.Required && value.Status != CadPlanStepStatus.Completed && DependenciesAreCompleted(value) && CanCompleteInspectionFromState(value, state)))
            {
                step.Status = CadPlanStepStatus.Completed;
                // The step is credited to the state capture rather than to a real tool run.
                step.CompletedByTool = "capture_session_state";
                step.LastError = null;
                changed++;
            }
            return changed;
        }

        public void MarkCapabilityCompleted(string capability, string toolName)
        {
            // A blank tool name marks nothing.
            if (string.IsNullOrWhiteSpace(toolName)) return;
            // First pass: an exact PreferredTool match, required or not, among steps whose
            // dependencies are done.
            CadPlanStep step = Steps.FirstOrDefault(s => s.Status != CadPlanStepStatus.Completed && DependenciesAreCompleted(s) && string.Equals(s.PreferredTool, toolName, StringComparison.OrdinalIgnoreCase));
            // Second pass: a step without a preferred tool, or one allowing alternatives, whose
            // capability accepts this one. Example: after step_1 completes, tool "extrude_boss"
            // with capability "extrusion" matches fallback step_2 ("model"), because
            // IsGeometryCapability("extrusion") is true. At most one step changes per call.
            if (step == null) step = Steps.FirstOrDefault(s => s.Status != CadPlanStepStatus.Completed && DependenciesAreCompleted(s) && (string.IsNullOrWhiteSpace(s.PreferredTool) || s.AllowAlternativeTool) && !string.IsNullOrWhiteSpace(capability) && CapabilitiesAreCompatible(s.Capability, capability));
            if (step != null) { step.Status = CadPlanStepStatus.Completed; step.CompletedByTool = toolName; step.LastError = null; }
        }

        public void RegisterStepFailure(string capability, string toolName, string error)
        {
            // Uses the same two-pass matching as MarkCapabilityCompleted.
            CadPlanStep step = Steps.FirstOrDefault(value => value.Status != CadPlanStepStatus.Completed && DependenciesAreCompleted(value) && string.Equals(value.PreferredTool, toolName, StringComparison.OrdinalIgnoreCase));
            if (step == null) step = Steps.FirstOrDefault(value => value.Status != CadPlanStepStatus.Completed && DependenciesAreCompleted(value) && (string.IsNullOrWhiteSpace(value.PreferredTool) || value.AllowAlternativeTool) && CapabilitiesAreCompatible(value.Capability, capability));
            // If neither pass matches, the failure is charged to the next required step so it is
            // still recorded against the plan.
            if (step == null) step = NextPendingRequiredStep;
            if (step == null) return;
            step.AttemptCount++;
            step.LastError = error ?? "La herramienta no completo el resultado esperado.";
            // The step is put back to Pending so it is offered again. AttemptCount is raised but
            // not compared with MaxRetriesPerStep here.
            step.Status = CadPlanStepStatus.Pending;
        }

        /// <summary>
        /// Permite reintentar una ruta de referencias defectuosa sin bloquear el
        /// plan con pasos transitorios completados bajo la misma seleccion inválida.
        /// </summary>
        public void ResetReferenceDependenciesForRetry(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName) || Steps == null || Steps.Count == 0) return;
            // The root is the first unfinished step planned for this tool; its dependency chain is
            // what gets reopened.
            CadPlanStep rootStep = Steps.FirstOrDefault(step =>
                step.Status != CadPlanStepStatus.Completed &&
                string.Equals(step.PreferredTool, toolName, StringComparison.OrdinalIgnoreCase));
            if (rootStep == null) return;
            // Grouping by Id, ignoring case, keeps the first step for each Id, so duplicate Ids
            // cannot make ToDictionary throw.
            Dictionary<string, CadPlanStep> byId = Steps
                .Where(step => step != null && !string.IsNullOrWhiteSpace(step.Id))
                .GroupBy(step => step.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Walks DependsOn depth-first. The visited set stops cycles and repeated Ids from
            // being processed twice.
            Stack<string> pending = new Stack<string>(rootStep.DependsOn ?? new List<string>());
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pending.Count > 0)
            {
                string dependencyId = pending.Pop();
                if (string.IsNullOrWhiteSpace(dependencyId) || !visited.Add(dependencyId)) continue;
                CadPlanStep dependency;
                // Unknown Ids are skipped. A non-transient step is left as it is, and its own
                // dependencies are not followed. Example: root depends on step_2 (select_face),
                // which depends on step_1 (get_active_doc_info, "inspect"). step_2 is reopened,
                // but step_1 matches no transient prefix or capability and stays Completed.
                if (!byId.TryGetValue(dependencyId, out dependency) || !IsTransientReferenceStep(dependency)) continue;
                dependency.Status = CadPlanStepStatus.Pending;
                dependency.CompletedByTool = null;
                dependency.LastError = null;
                foreach (string nestedId in dependency.DependsOn ?? new List<string>()) pending.Push(nestedId);
            }
        }

        /// <summary>
        /// Permite reintentar una operación de API invalida sin conservar una fundamentación de catálogo
        /// marcada como completada demasiado pronto. El catálogo es un paso causal del plan, pero no debe
        /// bloquear una invocación nueva como si fuera la herramienta a ejecutar.
        /// </summary>
        public void ResetApiCatalogDependencyForRetry(string toolName)
        {
            // Only sw_api_invoke roots are handled. Unlike the reference reset, only direct
            // dependencies are examined, not the whole chain.
            if (!string.Equals(toolName, "sw_api_invoke", StringComparison.OrdinalIgnoreCase) || Steps == null || Steps.Count == 0) return;
            CadPlanStep rootStep = Steps.FirstOrDefault(step => step != null && step.Status != CadPlanStepStatus.Completed && string.Equals(step.PreferredTool, toolName, StringComparison.OrdinalIgnoreCase));
            if (rootStep == null) return;
            Dictionary<string, CadPlanStep> byId = Steps.Where(step => step != null && !string.IsNullOrWhiteSpace(step.Id)).GroupBy(step => step.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            foreach (string dependencyId in rootStep.DependsOn ?? new List<string>())
            {
                CadPlanStep dependency;
                // Among those direct dependencies, only steps planned for sw_api_catalog are
                // reopened.
                if (!byId.TryGetValue(dependencyId, out dependency) || !string.Equals(dependency.PreferredTool, "sw_api_catalog", StringComparison.OrdinalIgnoreCase)) continue;
                dependency.Status = CadPlanStepStatus.Pending;
                dependency.CompletedByTool = null;
                dependency.LastError = null;
            }
        }

        public JObject MergePlannedArguments(string toolName, string capability, JObject supplied)
        {
            // With no supplied arguments, the merge starts from an empty object.
            JObject merged = supplied == null ? new JObject() : new JObject(supplied);
            CadPlanStep plannedStep = FindPendingStepForTool(toolName, capability);
            // With no matching step or no planned arguments, the supplied arguments are returned
            // unchanged in content.
            if (plannedStep == null || plannedStep.Arguments == null) return merged;
            // For this tool, the planned arguments replace the supplied ones completely.
            if (string.Equals(plannedStep.PreferredTool, "verify_sheet_metal_container", StringComparison.OrdinalIgnoreCase))
                return new JObject(plannedStep.Arguments);
            // Planned arguments are passed first and supplied ones second to
            // CadJsonCompatibility.MergeObjectsIgnoringNulls.
            return CadJsonCompatibility.MergeObjectsIgnoringNulls(plannedStep.Arguments, merged);
        }

        public CadPlanStep FindPendingStepForTool(string toolName, string capability)
        {
            CadPlanStep byTool = Steps.FirstOrDefault(value => value.Status != CadPlanStepStatus.Completed && DependenciesAreCompleted(value) && string.Equals(value.PreferredTool, toolName, StringComparison.OrdinalIgnoreCase));
            if (byTool != null) return byTool;
            // Unlike MarkCapabilityCompleted, the fallback pass ignores AllowAlternativeTool. A
            // step that accepts another tool can be completed by it, but it does not lend its
            // arguments to that tool.
            return Steps.FirstOrDefault(value => value.Status != CadPlanStepStatus.Completed && DependenciesAreCompleted(value) && string.IsNullOrWhiteSpace(value.PreferredTool) && CapabilitiesAreCompatible(value.Capability, capability));
        }

        public void ReplacePendingSteps(IEnumerable<CadPlanStep> replacementSteps)
        {
            // Completed steps keep their order. Skipped and other unfinished steps are discarded
            // along with the old pending list.
            var completed = Steps.Where(step => step.Status == CadPlanStepStatus.Completed).ToList();
            // Replacement inspect steps are dropped once any completed inspect step exists, so
            // inspection is not planned twice.
            var pending = (replacementSteps ?? Enumerable.Empty<CadPlanStep>()).Where(step => step != null).Where(step => !string.Equals(step.Capability, "inspect", StringComparison.OrdinalIgnoreCase) || !completed.Any(value => string.Equals(value.Capability, "inspect", StringComparison.OrdinalIgnoreCase))).ToList();
            Steps = completed.Concat(pending).ToList();
            // Blank or duplicated Ids are renamed to their position, or to the next step number
            // that no step uses yet. Renaming happens inside the loop, so only the earlier copies
            // of a duplicate change. For example, with Id "a" at indices 1 and 2, index 1 becomes
            // step_2, and index 2 then counts one "a" and keeps it. DependsOn entries are not
            // rewritten.
            for (int index = 0; index < Steps.Count; index++)
                if (string.IsNullOrWhiteSpace(Steps[index].Id) || Steps.Count(step => string.Equals(step.Id, Steps[index].Id, StringComparison.OrdinalIgnoreCase)) > 1) Steps[index].Id = NextFreeStepId(index);
        }

        private string NextFreeStepId(int index)
        {
            // The search starts at index + 1. For example, index 0 with "step_1" already taken
            // yields "step_2".
            int number = index + 1;
            while (Steps.Any(step => string.Equals(step.Id, "step_" + number, StringComparison.OrdinalIgnoreCase))) number++;
            return "step_" + number;
        }

        private bool DependenciesAreCompleted(CadPlanStep step)
        {
            // A step with no dependencies is always ready.
            if (step == null || step.DependsOn == null || step.DependsOn.Count == 0) return true;
            // Every listed Id must match a step that is Completed or Skipped. An Id that names no
            // step blocks its step permanently, while with duplicate Ids any one finished match is
            // enough.
            return step.DependsOn.All(id => Steps.Any(candidate => string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase) && (candidate.Status == CadPlanStepStatus.Completed || candidate.Status == CadPlanStepStatus.Skipped)));
        }

        private static bool IsTransientReferenceStep(CadPlanStep step)
        {
            if (step == null) return false;
            // Tool and capability are trimmed before the prefix checks, and null counts as empty.
            string tool = (step.PreferredTool ?? "").Trim();
            string capability = (step.Capability ?? "").Trim();
            return tool.StartsWith("select_", StringComparison.OrdinalIgnoreCase) ||
                   tool.StartsWith("inspect_part_", StringComparison.OrdinalIgnoreCase) ||
                   tool.StartsWith("inspect_assembly_component", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(capability, "selection", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(capability, "reference_selection", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool CapabilitiesAreCompatible(string planned, string executed)
        {
            // Equal values match ignoring case, and this includes two nulls.
            if (string.Equals(planned, executed, StringComparison.OrdinalIgnoreCase)) return true;
            string plannedValue = (planned ?? "").ToLowerInvariant();
            // The match is one-way: a generic planned capability (model, feature or geometry)
            // accepts any geometry capability. Planned "model" with executed "fillet" is true, but
            // planned "cut" with executed "extrusion" is false.
            if (plannedValue == "model" || plannedValue == "feature" || plannedValue == "geometry") return IsGeometryCapability(executed);
            return false;
        }

        internal static bool IsGeometryCapability(string capability)
        {
            // Null becomes empty, which is not in the list. The list also counts assembly, drawing
            // and modify as geometry work.
            string value = (capability ?? "").ToLowerInvariant();
            return value == "model" || value == "feature" || value == "geometry" || value == "extrusion" || value == "cut" || value == "revolve" || value == "sweep" || value == "loft" || value == "shell" || value == "rib" || value == "draft" || value == "dome" || value == "pattern" || value == "annular_disc" || value == "fastener" || value == "thread" || value == "sheet_metal" || value == "fillet" || value == "chamfer" || value == "hole" || value == "surface" || value == "direct_edit" || value == "curve" || value == "reference" || value == "multibody" || value == "body_transform" || value == "boolean" || value == "assembly" || value == "drawing" || value == "modify";
        }

        public string ToPromptSummary()
        {
            // Status is written as its enum name. Request, RequiresCadAction, RequiresNewDocument,
            // IsComplex, MaxRetriesPerStep and each step's CompletedByTool are left out of the
            // summary.
            return JsonConvert.SerializeObject(new { objective = Objective, intent = Intent, designStrategy = DesignStrategy, referenceStrategy = ReferenceStrategy, operationMode = OperationMode.ToString(), documentType = DocumentType, requiresClarification = RequiresClarification, clarificationQuestion = ClarificationQuestion, planningError = PlanningError, steps = Steps.Select(s => new { s.Id, s.Phase, s.Description, s.Capability, s.PreferredTool, s.Arguments, s.DependsOn, s.Evidence, s.ExpectedOutcome, s.FallbackStrategy, s.AllowAlternativeTool, s.Required, s.SelectionStatus, s.RequiredEntityType, s.MissingSelectionCriterion, status = s.Status.ToString(), s.AttemptCount, s.LastError }), constraints = Constraints, assumptions = Assumptions, risks = Risks, acceptanceCriteria = AcceptanceCriteria });
        }

        public void RebaseDocumentUnitConstraints(CadLengthUnit documentUnit)
        {
            // Only constraints marked as using the document unit and having text are parsed again.
            foreach (CadPlanConstraint constraint in Constraints.Where(value => value != null && value.UsesDocumentUnit && !string.IsNullOrWhiteSpace(value.TextValue)))
            {
                double value;
                bool mixedUnsuffixedAmbiguity;
                // The text is parsed again with documentUnit as the default unit.
                if (CadUnitService.TryParseLength(constraint.TextValue, documentUnit, out value, out mixedUnsuffixedAmbiguity) &&
                    !mixedUnsuffixedAmbiguity && value > 0.0)
                {
                    // Only a positive, unambiguous parse replaces SiValue and marks the constraint
                    // explicit. A failed parse leaves the old value in place, including a null
                    // from an ambiguous dimension.
                    constraint.SiValue = value;
                    constraint.Source = "explicit";
                }
            }
        }

        /// <summary>
        /// Plan generico de respaldo: inspeccionar, crear o modificar la geometria y verificar.
        /// </summary>
        public static CadTaskPlan CreateFallback(string request)
        {
            // Without a unit, explicit dimensions are read in millimetres.
            return CreateFallback(request, CadLengthUnit.Millimeter);
        }

        public static CadTaskPlan CreateFallback(string request, CadLengthUnit defaultUnit)
        {
            var plan = new CadTaskPlan
            {
                Request = request ?? "",
                Objective = string.IsNullOrWhiteSpace(request) ? "Completar la tarea CAD solicitada." : request.Trim(),
                Intent = "general_cad",
                DesignStrategy = "Descomponer la solicitud en referencias, perfiles, cuerpos, features secundarias y verificacion.",
                ReferenceStrategy = "Usar el origen, planos y entidades inspeccionadas del documento como referencias estables.",
                OperationMode = CadRequestSemantics.Classify(request),
                RequiresCadAction = true,
                IsComplex = true
            };
            // None of the three steps declares DependsOn, so their order comes only from list
            // order. The verify step is never returned by NextPendingRequiredStep because nothing
            // depends on it.
            plan.Steps.Add(new CadPlanStep { Id = "step_1", Phase = "inspect", Description = "Inspeccionar el documento y su seleccion actual.", Capability = "inspect", PreferredTool = "get_active_doc_info", Required = true });
            plan.Steps.Add(new CadPlanStep { Id = "step_2", Phase = "primary", Description = "Crear o modificar la geometria necesaria.", Capability = "model", Required = true });
            plan.Steps.Add(new CadPlanStep { Id = "step_3", Phase = "verify", Description = "Reconstruir y verificar el resultado final.", Capability = "verify", PreferredTool = "rebuild_model", Required = true });
            plan.AcceptanceCriteria.Add("El documento debe quedar reconstruido y sin operaciones pendientes.");
            // An ambiguous dimension gets a null SiValue and source "inferred". If it uses the
            // document unit, RebaseDocumentUnitConstraints can fill it in later.
            foreach (CadDimension dimension in CadConstraintExtractor.ExtractExplicitDimensions(request, defaultUnit)) plan.Constraints.Add(new CadPlanConstraint { Name = dimension.Name, SiValue = dimension.IsSemanticallyAmbiguous ? (double?)null : dimension.SiValue, TextValue = dimension.OriginalText, Source = dimension.IsSemanticallyAmbiguous ? "inferred" : "explicit", UsesDocumentUnit = dimension.UsesDocumentUnit });
            return plan;
        }

        public static CadTaskPlan CreateConversation(string request)
        {
            // With no steps, NextPendingRequiredStep is null and
            // IsReadyForDeterministicVerification is true.
            return new CadTaskPlan
            {
                Request = request ?? "",
                Objective = "Responder al usuario sin modificar SolidWorks.",
                Intent = "conversation",
                DesignStrategy = "Sin cambios CAD.",
                ReferenceStrategy = "No aplica.",
                OperationMode = CadTaskOperationMode.Conversation,
                RequiresCadAction = false,
                RequiresNewDocument = false,
                IsComplex = false,
                Steps = new List<CadPlanStep>(),
                AcceptanceCriteria = new List<string>()
            };
        }
    }

    /// <summary>
    /// One dimensional requirement taken from the request. TextValue keeps the original text so it
    /// can be parsed again in another unit.
    /// </summary>
    internal sealed class CadPlanConstraint
    {
        public string Name { get; set; }
        /// <summary>
        /// Null when the dimension was ambiguous. In this file it is set only by CreateFallback and
        /// RebaseDocumentUnitConstraints.
        /// </summary>
        public double? SiValue { get; set; }
        public string TextValue { get; set; }
        /// <summary>
        /// In this file it is either "explicit" or "inferred".
        /// </summary>
        public string Source { get; set; }
        public bool UsesDocumentUnit { get; set; }
    }
}
