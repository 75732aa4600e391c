using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GarsaLor
{
    internal static class CadIntentClassifier
    {
        /// <summary>
        /// Verbs are spelled without accents or ñ ("disena", "anade") because input passes through
        /// Normalize first, which folds "diseña" to "disena". An accented entry here would never
        /// match.
        /// </summary>
        private const string SpanishActionVerbCore =
            @"(?:haz|haga|hagan|hacer|crea|crear|disena|disenar|modela|modelar|construye|construir|desarrolla|desarrollar|dimensiona|dimensionar|fabrica|fabricar|abre|abrir|genera|generar|dibuja|dibujar|aplica|aplicar|modifica|modificar|edita|editar|cambia|cambiar|convierte|convertir|transforma|transformar|vuelve|volver|deja|dejar|elimina|eliminar|borra|borrar|corta|cortar|extruye|extruir|guarda|guardar|exporta|exportar|inserta|insertar|agrega|agregar|anade|anadir|renombra|renombrar|reemplaza|reemplazar|sustituye|sustituir|fija|fijar|libera|liberar|suprime|suprimir|resuelve|resolver|pliega|plegar|despliega|desplegar|corrige|corregir|repara|reparar|ajusta|ajustar|redimensiona|redimensionar|mueve|mover|reconstruye|reconstruir|rota|rotar|gira|girar|importa|importar|cierra|cerrar|activa|activar|desactiva|desactivar|alinea|alinear|escala|escalar|pon|poner|duplica|duplicar|copia|copiar|reduce|reducir|aumenta|aumentar|extiende|extender|desplaza|desplazar)";
        /// <summary>
        /// The optional clitic lets one word such as "hazlo" or "borrala" count as the verb. The
        /// closing \b in the users of this pattern keeps "borrala" from also matching inside longer
        /// words.
        /// </summary>
        private const string SpanishActionVerb =
            SpanishActionVerbCore + @"(?:me|te|se|lo|la|los|las|nos|le|les)?";
        /// <summary>
        /// Only infinitives, so DescriptiveActionStatement can spot a sentence whose subject is the
        /// action ("extruir es facil") rather than a command.
        /// </summary>
        private const string SpanishInfinitiveActionVerb =
            @"(?:hacer|crear|disenar|modelar|construir|desarrollar|dimensionar|fabricar|abrir|generar|dibujar|aplicar|modificar|editar|cambiar|convertir|transformar|volver|dejar|eliminar|borrar|cortar|extruir|guardar|exportar|insertar|agregar|anadir|renombrar|reemplazar|sustituir|fijar|liberar|suprimir|resolver|plegar|desplegar|corregir|reparar|ajustar|redimensionar|mover|reconstruir|rotar|girar|importar|cerrar|activar|desactivar|alinear|escalar|poner|duplicar|copiar|reducir|aumentar|extender|desplazar)";
        /// <summary>
        /// Subjunctive forms catch requests like "quiero que borres la cara". They are not in
        /// CadActionVerb, so on their own they do not satisfy ExplicitCadCommand.
        /// </summary>
        private const string SpanishRequestedActionVerb =
            @"(?:hagas|crees|disenes|modeles|construyas|desarrolles|dimensiones|fabriques|abras|generes|dibujes|apliques|modifiques|edites|cambies|conviertas|transformes|vuelvas|dejes|elimines|borres|cortes|extruyas|guardes|exportes|insertes|agregues|anadas|renombres|reemplaces|sustituyas|fijes|liberes|suprimas|resuelvas|pliegues|despliegues|corrijas|repares|ajustes|reconstruyas|redimensiones|muevas|rotes|gires|importes|cierres|actives|desactives|alinees|escales|pongas|dupliques|copies|reduzcas|aumentes|extiendas|desplaces)";
        private const string EnglishActionVerb =
            @"(?:create|make|design|model|build|modify|edit|change|convert|delete|cut|extrude|save|export|insert|add|fix|repair|adjust|resize|move|rotate|import|open|close|activate|deactivate|align|scale|remove|duplicate|copy|reduce|increase|extend|shift|set|rebuild)";
        private const string CadActionVerb = "(?:" + SpanishActionVerb + "|" + EnglishActionVerb + ")";

        /// <summary>
        /// The verb must open the text or follow , ; : or a newline, after any run of "por favor",
        /// "ahora", "entonces" or "please". So "ok, extruye la cara" matches, but "puedo extruir"
        /// does not, because "extruir" is not at a clause start.
        /// </summary>
        private static readonly Regex ExplicitCadCommand = new Regex(
            @"(?:^|[,;:\n]\s*)" +
            @"(?:(?:por\s+favor|ahora|entonces|please)\s+)*" +
            @"(?:" + CadActionVerb + @")\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The second alternative is already covered by the first, since "quiero" alone matches. It
        /// only documents the "quiero que" frame.
        /// </summary>
        private static readonly Regex ExplicitRequestFrame = new Regex(
            @"\b(?:quiero|necesito|deseo|requiero|quisiera|me\s+gustaria|te\s+pido|encargate|procede)\b" +
            @"|\b(?:quiero|necesito|deseo|requiero|quisiera)\s+que\b" +
            @"|\b(?:i\s+want|i\s+need|please)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// This matches an action word anywhere in the text. It is the loose "command-shaped"
        /// signal, and on its own it never yields CadMutation.
        /// </summary>
        private static readonly Regex CadActionWords = new Regex(
            @"\b(?:" + CadActionVerb + "|" + SpanishRequestedActionVerb + @")\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// A negation word followed within 48 characters by an action verb, with no , ; : newline .
        /// ! or ? between them. "no borres la cara" matches. "no, borra la cara" does not, because
        /// the comma ends the window.
        /// </summary>
        private static readonly Regex NegatedCadAction = new Regex(
            @"(?:\b(?:no|nunca|jamas)\b|\bsin\b|\b(?:do\s+not|don't|never)\b)" +
            @"[^,;:\n\.!\?]{0,48}\b(?:" + CadActionVerb + "|" + SpanishRequestedActionVerb + @")\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The trailing alternative matches metric thread sizes such as "m8" or "m 10.5".
        /// </summary>
        private static readonly Regex CadWords = new Regex(
            @"\b(" +
            @"solidworks|documento|chapa|sheet\s*metal|pieza|parte|ensamblaje|ensamble|assembly|componente|subensamblaje|" +
            @"mate|relacion|interferencia|dibujo|plano|drawing|hoja|vista|proyeccion|seccion|detalle|" +
            @"cota|dimension|anotacion|nota|bom|lista\s+de\s+materiales|croquis|sketch|feature|operacion|cuerpo|" +
            @"cara|superficie|arista|eje|cubo|caja|cilindro|disco|rotor|agujero|taladro|hole|pliegue|doblez|" +
            @"pestana|dobladillo|patron\s+plano|desarrollo|tornillo|perno|bolt|cabeza|allen|socket|hex|hexagonal|" +
            @"rosca|rozca|roscado|roscada|roscar|rozcar|varilla|thread|threaded|masa|volumen|material|propiedades|" +
            @"dxf|dwg|step|stl|pdf" +
            @")\b" +
            @"|\bm\s*\d+(?:\.\d+)?\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex QueryWords = new Regex(
            @"\b(dime|dame|lista|listar|muestra|mostrar|consulta|consultar|inspecciona|inspeccionar|analiza|analizar|" +
            @"calcula|calcular|mide|medir|diagnostica|diagnosticar|cual|cuanto|cuantos|que\s+masa|que\s+volumen|" +
            @"describe|explica|informame|tell|show|list|inspect|analyze|calculate|measure|diagnose|describe|explain" +
            @")\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// This is anchored at the start, so a query verb only counts here when it opens the
        /// message.
        /// </summary>
        private static readonly Regex ExplicitCadQueryCommand = new Regex(
            @"^\s*(?:consulta|consultar|inspecciona|inspeccionar|lista|listar|muestra|mostrar|" +
            @"analiza|analizar|calcula|calcular|mide|medir|diagnostica|diagnosticar|" +
            @"inspect|list|show|analyze|calculate|measure|diagnose)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// This applies only when the whole message is a greeting or a self-question, with nothing
        /// but whitespace or ? ! . after it. "hola, borra la cara" does not match.
        /// </summary>
        private static readonly Regex ConversationOnly = new Regex(
            @"^\s*(hola|buenas|buenos\s+dias|buenas\s+tardes|buenas\s+noches|gracias|adios|quien\s+eres|que\s+eres|como\s+te\s+llamas|como\s+estas)[\s\?\!\.]*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex GeneralAssistantInquiry = new Regex(
            @"\b(quien\s+eres|que\s+eres|como\s+te\s+llamas|en\s+que\s+puedes\s+ayudarme|como\s+puedes\s+ayudarme|cuales\s+son\s+tus\s+(?:capacidades|funciones)|who\s+are\s+you|what\s+are\s+your\s+(?:capabilities|functions))\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Singleline lets ".*" and ".{0,120}" cross newlines, so a multi-line capability question
        /// still matches to the end.
        /// </summary>
        private static readonly Regex OpenCapabilityInquiry = new Regex(
            @"^\s*(?:(?:hola|buenas)[,\s]+)?" +
            @"(?:(?:que|cuales)\b.{0,120}\b(?:puedes|podrias|sabes)\b.{0,80}\b(?:hacer|crear|disenar|modelar|construir|generar|editar|modificar|analizar|automatizar)" +
            @"|(?:de\s+que|que)\s+(?:eres\s+)?capaz\b" +
            @"|(?:que|cuales)\s+son\s+tus\s+(?:capacidades|funciones)\b" +
            @"|que\s+(?:haces|creas|disenas|modelas|construyes|generas)\b" +
            @"|what\b.{0,120}\bcan\s+you\b.{0,80}\b(?:do|make|create|design|model|build|edit|modify|analyze|automate)" +
            @"|what\s+are\s+your\s+(?:capabilities|functions)\b)" +
            @".*[\?\!\.,;:]*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline);

        /// <summary>
        /// This is anchored at the start, so only a message that opens with a noun naming an
        /// operation ("extrusion del cubo") counts as a topic.
        /// </summary>
        private static readonly Regex MetaCadTopic = new Regex(
            @"^\s*(?:(?:el|la|los|las)\s+)?" +
            @"(?:diseno|creacion|modelado|construccion|desarrollo|dimensionado|fabricacion|generacion|aplicacion|" +
            @"modificacion|edicion|conversion|transformacion|eliminacion|borrado|corte|extrusion|guardado|exportacion|insercion|" +
            @"importacion|renombrado|reparacion|ajuste|redimensionado|movimiento|rotacion|cierre)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The tail forbids ? and ,;: after the copula. A question or a clause break makes this
        /// fall through to later rules.
        /// </summary>
        private static readonly Regex DescriptiveActionStatement = new Regex(
            @"^\s*(?:" +
            @"(?:" + SpanishInfinitiveActionVerb + @")|(?:create|make|design|model|build|modify|edit|change|convert|delete|cut|extrude|save|export|insert|add|fix|repair|adjust|resize|move|rotate|import|open|close|activate|deactivate|align|scale|remove|duplicate|copy|reduce|increase|extend|shift|set)" +
            @")\b[^,;:\n\.\!\?]{0,160}\b(?:es|son|requiere|requieren|puede|pueden|permite|permiten|sirve|resulta|" +
            @"ayuda|implica|supone|parece|parecen|is|are|requires|require|allows|allow|helps|help|means|seems|seem)\b" +
            @"[^,;:\n\!\?]*[\.!]*\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex GeneralCadKnowledgeQuestion = new Regex(
            @"^\s*(?:que\s+(?:es|son|significa|significan)|en\s+que\s+consiste|cual\s+es\s+la\s+diferencia|" +
            @"cuales\s+son\s+las\s+diferencias|what\s+(?:is|are|does)\b|what\s+does\b|" +
            @"what\s+is\s+the\s+difference|what\s+are\s+the\s+differences)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex BeliefQuestion = new Regex(
            @"^\s*(?:crees|piensas|consideras)\s+que\b|^\s*(?:do\s+you\s+think|would\s+you\s+say)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ExplanationRequest = new Regex(
            @"^\s*(?:(?:quiero|necesito|deseo|quisiera|me\s+gustaria)\b.{0,32}\b(?:explicacion|ayuda|tutorial|guia|pasos|informacion)\b" +
            @"|(?:explicame|ensename|muestrame|describe)\b.{0,40}\b(?:como|el\s+proceso|los\s+pasos)" +
            @"|(?:i\s+want|i\s+need|i\s+would\s+like)\b.{0,32}\b(?:explanation|help|tutorial|guide|steps|information)\b)",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        private static readonly Regex NonCadArtifact = new Regex(
            @"\b(?:lista\s+de\s+compras|correo|email|mensaje|poema|cuento|ensayo|texto|resumen|recordatorio|cita\s+de\s+calendario|" +
            @"presentacion|diapositivas?|hoja\s+de\s+calculo|imagen|fotografia|cancion|shopping\s+list|e-?mail|poem|story|essay|" +
            @"reminder|calendar\s+event|presentation|slides?|spreadsheet|photo|song)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// This matches whether the tool or agent is named as subject or object. Classify uses it
        /// only when a '?' is present.
        /// </summary>
        private static readonly Regex ThirdPersonCapabilityInquiry = new Regex(
            @"^\s*(?:(?:" + CadActionVerb + @")\s+(?:solidworks|yibtools|el\s+agente|el\s+asistente)\b" +
            @"|^\s*(?:solidworks|yibtools|el\s+agente|el\s+asistente)\s+(?:(?:puede|podria)\s+)?(?:" + CadActionVerb + @")\b" +
            @"|^\s*(?:does|can|could)\s+(?:solidworks|yibtools|the\s+agent|the\s+assistant)\b" +
            @"|^\s*(?:solidworks|yibtools|the\s+agent|the\s+assistant)\s+(?:can|could|does)\b)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ExplanatoryQuestion = new Regex(
            @"^\s*(?:como|por\s+que|para\s+que|cuando|donde|cual\s+es\s+la\s+forma\s+de|que\s+debo\s+hacer\s+para|" +
            @"me\s+(?:puedes|podrias)\s+explicar\s+como|(?:explica|explicame|dime|cuentame|describe)\s+como|" +
            @"how|why|when|where|(?:can|could)\s+you\s+explain|tell\s+me\s+how)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex RequestedExplanation = new Regex(
            @"^\s*(?:(?:quiero|necesito|deseo|quisiera|me\s+gustaria)\s+(?:saber|entender|aprender)\b.{0,48}\b(?:como|si|por\s+que)" +
            @"|(?:quiero|necesito|deseo|quisiera)\s+que\s+me\s+(?:expliques|digas|muestres)\b.{0,32}\b(?:como|si|por\s+que)" +
            @"|(?:i\s+want|i\s+need|i\s+would\s+like)\s+to\s+(?:know|understand|learn)\b.{0,32}\b(?:how|whether|why)" +
            @"|please\s+(?:explain|tell\s+me|show\s+me)\s+(?:how|whether|why))\b",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        private static readonly Regex ModalActionQuestion = new Regex(
            @"^\s*(?:\?\s*)?(?:(?:me|nos)\s+)?(?:puedes|podrias|sabes|serias\s+capaz\s+de|can\s+you|could\s+you|would\s+you)\s+" +
            @"(?:por\s+favor\s+)?" +
            @"(?:hacer|crear|disenar|modelar|construir|generar|editar|modificar|cambiar|convertir|aplicar|eliminar|exportar|guardar|make|create|design|model|build|edit|modify|change|convert|apply|delete|export|save)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// "activ\w*" and "seleccionad\w*" take any ending, so "activa", "activo" and
        /// "seleccionadas" all count as a reference to the open model.
        /// </summary>
        private static readonly Regex ContextualCadReference = new Regex(
            @"\b(esto|eso|actual|existente|seleccionad\w*|activ\w*)\b" +
            @"|\b(?:este|esta)\s+(?:documento|pieza|parte|modelo|geometria|seleccion)\b" +
            @"|\b(?:documento|pieza|parte|modelo|geometria|seleccion)\s+(?:actual|activ\w*|existente|seleccionad\w*)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ContextualMutationRequest = new Regex(
            @"\b(?:lo|la|los|las)\s+(?:quiero|necesito|prefiero)\b" +
            @"|\b(?:quiero|necesito|prefiero)\s+(?:esto|eso|este|esta)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The rules run in a fixed order, and the first match wins. Every Conversation, CadQuery
        /// or Ambiguous exit placed before the mutation rules narrows what can reach CadMutation.
        /// Moving a guard below them widens mutation authority.
        /// </summary>
        public static AgentRequestIntent Classify(string text)
        {
            // Null, empty and whitespace-only input is treated as small talk and never reaches the
            // model.
            if (string.IsNullOrWhiteSpace(text)) return AgentRequestIntent.Conversation;

            // All patterns below are lowercase and unaccented and use no IgnoreCase, so they rely
            // on this normalized form.
            string normalized = Normalize(text);
            if (ConversationOnly.IsMatch(normalized)) return AgentRequestIntent.Conversation;
            bool cad = CadWords.IsMatch(normalized);
            bool contextualCadReference = ContextualCadReference.IsMatch(normalized);
            // Any '?' anywhere marks the text as a question, including one in the middle of a
            // multi-clause message.
            bool question = normalized.IndexOf('?') >= 0;
            // Presence of CAD nouns is intentionally insufficient for mutation.
            // Inspection is safe to expose; modification requires explicit
            // imperative intent so the model cannot accidentally mutate a model.
            bool commandShaped = CadActionWords.IsMatch(normalized);
            bool explicitCommand = ExplicitCadCommand.IsMatch(normalized);

            // A non-CAD artifact (poem, email) is small talk only when no CAD noun or model
            // reference also appears. "write an email about this pieza" continues down the rules.
            if (NonCadArtifact.IsMatch(normalized) && !cad && !contextualCadReference) return AgentRequestIntent.Conversation;
            // Negation handling sits after non-CAD artifact guards so rejecting unrelated
            // work such as writing a poem does not terminate every CAD turn. It still
            // runs before all affirmative mutation rules so an explicit negation cannot
            // grant CAD authority.
            if (NegatedCadAction.IsMatch(normalized) && !explicitCommand)
                // A negation with a question remains useful inspection when it also names
            // CAD state. Otherwise it cannot authorize command choice, mutation, or a
            // model-composed macro and is answered conversationally.
            return (cad || contextualCadReference) && ExplicitCadQueryCommand.IsMatch(normalized)
                ? AgentRequestIntent.CadQuery
                : (question && (cad || contextualCadReference) ? AgentRequestIntent.CadQuery : AgentRequestIntent.Conversation);
            // A statement about an action ("modificar la cota es facil") describes the operation
            // rather than requesting it.
            if (DescriptiveActionStatement.IsMatch(normalized)) return AgentRequestIntent.Conversation;
            if (ExplanationRequest.IsMatch(normalized)) return AgentRequestIntent.Conversation;
            // A "what is" question may still read the model when it points at the current model
            // ("que es esta pieza").
            if (GeneralCadKnowledgeQuestion.IsMatch(normalized) && !contextualCadReference) return AgentRequestIntent.Conversation;
            if (BeliefQuestion.IsMatch(normalized)) return AgentRequestIntent.Conversation;
            // A standalone Spanish noun phrase such as "extrusion del cubo" names CAD
            // geometry, but it is not itself a mutation command. Answer the topic
            // conversationally instead of falling through to the command interpreter.
            if (MetaCadTopic.IsMatch(normalized) && !contextualCadReference && !explicitCommand) return AgentRequestIntent.Conversation;
            // A third-person CAD/tool-status question is not authority to perform the
            // named operation. Commands require the command itself to be explicit.
            if (question && ThirdPersonCapabilityInquiry.IsMatch(normalized)) return AgentRequestIntent.Conversation;
            // A capability question never leads to mutation. At most it becomes a read-only query
            // when it names the open model.
            if (OpenCapabilityInquiry.IsMatch(normalized))
                return contextualCadReference ? AgentRequestIntent.CadQuery : AgentRequestIntent.Conversation;
            // A grammatically explicit request to explain a CAD concept is read-only.
            if (RequestedExplanation.IsMatch(normalized))
                return contextualCadReference ? AgentRequestIntent.CadQuery : AgentRequestIntent.Conversation;
            // This is set by TryClassifyGeneralAssistantInquiry and used only when that method
            // returns true.
            AgentRequestIntent generalIntent;
            // General-assistant inquiries should be informational, but a truthful
            // capability answer can mention CAD nouns and planned action verbs.
            // Remove that self-description before action/noun detection so it
            // cannot invoke SolidWorks, yet retain any separate operational task
            // the user adds in the same utterance for strict routing below.
            if (TryClassifyGeneralAssistantInquiry(normalized, out generalIntent)) return question && generalIntent == AgentRequestIntent.CadMutation ? AgentRequestIntent.Ambiguous : generalIntent;
            // "puedes crear...?" asks about ability, so the caller must confirm before any change
            // is made.
            if (ModalActionQuestion.IsMatch(normalized)) return AgentRequestIntent.Ambiguous;
            // Any explanatory question about a CAD concept remains informational even
            // when the concept uses an action verb; "how do I extrude?" is not an
            // instruction to perform the extruded-feature command. Such questions may
            // use read-only CAD context only when that context was named explicitly.
            if (ExplanatoryQuestion.IsMatch(normalized))
                return contextualCadReference ? AgentRequestIntent.CadQuery : AgentRequestIntent.Conversation;
            // Ask for clarification rather than exposing mutation authority to an
            // ambiguous mixed question such as "how do I extrude this?" or
            // "is it safe to delete the sketch?" The caller can then repeat the
            // explicit imperative or a read-only inspection cleanly.
            if (question && (explicitCommand || (ExplicitRequestFrame.IsMatch(normalized) && commandShaped) || commandShaped))
                return AgentRequestIntent.Ambiguous;
            // This guard must precede the contextual request and noun guards below:
            // grammatical questions about alternate modeling approaches remain
            // informational even when spoken in the first person, and the CAD noun
            // ("hole") is used as an example subject rather than as a command target.
            // Keep any explicit CAD context as a read-only request, because the
            // response path is still inspection-only and needs the model snapshot.
            // An explicit request prefix names the speech act before the task it asks
            // the assistant to prepare. Do not recursively prefer an embedded command
            // verb: "quiero extruir un cubo" is a request to make a CAD change, not a
            // conversational question about extrusion.
            if (question && contextualCadReference && !ExplicitRequestFrame.IsMatch(normalized) && !explicitCommand)
                return AgentRequestIntent.CadQuery;
            // Context-scoped action words are stronger than ordinary nouns for
            // commands, but they must not swallow Spanish imperatives.
            if (!question && ContextualMutationRequest.IsMatch(normalized) && (cad || commandShaped))
                return AgentRequestIntent.CadMutation;
            // An imperative at a clause start authorizes mutation only after every question and
            // negation guard above has passed.
            if (explicitCommand) return AgentRequestIntent.CadMutation;
            // A request frame such as "quiero" or "please" plus any action word, with no '?', also
            // counts as mutation: "quiero extruir un cubo".
            if (ExplicitRequestFrame.IsMatch(normalized) && commandShaped)
                return AgentRequestIntent.CadMutation;
            // A CAD noun or model reference plus a query verb or a '?' becomes a read-only
            // inspection.
            if ((cad || contextualCadReference) && (QueryWords.IsMatch(normalized) || question)) return AgentRequestIntent.CadQuery;
            // A CAD entity without a query/action frame is usually the subject of
            // an informational question, not authorization for a modeling turn.
            if (cad && !commandShaped) return AgentRequestIntent.CadQuery;
            // Some CAD operations are imperative verbs only and may omit the noun
            // that names the target ("design an extrude"). Ask rather than
            // treating the command as ordinary conversation.
            if (commandShaped) return AgentRequestIntent.Ambiguous;
            // This is reached only when there is no CAD noun, no model reference and no action
            // word.
            return AgentRequestIntent.Conversation;
        }

        /// <summary>
        /// This returns true whenever a self-question is present, even if nothing is left after
        /// removing it. In that case intent stays Conversation.
        /// </summary>
        private static bool TryClassifyGeneralAssistantInquiry(
            string normalized,
            out AgentRequestIntent intent)
        {
            intent = AgentRequestIntent.Conversation;
            if (string.IsNullOrWhiteSpace(normalized) || !GeneralAssistantInquiry.IsMatch(normalized))
                return false;

            // The self-question is replaced by a space rather than removed, so the words on either
            // side do not join into a false match.
            string withoutCapabilityDescription =
                GeneralAssistantInquiry.Replace(normalized, " ");
            // Remove greetings and connectives while preserving any genuine CAD
            // noun or operational verb, so a mixed request remains actionable.
            string remainder = Regex.Replace(
                withoutCapabilityDescription,
                @"\b(hola|buenas|y|e|tambien|ademas|por\s+favor)\b|[\s\?\!\.,;:]+",
                " ",
                RegexOptions.CultureInvariant).Trim();
            // The remainder is judged with the same mutation tests as Classify. For example,
            // "quien eres y borra la cara" leaves "borra la cara", which is a mutation.
            if (ExplicitCadCommand.IsMatch(remainder) ||
                (ExplicitRequestFrame.IsMatch(remainder) && CadActionWords.IsMatch(remainder)))
                intent = AgentRequestIntent.CadMutation;
            else if (CadWords.IsMatch(remainder) || ContextualCadReference.IsMatch(remainder))
                intent = AgentRequestIntent.CadQuery;
            return true;
        }


        /// <summary>
        /// Accents are folded and ¿ and ¡ are dropped. For example, "¿Diseñá?" becomes "disena?".
        /// </summary>
        internal static string Normalize(string text)
        {
            // Null is treated as an empty string instead of throwing.
            string formD = (text ?? "").Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(formD.Length);
            foreach (char c in formD)
            {
                // Accent folding is sufficient, but we also strip inverted Spanish
                // punctuation so patterns can treat ¿...? as ordinary question text.
                if (c == '¿' || c == '¡') continue;
                // After FormD decomposition, accents are separate combining marks. Dropping them
                // turns "ñ" into "n" and "é" into "e".
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(c);
            }
            // Recomposing to FormC and lowering with the invariant culture keeps the result the
            // same on every machine locale, matching the CultureInvariant option on the patterns.
            return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }
    }
}
