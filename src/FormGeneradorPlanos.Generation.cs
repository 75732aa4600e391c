/*
 * Generates SolidWorks drawings in a batch for the rows checked in the components grid. The
 * Generate button handler validates the form, then loops over the selected models and calls
 * GenerarPlanoModelo for each one. That method opens the model if needed, creates a drawing from a
 * template, inserts views and model annotations, and saves or exports each requested format.
 * _autoOpenedModelPaths and _autoOpenedModelTitles record the models this code opened, so they can
 * be closed later without touching documents the user already had open, while _generating blocks a
 * second run. A resource guard checks GDI objects and private memory around each model and stops
 * the batch when they stay high after a forced collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    public partial class FormGeneradorPlanos : Form
    {
        // Tipos de anotación para InsertModelAnnotations (valores de swInsertAnnotation_e)
        private const int InsertAnnoInstanceCounts = 16;
        /// <summary>
        /// These annotation flags are distinct powers of two, so BuildAnnotationTypesMask can OR
        /// them into one mask; marked-for-drawing plus hole callout gives 32768 | 1048576 =
        /// 1081344.
        /// </summary>
        private const int InsertAnnoMarkedForDrawing = 32768;
        private const int InsertAnnoHoleWizardProfile = 65536;
        private const int InsertAnnoHoleWizardLocation = 131072;
        private const int InsertAnnoNotMarkedForDrawing = 524288;
        private const int InsertAnnoHoleCallout = 1048576;
        private const int InsertAnnoToleranced = 16777216;

        // Preferencias de documento aplicadas al plano
        private const swUserPreferenceToggle_e PrefDisplayReferenceDimension = (swUserPreferenceToggle_e)6;
        /// <summary>
        /// ApplyDrawingAnnotationPreferences applies these toggles to each new drawing, turning the
        /// first three off and the last two on.
        /// </summary>
        private const swUserPreferenceToggle_e PrefAutoInsertDimensions = (swUserPreferenceToggle_e)196;
        private const swUserPreferenceToggle_e PrefUseFullModelHole = (swUserPreferenceToggle_e)664;
        private const swUserPreferenceToggle_e PrefDisplayHoleNote = (swUserPreferenceToggle_e)133;
        private const swUserPreferenceToggle_e PrefShowNoteParenthesis = (swUserPreferenceToggle_e)751;

        /// <summary>
        /// Returns true when this process's GDI object count or private memory reaches its
        /// threshold, filling detail with a status message; otherwise detail stays empty.
        /// </summary>
        private bool IsResourceGuardTriggered(out string detail)
        {
            detail = "";
            try
            {
                using (var proc = Process.GetCurrentProcess())
                {
                    // The handle comes from the disposable Process, so the query must happen
                    // inside this using block.
                    int gdi = GetGuiResources(proc.Handle, 0); // 0 = GDI objects
                    long mem = proc.PrivateMemorySize64;
                    if (gdi >= ResourceGuardGdiThreshold || mem >= ResourceGuardPrivateBytesThreshold)
                    {
                        // Memory is shown in whole megabytes by integer division; 1,610,612,736
                        // bytes prints as 1536 MB.
                        detail = $"Recursos altos detectados (GDI: {gdi}, Memoria privada: {mem / (1024 * 1024)} MB).";
                        return true;
                    }
                }
            }
            catch { }
            // A failure while reading counters is swallowed and reported as not triggered, so the
            // guard never stops a batch because of its own error.
            return false;
        }

        /// <summary>
        /// The second Collect reclaims objects whose finalizers ran during
        /// WaitForPendingFinalizers, including runtime wrappers of COM objects no longer
        /// referenced.
        /// </summary>
        private static void ForceManagedCleanup()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch { }
        }

        /// <summary>
        /// Drops this process's runtime wrapper reference to a COM object. Null and non-COM objects
        /// are ignored, and any error is swallowed so cleanup in finally blocks cannot throw.
        /// </summary>
        private static void SafeReleaseComObject(object comObj)
        {
            if (comObj == null) return;
            try
            {
                if (Marshal.IsComObject(comObj))
                    Marshal.FinalReleaseComObject(comObj);
            }
            catch { }
        }

        /// <summary>
        /// Tries up to three times to close a model by its title and by its path. It returns true
        /// once no open document is found under the path, and false after three failed passes or
        /// when neither a path nor a document is given.
        /// </summary>
        private bool TryCloseModelDocument(string modelPath, ModelDoc2 sourceDoc)
        {
            // With only sourceDoc and no path, the open-document lookup below is skipped, so the
            // first pass returns true.
            if (string.IsNullOrWhiteSpace(modelPath) && sourceDoc == null) return false;

            string title = "";
            // The title is read once before the loop because CloseDoc is tried with both the title
            // and the full path.
            try { title = sourceDoc?.GetTitle() ?? ""; } catch { }

            int attempts = 0;
            while (attempts < 3)
            {
                // Each close is wrapped on its own so a failure by title still lets the close by
                // path run.
                try { if (!string.IsNullOrWhiteSpace(title)) _swApp.CloseDoc(title); } catch { }
                try { if (!string.IsNullOrWhiteSpace(modelPath)) _swApp.CloseDoc(modelPath); } catch { }

                ModelDoc2 openDoc = null;
                try { if (!string.IsNullOrWhiteSpace(modelPath)) openDoc = _swApp.GetOpenDocumentByName(modelPath) as ModelDoc2; } catch { }
                // Not finding the document by path counts as closed.
                if (openDoc == null) return true;

                // A document that is still open may report a different title, so the next pass
                // retries with the refreshed one.
                try { title = openDoc.GetTitle() ?? title; } catch { }
                // Pumps the UI message queue between attempts so SolidWorks can finish processing
                // the close.
                try { Application.DoEvents(); } catch { }
                attempts++;
            }

            return false;
        }

        /// <summary>
        /// Final sweep over every document recorded as opened by this form. Title entries are
        /// always dropped after one close attempt. Path entries are kept only when
        /// TryCloseModelDocument cannot confirm the close, so they can be retried on a later run.
        /// </summary>
        private void CloseTrackedAutoOpenedModels()
        {
            if (_autoOpenedModelTitles.Count == 0 && _autoOpenedModelPaths.Count == 0) return;

            // Iterates over a copy because entries are removed from the collection inside the
            // loop.
            foreach (var title in _autoOpenedModelTitles.ToArray())
            {
                if (string.IsNullOrWhiteSpace(title))
                {
                    _autoOpenedModelTitles.Remove(title);
                    continue;
                }

                try
                {
                    _swApp.CloseDoc(title);
                }
                catch { }

                // The title is forgotten even if CloseDoc threw, so a stale title is not retried.
                _autoOpenedModelTitles.Remove(title);
            }

            foreach (var path in _autoOpenedModelPaths.ToArray())
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    _autoOpenedModelPaths.Remove(path);
                    continue;
                }

                // The form's own document (_docPath) is only untracked, never closed, so the
                // user's working model stays open.
                if (string.Equals(path, _docPath, StringComparison.OrdinalIgnoreCase))
                {
                    _autoOpenedModelPaths.Remove(path);
                    continue;
                }

                // The path stays tracked when the close cannot be confirmed.
                if (TryCloseModelDocument(path, null))
                    _autoOpenedModelPaths.Remove(path);
            }
        }

        /// <summary>
        /// Validates the form, then generates one drawing per checked grid row, counting OK, error
        /// and skipped rows. It shows a summary, optionally writes a batch log, and always closes
        /// the models it auto-opened.
        /// </summary>
        private void BtnGenerate_Click(object sender, EventArgs e)
        {
            // Application.DoEvents runs inside the loop below, so a second click can arrive
            // mid-batch; this flag makes it a no-op.
            if (_generating) return;

            // Only view definitions enabled in the UI are passed to every model in the batch.
            var selected = _views.Where(v => v.Enabled).ToList();
            if (selected.Count == 0) { AlredexToast.Show(this, "Selecciona al menos una vista.", ToastType.Warning, 3000); return; }

            // At least one of SLDDRW, PDF, DXF or DWG must be chosen, or there is nothing to save.
            if (!_chkSaveSlddrw.Checked && !_chkExportPdf.Checked && !_chkExportDxf.Checked && !_chkExportDwg.Checked)
            {
                AlredexToast.Show(this, "Selecciona al menos un formato de salida.", ToastType.Warning, 3000);
                return;
            }

            var outputDir = _txtOutputFolder.Text.Trim();
            if (string.IsNullOrWhiteSpace(outputDir) || !Directory.Exists(outputDir))
            {
                AlredexToast.Show(this, "La carpeta de salida no existe.", ToastType.Warning, 3000);
                return;
            }

            // The grid rows and _components are matched by index below, so both must be non-empty.
            if (_dgvComponents == null || _dgvComponents.Rows.Count == 0 || _components.Count == 0)
            {
                AlredexToast.Show(this, "No hay elementos disponibles en la tabla para generar planos.", ToastType.Warning, 3000);
                return;
            }

            var selectedRows = new List<int>();
            // A null checkbox cell is treated as unchecked.
            for (int i = 0; i < _dgvComponents.Rows.Count; i++)
            {
                bool chk = Convert.ToBoolean(_dgvComponents.Rows[i].Cells["chk"].Value ?? false);
                if (chk) selectedRows.Add(i);
            }

            if (selectedRows.Count == 0)
            {
                AlredexToast.Show(this, "Selecciona al menos un elemento de la tabla.", ToastType.Warning, 3000);
                return;
            }

            // 1:1 is the default and is only replaced when a fixed scale parses. With automatic
            // scale, GenerarPlanoModelo computes the ratio per model instead.
            double scaleNum = 1.0, scaleDen = 1.0;
            string scaleText = _cbGlobalScale.Text.Trim();
            bool isAutoScale = IsAutomaticScaleText(scaleText);

            if (!isAutoScale)
            {
                if (!ParseScale(scaleText, out scaleNum, out scaleDen))
                {
                    AlredexToast.Show(this, "Formato de escala invalido. Usa N:N (ej: 1:2, 2.5:1) o 'Automatica'.", ToastType.Warning, 3000);
                    return;
                }
            }

            // Falls back to the first name in _configNames when nothing is selected; a row's own
            // Config still overrides this per model.
            string selectedConfig = _cbConfig.SelectedItem?.ToString() ?? _configNames[0];
            bool openAfter = _chkOpenAfter.Checked;
            bool overwrite = _chkSobreescribir?.Checked ?? false;
            bool logExport = _chkGenerarLogExport?.Checked ?? false;
            var templatePathGlobal = _txtTemplate.Text.Trim();
            // leaveOpen controls whether a successfully saved drawing stays open after
            // GenerarPlanoModelo returns.
            bool leaveOpen = openAfter;
            const int closeAfterCount = 12; // Protección: evita acumular documentos abiertos en lotes grandes (>12)
            // With open-after checked and 13 or more rows, drawings are closed anyway and the
            // status label explains why.
            if (openAfter && selectedRows.Count > closeAfterCount)
            {
                leaveOpen = false;
                _lblStatus.Text = "Modo protegido: en lotes grandes se cerraran los planos al generar.";
                _lblStatus.ForeColor = ClrAmber;
                Application.DoEvents();
            }

            // Pre-check without overwrite: if every selected row already has its SLDDRW in the
            // output folder, the batch stops before opening anything.
            if (!overwrite && _chkSaveSlddrw.Checked)
            {
                int totalEligibleSelected = 0;
                foreach (int rowIndex in selectedRows)
                {
                    // Rows whose index has no matching component, or whose model file is missing,
                    // are not counted. A single such row therefore keeps the batch running.
                    if (rowIndex < 0 || rowIndex >= _components.Count) continue;
                    var componentRowForOutput = _components[rowIndex];
                    var uiRowForOutput = _dgvComponents.Rows[rowIndex];

                    var modelPathForOutput = componentRowForOutput.Ruta;
                    if (string.IsNullOrWhiteSpace(modelPathForOutput) || !File.Exists(modelPathForOutput))
                        continue;

                    // The save name is resolved in this order: the grid's nomguard cell, then
                    // NombreGuardado, then the model file name; Base.SLDPRT with both empty
                    // becomes Base.
                    var saveNameForOutput = uiRowForOutput.Cells["nomguard"].Value?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(saveNameForOutput)) saveNameForOutput = componentRowForOutput.NombreGuardado;
                    if (string.IsNullOrWhiteSpace(saveNameForOutput))
                        saveNameForOutput = Path.GetFileNameWithoutExtension(modelPathForOutput);

                    var expectedSldDrw = Path.Combine(outputDir, saveNameForOutput + ".SLDDRW");
                    if (File.Exists(expectedSldDrw)) totalEligibleSelected++;
                }

                // Aborts only when all rows match: with 3 selected and 3 existing drawings it
                // stops here, while 2 of 3 proceeds and the loop skips those 2.
                if (totalEligibleSelected > 0 && totalEligibleSelected == selectedRows.Count)
                {
                    if (logExport)
                    {
                        var precheckEntries = new List<ExportBatchLogEntry>();
                        foreach (int rowIndex in selectedRows)
                        {
                            if (rowIndex < 0 || rowIndex >= _components.Count) continue;
                            var componentRowForOutput = _components[rowIndex];
                            var uiRowForOutput = _dgvComponents.Rows[rowIndex];

                            var modelPathForOutput = componentRowForOutput.Ruta ?? "";
                            var saveNameForOutput = uiRowForOutput.Cells["nomguard"].Value?.ToString()?.Trim();
                            if (string.IsNullOrWhiteSpace(saveNameForOutput)) saveNameForOutput = componentRowForOutput.NombreGuardado;
                            if (string.IsNullOrWhiteSpace(saveNameForOutput))
                                saveNameForOutput = Path.GetFileNameWithoutExtension(modelPathForOutput);

                            precheckEntries.Add(new ExportBatchLogEntry
                            {
                                Status = "OMITIDO",
                                SaveName = saveNameForOutput,
                                ModelPath = modelPathForOutput,
                                Detail = "Ya existe el archivo .SLDDRW y la sobrescritura está desactivada."
                            });
                        }

                        // The pre-check log reports every entry as skipped, with zero generated,
                        // failed, files and views.
                        WriteExportBatchLog(outputDir, precheckEntries, 0, 0, precheckEntries.Count, 0, 0, false, "");
                    }

                    _lblStatus.Text = "Ya hay planos creados de los componentes seleccionados.";
                    _lblStatus.ForeColor = ClrAmber;
                    AlredexToast.Show(this, "Ya hay planos creados de los componentes seleccionados.", ToastType.Warning, 3000);
                    return;
                }
            }
            // The button stays disabled until the finally block below re-enables it.
            _generating = true;
            _btnGenerate.Enabled = false;
            _lblStatus.Text = "Generando plano...";
            _lblStatus.ForeColor = ClrCyan;

            int generated = 0;
            int failed = 0;
            int skipped = 0;
            int totalFilesSaved = 0;
            int totalViewsInserted = 0;
            bool guardStopped = false;
            string guardReason = "";
            int processedSincePeriodicCleanup = 0;
            var batchLogEntries = new List<ExportBatchLogEntry>();

            try
            {
                // Each iteration checks resources, validates the row, resolves the name and
                // template, generates, then closes the model and checks resources again.
                for (int rowIdx = 0; rowIdx < selectedRows.Count; rowIdx++)
                {
                    int i = selectedRows[rowIdx];
                    // Verificación periódica de recursos durante el bucle
                    string guardDetail;
                    // When the guard trips, a forced collection runs first; the batch stops only
                    // if the second check still exceeds the limits.
                    if (IsResourceGuardTriggered(out guardDetail))
                    {
                        ForceManagedCleanup();
                        if (IsResourceGuardTriggered(out guardDetail))
                        {
                            guardStopped = true;
                            guardReason = guardDetail;
                            break;
                        }
                    }
                    // Out-of-range rows are skipped silently, with no counter or log entry.
                    if (i < 0 || i >= _components.Count) continue;
                    var componentRow = _components[i];
                    var uiRow = _dgvComponents.Rows[i];
                    var modelPath = componentRow.Ruta;
                    if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
                    {
                        // A missing model file counts as an error and is logged under
                        // NombreGuardado, then NombreArchivo, then a placeholder.
                        failed++;
                        batchLogEntries.Add(new ExportBatchLogEntry
                        {
                            Status = "ERROR",
                            SaveName = componentRow?.NombreGuardado ?? componentRow?.NombreArchivo ?? "(sin nombre)",
                            ModelPath = modelPath ?? "",
                            Detail = "La ruta del modelo no existe o no es válida."
                        });
                        continue;
                    }

                    // Same name resolution as the pre-check, so skip decisions here agree with it.
                    var saveName = uiRow.Cells["nomguard"].Value?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(saveName)) saveName = componentRow.NombreGuardado;
                    if (string.IsNullOrWhiteSpace(saveName))
                        saveName = Path.GetFileNameWithoutExtension(modelPath);

                    // Per-row skip for rows that already have a drawing when overwrite is off;
                    // this covers the partial case the pre-check let through.
                    if (!overwrite && _chkSaveSlddrw.Checked)
                    {
                        var expectedSldDrw = Path.Combine(outputDir, saveName + ".SLDDRW");
                        if (File.Exists(expectedSldDrw))
                        {
                            skipped++;
                            batchLogEntries.Add(new ExportBatchLogEntry
                            {
                                Status = "OMITIDO",
                                SaveName = saveName,
                                ModelPath = modelPath,
                                Detail = "Ya existe el archivo .SLDDRW y la sobrescritura está desactivada."
                            });
                            continue;
                        }
                    }

                    // The template may depend on the model, with the global template text passed
                    // as input.
                    var templatePath = ResolveTemplatePathForModel(modelPath, templatePathGlobal);
                    if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
                    {
                        failed++;
                        batchLogEntries.Add(new ExportBatchLogEntry
                        {
                            Status = "ERROR",
                            SaveName = saveName,
                            ModelPath = modelPath,
                            Detail = "No se encontró una plantilla válida para el modelo."
                        });
                        continue;
                    }

                    // A row-specific configuration overrides the one picked in the combo box.
                    var selectedConfigForModel = string.IsNullOrWhiteSpace(componentRow.Config) ? selectedConfig : componentRow.Config;
                    _lblStatus.Text = $"Generando plano: {componentRow.NombreArchivo}...";
                    // Lets the label repaint before the long blocking SolidWorks calls.
                    Application.DoEvents();

                    // Success means at least one output file was written; filesSaved and
                    // viewsCreated are added to the batch totals.
                    if (GenerarPlanoModelo(
                            modelPath,
                            saveName,
                            templatePath,
                            outputDir,
                            selectedConfigForModel,
                            selected,
                            scaleNum,
                            scaleDen,
                            isAutoScale,
                            leaveOpen,
                            out int filesSaved,
                            out int viewsCreated))
                    {
                        // filesSaved counts each format written for this model, so three formats
                        // add 3 to totalFilesSaved.
                        generated++;
                        totalFilesSaved += filesSaved;
                        totalViewsInserted += viewsCreated;
                        batchLogEntries.Add(new ExportBatchLogEntry
                        {
                            Status = "OK",
                            SaveName = saveName,
                            ModelPath = modelPath,
                            Detail = $"Exportación completada. Archivos generados: {filesSaved}. Vistas insertadas: {viewsCreated}."
                        });
                    }
                    else
                    {
                        failed++;
                        batchLogEntries.Add(new ExportBatchLogEntry
                        {
                            Status = "ERROR",
                            SaveName = saveName,
                            ModelPath = modelPath,
                            Detail = "No se pudo generar o exportar el plano."
                        });
                    }

                    // Each auto-opened model is closed once processed, keeping open documents
                    // bounded in large batches. The active document is excluded.
                    if (!string.Equals(modelPath, _docPath, StringComparison.OrdinalIgnoreCase)
                        && _autoOpenedModelPaths.Contains(modelPath))
                    {
                        if (TryCloseModelDocument(modelPath, null))
                            _autoOpenedModelPaths.Remove(modelPath);
                    }

                    // The counter advances only for rows that reached generation, not for skipped
                    // or invalid ones.
                    processedSincePeriodicCleanup++;
                    // Forces a collection after every 4th generated model, that is after the 4th,
                    // 8th and so on.
                    if (processedSincePeriodicCleanup % 4 == 0) ForceManagedCleanup();

                    // Verificar recursos después de cada modelo procesado
                    string postModelGuardDetail;
                    // The same two-step check after the model, so a model that pushes usage over
                    // the limit stops the batch before the next one.
                    if (IsResourceGuardTriggered(out postModelGuardDetail))
                    {
                        ForceManagedCleanup();
                        if (IsResourceGuardTriggered(out postModelGuardDetail))
                        {
                            guardStopped = true;
                            guardReason = postModelGuardDetail;
                            break;
                        }
                    }
                }

                // The summary is chosen in order: guard stop first, then all generated without
                // errors, then everything skipped, otherwise mixed results.
                if (guardStopped)
                {
                    _lblStatus.Text = $"Proceso detenido por proteccion de recursos. OK: {generated}, Error: {failed}, Omitidos: {skipped}.";
                    _lblStatus.ForeColor = ClrAmber;
                    AlredexToast.Show(this, $"Proceso detenido para evitar cierre inesperado. {guardReason}", ToastType.Warning, 3000);
                }
                else if (generated > 0 && failed == 0)
                {
                    // Skipped rows downgrade an error-free run to a warning that reports both
                    // counts.
                    if (skipped > 0)
                    {
                        _lblStatus.Text = $"Generados: {generated}. Omitidos por existir: {skipped}.";
                        _lblStatus.ForeColor = ClrAmber;
                        AlredexToast.Show(this, $"Generados: {generated}. Omitidos por existir: {skipped}.", ToastType.Warning, 3000);
                    }
                    else
                    {
                        _lblStatus.Text = $"Plano(s) generado(s): {generated} modelo(s), {totalFilesSaved} archivo(s), {totalViewsInserted} vista(s).";
                        _lblStatus.ForeColor = ClrGreen;
                        AlredexToast.Show(this, $"Generacion completada: {generated} modelo(s), {totalFilesSaved} archivo(s).", ToastType.Success, 3000);
                    }
                }
                else if (generated == 0 && failed == 0 && skipped > 0)
                {
                    // Reached when every processed row was skipped because its drawing existed.
                    _lblStatus.Text = "Ya hay planos creados de los componentes seleccionados.";
                    _lblStatus.ForeColor = ClrAmber;
                    AlredexToast.Show(this, "Ya hay planos creados de los componentes seleccionados.", ToastType.Warning, 3000);
                }
                else
                {
                    // Also covers a run where no row was processed at all, which shows zeros for
                    // every count.
                    _lblStatus.Text = $"Completado con incidencias. OK: {generated}, Error: {failed}, Omitidos: {skipped}.";
                    _lblStatus.ForeColor = ClrAmber;
                    AlredexToast.Show(this, $"Resultado: {generated} correctos, {failed} con error, {skipped} omitidos.", ToastType.Warning, 3000);
                }

                // The log includes the guard flag and reason, so a stopped batch records why it
                // ended.
                if (logExport)
                {
                    WriteExportBatchLog(outputDir,
                        batchLogEntries,
                        generated,
                        failed,
                        skipped,
                        totalFilesSaved,
                        totalViewsInserted,
                        guardStopped,
                        guardReason);
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception ends the batch; the counters gathered so far are still
                // logged below.
                PluginTelemetry.ReportException(ex, "GeneradorPlanos", "BtnGenerate_Click");
                _lblStatus.Text = "Error: " + ex.Message;
                _lblStatus.ForeColor = ClrRed;
                if (logExport)
                {
                    // A process-level entry is added so the log shows the batch did not finish
                    // normally.
                    batchLogEntries.Add(new ExportBatchLogEntry
                    {
                        Status = "ERROR",
                        SaveName = "(proceso)",
                        ModelPath = _docPath ?? "",
                        Detail = "Error general del lote: " + ex.Message
                    });
                    WriteExportBatchLog(outputDir,
                        batchLogEntries,
                        generated,
                        failed,
                        skipped,
                        totalFilesSaved,
                        totalViewsInserted,
                        guardStopped,
                        guardReason);
                }
                AlredexToast.Show(this, "Error al generar plano: " + ex.Message, ToastType.Error, 3000);
            }
            finally
            {
                // Cierra los modelos seleccionados auto-abiertos, salvo el documento activo.
                foreach (int rowIdx in selectedRows)
                {
                    // Runs even after an exception or a guard stop, closing each selected model
                    // this code opened, except the active document.
                    if (rowIdx < 0 || rowIdx >= _components.Count) continue;
                    var modelPathForCleanup = _components[rowIdx]?.Ruta;
                    if (string.IsNullOrWhiteSpace(modelPathForCleanup))
                        continue;
                    if (string.Equals(modelPathForCleanup, _docPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!_autoOpenedModelPaths.Contains(modelPathForCleanup))
                        continue;

                    // A model whose close cannot be confirmed stays tracked for the sweep below.
                    if (TryCloseModelDocument(modelPathForCleanup, null))
                        _autoOpenedModelPaths.Remove(modelPathForCleanup);
                }

                // Cierre final parametrico: SOLO documentos auto-abiertos en esta ejecucion.
                // Evita cerrar documentos abiertos previamente por el usuario.
                CloseTrackedAutoOpenedModels();

                // Reset last, after all cleanup, so a new batch cannot start while documents are
                // still closing.
                _generating = false;
                _btnGenerate.Enabled = true;
            }
        }

        /// <summary>
        /// Builds one drawing for one model and saves each checked format. It returns true when at
        /// least one file was written, and reports files saved and views inserted. Every early
        /// return still runs the finally block, which closes the drawing unless it is left open and
        /// closes the model when this code opened it.
        /// </summary>
        private bool GenerarPlanoModelo(
            string modelPath,
            string saveName,
            string tpl,
            string outputDir,
            string cfg,
            List<ViewDefinition> views,
            double scaleNum,
            double scaleDen,
            bool isAutoScale,
            bool leaveOpen,
            out int filesSaved,
            out int viewsCreated)
        {
            filesSaved = 0;
            viewsCreated = 0;

            // Only .sldasm and .sldprt are accepted, in any letter case; any other extension
            // returns false before SolidWorks is touched.
            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath)) return false;
            var modelExt = Path.GetExtension(modelPath).ToLowerInvariant();
            int docType = modelExt == ".sldasm" ? (int)swDocumentTypes_e.swDocASSEMBLY : (modelExt == ".sldprt" ? (int)swDocumentTypes_e.swDocPART : -1);
            if (docType < 0) return false;

            int dispatchErr = 0, dispatchWarn = 0;
            ModelDoc2 modelDoc = null;
            ModelDoc2 drawDoc = null;
            DrawingDoc drawingDoc = null;
            string drawDocTitle = "";
            bool modelOpenedByCurrentCall = false;
            bool closeDrawOnFinish = true;

            try
            {
                // Primero intenta modelo ya abierto
                try { modelDoc = _swApp.GetOpenDocumentByName(modelPath) as ModelDoc2; } catch { }
                // An already-open model is reused and not marked as opened by this call, so it is
                // not closed afterwards unless it was tracked earlier.
                if (modelDoc == null)
                {
                    // Opens read-only and silently so no dialog blocks the batch.
                    modelDoc = _swApp.OpenDoc6(modelPath, docType,
                        (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly), "", ref dispatchErr, ref dispatchWarn);
                    // The path and title are recorded right away so later sweeps can close the
                    // model even if this call fails partway.
                    modelOpenedByCurrentCall = modelDoc != null;
                    if (modelOpenedByCurrentCall)
                    {
                        _autoOpenedModelPaths.Add(modelPath);
                        try
                        {
                            var openedTitle = modelDoc.GetTitle();
                            if (!string.IsNullOrWhiteSpace(openedTitle)) _autoOpenedModelTitles.Add(openedTitle);
                        }
                        catch { }
                    }
                }
                if (modelDoc == null) return false;

                // Configuración del modelo (si se indicó)
                if (!string.IsNullOrWhiteSpace(cfg))
                {
                    // The configuration is switched only when it differs from the active one,
                    // compared ignoring case.
                    string currentCfg = (modelDoc.GetActiveConfiguration() as Configuration)?.Name ?? "";
                    if (!string.Equals(cfg, currentCfg, StringComparison.OrdinalIgnoreCase))
                    {
                        try { modelDoc.ShowConfiguration2(cfg); } catch { }
                    }
                }

                // El plano debe activarse como documento activo antes de insertar vistas.
                int activateModelErr = 0;
                // Activates the model first, then creates and activates the drawing as the
                // existing comment requires.
                try { _swApp.ActivateDoc2(modelDoc.GetTitle(), false, ref activateModelErr); } catch { }

                // Creates the drawing from the template with A-size paper and zero custom width
                // and height.
                drawDoc = _swApp.NewDocument(tpl, (int)swDwgPaperSizes_e.swDwgPaperAsize, 0.0, 0.0) as ModelDoc2;
                if (drawDoc == null) return false;
                drawDocTitle = drawDoc.GetTitle();

                int activateErr = 0;
                try { _swApp.ActivateDoc2(drawDocTitle, false, ref activateErr); } catch { }

                // A template that does not produce a drawing document ends the call with false.
                drawingDoc = drawDoc as DrawingDoc;
                if (drawingDoc == null) return false;

                // Units and annotation toggles are applied before views or annotations are
                // inserted, so imported dimensions use the model's units.
                ApplyDrawingAnnotationPreferences(modelDoc, drawDoc);

                // Calcular escala automática si es necesario
                double scaleNum_calc = scaleNum;
                double scaleDen_calc = scaleDen;
                if (isAutoScale)
                {
                    // Automatic scale is computed from the model, the number of views and the
                    // drawing, replacing the 1:1 default.
                    var (calculated_num, calculated_den) = CalcularEscalaAutomatica(modelDoc, views.Count, drawingDoc);
                    scaleNum_calc = calculated_num;
                    scaleDen_calc = calculated_den;
                }

                // The ratio is num divided by den, so 1:2 gives 0.5. A drawing with no inserted
                // view is discarded through the finally block.
                viewsCreated = InsertViewsInDrawing(drawingDoc, modelPath, cfg, views, scaleNum_calc / scaleDen_calc, isAutoScale, modelDoc);
                if (viewsCreated <= 0) return false;
                // The sheet scale keeps the numerator and denominator separate, unlike the ratio
                // used for views.
                ApplySheetScale(drawingDoc, scaleNum_calc, scaleDen_calc);

                // Model annotations are imported after the views exist, then the drawing is
                // rebuilt.
                TryInsertSelectedModelAnnotations(drawingDoc, drawDoc);

                try { drawDoc.EditRebuild3(); } catch { }
                try { drawDoc.ForceRebuild3(false); } catch { }

                // With an empty save name, the model file name is used for every output.
                var filePrefix = string.IsNullOrWhiteSpace(saveName) ? Path.GetFileNameWithoutExtension(modelPath) : saveName;

                // Despite its name, this becomes true when any format is written, not only the
                // SLDDRW.
                bool originalSaved = false;
                if (_chkSaveSlddrw.Checked)
                {
                    var outPath = Path.Combine(outputDir, filePrefix + ".SLDDRW");
                    if (SaveOrExport(drawDoc, outPath, false))
                    {
                        filesSaved++;
                        originalSaved = true;
                    }
                }

                if (_chkExportPdf.Checked)
                {
                    var outPath = Path.Combine(outputDir, filePrefix + ".pdf");
                    if (SaveOrExport(drawDoc, outPath, true)) { filesSaved++; originalSaved = true; }
                }

                if (_chkExportDxf.Checked)
                {
                    var outPath = Path.Combine(outputDir, filePrefix + ".dxf");
                    if (SaveOrExport(drawDoc, outPath, true)) { filesSaved++; originalSaved = true; }
                }

                if (_chkExportDwg.Checked)
                {
                    var outPath = Path.Combine(outputDir, filePrefix + ".dwg");
                    if (SaveOrExport(drawDoc, outPath, true)) { filesSaved++; originalSaved = true; }
                }

                // The drawing is kept open only if something was saved and the batch allows it; on
                // failure it is always closed.
                if (originalSaved && leaveOpen)
                    closeDrawOnFinish = false;

                return originalSaved;
            }
            finally
            {
                // The title is read again because it can change after a save. The title recorded
                // at creation is also closed when the two differ.
                if (closeDrawOnFinish)
                {
                    string drawTitleRuntime = drawDocTitle;
                    try
                    {
                        if (drawDoc != null)
                        {
                            var t = drawDoc.GetTitle();
                            if (!string.IsNullOrWhiteSpace(t)) drawTitleRuntime = t;
                        }
                    }
                    catch { }

                    if (!string.IsNullOrWhiteSpace(drawTitleRuntime))
                    {
                        try { _swApp.CloseDoc(drawTitleRuntime); } catch { }
                        if (!string.Equals(drawTitleRuntime, drawDocTitle, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(drawDocTitle))
                        {
                            try { _swApp.CloseDoc(drawDocTitle); } catch { }
                        }
                    }
                }

                // The model is closed only when it is not the form's active document and was
                // either opened by this call or is already tracked.
                bool shouldCloseModelHere = false;
                if (modelDoc != null)
                {
                    bool isActiveDoc = false;
                    try
                    {
                        var currentPath = modelDoc.GetPathName() ?? "";
                        isActiveDoc = !string.IsNullOrWhiteSpace(currentPath)
                            && string.Equals(currentPath, _docPath, StringComparison.OrdinalIgnoreCase);
                    }
                    catch { }

                    // If reading the path throws, isActiveDoc stays false and tracking alone
                    // decides.
                    shouldCloseModelHere = !isActiveDoc &&
                        (modelOpenedByCurrentCall || _autoOpenedModelPaths.Contains(modelPath));
                }

                // Tracking entries are removed only when the close is confirmed, so failures are
                // retried by CloseTrackedAutoOpenedModels.
                if (shouldCloseModelHere)
                {
                    if (TryCloseModelDocument(modelPath, modelDoc))
                    {
                        _autoOpenedModelPaths.Remove(modelPath);
                        try
                        {
                            var title = modelDoc.GetTitle();
                            if (!string.IsNullOrWhiteSpace(title)) _autoOpenedModelTitles.Remove(title);
                        }
                        catch { }
                    }
                }

                // Liberar referencias COM explícitamente para evitar acumulación de memoria
                SafeReleaseComObject(drawingDoc);
                // Releases the runtime wrappers of the drawing and model whether or not the
                // documents stay open in SolidWorks.
                SafeReleaseComObject(drawDoc);
                SafeReleaseComObject(modelDoc);
            }
        }

        /// <summary>
        /// Places each enabled view on the current sheet at its relative position, sets its scale
        /// and configuration, and returns how many views were created. A view that fails is skipped
        /// without stopping the others.
        /// </summary>
        private int InsertViewsInDrawing(DrawingDoc drawingDoc, string modelPath, string config, List<ViewDefinition> views, double scale, bool autoScale, ModelDoc2 sourceModel)
        {
            int created = 0;
            string[] availableViewNames = null;
            try
            {
                // Reads view names from the given model, or from _model when none is given; they
                // feed name resolution for each view.
                var rawNames = (sourceModel ?? _model).GetModelViewNames() as object[];
                if (rawNames != null && rawNames.Length > 0)
                    availableViewNames = Array.ConvertAll(rawNames, o => o?.ToString() ?? "");
            }
            catch { }

            // Fallback sheet width and height, used when the sheet properties cannot be read.
            double sheetW = 0.42;
            double sheetH = 0.297;
            try
            {
                var sheetObj = drawingDoc.GetCurrentSheet();
                if (sheetObj != null)
                {
                    // GetProperties is called late-bound through reflection, and only a double
                    // array of at least 7 items is used.
                    var getPropertiesResult = sheetObj.GetType().InvokeMember(
                        "GetProperties",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        sheetObj,
                        null);

                    // Items 5 and 6 are used as width and height, and only when above 0.01;
                    // otherwise the fallbacks stay.
                    if (getPropertiesResult is double[] sheetProps && sheetProps.Length >= 7)
                    {
                        if (sheetProps[5] > 0.01) sheetW = sheetProps[5];
                        if (sheetProps[6] > 0.01) sheetH = sheetProps[6];
                    }
                }
            }
            catch { }

            for (int i = 0; i < views.Count; i++)
            {
                var vd = views[i];
                try
                {
                    // Maps the requested view name to one the model actually offers.
                    string modelViewNameActual = ResolveViewNameFromModel(vd.SwViewName, availableViewNames);

                    // PosX and PosY are fractions of the sheet; 0.25 on a width of 0.42 places the
                    // view at 0.105.
                    double posMmX = vd.PosX * sheetW;
                    double posMmY = vd.PosY * sheetH;

                    // The view is created with zero extra parameter, and only a non-null result is
                    // counted.
                    var view = drawingDoc.CreateDrawViewFromModelView3(modelPath, modelViewNameActual, posMmX, posMmY, 0.0);
                    if (view != null)
                    {
                        created++;
                        var iView = view as IView;
                        if (iView != null)
                        {
                            // En escala automática no se fuerza ratio por vista, se calcula en la hoja.
                            if (!autoScale)
                            {
                                // Fixed scale is written as a ratio over 1, so 0.5 becomes {0.5,
                                // 1.0}.
                                try { iView.ScaleRatio = new[] { scale, 1.0 }; } catch { }
                            }
                            // Each view is bound to the requested configuration; a failure here
                            // keeps the view counted.
                            try { iView.ReferencedConfiguration = config; } catch { }
                        }
                    }
                }
                catch { }
            }

            return created;
        }

        /// <summary>
        /// ORs the flag constant for each annotation option enabled on the form; no option enabled
        /// gives 0, which disables the import.
        /// </summary>
        private int BuildAnnotationTypesMask()
        {
            int mask = 0;
            if (_annoMarkedForDrawing) mask |= InsertAnnoMarkedForDrawing;
            if (_annoNotMarkedForDrawing) mask |= InsertAnnoNotMarkedForDrawing;
            if (_annoInstanceCounts) mask |= InsertAnnoInstanceCounts;
            if (_annoToleranced) mask |= InsertAnnoToleranced;
            if (_annoHoleWizardProfile) mask |= InsertAnnoHoleWizardProfile;
            if (_annoHoleWizardLocation) mask |= InsertAnnoHoleWizardLocation;
            if (_annoHoleCallout) mask |= InsertAnnoHoleCallout;
            return mask;
        }

        /// <summary>
        /// Imports the model annotations selected by the mask into the drawing, then normalizes the
        /// imported dimensions and rebuilds. Nothing happens when either document is null or no
        /// option is enabled.
        /// </summary>
        private void TryInsertSelectedModelAnnotations(DrawingDoc drawingDoc, ModelDoc2 drawDoc)
        {
            if (drawingDoc == null || drawDoc == null)
                return;

            int annotationMask = BuildAnnotationTypesMask();
            if (annotationMask == 0)
                return;

            // The flag is set before each call, so it records that an import was tried rather than
            // that one succeeded.
            bool importAttempted = false;
            try
            {
                // Si InsertModelAnnotations4 falla se recurre a InsertModelAnnotations3.
                try
                {
                    // All annotation types in the mask are imported from the entire model, with
                    // sketch placement taken from the form option.
                    importAttempted = true;
                    drawingDoc.InsertModelAnnotations4(
                        (int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel,
                        annotationMask,
                        true,
                        false,
                        false,
                        _annoUseSketchPlacement,
                        false,
                        false);
                }
                catch
                {
                    // The fallback call takes the same first six arguments as the primary call,
                    // without its last two.
                    try
                    {
                        importAttempted = true;
                        drawingDoc.InsertModelAnnotations3(
                            (int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel,
                            annotationMask,
                            true,
                            false,
                            false,
                            _annoUseSketchPlacement);
                    }
                    catch { }
                }

                // Normalization runs before the rebuild so the rebuild uses the adjusted
                // dimensions.
                if (importAttempted)
                {
                    NormalizeImportedDisplayDimensions(drawingDoc);

                    // Clears any selection left by the import before rebuilding.
                    try { drawDoc.ClearSelection2(true); } catch { }
                    try { drawDoc.EditRebuild3(); } catch { }
                    try { drawDoc.ForceRebuild3(false); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Prepares the drawing's document settings: first the source model's units, then the fixed
        /// annotation toggles. Nothing happens without a drawing.
        /// </summary>
        private void ApplyDrawingAnnotationPreferences(ModelDoc2 sourceDoc, ModelDoc2 drawDoc)
        {
            if (drawDoc == null)
                return;

            // Copia los ajustes de unidades del modelo origen al documento de plano ANTES de insertar cotas.
            // Sin esto el plano usa las unidades por defecto de la plantilla y las cotas importadas del modelo
            // aparecen en la unidad incorrecta.
            CopyUnitsFromSourceDocument(sourceDoc, drawDoc);

            // Visibilidad / filtros de anotacion
            TrySetDocumentToggle(drawDoc, PrefDisplayReferenceDimension, false);
            // The first three toggles are turned off and the last two on, for this drawing only.
            TrySetDocumentToggle(drawDoc, PrefAutoInsertDimensions, false);
            TrySetDocumentToggle(drawDoc, PrefUseFullModelHole, false);
            TrySetDocumentToggle(drawDoc, PrefDisplayHoleNote, true);
            TrySetDocumentToggle(drawDoc, PrefShowNoteParenthesis, true);
        }

        /// <summary>
        /// Sets a document toggle through the extension API with no option specified. If that call
        /// fails or returns false, it falls back to the document's own setter, and every error is
        /// swallowed.
        /// </summary>
        private static void TrySetDocumentToggle(ModelDoc2 doc, swUserPreferenceToggle_e pref, bool value)
        {
            if (doc == null)
                return;

            try
            {
                // A true result means the setting took, so the fallback is skipped.
                var ext = doc.Extension;
                if (ext != null && ext.SetUserPreferenceToggle((int)pref, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, value))
                    return;
            }
            catch { }

            // Also reached when Extension is null.
            try { doc.SetUserPreferenceToggle((int)pref, value); } catch { }
        }
    }
}
