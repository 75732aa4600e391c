/*
 * Builds and runs a batch export of the SOLIDWORKS documents checked in lvExport.
 * ConstruirSolicitudExportacion runs on the UI thread and validates every checked row before
 * anything is saved. It checks the source file, the output folder, the formats that apply to the
 * document type, the sanitized or templated name, collisions against one shared set of predicted
 * destination paths, and path length. It also counts existing files for the overwrite policy.
 * IniciarExportacion resets the run counters and hands the request to the BackgroundWorker.
 * Worker_DoWork then calls ExportarItem for each item, which opens or activates the document,
 * saves one file per format and may close it afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    public partial class FormExportTool : Form
    {
        /// <summary>
        /// Returns the formats to produce for one document, starting from a copy of the global
        /// list. A drawing returns the drawing-only list itself when that mode is active and the
        /// list is non-empty. Otherwise the global list is filtered by a per-type whitelist,
        /// keeping its order. Example: global {".step", ".pdf", ".dxf"} gives {".pdf", ".dxf"} for
        /// a drawing and {".step", ".pdf"} for a part. A null item gives an empty list.
        /// </summary>
        private List<string> ResolverFormatosParaItem(ExportWorkItem item, List<string> formatosGlobales)
        {
            if (item == null) return new List<string>();

            var resultado = new List<string>(formatosGlobales ?? new List<string>());
            // The case-insensitive comparison makes ".SLDDRW" a drawing too. Every other
            // extension, assemblies and unknown ones included, takes the model branch.
            bool esDibujo = string.Equals(
                Path.GetExtension(item.SourcePath),
                ".slddrw",
                StringComparison.OrdinalIgnoreCase);

            var formatosDibujo = ObtenerFormatosSoloPlanos();
            bool modoSoloPlanos = EstaActivoModoSoloPlanos();

            if (esDibujo)
            {
                // En modo solo-planos, si el usuario marcó formatos específicos los usamos
                // directamente; si no, usamos el set estándar de dibujo
                if (modoSoloPlanos && formatosDibujo.Count > 0)
                    return formatosDibujo;

                var drawingAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    ".pdf", ".e*", ".jpg", ".dwg", ".dxf"
                };
                // Matching ignores case, but the spelling from the global list is what is
                // returned.
                return resultado.Where(f => drawingAllowed.Contains(f)).ToList();
            }

            var modelAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".pdf", ".3dpdf", ".step", ".igs", ".stl", ".3mf", ".e*", ".x_t", ".sat", ".jpg", ".bmp", ".glb", ".gltf"
            };
            return resultado.Where(f => modelAllowed.Contains(f)).ToList();
        }

        /// <summary>
        /// Uses the trimmed value, or the fallback when the value is blank. Every character invalid
        /// in file names becomes '_', trailing spaces and dots are removed, and the result is
        /// capped at 120 characters. Example: "  Part:A/1. " trims to "Part:A/1.", becomes
        /// "Part_A_1." and ends as "Part_A_1". The result is never empty: "export" is the final
        /// fallback.
        /// </summary>
        private string SanitizarNombreArchivo(string value, string fallback)
        {
            var baseName = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            // Covers the case where both value and fallback are blank.
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "export";

            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(baseName.Length);
            foreach (var ch in baseName)
                sb.Append(invalid.Contains(ch) ? '_' : ch);

            // Windows file names cannot end in a dot, so trailing dots are removed along with the
            // surrounding spaces.
            var cleaned = sb.ToString().Trim().TrimEnd('.');
            if (string.IsNullOrWhiteSpace(cleaned))
                cleaned = string.IsNullOrWhiteSpace(fallback) ? "export" : fallback.Trim();

            // Trimmed again after the cut, because cutting at 120 can leave a trailing space.
            if (cleaned.Length > 120) cleaned = cleaned.Substring(0, 120).Trim();
            return string.IsNullOrWhiteSpace(cleaned) ? "export" : cleaned;
        }

        /// <summary>
        /// Maps a format token to the extension actually written. The token ".e*" is resolved from
        /// the source type: an assembly gives ".easm", a drawing ".edrw", anything else ".eprt".
        /// The token ".3dpdf" shares the ".pdf" extension and is told apart only by the "-3D" name
        /// suffix.
        /// </summary>
        private string ResolverExtensionPorRuta(string formato, string sourcePath)
        {
            if (string.Equals(formato, ".e*", StringComparison.OrdinalIgnoreCase))
            {
                var srcExt = Path.GetExtension(sourcePath).ToLowerInvariant();
                if (srcExt == ".sldasm") return ".easm";
                if (srcExt == ".slddrw") return ".edrw";
                return ".eprt";
            }

            // .3dpdf → mismo formato PDF que .pdf
            if (string.Equals(formato, ".3dpdf", StringComparison.OrdinalIgnoreCase))
                return ".pdf";

            // Other tokens are returned lowercased. Most callers uppercase them again when
            // building the file name.
            return formato.ToLowerInvariant();
        }

        /// <summary>
        /// Replaces spaces with underscores, so "Bracket A" becomes "Bracket_A". A blank name gives
        /// an empty string. Used for glTF destinations and for the GLB lookup candidates.
        /// </summary>
        private string NormalizarNombreExportacion3D(string baseName)
        {
            if (string.IsNullOrWhiteSpace(baseName)) return string.Empty;
            return baseName.Replace(' ', '_');
        }

        /// <summary>
        /// Builds the destination path used both when predicting destinations and when saving, so
        /// the names reserved in prevalidation are the names ExportarItem writes. With outputDir
        /// "C:\out" and baseName "Bracket A": ".3dpdf" gives "C:\out\Bracket A-3D.PDF", ".gltf"
        /// gives "C:\out\Bracket_A.gltf" with a lowercase extension, and ".step" gives
        /// "C:\out\Bracket A.STEP".
        /// </summary>
        private string ConstruirRutaDestinoFormato(string outputDir, string baseName, string sourcePath, string formato)
        {
            var ext = ResolverExtensionPorRuta(formato, sourcePath);
            // El 3D PDF lleva el sufijo "-3D" para distinguirlo del PDF normal.
            var baseNameWithSuffix = string.Equals(formato, ".3dpdf", StringComparison.OrdinalIgnoreCase)
                ? baseName + "-3D"
                : baseName;
            // Para glTF: SW crea una subcarpeta propia — el "filename" que pasamos es source filename
            // para resolver textures. El archivo real queda en <dir>/<baseneName sin ext>/<baseneName>.gltf
            if (string.Equals(formato, ".gltf", StringComparison.OrdinalIgnoreCase))
            {
                // For glTF only, spaces in the name are replaced, and the extension keeps the
                // lowercase form from ResolverExtensionPorRuta.
                var normalizedGltfBase = NormalizarNombreExportacion3D(baseNameWithSuffix);
                return Path.Combine(outputDir, normalizedGltfBase + ext);
            }
            // Para GLB mantenemos extensión en mayúsculas por compatibilidad con nombres esperados.
            if (string.Equals(formato, ".glb", StringComparison.OrdinalIgnoreCase))
            {
                // GLB keeps the spaces in the name and uses an uppercase extension.
                // ObtenerRutaRealGeneradaGlb later searches the normalized and case variants of
                // this name.
                return Path.Combine(outputDir, baseNameWithSuffix + ext.ToUpperInvariant());
            }

            // Every other format uses an uppercase extension, so ".step" becomes ".STEP" and ".e*"
            // on a part becomes ".EPRT".
            return Path.Combine(outputDir, baseNameWithSuffix + ext.ToUpperInvariant());
        }

        // ── HELPER glTF: carpeta contenedora real ──────────────────────────

        /// <summary>Dado el path que pasamos a SaveAs para glTF, devuelve la carpeta contenedora que SW crea.</summary>
        private string ObtenerCarpetaContenedoraGltf(string requestedDestPath)
        {
            // Example: "C:\out\Bracket_A.gltf" yields the folder "C:\out\Bracket_A". A blank path,
            // or one without a directory or file name, yields an empty string, so callers only
            // need to test one value.
            if (string.IsNullOrWhiteSpace(requestedDestPath)) return string.Empty;
            var dir      = Path.GetDirectoryName(requestedDestPath);
            var baseName = Path.GetFileNameWithoutExtension(requestedDestPath);
            if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(baseName)) return string.Empty;
            // SW crea <dir>/<baseName>/ como subcarpeta
            return Path.Combine(dir, baseName);
        }

        /// <summary>Ruta real del archivo .gltf generado (dentro de la subcarpeta que crea SW).</summary>
        private string ObtenerRutaRealGeneradaGltf(string requestedDestPath)
        {
            // Joins the subfolder with the requested file name: "C:\out\Bracket_A.gltf" becomes
            // "C:\out\Bracket_A\Bracket_A.gltf". Prevalidation checks this path when counting
            // existing glTF files.
            var carpeta = ObtenerCarpetaContenedoraGltf(requestedDestPath);
            if (string.IsNullOrWhiteSpace(carpeta)) return string.Empty;
            return Path.Combine(carpeta, Path.GetFileName(requestedDestPath));
        }

        // ── HELPER glb ─────────────────────────────────────────────────────
        /// <summary>
        /// Resuelve la ruta real del archivo .glb generado por SOLIDWORKS.
        /// SW a veces normaliza el nombre (espacios -> guiones bajos, mayúsculas).
        /// </summary>
        private string ObtenerRutaRealGeneradaGlb(string requestedDestPath)
        {
            if (string.IsNullOrWhiteSpace(requestedDestPath)) return string.Empty;
            // An exact match at the requested path wins before any variant is tried.
            if (File.Exists(requestedDestPath)) return requestedDestPath;

            var dirReq  = Path.GetDirectoryName(requestedDestPath);
            var baseReq = Path.GetFileName(requestedDestPath);
            var nameReq = Path.GetFileNameWithoutExtension(requestedDestPath);
            var extReq  = Path.GetExtension(requestedDestPath);
            var normNameReq = NormalizarNombreExportacion3D(nameReq);
            // Without a directory or a name no candidate can be built, so this returns empty, the
            // same value as "not found".
            if (string.IsNullOrWhiteSpace(dirReq) || string.IsNullOrWhiteSpace(nameReq)) return string.Empty;

            // Candidatos directos en la raiz destino (normal y normalizado)
            var rootCandidates = new[]
            {
                Path.Combine(dirReq, normNameReq + extReq),
                Path.Combine(dirReq, normNameReq + extReq.ToUpperInvariant()),
                Path.Combine(dirReq, normNameReq + extReq.ToLowerInvariant()),
                Path.Combine(dirReq, normNameReq, normNameReq + extReq),
                Path.Combine(dirReq, normNameReq, normNameReq + extReq.ToUpperInvariant()),
                Path.Combine(dirReq, normNameReq, normNameReq + extReq.ToLowerInvariant()),
                Path.Combine(dirReq, nameReq, baseReq),
                Path.Combine(dirReq, nameReq, nameReq + extReq.ToUpperInvariant()),
                Path.Combine(dirReq, nameReq, nameReq + extReq.ToLowerInvariant())
            }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // Candidates are tried in the order listed: the normalized name in the destination
            // folder, then in a same-named subfolder, then the original name in a subfolder, each
            // with the requested, upper- and lower-case extension. Distinct ignoring case drops
            // repeats. The first path that exists is returned, and an empty string if none does.
            foreach (var c in rootCandidates)
            {
                if (File.Exists(c)) return c;
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries baseName, then baseName-2, baseName-3 and so on, until no format path for the item
        /// is already reserved. seq starts at 1 and is incremented before its first use, so the
        /// first alternative is "-2". Example: with "C:\out\Bracket.STEP" reserved, "Bracket"
        /// becomes "Bracket-2". It does not reserve anything itself; the caller adds the winning
        /// paths afterwards. An empty format list returns baseName unchanged.
        /// </summary>
        private string ResolverNombreUnico(
            string baseName,
            string outputDir,
            string sourcePath,
            List<string> formatos,
            HashSet<string> reserved)
        {
            string result = baseName;
            int seq = 1;

            while (true)
            {
                bool collision = false;
                foreach (var fmt in formatos)
                {
                    var dst = ConstruirRutaDestinoFormato(outputDir, result, sourcePath, fmt);
                    // The lookup uses the set's own comparer, which the caller creates as
                    // case-insensitive.
                    if (reserved.Contains(dst))
                    {
                        collision = true;
                        break;
                    }
                }

                if (!collision) break;
                seq++;
                result = baseName + "-" + seq.ToString();
            }

            return result;
        }

        /// <summary>
        /// A lazy iterator that yields one path per format, in format order. Nothing is computed
        /// until it is enumerated, which is why the reservation step materializes it with ToList.
        /// </summary>
        private IEnumerable<string> PredecirDestinos(
            string baseName,
            string outputDir,
            string sourcePath,
            List<string> formatos)
        {
            foreach (var fmt in formatos)
                yield return ConstruirRutaDestinoFormato(outputDir, baseName, sourcePath, fmt);
        }

        /// <summary>
        /// Reads the checked rows from lvExport and writes back to them: column 4 is the editable
        /// save name, 5 the source path and 6 the output folder. Columns 0 to 3 are copied into
        /// FileName, ConfigName, PartNumber and Description. Returns null when no row is checked,
        /// when any row has an error, or when the user declines to overwrite. Rows processed before
        /// an error keep their rewritten name and any folder created for them.
        /// </summary>
        private ExportRunRequest ConstruirSolicitudExportacion(List<string> formatos)
        {
            var checkedItems = lvExport.Items.Cast<ListViewItem>().Where(i => i.Checked).ToList();
            if (checkedItems.Count == 0) return null;

            var request = new ExportRunRequest
            {
                Formats = new List<string>(formatos),
                Items = new List<ExportWorkItem>()
            };
            // One set for the whole batch, so two rows that would write the same file collide.
            // Paths are compared ignoring case.
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var errors = new List<string>();
            // These counters are fields and are reset here, so their values refer only to this
            // build.
            _renamedCount = 0;
            _overwriteCandidates = 0;
            int foldersCreated = 0;

            foreach (var item in checkedItems)
            {
                string srcPath = item.SubItems[5].Text;
                // A blank or missing source file records an error and skips the row.
                if (string.IsNullOrWhiteSpace(srcPath) || !File.Exists(srcPath))
                {
                    errors.Add(item.Text + ": no existe el archivo origen.");
                    continue;
                }

                string outputDir = ObtenerRutaSalida(item);
                if (string.IsNullOrWhiteSpace(outputDir))
                    outputDir = Path.GetDirectoryName(srcPath) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(outputDir))
                {
                    errors.Add(item.Text + ": ruta de salida invalida.");
                    continue;
                }

                // Missing folders are created during prevalidation, before any overwrite
                // confirmation. A failure is reported to telemetry, recorded as an error and the
                // row is skipped.
                if (!Directory.Exists(outputDir))
                {
                    try
                    {
                        Directory.CreateDirectory(outputDir);
                        foldersCreated++;
                    }
                    catch (Exception ex)
                    {
                        PluginTelemetry.ReportException(ex, "ExportTool", "ConstruirSolicitudExportacion");
                        errors.Add(item.Text + ": no se pudo crear carpeta de salida (" + ex.Message + ").");
                        continue;
                    }
                }

                // The temporary item sets only SourcePath, because ResolverFormatosParaItem reads
                // nothing else from it.
                var itemFormats = ResolverFormatosParaItem(new ExportWorkItem { SourcePath = srcPath }, formatos);
                // For example, a drawing when only ".step" is selected and drawing-only mode is
                // off.
                if (itemFormats.Count == 0)
                {
                    errors.Add(item.Text + ": no hay formatos de salida aplicables para este documento.");
                    continue;
                }

                var editableName = item.SubItems[4].Text;
                var sourceBaseName = Path.GetFileNameWithoutExtension(srcPath);
                // The editable name is sanitized with the source file name as its fallback.
                var requestedName = SanitizarNombreArchivo(editableName, sourceBaseName);

                // The resolved template replaces the editable name. It is sanitized again because
                // template output may contain characters that are invalid in file names.
                if (_useAdvancedRenameTemplate && !string.IsNullOrWhiteSpace(_advancedRenameTemplate))
                {
                    var templateResolved = ResolverPlantillaNombre(
                        _advancedRenameTemplate,
                        srcPath,
                        item.SubItems[1].Text,
                        item.SubItems[2].Text,
                        item.SubItems[3].Text,
                        sourceBaseName,
                        requestedName);
                    requestedName = SanitizarNombreArchivo(templateResolved, sourceBaseName);
                }

                var uniqueName = requestedName;
                // With deduplication on, a colliding name is changed to the next free "-N" suffix
                // instead of being rejected.
                if (_autoDeduplicateNames)
                {
                    uniqueName = ResolverNombreUnico(requestedName, outputDir, srcPath, itemFormats, reserved);
                }
                else
                {
                    // Deduplicación desactivada:
                    // si el nombre ya tiene colisión en algún formato, se rechaza el item.
                    bool hasCollision = PredecirDestinos(requestedName, outputDir, srcPath, itemFormats)
                        .Any(path => reserved.Contains(path));

                    if (hasCollision)
                    {
                        errors.Add(item.Text + ": nombre duplicado detectado ('" + requestedName + "'). Activa deduplicacion automatica o cambia la plantilla.");
                        continue;
                    }
                }

                // Compared ordinally against the raw column text, so a change made only by
                // sanitizing, such as trimmed spaces, also counts as a rename and is written back
                // to column 4.
                if (!string.Equals(editableName, uniqueName, StringComparison.Ordinal))
                {
                    _renamedCount++;
                    item.SubItems[4].Text = uniqueName;
                }

                // Column 6 shows the folder that was actually resolved, including the fallback to
                // the source folder.
                item.SubItems[6].Text = outputDir;

                // Paths are reserved only after the name is final, so each later row sees them as
                // taken.
                var predicted = PredecirDestinos(uniqueName, outputDir, srcPath, itemFormats).ToList();
                foreach (var dst in predicted)
                {
                    reserved.Add(dst);
                    // A glTF destination is checked at its subfolder path, where the file is
                    // written. Any exception during the check is ignored and the file is not
                    // counted.
                    try { if (File.Exists(string.Equals(Path.GetExtension(dst), ".gltf", StringComparison.OrdinalIgnoreCase) ? ObtenerRutaRealGeneradaGltf(dst) : dst)) _overwriteCandidates++; } catch { }
                    // Each path of 245 characters or more adds an error, and that error stops the
                    // whole run at the end.
                    if (dst.Length >= 245)
                    {
                        errors.Add(item.Text + ": ruta demasiado larga (" + dst + ").");
                    }
                }

                request.Items.Add(new ExportWorkItem
                {
                    FileName = item.SubItems[0].Text,
                    ConfigName = item.SubItems[1].Text,
                    PartNumber = item.SubItems[2].Text,
                    Description = item.SubItems[3].Text,
                    SaveName = uniqueName,
                    SourcePath = srcPath,
                    OutputDir = outputDir,
                    Formats = itemFormats
                });
            }

            // Any error aborts the whole run. Up to eight messages are listed and the rest are
            // summarized, so 11 errors show 8 lines plus "... 3 error(es) mas.".
            if (errors.Count > 0)
            {
                var message = new StringBuilder();
                message.AppendLine("No se puede iniciar la exportacion por errores de prevalidacion.");
                message.AppendLine();
                foreach (var err in errors.Take(8))
                    message.AppendLine(" - " + err);
                if (errors.Count > 8)
                    message.AppendLine(" - ... " + (errors.Count - 8) + " error(es) mas.");

                MessageBox.Show(this, message.ToString(),
                    "Export Tool", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // Overwriting starts confirmed only under OverwriteAlways. AskBeforeOverwrite sets it
            // after the user answers Yes. SkipExisting only shows a status, and leaves the flag
            // false.
            _overwriteConfirmedForRun = _existingFilePolicy == ExistingFilePolicy.OverwriteAlways;
            if (_overwriteCandidates > 0)
            {
                if (_existingFilePolicy == ExistingFilePolicy.SkipExisting)
                {
                    SetStatus("Prevalidacion: se detectaron " + _overwriteCandidates + " existentes y se omitiran segun politica.");
                }
                else if (_existingFilePolicy == ExistingFilePolicy.AskBeforeOverwrite)
                {
                    var overwriteDialog = MessageBox.Show(this,
                        "Se detectaron " + _overwriteCandidates + " archivo(s) existentes.\r\n\r\n" +
                        "Deseas sobrescribirlos?",
                        "Confirmar sobrescritura",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    // Any answer other than Yes returns null, and IniciarExportacion then stops
                    // without a further message.
                    if (overwriteDialog != DialogResult.Yes)
                        return null;

                    _overwriteConfirmedForRun = true;
                }
            }

            if (foldersCreated > 0)
                SetStatus("Prevalidacion OK. Se crearon " + foldersCreated + " carpeta(s) de salida.");

            UpdateQueueMetrics();
            return request;
        }

        /// <summary>
        /// Runs on the UI thread and returns at once if the worker is busy. Options are synced and
        /// the version format matrix is applied before the format lists are read, so the lists
        /// reflect the current UI. An empty general format list is accepted only when drawing-only
        /// mode is active and has formats.
        /// </summary>
        private void IniciarExportacion()
        {
            if (_worker != null && _worker.IsBusy)
                return;

            SincronizarOpcionesAvanzadasDesdeUI();
            AplicarMatrizFormatosPorVersion();
            var formatos = ObtenerFormatos();
            var formatosSoloPlanos = ObtenerFormatosSoloPlanos();
            bool puedeExportarSoloPlanos = formatosSoloPlanos.Count > 0 && EstaActivoModoSoloPlanos();
            if (formatos.Count == 0 && !puedeExportarSoloPlanos)
            {
                MessageBox.Show("Selecciona al menos un formato de salida (general o en la seccion de planos).",
                    "Export Tool", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int checked_ = lvExport.Items.Cast<ListViewItem>().Count(i => i.Checked);
            if (checked_ == 0) { MessageBox.Show("Marca al menos un elemento para exportar.", "Export Tool", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // A null request means a message was already shown or the user cancelled, so nothing
            // more is shown here.
            var request = ConstruirSolicitudExportacion(formatos);
            if (request == null || request.Items.Count == 0)
            {
                if (request != null && request.Items.Count == 0)
                    MessageBox.Show("No hay elementos validos para exportar.", "Export Tool", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Counters are reset before the worker starts, because Worker_DoWork and the status
            // messages read them during the run.
            _totalItems = request.Items.Count; _processed = 0;
            _okCount = 0; _errorCount = 0; _skipCount = 0;
            lock (_resultsLock) _lastRunReport.Clear();
            _runStartedAt = DateTime.Now;
            _runEndedAt = DateTime.MinValue;
            // The path of the document that was active before the run is kept, so ExportarItem can
            // avoid closing it unless the exporter opened it.
            _primaryDocumentPathDuringExport = ObtenerRutaDocumentoActivoPrincipal();
            SetUIExportando(true);
            // Math.Max keeps Maximum at 1 or more.
            progressBar.Maximum = Math.Max(1, _totalItems); progressBar.Value = 0;
            UpdateReportButtonState();
            _worker.RunWorkerAsync(request);
        }

        /// <summary>
        /// Runs on the worker thread. A missing or wrong argument is treated as a cancellation.
        /// Cancellation is checked before each item. An item's own format list is used when it has
        /// one, otherwise the request's list. An exception in one item is recorded as a failure
        /// under "*" and the loop moves on. After each item, progress is reported as "name  (3/10)"
        /// for the third of ten.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var request = e.Argument as ExportRunRequest;
            if (request == null)
            {
                e.Cancel = true;
                return;
            }

            foreach (var item in request.Items)
            {
                if (_worker.CancellationPending) { e.Cancel = true; break; }
                try { ExportarItem(item, item.Formats != null && item.Formats.Count > 0 ? item.Formats : request.Formats); }
                catch (Exception ex) { PluginTelemetry.ReportException(ex, "ExportTool", "Worker_DoWork"); RegistrarResultado(item, "*", string.Empty, ExportSaveOutcome.Fail("Error inesperado en item: " + ex.Message, 0, 0)); }
                _processed++;
                _worker.ReportProgress(_processed, item.FileName + "  (" + _processed + "/" + _totalItems + ")");
            }
        }

        /// <summary>
        /// Opens or activates the document, switches to the configuration, rebuilds and zooms to
        /// fit, with failures in those steps ignored, and then saves each format. The finally block
        /// closes the document when _closeEachDocumentAfterExport is set and either the exporter
        /// opened it or it is not the primary document. A document that was already open but not
        /// the primary one is therefore closed as well.
        /// </summary>
        private void ExportarItem(ExportWorkItem item, List<string> formatos)
        {
            string srcPath = item.SourcePath, saveName = item.SaveName, configName = item.ConfigName, outputDir = item.OutputDir;
            bool openedByExporter = false;
            if (formatos == null || formatos.Count == 0)
            {
                RegistrarResultado(item, "*", string.Empty, ExportSaveOutcome.Skip("Sin formatos aplicables para este item."));
                return;
            }
            // The folder is checked again because it may have been removed since prevalidation. If
            // it cannot be created, a failure is recorded for every format.
            if (!Directory.Exists(outputDir)) { try { Directory.CreateDirectory(outputDir); } catch { foreach (var fmt in formatos) RegistrarResultado(item, fmt, string.Empty, ExportSaveOutcome.Fail("No se pudo crear la carpeta de salida.", 0, 0)); return; } }

            ModelDoc2 model = null;
            string modelTitle = string.Empty;
            try
            {
                model = AbrirModeloParaExportar(srcPath, out openedByExporter);
                // If the document cannot be opened, one failure is recorded per format so the
                // report covers each of them.
                if (model == null) { foreach (var fmt in formatos) RegistrarResultado(item, fmt, string.Empty, ExportSaveOutcome.Fail("No se pudo abrir/activar el documento origen.", 0, 0)); return; }
                modelTitle = model.GetTitle();

                // Activar configuración y forzar rebuild para que el export tenga geometría actualizada
                if (!string.IsNullOrEmpty(configName))
                {
                    try { model.ShowConfiguration2(configName); } catch { }
                }
                try { model.EditRebuild3(); } catch { }
                try { model.ViewZoomtofit2(); } catch { }

                var ext = model.Extension;
                foreach (var formato in formatos)
                {
                    // Cancellation is also checked between formats. Formats left over are not
                    // recorded.
                    if (_worker.CancellationPending) break;
                    // PDF de dibujos puede multiplicar una sola "tarea" en varios archivos (uno por hoja)
                    bool isDrawingPdf = string.Equals(formato, ".pdf", StringComparison.OrdinalIgnoreCase)
                        && model.GetType() == (int)swDocumentTypes_e.swDocDRAWING;
                    // In one-PDF-per-sheet mode, each sheet gets its own file
                    // "<saveName>--<sheet>.PDF", such as "Bracket--Sheet1.PDF", and its own result
                    // labelled ".pdf[Sheet1]".
                    if (isDrawingPdf && _pdfSheetMode == PdfDrawingSheetMode.OnePdfPerSheet)
                    {
                        var drawingSheetsForItem = ObtenerHojasObjetivoParaPdf(model, item.ConfigName, includeAllWhenEmpty: true);
                        if (drawingSheetsForItem.Count == 0)
                        {
                            RegistrarResultado(item, formato, string.Empty, ExportSaveOutcome.Fail("No se encontraron hojas para exportar PDF.", 0, 0));
                            continue;
                        }

                        foreach (var sheetName in drawingSheetsForItem)
                        {
                            if (_worker.CancellationPending) break;
                            var safeSheetName = SanitizarNombreArchivo(sheetName, "Sheet");
                            var destPathSheet = Path.Combine(outputDir, saveName + "--" + safeSheetName + ".PDF");
                            // Invoke runs SetStatus on the UI thread and blocks the worker until
                            // it is done. The count shows _processed + 1 because the current item
                            // is not counted yet.
                            this.Invoke(new Action(() => SetStatus("-> " + Path.GetFileName(destPathSheet) + "  (" + (_processed + 1) + "/" + _totalItems + ")")));
                            var outcomeSheet = GuardarPdfDibujoConReintentos(model, destPathSheet, new List<string> { sheetName });
                            RegistrarResultado(item, formato + "[" + sheetName + "]", destPathSheet, outcomeSheet);
                        }
                        continue;
                    }

                    var destPath = ConstruirRutaDestinoFormato(outputDir, saveName, srcPath, formato);
                    this.Invoke(new Action(() => SetStatus("-> " + Path.GetFileName(destPath) + "  (" + (_processed + 1) + "/" + _totalItems + ")")));
                    ExportSaveOutcome saveResult;
                    if (isDrawingPdf && _pdfSheetMode == PdfDrawingSheetMode.AllSheetsSinglePdf)
                    {
                        // In this mode every target sheet goes into one PDF at the ordinary
                        // destination path.
                        var sheetsAll = ObtenerHojasObjetivoParaPdf(model, item.ConfigName, includeAllWhenEmpty: true);
                        saveResult = GuardarPdfDibujoConReintentos(model, destPath, sheetsAll);
                    }
                    else
                    {
                        // En drawings con PDF "current or listed", activamos la hoja
                        // indicada en la tabla para evitar exportes desde hoja previa.
                        if (isDrawingPdf && _pdfSheetMode == PdfDrawingSheetMode.CurrentOrListed && !string.IsNullOrWhiteSpace(item.ConfigName))
                        {
                            // The item's ConfigName value is used as the sheet name. The result is
                            // ignored, so a failed activation exports from whichever sheet is
                            // current.
                            ActivarHojaDibujo(model, item.ConfigName);
                        }

                        saveResult = GuardarArchivoConReintentos(ext, model, destPath, formato);
                    }
                    RegistrarResultado(item, formato, destPath, saveResult);
                }
            }
            finally
            {
                // The primary document is matched by path, ignoring case.
                bool isPrimaryOpenedDoc = !string.IsNullOrWhiteSpace(_primaryDocumentPathDuringExport)
                    && string.Equals(srcPath, _primaryDocumentPathDuringExport, StringComparison.OrdinalIgnoreCase);
                if (_closeEachDocumentAfterExport && (openedByExporter || !isPrimaryOpenedDoc))
                    CerrarDocumentoPorRuta(srcPath, modelTitle);
            }
        }

        /// <summary>
        /// Makes up to two attempts, 180 ms apart. A success or a skip returns at once. Attempts
        /// records which attempt produced the returned outcome.
        /// </summary>
        private ExportSaveOutcome GuardarPdfDibujoConReintentos(
            ModelDoc2 drawingModel,
            string destPath,
            List<string> sheetNames)
        {
            ExportSaveOutcome last = null;
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                last = GuardarPdfDibujoConHojas(drawingModel, destPath, sheetNames);
                last.Attempts = attempt;
                if (last.Success || last.Skipped)
                    return last;

                if (attempt < 2)
                    System.Threading.Thread.Sleep(180);
            }

            return last ?? ExportSaveOutcome.Fail("Error desconocido exportando PDF de dibujo.", 0, 0);
        }

        /// <summary>
        /// A non-null outcome from ValidarDestinoSegunPolitica is returned as it is, and no PDF is
        /// written. The validation runs again on each retry.
        /// </summary>
        private ExportSaveOutcome GuardarPdfDibujoConHojas(ModelDoc2 drawingModel, string destPath, List<string> sheetNames)
        {
            var preValidation = ValidarDestinoSegunPolitica(destPath);
            if (preValidation != null) return preValidation;

            return ExportarPdfDesdeDibujo(drawingModel, destPath, sheetNames);
        }

        /// <summary>
        /// Rules are checked in order. A requested sheet that matches one in the drawing, ignoring
        /// case, returns that sheet with the drawing's spelling. Otherwise CurrentOrListed returns
        /// the first sheet, then includeAllWhenEmpty returns all sheets, else the first. Example
        /// with sheets {"Sheet1","Sheet2"}: a request of "sheet2" gives ["Sheet2"], and "X" in
        /// AllSheetsSinglePdf gives both sheets.
        /// </summary>
        private List<string> ObtenerHojasObjetivoParaPdf(ModelDoc2 drawingModel, string sheetFromItem, bool includeAllWhenEmpty)
        {
            var allSheets = ObtenerNombresHojaDibujo(drawingModel);
            if (allSheets.Count == 0)
                return new List<string>();

            var requested = (sheetFromItem ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(requested))
            {
                var matched = allSheets.FirstOrDefault(s => string.Equals(s, requested, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(matched))
                    return new List<string> { matched };
            }

            if (_pdfSheetMode == PdfDrawingSheetMode.CurrentOrListed)
            {
                // Usar la primera hoja de la lista
                return new List<string> { allSheets[0] };
            }

            if (includeAllWhenEmpty)
                return allSheets;

            return new List<string> { allSheets[0] };
        }

        /// <summary>
        /// Returns an empty list for a model that is not a drawing. GetSheetNames may come back as
        /// an object[] or a string[], and both are accepted. Blank names are dropped. On an
        /// exception, the names collected so far are returned.
        /// </summary>
        private List<string> ObtenerNombresHojaDibujo(ModelDoc2 drawingModel)
        {
            var result = new List<string>();
            var dw = drawingModel as DrawingDoc;
            if (dw == null) return result;

            try
            {
                var sheets = dw.GetSheetNames();
                var arr = sheets as object[];
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        var s = Convert.ToString(item);
                        if (!string.IsNullOrWhiteSpace(s))
                            result.Add(s);
                    }

                    return result;
                }

                var strArr = sheets as string[];
                if (strArr != null)
                {
                    foreach (var s in strArr)
                    {
                        if (!string.IsNullOrWhiteSpace(s))
                            result.Add(s);
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Returns false for a null model, a blank name, a model that is not a drawing, or an
        /// exception. Otherwise it returns the result of ActivateSheet.
        /// </summary>
        private bool ActivarHojaDibujo(ModelDoc2 drawingModel, string sheetName)
        {
            if (drawingModel == null || string.IsNullOrWhiteSpace(sheetName)) return false;
            var dw = drawingModel as DrawingDoc;
            if (dw == null) return false;

            try
            {
                return dw.ActivateSheet(sheetName);
            }
            catch { return false; }
        }

        // ── PERFIL DE DOCUMENTO SOLIDWORKS ────────────────────────────────────

        private ModelDoc2 AbrirModeloParaExportar(string srcPath, out bool openedByExporter)
        {
            // An already open document is reused and is not marked as opened by the exporter.
            // Otherwise a silent OpenDoc6 is tried, then activation by path. Both of those mark
            // the document as opened by the exporter, so the close step can close it. An unknown
            // extension returns null before any attempt to open.
            openedByExporter = false;
            if (SwApp == null || string.IsNullOrWhiteSpace(srcPath)) return null;

            var existing = ObtenerModeloAbierto(srcPath);
            if (existing != null)
            {
                openedByExporter = false;
                return ActivarModeloParaExportar(srcPath, existing);
            }

            int type = ObtenerTipoDocumentoDesdeRuta(srcPath);
            if (type == (int)swDocumentTypes_e.swDocNONE) return null;

            // Error and warning codes that OpenDoc6 fills in. They are not inspected here.
            int opened32 = 0, msg = 0;
            try
            {
                var opened = SwApp.OpenDoc6(srcPath, type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref opened32, ref msg);
                if (opened != null) { openedByExporter = true; return ActivarModeloParaExportar(srcPath, opened); }
            }
            catch {}

            try
            {
                int msgActivate = 0;
                var active = SwApp.IActivateDoc3(srcPath, true, ref msgActivate);
                if (active != null) { openedByExporter = true; return active; }
            }
            catch {}

            return null;
        }

        /// <summary>
        /// Maps the extension to a document type, ignoring case. A null path or an unknown
        /// extension gives swDocNONE.
        /// </summary>
        private int ObtenerTipoDocumentoDesdeRuta(string path)
        {
            string ext = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
            if (ext == ".sldprt") return (int)swDocumentTypes_e.swDocPART;
            if (ext == ".sldasm") return (int)swDocumentTypes_e.swDocASSEMBLY;
            if (ext == ".slddrw") return (int)swDocumentTypes_e.swDocDRAWING;
            return (int)swDocumentTypes_e.swDocNONE;
        }

        /// <summary>
        /// Prefers the document returned by IActivateDoc3. On null or an exception it returns the
        /// model it was given, so a non-null model in always gives a non-null model out.
        /// </summary>
        private ModelDoc2 ActivarModeloParaExportar(string srcPath, ModelDoc2 model)
        {
            if (SwApp == null || string.IsNullOrWhiteSpace(srcPath)) return model;
            try
            {
                int msg = 0;
                var activated = SwApp.IActivateDoc3(srcPath, true, ref msg);
                if (activated != null) return activated;
            }
            catch { }
            return model;
        }

        /// <summary>
        /// Returns an empty string when no document is active, when the active document has no
        /// saved path, or when the call throws.
        /// </summary>
        private string ObtenerRutaDocumentoActivoPrincipal()
        {
            if (SwApp == null) return string.Empty;
            try
            {
                var activeDoc = SwApp.ActiveDoc as ModelDoc2;
                var path = activeDoc != null ? activeDoc.GetPathName() : null;
                return string.IsNullOrWhiteSpace(path) ? string.Empty : path;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries to close the document by path, then by title, then by scanning the open documents
        /// for the same path. Each CloseDoc call has its own try, so one failure does not stop the
        /// later attempts.
        /// </summary>
        private void CerrarDocumentoPorRuta(string srcPath, string modelTitle)
        {
            if (SwApp == null) return;

            if (!string.IsNullOrWhiteSpace(srcPath))
            {
                try { SwApp.CloseDoc(srcPath); }
                catch { }
            }

            if (!string.IsNullOrWhiteSpace(modelTitle))
            {
                try { SwApp.CloseDoc(modelTitle); }
                catch { }
            }

            // Fallback extra: cerrar por coincidencia de ruta entre documentos abiertos.
            // Esto cubre casos donde el nombre visible del documento no coincide con el path que pasamos.
            try
            {
                // If the document list is not an object[], the scan ends here.
                var docs = SwApp.GetDocuments() as object[];
                if (docs == null) return;

                foreach (var d in docs)
                {
                    var model = d as ModelDoc2;
                    if (model == null)
                    {
                        continue;
                    }

                    var docPath = model.GetPathName();
                    if (string.IsNullOrWhiteSpace(docPath))
                    {
                        continue;
                    }

                    // A match ignoring case is closed both by its path and by its title, because
                    // either one may be the name CloseDoc accepts.
                    if (string.Equals(docPath, srcPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try { SwApp.CloseDoc(docPath); }
                        catch { }

                        try { SwApp.CloseDoc(model.GetTitle()); }
                        catch { }
                    }
                }
            }
            catch { }
        }

    }
}
