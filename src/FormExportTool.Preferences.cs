/*
 * Persists the export tool's settings and loads the rows it will export. Preferences move in two
 * directions: from the shared AlredexSettings.Current.ExportTool object into private fields and
 * form controls, and back out again when the form closes. An advanced-options panel is built in
 * code, with handlers that keep the private fields in step with its controls. CargarDocumento
 * refills lvExport from the active model, a folder or the open documents. For an active assembly,
 * it then reorders the rows to follow the assembly's FeatureManager tree.
 */
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace GarsaLor
{
    public partial class FormExportTool : Form
    {
        /// <summary>
        /// Restores the last session's choices, then pushes them into the advanced controls through
        /// AplicarOpcionesAvanzadasEnUI. Stored integers are checked before they become enums, so a
        /// stale or hand-edited value falls back to a default instead of producing an undefined
        /// enum.
        /// </summary>
        private void CargarPreferenciasExportTool()
        {
            // This is the same settings object that GuardarPreferenciasExportTool writes to before
            // calling AlredexSettings.Save, so the two methods must agree on every field's
            // meaning.
            var preferences = AlredexSettings.Current.ExportTool;
            // An empty or whitespace output folder means "same location as the source". A saved
            // path selects the custom-path option and fills in the path.
            if (!string.IsNullOrWhiteSpace(preferences.LastOutputFolder))
            {
                txtRutaSalida.Text = preferences.LastOutputFolder;
                rdnRutaPersonalizada.Checked = true;
            }
            else
                rdnMismaUbicacion.Checked = true;

            if (!string.IsNullOrWhiteSpace(preferences.LastSourceFolder))
                txtCarpeta.Text = preferences.LastSourceFolder;

            // The integer codes must match the encoding in GuardarPreferenciasExportTool: 1 is
            // folder, 2 is open documents, and any other value, including 0, selects the current
            // model.
            switch (preferences.DefaultSource)
            {
                case 1: rdnCarpeta.Checked = true; break;
                case 2: rdnDocsAbiertos.Checked = true; break;
                default: rdnModeloActual.Checked = true; break;
            }

            chkIncluyePlanos.Checked = preferences.IncluirPlanos;
            chkSubcarpetas.Checked = preferences.SubcarpetasPorFormato;
            // Enum.IsDefined rejects any stored number that has no matching member. For example, a
            // stored 7 falls back to AllSheetsSinglePdf rather than being cast blindly.
            _pdfSheetMode = Enum.IsDefined(typeof(PdfDrawingSheetMode), preferences.PdfDrawingSheetMode)
                ? (PdfDrawingSheetMode)preferences.PdfDrawingSheetMode
                : PdfDrawingSheetMode.AllSheetsSinglePdf;
            _existingFilePolicy = Enum.IsDefined(typeof(ExistingFilePolicy), preferences.ExistingFilePolicy)
                ? (ExistingFilePolicy)preferences.ExistingFilePolicy
                : ExistingFilePolicy.AskBeforeOverwrite;
            _tryUnlockReadOnly = preferences.TryUnlockReadOnly;
            _closeEachDocumentAfterExport = preferences.CloseEachDocumentAfterExport;
            _useAdvancedRenameTemplate = preferences.UseAdvancedRenameTemplate;
            _advancedRenameTemplate = preferences.RenameTemplate ?? string.Empty;
            _autoDeduplicateNames = preferences.AutoDeduplicateNames;
            // A blank stored list falls back to this default set of drawing-only extensions, in
            // the same comma-separated form that ObtenerFormatosSoloPlanosCsv produces.
            _drawingOnlyFormatsCsv = string.IsNullOrWhiteSpace(preferences.DrawingOnlyFormats)
                ? ".pdf,.e*,.jpg,.dwg,.dxf"
                : preferences.DrawingOnlyFormats;
            // The fields must be assigned before this call, because it copies them into the
            // advanced controls that exist at this point.
            AplicarOpcionesAvanzadasEnUI();
            AplicarFormatosSoloPlanosDesdeCsv(_drawingOnlyFormatsCsv);

            // When no formats were saved, the format checkboxes keep whatever state they already
            // have.
            if (!string.IsNullOrWhiteSpace(preferences.LastFormats))
            {
                // Empty entries are dropped and matching ignores case. For example, ".PDF,,.step"
                // checks PDF and STEP and leaves the rest unchecked.
                var savedFormats = new HashSet<string>(
                    preferences.LastFormats.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                    StringComparer.OrdinalIgnoreCase);
                chkPDF.Checked = savedFormats.Contains(".pdf");
                chk3DPDF.Checked = savedFormats.Contains(".3dpdf");
                // DXF and DWG are set to unchecked whatever the saved list contains.
                chkDXF.Checked = false;
                chkDWG.Checked = false;
                chkSTEP.Checked = savedFormats.Contains(".step");
                chkIGES.Checked = savedFormats.Contains(".igs");
                chkSTL.Checked = savedFormats.Contains(".stl");
                chk3MF.Checked = savedFormats.Contains(".3mf");
                chkEDrw.Checked = savedFormats.Contains(".e*");
                chkParasolid.Checked = savedFormats.Contains(".x_t");
                chkAcis.Checked = savedFormats.Contains(".sat");
                chkJPEG.Checked = savedFormats.Contains(".jpg");
                chkBMP.Checked = savedFormats.Contains(".bmp");
                // GLB and GLTF are restored only if the advanced panel has already created these
                // checkboxes.
                if (_chkGLB != null) _chkGLB.Checked = savedFormats.Contains(".glb");
                if (_chkGLTF != null) _chkGLTF.Checked = savedFormats.Contains(".gltf");
            }
        }

        /// <summary>
        /// Copies the private option fields into the advanced controls. Each control is
        /// null-checked because the panel may not have been built yet, so this can run before
        /// InitializeAdvancedOptionsPanel.
        /// </summary>
        private void AplicarOpcionesAvanzadasEnUI()
        {
            if (_cmbPdfSheetMode != null)
                _cmbPdfSheetMode.SelectedIndex = (int)_pdfSheetMode;
            if (_cmbExistingFilePolicy != null)
                _cmbExistingFilePolicy.SelectedIndex = (int)_existingFilePolicy;
            if (_chkTryUnlockReadOnly != null)
                _chkTryUnlockReadOnly.Checked = _tryUnlockReadOnly;
            if (_chkCloseEachDocument != null)
                _chkCloseEachDocument.Checked = _closeEachDocumentAfterExport;
            if (_chkEnableAdvancedRename != null)
                _chkEnableAdvancedRename.Checked = _useAdvancedRenameTemplate;
            if (_txtRenameTemplate != null)
            {
                _txtRenameTemplate.Text = _advancedRenameTemplate;
                // The template box is editable only while template renaming is on, which keeps the
                // box and the flag consistent.
                _txtRenameTemplate.Enabled = _useAdvancedRenameTemplate;
            }
            ActualizarVisibilidadFormatosPlano();
        }

        /// <summary>
        /// The reverse of AplicarOpcionesAvanzadasEnUI: reads the controls back into the private
        /// fields. The panel's handlers call it on every change, and saving calls it too.
        /// </summary>
        private void SincronizarOpcionesAvanzadasDesdeUI()
        {
            if (_cmbPdfSheetMode != null)
                _pdfSheetMode = (PdfDrawingSheetMode)Math.Max(0, _cmbPdfSheetMode.SelectedIndex);
            if (_cmbExistingFilePolicy != null)
                _existingFilePolicy = (ExistingFilePolicy)Math.Max(0, _cmbExistingFilePolicy.SelectedIndex);
            if (_chkTryUnlockReadOnly != null)
                _tryUnlockReadOnly = _chkTryUnlockReadOnly.Checked;
            if (_chkCloseEachDocument != null)
                _closeEachDocumentAfterExport = _chkCloseEachDocument.Checked;
            if (_chkEnableAdvancedRename != null)
                _useAdvancedRenameTemplate = _chkEnableAdvancedRename.Checked;
            if (_txtRenameTemplate != null)
                _advancedRenameTemplate = _txtRenameTemplate.Text.Trim();
            if (_txtRenameTemplate != null)
                _txtRenameTemplate.Enabled = _useAdvancedRenameTemplate;
        }

        /// <summary>
        /// Writes the form's current state into the shared settings object and saves it.
        /// </summary>
        private void GuardarPreferenciasExportTool()
        {
            // The sync must come first so that the private fields hold what the user last set in
            // the advanced panel before they are written out.
            SincronizarOpcionesAvanzadasDesdeUI();
            var preferences = AlredexSettings.Current.ExportTool;
            // The path is kept only when the custom-path option is chosen. Otherwise an empty
            // string is stored, which makes the next load select "same location".
            preferences.LastOutputFolder = rdnRutaPersonalizada.Checked ? txtRutaSalida.Text : string.Empty;
            preferences.LastSourceFolder = txtCarpeta.Text;
            preferences.IncluirPlanos = chkIncluyePlanos.Checked;
            preferences.SubcarpetasPorFormato = chkSubcarpetas.Checked;
            preferences.DefaultSource = rdnCarpeta.Checked ? 1 : rdnDocsAbiertos.Checked ? 2 : 0;
            // Stored as a comma-joined list. On load it is read back by looking for extension
            // strings such as ".pdf" and ".step".
            preferences.LastFormats = string.Join(",", ObtenerFormatos());
            preferences.PdfDrawingSheetMode = (int)_pdfSheetMode;
            preferences.ExistingFilePolicy = (int)_existingFilePolicy;
            preferences.TryUnlockReadOnly = _tryUnlockReadOnly;
            preferences.CloseEachDocumentAfterExport = _closeEachDocumentAfterExport;
            preferences.UseAdvancedRenameTemplate = _useAdvancedRenameTemplate;
            preferences.RenameTemplate = _advancedRenameTemplate;
            preferences.AutoDeduplicateNames = _autoDeduplicateNames;
            preferences.DrawingOnlyFormats = ObtenerFormatosSoloPlanosCsv();
            AlredexSettings.Save();
        }

        /// <summary>
        /// Closing the form saves the preferences. Any exception from saving is swallowed, so the
        /// form still closes.
        /// </summary>
        private void FormExportTool_FormClosing(object sender, FormClosingEventArgs e)
        {
            try { GuardarPreferenciasExportTool(); } catch { }
        }

        /// <summary>
        /// Builds the advanced-options header and panel inside panelLeft and wires their events.
        /// The first guard makes repeat calls do nothing, and without panelLeft nothing is built.
        /// </summary>
        private void InitializeAdvancedOptionsPanel()
        {
            if (_panelAdvancedOptions != null || panelLeft == null) return;
            _advancedToolTip = _advancedToolTip ?? new ToolTip();

            // The section sits 10 px below the name group, or at y = 520 when that group is
            // absent. The options panel goes 22 px further down.
            int baseY = panelNombreGroup != null ? panelNombreGroup.Bottom + 10 : 520;
            var advancedSection = new Panel
            {
                Location = new Point(6, baseY),
                Size = new Size(220, 20),
                BackColor = Color.Transparent
            };
            // Owner-drawn header: a small green dot, the bold caption, and a line that fades out
            // from just past the caption to the panel's right edge.
            advancedSection.Paint += (s, pe) =>
            {
                var g = pe.Graphics;
                var rc = advancedSection.ClientRectangle;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (var dot = new SolidBrush(Color.FromArgb(48, 196, 119)))
                    g.FillEllipse(dot, 0, rc.Height / 2 - 3, 5, 5);
                using (var f = new Font("Segoe UI", 8f, FontStyle.Bold))
                using (var tb = new SolidBrush(Color.FromArgb(108, 114, 152)))
                    g.DrawString("OPCIONES AVANZADAS", f, tb, 10, 2);
                using (var fMeasure = new Font("Segoe UI", 8f, FontStyle.Bold))
                {
                    // The text starts at x = 10, so the measured width plus 14 leaves a 4 px gap
                    // before the line begins.
                    float tw = g.MeasureString("OPCIONES AVANZADAS", fMeasure).Width + 14;
                    using (var lb = new LinearGradientBrush(
                        new PointF(tw, rc.Height / 2f), new PointF(rc.Width, rc.Height / 2f),
                        Color.FromArgb(55, 38, 42, 62), Color.Transparent))
                    using (var p = new Pen(lb, 1f))
                        g.DrawLine(p, tw, rc.Height / 2f, rc.Width, rc.Height / 2f);
                }
            };
            _panelAdvancedOptions = new Panel
            {
                Location = new Point(12, baseY + 22),
                Size = new Size(218, 248),
                BackColor = Color.FromArgb(18, 20, 32)
            };
            // Draws a 1 px border. Width and height are reduced by 1 so the right and bottom edges
            // fall inside the client area.
            _panelAdvancedOptions.Paint += (s, pe) =>
            {
                using (var bp = new Pen(Color.FromArgb(38, 42, 62)))
                    pe.Graphics.DrawRectangle(bp, 0, 0, _panelAdvancedOptions.Width - 1, _panelAdvancedOptions.Height - 1);
            };

            var lblFormatoVersion = new Label
            {
                Text = "Formatos por version",
                Location = new Point(8, 8),
                Size = new Size(156, 16),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(108, 114, 152),
                BackColor = Color.Transparent
            };
            _chkGLB = new CheckBox
            {
                Text = "GLB (.glb)",
                Location = new Point(8, 25),
                Size = new Size(94, 18),
                ForeColor = Color.FromArgb(186, 192, 224),
                Font = new Font("Segoe UI", 8f),
                BackColor = Color.Transparent
            };
            _chkGLTF = new CheckBox
            {
                Text = "GLTF (.gltf)",
                Location = new Point(108, 25),
                Size = new Size(98, 18),
                ForeColor = Color.FromArgb(186, 192, 224),
                Font = new Font("Segoe UI", 8f),
                BackColor = Color.Transparent
            };

            var lblPdfSheetMode = new Label
            {
                Text = "PDF de dibujo",
                Location = new Point(8, 48),
                Size = new Size(156, 16),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(108, 114, 152),
                BackColor = Color.Transparent
            };
            _cmbPdfSheetMode = new ComboBox
            {
                Location = new Point(8, 64),
                Size = new Size(202, 22),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(22, 24, 38),
                ForeColor = Color.FromArgb(210, 214, 232),
                Font = new Font("Segoe UI", 8f),
                FlatStyle = FlatStyle.Flat
            };
            // The item order defines the index-to-enum mapping used by SelectedIndex and by the
            // casts in SincronizarOpcionesAvanzadasDesdeUI.
            _cmbPdfSheetMode.Items.AddRange(new object[]
            {
                "Hoja activa / columna Hoja",
                "Todas las hojas en un PDF",
                "Un PDF por cada hoja"
            });
            // The combo boxes start from the current field values. The checkboxes below start from
            // fixed defaults until AplicarOpcionesAvanzadasEnUI copies the fields into them.
            _cmbPdfSheetMode.SelectedIndex = (int)_pdfSheetMode;

            var lblPolicy = new Label
            {
                Text = "Archivos existentes",
                Location = new Point(8, 90),
                Size = new Size(156, 16),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(108, 114, 152),
                BackColor = Color.Transparent
            };
            _cmbExistingFilePolicy = new ComboBox
            {
                Location = new Point(8, 106),
                Size = new Size(202, 22),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(22, 24, 38),
                ForeColor = Color.FromArgb(210, 214, 232),
                Font = new Font("Segoe UI", 8f),
                FlatStyle = FlatStyle.Flat
            };
            // The same index-to-enum rule applies here: 0 asks, 1 overwrites, 2 skips, matching
            // ExistingFilePolicy's integer values.
            _cmbExistingFilePolicy.Items.AddRange(new object[]
            {
                "Preguntar antes de sobrescribir",
                "Sobrescribir siempre",
                "Omitir si ya existe"
            });
            _cmbExistingFilePolicy.SelectedIndex = (int)_existingFilePolicy;

            _chkTryUnlockReadOnly = new CheckBox
            {
                Text = "Intentar quitar solo lectura",
                Location = new Point(8, 132),
                Size = new Size(202, 18),
                ForeColor = Color.FromArgb(186, 192, 224),
                Font = new Font("Segoe UI", 8f),
                BackColor = Color.Transparent
            };
            _chkCloseEachDocument = new CheckBox
            {
                Text = "Cerrar cada documento al terminar",
                Location = new Point(8, 152),
                Size = new Size(202, 18),
                ForeColor = Color.FromArgb(186, 192, 224),
                Font = new Font("Segoe UI", 8f),
                BackColor = Color.Transparent,
                Checked = true
            };
            _chkEnableAdvancedRename = new CheckBox
            {
                Text = "Renombrado avanzado por plantilla",
                Location = new Point(8, 172),
                Size = new Size(202, 18),
                ForeColor = Color.FromArgb(186, 192, 224),
                Font = new Font("Segoe UI", 8f),
                BackColor = Color.Transparent
            };
            _txtRenameTemplate = new TextBox
            {
                Location = new Point(8, 191),
                Size = new Size(202, 20),
                BackColor = Color.FromArgb(22, 24, 38),
                ForeColor = Color.FromArgb(210, 214, 232),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 7.5f),
                Enabled = false
            };
            // The placeholder shows the template syntax, with tokens in braces such as {FileName}
            // or {Prop:Material}.
            WinApiHelper.SetPlaceholder(_txtRenameTemplate,
                "{FileName}-{ConfigName}-{Prop:Material}");

            // Switching template renaming on or off reloads the whole list through
            // CargarDocumento, so the rows are rebuilt under the new setting.
            _chkEnableAdvancedRename.CheckedChanged += (s, e) => { SincronizarOpcionesAvanzadasDesdeUI(); CargarDocumento(); };
            // Leaving the template box syncs the text, and reloads the list only while template
            // renaming is on.
            _txtRenameTemplate.Leave += (s, e) => { SincronizarOpcionesAvanzadasDesdeUI(); if (_useAdvancedRenameTemplate) CargarDocumento(); };
            _cmbPdfSheetMode.SelectedIndexChanged += (s, e) => SincronizarOpcionesAvanzadasDesdeUI();
            _cmbExistingFilePolicy.SelectedIndexChanged += (s, e) => SincronizarOpcionesAvanzadasDesdeUI();
            _chkTryUnlockReadOnly.CheckedChanged += (s, e) => SincronizarOpcionesAvanzadasDesdeUI();
            _chkCloseEachDocument.CheckedChanged += (s, e) => SincronizarOpcionesAvanzadasDesdeUI();

            _panelAdvancedOptions.Controls.Add(lblFormatoVersion);
            _panelAdvancedOptions.Controls.Add(_chkGLB);
            _panelAdvancedOptions.Controls.Add(_chkGLTF);
            _panelAdvancedOptions.Controls.Add(lblPdfSheetMode);
            _panelAdvancedOptions.Controls.Add(_cmbPdfSheetMode);
            _panelAdvancedOptions.Controls.Add(lblPolicy);
            _panelAdvancedOptions.Controls.Add(_cmbExistingFilePolicy);
            _panelAdvancedOptions.Controls.Add(_chkTryUnlockReadOnly);
            _panelAdvancedOptions.Controls.Add(_chkCloseEachDocument);
            _panelAdvancedOptions.Controls.Add(_chkEnableAdvancedRename);
            _panelAdvancedOptions.Controls.Add(_txtRenameTemplate);
            panelLeft.Controls.Add(advancedSection);
            panelLeft.Controls.Add(_panelAdvancedOptions);
            // These tooltips are replaced by AplicarMatrizFormatosPorVersion when the detected
            // version does not allow the 2024 formats.
            _advancedToolTip.SetToolTip(_chkGLB, "Disponible desde SolidWorks 2024 (version 32).");
            _advancedToolTip.SetToolTip(_chkGLTF, "Disponible desde SolidWorks 2024 (version 32).");
            // The drawing-format handlers are hooked here, once the panel exists, and the
            // drawing-format visibility is then refreshed.
            HookPlanosFormatHandlers();
            ActualizarVisibilidadFormatosPlano();
        }

        /// <summary>
        /// Keeps _drawingOnlyFormatsCsv current whenever a drawing-format checkbox changes.
        /// </summary>
        private void HookPlanosFormatHandlers()
        {
            // The flag prevents attaching the handler twice. It is set only after all five
            // checkboxes exist, so a call made while any of them is missing can be retried later.
            if (_planosFormatHandlersHooked) return;
            if (_chkPlanoPdf == null || _chkPlanoEDrw == null || _chkPlanoJpg == null || _chkPlanoDwg == null || _chkPlanoDxf == null)
                return;
            EventHandler handler = (s, e) => { _drawingOnlyFormatsCsv = ObtenerFormatosSoloPlanosCsv(); };
            _chkPlanoPdf.CheckedChanged += handler;
            _chkPlanoEDrw.CheckedChanged += handler;
            _chkPlanoJpg.CheckedChanged += handler;
            _chkPlanoDwg.CheckedChanged += handler;
            _chkPlanoDxf.CheckedChanged += handler;
            _planosFormatHandlersHooked = true;
        }

        private void AplicarMatrizFormatosPorVersion()
        {
            // Major version 32 is the threshold named in the tooltips. For example, 31 disables
            // GLB/GLTF and clears them, while 32 or above leaves them enabled.
            bool allow2024 = _swMajorVersion >= 32;
            if (_chkGLB != null)
            {
                _chkGLB.Enabled = allow2024;
                if (!allow2024) _chkGLB.Checked = false;
            }
            if (_chkGLTF != null)
            {
                _chkGLTF.Enabled = allow2024;
                if (!allow2024) _chkGLTF.Checked = false;
            }
            if (!allow2024 && _advancedToolTip != null)
            {
                // A version of 0 or below is treated as "not detected" and gets its own message.
                // Any positive version below 32 gets the upgrade message.
                var tip = _swMajorVersion <= 0
                    ? "No se pudo detectar version de SolidWorks para GLB/GLTF."
                    : "GLB/GLTF requieren SolidWorks 2024 o superior.";
                if (_chkGLB != null) _advancedToolTip.SetToolTip(_chkGLB, tip);
                if (_chkGLTF != null) _advancedToolTip.SetToolTip(_chkGLTF, tip);
            }
        }

        /// <summary>
        /// Rebuilds lvExport from whichever source option is selected. Item events are suppressed
        /// and list painting is paused during the rebuild, and the finally block restores both even
        /// when loading throws.
        /// </summary>
        private void CargarDocumento()
        {
            _suppressItemEvents = true;
            lvExport.BeginUpdate();
            lvExport.Items.Clear();
            SetStatus("Cargando...");
            btnIniciar.Enabled = false;
            try
            {
                // If no source option is checked, no loader runs and the list stays empty.
                if (rdnModeloActual.Checked) CargarModeloActual();
                else if (rdnCarpeta.Checked) CargarCarpeta();
                else if (rdnDocsAbiertos.Checked) CargarDocumentosAbiertos();
                // Reordering runs inside the try, so its exceptions are reported through telemetry
                // and the status line as well.
                ReordenarFilasSegunFeatureManager();
            }
            catch (Exception ex) { PluginTelemetry.ReportException(ex, "ExportTool", "CargarDocumento"); SetStatus("Error al cargar: " + ex.Message); }
            finally { lvExport.EndUpdate(); _suppressItemEvents = false; }
            // The count is taken after EndUpdate, once the list is complete.
            int total = lvExport.Items.Count;
            SetStatus(total == 0 ? "No se encontraron elementos." : $"{total} elemento(s) cargado(s).");
            // The rows have been replaced, so the quick-search position is reset before its
            // highlighting is reapplied.
            _searchCursor = -1;
            ApplyQuickSearchVisual();
            UpdateQueueMetrics();
        }

        /// <summary>
        /// Loads rows for the active SolidWorks document.
        /// </summary>
        private void CargarModeloActual()
        {
            if (SwApp == null) return;
            var doc = SwApp.ActiveDoc as ModelDoc2;
            if (doc == null) { SetStatus("Sin documento activo."); return; }
            // The document type is read as an integer and compared with swDocumentTypes_e values.
            int t = doc.GetType();
            // With the include-drawings option on, all document types go through
            // CargarPlanosModeloActual. Otherwise parts and assemblies use their own loaders, a
            // drawing becomes one row with a null second argument, and any other type adds
            // nothing.
            if (chkIncluyePlanos.Checked)
                CargarPlanosModeloActual(doc);
            else switch (t)
            {
                case (int)swDocumentTypes_e.swDocPART: CargarPieza(doc); break;
                case (int)swDocumentTypes_e.swDocASSEMBLY: CargarEnsamblaje(doc); break;
                case (int)swDocumentTypes_e.swDocDRAWING: AgregarFilaPlano(doc.GetPathName(), null); break;
            }
        }

        /// <summary>
        /// Reorders the rows to follow the active assembly's FeatureManager tree. It does nothing
        /// unless there are at least two rows and the active document is an assembly.
        /// </summary>
        private void ReordenarFilasSegunFeatureManager()
        {
            if (SwApp == null || lvExport == null || lvExport.Items.Count <= 1) return;
            var active = SwApp.ActiveDoc as ModelDoc2;
            if (active == null || active.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) return;

            var orderMap = ConstruirMapaOrdenFeatureManager(active);
            if (orderMap.Count == 0) return;

            // Each row's current index is captured so that ObtenerOrdenFilaSegunFeatureManager can
            // use it for rows that have no entry in the map.
            var current = lvExport.Items.Cast<ListViewItem>().Select((item, index) => new { item, index }).ToList();
            // LINQ OrderBy is a stable sort, so rows with equal keys keep their existing relative
            // order.
            var ordered = current.OrderBy(x => ObtenerOrdenFilaSegunFeatureManager(x.item, orderMap, x.index)).ToList();

            // Compares each sorted row with the row now at the same position. If nothing moved,
            // the list is left untouched.
            bool changed = ordered.Select(x => x.item).Where((item, index) => item != lvExport.Items[index]).Any();
            if (!changed) return;

            var newItems = ordered.Select(x => x.item).ToArray();
            // The column sorter and sort state are cleared so that the list view does not re-sort
            // the tree order. A column of -1 with SortOrder.None means no column sort is active.
            lvExport.ListViewItemSorter = null;
            _sortColumn = -1;
            _sortOrder = SortOrder.None;
            lvExport.Items.Clear();
            lvExport.Items.AddRange(newItems);
        }

        /// <summary>
        /// Maps file paths to tree positions, ignoring case. The assembly itself gets index 0. Each
        /// component gets both a "path|configuration" key and a bare-path key, and the first
        /// occurrence wins for each key. For example, if P.sldprt appears as "Default" and then as
        /// "Alt", "P.sldprt|Default" = 1, "P.sldprt|Alt" = 2, and "P.sldprt" stays 1.
        /// </summary>
        private Dictionary<string, int> ConstruirMapaOrdenFeatureManager(ModelDoc2 assemblyModel)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (assemblyModel == null) return map;

            int idx = 0;
            var assemblyPath = assemblyModel.GetPathName();
            if (!string.IsNullOrWhiteSpace(assemblyPath))
                map[assemblyPath] = idx++;

            foreach (var comp in EnumerarComponentesSegunFeatureManager(assemblyModel, false))
            {
                var path = comp?.GetPathName();
                var cfg = comp?.ReferencedConfiguration ?? string.Empty;
                var key = path + "|" + cfg;
                // Components without a path are skipped before idx is incremented, so they take no
                // position.
                if (string.IsNullOrWhiteSpace(path))
                    continue;

                if (!map.ContainsKey(key)) map[key] = idx;
                if (!map.ContainsKey(path)) map[path] = idx;
                idx++;
            }
            return map;
        }

        /// <summary>
        /// Lazily yields the assembly's components in tree order. When FirstFeature returns a
        /// feature, each top-level feature is walked with one seen set shared across the whole
        /// walk, and the GetComponents fallback is never reached.
        /// </summary>
        private IEnumerable<Component2> EnumerarComponentesSegunFeatureManager(ModelDoc2 assemblyModel, bool topLevelOnly)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var rootFeature = assemblyModel?.FirstFeature() as SolidWorks.Interop.sldworks.Feature;
            if (rootFeature != null)
            {
                for (var feature = rootFeature; feature != null; feature = feature.GetNextFeature() as SolidWorks.Interop.sldworks.Feature)
                {
                    foreach (var comp in EnumerarComponentesDesdeFeatureManager(feature, topLevelOnly, seen))
                        yield return comp;
                }
                yield break;
            }

            // Fallback para ensamblajes sin firstFeature interop usable.
            var assy = assemblyModel as AssemblyDoc;
            // GetComponents returns an object array. Its entries are cast one by one, and any that
            // are not Component2 are skipped.
            var raw = assy?.GetComponents(topLevelOnly) as object[];
            if (raw == null) yield break;

            foreach (var obj in raw)
            {
                var comp = obj as Component2;
                if (comp != null) yield return comp;
            }
        }

        /// <summary>
        /// Recursive walk of one feature node. Non-virtual component nodes with a path are yielded
        /// once per "path|configuration" key, and the walk then descends into sub-assemblies and
        /// sub-features.
        /// </summary>
        private IEnumerable<Component2> EnumerarComponentesDesdeFeatureManager(SolidWorks.Interop.sldworks.Feature feature, bool topLevelOnly, HashSet<string> seen)
        {
            if (feature == null)
                yield break;

            // A feature is treated as a component node when its specific feature is a Component2.
            var component = feature.GetSpecificFeature2() as Component2;
            bool isComponentNode = component != null;

            // Virtual components are not yielded, but their children are still walked below.
            if (isComponentNode && !component.IsVirtual)
            {
                var path = component.GetPathName();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var cfg = component.ReferencedConfiguration ?? string.Empty;
                    var key = path + "|" + cfg;
                    // HashSet.Add returns false for a key already seen, so an instance reached a
                    // second time is not yielded again.
                    if (seen.Add(key))
                        yield return component;
                }
            }

            // In top-level mode the walk stops at the first component node on each branch.
            // Non-component features, such as folders, are still descended into.
            if (topLevelOnly && isComponentNode)
                yield break;

            // For a sub-assembly, its own feature list is walked with topLevelOnly false. Any
            // component also reached through sub-features below is filtered out by the shared seen
            // set.
            if (isComponentNode && string.Equals(Path.GetExtension(component.GetPathName()), ".sldasm", StringComparison.OrdinalIgnoreCase))
            {
                var childFeature = component.FirstFeature();
                for (var child = childFeature; child != null; child = child.GetNextFeature() as SolidWorks.Interop.sldworks.Feature)
                {
                    foreach (var nested in EnumerarComponentesDesdeFeatureManager(child, false, seen))
                        yield return nested;
                }
            }

            // Profundidad por subfeatures para no perder componentes anidados en el arbol.
            var subFeature = feature.GetFirstSubFeature() as SolidWorks.Interop.sldworks.Feature;
            // Sub-features are walked with the caller's topLevelOnly value, so components grouped
            // under folders keep the same depth rule as those at the top level.
            for (var child = subFeature; child != null; child = child.GetNextSubFeature() as SolidWorks.Interop.sldworks.Feature)
            {
                foreach (var nested in EnumerarComponentesDesdeFeatureManager(child, topLevelOnly, seen))
                    yield return nested;
            }
        }
    }
}
