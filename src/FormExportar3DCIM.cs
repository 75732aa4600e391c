/*
 * Shows a dialog for the active SolidWorks assembly that saves it as a GLB beside the assembly
 * file and then writes a JSON .3dcim file describing its component tree, an isometric PNG image
 * and its custom properties. The constructor checks the document and fixes every path up front, so
 * all later steps work on that one model. Pressing the export button queues RunExport, which calls
 * GenerarArchivo3DCIM on the UI thread. That method runs in a fixed order: GLB export, component
 * walk, image capture, reading mesh names back from the GLB, then building and writing the JSON.
 * Nodes use index = ComponentId + 1, with index 0 reserved for "current" and index 1 for the
 * assembly itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    // ═══════════════════════════════════════════════════════════════════
    //  FormExportar3DCIM
    //  AlredexTools - Exporta un ensamblaje SolidWorks a formato .3dcim
    // ═══════════════════════════════════════════════════════════════════

    public class FormExportar3DCIM : Form
    {
        // ── Campos ──────────────────────────────────────────────────
        private readonly SldWorks      _swApp;
        /// <summary>
        /// Captured once in the constructor; every export step uses this document even if another
        /// document becomes active while the dialog is open.
        /// </summary>
        private readonly ModelDoc2     _swModel;
        private readonly string        _modelPath;
        private readonly string        _configName;
        private readonly string        _stem;
        private readonly string        _dir;
        /// <summary>
        /// Built from cleaned names, unlike _dcimPath, which keeps the stem and configuration
        /// exactly as SolidWorks reports them.
        /// </summary>
        private string  _glbPath;
        private string  _dcimPath;
        /// <summary>
        /// Together with _errorMsg this decides whether the spinner tick may still overwrite the
        /// status label; either one being set freezes the final message.
        /// </summary>
        private bool    _success;
        private string  _errorMsg;

        // Controles principales
        private Panel   _panelMain;
        private Label   _lblIcon;
        private Label   _lblTitle;
        private Label   _lblStatus;
        private Panel   _infoPanel;
        private Button  _btnExport;
        private Button  _btnCancel;
        private Button  _btnOpenFolder;
        private System.Windows.Forms.Timer   _spinnerTimer;
        /// <summary>
        /// Current frame of Spinner, advanced by the timer tick and wrapped with a modulo.
        /// </summary>
        private int     _spinnerIdx;

        /// <summary>
        /// Animation frames cycled by the timer; GenerarArchivo3DCIM also shows fixed frames 2, 4,
        /// 6 and 8 as each step starts.
        /// </summary>
        private static readonly string[] Spinner =
            { "⠋","⠙","⠹","⠸","⠼","⠴","⠦","⠧","⠇","⠏" };

        // Colores del sistema de diseño AlredexTools (violeta/cyan)
        private static readonly Color ClrBg      = Color.FromArgb(14, 15, 23);
        private static readonly Color ClrCard     = Color.FromArgb(22, 24, 38);
        private static readonly Color ClrBorder   = Color.FromArgb(32, 35, 54);
        private static readonly Color ClrViolet   = Color.FromArgb(160, 110, 255);
        private static readonly Color ClrGreen    = Color.FromArgb(48, 196, 119);
        private static readonly Color ClrRed      = Color.FromArgb(232, 78, 78);
        private static readonly Color ClrAmber    = Color.FromArgb(255, 193, 37);
        private static readonly Color ClrTextPri  = Color.FromArgb(228, 230, 244);
        private static readonly Color ClrTextSec  = Color.FromArgb(110, 115, 155);
        private static readonly Color ClrCyan     = Color.FromArgb(0, 210, 215);

        private static readonly Font FTitle  = new Font("Segoe UI", 13f, FontStyle.Bold);
        private static readonly Font FNormal = new Font("Segoe UI", 9f,  FontStyle.Regular);
        private static readonly Font FSmall  = new Font("Segoe UI", 8f,  FontStyle.Regular);
        private static readonly Font FBold   = new Font("Segoe UI", 9f,  FontStyle.Bold);
        private static readonly Font FMono   = new Font("Consolas",  8.5f, FontStyle.Regular);
        private static readonly Font FIcon   = new Font("Segoe UI Symbol", 22f, FontStyle.Regular);

        /// <summary>
        /// FormW is the client width and MX the side margin, so full-width elements are FormW -
        /// 2*MX = 492 pixels wide. A right-aligned 190-pixel button sits at x = 540 - 24 - 190 =
        /// 326 and ends 24 pixels from the right edge.
        /// </summary>
        private const int FormW = 540;
        private const int MX    = 24;
        private const int BtnY  = 300;
        private const int BtnH  = 36;

        // Origen del número de pieza en la lista de materiales
        private enum BomPartNoSource
        {
            File          = 2,
            Configuration = 1,
            ParentConfig  = 3,
            AlternateName = 4
        }

        // ── Constructor ─────────────────────────────────────────────
        public FormExportar3DCIM(SldWorks swApp)
        {
            // All validation throws before any control exists, so the caller must catch these
            // exceptions instead of expecting a dialog.
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));

            _swModel = _swApp.ActiveDoc as ModelDoc2;
            if (_swModel == null) throw new InvalidOperationException("No hay ningún documento activo en SolidWorks.");
            // The type check comes before the path check, so an unsaved part reports the
            // assembly-only message rather than the unsaved one.
            if (((IModelDoc2)_swModel).GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
                throw new InvalidOperationException("Esta función solo funciona con ensamblajes (.SLDASM).");

            _modelPath = ((IModelDoc2)_swModel).GetPathName();
            if (string.IsNullOrWhiteSpace(_modelPath))
                throw new InvalidOperationException("El ensamblaje debe estar guardado antes de generar el 3DCIM.");

            // With no active configuration the name falls back to "Default", which then appears in
            // both output file names.
            _configName = (((IModelDoc2)_swModel).GetActiveConfiguration() as Configuration)?.Name ?? "Default";
            _stem       = Path.GetFileNameWithoutExtension(_modelPath);
            _dir        = Path.GetDirectoryName(_modelPath);

            // Limpiar nombres de caracteres inválidos para que coincidan con la carga 3DCIM
            string safeStem = LimpiarNombreArchivo(_stem);
            string safeConfig = LimpiarNombreArchivo(_configName);

            // Example: stem "Base Frame" and configuration "Default" become "base_frame" and
            // "default", giving "base_frame-default.glb". Because cleaning turns hyphens into
            // underscores, the joining hyphen is the only one in the name.
            _glbPath    = Path.Combine(_dir, safeStem + "-" + safeConfig + ".glb");
            // Same example gives "Base Frame-Default.3dcim", since the raw names are used here.
            _dcimPath   = Path.Combine(_dir, _stem + "-" + _configName + ".3dcim");

            BuildUI();
            AlredexFormTheme.TryApplyWindowIcon(this);
        }

        // ── Construcción de la UI ────────────────────────────────────
        private void BuildUI()
        {
            // Ventana base
            Text            = "Exportar 3DCIM — AlredexTools";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = ClrBg;
            Font            = FNormal;
            ClientSize      = new Size(FormW, 360);

            _panelMain = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = ClrBg
            };
            // The border is inset by one pixel and shrunk by two so the whole rounded outline
            // stays inside the panel and is not clipped.
            _panelMain.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(ClrBorder))
                    e.Graphics.DrawRoundedRect(pen, new Rectangle(1, 1, _panelMain.Width - 2, _panelMain.Height - 2), 6);
            };
            Controls.Add(_panelMain);

            // ── Cabecera con icono ──────────────────────────────────
            _lblIcon = new Label
            {
                Text      = "⬡",
                Font      = FIcon,
                ForeColor = ClrViolet,
                BackColor = Color.Transparent,
                AutoSize  = true,
                Location  = new Point(MX, 22)
            };
            _panelMain.Controls.Add(_lblIcon);

            _lblTitle = new Label
            {
                Text      = "Exportar 3DCIM",
                Font      = FTitle,
                ForeColor = ClrTextPri,
                BackColor = Color.Transparent,
                AutoSize  = true,
                Location  = new Point(68, 24)
            };
            _panelMain.Controls.Add(_lblTitle);

            _lblStatus = new Label
            {
                Text      = "Ensamblaje: " + _stem + "   ·   Config: " + _configName,
                Font      = FSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                AutoSize  = true,
                Location  = new Point(69, 52)
            };
            _panelMain.Controls.Add(_lblStatus);

            _panelMain.Controls.Add(MakeSep(MX, 80, FormW - 48));

            // ── Panel de info (ruta de salida) ──────────────────────
            int infoW = FormW - (MX * 2);
            _infoPanel = new Panel
            {
                Location  = new Point(MX, 98),
                Size      = new Size(infoW, 112),
                BackColor = ClrCard
            };
            // Draws the card outline plus a 3-pixel violet bar on the left edge, inset 10 pixels
            // from the top and bottom.
            _infoPanel.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(ClrBorder))
                    e.Graphics.DrawRoundedRect(pen, new Rectangle(0, 0, _infoPanel.Width - 1, _infoPanel.Height - 1), 5);
                using (var bar = new SolidBrush(ClrViolet))
                    e.Graphics.FillRoundedRect(bar, new Rectangle(0, 10, 3, _infoPanel.Height - 20), 2);
            };
            _panelMain.Controls.Add(_infoPanel);

            // Rows are 20 pixels apart, from 8 to 88, which fits five rows of 16-pixel values in
            // the 112-pixel card.
            InfoRow(_infoPanel, 8,  "🔷 Ensamblaje", _stem, infoW);
            InfoRow(_infoPanel, 28, "⚙ Configuración", _configName, infoW);
            InfoRow(_infoPanel, 48, "📁 Carpeta", _dir, infoW);
            InfoRow(_infoPanel, 68, "📦 Salida GLB", Path.GetFileName(_glbPath), infoW);
            InfoRow(_infoPanel, 88, "📄 Salida 3DCIM", Path.GetFileName(_dcimPath), infoW);

            _panelMain.Controls.Add(MakeSep(MX, 224, FormW - 48));

            // ── Texto descripción ───────────────────────────────────
            var lblDesc = new Label
            {
                Text =
                    "Se exportará el ensamblaje a GLB y se creará el archivo 3DCIM con la\n" +
                    "estructura completa de componentes, propiedades y vista 3D.",
                Font      = FSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                AutoSize  = false,
                Location  = new Point(MX, 232),
                Size      = new Size(infoW, BtnH),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _panelMain.Controls.Add(lblDesc);

            _panelMain.Controls.Add(MakeSep(MX, 278, FormW - 48));

            // ── Botones ─────────────────────────────────────────────
            _btnCancel = MakeBtn("Cancelar", MX, BtnY, 100, BtnH,
                Color.FromArgb(34, 16, 16), ClrRed);
            _btnCancel.Click += (s, e) => Close();
            _panelMain.Controls.Add(_btnCancel);

            // The export and open-folder buttons occupy the same rectangle; only one is visible at
            // a time, and the folder button appears only after a successful run.
            _btnExport = MakeBtn("Generar 3DCIM  ▶", FormW - MX - 190, BtnY, 190, BtnH,
                Color.FromArgb(24, 16, 48), ClrViolet);
            _btnExport.Font = FBold;
            _btnExport.Click += BtnExport_Click;
            _panelMain.Controls.Add(_btnExport);

            _btnOpenFolder = MakeBtn("📁  Abrir Carpeta", FormW - MX - 190, BtnY, 190, BtnH,
                ClrCard, ClrCyan);
            _btnOpenFolder.Visible = false;
            _btnOpenFolder.Click += (s, e) =>
            {
                // The /select switch opens the folder with the .3dcim file highlighted; any
                // failure to start Explorer is ignored.
                try { Process.Start("explorer.exe", "/select,\"" + _dcimPath + "\""); } catch { }
            };
            _panelMain.Controls.Add(_btnOpenFolder);

            // ── Timer spinner ───────────────────────────────────────
            _spinnerTimer = new System.Windows.Forms.Timer { Interval = 80 };
            _spinnerTimer.Tick += (s, e) =>
            {
                _spinnerIdx = (_spinnerIdx + 1) % Spinner.Length;
                // Only the text changes here, so the colour set by SetStatus stays; once a result
                // is recorded the tick leaves the final message alone.
                if (!_success && _errorMsg == null)
                    _lblStatus.Text = Spinner[_spinnerIdx] + "  Procesando...";
            };
        }

        // ── Helpers de UI ────────────────────────────────────────────
        private void InfoRow(Panel p, int top, string label, string value, int panelW)
        {
            p.Controls.Add(new Label
            {
                Text      = label,
                Font      = FSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                AutoSize  = true,
                Location  = new Point(12, top)
            });
            p.Controls.Add(new Label
            {
                Text      = TruncatePath(value, 55),
                Font      = FMono,
                ForeColor = ClrTextPri,
                BackColor = Color.Transparent,
                AutoSize  = false,
                Size      = new Size(panelW - 135, 16),
                Location  = new Point(130, top),
                TextAlign = ContentAlignment.MiddleLeft
            });
        }

        private Panel MakeSep(int x, int y, int w) => new Panel
        {
            Location  = new Point(x, y),
            Size      = new Size(w, 1),
            BackColor = ClrBorder
        };

        private Button MakeBtn(string text, int x, int y, int w, int h,
                               Color bg, Color fg)
        {
            return AlredexFormTheme.CreateActionButton(text, x, y, w, h, bg, fg, FNormal);
        }


        /// <summary>
        /// Keeps the end of the string, where the file name is. Example: a 60-character path with
        /// max 55 becomes "…" plus its last 54 characters, exactly 55 in total. Null becomes "".
        /// </summary>
        private static string TruncatePath(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? "";
            return "…" + s.Substring(s.Length - max + 1);
        }

        private void SetStatus(string text, Color color)
        {
            _lblStatus.Text      = text;
            _lblStatus.ForeColor = color;
        }

        // ── Evento exportar ──────────────────────────────────────────
        private void BtnExport_Click(object sender, EventArgs e)
        {
            _btnExport.Visible  = false;
            _btnCancel.Enabled  = false;
            _spinnerTimer.Start();
            SetStatus(Spinner[0] + "  Procesando...", ClrCyan);

            // La operación se ejecuta de forma síncrona después de un pequeño delay
            // para permitir que la UI se actualice visualmente antes de bloquear.
            BeginInvoke(new Action(() => RunExport()));
        }

        /// <summary>
        /// Runs on the UI thread via BeginInvoke; the short sleep plus DoEvents lets the spinner
        /// and status repaint before the long synchronous work starts.
        /// </summary>
        private void RunExport()
        {
            // Pequeño sleep para que la UI pueda repintar el spinner
            Thread.Sleep(40);
            Application.DoEvents();

            var (ok, err) = GenerarArchivo3DCIM();

            _spinnerTimer.Stop();

            // Success turns Cancel into Close and shows the folder button; failure shows the
            // message and brings the export button back so the user can retry.
            if (ok)
            {
                _success = true;
                SetStatus("✔  Archivo 3DCIM generado exitosamente.", ClrGreen);
                _btnCancel.Text    = "Cerrar";
                _btnCancel.Enabled = true;
                _btnOpenFolder.Visible = true;
            }
            else
            {
                _errorMsg = err;
                SetStatus("✖  " + err, ClrRed);
                _btnExport.Visible = true;
                _btnCancel.Enabled = true;
            }
        }

        // ════════════════════════════════════════════════════════════
        //  LÓGICA 3DCIM
        // ════════════════════════════════════════════════════════════

        private (bool ok, string error) GenerarArchivo3DCIM()
        {
            try
            {
                // 1) Exportar ensamblaje a GLB
                SetStatus(Spinner[2] + "  Exportando a GLB...", ClrCyan);
                Application.DoEvents();

                // This must come first, because LeerNodosMeshDelGLB reads mesh indexes from the
                // file written here.
                bool glbOk = ExportarGLB(_swModel, _glbPath);
                if (!glbOk) return (false, "No se pudo exportar el ensamblaje a formato GLB.");

                // 2) Obtener estructura de componentes
                SetStatus(Spinner[4] + "  Leyendo estructura de componentes...", ClrCyan);
                Application.DoEvents();

                var componentes = ObtenerEstructuraComponentes(_swModel);

                // 3) Capturar imagen (screenshot)
                SetStatus(Spinner[6] + "  Capturando imagen 3D...", ClrCyan);
                Application.DoEvents();

                string imageBase64 = CaptureImageBase64(_swApp, _swModel);

                // 4) Leer nodos mesh del GLB generado
                var GlbNodos = LeerNodosMeshDelGLB(_glbPath);

                // 5) Construir JSON
                SetStatus(Spinner[8] + "  Construyendo JSON...", ClrCyan);
                Application.DoEvents();

                var jsonObj = BuildJsonObject(_swModel, _configName, componentes, GlbNodos, imageBase64);
                string json = SimpleJson.Serialize(jsonObj, indented: true);

                // 6) Escribir archivo .3dcim
                File.WriteAllText(_dcimPath, json, Encoding.UTF8);

                return (true, null);
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Exportar3DCIM", "GenerarArchivo3DCIM");
                return (false, ex.Message);
            }
        }

        // ── Exportar GLB vía SolidWorks ──────────────────────────────
        private static bool ExportarGLB(ModelDoc2 swModel, string glbPath)
        {
            try
            {
                // Removing an older file first means any GLB read later in this run was written by
                // this export.
                if (File.Exists(glbPath)) File.Delete(glbPath);

                int exportError = 0, exportWarnings = 0;
                // SaveAs picks the output format from the file extension, so the .glb path alone
                // selects GLB output.
                bool ok = swModel.Extension.SaveAs(
                    glbPath,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_OverrideSaveEmodel),
                    null,
                    ref exportError,
                    ref exportWarnings
                );
                // Success requires both a true return and a zero error code; warnings are ignored.
                return ok && exportError == 0;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Exportar3DCIM", "ExportarGLB");
                Debug.Print("ExportarGLB: " + ex.Message);
                return false;
            }
        }

        // ── Estructura de componentes ────────────────────────────────
        private static Dictionary<string, object> ObtenerEstructuraComponentes(ModelDoc2 swModel)
        {
            var dict = new Dictionary<string, object>();
            try
            {
                // Si es un ensamblaje, forzamos a que resuelva componentes livianos
                if (swModel is AssemblyDoc assy)
                {
                    try
                    {
                        // Children whose model document cannot be obtained are skipped by
                        // RecorrerComponentes, so resolving lightweight components here keeps them
                        // in the list. Failures are ignored and the walk goes ahead with what is
                        // loaded.
                        assy.ResolveAllLightWeightComponents(true);
                        assy.ForceRebuild2(false);
                    }
                    catch { } // Ignorar si falla el rebuild (ej. piezas suprimidas)
                }

                Configuration configuration = swModel.ConfigurationManager.ActiveConfiguration;
                Component2 rootComponent = configuration.GetRootComponent3(true);

                string mainAssemblyName = Path.GetFileNameWithoutExtension(swModel.GetPathName());

                // Entrada raíz (índice 0 es "current", índice 1 es el ensamblaje padre)
                dict["0"] = new Dictionary<string, object>
                {
                    ["ComponentName"]   = mainAssemblyName,
                    ["FullPath"]        = swModel.GetPathName(),
                    ["Configuration"]   = configuration.Name,
                    ["ModelName"]       = mainAssemblyName,
                    ["Extension"]       = "SLDASM",
                    ["DocType"]         = "assy",
                    ["Quantity"]        = 1,
                    ["Level"]           = 0,
                    ["ParentId"]        = 0,
                    ["ComponentId"]     = 0
                };

                // Passed by ref so numbering keeps increasing across all recursion levels, which
                // keeps every ComponentId unique.
                int id = 1;
                RecorrerComponentes(rootComponent, dict, ref id, 0, 1, mainAssemblyName);
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Exportar3DCIM", "ObtenerEstructuraComponentes");
                Debug.Print("ObtenerEstructuraComponentes: " + ex.Message);
            }
            return dict;
        }

        /// <summary>
        /// Depth-first pre-order numbering: each child gets its id before its own children.
        /// Example: subassembly S with parts P1 and P2, followed by part Q, gives S=1, P1=2, P2=3
        /// and Q=4. P1 and P2 get ParentId 1 and Level 2; S and Q get ParentId 0 and Level 1.
        /// </summary>
        private static void RecorrerComponentes(
            Component2 comp,
            Dictionary<string, object> dict,
            ref int id,
            int parentId,
            int level,
            string mainAssemblyName)
        {
            try
            {
                if (comp == null) return;

                object[] children = comp.GetChildren() as object[];
                if (children == null) return;

                foreach (var ch in children)
                {
                    try
                    {
                        var child = ch as Component2;
                        // Skipping here also drops the whole subtree, because recursion happens
                        // only after an entry is added.
                        if (child == null || child.IsSuppressed() || child.ExcludeFromBOM)
                            continue;

                        var childDoc = child.GetModelDoc2() as ModelDoc2;
                        if (childDoc == null) continue;

                        string componentName = child.Name2;
                        // Name2 can contain "/" for nested instances; BuildNodes later takes only
                        // the text after the last "/" as the node name.
                        string uniqueInstanceId = mainAssemblyName + "/" + componentName;
                        string fullPath     = childDoc.GetPathName();
                        string modelNamePart = Path.GetFileNameWithoutExtension(fullPath);
                        // Extension without the dot, upper-cased, e.g. "SLDPRT"; it becomes part
                        // of compositeKey.
                        string extension    = Path.GetExtension(fullPath).TrimStart('.').ToUpper();

                        // Anything that is neither assembly nor part stays "other" and is treated
                        // as not selectable in BuildNodes.
                        string docType = "other";
                        int swDocType = childDoc.GetType();
                        if      (swDocType == (int)swDocumentTypes_e.swDocASSEMBLY) docType = "assy";
                        else if (swDocType == (int)swDocumentTypes_e.swDocPART)     docType = "part";

                        var entry = new Dictionary<string, object>
                        {
                            ["ComponentName"]    = componentName,
                            ["FullPath"]         = fullPath,
                            ["Configuration"]    = child.ReferencedConfiguration,
                            ["ModelName"]        = modelNamePart,
                            ["UniqueInstanceId"] = uniqueInstanceId,
                            ["Extension"]        = extension,
                            ["DocType"]          = docType,
                            ["Quantity"]         = 1,
                            ["Level"]            = level,
                            ["ParentId"]         = parentId,
                            ["ComponentId"]      = id
                        };

                        // Plano asociado
                        string rutaPlano = ObtenerRutaPlano(childDoc, child.ReferencedConfiguration);
                        if (!string.IsNullOrEmpty(rutaPlano))
                            entry["RutaPlano"] = rutaPlano;

                        dict[id.ToString()] = entry;

                        // Captured before the increment so the nested call receives this entry's
                        // id as the parent of its children.
                        int myCompId = id;
                        id++;

                        // Recursive si es ensamblaje anidado
                        if (swDocType == (int)swDocumentTypes_e.swDocASSEMBLY)
                            RecorrerComponentes(child, dict, ref id, myCompId, level + 1, mainAssemblyName);
                    }
                    catch (Exception ex)
                    {
                        PluginTelemetry.ReportException(ex, "Exportar3DCIM", "RecorrerComponentes");
                        Debug.Print($"RecorrerComponentes nivel {level}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Exportar3DCIM", "RecorrerComponentes");
                Debug.Print("RecorrerComponentes: " + ex.Message);
            }
        }

        // ── Imagen base64 via ShowNamedView2 ────────────────────────
        private static string CaptureImageBase64(SldWorks swApp, ModelDoc2 swModel)
        {
            try
            {
                // Mostrar vista isométrica y zoom
                swModel.ShowNamedView2("", (int)swStandardViews_e.swIsometricView);
                swModel.ViewZoomtofit2();

                // The random name's extension is stripped and replaced with .png so SaveAs writes
                // a PNG image.
                string tempPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".png");
                
                // Guardar como PNG usando la extensión de guardado
                int err = 0, warn = 0;
                bool saved = swModel.Extension.SaveAs(
                    tempPath,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)(swSaveAsOptions_e.swSaveAsOptions_Silent),
                    null,
                    ref err,
                    ref warn
                );

                if (!saved || !File.Exists(tempPath)) return "";

                var bytes = File.ReadAllBytes(tempPath);
                string base64 = Convert.ToBase64String(bytes);
                
                // The bytes are already in memory, so failing to delete the temporary file does
                // not affect the result.
                try { File.Delete(tempPath); } catch { }
                
                return "data:image/png;base64," + base64;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Exportar3DCIM", "CaptureImageBase64");
                Debug.Print("CaptureImageBase64: " + ex.Message);
                return "";
            }
        }

        // ── Leer nodos mesh del GLB ──────────────────────────────────
        private static Dictionary<string, int> LeerNodosMeshDelGLB(string glbPath)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(glbPath)) return map;
                byte[] bytes = File.ReadAllBytes(glbPath);
                // Under 20 bytes there is no chunk data to read.
                if (bytes.Length < 20) return map;

                // In the binary glTF layout, the 12-byte header is followed by the first chunk's
                // length at offset 12 and its data at offset 20; that data is read here as JSON
                // text.
                int jsonLen = BitConverter.ToInt32(bytes, 12);
                if (bytes.Length < 20 + jsonLen) return map;

                string jsonText = Encoding.UTF8.GetString(bytes, 20, jsonLen);
                int nodesIdx = jsonText.IndexOf("\"nodes\"", StringComparison.Ordinal);
                if (nodesIdx < 0) return map;

                int start = jsonText.IndexOf('[', nodesIdx);
                if (start < 0) return map;

                // Counts brackets to find the one that closes the nodes array. Example:
                // "[{"children":[1,2]}]" goes to depth 1, 2, 1, 0 and ends at the final "]". If
                // depth never returns to 0, end stays at start and the block is just "[", which
                // gives no matches.
                int depth = 0, end = start;
                for (int i = start; i < jsonText.Length; i++)
                {
                    if (jsonText[i] == '[') depth++;
                    else if (jsonText[i] == ']') { depth--; if (depth == 0) { end = i; break; } }
                }

                string nodesBlock = jsonText.Substring(start, end - start + 1);
                // Accepts "name" and "mesh" in either order within one object without crossing a
                // "}". {"name":"Part1-1","mesh":3} fills n and m, and {"mesh":0,"name":"X"} fills
                // m2 and n2.
                var nodeRegex = new Regex(
                    @"""name""\s*:\s*""(?<n>[^""]+)""[^}]*""mesh""\s*:\s*(?<m>\d+)|""mesh""\s*:\s*(?<m2>\d+)[^}]*""name""\s*:\s*""(?<n2>[^""]+)""",
                    RegexOptions.Singleline
                );

                foreach (Match m in nodeRegex.Matches(nodesBlock))
                {
                    string name    = m.Groups["n"].Success ? m.Groups["n"].Value : m.Groups["n2"].Value;
                    string meshStr = m.Groups["m"].Success ? m.Groups["m"].Value : m.Groups["m2"].Value;
                    // Nodes without a mesh never match. When two nodes share a name, the later
                    // one's mesh index wins.
                    if (!string.IsNullOrEmpty(name) && int.TryParse(meshStr, out int meshIdx))
                        map[name] = meshIdx;
                }
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Exportar3DCIM", "LeerNodosMeshDelGLB");
                Debug.Print("LeerNodosMeshDelGLB: " + ex.Message);
            }
            return map;
        }

        // ── Construir JSON del objeto ────────────────────────────────
        private Dictionary<string, object> BuildJsonObject(
            ModelDoc2 swModel,
            string configName,
            Dictionary<string, object> componentes,
            Dictionary<string, int> meshMap,
            string imageBase64)
        {
            var fileData = new Dictionary<string, object>
            {
                ["ModelName"]  = _stem,
                ["Configuration"] = configName,
                ["Extension"]  = "SLDASM",
                ["Path3dcim"]  = _stem + "-" + configName + "-assy"
            };

            var nodes = BuildNodes(componentes, meshMap);
            if (nodes.Count > 0)
                fileData["nodes"] = nodes;

            if (!string.IsNullOrEmpty(imageBase64))
                fileData["image"] = imageBase64;

            // Propiedades del modelo
            var props = GetCustomProperties(swModel);

            var root = new Dictionary<string, object>
            {
                ["FileData"]   = fileData,
                ["properties"] = props
            };

            return root;
        }

        /// <summary>
        /// Node order is: "current" at index 0, the assembly at index 1, then one node per
        /// component at index ComponentId + 1. Children arrays are added at the end, once every
        /// node exists.
        /// </summary>
        private static List<object> BuildNodes(
            Dictionary<string, object> componentes,
            Dictionary<string, int> meshMap)
        {
            var nodes = new List<object>();

            // Nodo raíz especial
            nodes.Add(new Dictionary<string, object>
            {
                ["index"]                = 0,
                ["name"]                 = "current",
                ["isSelectableComponent"] = false,
                ["isRoot"]               = true
            });

            // Ensamblaje actual (padre inmediato)
            if (componentes.ContainsKey("0"))
            {
                var sysAsm = (Dictionary<string, object>)componentes["0"];
                nodes.Add(new Dictionary<string, object>
                {
                    ["index"]                = 1,
                    ["name"]                 = sysAsm["ModelName"],
                    ["isSelectableComponent"] = false,
                    ["isRoot"]               = true
                });
            }

            // Componentes reales (ComponentId > 0)
            var sortedComponents = componentes
                .Where(kv => Convert.ToInt32(((Dictionary<string, object>)kv.Value)["ComponentId"]) > 0)
                .OrderBy(kv => Convert.ToInt32(((Dictionary<string, object>)kv.Value)["ComponentId"]))
                .ToList();

            foreach (var kv in sortedComponents)
            {
                try
                {
                    var c           = (Dictionary<string, object>)kv.Value;
                    int compId      = Convert.ToInt32(c["ComponentId"]);
                    string compName = c["ComponentName"].ToString();

                    // Nombre interno (último segmento del path)
                    string internalName = compName.Contains("/")
                        ? compName.Substring(compName.LastIndexOf('/') + 1)
                        : compName;

                    bool isPart = c["DocType"].ToString()
                        .Equals("part", StringComparison.OrdinalIgnoreCase);

                    var node = new Dictionary<string, object>
                    {
                        ["index"]                 = compId + 1,
                        ["name"]                  = internalName,
                        ["isSelectableComponent"] = isPart,
                        ["isRoot"]                = false,
                        ["FullPath"]              = c["UniqueInstanceId"],
                        ["uniqueInstanceId"]      = c["UniqueInstanceId"],
                        ["Configuration"]         = c["Configuration"],
                        ["Extension"]             = c["Extension"],
                        ["ModelName"]             = c["ModelName"],
                        ["Path3dcim"]             = $"{c["ModelName"]}-{c["Configuration"]}{(isPart ? "-part" : "-assy")}"
                    };

                    // Only parts get a mesh index, and only when their short name matches a GLB
                    // node name.
                    if (isPart && meshMap.ContainsKey(internalName))
                        node["mesh"] = meshMap[internalName];

                    // Padre
                    int parentId = Convert.ToInt32(c["ParentId"]);
                    // Top-level components have ParentId 0, so their parent data comes from the
                    // assembly entry "0".
                    if (parentId >= 0 && componentes.ContainsKey(parentId.ToString()))
                    {
                        var parent = (Dictionary<string, object>)componentes[parentId.ToString()];
                        node["FileNameParent"]  = parent["ModelName"];
                        node["ParentConfigName"] = parent["Configuration"];
                    }

                    // Example: "Bracket|Default|SLDPRT"; instances of the same file and
                    // configuration share this key.
                    node["compositeKey"] = $"{c["ModelName"]}|{c["Configuration"]}|{c["Extension"]}";
                    nodes.Add(node);
                }
                catch (Exception ex)
                {
                    PluginTelemetry.ReportException(ex, "Exportar3DCIM", "BuildNodes");
                    Debug.Print("BuildNodes kv: " + ex.Message);
                }
            }

            AgregarChildren(nodes, componentes);
            return nodes;
        }

        /// <summary>
        /// Writes node indexes, not ComponentIds, into the children arrays. With the S/P1/P2/Q
        /// example, index 1 gets [2,5] and S, at index 2, gets [3,4].
        /// </summary>
        private static void AgregarChildren(
            List<object> nodes,
            Dictionary<string, object> componentes)
        {
            // Raíz → hijos del padre inmediato
            var rootNode = nodes.FirstOrDefault(n =>
                Convert.ToInt32(((Dictionary<string, object>)n)["index"]) == 1) as Dictionary<string, object>;

            if (rootNode != null)
            {
                // Only components with ParentId 0 and ComponentId above 0, so the assembly entry,
                // which also has ParentId 0, is not listed as its own child.
                var rootChildren = componentes.Values
                    .Cast<Dictionary<string, object>>()
                    .Where(c => Convert.ToInt32(c["ParentId"]) == 0 &&
                                Convert.ToInt32(c["ComponentId"]) > 0)
                    .Select(c => Convert.ToInt32(c["ComponentId"]) + 1)
                    .OrderBy(x => x)
                    .ToArray();

                if (rootChildren.Length > 0)
                    rootNode["children"] = rootChildren;
            }

            foreach (var n in nodes)
            {
                if (!(n is Dictionary<string, object> node)) continue;
                int myIdx = Convert.ToInt32(node["index"]);
                // Index 0 ("current") gets no children array, and index 1 was handled above.
                if (myIdx <= 1) continue;

                // Reverses index = ComponentId + 1 to find which entries name this node as parent.
                int myCompId = myIdx - 1;
                var hijos = componentes.Values
                    .Cast<Dictionary<string, object>>()
                    .Where(c => Convert.ToInt32(c["ParentId"]) == myCompId)
                    .Select(c => Convert.ToInt32(c["ComponentId"]) + 1)
                    .OrderBy(x => x)
                    .ToArray();

                if (hijos.Length > 0)
                    node["children"] = hijos;
            }
        }

        // ── Propiedades del modelo ───────────────────────────────────
        private static Dictionary<string, object> GetCustomProperties(ModelDoc2 swModel)
        {
            var props = new Dictionary<string, object>();
            try
            {
                var cpm = swModel.Extension.get_CustomPropertyManager("");
                if (cpm == null || cpm.Count == 0) return props;

                object names = null, types = null, values = null, resVals = null, resValsEval = null;
                // Only the names array is used; each value is then read one at a time with Get2.
                cpm.GetAll3(ref names, ref types, ref values, ref resVals, ref resValsEval);
                if (names == null) return props;

                string[] nameArr = names as string[];
                if (nameArr == null) return props;

                foreach (string propName in nameArr)
                {
                    try
                    {
                        cpm.Get2(propName, out string val, out string resVal);
                        props[propName] = string.IsNullOrEmpty(resVal) ? val : resVal;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Exportar3DCIM", "GetCustomProperties");
                Debug.Print("GetCustomProperties: " + ex.Message);
            }
            return props;
        }

        // ── Ruta del plano asociado ──────────────────────────────────
        private static string ObtenerRutaPlano(ModelDoc2 swModel, string config)
        {
            try
            {
                string dir   = Path.GetDirectoryName(swModel.GetPathName());
                string stem  = Path.GetFileNameWithoutExtension(swModel.GetPathName());

                // Devuelve la ruta del plano (.slddrw) si existe, según el origen del número de pieza
                Configuration cfg = swModel.GetConfigurationByName(config) as Configuration
                                    ?? swModel.GetActiveConfiguration() as Configuration;
                string drawingName = "";

                if (cfg != null)
                {
                    switch ((BomPartNoSource)cfg.BOMPartNoSource)
                    {
                        case BomPartNoSource.File:
                            drawingName = stem; break;
                        case BomPartNoSource.Configuration:
                            drawingName = cfg.Name; break;
                        case BomPartNoSource.ParentConfig:
                            // Uses the parent configuration's name; with no parent the name stays
                            // empty and no path is returned.
                            var parent = cfg.GetParent() as Configuration;
                            drawingName = parent?.Name ?? ""; break;
                        case BomPartNoSource.AlternateName:
                            drawingName = cfg.AlternateName; break;
                    }
                }

                if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(drawingName))
                {
                    string pathPlano = Path.Combine(dir, drawingName + ".slddrw");
                    if (File.Exists(pathPlano)) return pathPlano;
                }
            }
            catch { }
            return string.Empty;
        }

        // ── Sanitizar nombres de archivo/string ──────────────────────
        internal static string LimpiarNombreArchivo(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(s.ToLower());
            string extra = " .-()\\/,;:/[]{}*?<>|\"'";
            foreach (char c in extra) sb.Replace(c, '_');
            foreach (char c in invalid) sb.Replace(c, '_');
            return Regex.Replace(sb.ToString(), "_+", "_").Trim('_');
        }

        // ── Limpieza ─────────────────────────────────────────────────
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _spinnerTimer?.Stop();
                _spinnerTimer?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
