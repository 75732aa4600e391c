/*
 * Turns a free-text CAD request, in Spanish or English, into an operation mode and answers
 * narrower yes/no questions about it, all by matching keyword regexes against an accent-free
 * lowercase form of the text. CadExecutionPolicy then uses a CadTaskPlan's mode and next required
 * step to accept or reject each tool call, returning a CadExecutionPolicyResult that carries a
 * Spanish message on rejection. The order of the checks in Classify and Validate decides which
 * rule wins when several apply.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace GarsaLor
{
    internal static class CadRequestSemantics
    {
        /// <summary>
        /// Derives the authorized intent from the same text and passes it to the main overload.
        /// </summary>
        internal static CadTaskOperationMode Classify(string request)
        {
            return Classify(request, CadIntentClassifier.Classify(request));
        }

        internal static CadTaskOperationMode Classify(
            string request,
            AgentRequestIntent authorizedIntent)
        {
            // The intent gate comes first: without a CAD intent the request stays conversational,
            // and a query intent means inspection only, whatever verbs the text contains.
            if (authorizedIntent == AgentRequestIntent.None ||
                authorizedIntent == AgentRequestIntent.Ambiguous)
                return CadTaskOperationMode.Conversation;
            if (authorizedIntent == AgentRequestIntent.CadQuery)
                return CadTaskOperationMode.Inspect;

            string text = Normalize(request);
            // Export wins over delete, and both win over modify and create; e.g. "guarda y borra
            // la caja" is Export because "guarda" matches guard\w*.
            if (ExportAction.IsMatch(text)) return CadTaskOperationMode.Export;
            if (DeleteAction.IsMatch(text)) return CadTaskOperationMode.Delete;

            bool explicitNew = ExplicitNewObject.IsMatch(text);
            bool referencesExisting = ContextualReference.IsMatch(text);
            bool modifies = ModificationAction.IsMatch(text);
            // A reference to existing geometry or a modification verb means Modify unless a
            // new-object word appears. E.g. "hazlo mas alto" matches ContextualReference through
            // "hazlo" and returns Modify before CreationAction, which also lists "hazlo", is
            // checked; "crea otra caja" contains "otra" and yields Create.
            if ((referencesExisting || modifies) && !explicitNew) return CadTaskOperationMode.Modify;
            if (CreationAction.IsMatch(text) || explicitNew) return CadTaskOperationMode.Create;

            // A request with a CAD intent but no recognized verb is treated as a change to the
            // current object.
            return CadTaskOperationMode.Modify;
        }

        /// <summary>
        /// Succeeds only when the text hits exactly one mutating category, with opening a document
        /// counted as Modify. Unlike Classify it ignores intent and precedence, so "abre el archivo
        /// y exportalo a step" hits both Modify and Export, returns false and leaves Conversation
        /// in the out value.
        /// </summary>
        internal static bool TryClassifySingleMutatingOperation(
            string request,
            out CadTaskOperationMode operationMode)
        {
            operationMode = CadTaskOperationMode.Conversation;
            string text = Normalize(request);
            var categories = new System.Collections.Generic.HashSet<CadTaskOperationMode>();

            if (ExportAction.IsMatch(text))
                categories.Add(CadTaskOperationMode.Export);
            if (DeleteAction.IsMatch(text))
                categories.Add(CadTaskOperationMode.Delete);
            if (ModificationAction.IsMatch(text) || DocumentOpenAction.IsMatch(text))
                categories.Add(CadTaskOperationMode.Modify);
            if (CreationAction.IsMatch(text) || ExplicitNewObject.IsMatch(text))
                categories.Add(CadTaskOperationMode.Create);

            if (categories.Count != 1) return false;
            operationMode = System.Linq.Enumerable.First(categories);
            return true;
        }

        /// <summary>
        /// Saving verbs in both languages plus bare file-format names, so naming a format alone
        /// counts as an export request.
        /// </summary>
        private static readonly Regex ExportAction = new Regex(
            @"\b(export\w*|guard\w*|salv\w*|save\w*|step|stp|iges|igs|stl|dxf|dwg|pdf)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex DocumentOpenAction = new Regex(
            @"\b(abr\w*|carg\w*|open|load)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        internal static bool IsDocumentOpenRequest(string request)
        {
            return DocumentOpenAction.IsMatch(Normalize(request));
        }

        internal static bool RequestsPersistenceOrExport(string request)
        {
            return ExportAction.IsMatch(Normalize(request));
        }

        /// <summary>
        /// True only for a rebuild verb plus an inspection verb with no create, delete or export
        /// wording; e.g. "reconstruye y mide el volumen" qualifies, while "reconstruye y guarda"
        /// fails on guard\w*.
        /// </summary>
        internal static bool IsRebuildInspectionRequest(string request)
        {
            string text = Normalize(request);
            return RebuildAction.IsMatch(text) &&
                   InspectionAction.IsMatch(text) &&
                   !CreationAction.IsMatch(text) &&
                   !DeleteAction.IsMatch(text) &&
                   !ExportAction.IsMatch(text);
        }

        /// <summary>
        /// Needs both a sheet-metal word and a container word, then rejects flat-only requests and
        /// lids made for a container. E.g. "tapa para caja de chapa" is rejected, while "caja de
        /// chapa con tapa" is accepted, because LidForContainerRequest finds no preposition and
        /// container after the lid word.
        /// </summary>
        internal static bool IsSheetMetalContainerRequest(string request)
        {
            string text = Normalize(request);
            if (!SheetMetalDomain.IsMatch(text) || !ContainerObject.IsMatch(text))
                return false;
            if (ExplicitFlatOnlyRequest.IsMatch(text)) return false;
            if (LidForContainerRequest.IsMatch(text) &&
                !ContainerWithLidRequest.IsMatch(text))
                return false;
            return true;
        }

        /// <summary>
        /// Decomposes accented letters, drops the combining marks, lowercases, then recomposes, so
        /// "Diseña" becomes "disena" and matches disen\w*; every regex here is written for this
        /// form and uses no accented letters.
        /// </summary>
        private static string Normalize(string text)
        {
            string normalized = (text ?? "").Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(normalized.Length);
            foreach (char ch in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark)
                    builder.Append(char.ToLowerInvariant(ch));
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Words asking for an additional, copied or separate object; in Classify they override
        /// contextual references.
        /// </summary>
        private static readonly Regex ExplicitNewObject = new Regex(
            @"\b(nuev\w*|otr\w*|adicional\w*|copia\w*|duplic\w*|independiente\w*|multicuerpo\w*)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ContextualReference = new Regex(
            @"\b(esto|eso|este|esta|actual|existente|mism\w*|anterior|seleccionad\w*|activ\w*|hazlo|hazla|ponle|quitale|agregale)\b|\b(lo|la)\s+(quiero|necesito|prefiero)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ModificationAction = new Regex(
            @"\b(convert\w*|conviert\w*|transform\w*|cambi\w*|modific\w*|edit\w*|ajust\w*|redimension\w*|vuelv\w*|dej\w*|sustitu\w*|reemplaz\w*|muev\w*|gir\w*|suprim\w*|desactiv\w*|activ\w*|reconstru\w*|rebuild\w*)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Only exact rebuild forms are listed, unlike the reconstru\w* stem in ModificationAction.
        /// </summary>
        private static readonly Regex RebuildAction = new Regex(
            @"\b(reconstruye|reconstruir|reconstruyas|reconstruya|reconstruyan|reconstruid|rebuild|rebuilds|rebuilt)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex InspectionAction = new Regex(
            @"\b(inspeccion\w*|verific\w*|comprueb\w*|audit\w*|mid\w*|measure\w*|inspect\w*|check\w*)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex CreationAction = new Regex(
            @"\b(cre\w*|haz(?:me|lo|la|nos|les)?|hag\w*|hacer|gener\w*|disen\w*|design\w*|model\w*|constru\w*|build\w*|desarroll\w*|dimension\w*|dibu\w*|fabric\w*|manufactur\w*)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex DeleteAction = new Regex(
            @"\b(elimin\w*|borr\w*|quit\w*|remov\w*|delete\w*)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex SheetMetalDomain = new Regex(
            @"\b(chapa\w*|lamina\w*|sheet\s*metal)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex ContainerObject = new Regex(
            @"\b(caja\w*|bandeja\w*|contenedor\w*|recipiente\w*|cajon\w*|cubeta\w*|box(?:es)?|trays?|containers?|enclosures?)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The qualifier word and the flat-part word must lie within 48 characters of each other;
        /// Singleline lets that gap span line breaks.
        /// </summary>
        private static readonly Regex ExplicitFlatOnlyRequest = new Regex(
            @"\b(solo|solamente|unicamente|only)\b.{0,48}\b(base|placa|blank|desarrollo|patron\s+plano|flat\s+pattern)\b",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        /// <summary>
        /// A lid word, then a linking preposition, then a container word, with each gap at most 24
        /// characters.
        /// </summary>
        private static readonly Regex LidForContainerRequest = new Regex(
            @"\b(tapa\w*|cubierta\w*|lids?|covers?)\b.{0,24}\b(de|para|for)\b.{0,24}\b(caja\w*|bandeja\w*|contenedor\w*|recipiente\w*|box(?:es)?|trays?|containers?|enclosures?)\b",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        /// <summary>
        /// A container first, then a conjunction or "with", then a lid word; a match here keeps a
        /// container-with-lid request from being rejected by the lid-for-container rule.
        /// </summary>
        private static readonly Regex ContainerWithLidRequest = new Regex(
            @"\b(caja\w*|bandeja\w*|contenedor\w*|recipiente\w*|box(?:es)?|trays?|containers?|enclosures?)\b.{0,32}\b(con|y|with|and)\b.{0,24}\b(tapa\w*|cubierta\w*|lids?|covers?)\b",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    internal sealed class CadExecutionPolicyResult
    {
        public bool Allowed { get; set; }
        public string Error { get; set; }
        public static CadExecutionPolicyResult Allow() { return new CadExecutionPolicyResult { Allowed = true }; }
        /// <summary>
        /// A null error message is replaced by a generic Spanish rejection text.
        /// </summary>
        public static CadExecutionPolicyResult Reject(string error) { return new CadExecutionPolicyResult { Allowed = false, Error = error ?? "Operacion no permitida por el plan CAD." }; }
    }

    internal sealed class CadExecutionPolicy
    {
        /// <summary>
        /// Checks run in a fixed order and the first decisive one returns; a null plan allows any
        /// existing tool. The duplication and read-only-mode rejections come before the
        /// preferred-tool allowance, so even the plan's own preferred tool is refused when it would
        /// break them.
        /// </summary>
        public CadExecutionPolicyResult Validate(AgentTool tool, CadTaskPlan plan, CadSessionState state = null)
        {
            if (tool == null) return CadExecutionPolicyResult.Reject("La herramienta no existe.");
            if (plan == null) return CadExecutionPolicyResult.Allow();

            // Metadata is derived once from the tool and stored back on it, so later calls reuse
            // it.
            var metadata = tool.Metadata ?? (tool.Metadata = CadToolMetadata.FromTool(tool));
            var requiredStep = plan.NextPendingRequiredStep;
            // A mutating tool still counts as not changing the document when it is the generic
            // sw_api_invoke, the next step names it as preferred tool, and the step's
            // expected_effect argument is "none"; such a call may run even in Inspect mode.
            bool changesDocument =
                tool.Mutating &&
                !(string.Equals(tool.Name, "sw_api_invoke", StringComparison.OrdinalIgnoreCase) &&
                  requiredStep != null &&
                  string.Equals(requiredStep.PreferredTool, tool.Name, StringComparison.OrdinalIgnoreCase) &&
                  string.Equals(requiredStep.Arguments?.Value<string>("expected_effect") ?? "",
                                "none", StringComparison.OrdinalIgnoreCase));

            if (plan.OperationMode == CadTaskOperationMode.Modify &&
                metadata.CreatesIndependentPrimaryObject)
            {
                return CadExecutionPolicyResult.Reject(
                    "La solicitud actual modifica el objeto existente. La herramienta '" + tool.Name +
                    "' crearia otro objeto independiente y duplicaria la geometria. " +
                    "Usa una herramienta de modificacion sobre el objeto actual.");
            }

            if ((plan.OperationMode == CadTaskOperationMode.Conversation ||
                 plan.OperationMode == CadTaskOperationMode.Inspect) && changesDocument)
            {
                return CadExecutionPolicyResult.Reject(
                    "La solicitud actual no autoriza cambios en el documento.");
            }

            if (requiredStep != null &&
                string.Equals(tool.Name, requiredStep.PreferredTool, StringComparison.OrdinalIgnoreCase))
                return CadExecutionPolicyResult.Allow();

            // A verification tool that is not the preferred tool is accepted only once the plan
            // reports it is ready for verification against the given state, so a final rebuild
            // cannot stand in for pending features.
            if (string.Equals(metadata.Capability, "verify", StringComparison.OrdinalIgnoreCase))
            {
                if (!plan.IsReadyForDeterministicVerification(state))
                {
                    return CadExecutionPolicyResult.Reject(
                        "La reconstruccion final no puede sustituir features pendientes del plan CAD.");
                }
                return CadExecutionPolicyResult.Allow();
            }

            // With no required step pending, any tool that passed the mode checks is allowed.
            if (requiredStep == null) return CadExecutionPolicyResult.Allow();
            // Read-only inspection, selection and view tools may run while a step is pending,
            // without being that step.
            bool readOnlySupportByModel =
                !tool.Mutating &&
                (string.Equals(metadata.Category, "inspection", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(metadata.Category, "selection", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(metadata.Category, "view", StringComparison.OrdinalIgnoreCase));
            if (readOnlySupportByModel) return CadExecutionPolicyResult.Allow();

            // Steps described only as broad model, feature or geometry work accept any tool whose
            // capability counts as geometric.
            bool broadGeometryUnderspecifiedStep =
                (string.Equals(requiredStep.Capability, "model", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(requiredStep.Capability, "feature", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(requiredStep.Capability, "geometry", StringComparison.OrdinalIgnoreCase)) &&
                CadTaskPlan.IsGeometryCapability(metadata.Capability);
            if (broadGeometryUnderspecifiedStep) return CadExecutionPolicyResult.Allow();

            // An alternative tool with a compatible capability is allowed only if the step permits
            // alternatives and either names no preferred tool or has been attempted at least once.
            bool sameCapabilityAlternative =
                requiredStep.AllowAlternativeTool &&
                (string.IsNullOrWhiteSpace(requiredStep.PreferredTool) || requiredStep.AttemptCount > 0) &&
                CadTaskPlan.CapabilitiesAreCompatible(requiredStep.Capability, metadata.Capability);
            if (sameCapabilityAlternative) return CadExecutionPolicyResult.Allow();

            // The rejection names the pending step by description, then id, then "pendiente", and
            // says which tool, or else which capability, to run next.
            return CadExecutionPolicyResult.Reject(
                "La herramienta '" + tool.Name + "' no corresponde al siguiente feature del plan ('" +
                (requiredStep.Description ?? requiredStep.Id ?? "pendiente") + "'). " +
                "Ejecuta '" + (string.IsNullOrWhiteSpace(requiredStep.PreferredTool) ? requiredStep.Capability : requiredStep.PreferredTool) + "' o repara ese paso antes de continuar.");
        }
    }
}
