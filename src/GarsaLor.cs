/*
 * Supports a conversational CAD agent with several small helpers. One helper writes diagnostic
 * events to a size-rotated JSON-lines log, and another evaluates plain arithmetic typed as text.
 * Conversation memory strips accents from user text, lowercases it and matches it against Spanish
 * phrase patterns to classify it as a follow-up, confirmation, specification or cancellation.
 * Those classifications decide how far back the chat history is read and which successful mutating
 * tool results are restated to the model. Dimensions keep their values in SI units and parse
 * lengths and angles from text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    /// <summary>
    /// Appends one JSON object per line (utc, event, data) to a log under the user's local
    /// application data folder, swallowing every error.
    /// </summary>
    internal static class CadAgentDiagnostics
    {
        /// <summary>
        /// Serializes directory creation, rotation and append within this process so that lines do
        /// not interleave and rotation cannot race an append.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlredexTools",
            "Agent");
        private static readonly string FilePath = Path.Combine(Folder, "agent-events.jsonl");

        /// <summary>
        /// Serialization happens before the lock, so only file I/O is held under it. A null event
        /// name is logged as "event", and if Json.NET throws on the data, nothing is written.
        /// </summary>
        public static void Write(string eventName, object data)
        {
            try
            {
                var entry = new
                {
                    utc = DateTime.UtcNow,
                    @event = eventName ?? "event",
                    data = data
                };
                var line = JsonConvert.SerializeObject(entry, Formatting.None);
                lock (Sync)
                {
                    Directory.CreateDirectory(Folder);
                    // Rotation is checked before appending, so the live file passes 2 MiB only by
                    // the last line written, and the new line then starts a fresh file.
                    RotateIfNeeded();
                    File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // La telemetria nunca debe alterar el comportamiento de SolidWorks.
            }
        }

        /// <summary>Event with its data given as name/value pairs: Write("x", "a", 1, "b", 2).</summary>
        public static void Write(string eventName, params object[] pairs)
        {
            // Builds a dictionary from alternating keys and values. A trailing odd element is
            // dropped and a repeated key keeps its last value, so Write("x", "a", 1, "b") logs
            // {a:1}. A bare null argument binds here with pairs null, which the loop guard turns
            // into an empty dictionary.
            var data = new Dictionary<string, object>();
            for (int i = 0; pairs != null && i + 1 < pairs.Length; i += 2)
                data[Convert.ToString(pairs[i], CultureInfo.InvariantCulture) ?? ""] = pairs[i + 1];
            // The cast makes the call resolve to the single-object overload instead of this one.
            Write(eventName, (object)data);
        }

        private static void RotateIfNeeded()
        {
            var info = new FileInfo(FilePath);
            // Threshold is 2 * 1024 * 1024 = 2,097,152 bytes.
            if (!info.Exists || info.Length < 2L * 1024L * 1024L) return;
            var previous = Path.Combine(Folder, "agent-events.previous.jsonl");
            // Only one previous generation is kept. It is deleted first because File.Move throws
            // when the destination exists, and any I/O error here ends in Write's catch.
            if (File.Exists(previous)) File.Delete(previous);
            File.Move(FilePath, previous);
        }
    }

    /// <summary>
    /// Evaluates +, -, *, / with parentheses and unary signs. Each precedence level is its own
    /// recursive method (expression, term, factor, number), and operators associate to the left.
    /// </summary>
    internal static class CadArithmeticExpression
    {
        public static bool TryEvaluate(string text, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Commas become decimal points, so "1,5*2" gives 3 and "1,000" reads as 1.
            var parser = new Parser(text.Replace(',', '.'));
            if (!parser.TryParse(out value)) return false;
            // Overflow is rejected as well, for example "1e308*10" becomes infinity and returns
            // false.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private sealed class Parser
        {
            private readonly string _text;
            /// <summary>
            /// Shared cursor that every Try method advances. A failing branch does not restore it,
            /// except in TryParseNumber, so a false result ends the whole parse.
            /// </summary>
            private int _index;

            public Parser(string text)
            {
                _text = text ?? "";
            }

            public bool TryParse(out double value)
            {
                value = 0.0;
                SkipWhitespace();
                if (!TryParseExpression(out value)) return false;
                SkipWhitespace();
                // All input must be consumed: "2 3" parses 2, stops before "3" and fails.
                return _index == _text.Length;
            }

            private bool TryParseExpression(out double value)
            {
                if (!TryParseTerm(out value)) return false;
                while (true)
                {
                    SkipWhitespace();
                    if (!TryTake('+') && !TryTake('-')) return true;
                    // The operator was just consumed by TryTake, so it is read back from the
                    // previous position.
                    var op = _text[_index - 1];
                    double right;
                    if (!TryParseTerm(out right)) return false;
                    // Applied left to right: "10-4-3" is (10-4)-3 = 3.
                    value = op == '+' ? value + right : value - right;
                }
            }

            private bool TryParseTerm(out double value)
            {
                if (!TryParseFactor(out value)) return false;
                while (true)
                {
                    SkipWhitespace();
                    if (!TryTake('*') && !TryTake('/')) return true;
                    var op = _text[_index - 1];
                    double right;
                    if (!TryParseFactor(out right)) return false;
                    // A divisor below 1e-15 in magnitude fails the whole evaluation instead of
                    // producing infinity.
                    if (op == '/' && Math.Abs(right) < 1e-15) return false;
                    value = op == '*' ? value * right : value / right;
                }
            }

            private bool TryParseFactor(out double value)
            {
                value = 0.0;
                SkipWhitespace();
                var negative = false;
                // At most one sign per factor, and it binds tighter than * or /. "2--3" parses as
                // 2-(-3) = 5, but "--2" fails because the second '-' is neither '(' nor a digit.
                if (TryTake('+'))
                {
                    SkipWhitespace();
                }
                else if (TryTake('-'))
                {
                    negative = true;
                    SkipWhitespace();
                }

                if (TryTake('('))
                {
                    if (!TryParseExpression(out value)) return false;
                    SkipWhitespace();
                    if (!TryTake(')')) return false;
                }
                else if (!TryParseNumber(out value))
                {
                    return false;
                }

                // The sign is applied after parentheses too: "-(1+2)" gives -3.
                if (negative) value = -value;
                return true;
            }

            /// <summary>
            /// Accepts digits with an optional '.' and fraction, so ".5" and "5." are valid but "."
            /// alone is not, followed by an optional exponent.
            /// </summary>
            private bool TryParseNumber(out double value)
            {
                value = 0.0;
                var start = _index;
                var sawDigit = false;
                while (_index < _text.Length && char.IsDigit(_text[_index]))
                {
                    sawDigit = true;
                    _index++;
                }
                if (_index < _text.Length && _text[_index] == '.')
                {
                    _index++;
                    while (_index < _text.Length && char.IsDigit(_text[_index]))
                    {
                        sawDigit = true;
                        _index++;
                    }
                }
                if (!sawDigit)
                {
                    // Resets the cursor so that the caller sees nothing consumed.
                    _index = start;
                    return false;
                }
                if (_index < _text.Length && (_text[_index] == 'e' || _text[_index] == 'E'))
                {
                    // Records the position of 'e' and then steps past it.
                    var exponentStart = _index++;
                    if (_index < _text.Length && (_text[_index] == '+' || _text[_index] == '-')) _index++;
                    var digitsStart = _index;
                    while (_index < _text.Length && char.IsDigit(_text[_index])) _index++;
                    // An 'e' without exponent digits is backed out, so "2e" reads 2 and leaves
                    // "e", which then fails the end-of-input check.
                    if (_index == digitsStart) _index = exponentStart;
                }
                return double.TryParse(
                    _text.Substring(start, _index - start),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value);
            }

            private bool TryTake(char value)
            {
                if (_index >= _text.Length || _text[_index] != value) return false;
                _index++;
                return true;
            }

            private void SkipWhitespace()
            {
                while (_index < _text.Length && char.IsWhiteSpace(_text[_index])) _index++;
            }
        }
    }

    /// <summary>
    /// Chooses which chat messages and which text summaries feed the next model request. It keeps
    /// no state between calls.
    /// </summary>
    internal sealed class CadConversationMemory
    {
        /// <summary>
        /// The window starts at the task start. If the message there looks like a follow-up, the
        /// window reaches further back by max(6, limit/2) messages so the referenced work stays
        /// visible. With limit 20 and a follow-up at index 30, it starts at 20.
        /// </summary>
        public IList<AIChatMessage> BuildTaskContext(IList<AIChatMessage> history, int taskStartIndex, int recentMessageLimit)
        {
            var source = history ?? new List<AIChatMessage>();
            if (source.Count == 0) return new List<AIChatMessage>();
            var limit = Math.Max(8, recentMessageLimit);
            // Clamps an out-of-range start, so a negative value becomes 0 and a value past the end
            // becomes the last message.
            var safeStart = Math.Max(0, Math.Min(taskStartIndex, source.Count - 1));
            var candidate = source[safeStart];
            var start = IsPendingTaskFollowUp(candidate == null ? "" : candidate.Content)
                ? Math.Max(0, safeStart - Math.Max(6, limit / 2))
                : safeStart;
            var result = source
                .Skip(start)
                .Where(message => message != null)
                .ToList();
            if (result.Count <= limit) return result;
            var originalRequest = result.FirstOrDefault(message => message.Role == AIRole.User);
            // When trimming, keeps the last limit-1 messages and re-inserts the first user message
            // if it is not already among them. With 25 messages and limit 20 this gives that
            // request followed by the last 19 messages.
            var trimmed = result.TakeLastCompat(limit - 1).ToList();
            if (originalRequest != null && !trimmed.Contains(originalRequest)) trimmed.Insert(0, originalRequest);
            return trimmed;
        }

        /// <summary>
        /// Returns text only when the latest user message is a follow-up. The text restates up to 8
        /// successful mutating tool results and the last 6 user or assistant turns found in the
        /// 2*limit messages before it.
        /// </summary>
        public string BuildPlanningMemory(IList<AIChatMessage> history, int latestUserIndex, int recentMessageLimit, IEnumerable<AgentTool> tools)
        {
            var source = history ?? new List<AIChatMessage>();
            // Index 0 has nothing before it, and an index past the end is invalid, so both yield
            // "".
            if (latestUserIndex <= 0 || latestUserIndex >= source.Count) return "";
            var latestUser = source[latestUserIndex];
            if (latestUser == null || !IsPendingTaskFollowUp(latestUser.Content)) return "";
            var limit = Math.Max(12, recentMessageLimit);
            // With the minimum limit of 12 and latestUserIndex 50, end is 26 and the window covers
            // messages 26 to 49.
            var end = Math.Max(0, latestUserIndex - limit * 2);
            var mutatingTools = new HashSet<string>(
                (tools ?? Enumerable.Empty<AgentTool>())
                    .Where(tool => tool != null && tool.Mutating && !string.IsNullOrWhiteSpace(tool.Name))
                    .Select(tool => tool.Name),
                StringComparer.OrdinalIgnoreCase);
            var window = source
                .Skip(end)
                .Take(latestUserIndex - end)
                .Where(message => message != null)
                .ToList();
            var mutations = window
                .Where(message => message.Role == AIRole.Tool && mutatingTools.Contains(message.ToolName ?? "") && IsSuccessfulToolResult(message.Content))
                .TakeLastCompat(8)
                .ToList();
            // Without a confirmed mutation nothing is returned, even when earlier conversation
            // exists.
            if (mutations.Count == 0) return "";
            var conversation = window
                .Where(message => message.Role == AIRole.User || message.Role == AIRole.Assistant)
                .TakeLastCompat(6)
                .ToList();
            var builder = new StringBuilder();
            builder.AppendLine("Hechos confirmados del objeto activo por peticiones anteriores:");
            builder.AppendLine("Conserva estos parametros e identidades. No reconstruyas otro objeto ni inventes valores que los contradigan.");
            foreach (var message in conversation)
            {
                builder.Append(message.Role == AIRole.User ? "Usuario previo: " : "Resultado previo: ")
                       .AppendLine(Compact(message.Content, 500));
            }
            foreach (var mutation in mutations)
            {
                builder.Append("Mutacion confirmada [")
                       .Append(mutation.ToolName ?? "herramienta")
                       .Append("]: ")
                       .AppendLine(Compact(mutation.Content, 2400));
            }
            // Compact collapses all whitespace, so the line breaks appended above become single
            // spaces and the block leaves as one line of at most 12,000 characters.
            return Compact(builder.ToString(), 12000);
        }

        /// <summary>
        /// Matching runs on accent-free lowercase text, and an explicit cancellation always wins.
        /// Stems such as sig\w* or dej\w* match anywhere in the message, so most short instructions
        /// qualify.
        /// </summary>
        public bool IsPendingTaskFollowUp(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var normalized = Normalize(text);
            if (IsExplicitTaskCancellation(text)) return false;
            return Regex.IsMatch(normalized,
                @"\b(esto|eso|este|esta|anterior|actual|mismo|misma|hazlo|hazla|ponle|quitale|agregale)\b|\b(convert\w*|conviert\w*|transform\w*|cambi\w*|modific\w*|vuelv\w*|dej\w*)\b|\b(corr\w*|repar\w*|ajust\w*|redimension\w*|muev\w*|rot\w*|gir\w*|import\w*|cierr\w*)\b|\b(intent\w*|reintent\w*|proced\w*|continu\w*|sig\w*|aplic\w*|ejecut\w*|termin\w*)\b|^(si|ok|vale|dale|adelante|otra vez)\b|\b(no estas haciendo|no hiciste|todavia no|como sea|como consideres|como creas|mas profesional)\b",
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// The whole message must be only a confirmation phrase: "Sí, hazlo por favor!" matches,
        /// while "hazlo con 5 mm" does not.
        /// </summary>
        public bool IsExplicitExecutionConfirmation(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var normalized = Normalize(text);
            return Regex.IsMatch(
                normalized,
                @"^\s*(?:(?:si|ok|okay|vale|dale|adelante|confirmo)\s*,?\s+)?(?:hazlo|hazla|crealo|creala|ejecutalo|ejecutala|aplicalo|aplicala|procede)(?:\s+ahora|\s+por\s+favor)?[\s\.!]*$",
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// True for a short reply (at most 180 characters, no '?', no greeting or unsure opener)
        /// containing a digit or a unit, material, face or direction word. "10 mm" qualifies, but
        /// "gracias, 10 mm" does not.
        /// </summary>
        public bool IsLikelySpecificationResponse(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || IsExplicitTaskCancellation(text)) return false;
            var normalized = Normalize(text);
            if (normalized.Length > 180 || normalized.IndexOf('?') >= 0) return false;
            if (Regex.IsMatch(
                normalized,
                @"^\s*(?:hola|buenas|gracias|no\s+se|no\s+estoy\s+seguro|primero\s+explicame|solo\s+explicame)\b",
                RegexOptions.CultureInvariant)) return false;
            return Regex.IsMatch(
                normalized,
                @"\d|\b(?:mm|cm|m|in|ft|grados?|radianes?|acero|aluminio|plastico|material|cara|arista|cuerpo|plano|eje|superior|inferior|izquierda|derecha|frontal|posterior|primera|segunda|tercera|top|front|right|si|no|exterior|interior|centrado|como\s+consideres|valor\s+predeterminado)\b",
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Accepts null because Normalize maps it to "". Bare commands must make up the whole
        /// message, while the longer phrases may appear anywhere.
        /// </summary>
        public bool IsExplicitTaskCancellation(string text)
        {
            var normalized = Normalize(text);
            return Regex.IsMatch(
                normalized,
                @"^\s*(?:cancela|cancelar|deten|detente|aborta|abortar|olvidalo|dejalo(?:\s+como\s+esta)?)[\s\.!]*$|\b(?:no\s+lo\s+hagas|no\s+sigas|cancela\s+la\s+tarea|aborta\s+la\s+tarea)\b",
                RegexOptions.CultureInvariant);
        }

        private static string Normalize(string text)
        {
            // Decomposing to FormD splits accented letters into a base letter and combining marks,
            // and dropping those marks turns "Continúa" into "continua" and "añade" into "anade".
            var normalized = (text ?? "").Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(normalized.Length);
            foreach (var character in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                    builder.Append(char.ToLowerInvariant(character));
            }
            return builder.ToString().Normalize(NormalizationForm.FormC).Trim();
        }

        private static bool IsSuccessfulToolResult(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return false;
            try
            {
                var obj = JObject.Parse(content);
                return obj.Value<bool?>("ok") == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collapses whitespace and truncates to exactly maximumLength, counting the "..." suffix.
        /// With a maximum of 10, a 15-character text keeps 7 characters plus "...". A maximum of 3
        /// or less disables truncation.
        /// </summary>
        private static string Compact(string value, int maximumLength)
        {
            var text = Regex.Replace(value ?? "", @"\s+", " ").Trim();
            if (maximumLength <= 3 || text.Length <= maximumLength) return text;
            return text.Substring(0, maximumLength - 3) + "...";
        }

        /// <summary>
        /// Keeps the last limit messages (at least 8). When older ones are dropped, a leading
        /// system note gives their count and the distinct tools that succeeded in the journal. With
        /// 30 messages and limit 8, the result is the note plus messages 22 to 29.
        /// </summary>
        public IList<AIChatMessage> BuildContext(IList<AIChatMessage> history, CadTaskPlan plan, CadSessionState state, CadExecutionJournal journal, int recentMessageLimit)
        {
            var result = new List<AIChatMessage>();
            var source = history ?? new List<AIChatMessage>();
            var limit = Math.Max(8, recentMessageLimit);
            var firstRecent = Math.Max(0, source.Count - limit);
            if (firstRecent > 0)
            {
                var summary = new StringBuilder();
                summary.Append("Contexto anterior comprimido. ");
                summary.Append("Mensajes omitidos: ").Append(firstRecent).Append(". ");
                if (journal != null)
                {
                    var recentTools = string.Join(", ", journal.Records
                        .Where(r => r.Success)
                        .Select(r => r.ToolName)
                        .Distinct()
                        .ToArray());
                    if (!string.IsNullOrWhiteSpace(recentTools)) summary.Append("Herramientas confirmadas: ").Append(recentTools).Append(". ");
                }
                result.Add(new AIChatMessage { Role = AIRole.System, Content = summary.ToString() });
            }
            foreach (var message in source.Skip(firstRecent)) result.Add(message);
            return result;
        }

        /// <summary>
        /// Sections appear in this order: plan, state, the last 12 journal records, the next
        /// required step, then the fixed instruction, which is always present. Geometric progress
        /// is reported only for successes and recovery hints only for failures.
        /// </summary>
        public string BuildLiveContext(CadTaskPlan plan, CadSessionState state, CadExecutionJournal journal)
        {
            var builder = new StringBuilder();
            if (plan != null) builder.AppendLine("PLAN CAD ACTUAL:\n" + plan.ToPromptSummary());
            if (state != null) builder.AppendLine("ESTADO CAD ACTUAL:\n" + state.ToPromptSummary());
            if (journal != null && journal.Records.Count > 0)
            {
                builder.AppendLine("EJECUCION RECIENTE:");
                foreach (var record in journal.Records.TakeLastCompat(12))
                {
                    builder.Append("- ").Append(record.ToolName)
                        .Append(" [").Append(record.Capability).Append("] ")
                        .Append(record.Success ? "ok" : "fallo");
                    if (record.Success) builder.Append(record.HasGeometricProgress ? " con progreso geometrico" : " sin cambio geometrico");
                    if (!record.Success && !string.IsNullOrWhiteSpace(record.RecoveryHint)) builder.Append("; recuperacion: ").Append(record.RecoveryHint);
                    builder.AppendLine();
                }
            }
            var next = plan == null ? null : plan.NextPendingRequiredStep;
            if (next != null)
            {
                builder.AppendLine("SIGUIENTE FEATURE OBLIGATORIO:");
                builder.AppendLine(next.Id + " | " + next.Description + " | herramienta=" + (string.IsNullOrWhiteSpace(next.PreferredTool) ? "elige una compatible" : next.PreferredTool));
            }
            builder.AppendLine("Decide solo el siguiente feature pendiente. Emite una herramienta real, observa el resultado y no repitas operaciones confirmadas.");
            return builder.ToString();
        }
    }

    internal static class EnumerableCompatibilityExtensions
    {
        /// <summary>
        /// Materializes the whole sequence. A null source or a count of 0 or less gives an empty
        /// sequence, and a count beyond the length returns every element.
        /// </summary>
        public static IEnumerable<T> TakeLastCompat<T>(this IEnumerable<T> source, int count)
        {
            if (source == null) return Enumerable.Empty<T>();
            var materialized = source.ToArray();
            return materialized.Skip(Math.Max(0, materialized.Length - Math.Max(0, count)));
        }
    }

    /// <summary>
    /// Holds a dimension in SI units (meters or radians) alongside the text it came from.
    /// </summary>
    internal sealed class CadDimension
    {
        public string Name { get; set; }
        public double SiValue { get; set; }
        public string OriginalText { get; set; }
        public string Unit { get; set; }
        public CadUnitKind Kind { get; set; }
        public CadValueSource Source { get; set; }
        public bool IsSemanticallyAmbiguous { get; set; }
        public bool UsesDocumentUnit { get; set; }

        /// <summary>
        /// Converts only when Kind matches, otherwise SiValue is returned unchanged. For example,
        /// 0.025 m gives 25 mm and π/2 rad gives 90 degrees.
        /// </summary>
        public double Millimeters { get { return Kind == CadUnitKind.Length ? SiValue * 1000.0 : SiValue; } }
        public double Degrees { get { return Kind == CadUnitKind.Angle ? SiValue * 180.0 / Math.PI : SiValue; } }

        /// <summary>
        /// Bare numbers are read as millimeters by default, or as meters when assumeMillimeters is
        /// false. The uncertainty flag from the unit service is discarded.
        /// </summary>
        public static bool TryParseLength(string text, out double meters, bool assumeMillimeters = true)
        {
            bool ignoredUncertainty;
            return CadUnitService.TryParseLength(text, assumeMillimeters ? CadLengthUnit.Millimeter : CadLengthUnit.Meter, out meters, out ignoredUncertainty);
        }

        public static bool TryParseLength(string text, CadLengthUnit defaultUnit, out double meters)
        {
            bool ignoredUncertainty;
            return CadUnitService.TryParseLength(text, defaultUnit, out meters, out ignoredUncertainty);
        }

        public static bool TryParseAngle(string text, out double radians)
        {
            radians = 0.0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Accepts one signed number with an optional unit word and no other text, and a comma
            // is allowed as decimal separator. A degree symbol is not accepted.
            var match = Regex.Match(text.Trim(), @"^(?<value>[-+]?\d+(?:[\.,]\d+)?)\s*(?<unit>deg|degree|degrees|grados?|rad|radianes?)?$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success) return false;
            double value;
            if (!double.TryParse(match.Groups["value"].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
            var unit = (match.Groups["unit"].Value ?? "").ToLowerInvariant();
            // A missing unit or any degree word means degrees: "90" gives π/2, while "1,5 rad"
            // stays 1.5.
            radians = unit.StartsWith("rad", StringComparison.Ordinal) ? value : value * Math.PI / 180.0;
            return true;
        }
    }
}
