/*
 * Exports the active SolidWorks document to a standalone HTML file through the eDrawings
 * EModelView ActiveX control, which is reached only through reflection. The constructor reads the
 * active document, its saved path and active configuration, and proposes a destination next to the
 * model. BuildUI then lays out fixed-position controls. The export click validates the path,
 * switches the dialog to a busy state, starts the spinner and posts RunExport. RunExport calls
 * ExportarHtml synchronously; that method hosts the control hidden, opens the model, saves it as
 * HTML, closes it and returns a success/error pair. The result is shown through the shared
 * _destPath, _success and _errorMsg fields, which the spinner tick and the open buttons also read.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    /// <summary>AxHost mínimo para instanciar EModelView dinámicamente.</summary>
    internal sealed class EModelViewHost : AxHost
    {
        /// <summary>
        /// Hands the CLSID string to AxHost, which uses it to identify the ActiveX control to
        /// create.
        /// </summary>
        public EModelViewHost(string clsid) : base(clsid) { }
        /// <summary>
        /// Exposes the protected AxHost.GetOcx so ExportarHtml can get the underlying COM object
        /// and drive it by reflection.
        /// </summary>
        public object GetOcxInstance() => GetOcx();
    }

    /// <summary>
    /// Formulario para exportar el modelo 3D activo a HTML interactivo
    /// usando la API EModelView de eDrawings (solo late binding).
    /// Genera un fichero .html con el visor 3D embebido que se puede abrir en el navegador.
    /// </summary>
    // CA1031: UI lifecycle and activation boundary; specific failures are mapped for the user.
#pragma warning disable CA1031
    public class FormExportarHTML : Form
    {
        // ── API ────────────────────────────────────────────────────
        private readonly SldWorks _swApp;
        /// <summary>
        /// Captured once in the constructor; the dialog always exports the document that was active
        /// when it opened, even if the user switches documents later.
        /// </summary>
        private readonly ModelDoc2 _swModel;
        private readonly string   _modelPath;
        /// <summary>
        /// Used in the default file name and in the header and info labels; it is not passed to the
        /// export call.
        /// </summary>
        private readonly string   _configName;

        // ── UI ─────────────────────────────────────────────────────
        private Panel   _panelMain;
        private Label   _lblIcon, _lblTitle, _lblStatus;
        private Label   _lblDest;
        private TextBox _txtDest;
        private Button  _btnBrowse, _btnExport, _btnCancel;
        private Button  _btnOpenBrowser, _btnOpenFolder;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread between messages.
        /// </summary>
        private Timer   _spinnerTimer;
        /// <summary>
        /// Index into _spinnerFrames, kept in range 0 to 9 by the modulo in the Tick handler.
        /// </summary>
        private int     _spinnerIdx;
        private static readonly string[] _spinnerFrames = new[] { "⠋","⠙","⠹","⠸","⠼","⠴","⠦","⠧","⠇","⠏" };

        // ── Theme ──────────────────────────────────────────────────
        private static readonly Color  ClrBg        = Color.FromArgb(14, 15, 23);
        private static readonly Color  ClrCard      = Color.FromArgb(22, 24, 38);
        private static readonly Color  ClrBorder    = Color.FromArgb(32, 35, 54);
        private static readonly Color  ClrCyan      = Color.FromArgb(0, 210, 215);
        private static readonly Color  ClrAmber     = Color.FromArgb(255, 193, 37);
        private static readonly Color  ClrGreen     = Color.FromArgb(48, 196, 119);
        private static readonly Color  ClrRed       = Color.FromArgb(232, 78, 78);
        private static readonly Color  ClrTextPrim  = Color.FromArgb(228, 230, 244);
        private static readonly Color  ClrTextSec   = Color.FromArgb(110, 115, 155);
        private static readonly Font FontTitle      = new Font("Segoe UI", 13, FontStyle.Bold);
        private static readonly Font FontNormal     = new Font("Segoe UI", 9,  FontStyle.Regular);
        private static readonly Font FontSmall      = new Font("Segoe UI", 8,  FontStyle.Regular);
        private static readonly Font FontBold       = new Font("Segoe UI", 9,  FontStyle.Bold);
        private static readonly Font FontMono       = new Font("Consolas",   8.5f, FontStyle.Regular);
        private static readonly Font FontIcon       = new Font("Segoe UI Symbol", 22, FontStyle.Regular);

        // Layout (single source of truth)
        private const int FormW  = 540;
        private const int MX     = 24;    // left/right margin
        /// <summary>
        /// Shared by all four action buttons, so the Cancelar, Navegador and Carpeta buttons and
        /// the export button sit on one row.
        /// </summary>
        private const int BtnY   = 268;   // button row y
        private const int BtnH   = 36;
        private const int WCerrar    = 100;  // width of Cancelar/Cerrar button
        private const int GapBtn     = 12;   // gap between buttons & margins

        /// <summary>
        /// Starts as the suggested path and is replaced by the normalized text box value on each
        /// export. The open-browser and open-folder handlers read it after a successful export.
        /// </summary>
        private string _destPath  = null;
        /// <summary>
        /// Set only after a successful export; once true, the spinner tick stops rewriting the
        /// status label.
        /// </summary>
        private bool   _success   = false;
        /// <summary>
        /// Holds the last failure message; any non-null value also stops the spinner tick from
        /// writing to the status label.
        /// </summary>
        private string _errorMsg  = null;

        // ————————————————————————————————————————————————————————————————
        // Construcción – parámetros de layout
        // ————————————————————————————————————————————————————————————————
        private const int WNavegador = 196;
        private const int XCerrar    = MX;                              // 24
        /// <summary>
        /// 24 + 100 + 12 = 136, so the browser button starts one gap after Cerrar.
        /// </summary>
        private const int XNavegador = XCerrar + WCerrar + GapBtn;     // 136
        /// <summary>
        /// 136 + 196 + 12 = 344; with WCarpeta 172 the folder button ends at 516, which is FormW −
        /// MX.
        /// </summary>
        private const int XCarpeta   = XNavegador + WNavegador + GapBtn; // 344
        private const int WCarpeta   = 172;

        public FormExportarHTML(SldWorks swApp)
        {
            // Throws before any UI is built, so callers must be ready for construction to fail
            // when there is no application, no active document or no saved path.
            _swApp   = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _swModel = swApp.ActiveDoc as ModelDoc2
                       ?? throw new InvalidOperationException("No hay ningún documento activo en SolidWorks.");
            // An unsaved document returns an empty or blank path, and the export needs a file on
            // disk to open, so that case is rejected.
            _modelPath = _swModel.GetPathName();
            if (string.IsNullOrWhiteSpace(_modelPath))
                throw new InvalidOperationException("El documento activo no tiene ruta guardada. Guárdalo primero.");

            var activeCfg = _swModel.GetActiveConfiguration() as Configuration;
            // Falls back to the literal "Default" when no active configuration can be read; this
            // only affects labels and the default file name.
            _configName   = activeCfg?.Name ?? "Default";

            // Ruta destino por defecto
            var dir  = Path.GetDirectoryName(_modelPath);
            var name = Path.GetFileNameWithoutExtension(_modelPath);
            // For example, a model saved as Bracket.SLDPRT with configuration "Default" yields
            // Bracket-Default.html in the same folder.
            _destPath = Path.Combine(dir, $"{name}-{_configName}.html");

            // Built after the fields are set, because BuildUI reads _modelPath, _configName and
            // _destPath to fill its labels and text box.
            BuildUI();
            AlredexFormTheme.TryApplyWindowIcon(this);
        }
        // ————————————————————————————————————————————————————————————————
        // Construcción de la UI
        // ————————————————————————————————————————————————————————————————
        private void BuildUI()
        {
            Text              = "Exportar Modelo 3D a HTML — AlredexTools";
            FormBorderStyle   = FormBorderStyle.FixedDialog;
            MaximizeBox       = false;
            MinimizeBox       = false;
            StartPosition     = FormStartPosition.CenterParent;
            BackColor         = ClrBg;
            Font              = FontNormal;
            // The height of 350 leaves room below the button row, which starts at y=268 and is 36
            // px tall.
            ClientSize        = new Size(FormW, 350);

            _panelMain = new Panel { Dock = DockStyle.Fill, BackColor = ClrBg };
            // Draws the outer rounded border inset by one pixel, so the stroke stays inside the
            // panel's client area.
            _panelMain.Paint += (s, e) =>
            {
                var g = e.Graphics;
                var r = _panelMain.ClientRectangle;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var p = new Pen(ClrBorder);
                g.DrawRoundedRect(p, new Rectangle(1, 1, r.Width - 2, r.Height - 2), 6);
            };
            Controls.Add(_panelMain);

            // ── Cabecera ──────────────────────────────────────────────────
            _lblIcon = new Label
            {
                Text = "🌐", Font = FontIcon, ForeColor = ClrAmber, BackColor = Color.Transparent,
                AutoSize = true, Location = new Point(MX, 22)
            };
            _panelMain.Controls.Add(_lblIcon);

            _lblTitle = new Label
            {
                Text = "Exportar HTML 3D", Font = FontTitle, ForeColor = ClrTextPrim,
                BackColor = Color.Transparent, AutoSize = true, Location = new Point(68, 24)
            };
            _panelMain.Controls.Add(_lblTitle);

            _lblStatus = new Label
            {
                Text = $"Modelo: {Path.GetFileName(_modelPath)}   ·   Config: {_configName}",
                Font = FontSmall, ForeColor = ClrTextSec,
                BackColor = Color.Transparent, AutoSize = true, Location = new Point(69, 52)
            };
            _panelMain.Controls.Add(_lblStatus);

            // Separador
            var sep1 = MakeSep(MX, 82, FormW - MX * 2);
            _panelMain.Controls.Add(sep1);

            // ── Ruta de destino ───────────────────────────────────────────
            _lblDest = new Label
            {
                Text = "Guardar HTML en:", Font = FontBold, ForeColor = ClrCyan,
                BackColor = Color.Transparent, AutoSize = true, Location = new Point(MX, 102)
            };
            _panelMain.Controls.Add(_lblDest);

            // 540 − 2·24 − 42 = 450 px, which leaves space for the browse button to its right.
            int destTbW = FormW - MX * 2 - 42;   // 426
            _txtDest = new TextBox
            {
                Text = _destPath, Font = FontMono, ForeColor = ClrTextPrim, BackColor = ClrCard,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(MX, 124), Size = new Size(destTbW, 22)
            };
            _panelMain.Controls.Add(_txtDest);

            // Placed 8 px right of the text box, at x = 24 + 450 + 8 = 482, and 2 px higher so it
            // lines up with the 22 px box.
            _btnBrowse = MakeBtn("…", MX + destTbW + 8, 122, 58, 26, ClrCard, ClrTextSec);
            _btnBrowse.Click += BtnBrowse_Click;
            _panelMain.Controls.Add(_btnBrowse);

            // ── Info del modelo ───────────────────────────────────────────
            int infoW = FormW - MX * 2;   // 492
            var infoPanel = new Panel
            {
                Location  = new Point(MX, 162),
                Size      = new Size(infoW, 68),
                BackColor = ClrCard
            };
            // Outlines the info card and paints a thin amber bar on its left edge, 10 px from the
            // top and bottom.
            infoPanel.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var p = new Pen(ClrBorder);
                g.DrawRoundedRect(p, new Rectangle(0, 0, infoPanel.Width - 1, infoPanel.Height - 1), 5);
                using var accent = new SolidBrush(ClrAmber);
                g.FillRoundedRect(accent, new Rectangle(0, 10, 3, infoPanel.Height - 20), 2);
            };
            _panelMain.Controls.Add(infoPanel);

            // Rows at 6, 28 and 50 px fit the three 16 px value labels inside the 68 px card.
            InfoRow(infoPanel,  6, "📄 Archivo",  Path.GetFileName(_modelPath), infoW);
            InfoRow(infoPanel, 28, "⚙ Configuración", _configName, infoW);
            InfoRow(infoPanel, 50, "📁 Carpeta",  Path.GetDirectoryName(_modelPath), infoW);

            // Separador antes de los botones — sep1 está en y=82
            var sep2 = MakeSep(MX, 246, FormW - MX * 2);
            _panelMain.Controls.Add(sep2);

            // ── Botones ───────────────────────────────────────────────────
            _btnCancel = MakeBtn("Cancelar", XCerrar, BtnY, WCerrar, BtnH,
                Color.FromArgb(34, 16, 16), ClrRed);
            // Closes the dialog whether it is used as Cancelar or, after success, as Cerrar.
            _btnCancel.Click += (s, e) => Close();
            _panelMain.Controls.Add(_btnCancel);

            // x = 540 − 24 − 200 = 316, so its right edge lines up with the folder button. It
            // overlaps the browser and folder slots, which is possible because it is hidden
            // whenever those are shown.
            _btnExport = MakeBtn("Exportar HTML  ▶", FormW - MX - 200, BtnY, 200, BtnH,
                Color.FromArgb(24, 48, 26), ClrGreen);
            _btnExport.Font = FontBold;
            _btnExport.Click += BtnExport_Click;
            _panelMain.Controls.Add(_btnExport);

            _btnOpenBrowser = MakeBtn("🌐  Abrir en Navegador", XNavegador, BtnY, WNavegador, BtnH,
                Color.FromArgb(20, 40, 32), ClrGreen);
            // The browser and folder buttons start hidden and are shown only by RunExport after a
            // successful export.
            _btnOpenBrowser.Visible = false;
            // Opens the HTML file with its associated application. Any failure is swallowed, so
            // nothing is reported to the user.
            _btnOpenBrowser.Click += (s, e) => { try { System.Diagnostics.Process.Start(_destPath); } catch { } };
            _panelMain.Controls.Add(_btnOpenBrowser);

            _btnOpenFolder = MakeBtn("📁  Abrir Carpeta", XCarpeta, BtnY, WCarpeta, BtnH,
                ClrCard, ClrCyan);
            _btnOpenFolder.Visible = false;
            _btnOpenFolder.Click += (s, e) =>
            {
                // The /select switch opens Explorer on the containing folder with the exported
                // file highlighted.
                try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{_destPath}\""); } catch { }
            };
            _panelMain.Controls.Add(_btnOpenFolder);

            // ── Spinner timer ─────────────────────────────────────────────
            _spinnerTimer = new Timer { Interval = 80 };
            _spinnerTimer.Tick += (s, e) =>
            {
                _spinnerIdx = (_spinnerIdx + 1) % _spinnerFrames.Length;
                // Only the label text is rewritten here; the cyan color comes from the SetStatus
                // call made when the export starts.
                if (!_success && _errorMsg == null)
                    _lblStatus.Text = $"{_spinnerFrames[_spinnerIdx]}  Exportando...";
            };
        }

        /// <summary>
        /// The caption sits at x=12, and the value at x=120 with a fixed width of panelW − 130 (362
        /// for the 492 px card). Long values such as folder paths are therefore clipped instead of
        /// widening the card.
        /// </summary>
        private void InfoRow(Panel parent, int top, string label, string value, int panelW)
        {
            parent.Controls.Add(new Label
            {
                Text = label, Font = FontSmall, ForeColor = ClrTextSec,
                BackColor = Color.Transparent, AutoSize = true,
                Location = new Point(GapBtn, top)
            });
            parent.Controls.Add(new Label
            {
                Text = value, Font = FontSmall, ForeColor = ClrTextPrim,
                BackColor = Color.Transparent, AutoSize = false,
                Size = new Size(panelW - 130, 16),
                Location = new Point(120, top),
                TextAlign = ContentAlignment.MiddleLeft
            });
        }

        private Panel MakeSep(int x, int y, int w) => new Panel
        {
            Location = new Point(x, y), Size = new Size(w, 1), BackColor = ClrBorder
        };

        private Button MakeBtn(string text, int x, int y, int w, int h, Color bg, Color fg)
        {
            // All buttons share the theme helper and the normal font; callers adjust font or
            // visibility afterwards when needed.
            return AlredexFormTheme.CreateActionButton(text, x, y, w, h, bg, fg, FontNormal);
        }

        // ————————————————————————————————————————————————————————————————
        // Eventos
        // ————————————————————————————————————————————————————————————————
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using var dlg = new SaveFileDialog
            {
                Title       = "Guardar HTML 3D",
                Filter      = "Archivo HTML (*.html)|*.html|Todos (*.*)|*.*",
                FileName    = Path.GetFileName(_txtDest.Text),
                InitialDirectory = Path.GetDirectoryName(_txtDest.Text)
            };
            if (dlg.ShowDialog() == DialogResult.OK)
                _txtDest.Text = dlg.FileName;
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            // Trimmed so surrounding spaces neither end up in the file name nor defeat the blank
            // check.
            string dest = _txtDest.Text.Trim();
            if (string.IsNullOrWhiteSpace(dest))
            {
                SetStatus("⚠  Indica una ruta de destino válida.", ClrAmber);
                return;
            }

            _destPath = dest;
            // The extension is appended when missing: "model" becomes "model.html", while
            // "model.HTML" is kept as is because the comparison ignores case.
            if (!_destPath.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                _destPath += ".html";

            // Crear directorio si no existe
            var dir = Path.GetDirectoryName(_destPath);
            // A bare file name has no directory part, so creation is skipped and the path stays
            // relative.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                try { Directory.CreateDirectory(dir); }
                catch { SetStatus("✖  No se pudo crear la carpeta destino.", ClrRed); return; }
            }

            SetControlsEnabled(false);
            // Hidden, not just disabled, so it cannot be clicked again while RunExport is pending;
            // it comes back only on failure.
            _btnExport.Visible   = false;
            _spinnerTimer.Start();
            SetStatus($"{_spinnerFrames[0]}  Exportando...", ClrCyan);
            // Posted instead of called directly, so the click handler returns first and the busy
            // state set above can be processed before the long synchronous export starts.
            BeginInvoke(new Action(RunExport));
        }

        private void RunExport()
        {
            // The short pause and DoEvents let pending paint messages run, so the spinner text and
            // the hidden export button are drawn before the UI thread blocks in ExportarHtml.
            System.Threading.Thread.Sleep(50);
            Application.DoEvents();

            // Runs on the UI thread and blocks it until the EModelView calls return.
            var (success, error) = ExportarHtml(_modelPath, _destPath);

            _spinnerTimer.Stop();

            if (success)
            {
                _success = true;
                SetStatus($"✔  ¡Exportación completada exitosamente!", ClrGreen);
                _lblDest.Text = "Archivo guardado en:";
                _txtDest.Text = _destPath;
                // After success the export button stays hidden, and the same left button now just
                // closes the dialog.
                _btnCancel.Text    = "Cerrar";
                _btnCancel.Enabled = true;
                _btnOpenBrowser.Visible = true;
                _btnOpenFolder.Visible  = true;
            }
            else
            {
                _errorMsg = error;
                SetStatus($"✖  Error: {error}", ClrRed);
                // On failure the path controls are re-enabled and the export button reappears, so
                // the user can change the path and try again.
                SetControlsEnabled(true);
                _btnExport.Visible = true;
            }
        }

        // ————————————————————————————————————————————————————————————————
        // Lógica EModelView (solo late binding — sin referencias tipadas)
        // ————————————————————————————————————————————————————————————————

        private (bool success, string error) ExportarHtml(string modelPath, string destHtmlPath)
        {
            // Declared outside the try so the finally block can remove and dispose the host on
            // every path after it is created, including the early return for a null instance.
            EModelViewHost axHost = null;
            try
            {
                // 1. Detectar ProgID
                var type = Type.GetTypeFromProgID("EModelView.EModelViewControl", false);
                if (type == null)
                    return (false, "EModelView no está instalado. Se necesita eDrawings de SolidWorks.");

                // The "B" format produces the braced GUID form that is passed to the AxHost
                // constructor as the CLSID.
                string clsid = type.GUID.ToString("B"); // {GUID}

                // 2. Crear AxHost
                axHost = new EModelViewHost(clsid);

                ((System.ComponentModel.ISupportInitialize)axHost).BeginInit();
                // The host's properties are set between BeginInit and EndInit. Adding it to the
                // form's Controls gives it a parent window, and the 1×1 hidden size keeps it out
                // of the visible layout.
                axHost.Enabled = true;
                axHost.Name    = "axEdrwCtrl";
                axHost.Width   = 1;
                axHost.Height  = 1;
                axHost.Visible = false;   // oculto
                Controls.Add(axHost);
                ((System.ComponentModel.ISupportInitialize)axHost).EndInit();

                // 3. Obtener instancia OCX
                object ocxInstance = axHost.GetOcxInstance();
                // A null instance means the control could not be created, which is reported as a
                // normal failure instead of an exception.
                if (ocxInstance == null)
                    return (false, "No se pudo obtener la instancia de EModelView.");

                var t = ocxInstance.GetType();
                // InvokeMember on the COM object's runtime type dispatches by name, so no interop
                // assembly for EModelView is referenced. The arguments below are passed
                // positionally, exactly as shown.
                var bf = BindingFlags.InvokeMethod;

                // 4. Abrir archivo de modelo
                t.InvokeMember("OpenDoc", bf, null, ocxInstance,
                    new object[] { modelPath, false, false, false, "" });

                // 5. Guardar como HTML (late binding)
                t.InvokeMember("save", bf, null, ocxInstance,
                    new object[] { destHtmlPath, false, "" });

                // 6. Cerrar documento
                t.InvokeMember("CloseActiveDoc", bf, null, ocxInstance,
                    new object[] { "" });

                // Success means only that all three calls returned without throwing; no check is
                // made that the HTML file exists afterwards.
                return (true, null);
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "ExportarHTML", nameof(ExportarHtml));
                // Reflection wraps errors raised inside the COM method in
                // TargetInvocationException, so the inner message is shown when there is one;
                // otherwise the outer message is used.
                string msg = ex is TargetInvocationException tie && tie.InnerException != null
                    ? tie.InnerException.Message
                    : ex.Message;
                // The exception is reported to telemetry above before the message is returned for
                // display.
                return (false, msg);
            }
            finally
            {
                if (axHost != null)
                {
                    try
                    {
                        // Cleanup failures are ignored so they cannot replace the result the try
                        // or catch block already returned.
                        Controls.Remove(axHost);
                        axHost.Dispose();
                    }
                    catch { }
                }
            }
        }

        private void SetStatus(string text, Color color)
        {
            _lblStatus.Text      = text;
            _lblStatus.ForeColor = color;
        }

        private void SetControlsEnabled(bool enabled)
        {
            _txtDest.Enabled     = enabled;
            _btnBrowse.Enabled   = enabled;
            // The cancel/close button stays enabled in both states, so the dialog can always be
            // closed.
            _btnCancel.Enabled   = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops the timer before disposing it, so no further Tick runs against controls
                // that are being torn down.
                _spinnerTimer?.Stop();
                _spinnerTimer?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
