/*
 * Defines the chat provider contract: a base interface that streams chat text and lists models,
 * plus three extensions for lightweight chat, tool-aware chat and replies shaped by a JSON schema.
 * Each extension inherits IAIProvider, so a provider held as the base type can be tested for a
 * capability with a type check.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    internal interface IAIProvider
    {
        AIProviderInfo Info { get; }
        /// <summary>
        /// Model, key and base URL arrive with every call rather than living in the provider, and
        /// onDelta takes the streamed pieces.
        /// </summary>
        Task<string> StreamChatAsync(
            IList<AIChatMessage> messages, string model, string apiKey, string baseUrl,
            Action<string> onDelta, CancellationToken ct);
        Task<string[]> ListModelsAsync(string apiKey, string baseUrl, CancellationToken ct);
    }

    internal interface ILightweightConversationAIProvider : IAIProvider
    {
        Task<string> StreamLightweightChatAsync(IList<AIChatMessage> messages, string model,
            string apiKey, string baseUrl, Action<string> onDelta, CancellationToken ct);
    }

    internal interface IToolCallingAIProvider : IAIProvider
    {
        Task<string> StreamChatWithToolsAsync(
            IList<AIChatMessage> messages, string model, string apiKey, string baseUrl,
            IEnumerable<AgentTool> tools, Action<string> onDelta, CancellationToken ct);
    }

    internal interface IStructuredAIProvider : IAIProvider
    {
        Task<string> GetStructuredResponseAsync(
            IList<AIChatMessage> messages, string model, string apiKey, string baseUrl,
            JObject schema, CancellationToken ct);
    }
}
