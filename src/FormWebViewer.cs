/*
 * Shows a fixed-size dark dialog that exports the active SolidWorks part or assembly as a web
 * viewer bundle. The constructor checks the active document and derives a default HTML path next
 * to the model file, then BuildUI lays out the controls. Clicking the export button locks the
 * buttons and starts a spinner, then queues RunExport. RunExport calls
 * GltfConverter.TryCreateWebViewerBundle and switches the dialog to a success state or an error
 * state. The _success and _errorMsg fields are shared between the spinner tick and RunExport and
 * decide whether the spinner may still write to the status label.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    public class FormWebViewer : Form
    {
        private static readonly Color ClrBg      = Color.FromArgb(14, 15, 23);
        private static readonly Color ClrCard    = Color.FromArgb(22, 24, 38);
        private static readonly Color ClrBorder  = Color.FromArgb(32, 35, 54);
        private static readonly Color ClrCyan    = Color.FromArgb(0, 210, 215);
        private static readonly Color ClrBlue    = Color.FromArgb(122, 162, 247);
        private static readonly Color ClrGreen   = Color.FromArgb(48, 196, 119);
        private static readonly Color ClrAmber   = Color.FromArgb(255, 193, 37);
        private static readonly Color ClrRed     = Color.FromArgb(232, 78, 78);
        private static readonly Color ClrTextPri = Color.FromArgb(228, 230, 244);
        private static readonly Color ClrTextSec = Color.FromArgb(110, 115, 155);

        private static readonly Font FTitle  = new Font("Segoe UI", 13f, FontStyle.Bold);
        private static readonly Font FNormal = new Font("Segoe UI",  9f, FontStyle.Regular);
        private static readonly Font FSmall  = new Font("Segoe UI",  8f, FontStyle.Regular);
        private static readonly Font FBold   = new Font("Segoe UI",  9f, FontStyle.Bold);
        private static readonly Font FMono   = new Font("Consolas",  8.5f, FontStyle.Regular);
        private static readonly Font FIcon   = new Font("Segoe UI Symbol", 22f, FontStyle.Regular);

        /// <summary>
        /// Spinner frames; the tick handler cycles through them with a modulo, so the index runs 0
        /// to 9 and wraps.
        /// </summary>
        private static readonly string[] Spinner = { "⠋","⠙","⠹","⠸","⠼","⠴","⠦","⠧","⠇","⠏" };

        private readonly SldWorks   _swApp;
        private readonly ModelDoc2  _swModel;
        private readonly string     _modelPath;
        private readonly string     _configName;
        private readonly string     _docTypeLabel;
        private readonly int        _swMajorVersion;
        private readonly bool       _supportsGlb;
        /// <summary>
        /// Holds only the default destination; the path actually exported is read from _txtDest,
        /// which the user may edit.
        /// </summary>
        private          string     _htmlPath;

        /// <summary>
        /// While both flags are unset (_success false and _errorMsg null), an export counts as
        /// running and the spinner tick may rewrite the status label.
        /// </summary>
        private bool    _success;
        private string  _errorMsg;

        private Panel     _panelMain;
        private Label     _lblIcon;
        private Label     _lblTitle;
        private Label     _lblStatus;
        private Label     _lblDest;
        private TextBox   _txtDest;
        private Button    _btnBrowse;
        private Panel     _infoPanel;
        private Panel     _notePanel;
        private Label     _lblNote;
        private Button    _btnCancel;
        private Button    _btnExport;
        private Button    _btnOpenBrowser;
        private Button    _btnOpenFolder;
        private Timer     _spinnerTimer;
        private int       _spinnerIdx;

        /// <summary>
        /// Layout in pixels. The bottom row runs from MX to FormW - MX (24 to 596): Cancel at 24,
        /// open-in-browser at 136, open-folder at 344 with width 252, ending at 596.
        /// </summary>
        private const int FormW    = 620;
        private const int MX       = 24;
        private const int BtnY     = 380;
        private const int BtnH     = 36;
        private const int WClose   = 100;
        private const int WOpenBrowser = 196;
        private const int GapBtn   = 12;

        private const int XClose       = MX;
        private const int XOpenBrowser = XClose + WClose + GapBtn;
        /// <summary>
        /// 136 + 196 + 12 = 344. Open-folder overlaps the export button (406 to 596), which is fine
        /// because export is hidden whenever these buttons are shown.
        /// </summary>
        private const int XOpenFolder  = XOpenBrowser + WOpenBrowser + GapBtn;
        private const int WOpenFolder  = 252;

        /// <summary>
        /// Throws before building any UI when swApp is null, no document is active, the document is
        /// neither a part nor an assembly, or it has never been saved. Callers must be ready to
        /// catch these exceptions.
        /// </summary>
        public FormWebViewer(SldWorks swApp)
        {
            _swApp        = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _swModel      = _swApp.ActiveDoc as ModelDoc2;
            if (_swModel == null)
                throw new InvalidOperationException("No hay ningún documento activo en SolidWorks.");

            int docType   = _swModel.GetType();
            if (docType != (int)swDocumentTypes_e.swDocPART &&
                docType != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                throw new InvalidOperationException(
                    "Esta herramienta solo funciona con piezas (.SLDPRT) o ensamblajes (.SLDASM).");
            }

            _modelPath    = _swModel.GetPathName();
            if (string.IsNullOrWhiteSpace(_modelPath))
                throw new InvalidOperationException(
                    "El documento activo no tiene ruta guardada. Guárdalo primero.");

            var cfg       = _swModel.GetActiveConfiguration() as Configuration;
            // Falls back to "Default" when no active configuration is returned.
            _configName   = cfg?.Name ?? "Default";
            _docTypeLabel = docType == (int)swDocumentTypes_e.swDocASSEMBLY ? "Ensamblaje" : "Pieza";
            _swMajorVersion = GltfConverter.GetSolidWorksMajorVersion(_swApp);
            _supportsGlb   = GltfConverter.SupportsNativeGlbExport(_swApp);

            string sourceDir = Path.GetDirectoryName(_modelPath);
            string baseName  = Path.GetFileNameWithoutExtension(_modelPath);
            // For example, "Soporte.SLDPRT" with configuration "Corte A" gives
            // "Soporte-Corte-A-webviewer.html" in the model's own folder.
            _htmlPath        = Path.Combine(sourceDir, SanitizeFileToken(baseName) + "-" + SanitizeFileToken(_configName) + "-webviewer.html");
            BuildUI();
            AlredexFormTheme.TryApplyWindowIcon(this);
        }

        /// <summary>
        /// Only builds and wires controls; export state changes later through BtnExport_Click and
        /// RunExport.
        /// </summary>
        private void BuildUI()
        {
            Text            = "Web Viewer / Export glTF";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = ClrBg;
            Font            = FNormal;
            ClientSize      = new Size(FormW, 436);

            _panelMain = new Panel { Dock = DockStyle.Fill, BackColor = ClrBg };
            _panelMain.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Border drawn inset by 1 px so the rounded outline sits fully inside the client
                // area.
                using (var pen = new Pen(ClrBorder))
                    e.Graphics.DrawRoundedRect(pen,
                        new Rectangle(1, 1, _panelMain.Width - 2, _panelMain.Height - 2), 6);
            };
            Controls.Add(_panelMain);

            _lblIcon = new Label
            {
                Text = "◫",
                Font = FIcon,
                ForeColor = ClrAmber,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(MX, 22)
            };
            _panelMain.Controls.Add(_lblIcon);

            _lblTitle = new Label
            {
                Text = "Web Viewer GLB",
                Font = FTitle,
                ForeColor = ClrTextPri,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(MX + 44, 24)
            };
            _panelMain.Controls.Add(_lblTitle);

            // Starts by showing the model file and configuration, and is later reused by SetStatus
            // for progress, success and error messages.
            _lblStatus = new Label
            {
                Text = $"Modelo: {Path.GetFileName(_modelPath)}   ·   Config: {_configName}",
                Font = FSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(MX + 45, 52)
            };
            _panelMain.Controls.Add(_lblStatus);

            _panelMain.Controls.Add(MakeSep(MX, 82, FormW - MX * 2));

            _lblDest = new Label
            {
                Text = "Guardar visor HTML en:",
                Font = FBold,
                ForeColor = ClrCyan,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(MX, 102)
            };
            _panelMain.Controls.Add(_lblDest);

            // 620 - 48 - 66 = 506, leaving room for the browse button at 24 + 506 + 8 = 538, which
            // ends at 596.
            int txtW = FormW - MX * 2 - 66;
            _txtDest = new TextBox
            {
                Text = _htmlPath,
                Font = FMono,
                ForeColor = ClrTextPri,
                BackColor = ClrCard,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(MX, 124),
                Size = new Size(txtW, 22)
            };
            _panelMain.Controls.Add(_txtDest);

            _btnBrowse = MakeBtn("…", MX + txtW + 8, 122, 58, 26, ClrCard, ClrTextSec);
            _btnBrowse.Click += BtnBrowse_Click;
            _panelMain.Controls.Add(_btnBrowse);

            int panelW = FormW - MX * 2;
            _infoPanel = new Panel
            {
                Location = new Point(MX, 162),
                Size = new Size(panelW, 94),
                BackColor = ClrCard
            };
            _infoPanel.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(ClrBorder))
                    e.Graphics.DrawRoundedRect(pen, new Rectangle(0, 0, _infoPanel.Width - 1, _infoPanel.Height - 1), 5);
                // Blue accent strip 3 px wide on the left edge, inset 10 px at top and bottom.
                using (var br = new SolidBrush(ClrBlue))
                    e.Graphics.FillRoundedRect(br, new Rectangle(0, 10, 3, _infoPanel.Height - 20), 2);
            };
            _panelMain.Controls.Add(_infoPanel);

            // Rows sit 20 px apart (8, 28, 48, 68) inside the 94 px panel.
            InfoRow(_infoPanel, 8,  "📄 Archivo", Path.GetFileName(_modelPath), panelW);
            InfoRow(_infoPanel, 28, "⚙ Configuración", _configName, panelW);
            InfoRow(_infoPanel, 48, "🧩 Tipo", _docTypeLabel, panelW);
            // A major version of 0 or less is shown as "No detectada".
            InfoRow(_infoPanel, 68, "🔢 Versión SW", _swMajorVersion > 0 ? _swMajorVersion.ToString() : "No detectada", panelW);

            _notePanel = new Panel
            {
                Location = new Point(MX, 272),
                Size = new Size(panelW, 76),
                BackColor = ClrCard
            };
            _notePanel.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Green when native GLB export is supported, amber otherwise. The same colour
                // gives a faint fill at alpha 22 and a solid accent strip.
                Color noteColor = _supportsGlb ? ClrGreen : ClrAmber;
                using (var pen = new Pen(ClrBorder))
                    e.Graphics.DrawRoundedRect(pen, new Rectangle(0, 0, _notePanel.Width - 1, _notePanel.Height - 1), 5);
                using (var fill = new SolidBrush(Color.FromArgb(22, noteColor)))
                    e.Graphics.FillRoundedRect(fill, new Rectangle(0, 0, _notePanel.Width - 1, _notePanel.Height - 1), 5);
                using (var br = new SolidBrush(noteColor))
                    e.Graphics.FillRoundedRect(br, new Rectangle(0, 12, 3, _notePanel.Height - 24), 2);
            };
            _panelMain.Controls.Add(_notePanel);

            _lblNote = new Label
            {
                Text = _supportsGlb
                    ? "Se generarán tres archivos juntos: visor HTML, modelo GLB y anotaciones JSON."
                    : GltfConverter.GetVersionRequirementMessage(_swApp),
                Font = FSmall,
                ForeColor = _supportsGlb ? Color.FromArgb(198, 242, 216) : Color.FromArgb(255, 225, 160),
                BackColor = Color.Transparent,
                AutoSize = false,
                Location = new Point(14, 12),
                Size = new Size(panelW - 28, 50),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _notePanel.Controls.Add(_lblNote);

            _panelMain.Controls.Add(MakeSep(MX, BtnY - 16, FormW - MX * 2));

            _btnCancel = MakeBtn("Cancelar", XClose, BtnY, WClose, BtnH,
               Color.FromArgb(34, 16, 16), ClrRed);
            _btnCancel.Click += (s, e) => Close();
            _panelMain.Controls.Add(_btnCancel);

            _btnExport = MakeBtn("Generar visor", FormW - MX - 190, BtnY, 190, BtnH,
                Color.FromArgb(14, 38, 32), ClrGreen);
            _btnExport.Font = FBold;
            _btnExport.Click += BtnExport_Click;
            // Without GLB support the export button can never be clicked, and the note shows
            // GltfConverter's version requirement message instead.
            _btnExport.Enabled = _supportsGlb;
            _panelMain.Controls.Add(_btnExport);

            _btnOpenBrowser = MakeBtn("Abrir en navegador", XOpenBrowser, BtnY, WOpenBrowser, BtnH,
                ClrCard, ClrCyan);
            // Hidden until RunExport succeeds.
            _btnOpenBrowser.Visible = false;
            _btnOpenBrowser.Click += (s, e) =>
            {
                // Opens whatever path is in the text box at click time through the shell, so the
                // default handler for .html opens it. Failures go only to telemetry, not to the
                // user.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_txtDest.Text.Trim()) { UseShellExecute = true }); }
                catch (Exception ex) { PluginTelemetry.ReportException(ex, "WebViewer", "BuildUI"); }
            };
            _panelMain.Controls.Add(_btnOpenBrowser);

            _btnOpenFolder = MakeBtn("Abrir carpeta", XOpenFolder, BtnY, WOpenFolder, BtnH,
                ClrCard, ClrBlue);
            _btnOpenFolder.Visible = false;
            _btnOpenFolder.Click += (s, e) =>
            {
                // The /select switch opens the containing folder with the file highlighted.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _txtDest.Text.Trim() + "\""); }
                catch (Exception ex) { PluginTelemetry.ReportException(ex, "WebViewer", "BuildUI"); }
            };
            _panelMain.Controls.Add(_btnOpenFolder);

            _spinnerTimer = new Timer { Interval = 80 };
            // The index advances on every tick, but the label is only rewritten while neither
            // success nor error has been recorded, so a final message is never overwritten.
            _spinnerTimer.Tick += (s, e) =>
            {
                _spinnerIdx = (_spinnerIdx + 1) % Spinner.Length;
                if (!_success && _errorMsg == null)
                    SetStatus($"{Spinner[_spinnerIdx]}  Generando visor web...", ClrCyan);
            };
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "Guardar visor web";
                dlg.Filter = "HTML (*.html)|*.html";
                dlg.DefaultExt = "html";
                dlg.AddExtension = true;
                // Path.GetFileName and GetDirectoryName can throw ArgumentException on paths with
                // invalid characters; swallowing it still lets the dialog open without a preset
                // name or folder.
                try
                {
                    dlg.FileName = Path.GetFileName(_txtDest.Text);
                    dlg.InitialDirectory = Path.GetDirectoryName(_txtDest.Text);
                }
                catch (ArgumentException) { }
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _txtDest.Text = dlg.FileName;
            }
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            // An empty or blank path only sets an error status and returns, leaving the buttons
            // and flags untouched.
            string htmlPath = (_txtDest.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(htmlPath))
            {
                SetStatus("✖  Debes indicar una ruta HTML de salida.", ClrRed);
                return;
            }

            _btnExport.Visible = false;
            // Cancel is disabled so the dialog cannot be closed while the export runs; RunExport
            // enables it again on both outcomes.
            _btnCancel.Enabled = false;
            // Resets the state from any earlier attempt so a retry after an error starts cleanly.
            _spinnerIdx   = 0;
            _errorMsg     = null;
            _success      = false;
            _spinnerTimer.Start();
            SetStatus($"{Spinner[0]}  Generando visor web...", ClrCyan);
            // Deferred with BeginInvoke so the click handler returns and the hidden button and
            // first spinner frame can render before the export starts.
            BeginInvoke(new Action(RunExport));
        }

        /// <summary>
        /// Runs on the UI thread, queued by BtnExport_Click.
        /// </summary>
        private void RunExport()
        {
            // The short sleep and DoEvents flush pending messages so the status change is painted
            // before the blocking converter call.
            System.Threading.Thread.Sleep(40);
            Application.DoEvents();

            string finalError, outputPath, descriptorPath;
            // The destination is read again from the text box. The returned output and descriptor
            // paths are not used here; on failure finalError becomes the status message.
            bool ok = GltfConverter.TryCreateWebViewerBundle(
                _swApp,
                _swModel,
                _txtDest.Text.Trim(),
                out outputPath,
                out descriptorPath,
                out finalError);

            _spinnerTimer.Stop();

            if (ok)
            {
                _success = true;
                SetStatus("✔  Visor web generado correctamente.", ClrGreen);
                // Cancel becomes the close button, since it only ever calls Close().
                _btnCancel.Text    = "Cerrar";
                _btnCancel.Enabled = true;
                _btnOpenBrowser.Visible = true;
                _btnOpenFolder.Visible = true;
                _lblNote.Text = "Salida generada: HTML listo para abrir, GLB para reutilizar y anotaciones JSON para integración web.";
                _lblNote.ForeColor = Color.FromArgb(198, 242, 216);
                // Repaints the note panel after its text and colour change.
                _notePanel.Invalidate();
            }
            else
            {
                // Setting _errorMsg keeps any further tick from restoring the spinner text.
                _errorMsg = finalError;
                SetStatus($"✖  {finalError}", ClrRed);
                // Re-shows the export button for a retry, but only when GLB export is supported.
                _btnExport.Visible = _supportsGlb;
                _btnCancel.Enabled = true;
            }
        }

        /// <summary>
        /// Adds two labels at the given top offset: the caption at x 12 and the value at x 124,
        /// with width panelW - 132.
        /// </summary>
        private void InfoRow(Panel panel, int top, string label, string value, int panelW)
        {
            panel.Controls.Add(new Label
            {
                Text = label,
                Font = FSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(12, top)
            });
            panel.Controls.Add(new Label
            {
                Text = Truncate(value, 60),
                Font = FMono,
                ForeColor = ClrTextPri,
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(panelW - 132, 16),
                Location = new Point(124, top),
                TextAlign = ContentAlignment.MiddleLeft
            });
        }

        private Panel MakeSep(int x, int y, int w)
            => new Panel { Location = new Point(x, y), Size = new Size(w, 1), BackColor = ClrBorder };

        private Button MakeBtn(string text, int x, int y, int w, int h, Color bg, Color fg)
            => AlredexFormTheme.CreateActionButton(
                text,
                x,
                y,
                w,
                h,
                bg,
                fg,
                FNormal);

        private void SetStatus(string text, Color color)
        {
            _lblStatus.Text      = text;
            _lblStatus.ForeColor = color;
        }

        /// <summary>
        /// Keeps the tail of the text. With a length of 70 and max 60, Substring(11) gives 59
        /// characters, plus the ellipsis makes 60. Null returns an empty string; blank or short
        /// text is returned unchanged.
        /// </summary>
        private static string Truncate(string text, int max)
            => string.IsNullOrWhiteSpace(text) || text.Length <= max
                ? (text ?? string.Empty)
                : "…" + text.Substring(text.Length - max + 1);

        /// <summary>
        /// Makes a value usable inside a file name. Blank input becomes "modelo", each invalid
        /// file-name character becomes '_', and spaces become '-'. For example, "Brida A:1" becomes
        /// "Brida-A_1".
        /// </summary>
        private static string SanitizeFileToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "modelo";

            string token = value;
            foreach (char invalid in Path.GetInvalidFileNameChars())
                token = token.Replace(invalid, '_');

            token = token.Replace(' ', '-');
            return token;
        }

        /// <summary>
        /// The timer is stopped and disposed here because it is not added to the form's controls.
        /// The child controls are released by base.Dispose.
        /// </summary>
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
