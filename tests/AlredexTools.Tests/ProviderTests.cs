/*
 * Exercises the AI providers against the local LLM server started by LlmServer. The constructor
 * touches TestEnvironment.Root so its static constructor sends all settings to a temporary data
 * folder before any test writes provider credentials. Each provider is fetched from
 * AIProviderRegistry by id, and async calls are awaited with Result or Wait. The assertions show
 * that the server echoes the user's text back, streams it in more than one fragment and lists two
 * models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GarsaLor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlredexTools.Tests
{
    public class ProviderTests
    {
        public ProviderTests() { _ = TestEnvironment.Root; }

        static List<AIChatMessage> Ask(string text) => new List<AIChatMessage>
        {
            new AIChatMessage { Role = AIRole.System, Content = "Eres un asistente." },
            new AIChatMessage { Role = AIRole.User, Content = text }
        };

        /// <summary>
        /// Stores credentials under the provider id in the shared settings and returns the BaseUrl
        /// read back, so the provider gets whatever the settings keep.
        /// </summary>
        static string BaseUrl(string providerId, string url)
        {
            AlredexSettings.Current.AIAgent.Providers[providerId] = new AIProviderCredentials { BaseUrl = url, Model = "standin-chat" };
            return AlredexSettings.Current.AIAgent.Providers[providerId].BaseUrl;
        }

        /// <summary>
        /// Each provider gets the URL suffix it is expected to work with: /v1 for lmstudio and
        /// gemini, the full chat-completions path for custom, and the server root for ollama.
        /// </summary>
        [Theory]
        [InlineData("lmstudio", "/v1")]
        [InlineData("custom", "/v1/chat/completions")]
        [InlineData("gemini", "/v1")]
        [InlineData("ollama", "")]
        public void AStreamedChatGivesTheFragmentsAndTheWholeReply(string providerId, string path)
        {
            var provider = AIProviderRegistry.Get(providerId);
            var fragments = new List<string>();
            string reply = provider.StreamChatAsync(Ask("dime la masa de la pieza"), "standin-chat", "clave", BaseUrl(providerId, LlmServer.Url + path),
                fragments.Add, CancellationToken.None).Result;
            // The whole reply is the echoed user message.
            Assert.Equal("dime la masa de la pieza", reply);
            // More than one fragment shows the reply was streamed, and their concatenation must
            // equal the returned reply.
            Assert.True(fragments.Count > 1);
            Assert.Equal(reply, string.Concat(fragments));
        }

        [Theory]
        [InlineData("lmstudio", "/v1")]
        [InlineData("ollama", "")]
        public void TheModelListComesFromTheServer(string providerId, string path)
        {
            var provider = AIProviderRegistry.Get(providerId);
            string[] models = provider.ListModelsAsync("", BaseUrl(providerId, LlmServer.Url + path), CancellationToken.None).Result;
            Assert.Equal(new[] { "standin-chat", "standin-coder" }, models);
        }

        [Fact]
        public void WithoutAServerModelListTheSuggestedModelsAreOffered()
        {
            var provider = AIProviderRegistry.Get("groq");
            // This path has no model list, so the provider falls back to its suggested models.
            string[] models = provider.ListModelsAsync("", LlmServer.Url + "/nothing", CancellationToken.None).Result;
            Assert.Equal(provider.Info.SuggestedModels, models);
        }

        [Theory]
        [InlineData("lmstudio", "/v1")]
        [InlineData("ollama", "")]
        public void AServerErrorReachesTheCaller(string providerId, string path)
        {
            var provider = AIProviderRegistry.Get(providerId);
            // Wait wraps the failure in an AggregateException; GetBaseException reaches the
            // server's own error message.
            var error = Assert.ThrowsAny<Exception>(() => provider.StreamChatAsync(Ask("hola"), "no-such-model", "", LlmServer.Url + path, null, CancellationToken.None).Wait());
            Assert.Contains("model 'no-such-model' not found", error.GetBaseException().Message);
        }

        [Fact]
        public void OllamaAnswersAStructuredRequestAndCallsTheNamedTool()
        {
            var ollama = (OllamaProvider)AIProviderRegistry.Get("ollama");
            // The schema requires an intent limited to cad or chat and a numeric width.
            var schema = JObject.Parse("{\"type\":\"object\",\"properties\":{\"intent\":{\"type\":\"string\",\"enum\":[\"cad\",\"chat\"]},\"width\":{\"type\":\"number\"}},\"required\":[\"intent\",\"width\"]}");
            var structured = JObject.Parse(ollama.GetStructuredResponseAsync(Ask("una placa de 0.05"), "standin-chat", "", LlmServer.Url, schema, CancellationToken.None).Result);
            Assert.Equal("cad", (string)structured["intent"]);
            Assert.Equal(0.05, (double)structured["width"]);

            var tools = new[] { new AgentTool { Name = "get_active_doc_info", Description = "Documento activo" }, new AgentTool { Name = "rebuild_model", Description = "Reconstruye", Mutating = true } };
            // No fragment callback is given. The decision text must name the tool the prompt asks
            // for, and TryGetStructuredToolName must parse it out.
            string decision = ollama.StreamChatWithToolsAsync(Ask("ejecuta rebuild_model ahora"), "standin-chat", "", LlmServer.Url, tools, null, CancellationToken.None).Result;
            Assert.Contains("rebuild_model", decision);
            Assert.True(OllamaProvider.TryGetStructuredToolName(decision, out string toolName));
            Assert.Equal("rebuild_model", toolName);
        }
    }
}
