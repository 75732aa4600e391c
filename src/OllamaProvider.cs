/*
 * Connects to a local Ollama chat server through its HTTP chat endpoint in three ways. Plain chat
 * is streamed as newline-delimited JSON chunks that are joined into one reply. Structured output
 * is requested without streaming and constrained by a caller's JSON schema. Tool calling is also
 * unstreamed and gets one extra attempt that appends a nudge message. Each chat path builds the
 * request body, then asks the server which models are loaded so it can pin the context window to
 * the resident one, and only then posts. Tool calls that come back are rewritten as one
 * `{"tool","args"}` JSON line per call, and earlier assistant turns in that form are turned back
 * into native tool_calls when the history is resent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    /// <summary>
    /// Ollama local. API nativa: POST /api/chat con {model, messages, stream:true}.
    /// NO lleva API key. Streaming = JSON por linea terminada en {"done":true}.
    /// Modelos: el descubrimiento real se hace en vivo con GET /api/tags (ListModelsAsync).
    /// </summary>
    internal sealed class OllamaProvider : IAIProvider, IToolCallingAIProvider, IStructuredAIProvider, ILightweightConversationAIProvider
    {
        /// <summary>
        /// Fallback limit returned by ResolveRequestTimeout for any operation that is not a
        /// structured plan and for tool decisions on models under 7 billion parameters or with no
        /// size in their name. It is also the number of seconds quoted when the tool-calling path
        /// turns an unexpected cancellation into a TimeoutException.
        /// </summary>
        static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Matches a parameter-size token inside a model name: digits with an optional decimal
        /// part, optional whitespace, then b or B. The token may not follow a letter or digit and
        /// may not be followed by a letter. For "coder:14b", ":" precedes "14" and the text ends
        /// after "b", so size is "14". In "x-1bit" the "b" is followed by "i", so nothing matches.
        /// In "mix-2x7b" the "7" follows the letter "x", so nothing matches either.
        /// </summary>
        static readonly Regex ModelSizePattern = new Regex(
            @"(?<![A-Za-z0-9])(?<size>\d+(?:\.\d+)?)\s*[bB](?![A-Za-z])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Full-length streamed chat capped at 4096 output tokens; apiKey is part of the interface
        /// signature but this provider never reads it.
        /// </summary>
        public Task<string> StreamChatAsync(
            IList<AIChatMessage> messages, string model, string apiKey, string baseUrl,
            Action<string> onDelta, CancellationToken ct)
        {
            return StreamChatCoreAsync(messages, model, apiKey, baseUrl, onDelta, 4096, ct);
        }

        /// <summary>
        /// The same streaming path with a 512-token output cap, for short replies where a long
        /// generation would only cost time.
        /// </summary>
        public Task<string> StreamLightweightChatAsync(
            IList<AIChatMessage> messages, string model, string apiKey, string baseUrl,
            Action<string> onDelta, CancellationToken ct)
        {
            return StreamChatCoreAsync(messages, model, apiKey, baseUrl, onDelta, 512, ct);
        }

        /// <summary>
        /// Streams one chat completion and returns the whole reply. It serializes the messages
        /// without a tools array, pins the context window, and posts with streaming on. It then
        /// reads one JSON object per line, forwarding each non-empty content piece to onDelta as it
        /// arrives while also collecting it. The loop stops at the chunk marked done or at the end
        /// of the stream. A server error line, a non-success status or an empty result all become
        /// InvalidOperationException.
        /// </summary>
        private async Task<string> StreamChatCoreAsync(
            IList<AIChatMessage> messages, string model, string apiKey, string baseUrl,
            Action<string> onDelta, int outputTokenBudget, CancellationToken ct)
        {
            // A blank baseUrl falls back to the provider default; trimming trailing slashes keeps
            // a base that ends in "/" from producing a double slash once "/api/chat" is appended.
            string rootUrl = (string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl).TrimEnd('/');
            string url = rootUrl + "/api/chat";

            JArray arr = new JArray();
            foreach (AIChatMessage m in messages)
            {
                // This request carries no tools array, so tool results cannot use the native
                // "tool" role here. They are sent as user turns instead, and any role that is not
                // system, user or tool becomes assistant. BuildOllamaMessages, used by the other
                // paths, keeps the native tool role.
                string role = m.Role == AIRole.System ? "system" :
                              m.Role == AIRole.User ? "user" : m.Role == AIRole.Tool ? "user" : "assistant";
                // Tool output is labelled with a "[tool:name]" header line so the model can still
                // tell which tool produced it; a missing tool name shows as "?", and a null
                // content concatenates as empty text.
                string content = m.Role == AIRole.Tool
                    ? "[tool:" + (m.ToolName ?? "?") + "]\n" + m.Content
                    : (m.Content ?? "");
                arr.Add(new JObject { ["role"] = role, ["content"] = content });
            }

            // Streaming on and reasoning off. A keep_alive of -1 asks the server to keep the model
            // loaded with no expiry. Temperature 0 makes sampling as repeatable as the server
            // allows. num_predict is floored at 64, so the 4096 and 512 budgets pass through
            // unchanged, while a hypothetical 10 would become 64.
            JObject body = new JObject
            {
                ["model"] = model,
                ["messages"] = arr,
                ["stream"] = true,
                ["think"] = false,
                ["keep_alive"] = LocalModelKeepAlive,
                ["options"] = new JObject { ["temperature"] = 0.0, ["top_p"] = 0.9, ["num_predict"] = Math.Max(64, outputTokenBudget) }
            };
            // Must run after the options object exists, because it writes num_ctx into
            // body["options"]; it costs one extra GET to the running-models endpoint before every
            // chat.
            await ApplyResidentContextAsync(rootUrl, model, body, ct).ConfigureAwait(false);

            // The request message is created once and sent once; this streaming path has no retry
            // loop.
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            // ResponseHeadersRead returns as soon as the headers arrive, so chunks can be read and
            // forwarded while the model is still generating instead of after the whole body is
            // buffered.
            using (HttpResponseMessage resp = await AIHttp.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    string err = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The error body is cut to its first 500 characters so a long server page does
                    // not flood the exception message.
                    throw new InvalidOperationException("HTTP " + (int)resp.StatusCode + ": " + (err.Length > 500 ? err.Substring(0, 500) : err));
                }

                StringBuilder sb = new StringBuilder();
                using (Stream stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    // ReadLineAsync returns null when the server closes the stream, which ends the
                    // loop even if no done chunk was seen; whatever text was gathered up to then
                    // is still returned.
                    while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        // Cancellation is checked once per received line, so a cancelled token
                        // stops the loop at the next chunk boundary.
                        ct.ThrowIfCancellationRequested();
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // Only JsonException is swallowed, so a line that is not valid JSON is
                        // skipped. The InvalidOperationException raised for an "error" field is
                        // not caught here and ends the stream.
                        try
                        {
                            JObject j = JObject.Parse(line);
                            // Ollama pone "error" flotando a nivel raiz cuando un modelo es invalido o falla: no es delta de contenido.
                            string error = j.Value<string>("error");
                            if (!string.IsNullOrWhiteSpace(error))
                                throw new InvalidOperationException("Ollama: " + error);
                            // A chunk with no message object, or with empty content, yields null
                            // or empty here and adds nothing to the reply or to onDelta.
                            string piece = j["message"]?.Value<string>("content");
                            if (!string.IsNullOrEmpty(piece))
                            {
                                sb.Append(piece);
                                if (onDelta != null) onDelta(piece);
                            }
                            // The done flag can arrive on a chunk that also carries the last
                            // content piece, so the content is appended before this check breaks
                            // out of the loop.
                            if (j.Value<bool?>("done") == true) break;
                        }
                        catch (JsonException) { /* línea no-estructural, ignorar */ }
                    }
                }
                // An empty reply is turned into an error, so callers of either streaming method
                // never receive an empty string.
                if (sb.Length == 0)
                    throw new InvalidOperationException(
                        "Ollama devolvio una respuesta vacia. Prueba un modelo instruct/coder mas grande o refresca la lista de modelos.");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Requests one unstreamed reply whose content is forced into the given JSON schema through
        /// the "format" field, and returns the raw content string for the caller to parse. The
        /// reply is sent through the two-attempt sender under the "structured_plan" timeout table.
        /// A server error, an output budget exhausted before the JSON closed, or empty content each
        /// throw InvalidOperationException rather than returning partial JSON.
        /// </summary>
        public async Task<string> GetStructuredResponseAsync(
            IList<AIChatMessage> messages, string model, string apiKey, string baseUrl,
            JObject schema, CancellationToken ct)
        {
            // A null schema is rejected before any network traffic, including the running-models
            // lookup.
            if (schema == null) throw new ArgumentNullException("schema");
            string rootUrl = (string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl).TrimEnd('/');
            string url = rootUrl + "/api/chat";
            // DeepClone keeps the caller's schema object from being attached to this request body.
            // The output budget is chosen from the schema's shape by StructuredOutputTokenBudget.
            JObject body = new JObject
            {
                ["model"] = model,
                ["messages"] = BuildOllamaMessages(messages),
                ["stream"] = false,
                ["think"] = false,
                ["format"] = schema.DeepClone(),
                ["keep_alive"] = LocalModelKeepAlive,
                ["options"] = new JObject
                {
                    ["temperature"] = 0.0,
                    ["top_p"] = 0.9,
                    ["num_predict"] = StructuredOutputTokenBudget(schema)
                }
            };
            // Same context pinning as the streaming path; it has to run before the body is
            // serialized by the sender.
            await ApplyResidentContextAsync(rootUrl, model, body, ct).ConfigureAwait(false);
            // The "structured_plan" operation name selects the longer timeout table in
            // ResolveRequestTimeout, from 3 up to 15 minutes depending on model size.
            string raw = await SendJsonRequestWithRetryAsync(url, body, "structured_plan", ct).ConfigureAwait(false);
            // The sender returns the raw body only for a success status. A body that is not JSON
            // makes JObject.Parse throw its own JsonReaderException.
            JObject response = JObject.Parse(raw);
            string error = response.Value<string>("error");
            if (!string.IsNullOrWhiteSpace(error)) throw new InvalidOperationException("Ollama: " + error);
            // A done_reason of "length" means generation hit num_predict, so the JSON is very
            // likely unclosed. Before throwing, the first and last 1200 characters are logged so
            // the cut-off point can be inspected.
            if (string.Equals(response.Value<string>("done_reason"), "length", StringComparison.OrdinalIgnoreCase))
            {
                string truncatedContent = response["message"]?.Value<string>("content") ?? "";
                CadAgentDiagnostics.Write("ollama.structured_output_truncated", new
                {
                    Model = model,
                    OutputBudget = StructuredOutputTokenBudget(schema),
                    EvalTokens = response.Value<int?>("eval_count"),
                    ContentLength = truncatedContent.Length,
                    ContentHead = truncatedContent.Substring(0, Math.Min(1200, truncatedContent.Length)),
                    ContentTail = truncatedContent.Substring(Math.Max(0, truncatedContent.Length - 1200))
                });
                throw new InvalidOperationException("Ollama agoto el presupuesto de salida antes de cerrar el JSON estructurado. Simplifica el plan o usa un modelo con mejor disciplina de salida.");
            }
            // The content string is returned without checking it against the schema; the caller
            // does any parsing and validation.
            string content = response["message"]?.Value<string>("content");
            if (string.IsNullOrWhiteSpace(content))
                throw new InvalidOperationException("Ollama no devolvio una respuesta estructurada.");
            return content;
        }

        /// <summary>
        /// Output-token budget chosen by the schema's top-level properties. A "steps" property
        /// gives 16384 for multi-step plans, an "intent" property gives 128 for a short
        /// classification, and anything else, including a null schema, gives 4096. The steps check
        /// runs first, so a schema with both properties gets 16384.
        /// </summary>
        internal static int StructuredOutputTokenBudget(JObject schema)
        {
            if (schema?["properties"]?["steps"] != null) return 16384;
            if (schema?["properties"]?["intent"] != null) return 128;
            return 4096;
        }

        /// <summary>
        /// Asks the model for the next tool call, unstreamed, with reasoning enabled. If the answer
        /// does not name one of the offered tools, it sends a second request with reasoning off and
        /// an added user message demanding exactly one native tool call. Each outcome is written to
        /// diagnostics. The accepted text is returned, usually as newline-separated
        /// `{"tool","args"}` lines. onDelta is never called on this path, and a second failure
        /// throws InvalidOperationException.
        /// </summary>
        public async Task<string> StreamChatWithToolsAsync(
            IList<AIChatMessage> messages, string model, string apiKey, string baseUrl,
            IEnumerable<AgentTool> tools, Action<string> onDelta, CancellationToken ct)
        {
            string root = (string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl).TrimEnd('/');
            string url = root + "/api/chat";
            // A null tool sequence becomes an empty list and null entries are dropped, so the
            // later name checks and the diagnostic tool-name arrays can read tool.Name without
            // null checks.
            List<AgentTool> availableTools = (tools ?? Enumerable.Empty<AgentTool>()).Where(t => t != null).ToList();
            // The first attempt allows reasoning ("think" true) and advertises every tool with its
            // JSON parameter schema built by BuildOllamaTools.
            JObject body = new JObject
            {
                ["model"] = model,
                ["messages"] = BuildOllamaMessages(messages),
                ["stream"] = false,
                ["think"] = true,
                ["tools"] = BuildOllamaTools(availableTools),
                ["keep_alive"] = LocalModelKeepAlive,
                ["options"] = new JObject { ["temperature"] = 0.0, ["top_p"] = 0.9, ["num_predict"] = 2048 }
            };
            // Runs once; the retry body below is a deep copy of this body, so it inherits the same
            // num_ctx without a second running-models lookup.
            await ApplyResidentContextAsync(root, model, body, ct).ConfigureAwait(false);

            try
            {
                // Returns normalized tool-call lines if the server produced native tool_calls,
                // otherwise the plain message content, or null when that content is blank.
                string decision = await RequestToolDecisionAsync(url, body, ct).ConfigureAwait(false);
                // Plain text is accepted when it names a known tool in a JSON object or in an
                // XML-style tag. Anything else, including an empty or null decision, goes on to
                // the retry.
                if (IsToolDecisionText(decision, availableTools))
                {
                    CadAgentDiagnostics.Write("provider.tool_decision_accepted", new
                    {
                        Provider = "ollama",
                        Model = model,
                        RetryUsed = false,
                        ContentPreview = DecisionPreview(decision)
                    });
                    return decision;
                }

                CadAgentDiagnostics.Write("provider.tool_decision_retry", new
                {
                    Provider = "ollama",
                    Model = model,
                    FirstResponseMissing = string.IsNullOrWhiteSpace(decision),
                    FirstContentLength = decision?.Length ?? 0,
                    FirstContentPreview = DecisionPreview(decision),
                    Tools = availableTools.Select(tool => tool.Name).ToArray()
                });

                // The copy is taken so that turning reasoning off and appending the nudge message
                // leave the original body untouched. num_predict is set to the same 2048 used on
                // the first attempt.
                JObject emissionBody = (JObject)body.DeepClone();
                emissionBody["think"] = false;
                emissionBody["options"]["num_predict"] = 2048;
                // A second request without reasoning explicitly asks for a native
                // tool call so the executor receives a structured tool_call.
                (emissionBody["messages"] as JArray)?.Add(new JObject
                {
                    ["role"] = "user",
                    ["content"] = "Emite ahora exactamente una llamada nativa a una de las herramientas disponibles para ejecutar el siguiente paso pendiente. No respondas con texto, explicaciones ni JSON manual."
                });
                // Second and last attempt. Its result is judged by the same IsToolDecisionText
                // rule as the first, and there is no third request.
                decision = await RequestToolDecisionAsync(url, emissionBody, ct).ConfigureAwait(false);
                if (IsToolDecisionText(decision, availableTools))
                {
                    CadAgentDiagnostics.Write("provider.tool_decision_accepted", new
                    {
                        Provider = "ollama",
                        Model = model,
                        RetryUsed = true,
                        ContentPreview = DecisionPreview(decision)
                    });
                    return decision;
                }

                // Both attempts failed to name an offered tool. The log records whether the
                // response was missing, its length, a 300-character preview and the offered tool
                // names before the call fails.
                CadAgentDiagnostics.Write("provider.invalid_tool_decision", new
                {
                    Provider = "ollama",
                    Model = model,
                    ResponseMissing = string.IsNullOrWhiteSpace(decision),
                    ContentLength = decision?.Length ?? 0,
                    ContentPreview = DecisionPreview(decision),
                    Tools = availableTools.Select(tool => tool.Name).ToArray()
                });
                throw new InvalidOperationException("Ollama no devolvio una tool_call valida despues del reintento de emision.");
            }
            catch (OperationCanceledException)
            {
                // A cancellation requested by the caller is rethrown as is. Any other
                // OperationCanceledException that reaches here is reported as a TimeoutException
                // instead.
                if (ct.IsCancellationRequested) throw;
                throw new TimeoutException("Ollama no respondio en " + (int)RequestTimeout.TotalSeconds + " segundos.");
            }
        }

        /// <summary>
        /// Posts one tool-decision request and turns the reply into text. Native tool_calls become
        /// one JSON line per call in the form `{"tool":name,"args":{...}}`. Two calls produce
        /// `{"tool":"a","args":{}}` and then, after a newline, `{"tool":"b","args":{"x":1}}`. This
        /// line format is what BuildToolCallsFromAssistantContent parses back into native calls
        /// when the history is resent.
        /// </summary>
        private static async Task<string> RequestToolDecisionAsync(string url, JObject body, CancellationToken ct)
        {
            string raw = await SendJsonRequestWithRetryAsync(url, body, "tool_decision", ct).ConfigureAwait(false);
            JObject root = JObject.Parse(raw);
            string error = root.Value<string>("error");
            if (!string.IsNullOrWhiteSpace(error)) throw new InvalidOperationException("Ollama: " + error);
            JObject message = root["message"] as JObject;
            // A reply without a message object is treated as a protocol error rather than an empty
            // decision.
            if (message == null) throw new InvalidOperationException("Ollama no devolvio message.");
            JArray toolCalls = message["tool_calls"] as JArray;
            if (toolCalls != null && toolCalls.Count > 0)
            {
                StringBuilder result = new StringBuilder();
                foreach (JToken call in toolCalls)
                {
                    JObject function = call["function"] as JObject;
                    string name = function?.Value<string>("name");
                    // Calls without a function name are skipped. If every call is skipped, result
                    // stays empty and the method falls back to the plain content below.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    JObject normalized = new JObject
                    {
                        ["tool"] = name,
                        ["args"] = NormalizeToolArguments(function["arguments"])
                    };
                    // The newline goes between calls, so a single call produces exactly one line
                    // with no trailing newline.
                    if (result.Length > 0) result.AppendLine();
                    result.Append(JsonConvert.SerializeObject(normalized));
                }
                if (result.Length > 0) return result.ToString();
            }
            string content = message.Value<string>("content") ?? "";
            // Blank content maps to null, which IsToolDecisionText rejects; that rejection
            // triggers the retry or the final error.
            return string.IsNullOrWhiteSpace(content) ? null : content;
        }

        /// <summary>
        /// Sets options.num_ctx to the context length the server reports for the already-loaded
        /// model, or leaves it unset. A body without an options object is left unchanged. The
        /// running-models lookup is best effort: a slow or failing server only means no num_ctx is
        /// sent.
        /// </summary>
        private static async Task ApplyResidentContextAsync(string rootUrl, string model, JObject body, CancellationToken ct)
        {
            JObject options = body?["options"] as JObject;
            if (options == null) return;

            // Reuse the model's resident context window when the server reports it.
            options.Remove("num_ctx");
            // Any num_ctx left from an earlier call on a reused body is removed just above, so
            // when the model is not loaded no stale value is sent.
            JObject runningModels = await TryGetRunningModelsAsync(rootUrl, ct).ConfigureAwait(false);
            int residentContext = ResolveResidentContextWindow(runningModels, model);
            // Zero means the model is not running, the server reported no usable length, or the
            // lookup failed; the server then applies its own context setting.
            if (residentContext > 0) options["num_ctx"] = residentContext;
        }

        /// <summary>
        /// Fetches the list of running models with a 2-second limit linked to the caller's token.
        /// Only a caller cancellation escapes. A timeout, a non-success status, an empty body, a
        /// parse failure or any other exception all produce null, which
        /// ResolveResidentContextWindow treats as "no information".
        /// </summary>
        private static async Task<JObject> TryGetRunningModelsAsync(string rootUrl, CancellationToken ct)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, (rootUrl ?? "").TrimEnd('/') + "/api/ps"))
                using (CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The short limit keeps a stalled server from delaying the chat request that
                    // is waiting on this lookup.
                    timeoutCts.CancelAfter(TimeSpan.FromSeconds(2));
                    using (HttpResponseMessage response = await AIHttp.Client.SendAsync(request, timeoutCts.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode) return null;
                        string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return string.IsNullOrWhiteSpace(json) ? null : JObject.Parse(json);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // When the caller's token is not cancelled, the cancellation came from the
                // 2-second limit, so the lookup gives up quietly with null.
                if (ct.IsCancellationRequested) throw;
                return null;
            }
            catch
            {
                // Connection errors and malformed JSON end here, so the chat request still goes
                // out, just without num_ctx.
                return null;
            }
        }

        /// <summary>
        /// Returns the context_length of the first running model whose name matches the requested
        /// one, or 0. Name matching ignores case, surrounding whitespace and a ":latest" suffix. If
        /// the list holds "mymodel:latest" with context_length 8192 and the request is for
        /// "mymodel", the result is 8192. A missing list or a blank model name gives 0.
        /// </summary>
        internal static int ResolveResidentContextWindow(JObject runningModels, string requestedModel)
        {
            JArray models = runningModels?["models"] as JArray;
            if (models == null || string.IsNullOrWhiteSpace(requestedModel)) return 0;
            foreach (JToken item in models)
            {
                // The "name" field is preferred, then "model". An entry with neither becomes ""
                // and matches no non-blank request.
                string name = item.Value<string>("name") ?? item.Value<string>("model") ?? "";
                if (!OllamaModelNamesMatch(name, requestedModel)) continue;
                int context = item.Value<int?>("context_length") ?? 0;
                // The first matching entry decides, even when its context is missing or
                // non-positive; later entries with the same name are not consulted.
                return context > 0 ? context : 0;
            }
            return 0;
        }

        /// <summary>
        /// Compares two model names case-insensitively after trimming, first as they are and then
        /// with a trailing ":latest" removed from either side. "MyModel:LATEST" matches "mymodel",
        /// but "mymodel:7b" does not match "mymodel", because only the ":latest" tag is treated as
        /// implicit.
        /// </summary>
        private static bool OllamaModelNamesMatch(string left, string right)
        {
            string a = (left ?? "").Trim();
            string b = (right ?? "").Trim();
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            if (a.EndsWith(":latest", StringComparison.OrdinalIgnoreCase)) a = a.Substring(0, a.Length - ":latest".Length);
            if (b.EndsWith(":latest", StringComparison.OrdinalIgnoreCase)) b = b.Substring(0, b.Length - ":latest".Length);
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Posts a JSON body and returns the raw success body, with at most two attempts. A
        /// transient status (408, 429 or 5xx) or a transport exception on the first attempt is
        /// logged and retried after 450 ms. A per-attempt timeout is never retried and becomes a
        /// TimeoutException right away. A non-transient status, or any failure on the second
        /// attempt, is thrown to the caller.
        /// </summary>
        private static async Task<string> SendJsonRequestWithRetryAsync(
            string url, JObject body, string operation, CancellationToken ct)
        {
            // The timeout is computed once from the model's parsed size and the operation name,
            // and applies to each attempt separately.
            TimeSpan requestTimeout = ResolveRequestTimeout(body, operation);
            CadAgentDiagnostics.Write("provider.request_policy", new
            {
                Provider = "ollama",
                Operation = operation,
                Model = body?.Value<string>("model") ?? "",
                TimeoutSeconds = (int)requestTimeout.TotalSeconds,
                ModelParameterBillions = ResolveModelParameterBillions(body?.Value<string>("model"))
            });
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                // A new request message is built for each attempt because an HttpRequestMessage
                // cannot be sent twice; the body is serialized again for the same reason.
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url))
                using (CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    // The linked source cancels on either the per-attempt limit or the caller's
                    // token; the catch below tells the two apart.
                    timeoutCts.CancelAfter(requestTimeout);
                    try
                    {
                        using (HttpResponseMessage resp = await AIHttp.Client.SendAsync(req, timeoutCts.Token).ConfigureAwait(false))
                        {
                            string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // The body is read before the status check so a failed response's text
                            // can be included in the exception.
                            if (resp.IsSuccessStatusCode) return raw;
                            // Only a first-attempt transient status is logged and falls through to
                            // the delay. The exception on the other branch is not a type
                            // IsTransientTransportFailure accepts, so it leaves the loop instead
                            // of being caught as a retry.
                            if (attempt < 2 && IsTransientStatusCode((int)resp.StatusCode))
                                WriteTransportRetry(operation, attempt, "HTTP " + (int)resp.StatusCode);
                            else throw new InvalidOperationException("HTTP " + (int)resp.StatusCode + ": " + (raw.Length > 500 ? raw.Substring(0, 500) : raw));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // The caller's cancellation propagates unchanged; otherwise the
                        // per-attempt limit fired, and that is reported as a timeout without a
                        // retry.
                        if (ct.IsCancellationRequested) throw;
                        throw new TimeoutException("Ollama no respondio en " + (int)requestTimeout.TotalSeconds + " segundos durante " + operation + ".");
                    }
                    catch (Exception ex) when (attempt < 2 && IsTransientTransportFailure(ex))
                    {
                        // The exception filter above limits this retry to the first attempt and to
                        // transport-level failures; matching failures on the second attempt
                        // propagate to the caller.
                        WriteTransportRetry(operation, attempt, ex.Message);
                    }
                }
                // The pause between attempts honours the caller's token, so cancelling during the
                // delay throws immediately.
                await Task.Delay(TimeSpan.FromMilliseconds(450), ct).ConfigureAwait(false);
            }

            throw new InvalidOperationException("Ollama no pudo completar " + operation + ".");
        }

        /// <summary>
        /// Picks a per-attempt limit from the operation and the parameter count parsed from the
        /// model name. For "structured_plan" it ranges from 3 to 15 minutes. For "tool_decision" it
        /// ranges from 3 to 6 minutes for models of 7B or more. Anything else uses the 90-second
        /// default. "mymodel:14b" gets 7 minutes for a plan and 4 for a tool decision. "mymodel:3b"
        /// gets 3 minutes for a plan and 90 seconds for a tool decision.
        /// </summary>
        internal static TimeSpan ResolveRequestTimeout(JObject body, string operation)
        {
            // A name with no recognizable size yields 0, which lands in the smallest tier of each
            // table.
            double billions = ResolveModelParameterBillions(body?.Value<string>("model"));
            if (string.Equals(operation, "structured_plan", StringComparison.OrdinalIgnoreCase))
            {
                if (billions >= 30) return TimeSpan.FromMinutes(15);
                if (billions >= 20) return TimeSpan.FromMinutes(10);
                if (billions >= 13) return TimeSpan.FromMinutes(7);
                if (billions >= 7) return TimeSpan.FromMinutes(5);
                return TimeSpan.FromMinutes(3);
            }

            // Native tool calling gets a shorter limit than planning, still scaled
            // by model size so large local models have time to respond.
            if (string.Equals(operation, "tool_decision", StringComparison.OrdinalIgnoreCase))
            {
                if (billions >= 30) return TimeSpan.FromMinutes(6);
                if (billions >= 20) return TimeSpan.FromMinutes(5);
                if (billions >= 13) return TimeSpan.FromMinutes(4);
                // Tool decisions below 7 billion parameters fall through to the shared 90-second
                // default.
                if (billions >= 7) return TimeSpan.FromMinutes(3);
            }
            return RequestTimeout;
        }

        /// <summary>
        /// Returns the parameter count in billions parsed from the model name, or 0. When several
        /// size tokens appear, the last one that parses wins: "model-1.5b-v2:32b" matches "1.5" and
        /// "32" and returns 32. Parsing uses the invariant culture with a decimal point, so "1.5"
        /// reads as 1.5 whatever the machine's locale.
        /// </summary>
        internal static double ResolveModelParameterBillions(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return 0;
            MatchCollection matches = ModelSizePattern.Matches(model);
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                double value;
                if (double.TryParse(matches[i].Groups["size"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
                    return value;
            }
            return 0;
        }

        /// <summary>
        /// Walks the exception and its InnerException chain and reports true if any level is an
        /// HTTP, I/O, web or socket exception. An InvalidOperationException wrapping a
        /// SocketException therefore counts as transient, while a plain InvalidOperationException
        /// does not.
        /// </summary>
        internal static bool IsTransientTransportFailure(Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current is HttpRequestException || current is IOException || current is System.Net.WebException || current is System.Net.Sockets.SocketException)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 408 (request timeout), 429 (too many requests) and every 5xx count as worth one retry;
        /// 4xx client errors such as 400 or 404 fail at once.
        /// </summary>
        internal static bool IsTransientStatusCode(int statusCode)
        {
            return statusCode == 408 || statusCode == 429 || statusCode >= 500;
        }

        /// <summary>
        /// Logs one retry decision with the operation name, the attempt that failed (always 1 under
        /// the two-attempt loop) and a short failure description.
        /// </summary>
        private static void WriteTransportRetry(string operation, int attempt, string failure)
        {
            CadAgentDiagnostics.Write("provider.transport_retry", new
            {
                Provider = "ollama",
                Operation = operation,
                Attempt = attempt,
                Failure = failure
            });
        }

        /// <summary>
        /// Accepts only text that names one of the known tools, either as a JSON object
        /// or as an XML-style tag; ordinary JSON examples remain ordinary answers.
        /// </summary>
        internal static bool IsToolDecisionText(string text, IEnumerable<AgentTool> tools)
        {
            // Whitespace or null text is never a tool decision.
            if (string.IsNullOrWhiteSpace(text)) return false;
            string structuredToolName;
            // The first JSON object that names a tool with usable arguments decides alone: the
            // text counts only if that name is in the offered tools, and the tag search is
            // skipped. For `{"tool":"open_file","args":{}}` the result is true when open_file is
            // offered, and false otherwise even if "<open_file>" also appears in the text.
            if (TryGetStructuredToolName(text, out structuredToolName))
                return (tools ?? Enumerable.Empty<AgentTool>()).Any(tool =>
                    tool != null && string.Equals(tool.Name, structuredToolName, StringComparison.OrdinalIgnoreCase));
            // Accept an explicit XML/Hermes-style call even when its arguments live
            // inside child elements rather than a child JSON object, for example:
            // <apply_sheet_metal_cut><parameters>{...}</parameters></apply_sheet_metal_cut>
            foreach (AgentTool tool in tools ?? Enumerable.Empty<AgentTool>())
            {
                if (tool == null || string.IsNullOrWhiteSpace(tool.Name)) continue;
                // The tag must appear with its angle brackets, compared case-insensitively; a bare
                // mention of the tool name in prose does not count.
                if (text.IndexOf("<" + tool.Name + ">", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Scans the text for top-level JSON objects and returns the name from the first one that
        /// carries a tool name and acceptable arguments. The name is looked up under "tool",
        /// "action", "name", a string-valued "function", and "tool_call", in that order. Arguments
        /// under "args", "arguments" or "parameters" must be absent, null or an object.
        /// `{"tool":"x","args":"a=1"}` is skipped and the scan goes on to the next object.
        /// </summary>
        internal static bool TryGetStructuredToolName(string text, out string toolName)
        {
            toolName = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            foreach (string jsonText in EnumerateJsonObjects(text))
            {
                JObject node;
                // Brace-balanced text that is still not valid JSON, such as `{a:}`, is skipped
                // rather than ending the scan.
                try { node = JObject.Parse(jsonText); }
                catch (JsonException) { continue; }

                // The cast to JValue means a nested "function" object, as in native tool-call
                // shapes, yields null here and the lookup falls through to "tool_call".
                toolName = node.Value<string>("tool")
                           ?? node.Value<string>("action")
                           ?? node.Value<string>("name")
                           ?? (node["function"] as JValue)?.Value<string>()
                           ?? node.Value<string>("tool_call");
                if (string.IsNullOrWhiteSpace(toolName)) continue;

                JToken args = node["args"] ?? node["arguments"] ?? node["parameters"];
                if (args == null || args.Type == JTokenType.Object || args.Type == JTokenType.Null)
                    return true;
                // The name is cleared before moving on so the out parameter is null whenever the
                // method returns false.
                toolName = null;
            }
            return false;
        }

        /// <summary>
        /// Lazily yields each top-level brace-balanced substring of the text. Braces inside
        /// double-quoted strings, including escaped quotes, are ignored. For `see {"a":"}"} and
        /// {"b":{"c":1}}` it yields `{"a":"}"}` and then `{"b":{"c":1}}`. An opening brace that is
        /// never closed yields nothing. Quote tracking also applies to quotes in prose outside any
        /// object.
        /// </summary>
        private static IEnumerable<string> EnumerateJsonObjects(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            int start = -1;
            int depth = 0;
            bool insideString = false;
            bool escaped = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (insideString)
                {
                    // A backslash inside a string escapes the next character, so `\"` does not end
                    // the string and `\\` is consumed as one escaped pair.
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') insideString = false;
                    continue;
                }
                if (c == '"') { insideString = true; continue; }
                // The start index is recorded only at depth 0, so nested objects are returned as
                // part of their outer object, never on their own.
                if (c == '{') { if (depth == 0) start = i; depth++; continue; }
                // A closing brace at depth 0 has no matching opener and is ignored, so depth never
                // goes negative.
                if (c != '}' || depth <= 0) continue;
                depth--;
                if (depth == 0 && start >= 0)
                {
                    yield return text.Substring(start, i - start + 1);
                    start = -1;
                }
            }
        }

        /// <summary>
        /// Builds a one-line diagnostic preview: line breaks become spaces, the text is trimmed and
        /// then cut to 300 characters; blank or null input gives "".
        /// </summary>
        private static string DecisionPreview(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
            return normalized.Length <= 300 ? normalized : normalized.Substring(0, 300);
        }

        /// <summary>
        /// Converts chat history to the server's native message list for the unstreamed paths. Tool
        /// results keep the "tool" role and carry tool_name, with "unknown_tool" when it is
        /// missing. Assistant turns that contain one-per-line tool JSON are resent as native
        /// tool_calls with empty content, so any other text in those turns is dropped. messageIndex
        /// is 1-based and only feeds the generated call ids.
        /// </summary>
        private static JArray BuildOllamaMessages(IList<AIChatMessage> messages)
        {
            JArray arr = new JArray();
            int messageIndex = 0;
            foreach (AIChatMessage m in messages)
            {
                messageIndex++;
                if (m.Role == AIRole.Tool)
                {
                    arr.Add(new JObject
                    {
                        ["role"] = "tool",
                        ["content"] = (m.Content ?? ""),
                        ["tool_name"] = (m.ToolName ?? "unknown_tool")
                    });
                    continue;
                }

                // Preserve the assistant's earlier intended tool invocation as native
                // tool_calls.
                if (m.Role == AIRole.Assistant)
                {
                    // Turns an earlier assistant answer such as
                    // `{"tool":"create_fillet","args":{"radius":0.002}}` back into a structured
                    // call, so the model sees its own previous step in the same shape it is asked
                    // to produce.
                    JArray calls = BuildToolCallsFromAssistantContent(m.Content, messageIndex);
                    if (calls.Count > 0)
                    {
                        arr.Add(new JObject
                        {
                            ["role"] = "assistant",
                            ["content"] = "",
                            ["tool_calls"] = calls
                        });
                        continue;
                    }
                }

                // Any role other than system or user reaches this point as assistant, including
                // assistant turns without parseable tool lines.
                string role = m.Role == AIRole.System ? "system" :
                              m.Role == AIRole.User ? "user" : "assistant";
                arr.Add(new JObject
                {
                    ["role"] = role,
                    ["content"] = (m.Content ?? "")
                });
            }
            return arr;
        }

        /// <summary>
        /// Parses each non-empty line of an assistant message on its own as a JSON object and keeps
        /// those that name a tool under "tool", "name" or a string "function". Arguments come from
        /// an "args" or "arguments" object, otherwise {}. Pretty-printed JSON spread over several
        /// lines does not parse line by line and is ignored. Message 3 with two call lines yields
        /// ids "call_history_3_0" and "call_history_3_1".
        /// </summary>
        private static JArray BuildToolCallsFromAssistantContent(string content, int messageIndex)
        {
            JArray calls = new JArray();
            if (string.IsNullOrWhiteSpace(content)) return calls;

            string[] lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            int callIndex = 0;
            foreach (string line in lines)
            {
                JObject node;
                // Every parse failure is swallowed, so ordinary prose lines are simply skipped.
                try { node = JObject.Parse(line.Trim()); }
                catch { continue; }

                // Unlike TryGetStructuredToolName, the "action" and "tool_call" keys are not read
                // here.
                string toolName = node.Value<string>("tool") ?? node.Value<string>("name") ?? (node["function"] as JValue)?.Value<string>();
                if (string.IsNullOrWhiteSpace(toolName)) continue;
                JObject args = node["args"] as JObject ?? node["arguments"] as JObject ?? new JObject();

                calls.Add(new JObject
                {
                    ["id"] = "call_history_" + messageIndex + "_" + callIndex++,
                    ["type"] = "function",
                    ["function"] = new JObject
                    {
                        ["name"] = toolName,
                        ["arguments"] = args
                    }
                });
            }
            return calls;
        }

        /// <summary>
        /// Builds the tools array of function definitions. Tools with a null or blank name are
        /// skipped. The free-text ArgsSchemaHint is appended to the description after " Args: ", so
        /// a model that ignores the schema can still read the expected arguments.
        /// </summary>
        private static JArray BuildOllamaTools(IEnumerable<AgentTool> tools)
        {
            JArray arr = new JArray();
            if (tools == null) return arr;
            foreach (AgentTool tool in tools)
            {
                if (tool == null || string.IsNullOrWhiteSpace(tool.Name)) continue;
                string description = tool.Description ?? "";
                if (!string.IsNullOrWhiteSpace(tool.ArgsSchemaHint))
                    description += " Args: " + tool.ArgsSchemaHint;

                arr.Add(new JObject
                {
                    ["type"] = "function",
                    ["function"] = new JObject
                    {
                        ["name"] = tool.Name,
                        ["description"] = description,
                        ["parameters"] = BuildToolParameters(tool)
                    }
                });
            }
            return arr;
        }

        /// <summary>
        /// Builds the JSON schema advertised for one tool's parameters. The tool name is trimmed
        /// and lowercased, so "Create_Fillet" selects the create_fillet case. A name with no case
        /// gives an empty properties object, additionalProperties true and no required list, so the
        /// model may send any arguments. Only sw_api_catalog and sw_api_invoke close the schema to
        /// undeclared properties. Bounds, enums and descriptions are advertised to the model; this
        /// method does not enforce them.
        /// </summary>
        internal static JObject BuildToolParameters(AgentTool tool)
        {
            JObject props = new JObject();
            JArray required = new JArray();
            string name = (tool.Name ?? "").Trim().ToLowerInvariant();
            bool additionalProperties = true;
            // Helper used by every case: stores the property schema under its name and, when
            // isRequired is true, appends the name to the required list.
            Action<string, JObject, bool> add = delegate(string propName, JObject propSchema, bool isRequired)
            {
                props[propName] = propSchema;
                if (isRequired) required.Add(propName);
            };

            switch (name)
            {
                // Enumerated unit codes keep the model to a fixed vocabulary; the description
                // tells it that only display units change, not stored geometry.
                case "set_document_units":
                    add("length", new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("mm", "cm", "m", "in", "ft", "ft-in", "um", "nm", "mil"),
                        ["description"] = "Unidad lineal de presentacion del documento. No cambia la geometria interna en metros."
                    }, true);
                    break;
                // Paper size is optional, so the tool can create a drawing when the user named no
                // sheet size.
                case "create_new_drawing":
                    add("paper", new JObject { ["type"] = "string", ["enum"] = new JArray("A4", "A3", "A2", "A1", "A0"), ["description"] = "Tamano de hoja solicitado por el usuario, si lo indico." }, false);
                    break;
                // Both names share one schema: a single required path string.
                case "open_file":
                case "save_as":
                    add("path", new JObject { ["type"] = "string", ["description"] = "Ruta absoluta del archivo SolidWorks." }, true);
                    break;
                case "activate_document_by_name":
                    add("componentName", new JObject { ["type"] = "string", ["description"] = "Titulo o nombre del documento abierto que se debe activar." }, true);
                    break;
                case "activate_part_edit_in_assembly":
                    add("componentName", new JObject { ["type"] = "string", ["description"] = "Nombre exacto del componente del ensamblaje a editar." }, true);
                    break;
                // Edge selection mixes an exact index with geometric criteria. The descriptions,
                // not the schema, tell the model not to combine index with criteria and to use
                // axis and side only with strategy=extreme. Every property is optional, so no
                // required list is emitted for this tool.
                case "select_part_edge":
                    add("index", new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "Indice exacto devuelto por inspect_part_edges. Si se usa, no combines criterios geometricos." }, false);
                    add("body_index", new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "Indice del cuerpo propietario devuelto por inspect_part_bodies. Omitelo para buscar en todos los cuerpos." }, false);
                    add("body_kind", new JObject { ["type"] = "string", ["enum"] = new JArray("solid", "surface", "any") }, false);
                    add("kind", new JObject { ["type"] = "string", ["enum"] = new JArray("line", "circle", "ellipse", "spline", "any") }, false);
                    add("strategy", new JObject { ["type"] = "string", ["enum"] = new JArray("longest", "shortest", "extreme", "nearest_length", "nearest_radius") }, false);
                    add("axis", new JObject { ["type"] = "string", ["enum"] = new JArray("x", "y", "z"), ["description"] = "Solo con strategy=extreme." }, false);
                    add("side", new JObject { ["type"] = "string", ["enum"] = new JArray("max", "min"), ["description"] = "Solo con strategy=extreme." }, false);
                    add("target_length", NumberSchema("Longitud objetivo en metros. Es el criterio principal con strategy=nearest_length y un desempate verificable entre aristas geometricamente coincidentes con strategy=extreme."), false);
                    add("target_radius", NumberSchema("Radio objetivo en metros. Es el criterio principal con strategy=nearest_radius y un desempate verificable entre aristas geometricamente coincidentes con strategy=extreme."), false);
                    // Between 1 and 128 matches can be requested; the bounds are advertised as
                    // JSON Schema minimum and maximum.
                    add("count", new JObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 128, ["description"] = "Numero de coincidencias distintas que se seleccionaran, ordenadas por strategy." }, false);
                    add("append", BoolSchema("Conserva la seleccion anterior y agrega estas aristas."), false);
                    break;
                // Same pattern as edge selection, with face kinds and size-based strategies; there
                // is no nearest-value strategy and no count for faces.
                case "select_part_face":
                    add("index", new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "Indice exacto devuelto por inspect_part_faces." }, false);
                    add("body_index", new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "Limita los criterios geometricos al cuerpo indicado." }, false);
                    add("body_kind", new JObject { ["type"] = "string", ["enum"] = new JArray("solid", "surface", "any") }, false);
                    add("kind", new JObject { ["type"] = "string", ["enum"] = new JArray("planar", "cylindrical", "conical", "spherical", "any") }, false);
                    add("strategy", new JObject { ["type"] = "string", ["enum"] = new JArray("largest", "smallest", "extreme") }, false);
                    add("axis", new JObject { ["type"] = "string", ["enum"] = new JArray("x", "y", "z"), ["description"] = "Solo con strategy=extreme." }, false);
                    add("side", new JObject { ["type"] = "string", ["enum"] = new JArray("max", "min"), ["description"] = "Solo con strategy=extreme." }, false);
                    add("append", BoolSchema("Conserva la seleccion anterior."), false);
                    break;
                // Both inspection tools take only an optional body filter; omitting it inspects
                // every body.
                case "inspect_part_faces":
                case "inspect_part_edges":
                    add("body_index", new JObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "Filtra la inspeccion por el indice de cuerpo. Omitelo para inspeccionar todos." }, false);
                    break;
                case "select_face_outer_edge_loop":
                    add("append", BoolSchema("Agrega el contorno a la seleccion existente; false sustituye la cara por sus aristas."), false);
                    break;
                // boundary is limited to "outer" or "inner"; minimum_length is optional because
                // the tool can derive it from the thickness.
                case "select_sheet_metal_rim_edges":
                    add("boundary", new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("outer", "inner"),
                        ["description"] = "Borde del espesor que debe conservarse para formar la pestana del rim."
                    }, false);
                    add("append", BoolSchema("Agrega las aristas a la seleccion existente; false sustituye la cara por el rim resuelto."), false);
                    add("minimum_length", NumberSchema("Longitud minima opcional de las aristas aptas, en metros. Normalmente se omite para derivarla del espesor."), false);
                    break;
                // Reference, offset and name are required, so later steps can find the new plane
                // by the stable name given here.
                case "create_offset_reference_plane":
                    add("reference", PlaneSchema(), true);
                    add("offset", NumberSchema("Offset firmado en metros."), true);
                    add("flip", BoolSchema("Invierte el sentido del offset."), false);
                    add("name", new JObject { ["type"] = "string", ["minLength"] = 1, ["description"] = "Nombre estable y unico que usaran las operaciones posteriores." }, true);
                    break;
                // Dimensions are in metres like the other geometric tools here; plane is optional
                // and uses the shared plane-name schema.
                case "sketch_rectangle":
                    add("plane", PlaneSchema(), false);
                    add("width", NumberSchema("Ancho en metros."), true);
                    add("height", NumberSchema("Alto en metros."), true);
                    add("centered", BoolSchema("True para centrar en el origen."), false);
                    break;
                case "sketch_circle":
                    add("plane", PlaneSchema(), false);
                    add("radius", NumberSchema("Radio en metros."), true);
                    add("cx", NumberSchema("Centro X en metros."), false);
                    add("cy", NumberSchema("Centro Y en metros."), false);
                    break;
                // This tool's plane property is named "planeName" rather than "plane", though it
                // uses the same plane schema.
                case "create_new_sketch":
                    add("planeName", PlaneSchema(), false);
                    add("name", new JObject { ["type"] = "string", ["description"] = "Nombre estable opcional para el croquis." }, false);
                    break;
                case "edit_existing_sketch":
                    add("sketchName", new JObject { ["type"] = "string", ["description"] = "Nombre exacto del croquis que se debe editar." }, true);
                    break;
                // Z coordinates are optional throughout the sketch-entity tools, while X and Y are
                // required.
                case "create_sketch_line":
                    add("startX", NumberSchema("X inicial en metros."), true);
                    add("startY", NumberSchema("Y inicial en metros."), true);
                    add("startZ", NumberSchema("Z inicial en metros."), false);
                    add("endX", NumberSchema("X final en metros."), true);
                    add("endY", NumberSchema("Y final en metros."), true);
                    add("endZ", NumberSchema("Z final en metros."), false);
                    break;
                // The circle is defined by a centre and a point on the circumference; radius is
                // optional when that point is given.
                case "create_sketch_circle":
                    add("centerX", NumberSchema("Centro X en metros."), true);
                    add("centerY", NumberSchema("Centro Y en metros."), true);
                    add("centerZ", NumberSchema("Centro Z en metros."), false);
                    add("pointX", NumberSchema("Punto en circunferencia X en metros."), true);
                    add("pointY", NumberSchema("Punto en circunferencia Y en metros."), true);
                    add("pointZ", NumberSchema("Punto en circunferencia Z en metros."), false);
                    add("radius", NumberSchema("Radio en metros, opcional si se da pointX/pointY."), false);
                    break;
                case "create_sketch_rectangle":
                    add("corner1X", NumberSchema("Primera esquina X en metros."), true);
                    add("corner1Y", NumberSchema("Primera esquina Y en metros."), true);
                    add("corner1Z", NumberSchema("Primera esquina Z en metros."), false);
                    add("corner2X", NumberSchema("Esquina opuesta X en metros."), true);
                    add("corner2Y", NumberSchema("Esquina opuesta Y en metros."), true);
                    add("corner2Z", NumberSchema("Esquina opuesta Z en metros."), false);
                    break;
                case "create_sketch_slot":
                    add("startX", NumberSchema("Centro inicial X de la ranura, en metros."), true);
                    add("startY", NumberSchema("Centro inicial Y de la ranura, en metros."), true);
                    add("endX", NumberSchema("Centro final X de la ranura, en metros."), true);
                    add("endY", NumberSchema("Centro final Y de la ranura, en metros."), true);
                    add("width", NumberSchema("Ancho total de la ranura oblonga, en metros."), true);
                    break;
                // inner_diameter is required even for a solid disc, so the model has to state 0
                // explicitly instead of leaving it out.
                case "create_annular_disc":
                    add("outer_diameter", NumberSchema("Diametro exterior del disco en metros."), true);
                    add("inner_diameter", NumberSchema("Diametro del hueco central en metros; usa 0 explicitamente para un disco macizo."), true);
                    add("thickness", NumberSchema("Espesor del disco en metros."), true);
                    add("plane", PlaneSchema(), false);
                    break;
                // count is advertised between 2 and 64; the geometric sizes are optional and the
                // description says the tool derives them from the available band.
                case "cut_radial_slot_pattern":
                    add("count", new JObject { ["type"] = "integer", ["minimum"] = 2, ["maximum"] = 64, ["description"] = "Cantidad de ranuras distribuidas uniformemente." }, true);
                    add("center_radius", NumberSchema("Radio del centro de cada ranura en metros. Puede omitirse para centrarla automaticamente en la banda disponible."), false);
                    add("slot_length", NumberSchema("Longitud radial total de cada ranura en metros. Puede omitirse para usar una proporcion valida de la banda."), false);
                    add("slot_width", NumberSchema("Ancho tangencial de cada ranura en metros. Puede omitirse para usar una proporcion valida."), false);
                    add("angular_offset_degrees", NumberSchema("Giro inicial del patron en grados."), false);
                    add("outer_diameter", NumberSchema("Diametro exterior en metros, solo si el disco no fue creado con create_annular_disc."), false);
                    add("inner_diameter", NumberSchema("Diametro interior en metros, solo si el disco no fue creado con create_annular_disc."), false);
                    add("plane", PlaneSchema(), false);
                    break;
                // Unlike the radial slot pattern, the bolt-circle and hole diameters are both
                // required.
                case "cut_circular_hole_pattern":
                    add("count", new JObject { ["type"] = "integer", ["minimum"] = 2, ["maximum"] = 64, ["description"] = "Cantidad de agujeros distribuidos uniformemente." }, true);
                    add("bolt_circle_diameter", NumberSchema("Diametro del circulo de centros en metros."), true);
                    add("hole_diameter", NumberSchema("Diametro de cada agujero en metros."), true);
                    add("angular_offset_degrees", NumberSchema("Giro inicial del patron en grados."), false);
                    add("plane", PlaneSchema(), false);
                    break;
                // Arc direction is an integer whose allowed values, 1 or -1, appear only in the
                // description, not as an enum.
                case "create_sketch_arc":
                    add("centerX", NumberSchema("Centro X en metros."), true);
                    add("centerY", NumberSchema("Centro Y en metros."), true);
                    add("centerZ", NumberSchema("Centro Z en metros."), false);
                    add("startX", NumberSchema("Inicio X en metros."), true);
                    add("startY", NumberSchema("Inicio Y en metros."), true);
                    add("startZ", NumberSchema("Inicio Z en metros."), false);
                    add("endX", NumberSchema("Fin X en metros."), true);
                    add("endY", NumberSchema("Fin Y en metros."), true);
                    add("endZ", NumberSchema("Fin Z en metros."), false);
                    add("direction", new JObject { ["type"] = "integer", ["description"] = "1 o -1." }, false);
                    break;
                case "create_sketch_point":
                    add("x", NumberSchema("X en metros."), true);
                    add("y", NumberSchema("Y en metros."), true);
                    add("z", NumberSchema("Z en metros."), false);
                    break;
                // Spline points travel as one string of "x,y,z" triples separated by semicolons,
                // not as a JSON array.
                case "create_sketch_spline":
                    add("pointCoordinates", new JObject { ["type"] = "string", ["description"] = "Lista de puntos x,y,z en metros, por ejemplo: 0,0,0; 0.01,0.005,0; 0.02,0,0." }, true);
                    add("simulateNaturalEnds", BoolSchema("Extremos suaves si la API lo soporta."), false);
                    break;
                // Only length is required; size or diameter identifies the screw, and the
                // descriptions give the defaults the tool applies, such as hex_head when no head
                // is named.
                case "create_metric_screw":
                    add("size", new JObject { ["type"] = "string", ["description"] = "Tamano metrico nominal pedido por el usuario, por ejemplo M3, M6, M12, etc." }, false);
                    add("diameter", NumberSchema("Diametro nominal en metros. Opcional si size esta definido."), false);
                    add("length", NumberSchema("Longitud bajo cabeza en metros. En un formato M<size>x<L>, usa L convertido a metros."), true);
                    add("head_style", new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("flat_socket", "socket_cap", "hex_head", "pan_head"),
                        ["description"] = "Tipo de cabeza: flat_socket/plana bicelada avellanada con Allen, socket_cap/Allen cilindrica, hex_head/hexagonal, pan_head/redonda. Si el usuario no especifica cabeza, usa hex_head."
                    }, false);
                    add("head_diameter", NumberSchema("Diametro de cabeza o ancho entre caras si es hexagonal, en metros."), false);
                    add("head_height", NumberSchema("Altura de cabeza en metros."), false);
                    add("thread_length", NumberSchema("Longitud roscada nominal en metros, medida desde la punta. Si se omite, el tornillo generico usa toda la cana util hasta el chaflan de punta."), false);
                    add("fully_threaded", BoolSchema("True cuando el usuario pida expresamente rosca completa; para un tornillo generico la herramienta ya usa toda la cana util por defecto."), false);
                    add("standard_partial_thread", BoolSchema("True solo si el usuario pide un perno, rosca parcial o longitud roscada normalizada. Deja una zona lisa bajo la cabeza calculada por proporcion metrica."), false);
                    // The description shows the metre conversion to use: a 0.5 mm pitch is sent as
                    // 0.0005.
                    add("pitch", NumberSchema("Paso de rosca en metros. Es obligatorio cuando el usuario indique un paso; por ejemplo paso 0.5 mm = 0.0005."), false);
                    add("thread_type", new JObject { ["type"] = "string", ["enum"] = new JArray("coarse", "fine"), ["description"] = "Tipo de rosca metrica si el usuario dice gruesa/normal o fina." }, false);
                    add("right_handed", BoolSchema("True para rosca derecha, false para rosca izquierda."), false);
                    add("tip_chamfer", NumberSchema("Chaflan de terminacion en la punta, en metros. Omitelo salvo que el usuario indique una medida concreta; si se omite, la herramienta calcula la terminacion tecnica del tornillo."), false);
                    add("socket_across_flats", NumberSchema("Allen: ancho entre caras del alojamiento hexagonal, en metros."), false);
                    add("socket_depth", NumberSchema("Allen: profundidad del alojamiento, en metros."), false);
                    // Defaults to false, so the model opts into a multibody part only when the
                    // user asks for it.
                    add("use_active_part", BoolSchema("False por defecto: si la pieza activa ya contiene un solido, crea un documento nuevo para evitar duplicar geometria. Usa true solo si el usuario pide expresamente un multicuerpo en la pieza activa."), false);
                    break;
                // target_head_style is the only required field; the head and socket sizes are
                // optional overrides of standard dimensions.
                case "convert_metric_screw_head":
                    add("target_head_style", new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("socket_cap", "hex_head", "flat_socket"),
                        ["description"] = "socket_cap activa una cabeza Allen cilindrica; hex_head restaura la cabeza hexagonal; flat_socket crea una cabeza plana avellanada con alojamiento Allen. Todas conservan el resto del tornillo."
                    }, true);
                    add("head_diameter", NumberSchema("Diametro final de la cabeza Allen en metros. Si se omite, usa la medida metrica normalizada."), false);
                    add("head_height", NumberSchema("Altura final de la cabeza Allen en metros. Si se omite, usa la medida metrica normalizada."), false);
                    add("socket_across_flats", NumberSchema("Ancho entre caras del alojamiento Allen en metros."), false);
                    add("socket_depth", NumberSchema("Profundidad del alojamiento Allen en metros."), false);
                    break;
                // Threaded rod requires only length; pitch and thread length have defaults the
                // descriptions name.
                case "create_metric_threaded_rod":
                    add("size", new JObject { ["type"] = "string", ["description"] = "Tamano metrico nominal pedido por el usuario, por ejemplo M3, M6, M12, etc." }, false);
                    add("diameter", NumberSchema("Diametro nominal en metros. Opcional si size esta definido."), false);
                    add("length", NumberSchema("Longitud total en metros."), true);
                    add("pitch", NumberSchema("Paso de rosca en metros. Opcional; se usa paso metrico grueso por defecto."), false);
                    add("thread_type", new JObject { ["type"] = "string", ["enum"] = new JArray("coarse", "fine"), ["description"] = "Tipo de rosca metrica si el usuario dice gruesa/normal o fina." }, false);
                    add("thread_length", NumberSchema("Longitud roscada en metros. Opcional; por defecto toda la longitud."), false);
                    break;
                case "add_external_metric_thread":
                    add("size", new JObject { ["type"] = "string", ["description"] = "Tamano metrico nominal pedido por el usuario, por ejemplo M3, M6, M12, etc." }, false);
                    add("diameter", NumberSchema("Diametro nominal en metros. Opcional si size esta definido."), false);
                    add("pitch", NumberSchema("Paso de rosca en metros. Opcional; se usa paso metrico grueso por defecto."), false);
                    add("thread_type", new JObject { ["type"] = "string", ["enum"] = new JArray("coarse", "fine"), ["description"] = "Tipo de rosca metrica si el usuario dice gruesa/normal o fina." }, false);
                    add("length", NumberSchema("Longitud roscada en metros. Opcional; omitir para usar la longitud estimada de la pieza activa."), false);
                    break;
                // The description stresses that depth is the total depth even with midplane=true,
                // so the model does not halve it.
                case "extrude_boss":
                    add("depth", NumberSchema("Profundidad TOTAL de extrusion en metros. Con midplane=true se reparte por igual a ambos lados; no la dividas entre dos."), true);
                    add("reverse", BoolSchema("Invierte direccion de extrusion."), false);
                    add("midplane", BoolSchema("Extruye simetricamente la profundidad total desde el plano medio."), false);
                    break;
                // Same total-depth rule as extrude_boss, under different property names and with
                // an endCondition enum of blind or midplane.
                case "create_extrusion":
                    add("distance", NumberSchema("Profundidad TOTAL de extrusion en metros. Con endCondition=midplane SolidWorks reparte este total entre ambos lados; no la dividas entre dos."), true);
                    add("reversedDirection", BoolSchema("Invierte direccion de extrusion."), false);
                    add("endCondition", new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("blind", "midplane"),
                        ["description"] = "midplane centra la profundidad total indicada en distance respecto del plano del croquis."
                    }, false);
                    add("merge", BoolSchema("Fusionar con cuerpos existentes."), false);
                    break;
                // Every field is optional so through_all can be used without a depth.
                case "extrude_cut":
                    add("depth", NumberSchema("Profundidad de corte en metros."), false);
                    add("through_all", BoolSchema("Corta a traves de todo el solido."), false);
                    add("reverse", BoolSchema("Invierte direccion del corte."), false);
                    break;
                // Hyphenated "through-all" here differs from the through_all flag of extrude_cut;
                // each schema matches its own tool's spelling.
                case "create_cut_extrusion":
                    add("distance", NumberSchema("Profundidad de corte en metros. Omitir si endCondition es through-all."), false);
                    add("reversedDirection", BoolSchema("Invierte direccion del corte."), false);
                    add("endCondition", new JObject { ["type"] = "string", ["enum"] = new JArray("blind", "through-all") }, false);
                    add("flipSideToCut", BoolSchema("Invierte el lado a cortar si aplica."), false);
                    break;
                // dir1Angle is in radians, as its description states: a full 360-degree revolve is
                // 2*pi, about 6.2832.
                case "create_revolve":
                    add("singleDir", BoolSchema("True para una sola direccion."), false);
                    add("isSolid", BoolSchema("True para revolucion solida."), false);
                    add("isThin", BoolSchema("True para feature delgado."), false);
                    add("isCut", BoolSchema("True para corte por revolucion."), false);
                    add("reverseDir", BoolSchema("Invierte la direccion."), false);
                    add("dir1Angle", NumberSchema("Angulo en radianes. 2*pi para 360 grados."), false);
                    break;
                // Width, height and thickness are required; bend_radius is left out unless the
                // user gave one.
                case "sheet_metal_base_flange":
                    add("plane", PlaneSchema(), false);
                    add("width", NumberSchema("Ancho en metros."), true);
                    add("height", NumberSchema("Alto en metros."), true);
                    add("thickness", NumberSchema("Espesor en metros."), true);
                    add("bend_radius", NumberSchema("Radio de pliegue en metros. Omitir si el usuario no lo especifico."), false);
                    break;
                case "sheet_metal_two_side_flanges":
                    add("base_width", NumberSchema("Ancho de base en metros."), true);
                    add("length", NumberSchema("Longitud en metros."), true);
                    add("flange_height", NumberSchema("Altura de pestana en metros."), true);
                    add("thickness", NumberSchema("Espesor en metros."), false);
                    add("bend_radius", NumberSchema("Radio de pliegue en metros. Omitir si el usuario no lo especifico."), false);
                    add("plane", PlaneSchema(), false);
                    break;
                // position and dimension_origin are closed enums; only flange_length is required.
                case "add_sheet_metal_edge_flange":
                    add("flange_length", NumberSchema("Longitud real de la pared o pestana en metros."), true);
                    add("angle_degrees", NumberSchema("Angulo incluido de la pestana en grados; 90 por defecto."), false);
                    add("bend_radius", NumberSchema("Radio de pliegue en metros. Omitir para conservar el radio de chapa."), false);
                    add("position", new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("material_inside", "material_outside", "bend_outside", "centerline", "bend_sharp", "bend_tangent")
                    }, false);
                    add("dimension_origin", new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("inner_virtual_sharp", "outer_virtual_sharp", "bend_tangent")
                    }, false);
                    add("reverse", BoolSchema("Invierte el sentido de la pared respecto a la cara soporte seleccionada."), false);
                    add("gap", NumberSchema("Holgura lateral opcional en metros."), false);
                    add("trim_side_bends", BoolSchema("Recorta interferencias laterales entre pliegues contiguos."), false);
                    add("use_default_bend_radius", BoolSchema("Conserva el radio de pliegue definido por la chapa."), false);
                    break;
                // Single-value enums for position and dimension_origin advertise the only
                // configuration this check accepts; the geometric expectations are required, and
                // the flat-pattern and folded-state checks are optional flags.
                case "verify_sheet_metal_container":
                    add("plane", PlaneSchema(), true);
                    add("outer_width", NumberSchema("Ancho exterior esperado de la base en metros."), true);
                    add("outer_depth", NumberSchema("Fondo exterior esperado de la base en metros."), true);
                    add("wall_height", NumberSchema("Altura esperada de cada pared hasta la interseccion virtual exterior, en metros."), true);
                    add("wall_count", NumberSchema("Cantidad exacta de paredes; la caja certificada requiere cuatro."), true);
                    add("thickness", NumberSchema("Espesor final esperado en metros."), true);
                    add("bend_radius", NumberSchema("Radio interior final esperado en metros."), true);
                    add("k_factor", NumberSchema("Factor K final esperado, estrictamente entre 0 y 1."), false);
                    add("angle_degrees", NumberSchema("Angulo incluido esperado de las paredes; 90 para la caja certificada."), false);
                    add("position", new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("material_inside")
                    }, false);
                    add("dimension_origin", new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("outer_virtual_sharp")
                    }, false);
                    add("corner_gap", NumberSchema("Gap positivo esperado en las esquinas, en metros; opcional si se acepta el valor nativo medido."), false);
                    add("require_flat_pattern", BoolSchema("Exige activar, auditar y restaurar el Flat-Pattern real."), false);
                    add("require_folded_state", BoolSchema("Exige que el documento empiece y termine plegado."), false);
                    break;
                // Both fillet tools take only a required radius in metres.
                case "fillet_all_edges":
                    add("radius", NumberSchema("Radio en metros."), true);
                    break;
                case "create_fillet":
                    add("radius", NumberSchema("Radio en metros."), true);
                    break;
                // Unlike the metre-based tools, this description gives the chamfer width in
                // millimetres; options is an unconstrained string.
                case "create_chamfer":
                    add("width", NumberSchema("Ancho/distancia del chaflan en milimetros, segun el MCP."), true);
                    add("angle", NumberSchema("Angulo del chaflan en grados."), true);
                    add("options", new JObject { ["type"] = "string" }, false);
                    break;
                case "insert_axis":
                    add("autoSize", BoolSchema("True para auto dimensionar el eje de referencia."), false);
                    break;
                // The material tools differ only in property names: name/db here,
                // materialName/databaseName below.
                case "set_material":
                    add("name", new JObject { ["type"] = "string" }, true);
                    add("db", new JObject { ["type"] = "string" }, false);
                    break;
                case "apply_material_to_part":
                    add("materialName", new JObject { ["type"] = "string" }, true);
                    add("databaseName", new JObject { ["type"] = "string" }, false);
                    break;
                case "delete_sketch_segment_by_id":
                    add("segmentID", new JObject { ["type"] = "string" }, true);
                    add("sketchName", new JObject { ["type"] = "string" }, false);
                    break;
                // Both names share a required path plus optional multi-select and mark values.
                case "select_by_path":
                case "navigate":
                    add("path", new JObject { ["type"] = "string", ["description"] = "Nombre o ruta del feature/croquis/plano que se debe seleccionar." }, true);
                    add("multiSelect", BoolSchema("Mantener seleccion previa."), false);
                    add("mark", new JObject { ["type"] = "integer" }, false);
                    break;
                // propertyName is an enum with the single value "Name", so this schema only
                // advertises renaming.
                case "modify_feature_property_by_path":
                    add("path", new JObject { ["type"] = "string" }, true);
                    add("propertyName", new JObject { ["type"] = "string", ["enum"] = new JArray("Name") }, true);
                    add("value", new JObject { ["type"] = "string" }, true);
                    break;
                // path is optional while parameterID is required; the value is a string so it can
                // carry a unit suffix such as "20mm".
                case "modify_feature_parameter_by_path":
                    add("path", new JObject { ["type"] = "string" }, false);
                    add("parameterID", new JObject { ["type"] = "string", ["description"] = "ID de dimension, por ejemplo D1@Saliente-Extruir1." }, true);
                    add("value", new JObject { ["type"] = "string", ["description"] = "Medida con unidad opcional: 20mm, 0.02m, 0.75in." }, true);
                    break;
                case "add_global_variable_parameter":
                    add("name", new JObject { ["type"] = "string" }, true);
                    add("value", new JObject { ["type"] = "string", ["description"] = "Valor de la variable, por ejemplo 8mm, 0.008m o una expresion valida de SolidWorks." }, true);
                    break;
                case "export_file":
                    add("fileFormat", new JObject { ["type"] = "string" }, true);
                    add("exportDir", new JObject { ["type"] = "string" }, false);
                    add("customFilename", new JObject { ["type"] = "string" }, false);
                    add("viewType", new JObject { ["type"] = "string" }, false);
                    break;
                // documentNames is one string with comma- or newline-separated names, not a JSON
                // array.
                case "batch_export":
                    add("documentNames", new JObject { ["type"] = "string", ["description"] = "Lista separada por comas o saltos de linea de documentos abiertos." }, true);
                    add("fileFormat", new JObject { ["type"] = "string" }, true);
                    add("exportDir", new JObject { ["type"] = "string" }, false);
                    add("customSuffix", new JObject { ["type"] = "string" }, false);
                    add("viewType", new JObject { ["type"] = "string" }, false);
                    break;
                // Both view tools share the same nine orientation names; the name is required for
                // one tool and optional for the other.
                case "view_orientation":
                    add("name", new JObject { ["type"] = "string", ["enum"] = new JArray("front", "back", "top", "bottom", "right", "left", "isometric", "trimetric", "dimetric") }, true);
                    break;
                case "reset_view_orientation":
                    add("viewType", new JObject { ["type"] = "string", ["enum"] = new JArray("front", "back", "top", "bottom", "right", "left", "isometric", "trimetric", "dimetric") }, false);
                    break;
                case "close_active_doc":
                    add("saveBefore", BoolSchema("Guardar antes de cerrar."), false);
                    break;
                // additionalProperties is set to false here and in sw_api_invoke, the only cases
                // that forbid undeclared arguments.
                case "sw_api_catalog":
                    additionalProperties = false;
                    add("query", new JObject { ["type"] = "string", ["minLength"] = 1, ["description"] = "Nombre exacto o fragmento distintivo del miembro que se necesita acreditar." }, true);
                    add("type", new JObject { ["type"] = "string", ["minLength"] = 1, ["description"] = "Interfaz o enum exacto de SolidWorks, por ejemplo IFeatureManager." }, true);
                    add("kind", new JObject { ["type"] = "string", ["enum"] = new JArray("methods", "properties") }, true);
                    add("limit", new JObject { ["type"] = "integer" }, false);
                    break;
                // Positional args and named_args are both optional; the descriptions, not the
                // schema, forbid sending both. expected_effect is required and names the change
                // the call must produce.
                case "sw_api_invoke":
                    additionalProperties = false;
                    add("target", new JObject { ["type"] = "string" }, true);
                    add("member", new JObject { ["type"] = "string" }, true);
                    add("mode", new JObject { ["type"] = "string", ["enum"] = new JArray("method", "get", "set") }, true);
                    add("args", new JObject { ["type"] = "array", ["description"] = "Argumentos posicionales exactos. No combinar con named_args." }, false);
                    add("named_args", new JObject { ["type"] = "object", ["description"] = "Argumentos por el nombre publicado en la firma. No combinar con args.", ["additionalProperties"] = true }, false);
                    add("signature", new JObject { ["type"] = "string", ["description"] = "Firma exacta devuelta por sw_api_catalog cuando mas de una sobrecarga acepta los argumentos." }, false);
                    add("expected_effect", new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("none", "document", "sketch", "selection", "feature", "body"),
                        ["description"] = "Cambio real que debe demostrar SolidWorks despues de la llamada."
                    }, true);
                    break;
                // The task-completion tool requires a single message string.
                case "finish_task":
                    add("message", new JObject { ["type"] = "string" }, true);
                    break;
            }

            // The required array is added only when at least one property was marked required, so
            // cases with only optional properties omit it.
            JObject schema = new JObject { ["type"] = "object", ["properties"] = props, ["additionalProperties"] = additionalProperties };
            if (required.Count > 0) schema["required"] = required;
            return schema;
        }

        /// <summary>
        /// Returns a new object on each call, so every property gets its own schema instance inside
        /// the tree.
        /// </summary>
        private static JObject NumberSchema(string description)
        {
            return new JObject { ["type"] = "number", ["description"] = description };
        }

        private static JObject BoolSchema(string description)
        {
            return new JObject { ["type"] = "boolean", ["description"] = description };
        }

        /// <summary>
        /// Shared schema for plane-name properties: a non-empty string whose description lists the
        /// standard planes, "selected" where a tool allows it, or an earlier reference plane's
        /// name.
        /// </summary>
        private static JObject PlaneSchema()
        {
            return new JObject
            {
                ["type"] = "string",
                ["minLength"] = 1,
                ["description"] = "Front, Top, Right, selected cuando la herramienta lo admite, o el nombre exacto de un plano de referencia creado previamente."
            };
        }

        /// <summary>
        /// Reduces tool-call arguments to a JSON object. Null or JSON null becomes {}. An object is
        /// returned as the same instance. A string holding a JSON object, such as
        /// "{\"radius\":0.002}", is parsed. Arrays, numbers, blank strings and strings that do not
        /// parse as an object all become {}.
        /// </summary>
        private static JObject NormalizeToolArguments(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return new JObject();
            JObject obj = token as JObject;
            if (obj != null) return obj;
            if (token.Type == JTokenType.String)
            {
                string raw = token.Value<string>();
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    try
                    {
                        JObject parsed = JObject.Parse(raw);
                        if (parsed != null) return parsed;
                    }
                    catch { }
                }
            }
            return new JObject();
        }

        /// <summary>GET /api/tags → lista de modelos realmente instalados. Fallback a SuggestedModels si no hay daemon o la llamada falla.</summary>
        public async Task<string[]> ListModelsAsync(string apiKey, string baseUrl, CancellationToken ct)
        {
            try
            {
                // Lists installed models by name, sorted case-insensitively. A non-success status,
                // a missing or empty list, or entries without names fall back to
                // Info.SuggestedModels, which holds only a placeholder hint. Any exception,
                // including a cancellation, instead returns a single entry saying the configured
                // base URL could not be reached.
                string root = (string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl).TrimEnd('/');
                using (HttpResponseMessage resp = await AIHttp.Client.GetAsync(root + "/api/tags", ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return Info.SuggestedModels;
                    string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject j = JObject.Parse(body);
                    JArray arr = j["models"] as JArray;
                    if (arr == null || arr.Count == 0) return Info.SuggestedModels;
                    List<string> ids = new List<string>();
                    foreach (JToken it in arr)
                    {
                        string name = it.Value<string>("name");
                        // Entries without a name are skipped; if that leaves nothing, the
                        // placeholder list is returned instead of an empty array.
                        if (!string.IsNullOrEmpty(name)) ids.Add(name);
                    }
                    if (ids.Count == 0) return Info.SuggestedModels;
                    ids.Sort(StringComparer.OrdinalIgnoreCase);
                    return ids.ToArray();
                }
            }
            catch { return new[] { "(no se pudo conectar a " + (string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl) + ")" }; }
        }

        /// <summary>
        /// Provider metadata. DefaultBaseUrl is the fallback every request method uses when baseUrl
        /// is blank. No API key is required, and DefaultModel is empty, so a model has to come from
        /// ListModelsAsync or the caller.
        /// </summary>
        public AIProviderInfo Info { get; } = new AIProviderInfo
        {
            Id = "ollama",
            DisplayName = "Ollama (local)",
            DefaultBaseUrl = "http://localhost:11434",
            SignupUrl = "https://ollama.com/library",
            RequiresApiKey = false,
            SuggestedModels = new[] { "(ningun modelo detectado — pulsa ↻ o instala con `ollama pull <modelo>`)" },
            DefaultModel = ""
        };

        /// <summary>
        /// Keeps the local model loaded between requests.
        /// </summary>
        internal const int LocalModelKeepAlive = -1;
    }
}
