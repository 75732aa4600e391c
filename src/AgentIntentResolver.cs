/*
 * Classifies a user message into an intent before any SolidWorks work by asking an AI provider for
 * a small JSON verdict. ResolveAsync sends a classification prompt with the user text and uses a
 * schema-constrained call when the provider offers one; otherwise it asks for JSON in the prompt.
 * It then passes the reply to Parse. Missing input, any failure, or confidence below 0.70 all
 * collapse to the Ambiguous result from Clarify, while cancellation propagates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    internal sealed class AgentIntentResolution
    {
        public AgentRequestIntent Intent { get; set; }
        public double Confidence { get; set; }
        public string ClarificationQuestion { get; set; }

        /// <summary>
        /// This is the fallback whenever the classification cannot be used: Ambiguous, confidence
        /// 0, and a fixed question asking whether to explain or to create now.
        /// </summary>
        internal static AgentIntentResolution Clarify() => new AgentIntentResolution
        {
            Intent = AgentRequestIntent.Ambiguous,
            Confidence = 0,
            ClarificationQuestion = "¿Quieres que te explique si puedo hacerlo o que lo cree ahora en SolidWorks?"
        };
    }

    internal sealed class AgentIntentResolver
    {
        /// <summary>
        /// All three fields are required and no others are allowed. Newtonsoft accepts the
        /// single-quoted strings in this literal.
        /// </summary>
        private static readonly JObject IntentSchema = JObject.Parse(
        @"{
          'type':'object',
          'additionalProperties':false,
          'properties':{
            'intent':{'type':'string','enum':['conversation','cad_query','cad_action','clarification']},
            'confidence':{'type':'number','minimum':0.0,'maximum':1.0},
            'clarification_question':{'type':'string'}
          },
          'required':['intent','confidence','clarification_question']
        }");

        internal async Task<AgentIntentResolution> ResolveAsync(
            IAIProvider provider, string model, string apiKey, string baseUrl,
            string userText, CancellationToken ct)
        {
            // These inputs skip the model call entirely.
            if (provider == null || string.IsNullOrWhiteSpace(userText))
                return AgentIntentResolution.Clarify();
            var messages = new List<AIChatMessage>
            {
                new AIChatMessage { Role = AIRole.System, Content = "Clasifica la intencion pragmatica del mensaje del usuario antes de usar SolidWorks. conversation: saludo, identidad, explicacion o pregunta general sobre si el asistente puede hacer algo; una pregunta de capacidad no autoriza ejecutar. cad_query: pide leer, medir, analizar o explicar el documento o la seleccion actual sin cambiarla. cad_action: pide realmente crear, modificar, borrar, guardar o exportar geometria. Una formula interrogativa puede ser cad_action solo cuando funciona pragmaticamente como una peticion concreta de ejecucion, por ejemplo porque incluye el objeto y especificaciones suficientes. clarification: el texto admite de verdad tanto una pregunta de capacidad como una orden. No inventes una accion. Si no hay permiso claro para modificar, elige conversation o clarification. No respondas la solicitud y no propongas geometria; devuelve solamente la clasificacion." },
                new AIChatMessage { Role = AIRole.User, Content = userText }
            };
            try
            {
                string raw;
                // Providers without structured support get the format instruction appended to the
                // system message instead of the schema.
                var structured = provider as IStructuredAIProvider;
                if (structured != null)
                {
                    raw = await structured.GetStructuredResponseAsync(
                        messages, model, apiKey, baseUrl, IntentSchema, ct).ConfigureAwait(false);
                }
                else
                {
                    messages[0].Content += " Formato JSON obligatorio: {\"intent\":\"conversation|cad_query|cad_action|clarification\",\"confidence\":0.0,\"clarification_question\":\"\"}.";
                    // The chunk callback discards everything, so only the full returned text is
                    // parsed.
                    raw = await provider.StreamChatAsync(messages, model, apiKey, baseUrl, _ => { }, ct)
                        .ConfigureAwait(false);
                }
                var resolution = Parse(raw);
                // The threshold applies to every intent, so a conversation at 0.65 still becomes a
                // clarification.
                if (resolution == null || resolution.Confidence < .70)
                    return AgentIntentResolution.Clarify();
                return resolution;
            }
            catch (OperationCanceledException)
            {
                // This catch is placed before the general handler, so a cancelled request is
                // neither logged nor turned into a clarification.
                throw;
            }
            catch (Exception ex)
            {
                CadAgentDiagnostics.Write("intent.semantic_resolution_failed",
                    new { ex.Message, UserText = userText });
                return AgentIntentResolution.Clarify();
            }
        }

        /// <summary>
        /// Blank or unparseable text returns null, which ResolveAsync treats as a clarification.
        /// Any other input yields a resolution with confidence in 0..1.
        /// </summary>
        internal static AgentIntentResolution Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            JObject obj;
            try { obj = JObject.Parse(raw.Trim()); }
            catch
            {
                // This fallback handles JSON wrapped in prose or a code fence by parsing the span
                // from the first { to the last }. For example, 'Result: {"intent":"conversation"}
                // ok' still yields the object.
                int start = raw.IndexOf('{');
                int end = raw.LastIndexOf('}');
                if (start < 0 || end <= start)
                    return null;
                try { obj = JObject.Parse(raw.Substring(start, end - start + 1)); }
                catch { return null; }
            }

            string intentText = (obj.Value<string>("intent") ?? "").Trim().ToLowerInvariant();
            AgentRequestIntent intent;
            // The label is trimmed and lowercased before matching. "clarification", a missing
            // field and any unknown label all become Ambiguous, and cad_action maps to
            // CadMutation.
            switch (intentText)
            {
                case "conversation": intent = AgentRequestIntent.Conversation; break;
                case "cad_query": intent = AgentRequestIntent.CadQuery; break;
                case "cad_action": intent = AgentRequestIntent.CadMutation; break;
                default: intent = AgentRequestIntent.Ambiguous; break;
            }

            // A missing value, NaN or infinity becomes 0, and the rest are clamped, so 1.4 becomes
            // 1 and -0.2 becomes 0.
            double confidence = obj.Value<double?>("confidence") ?? 0;
            if (double.IsNaN(confidence) || double.IsInfinity(confidence))
                confidence = 0;
            confidence = Math.Max(0, Math.Min(1, confidence));
            string question = (obj.Value<string>("clarification_question") ?? "").Trim();
            // An Ambiguous result therefore always carries a question.
            if (intent == AgentRequestIntent.Ambiguous && string.IsNullOrWhiteSpace(question))
                question = AgentIntentResolution.Clarify().ClarificationQuestion;
            return new AgentIntentResolution
            {
                Intent = intent,
                Confidence = confidence,
                ClarificationQuestion = question
            };
        }
    }
}
