/*
 * Wraps agent tool calls in CAD transactions and resolves the file paths that agent tools read and
 * write. A begin call records a checkpoint of the active document on the UI thread. The checkpoint
 * holds the baseline state, a signature, feature names and named dimension values, and it picks a
 * rollback strategy: file snapshot, grouped undo or compensating actions. Commit and rollback then
 * take that same checkpoint, and each applies only once: after a commit, rollback is refused, and
 * after a rollback attempt, commit is refused. The fields _activeTaskCheckpoint and
 * _activeToolCheckpoint are shared by these methods and let nested tool transactions add to the
 * enclosing task. Document paths are resolved under a fixed output folder and remembered by both
 * full path and file name.
 */
namespace GarsaLor
{
    // =========================================================================
    // HERRAMIENTAS SOLIDWORKS DEL AGENTE
    //
    // Todas las llamadas COM se ejecutan en el hilo de la UI.
    // =========================================================================
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Filled by RegisterAll in the constructor and then handed to CadToolRegistry.Build;
        /// callers reach tools through _registry, not through this list.
        /// </summary>
        private readonly System.Collections.Generic.List<AgentTool> _tools = new System.Collections.Generic.List<AgentTool>();
        private readonly CadEntityIdentityStore _identityStore = new CadEntityIdentityStore();
        /// <summary>
        /// Maps both requested and resolved paths, plus their bare file names, to the last resolved
        /// full path. The comparer ignores case, so "Part.SLDPRT" and "part.sldprt" are the same
        /// key.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _agentDocumentPaths =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Order matters: tools must be registered before the registry is built from them, and
        /// compatibility must be detected before Build can filter them by profile.
        /// </summary>
        public SolidWorksAgentToolset(System.Windows.Forms.Control uiSync,
                                      System.Func<SolidWorks.Interop.sldworks.SldWorks> swProvider)
        {
            _uiSync = uiSync ?? throw new System.ArgumentNullException(nameof(uiSync));
            _swProvider = swProvider ?? throw new System.ArgumentNullException(nameof(swProvider));
            _apiBridge = new SolidWorksApiBridge(_swProvider);
            RegisterAll();
            SolidWorks.Interop.sldworks.SldWorks detectionSw = null;
            // A provider that throws here is ignored, so construction still succeeds and Detect
            // receives null.
            try { detectionSw = _swProvider(); } catch { }
            _compatibility = SolidWorksCompatibilityProfile.Detect(detectionSw);
            _registry = CadToolRegistry.Build(_tools, _compatibility);
        }

        public System.Collections.Generic.IEnumerable<AgentTool> Tools => _registry.Tools;
        public SolidWorksCompatibilityProfile Compatibility => _compatibility;
        public AgentTool Find(string name) => _registry.Find(name);

