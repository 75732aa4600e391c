/*
 * Exports SolidWorks documents to files chosen by a format token, and records how each export
 * ended. GuardarArchivoConReintentos calls GuardarArchivo up to twice. GuardarArchivo first
 * applies the existing-file policy, then sends PDF, 3D PDF and BMP to their own routines and every
 * other format to SaveAs, checking afterwards that the expected file is really on disk. PDF from a
 * drawing exports sheets directly. 3D PDF tries MBD publishing, then waits for the file, then
 * falls back to a 3D SaveAs whose output is scanned for 3D markers. The export routines share the
 * form's policy fields, the once-per-run overwrite confirmation (guarded by a lock and shown on
 * the UI thread), and the report list and counters filled by RegistrarResultado.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    public partial class FormExportTool : Form
    {
        /// <summary>
        /// Preference id passed to GetUserPreferenceStringValue in ObtenerTema3DPdfPredeterminado;
        /// the returned text is split into a list of folders to search for a 3D PDF theme.
        /// </summary>
        private const int PreferenciaUbicacionTemas3DPdf = 72;

        /// <summary>
        /// Prefers a drawing with the same name next to the source file, for example Bracket.sldprt
        /// leads to Bracket.slddrw, and falls back to a temporary isometric drawing; requested3D
        /// only chooses the message text, since both paths export through ExportarPdfDesdeDibujo
        /// with ExportAs3D false.
        /// </summary>
        private ExportSaveOutcome ExportarPdfDesdeDibujoAsociadoOTemporal(ModelDoc2 sourceModel, string destPath, bool requested3D)
        {
            // An unsaved or null model gives an empty path, which skips straight to the
            // temporary-drawing fallback.
            var sourcePath = sourceModel != null ? (sourceModel.GetPathName() ?? string.Empty) : string.Empty;
            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                string drawingPath = Path.ChangeExtension(sourcePath, ".slddrw");
                if (File.Exists(drawingPath))
                {
                    bool openedExternally = false;
                    // Reuses the drawing if it is already open, so it is not opened a second time.
                    ModelDoc2 dw = ObtenerModeloAbierto(drawingPath);
                    if (dw == null)
                    {
                        int err = 0, warn = 0;
                        dw = SwApp.OpenDoc6(drawingPath, (int)swDocumentTypes_e.swDocDRAWING, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref err, ref warn);
                        // Marks the drawing as opened here, so that only a drawing this method
                        // opened gets closed afterwards and one the user had open stays open.
                        openedExternally = dw != null;
                    }
                    if (dw != null)
                    {
                        dw = ActivarModeloParaExportar(drawingPath, dw);
                        var linkedOut = ExportarPdfDesdeDibujo(dw, destPath);
                        if (openedExternally)
                        {
                            // Closes before the result is checked, so the drawing opened here is
                            // released on both success and failure; any error while closing is
                            // ignored.
                            try { SwApp.CloseDoc(dw.GetTitle()); } catch { }
                        }
                        if (linkedOut.Success)
                        {
                            linkedOut.Message = requested3D
                                ? "3D PDF exportado con representacion PDF del modelo asociado."
                                : "Exportado PDF desde plano asociado.";
                            return linkedOut;
                        }
                    }
                }
            }

            // Reached when there is no saved source, no matching drawing, the drawing could not be
            // opened, or its export failed.
            var fallback = ExportarPdfDesdeDibujoTemporal(sourceModel, destPath);
            if (fallback.Success)
            {
                fallback.Message = requested3D
                    ? "3D PDF no disponible por API para este caso; se exporto PDF del modelo (vista isometrica)."
                    : "Exportado PDF desde vista isometrica del modelo.";
            }
            return fallback;
        }

        /// <summary>
        /// Builds a throwaway drawing from the default template with one model view, exports it as
        /// PDF, and always closes it in finally; the source must be saved, because the view is
        /// created from its file path.
        /// </summary>
        private ExportSaveOutcome ExportarPdfDesdeDibujoTemporal(ModelDoc2 sourceModel, string destPath)
        {
            if (sourceModel == null) return ExportSaveOutcome.Fail("No hay modelo para crear el plano temporal.", 0, 0);
            var sourcePath = sourceModel.GetPathName();
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                return ExportSaveOutcome.Fail("El documento origen debe estar guardado para generar PDF.", 0, 0);

            string templatePath = string.Empty;
            // A missing or failing preference leaves the path empty, which the next check turns
            // into a failure.
            try { templatePath = SwApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing); } catch { }
            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
                return ExportSaveOutcome.Fail("No se encontro plantilla de dibujo por defecto de SolidWorks.", 0, 0);

            ModelDoc2 drawModel = null;
            string drawTitle = string.Empty;
            try
            {
                // The drawing uses A2 paper from the default drawing template.
                drawModel = SwApp.NewDocument(templatePath, (int)swDwgPaperSizes_e.swDwgPaperA2size, 0.0, 0.0) as ModelDoc2;
                if (drawModel == null) return ExportSaveOutcome.Fail("No se pudo crear el dibujo temporal para PDF.", 0, 0);
                drawTitle = drawModel.GetTitle();
                int actErr = 0;
                // Activates the new drawing by title before views are added; activation errors are
                // ignored.
                try { SwApp.ActivateDoc2(drawTitle, false, ref actErr); } catch { }

                var drw = drawModel as DrawingDoc;
                if (drw == null) return ExportSaveOutcome.Fail("No se pudo inicializar DrawingDoc temporal.", 0, 0);
                // Places the view at x 0.22, y 0.16 on the sheet (SolidWorks API lengths are in
                // meters), and retries with the front view when the isometric view cannot be
                // created.
                object viewObj = drw.CreateDrawViewFromModelView3(sourcePath, "*Isometric", 0.22, 0.16, 0.0);
                if (viewObj == null)
                    viewObj = drw.CreateDrawViewFromModelView3(sourcePath, "*Front", 0.22, 0.16, 0.0);
                if (viewObj == null)
                    return ExportSaveOutcome.Fail("No se pudo crear una vista en el dibujo temporal.", 0, 0);

                // Rebuilds so the new view is up to date before export; a rebuild failure does not
                // stop the export.
                try { drawModel.EditRebuild3(); } catch { }
                return ExportarPdfDesdeDibujo(drawModel, destPath);
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "ExportTool", "ExportarPdfDesdeDibujoTemporal");
                return ExportSaveOutcome.Fail("Fallo creando PDF temporal: " + ex.Message, 0, 0);
            }
            finally
            {
                // drawTitle is set only after the drawing exists, so this closes the temporary
                // drawing on success, failure and exception alike; nothing here saves it as a
                // drawing file.
                if (!string.IsNullOrWhiteSpace(drawTitle))
                {
                    try { SwApp.CloseDoc(drawTitle); } catch { }
                }
            }
        }

        /// <summary>
        /// Exports a drawing to a 2D PDF; with sheetNames it exports each listed sheet that can be
        /// activated, and otherwise only the active sheet.
        /// </summary>
        private ExportSaveOutcome ExportarPdfDesdeDibujo(ModelDoc2 drawingModel, string destPath, List<string> sheetNames = null)
        {
            if (drawingModel == null || drawingModel.GetType() != (int)swDocumentTypes_e.swDocDRAWING)
                return ExportSaveOutcome.Fail("No hay dibujo activo para exportar PDF.", 0, 0);

            int saveErr = 0, saveWarn = 0;
            // Passes 1 as the options argument only when the target already exists; the gltf
            // branch in GuardarArchivo treats this value as what avoids the native overwrite
            // dialog.
            int silent = File.Exists(destPath) ? 1 : 0;
            var data = SwApp.GetExportFileData((int)swExportDataFileType_e.swExportPdfData) as ExportPdfData;
            if (data == null) return ExportSaveOutcome.Fail("No se pudo inicializar ExportPdfData para dibujo.", 0, 0);
            // Forces 2D output for drawing export.
            data.ExportAs3D = false;

            var drawingDoc = drawingModel as DrawingDoc;
            if (drawingDoc != null)
            {
                var sheetWrappers = new List<DispatchWrapper>();
                if (sheetNames != null && sheetNames.Count > 0)
                {
                    foreach (string sheetName in sheetNames)
                    {
                        if (string.IsNullOrWhiteSpace(sheetName)) continue;
                        try
                        {
                            // Activating each sheet changes the drawing's active sheet, so the
                            // last listed sheet found stays active; names that fail or throw are
                            // skipped.
                            bool activated = drawingDoc.ActivateSheet(sheetName);
                            if (!activated) continue;
                            var sheet = drawingDoc.GetCurrentSheet() as Sheet;
                            // Sheets are wrapped in DispatchWrapper so that SetSheets receives
                            // them as COM dispatch objects in the array.
                            if (sheet != null) sheetWrappers.Add(new DispatchWrapper(sheet));
                        }
                        catch { }
                    }
                }

                // Covers a null list, an empty list, or names that all failed: the active sheet
                // alone is exported.
                if (sheetWrappers.Count == 0)
                {
                    var current = drawingDoc.GetCurrentSheet() as Sheet;
                    if (current != null) sheetWrappers.Add(new DispatchWrapper(current));
                }

                if (sheetWrappers.Count > 0)
                {
                    data.SetSheets((int)swExportDataSheetsToExport_e.swExportData_ExportSpecifiedSheets, sheetWrappers.ToArray());
                }
            }

            bool ok = drawingModel.Extension.SaveAs(destPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, silent, data, ref saveErr, ref saveWarn);
            // Success needs both a true return and a zero error code; warnings travel with either
            // outcome.
            return (ok && saveErr == 0)
                ? ExportSaveOutcome.Ok(saveWarn)
                : ExportSaveOutcome.Fail(BuildSaveErrorMessage(ok, saveErr, saveWarn), saveErr, saveWarn);
        }

        /// <summary>
        /// Saves a part or assembly straight to PDF with SaveAs; drawings are routed elsewhere by
        /// GuardarArchivo.
        /// </summary>
        private ExportSaveOutcome ExportarPdfDirectoDesdeModelo(ModelDoc2 model, string destPath)
        {
            if (model == null) return ExportSaveOutcome.Fail("No hay modelo activo para exportar PDF.", 0, 0);
            int docType = model.GetType();
            if (docType != (int)swDocumentTypes_e.swDocPART && docType != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                return ExportSaveOutcome.Fail("El PDF directo solo es compatible con piezas y ensamblajes.", 0, 0);
            }

            var sourcePath = model.GetPathName();
            // Unsaved models have no path and are exported as they are, without calling
            // ActivarModeloParaExportar.
            if (!string.IsNullOrWhiteSpace(sourcePath)) model = ActivarModeloParaExportar(sourcePath, model);
            ModelDocExtension ext = model.Extension;
            if (ext == null) return ExportSaveOutcome.Fail("No se pudo acceder a ModelDocExtension para exportar PDF.", 0, 0);

            // Clearing the selection and rebuilding are each wrapped separately, so a failure in
            // either does not block the save.
            try { model.ClearSelection2(true); } catch { }
            try { model.EditRebuild3(); } catch { }
            int saveErr = 0, saveWarn = 0;
            // Always uses options 1 and no export data, unlike the drawing path.
            bool ok = ext.SaveAs(destPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, 1, null, ref saveErr, ref saveWarn);
            // Also requires the file on disk, so a reported success that wrote nothing becomes a
            // failure.
            if (ok && saveErr == 0 && File.Exists(destPath))
                return ExportSaveOutcome.Ok(saveWarn);
            return ExportSaveOutcome.Fail(BuildSaveErrorMessage(ok, saveErr, saveWarn), saveErr, saveWarn);
        }

        /// <summary>
        /// Saves the current view of a part or assembly as BMP with SaveBMP, after the same
        /// activate, deselect and rebuild steps as the direct PDF export.
        /// </summary>
        private ExportSaveOutcome ExportarBmpDirectoDesdeModelo(ModelDoc2 model, string destPath)
        {
            if (model == null) return ExportSaveOutcome.Fail("No hay modelo activo para exportar BMP.", 0, 0);

            int docType = model.GetType();
            if (docType != (int)swDocumentTypes_e.swDocPART && docType != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                return ExportSaveOutcome.Fail("El BMP directo solo es compatible con piezas y ensamblajes.", 0, 0);
            }

            var sourcePath = model.GetPathName();
            if (!string.IsNullOrWhiteSpace(sourcePath)) model = ActivarModeloParaExportar(sourcePath, model);

            try { model.ClearSelection2(true); } catch { }
            try { model.EditRebuild3(); } catch { }

            // SaveBMP returns no error or warning codes, so both outcomes carry zeros.
            bool ok = model.SaveBMP(destPath, 0, 0);
            if (ok && File.Exists(destPath))
                return ExportSaveOutcome.Ok(0);

            return ExportSaveOutcome.Fail("No se pudo exportar BMP desde la vista actual del modelo.", 0, 0);
        }

        /// <summary>
        /// Polls every 120 ms until the file exists with a non-zero size and a write time other
        /// than previousWriteUtc, which is about 21 checks for the default 2500 ms; an empty file,
        /// or one left from before, still counts as not ready.
        /// </summary>
        private bool EsperarArchivoGenerado(string path, DateTime previousWriteUtc, int timeoutMs = 2500)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Exists && fi.Length > 0 && fi.LastWriteTimeUtc != previousWriteUtc) return true;
                }
                catch { }

                System.Threading.Thread.Sleep(120);
            }

            return false;
        }

        /// <summary>
        /// Publishes a 3D PDF with the MBD API using a theme found on disk; a non-success code is
        /// followed by a wait for the file, and then by the legacy 3D SaveAs.
        /// </summary>
        private ExportSaveOutcome Exportar3DPdfDesdeMbd(ModelDoc2 model, string destPath)
        {
            if (model == null) return ExportSaveOutcome.Fail("No hay modelo activo para exportar 3D PDF.", 0, 0);

            int docType = model.GetType();
            if (docType != (int)swDocumentTypes_e.swDocPART && docType != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                return ExportSaveOutcome.Fail("3D PDF solo es compatible con piezas y ensamblajes.", 0, 0);
            }

            ModelDocExtension ext = model.Extension;
            if (ext == null) return ExportSaveOutcome.Fail("No se pudo acceder a ModelDocExtension para 3D PDF.", 0, 0);

            var mbdData = ext.GetMBD3DPdfData() as IMBD3DPdfData;
            if (mbdData == null) return ExportSaveOutcome.Fail("No se pudo inicializar IMBD3DPdfData.", 0, 0);

            string themeName = ObtenerTema3DPdfPredeterminado();
            // Publishing is not attempted without a theme.xml that exists on disk.
            if (string.IsNullOrWhiteSpace(themeName) || !File.Exists(themeName))
            {
                return ExportSaveOutcome.Fail("No se encontro un tema valido de 3D PDF en la instalacion de SolidWorks.", 0, 0);
            }

            mbdData.FilePath = destPath;
            mbdData.ThemeName = themeName;
            mbdData.ViewPdfAfterSaving = false;
            try
            {
                // Requests isometric, front and right standard views; an error here is ignored and
                // publishing continues.
                mbdData.SetStandardViews(new object[]
                {
                    (int)swStandardViews_e.swIsometricView,
                    (int)swStandardViews_e.swFrontView,
                    (int)swStandardViews_e.swRightView
                });
            }
            catch { }

            // Captures the old write time before publishing, so EsperarArchivoGenerado can tell a
            // fresh file from one left over; with no file it uses DateTime.MinValue.
            DateTime previousWriteUtc = File.Exists(destPath) ? File.GetLastWriteTimeUtc(destPath) : DateTime.MinValue;
            int result = ext.PublishTo3DPDF(mbdData);
            if (result == (int)swPublishTo3DPDFError_e.swPublishTo3DPDFError_NoError)
                return ExportSaveOutcome.Ok(0);

            // Algunos equipos devuelven codigo no exitoso aunque el PDF termina escrito.
            // Validamos materializacion real del archivo antes de considerar fallo.
            if (EsperarArchivoGenerado(destPath, previousWriteUtc, 2500))
                return ExportSaveOutcome.Ok(0);

            // Fallback de compatibilidad: si MBD no publica, intentamos 3D PDF via SaveAs 3D.
            var fallback = Exportar3DPdfLegacy(ext, destPath);
            if (fallback.Success)
            {
                fallback.Message = result == (int)swPublishTo3DPDFError_e.swPublishTo3DPDFError_NoError
                    ? "3D PDF exportado por compatibilidad SaveAs 3D."
                    : "3D PDF exportado por compatibilidad SaveAs 3D. Motivo fallback: " + DescribirErrorPublicacion3DPdf(result);
                return fallback;
            }

            string rawError = result == (int)swPublishTo3DPDFError_e.swPublishTo3DPDFError_NoError
                ? "La publicacion MBD no produjo un 3D PDF valido."
                : DescribirErrorPublicacion3DPdf(result);
            // The publish code becomes the outcome's error code, and the message joins the publish
            // reason with the legacy failure message.
            return ExportSaveOutcome.Fail(rawError + " | Fallback SaveAs 3D: " + fallback.Message, result, 0);
        }

        /// <summary>
        /// Exports a 3D PDF through SaveAs with ExportAs3D true, and accepts it only if the file
        /// exists and contains 3D markers.
        /// </summary>
        private ExportSaveOutcome Exportar3DPdfLegacy(ModelDocExtension ext, string destPath)
        {
            if (ext == null) return ExportSaveOutcome.Fail("No se pudo acceder a ModelDocExtension para 3D PDF.", 0, 0);

            int saveErr = 0, saveWarn = 0;
            var data = SwApp.GetExportFileData((int)swExportDataFileType_e.swExportPdfData) as ExportPdfData;
            if (data == null) return ExportSaveOutcome.Fail("No se pudo inicializar ExportPdfData para 3D PDF.", 0, 0);
            data.ExportAs3D = true;

            // Options 0 here, so unlike the other SaveAs calls this one is not given 1 when the
            // file already exists.
            bool ok = ext.SaveAs(destPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, 0, data, ref saveErr, ref saveWarn);
            if (!ok || saveErr != 0)
                return ExportSaveOutcome.Fail(BuildSaveErrorMessage(ok, saveErr, saveWarn), saveErr, saveWarn);

            if (!File.Exists(destPath))
                return ExportSaveOutcome.Fail("SaveAs 3D indico exito, pero no se creo el archivo destino.", 0, 0);

            // A PDF can be written without any 3D content, so the file is scanned before success
            // is reported.
            if (!PdfContieneDatos3D(destPath))
                return ExportSaveOutcome.Fail("SaveAs 3D genero un PDF sin datos 3D.", 0, 0);

            return ExportSaveOutcome.Ok(saveWarn);
        }

        /// <summary>
        /// Reads the whole file and searches it as ASCII text for PDF 3D markers; bytes above 127
        /// turn into '?', which leaves the ASCII markers intact, and any read error yields false.
        /// </summary>
        private bool PdfContieneDatos3D(string pdfPath)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(pdfPath);
                string raw = Encoding.ASCII.GetString(bytes);
                // "/3D" also matches longer keys that start with it, such as a 3D annotation
                // subtype or a 3D view entry.
                return raw.Contains("/3D") ||
                       raw.Contains("/Subtype /PRC") ||
                       raw.Contains("/Subtype/PRC") ||
                       raw.Contains("/Subtype /U3D") ||
                       raw.Contains("/Subtype/U3D");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the full path of the first theme.xml found, searching the preference folders
        /// first and then two fixed install folders; it returns an empty string when none is found.
        /// </summary>
        private string ObtenerTema3DPdfPredeterminado()
        {
            var roots = new List<string>();

            string rawPaths;
            try
            {
                rawPaths = SwApp.GetUserPreferenceStringValue(PreferenciaUbicacionTemas3DPdf);
                if (!string.IsNullOrWhiteSpace(rawPaths))
                {
                    // Splits on ';' or '|', trims each entry and drops empty ones; a preference
                    // error simply leaves the list empty.
                    roots.AddRange(rawPaths.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Trim()));
                }
            }
            catch { }

            roots.Add(@"C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\data\themes");
            roots.Add(@"C:\Program Files\Dassault Systemes\SOLIDWORKS\data\themes");

            // Distinct, ignoring case, so a preference entry equal to a fixed folder is searched
            // once; the first folder that yields a theme wins.
            foreach (string root in roots.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string found = BuscarTema3DPdfEnCarpeta(root);
                if (!string.IsNullOrWhiteSpace(found)) return found;
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries the named theme folders in the order listed, as rootFolder\name\theme.xml, and
        /// then falls back to any theme.xml found under the root at any depth.
        /// </summary>
        private string BuscarTema3DPdfEnCarpeta(string rootFolder)
        {
            if (string.IsNullOrWhiteSpace(rootFolder) || !Directory.Exists(rootFolder)) return string.Empty;

            string[] preferred =
            {
                "template_coverpage_multipleviewports_stylized",
                "template_bom_specifications_stylized",
                "template_bom_specifications",
                "template_bom_independentviewports",
                "template_approvals_notes",
                "template_approvals",
                "template_viewportscomparison_stylized"
            };

            foreach (string folder in preferred)
            {
                string pref = System.IO.Path.Combine(rootFolder, folder, "theme.xml");
                if (File.Exists(pref)) return pref;
            }

            try
            {
                // Directory.GetFiles does not guarantee an order, so the fallback may return any
                // matching theme; access errors during the recursive search return empty.
                return Directory.GetFiles(rootFolder, "theme.xml", SearchOption.AllDirectories).FirstOrDefault() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns a PublishTo3DPDF code into a user message; codes outside the listed cases are
        /// reported with their number.
        /// </summary>
        private string DescribirErrorPublicacion3DPdf(int publishResult)
        {
            switch ((swPublishTo3DPDFError_e)publishResult)
            {
                case swPublishTo3DPDFError_e.swPublishTo3DPDFError_NoError:
                    return "3D PDF publicado correctamente.";
                case swPublishTo3DPDFError_e.swPublishTo3DPDFError_InvalidFilePath:
                    return "La ruta destino del 3D PDF no es valida.";
                case swPublishTo3DPDFError_e.swPublishTo3DPDFError_ThemeNotInitialized:
                    return "El tema de 3D PDF no es valido o no se pudo cargar.";
                case swPublishTo3DPDFError_e.swPublishTo3DPDFError_LicenseUnavailable:
                    return "No hay licencia disponible de SOLIDWORKS MBD para publicar 3D PDF.";
                case swPublishTo3DPDFError_e.swPublishTo3DPDFError_NoPublishableDataFound:
                    return "No hay contenido publicable para el 3D PDF con el tema seleccionado.";
                default:
                    return "Fallo publicando 3D PDF. Codigo: " + publishResult;
            }
        }

        /// <summary>
        /// Finds an open document whose full path matches srcPath, ignoring case; unsaved documents
        /// have no path and cannot match, and any COM error returns null.
        /// </summary>
        private ModelDoc2 ObtenerModeloAbierto(string srcPath)
        {
            if (SwApp == null || string.IsNullOrWhiteSpace(srcPath)) return null;
            try
            {
                var docs = SwApp.GetDocuments() as object[];
                if (docs == null) return null;
                foreach (var o in docs)
                {
                    var m = o as ModelDoc2;
                    if (m == null) continue;
                    if (string.Equals(m.GetPathName(), srcPath, StringComparison.OrdinalIgnoreCase)) return m;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Appends one row to the run report and bumps one counter; Success takes precedence over
        /// Skipped, and anything else counts as an error.
        /// </summary>
        private void RegistrarResultado(ExportWorkItem item, string formato, string destPath, ExportSaveOutcome outcome)
        {
            var row = new ExportReportRow
            {
                Timestamp = DateTime.Now,
                SourceFile = item.SourcePath,
                ConfigName = item.ConfigName,
                PartNumber = item.PartNumber,
                FormatToken = formato,
                DestinationPath = destPath,
                Status = outcome.Success ? "OK" : outcome.Skipped ? "Omitido" : "Error",
                Attempts = outcome.Attempts,
                Detail = outcome.Message,
                ErrorCode = outcome.Errors,
                WarningCode = outcome.Warnings
            };
            // The report list is guarded by _resultsLock because exports may record results from
            // more than one thread.
            lock (_resultsLock) { _lastRunReport.Add(row); }
            if (outcome.Success) _okCount++;
            else if (outcome.Skipped) _skipCount++;
            else _errorCount++;
        }

        /// <summary>
        /// Maps a format token to the file extension written to disk: ".e*" picks by document type,
        /// so an assembly gets ".easm", and ".3dpdf" becomes ".pdf"; any other token, such as
        /// ".step", is returned unchanged.
        /// </summary>
        private string ResolverExtension(string formato, ModelDoc2 model)
        {
            if (string.Equals(formato, ".e*", StringComparison.OrdinalIgnoreCase))
            {
                switch (model.GetType())
                {
                    case (int)swDocumentTypes_e.swDocPART: return ".eprt";
                    case (int)swDocumentTypes_e.swDocASSEMBLY: return ".easm";
                    case (int)swDocumentTypes_e.swDocDRAWING: return ".edrw";
                    // Unknown document types fall back to the part extension.
                    default: return ".eprt";
                }
            }

            if (string.Equals(formato, ".3dpdf", StringComparison.OrdinalIgnoreCase))
                return ".pdf";

            return formato;
        }

        /// <summary>
        /// Runs GuardarArchivo up to twice with a 180 ms pause between tries, stopping at the first
        /// success or skip; for example, a ".step" save that fails twice returns the second failure
        /// with Attempts 2.
        /// </summary>
        private ExportSaveOutcome GuardarArchivoConReintentos(ModelDocExtension ext, ModelDoc2 model, string destPath, string formato)
        {
            ExportSaveOutcome lastOutcome = null;
            // 3D PDF gets one attempt, since its own routine already waits for the file and falls
            // back to the legacy SaveAs.
            int maxAttempts = string.Equals(formato, ".3dpdf", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                lastOutcome = GuardarArchivo(ext, model, destPath, formato);
                lastOutcome.Attempts = attempt;
                if (lastOutcome.Success || lastOutcome.Skipped) return lastOutcome;
                if (attempt < maxAttempts) System.Threading.Thread.Sleep(180);
            }
            return lastOutcome ?? ExportSaveOutcome.Fail("Error desconocido.", 0, 0);
        }

        /// <summary>
        /// Deletes and recreates the folder that will hold the GLTF output so SaveAs writes into an
        /// empty folder; returns null when ready and a failure outcome otherwise.
        /// </summary>
        private ExportSaveOutcome PrepararDestinoGltf(string destPath)
        {
            if (string.IsNullOrWhiteSpace(destPath))
                return ExportSaveOutcome.Fail("Ruta destino GLTF invalida.", 0, 0);

            string contenedor = ObtenerCarpetaContenedoraGltf(destPath);
            if (string.IsNullOrWhiteSpace(contenedor))
                return ExportSaveOutcome.Fail("No se pudo determinar la carpeta destino del GLTF.", 0, 0);

            try
            {
                if (Directory.Exists(contenedor))
                {
                    // The recursive delete removes everything in that folder, including files from
                    // earlier runs.
                    Directory.Delete(contenedor, true);
                }
                Directory.CreateDirectory(contenedor);
                return null;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "ExportTool", "PrepararDestinoGltf");
                return ExportSaveOutcome.Fail("No se pudo preparar la carpeta del GLTF: " + ex.Message, 0, 0);
            }
        }

        /// <summary>
        /// Returns null when the export may proceed, or a Skip outcome when the target must be left
        /// alone; checks run in order: skip policy, overwrite confirmation, then read-only state.
        /// </summary>
        private ExportSaveOutcome ValidarDestinoSegunPolitica(string destPath)
        {
            bool exists = false;
            FileInfo fi = null;
            try
            {
                exists = File.Exists(destPath);
                if (exists) fi = new FileInfo(destPath);
            }
            catch { }

            if (!exists) return null;

            if (_existingFilePolicy == ExistingFilePolicy.SkipExisting)
                return ExportSaveOutcome.Skip("Archivo destino existente (politica: omitir).");

            // En overwrite interactivo, pedimos confirmacion una sola vez por corrida.
            if (_existingFilePolicy == ExistingFilePolicy.AskBeforeOverwrite && !_overwriteConfirmedForRun)
            {
                // A refusal leaves _overwriteConfirmedForRun false, so the next existing file
                // prompts again; after one Yes, no further prompts appear in the run.
                bool allow = ConfirmarSobrescrituraEnEjecucion(destPath);
                if (!allow)
                    return ExportSaveOutcome.Skip("Omitido por politica de sobrescritura.");
            }

            if (fi != null && fi.IsReadOnly)
            {
                if (_tryUnlockReadOnly)
                {
                    // Attempts to clear the read-only flag only when _tryUnlockReadOnly is set;
                    // Refresh reloads the attributes so the next check sees the real state.
                    try { fi.IsReadOnly = false; fi.Refresh(); } catch { }
                }
                if (fi.IsReadOnly)
                    return ExportSaveOutcome.Skip("Archivo destino en solo lectura.");
            }

            return null;
        }

        /// <summary>
        /// Asks the user once per run whether existing files may be overwritten and stores the
        /// answer in _overwriteConfirmedForRun.
        /// </summary>
        private bool ConfirmarSobrescrituraEnEjecucion(string destPath)
        {
            // The lock makes concurrent callers wait here; once one of them gets a Yes, the others
            // return true without showing a second dialog.
            lock (_overwritePromptLock)
            {
                if (_overwriteConfirmedForRun) return true;

                bool allow = false;
                try
                {
                    // Invoke runs the dialog on the form's UI thread and blocks until the user
                    // answers.
                    this.Invoke((Action)(() =>
                    {
                        var result = MessageBox.Show(
                            this,
                            "Se detecto un archivo existente durante la exportacion:\r\n" +
                            Path.GetFileName(destPath) + "\r\n\r\nDeseas sobrescribir y continuar?",
                            "Confirmar sobrescritura",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);
                        allow = result == DialogResult.Yes;
                    }));
                }
                catch
                {
                    // Any failure to show the dialog counts as No.
                    allow = false;
                }

                _overwriteConfirmedForRun = allow;
                return allow;
            }
        }

        /// <summary>
        /// Saves one document in one format: it ensures the folder exists, applies the
        /// existing-file policy, dispatches special formats, and otherwise calls SaveAs and checks
        /// the file that was actually produced; every exception is reported to telemetry and
        /// returned as a failure.
        /// </summary>
        private ExportSaveOutcome GuardarArchivo(ModelDocExtension ext, ModelDoc2 model, string destPath, string formato)
        {
            try
            {
                string dir = Path.GetDirectoryName(destPath);
                if (string.IsNullOrWhiteSpace(dir)) return ExportSaveOutcome.Fail("Ruta de salida invalida.", 0, 0);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // For ".gltf" the policy is applied to the path returned by
                // ObtenerRutaRealGeneradaGltf rather than to destPath.
                var policyBlock = ValidarDestinoSegunPolitica(string.Equals(formato, ".gltf", StringComparison.OrdinalIgnoreCase) ? ObtenerRutaRealGeneradaGltf(destPath) : destPath);
                if (policyBlock != null) return policyBlock;

                bool exists = File.Exists(destPath);
                int err = 0, warn = 0;
                int silent = exists ? 1 : 0;
                bool ok;

                // The policy check above runs before this dispatch, so PDF, 3D PDF and BMP exports
                // are also skipped or confirmed like every other format.
                if (string.Equals(formato, ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    if (model.GetType() == (int)swDocumentTypes_e.swDocDRAWING)
                        return ExportarPdfDesdeDibujo(model, destPath);
                    return ExportarPdfDirectoDesdeModelo(model, destPath);
                }

                if (string.Equals(formato, ".3dpdf", StringComparison.OrdinalIgnoreCase))
                {
                    return Exportar3DPdfDesdeMbd(model, destPath);
                }

                if (string.Equals(formato, ".bmp", StringComparison.OrdinalIgnoreCase))
                {
                    return ExportarBmpDirectoDesdeModelo(model, destPath);
                }

                // Formatos dependientes de version (mapeo de capacidad real de SolidWorks).
                if ((string.Equals(formato, ".glb", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(formato, ".gltf", StringComparison.OrdinalIgnoreCase)) &&
                    _swMajorVersion > 0 && _swMajorVersion < 32)
                {
                    return ExportSaveOutcome.Skip("Formato " + formato + " no soportado por esta version de SolidWorks.");
                }

                if (string.Equals(formato, ".gltf", StringComparison.OrdinalIgnoreCase))
                {
                    var prep = PrepararDestinoGltf(destPath);
                    if (prep != null) return prep;
                    // Evita colision de diálogo Overwrite nativo: limpiamos la carpeta antes de guardar.
                    exists = false;
                    silent = 0;
                }

                // Export general de documentos y formatos 3D
                ok = ext.SaveAs(destPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, silent, null, ref err, ref warn);
                if (ok && err == 0)
                {
                    if (string.Equals(formato, ".gltf", StringComparison.OrdinalIgnoreCase))
                    {
                        string realGltf = ObtenerRutaRealGeneradaGltf(destPath);
                        // Success is judged on the real GLTF path, not on destPath.
                        if (File.Exists(realGltf))
                            return ExportSaveOutcome.Ok(warn);
                        return ExportSaveOutcome.Fail(
                            "SolidWorks informo exito, pero no creo el GLTF esperado en: " +
                            realGltf + ".", 0, 0);
                    }

                    if (string.Equals(formato, ".glb", StringComparison.OrdinalIgnoreCase))
                    {
                        string realGlb = ObtenerRutaRealGeneradaGlb(destPath);
                        if (!string.IsNullOrWhiteSpace(realGlb))
                        {
                            // Si SolidWorks guardo con _1/_2, normalizamos de vuelta al nombre solicitado.
                            if (!string.Equals(realGlb, destPath, StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // File.Move throws when the destination exists, so the old
                                    // file is deleted first.
                                    if (File.Exists(destPath)) File.Delete(destPath);
                                    File.Move(realGlb, destPath);
                                }
                                catch { /* si no se puede renombrar, conservamos la ruta real */ }
                            }

                            // If the rename failed, the suffixed file still counts as a successful
                            // export.
                            if (File.Exists(destPath) || File.Exists(realGlb))
                                return ExportSaveOutcome.Ok(warn);
                        }

                        return ExportSaveOutcome.Fail(
                            "SolidWorks informo exito, pero no creo el GLB esperado en: " +
                            Path.GetFileName(destPath) + ".", 0, 0);
                    }

                    // For every other format, a reported success still fails unless the file is on
                    // disk.
                    if (File.Exists(destPath))
                        return ExportSaveOutcome.Ok(warn);
                    return ExportSaveOutcome.Fail(
                        "SolidWorks informo exito, pero no creo el archivo solicitado: " +
                        Path.GetFileName(destPath) + ".", 0, 0);
                }

                string msg = BuildSaveErrorMessage(ok, err, warn);
                return ExportSaveOutcome.Fail(msg, err, warn);
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "ExportTool", "GuardarArchivo");
                return ExportSaveOutcome.Fail(ex.Message, 0, 0);
            }
        }

        /// <summary>
        /// Joins the failure parts with " | "; for example ok false, errs 1 and warns 2 give
        /// "SaveAs devolvio false | Error SW: 1 | Aviso SW: 2", while ok true with errs 256 gives
        /// "Error SW: 256".
        /// </summary>
        private string BuildSaveErrorMessage(bool ok, int errs, int warns)
        {
            if (!ok && errs == 0 && warns == 0)
                return "SaveAs devolvio false sin codigos de error.";

            var segs = new List<string>();
            if (!ok) segs.Add("SaveAs devolvio false");
            if (errs != 0) segs.Add("Error SW: " + errs);
            if (warns != 0) segs.Add("Aviso SW: " + warns);
            return string.Join(" | ", segs);
        }
    }
}
