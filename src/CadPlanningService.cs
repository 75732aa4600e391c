using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace GarsaLor
{
    /// <summary>
    /// Asks the provider for a structured CAD plan, normalises it against the tool catalogue and
    /// validates it; an unusable answer falls back to CadTaskPlan.CreateFallback.
    /// </summary>
    internal sealed class CadPlanningService
    {
        static readonly JsonSerializer Snake = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() },
            Error = (s, e) => e.ErrorContext.Handled = true
        });

        static readonly string[] CatalogKeys = { "type", "query", "kind", "limit" };
        static readonly string[] InvokeOnlyKeys = { "target", "member", "mode", "args", "named_args", "expected_effect", "signature", "catalog_token", "allow_dangerous", "value" };

        public static string BuildPermanentSelectionPolicy()
        {
            return "- Selecciona caras, aristas, planos y bocetos solo por referencias devueltas por las herramientas (nombres de feature, ids, handles) o por criterios geometricos verificables; nunca por coordenadas adivinadas.\n" +
                   "- Si la referencia es ambigua, inspecciona el documento antes de actuar; si sigue siendo ambigua, pregunta al usuario.\n" +
                   "- Tras cada operacion que cambie la geometria, las referencias anteriores pueden haber cambiado: vuelve a inspeccionar antes de reutilizarlas.\n" +
                   "- Las longitudes de las herramientas van en metros y los angulos en grados salvo que el esquema diga otra cosa.";
        }

        static JObject PlanSchema(IEnumerable<AgentTool> tools)
        {
            JObject str = new JObject { ["type"] = "string" };
            return new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["objective"] = str,
                    ["intent"] = str,
                    ["document_type"] = new JObject { ["type"] = "string", ["enum"] = new JArray("part", "assembly", "drawing") },
                    ["design_strategy"] = str,
                    ["reference_strategy"] = str,
                    ["requires_new_document"] = new JObject { ["type"] = "boolean" },
                    ["requires_clarification"] = new JObject { ["type"] = "boolean" },
                    ["clarification_question"] = str,
                    ["steps"] = new JObject
                    {
                        ["type"] = "array",
                        ["minItems"] = 1,
                        ["items"] = new JObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JObject
                            {
                                ["id"] = str, ["phase"] = str, ["description"] = str, ["capability"] = str,
                                ["preferred_tool"] = new JObject { ["type"] = "string", ["enum"] = new JArray(tools.Select(t => t.Name).ToArray()) },
                                ["arguments"] = new JObject { ["type"] = "object" },
                                ["depends_on"] = new JObject { ["type"] = "array", ["items"] = str },
                                ["expected_outcome"] = str,
                                ["required"] = new JObject { ["type"] = "boolean" }
                            },
                            ["required"] = new JArray("id", "description", "capability", "preferred_tool", "arguments")
                        }
                    },
                    ["assumptions"] = new JObject { ["type"] = "array", ["items"] = str },
                    ["acceptance_criteria"] = new JObject { ["type"] = "array", ["items"] = str }
                },
                ["required"] = new JArray("objective", "document_type", "steps")
            };
        }

        public async Task<CadTaskPlan> BuildPlanAsync(IAIProvider provider, string model, string apiKey, string baseUrl, string taskText,
            CadSessionState state, IEnumerable<AgentTool> tools, string planningMemory, CadTaskOperationMode operationMode, CancellationToken ct)
        {
            CadLengthUnit unit = state == null ? CadLengthUnit.Millimeter : state.LengthUnit;
            List<AgentTool> catalog = (tools ?? Enumerable.Empty<AgentTool>()).Where(t => t != null).ToList();
            var prompt = new StringBuilder();
            prompt.AppendLine("Eres el planificador CAD. Devuelve solo un objeto JSON con el plan: objetivo, tipo de documento y pasos ordenados; cada paso usa una herramienta del catalogo con sus argumentos en metros.");
            prompt.AppendLine("Modo de operacion autorizado: " + operationMode + ". En modos de consulta ningun paso puede modificar el modelo.");
            prompt.AppendLine(BuildPermanentSelectionPolicy());
            prompt.AppendLine(CadEngineeringKnowledge.BuildPlanningContext(taskText));
            prompt.AppendLine("ESTADO ACTUAL: " + (state == null ? "sin capturar" : JsonConvert.SerializeObject(new { state.HasActiveDocument, state.DocumentTitle, state.DocumentType, state.FeatureCount, state.BodyCount, state.LengthUnitSymbol })));
            if (!string.IsNullOrWhiteSpace(planningMemory)) prompt.AppendLine("MEMORIA: " + planningMemory);
            prompt.AppendLine("HERRAMIENTAS:");
            foreach (AgentTool tool in catalog)
                prompt.AppendLine("- " + tool.Name + (tool.Mutating ? " [modifica]" : "") + ": " + tool.Description + " " + tool.ArgsSchemaHint);

            CadTaskPlan plan = null;
            try
            {
                var messages = new List<AIChatMessage>
                {
                    new AIChatMessage { Role = AIRole.System, Content = prompt.ToString() },
                    new AIChatMessage { Role = AIRole.User, Content = taskText }
                };
                plan = Parse(await AskAsync(provider, model, apiKey, baseUrl, messages, catalog, ct).ConfigureAwait(false));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                CadAgentDiagnostics.Write("plan.request_failed", new { error = ex.Message });
            }

            string error = null;
            if (plan != null)
            {
                plan.Request = taskText;
                plan.OperationMode = operationMode;
                NormalizePlanAgainstCatalog(plan, catalog, state);
                if (!TryValidateExecutableFeaturePlan(plan, catalog, state, out error))
                {
                    CadAgentDiagnostics.Write("plan.rejected", new { error });
                    plan = null;
                }
            }
            if (plan == null)
            {
                plan = CadTaskPlan.CreateFallback(taskText, unit);
                if (!string.IsNullOrWhiteSpace(error)) plan.Assumptions.Add("Plan del modelo descartado: " + error);
            }
            plan.OperationMode = operationMode;
            if (state != null && !state.HasActiveDocument && !CadRequestSemantics.IsDocumentOpenRequest(taskText))
                plan.RequiresNewDocument = true;
            if (CadRequestSemantics.RequestsPersistenceOrExport(taskText))
                plan.AcceptanceCriteria.Add("El resultado debe quedar guardado o exportado como pide el usuario.");
            CadEngineeringKnowledge.NormalizeDerivedConstraints(plan);
            CadToolArgumentNormalizer.NormalizeExplicitFastenerRequestArguments(plan);
            CadToolArgumentNormalizer.NormalizeExplicitRevolvedRectangleProfile(plan);
            return plan;
        }

        /// <summary>
        /// Asks for the steps that replace the failed one and the pending ones; true when a valid
        /// replacement was merged into the plan.
        /// </summary>
        public async Task<bool> RepairPlanAsync(IAIProvider provider, string model, string apiKey, string baseUrl, CadTaskPlan plan,
            CadSessionState state, IEnumerable<AgentTool> tools, string toolName, string error, CancellationToken ct)
        {
            if (plan == null) return false;
            List<AgentTool> catalog = (tools ?? Enumerable.Empty<AgentTool>()).Where(t => t != null).ToList();
            var pending = plan.Steps.Where(s => s.Status != CadPlanStepStatus.Completed && s.Status != CadPlanStepStatus.Skipped).ToList();
            if (pending.Count == 0) return false;
            string content = "La herramienta " + toolName + " fallo: " + error + "\nPlan actual: " + JObject.FromObject(plan, Snake).ToString(Formatting.None) +
                "\nDevuelve el plan corregido completo (mismo formato); conserva los pasos completados.";
            CadTaskPlan repaired;
            try
            {
                var messages = new List<AIChatMessage>
                {
                    new AIChatMessage { Role = AIRole.System, Content = "Eres el planificador CAD. Corrige el plan tras el fallo de una herramienta.\n" + BuildPermanentSelectionPolicy() },
                    new AIChatMessage { Role = AIRole.User, Content = content }
                };
                repaired = Parse(await AskAsync(provider, model, apiKey, baseUrl, messages, catalog, ct).ConfigureAwait(false));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return false; }
            if (repaired == null) return false;

            var completedIds = new HashSet<string>(plan.Steps.Where(s => !pending.Contains(s)).Select(s => s.Id ?? ""), StringComparer.OrdinalIgnoreCase);
            var candidate = new CadTaskPlan
            {
                Request = plan.Request, Objective = plan.Objective, Intent = plan.Intent, OperationMode = plan.OperationMode, DocumentType = plan.DocumentType,
                Steps = plan.Steps.Where(s => !pending.Contains(s)).Concat(repaired.Steps.Where(s => !completedIds.Contains(s.Id ?? ""))).ToList()
            };
            NormalizePlanAgainstCatalog(candidate, catalog, state);
            string validationError;
            if (!TryValidateExecutableFeaturePlan(candidate, catalog, state, out validationError)) return false;
            plan.Steps = candidate.Steps;
            plan.RequiresClarification = repaired.RequiresClarification;
            plan.ClarificationQuestion = repaired.ClarificationQuestion;
            return true;
        }

        static async Task<string> AskAsync(IAIProvider provider, string model, string apiKey, string baseUrl, IList<AIChatMessage> messages, IEnumerable<AgentTool> tools, CancellationToken ct)
        {
            var structured = provider as IStructuredAIProvider;
            if (structured != null)
                return await structured.GetStructuredResponseAsync(messages, model, apiKey, baseUrl, PlanSchema(tools), ct).ConfigureAwait(false);
            messages[0].Content += "\nEsquema JSON del plan: " + PlanSchema(tools).ToString(Formatting.None);
            return await provider.StreamChatAsync(messages, model, apiKey, baseUrl, null, ct).ConfigureAwait(false);
        }

        /// <summary>The first JSON object in the reply as a plan; null when there is none or it has no steps.</summary>
        static CadTaskPlan Parse(string reply)
        {
            if (string.IsNullOrWhiteSpace(reply)) return null;
            int start = reply.IndexOf('{'), end = reply.LastIndexOf('}');
            if (start < 0 || end <= start) return null;
            JObject json;
            try { json = JObject.Parse(reply.Substring(start, end - start + 1)); }
            catch (JsonException) { return null; }
            json.Remove("operation_mode");
            foreach (JObject step in (json["steps"] as JArray ?? new JArray()).OfType<JObject>())
            {
                step.Remove("status");
                if (step["arguments"] != null && step["arguments"].Type != JTokenType.Object) step.Remove("arguments");
            }
            CadTaskPlan plan = json.ToObject<CadTaskPlan>(Snake);
            if (plan == null || plan.Steps == null) return null;
            plan.Steps = plan.Steps.Where(s => s != null).ToList();
            for (int i = 0; i < plan.Steps.Count; i++)
            {
                CadPlanStep step = plan.Steps[i];
                if (string.IsNullOrWhiteSpace(step.Id)) step.Id = "step_" + (i + 1);
                if (step.Arguments == null) step.Arguments = new JObject();
                if (step.DependsOn == null) step.DependsOn = new List<string>();
                if (string.IsNullOrWhiteSpace(step.PreferredTool)) step.PreferredTool = null;
            }
            return plan.Steps.Count == 0 ? null : plan;
        }

        /// <summary>
        /// Drops tools the catalogue lacks and maps the generic API steps' legacy keys: a catalog
        /// step keeps only its lookup keys ("name" becomes "query"); an invocation loses the lookup
        /// keys, takes "name" as "member", and a "get" on a method becomes a read-only method call.
        /// </summary>
        public static void NormalizePlanAgainstCatalog(CadTaskPlan plan, IEnumerable<AgentTool> tools, CadSessionState before)
        {
            if (plan == null || plan.Steps == null) return;
            var names = new HashSet<string>((tools ?? Enumerable.Empty<AgentTool>()).Where(t => t != null).Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
            foreach (CadPlanStep step in plan.Steps)
            {
                if (step.Arguments == null) step.Arguments = new JObject();
                if (!string.IsNullOrWhiteSpace(step.PreferredTool) && names.Count > 0 && !names.Contains(step.PreferredTool))
                {
                    step.PreferredTool = null;
                    step.AllowAlternativeTool = true;
                }
            }
            CadPlanStep catalog = plan.Steps.FirstOrDefault(s => IsTool(s, "sw_api_catalog"));
            string catalogTarget = null;
            if (catalog != null)
            {
                JObject a = catalog.Arguments;
                Rename(a, "name", "query");
                Rename(a, "member", "query");
                catalogTarget = a.Value<string>("target");
                foreach (var p in a.Properties().Where(p => !CatalogKeys.Contains(p.Name)).ToList()) p.Remove();
            }
            foreach (CadPlanStep invoke in plan.Steps.Where(s => IsTool(s, "sw_api_invoke")))
            {
                JObject a = invoke.Arguments;
                Rename(a, "name", "member");
                Rename(a, "query", "member");
                foreach (var p in a.Properties().Where(p => !InvokeOnlyKeys.Contains(p.Name)).ToList()) p.Remove();
                if (string.IsNullOrWhiteSpace(a.Value<string>("target"))) a["target"] = string.IsNullOrWhiteSpace(catalogTarget) ? "model" : catalogTarget;
                string kind = catalog?.Arguments.Value<string>("kind");
                if (string.Equals(kind, "methods", StringComparison.OrdinalIgnoreCase) && string.Equals(a.Value<string>("mode"), "get", StringComparison.OrdinalIgnoreCase))
                {
                    a["mode"] = "method";
                    a["expected_effect"] = "none";
                }
                if (catalog != null && !invoke.DependsOn.Contains(catalog.Id, StringComparer.OrdinalIgnoreCase)) invoke.DependsOn.Add(catalog.Id);
            }
        }

        /// <summary>
        /// A plan runs only when its steps name tools of the catalogue, its ids and dependencies
        /// hold, a read-only mode has no mutating step, and a generic API chain is well formed.
        /// </summary>
        public static bool TryValidateExecutableFeaturePlan(CadTaskPlan plan, IEnumerable<AgentTool> tools, CadSessionState before, out string error)
        {
            error = null;
            if (plan == null || plan.Steps == null || plan.Steps.Count == 0) { error = "El plan no tiene pasos."; return false; }
            var byName = new Dictionary<string, AgentTool>(StringComparer.OrdinalIgnoreCase);
            foreach (AgentTool tool in tools ?? Enumerable.Empty<AgentTool>()) if (tool != null) byName[tool.Name] = tool;
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CadPlanStep step in plan.Steps)
            {
                if (string.IsNullOrWhiteSpace(step.Id) || !ids.Add(step.Id)) { error = "Id de paso vacio o repetido: " + step.Id; return false; }
            }
            bool readOnly = plan.OperationMode == CadTaskOperationMode.Inspect || plan.OperationMode == CadTaskOperationMode.Measure || plan.OperationMode == CadTaskOperationMode.Conversation;
            foreach (CadPlanStep step in plan.Steps)
            {
                string missing = (step.DependsOn ?? new List<string>()).FirstOrDefault(d => !ids.Contains(d));
                if (missing != null) { error = "El paso " + step.Id + " depende de un paso inexistente: " + missing; return false; }
                if (string.IsNullOrWhiteSpace(step.PreferredTool)) continue;
                AgentTool tool;
                if (!byName.TryGetValue(step.PreferredTool, out tool)) { error = "Herramienta desconocida en el paso " + step.Id + ": " + step.PreferredTool; return false; }
                if (readOnly && step.Required && AIAgentEngine.IsEffectivelyMutating(tool, step.Arguments))
                {
                    error = "El paso " + step.Id + " usa la herramienta mutante " + tool.Name + " en una tarea de solo consulta.";
                    return false;
                }
            }
            if (plan.Steps.Any(s => IsTool(s, "sw_api_catalog") || IsTool(s, "sw_api_invoke")))
                return TryValidateGenericApiFallback(plan.Steps, byName, out error);
            return true;
        }

        /// <summary>
        /// The generic API fallback is exactly one catalog lookup (type, query, kind methods or
        /// properties) and one invocation of that member depending on it: a method call for
        /// methods, get or set for properties, a set with an observable effect, never dangerous.
        /// </summary>
        public static bool TryValidateGenericApiFallback(IList<CadPlanStep> steps, IDictionary<string, AgentTool> tools, out string error)
        {
            error = null;
            var catalogs = (steps ?? new List<CadPlanStep>()).Where(s => IsTool(s, "sw_api_catalog")).ToList();
            var invokes = (steps ?? new List<CadPlanStep>()).Where(s => IsTool(s, "sw_api_invoke")).ToList();
            if (catalogs.Count != 1 || invokes.Count != 1) { error = "La API generica necesita exactamente un paso sw_api_catalog y un paso sw_api_invoke."; return false; }
            if (tools == null || !tools.ContainsKey("sw_api_catalog") || !tools.ContainsKey("sw_api_invoke")) { error = "El catalogo no ofrece sw_api_catalog y sw_api_invoke."; return false; }
            JObject c = catalogs[0].Arguments ?? new JObject(), i = invokes[0].Arguments ?? new JObject();
            string kind = (c.Value<string>("kind") ?? "").ToLowerInvariant(), mode = (i.Value<string>("mode") ?? "").ToLowerInvariant();
            string effect = (i.Value<string>("expected_effect") ?? "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(c.Value<string>("type")) || string.IsNullOrWhiteSpace(c.Value<string>("query"))) error = "sw_api_catalog necesita type y query.";
            else if (kind != "methods" && kind != "properties") error = "kind debe ser methods o properties.";
            else if (string.IsNullOrWhiteSpace(i.Value<string>("target")) || string.IsNullOrWhiteSpace(i.Value<string>("member"))) error = "sw_api_invoke necesita target y member.";
            else if (!string.Equals(i.Value<string>("member"), c.Value<string>("query"), StringComparison.OrdinalIgnoreCase)) error = "member no coincide con la consulta del catalogo.";
            else if (kind == "methods" ? mode != "method" : mode != "get" && mode != "set") error = "mode " + mode + " no corresponde a kind " + kind + ".";
            else if (string.IsNullOrWhiteSpace(effect)) error = "sw_api_invoke necesita expected_effect.";
            else if (mode == "set" && effect == "none") error = "Una asignacion de propiedad debe declarar un efecto observable.";
            else if (i.Value<bool?>("allow_dangerous") == true) error = "allow_dangerous no esta permitido en un plan.";
            else if (!(invokes[0].DependsOn ?? new List<string>()).Contains(catalogs[0].Id, StringComparer.OrdinalIgnoreCase)) error = "sw_api_invoke debe depender del paso de catalogo.";
            return error == null;
        }

        static bool IsTool(CadPlanStep step, string name) => step != null && string.Equals(step.PreferredTool, name, StringComparison.OrdinalIgnoreCase);

        static void Rename(JObject args, string from, string to)
        {
            JToken value = args[from];
            if (value == null) return;
            args.Remove(from);
            if (args[to] == null) args[to] = value;
        }
    }
}