        /// <summary>
        /// Passes the remembered annular disc diameters as context only when a document is active
        /// and its title matches the disc's document title, ignoring case; otherwise both context
        /// values stay null.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject NormalizeToolArguments(AgentTool tool, Newtonsoft.Json.Linq.JObject args,
                                                                   CadTaskPlan plan, CadSessionState state)
        {
            double? ctxOuter = null, ctxInner = null;
            if (_lastAnnularDisc != null && state != null && state.HasActiveDocument &&
                string.Equals(_lastAnnularDisc.DocumentTitle, state.DocumentTitle, System.StringComparison.OrdinalIgnoreCase))
            {
                ctxOuter = _lastAnnularDisc.OuterDiameter;
                ctxInner = _lastAnnularDisc.InnerDiameter;
            }

            return CadToolArgumentNormalizer.Normalize(tool, args, plan, state, ctxOuter, ctxInner);
        }

        /// <summary>
        /// Uses the user's Personal (Documents) folder, or LocalApplicationData when that is empty,
        /// and appends two fixed subfolders. The folder is not created here.
        /// </summary>
        internal static string GetAgentOutputDirectory()
        {
            string basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            if (string.IsNullOrWhiteSpace(basePath)) basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            return System.IO.Path.Combine(basePath, "DranoNor", "AgentOutput");
        }

        /// <summary>
        /// Returns true with a full path or false with a message, and never throws: every exception
        /// becomes an error. A relative path, or any rooted path moved to the fallback folder, sets
        /// relocated. For example, "bracket" with required extension "SLDPRT" becomes
        /// "&lt;output&gt;\bracket.SLDPRT" with relocated true.
        /// </summary>
        internal static bool TryResolveAgentDocumentPath(string requestedPath,
                                                         string defaultFileName,
                                                         string requiredExtension,
                                                         bool createDirectory,
                                                         out string resolvedPath,
                                                         out bool relocated,
                                                         out string error)
        {
            resolvedPath = "";
            relocated = false;
            error = "";
            try
            {
                // Surrounding whitespace and double quotes are stripped. The default name is used
                // only when the request is blank.
                string value = (requestedPath ?? "").Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(value)) value = (defaultFileName ?? "").Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(value))
                {
                    error = "No se pudo determinar un nombre de archivo.";
                    return false;
                }

                // Environment variables are expanded before the extension check, so a %VAR% in the
                // path cannot hide or change the extension being checked.
                value = System.Environment.ExpandEnvironmentVariables(value);
                string extension = (requiredExtension ?? "").Trim();
                // A required extension is normalised to start with a dot, so "SLDPRT" and
                // ".SLDPRT" behave the same.
                if (!string.IsNullOrWhiteSpace(extension) && !extension.StartsWith(".", System.StringComparison.Ordinal)) extension = "." + extension;
                string actualExtension = System.IO.Path.GetExtension(value);
                // A name without an extension gets the required one appended. A different
                // extension is rejected: for example, "part.step" against ".SLDPRT" returns false.
                // When no extension is required, any name is accepted unchanged.
                if (string.IsNullOrWhiteSpace(actualExtension) && !string.IsNullOrWhiteSpace(extension)) value += extension;
                else if (!string.IsNullOrWhiteSpace(extension) && !string.Equals(actualExtension, extension, System.StringComparison.OrdinalIgnoreCase))
                {
                    error = "La extension '" + actualExtension + "' no corresponde al documento activo; se esperaba '" + extension + "'.";
                    return false;
                }

                // Rooted paths are only normalised. Relative paths are always placed under the
                // agent output folder.
                bool rooted = System.IO.Path.IsPathRooted(value);
                if (rooted)
                {
                    resolvedPath = System.IO.Path.GetFullPath(value);
                }
                else
                {
                    string outputDir = System.IO.Path.GetFullPath(GetAgentOutputDirectory());
                    string candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(outputDir, value));
                    // A trailing separator is added to the prefix so a sibling folder whose name
                    // merely starts the same way does not pass the containment check.
                    string outputPrefix = outputDir.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                                        + System.IO.Path.DirectorySeparatorChar;
                    // A relative path that climbs out of the output folder, such as
                    // "..\..\x.SLDPRT", keeps only its file name and becomes "<output>\x.SLDPRT".
                    if (!candidate.StartsWith(outputPrefix, System.StringComparison.OrdinalIgnoreCase))
                        candidate = System.IO.Path.Combine(outputDir, System.IO.Path.GetFileName(value));
                    resolvedPath = candidate;
                    relocated = true;
                }

                // GetDirectoryName gives null for a bare root such as "C:\", so such a path is
                // rejected here.
                string target = System.IO.Path.GetDirectoryName(resolvedPath);
                if (string.IsNullOrWhiteSpace(target))
                {
                    error = "La ruta no contiene una carpeta de destino valida.";
                    return false;
                }
                if (createDirectory)
                {
                    // The filter means only a rooted target that cannot be created falls back to
                    // the output folder with the same file name. For a relative path the exception
                    // reaches the outer catch and the method returns false.
                    try { System.IO.Directory.CreateDirectory(target); }
                    catch when (rooted)
                    {
                        string fallback = GetAgentOutputDirectory();
                        // If the fallback folder cannot be created either, that exception also
                        // ends in the outer catch.
                        System.IO.Directory.CreateDirectory(fallback);
                        resolvedPath = System.IO.Path.Combine(fallback, System.IO.Path.GetFileName(resolvedPath));
                        relocated = true;
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // Invalid characters, over-long paths and I/O failures all end here, and
                // resolvedPath is cleared so callers never see a half-resolved value.
                error = "Ruta de documento invalida: " + ex.Message;
                resolvedPath = "";
                return false;
            }
        }

        /// <summary>
        /// Maps the document type to its native extension. It returns empty for null or for any
        /// other type, which TryResolveAgentDocumentPath treats as no required extension.
        /// </summary>
        private static string NativeDocumentExtension(SolidWorks.Interop.sldworks.ModelDoc2 model)
        {
            if (model == null) return "";
            switch ((SolidWorks.Interop.swconst.swDocumentTypes_e)model.GetType())
            {
                case SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART: return ".SLDPRT";
                case SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY: return ".SLDASM";
                case SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING: return ".SLDDRW";
                default: return "";
            }
        }

        /// <summary>
        /// Yields the trimmed path first, then its bare file name when that differs. For example,
        /// "C:\out\a.SLDPRT" yields that path and then "a.SLDPRT", while "a.SLDPRT" yields only
        /// once.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> AgentDocumentPathKeys(string path)
        {
            string value = (path ?? "").Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(value)) yield break;
            yield return value;
            string fileName;
            try { fileName = System.IO.Path.GetFileName(value); }
            catch (System.ArgumentException) { yield break; }
            if (!string.IsNullOrWhiteSpace(fileName) && !string.Equals(fileName, value, System.StringComparison.OrdinalIgnoreCase))
                yield return fileName;
        }

        /// <summary>
        /// Registers every key from both the request and the resolution, pointing each one to the
        /// resolved path. Later calls overwrite earlier ones, so two files with the same name in
        /// different folders share a file-name key, and the last one remembered wins.
        /// </summary>
        private void RememberAgentDocumentPath(string requestedPath, string resolvedPath)
        {
            if (string.IsNullOrWhiteSpace(resolvedPath)) return;
            foreach (string key in System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Concat(AgentDocumentPathKeys(requestedPath), AgentDocumentPathKeys(resolvedPath)),
                System.StringComparer.OrdinalIgnoreCase))
                _agentDocumentPaths[key] = resolvedPath;
        }

        /// <summary>
        /// Keys are tried in order, full path before file name, and a cached entry counts only if
        /// its file still exists. Otherwise the request is resolved as a new path, without a
        /// default name, required extension or folder creation, and accepted only if that file
        /// exists.
        /// </summary>
        private bool TryResolveKnownAgentDocumentPath(string requestedPath, out string resolvedPath)
        {
            resolvedPath = "";
            foreach (string key in AgentDocumentPathKeys(requestedPath))
            {
                string candidate;
                if (_agentDocumentPaths.TryGetValue(key, out candidate) && System.IO.File.Exists(candidate))
                {
                    resolvedPath = candidate;
                    return true;
                }
            }
            string fallback;
            if (!TryResolveAgentDocumentPath(requestedPath, "", "", false, out fallback, out _, out _) ||
                !System.IO.File.Exists(fallback))
                return false;
            resolvedPath = fallback;
            return true;
        }

        public async System.Threading.Tasks.Task<CadSessionState> CaptureSessionStateAsync(bool rebuild, System.Threading.CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Cancellation is checked only before dispatch to the UI thread; the capture itself is
            // not interrupted.
            var value = await RunOnUi(() => CadSessionState.Capture(Sw(), rebuild)).ConfigureAwait(false);
            // Any result that is not a session state, including null, becomes a fresh empty state
            // instead of an exception.
            return value as CadSessionState ?? new CadSessionState();
        }

        /// <summary>
        /// Makes the application visible, sets the active model to an isometric view, zooms to fit
        /// and redraws before saving. The same bitmap file is overwritten on every call. Returns
        /// that path, or empty when there is no active model or SaveBMP fails.
        /// </summary>
        public async System.Threading.Tasks.Task<string> CaptureValidationImageAsync(System.Threading.CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            string folder = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "DranoNor", "Agent");
            System.IO.Directory.CreateDirectory(folder);
            string path = System.IO.Path.Combine(folder, "validation-latest.bmp");
            var value = await RunOnUi(() =>
            {
                SolidWorks.Interop.sldworks.SldWorks sw = Sw();
                sw.Visible = true;
                SolidWorks.Interop.sldworks.ModelDoc2 model = sw.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
                if (model == null) return "";
                ApplyStandardView(model, "isometric");
                model.ViewZoomtofit2();
                model.GraphicsRedraw2();
                return model.SaveBMP(path, 0, 0) ? path : "";
            }).ConfigureAwait(false);
            return value as string ?? "";
        }

        /// <summary>
        /// Starts a transaction without tool arguments, so no named dimension value is captured for
        /// it.
        /// </summary>
        public async System.Threading.Tasks.Task<CadTransactionCheckpoint> BeginTransactionAsync(string scope,
                                                                                                   System.Threading.CancellationToken ct)
            => await BeginToolTransactionAsync(scope, null, ct).ConfigureAwait(false);

        /// <summary>
        /// Parses the scope as follows. Blank becomes "operation", "task" opens a task transaction,
        /// and "tool:&lt;name&gt;" looks up the tool. For example, "tool: set_named_dimension "
        /// gives toolName "set_named_dimension". The method throws if a task snapshot cannot be
        /// created or if the UI call returns anything other than a checkpoint.
        /// </summary>
        public async System.Threading.Tasks.Task<CadTransactionCheckpoint> BeginToolTransactionAsync(
            string scope, Newtonsoft.Json.Linq.JObject arguments, System.Threading.CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var value = await RunOnUi(() =>
            {
                SolidWorks.Interop.sldworks.SldWorks sw = Sw();
                SolidWorks.Interop.sldworks.ModelDoc2 model = sw.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
                string cleanScope = string.IsNullOrWhiteSpace(scope) ? "operation" : scope.Trim();
                bool taskScope = string.Equals(cleanScope, "task", System.StringComparison.OrdinalIgnoreCase);
                string toolName = cleanScope.StartsWith("tool:", System.StringComparison.OrdinalIgnoreCase)
                    ? cleanScope.Substring("tool:".Length).Trim()
                    : "";
                AgentTool toolDef = string.IsNullOrWhiteSpace(toolName) ? null : Find(toolName);
                // A document counts as disk-backed only when it has no unsaved changes and its
                // file exists: only then can a file-copy snapshot restore exactly the baseline;
                // otherwise (or with no document) the rollback is a compensating action.
                bool diskBacked = model != null && !model.GetSaveFlag()
                    && !string.IsNullOrWhiteSpace(model.GetPathName())
                    && System.IO.File.Exists(model.GetPathName());
                // Task scopes choose between a snapshot and compensation themselves. Other scopes
                // take their strategy from the certification table, keyed by tool name and by
                // whether the tool changes the model.
                CadRollbackProfile profile = taskScope
                    ? new CadRollbackProfile
                    {
                        Strategy = diskBacked
                            ? CadRollbackStrategy.SnapshotRequired
                            : CadRollbackStrategy.CompensatingAction,
                        Status = CadRollbackCertificationStatus.Candidate,
                        Scope = "task"
                    }
                    : CadRollbackCertification.Resolve(toolName, toolDef != null && toolDef.Mutating);
                // The baseline is captured with rebuild set to false, the same setting the
                // rollback checks use when they compare against it.
                CadSessionState baseline = CadSessionState.Capture(sw, false);
                var checkpoint = new CadTransactionCheckpoint
                {
                    Scope = cleanScope,
                    ToolName = toolName,
                    IsTaskScope = taskScope,
                    RollbackStrategy = profile.Strategy,
                    CertificationStatus = profile.Status,
                    CertificationScope = profile.Scope,
                    HadActiveDocument = model != null,
                    DocumentTitle = model == null ? "" : model.GetTitle(),
                    DocumentPath = model == null ? "" : model.GetPathName(),
                    DocumentType = model == null ? 0 : model.GetType(),
                    DocumentWasDirty = model != null && model.GetSaveFlag(),
                    BaselineState = baseline,
                    BaselineSignature = taskScope
                        ? CadTransactionStateComparer.CreateTaskSignature(baseline)
                        : CadTransactionStateComparer.CreateSignature(baseline),
                    MetricScrewStateJson = model == null ? "" : CaptureMetricScrewStateJson(model)
                };
                if (model != null)
                {
                    checkpoint.FeatureNames = CaptureFeatureNames(model);
                    checkpoint.BodyCount = baseline.BodyCount;
                    checkpoint.HadActiveSketch = baseline.HasActiveSketch;
                    checkpoint.ActiveSketchName = baseline.ActiveSketchName;
                    // When the baseline reports an active sketch without a name, the name of the
                    // last sketch feature is used, so rollback can reopen a sketch.
                    if (checkpoint.HadActiveSketch && string.IsNullOrWhiteSpace(checkpoint.ActiveSketchName))
                    {
                        SolidWorks.Interop.sldworks.Feature activeSketch = LastSketchFeature(model);
                        checkpoint.ActiveSketchName = activeSketch == null ? "" : activeSketch.Name;
                    }
                    CaptureNamedDimensionRollbackState(model, toolName, arguments, checkpoint);
                    // Named dimension values from a tool checkpoint are copied into the running
                    // task without replacing existing keys. For example, if D goes 10→20 in one
                    // tool and 20→30 in the next, the task keeps 10, the value from before the
                    // task.
                    if (!taskScope && _activeTaskCheckpoint != null)
                        MergeNamedDimensionRollbackState(checkpoint, _activeTaskCheckpoint);
                }
                if (taskScope)
                {
                    // A snapshot is needed only for disk-backed documents. If it fails, the
                    // exception aborts the begin call before the task becomes active.
                    if (model != null && checkpoint.RollbackStrategy == CadRollbackStrategy.SnapshotRequired)
                    {
                        string snapshotError;
                        if (!TryCreateTaskSnapshot(sw, model, checkpoint, out snapshotError))
                            throw new System.InvalidOperationException("No se pudo iniciar la transaccion con un snapshot verificable: " + snapshotError);
                    }
                    // The task becomes active even with no open document, so later tool commits
                    // can still add their undo groups to it.
                    _activeTaskCheckpoint = checkpoint;
                }
                else if (checkpoint.RollbackStrategy == CadRollbackStrategy.UndoGroup && model != null)
                {
                    try
                    {
                        SolidWorks.Interop.sldworks.ModelDocExtension extension = model.Extension;
                        if (extension != null)
                        {
                            extension.StartRecordingUndoObject();
                            checkpoint.UndoRecordingStarted = true;
                            _activeToolCheckpoint = checkpoint;
                        }
                    }
                    catch
                    {
                        // A failed start leaves the flag false, so commit skips finishing the
                        // recording and rollback undoes zero groups for this tool.
                        checkpoint.UndoRecordingStarted = false;
                    }
                }
                CadAgentDiagnostics.Write("transaction.started", new
                {
                    checkpoint.Id,
                    checkpoint.Scope,
                    checkpoint.ToolName,
                    RollbackStrategy = checkpoint.RollbackStrategy.ToString(),
                    CertificationStatus = checkpoint.CertificationStatus.ToString(),
                    checkpoint.HadActiveDocument,
                    checkpoint.SnapshotCreated,
                    checkpoint.SnapshotMethod,
                    checkpoint.SnapshotSha256,
                    checkpoint.SnapshotBytes,
                    checkpoint.SnapshotElapsedMilliseconds,
                    checkpoint.UndoRecordingStarted
                });
                return checkpoint;
            }).ConfigureAwait(false);
            // Turns an unexpected UI result into an InvalidOperationException rather than
            // returning null.
            return RequireStartedTransactionCheckpoint(value);
        }

        /// <summary>
        /// A checkpoint passes through unchanged. Any other value becomes an exception, whose
        /// detail is taken from a public property named "error" when one exists, otherwise from
        /// ToString; null gives the fixed "sin detalle" text.
        /// </summary>
        internal static CadTransactionCheckpoint RequireStartedTransactionCheckpoint(object value)
        {
            CadTransactionCheckpoint checkpoint = value as CadTransactionCheckpoint;
            if (checkpoint != null) return checkpoint;

            string detail = "sin detalle";
            if (value != null)
            {
                try
                {
                    System.Reflection.PropertyInfo errorProperty = value.GetType().GetProperty("error");
                    object errorValue = errorProperty == null ? null : errorProperty.GetValue(value, null);
                    detail = errorValue == null ? value.ToString() : errorValue.ToString();
                }
                catch { detail = value.ToString(); }
            }
            throw new System.InvalidOperationException("No se pudo iniciar la transaccion CAD: " + detail);
        }

        /// <summary>
        /// Commits with no revision guard, so any current revision of the active document is
        /// accepted.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> CommitTransactionAsync(CadTransactionCheckpoint checkpoint,
                                                                               System.Threading.CancellationToken ct)
            => await CommitTransactionAsync(checkpoint, null, ct).ConfigureAwait(false);

        /// <summary>
        /// Returns false, without throwing, on a terminal rollback state, a revision conflict, a
        /// failed undo close that left changes, a failed created-document check or a snapshot
        /// cleanup failure. In each of these cases the checkpoint stays uncommitted, so a rollback
        /// can still be tried. A second commit of an already committed checkpoint returns true.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> CommitTransactionAsync(
            CadTransactionCheckpoint checkpoint,
            CadDocumentRevisionToken expectedRevision,
            System.Threading.CancellationToken ct)
        {
            if (checkpoint == null) return false;
            ct.ThrowIfCancellationRequested();
            var value = await RunOnUi(() =>
            {
                // Any rollback attempt, even a failed one, blocks a later commit.
                if (checkpoint.RollbackAttempted || checkpoint.RolledBack)
                {
                    CadAgentDiagnostics.Write("transaction.commit_rejected_terminal_state",
                        new { checkpoint.Id, checkpoint.Scope, State = checkpoint.RolledBack ? "rolled_back" : "rollback_failed" });
                    return (object)false;
                }
                if (checkpoint.Committed) return (object)true;
                SolidWorks.Interop.sldworks.SldWorks sw = Sw();
                SolidWorks.Interop.sldworks.ModelDoc2 currentModelBeforeCommit = sw.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
                // The revision is captured before any commit step, so the guard compares against
                // the document exactly as the caller left it.
                CadDocumentRevisionToken currentRevisionBeforeCommit = CadDocumentRevisionToken.Capture(currentModelBeforeCommit);
                bool revisionGuardRequested = expectedRevision != null;
                bool revisionGuardSatisfied = !revisionGuardRequested || expectedRevision.IsSameAs(currentRevisionBeforeCommit);
                if (!revisionGuardSatisfied)
                {
                    CadAgentDiagnostics.Write("transaction.commit_revision_conflict", new
                    {
                        checkpoint.Id,
                        checkpoint.Scope,
                        RevisionGuardRequested = revisionGuardRequested,
                        RevisionGuardSatisfied = revisionGuardSatisfied,
                        Expected = expectedRevision,
                        Current = currentRevisionBeforeCommit
                    });
                    return (object)false;
                }
                if (checkpoint.UndoRecordingStarted && !checkpoint.UndoRecordingFinished)
                {
                    // The state is compared before the recording is closed. If closing fails but
                    // nothing changed, the commit counts as a no-op; if closing fails and
                    // something changed, the commit is refused.
                    bool changedState = !IsCheckpointStateRestored(sw, checkpoint);
                    bool finished = FinishUndoRecording(currentModelBeforeCommit, checkpoint);
                    if (!finished && changedState) return (object)false;
                    if (!finished)
                    {
                        checkpoint.UndoRecordingFinished = true;
                        CadAgentDiagnostics.Write("transaction.noop_committed",
                            new { checkpoint.Id, checkpoint.Scope, checkpoint.ToolName });
                    }
                    // Each tool commit that changed state adds one to the task's count, which is
                    // how many undo steps a task rollback will run. For example, three tool
                    // commits of which two changed the model give a count of 2.
                    if (changedState && _activeTaskCheckpoint != null && !_activeTaskCheckpoint.Committed)
                        _activeTaskCheckpoint.CommittedUndoGroups++;
                }
                // Only tool scopes update created-document tracking here, and a failure there
                // stops the commit.
                if (!checkpoint.IsTaskScope && !UpdateCreatedDocumentTracking(currentModelBeforeCommit, checkpoint))
                    return (object)false;
                if (checkpoint.IsTaskScope)
                {
                    // A task that began with no document may commit only if the document now
                    // active has the same identity as the one recorded as created.
                    if (!checkpoint.HadActiveDocument && currentModelBeforeCommit != null &&
                        !SameDocumentIdentity(checkpoint.CreatedDocumentRevision, CadDocumentRevisionToken.Capture(currentModelBeforeCommit)))
                    {
                        CadAgentDiagnostics.Write("transaction.commit_created_document_identity_conflict", new
                        {
                            checkpoint.Id,
                            checkpoint.Scope,
                            checkpoint.CreatedDocumentRevision,
                            CurrentDocument = CadDocumentRevisionToken.Capture(currentModelBeforeCommit)
                        });
                        return (object)false;
                    }
                    // The task's snapshot must be removed before the task counts as committed;
                    // only then is it cleared as the active task.
                    if (!CleanupTaskSnapshot(checkpoint)) return (object)false;
                    if (ReferenceEquals(_activeTaskCheckpoint, checkpoint)) _activeTaskCheckpoint = null;
                }
                // The committed flag is set only after every check has passed.
                checkpoint.Committed = true;
                if (ReferenceEquals(_activeToolCheckpoint, checkpoint)) _activeToolCheckpoint = null;
                CadAgentDiagnostics.Write("transaction.committed", new
                {
                    checkpoint.Id,
                    checkpoint.Scope,
                    RollbackStrategy = checkpoint.RollbackStrategy.ToString(),
                    checkpoint.CommittedUndoGroups,
                    RevisionGuardRequested = revisionGuardRequested,
                    RevisionGuardSatisfied = revisionGuardSatisfied,
                    Expected = expectedRevision,
                    Current = currentRevisionBeforeCommit
                });
                return (object)true;
            }).ConfigureAwait(false);
            // Any non-bool UI result is read as a failed commit.
            return value is bool b && b;
        }

        /// <summary>
        /// Tries restore strategies in a fixed order: a read-only check for the isolated validator,
        /// snapshot-based rollback, closing a document the transaction created, identity check,
        /// grouped undo, compensation, and finally snapshot reopen for tasks. Every path clears the
        /// active checkpoint, and the result is also stored in RolledBack.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RollbackTransactionAsync(CadTransactionCheckpoint checkpoint,
                                                                                  System.Threading.CancellationToken ct)
        {
            if (checkpoint == null) return false;
            ct.ThrowIfCancellationRequested();
            var value = await RunOnUi(() =>
            {
                // A committed checkpoint cannot be rolled back. A rolled-back one returns true
                // again, but a failed attempt returns false without being retried.
                if (checkpoint.Committed)
                {
                    CadAgentDiagnostics.Write("transaction.rollback_rejected_terminal_state",
                        new { checkpoint.Id, checkpoint.Scope, State = "committed" });
                    return (object)false;
                }
                if (checkpoint.RolledBack) return (object)true;
                if (checkpoint.RollbackAttempted) return (object)false;
                // The flag is set before any CAD work, so an exception partway through still
                // blocks a second attempt.
                checkpoint.RollbackAttempted = true;
                SolidWorks.Interop.sldworks.SldWorks sw = Sw();
                SolidWorks.Interop.sldworks.ModelDoc2 model = sw.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
                // The open undo recording is closed first, so the tool's changes form a single
                // group before any undo runs.
                if (checkpoint.UndoRecordingStarted && !checkpoint.UndoRecordingFinished)
                    FinishUndoRecording(model, checkpoint);

                bool isolatedReadOnlyValidator = string.Equals(
                    checkpoint.ToolName,
                    "verify_sheet_metal_container",
                    System.StringComparison.OrdinalIgnoreCase);
                // For this validator nothing is undone. The rollback only confirms that the
                // current state is equivalent to the baseline, and reports whether it was
                // preserved.
                if (isolatedReadOnlyValidator)
                {
                    CadSessionState currentReadOnly = CadSessionState.Capture(sw, false);
                    bool preserved = CadGeometryProgress.AreEquivalentForReadOnly(
                        checkpoint.BaselineState,
                        currentReadOnly);
                    checkpoint.RolledBack = preserved;
                    ClearActiveCheckpoint(checkpoint);
                    CadAgentDiagnostics.Write("transaction.rolled_back", new
                    {
                        checkpoint.Id,
                        checkpoint.Scope,
                        RollbackStrategy = checkpoint.RollbackStrategy.ToString(),
                        checkpoint.RolledBack,
                        Strategy = preserved
                            ? "isolated_copy_preserved_state"
                            : "isolated_copy_state_conflict",
                        UndosAttempted = 0,
                        checkpoint.RestoredFromSnapshot
                    });
                    return (object)preserved;
                }

                // The snapshot evidence is checked first. If both the live state and the saved
                // document already match the baseline, nothing is reopened; otherwise the snapshot
                // is restored only when its evidence is intact. The reason string records the
                // decision made before the restore.
                if (RequiresTaskSnapshotRollback(checkpoint))
                {
                    CadSessionState restoredStateCheck = CadSessionState.Capture(sw, false);
                    string evidenceError;
                    bool evidenceIntact = TaskSnapshotEvidenceIntact(checkpoint, out evidenceError);
                    bool currentStateRestored = CadGeometryProgress.AreEquivalentForReadOnly(
                        checkpoint.BaselineState, restoredStateCheck);
                    string restoredDocumentReason = "";
                    bool persistedDocumentRestored = evidenceIntact &&
                        TaskSnapshotMatchesPersistedDocument(checkpoint, out restoredDocumentReason);
                    bool restored = currentStateRestored && persistedDocumentRestored;
                    string reason = !evidenceIntact
                        ? "snapshot_evidence_invalid"
                        : restored
                            ? "clean_persisted_state_already_restored"
                            : "clean_persisted_document_reopen";
                    if (!restored && evidenceIntact)
                        restored = TryRestoreTaskSnapshot(sw, checkpoint);
                    // When the state was restored without reopening the snapshot, the snapshot is
                    // cleaned here, and a cleanup failure turns the result into false.
                    if (restored && !checkpoint.RestoredFromSnapshot)
                        restored = CleanupTaskSnapshot(checkpoint);
                    if (restored)
                        ResetTransientAgentState();
                    checkpoint.RolledBack = restored;
                    ClearActiveCheckpoint(checkpoint);
                    CadAgentDiagnostics.Write("transaction.rolled_back", new
                    {
                        checkpoint.Id,
                        checkpoint.Scope,
                        RollbackStrategy = checkpoint.RollbackStrategy.ToString(),
                        checkpoint.RolledBack,
                        Strategy = reason,
                        RollbackReason = evidenceError,
                        RestoreError = restoredDocumentReason,
                        UndosAttempted = 0,
                        checkpoint.RestoredFromSnapshot
                    });
                    return (object)restored;
                }

                // The transaction started with no document, so rollback means removing whatever
                // document it created.
                if (!checkpoint.HadActiveDocument)
                {
                    // If no document remains, there is nothing to close and only the snapshot
                    // cleanup decides the result.
                    if (model == null)
                    {
                        ResetTransientAgentState();
                        checkpoint.RolledBack = true;
                        if (!CleanupTaskSnapshot(checkpoint))
                        {
                            checkpoint.RolledBack = false;
                            ClearActiveCheckpoint(checkpoint);
                            return (object)false;
                        }
                        ClearActiveCheckpoint(checkpoint);
                        CadAgentDiagnostics.Write("transaction.rolled_back", new
                        {
                            checkpoint.Id,
                            checkpoint.Scope,
                            checkpoint.RolledBack,
                            Strategy = "no_created_document_remaining"
                        });
                        return (object)true;
                    }
                    CadDocumentRevisionToken currentCreated = CadDocumentRevisionToken.Capture(model);
                    // A different document now being active is never closed; the rollback fails
                    // instead.
                    if (!SameDocumentIdentity(checkpoint.CreatedDocumentRevision, currentCreated))
                    {
                        checkpoint.RolledBack = false;
                        ClearActiveCheckpoint(checkpoint);
                        CadAgentDiagnostics.Write("transaction.created_document_identity_conflict", new
                        {
                            checkpoint.Id,
                            checkpoint.Scope,
                            checkpoint.CreatedDocumentRevision,
                            CurrentDocument = currentCreated
                        });
                        return (object)false;
                    }
                    string title = model.GetTitle();
                    sw.CloseDoc(title);
                    ResetTransientAgentState();
                    // Success requires that no document is active after the close and that cleanup
                    // succeeds. If another document becomes active, the result is false.
                    checkpoint.RolledBack = sw.ActiveDoc == null && CleanupTaskSnapshot(checkpoint);
                    ClearActiveCheckpoint(checkpoint);
                    CadAgentDiagnostics.Write("transaction.rolled_back", new
                    {
                        checkpoint.Id,
                        checkpoint.Scope,
                        checkpoint.RolledBack,
                        Strategy = "close_created_document"
                    });
                    return (object)checkpoint.RolledBack;
                }

                // Undo or compensation is never applied to a document other than the one recorded
                // at begin.
                if (!MatchesTransactionCheckpointDocument(model, checkpoint))
                {
                    checkpoint.RolledBack = false;
                    ClearActiveCheckpoint(checkpoint);
                    CadAgentDiagnostics.Write("transaction.rollback_identity_conflict", new
                    {
                        checkpoint.Id,
                        checkpoint.Scope,
                        checkpoint.DocumentTitle,
                        checkpoint.DocumentPath,
                        Current = CadDocumentRevisionToken.Capture(model)
                    });
                    return (object)false;
                }

                bool restoredState = false;
                string strategy = "none";
                // Task scopes undo one step per committed changing tool; tool scopes undo their
                // own group only if recording started. For example, a task whose count is 2 runs
                // EditUndo2 twice.
                int groupsToUndo = checkpoint.IsTaskScope
                    ? checkpoint.CommittedUndoGroups
                    : (checkpoint.UndoRecordingStarted ? 1 : 0);
                if (groupsToUndo > 0)
                {
                    try
                    {
                        for (int i = 0; i < groupsToUndo; i++)
                        {
                            // A rebuild after each undo, then screw state and dimension values are
                            // reapplied, because undo alone may not bring those back. The result
                            // is then checked against the baseline.
                            model.EditUndo2(1);
                            model.EditRebuild3();
                        }
                        model.EditRebuild3();
                        RestoreMetricScrewStateJson(model, checkpoint.MetricScrewStateJson);
                        RestoreNamedDimensionValues(model, checkpoint.NamedDimensionValues);
                        model.EditRebuild3();
                        restoredState = IsCheckpointStateRestored(sw, checkpoint);
                        strategy = "solidworks_grouped_undo";
                        CadAgentDiagnostics.Write("transaction.undo_checked", new
                        {
                            checkpoint.Id,
                            checkpoint.Scope,
                            UndosAttempted = groupsToUndo,
                            StateRestored = restoredState,
                            Expected = checkpoint.BaselineSignature,
                            Actual = CreateCheckpointSignature(checkpoint, CadSessionState.Capture(sw, false))
                        });
                    }
                    catch { restoredState = false; }
                }
                else
                {
                    restoredState = IsCheckpointStateRestored(sw, checkpoint);
                }

                // Compensation for a tool scope deletes the features added after the baseline,
                // restores suppression, sheet-metal state, screw state and dimensions, then
                // rebuilds. It succeeds only if the dimensions were restored and the state matches
                // the baseline.
                if (!restoredState && !checkpoint.IsTaskScope)
                {
                    RollbackFeaturesCreatedAfter(model, checkpoint.FeatureNames);
                    RestoreFeatureSuppressionStates(model, checkpoint.BaselineState);
                    RestoreSheetMetalSessionState(model, checkpoint.BaselineState);
                    RestoreMetricScrewStateJson(model, checkpoint.MetricScrewStateJson);
                    bool dimensionsRestored = RestoreNamedDimensionValues(model, checkpoint.NamedDimensionValues);
                    ResetTransientSketchState();
                    model.EditRebuild3();
                    restoredState = dimensionsRestored && IsCheckpointStateRestored(sw, checkpoint);
                    strategy = "feature_compensation";
                }

                // Tasks run the same compensation under their own strategy label; if that fails
                // and a snapshot exists, it is reopened as the last resort.
                if (!restoredState && checkpoint.IsTaskScope)
                {
                    RollbackFeaturesCreatedAfter(model, checkpoint.FeatureNames);
                    RestoreFeatureSuppressionStates(model, checkpoint.BaselineState);
                    RestoreSheetMetalSessionState(model, checkpoint.BaselineState);
                    RestoreMetricScrewStateJson(model, checkpoint.MetricScrewStateJson);
                    bool dimensionsRestored = RestoreNamedDimensionValues(model, checkpoint.NamedDimensionValues);
                    ResetTransientSketchState();
                    model.EditRebuild3();
                    restoredState = dimensionsRestored && IsCheckpointStateRestored(sw, checkpoint);
                    strategy = "request_feature_compensation";
                }

                if (!restoredState && checkpoint.IsTaskScope && checkpoint.SnapshotCreated)
                {
                    restoredState = TryRestoreTaskSnapshot(sw, checkpoint);
                    strategy = restoredState ? "request_snapshot" : "snapshot_restore_failed";
                }

                // After a restore that did not reopen the snapshot, the baseline sketch is
                // reopened if there was one. The final result then depends on snapshot cleanup.
                if (restoredState && !checkpoint.RestoredFromSnapshot)
                {
                    ResetTransientSketchState();
                    RestoreActiveSketchIfNeeded(model, checkpoint);
                    restoredState = CleanupTaskSnapshot(checkpoint);
                }

                checkpoint.RolledBack = restoredState;
                ClearActiveCheckpoint(checkpoint);
                CadAgentDiagnostics.Write("transaction.rolled_back", new
                {
                    checkpoint.Id,
                    checkpoint.Scope,
                    RollbackStrategy = checkpoint.RollbackStrategy.ToString(),
                    checkpoint.RolledBack,
                    Strategy = strategy,
                    UndosAttempted = groupsToUndo,
                    checkpoint.RestoredFromSnapshot
                });
                return (object)restoredState;
            }).ConfigureAwait(false);
            return value is bool b && b;
        }

        /// <summary>
        /// Captures a value only for set_named_dimension, taking the name from "dimension_name" or
        /// else "name", and stores SystemValue under the trimmed name. A missing dimension or a COM
        /// error leaves nothing captured.
        /// </summary>
        private static void CaptureNamedDimensionRollbackState(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            string toolName,
            Newtonsoft.Json.Linq.JObject arguments,
            CadTransactionCheckpoint checkpoint)
        {
            if (model == null || checkpoint == null || arguments == null) return;
            if (!string.Equals(toolName, "set_named_dimension", System.StringComparison.OrdinalIgnoreCase)) return;
            string name = arguments.Value<string>("dimension_name") ?? arguments.Value<string>("name") ?? "";
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                SolidWorks.Interop.sldworks.Dimension dim = model.Parameter(name.Trim())
                    as SolidWorks.Interop.sldworks.Dimension;
                if (dim != null) checkpoint.NamedDimensionValues[name.Trim()] = dim.SystemValue;
            }
            catch { }
        }

        /// <summary>
        /// Copies entries into the target only for keys it lacks, so the first value seen for each
        /// dimension is kept.
        /// </summary>
        private static void MergeNamedDimensionRollbackState(CadTransactionCheckpoint source,
            CadTransactionCheckpoint target)
        {
            if (source == null || target == null) return;
            foreach (var entry in source.NamedDimensionValues)
                if (!target.NamedDimensionValues.ContainsKey(entry.Key))
                    target.NamedDimensionValues[entry.Key] = entry.Value;
        }

        /// <summary>
        /// An empty or null map returns true without touching the model. An empty key, a value of
        /// zero or below, a missing dimension or a failed set returns false at once, leaving
        /// earlier entries already applied. Otherwise the result is the result of the final
        /// rebuild.
        /// </summary>
        private static bool RestoreNamedDimensionValues(SolidWorks.Interop.sldworks.ModelDoc2 model,
            System.Collections.Generic.IDictionary<string, double> values)
        {
            if (values == null || values.Count == 0) return true;
            if (model == null) return false;
            foreach (var entry in values)
            {
                if (string.IsNullOrWhiteSpace(entry.Key) || entry.Value <= 0)
                    return false;
                try
                {
                    SolidWorks.Interop.sldworks.Dimension dimension =
                        model.Parameter(entry.Key) as SolidWorks.Interop.sldworks.Dimension;
                    if (dimension == null || dimension.SetSystemValue3(entry.Value, 1, null) < 0)
                        return false;
                }
                catch { return false; }
            }
            return model.EditRebuild3();
        }
    }
}
