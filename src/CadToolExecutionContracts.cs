/*
 * Carries one CAD tool run from request to outcome. CadToolRequest.Create captures the tool name,
 * plan objective, document title and a copy of the arguments. CadToolResult.FromRaw turns whatever
 * a tool returned into ok, error and data fields. CadMutationReceipt.Create compares session
 * states taken before and after the run to record feature and body changes. CadToolContract and
 * CadPostcondition describe what a tool needs and promises, and CadEntityRef identifies the
 * entities a request lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    /// <summary>
    /// Solicitud inmutable y auditable para ejecutar una herramienta CAD.
    /// Carga parámetros, plan de la tarea y documento activo si hubiera uno.
    /// </summary>
    internal sealed class CadToolRequest
    {
        /// <summary>
        /// Null inputs become empty strings. The arguments are copied, so later edits to the
        /// caller's object do not reach the request. Entities starts empty and is not filled here.
        /// </summary>
        public static CadToolRequest Create(
            string toolName,
            JObject arguments,
            CadTaskPlan plan,
            CadSessionState state)
        {
            return new CadToolRequest
            {
                ToolName = toolName ?? "",
                TaskObjective = plan == null ? "" : (plan.Objective ?? ""),
                DocumentTitle = state == null ? "" : (state.DocumentTitle ?? ""),
                Arguments = arguments == null ? new JObject() : new JObject(arguments)
            };
        }

        /// <summary>
        /// Each instance gets a new id and UTC timestamp when built; the receipt copies this id to
        /// tie itself to the request.
        /// </summary>
        public Guid RequestId { get; set; } = Guid.NewGuid();
        public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
        public string ToolName { get; set; }
        public string TaskObjective { get; set; }
        public string DocumentTitle { get; set; }
        public JObject Arguments { get; set; } = new JObject();
        public List<CadEntityRef> Entities { get; set; } = new List<CadEntityRef>();
    }

    /// <summary>
    /// Resultado normalizado de una herramienta. Acepta que una herramienta antigua todavía
    /// devuelva un payload serializable, pero expone así un contrato estable para el executor.
    /// </summary>
    internal sealed class CadToolResult
    {
        /// <summary>
        /// A JObject is used as is and any other value is serialized. Null becomes a failure
        /// object, and a serialization error becomes another failure object, so a result is always
        /// produced. Ok is true only when the ok field is boolean true. Data stays null unless the
        /// data field is a JSON object, and Receipt is left unset.
        /// </summary>
        public static CadToolResult FromRaw(object raw)
        {
            JObject value;
            try
            {
                value = raw as JObject ?? JObject.FromObject(
                    raw ?? new { ok = false, error = "Resultado vacio." });
            }
            catch
            {
                value = new JObject { ["ok"] = false, ["error"] = "El resultado no se pudo serializar." };
            }
            return new CadToolResult
            {
                Ok = value.Value<bool?>("ok") == true,
                Error = value.Value<string>("error") ?? "",
                Data = value["data"] as JObject
            };
        }

        public bool Ok { get; set; }
        public string Error { get; set; }
        public JObject Data { get; set; }
        public CadMutationReceipt Receipt { get; set; }
    }

    /// <summary>
    /// Referencia persistente o fallback con que una herramienta identifica el CAD que
    /// muta.
    /// </summary>
    internal sealed class CadEntityRef
    {
        /// <summary>
        /// Each reference gets a fresh id in N format: 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string DocumentId { get; set; }
        public string Kind { get; set; }
        public string PersistentReferenceBase64 { get; set; }
        public string FallbackName { get; set; }
        public string FallbackType { get; set; }
        public string Configuration { get; set; }
        /// <summary>
        /// True for any non-blank base64 text; the text is not decoded or checked here.
        /// </summary>
        public bool HasPersistentReference => !string.IsNullOrWhiteSpace(PersistentReferenceBase64);
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    }

    internal sealed class CadPostcondition
    {
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// A postcondition counts as required unless set otherwise.
        /// </summary>
        public bool Required { get; set; } = true;
        public string Evidence { get; set; }
    }

    /// <summary>
    /// Prueba muy breve de cambio o intento. Se conserva tras rollback para informar al
    /// usuario qué ocurrió.
    /// </summary>
    internal sealed class CadMutationReceipt
    {
        public static CadMutationReceipt Create(
            CadToolRequest request,
            CadSessionState before,
            CadSessionState after,
            bool success,
            bool rolledBack)
        {
            // Feature names go into case-insensitive sets, so duplicates collapse and Boss1 and
            // boss1 are one name. Example: before {Boss1, Cut1} and after {boss1, Cut1, Fillet1}
            // give CreatedFeatures [Fillet1] and no RemovedFeatures. Empty names never appear in
            // either list.
            var beforeNames = new HashSet<string>(
                (before == null ? Enumerable.Empty<CadFeatureState>() : before.Features).Select(item => item.Name ?? ""),
                StringComparer.OrdinalIgnoreCase);
            var afterNames = new HashSet<string>(
                (after == null ? Enumerable.Empty<CadFeatureState>() : after.Features).Select(item => item.Name ?? ""),
                StringComparer.OrdinalIgnoreCase);

            return new CadMutationReceipt
            {
                RequestId = request == null ? Guid.Empty : request.RequestId,
                ToolName = request == null ? "" : (request.ToolName ?? ""),
                DocumentTitle = after == null
                    ? (before == null ? "" : (before.DocumentTitle ?? ""))
                    : (after.DocumentTitle ?? ""),
                Success = success,
                RolledBack = rolledBack,
                HasGeometricProgress = success && CadGeometryProgress.HasProgress(before, after),
                BodyCountBefore = before == null ? 0 : before.BodyCount,
                BodyCountAfter = after == null ? 0 : after.BodyCount,
                FeatureCountBefore = before == null ? 0 : before.FeatureCount,
                FeatureCountAfter = after == null ? 0 : after.FeatureCount,
                CreatedFeatures = afterNames.Except(beforeNames, StringComparer.OrdinalIgnoreCase)
                    .Where(value => value.Length > 0).ToList(),
                RemovedFeatures = beforeNames.Except(afterNames, StringComparer.OrdinalIgnoreCase)
                    .Where(value => value.Length > 0).ToList()
            };
        }

        public Guid RequestId { get; set; }
        public DateTime CompletedAtUtc { get; set; } = DateTime.UtcNow;
        public string ToolName { get; set; }
        public string DocumentTitle { get; set; }
        public bool Success { get; set; }
        public bool RolledBack { get; set; }
        public bool HasGeometricProgress { get; set; }
        public List<string> CreatedFeatures { get; set; } = new List<string>();
        public List<string> RemovedFeatures { get; set; } = new List<string>();
        public int BodyCountBefore { get; set; }
        public int BodyCountAfter { get; set; }
        public int FeatureCountBefore { get; set; }
        public int FeatureCountAfter { get; set; }
    }

    /// <summary>
    /// Declaración de precondiciones, postcondiciones y rollback de una herramienta.
    /// </summary>
    internal sealed class CadToolContract
    {
        public string ToolName { get; set; }
        public int MinimumSolidWorksYear { get; set; } = 2022;
        public int? MaximumSolidWorksYear { get; set; }
        public List<string> Preconditions { get; set; } = new List<string>();
        public List<CadPostcondition> Postconditions { get; set; } = new List<CadPostcondition>();
        public CadToolRisk Risk { get; set; }
        public string RollbackStrategy { get; set; }
        public List<string> Consumes { get; set; } = new List<string>();
        public List<string> Produces { get; set; } = new List<string>();
        public string IdempotencyPolicy { get; set; }
        public bool SafeForAutomaticRetry { get; set; }

        /// <summary>
        /// A contract counts as complete when it has a tool name, at least one precondition, at
        /// least one postcondition, and non-blank rollback and idempotency policies. Risk, version
        /// limits, consumes, produces and the retry flag are not checked.
        /// </summary>
        public bool IsComplete =>
            !string.IsNullOrWhiteSpace(ToolName) &&
            Preconditions.Count > 0 &&
            Postconditions.Count > 0 &&
            !string.IsNullOrWhiteSpace(RollbackStrategy) &&
            !string.IsNullOrWhiteSpace(IdempotencyPolicy);
    }
}
