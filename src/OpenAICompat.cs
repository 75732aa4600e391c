/*
 * Speaks the OpenAI chat protocol. StreamAsync posts the conversation with streaming on, reads the
 * event lines as they arrive, passes each text fragment to a callback and returns the joined text.
 * ListModelsAsync reads a model list and falls back to a given one. The provider base class turns
 * a base URL into both endpoint URLs, and the two concrete providers supply only their info, so
 * they share one request and parsing path through AIHttp.Client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    /// <summary>OpenAI-style chat completions and model list, shared by every OpenAI-compatible provider.</summary>
    internal static class OpenAICompat
    {
        public static async Task<string> StreamAsync(string url, string apiKey, string model,
            IList<AIChatMessage> messages, Action<string> onDelta, CancellationToken ct)
        {
            JArray arr = new JArray();
            foreach (AIChatMessage m in messages)
            {
                // A Tool message goes out as a user message whose content starts with a
                // "[tool:name]" line, using "?" when the name is null.
                string role = m.Role == AIRole.System ? "system" : m.Role == AIRole.Assistant ? "assistant" : "user";
                string content = m.Role == AIRole.Tool ? "[tool:" + (m.ToolName ?? "?") + "]\n" + m.Content : (m.Content ?? "");
                arr.Add(new JObject { ["role"] = role, ["content"] = content });
            }
            // With stream set to true, the reply comes back as data: lines that carry partial
            // deltas.
            JObject body = new JObject { ["model"] = model, ["messages"] = arr, ["stream"] = true };

            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
            if (!string.IsNullOrWhiteSpace(apiKey))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            // ResponseHeadersRead returns once the headers arrive, so the body is read line by
            // line while the server is still writing. The using disposes the response, and with it
            // the stream, on every exit.
            using (HttpResponseMessage resp = await AIHttp.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    // On a failure status the whole body is read and reduced by ErrorMessage,
                    // giving for example "HTTP 401: " followed by the server's message.
                    string err = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new InvalidOperationException("HTTP " + (int)resp.StatusCode + ": " + ErrorMessage(err));
                }

                StringBuilder sb = new StringBuilder();
                using (Stream stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        // Checked on each line, so cancellation also takes effect between events
                        // and not only inside SendAsync.
                        ct.ThrowIfCancellationRequested();
                        line = line.Trim();
                        // A "data: {...}" line is reduced to its JSON. Other event lines stay as
                        // text, fail to parse and are skipped below.
                        if (line.StartsWith("data:")) line = line.Substring(5).Trim();
                        if (line.Length == 0) continue;
                        // Reading also ends when the server closes the stream, and the text
                        // received so far is returned.
                        if (line == "[DONE]") break;
                        JObject j;
                        try { j = JObject.Parse(line); }
                        catch (JsonException) { continue; }
                        // An error object inside the stream aborts the call. Pieces already passed
                        // to onDelta stay with the caller.
                        if (j["error"] != null) throw new InvalidOperationException(ErrorMessage(line));
                        JToken choice = j["choices"]?.FirstOrDefault();
                        // Only the first choice is read. delta.content is the streamed form, and
                        // message.content covers an event that carries a whole message.
                        string piece = (string)(choice?["delta"]?["content"] ?? choice?["message"]?["content"]);
                        if (string.IsNullOrEmpty(piece)) continue;
                        sb.Append(piece);
                        onDelta?.Invoke(piece);
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>Model ids from GET url; the fallback when the server lists none or cannot be reached.</summary>
        public static async Task<string[]> ListModelsAsync(string url, string apiKey, string[] fallback, CancellationToken ct)
        {
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrWhiteSpace(apiKey))
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                using (HttpResponseMessage resp = await AIHttp.Client.SendAsync(req, ct).ConfigureAwait(false))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        JObject j = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                        // Expects data to be an array of objects with an id. Entries without an id
                        // are dropped, and a missing array gives null, which falls through to the
                        // fallback.
                        string[] ids = (j["data"] as JArray)?.Select(x => (string)x["id"]).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                        if (ids != null && ids.Length > 0) return ids;
                    }
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException)) { }
            // Reached after a failure status, an empty list or any exception other than
            // cancellation, which still propagates. A null fallback becomes an empty array.
            return fallback ?? new string[0];
        }

        static string ErrorMessage(string body)
        {
            try
            {
                JToken e = JObject.Parse(body)["error"];
                // error may be a plain string or an object with a message, so
                // {"error":{"message":"bad model"}} gives "bad model".
                string msg = e?.Type == JTokenType.String ? (string)e : (string)e?["message"];
                if (!string.IsNullOrWhiteSpace(msg)) return msg;
            }
            catch (JsonException) { }
            // A body that is not JSON, or has no message, is returned raw and cut to 500
            // characters.
            return body.Length > 500 ? body.Substring(0, 500) : body;
        }
    }

    /// <summary>A service reached at its OpenAI-compatible endpoint: chat at base URL + /chat/completions, models at /models.</summary>
    internal abstract class OpenAICompatibleServiceProvider : IAIProvider
    {
        public abstract AIProviderInfo Info { get; }

        public Task<string> StreamChatAsync(IList<AIChatMessage> messages, string model,
            string apiKey, string baseUrl, Action<string> onDelta, CancellationToken ct)
        {
            // A blank baseUrl falls back to the provider default. Trailing slashes are trimmed, so
            // a base ending in "/v1/" gives "/v1/chat/completions" rather than a doubled slash.
            string url = (string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl).TrimEnd('/') + "/chat/completions";
            return OpenAICompat.StreamAsync(url, apiKey, model, messages, onDelta, ct);
        }

        public Task<string[]> ListModelsAsync(string apiKey, string baseUrl, CancellationToken ct)
        {
            string url = (string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl).TrimEnd('/');
            // SuggestedModels becomes the list when the server returns no ids or cannot be
            // reached.
            return OpenAICompat.ListModelsAsync(url + "/models", apiKey, Info.SuggestedModels, ct);
        }
    }

    /// <summary>Anthropic (Claude) through its OpenAI-compatible endpoint.</summary>
    internal sealed class AnthropicProvider : OpenAICompatibleServiceProvider
    {
        /// <summary>
        /// Only the info differs. DefaultModel is one of SuggestedModels, so the fallback list
        /// contains it.
        /// </summary>
        public override AIProviderInfo Info { get; } = new AIProviderInfo
        {
            Id = "anthropic",
            DisplayName = "Anthropic (Claude)",
            DefaultBaseUrl = "https://api.anthropic.com/v1",
            SignupUrl = "https://console.anthropic.com/settings/keys",
            RequiresApiKey = true,
            SuggestedModels = new[] { "claude-sonnet-4-5", "claude-opus-4-1", "claude-haiku-4-5" },
            DefaultModel = "claude-sonnet-4-5",
        };
    }

    /// <summary>Google Gemini through its OpenAI-compatible endpoint.</summary>
    internal sealed class GeminiProvider : OpenAICompatibleServiceProvider
    {
        /// <summary>
        /// DefaultBaseUrl already ends in the path that "/chat/completions" and "/models" are
        /// appended to.
        /// </summary>
        public override AIProviderInfo Info { get; } = new AIProviderInfo
        {
            Id = "gemini",
            DisplayName = "Google Gemini",
            DefaultBaseUrl = "https://generativelanguage.googleapis.com/v1beta/openai",
            SignupUrl = "https://aistudio.google.com/app/apikey",
            RequiresApiKey = true,
            SuggestedModels = new[] { "gemini-2.5-pro", "gemini-2.5-flash", "gemini-2.5-flash-lite" },
            DefaultModel = "gemini-2.5-flash",
        };
    }
}
