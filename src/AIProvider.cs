/*
 * Defines the chat message and provider-description types, a static registry that maps provider
 * ids to provider instances, and one HttpClient that all requests share. The registry's static
 * constructor registers the built-in providers once, before the first use of All or Get. Each
 * provider describes its defaults, such as base URL, models and whether a key is needed, through
 * an AIProviderInfo. Lookups then go by id.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;

namespace GarsaLor
{
    internal sealed class AIChatMessage
    {
        public AIRole Role;
        public string Content;
        public string ToolName;
        public string ToolCallId;
    }

    internal sealed class AIProviderInfo
    {
        public string Id;
        public string DisplayName;
        public string DefaultBaseUrl;
        public string SignupUrl;
        public string[] SuggestedModels;
        public string DefaultModel;
        /// <summary>
        /// This defaults to true. Among the entries registered below, only the local LM Studio one
        /// passes false.
        /// </summary>
        public bool RequiresApiKey = true;
    }

    internal static class AIProviderRegistry
    {
        /// <summary>
        /// Ids compare ordinally and ignore case, so "OpenAI" and "openai" reach the same provider.
        /// </summary>
        static readonly Dictionary<string, IAIProvider> _byId = new Dictionary<string, IAIProvider>(StringComparer.OrdinalIgnoreCase);

        static AIProviderRegistry()
        {
            Register(new OpenAIProvider());
            Register(new AnthropicProvider());
            Register(new GeminiProvider());
            // OpenAI-compatible services share one implementation. They differ only in the
            // arguments given here, in this order: id, display name, default base URL, signup
            // page, key required, suggested models and default model.
            Register(new OpenAICompatProvider("deepseek", "DeepSeek",
                "https://api.deepseek.com",
                "https://platform.deepseek.com/api_keys",
                true,
                new[] { "deepseek-chat", "deepseek-reasoner" },
                "deepseek-chat"));
            Register(new OpenAICompatProvider("kimi", "Kimi (Moonshot)",
                "https://api.moonshot.cn/v1",
                "https://platform.moonshot.cn/console/api-keys",
                true,
                new[] { "kimi-k2-0905-preview", "moonshot-v1-128k", "moonshot-v1-32k" },
                "kimi-k2-0905-preview"));
            Register(new OpenAICompatProvider("nvidia", "Nvidia NIM",
                "https://integrate.api.nvidia.com/v1",
                "https://build.nvidia.com",
                true,
                new[] { "moonshotai/kimi-k2.6", "meta/llama3-70b-instruct" },
                "moonshotai/kimi-k2.6"));
            Register(new OpenAICompatProvider("groq", "Groq",
                "https://api.groq.com/openai/v1",
                "https://console.groq.com/keys",
                true,
                new[] { "llama-3.3-70b-versatile", "llama-3.1-8b-instant", "qwen-2.5-32b" },
                "llama-3.3-70b-versatile"));
            Register(new OllamaProvider());
            Register(new OpenAICompatProvider("lmstudio", "LM Studio",
                "http://localhost:1234/v1",
                "https://lmstudio.ai/",
                false,
                new[] { "local-model" },
                "local-model"));
            // The custom entry has an empty signup URL.
            Register(new OpenAICompatProvider("custom", "OpenAI-compatible (custom)",
                "https://api.example.com/v1", "", true,
                new[] { "gpt-4o-mini" }, "gpt-4o-mini"));
        }

        /// <summary>
        /// Registering through the indexer means a later provider with the same id replaces the
        /// earlier one instead of throwing.
        /// </summary>
        static void Register(IAIProvider p) => _byId[p.Info.Id] = p;

        public static IEnumerable<IAIProvider> All => _byId.Values;
        public static IAIProvider Get(string id)
        {
            // A null or empty id returns null rather than reaching the dictionary, where a null
            // key would throw. Unknown ids also return null.
            if (string.IsNullOrEmpty(id)) return null;
            IAIProvider p;
            return _byId.TryGetValue(id, out p) ? p : null;
        }
    }

    /// <summary>Shared HttpClient so connections stay pooled across providers.</summary>
    internal static class AIHttp
    {
        static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            };
            // The timeout and the gzip/deflate decoding are set on this one shared client, so they
            // apply to every request made through it.
            var c = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(20) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("AlredexTools-Agent/1.0");
            return c;
        }
        public static HttpClient Client { get { return _client; } }
        /// <summary>
        /// The static initializer creates this instance once, and every caller of Client gets the
        /// same object, so connections are pooled.
        /// </summary>
        static readonly HttpClient _client = CreateClient();
    }
}
