/*
 * Runs a chat-driven CAD agent that takes the latest user message from a shared history and
 * decides whether to answer it as conversation or run it as an inspection or a mutating SolidWorks
 * task. CAD tasks are planned, then driven turn by turn, with the next tool chosen either by the
 * validated plan or by the language model. Every tool call passes binding, policy, safety and
 * confirmation checks, runs inside its own transaction when it mutates, and is journaled with its
 * before and after state. A task ends only through deterministic verification and a commit of its
 * task checkpoint, or through FailTaskAsync with rollback. Pending-request fields carry an
 * unfinished request across user turns.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarsaLor
{
    /// <summary>
    /// Holds one conversation's transcript, the pending CAD request between user turns, and the
    /// current plan and state. Hosts append user messages, call RunTurnAsync, and observe progress
    /// through the public callback fields.
    /// </summary>
    internal sealed class AIAgentEngine
    {
        /// <summary>
        /// Set at the start of RunTurnAsync and cleared in its finally block through
        /// ExitRunningMode; a call made while it is true returns without doing anything.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Public so a host can force the flag off; it raises OnRunningStateChanged with false,
        /// matching the true notification raised when a run starts.
        /// </summary>
        public void ExitRunningMode()
        {
            IsRunning = false;
            OnRunningStateChanged?.Invoke(false);
        }
        /// <summary>
        /// The agent reaches SolidWorks through this object: tool lookup, argument normalization,
        /// session-state capture, validation images, and transaction begin, commit and rollback.
        /// </summary>
        private readonly SolidWorksAgentToolset _toolset;
        /// <summary>
        /// Provider settings are read through these factories when RunTurnAsync runs, so a change
        /// in the host's settings applies to the next run without rebuilding the engine.
        /// </summary>
        private readonly Func<IAIProvider> _providerFactory;
        private readonly Func<string> _modelFactory;
        private readonly Func<string> _apiKeyFactory;
        private readonly Func<string> _baseUrlFactory;
        /// <summary>
        /// The value read here is clamped to at least 1 for every run and to at most 64 for CAD
        /// tasks.
        /// </summary>
        private readonly Func<int> _maxTurnsFactory;
        /// <summary>
        /// When it yields true, effectively mutating tool calls ask NeedsConfirmation before they
        /// run.
        /// </summary>
        private readonly Func<bool> _requireConfirmationFactory;
        /// <summary>
        /// Optional; when null or when it yields blank text, the CAD system prompt gets no extra
        /// section.
        /// </summary>
        private readonly Func<string> _extraSystemPromptFactory;
        /// <summary>
        /// Collaborators are created once per engine and reused across every run of this instance.
        /// </summary>
        private readonly CadPlanningService _planningService = new CadPlanningService();
        private readonly CadToolSelector _toolSelector = new CadToolSelector();
        private readonly CadVerificationService _verificationService = new CadVerificationService();
        private readonly CadVisualVerifier _visualVerifier = new CadVisualVerifier();
        private readonly CadSafetyPolicy _safetyPolicy = new CadSafetyPolicy();
        private readonly CadExecutionPolicy _executionPolicy = new CadExecutionPolicy();
        /// <summary>
        /// Classifies follow-up text (cancellation, confirmation, specification reply) and builds
        /// the planning, live and task context sent to the model.
        /// </summary>
        private readonly CadConversationMemory _conversationMemory = new CadConversationMemory();
        private readonly AgentIntentResolver _intentResolver = new AgentIntentResolver();
        /// <summary>
        /// Starts as an empty delegate, while the other callbacks stay null until a host assigns
        /// them; every invocation still uses the null-conditional form.
        /// </summary>
        public Action<bool> OnRunningStateChanged = delegate { };

        /// <summary>
        /// Shared transcript. User entries come from AppendUserMessage; assistant replies, tool
        /// results and synthetic errors are appended during runs. Tool-role entries written by
        /// InjectToolResult are how the model learns of rejections, failures and reminders on its
        /// next turn.
        /// </summary>
        private readonly List<AIChatMessage> _history = new List<AIChatMessage>();
        /// <summary>
        /// Text of a CAD request waiting for clarification, confirmation or a specification; any
        /// non-blank value means a pending task exists.
        /// </summary>
        private string _pendingCadRequest;
        /// <summary>
        /// History index of the user message that opened the pending request, -1 when none; a
        /// resumed request starts its task context here.
        /// </summary>
        private int _pendingCadHistoryStart = -1;
        /// <summary>
        /// Mode the pending request would run in; Conversation when no single mutating mode could
        /// be inferred from its text.
        /// </summary>
        private CadTaskOperationMode _pendingCadOperationMode = CadTaskOperationMode.Conversation;
        /// <summary>
        /// True when an explicit confirmation from the user may execute the pending request in its
        /// stored mode.
        /// </summary>
        private bool _pendingCadExecutionConfirmable;
        /// <summary>
        /// True after the plan asked for a missing specification; a reply that merely looks like a
        /// specification then counts as a follow-up.
        /// </summary>
        private bool _pendingCadAwaitingSpecification;

        /// <summary>
        /// Stores the factories only; no provider is created and no setting is read until
        /// RunTurnAsync runs.
        /// </summary>
        public AIAgentEngine(
            SolidWorksAgentToolset toolset,
            Func<IAIProvider> providerFactory,
            Func<string> modelFactory,
            Func<string> apiKeyFactory,
            Func<string> baseUrlFactory,
            Func<int> maxTurnsFactory,
            Func<bool> requireConfirmationFactory,
            Func<string> extraSystemPromptFactory = null)
        {
            _toolset = toolset;
            _providerFactory = providerFactory;
            _modelFactory = modelFactory;
            _apiKeyFactory = apiKeyFactory;
            _baseUrlFactory = baseUrlFactory;
            _maxTurnsFactory = maxTurnsFactory;
            _requireConfirmationFactory = requireConfirmationFactory;
            _extraSystemPromptFactory = extraSystemPromptFactory;
        }

        // UI hooks
        public Action<string> OnAssistantDelta;
        /// <summary>
        /// Receives complete assistant texts; streaming fragments go to OnAssistantDelta instead.
        /// </summary>
        public Action<string> OnAssistantMessage;
        /// <summary>
        /// Tool name and serialized arguments, raised just before a tool runs and also when a
        /// binding, routing or policy check rejects the call.
        /// </summary>
        public Action<string, string> OnToolInvocation;
        /// <summary>
        /// Tool name and serialized result, including synthetic rejection and cancellation results
        /// that never reached the tool.
        /// </summary>
        public Action<string, string> OnToolResult;
        public Action<string> OnError;
        public Action<CadTaskPlan> OnPlanUpdated;
        /// <summary>
        /// Stage label, completed count and total count; totals passed by this class are kept at
        /// least 1 so a host can divide by them.
        /// </summary>
        public Action<string, int, int> OnProgressUpdated;
        /// <summary>
        /// Called with tool name and argument JSON before an effectively mutating tool runs when
        /// confirmation is required; a false answer returns a cancelled result with can_retry
        /// false, which the main loop treats as fatal. When null, nothing is asked.
        /// </summary>
        public Func<string, string, Task<bool>> NeedsConfirmation;

        public IReadOnlyList<AIChatMessage> History => _history;
        public CadTaskPlan CurrentPlan { get; private set; }
        public CadSessionState CurrentState { get; private set; }
        /// <summary>
        /// Reset to false when a run starts; set true when a task completes, a conversation reply
        /// is delivered, or the run stops to ask a clarification or selection question.
        /// </summary>
        public bool LastRunSucceeded { get; private set; }
        public string LastRunSummary { get; private set; }

        /// <summary>
        /// Clears the transcript and the pending request together, since the stored pending history
        /// index would otherwise point into an emptied list.
        /// </summary>
        public void ResetHistory()
        {
            _history.Clear();
            ClearPendingCadTask();
        }

        /// <summary>
        /// Restores every pending field to its no-task value. Called on explicit cancellation, task
        /// completion, planning or transaction-start failures, and when a conversational message
        /// arrives that does not continue the pending request.
        /// </summary>
        private void ClearPendingCadTask()
        {
            _pendingCadRequest = null;
            _pendingCadHistoryStart = -1;
            _pendingCadOperationMode = CadTaskOperationMode.Conversation;
            _pendingCadExecutionConfirmable = false;
            _pendingCadAwaitingSpecification = false;
        }

        /// <summary>
        /// Create, Modify, Delete and Export count as mutating; Inspect and Conversation do not.
        /// Export is included, so an export task also opens a task transaction.
        /// </summary>
        internal static bool IsMutatingOperationMode(CadTaskOperationMode operationMode)
        {
            return operationMode == CadTaskOperationMode.Create
                || operationMode == CadTaskOperationMode.Modify
                || operationMode == CadTaskOperationMode.Delete
                || operationMode == CadTaskOperationMode.Export;
        }

        /// <summary>
        /// A task-level checkpoint is opened exactly for the mutating modes, so an Inspect task
        /// runs without one, which TryValidateCompletedReadOnlyInspection also requires.
        /// </summary>
        internal static bool ShouldBeginTaskTransaction(CadTaskOperationMode operationMode)
        {
            return IsMutatingOperationMode(operationMode);
        }

        /// <summary>
        /// Accepts a freshly begun task checkpoint only if it can later undo the whole task:
        /// task-scoped, untouched by commit, rollback or undo recording, consistent with its
        /// baseline state, certified, and backed by a compensating action or a file snapshot. Any
        /// mismatch returns false; the caller then closes the checkpoint and stops before any tool
        /// runs.
        /// </summary>
        internal static bool IsUsableTaskCheckpoint(CadTransactionCheckpoint checkpoint)
        {
            // Rejects checkpoints that are not task-scoped, already committed or rolled back, lack
            // a baseline, disagree with it about whether a document was open, carry a signature
            // differing from a fresh CreateTaskSignature of the baseline, are NotCertified, or
            // have CertificationScope exactly cad_request. Null signature and scope compare as
            // empty strings.
            if (checkpoint == null || !checkpoint.IsTaskScope
                || checkpoint.Committed || checkpoint.RollbackAttempted || checkpoint.RolledBack
                || checkpoint.BaselineState == null || checkpoint.BaselineState.HasActiveDocument != checkpoint.HadActiveDocument
                || !string.Equals(checkpoint.BaselineSignature ?? "", CadTransactionStateComparer.CreateTaskSignature(checkpoint.BaselineState), StringComparison.Ordinal)
                || checkpoint.CertificationStatus == CadRollbackCertificationStatus.NotCertified
                || string.Equals(checkpoint.CertificationScope ?? "", "cad_request", StringComparison.Ordinal))
            {
                return false;
            }
            var strategy = checkpoint.RollbackStrategy;
            // Only CompensatingAction and SnapshotRequired are accepted, and no undo recording may
            // have begun and no undo group been committed, because the caller checks the
            // checkpoint right after beginning it, before any tool has run.
            if (!(strategy == CadRollbackStrategy.CompensatingAction
                    || strategy == CadRollbackStrategy.SnapshotRequired)
                || checkpoint.UndoRecordingStarted || checkpoint.UndoRecordingFinished
                || checkpoint.CommittedUndoGroups != 0)
            { return false; }
            // With no document open there is nothing to snapshot, so only a compensating
            // checkpoint with document type 0 and every document and snapshot field empty is
            // accepted.
            if (!checkpoint.HadActiveDocument)
            {
                return strategy == CadRollbackStrategy.CompensatingAction
                    && checkpoint.DocumentType == 0
                    && string.IsNullOrWhiteSpace(checkpoint.DocumentTitle)
                    && string.IsNullOrWhiteSpace(checkpoint.DocumentPath)
                    && !checkpoint.SnapshotCreated
                    && checkpoint.SnapshotBytes == 0L
                    && string.IsNullOrWhiteSpace(checkpoint.SnapshotPath)
                    && string.IsNullOrWhiteSpace(checkpoint.SnapshotMethod);
            }
            var baseline = checkpoint.BaselineState;
            var revision = baseline.DocumentRevision;
            // With a document open, the checkpoint's type, dirty flag, title and path must agree
            // with the baseline state and its revision token, which must be Available; titles and
            // paths compare case-insensitively, with null treated as empty.
            if (revision == null || !revision.Available
                || checkpoint.DocumentType != revision.DocumentType
                || checkpoint.DocumentWasDirty != baseline.IsDirty
                || !string.Equals(checkpoint.DocumentTitle ?? "", baseline.DocumentTitle ?? "", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(checkpoint.DocumentPath ?? "", baseline.DocumentPath ?? "", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(checkpoint.DocumentTitle ?? "", revision.DocumentTitle ?? "", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(checkpoint.DocumentPath ?? "", revision.DocumentPath ?? "", StringComparison.OrdinalIgnoreCase))
            { return false; }
            // The file on disk can stand for the document only when it is clean, has a path, and
            // that file exists; a dirty document's contents in memory differ from its file.
            bool verifiableFile = !checkpoint.DocumentWasDirty
                && !string.IsNullOrWhiteSpace(checkpoint.DocumentPath)
                && System.IO.File.Exists(checkpoint.DocumentPath);
            if (strategy == CadRollbackStrategy.CompensatingAction)
            {
                // A compensating checkpoint is accepted only when no verifiable file exists and no
                // snapshot was recorded. Example: a saved, unmodified part fails here and must use
                // SnapshotRequired, while a dirty or never-saved part passes.
                return !verifiableFile && !checkpoint.SnapshotCreated && checkpoint.SnapshotBytes == 0L
                    && string.IsNullOrWhiteSpace(checkpoint.SnapshotPath)
                    && string.IsNullOrWhiteSpace(checkpoint.SnapshotMethod);
            }
            // A snapshot checkpoint needs the verifiable source plus an existing snapshot made by
            // file_copy with a positive size, a 64-character SHA-256 string and a positive source
            // write time. The hash is only length-checked here, not recomputed.
            if (!verifiableFile || !checkpoint.SnapshotCreated || checkpoint.SnapshotBytes <= 0L
                || !string.Equals(checkpoint.SnapshotMethod ?? "", "file_copy", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(checkpoint.SnapshotSha256)
                || checkpoint.SnapshotSha256.Length != 64
                || checkpoint.SnapshotSourceLastWriteTimeUtcTicks <= 0L
                || string.IsNullOrWhiteSpace(checkpoint.SnapshotPath)
                || !System.IO.File.Exists(checkpoint.SnapshotPath))
            { return false; }
            // Path normalization and file-info calls can throw for malformed paths or for files
            // that disappear between checks; any exception makes the checkpoint unusable.
            try
            {
                string sourcePath = System.IO.Path.GetFullPath(checkpoint.DocumentPath);
                string snapshotPath = System.IO.Path.GetFullPath(checkpoint.SnapshotPath);
                string sourceExtension = System.IO.Path.GetExtension(sourcePath);
                // Only SolidWorks part, assembly and drawing extensions qualify as source
                // documents.
                bool cadDocument = string.Equals(sourceExtension, ".SLDPRT", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sourceExtension, ".SLDASM", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sourceExtension, ".SLDDRW", StringComparison.OrdinalIgnoreCase);
                // The snapshot must be a different file with the same extension, both files must
                // still have the recorded byte length, and the source must keep its recorded
                // last-write time, so any write to the source after the snapshot invalidates the
                // checkpoint.
                return cadDocument
                    && !string.Equals(sourcePath, snapshotPath, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(sourceExtension, System.IO.Path.GetExtension(snapshotPath), StringComparison.OrdinalIgnoreCase)
                    && new System.IO.FileInfo(sourcePath).Length == checkpoint.SnapshotBytes
                    && new System.IO.FileInfo(snapshotPath).Length == checkpoint.SnapshotBytes
                    && new System.IO.FileInfo(sourcePath).LastWriteTimeUtc.Ticks == checkpoint.SnapshotSourceLastWriteTimeUtcTicks;
            }
            catch { return false; }
        }

        /// <summary>
        /// Trims the message, or uses a generic failure text when blank, then appends a sentence
        /// for the rollback outcome: true says incomplete changes were reverted, false says full
        /// reversion could not be confirmed, and null adds nothing. A second call with null
        /// therefore only re-trims, which is what FailTaskAsync does.
        /// </summary>
        internal static string BuildTaskFailureMessage(string message, bool? rollbackResult)
        {
            string value = string.IsNullOrWhiteSpace(message) ? "La tarea no se pudo completar." : message.Trim();
            if (rollbackResult == true) { return value + " Los cambios incompletos fueron revertidos."; }
            return rollbackResult == false
                ? value + " No se pudo acreditar la reversion completa de los cambios."
                : value;
        }

        /// <summary>
        /// The model-based resolver may settle an ambiguous message as conversation or query, but
        /// cannot promote it to a mutation: Ambiguous plus CadMutation stays Ambiguous, so
        /// RunTurnAsync asks a clarification question instead of changing the model. When the
        /// syntactic intent is not Ambiguous, the semantic result passes through unchanged.
        /// </summary>
        internal static AgentRequestIntent ConstrainSemanticIntent(AgentRequestIntent syntacticIntent, AgentRequestIntent semanticIntent)
        {
            return syntacticIntent == AgentRequestIntent.Ambiguous && semanticIntent == AgentRequestIntent.CadMutation
                ? AgentRequestIntent.Ambiguous
                : semanticIntent;
        }

        /// <summary>
        /// Decides the mode the current message may run in, checking pending-request rules in a
        /// fixed order. Example: a confirmable pending Create and a reply that is an explicit
        /// confirmation classified as Conversation; the first checks miss, the intent is neither
        /// mutation nor query, and the final pending check returns Create.
        /// </summary>
        internal static CadTaskOperationMode ResolveAuthorizedOperationMode(
            string currentText,
            AgentRequestIntent currentIntent,
            bool hasPendingTask,
            bool isPendingFollowUp,
            bool isExplicitExecutionConfirmation,
            bool isPendingSpecification,
            bool pendingExecutionConfirmable,
            CadTaskOperationMode pendingOperationMode)
        {
            // A specification reply inherits the pending mode even when its own text would
            // classify differently, for example a reply that only gives a dimension.
            if (hasPendingTask && isPendingFollowUp && isPendingSpecification && pendingOperationMode != CadTaskOperationMode.Conversation)
                return pendingOperationMode;
            // An explicit confirmation of a request never marked confirmable executes nothing,
            // even when the confirmation text itself reads like a mutation.
            if (hasPendingTask && isPendingFollowUp && isExplicitExecutionConfirmation && !pendingExecutionConfirmable)
                return CadTaskOperationMode.Conversation;
            if (currentIntent == AgentRequestIntent.CadMutation)
            {
                // Inside a mutation, confirming a confirmable mutating pending request reuses its
                // stored mode; otherwise CadRequestSemantics classifies the current text on its
                // own.
                if (hasPendingTask && isPendingFollowUp && isExplicitExecutionConfirmation && pendingExecutionConfirmable
                    && IsMutatingOperationMode(pendingOperationMode))
                    return pendingOperationMode;
                return CadRequestSemantics.Classify(currentText, currentIntent);
            }
            // Queries become Inspect unless one of the pending-request rules above already decided
            // the mode.
            if (currentIntent == AgentRequestIntent.CadQuery)
                return CadTaskOperationMode.Inspect;
            if (hasPendingTask && isPendingFollowUp && isExplicitExecutionConfirmation && pendingExecutionConfirmable
                && IsMutatingOperationMode(pendingOperationMode))
                return pendingOperationMode;
            return CadTaskOperationMode.Conversation;
        }

        /// <summary>
        /// Decides whether this turn continues the pending request, reusing its text and history
        /// start, or starts fresh. It needs a pending task and a follow-up, and the resolved mode
        /// must equal the pending one, so a follow-up that moves from Create to Delete starts a new
        /// task instead of merging the two texts.
        /// </summary>
        internal static bool ShouldUsePendingCadContext(
            bool hasPendingTask,
            bool isPendingFollowUp,
            bool isExplicitExecutionConfirmation,
            bool isPendingSpecification,
            bool pendingExecutionConfirmable,
            AgentRequestIntent currentIntent,
            CadTaskOperationMode currentOperationMode,
            CadTaskOperationMode pendingOperationMode)
        {
            if (!hasPendingTask || !isPendingFollowUp)
                return false;
            // A specification reply continues the request only when its resolved mode is
            // non-conversational and equals the pending mode, which ResolveAuthorizedOperationMode
            // yields by inheriting any non-conversation pending mode.
            if (isPendingSpecification)
                return currentOperationMode != CadTaskOperationMode.Conversation
                    && currentOperationMode == pendingOperationMode;
            if (isExplicitExecutionConfirmation && pendingExecutionConfirmable
                && IsMutatingOperationMode(currentOperationMode)
                && currentOperationMode == pendingOperationMode)
                return true;
            if (currentIntent == AgentRequestIntent.CadMutation)
                return IsMutatingOperationMode(currentOperationMode) && currentOperationMode == pendingOperationMode;
            // Read-only follow-ups continue only an Inspect request; a question asked after a
            // pending mutation starts its own inspection.
            if (currentIntent == AgentRequestIntent.CadQuery)
                return currentOperationMode == CadTaskOperationMode.Inspect
                    && pendingOperationMode == CadTaskOperationMode.Inspect;
            return false;
        }

        /// <summary>
        /// Adds the message without running anything; RunTurnAsync uses only the last user entry,
        /// so appending several messages before a run makes the last one the request.
        /// </summary>
        public void AppendUserMessage(string text)
        {
            _history.Add(new AIChatMessage { Role = AIRole.User, Content = text });
        }

        /// <summary>
        /// Processes the latest user message in one call: it resolves intent, updates pending
        /// state, then answers conversationally or plans and runs a CAD task for up to maxTurns
        /// model turns. Handled failures end through FailTaskAsync and OnError; cancellation rolls
        /// back the task checkpoint and rethrows. The finally block runs on every exit, including
        /// early returns.
        /// </summary>
        public async Task RunTurnAsync(CancellationToken ct)
        {
            // A second call while a run is in progress returns at once without changing any state.
            if (IsRunning) { return; }
            IsRunning = true;
            LastRunSucceeded = false;
            LastRunSummary = "Tarea en curso.";
            OnRunningStateChanged?.Invoke(true);
            // The verification snapshot cache is cleared both here and in finally, so no cached
            // snapshot from an earlier run is read during this one.
            _toolset.ClearSheetMetalVerificationSnapshotCache();
            // Stays null for conversation and Inspect runs; RollbackTaskAsync returns null for a
            // null checkpoint, so failures there roll nothing back.
            CadTransactionCheckpoint taskCheckpoint = null;
            try
            {
                try
                {
                    IAIProvider provider = _providerFactory();
                    if (provider == null)
                    {
                        LastRunSummary = "No hay proveedor IA seleccionado.";
                        OnError?.Invoke(LastRunSummary);
                        return;
                    }
                    string model = _modelFactory();
                    if (string.IsNullOrWhiteSpace(model))
                    {
                        LastRunSummary = "No hay modelo seleccionado.";
                        OnError?.Invoke(LastRunSummary);
                        return;
                    }
                    string apiKey = _apiKeyFactory() ?? "";
                    string baseUrl = _baseUrlFactory();
                    // A zero or negative configured turn count still allows one turn.
                    int maxTurns = Math.Max(1, _maxTurnsFactory());
                    bool requireConfirm = _requireConfirmationFactory();
                    // The request is the last user message in history; with none, the text is
                    // empty and is classified like any other text.
                    int latestUserIndex = _history.FindLastIndex(m => m != null && m.Role == AIRole.User);
                    int contextStartIndex = latestUserIndex;
                    string latestUserText = latestUserIndex < 0 ? "" : _history[latestUserIndex].Content ?? "";
                    // A cheap syntactic classification runs first; only an Ambiguous result pays
                    // for a model call to resolve the intent.
                    AgentRequestIntent intent = CadIntentClassifier.Classify(latestUserText);
                    if (intent == AgentRequestIntent.Ambiguous)
                    {
                        OnProgressUpdated?.Invoke("Interpretando solicitud", 0, 1);
                        AgentIntentResolution resolution = await _intentResolver.ResolveAsync(provider, model, apiKey, baseUrl, latestUserText, ct).ConfigureAwait(false);
                        AgentRequestIntent semanticIntent = resolution.Intent;
                        intent = ConstrainSemanticIntent(intent, semanticIntent);
                        CadAgentDiagnostics.Write("intent.resolved", new
                        {
                            text = latestUserText,
                            semantic_intent = semanticIntent.ToString(),
                            effective_intent = intent.ToString(),
                            confidence = resolution.Confidence
                        });
                        // Still ambiguous: the text is stored as a pending request so the next
                        // reply can confirm it. It becomes confirmable only when
                        // TryClassifySingleMutatingOperation succeeds, and that operation becomes
                        // the pending mode. The run then succeeds after asking the question, with
                        // no plan, state capture or transaction.
                        if (intent == AgentRequestIntent.Ambiguous)
                        {
                            _pendingCadRequest = latestUserText;
                            _pendingCadHistoryStart = latestUserIndex;
                            _pendingCadExecutionConfirmable = CadRequestSemantics.TryClassifySingleMutatingOperation(latestUserText, out CadTaskOperationMode candidateMode);
                            _pendingCadOperationMode = _pendingCadExecutionConfirmable ? candidateMode : CadTaskOperationMode.Conversation;
                            _pendingCadAwaitingSpecification = false;
                            CurrentPlan = CadTaskPlan.CreateConversation(latestUserText);
                            OnPlanUpdated?.Invoke(CurrentPlan);
                            string clarification = string.IsNullOrWhiteSpace(resolution.ClarificationQuestion)
                                ? AgentIntentResolution.Clarify().ClarificationQuestion
                                : resolution.ClarificationQuestion.Trim();
                            EmitAssistantMessage(clarification);
                            LastRunSucceeded = true;
                            LastRunSummary = clarification;
                            OnProgressUpdated?.Invoke("Esperando confirmacion", 0, 1);
                            return;
                        }
                    }

                    bool hasPendingTask = !string.IsNullOrWhiteSpace(_pendingCadRequest);
                    // An explicit cancellation drops the pending request and forces Conversation
                    // intent, so that message neither resumes nor starts a CAD task.
                    bool isCancellation = _conversationMemory.IsExplicitTaskCancellation(latestUserText);
                    if (isCancellation)
                    {
                        ClearPendingCadTask();
                        hasPendingTask = false;
                        intent = AgentRequestIntent.Conversation;
                    }
                    // A message counts as a follow-up when conversation memory recognises it as
                    // one or, while a specification is awaited, when it merely looks like a
                    // specification answer.
                    bool isPendingFollowUp = hasPendingTask
                        && (_conversationMemory.IsPendingTaskFollowUp(latestUserText)
                            || (_pendingCadAwaitingSpecification && _conversationMemory.IsLikelySpecificationResponse(latestUserText)));
                    bool isExplicitConfirmation = isPendingFollowUp && _conversationMemory.IsExplicitExecutionConfirmation(latestUserText);
                    bool isPendingSpecification = isPendingFollowUp && _pendingCadAwaitingSpecification
                        && _conversationMemory.IsLikelySpecificationResponse(latestUserText);
                    // Both decisions read the pending values as they stood before this turn; the
                    // branches below are what change them.
                    CadTaskOperationMode operationMode = ResolveAuthorizedOperationMode(
                        latestUserText, intent, hasPendingTask, isPendingFollowUp, isExplicitConfirmation,
                        isPendingSpecification, _pendingCadExecutionConfirmable, _pendingCadOperationMode);
                    bool usePendingContext = ShouldUsePendingCadContext(
                        hasPendingTask, isPendingFollowUp, isExplicitConfirmation, isPendingSpecification,
                        _pendingCadExecutionConfirmable, intent, operationMode, _pendingCadOperationMode);
                    bool isCadTask = operationMode != CadTaskOperationMode.Conversation;
                    string taskText = latestUserText;
                    // Continuing: task context starts at the original request's user message, and
                    // the model sees the request plus this reply. Example: a pending "create a 50
                    // mm cube" followed by "make it 60" gives the first text, a newline, and the
                    // follow-up label with "make it 60".
                    if (usePendingContext)
                    {
                        contextStartIndex = Math.Max(0, _pendingCadHistoryStart);
                        taskText = _pendingCadRequest + "\nSeguimiento del usuario: " + latestUserText;
                    }
                    else if (isCadTask)
                    {
                        // A new CAD request replaces any pending one and is stored as confirmable
                        // in its resolved mode, so a later confirmation or specification can
                        // resume it.
                        _pendingCadRequest = latestUserText;
                        _pendingCadHistoryStart = latestUserIndex;
                        _pendingCadOperationMode = operationMode;
                        _pendingCadExecutionConfirmable = true;
                        _pendingCadAwaitingSpecification = false;
                    }
                    else if (!string.IsNullOrWhiteSpace(_pendingCadRequest))
                    {
                        // A conversational message that does not continue the pending request
                        // discards it.
                        ClearPendingCadTask();
                    }

                    // Conversation turns take a separate lightweight path with no tools, plan,
                    // state capture or transaction.
                    if (!isCadTask)
                    {
                        await RunConversationTurnAsync(provider, model, apiKey, baseUrl, latestUserText, ct).ConfigureAwait(false);
                        return;
                    }

                    // Per-run record of every executed tool with its before and after state;
                    // verification, inspection evidence and terminal-audit checks all read it.
                    var journal = new CadExecutionJournal();
                    // Failure counts keyed by tool-call signature, shared by every
                    // ExecuteToolForAgentAsync call in this run and removed for a signature when
                    // it succeeds.
                    var failureAttempts = new Dictionary<string, int>(StringComparer.Ordinal);
                    // Native tool calling is used only when the provider's Info.Id is ollama,
                    // compared case-insensitively, and the provider also implements
                    // IToolCallingAIProvider; other providers receive tool instructions in the
                    // prompt and answer with JSON text.
                    bool isOllama = provider.Info != null && string.Equals(provider.Info.Id, "ollama", StringComparison.OrdinalIgnoreCase);
                    IToolCallingAIProvider toolCallingProvider = isOllama ? provider as IToolCallingAIProvider : null;
                    maxTurns = Math.Min(maxTurns, 64);
                    // Prompt choice: the native-tool prompt in that case, a compact prompt for
                    // Ollama without native tools, and the full prompt otherwise; the
                    // reference-selection policy is appended to every variant.
                    string systemPrompt = toolCallingProvider != null
                        ? SolidWorksKnowledge.GetNativeToolSystemPrompt(_toolset)
                        : isOllama ? SolidWorksKnowledge.GetCompactSystemPrompt(_toolset) : SolidWorksKnowledge.GetSystemPrompt(_toolset);
                    systemPrompt += "\n\nPOLITICA PERMANENTE DE REFERENCIAS:\n" + CadPlanningService.BuildPermanentSelectionPolicy();
                    // The extra instructions are appended after the built-in prompt under their
                    // own header; null from the factory is treated as empty.
                    string extraPrompt = _extraSystemPromptFactory != null ? _extraSystemPromptFactory() ?? "" : "";
                    if (!string.IsNullOrWhiteSpace(extraPrompt))
                    {
                        systemPrompt += "\n\n================ INSTRUCCIONES EXTRA DEL USUARIO ================\n";
                        systemPrompt += extraPrompt.Trim();
                    }

                    // State is captured once before planning, without a rebuild, so the planner
                    // sees the document as it currently is.
                    CurrentState = await _toolset.CaptureSessionStateAsync(rebuild: false, ct: ct).ConfigureAwait(false);
                    string planningMemory = _conversationMemory.BuildPlanningMemory(_history, latestUserIndex, AlredexSettings.Current.AIAgent.RecentContextMessages, _toolset.Tools);
                    OnProgressUpdated?.Invoke("Planificando", 0, 1);
                    // With structured planning disabled, a fallback plan is built from the task
                    // text, using millimetres when no state could be captured.
                    if (AlredexSettings.Current.AIAgent.EnableStructuredPlanning)
                    {
                        CurrentPlan = await _planningService.BuildPlanAsync(provider, model, apiKey, baseUrl, taskText, CurrentState, _toolset.Tools, planningMemory, operationMode, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        CurrentPlan = CadTaskPlan.CreateFallback(taskText, CurrentState == null ? CadLengthUnit.Millimeter : CurrentState.LengthUnit);
                    }
                    // The authorized mode overrides whatever mode the planner produced, so
                    // transaction and verification rules follow the user's authorization.
                    CurrentPlan.OperationMode = operationMode;
                    // A plan without a positive retry limit takes the configured per-operation
                    // limit, at least 1; the constraint guard later uses it as its rejection
                    // budget.
                    if (CurrentPlan.MaxRetriesPerStep <= 0)
                    {
                        CurrentPlan.MaxRetriesPerStep = Math.Max(1, AlredexSettings.Current.AIAgent.MaxRetriesPerOperation);
                    }
                    OnPlanUpdated?.Invoke(CurrentPlan);
                    OnProgressUpdated?.Invoke("Plan listo", 0, Math.Max(1, CurrentPlan.RequiredStepCount));
                    CadAgentDiagnostics.Write("task.started", new
                    {
                        provider = provider.Info == null ? "unknown" : provider.Info.Id,
                        model,
                        intent = CurrentPlan.Intent,
                        document_type = CurrentPlan.DocumentType,
                        required_steps = CurrentPlan.RequiredStepCount
                    });
                    // A planning error ends the run before any transaction is opened and drops the
                    // pending request, so the next message starts fresh.
                    if (!string.IsNullOrWhiteSpace(CurrentPlan.PlanningError))
                    {
                        LastRunSummary = CurrentPlan.PlanningError.Trim();
                        OnError?.Invoke(LastRunSummary);
                        OnProgressUpdated?.Invoke("Plan no ejecutable", 0, 1);
                        ClearPendingCadTask();
                        return;
                    }
                    // The pending request stays but loses confirmability and now awaits a
                    // specification, so a bare confirmation cannot run it unchanged. No
                    // transaction has been opened yet, so nothing needs to be undone.
                    if (CurrentPlan.RequiresClarification)
                    {
                        _pendingCadExecutionConfirmable = false;
                        _pendingCadAwaitingSpecification = true;
                        string specificationQuestion = string.IsNullOrWhiteSpace(CurrentPlan.ClarificationQuestion)
                            ? "Necesito una especificacion critica adicional antes de modificar SolidWorks."
                            : CurrentPlan.ClarificationQuestion.Trim();
                        EmitAssistantMessage(specificationQuestion);
                        LastRunSucceeded = true;
                        LastRunSummary = specificationQuestion;
                        OnProgressUpdated?.Invoke("Esperando especificacion", 0, 1);
                        return;
                    }

                    // Mutating tasks get one task-level checkpoint before any tool runs; each
                    // mutating tool still opens its own per-tool transaction inside it.
                    if (ShouldBeginTaskTransaction(CurrentPlan.OperationMode))
                    {
                        try
                        {
                            taskCheckpoint = await _toolset.BeginTransactionAsync("task", ct).ConfigureAwait(false);
                        }
                        catch (Exception beginError)
                        {
                            LastRunSucceeded = false;
                            LastRunSummary = "No se inicio una transaccion CAD segura: " + beginError.Message;
                            OnError?.Invoke(LastRunSummary);
                            CadAgentDiagnostics.Write("task.transaction_start_failed", new
                            {
                                error = beginError.Message,
                                operationMode = CurrentPlan.OperationMode.ToString()
                            });
                            ClearPendingCadTask();
                            return;
                        }
                        // A checkpoint that fails IsUsableTaskCheckpoint is rolled back with a
                        // token that is never cancelled, to close it, and the task stops without
                        // running tools. The summary says whether the close was confirmed; a
                        // thrown cleanup error counts as not closed.
                        if (!IsUsableTaskCheckpoint(taskCheckpoint))
                        {
                            LastRunSucceeded = false;
                            bool checkpointClosed = false;
                            if (taskCheckpoint != null)
                            {
                                try
                                {
                                    checkpointClosed = await _toolset.RollbackTransactionAsync(taskCheckpoint, CancellationToken.None).ConfigureAwait(false);
                                }
                                catch (Exception cleanupError)
                                {
                                    CadAgentDiagnostics.Write("task.transaction_start_cleanup_failed", new
                                    {
                                        error = cleanupError.Message,
                                        operationMode = CurrentPlan.OperationMode.ToString()
                                    });
                                }
                            }
                            LastRunSummary = checkpointClosed
                                ? "No se inicio una transaccion CAD con el respaldo requerido. El checkpoint incompleto fue cerrado."
                                : "No se inicio una transaccion CAD con el respaldo requerido y no se pudo acreditar el cierre del checkpoint incompleto.";
                            OnError?.Invoke(LastRunSummary);
                            CadAgentDiagnostics.Write("task.transaction_start_failed", new
                            {
                                reason = "invalid_checkpoint",
                                checkpoint_closed = checkpointClosed,
                                operationMode = CurrentPlan.OperationMode.ToString()
                            });
                            ClearPendingCadTask();
                            return;
                        }
                    }

                    // Loop guards shared by the closure and the turn loop: identical-call streak,
                    // mutations without progress, turns without a tool, Ollama empty-reply
                    // retries, refused premature finishes, constraint rejections per signature,
                    // and signatures whose failure already triggered one plan repair.
                    int consecutiveSameToolCount = 0;
                    string lastExecutedToolSignature = null;
                    int turnsWithoutTool = 0;
                    int emptyResponseRetries = 0;
                    int consecutiveMutationsWithoutProgress = 0;
                    int prematureFinishAttempts = 0;
                    var constraintRejections = new Dictionary<string, int>(StringComparer.Ordinal);
                    var repairedSignatures = new HashSet<string>(StringComparer.Ordinal);

                    // Runs one tool and aborts repeated identical calls or mutations that make no progress.
                    Func<string, JObject, Task<object>> executeTool = async (tName, tArgs) =>
                    {
                        // Calls with the same lowercased tool name and identical serialized
                        // arguments form a streak. Example: four consecutive calls of one tool
                        // with the same arguments give counts 1, 2, 3, 4; the fourth injects a
                        // system error and throws, and the caller turns that exception into
                        // FailTaskAsync.
                        string executedSignature = BuildToolCallSignature(tName, tArgs);
                        if (string.Equals(executedSignature, lastExecutedToolSignature, StringComparison.Ordinal))
                        {
                            consecutiveSameToolCount++;
                        }
                        else
                        {
                            consecutiveSameToolCount = 1;
                        }
                        lastExecutedToolSignature = executedSignature;
                        if (consecutiveSameToolCount > 3)
                        {
                            InjectToolResult("system_error", new
                            {
                                ok = false,
                                error = "Bucle infinito abortado: ejecutaste la misma llamada a '" + tName + "' repetidamente sin exito."
                            });
                            throw new Exception("Bucle infinito detectado");
                        }
                        // Counts taken before the call let the closure tell whether this call
                        // added a journal record and whether it completed a required step.
                        int journalCountBefore = journal.Records.Count;
                        int completedStepsBefore = CurrentPlan == null ? 0 : CurrentPlan.CompletedRequiredStepCount;
                        object executionResult = await ExecuteToolForAgentAsync(tName, tArgs, requireConfirm, CurrentPlan, journal, failureAttempts, ct).ConfigureAwait(false);
                        // A record belongs to this call only if the journal grew; calls rejected
                        // before execution add no record and so never count as mutations.
                        CadExecutionRecord executedRecord = journal.Records.Count > journalCountBefore ? journal.Records.LastOrDefault() : null;
                        AgentTool executedTool = _toolset.Find(tName);
                        // Mutation is judged on the arguments actually executed, read back from
                        // the record, because planned API binding may have replaced the supplied
                        // ones.
                        TryParseArguments(executedRecord == null ? null : executedRecord.ArgumentsJson, out JObject executedArguments);
                        if (executedRecord != null && executedRecord.Success && executedTool != null
                            && IsEffectivelyMutating(executedTool, executedArguments))
                        {
                            bool planAdvanced = CurrentPlan != null && CurrentPlan.CompletedRequiredStepCount > completedStepsBefore;
                            // A successful mutation that neither changed geometry nor completed a
                            // required step increments the counter, and any progress resets it to
                            // 0, so the third consecutive no-progress mutation aborts the task.
                            consecutiveMutationsWithoutProgress = NextMutationWithoutProgressCount(consecutiveMutationsWithoutProgress, executedTool, executedRecord, planAdvanced);
                            if (consecutiveMutationsWithoutProgress > 2)
                            {
                                InjectToolResult("system_error", new
                                {
                                    ok = false,
                                    error = "Bucle sin progreso abortado: las ultimas operaciones mutantes no cambiaron la geometria ni el arbol de operaciones."
                                });
                                throw new Exception("Bucle sin progreso geometrico detectado");
                            }
                        }
                        return executionResult;
                    };

                    // Each iteration is one model turn. Retries, rejections and reminders also
                    // consume a turn through continue, and leaving the loop normally fails the
                    // task on the turn limit.
                    for (int turn = 0; turn < maxTurns; turn++)
                    {
                        ct.ThrowIfCancellationRequested();
                        // State is recaptured at the start of every turn, and the plan's unit
                        // constraints are rebased onto the document's current length unit before
                        // context is built.
                        CurrentState = await _toolset.CaptureSessionStateAsync(rebuild: false, ct: ct).ConfigureAwait(false);
                        if (CurrentPlan != null && CurrentState != null)
                        {
                            CurrentPlan.RebaseDocumentUnitConstraints(CurrentState.LengthUnit);
                        }
                        // The system message joins the fixed prompt with live plan, state and
                        // journal context; the history from the task's context start follows it.
                        string liveContext = _conversationMemory.BuildLiveContext(CurrentPlan, CurrentState, journal);
                        var turnMessages = new List<AIChatMessage>
                        {
                            new AIChatMessage
                            {
                                Role = AIRole.System,
                                Content = systemPrompt + "\n\n================ CONTEXTO DE EJECUCION ================\n" + liveContext
                            }
                        };
                        turnMessages.AddRange(_conversationMemory.BuildTaskContext(_history, contextStartIndex, AlredexSettings.Current.AIAgent.RecentContextMessages));

                        string assistantFull = "";
                        try
                        {
                            // With structured planning on, a pending required step whose preferred
                            // tool exists is dispatched directly as a JSON decision and the model
                            // is not called this turn; the model is consulted only when no such
                            // step is available.
                            if (AlredexSettings.Current.AIAgent.EnableStructuredPlanning && TryBuildPlannedToolDecision(CurrentPlan, out string plannedDecision))
                            {
                                assistantFull = plannedDecision;
                                CadPlanStep dispatchedStep = CurrentPlan.NextPendingRequiredStep;
                                CadAgentDiagnostics.Write("plan.step.dispatched", new
                                {
                                    step = dispatchedStep?.Id,
                                    tool = dispatchedStep?.PreferredTool,
                                    source = "validated_ai_plan"
                                });
                            }
                            else if (toolCallingProvider != null)
                            {
                                assistantFull = await toolCallingProvider.StreamChatWithToolsAsync(
                                    turnMessages,
                                    model,
                                    apiKey,
                                    baseUrl,
                                    GetNativeToolsForTurn(taskText, CurrentPlan, CurrentState),
                                    delta => OnAssistantDelta?.Invoke(delta),
                                    ct).ConfigureAwait(false);
                            }
                            else
                            {
                                assistantFull = await provider.StreamChatAsync(
                                    turnMessages,
                                    model,
                                    apiKey,
                                    baseUrl,
                                    delta => OnAssistantDelta?.Invoke(delta),
                                    ct).ConfigureAwait(false);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation passes through to the outer handler, which rolls back
                            // the task checkpoint.
                            throw;
                        }
                        catch (Exception providerError)
                        {
                            // For Ollama's empty-reply errors the planned next step is used when
                            // one exists; otherwise up to two retries inject a reminder and start
                            // a new turn. Any other provider error, or a third consecutive empty
                            // reply, fails the task.
                            if (isOllama && IsEmptyProviderResponse(providerError) && TryBuildPlannedToolDecision(CurrentPlan, out string fallbackDecision))
                            {
                                assistantFull = fallbackDecision;
                                CadAgentDiagnostics.Write("provider.planned_call_fallback", new
                                {
                                    provider = "ollama",
                                    model,
                                    error = providerError.Message,
                                    step = CurrentPlan.NextPendingRequiredStep == null ? null : CurrentPlan.NextPendingRequiredStep.Id
                                });
                            }
                            else if (isOllama && IsEmptyProviderResponse(providerError) && emptyResponseRetries < 2)
                            {
                                emptyResponseRetries++;
                                InjectToolResult("provider_retry", new
                                {
                                    success = false,
                                    error = "Ollama devolvio una respuesta vacia.",
                                    suggested_fix = "Revisa el plan y ejecuta exactamente la siguiente herramienta pendiente; no repitas pasos completados.",
                                    attempt = emptyResponseRetries
                                });
                                continue;
                            }
                            else
                            {
                                string providerFailure = "Error llamando a LLM: " + providerError.Message;
                                await FailTaskAsync(taskCheckpoint, providerFailure).ConfigureAwait(false);
                                OnError?.Invoke(LastRunSummary);
                                return;
                            }
                        }

                        // A usable reply resets the empty-reply counter and is stored in history
                        // whether or not it contains a tool call.
                        emptyResponseRetries = 0;
                        _history.Add(new AIChatMessage { Role = AIRole.Assistant, Content = assistantFull });
                        // The raw reply is forwarded as a visible message only when OllamaProvider
                        // recognises it as tool-decision text for the registered tools.
                        if (OllamaProvider.IsToolDecisionText(assistantFull, _toolset.Tools))
                        {
                            OnAssistantMessage?.Invoke(assistantFull);
                        }

                        bool toolCallHandled = false;
                        // Each balanced JSON object in the reply is handled in order as a
                        // candidate tool call, so one reply can run several tools in one turn;
                        // objects that fail to parse are skipped.
                        foreach (Match match in ToolCallRegex.Matches(assistantFull))
                        {
                            ct.ThrowIfCancellationRequested();
                            JObject parsed;
                            try { parsed = JObject.Parse(match.Value); }
                            catch (Exception) { continue; }

                            // The tool name is the first present value among tool, action, name, a
                            // string-valued function and tool_call, so several reply shapes are
                            // accepted.
                            string toolName = parsed.Value<string>("tool")
                                ?? parsed.Value<string>("action")
                                ?? parsed.Value<string>("name")
                                ?? (parsed["function"] as JValue)?.Value<string>()
                                ?? parsed.Value<string>("tool_call");
                            // An object with no tool name but with response or message text gets a
                            // reminder to finish or run the next pending step; with neither field
                            // it gets a parse error. Both count as handled, so no tool-less
                            // reminder follows this turn.
                            if (string.IsNullOrEmpty(toolName))
                            {
                                string responseText = parsed.Value<string>("response") ?? parsed.Value<string>("message");
                                if (string.IsNullOrEmpty(responseText))
                                {
                                    InjectToolResult("parse_error", new { ok = false, error = "JSON no tiene propiedad 'tool'. Usa el formato correcto." });
                                }
                                else
                                {
                                    InjectToolResult("system_reminder", new
                                    {
                                        success = false,
                                        message = CurrentPlan.IsReadyForDeterministicVerification(CurrentState)
                                            ? "La geometria esta lista para verificacion. Finaliza la tarea con finish_task."
                                            : "Aun no has completado la peticion. Ejecuta una herramienta valida para el siguiente paso pendiente.",
                                        pending = CurrentPlan.GetPendingRequiredStepSummaries()
                                    });
                                }
                                toolCallHandled = true;
                                continue;
                            }

                            // Arguments come from args, arguments or parameters; when none is an
                            // object, the whole object minus the name and text keys is used, so a
                            // flat call such as {"tool":"x","depth":5} passes depth directly.
                            JObject toolArgs = parsed["args"] as JObject ?? parsed["arguments"] as JObject ?? parsed["parameters"] as JObject;
                            if (toolArgs == null)
                            {
                                toolArgs = new JObject(parsed);
                                toolArgs.Remove("tool");
                                toolArgs.Remove("action");
                                toolArgs.Remove("name");
                                toolArgs.Remove("function");
                                toolArgs.Remove("tool_call");
                                toolArgs.Remove("response");
                                toolArgs.Remove("message");
                            }

                            // A finish request is refused while required steps remain; the third
                            // refused finish since the last successful tool or accepted finish
                            // fails the task.
                            if (IsFinishTask(toolName))
                            {
                                if (!CurrentPlan.IsReadyForDeterministicVerification(CurrentState))
                                {
                                    prematureFinishAttempts++;
                                    CadPlanStep pendingStep = CurrentPlan.NextPendingRequiredStep;
                                    CadAgentDiagnostics.Write("task.premature_finish_rejected", new
                                    {
                                        attempts = prematureFinishAttempts,
                                        next_step = pendingStep?.Description,
                                        capability = pendingStep?.Capability,
                                        tool = pendingStep?.PreferredTool,
                                        pending = CurrentPlan.GetPendingRequiredStepSummaries()
                                    });
                                    InjectToolResult("cad_plan", new
                                    {
                                        success = false,
                                        error = "No se puede finalizar porque quedan pasos CAD obligatorios pendientes.",
                                        next_step = pendingStep?.Description,
                                        capability = pendingStep?.Capability,
                                        tool = pendingStep?.PreferredTool,
                                        pending = CurrentPlan.GetPendingRequiredStepSummaries(),
                                        suggested_fix = "Ejecuta el siguiente paso pendiente. No repitas operaciones completadas."
                                    });
                                    if (prematureFinishAttempts >= 3)
                                    {
                                        string prematureFailure = "El modelo intento finalizar tres veces con pasos obligatorios pendientes.";
                                        await FailTaskAsync(taskCheckpoint, prematureFailure).ConfigureAwait(false);
                                        OnError?.Invoke(LastRunSummary);
                                        return;
                                    }
                                    toolCallHandled = true;
                                    continue;
                                }

                                prematureFinishAttempts = 0;
                                // When verification before finish is on and no terminal
                                // sheet-metal audit is completed, the state is captured again,
                                // rebuilt for mutating modes, the inspect and verify capabilities
                                // are credited from that capture, and deterministic verification
                                // must pass; a failure goes back to the model and the finish
                                // waits.
                                if (AlredexSettings.Current.AIAgent.VerifyBeforeFinish)
                                {
                                    if (!HasCompletedTerminalStatePreservingAudit(CurrentPlan))
                                    {
                                        CurrentState = await _toolset.CaptureSessionStateAsync(ShouldRebuildForFinalVerification(CurrentPlan.OperationMode), ct).ConfigureAwait(false);
                                        if (CurrentState != null && CurrentState.HasActiveDocument)
                                        {
                                            CurrentPlan.MarkCapabilityCompleted("inspect", "get_active_doc_info");
                                            if (CurrentState.RebuildSucceeded)
                                            {
                                                CurrentPlan.MarkCapabilityCompleted("verify", "rebuild_model");
                                            }
                                        }
                                        var finishVerification = _verificationService.Verify(CurrentPlan, CurrentState, journal);
                                        if (!finishVerification.Success)
                                        {
                                            CadAgentDiagnostics.Write("task.verification_rejected", new
                                            {
                                                finishVerification.Summary,
                                                finishVerification.Errors,
                                                finishVerification.Warnings,
                                                pending = CurrentPlan.GetPendingRequiredStepSummaries()
                                            });
                                            InjectToolResult("cad_verification", new
                                            {
                                                success = false,
                                                finishVerification.Summary,
                                                finishVerification.Errors,
                                                finishVerification.Warnings,
                                                suggested_fix = "Completa solamente los pasos pendientes y vuelve a verificar antes de finalizar."
                                            });
                                            OnProgressUpdated?.Invoke("Verificacion pendiente", CurrentPlan.CompletedRequiredStepCount, Math.Max(1, CurrentPlan.RequiredStepCount));
                                            toolCallHandled = true;
                                            continue;
                                        }
                                    }
                                    // Complex plans also need a captured validation image to pass
                                    // the visual verifier when visual verification is enabled.
                                    if (CurrentPlan.IsComplex && AlredexSettings.Current.AIAgent.EnableVisualVerification)
                                    {
                                        string validationImagePath = await _toolset.CaptureValidationImageAsync(ct).ConfigureAwait(false);
                                        CadVisualVerificationResult visualResult = _visualVerifier.Verify(validationImagePath);
                                        CadAgentDiagnostics.Write("task.visual_verification", new
                                        {
                                            visualResult.Success,
                                            visualResult.Error,
                                            visualResult.Width,
                                            visualResult.Height,
                                            visualResult.Contrast,
                                            ink_ratio = visualResult.ForegroundRatio
                                        });
                                        if (!visualResult.Success)
                                        {
                                            InjectToolResult("cad_visual_verification", new
                                            {
                                                success = false,
                                                visualResult.Error,
                                                suggested_fix = "Ajusta la vista o completa la geometria faltante antes de finalizar."
                                            });
                                            OnProgressUpdated?.Invoke("Verificacion visual pendiente", CurrentPlan.CompletedRequiredStepCount, Math.Max(1, CurrentPlan.RequiredStepCount));
                                            toolCallHandled = true;
                                            continue;
                                        }
                                    }
                                }

                                // A completed terminal audit is re-run against the current
                                // document before committing; if the refresh does not confirm it,
                                // the audit step is reopened and the finish waits for a later
                                // turn.
                                bool finishAuditNeedsRefresh = HasCompletedTerminalStatePreservingAudit(CurrentPlan);
                                if (finishAuditNeedsRefresh)
                                {
                                    finishAuditNeedsRefresh = !await RefreshAndValidateTerminalStateAuditAsync(CurrentPlan, journal, failureAttempts, ct).ConfigureAwait(false);
                                }
                                if (finishAuditNeedsRefresh)
                                {
                                    toolCallHandled = true;
                                    continue;
                                }
                                // After a refreshed audit, full verification runs once more on the
                                // refreshed state before the commit.
                                if (HasCompletedTerminalStatePreservingAudit(CurrentPlan))
                                {
                                    var finishTerminalVerification = _verificationService.Verify(CurrentPlan, CurrentState, journal);
                                    if (!finishTerminalVerification.Success)
                                    {
                                        InjectToolResult("cad_verification", new
                                        {
                                            success = false,
                                            finishTerminalVerification.Summary,
                                            finishTerminalVerification.Errors,
                                            finishTerminalVerification.Warnings,
                                            suggested_fix = "Repite la auditoria terminal antes de finalizar."
                                        });
                                        toolCallHandled = true;
                                        continue;
                                    }
                                }
                                // The commit revision comes only from a proven terminal audit.
                                // Without a completed audit the token is null and the commit
                                // proceeds without it, but a completed audit that yields no usable
                                // token fails the task.
                                CadDocumentRevisionToken finishRevision = GetTerminalCommitRevisionToken(CurrentPlan, journal, CurrentState);
                                if (HasCompletedTerminalStatePreservingAudit(CurrentPlan) && finishRevision == null)
                                {
                                    string revisionFailure = "La auditoria terminal no produjo un token nativo utilizable para confirmar la transaccion.";
                                    await FailTaskAsync(taskCheckpoint, revisionFailure).ConfigureAwait(false);
                                    OnError?.Invoke(LastRunSummary);
                                    return;
                                }
                                // Committing the task checkpoint is the last gate; a refused
                                // commit fails the task with rollback.
                                bool finishCommitted = await _toolset.CommitTransactionAsync(taskCheckpoint, finishRevision, ct).ConfigureAwait(false);
                                if (!finishCommitted)
                                {
                                    string commitFailure = "No se pudo cerrar de forma segura la transaccion CAD.";
                                    await FailTaskAsync(taskCheckpoint, commitFailure).ConfigureAwait(false);
                                    OnError?.Invoke(LastRunSummary);
                                    return;
                                }
                                // The finish message, if any, is added to history and shown;
                                // otherwise a fixed completion summary is used.
                                string finishMessage = ExtractFinishTaskMessage(parsed, toolArgs);
                                if (!string.IsNullOrWhiteSpace(finishMessage))
                                {
                                    _history.Add(new AIChatMessage { Role = AIRole.Assistant, Content = finishMessage });
                                    OnAssistantMessage?.Invoke(finishMessage);
                                }
                                LastRunSucceeded = true;
                                LastRunSummary = string.IsNullOrWhiteSpace(finishMessage) ? "Tarea CAD verificada y completada." : finishMessage;
                                ClearPendingCadTask();
                                CadAgentDiagnostics.Write("task.completed", new
                                {
                                    completedRequiredSteps = CurrentPlan.CompletedRequiredStepCount,
                                    requiredSteps = CurrentPlan.RequiredStepCount,
                                    body_count = CurrentState == null ? 0 : CurrentState.BodyCount,
                                    feature_count = CurrentState == null ? 0 : CurrentState.FeatureCount
                                });
                                OnProgressUpdated?.Invoke("Completado", Math.Max(1, CurrentPlan.RequiredStepCount), Math.Max(1, CurrentPlan.RequiredStepCount));
                                return;
                            }

                            // Missing metadata is built from the tool and stored on it, so later
                            // lookups reuse the same object.
                            AgentTool requestedTool = _toolset.Find(toolName);
                            CadToolMetadata requestedMetadata = requestedTool == null
                                ? null
                                : requestedTool.Metadata ?? (requestedTool.Metadata = CadToolMetadata.FromTool(requestedTool));
                            // The pending step is found before arguments are merged, so the
                            // constraint guard checks the call against the step it would complete.
                            CadPlanStep pendingToolStep = CurrentPlan.FindPendingStepForTool(toolName, requestedMetadata == null ? "" : requestedMetadata.Capability);
                            // Planned argument values are merged in and then normalized against
                            // the plan and current state; the rejection signature is built from
                            // these final arguments.
                            toolArgs = CurrentPlan.MergePlannedArguments(toolName, requestedMetadata == null ? "" : requestedMetadata.Capability, toolArgs);
                            toolArgs = _toolset.NormalizeToolArguments(requestedTool, toolArgs, CurrentPlan, CurrentState);
                            string callSignature = BuildToolCallSignature(toolName, toolArgs);
                            // A call that contradicts an explicit user constraint is not executed;
                            // the model sees the error and attempt count. Once one signature is
                            // rejected more than MaxRetriesPerStep times (at least 1), the task
                            // fails. Example: with a limit of 2, the third identical rejection
                            // fails it.
                            if (!CadConstraintGuard.Validate(CurrentPlan, pendingToolStep, toolArgs, out string constraintError))
                            {
                                constraintRejections.TryGetValue(callSignature, out int rejections);
                                rejections++;
                                constraintRejections[callSignature] = rejections;
                                CadAgentDiagnostics.Write("tool.arguments_rejected", new
                                {
                                    tool = toolName,
                                    error = constraintError,
                                    attempts = rejections,
                                    args = toolArgs
                                });
                                InjectToolResult("constraint_guard", new
                                {
                                    ok = false,
                                    error = constraintError,
                                    attempts = rejections,
                                    suggested_fix = "Corrige solamente el argumento rechazado y conserva las demas decisiones del plan."
                                });
                                if (rejections > Math.Max(1, CurrentPlan.MaxRetriesPerStep))
                                {
                                    string constraintFailure = "El modelo repitio argumentos que contradicen una cota explicita del usuario.";
                                    await FailTaskAsync(taskCheckpoint, constraintFailure).ConfigureAwait(false);
                                    OnError?.Invoke(LastRunSummary);
                                    return;
                                }
                                toolCallHandled = true;
                                continue;
                            }

                            object toolResult;
                            try
                            {
                                // Any exception from executeTool, including the loop-guard aborts,
                                // fails the task with rollback here.
                                toolResult = await executeTool(toolName, toolArgs);
                            }
                            catch (Exception toolError)
                            {
                                string executionFailure = "La ejecucion del agente fallo antes de completar la herramienta: " + toolError.Message;
                                await FailTaskAsync(taskCheckpoint, executionFailure).ConfigureAwait(false);
                                OnError?.Invoke(LastRunSummary);
                                return;
                            }
                            toolCallHandled = true;
                            // A success clears the premature-finish count and this signature's
                            // constraint rejections.
                            if (ToolSucceeded(toolResult))
                            {
                                prematureFinishAttempts = 0;
                                constraintRejections.Remove(callSignature);
                            }
                            // A failure marked can_retry false is fatal. Completed geometry is
                            // kept instead of rolled back only when
                            // ShouldPreserveCompletedGeometryAfterFailure allows it for the failed
                            // tool.
                            if (!ToolSucceeded(toolResult) && ToJObject(toolResult).Value<bool?>("can_retry") == false)
                            {
                                string fatalToolError = GetToolError(toolResult);
                                bool preserveGeometry = ShouldPreserveCompletedGeometryAfterFailure(_toolset.Find(toolName), journal, CurrentState);
                                await FailTaskAsync(taskCheckpoint, fatalToolError, preserveGeometry).ConfigureAwait(false);
                                OnError?.Invoke(LastRunSummary);
                                return;
                            }
                            // The first failure of each distinct signature asks the planner to
                            // repair the plan; HashSet.Add returns false for repeats, so the same
                            // failing call never triggers a second repair.
                            if (!ToolSucceeded(toolResult) && repairedSignatures.Add(callSignature))
                            {
                                bool repaired = await _planningService.RepairPlanAsync(provider, model, apiKey, baseUrl, CurrentPlan, CurrentState, _toolset.Tools, toolName, GetToolError(toolResult), ct).ConfigureAwait(false);
                                if (repaired)
                                {
                                    CadAgentDiagnostics.Write("plan.repaired", new
                                    {
                                        tool = toolName,
                                        error = GetToolError(toolResult),
                                        pending = CurrentPlan.GetPendingRequiredStepSummaries()
                                    });
                                    OnPlanUpdated?.Invoke(CurrentPlan);
                                    OnProgressUpdated?.Invoke("Plan reajustado", CurrentPlan.CompletedRequiredStepCount, Math.Max(1, CurrentPlan.RequiredStepCount));
                                    // A repaired plan can need a reference choice the model should
                                    // not guess. The task is rolled back first; a confirmed
                                    // rollback failure ends the run in error, otherwise the
                                    // selection question is asked and the pending request waits
                                    // for a specification.
                                    if (CurrentPlan.RequiresClarification)
                                    {
                                        _pendingCadExecutionConfirmable = false;
                                        _pendingCadAwaitingSpecification = true;
                                        string selectionQuestion = string.IsNullOrWhiteSpace(CurrentPlan.ClarificationQuestion)
                                            ? "Necesito un criterio geometrico adicional para identificar la referencia correcta sin adivinar."
                                            : CurrentPlan.ClarificationQuestion.Trim();
                                        // A null result (rollback disabled or no checkpoint) is
                                        // treated like success here and the question is still
                                        // asked.
                                        bool? selectionRollback = await RollbackTaskAsync(taskCheckpoint).ConfigureAwait(false);
                                        if (selectionRollback == false)
                                        {
                                            LastRunSucceeded = false;
                                            LastRunSummary = "No se pudo acreditar la reversion completa antes de pedir una seleccion.";
                                            OnError?.Invoke(LastRunSummary);
                                            return;
                                        }
                                        EmitAssistantMessage(selectionQuestion);
                                        LastRunSucceeded = true;
                                        LastRunSummary = selectionQuestion;
                                        CadAgentDiagnostics.Write("plan.selection_clarification_requested", new
                                        {
                                            tool = toolName,
                                            question = selectionQuestion,
                                            pending = CurrentPlan.GetPendingRequiredStepSummaries()
                                        });
                                        OnPlanUpdated?.Invoke(CurrentPlan);
                                        OnProgressUpdated?.Invoke("Esperando seleccion", 0, 1);
                                        return;
                                    }
                                }
                            }
                            // After each successful tool the engine tries to finish on its own;
                            // true means the run has ended, either completed or failed.
                            if (ToolSucceeded(toolResult)
                                && await TryCompleteTaskDeterministicallyAsync(CurrentPlan, journal, failureAttempts, requireConfirm, taskCheckpoint, ct).ConfigureAwait(false))
                            {
                                return;
                            }
                        }

                        // Fallback for replies without a usable JSON call: angle-bracket tags
                        // naming a registered tool run it with empty arguments. A tagged
                        // finish_task does not run as a tool; it only triggers deterministic
                        // completion or a pending-steps reminder.
                        if (!toolCallHandled)
                        {
                            foreach (Match tagMatch in ToolTagFallbackRegex.Matches(assistantFull))
                            {
                                string taggedTool = tagMatch.Groups[1].Value;
                                if (_toolset.Find(taggedTool) == null) { continue; }
                                if (IsFinishTask(taggedTool))
                                {
                                    toolCallHandled = true;
                                    if (await TryCompleteTaskDeterministicallyAsync(CurrentPlan, journal, failureAttempts, requireConfirm, taskCheckpoint, ct).ConfigureAwait(false))
                                    {
                                        return;
                                    }
                                    InjectToolResult("cad_plan", new
                                    {
                                        success = false,
                                        error = "No se puede finalizar porque quedan pasos CAD obligatorios pendientes.",
                                        pending = CurrentPlan.GetPendingRequiredStepSummaries()
                                    });
                                    continue;
                                }
                                ct.ThrowIfCancellationRequested();
                                object taggedResult;
                                try
                                {
                                    taggedResult = await executeTool(taggedTool, new JObject());
                                }
                                catch (Exception taggedError)
                                {
                                    string taggedFailure = "La ejecucion del agente fallo al interpretar una herramienta: " + taggedError.Message;
                                    await FailTaskAsync(taskCheckpoint, taggedFailure).ConfigureAwait(false);
                                    OnError?.Invoke(LastRunSummary);
                                    return;
                                }
                                toolCallHandled = true;
                                if (ToolSucceeded(taggedResult)
                                    && await TryCompleteTaskDeterministicallyAsync(CurrentPlan, journal, failureAttempts, requireConfirm, taskCheckpoint, ct).ConfigureAwait(false))
                                {
                                    return;
                                }
                            }
                        }

                        // Any handled call resets the tool-less counter and moves on to the next
                        // turn.
                        if (toolCallHandled)
                        {
                            turnsWithoutTool = 0;
                            continue;
                        }
                        // A reply with no tool call ends the turn quietly unless the task text is
                        // a mutation request or a task transaction is open. The reply is already in history.
                        if (!LooksLikeCadAction(taskText) && taskCheckpoint == null)
                        {
                            if (IsTrivialAssistantResponse(assistantFull))
                            {
                                EmitAssistantMessage("El modelo no devolvio una respuesta util.");
                            }
                            return;
                        }
                        // For a mutation request or an open task transaction, a tool-less reply
                        // gets a reminder; with Ollama, the second consecutive tool-less turn
                        // fails the task.
                        turnsWithoutTool++;
                        if (isOllama && turnsWithoutTool >= 2)
                        {
                            string emissionFailure = "Ollama no devolvio una herramienta valida despues de los reintentos de emision.";
                            await FailTaskAsync(taskCheckpoint, emissionFailure).ConfigureAwait(false);
                            OnError?.Invoke(LastRunSummary);
                            return;
                        }
                        InjectToolResult("system_reminder", new
                        {
                            success = false,
                            message = CurrentPlan.IsReadyForDeterministicVerification(CurrentState)
                                ? "No ejecutaste ninguna herramienta. La tarea esta lista para verificacion; usa finish_task."
                                : "No ejecutaste ninguna herramienta. Elige una herramienta valida para el siguiente paso pendiente.",
                            pending = CurrentPlan.GetPendingRequiredStepSummaries()
                        });
                    }

                    // Running out of turns fails the task with rollback.
                    string turnLimitFailure = "Limite de turnos del agente alcanzado con la tarea incompleta.";
                    await FailTaskAsync(taskCheckpoint, turnLimitFailure).ConfigureAwait(false);
                    OnError?.Invoke(LastRunSummary);
                }
                catch (OperationCanceledException)
                {
                    // Rollback on cancellation runs with a token that is never cancelled inside
                    // RollbackTaskAsync; the summary reports its outcome before the exception is
                    // rethrown to the caller.
                    bool? cancelRollback = await RollbackTaskAsync(taskCheckpoint).ConfigureAwait(false);
                    LastRunSummary = cancelRollback == true
                        ? "Tarea detenida por el usuario; los cambios incompletos fueron revertidos."
                        : cancelRollback == false
                            ? "Tarea detenida por el usuario; no se pudo acreditar la reversion completa."
                            : "Tarea detenida por el usuario.";
                    throw;
                }
            }
            finally
            {
                // Runs on every exit path, so a host always sees running mode end and no snapshot
                // cache survives the run.
                _toolset.ClearSheetMetalVerificationSnapshotCache();
                ExitRunningMode();
            }
        }

        /// <summary>
        /// Tries to end the task without the model. False means the task is not yet finishable and
        /// the loop continues; true means the run has ended, either completed and committed or
        /// failed through FailTaskAsync. Inspect plans take a separate evidence-based path that
        /// commits nothing.
        /// </summary>
        private async Task<bool> TryCompleteTaskDeterministicallyAsync(
            CadTaskPlan plan,
            CadExecutionJournal journal,
            IDictionary<string, int> failureAttempts,
            bool requireConfirm,
            CadTransactionCheckpoint taskCheckpoint,
            CancellationToken ct)
        {
            // Inspect finishes only after every required step is completed; the final state is
            // then captured and the journal must prove a read-only inspection.
            if (plan != null && plan.OperationMode == CadTaskOperationMode.Inspect)
            {
                var requiredInspectionSteps = (plan.Steps ?? new List<CadPlanStep>())
                    .Where(step => step != null && step.Required).ToList();
                if (requiredInspectionSteps.Any(step => step.Status != CadPlanStepStatus.Completed)) { return false; }
                CurrentState = await _toolset.CaptureSessionStateAsync(rebuild: false, ct: ct).ConfigureAwait(false);
                if (CurrentState == null)
                {
                    var failedStateCapture = "La inspeccion termino, pero no se pudo capturar el estado final de SolidWorks.";
                    await FailTaskAsync(taskCheckpoint, failedStateCapture).ConfigureAwait(false);
                    OnError?.Invoke(LastRunSummary);
                    return true;
                }
                List<CadExecutionRecord> inspectionEvidence;
                string inspectionFailure;
                if (!TryValidateCompletedReadOnlyInspection(
                    plan,
                    journal,
                    _toolset.Tools,
                    taskCheckpoint != null,
                    CurrentState,
                    out inspectionEvidence,
                    out inspectionFailure))
                {
                    await FailTaskAsync(taskCheckpoint, inspectionFailure).ConfigureAwait(false);
                    OnError?.Invoke(LastRunSummary);
                    return true;
                }
                // The answer shown to the user is built from the proven receipts, not from model
                // text.
                string inspectionMessage = BuildDeterministicInspectionCompletionMessage(inspectionEvidence, CurrentState);
                EmitAssistantMessage(inspectionMessage);
                LastRunSucceeded = true;
                LastRunSummary = inspectionMessage;
                ClearPendingCadTask();
                CadAgentDiagnostics.Write("task.completed", new
                {
                    success = true,
                    operationMode = plan.OperationMode.ToString(),
                    completedRequiredSteps = plan.CompletedRequiredStepCount,
                    requiredSteps = plan.RequiredStepCount,
                    body_count = CurrentState.BodyCount,
                    feature_count = CurrentState.FeatureCount
                });
                OnPlanUpdated?.Invoke(plan);
                OnProgressUpdated?.Invoke("Completado", Math.Max(1, plan.RequiredStepCount), Math.Max(1, plan.RequiredStepCount));
                return true;
            }
            // Other plans must require CAD action and be ready for verification in the current
            // state.
            if (plan == null || !plan.RequiresCadAction || !plan.IsReadyForDeterministicVerification(CurrentState))
            {
                return false;
            }
            // A plan with a required geometry step also needs at least one successful journal
            // record that made geometric progress.
            if (plan.HasRequiredGeometryStep
                && (journal == null || !journal.Records.Any(record => record.Success && record.HasGeometricProgress)))
            {
                return false;
            }

            // Unless a terminal audit is complete, an open document in a mutating non-export mode
            // may need a rebuild before verification.
            bool hasTerminalStateAudit = HasCompletedTerminalStatePreservingAudit(plan);
            bool shouldRebuild = !hasTerminalStateAudit && CurrentState != null && CurrentState.HasActiveDocument
                && plan.OperationMode != CadTaskOperationMode.Inspect
                && plan.OperationMode != CadTaskOperationMode.Export;

            if (shouldRebuild)
            {
                int lastGeometryIndex = -1;
                int lastRebuildIndex = -1;
                for (int index = 0; journal != null && index < journal.Records.Count; index++)
                {
                    var record = journal.Records[index];
                    if (record.Success && record.HasGeometricProgress) { lastGeometryIndex = index; }
                    if (record.Success && string.Equals(record.ToolName, "rebuild_model", StringComparison.OrdinalIgnoreCase))
                    {
                        lastRebuildIndex = index;
                    }
                }
                // A rebuild runs when the last geometry-producing success comes after the last
                // successful rebuild_model. Example: records [extrude with progress,
                // rebuild_model, fillet with progress] give indices 2 and 1, so rebuild_model
                // runs; if it fails, the task stays unfinished.
                if (lastGeometryIndex > lastRebuildIndex)
                {
                    var rebuildResult = await ExecuteToolForAgentAsync("rebuild_model", new JObject(), false, plan, journal, failureAttempts, ct).ConfigureAwait(false);
                    if (!ToolSucceeded(rebuildResult)) { return false; }
                }
            }

            // Without a terminal audit, state is captured (rebuilt for mutating modes), the
            // inspect and verify capabilities are credited from it, and verification must pass
            // before going on.
            if (!hasTerminalStateAudit)
            {
                bool rebuildForVerification = ShouldRebuildForFinalVerification(plan.OperationMode);
                CurrentState = await _toolset.CaptureSessionStateAsync(rebuild: rebuildForVerification, ct: ct).ConfigureAwait(false);
                if (CurrentState != null && CurrentState.HasActiveDocument)
                {
                    plan.MarkCapabilityCompleted("inspect", "get_active_doc_info");
                    if (CurrentState.RebuildSucceeded)
                    {
                        plan.MarkCapabilityCompleted("verify", "rebuild_model");
                    }
                }
                var verification = _verificationService.Verify(plan, CurrentState, journal);
                if (!verification.Success)
                {
                    // The model must see WHY deterministic verification failed, otherwise it repeats
                    // the same structurally incomplete tool call until the safety limit.
                    InjectToolResult("cad_verification", new
                    {
                        success = false,
                        verification.Summary,
                        verification.Errors,
                        verification.Warnings,
                        suggested_fix = "Completa solamente los pasos pendientes. No recrees objetos que ya existen."
                    });
                    OnPlanUpdated?.Invoke(plan);
                    OnProgressUpdated?.Invoke("Verificacion pendiente", plan.CompletedRequiredStepCount, Math.Max(1, plan.RequiredStepCount));
                    return false;
                }
                // Inspection steps the captured state can already answer are marked complete
                // without running their tools.
                int stateBackedInspections = plan.MarkStateBackedInspectionsCompleted(CurrentState);
                if (stateBackedInspections > 0)
                {
                    CadAgentDiagnostics.Write("plan.state_inspection_completed", new
                    {
                        completed_steps = stateBackedInspections,
                        verified_by = "capture_session_state"
                    });
                }
            }

            // Complex plans must also pass visual verification when it is enabled; a failure
            // returns false so the model can adjust the view or geometry.
            if (plan.IsComplex && AlredexSettings.Current.AIAgent.EnableVisualVerification)
            {
                string imagePath = await _toolset.CaptureValidationImageAsync(ct).ConfigureAwait(false);
                CadVisualVerificationResult visual = _visualVerifier.Verify(imagePath);
                CadAgentDiagnostics.Write("task.visual_verification", new
                {
                    visual.Success,
                    visual.Error,
                    visual.Width,
                    visual.Height,
                    visual.Contrast,
                    ink_ratio = visual.ForegroundRatio
                });
                if (!visual.Success)
                {
                    InjectToolResult("cad_visual_verification", new
                    {
                        success = false,
                        visual.Error,
                        suggested_fix = "Corrige solamente la geometria o la vista que no haya superado la verificacion visual."
                    });
                    return false;
                }
            }

            // A completed terminal audit is re-run and must still hold before the commit, and full
            // verification then runs once more.
            bool terminalAuditNeedsRefresh = HasCompletedTerminalStatePreservingAudit(plan);
            if (terminalAuditNeedsRefresh)
            {
                terminalAuditNeedsRefresh = !await RefreshAndValidateTerminalStateAuditAsync(plan, journal, failureAttempts, ct).ConfigureAwait(false);
            }
            if (terminalAuditNeedsRefresh)
            {
                return false;
            }
            if (HasCompletedTerminalStatePreservingAudit(plan))
            {
                var terminalVerification = _verificationService.Verify(plan, CurrentState, journal);
                if (!terminalVerification.Success)
                {
                    InjectToolResult("cad_verification", new
                    {
                        success = false,
                        terminalVerification.Summary,
                        terminalVerification.Errors,
                        terminalVerification.Warnings,
                        suggested_fix = "Repite la auditoria terminal antes de finalizar."
                    });
                    return false;
                }
            }

            // A completed audit must supply a usable revision token; otherwise the task fails
            // because the commit could not be tied to the audited state.
            CadDocumentRevisionToken expectedTerminalRevision = GetTerminalCommitRevisionToken(plan, journal, CurrentState);
            if (HasCompletedTerminalStatePreservingAudit(plan) && expectedTerminalRevision == null)
            {
                string failedRevision = "La auditoria terminal no produjo un token nativo utilizable para confirmar la transaccion.";
                await FailTaskAsync(taskCheckpoint, failedRevision).ConfigureAwait(false);
                OnError?.Invoke(LastRunSummary);
                return true;
            }
            // The task checkpoint is committed with the expected revision, null when no terminal
            // audit exists; a refused commit fails the task with rollback.
            bool transactionCommitted = await _toolset.CommitTransactionAsync(taskCheckpoint, expectedTerminalRevision, ct).ConfigureAwait(false);
            if (!transactionCommitted)
            {
                string failedCommit = "No se pudo cerrar de forma segura la transaccion CAD.";
                await FailTaskAsync(taskCheckpoint, failedCommit).ConfigureAwait(false);
                OnError?.Invoke(LastRunSummary);
                return true;
            }

            string finalMessage = BuildDeterministicCompletionMessage(plan);
            EmitAssistantMessage(finalMessage);
            LastRunSucceeded = true;
            LastRunSummary = finalMessage;
            ClearPendingCadTask();
            CadAgentDiagnostics.Write("task.completed", new
            {
                success = true,
                operationMode = plan.OperationMode.ToString(),
                completedRequiredSteps = plan.CompletedRequiredStepCount,
                requiredSteps = plan.RequiredStepCount,
                body_count = CurrentState == null ? 0 : CurrentState.BodyCount,
                feature_count = CurrentState == null ? 0 : CurrentState.FeatureCount
            });
            OnPlanUpdated?.Invoke(plan);
            OnProgressUpdated?.Invoke("Completado", Math.Max(1, plan.RequiredStepCount), Math.Max(1, plan.RequiredStepCount));
            return true;
        }

        /// <summary>
        /// Proves an Inspect task from the journal alone: no task transaction, each journal record
        /// a known read-only tool for its step with unchanged state, and each required step backed
        /// by its own successful, unreverted receipt with ok true whose after-state matches the
        /// final state. The reason goes to failure; evidence holds one receipt per required step.
        /// </summary>
        internal static bool TryValidateCompletedReadOnlyInspection(
            CadTaskPlan plan,
            CadExecutionJournal journal,
            IEnumerable<AgentTool> tools,
            bool taskTransactionStarted,
            CadSessionState finalState,
            out List<CadExecutionRecord> evidence,
            out string failure)
        {
            evidence = new List<CadExecutionRecord>();
            failure = "";
            if (plan == null || plan.OperationMode != CadTaskOperationMode.Inspect)
            {
                failure = "El plan no corresponde a una consulta de solo lectura.";
                return false;
            }
            var requiredSteps = (plan.Steps ?? new List<CadPlanStep>())
                .Where(step => step != null && step.Required).ToList();
            // A plan with no required steps proves nothing, so it is refused instead of counting
            // as trivially complete.
            if (requiredSteps.Count == 0)
            {
                failure = "La consulta no contiene pasos requeridos que puedan demostrarse.";
                return false;
            }
            if (requiredSteps.Any(step => step.Status != CadPlanStepStatus.Completed))
            {
                failure = "La consulta conserva pasos requeridos pendientes.";
                return false;
            }
            if (taskTransactionStarted)
            {
                failure = "Una consulta de solo lectura no puede finalizar dentro de una transaccion mutante.";
                return false;
            }
            if (finalState == null)
            {
                failure = "La consulta no dispone de un estado final verificable de SolidWorks.";
                return false;
            }
            if (journal == null)
            {
                failure = "La consulta no dispone de un diario de evidencia real.";
                return false;
            }
            // Tools are indexed case-insensitively; when two share a name, the first one wins.
            var toolsByName = (tools ?? Enumerable.Empty<AgentTool>())
                .Where(tool => tool != null && !string.IsNullOrWhiteSpace(tool.Name))
                .GroupBy(tool => tool.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Every journal record is checked, not only those for required steps, so one unknown,
            // mutating or control tool anywhere fails the whole inspection.
            foreach (var record in journal.Records.Where(value => value != null))
            {
                if (!toolsByName.TryGetValue(record.ToolName ?? "", out AgentTool tool))
                {
                    failure = "El diario de la consulta contiene una herramienta desconocida: " + (record.ToolName ?? "<sin nombre>") + ".";
                    return false;
                }
                CadPlanStep step = (plan.Steps ?? new List<CadPlanStep>()).FirstOrDefault(candidate =>
                    candidate != null && string.Equals(candidate.Id, record.PlanStepId, StringComparison.OrdinalIgnoreCase));
                // A record whose PlanStepId matches no step yields a null step, which
                // IsReadOnlyInspectionStep rejects.
                if (!IsReadOnlyInspectionStep(step, tool) || IsForbiddenInspectionControlTool(record.ToolName))
                {
                    failure = "El diario de la consulta contiene una herramienta no permitida: " + record.ToolName + ".";
                    return false;
                }
                // Each record must carry an empty transaction id, no rollback and no geometric
                // progress, and its before and after states must be equivalent for read-only
                // purposes.
                if (record.TransactionId != Guid.Empty || record.RolledBack || record.HasGeometricProgress
                    || record.Before == null || record.After == null
                    || !CadGeometryProgress.AreEquivalentForReadOnly(record.Before, record.After))
                {
                    failure = "El diario de la consulta contiene un registro con transaccion, rollback o cambio observable: " + record.ToolName + ".";
                    return false;
                }
            }
            // Each receipt can prove only one required step.
            var usedRecords = new HashSet<CadExecutionRecord>();
            foreach (var step in requiredSteps)
            {
                // The step must have been completed by its preferred tool, which must be a known
                // read-only tool other than rebuild_model or finish_task.
                string completedBy = step.CompletedByTool ?? "";
                if (string.IsNullOrWhiteSpace(completedBy)
                    || !string.Equals(completedBy, step.PreferredTool, StringComparison.OrdinalIgnoreCase)
                    || !toolsByName.TryGetValue(completedBy, out AgentTool completedTool)
                    || !IsReadOnlyInspectionStep(step, completedTool)
                    || IsForbiddenInspectionControlTool(completedBy))
                {
                    failure = "El paso de consulta '" + (step.Id ?? "<sin id>") + "' no fue completado por su herramienta de solo lectura autorizada.";
                    return false;
                }
                var matches = journal.Records.Where(record => record != null
                    && !usedRecords.Contains(record)
                    && record.Success
                    && !record.RolledBack
                    && string.Equals(record.PlanStepId, step.Id, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(record.ToolName, completedBy, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 0)
                {
                    failure = "El paso de consulta '" + (step.Id ?? "<sin id>") + "' no tiene un recibo exitoso y no revertido.";
                    return false;
                }

                // The earliest matching receipt is the one used.
                var record = matches[0];
                JObject result;
                // Receipts whose result is not valid JSON, or whose ok is missing or false, do not
                // prove the step.
                try { result = JObject.Parse(record.ResultJson ?? ""); }
                catch (Newtonsoft.Json.JsonException)
                {
                    failure = "El recibo de '" + completedBy + "' no contiene evidencia JSON valida.";
                    return false;
                }
                if (!result.Value<bool?>("ok").GetValueOrDefault())
                {
                    failure = "El recibo de '" + completedBy + "' no demuestra ok=true.";
                    return false;
                }
                // The after-state must also match the final capture, so the reported answer still
                // describes the current document.
                if (record.TransactionId != Guid.Empty || record.HasGeometricProgress
                    || record.Before == null || record.After == null
                    || !CadGeometryProgress.AreEquivalentForReadOnly(record.Before, record.After)
                    || !CadGeometryProgress.AreEquivalentForReadOnly(record.After, finalState))
                {
                    failure = "El recibo de '" + completedBy + "' no demuestra una inspeccion sin transaccion ni cambios geometricos.";
                    return false;
                }
                // get_active_doc_info receipts are cross-checked: the reported active flag must
                // match the record and the final state, and with a document open the title, type,
                // path and unit symbol must match the final state case-insensitively. An empty
                // path is accepted for an unsaved document, a missing path field is not.
                if (string.Equals(completedBy, "get_active_doc_info", StringComparison.OrdinalIgnoreCase))
                {
                    var data = result["data"] as JObject;
                    bool? observedActive = data?.Value<bool?>("hasActiveDoc");
                    if (!observedActive.HasValue
                        || observedActive.Value != record.After.HasActiveDocument
                        || observedActive.Value != finalState.HasActiveDocument)
                    {
                        failure = "El recibo de get_active_doc_info contradice el estado capturado de SolidWorks.";
                        return false;
                    }
                    if (observedActive.Value)
                    {
                        string title = data.Value<string>("title") ?? "", type = data.Value<string>("type") ?? "";
                        string path = data.Value<string>("path"), units = data.Value<string>("lengthUnitSymbol") ?? "";
                        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(type) || path == null
                            || string.IsNullOrWhiteSpace(units)
                            || !string.Equals(title, finalState.DocumentTitle ?? "", StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(type, finalState.DocumentType ?? "", StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(path, finalState.DocumentPath ?? "", StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(units, finalState.LengthUnitSymbol ?? "", StringComparison.OrdinalIgnoreCase))
                        {
                            failure = "El recibo de get_active_doc_info no coincide con la identidad o las unidades finales del documento.";
                            return false;
                        }
                    }
                }
                usedRecords.Add(record);
                evidence.Add(record);
            }
            return true;
        }

        /// <summary>
        /// The tool must be the step's preferred tool. Non-mutating tools qualify; the only
        /// mutating tool accepted is sw_api_invoke when the step's planned expected_effect is none.
        /// </summary>
        private static bool IsReadOnlyInspectionStep(CadPlanStep step, AgentTool tool)
        {
            if (step == null || tool == null
                || !string.Equals(step.PreferredTool, tool.Name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!tool.Mutating) { return true; }
            return string.Equals(tool.Name, "sw_api_invoke", StringComparison.OrdinalIgnoreCase)
                && string.Equals(step.Arguments?.Value<string>("expected_effect") ?? "", "none", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// These control tools are refused in read-only inspections, since rebuild_model changes
        /// model state and finish_task is not an inspection.
        /// </summary>
        private static bool IsForbiddenInspectionControlTool(string toolName)
        {
            return string.Equals(toolName, "rebuild_model", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "finish_task", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns inspection receipts into the user's answer, one line per receipt.
        /// get_active_doc_info becomes a document, units and path line or a no-document line; other
        /// tools use a summary or message from data or the result root, or else their data shown as
        /// JSON.
        /// </summary>
        internal static string BuildDeterministicInspectionCompletionMessage(
            IEnumerable<CadExecutionRecord> evidence,
            CadSessionState state)
        {
            var lines = new List<string>();
            foreach (var record in evidence ?? Enumerable.Empty<CadExecutionRecord>())
            {
                JObject result;
                try { result = JObject.Parse(record.ResultJson ?? ""); }
                catch (Newtonsoft.Json.JsonException) { continue; }
                var data = result["data"] as JObject;
                if (string.Equals(record.ToolName, "get_active_doc_info", StringComparison.OrdinalIgnoreCase))
                {
                    bool hasDocument = data?.Value<bool?>("hasActiveDoc") == true;
                    if (!hasDocument)
                    {
                        string application = data?.Value<string>("solidWorks") ?? "";
                        string noDocumentMessage = "No hay ningun documento activo en SolidWorks; por tanto, no hay unidades de documento que consultar.";
                        if (!string.IsNullOrWhiteSpace(application)) { noDocumentMessage += " Sesion: " + application + "."; }
                        lines.Add(noDocumentMessage);
                        continue;
                    }
                    // Missing fields fall back to the captured state and then to fixed text.
                    string title = data.Value<string>("title") ?? state?.DocumentTitle ?? "sin titulo";
                    string type = data.Value<string>("type") ?? state?.DocumentType ?? "tipo no identificado";
                    string unit = data.Value<string>("lengthUnitSymbol") ?? state?.LengthUnitSymbol ?? "no identificadas";
                    string path = data.Value<string>("path") ?? "";
                    string documentMessage = "Documento activo: " + title + " (" + type + "). Unidades lineales: " + unit + ".";
                    if (!string.IsNullOrWhiteSpace(path)) { documentMessage += " Ruta: " + path + "."; }
                    lines.Add(documentMessage);
                    continue;
                }
                string summary = data?.Value<string>("summary") ?? data?.Value<string>("message")
                    ?? result.Value<string>("summary") ?? result.Value<string>("message");
                if (!string.IsNullOrWhiteSpace(summary)) { lines.Add(summary.Trim()); continue; }
                // Reads that return structured data must still be presented explicitly; returning no
                // text merely because a human summary is absent makes a completed inspection look empty.
                JToken structured = data ?? result;
                // Structured output is shown as compact JSON cut to 1800 characters plus an
                // ellipsis, so one large result cannot crowd out the rest.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(structured);
                if (json.Length > 1800) { json = json.Substring(0, 1800) + "..."; }
                lines.Add((record.ToolName ?? "inspeccion") + ": " + json);
            }
            // With no lines at all, a fixed message says no presentable evidence exists.
            if (lines.Count == 0) { return "La consulta no produjo evidencia estructurada que pueda presentarse con seguridad."; }
            string message = string.Join(Environment.NewLine, lines);
            // The joined answer is cut to 4000 characters plus an ellipsis.
            return message.Length <= 4000 ? message : message.Substring(0, 4000) + "...";
        }

        /// <summary>
        /// Re-runs the completed terminal audit with its planned arguments as a commit gate and
        /// accepts only a new record proving the document unchanged and matching the plan. Returns
        /// true when no audit is completed or the refresh holds; otherwise it reopens the audit and
        /// its rebuild dependencies, informs the model and returns false.
        /// </summary>
        private async Task<bool> RefreshAndValidateTerminalStateAuditAsync(
            CadTaskPlan plan,
            CadExecutionJournal journal,
            IDictionary<string, int> failureAttempts,
            CancellationToken ct)
        {
            if (!HasCompletedTerminalStatePreservingAudit(plan)) { return true; }
            // The terminal step is the last required step in plan order.
            CadPlanStep terminalStep = plan.Steps.LastOrDefault(step => step != null && step.Required);
            // A step without arguments is not executed, and a null refresh result counts as a
            // failed refresh.
            JObject terminalArguments = terminalStep == null || terminalStep.Arguments == null ? null : new JObject(terminalStep.Arguments);
            int journalCountBeforeRefresh = journal == null ? 0 : journal.Records.Count;
            object refreshResult = terminalArguments == null
                ? null
                : await ExecuteToolForAgentAsync(
                    terminalStep.PreferredTool,
                    terminalArguments,
                    requireConfirm: false,
                    plan,
                    journal,
                    failureAttempts,
                    ct,
                    isTerminalCommitGate: true,
                    terminalPlanStepId: terminalStep.Id).ConfigureAwait(false);

            // Evidence counts only if the journal grew during the refresh; its after-state becomes
            // CurrentState before the audit is validated again.
            CadExecutionRecord refreshedEvidence = journal != null && journal.Records.Count > journalCountBeforeRefresh
                ? journal.Records.LastOrDefault()
                : null;
            if (ToolSucceeded(refreshResult) && refreshedEvidence != null)
            {
                CurrentState = refreshedEvidence.After;
                if (HasSuccessfulTerminalStatePreservingAudit(plan, journal, CurrentState))
                {
                    CadAgentDiagnostics.Write("task.terminal_audit_refreshed", new
                    {
                        tool = refreshedEvidence.ToolName,
                        start = refreshedEvidence.StartedAtUtc,
                        end = refreshedEvidence.FinishedAtUtc
                    });
                    return true;
                }
            }

            // Reopening sends the plan back to a rebuild and a repeated audit before any later
            // finish.
            ReopenTerminalStatePreservingAudit(plan);
            CadAgentDiagnostics.Write("task.terminal_audit_state_stale", new
            {
                reason = "La reauditoria terminal de chapa no acredito el estado actual contra el contrato planificado.",
                error = refreshResult == null ? "No existen argumentos terminales validos." : GetToolError(refreshResult),
                pending = plan == null ? new string[0] : plan.GetPendingRequiredStepSummaries()
            });
            InjectToolResult("cad_verification", new
            {
                success = false,
                summary = "La reauditoria terminal de chapa no acredito el estado actual contra el contrato planificado.",
                suggested_fix = "Reconstruye el documento y repite la auditoria terminal antes de finalizar.",
                pending = plan == null ? new string[0] : plan.GetPendingRequiredStepSummaries()
            });
            OnPlanUpdated?.Invoke(plan);
            OnProgressUpdated?.Invoke("Auditoria terminal pendiente", plan == null ? 0 : plan.CompletedRequiredStepCount, Math.Max(1, plan == null ? 0 : plan.RequiredStepCount));
            return false;
        }

        /// <summary>
        /// Conversation and Inspect never rebuild for final verification; every mutating mode does.
        /// </summary>
        internal static bool ShouldRebuildForFinalVerification(CadTaskOperationMode operationMode)
        {
            return operationMode != CadTaskOperationMode.Conversation
                && operationMode != CadTaskOperationMode.Inspect;
        }

        /// <summary>
        /// True when the terminal step is a completed verify_sheet_metal_container step done by
        /// that tool, and the newest journal record is its successful, unreverted run with
        /// arguments matching the plan, an unchanged document revision, and before, after and
        /// current states equivalent for read-only purposes.
        /// </summary>
        internal static bool HasSuccessfulTerminalStatePreservingAudit(CadTaskPlan plan, CadExecutionJournal journal, CadSessionState currentState)
        {
            if (plan == null || journal == null || currentState == null || plan.Steps == null) { return false; }
            CadPlanStep terminalStep = plan.Steps.LastOrDefault(step => step != null && step.Required);
            if (terminalStep == null || terminalStep.Status != CadPlanStepStatus.Completed
                || !string.Equals(terminalStep.PreferredTool, "verify_sheet_metal_container", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(terminalStep.CompletedByTool, terminalStep.PreferredTool, StringComparison.OrdinalIgnoreCase))
            { return false; }
            // Only the newest record is examined, so any later journal entry, even a read, makes
            // the audit unproven.
            CadExecutionRecord evidence = journal.Records.LastOrDefault();
            return evidence != null && evidence.Success && !evidence.RolledBack
                && string.Equals(evidence.ToolName, terminalStep.PreferredTool, StringComparison.OrdinalIgnoreCase)
                && CadVerificationService.TerminalAuditArgumentsMatchPlan(terminalStep, evidence)
                && evidence.Before != null && evidence.Before.DocumentRevision != null
                && evidence.Before.DocumentRevision.IsSameAs(evidence.After?.DocumentRevision)
                && CadGeometryProgress.AreEquivalentForReadOnly(evidence.Before, evidence.After)
                && CadGeometryProgress.AreEquivalentForReadOnly(evidence.After, currentState);
        }

        /// <summary>
        /// Checks the plan alone: the last required step is a completed
        /// verify_sheet_metal_container step done by its preferred tool. Plans without that
        /// terminal step return false, which skips every terminal-audit branch in the completion
        /// paths.
        /// </summary>
        internal static bool HasCompletedTerminalStatePreservingAudit(CadTaskPlan plan)
        {
            CadPlanStep terminalStep = plan == null || plan.Steps == null ? null : plan.Steps.LastOrDefault(step => step != null && step.Required);
            return terminalStep != null && terminalStep.Status == CadPlanStepStatus.Completed
                && string.Equals(terminalStep.PreferredTool, "verify_sheet_metal_container", StringComparison.OrdinalIgnoreCase)
                && string.Equals(terminalStep.CompletedByTool, terminalStep.PreferredTool, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the after-state revision of the newest journal record only when the audit is
        /// completed in the plan, proven by the journal, and the token is Available; otherwise
        /// null.
        /// </summary>
        private static CadDocumentRevisionToken GetTerminalCommitRevisionToken(CadTaskPlan plan, CadExecutionJournal journal, CadSessionState currentState)
        {
            if (!HasCompletedTerminalStatePreservingAudit(plan) || !HasSuccessfulTerminalStatePreservingAudit(plan, journal, currentState))
            {
                return null;
            }
            CadExecutionRecord evidence = journal.Records.LastOrDefault();
            CadDocumentRevisionToken revision = evidence?.After == null ? null : evidence.After.DocumentRevision;
            return revision != null && revision.Available ? revision : null;
        }

        /// <summary>
        /// Puts the terminal audit step back to pending with an explanatory error, and does the
        /// same for each direct dependency whose preferred tool is rebuild_model, so a rebuild and
        /// a new audit are required. Other dependencies are untouched and unknown dependency ids
        /// are ignored.
        /// </summary>
        internal static bool ReopenTerminalStatePreservingAudit(CadTaskPlan plan)
        {
            if (plan == null || plan.Steps == null) { return false; }
            var terminalStep = plan.Steps.LastOrDefault(step => step != null && step.Required);
            if (terminalStep == null
                || !string.Equals(terminalStep.PreferredTool, "verify_sheet_metal_container", StringComparison.OrdinalIgnoreCase))
            { return false; }
            terminalStep.Status = CadPlanStepStatus.Pending;
            terminalStep.CompletedByTool = null;
            terminalStep.LastError = "El estado actual ya no coincide con la evidencia de la auditoria terminal.";
            foreach (string dependencyId in terminalStep.DependsOn ?? new List<string>())
            {
                var dependency = plan.Steps.FirstOrDefault(step => step != null
                    && string.Equals(step.Id, dependencyId, StringComparison.OrdinalIgnoreCase));
                if (dependency == null
                    || !string.Equals(dependency.PreferredTool, "rebuild_model", StringComparison.OrdinalIgnoreCase))
                { continue; }
                dependency.Status = CadPlanStepStatus.Pending;
                dependency.CompletedByTool = null;
                dependency.LastError = "Debe reconstruirse otra vez antes de repetir la auditoria terminal.";
            }
            return true;
        }

        /// <summary>
        /// A null plan is reported as a modification.
        /// </summary>
        private static string BuildDeterministicCompletionMessage(CadTaskPlan plan)
        {
            CadTaskOperationMode operationMode = plan == null ? CadTaskOperationMode.Modify : plan.OperationMode;
            switch (operationMode)
            {
                case CadTaskOperationMode.Create:
                    return "La geometria solicitada fue creada, reconstruida y verificada correctamente en SolidWorks.";
                case CadTaskOperationMode.Modify:
                    return "La modificacion solicitada fue aplicada y verificada correctamente en SolidWorks.";
                case CadTaskOperationMode.Delete:
                    return "La eliminacion solicitada fue aplicada y verificada correctamente en SolidWorks.";
                case CadTaskOperationMode.Export:
                    return "La exportacion solicitada se completo correctamente.";
                case CadTaskOperationMode.Inspect:
                    return "La inspeccion solicitada se completo correctamente.";
                default:
                    return "La tarea se completo y verifico correctamente en SolidWorks.";
            }
        }

        /// <summary>
        /// Returns null without acting when rollback of failed tasks is disabled in settings or no
        /// checkpoint exists. Otherwise it rolls back with a token that is never cancelled, so it
        /// still runs after cancellation, recaptures state, marks the run unsuccessful and returns
        /// the rollback result.
        /// </summary>
        private async Task<bool?> RollbackTaskAsync(CadTransactionCheckpoint checkpoint)
        {
            if (!AlredexSettings.Current.AIAgent.RollbackFailedTasks || checkpoint == null) return null;
            bool rolledBack = await _toolset.RollbackTransactionAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
            CurrentState = await _toolset.CaptureSessionStateAsync(rebuild: false, ct: CancellationToken.None).ConfigureAwait(false);
            LastRunSucceeded = false;
            CadAgentDiagnostics.Write("task.rolled_back", new { success = rolledBack, active_doc = CurrentState.HasActiveDocument, body_count = CurrentState.BodyCount, feature_count = CurrentState.FeatureCount });
            return rolledBack;
        }

        /// <summary>
        /// Keeps completed geometry only when the failing tool's effect is File, the document is
        /// open and rebuilt successfully, and the journal holds a successful record with geometric
        /// progress. Example: a file-effect step failing after a successful extrusion keeps the
        /// extrusion instead of reverting it.
        /// </summary>
        internal static bool ShouldPreserveCompletedGeometryAfterFailure(AgentTool failedTool, CadExecutionJournal journal, CadSessionState state)
        {
            if (failedTool == null || journal == null || state == null || !state.HasActiveDocument
                || !state.RebuildSucceeded) { return false; }
            CadToolMetadata metadata = failedTool.Metadata ?? (failedTool.Metadata = CadToolMetadata.FromTool(failedTool));
            if (metadata.Effect != CadMutationEffect.File) { return false; }
            return journal.Records.Any(record => record.Success && record.HasGeometricProgress);
        }

        /// <summary>
        /// Marks a task as failed: it either records the current state as preserved progress or
        /// rolls back the checkpoint and adds the rollback outcome to the message. It sets
        /// LastRunSummary but leaves OnError to callers, which raise it right after with that
        /// summary.
        /// </summary>
        private async Task FailTaskAsync(CadTransactionCheckpoint checkpoint, string message, bool preserveCompletedGeometry = false)
        {
            // Preserving progress neither rolls back nor commits the checkpoint, and the message
            // gets no rollback sentence.
            if (preserveCompletedGeometry)
            {
                CurrentState = await _toolset.CaptureSessionStateAsync(rebuild: false, ct: CancellationToken.None).ConfigureAwait(false);
                CadAgentDiagnostics.Write("task.progress_preserved", new
                {
                    reason = message ?? "",
                    active_doc = CurrentState.HasActiveDocument,
                    body_count = CurrentState.BodyCount,
                    feature_count = CurrentState.FeatureCount
                });
            }
            else
            {
            bool? rollbackResult = await RollbackTaskAsync(checkpoint).ConfigureAwait(false);
            message = BuildTaskFailureMessage(message, rollbackResult);
            }
            LastRunSucceeded = false;
            LastRunSummary = BuildTaskFailureMessage(message, null);
            CadAgentDiagnostics.Write("task.failed", new
            {
                reason = LastRunSummary,
                active_doc = CurrentState != null && CurrentState.HasActiveDocument,
                body_count = CurrentState == null ? 0 : CurrentState.BodyCount,
                feature_count = CurrentState == null ? 0 : CurrentState.FeatureCount
            });
        }

        // Detect Ollama's transient empty-response error in both Spanish and English so it can be retried.
        private static bool IsEmptyProviderResponse(Exception exception)
        {
            // Matching looks only at the exception's own message, as case-insensitive substrings;
            // inner exceptions are not examined.
            string text = exception == null ? "" : exception.Message ?? "";
            return text.IndexOf("no devolvio contenido", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("no tool_calls", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("respuesta vacia", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("tool_call valida", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("herramienta valida", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("empty response", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Adds a tool-role history entry whose call id equals the tool name, so synthetic names
        /// such as system_error, constraint_guard or cad_verification reach the model the same way
        /// as real tool results.
        /// </summary>
        private void InjectToolResult(string toolName, object result)
        {
            string payload = SerializeToolResultForHistory(result);
            _history.Add(new AIChatMessage
            {
                Role = AIRole.Tool,
                ToolName = toolName,
                ToolCallId = toolName,
                Content = payload
            });
        }

        /// <summary>
        /// Raw API tools are offered only when the next required step uses an sw_api_ tool, the
        /// task text names an API term, or history already holds an sw_api_catalog or
        /// sw_api_targets result; the selector caps the list at MaxToolsPerTurn.
        /// </summary>
        private IEnumerable<AgentTool> GetNativeToolsForTurn(string latestUserText, CadTaskPlan plan, CadSessionState state)
        {
            var nextStep = plan == null ? null : plan.NextPendingRequiredStep;
            bool allowApi = (nextStep != null && (nextStep.PreferredTool ?? "").StartsWith("sw_api_", StringComparison.OrdinalIgnoreCase))
                || UserAskedForApi(latestUserText)
                || _history.Any(m => m.Role == AIRole.Tool && (string.Equals(m.ToolName, "sw_api_catalog", StringComparison.OrdinalIgnoreCase) || string.Equals(m.ToolName, "sw_api_targets", StringComparison.OrdinalIgnoreCase)));
            return _toolSelector.Select(_toolset.Tools, plan, state, allowApi, AlredexSettings.Current.AIAgent.MaxToolsPerTurn);
        }

        private static bool UserAskedForApi(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Accents are stripped and the text lowercased before whole-word matching, so a word
            // spelled with an accent still matches its unaccented form.
            var normalized = RemoveDiacritics(text).ToLowerInvariant();
            return Regex.IsMatch(normalized, @"\b(api|interop|metodo|method|propiedad|property|macro|com|solidworks api)\b");
        }

        /// <summary>
        /// Raw API use is authorized only for the exact sw_api_ tool named by the next pending
        /// required step; the result is passed to the safety policy.
        /// </summary>
        internal static bool PlanAuthorizesApi(CadTaskPlan plan, string toolName)
        {
            if (plan == null || string.IsNullOrWhiteSpace(toolName)) { return false; }
            var next = plan.NextPendingRequiredStep;
            if (next == null || string.IsNullOrWhiteSpace(next.PreferredTool)) { return false; }
            if (!(next.PreferredTool ?? "").StartsWith("sw_api_", StringComparison.OrdinalIgnoreCase)) { return false; }
            return string.Equals(next.PreferredTool, toolName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank messages are dropped, so callers can pass optional text without checking it.
        /// </summary>
        private void EmitAssistantMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) { return; }
            _history.Add(new AIChatMessage { Role = AIRole.Assistant, Content = message });
            OnAssistantMessage?.Invoke(message);
        }

        /// <summary>
        /// Answers a conversational message with a fixed prompt and a short slice of recent chat,
        /// with no tools, plan or state. Providers implementing ILightweightConversationAIProvider
        /// use their lightweight streaming call. Errors and trivial replies set LastRunSummary and
        /// raise OnError, leaving LastRunSucceeded false; a useful reply is added to history.
        /// </summary>
        private async Task RunConversationTurnAsync(
            IAIProvider provider,
            string model,
            string apiKey,
            string baseUrl,
            string latestUserText,
            CancellationToken ct)
        {
            // CurrentState becomes null and the plan becomes a conversation plan for this turn.
            CurrentPlan = CadTaskPlan.CreateConversation(latestUserText);
            CurrentState = null;
            OnPlanUpdated?.Invoke(CurrentPlan);
            OnProgressUpdated?.Invoke("Respondiendo", 0, 1);

            // This path carries zero CAD/tool/plan declarations. A small conversational model only
            // needs to answer naturally; sending the tool catalog made local Ollama emit tool JSON
            // instead, which AlredexTools correctly rejected.
            var conversationMessages = new List<AIChatMessage>
            {
            new AIChatMessage
                {
                    Role = AIRole.System,
                    Content =
"Eres AlredexTools, un asistente inteligente integrado en SolidWorks. Responde de forma natural, breve, util y en el idioma del usuario. Tienes herramientas reales para crear, modificar, inspeccionar y automatizar piezas, chapa, ensamblajes y dibujos dentro de SolidWorks cuando el usuario formula una peticion ejecutable. No digas que solo puedes orientar, que el usuario debe modelarlo manualmente ni que no puedes crear documentos de SolidWorks. Tampoco presentes VBA, macros, codigo ni instrucciones manuales como tu forma normal de trabajo: actuas directamente mediante las herramientas del plugin. En una pregunta de capacidad explica esa capacidad directa y pide las especificaciones necesarias, pero no afirmes que modificaste SolidWorks ni ejecutes cambios hasta recibir una peticion clara. No generes JSON, planes CAD ni llamadas a herramientas para esta respuesta."
                }
            };
            conversationMessages.AddRange(BuildLightweightConversationContext(_history));

            string assistantFull;
            try
            {
                assistantFull = provider is ILightweightConversationAIProvider lightweightProvider
                    ? await lightweightProvider.StreamLightweightChatAsync(
                        conversationMessages,
                        model,
                        apiKey,
                        baseUrl,
                        delta => OnAssistantDelta?.Invoke(delta),
                        ct).ConfigureAwait(false)
                    : await provider.StreamChatAsync(
                        conversationMessages,
                        model,
                        apiKey,
                        baseUrl,
                        delta => OnAssistantDelta?.Invoke(delta),
                        ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var failure = "Error llamando a LLM: " + ex.Message;
                LastRunSummary = failure;
                OnError?.Invoke(failure);
                return;
            }

            // A reply wrapped as JSON is unwrapped before the triviality check and before it is
            // stored.
            assistantFull = NormalizeConversationResponse(assistantFull);
            if (IsTrivialAssistantResponse(assistantFull))
            {
                var failure = "El modelo local no devolvio una respuesta conversacional util.";
                LastRunSummary = failure;
                OnError?.Invoke(failure);
                return;
            }

            _history.Add(new AIChatMessage { Role = AIRole.Assistant, Content = assistantFull });
            OnAssistantMessage?.Invoke(assistantFull);
            LastRunSucceeded = true;
            LastRunSummary = assistantFull;
            OnProgressUpdated?.Invoke("Respuesta lista", 1, 1);
            CadAgentDiagnostics.Write("conversation.completed", new { provider = provider.Info == null ? "unknown" : provider.Info.Id, lightweight = true });
        }

        /// <summary>
        /// Selects at most the last six user and assistant messages ending at the latest user
        /// message; later entries are excluded and assistant tool-decision texts are dropped.
        /// Example: [user "hi", assistant "hello", user "thanks"] keeps all three, but if "hi" were
        /// a CAD request only "thanks" would remain.
        /// </summary>
        internal static IList<AIChatMessage> BuildLightweightConversationContext(IList<AIChatMessage> history)
        {
            IList<AIChatMessage> source = history ?? new List<AIChatMessage>();
            if (source.Count == 0) return new List<AIChatMessage>();

            int latestUserIndex = -1;
            for (int i = source.Count - 1; i >= 0; i--)
            {
                if (source[i] != null && source[i].Role == AIRole.User)
                {
                    latestUserIndex = i;
                    break;
                }
            }
            if (latestUserIndex < 0) return new List<AIChatMessage>();

            int contextStart = latestUserIndex;
            for (int i = latestUserIndex - 1; i >= 0; i--)
            {
                AIChatMessage candidate = source[i];
                if (candidate == null) continue;
                // Meeting an earlier non-conversational user message discards everything scanned
                // so far, not only the messages before it.
                if (candidate.Role == AIRole.User && CadIntentClassifier.Classify(candidate.Content) != AgentRequestIntent.Conversation)
                {
                    contextStart = latestUserIndex;
                    break;
                }
                contextStart = i;
            }

            return source
                .Skip(contextStart)
                .Take(latestUserIndex - contextStart + 1)
                .Where(message => message != null
                    && (message.Role == AIRole.User || message.Role == AIRole.Assistant)
                    && (message.Role != AIRole.Assistant || !OllamaProvider.IsToolDecisionText(message.Content, Enumerable.Empty<AgentTool>())))
                // Keep the model's working context small.
                .TakeLastCompat(6)
                .ToList();
        }

        /// <summary>
        /// Unwraps a reply that is a JSON object with response or message text; any other text, or
        /// JSON lacking both fields, is returned trimmed. Example: {"response":" Hola "} becomes
        /// Hola.
        /// </summary>
        private static string NormalizeConversationResponse(string value)
        {
            string text = (value ?? "").Trim();
            if (!text.StartsWith("{", StringComparison.Ordinal)) return text;
            try
            {
                var parsed = JObject.Parse(text);
                return (parsed.Value<string>("response")
                    ?? parsed.Value<string>("message")
                    ?? text).Trim();
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return text;
            }
        }


        /// <summary>
        /// Lowercased, trimmed tool name, a bar, then compact argument JSON, for example
        /// extrude|{"depth":10}. Null or unserializable arguments become {}. Property order is
        /// kept, so the same arguments in another order give a different signature.
        /// </summary>
        private static string BuildToolCallSignature(string toolName, JObject args)
        {
            string payload;
            try { payload = args == null ? "{}" : Newtonsoft.Json.JsonConvert.SerializeObject(args); }
            catch { payload = "{}"; }
            return (toolName ?? "").Trim().ToLowerInvariant() + "|" + payload;
        }

        /// <summary>
        /// Failed, missing or non-mutating calls leave the count as it was, never below 0; a
        /// successful mutation resets it to 0 when it made geometric progress or advanced the plan
        /// and otherwise adds 1. Example: two no-progress mutations give 2, a third gives 3 and the
        /// caller aborts.
        /// </summary>
        internal static int NextMutationWithoutProgressCount(int currentCount, AgentTool tool, CadExecutionRecord record, bool planAdvanced)
        {
            if (record == null || !record.Success || tool == null || !tool.Mutating)
            {
                return Math.Max(0, currentCount);
            }
            return record.HasGeometricProgress || planAdvanced ? 0 : Math.Max(0, currentCount) + 1;
        }

        private static bool IsFinishTask(string toolName)
        {
            return string.Equals(toolName, "finish_task", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the JSON the model would emit for the next required step, such as
        /// {"tool":"rebuild_model","args":{}}, copying the planned arguments; false when no such
        /// step exists or its tool is not registered. The decision then goes through the same
        /// parsing, constraint and execution path as model output.
        /// </summary>
        private bool TryBuildPlannedToolDecision(CadTaskPlan plan, out string decision)
        {
            decision = null;
            var next = plan == null ? null : plan.NextPendingRequiredStep;
            if (next == null || string.IsNullOrWhiteSpace(next.PreferredTool) || _toolset.Find(next.PreferredTool) == null)
            {
                return false;
            }
            decision = Newtonsoft.Json.JsonConvert.SerializeObject(new JObject
            {
                ["tool"] = next.PreferredTool,
                ["args"] = next.Arguments == null ? new JObject() : new JObject(next.Arguments)
            });
            return true;
        }


        /// <summary>
        /// Prefers message, summary or response inside the arguments, then on the outer object, and
        /// finally accepts args itself when it is a plain string; blank results become empty.
        /// </summary>
        private static string ExtractFinishTaskMessage(JObject parsed, JObject args)
        {
            if (parsed == null) return "";
            var rawMessage =
                args?.Value<string>("message") ??
                args?.Value<string>("summary") ??
                args?.Value<string>("response") ??
                parsed.Value<string>("message") ??
                parsed.Value<string>("summary") ??
                parsed.Value<string>("response");
            if (string.IsNullOrWhiteSpace(rawMessage) && parsed["args"] != null && parsed["args"].Type == Newtonsoft.Json.Linq.JTokenType.String)
            {
                rawMessage = parsed.Value<string>("args");
            }
            return (rawMessage ?? "").Trim();
        }

        /// <summary>
        /// Results up to 18000 characters are kept whole; longer ones become an object with ok, a
        /// truncation flag, the full length and the first 18000 characters. Example: a
        /// 25000-character result stores output_chars 25000 and an 18000-character preview.
        /// </summary>
        private static string SerializeToolResultForHistory(object result)
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(result);
            if (string.IsNullOrEmpty(json) || json.Length <= 18000) return json;
            var obj = ToJObject(result);
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                ok = obj.Value<bool?>("ok"),
                output_truncated = true,
                output_chars = json.Length,
                output_preview = json.Substring(0, 18000)
            });
        }

        // Executes an agent tool with safety, confirmation, recovery and verification handling.
        private async Task<object> ExecuteToolForAgentAsync(
            string toolName,
            JObject args,
            bool requireConfirm,
            CadTaskPlan plan,
            CadExecutionJournal journal,
            IDictionary<string, int> failureAttempts,
            CancellationToken ct,
            bool isTerminalCommitGate = false,
            string terminalPlanStepId = null)
        {
            // Pipeline per call: lookup, planned API binding, misrouting check, execution policy,
            // safety policy, optional user confirmation, state capture with a per-tool
            // transaction, execution, optional postcondition check, commit, failure accounting and
            // journaling. Each early rejection returns an ok=false result that is also injected
            // into history but adds no journal record.
            ct.ThrowIfCancellationRequested();
            var tool = _toolset.Find(toolName);
            if (tool == null)
            {
                var missing = new { ok = false, error = "Herramienta desconocida: " + toolName };
                InjectToolResult(toolName ?? "?", missing);
                OnError?.Invoke("Herramienta desconocida: " + toolName);
                return missing;
            }
            JObject boundArguments;
            string apiBindingError;
            // Binding may replace the supplied arguments with the planned ones, so everything
            // after this works on the bound copy.
            if (!TryBindPlannedApiArguments(tool.Name, args, plan, journal, out boundArguments, out apiBindingError))
            {
                var rejected = new { ok = false, error = apiBindingError, retryAllowed = "api_plan_binding" };
                OnToolInvocation?.Invoke(tool.Name, Newtonsoft.Json.JsonConvert.SerializeObject(args ?? new JObject()));
                OnToolResult?.Invoke(tool.Name, Newtonsoft.Json.JsonConvert.SerializeObject(rejected));
                InjectToolResult(tool.Name, rejected);
                CadAgentDiagnostics.Write("tool.rejected", new { tool = tool.Name, error = apiBindingError });
                return rejected;
            }
            args = boundArguments;

            string directToolName;
            // An sw_api_invoke whose member names a registered agent tool is refused, and the
            // model is told to call that tool directly.
            if (IsMisroutedAgentToolCall(toolName, args, out directToolName))
            {
                var misrouted = new
                {
                    ok = false,
                    error = "sw_api_invoke no debe usarse para herramientas del agente. Llama directamente a '" + directToolName + "' con sus argumentos JSON."
                };
                OnToolInvocation?.Invoke(tool.Name, Newtonsoft.Json.JsonConvert.SerializeObject(args ?? new JObject()));
                OnToolResult?.Invoke(tool.Name, Newtonsoft.Json.JsonConvert.SerializeObject(misrouted));
                InjectToolResult(tool.Name, misrouted);
                return misrouted;
            }

            string argsJson = Newtonsoft.Json.JsonConvert.SerializeObject(args ?? new JObject());
            // The execution policy judges the tool against the plan and current state; its result
            // is separate from the argument-level safety check that follows.
            CadExecutionPolicyResult executionPolicy = _executionPolicy.Validate(tool, plan, CurrentState);
            if (!executionPolicy.Allowed)
            {
                var rejected = new { ok = false, error = executionPolicy.Error, retryAllowed = "execution_policy" };
                OnToolInvocation?.Invoke(tool.Name, argsJson);
                OnToolResult?.Invoke(tool.Name, Newtonsoft.Json.JsonConvert.SerializeObject(rejected));
                InjectToolResult(tool.Name, rejected);
                CadAgentDiagnostics.Write("tool.rejected", new { tool = tool.Name, error = executionPolicy.Error });
                return rejected;
            }
            // Tells the safety policy whether the plan's next step authorizes this exact sw_api_
            // tool.
            bool rawApiAllowed = PlanAuthorizesApi(plan, tool.Name);
            var safety = _safetyPolicy.Validate(tool, args, rawApiAllowed);
            if (!safety.Allowed)
            {
                var rejected = new { ok = false, error = safety.Error, retryAllowed = "safety_policy" };
                OnToolInvocation?.Invoke(tool.Name, argsJson);
                OnToolResult?.Invoke(tool.Name, Newtonsoft.Json.JsonConvert.SerializeObject(rejected));
                InjectToolResult(tool.Name, rejected);
                CadAgentDiagnostics.Write("tool.rejected", new { tool = tool.Name, error = safety.Error });
                return rejected;
            }

            OnToolInvocation?.Invoke(tool.Name, argsJson);
            var metadata = tool.Metadata ?? (tool.Metadata = CadToolMetadata.FromTool(tool));
            bool effectiveMutation = IsEffectivelyMutating(tool, args);
            // Confirmation is asked only for effective mutations, so sw_api_invoke with
            // expected_effect none runs without asking.
            if (effectiveMutation && requireConfirm && NeedsConfirmation != null)
            {
                bool ok = await NeedsConfirmation(tool.Name, argsJson).ConfigureAwait(false);
                if (!ok)
                {
                    var cancelled = new { ok = false, error = "Cancelada por el usuario.", can_retry = false };
                    OnToolResult?.Invoke(tool.Name, Newtonsoft.Json.JsonConvert.SerializeObject(cancelled));
                    InjectToolResult(tool.Name, cancelled);
                    return cancelled;
                }
            }

            // The before-state is captured before the per-tool transaction begins; only effective
            // mutations get a transaction, and other calls record an empty transaction id.
            CadSessionState before = await _toolset.CaptureSessionStateAsync(rebuild: false, ct: ct).ConfigureAwait(false);
            CadToolRequest request = CadToolRequest.Create(tool.Name, args, plan, before);
            CadTransactionCheckpoint checkpoint = effectiveMutation
                ? await _toolset.BeginToolTransactionAsync("tool:" + tool.Name, args, ct).ConfigureAwait(false)
                : null;
            // PlanStepId names the next pending required step only when that step prefers this
            // tool; otherwise it stays null and the record proves no step.
            var record = new CadExecutionRecord
            {
                ToolName = tool.Name,
                Capability = metadata.Capability,
                ArgumentsJson = argsJson,
                Before = before,
                Request = request,
                TransactionId = checkpoint == null ? Guid.Empty : checkpoint.Id,
                RollbackStrategy = checkpoint == null ? metadata.RollbackStrategy : checkpoint.RollbackStrategy,
                RollbackCertificationStatus = checkpoint == null ? metadata.RollbackCertificationStatus : checkpoint.CertificationStatus,
                PlanStepId = plan != null && plan.NextPendingRequiredStep != null
                    && string.Equals(plan.NextPendingRequiredStep.PreferredTool, tool.Name, StringComparison.OrdinalIgnoreCase)
                    ? plan.NextPendingRequiredStep.Id
                    : null,
                IsTerminalCommitGate = isTerminalCommitGate,
                TerminalPlanStepId = terminalPlanStepId
            };
            object result;
            // Exceptions from the tool become an ok=false result, so they take the same failure
            // accounting path as reported errors.
            try { result = await tool.ExecuteAsync(args ?? new JObject(), ct).ConfigureAwait(false); }
            catch (Exception ex) { result = new { ok = false, error = ex.Message }; }
            // The after-state is rebuilt only when ShouldRebuildAfterTool accepts the tool, so
            // sketch-related calls are captured without a rebuild.
            var bypassSketchRebuild = ShouldRebuildAfterTool(tool, metadata, args);
            CadSessionState after = await _toolset.CaptureSessionStateAsync(bypassSketchRebuild, ct: ct).ConfigureAwait(false);
            bool success = ToolSucceeded(result);
            bool rolledBack = false;
            // Mutations whose metadata declares no effect, and every sw_api_invoke, need a
            // postcondition check; other mutations are checked only with VerifyEveryMutation on. A
            // failed check rolls back the tool transaction and turns the result into a failure
            // that carries the original result.
            bool requiresStatePreservationVerification = effectiveMutation
                && metadata.Effect == CadMutationEffect.None;
            bool apiInvocation = string.Equals(tool.Name, "sw_api_invoke", StringComparison.OrdinalIgnoreCase);
            if (success && (effectiveMutation || apiInvocation) && RequiresMutationVerification(
                tool,
                metadata,
                args,
                AlredexSettings.Current.AIAgent.VerifyEveryMutation || requiresStatePreservationVerification))
            {
                var mutationVerification = _verificationService.VerifyMutation(tool, before, after, result, args);
                if (!mutationVerification.Success)
                {
                    rolledBack = await _toolset.RollbackTransactionAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
                    result = new
                    {
                        ok = false,
                        error = mutationVerification.Summary,
                        retryAllowed = "postcondition_failed",
                        rolledBack,
                        originalResult = ToJObject(result)
                    };
                    success = false;
                    after = await _toolset.CaptureSessionStateAsync(rebuild: false, CancellationToken.None).ConfigureAwait(false);
                }
            }
            // A successful mutation commits its tool transaction; a refused commit rolls back and
            // becomes a non-retryable failure, which the main loop treats as fatal.
            if (success && effectiveMutation)
            {
                bool committed = await _toolset.CommitTransactionAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
                if (!committed)
                {
                    rolledBack = await _toolset.RollbackTransactionAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
                    result = new
                    {
                        ok = false,
                        error = "No se pudo confirmar de forma segura la operacion CAD.",
                        retryAllowed = "transaction_commit_failed",
                        can_retry = false,
                        rolledBack
                    };
                    success = false;
                    after = await _toolset.CaptureSessionStateAsync(rebuild: false, CancellationToken.None).ConfigureAwait(false);
                }
            }
            string signature = BuildToolCallSignature(tool.Name, args);
            // The failure count is kept per exact signature. Example: the same failing call twice
            // gives attempts 1 then 2, and the recovery policy weighs that against the configured
            // retry limit.
            int attempts = 0;
            if (!success)
            {
                failureAttempts.TryGetValue(signature, out attempts);
                attempts++;
                failureAttempts[signature] = attempts;
                // Mutations whose metadata asks for rollback on failure are rolled back here if an
                // earlier step has not already done so, and the after-state is recaptured.
                if (effectiveMutation && !rolledBack && metadata.RollbackOnFailure)
                {
                    rolledBack = await _toolset.RollbackTransactionAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
                    after = await _toolset.CaptureSessionStateAsync(rebuild: false, CancellationToken.None).ConfigureAwait(false);
                }
                // CadRecoveryPolicy picks category, hint and retry permission from the error text
                // and attempt count against MaxRetriesPerOperation, at least 1.
                var recovery = CadRecoveryPolicy.Classify(GetToolError(result), attempts, Math.Max(1, AlredexSettings.Current.AIAgent.MaxRetriesPerOperation));
                // A rollback that could not be confirmed overrides the policy with rollback_failed
                // and no retry, so the main loop ends the task.
                if (effectiveMutation && metadata.RollbackOnFailure && !rolledBack)
                {
                    recovery.Category = "rollback_failed";
                    recovery.Hint = "No se pudo demostrar que el documento regreso al estado anterior. La peticion completa debe revertirse.";
                    recovery.RetryAllowed = false;
                }
                // The rewritten result keeps the original error and adds the recovery data,
                // replacing the earlier result object.
                result = new
                {
                    ok = false,
                    error = GetToolError(result),
                    retryAllowed = recovery.Category,
                    recovery_hint = recovery.Hint,
                    can_retry = recovery.RetryAllowed,
                    attempts,
                    rolledBack
                };
                record.FailureCategory = recovery.Category;
                record.RecoveryHint = recovery.Hint;
                // The plan records the failure. API calls reset their catalog dependency, and
                // rolled-back tools that consume a selection reset their reference dependencies,
                // so those prerequisite steps run again.
                if (plan != null)
                {
                    plan.RegisterStepFailure(metadata.Capability, tool.Name, GetToolError(result));
                    if (apiInvocation) { plan.ResetApiCatalogDependencyForRetry(tool.Name); }
                    if (rolledBack && metadata.ConsumesSelection)
                    {
                        plan.ResetReferenceDependenciesForRetry(tool.Name);
                    }
                }
                if (!recovery.RetryAllowed) OnError?.Invoke(GetToolError(result));
            }
            else
            {
                // A success clears this signature's count and credits the plan; a mutation that
                // completes no step is logged as plan.unmatched_success.
                failureAttempts.Remove(signature);
                if (plan != null)
                {
                    int completedBefore = plan.CompletedRequiredStepCount;
                    plan.MarkCapabilityCompleted(metadata.Capability, tool.Name);
                    if (plan.CompletedRequiredStepCount == completedBefore && effectiveMutation)
                    {
                        CadAgentDiagnostics.Write("plan.unmatched_success", new { tool = tool.Name, capability = metadata.Capability, active_step = plan.NextPendingRequiredStep == null ? null : plan.NextPendingRequiredStep.Id });
                    }
                    OnPlanUpdated?.Invoke(plan);
                    OnProgressUpdated?.Invoke(tool.Name, plan.CompletedRequiredStepCount, Math.Max(1, plan.RequiredStepCount));
                }
            }
            string resultJson = Newtonsoft.Json.JsonConvert.SerializeObject(result);
            record.FinishedAtUtc = DateTime.UtcNow;
            record.ResultJson = resultJson;
            record.Success = success;
            record.RolledBack = rolledBack;
            record.After = after;
            // Geometric progress is credited only to successful calls whose before and after
            // states differ according to CadGeometryProgress.
            record.HasGeometricProgress = success && CadGeometryProgress.HasProgress(before, after);
            record.Receipt = CadMutationReceipt.Create(request, before, after, success, rolledBack);
            journal?.Add(record);
            CadAgentDiagnostics.Write("tool.completed", new
            {
                record.ToolName,
                record.Capability,
                record.Success,
                record.RolledBack,
                record.FailureCategory,
                error = record.Success ? null : GetToolError(result),
                record.IsTerminalCommitGate,
                record.TerminalPlanStepId,
                durationMs = Math.Max(0, (record.FinishedAtUtc - record.StartedAtUtc).TotalMilliseconds),
                body_count = after == null ? 0 : after.BodyCount,
                feature_count = after == null ? 0 : after.FeatureCount,
                sketch_count = after == null ? 0 : after.SketchCount,
                before_revision = before == null || before.DocumentRevision == null ? (int?)null : before.DocumentRevision.UpdateStamp,
                after_revision = after == null || after.DocumentRevision == null ? (int?)null : after.DocumentRevision.UpdateStamp,
                request_id = request.RequestId,
                receipt = record.Receipt
            });
            // CurrentState follows every executed call, so later checks in the same turn see the
            // latest capture.
            CurrentState = after;
            OnToolResult?.Invoke(tool.Name, resultJson);
            InjectToolResult(tool.Name, result);
            return result;
        }

        /// <summary>
        /// Convenience overload for callers without arguments; sw_api_invoke then has no
        /// expected_effect and does not rebuild.
        /// </summary>
        internal static bool ShouldRebuildAfterTool(AgentTool tool, CadToolMetadata metadata)
        {
            return ShouldRebuildAfterTool(tool, metadata, null);
        }

        /// <summary>
        /// Non-mutating tools and rebuild_model itself never trigger a rebuild. sw_api_invoke
        /// rebuilds only for expected_effect feature or body. Other tools rebuild unless their
        /// effect is None or Sketch or they open, need or close a sketch.
        /// </summary>
        internal static bool ShouldRebuildAfterTool(AgentTool tool, CadToolMetadata metadata, JObject arguments)
        {
            if (tool == null || !tool.Mutating) return false;
            metadata = metadata ?? CadToolMetadata.FromTool(tool);
            // Without metadata, a mutating tool rebuilds.
            if (metadata == null) return tool.Mutating;
            if (string.Equals(tool.Name, "rebuild_model", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(tool.Name, "sw_api_invoke", StringComparison.OrdinalIgnoreCase))
            {
                string effect = arguments?.Value<string>("expected_effect") ?? "";
                return string.Equals(effect, "feature", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(effect, "body", StringComparison.OrdinalIgnoreCase);
            }
            if (metadata.Effect == CadMutationEffect.None) return false;
            return metadata.Effect != CadMutationEffect.Sketch
                && !metadata.OpensSketch
                && !metadata.RequiresActiveSketch
                && !metadata.ClosesSketch;
        }

        /// <summary>
        /// Other tools are checked only when the caller passes true.
        /// </summary>
        internal static bool RequiresMutationVerification(
            AgentTool tool,
            CadToolMetadata metadata,
            JObject arguments,
            bool verificationEnabled)
        {
            // With the raw-API fallback available afterwards, broad state-delta results must never
            // be accepted automatically; otherwise the agent can exhaust the configured turns with
            // invisible no-op calls before ever using the corrective native API path.
            return verificationEnabled || (tool != null
                && string.Equals(tool.Name, "sw_api_invoke", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// sw_api_invoke counts as mutating unless its expected_effect is none, so a missing effect
        /// counts as mutating; every other tool follows its Mutating flag.
        /// </summary>
        internal static bool IsEffectivelyMutating(AgentTool tool, JObject arguments)
        {
            if (tool == null || !tool.Mutating) { return false; }
            if (!string.Equals(tool.Name, "sw_api_invoke", StringComparison.OrdinalIgnoreCase)) { return true; }
            string effect = arguments?.Value<string>("expected_effect") ?? "";
            return !string.Equals(effect, "none", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-API tools pass with a copy of their arguments. An sw_api_ call must be the next
        /// required step, and its arguments must equal the planned ones ignoring key order, after
        /// which the planned arguments are used. For sw_api_invoke the catalog_token is set aside,
        /// the rest compared, and the token replaced by the one from the step's catalog dependency.
        /// </summary>
        internal static bool TryBindPlannedApiArguments(
            string toolName,
            JObject suppliedArguments,
            CadTaskPlan plan,
            CadExecutionJournal journal,
            out JObject boundArguments,
            out string error)
        {
            // Working on a copy keeps the caller's object unchanged even when the binding is
            // refused.
            boundArguments = suppliedArguments == null ? new JObject() : new JObject(suppliedArguments);
            error = null;
            if (string.IsNullOrWhiteSpace(toolName) || !toolName.StartsWith("sw_api_", StringComparison.OrdinalIgnoreCase))
                return true;
            CadPlanStep step = plan == null ? null : plan.NextPendingRequiredStep;
            if (step == null || !string.Equals(step.PreferredTool, toolName, StringComparison.OrdinalIgnoreCase))
            {
                error = "La llamada API no corresponde al siguiente paso inmutable del plan validado.";
                return false;
            }
            JObject planned = step.Arguments == null ? new JObject() : new JObject(step.Arguments);
            if (!string.Equals(toolName, "sw_api_invoke", StringComparison.OrdinalIgnoreCase))
            {
                if (!JsonArgumentsEquivalent(planned, boundArguments))
                {
                    error = "Los argumentos ejecutados para '" + toolName + "' no coinciden con los argumentos validados del plan.";
                    return false;
                }
                boundArguments = planned;
                return true;
            }
            string supplied = boundArguments.Value<string>("catalog_token") ?? "";
            boundArguments.Remove("catalog_token");
            planned.Remove("catalog_token");
            if (!JsonArgumentsEquivalent(planned, boundArguments))
            {
                error = "Los argumentos de sw_api_invoke no coinciden con target, miembro, modo, firma y efecto validados por el plan.";
                return false;
            }
            var byId = (plan.Steps ?? new List<CadPlanStep>())
                .Where(candidate => candidate != null && !string.IsNullOrWhiteSpace(candidate.Id))
                .ToDictionary(candidate => candidate.Id, StringComparer.OrdinalIgnoreCase);
            var catalogDependencies = (step.DependsOn ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id) && byId.ContainsKey(id))
                .Select(id => byId[id])
                .Where(candidate => string.Equals(candidate.PreferredTool, "sw_api_catalog", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Exactly one direct dependency must be a completed sw_api_catalog step; none or
            // several are refused, so the token has a single source.
            if (catalogDependencies.Count != 1 || catalogDependencies[0].Status != CadPlanStepStatus.Completed)
            {
                error = "sw_api_invoke requiere exactamente un paso sw_api_catalog directo y completado.";
                return false;
            }
            JObject catalogArguments = catalogDependencies[0].Arguments ?? new JObject();
            // The token comes from the newest successful, unreverted catalog record for that step
            // whose executed arguments equal the planned catalog arguments.
            CadExecutionRecord catalogRecord = (journal == null ? Enumerable.Empty<CadExecutionRecord>() : journal.Records)
                .Reverse()
                .FirstOrDefault(record => record != null && record.Success && !record.RolledBack
                    && string.Equals(record.ToolName, "sw_api_catalog", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(record.PlanStepId, catalogDependencies[0].Id, StringComparison.OrdinalIgnoreCase)
                    && TryParseArguments(record.ArgumentsJson, out JObject catalogPerformed)
                    && JsonArgumentsEquivalent(catalogArguments, catalogPerformed));
            string issuedToken = CatalogTokenFromRecord(catalogRecord);
            if (string.IsNullOrWhiteSpace(issuedToken))
            {
                error = "No existe un recibo exitoso con catalog_token para la consulta directa del paso.";
                return false;
            }
            // An omitted token is accepted and filled in; a different non-blank token is refused.
            if (!string.IsNullOrWhiteSpace(supplied) && !string.Equals(supplied, issuedToken, StringComparison.Ordinal))
            {
                error = "El catalog_token aportado no pertenece a la consulta directa del paso.";
                return false;
            }
            boundArguments = planned;
            boundArguments["catalog_token"] = issuedToken;
            return true;
        }

        /// <summary>
        /// Reads data.catalog_token from the recorded result; a missing record, field or valid JSON
        /// yields empty text, which the caller refuses.
        /// </summary>
        private static string CatalogTokenFromRecord(CadExecutionRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.ResultJson)) { return ""; }
            try
            {
                JObject result = JObject.Parse(record.ResultJson);
                JObject data = result["data"] as JObject;
                return data == null ? "" : data.Value<string>("catalog_token") ?? "";
            }
            catch (Newtonsoft.Json.JsonException) { return ""; }
        }

        private static bool TryParseArguments(string json, out JObject arguments)
        {
            arguments = null;
            if (string.IsNullOrWhiteSpace(json)) { return false; }
            try { arguments = JObject.Parse(json); return true; }
            catch (Newtonsoft.Json.JsonException) { return false; }
        }

        /// <summary>
        /// Compares JSON structurally with object keys sorted ordinally at every depth, while array
        /// order still matters. Example: {"b":1,"a":2} equals {"a":2,"b":1}, but [1,2] differs from
        /// [2,1].
        /// </summary>
        private static bool JsonArgumentsEquivalent(JToken first, JToken second)
        {
            return JToken.DeepEquals(NormalizeJsonForComparison(first), NormalizeJsonForComparison(second));
        }

        private static JToken NormalizeJsonForComparison(JToken token)
        {
            if (token is JObject obj)
            {
                var normalized = new JObject();
                foreach (var property in obj.Properties().OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    normalized[property.Name] = NormalizeJsonForComparison(property.Value);
                }
                return normalized;
            }
            if (token is JArray array)
            {
                var normalized = new JArray();
                foreach (var item in array) { normalized.Add(NormalizeJsonForComparison(item)); }
                return normalized;
            }
            // A null token compares as JSON null, so a missing argument object equals an explicit
            // null.
            return token == null ? JValue.CreateNull() : token.DeepClone();
        }

        /// <summary>
        /// Only sw_api_invoke calls can be misrouted, and only when member names a registered tool
        /// other than sw_api_invoke itself.
        /// </summary>
        private bool IsMisroutedAgentToolCall(string toolName, JObject args, out string directToolName)
        {
            directToolName = null;
            if (!string.Equals(toolName, "sw_api_invoke", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string member = args?.Value<string>("member") ?? "";
            if (string.IsNullOrWhiteSpace(member))
            {
                return false;
            }
            var candidate = _toolset.Find(member);
            if (candidate == null || string.Equals(candidate.Name, "sw_api_invoke", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            directToolName = candidate.Name;
            return true;
        }

        /// <summary>
        /// Success means an ok property that is exactly true; a missing ok, a string such as
        /// "true", or an unconvertible result count as failure.
        /// </summary>
        private static bool ToolSucceeded(object result)
        {
            return ToJObject(result).Value<bool?>("ok") == true;
        }

        /// <summary>
        /// Blank or missing errors get a generic message, so failure text is never empty.
        /// </summary>
        private static string GetToolError(object result)
        {
            string error = ToJObject(result).Value<string>("error");
            return string.IsNullOrWhiteSpace(error) ? "La herramienta fallo sin detalle." : error;
        }

        /// <summary>
        /// A JObject is returned as it is, not copied; other values are converted, and null or
        /// unconvertible values become an empty object.
        /// </summary>
        private static JObject ToJObject(object value)
        {
            if (value == null) return new JObject();
            if (value is JObject existing) return existing;
            try { return JObject.FromObject(value); }
            catch
            {
                return new JObject();
            }
        }

        /// <summary>
        /// Only text classified as a mutation keeps the loop reminding the model after a tool-less
        /// reply.
        /// </summary>
        private static bool LooksLikeCadAction(string text)
        {
            return CadIntentClassifier.Classify(text) == AgentRequestIntent.CadMutation;
        }

        /// <summary>
        /// Removes whitespace, dots, ellipses, hyphens and underscores, then treats two characters
        /// or fewer as trivial. Example: "..." becomes empty and "OK." becomes "OK", both trivial,
        /// while "Hola" is kept.
        /// </summary>
        private static bool IsTrivialAssistantResponse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            string trimmed = Regex.Replace(text.Trim(), @"[\s\.\u2026\-_]+", "");
            return trimmed.Length == 0 || trimmed.Length <= 2;
        }

        /// <summary>
        /// Decomposes to FormD, drops nonspacing marks and recomposes, so an accented letter
        /// becomes its base letter.
        /// </summary>
        private static string RemoveDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var normalized = text.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Matches balanced brace blocks with .NET balancing groups: each { pushes Open, each }
        /// pops it, and (?(Open)(?!)) fails while any remain open, so {"tool":"x","args":{"d":1}}
        /// matches as one block. Braces inside JSON strings are counted too.
        /// </summary>
        private static readonly Regex ToolCallRegex = new Regex(
            @"\{[^{}]*(((?<Open>\{)[^{}]*)+((?<Close-Open>\})[^{}]*)+)*(?(Open)(?!))\}",
            RegexOptions.Compiled);

        /// <summary>
        /// Captures identifiers in angle brackets; for example the tag rebuild_model in brackets
        /// yields rebuild_model, and the caller ignores names that are not registered tools.
        /// </summary>
        private static readonly Regex ToolTagFallbackRegex = new Regex(
            @"<([a-zA-Z_][a-zA-Z0-9_]*)>",
            RegexOptions.Compiled);
    }
}
