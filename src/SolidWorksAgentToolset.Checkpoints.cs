/*
 * Holds the transaction, undo and snapshot machinery of the agent toolset, plus the helpers that
 * turn JSON tool arguments into SolidWorks values. A task checkpoint that needs a snapshot copies
 * the saved document into a per-checkpoint file under local application data. The copy is checked
 * by size, SHA-256 and an unchanged document state. Rollback later checks that evidence again,
 * closes the matching active document and reopens the original path, which must still hold the
 * same bytes. It then compares the session state with the baseline. Cleanup deletes the copy.
 * Shared fields such as _activeTaskCheckpoint, _activeToolCheckpoint and the _last* sketch hints
 * are read and reset here, and RunOnUi is the entry point that moves each tool body onto the UI
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    /// <summary>
    /// SolidWorks-backed tool set for SwAgentPanel.
    ///
    /// Execution rule:
    /// all SolidWorks COM reads/writes are marshalled back to the SolidWorks UI thread.
    /// No Task.Run and no raw background COM access.
    /// </summary>
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Builds the tool listing for the prompt: for each entry in _tools, a bullet line with the
        /// name (plus a "[MUTA]" marker when Mutating), an indented description, and an "args:"
        /// line only when ArgsSchemaHint is non-empty.
        /// </summary>
        public string GetToolManifestForPrompt()
        {
            var sb = new StringBuilder();
            foreach (var t in _tools)
            {
                sb.AppendLine("· " + t.Name + (t.Mutating ? "  [MUTA]" : ""));
                sb.AppendLine("    " + t.Description);
                if (!string.IsNullOrEmpty(t.ArgsSchemaHint))
                    sb.AppendLine("    args: " + t.ArgsSchemaHint);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true whenever there is nothing left to close (no checkpoint, recording never
        /// started, or already finished), so callers may call it more than once. It returns false
        /// only when a started recording cannot be closed.
        /// </summary>
        private static bool FinishUndoRecording(ModelDoc2 model, CadTransactionCheckpoint checkpoint)
        {
            if (checkpoint == null || !checkpoint.UndoRecordingStarted) return true;
            if (checkpoint.UndoRecordingFinished) return true;
            if (model == null) return false;
            try
            {
                ModelDocExtension ext = model.Extension;
                if (ext == null) return false;
                // A blank ToolName falls back to a generic undo title; otherwise the tool name is
                // appended so the undo entry names the tool that made it.
                string title = string.IsNullOrWhiteSpace(checkpoint.ToolName)
                    ? "AlredexTools CAD"
                    : "AlredexTools: " + checkpoint.ToolName;
                bool finished = ext.FinishRecordingUndoObject2(title, false);
                // The flag mirrors the API result, so a failed finish leaves UndoRecordingFinished
                // false and a later call tries again.
                checkpoint.UndoRecordingFinished = finished;
                return finished;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tracks the document a task created when the task started with no active document. It
        /// does nothing (returns true) once the task is committed or rollback was attempted. A
        /// false result means the created document's identity no longer lines up with what the tool
        /// started from or ended with.
        /// </summary>
        private bool UpdateCreatedDocumentTracking(
            ModelDoc2 currentModel,
            CadTransactionCheckpoint toolCheckpoint)
        {
            CadTransactionCheckpoint task = _activeTaskCheckpoint;
            if (task == null || task.HadActiveDocument || task.Committed || task.RollbackAttempted
                || toolCheckpoint == null)
                return true;

            CadDocumentRevisionToken current = CadDocumentRevisionToken.Capture(currentModel);
            // First sighting: a tool that itself started without a document and now has one
            // records the new document's token as the task's created document.
            if (task.CreatedDocumentRevision == null)
            {
                // If the tool began with a document already open, that document was not created by
                // this tool, so nothing is recorded yet.
                if (toolCheckpoint.HadActiveDocument || currentModel == null)
                    return true;
                if (!current.Available)
                    return false;
                task.CreatedDocumentRevision = current;
                return true;
            }

            // Every later tool must have started on the tracked document; a null baseline gives a
            // null token, which SameDocumentIdentity always rejects.
            CadDocumentRevisionToken expectedCreated = toolCheckpoint.BaselineState == null
                ? null
                : toolCheckpoint.BaselineState.DocumentRevision;
            if (!SameDocumentIdentity(task.CreatedDocumentRevision, expectedCreated) || !current.Available)
                return false;

            // save_as is allowed to change title and path, so for it only document type and
            // configuration must stay the same; every other tool must end on an identical
            // identity.
            bool refreshesFileIdentity = string.Equals(
                toolCheckpoint.ToolName,
                "save_as",
                StringComparison.OrdinalIgnoreCase);
            if (!refreshesFileIdentity
                && !SameDocumentIdentity(task.CreatedDocumentRevision, current))
                return false;
            if (refreshesFileIdentity
                && (current.DocumentType != task.CreatedDocumentRevision.DocumentType
                    || !string.Equals(
                        current.ConfigurationName ?? "",
                        task.CreatedDocumentRevision.ConfigurationName ?? "",
                        StringComparison.OrdinalIgnoreCase)))
                return false;

            // The token is replaced by the current one, so after a save_as the next tool is
            // compared against the new path and title.
            task.CreatedDocumentRevision = current;
            return true;
        }

        /// <summary>
        /// Identity means both tokens are available and agree on document type, title, path and
        /// configuration, compared case-insensitively with null treated as "". Paths are compared
        /// as raw strings here, without the full-path normalisation used in
        /// MatchesTransactionCheckpointDocument.
        /// </summary>
        private static bool SameDocumentIdentity(
            CadDocumentRevisionToken expected,
            CadDocumentRevisionToken actual)
        {
            return expected != null && actual != null && expected.Available && actual.Available
                && expected.DocumentType == actual.DocumentType
                && string.Equals(
                    expected.DocumentTitle ?? "",
                    actual.DocumentTitle ?? "",
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    expected.DocumentPath ?? "",
                    actual.DocumentPath ?? "",
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    expected.ConfigurationName ?? "",
                    actual.ConfigurationName ?? "",
                    StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCheckpointStateRestored(SldWorks sw, CadTransactionCheckpoint checkpoint)
        {
            // Captured without rebuild so that checking the state does not itself change the
            // model.
            var current = CadSessionState.Capture(sw, rebuild: false);
            // The conditional binds after &&, so the task comparer is used only for a non-null
            // task-scope checkpoint. A null checkpoint passes a null baseline to AreEquivalent.
            return checkpoint != null && checkpoint.IsTaskScope
                ? CadTransactionStateComparer.AreEquivalentForTask(checkpoint.BaselineState, current)
                : CadTransactionStateComparer.AreEquivalent(checkpoint == null ? null : checkpoint.BaselineState, current);
        }

        private static string CreateCheckpointSignature(CadTransactionCheckpoint checkpoint, CadSessionState state)
        {
            // Uses the same scope split as IsCheckpointStateRestored, so a signature made here is
            // comparable with BaselineSignature only when both were made for the same scope.
            return checkpoint != null && checkpoint.IsTaskScope
                ? CadTransactionStateComparer.CreateTaskSignature(state)
                : CadTransactionStateComparer.CreateSignature(state);
        }

        /// <summary>
        /// True only for task-scope checkpoints whose rollback strategy is SnapshotRequired;
        /// tool-scope checkpoints never take the snapshot path.
        /// </summary>
        private static bool RequiresTaskSnapshotRollback(CadTransactionCheckpoint checkpoint)
        {
            return checkpoint != null
                && checkpoint.IsTaskScope
                && checkpoint.RollbackStrategy == CadRollbackStrategy.SnapshotRequired;
        }

        /// <summary>
        /// The snapshot copies the file on disk, so it represents the baseline only when the
        /// document was not dirty and has a path; unsaved edits would not be in the copy.
        /// </summary>
        private static bool IsCleanPersistedTaskCheckpoint(CadTransactionCheckpoint checkpoint)
        {
            return RequiresTaskSnapshotRollback(checkpoint)
                && !checkpoint.DocumentWasDirty
                && !string.IsNullOrWhiteSpace(checkpoint.DocumentPath);
        }

        /// <summary>
        /// Creates the rollback copy for a task checkpoint. On success it fills the Snapshot*
        /// fields the later evidence checks rely on. On any failure it returns false with a message
        /// and removes any partial copy.
        /// </summary>
        private static bool TryCreateTaskSnapshot(
            SldWorks sw,
            ModelDoc2 model,
            CadTransactionCheckpoint checkpoint,
            out string error)
        {
            error = "";
            // These guard returns happen before the try, so the finally block below does not run
            // for them and no elapsed time is recorded.
            if (sw == null || model == null || checkpoint == null || !checkpoint.IsTaskScope)
            {
                error = "faltan la sesion, el documento o el checkpoint de tarea";
                return false;
            }
            if (!IsCleanPersistedTaskCheckpoint(checkpoint))
            {
                error = "SnapshotRequired solo admite un documento limpio, guardado y con ruta existente";
                return false;
            }
            if (!File.Exists(checkpoint.DocumentPath))
            {
                error = "el documento original del snapshot no existe";
                return false;
            }

            var elapsed = Stopwatch.StartNew();
            string snapshotPath = "";
            try
            {
                // Snapshots live under the user's local application data folder; CreateDirectory
                // does nothing when the folder already exists.
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AlredexTools", "Agent", "Transactions");
                Directory.CreateDirectory(directory);
                // The extension follows the document type; any type other than assembly or drawing
                // is treated as a part.
                string extension = checkpoint.DocumentType == (int)swDocumentTypes_e.swDocASSEMBLY
                    ? ".SLDASM"
                    : checkpoint.DocumentType == (int)swDocumentTypes_e.swDocDRAWING
                        ? ".SLDDRW"
                        : ".SLDPRT";
                // The file name is the checkpoint Id in "N" format (32 hex digits, no hyphens), so
                // each checkpoint gets its own file. File.Copy with overwrite false throws if that
                // file already exists, which lands in the catch.
                snapshotPath = Path.Combine(
                    directory,
                    checkpoint.Id.ToString("N") + extension);
                File.Copy(checkpoint.DocumentPath, snapshotPath, false);

                // File.Copy preserves the source read-only attribute. The snapshot
                // is made writable so that deleting it later cannot fail.
                FileAttributes attributes = File.GetAttributes(snapshotPath);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    File.SetAttributes(snapshotPath, attributes & ~FileAttributes.ReadOnly);
                // The copy is accepted only if it exists, is non-empty, has the source's length
                // and hashes to the same content. For example, a 0-byte copy fails here even if
                // the source is also empty.
                if (!File.Exists(snapshotPath))
                {
                    error = "File.Copy no produjo el snapshot esperado";
                    return false;
                }
                long snapshotBytes = new FileInfo(snapshotPath).Length;
                if (snapshotBytes <= 0)
                {
                    error = "el archivo de snapshot esta vacio";
                    return false;
                }
                var sourceInfo = new FileInfo(checkpoint.DocumentPath);
                if (sourceInfo.Length != snapshotBytes)
                {
                    error = "el snapshot no conserva el tamano del documento original";
                    return false;
                }
                if (!TryFilesHaveSameContent(snapshotPath, checkpoint.DocumentPath, out string contentError))
                {
                    error = "el snapshot no coincide con el documento original: " + contentError;
                    return false;
                }
                // The snapshot hash is stored so TaskSnapshotEvidenceIntact can detect later
                // changes to the copy.
                if (!TryComputeFileSha256(snapshotPath, out string snapshotSha256, out contentError))
                {
                    error = "no se pudo acreditar el SHA-256 del snapshot: " + contentError;
                    return false;
                }
                // Re-captures the session after copying to confirm that reading the file did not
                // alter the open document's state; a mismatch is logged and the snapshot is
                // rejected.
                var currentAfterSnapshot = CadSessionState.Capture(sw, rebuild: false);
                if (!CadGeometryProgress.AreEquivalentForReadOnly(
                    checkpoint.BaselineState,
                    currentAfterSnapshot))
                {
                    CadAgentDiagnostics.Write(
                        "transaction.snapshot_state_conflict",
                        checkpoint.Id,
                        checkpoint.Scope,
                        "file_copy",
                        checkpoint.BaselineState == null ? null : checkpoint.BaselineState.DocumentRevision,
                        currentAfterSnapshot.DocumentRevision,
                        checkpoint.DocumentWasDirty,
                        currentAfterSnapshot.IsDirty);
                    error = "crear el snapshot modifico el estado nativo del documento original";
                    return false;
                }

                checkpoint.SnapshotPath = snapshotPath;
                checkpoint.SnapshotMethod = "file_copy";
                checkpoint.SnapshotSha256 = snapshotSha256;
                // The source's last write time is recorded so a later save to the original
                // invalidates the evidence.
                checkpoint.SnapshotSourceLastWriteTimeUtcTicks = sourceInfo.LastWriteTimeUtc.Ticks;
                // SnapshotCreated is what the finally block checks, so a true value here keeps the
                // file.
                checkpoint.SnapshotCreated = true;
                checkpoint.SnapshotBytes = snapshotBytes;
                return true;
            }
            catch (Exception ex)
            {
                // All snapshot metadata is reset so no partial evidence survives an exception.
                checkpoint.SnapshotCreated = false;
                checkpoint.SnapshotPath = "";
                checkpoint.SnapshotMethod = "";
                checkpoint.SnapshotSha256 = "";
                checkpoint.SnapshotSourceLastWriteTimeUtcTicks = 0;
                checkpoint.SnapshotBytes = 0;
                error = ex.Message;
                return false;
            }
            finally
            {
                // Runs on every exit from the try, including early returns: any copy not marked as
                // created is deleted. A failed delete is appended to the error rather than thrown.
                if (!checkpoint.SnapshotCreated
                    && !string.IsNullOrWhiteSpace(snapshotPath)
                    && File.Exists(snapshotPath))
                {
                    try { File.Delete(snapshotPath); }
                    catch (Exception deleteError)
                    { error = error + "; no se pudo borrar el snapshot incompleto: " + deleteError.Message; }
                }
                elapsed.Stop();
                // Elapsed time is stored whether the snapshot succeeded or not.
                checkpoint.SnapshotElapsedMilliseconds = elapsed.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Rolls a task back by discarding the open document and reopening the original saved file.
        /// This works only because the snapshot evidence proves that file still holds the baseline
        /// bytes. It returns true only when the reopened session matches the baseline state.
        /// </summary>
        private bool TryRestoreTaskSnapshot(SldWorks sw, CadTransactionCheckpoint checkpoint)
        {
            if (sw == null
                || !TaskSnapshotEvidenceIntact(checkpoint, out string evidenceError))
                return false;

            try
            {
                ModelDoc2 active = sw.ActiveDoc as ModelDoc2;
                // Rollback is recovered only where title, type, path and
                // configuration identity all agree. A colliding active document
                // with the same title is never closed by the agent.
                if (active != null && !MatchesTransactionCheckpointDocument(active, checkpoint))
                {
                    CadAgentDiagnostics.Write(
                        "transaction.snapshot_restore_identity_conflict",
                        checkpoint.Id,
                        checkpoint.Scope,
                        checkpoint.DocumentTitle,
                        checkpoint.DocumentPath,
                        CadDocumentRevisionToken.Capture(active));
                    return false;
                }
                // A matching document is closed by title before reopening, so its in-memory
                // changes are not what gets restored.
                if (active != null)
                    sw.CloseDoc(active.GetTitle());

                // Bind restoration to the original document path recorded in the
                // checkpoint rather than to sw.ActiveDoc.
                // The target must currently contain the same bytes as the
                // snapshot. Otherwise an unknown external file at the same
                // path is never opened as a substitute for it.
                if (!TaskSnapshotMatchesPersistedDocument(checkpoint, out string contentError))
                {
                    CadAgentDiagnostics.Write(
                        "transaction.snapshot_restore_content_conflict",
                        checkpoint.Id,
                        checkpoint.Scope,
                        contentError);
                    return false;
                }
                // The baseline configuration is passed to OpenDoc6 so the document reopens on the
                // same configuration; it is "" when the baseline has no revision.
                string path = checkpoint.DocumentPath;
                string config = checkpoint.BaselineState != null
                                && checkpoint.BaselineState.DocumentRevision != null
                    ? checkpoint.BaselineState.DocumentRevision.ConfigurationName ?? ""
                    : "";
                int error = 0;
                int warnings = 0;
                ModelDoc2 restored = sw.OpenDoc6(
                    path,
                    checkpoint.DocumentType,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                    config,
                    ref error,
                    ref warnings);
                // Any open error or warning counts as a failed restore, even if a document was
                // returned.
                if (restored == null || error != 0
                    || warnings != 0)
                    return false;

                // The document came from the original path, not from the snapshot file, so the
                // flag stays false and CleanupTaskSnapshot will still delete the copy.
                checkpoint.RestoredFromSnapshot = false;
                var currentState = CadSessionState.Capture(sw, rebuild: false);
                // The restored state is judged with the read-only equivalence check, the same test
                // used when the snapshot was taken.
                bool ok = CadGeometryProgress.AreEquivalentForReadOnly(
                    checkpoint.BaselineState,
                    currentState);
                if (!ok)
                {
                    CadAgentDiagnostics.Write(
                        "transaction.snapshot_restore_state_conflict",
                        checkpoint.Id,
                        checkpoint.Scope,
                        path,
                        config,
                        checkpoint.BaselineSignature,
                        CreateCheckpointSignature(checkpoint, currentState),
                        checkpoint.BaselineState == null
                            ? null
                            : checkpoint.BaselineState.DocumentRevision,
                        currentState.DocumentRevision);
                }
                return ok;
            }
            catch (Exception ex)
            {
                CadAgentDiagnostics.Write(
                    "transaction.snapshot_restore_failed",
                    checkpoint == null ? Guid.Empty : checkpoint.Id,
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks the recorded snapshot evidence without hashing the original. The metadata must be
        /// complete, both files must exist, both must have the recorded length, the original's
        /// write time must be unchanged and the snapshot's SHA-256 must still match.
        /// </summary>
        private static bool TaskSnapshotEvidenceIntact(
            CadTransactionCheckpoint checkpoint,
            out string error)
        {
            error = "";
            if (!IsCleanPersistedTaskCheckpoint(checkpoint)
                || !checkpoint.SnapshotCreated
                || checkpoint.SnapshotBytes <= 0
                || !string.Equals(
                    checkpoint.SnapshotMethod ?? "",
                    "file_copy",
                    StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(checkpoint.SnapshotSha256)
                || checkpoint.SnapshotSourceLastWriteTimeUtcTicks <= 0
                || string.IsNullOrWhiteSpace(checkpoint.SnapshotPath)
                || !File.Exists(checkpoint.SnapshotPath)
                || !File.Exists(checkpoint.DocumentPath))
            {
                error = "faltan metadatos o archivos del snapshot";
                return false;
            }
            try
            {
                var snapshotInfo = new FileInfo(checkpoint.SnapshotPath);
                var sourceInfo = new FileInfo(checkpoint.DocumentPath);
                if (snapshotInfo.Length != checkpoint.SnapshotBytes
                    || sourceInfo.Length != checkpoint.SnapshotBytes)
                {
                    error = "el tamano del snapshot o del original cambio";
                    return false;
                }
                if (sourceInfo.LastWriteTimeUtc.Ticks
                    != checkpoint.SnapshotSourceLastWriteTimeUtcTicks)
                {
                    error = "la fecha de escritura del original cambio";
                    return false;
                }
                // On a hashing failure the error from TryComputeFileSha256 is passed through
                // unchanged.
                if (!TryComputeFileSha256(checkpoint.SnapshotPath, out string actualHash, out error))
                    return false;
                if (!string.Equals(
                    actualHash,
                    checkpoint.SnapshotSha256,
                    StringComparison.OrdinalIgnoreCase))
                {
                    error = "el SHA-256 del snapshot cambio";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds a byte-for-byte hash comparison of snapshot and original on top of the evidence
        /// check. If the evidence fails, the content check is skipped and the first error stays in
        /// error.
        /// </summary>
        private static bool TaskSnapshotMatchesPersistedDocument(
            CadTransactionCheckpoint checkpoint,
            out string error)
        {
            return TaskSnapshotEvidenceIntact(checkpoint, out error)
                && TryFilesHaveSameContent(
                    checkpoint.SnapshotPath,
                    checkpoint.DocumentPath,
                    out error);
        }

        /// <summary>
        /// Decides whether an open document is the checkpoint's document. Type, title and
        /// configuration must match case-insensitively. Paths must either both be blank, as for an
        /// unsaved document, or resolve to the same full path.
        /// </summary>
        private static bool MatchesTransactionCheckpointDocument(
            ModelDoc2 candidate,
            CadTransactionCheckpoint checkpoint)
        {
            if (candidate == null || checkpoint == null
                || checkpoint.BaselineState == null
                || checkpoint.BaselineState.DocumentRevision == null
                || !checkpoint.BaselineState.DocumentRevision.Available)
                return false;
            var expected = checkpoint.BaselineState.DocumentRevision;
            var actual = CadDocumentRevisionToken.Capture(candidate);
            if (!actual.Available || actual.DocumentType != expected.DocumentType
                || !string.Equals(
                    actual.DocumentTitle ?? "",
                    expected.DocumentTitle ?? "",
                    StringComparison.OrdinalIgnoreCase)
                || !string.Equals(
                    actual.ConfigurationName ?? "",
                    expected.ConfigurationName ?? "",
                    StringComparison.OrdinalIgnoreCase))
                return false;
            string actualPath = actual.DocumentPath ?? "";
            string expectedPath = expected.DocumentPath ?? "";
            // One blank path and one non-blank path never match.
            if (string.IsNullOrWhiteSpace(actualPath) || string.IsNullOrWhiteSpace(expectedPath))
                return string.IsNullOrWhiteSpace(actualPath) && string.IsNullOrWhiteSpace(expectedPath);
            try
            {
                // Full-path normalisation makes, for example, "C:\a\..\b.sldprt" and "c:\B.SLDPRT"
                // compare equal.
                return string.Equals(
                    Path.GetFullPath(actualPath),
                    Path.GetFullPath(expectedPath),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares two files by length first, which is cheap, then by SHA-256. A hashing failure
        /// returns its own error message.
        /// </summary>
        private static bool TryFilesHaveSameContent(
            string firstPath,
            string secondPath,
            out string error)
        {
            error = "";
            if (string.IsNullOrWhiteSpace(firstPath)
                || string.IsNullOrWhiteSpace(secondPath)
                || !File.Exists(firstPath)
                || !File.Exists(secondPath))
            {
                error = "falta uno de los archivos";
                return false;
            }
            try
            {
                var firstInfo = new FileInfo(firstPath);
                var secondInfo = new FileInfo(secondPath);
                if (firstInfo.Length != secondInfo.Length)
                {
                    error = "los tamanos no coinciden";
                    return false;
                }
                if (!TryComputeFileSha256(firstPath, out string firstHash, out error)
                    || !TryComputeFileSha256(secondPath, out string secondHash, out error))
                    return false;
                if (!string.Equals(firstHash, secondHash, StringComparison.OrdinalIgnoreCase))
                {
                    error = "los SHA-256 no coinciden";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the SHA-256 as 64 lowercase hex characters with no dashes. The stream shares
        /// read, write and delete, so a file another process holds open can still be hashed.
        /// </summary>
        private static bool TryComputeFileSha256(string path, out string sha256, out string error)
        {
            sha256 = "";
            error = "";
            try
            {
                using (var sha = SHA256.Create())
                using (var stream = File.Open(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    sha256 = BitConverter.ToString(sha.ComputeHash(stream))
                        .Replace("-", "").ToLowerInvariant();
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Deletes the snapshot file. It returns true when there is nothing to delete, including
        /// when RestoredFromSnapshot is set. It returns false if the file is still present or
        /// deletion throws, and metadata is cleared only once the file is really gone, so a later
        /// call can retry.
        /// </summary>
        private static bool CleanupTaskSnapshot(CadTransactionCheckpoint checkpoint)
        {
            if (checkpoint == null || !checkpoint.SnapshotCreated
                || checkpoint.RestoredFromSnapshot
                || string.IsNullOrWhiteSpace(checkpoint.SnapshotPath))
                return true;
            try
            {
                if (File.Exists(checkpoint.SnapshotPath))
                    File.Delete(checkpoint.SnapshotPath);
                bool removed = !File.Exists(checkpoint.SnapshotPath);
                if (removed)
                {
                    checkpoint.SnapshotCreated = false;
                    checkpoint.SnapshotPath = "";
                    checkpoint.SnapshotMethod = "";
                    checkpoint.SnapshotSha256 = "";
                    checkpoint.SnapshotSourceLastWriteTimeUtcTicks = 0;
                    checkpoint.SnapshotBytes = 0;
                }
                return removed;
            }
            catch (Exception ex)
            {
                CadAgentDiagnostics.Write(
                    "transaction.snapshot_cleanup_failed",
                    checkpoint.Id,
                    checkpoint.Scope,
                    checkpoint.SnapshotPath,
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Re-enters the sketch that was active at checkpoint time when no sketch is active now;
        /// every failure is ignored.
        /// </summary>
        private void RestoreActiveSketchIfNeeded(ModelDoc2 model, CadTransactionCheckpoint checkpoint)
        {
            if (model == null || checkpoint == null || !checkpoint.HadActiveSketch
                || string.IsNullOrWhiteSpace(checkpoint.ActiveSketchName))
                return;

            try
            {
                if (model.GetActiveSketch2() == null)
                {
                    // Selection is cleared so SelectByID2 (append false) leaves only the sketch
                    // selected before EditSketch.
                    model.ClearSelection2(true);
                    ModelDocExtension ext = model.Extension;
                    bool selected = ext != null
                                    && ext.SelectByID2(checkpoint.ActiveSketchName, "SKETCH", 0, 0, 0,
                                        false, 0, null, 0);
                    if (selected)
                        model.EditSketch();
                }
                // _lastSketchName is set whenever some sketch is active afterwards, including one
                // that was already active before this call.
                if (model.GetActiveSketch2() != null)
                    _lastSketchName = checkpoint.ActiveSketchName;
            }
            catch
            {
                // Best-effort UI step.
            }
        }

        private void ResetTransientSketchState()
        {
            _lastSketchDepthHint = 0.0;
            _lastSketchName = null;
        }

        /// <summary>
        /// Clears sketch hints and the remembered annular disc and metric screw, so the next tool
        /// does not reuse values from earlier work.
        /// </summary>
        private void ResetTransientAgentState()
        {
            ResetTransientSketchState();
            _lastAnnularDisc = null;
            _lastMetricScrew = null;
        }

        /// <summary>
        /// Clears a slot only if it still holds this exact object, so a newer checkpoint stored in
        /// either slot is left alone; an object held in both slots is removed from both.
        /// </summary>
        private void ClearActiveCheckpoint(CadTransactionCheckpoint checkpoint)
        {
            if (ReferenceEquals(_activeToolCheckpoint, checkpoint))
                _activeToolCheckpoint = null;
            if (ReferenceEquals(_activeTaskCheckpoint, checkpoint))
                _activeTaskCheckpoint = null;
        }

        /// <summary>
        /// Runs <paramref name="body"/> on the SolidWorks UI thread and returns its
        /// result wrapped in Task&lt;object&gt;. Uses BeginInvoke (non-blocking) when
        /// called from another thread.
        /// </summary>
        private Task<object> RunOnUi(Func<object> body)
        {
            // The task is always completed with SetResult and never faulted: every exception
            // becomes an Error result, so awaiting it never throws.
            var tcs = new TaskCompletionSource<object>();
            try
            {
                // A disposed panel cannot marshal calls, so an error result is returned at once
                // without running body.
                if (_uiSync.IsDisposed)
                {
                    tcs.SetResult(Error("El panel del agente esta cerrado."));
                    return tcs.Task;
                }
                // From another thread the body is queued with BeginInvoke and the task completes
                // later; on the UI thread it runs inline and the task is already complete on
                // return.
                if (_uiSync.InvokeRequired)
                {
                    _uiSync.BeginInvoke(new Action(() =>
                    {
                        try { tcs.SetResult(body()); }
                        catch (Exception ex) { tcs.SetResult(Error(ex.Message)); }
                    }));
                }
                else
                {
                    try { tcs.SetResult(body()); }
                    catch (Exception ex) { tcs.SetResult(Error(ex.Message)); }
                }
            }
            catch (Exception ex) { tcs.SetResult(Error(ex.Message)); }
            return tcs.Task;
        }

        /// <summary>
        /// Results follow the shape {ok, error} or {ok, data}; Ok leaves out data when none is
        /// given.
        /// </summary>
        private static object Error(string msg) => new { ok = false, error = msg };
        private static object Ok(object data = null) { return data == null ? (object)new { ok = true } : (object)new { ok = true, data = data }; }

        /// <summary>
        /// Throws when the provider has no SolidWorks instance; inside a RunOnUi body that
        /// exception turns into an Error result.
        /// </summary>
        private SldWorks Sw()
        {
            SldWorks sw = _swProvider();
            if (sw == null) throw new InvalidOperationException("SolidWorks no esta conectado.");
            return sw;
        }

        // ============================================================
        // === JSON arg conversion helpers
        // ============================================================

        private static string PlaneFeatureName(string name)
        {
            // Maps English and Spanish aliases, case-insensitively, to the default plane names.
            // Any other non-blank input is returned trimmed as a custom plane name, and blank or
            // null gives "Front Plane". For example " Superior " gives "Top Plane".
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "front":
                case "frontal":
                    return "Front Plane";
                case "top":
                case "superior":
                    return "Top Plane";
                case "right":
                case "derecho":
                case "lateral":
                    return "Right Plane";
                default:
                    string direct = (name ?? "").Trim();
                    return string.IsNullOrWhiteSpace(direct) ? "Front Plane" : direct;
            }
        }

        /// <summary>
        /// Describes, for a plane, which two global coordinates span a sketched rectangle and which
        /// one measures thickness. It compares against the resolved name, so "top" and "Top Plane"
        /// both give x,z with thickness y. A custom plane gets empty coordinates and advice to
        /// inspect geometry.
        /// </summary>
        internal static object PlaneCoordinateFrame(string name)
        {
            string plane = PlaneFeatureName(name);
            if (string.Equals(plane, "Front Plane", StringComparison.OrdinalIgnoreCase))
                return new
                {
                    viewName = "Front",
                    rectangleCoordinates = new[] { "x", "y" },
                    thicknessCoordinate = "z",
                    oppositeSides = "Los lados opuestos del rectangulo se distinguen por extremos x o y; z recorre el espesor.",
                };
            if (string.Equals(plane, "Top Plane", StringComparison.OrdinalIgnoreCase))
                return new
                {
                    viewName = "Top",
                    rectangleCoordinates = new[] { "x", "z" },
                    thicknessCoordinate = "y",
                    oppositeSides = "Los lados opuestos del rectangulo se distinguen por extremos x o z; y recorre el espesor.",
                };
            if (string.Equals(plane, "Right Plane", StringComparison.OrdinalIgnoreCase))
                return new
                {
                    viewName = "Right",
                    rectangleCoordinates = new[] { "y", "z" },
                    thicknessCoordinate = "x",
                    oppositeSides = "Los lados opuestos del rectangulo se distinguen por extremos y o z; x recorre el espesor.",
                };
            return new
            {
                viewName = plane,
                rectangleCoordinates = new string[0],
                thicknessCoordinate = "",
                oppositeSides = "Plano personalizado: inspecciona centros y dimensiones globales antes de elegir un eje extremo.",
            };
        }

        /// <summary>
        /// Returns fallback when args is null, the key is missing or the token is JSON null;
        /// otherwise it returns the token converted to double.
        /// </summary>
        private static double D(JObject args, string key, double fallback)
        {
            JToken t;
            if (args == null || !args.TryGetValue(key, out t) || t == null) return fallback;
            return t.Value<double?>() ?? fallback;
        }

        private static bool B(JObject args, string key, bool fallback = false)
        {
            JToken t;
            if (args == null || !args.TryGetValue(key, out t) || t == null) return fallback;
            return t.Value<bool?>() ?? fallback;
        }

        /// <summary>
        /// Presence test that treats an explicit JSON null the same as a missing key.
        /// </summary>
        private static bool HasArg(JObject args, string key)
        {
            JToken t;
            return args != null && args.TryGetValue(key, out t) && t != null && t.Type != JTokenType.Null;
        }

        private static string S(JObject args, string key, string fallback = null)
        {
            JToken t;
            if (args == null || !args.TryGetValue(key, out t) || t == null) return fallback;
            return t.Value<string>() ?? fallback;
        }

        /// <summary>
        /// No unit conversion: values are already SolidWorks meters, so 0.01 means 10 mm.
        /// </summary>
        private static double LengthArg(JObject args, string key, double fallback)
        {
            // Native length tools use SolidWorks API meters.
            return D(args, key, fallback);
        }

        /// <summary>
        /// Returns the first listed key that is present with a positive value; zero or negative
        /// values are skipped. For example, with keys ("diameter","d"), diameter=0 and d=0.005, the
        /// result is 0.005.
        /// </summary>
        private static double LengthArgAny(JObject args, double fallback, params string[] keys)
        {
            if (keys == null) return fallback;
            foreach (string key in keys)
            {
                if (!HasArg(args, key)) continue;
                double v = LengthArg(args, key, 0.0);
                if (v > 0.0) return v;
            }
            return fallback;
        }

        private static bool HasAnyArg(JObject args, params string[] keys)
        {
            if (keys == null) return false;
            foreach (string key in keys)
            {
                if (HasArg(args, key)) return true;
            }
            return false;
        }

        /// <summary>
        /// Currently the same as D; kept separate so small lengths can be handled differently from
        /// LengthArg.
        /// </summary>
        private static double SmallLengthArg(JObject args, string key, double fallback)
        {
            return D(args, key, fallback);
        }

        /// <summary>
        /// Returns an "M&lt;number&gt;" size. Text that already starts with M and digits is
        /// returned uppercased with spaces removed, and any trailing part is kept, so "m8 x1.25"
        /// gives "M8X1.25". Otherwise the size comes from a diameter in meters: 0.008 gives "M8"
        /// and 0.0025 gives "M2.5". An empty string means neither input was usable.
        /// </summary>
        private static string NormalizeMetricSize(string size, double diameter)
        {
            string s = (size ?? "").Trim().ToUpperInvariant().Replace(" ", "");
            if (Regex.IsMatch(s, @"^M\d+(\.\d+)?"))
                return s;
            if (diameter > 0)
            {
                double mm = diameter * 1000.0;
                // Sizes of 10 mm and above keep at most one decimal; smaller ones keep up to
                // three.
                return "M" + mm.ToString(mm >= 10 ? "0.#" : "0.###", System.Globalization.CultureInfo.InvariantCulture);
            }
            return "";
        }

        /// <summary>
        /// Parses the number after a leading M and converts millimeters to meters, accepting either
        /// a dot or a comma decimal, so "M8" gives 0.008 and "m2,5" gives 0.0025. It returns 0.0
        /// when there is no match.
        /// </summary>
        private static double MetricDiameterFromSize(string size)
        {
            Match match = Regex.Match((size ?? "").Trim().ToUpperInvariant(), @"^M(?<d>\d+(?:[\.,]\d+)?)");
            double mm;
            if (!match.Success ||
                !double.TryParse(match.Groups["d"].Value.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out mm))
                return 0.0;
            return mm / 1000.0;
        }

        /// <summary>
        /// Returns a pitch in meters, looked up from the size's diameter, or from diameter when the
        /// size does not parse, within 0.01 mm of a table entry. For example "M10" gives 0.0015.
        /// </summary>
        private static double DefaultMetricPitch(string size, double diameter)
        {
            double mm = MetricDiameterFromSize(size) * 1000.0;
            if (mm <= 0 && diameter > 0.0) mm = diameter * 1000.0;

            if (Math.Abs(mm - 2.0) < 0.01) return 0.0004;
            if (Math.Abs(mm - 2.5) < 0.01) return 0.00045;
            if (Math.Abs(mm - 3.0) < 0.01) return 0.0005;
            if (Math.Abs(mm - 4.0) < 0.01) return 0.0007;
            if (Math.Abs(mm - 5.0) < 0.01) return 0.0008;
            if (Math.Abs(mm - 6.0) < 0.01) return 0.001;
            if (Math.Abs(mm - 8.0) < 0.01) return 0.00125;
            if (Math.Abs(mm - 9.0) < 0.01) return 0.00125;
            if (Math.Abs(mm - 10.0) < 0.01) return 0.0015;
            if (Math.Abs(mm - 11.0) < 0.01) return 0.0015;
            if (Math.Abs(mm - 12.0) < 0.01) return 0.00175;
            if (Math.Abs(mm - 13.0) < 0.01) return 0.00175;
            if (Math.Abs(mm - 14.0) < 0.01) return 0.002;
            if (Math.Abs(mm - 15.0) < 0.01) return 0.0015;
            if (Math.Abs(mm - 16.0) < 0.01) return 0.002;
            if (Math.Abs(mm - 18.0) < 0.01) return 0.0025;
            if (Math.Abs(mm - 20.0) < 0.01) return 0.0025;
            if (Math.Abs(mm - 22.0) < 0.01) return 0.0025;
            if (Math.Abs(mm - 24.0) < 0.01) return 0.003;
            if (Math.Abs(mm - 27.0) < 0.01) return 0.003;
            if (Math.Abs(mm - 30.0) < 0.01) return 0.0035;
            // The fallback uses diameter, not the size: diameter 0.007 gives 0.0007, clamped to
            // 0.0005–0.0035. "M7" with diameter 0 matches no entry and gives 0.001.
            return diameter > 0.0 ? Math.Max(0.0005, Math.Min(0.0035, diameter * 0.1)) : 0.001;
        }

        /// <summary>
        /// Same lookup as DefaultMetricPitch but with the second table of values; for example "M10"
        /// gives 0.00125.
        /// </summary>
        private static double DefaultMetricFinePitch(string size, double diameter)
        {
            double mm = MetricDiameterFromSize(size) * 1000.0;
            if (mm <= 0 && diameter > 0.0) mm = diameter * 1000.0;

            if (Math.Abs(mm - 2.0) < 0.01) return 0.00025;
            if (Math.Abs(mm - 2.5) < 0.01) return 0.00035;
            if (Math.Abs(mm - 3.0) < 0.01) return 0.00035;
            if (Math.Abs(mm - 4.0) < 0.01) return 0.0005;
            if (Math.Abs(mm - 5.0) < 0.01) return 0.0005;
            if (Math.Abs(mm - 6.0) < 0.01) return 0.00075;
            if (Math.Abs(mm - 8.0) < 0.01) return 0.001;
            if (Math.Abs(mm - 9.0) < 0.01) return 0.001;
            if (Math.Abs(mm - 10.0) < 0.01) return 0.00125;
            if (Math.Abs(mm - 11.0) < 0.01) return 0.001;
            if (Math.Abs(mm - 12.0) < 0.01) return 0.0015;
            if (Math.Abs(mm - 13.0) < 0.01) return 0.0015;
            if (Math.Abs(mm - 14.0) < 0.01) return 0.0015;
            if (Math.Abs(mm - 15.0) < 0.01) return 0.001;
            if (Math.Abs(mm - 16.0) < 0.01) return 0.0015;
            if (Math.Abs(mm - 18.0) < 0.01) return 0.0015;
            if (Math.Abs(mm - 20.0) < 0.01) return 0.0015;
            if (Math.Abs(mm - 22.0) < 0.01) return 0.0015;
            if (Math.Abs(mm - 24.0) < 0.01) return 0.002;
            if (Math.Abs(mm - 27.0) < 0.01) return 0.002;
            if (Math.Abs(mm - 30.0) < 0.01) return 0.002;
            // This fallback has only a lower bound: diameter 0.05 gives 0.005. With no diameter it
            // gives 0.00075.
            return diameter > 0.0 ? Math.Max(0.00035, diameter * 0.1) : 0.00075;
        }
    }
}
