/*
 * Builds endpoint URLs for OpenAI's own API and for OpenAI-compatible services, then hands the
 * streaming and model listing to OpenAICompat. Each method uses the caller's base URL when it is
 * not blank and the provider's default otherwise, trims trailing slashes, and appends
 * "/chat/completions" or "/models". OpenAIProvider appends directly to the base.
 * OpenAICompatProvider also accepts a base that already ends with the chat path. Both pass their
 * suggested models along to the model listing call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GarsaLor
{
    /// <summary>OpenAI native API — delegates to OpenAICompat.StreamAsync.</summary>
    internal sealed class OpenAIProvider : IAIProvider
    {
        public AIProviderInfo Info { get; } = new AIProviderInfo
        {
            Id = "openai",
            DisplayName = "OpenAI (ChatGPT)",
            DefaultBaseUrl = "https://api.openai.com/v1",
            SignupUrl = "https://platform.openai.com/api-keys",
            RequiresApiKey = true,
            SuggestedModels = new[] { "gpt-5", "gpt-5-mini", "gpt-5-nano", "gpt-4.1", "gpt-4.1-mini", "gpt-4o", "gpt-4o-mini", "o3", "o4-mini", "o1" },
            DefaultModel = "gpt-4.1-mini",
        };

        public async Task<string> StreamChatAsync(IList<AIChatMessage> messages, string model,
            string apiKey, string baseUrl, Action<string> onDelta, CancellationToken ct)
        {
            // Example: a base of "host/v1/" is trimmed to "host/v1", giving
            // "host/v1/chat/completions".
            string url = (string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl).TrimEnd('/') + "/chat/completions";
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context. The result is whatever OpenAICompat.StreamAsync returns.
            return await OpenAICompat.StreamAsync(url, apiKey, model, messages, onDelta, ct).ConfigureAwait(false);
        }

        public Task<string[]> ListModelsAsync(string apiKey, string baseUrl, CancellationToken ct)
        {
            string url = (string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl).TrimEnd('/');
            return OpenAICompat.ListModelsAsync(url + "/models", apiKey, Info.SuggestedModels, ct);
        }
    }

    /// <summary>Generic OpenAI-compatible endpoint (DeepSeek, Kimi/Moonshot, Nvidia NIM, Groq, LM Studio, vLLM, OpenRouter, etc.).</summary>
    internal sealed class OpenAICompatProvider : IAIProvider
    {
        public AIProviderInfo Info { get; }

        /// <summary>
        /// Copies the arguments into a new Info. The models array is stored by reference, not
        /// copied.
        /// </summary>
        public OpenAICompatProvider(string id, string display, string baseUrl, string signup,
            bool needsKey, string[] models, string defaultModel)
        {
            Info = new AIProviderInfo
            {
                Id = id,
                DisplayName = display,
                DefaultBaseUrl = baseUrl,
                SignupUrl = signup,
                RequiresApiKey = needsKey,
                SuggestedModels = models,
                DefaultModel = defaultModel,
            };
        }

        public Task<string> StreamChatAsync(IList<AIChatMessage> messages, string model,
            string apiKey, string baseUrl, Action<string> onDelta, CancellationToken ct)
        {
            // Normalise: allow the caller (or our settings UI) to pass either the
            // root ("https://api.deepseek.com") or the full chat URL.
            string url = NormalizeChatUrl(string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl);
            return OpenAICompat.StreamAsync(url, apiKey, model, messages, onDelta, ct);
        }

        public Task<string[]> ListModelsAsync(string apiKey, string baseUrl, CancellationToken ct)
        {
            // Example: "host/v1/chat/completions/" is trimmed to "host/v1/chat/completions",
            // stripped to "host/v1", and becomes "host/v1/models".
            string url = (string.IsNullOrWhiteSpace(baseUrl) ? Info.DefaultBaseUrl : baseUrl).TrimEnd('/');
            // Strip trailing /chat/completions if user entered the full path
            if (url.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
                url = url.Substring(0, url.Length - "/chat/completions".Length);
            return OpenAICompat.ListModelsAsync(url + "/models", apiKey, Info.SuggestedModels, ct);
        }

        /// <summary>
        /// Example: "root" becomes "root/chat/completions", "root/v1/" becomes
        /// "root/v1/chat/completions", and "root/v1/chat/completions" is returned as it is.
        /// </summary>
        static string NormalizeChatUrl(string baseUrl)
        {
            // Callers swap in the provider default when the setting is blank, so this method only
            // sees a default or user-entered URL.
            string url = baseUrl.TrimEnd('/');
            if (url.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return url;
            if (url.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) return url + "/chat/completions";
            return url + "/chat/completions";
        }
    }
}
